using System;
using System.Globalization;
using System.Linq;

namespace ElroRia
{
    /// <summary>
    /// Produces catalogue/workbook text from a value without losing information that
    /// <c>ToString()</c> discards.
    /// </summary>
    public static class SqlValueFormatter
    {
        // Whole-valued doubles below this magnitude are written out in full with "F0".
        private const double MaxExpandedMagnitude = 1e21;

        /// <summary>
        /// Converts any supported cell/record.value to its canonical text form.
        /// Returns null for null or DBNull so callers test for a missing value first.
        /// </summary>
        public static string? ToText(object? value)
        {
            if (value == null || value == DBNull.Value)
                return null;

            switch (value)
            {
                // Strings pass through untouched, surrounding whitespace included.
                case string s:       return s;
                case bool b:         return b ? bool.TrueString : bool.FalseString;
                case double d:       return FromDouble(d);
                // A float goes through its own round-trip text, so 0.1f stays "0.1".
                case float f:        return FromDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                case decimal m:      return m.ToString(CultureInfo.InvariantCulture);
                case DateTime dt:    return FromDateTime(dt);
                case DateTimeOffset dto:
                    // The offset is included so values in different zones produce different text.
                    return dto.Millisecond != 0
                        ? dto.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture)
                        : dto.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture);
                case TimeSpan ts:    return ts.ToString("c", CultureInfo.InvariantCulture);
                case byte[] bytes:   return ToHexString(bytes);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// A whole-valued finite double below 1e21 in magnitude prints without a fractional
        /// part or exponent. Everything else keeps round-trippable "R" digits.
        /// </summary>
        private static string FromDouble(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                return d.ToString(CultureInfo.InvariantCulture);

            // For whole values F0 prints every digit, e.g. 1e15 becomes "1000000000000000" instead
            // of "1E+15".
            if (d == Math.Floor(d) && Math.Abs(d) < MaxExpandedMagnitude)
                return d.ToString("F0", CultureInfo.InvariantCulture);

            // R round-trips the double, e.g. 0.1 stays "0.1" and large values keep exponent form.
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Date only at midnight, seconds otherwise, and milliseconds only when present.
        /// </summary>
        private static string FromDateTime(DateTime dt)
        {
            // A midnight time is printed as a bare date, so a date-only value and midnight on the
            // same day give the same text.
            if (dt.TimeOfDay == TimeSpan.Zero)
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            if (dt.Millisecond != 0)
                return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uppercase hex with a leading "0x" literal.
        /// </summary>
        private static string ToHexString(byte[]? bytes)
        {
            if (bytes == null)
                return null!;

            // Two characters per byte plus the two-character prefix; an empty array yields "0x".
            var result = new char[(bytes.Length * 2) + 2];
            result[0] = '0';
            result[1] = 'x';
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                result[2 + (i * 2)] = GetHexChar(b >> 4);
                result[3 + (i * 2)] = GetHexChar(b & 0xF);
            }
            return new string(result);
        }

        private static char GetHexChar(int nibble)
        {
            // Values 10 to 15 map to 'A' to 'F', so the output is always uppercase.
            return (char)(nibble < 10 ? '0' + nibble : 'A' + (nibble - 10));
        }
    }
}
