/*
 * Shows a loading message and centers this window over the Excel window. Every public method
 * marshals itself onto the UI thread when called from another thread. Placement reads Excel's
 * rectangle in device pixels through the native call and converts it to WPF units with the system
 * DPI before centering.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace ElroRia.UI
{
    internal partial class LoadingWindow : Window
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        public LoadingWindow(string message)
        {
            InitializeComponent();
            // The message is cleaned before it is shown, so an empty message becomes the default
            // text.
            SetMessage(message);
        }

        public void SetMessage(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters on the UI thread and returns. Any exception from the marshalled call
                // is discarded, so a caller on another thread never sees it.
                try { Dispatcher.Invoke(() => SetMessage(message)); }
                catch { }
                return;
            }

            StatusTextBlock.Text = CleanMessage(message);
        }

        private static string CleanMessage(string message)
        {
            // Null, empty or whitespace-only input shows the default text instead of a blank
            // label.
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Loading...";
            }

            // Removes the replacement character U+FFFD and the listed three-character sequence
            // wherever they appear, then trims the result.
            return message
                .Replace("\uFFFD", string.Empty)
                .Replace("\u00EF\u00BF\u00BD", string.Empty)
                .Trim();
        }

        public void PositionOverExcel(IntPtr excelHwnd)
        {
            if (!Dispatcher.CheckAccess())
            {
                try { Dispatcher.Invoke(() => PositionOverExcel(excelHwnd)); }
                catch { }
                return;
            }

            // With no handle, or if the native rectangle cannot be read, the window falls back to
            // screen centering.
            if (excelHwnd == IntPtr.Zero || !GetWindowRect(excelHwnd, out var rect))
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            // The rectangle is in device pixels, but Left, Top, Width and Height are in 96-DPI
            // units. For example, at 144 DPI the scale is 0.667, so a 1920-pixel-wide Excel window
            // counts as 1280 units.
            var scale = GetDeviceToWpfScale();
            var left = rect.Left * scale;
            var top = rect.Top * scale;
            var width = (rect.Right - rect.Left) * scale;
            var height = (rect.Bottom - rect.Top) * scale;

            WindowStartupLocation = WindowStartupLocation.Manual;
            // If this window is wider or taller than Excel, Math.Max clamps the offset to zero, so
            // the edges line up instead of the window spilling past Excel's left or top edge.
            Left = left + Math.Max(0, (width - Width) / 2);
            Top = top + Math.Max(0, (height - Height) / 2);
        }

        private static double GetDeviceToWpfScale()
        {
            try
            {
                var dpiSystem = GetDpiForSystem();
                if (dpiSystem > 0)
                {
                    // For example, 96 DPI gives 1.0 and 120 DPI gives 0.8.
                    return 96d / dpiSystem;
                }
            }
            catch
            {
            }

            // If the call throws or reports zero, the scale is 1 and device pixels are treated as
            // WPF units.
            return 1;
        }
    }
}
