using System;

namespace ElroRia
{
    /// <summary>
    /// Mapping between a .NET date/time and the serial number an Excel cell stores.
    /// </summary>
    /// <remarks>
    /// Excel's date serial counts the non-existent 29 February 1900, so serials before
    /// 1900-03-01 are one day lower than the matching OLE Automation date.
    /// </remarks>
    public static class ExcelSerialDate
    {
        private static readonly DateTime FirstSerialDate = new DateTime(1900, 1, 1);
        private static readonly DateTime FirstAlignedDate = new DateTime(1900, 3, 1);

        /// <summary>False below 1900-01-01, where a cell cannot represent the value at all.</summary>
        public static bool CanRepresent(DateTime value)
        {
            // The time of day is ignored; 1900-01-01 00:00 is the earliest allowed value.
            return value >= FirstSerialDate;
        }

        /// <summary>DateTime -> serial. Dates before 1900-03-01 are one day lower than the raw OLE offset.</summary>
        public static double ToSerial(DateTime value)
        {
            double raw = value.ToOADate();
            // Example: 1900-01-01 has OLE date 2 and serial 1; 1900-03-01 is 61 in both systems.
            return value < FirstAlignedDate ? raw - 1D : raw;
        }

        /// <summary>
        /// Serial -> DateTime. Serials from 1 up to the phantom 29 February are shifted by one day.
        /// </summary>
        public static DateTime FromSerial(double serial)
        {
            // Serial 60, the phantom 29 February, is outside this range and maps to OLE 60, which
            // is 28 February 1900.
            if (serial >= 1D && serial < 60D)
                return DateTime.FromOADate(serial + 1D);

            return DateTime.FromOADate(serial);
        }
    }
}
