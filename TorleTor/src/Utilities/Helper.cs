using System;
using System.Linq;
using System.Text;

namespace TorleTor.Utilities
{
    public static class Helper
    {
        /// <summary>
        /// Lets every device serial pass the authorisation checks. Nothing sets it.
        /// </summary>
        public static bool SkipSerial { get; }

        /// <summary>
        /// The digits of the text read as one number; 0 when it holds none.
        /// </summary>
        public static long GetNumericChars(string text)
        {
            var digits = new string((text ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
            return digits.Length == 0 ? 0 : long.Parse(digits);
        }

        /// <summary>
        /// The text with every white-space character taken out.
        /// </summary>
        public static string AllTrim(this string text)
        {
            return new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Persian and Arabic-Indic digits become the Latin digits 0-9; other characters stay.
        /// </summary>
        public static string CleansingNumberToLatin(string text)
        {
            var result = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c >= '\u06F0' && c <= '\u06F9')
                    result.Append((char)('0' + (c - '\u06F0')));
                else if (c >= '\u0660' && c <= '\u0669')
                    result.Append((char)('0' + (c - '\u0660')));
                else
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Encrypted resources are not decoded here: this always throws, and every caller falls
        /// back to the text as it was read.
        /// </summary>
        public static string Decrypt(string text, string key = null, bool isResource = false)
        {
            throw new NotSupportedException("Decrypt");
        }

        /// <summary>
        /// No caller shows what the formatted text holds or what is set from it, so this is not
        /// supported: it throws, and FaceDevice and FaceFingerDevice report false.
        /// </summary>
        public static bool SetAutoDateTime(string formatedText)
        {
            throw new NotSupportedException("SetAutoDateTime");
        }
    }
}
