// Stand-in of Excel/Office for running the ElroRia add-in off Windows: ranges, cell values, number formats and validation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// One or more rectangular areas of a worksheet. Row, Column, Rows, Columns, Cells[r,c], Offset and Resize work on
    /// the first area, as in Excel; Cells[r,c] is relative to its top-left cell.
    /// </summary>
    public class Range : IEnumerable
    {
        internal const int MaxRow = 1048576, MaxCol = 16384;
        // Error value Excel returns for cells beyond an assigned array (#N/A).
        private const int ErrNA = -2146826246;

        internal enum Kind { Cells, Rows, Columns }

        internal struct Rect
        {
            public int R1, C1, R2, C2;
            public Rect(int r1, int c1, int r2, int c2) { R1 = r1; C1 = c1; R2 = r2; C2 = c2; }
            public int Rows => R2 - R1 + 1;
            public int Cols => C2 - C1 + 1;
            public long CellCount => (long)Rows * Cols;
            public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
            public bool WholeColumns => R1 == 1 && R2 == MaxRow;
            public bool WholeRows => C1 == 1 && C2 == MaxCol;
        }

        internal readonly Worksheet Sheet;
        internal readonly Rect[] Rects;
        private readonly Kind _kind;
        private Interior _interior;
        private Font _font;
        private Borders _borders;

        internal Range(Worksheet sheet, Rect[] rects, Kind kind = Kind.Cells)
        {
            foreach (var r in rects)
                if (r.R1 < 1 || r.C1 < 1 || r.R2 > MaxRow || r.C2 > MaxCol || r.R1 > r.R2 || r.C1 > r.C2)
                    throw XlStub.Fail("Application-defined or object-defined error");
            Sheet = sheet; Rects = rects; _kind = kind;
        }

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) : this(sheet, new[] { new Rect(r1, c1, r2, c2) }) { }

        private Rect First => Rects[0];

        // ---- shape ----

        public Worksheet Worksheet => Sheet;
        public int Row => First.R1;
        public int Column => First.C1;
        public Range Cells => new Range(Sheet, Rects, Kind.Cells);
        public Range Rows => new Range(Sheet, Rects, Kind.Rows);
        public Range Columns => new Range(Sheet, Rects, Kind.Columns);
        public Range EntireRow => new Range(Sheet, Rects.Select(r => new Rect(r.R1, 1, r.R2, MaxCol)).ToArray(), Kind.Rows);
        public Range EntireColumn => new Range(Sheet, Rects.Select(r => new Rect(1, r.C1, MaxRow, r.C2)).ToArray(), Kind.Columns);
        public Areas Areas => new Areas(Rects.Select(r => new Range(Sheet, new[] { r })).ToList());

        /// <summary>Cells: all cells of all areas; Rows/Columns: the rows/columns of the first area.</summary>
        public int Count =>
            _kind == Kind.Rows ? First.Rows :
            _kind == Kind.Columns ? First.Cols :
            checked((int)Rects.Sum(r => r.CellCount));

        /// <summary>
        /// Cells[r, c] relative to the first area's top-left (may reach outside it). With one index: the n-th
        /// column of a Columns range, the n-th row of a Rows range, else the n-th cell counting across rows.
        /// </summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                var f = First;
                int a = ToIndex(RowIndex);
                if (XlStub.IsMissing(ColumnIndex))
                {
                    if (_kind == Kind.Columns) return new Range(Sheet, new[] { new Rect(f.R1, f.C1 + a - 1, f.R2, f.C1 + a - 1) }, Kind.Columns);
                    if (_kind == Kind.Rows) return new Range(Sheet, new[] { new Rect(f.R1 + a - 1, f.C1, f.R1 + a - 1, f.C2) }, Kind.Rows);
                    return new Range(Sheet, f.R1 + (a - 1) / f.Cols, f.C1 + (a - 1) % f.Cols, f.R1 + (a - 1) / f.Cols, f.C1 + (a - 1) % f.Cols);
                }
                int r = f.R1 + a - 1, c = f.C1 + ToIndex(ColumnIndex) - 1;
                return new Range(Sheet, r, c, r, c);
            }
        }

        public OffsetIndexer Offset => new OffsetIndexer(this);
        public ResizeIndexer Resize => new ResizeIndexer(this);
        public AddressIndexer Address => new AddressIndexer(this);

        /// <summary>Visible cells are not worked out: the range itself is returned.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null) => this;

        /// <summary>Makes this the selection of its sheet; Excel refuses unless the sheet is the active one.</summary>
        public object Select()
        {
            Sheet.Check();
            if (Sheet.Book.App.ActiveSheet != Sheet) throw XlStub.Fail("Select method of Range class failed");
            Sheet.Selection = new Range(Sheet, Rects);
            return true;
        }

        // ---- values ----

        /// <summary>A scalar for one cell (null when empty, double for numbers and dates, string, bool, int error code); else a 1-based object[,] of the first area.</summary>
        public object Value2 { get => Read(false); set => Write(value); }

        /// <summary>As Value2, but a number in a date/time-formatted cell reads as a DateTime.</summary>
        public object Value { get => Read(true); set => Write(value); }

        /// <summary>The text shown: numbers in General, dates per their format; null when the cells show different texts.</summary>
        public object Text
        {
            get
            {
                Sheet.Check();
                string first = null;
                foreach (var (r, c) in CellsOf(First))
                {
                    string t = Display(Sheet.ValueAt(r, c), Sheet.FormatAt(r, c));
                    if (first == null) first = t;
                    else if (first != t) return null;
                }
                return first;
            }
        }

        /// <summary>Reads values as text (no formulas are kept); setting a non-formula value is like setting Value.</summary>
        public object Formula
        {
            get
            {
                var v = Read(false);
                if (v is object[,] a)
                {
                    foreach (var (i, j) in Indexes(a)) a[i, j] = FormulaText(a[i, j]);
                    return a;
                }
                return FormulaText(v);
            }
            set
            {
                if (value is string s && s.StartsWith("="))
                    throw new NotSupportedException("The Excel stand-in does not calculate formulas.");
                Write(value);
            }
        }

        private object Read(bool asValue)
        {
            Sheet.Check();
            var f = First;
            object Get(int r, int c)
            {
                object v = Sheet.ValueAt(r, c);
                return asValue && v is double d && IsDateFormat(Sheet.FormatAt(r, c)) ? FromSerial(d) : v;
            }
            if (f.CellCount == 1) return Get(f.R1, f.C1);
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { f.Rows, f.Cols }, new[] { 1, 1 });
            for (int i = 0; i < f.Rows; i++)
                for (int j = 0; j < f.Cols; j++)
                    arr[i + 1, j + 1] = Get(f.R1 + i, f.C1 + j);
            return arr;
        }

        /// <summary>
        /// A scalar fills every cell; an array (any lower bounds) fills each area from its top-left: a one-row or
        /// one-column array repeats, cells beyond the array get #N/A. Then auto-expansion and Change events.
        /// </summary>
        private void Write(object value)
        {
            Sheet.Check();
            bool any = false;
            if (value is Array arr && (arr.Rank == 1 || arr.Rank == 2))
            {
                int rows = arr.Rank == 2 ? arr.GetLength(0) : 1, cols = arr.Rank == 2 ? arr.GetLength(1) : arr.Length;
                int lb0 = arr.GetLowerBound(0), lb1 = arr.Rank == 2 ? arr.GetLowerBound(1) : 0;
                foreach (var rc in Rects)
                    for (int i = 0; i < rc.Rows; i++)
                        for (int j = 0; j < rc.Cols; j++)
                        {
                            int ii = rows == 1 ? 0 : i, jj = cols == 1 ? 0 : j;
                            object v = ii >= rows || jj >= cols ? (object)ErrNA
                                     : arr.Rank == 2 ? arr.GetValue(lb0 + ii, lb1 + jj) : arr.GetValue(lb0 + jj);
                            any |= Sheet.SetValue(rc.R1 + i, rc.C1 + j, v);
                        }
            }
            else
            {
                foreach (var rc in Rects)
                    foreach (var (r, c) in CellsOf(rc))
                        any |= Sheet.SetValue(r, c, value);
            }
            Sheet.AfterWrite(this, any);
        }

        /// <summary>Empties values, number formats, validation and cell styles.</summary>
        public object Clear()
        {
            Sheet.Check();
            foreach (var k in StoredKeys()) Sheet.Store.Remove(k);
            foreach (var rc in Rects.Where(r => r.WholeColumns))
                for (int c = rc.C1; c <= rc.C2; c++) Sheet.ColumnFormats.Remove(c);
            Sheet.Changed(this);
            return true;
        }

        /// <summary>Empties values only.</summary>
        public object ClearContents()
        {
            Sheet.Check();
            foreach (var k in StoredKeys()) { Sheet.Store[k].Value = null; Sheet.Prune(k); }
            Sheet.Changed(this);
            return true;
        }

        internal int CountNonEmpty() => StoredKeys().Count(k => Sheet.Store[k].Value != null);

        /// <summary>
        /// Converts a value assigned to a cell the way Excel does: numbers (and DateTime, as a serial) become double;
        /// "" and null empty the cell; a leading apostrophe is dropped and keeps the rest as text. In a text ("@")
        /// cell every value is kept as text; otherwise text that reads as a number (15 significant digits kept),
        /// TRUE/FALSE, an ISO date (yyyy-m-d [h:mm[:ss]]) or a time (h:mm[:ss]) is converted.
        /// </summary>
        internal static object ToStored(object v, string format)
        {
            bool text = format == "@";
            double d;
            switch (v)
            {
                case null: return null;
                case System.Reflection.Missing _: return null;
                case DBNull _: return null;
                case string s:
                    if (s.Length == 0) return null;
                    if (s[0] == '\'') return s.Length == 1 ? null : s.Substring(1);
                    return text ? s : Parse(s);
                case char ch: return ToStored(ch.ToString(), format);
                case bool b: return text ? (b ? "TRUE" : "FALSE") : (object)b;
                case DateTime dt: d = ToSerial(dt); break;
                case double _: case float _: case decimal _: case int _: case long _: case short _:
                case byte _: case sbyte _: case uint _: case ulong _: case ushort _:
                    d = Convert.ToDouble(v, CultureInfo.InvariantCulture); break;
                default:
                    throw new ArgumentException("A value of type " + v.GetType() + " cannot be stored in a cell.");
            }
            return text ? d.ToString("G15", CultureInfo.CurrentCulture) : (object)d;
        }

        private static readonly string[] DateFormats = { "yyyy-M-d", "yyyy-M-d H:mm", "yyyy-M-d H:mm:ss", "yyyy/M/d", "yyyy/M/d H:mm", "yyyy/M/d H:mm:ss" };
        private static readonly string[] TimeFormats = { @"h\:mm", @"h\:mm\:ss" };

        private static object Parse(string s)
        {
            string t = s.Trim();
            if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
                return decimal.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var m) ? (double)Keep15Digits(m) : d;
            if (DateTime.TryParseExact(t, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) && dt.Year >= 1900)
                return ToSerial(dt);
            if (TimeSpan.TryParseExact(t, TimeFormats, CultureInfo.InvariantCulture, out var ts) && ts.TotalDays < 1)
                return ts.TotalDays;
            return s;
        }

        // Excel keeps 15 significant digits of a typed number and turns the rest into zeros (no rounding).
        private static decimal Keep15Digits(decimal m)
        {
            if (m == 0) return 0;
            int intDigits = (int)Math.Floor(Math.Log10((double)Math.Abs(m))) + 1;
            int scale = 15 - intDigits;
            if (scale >= 28) return m;
            if (scale >= 0)
            {
                decimal p = (decimal)Math.Pow(10, scale);
                return Math.Truncate(m * p) / p;
            }
            decimal q = (decimal)Math.Pow(10, -scale);
            return Math.Truncate(m / q) * q;
        }

        // Excel's serials count 1900-02-29, which never existed, so dates before 1900-03-01 are one less than OLE dates.
        private static double ToSerial(DateTime dt) => dt < new DateTime(1900, 3, 1) ? dt.ToOADate() - 1 : dt.ToOADate();
        private static DateTime FromSerial(double d) => DateTime.FromOADate(d >= 1 && d < 60 ? d + 1 : d);

        private static bool IsDateFormat(string fmt)
        {
            if (fmt == null || fmt == "@" || fmt == "General") return false;
            string f = fmt.ToLowerInvariant();
            return f.IndexOfAny(new[] { 'y', 'd', 'h', 's' }) >= 0 || f.Contains("mmm");
        }

        private static string Display(object v, string fmt)
        {
            switch (v)
            {
                case null: return "";
                case string s: return s;
                case bool b: return b ? "TRUE" : "FALSE";
                case int e: return ErrorText(e);
                case double d:
                    if (IsDateFormat(fmt))
                    {
                        // Excel's "m"/"mm" mean minutes after "h" or before "s", months elsewhere.
                        string f = fmt.Replace("mm:ss", "\u0001:ss").Replace("h:mm", "h:\u0001").Replace("m", "M")
                                      .Replace("\u0001", "mm").Replace("h", "H");
                        return FromSerial(d).ToString(f, CultureInfo.CurrentCulture);
                    }
                    return fmt == "General" || fmt == "@" ? d.ToString("G15", CultureInfo.CurrentCulture) : d.ToString(fmt, CultureInfo.CurrentCulture);
                default: return Convert.ToString(v, CultureInfo.CurrentCulture);
            }
        }

        private static string ErrorText(int e)
        {
            switch (e)
            {
                case -2146826281: return "#DIV/0!";
                case -2146826246: return "#N/A";
                case -2146826259: return "#NAME?";
                case -2146826288: return "#NULL!";
                case -2146826252: return "#NUM!";
                case -2146826265: return "#REF!";
                case -2146826273: return "#VALUE!";
                default: return "#ERROR";
            }
        }

        private static object FormulaText(object v) =>
            v == null ? "" : v is bool b ? (b ? "TRUE" : "FALSE") : v is int e ? ErrorText(e) : Convert.ToString(v, CultureInfo.InvariantCulture);

        // ---- formats, layout and presentation ----

        /// <summary>
        /// The number format shared by all cells, or null when they differ. Set on whole columns it becomes the
        /// columns' format; "@" (text) makes later assignments stay text.
        /// </summary>
        public object NumberFormat
        {
            get
            {
                Sheet.Check();
                var seen = new HashSet<string>();
                foreach (var rc in Rects)
                {
                    if (rc.WholeColumns)
                        for (int c = rc.C1; c <= rc.C2; c++)
                        {
                            seen.Add(Sheet.ColumnFormats.TryGetValue(c, out var cf) ? cf : "General");
                            foreach (var cell in Sheet.Store.Where(kv => Worksheet.KeyCol(kv.Key) == c && kv.Value.Format != null))
                                seen.Add(cell.Value.Format);
                        }
                    else
                        foreach (var (r, c) in CellsOf(rc)) seen.Add(Sheet.FormatAt(r, c));
                }
                return seen.Count == 1 ? seen.First() : null;
            }
            set
            {
                Sheet.Check();
                string fmt = Convert.ToString(value, CultureInfo.InvariantCulture);
                foreach (var rc in Rects)
                {
                    if (rc.WholeColumns)
                        for (int c = rc.C1; c <= rc.C2; c++)
                        {
                            Sheet.ColumnFormats[c] = fmt;
                            foreach (var k in Sheet.Store.Keys.Where(k => Worksheet.KeyCol(k) == c).ToList())
                            {
                                Sheet.Store[k].Format = null;
                                Sheet.Prune(k);
                            }
                        }
                    else
                        foreach (var (r, c) in CellsOf(rc)) Sheet.Get(r, c).Format = fmt;
                }
            }
        }

        /// <summary>Whole rows/columns only: true when all hidden, false when none, null when mixed.</summary>
        public object Hidden
        {
            get
            {
                var (marks, spans) = RowsOrColumns("get");
                int hidden = 0, total = 0;
                foreach (var (lo, hi) in spans)
                    for (int i = lo; i <= hi; i++, total++) if (marks.Contains(i)) hidden++;
                return hidden == 0 ? false : hidden == total ? (object)true : null;
            }
            set
            {
                var (marks, spans) = RowsOrColumns("set");
                bool hide = Convert.ToBoolean(value);
                foreach (var (lo, hi) in spans)
                    for (int i = lo; i <= hi; i++)
                        if (hide) marks.Add(i); else marks.Remove(i);
            }
        }

        private (HashSet<int>, List<(int, int)>) RowsOrColumns(string verb)
        {
            Sheet.Check();
            if (Rects.All(r => r.WholeRows)) return (Sheet.HiddenRows, Rects.Select(r => (r.R1, r.R2)).ToList());
            if (Rects.All(r => r.WholeColumns)) return (Sheet.HiddenColumns, Rects.Select(r => (r.C1, r.C2)).ToList());
            throw XlStub.Fail("Unable to " + verb + " the Hidden property of the Range class");
        }

        /// <summary>Width of the range's columns (8.43 until set), or null when they differ.</summary>
        public object ColumnWidth
        {
            get
            {
                Sheet.Check();
                var widths = Rects.SelectMany(r => Enumerable.Range(r.C1, r.Cols))
                                  .Select(c => Sheet.ColumnWidths.TryGetValue(c, out var w) ? w : 8.43).Distinct().ToList();
                return widths.Count == 1 ? (object)widths[0] : null;
            }
            set
            {
                Sheet.Check();
                double w = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                foreach (var rc in Rects)
                    for (int c = rc.C1; c <= rc.C2; c++) Sheet.ColumnWidths[c] = w;
            }
        }

        /// <summary>Does nothing: no widths or heights are measured.</summary>
        public object AutoFit() => true;

        public object WrapText { get => GetStyle("WrapText"); set => SetStyle("WrapText", value); }
        public Interior Interior => _interior ?? (_interior = new Interior(this));
        public Font Font => _font ?? (_font = new Font(this));
        public Borders Borders => _borders ?? (_borders = new Borders(this));
        public Validation Validation => new Validation(this);

        /// <summary>On a table's range, records the filter on that table's AutoFilter (no rows are hidden); Field omitted clears them.</summary>
        public object AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd,
                                 object Criteria2 = null, object VisibleDropDown = null)
        {
            Sheet.Check();
            var lo = Sheet.Tables.FirstOrDefault(t => t.Bounds.Contains(Row, Column));
            if (lo == null) { Sheet.AutoFilterMode = true; return true; }
            if (XlStub.IsMissing(Field)) { lo.AutoFilter.Set.Clear(); return true; }
            lo.AutoFilter.Set[Convert.ToInt32(Field)] = new Filter
            {
                On = true,
                Criteria1 = XlStub.IsMissing(Criteria1) ? null : Criteria1,
                Criteria2 = XlStub.IsMissing(Criteria2) ? null : Criteria2,
                Operator = Operator,
            };
            return true;
        }

        /// <summary>Cell style values (Interior.Color, Font.Bold, ...) are kept per cell; a read gives null when the cells differ.</summary>
        internal object GetStyle(string key)
        {
            Sheet.Check();
            object first = null; bool seen = false;
            foreach (var rc in Rects)
                foreach (var (r, c) in CellsOf(rc))
                {
                    object v = null;
                    Sheet.Find(r, c)?.Style?.TryGetValue(key, out v);
                    if (!seen) { first = v; seen = true; }
                    else if (!Equals(first, v)) return null;
                }
            return first;
        }

        internal void SetStyle(string key, object value)
        {
            Sheet.Check();
            foreach (var rc in Rects)
                foreach (var (r, c) in CellsOf(rc))
                {
                    var cell = Sheet.Get(r, c);
                    (cell.Style ?? (cell.Style = new Dictionary<string, object>()))[key] = value;
                }
        }

        // ---- enumeration and helpers ----

        /// <summary>Cells: every cell, area by area, across rows; Rows/Columns: each row/column.</summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var rc in Rects)
            {
                if (_kind == Kind.Rows)
                    for (int r = rc.R1; r <= rc.R2; r++) yield return new Range(Sheet, new[] { new Rect(r, rc.C1, r, rc.C2) }, Kind.Rows);
                else if (_kind == Kind.Columns)
                    for (int c = rc.C1; c <= rc.C2; c++) yield return new Range(Sheet, new[] { new Rect(rc.R1, c, rc.R2, c) }, Kind.Columns);
                else
                    foreach (var (r, c) in CellsOf(rc)) yield return new Range(Sheet, r, c, r, c);
            }
        }

        private static IEnumerable<(int, int)> CellsOf(Rect rc)
        {
            for (int r = rc.R1; r <= rc.R2; r++)
                for (int c = rc.C1; c <= rc.C2; c++)
                    yield return (r, c);
        }

        private static IEnumerable<(int, int)> Indexes(object[,] a)
        {
            for (int i = a.GetLowerBound(0); i <= a.GetUpperBound(0); i++)
                for (int j = a.GetLowerBound(1); j <= a.GetUpperBound(1); j++)
                    yield return (i, j);
        }

        /// <summary>Keys of stored cells inside the areas, found by whichever is smaller: the areas or the store.</summary>
        internal List<long> StoredKeys()
        {
            var keys = new List<long>();
            foreach (var rc in Rects)
            {
                if (rc.CellCount <= Sheet.Store.Count)
                {
                    foreach (var (r, c) in CellsOf(rc))
                        if (Sheet.Store.ContainsKey(Worksheet.Key(r, c))) keys.Add(Worksheet.Key(r, c));
                }
                else
                    keys.AddRange(Sheet.Store.Keys.Where(k => rc.Contains(Worksheet.KeyRow(k), Worksheet.KeyCol(k))));
            }
            return keys.Distinct().ToList();
        }

        private static int ToIndex(object o)
        {
            if (o is string s)
            {
                if (int.TryParse(s, out var n)) return n;
                return ColumnNumber(s);
            }
            return Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }

        internal static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') throw XlStub.Fail("Application-defined or object-defined error");
                n = n * 26 + (ch - 'A' + 1);
            }
            return n;
        }

        internal static string ColumnLetters(int c)
        {
            var sb = new StringBuilder();
            for (; c > 0; c = (c - 1) / 26) sb.Insert(0, (char)('A' + (c - 1) % 26));
            return sb.ToString();
        }

        /// <summary>Parses "B3", "$A$1:$C$9", "A:C", "2:5" and comma-separated areas.</summary>
        internal static Rect[] ParseAddress(string address)
        {
            var rects = new List<Rect>();
            foreach (var part in address.Split(','))
            {
                var ends = part.Trim().Replace("$", "").Split(':');
                if (ends.Length > 2) throw XlStub.Fail("Method 'Range' of object '_Worksheet' failed");
                var (r1, c1) = ParseRef(ends[0]);
                var (r2, c2) = ends.Length == 2 ? ParseRef(ends[1]) : (r1, c1);
                if (r1 == 0 != (r2 == 0) || c1 == 0 != (c2 == 0) || r1 == 0 && c1 == 0)
                    throw XlStub.Fail("Method 'Range' of object '_Worksheet' failed");
                if (r1 == 0) { r1 = 1; r2 = MaxRow; }
                if (c1 == 0) { c1 = 1; c2 = MaxCol; }
                rects.Add(new Rect(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2)));
            }
            return rects.ToArray();
        }

        // "B3" -> (3, 2); "B" -> (0, 2); "3" -> (3, 0).
        private static (int, int) ParseRef(string s)
        {
            int i = 0;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            string letters = s.Substring(0, i), digits = s.Substring(i);
            if (letters.Length == 0 && digits.Length == 0 || letters.Length > 3 || digits.Any(ch => !char.IsDigit(ch)))
                throw XlStub.Fail("Method 'Range' of object '_Worksheet' failed");
            return (digits.Length == 0 ? 0 : int.Parse(digits, CultureInfo.InvariantCulture), letters.Length == 0 ? 0 : ColumnNumber(letters));
        }

        internal string FormatAddress(bool rowAbs, bool colAbs)
        {
            string R(int r) => (rowAbs ? "$" : "") + r;
            string C(int c) => (colAbs ? "$" : "") + ColumnLetters(c);
            return string.Join(",", Rects.Select(rc =>
                rc.WholeColumns ? C(rc.C1) + ":" + C(rc.C2) :
                rc.WholeRows ? R(rc.R1) + ":" + R(rc.R2) :
                rc.CellCount == 1 ? C(rc.C1) + R(rc.R1) :
                C(rc.C1) + R(rc.R1) + ":" + C(rc.C2) + R(rc.R2)));
        }

        /// <summary>"Sheet1!$A$1:$B$2", with the sheet name quoted when needed (the form of a Name's RefersTo).</summary>
        internal string External()
        {
            string n = Sheet.SheetName;
            bool plain = System.Text.RegularExpressions.Regex.IsMatch(n, @"^[A-Za-z_][A-Za-z0-9_.]*$");
            return (plain ? n : "'" + n.Replace("'", "''") + "'") + "!" + FormatAddress(true, true);
        }

        /// <summary>Range.Address[RowAbsolute, ColumnAbsolute, ReferenceStyle]: A1 text, absolute unless false is passed.</summary>
        public class AddressIndexer
        {
            private readonly Range _r;
            internal AddressIndexer(Range r) { _r = r; }

            public string this[object RowAbsolute, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1,
                                object External = null, object RelativeTo = null]
                => _r.FormatAddress(XlStub.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute),
                                    XlStub.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute));
        }

        /// <summary>Range.Offset[RowOffset, ColumnOffset]: every area moved.</summary>
        public class OffsetIndexer
        {
            private readonly Range _r;
            internal OffsetIndexer(Range r) { _r = r; }

            public Range this[object RowOffset, object ColumnOffset = null]
            {
                get
                {
                    int dr = XlStub.IsMissing(RowOffset) ? 0 : ToIndex(RowOffset), dc = XlStub.IsMissing(ColumnOffset) ? 0 : ToIndex(ColumnOffset);
                    return new Range(_r.Sheet, _r.Rects.Select(x => new Rect(x.R1 + dr, x.C1 + dc, x.R2 + dr, x.C2 + dc)).ToArray(), _r._kind);
                }
            }
        }

        /// <summary>Range.Resize[RowSize, ColumnSize]: the first area from its top-left, a size omitted kept.</summary>
        public class ResizeIndexer
        {
            private readonly Range _r;
            internal ResizeIndexer(Range r) { _r = r; }

            public Range this[object RowSize, object ColumnSize = null]
            {
                get
                {
                    var f = _r.First;
                    int rows = XlStub.IsMissing(RowSize) ? f.Rows : ToIndex(RowSize), cols = XlStub.IsMissing(ColumnSize) ? f.Cols : ToIndex(ColumnSize);
                    return new Range(_r.Sheet, f.R1, f.C1, f.R1 + rows - 1, f.C1 + cols - 1);
                }
            }
        }
    }

    /// <summary>The areas of a range, each a Range.</summary>
    public class Areas : IEnumerable
    {
        private readonly List<Range> _items;
        internal Areas(List<Range> items) { _items = items; }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// Data validation of a range. Rules are kept per cell: Add refuses cells that already have one (call Delete first,
    /// as Excel requires); the properties read the first cell's rule and throw when there is none.
    /// </summary>
    public class Validation
    {
        private readonly Range _r;
        internal Validation(Range r) { _r = r; }

        internal sealed class Rule
        {
            public XlDVType Type;
            public object AlertStyle, Operator;
            public string Formula1, Formula2, ErrorTitle = "", ErrorMessage = "";
            public bool IgnoreBlank = true, InCellDropdown = true, ShowError = true;
        }

        public void Add(XlDVType Type, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            _r.Sheet.Check();
            if (Rules().Any()) throw XlStub.Fail("Application-defined or object-defined error");
            var rule = new Rule
            {
                Type = Type,
                AlertStyle = XlStub.IsMissing(AlertStyle) ? XlDVAlertStyle.xlValidAlertStop : AlertStyle,
                Operator = XlStub.IsMissing(Operator) ? XlFormatConditionOperator.xlBetween : Operator,
                Formula1 = XlStub.IsMissing(Formula1) ? null : Convert.ToString(Formula1, CultureInfo.InvariantCulture),
                Formula2 = XlStub.IsMissing(Formula2) ? null : Convert.ToString(Formula2, CultureInfo.InvariantCulture),
            };
            foreach (var rc in _r.Rects)
                for (int r = rc.R1; r <= rc.R2; r++)
                    for (int c = rc.C1; c <= rc.C2; c++)
                        _r.Sheet.Get(r, c).Rule = rule;
        }

        /// <summary>Removes the rules of the range; fine when there are none.</summary>
        public void Delete()
        {
            _r.Sheet.Check();
            foreach (var k in _r.StoredKeys())
            {
                _r.Sheet.Store[k].Rule = null;
                _r.Sheet.Prune(k);
            }
        }

        public string Formula1 => Current().Formula1;
        public string Formula2 => Current().Formula2;
        public bool IgnoreBlank { get => Current().IgnoreBlank; set { foreach (var x in Existing()) x.IgnoreBlank = value; } }
        public bool InCellDropdown { get => Current().InCellDropdown; set { foreach (var x in Existing()) x.InCellDropdown = value; } }
        public bool ShowError { get => Current().ShowError; set { foreach (var x in Existing()) x.ShowError = value; } }
        public string ErrorTitle { get => Current().ErrorTitle; set { foreach (var x in Existing()) x.ErrorTitle = value; } }
        public string ErrorMessage { get => Current().ErrorMessage; set { foreach (var x in Existing()) x.ErrorMessage = value; } }

        private IEnumerable<Rule> Rules() =>
            _r.StoredKeys().Select(k => _r.Sheet.Store[k].Rule).Where(x => x != null).Distinct();

        private List<Rule> Existing()
        {
            var list = Rules().ToList();
            if (list.Count == 0) throw XlStub.Fail("Application-defined or object-defined error");
            return list;
        }

        private Rule Current()
        {
            _r.Sheet.Check();
            return _r.Sheet.Find(_r.Row, _r.Column)?.Rule ?? throw XlStub.Fail("Application-defined or object-defined error");
        }
    }
}
