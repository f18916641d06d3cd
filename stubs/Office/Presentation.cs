// Stand-in of Excel/Office for running the ElroRia add-in off Windows: presentation objects, stored and read back only.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>Fill of a range's cells (kept per cell), or of a table style element.</summary>
    public class Interior
    {
        private readonly Range _r;
        private readonly Dictionary<string, object> _own = new Dictionary<string, object>();
        internal Interior(Range r) { _r = r; }

        /// <summary>null means no fill.</summary>
        public object Color { get => Get("Interior.Color"); set => Set("Interior.Color", value); }

        /// <summary>xlPatternNone removes the fill, so Color then reads null.</summary>
        public object Pattern
        {
            get => Get("Interior.Pattern");
            set
            {
                Set("Interior.Pattern", value);
                if (value != null && System.Convert.ToInt32(value) == (int)XlPattern.xlPatternNone) Set("Interior.Color", null);
            }
        }

        private object Get(string k) => _r != null ? _r.GetStyle(k) : _own.TryGetValue(k, out var v) ? v : null;
        private void Set(string k, object v) { if (_r != null) _r.SetStyle(k, v); else _own[k] = v; }
    }

    /// <summary>Font of a range's cells (kept per cell), or of a table style element.</summary>
    public class Font
    {
        private readonly Range _r;
        private readonly Dictionary<string, object> _own = new Dictionary<string, object>();
        internal Font(Range r) { _r = r; }

        public object Color { get => Get("Font.Color"); set => Set("Font.Color", value); }
        public object Bold { get => Get("Font.Bold"); set => Set("Font.Bold", value); }

        private object Get(string k) => _r != null ? _r.GetStyle(k) : _own.TryGetValue(k, out var v) ? v : null;
        private void Set(string k, object v) { if (_r != null) _r.SetStyle(k, v); else _own[k] = v; }
    }

    /// <summary>Borders of a range's cells, kept per cell.</summary>
    public class Borders
    {
        private readonly Range _r;
        internal Borders(Range r) { _r = r; }

        public object Color { get => _r.GetStyle("Borders.Color"); set => _r.SetStyle("Borders.Color", value); }
        public object LineStyle { get => _r.GetStyle("Borders.LineStyle"); set => _r.SetStyle("Borders.LineStyle", value); }
        public object Weight { get => _r.GetStyle("Borders.Weight"); set => _r.SetStyle("Borders.Weight", value); }
    }

    /// <summary>A table's filter settings as recorded by Range.AutoFilter; rows are not hidden.</summary>
    public class AutoFilter
    {
        private readonly ListObject _lo;
        internal readonly Dictionary<int, Filter> Set = new Dictionary<int, Filter>();
        internal AutoFilter(ListObject lo) { _lo = lo; }

        public Filters Filters => new Filters(this, _lo.Cols);
    }

    /// <summary>One filter per table column (1-based); a column without a filter has On = false.</summary>
    public class Filters
    {
        private readonly AutoFilter _af;
        internal Filters(AutoFilter af, int count) { _af = af; Count = count; }

        public int Count { get; }
        /// <summary>
        /// Any index, even 0 or one past Count, gives a fresh Filter with On false in this stub,
        /// whereas Excel raises an error for an index out of range.
        /// </summary>
        public Filter this[int Index] => _af.Set.TryGetValue(Index, out var f) ? f : new Filter();
    }

    public class Filter
    {
        public bool On { get; internal set; }
        public object Criteria1 { get; internal set; }
        public object Criteria2 { get; internal set; }
        public XlAutoFilterOperator Operator { get; set; }
    }

    /// <summary>A table's sort settings; Apply does not reorder rows.</summary>
    public class Sort
    {
        public SortFields SortFields { get; } = new SortFields();
        public XlYesNoGuess Header { get; set; }
        public bool MatchCase { get; set; }
        public XlSortOrientation Orientation { get; set; } = XlSortOrientation.xlSortColumns;
        public XlSortMethod SortMethod { get; set; } = XlSortMethod.xlPinYin;
        internal Range Target;

        public void SetRange(Range Rng) { Target = Rng; }
        public void Apply() { }
    }

    public class SortFields
    {
        private readonly List<SortField> _list = new List<SortField>();

        public int Count => _list.Count;
        /// <summary>
        /// An index below 1 or above Count throws ArgumentOutOfRangeException from the list in this
        /// stub, whereas Excel raises a COMException.
        /// </summary>
        public SortField this[object Index] => _list[System.Convert.ToInt32(Index) - 1];
        public void Clear() => _list.Clear();

        /// <summary>
        /// CustomOrder is accepted but ignored in this stub, unlike Excel, which sorts by that
        /// custom list.
        /// </summary>
        public SortField Add(Range Key, object SortOn = null, object Order = null, object CustomOrder = null, object DataOption = null)
        {
            var f = new SortField
            {
                Key = Key,
                SortOn = XlStub.IsMissing(SortOn) ? XlSortOn.xlSortOnValues : (XlSortOn)System.Convert.ToInt32(SortOn),
                Order = XlStub.IsMissing(Order) ? XlSortOrder.xlAscending : (XlSortOrder)System.Convert.ToInt32(Order),
                DataOption = XlStub.IsMissing(DataOption) ? XlSortDataOption.xlSortNormal : (XlSortDataOption)System.Convert.ToInt32(DataOption),
            };
            _list.Add(f);
            return f;
        }
    }

    public class SortField
    {
        public Range Key { get; internal set; }
        public XlSortOn SortOn { get; set; }
        public XlSortOrder Order { get; set; }
        public XlSortDataOption DataOption { get; set; }
    }

    /// <summary>A workbook's custom table styles, by name; looking up an unknown name throws, as in Excel.</summary>
    public class TableStyles
    {
        private readonly Dictionary<string, TableStyle> _styles = new Dictionary<string, TableStyle>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only styles made by Add are held, so a built-in name such as TableStyleMedium2 throws
        /// here, unlike Excel, whose collection also holds its built-in styles.
        /// </summary>
        public TableStyle this[object Index] =>
            _styles.TryGetValue(System.Convert.ToString(Index), out var s) ? s : throw XlStub.Fail("Subscript out of range");

        public TableStyle Add(string TableStyleName)
        {
            if (_styles.ContainsKey(TableStyleName)) throw XlStub.Fail("A table style with this name already exists.");
            return _styles[TableStyleName] = new TableStyle();
        }
    }

    public class TableStyle
    {
        public TableStyleElements TableStyleElements { get; } = new TableStyleElements();
    }

    public class TableStyleElements
    {
        private readonly Dictionary<XlTableStyleElementType, TableStyleElement> _elements = new Dictionary<XlTableStyleElementType, TableStyleElement>();

        public TableStyleElement this[XlTableStyleElementType Index] =>
            _elements.TryGetValue(Index, out var e) ? e : (_elements[Index] = new TableStyleElement());
    }

    public class TableStyleElement
    {
        public Interior Interior { get; } = new Interior(null);
        public Font Font { get; } = new Font(null);
    }
}
