// Stand-in of Excel/Office for running the ElroRia add-in off Windows: workbooks, their sheets and defined names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using XlRange = Microsoft.Office.Interop.Excel.Range;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void DocEvents_ChangeEventHandler(Range Target);

    public interface DocEvents_Event
    {
        event DocEvents_ChangeEventHandler Change;
    }

    public class Workbook
    {
        internal readonly Application App;
        internal Worksheet ActiveSheet;
        internal readonly Window Window = new Window();
        internal bool Closed;
        private int _sheetsMade, _tablesMade;

        internal Workbook(Application app, string name)
        {
            App = app;
            Name = name;
            Worksheets = new Sheets(this);
            Names = new Names(this);
            var first = new Worksheet(this, NextSheetName());
            Worksheets.List.Add(first);
            ActiveSheet = first;
        }

        public string Name { get; }
        public Sheets Worksheets { get; }
        public Names Names { get; }
        public TableStyles TableStyles { get; } = new TableStyles();
        /// <summary>Settable here so a host can simulate a protected workbook structure.</summary>
        public bool ProtectStructure { get; set; }

        /// <summary>Makes this the active workbook (WorkbookDeactivate of the old one, then WorkbookActivate).</summary>
        public void Activate()
        {
            if (Closed) throw new COMException("The workbook is closed.", XlStub.HrDeleted);
            App.SwitchTo(this);
        }

        /// <summary>Raises WorkbookBeforeClose; unless cancelled, closes the workbook and activates the last other one.</summary>
        public void Close()
        {
            if (Closed || App.OnBeforeClose(this)) return;
            Closed = true;
            foreach (var ws in Worksheets.List) ws.Deleted = true;
            App.Workbooks.List.Remove(this);
            if (App.Active == this) App.SwitchTo(App.Workbooks.List.LastOrDefault());
        }

        internal string NextSheetName()
        {
            string n;
            do n = "Sheet" + (++_sheetsMade); while (Worksheets.Find(n) != null);
            return n;
        }

        internal string NextTableName()
        {
            string n;
            do n = "Table" + (++_tablesMade); while (NameTaken(n, null));
            return n;
        }

        /// <summary>Table names and defined names share one workbook-wide namespace, compared ignoring case.</summary>
        internal bool NameTaken(string name, object except)
        {
            foreach (var ws in Worksheets.List)
                foreach (var lo in ws.Tables)
                    if (lo != except && string.Equals(lo.TableName, name, StringComparison.OrdinalIgnoreCase)) return true;
            return Names.Find(name) != null;
        }

        internal void SetActiveSheet(Worksheet ws)
        {
            if (ActiveSheet == ws) return;
            ActiveSheet = ws;
            if (App.Active == this && ws != null) App.OnSheetActivate(ws);
        }

        /// <summary>The visible sheet that takes over from one being hidden or deleted: the next to the right, else to the left.</summary>
        internal Worksheet Neighbour(Worksheet leaving)
        {
            var list = Worksheets.List;
            int i = list.IndexOf(leaving);
            for (int j = i + 1; j < list.Count; j++) if (list[j].IsVisible) return list[j];
            for (int j = i - 1; j >= 0; j--) if (list[j].IsVisible) return list[j];
            return null;
        }
    }

    /// <summary>A workbook's worksheets in tab order. Enumeration includes hidden and very hidden sheets.</summary>
    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal readonly List<Worksheet> List = new List<Worksheet>();

        internal Sheets(Workbook wb) { _wb = wb; }

        public int Count => List.Count;

        /// <summary>A sheet by 1-based position or by name (ignoring case); throws when absent.</summary>
        public object this[object Index]
        {
            get
            {
                if (Index is string s) return Find(s) ?? throw XlStub.Fail("Subscript out of range");
                int i = Convert.ToInt32(Index);
                return i >= 1 && i <= List.Count ? List[i - 1] : throw XlStub.Fail("Subscript out of range");
            }
        }

        /// <summary>
        /// Adds a sheet with a new default name, before the active sheet unless Before/After name a sheet, and
        /// makes it the active sheet (SheetActivate). Returns the Worksheet.
        /// </summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            if (_wb.ProtectStructure) throw XlStub.Fail("Workbook is protected and cannot be changed.");
            var ws = new Worksheet(_wb, _wb.NextSheetName());
            int at = Before is Worksheet b ? List.IndexOf(b)
                   : After is Worksheet a ? List.IndexOf(a) + 1
                   : Math.Max(0, List.IndexOf(_wb.ActiveSheet));
            List.Insert(at, ws);
            _wb.SetActiveSheet(ws);
            return ws;
        }

        internal Worksheet Find(string name) =>
            List.FirstOrDefault(w => string.Equals(w.SheetName, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => List.ToArray().GetEnumerator();
    }

    /// <summary>
    /// A worksheet: a sparse grid of cells, its tables, column widths, hidden rows/columns and selection.
    /// Once deleted (or its workbook closed) most members throw a COMException, as a stale reference does in Excel.
    /// </summary>
    public class Worksheet : DocEvents_Event
    {
        internal readonly Workbook Book;
        internal string SheetName;
        internal bool Deleted;
        internal XlSheetVisibility Visibility = XlSheetVisibility.xlSheetVisible;
        internal Range Selection;
        internal readonly Dictionary<long, Cell> Store = new Dictionary<long, Cell>();
        internal readonly Dictionary<int, string> ColumnFormats = new Dictionary<int, string>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>();
        internal readonly List<ListObject> Tables = new List<ListObject>();

        internal Worksheet(Workbook book, string name)
        {
            Book = book;
            SheetName = name;
            Selection = new Range(this, 1, 1, 1, 1);
        }

        /// <summary>Raised after cell values change (Value2/Value/Formula set, Clear, ClearContents) while EnableEvents is true.</summary>
        public event DocEvents_ChangeEventHandler Change;

        public string Name
        {
            get { Check(); return SheetName; }
            set
            {
                Check();
                if (value == null || value.Length == 0 || value.Length > 31 || value.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0
                    || value.StartsWith("'") || value.EndsWith("'") || string.Equals(value, "History", StringComparison.OrdinalIgnoreCase))
                    throw XlStub.Fail("You typed an invalid name for a sheet or chart.");
                var other = Book.Worksheets.Find(value);
                if (other != null && other != this)
                    throw XlStub.Fail("That name is already taken. Try a different one.");
                SheetName = value;
            }
        }

        public object Parent { get { Check(); return Book; } }
        /// <summary>Settable here so a host can simulate a protected sheet.</summary>
        public bool ProtectContents { get; set; }
        public bool AutoFilterMode { get; set; }

        public Range Cells { get { Check(); return new Range(this, 1, 1, XlRange.MaxRow, XlRange.MaxCol); } }
        public Range Columns { get { Check(); return new Range(this, new[] { new XlRange.Rect(1, 1, XlRange.MaxRow, XlRange.MaxCol) }, XlRange.Kind.Columns); } }
        public RangeIndexer Range { get { Check(); return new RangeIndexer(this); } }
        public ListObjects ListObjects { get { Check(); return new ListObjects(this); } }

        /// <summary>The smallest block holding every cell with a value, format or validation; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                Check();
                if (Store.Count == 0) return new Range(this, 1, 1, 1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (var k in Store.Keys)
                {
                    int r = KeyRow(k), c = KeyCol(k);
                    r1 = Math.Min(r1, r); r2 = Math.Max(r2, r); c1 = Math.Min(c1, c); c2 = Math.Max(c2, c);
                }
                return new Range(this, r1, c1, r2, c2);
            }
        }

        /// <summary>Hiding the active sheet activates a neighbour; the last visible sheet cannot be hidden.</summary>
        public XlSheetVisibility Visible
        {
            get { Check(); return Visibility; }
            set
            {
                Check();
                if (value != XlSheetVisibility.xlSheetVisible && IsVisible && Book.Neighbour(this) == null)
                    throw XlStub.Fail("Unable to set the Visible property of the Worksheet class");
                Visibility = value;
                if (!IsVisible && Book.ActiveSheet == this) Book.SetActiveSheet(Book.Neighbour(this));
            }
        }

        /// <summary>Makes this the active sheet (and its workbook the active one); raises SheetActivate.</summary>
        public void Activate()
        {
            Check();
            if (!IsVisible) throw XlStub.Fail("Activate method of Worksheet class failed");
            Book.Activate();
            Book.SetActiveSheet(this);
        }

        /// <summary>Removes the sheet, its tables and cells. The last visible sheet cannot be deleted.</summary>
        public void Delete()
        {
            Check();
            if (Book.ProtectStructure) throw XlStub.Fail("Workbook is protected and cannot be changed.");
            var next = Book.Neighbour(this);
            if (IsVisible && next == null) throw XlStub.Fail("A workbook must contain at least one visible worksheet.");
            Book.Worksheets.List.Remove(this);
            Deleted = true;
            Tables.Clear();
            if (Book.ActiveSheet == this) Book.SetActiveSheet(next);
        }

        internal bool IsVisible => Visibility == XlSheetVisibility.xlSheetVisible;

        internal void Check()
        {
            if (Deleted) throw new COMException("Object required: the worksheet was deleted.", XlStub.HrDeleted);
        }

        // ---- cell store ----

        internal sealed class Cell
        {
            public object Value;
            public string Format;
            public Validation.Rule Rule;
            public Dictionary<string, object> Style;
            public bool IsEmpty => Value == null && Format == null && Rule == null && Style == null;
        }

        internal static long Key(int r, int c) => ((long)r << 15) | (uint)c;
        internal static int KeyRow(long k) => (int)(k >> 15);
        internal static int KeyCol(long k) => (int)(k & 0x7FFF);

        internal Cell Find(int r, int c) => Store.TryGetValue(Key(r, c), out var x) ? x : null;

        internal Cell Get(int r, int c)
        {
            long k = Key(r, c);
            if (!Store.TryGetValue(k, out var x)) Store[k] = x = new Cell();
            return x;
        }

        internal void Prune(long k)
        {
            if (Store.TryGetValue(k, out var x) && x.IsEmpty) Store.Remove(k);
        }

        internal object ValueAt(int r, int c) => Find(r, c)?.Value;

        internal string FormatAt(int r, int c) =>
            Find(r, c)?.Format ?? (ColumnFormats.TryGetValue(c, out var f) ? f : "General");

        /// <summary>Stores a value as Excel would on assignment (see Range.ToStored); returns whether the cell now holds one.</summary>
        internal bool SetValue(int r, int c, object raw)
        {
            object v = XlRange.ToStored(raw, FormatAt(r, c));
            if (v == null)
            {
                var cell = Find(r, c);
                if (cell != null) { cell.Value = null; Prune(Key(r, c)); }
                return false;
            }
            Get(r, c).Value = v;
            return true;
        }

        /// <summary>
        /// After code or the user wrote to target: a table grows over the rows of a block written from inside it
        /// or from the row right below it, within its columns (Excel's table auto-expansion); then Change and
        /// Application.SheetChange are raised.
        /// </summary>
        internal void AfterWrite(Range target, bool expand)
        {
            if (expand)
                foreach (var lo in Tables)
                    foreach (var rc in target.Rects)
                    {
                        int last = lo.HeaderRow + lo.BodyRows;
                        if (rc.R1 > last + 1 || rc.R2 <= last || rc.R1 <= lo.HeaderRow || rc.C2 < lo.FirstCol || rc.C1 > lo.LastCol) continue;
                        bool any = false;
                        for (int r = last + 1; r <= rc.R2 && !any; r++)
                            for (int c = Math.Max(rc.C1, lo.FirstCol); c <= Math.Min(rc.C2, lo.LastCol) && !any; c++)
                                any = ValueAt(r, c) != null;
                        if (any) lo.BodyRows = rc.R2 - lo.HeaderRow;
                    }
            Changed(target);
        }

        internal void Changed(Range target)
        {
            if (!Book.App.EnableEvents) return;
            Change?.Invoke(target);
            Book.App.OnSheetChange(this, target);
        }

        /// <summary>Moves the cells of columns c1..c2 at or below row down by one row (ListRows.Add inserting).</summary>
        internal void ShiftDown(int row, int c1, int c2)
        {
            var keys = Store.Keys.Where(k => KeyRow(k) >= row && KeyCol(k) >= c1 && KeyCol(k) <= c2)
                                 .OrderByDescending(KeyRow).ToList();
            foreach (var k in keys)
            {
                var cell = Store[k];
                Store.Remove(k);
                if (KeyRow(k) < XlRange.MaxRow) Store[Key(KeyRow(k) + 1, KeyCol(k))] = cell;
            }
        }

        /// <summary>Worksheet.Range[Cell1, Cell2]: an A1 address ("B3", "A1:C9", "A:A", "B2,D4"), a Range, or the block spanning two.</summary>
        public class RangeIndexer
        {
            private readonly Worksheet _ws;
            internal RangeIndexer(Worksheet ws) { _ws = ws; }

            public Range this[object Cell1, object Cell2 = null]
            {
                get
                {
                    var a = Resolve(Cell1);
                    if (XlStub.IsMissing(Cell2)) return a;
                    var b = Resolve(Cell2);
                    var x = a.Rects[0]; var y = b.Rects[0];
                    return new Range(_ws, Math.Min(x.R1, y.R1), Math.Min(x.C1, y.C1), Math.Max(x.R2, y.R2), Math.Max(x.C2, y.C2));
                }
            }

            private Range Resolve(object cell)
            {
                if (cell is Range r)
                {
                    if (r.Sheet != _ws) throw XlStub.Fail("Method 'Range' of object '_Worksheet' failed");
                    return r;
                }
                if (cell is string s) return new Range(_ws, XlRange.ParseAddress(s));
                throw XlStub.Fail("Method 'Range' of object '_Worksheet' failed");
            }
        }
    }

    /// <summary>A workbook's defined names.</summary>
    public class Names : IEnumerable
    {
        private readonly Workbook _wb;
        internal readonly List<Entry> List = new List<Entry>();

        internal Names(Workbook wb) { _wb = wb; }

        public int Count => List.Count;

        /// <summary>
        /// Defines (or redefines) a name. RefersTo is a Range or an address text such as "=Sheet1!$A$2:$A$9"
        /// ("=A1" without a sheet means the active sheet); it follows the sheet when the sheet is renamed.
        /// </summary>
        public Name Add(object Name = null, object RefersTo = null)
        {
            string name = Name as string;
            if (!ValidName(name)) throw XlStub.Fail("The name that you entered is not valid.");
            foreach (var ws in _wb.Worksheets.List)
                if (ws.Tables.Any(t => string.Equals(t.TableName, name, StringComparison.OrdinalIgnoreCase)))
                    throw XlStub.Fail("The name that you entered is not valid.");
            var existing = Find(name);
            if (existing != null) List.Remove(existing);
            var e = new Entry(this, name, RefersTo as Range, RefersTo as string);
            if (e.Target == null && e.Text != null) e.Target = TryResolve(e.Text);
            List.Add(e);
            return e;
        }

        internal Entry Find(string name) =>
            List.FirstOrDefault(n => string.Equals(n.NameText, name, StringComparison.OrdinalIgnoreCase));

        internal static bool ValidName(string name) =>
            !string.IsNullOrEmpty(name) && name.Length <= 255 &&
            Regex.IsMatch(name, @"^[A-Za-z_\\][A-Za-z0-9_.\\]*$") &&
            !Regex.IsMatch(name, @"^([A-Za-z]{1,3}[0-9]+|[Rr][0-9]*[Cc][0-9]*|[RrCc])$");

        private Range TryResolve(string text)
        {
            try
            {
                string s = text.TrimStart('=');
                Worksheet ws = _wb.ActiveSheet;
                int bang = s.LastIndexOf('!');
                if (bang >= 0)
                {
                    string sheet = s.Substring(0, bang);
                    if (sheet.StartsWith("'") && sheet.EndsWith("'")) sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                    ws = _wb.Worksheets.Find(sheet);
                    s = s.Substring(bang + 1);
                }
                return ws == null ? null : new Range(ws, Range.ParseAddress(s));
            }
            catch (COMException) { return null; }
        }

        public IEnumerator GetEnumerator() => List.ToArray().GetEnumerator();

        internal sealed class Entry : Name
        {
            private readonly Names _owner;
            internal string NameText;
            internal Range Target;
            internal string Text;

            internal Entry(Names owner, string name, Range target, string text)
            {
                _owner = owner; NameText = name; Target = target; Text = text;
            }

            public string Name
            {
                get => NameText;
                set
                {
                    if (!ValidName(value)) throw XlStub.Fail("The name that you entered is not valid.");
                    NameText = value;
                }
            }

            public object RefersTo => Target == null ? Text : "=" + Target.External();

            public Range RefersToRange
            {
                get
                {
                    if (Target == null || Target.Sheet.Deleted) throw XlStub.Fail("Application-defined or object-defined error");
                    return Target;
                }
            }

            public void Delete() => _owner.List.Remove(this);
        }
    }

    /// <summary>A defined name (an interface, as in the PIA, because its member Name shares the type's name).</summary>
    public interface Name
    {
        string Name { get; set; }
        object RefersTo { get; }
        Range RefersToRange { get; }
        void Delete();
    }
}
