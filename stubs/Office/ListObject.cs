// Stand-in of Excel/Office for running the ElroRia add-in off Windows: tables (ListObjects), their columns and rows.
using System;
using System.Collections;
using System.Linq;
using XlRange = Microsoft.Office.Interop.Excel.Range;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The tables of a sheet. Public, with plain members, because the add-in calls Add through dynamic.</summary>
    public class ListObjects : IEnumerable
    {
        private readonly Worksheet _ws;
        internal ListObjects(Worksheet ws) { _ws = ws; }

        public int Count => _ws.Tables.Count;

        /// <summary>A table by 1-based position or by name (ignoring case); throws a COMException when absent, as Excel does.</summary>
        public ListObject this[object Index]
        {
            get
            {
                if (Index is string s)
                    return _ws.Tables.FirstOrDefault(t => string.Equals(t.TableName, s, StringComparison.OrdinalIgnoreCase))
                           ?? throw XlStub.Fail("Subscript out of range");
                int i = Convert.ToInt32(Index);
                return i >= 1 && i <= _ws.Tables.Count ? _ws.Tables[i - 1] : throw XlStub.Fail("Subscript out of range");
            }
        }

        /// <summary>
        /// Makes a table over Source (a Range) whose first row is the header: header cells become unique text
        /// ("Column1" for blanks). A header-only source gets one blank body row, as in Excel. Named "TableN".
        /// </summary>
        public ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null,
                              object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess,
                              object Destination = null, object TableStyleName = null)
        {
            _ws.Check();
            if (!(Source is XlRange src) || src.Sheet != _ws) throw XlStub.Fail("Method 'Add' of object 'ListObjects' failed");
            if (XlListObjectHasHeaders == XlYesNoGuess.xlNo) throw new NotSupportedException("The Excel stand-in makes tables with a header row only.");
            var b = src.Rects[0];
            int bodyRows = Math.Max(1, b.Rows - 1);
            var bounds = new XlRange.Rect(b.R1, b.C1, b.R1 + bodyRows, b.C2);
            foreach (var t in _ws.Tables)
            {
                var o = t.Bounds;
                if (o.R1 <= bounds.R2 && bounds.R1 <= o.R2 && o.C1 <= bounds.C2 && bounds.C1 <= o.C2)
                    throw XlStub.Fail("A table can't overlap another table.");
            }
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int c = b.C1; c <= b.C2; c++)
            {
                string name = Convert.ToString(_ws.ValueAt(b.R1, c), System.Globalization.CultureInfo.CurrentCulture);
                if (string.IsNullOrEmpty(name)) name = "Column" + (c - b.C1 + 1);
                string unique = name;
                for (int n = 2; !names.Add(unique); n++) unique = name + n;
                _ws.Get(b.R1, c).Value = unique;
            }
            var lo = new ListObject(_ws, _ws.Book.NextTableName(), b.R1, b.C1, b.Cols, bodyRows);
            _ws.Tables.Add(lo);
            return lo;
        }

        public IEnumerator GetEnumerator() => _ws.Tables.ToArray().GetEnumerator();
    }

    /// <summary>
    /// A table: a header row at HeaderRow and BodyRows rows below it, over Cols columns. The same instance is returned
    /// each time the table is looked up. It grows when a value is written in the row right below it.
    /// </summary>
    public class ListObject
    {
        internal readonly Worksheet Sheet;
        internal string TableName;
        internal int HeaderRow, FirstCol, Cols, BodyRows;
        private AutoFilter _autoFilter;
        private Sort _sort;

        internal ListObject(Worksheet ws, string name, int headerRow, int firstCol, int cols, int bodyRows)
        {
            Sheet = ws; TableName = name; HeaderRow = headerRow; FirstCol = firstCol; Cols = cols; BodyRows = bodyRows;
        }

        internal int LastCol => FirstCol + Cols - 1;
        internal XlRange.Rect Bounds => new XlRange.Rect(HeaderRow, FirstCol, HeaderRow + BodyRows, LastCol);

        /// <summary>Table names are unique in the workbook (shared with defined names), ignoring case.</summary>
        public string Name
        {
            get => TableName;
            set
            {
                // Checked per sheet, so that each loaded sheet can hold its own table of the
                // add-in's one table name.
                if (!Names.ValidName(value) || Sheet.Tables.Any(t => t != this && string.Equals(t.TableName, value, StringComparison.OrdinalIgnoreCase)))
                    throw XlStub.Fail("The name that you entered is not valid.");
                TableName = value;
            }
        }

        public object Parent => Sheet;
        public XlRange Range => new XlRange(Sheet, HeaderRow, FirstCol, HeaderRow + BodyRows, LastCol);
        public XlRange HeaderRowRange => new XlRange(Sheet, HeaderRow, FirstCol, HeaderRow, LastCol);
        /// <summary>The rows under the header; null when the table has none.</summary>
        public XlRange DataBodyRange => BodyRows == 0 ? null : new XlRange(Sheet, HeaderRow + 1, FirstCol, HeaderRow + BodyRows, LastCol);
        public ListColumns ListColumns => new ListColumns(this);
        public ListRows ListRows => new ListRows(this);

        public AutoFilter AutoFilter => _autoFilter ?? (_autoFilter = new AutoFilter(this));
        public Sort Sort => _sort ?? (_sort = new Sort());
        public object TableStyle { get; set; } = "TableStyleMedium2";
        public bool ShowTableStyleRowStripes { get; set; } = true;
        public bool ShowTableStyleColumnStripes { get; set; }

        /// <summary>Removes the table and clears its cells.</summary>
        public void Delete()
        {
            var r = Range;
            Sheet.Tables.Remove(this);
            foreach (var k in r.StoredKeys()) Sheet.Store.Remove(k);
        }

        /// <summary>Removes the table, keeping its cells.</summary>
        public void Unlist() => Sheet.Tables.Remove(this);

        /// <summary>Moves the table onto Range, whose first row becomes the header row.</summary>
        public void Resize(XlRange Range)
        {
            var b = Range.Rects[0];
            HeaderRow = b.R1; FirstCol = b.C1; Cols = b.Cols; BodyRows = b.Rows - 1;
        }
    }

    /// <summary>The columns of a table, by 1-based position or by header name (ignoring case).</summary>
    public class ListColumns : IEnumerable
    {
        private readonly ListObject _lo;
        internal ListColumns(ListObject lo) { _lo = lo; }

        public int Count => _lo.Cols;

        public ListColumn this[object Index]
        {
            get
            {
                if (Index is string s)
                {
                    for (int i = 1; i <= _lo.Cols; i++)
                        if (string.Equals(new ListColumn(_lo, i).Name, s, StringComparison.OrdinalIgnoreCase)) return new ListColumn(_lo, i);
                    throw XlStub.Fail("Subscript out of range");
                }
                int n = Convert.ToInt32(Index);
                if (n < 1 || n > _lo.Cols) throw XlStub.Fail("Subscript out of range");
                return new ListColumn(_lo, n);
            }
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(1, _lo.Cols).Select(i => new ListColumn(_lo, i)).ToList().GetEnumerator();
    }

    /// <summary>A table column: its Name is the header cell's text.</summary>
    public class ListColumn
    {
        private readonly ListObject _lo;
        internal ListColumn(ListObject lo, int index) { _lo = lo; Index = index; }

        public int Index { get; }
        private int SheetColumn => _lo.FirstCol + Index - 1;

        public string Name
        {
            get => Convert.ToString(_lo.Sheet.ValueAt(_lo.HeaderRow, SheetColumn), System.Globalization.CultureInfo.CurrentCulture) ?? "";
            set => _lo.Sheet.Get(_lo.HeaderRow, SheetColumn).Value = value;
        }

        public XlRange Range => new XlRange(_lo.Sheet, _lo.HeaderRow, SheetColumn, _lo.HeaderRow + _lo.BodyRows, SheetColumn);
        public XlRange DataBodyRange => _lo.BodyRows == 0 ? null : new XlRange(_lo.Sheet, _lo.HeaderRow + 1, SheetColumn, _lo.HeaderRow + _lo.BodyRows, SheetColumn);
    }

    /// <summary>The body rows of a table, 1-based.</summary>
    public class ListRows : IEnumerable
    {
        private readonly ListObject _lo;
        internal ListRows(ListObject lo) { _lo = lo; }

        public int Count => _lo.BodyRows;

        public ListRow this[object Index]
        {
            get
            {
                int n = Convert.ToInt32(Index);
                if (n < 1 || n > _lo.BodyRows) throw XlStub.Fail("Subscript out of range");
                return new ListRow(_lo, n);
            }
        }

        /// <summary>
        /// Adds a blank row at Position (default: at the end). Cells of the table's columns at and below it move down,
        /// except when adding at the end onto an empty row, which is simply taken in.
        /// </summary>
        public ListRow Add(object Position = null, object AlwaysInsert = null)
        {
            _lo.Sheet.Check();
            int pos = XlStub.IsMissing(Position) ? _lo.BodyRows + 1 : Convert.ToInt32(Position);
            if (pos < 1 || pos > _lo.BodyRows + 1) throw XlStub.Fail("Method 'Add' of object 'ListRows' failed");
            int row = _lo.HeaderRow + pos;
            bool emptyBelow = Enumerable.Range(_lo.FirstCol, _lo.Cols).All(c => _lo.Sheet.Find(row, c) == null);
            bool always = !XlStub.IsMissing(AlwaysInsert) && Convert.ToBoolean(AlwaysInsert);
            if (pos <= _lo.BodyRows || always || !emptyBelow) _lo.Sheet.ShiftDown(row, _lo.FirstCol, _lo.LastCol);
            _lo.BodyRows++;
            return new ListRow(_lo, pos);
        }

        public IEnumerator GetEnumerator() => Enumerable.Range(1, _lo.BodyRows).Select(i => new ListRow(_lo, i)).ToList().GetEnumerator();
    }

    public class ListRow
    {
        private readonly ListObject _lo;
        internal ListRow(ListObject lo, int index) { _lo = lo; Index = index; }

        public int Index { get; }
        public XlRange Range => new XlRange(_lo.Sheet, _lo.HeaderRow + Index, _lo.FirstCol, _lo.HeaderRow + Index, _lo.LastCol);
    }
}
