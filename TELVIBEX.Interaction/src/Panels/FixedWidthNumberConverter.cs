/*
 * One-way WPF converter that renders a number as a sign column plus a fixed count of digit
 * positions, so values line up in a column. Convert turns the input into a double, takes the digit
 * count from the binding parameter and checks a small cache. Only on a cache miss does it format
 * through _ConvertCore.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TELVIBEX.Interaction.Panels
{
    public class FixedWidthNumberConverter : IValueConverter
    {
        private const int DefaultTotalDigits = 7;

        /// <summary>
        /// Eight-slot ring cache written round-robin by _cacheWriteCursor. Each slot holds an
        /// input, its digit count and the formatted string, and a null result marks an empty slot.
        /// </summary>
        private readonly double[] _cachedInputs = new double[_CacheSlots];
        private readonly int[] _cachedParams = new int[_CacheSlots];
        private readonly string[] _cachedResults = new string[_CacheSlots];
        private int _cacheWriteCursor;
        private const int _CacheSlots = 8;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;

            double d;
            try
            {
                d = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Values that cannot become a double, such as the text "abc", are shown unchanged
                // as their own text.
                return value.ToString();
            }

            int totalDigits = DefaultTotalDigits;
            // A missing, non-integer, zero or negative parameter keeps the default of 7 digits.
            if (parameter != null && int.TryParse(parameter.ToString(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) && p > 0)
            {
                totalDigits = p;
            }

            for (int i = 0; i < _CacheSlots; i++)
            {
                // A hit needs the same digit count and an input within 1e-12 of the cached one.
                if (_cachedResults[i] != null && _cachedParams[i] == totalDigits
                    && Math.Abs(_cachedInputs[i] - d) < 1e-12)
                {
                    return _cachedResults[i];
                }
            }

            string result = _ConvertCore(d, totalDigits);

            int slot = _cacheWriteCursor;
            _cachedInputs[slot] = d;
            _cachedParams[slot] = totalDigits;
            _cachedResults[slot] = result;
            // Each miss overwrites the slot after the last one written, so the ninth distinct
            // value replaces slot 0.
            _cacheWriteCursor = (slot + 1) % _CacheSlots;

            return result;
        }

        private static string _ConvertCore(double d, int totalDigits)
        {
            // Positive numbers get a space in the sign position, so positive and negative strings
            // have the same width.
            string signPrefix = d < 0 ? "-" : " ";
            double absVal = Math.Abs(d);
            int integerDigits = absVal < 1.0
                ? 1
                : (int)Math.Floor(Math.Log10(absVal)) + 1;

            // When the integer part already fills the width, decimals are dropped and the value is
            // rounded half away from zero. For example, 12345678.5 with 7 digits gives "
            // 12345679", which is wider than 7.
            if (integerDigits >= totalDigits)
            {
                long rounded = (long)Math.Round(absVal, MidpointRounding.AwayFromZero);
                string rs = rounded.ToString(CultureInfo.InvariantCulture);
                if (rs.Length < totalDigits) rs = rs.PadLeft(totalDigits, ' ');
                return signPrefix + rs;
            }

            // Positions left over after the integer part go to decimals. For example, 3.14159 with
            // 7 digits has one integer digit and uses F6, giving " 3.141593".
            int decimalPlaces = totalDigits - integerDigits;
            string fmt = "F" + decimalPlaces.ToString(CultureInfo.InvariantCulture);
            string formattedAbs = absVal.ToString(fmt, CultureInfo.InvariantCulture);

            int dotIdx = formattedAbs.IndexOf('.');
            int realIntLen = dotIdx < 0 ? formattedAbs.Length : dotIdx;

            // Rounding can carry into an extra integer digit. For example, 9.9999999 with 7 digits
            // formats as F6 to "10.000000", so integer digits become 2 and it is reformatted as
            // F5, giving " 10.00000".
            if (realIntLen > integerDigits)
            {
                integerDigits = realIntLen;
                if (integerDigits >= totalDigits)
                {
                    long rounded = (long)Math.Round(absVal, MidpointRounding.AwayFromZero);
                    string rs = rounded.ToString(CultureInfo.InvariantCulture);
                    if (rs.Length < totalDigits) rs = rs.PadLeft(totalDigits, ' ');
                    return signPrefix + rs;
                }
                decimalPlaces = totalDigits - integerDigits;
                fmt = "F" + decimalPlaces.ToString(CultureInfo.InvariantCulture);
                formattedAbs = absVal.ToString(fmt, CultureInfo.InvariantCulture);
            }

            return signPrefix + formattedAbs;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source untouched on any target-to-source update.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
