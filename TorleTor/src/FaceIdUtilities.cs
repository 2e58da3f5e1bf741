/*
 * Holds the key names used in quote-delimited key="value" text records, and the helpers that read
 * those records. ExtractTokenData and its variants find a key followed by an equals sign and
 * return the text between the quote after it and the next double quote. StFaceFingerUserInfo.Parse
 * builds a user entirely from these calls. ConvertToDateTime turns a date and time string into a
 * DateTime, reading large years as Gregorian and smaller ones as Persian calendar years.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorleTor
{
    internal class FaceIdUtilities
    {
        #region Constants
        public const string DatePattern = "yyyy-MM-dd";
        public const string TimePattern = "HH:mm:ss";

        /// <summary>
        /// Each key is searched for with "=" appended, so the value must follow directly as ="...".
        /// </summary>
        public const string DateTimeToken = "time";
        public const string IdToken = "id";
        public const string NameToken = "name";
        public const string CardNumberToken = "card_num";
        public const string AuthorityToken = "authority";
        public const string CheckTypeToken = "check_type";
        public const string OpenDoorTypeToken = "opendoor_type";
        public const string FaceDataToken = "face_data";
        public const string TypeToken = "type";
        public const string CardToken = "card";
        public const string FaceToken = "face";
        public const string PhotoToken = "photo";
        public const string NumberToken = "num";
        public const string PasswordToken = "password";
        public const string StatusToken = "status";
        public const string DeviceIdToken = "dev_id";
        public const string EditionToken = "edition";
        public const string RegisterTypeToken = "register_type";
        public const string EnterTypeToken = "enterType";

        public const string StFace710NEdition = "1.007";
        public const string StFace110Edition = "1.004";
        public const string StFace110NEdition = "1.100";

        public const string MaxRecognitionCount = "max_faceregist";
        public const string FaceDefinedCount = "real_faceregist";
        #endregion Constants

        #region Utilities
        /// <summary>
        /// Splits on the first space, then on hyphens and colons. Input without a space, or with
        /// fewer than three parts on either side, throws IndexOutOfRangeException, and non-numeric
        /// parts throw FormatException.
        /// </summary>
        public static DateTime ConvertToDateTime(string dateTime)
        {
            var dts = dateTime.Split(' ');
            var ds = dts[0].Split('-');
            var ts = dts[1].Split(':');

            var year = Convert.ToInt32(ds[0]);
            var month = Convert.ToInt32(ds[1]);
            var day = Convert.ToInt32(ds[2]);

            var hour = Convert.ToInt32(ts[0]);
            var minute = Convert.ToInt32(ts[1]);
            var second = Convert.ToInt32(ts[2]);

            if (year > 1800)
            {
                return new DateTime(year, month, day, hour, minute, second);
            }

            // Years below 1390 keep their third and fourth digits behind "14": 1302 becomes 1402.
            // A year with fewer than four digits makes Substring throw.
            if (year < 1390)
            {
                year = int.Parse("14" + year.ToString().Substring(2, 2));
            }
            // Years from 1390 to 1800 pass through unchanged, and the Persian date is converted to
            // the matching Gregorian DateTime.
            var dateResult = new PersianCalendar().ToDateTime(year, month, day, hour, minute, second, 0);
            return dateResult;
        }
        #endregion Utilities

        #region data base functions
        /// <summary>
        /// Uses the first occurrence of the key plus "=" anywhere in data, as a plain substring
        /// match, so "id=" also matches inside "dev_id=". A missing key throws
        /// InvalidRecordException, and a value with no closing quote makes Substring throw.
        /// Example: for id="12" name="x" and key id, the value starts at 4, the next quote is at 6,
        /// and "12" is returned.
        /// </summary>
        public static string ExtractTokenData(string data, string tokenName, out int index)
        {
            tokenName += "=";

            index = data.IndexOf(tokenName);
            if (index == -1)
            {
                throw new InvalidRecordException(data);
            }

            var valueStartIndex = index + tokenName.Length + 1;
            return data.Substring(valueStartIndex, data.IndexOf("\"", valueStartIndex) - valueStartIndex);
        }

        public static string ExtractTokenData(string data, string tokenName)
        {
            int index;
            return ExtractTokenData(data, tokenName, out index);
        }

        /// <summary>
        /// An empty result means the key was missing, the value was unterminated or the value was
        /// really empty; callers cannot tell these apart.
        /// </summary>
        public static string TryExtractTokenData(string data, string tokenName)
        {
            try
            {
                int index;
                return ExtractTokenData(data, tokenName, out index);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike ExtractTokenData, a missing key returns an empty string with index set to -1.
        /// Callers loop by passing the previous index plus one as startIndex.
        /// </summary>
        public static string ExtractNextTokenData(string data, string tokenName, int startIndex, out int index)
        {
            tokenName += "=";

            index = data.IndexOf(tokenName, startIndex);
            if (index == -1)
            {
                return string.Empty;
            }

            var valueStartIndex = index + tokenName.Length + 1;
            return data.Substring(valueStartIndex, data.IndexOf("\"", valueStartIndex) - valueStartIndex);
        }

        /// <summary>
        /// Collects every value after name=" in order, cutting data down after each match; a value
        /// without a closing quote throws. Example: name="a.jpg" name="b.jpg" gives a.jpg and
        /// b.jpg.
        /// </summary>
        public static List<string> ExtractAllPictureName(string data)
        {
            var result = new List<string>();
            while (data.IndexOf("name=\"") != -1)
            {
                var index = data.IndexOf("name=\"") + "name=\"".Length;
                data = data.Substring(index);
                var last = data.IndexOf("\"");
                var pictureName = data.Substring(0, last);
                result.Add(pictureName);
                // Leaves the closing quote at the start, so the next search begins past the value
                // just read.
                data = data.Substring(last);
            }

            return result;
        }


        #endregion



    }
}
