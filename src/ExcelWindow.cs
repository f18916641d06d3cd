using System;
using Excel = Microsoft.Office.Interop.Excel;
using WinFormsIWin32Window = System.Windows.Forms.IWin32Window;

namespace ElroRia
{
    /// <summary>Excel's main window as the owner of the add-in's dialogs.</summary>
    public static class ExcelWindow
    {
        private sealed class Owner : WinFormsIWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }

            public IntPtr Handle { get; }
        }

        /// <summary>Without an application (or a window handle) the owner's handle is zero, and dialogs centre on the screen.</summary>
        public static WinFormsIWin32Window GetOwner(Excel.Application app)
        {
            int hwnd = 0;
            try { hwnd = app?.Hwnd ?? 0; } catch { }
            return new Owner(new IntPtr(hwnd));
        }
    }
}
