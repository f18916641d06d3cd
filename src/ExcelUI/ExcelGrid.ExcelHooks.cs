using Excel = Microsoft.Office.Interop.Excel;

namespace ElroRia.ExcelUI
{
    public partial class ExcelGrid
    {
        /// <summary>
        /// Every sheet change in Excel reaches OnWorksheetChangedFallback, which skips a change
        /// that the sheet's own Change handler has already handled.
        /// </summary>
        private void WireUpApplicationChangeFallback()
        {
            _appChangeHandler = OnWorksheetChangedFallback;
            _app.SheetChange += _appChangeHandler;
        }

        /// <summary>
        /// Hooks the loaded sheet's Change event to OnWorksheetChange, once per sheet object; a
        /// hook held for another sheet object under the same name is detached.
        /// </summary>
        private void WireUpChangeHandler(Excel.Worksheet ws, string sheetName)
        {
            string key = TryReadSheetIdentity(ws, out string workbookName, out string name) ? ContextKey(workbookName, name) : sheetName;
            if (_changeHooks.TryGet(key, out var existing) && ReferenceEquals(existing.Sheet, ws)) return;

            Excel.DocEvents_ChangeEventHandler handler = target => OnWorksheetChange(ws.Name, target);
            ws.Change += handler;
            UnhookPrevious(_changeHooks.Register(key, ws, handler));
        }

        private System.Windows.Forms.IWin32Window GetWin32Owner() => ExcelWindow.GetOwner(_app);

        /// <summary>Gives Excel back to the user after a commit, whatever path it ended on.</summary>
        private void RestoreExcelStateAfterSubmit()
        {
            try { _app.Interactive = true; } catch { }
            try { _app.EnableEvents = true; } catch { }
        }
    }
}
