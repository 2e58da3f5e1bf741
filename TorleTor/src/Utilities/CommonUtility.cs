namespace TorleTor.Utilities
{
    public static class CommonUtility
    {
        /// <summary>
        /// Persian Yeh and Keheh become their Arabic forms (toArabic) or back (otherwise), so that
        /// names match what the terminal stores.
        /// </summary>
        public static string ConvertToArabicString(this string text, bool toArabic = true)
        {
            if (text == null)
                return null;
            return toArabic
                ? text.Replace('\u06CC', '\u064A').Replace('\u06A9', '\u0643')
                : text.Replace('\u064A', '\u06CC').Replace('\u0643', '\u06A9');
        }

        public static string ConvertDecimalTo3_5Digit(this long value)
        {
            return StClockZ.ConvertDecimalTo3_5Digit(value);
        }

        public static long Convert3_5DigitToDecimal(this long value)
        {
            return StClockZ.Convert3_5DigitToDecimal(value.ToString());
        }
    }
}
