// Stand-in of Excel/Office for running the ElroRia add-in off Windows: the Application, its workbooks, window and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public interface AppEvents_Event
    {
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
    }

    /// <summary>
    /// Excel itself, in memory. A host does <c>var app = new Application(); var wb = app.Workbooks.Add();</c>
    /// (one sheet "Sheet1", active). No event is raised while <see cref="EnableEvents"/> is false.
    /// </summary>
    public class Application : AppEvents_Event
    {
        internal Workbook Active;

        public Application() { Workbooks = new Workbooks(this); }

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => Active;
        public object ActiveSheet => Active?.ActiveSheet;
        public Window ActiveWindow => Active?.Window;
        public object Selection => Active?.ActiveSheet?.Selection;
        public Range ActiveCell
        {
            get
            {
                var sel = Active?.ActiveSheet?.Selection;
                return sel == null ? null : sel.Cells[1, 1];
            }
        }

        public Sheets Worksheets => Active?.Worksheets ?? throw XlStub.Fail("No workbook is open.");

        public bool EnableEvents { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
        public object StatusBar { get; set; } = false;
        public int Hwnd => 0;
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();

        /// <summary>The cells common to both ranges (possibly several areas), or null when they are disjoint.</summary>
        public Range Intersect(Range Arg1, Range Arg2)
        {
            if (Arg1 == null || Arg2 == null) throw XlStub.Fail("Intersect needs two ranges.");
            if (Arg1.Sheet != Arg2.Sheet) throw XlStub.Fail("Intersect method of Application class failed");
            var rects = new List<Range.Rect>();
            foreach (var a in Arg1.Rects)
                foreach (var b in Arg2.Rects)
                {
                    var r = new Range.Rect(Math.Max(a.R1, b.R1), Math.Max(a.C1, b.C1), Math.Min(a.R2, b.R2), Math.Min(a.C2, b.C2));
                    if (r.R1 <= r.R2 && r.C1 <= r.C2) rects.Add(r);
                }
            return rects.Count == 0 ? null : new Range(Arg1.Sheet, rects.ToArray());
        }

        internal void OnSheetChange(Worksheet sh, Range target) { if (EnableEvents) SheetChange?.Invoke(sh, target); }
        internal void OnSheetActivate(Worksheet sh) { if (EnableEvents) SheetActivate?.Invoke(sh); }

        /// <summary>Makes wb the active workbook (null when the last one closed), raising Deactivate, then Open/New, then Activate.</summary>
        internal void SwitchTo(Workbook wb, bool opened = false, bool created = false)
        {
            var old = Active;
            if (old == wb) return;
            Active = wb;
            if (!EnableEvents) return;
            if (old != null) WorkbookDeactivate?.Invoke(old);
            if (wb == null) return;
            if (opened) WorkbookOpen?.Invoke(wb);
            if (created) NewWorkbook?.Invoke(wb);
            WorkbookActivate?.Invoke(wb);
        }

        internal bool OnBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return cancel;
        }
    }

    /// <summary>The open workbooks. Add() makes a new one ("Book1", with "Sheet1"); Open(path) makes an empty one named after the file (no file is read).</summary>
    public class Workbooks : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Workbook> List = new List<Workbook>();
        private int _made;

        internal Workbooks(Application app) { _app = app; }

        public int Count => List.Count;

        public Workbook Add(object Template = null) => Make("Book" + (++_made), created: true);

        public Workbook Open(string Filename) => Make(System.IO.Path.GetFileName(Filename), opened: true);

        private Workbook Make(string name, bool opened = false, bool created = false)
        {
            if (List.Exists(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw XlStub.Fail("A workbook named '" + name + "' is already open.");
            var wb = new Workbook(_app, name);
            List.Add(wb);
            _app.SwitchTo(wb, opened, created);
            return wb;
        }

        public IEnumerator GetEnumerator() => List.ToArray().GetEnumerator();
    }

    /// <summary>Window state: stored and read back only.</summary>
    public class Window
    {
        public bool FreezePanes { get; set; }
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
        public int SplitRow { get; set; }
        public int SplitColumn { get; set; }
    }

    public class WorksheetFunction
    {
        /// <summary>Counts the non-empty cells of the ranges given, and each other non-missing argument as one.</summary>
        public double CountA(params object[] Args)
        {
            double n = 0;
            foreach (var a in Args)
            {
                if (a is Range r) n += r.CountNonEmpty();
                else if (!XlStub.IsMissing(a)) n++;
            }
            return n;
        }
    }

    internal static class XlStub
    {
        // 0x800A03EC: the error Excel's object model raises for a refused call.
        internal const int HrFailed = unchecked((int)0x800A03EC);
        // 0x800A01A8: "Object required", raised when a deleted sheet is used.
        internal const int HrDeleted = unchecked((int)0x800A01A8);

        internal static COMException Fail(string message) => new COMException(message, HrFailed);

        internal static bool IsMissing(object o) => o == null || o is Missing;
    }
}
