// Stand-in of Excel/Office for running the ElroRia add-in off Windows: the Excel enums the add-in names, with the PIA values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }

    public enum XlMousePointer { xlDefault = -4143, xlWait = 2 }

    public enum XlReferenceStyle { xlA1 = 1 }

    public enum XlDVType { xlValidateDecimal = 2, xlValidateList = 3, xlValidateDate = 4 }

    public enum XlDVAlertStyle { xlValidAlertStop = 1, xlValidAlertWarning = 2 }

    public enum XlFormatConditionOperator { xlBetween = 1 }

    public enum XlListObjectSourceType { xlSrcRange = 1 }

    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }

    public enum XlTableStyleElementType { xlHeaderRow = 1, xlRowStripe1 = 5, xlRowStripe2 = 6 }

    public enum XlLineStyle { xlContinuous = 1 }

    public enum XlBorderWeight { xlThin = 2 }

    public enum XlAutoFilterOperator { xlAnd = 1 }

    public enum XlSortOrientation { xlSortColumns = 1, xlSortRows = 2 }

    public enum XlSortMethod { xlPinYin = 1 }

    public enum XlCellType { xlCellTypeVisible = 12 }

    public enum XlPattern { xlPatternNone = -4142 }

    public enum XlSortOrder { xlAscending = 1, xlDescending = 2 }

    public enum XlSortOn { xlSortOnValues = 0 }

    public enum XlSortDataOption { xlSortNormal = 0 }

    // Named only in `using` aliases (ExcelGrid.DependentLookups.cs); no value is used.
    public enum XlAutoFillType { }
    public enum XlColorIndex { }
    public enum XlHAlign { }
    public enum XlPageOrientation { }
    public enum XlPaperSize { }
    public enum XlRowCol { }
    // Not a PIA type (it is the name of a parameter of ListObjects.Add), but an alias names it.
    public enum XlListObjectHasHeaders { }
}
