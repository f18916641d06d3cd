/*
 * Shows WPF windows modally over a native owner window passed as a WinForms handle, and turns WPF
 * windows into such handles. With a non-zero owner handle, ShowDialog sets the interop owner,
 * switches to manual placement and, once the window's source exists, centres it on the owner's
 * screen rectangle converted to WPF units, then clamps it inside the virtual screen. Without a
 * usable owner it falls back to centre-screen placement.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace ElroRia.UI
{
    // WpfDialogHost — Show WPF dialogs from VSTO/WinForms add-in, owned by the Excel window,
    // centred on the owner and kept within the virtual screen.
    internal static class WpfDialogHost
    {
        private struct Rect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rect lpRect);

        // Wraps a raw window handle so it can be used as a WinForms dialog owner.
        private sealed class Win32Owner : WinForms.IWin32Window
        {
            public Win32Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        public static bool? ShowDialog(Window window, WinForms.IWin32Window owner)
        {
            if (window == null) throw new ArgumentNullException(nameof(window));

            if (owner != null && owner.Handle != IntPtr.Zero)
            {
                new WindowInteropHelper(window).Owner = owner.Handle;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Centring waits for SourceInitialized so the window's DPI transform can be read
                // from its presentation source.
                window.SourceInitialized += (_, __) => CenterOnOwner(window, owner.Handle);
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            return window.ShowDialog();
        }

        public static WinForms.IWin32Window AsWin32Owner(Window window)
        {
            if (window == null) return null;
            var handle = new WindowInteropHelper(window).Handle;
            // A window that has not been shown has no handle yet, so null is returned and
            // ShowDialog then centres on screen.
            return handle == IntPtr.Zero ? null : new Win32Owner(handle);
        }

        private static void CenterOnOwner(Window window, IntPtr ownerHandle)
        {
            // If the owner's rectangle cannot be read, the window keeps its default position.
            if (!GetWindowRect(ownerHandle, out var r)) return;

            // Convert the owner's device-pixel rectangle into WPF units using this
            // window's own DPI transform.
            var dpi = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice
                      ?? Matrix.Identity;
            var tl = dpi.Transform(new Point(r.Left, r.Top));
            var br = dpi.Transform(new Point(r.Right, r.Bottom));
            var w = br.X - tl.X;
            var h = br.Y - tl.Y;

            // Before layout the actual size is zero, so the declared size is used instead.
            var width  = window.ActualWidth  > 0 ? window.ActualWidth  : window.Width;
            var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;

            var x = tl.X + (w - width)  / 2;
            var y = tl.Y + (h - height) / 2;

            window.Left = ClampToVirtualScreen(x, width,  SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenWidth);
            window.Top  = ClampToVirtualScreen(y, height, SystemParameters.VirtualScreenTop,  SystemParameters.VirtualScreenHeight);
        }

        private static double ClampToVirtualScreen(double value, double size, double screenStart, double screenSize)
        {
            // Example: start 0, screen 1920, size 400 gives max 1520, so 1700 becomes 1520 and -50
            // becomes 0; a window wider than the screen gets max equal to start and sits at the
            // left or top edge.
            var max = screenStart + Math.Max(0, screenSize - size);
            if (value < screenStart) return screenStart;
            if (value > max)         return max;
            return value;
        }
    }
}
