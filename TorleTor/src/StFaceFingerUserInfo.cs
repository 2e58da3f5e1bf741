/*
 * Holds one user's identity, card, password, privilege and biometric data (face strings and bytes,
 * fingers, palms), and converts it to and from the key="value" text that FaceIdUtilities reads.
 * Parse extracts the fields into a StFaceUserInfo, the type that also carries check and open-door
 * types. ToString with format F110, F710 or F710N writes the same keys back so that Parse can read
 * them. bytesToInt and intToBytes convert between bytes and little-endian ints, and Clone gives a
 * shallow copy.
 */
using System;
using System.Collections.Generic;
using TorleTor.Properties;

namespace TorleTor
{
    [Serializable]
    public class StFaceFingerUserInfo : IFormattable, ICloneable
    {
        #region Constants
        /// <summary>
        /// Writes one field as key="value" followed by a space. A value that contains a double
        /// quote would end early when read back.
        /// </summary>
        private const string DataFieldFormat = "{0}=\"{1}\" ";
        #endregion Constants

        #region Properties
        public long Id { get; set; }
        public string UserName { get; set; }
        public string CardNumber { get; set; }
        public string PersonalNumber { get; set; }
        public string Password { get; set; }
        public int Privilege { get; set; }
        public FaceIdAuthority Authority { get; set; }
        public ZkVerifyStyle VerifyStyle { get; set; }
        public byte[] FaceImage { get; set; }

        /// <summary>
        /// The collections start empty and non-null, so Parse can add to FaceData directly; the
        /// setters accept any replacement, null included.
        /// </summary>
        private List<string> _faceData = new List<string>();
        public List<string> FaceData
        {
            get => _faceData;
            set => _faceData = value;
        }

        private byte[] _faceDataBytes = new byte[0];
        public byte[] FaceDataBytes
        {
            get => _faceDataBytes;
            set => _faceDataBytes = value;
        }

        private List<Finger> _fingerData = new List<Finger>();

        public List<Finger> FingerData
        {
            get => _fingerData;
            set => _fingerData = value;
        }

        private List<Palm> _palmData = new List<Palm>();

        public List<Palm> PalmData
        {
            get => _palmData;
            set => _palmData = value;
        }

        public int GroupIndex { get; set; }

        public string[] TimeZones { get; set; }
        #endregion Properties

        #region Utilities
        public static StFaceUserInfo Parse(string data)
        {
            // id, name and card_num are required: a missing key throws InvalidRecordException, and
            // a non-numeric id throws FormatException.
            var result = new StFaceUserInfo
            {
                Id = Convert.ToInt64(FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.IdToken)),
                UserName = FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.NameToken),
                CardNumber = FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.CardNumberToken)
            };

            #region Authority
            var authority = FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.AuthorityToken);
            // Three spellings map to the same authority. Any unlisted code leaves Authority
            // unassigned.
            switch (authority)
            {
                case "0X0":
                case "0X11":
                case "0X00":
                    result.Authority = FaceIdAuthority.AttendanceAndAccessControl;
                    break;
                case "0X55":
                    result.Authority = FaceIdAuthority.AttendanceOnly;
                    break;
                case "0XAA":
                    result.Authority = FaceIdAuthority.AccessControlOnly;
                    break;
                case "0XFF":
                    result.Authority = FaceIdAuthority.Others;
                    break;
            }
            #endregion Authority

            #region Check Type
            // Each token is a substring test on the whole value. The card and face branches assign
            // BothFaceAndCard when the value contains "&", which discards bits set so far, so they
            // must run before the photo, num and password bits are added. Example:
            // face&card|password gives BothFaceAndCard plus Password.
            result.CheckmethodType = FaceIdCheckmethodType.None;
            var type = FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.CheckTypeToken);
            if (type.IndexOf(FaceIdUtilities.CardToken) >= 0)
            {
                if (type.IndexOf("&") >= 0)
                {
                    result.CheckmethodType = FaceIdCheckmethodType.BothFaceAndCard;
                }
                else
                {
                    result.CheckmethodType |= FaceIdCheckmethodType.Card;
                }
            }

            if (type.IndexOf(FaceIdUtilities.FaceToken) >= 0)
            {
                if (type.IndexOf("&") >= 0)
                {
                    result.CheckmethodType = FaceIdCheckmethodType.BothFaceAndCard;
                }
                else
                {
                    result.CheckmethodType |= FaceIdCheckmethodType.Face;
                }
            }

            if (type.IndexOf(FaceIdUtilities.PhotoToken) >= 0)
            {
                result.CheckmethodType |= FaceIdCheckmethodType.Photo;
            }

            if (type.IndexOf(FaceIdUtilities.NumberToken) >= 0)
            {
                result.CheckmethodType |= FaceIdCheckmethodType.Number;
            }

            if (type.IndexOf(FaceIdUtilities.PasswordToken) >= 0)
            {
                result.CheckmethodType |= FaceIdCheckmethodType.Password;
            }
            #endregion Check Type

            #region Opendoor Type
            // The same rules as the check type, applied to the required opendoor_type value.
            result.OpenDoorType = FaceIdCheckmethodType.None;
            type = FaceIdUtilities.ExtractTokenData(data, FaceIdUtilities.OpenDoorTypeToken);
            if (type.IndexOf(FaceIdUtilities.CardToken) >= 0)
            {
                if (type.IndexOf("&") >= 0)
                {
                    result.OpenDoorType = FaceIdCheckmethodType.BothFaceAndCard;
                }
                else
                {
                    result.OpenDoorType |= FaceIdCheckmethodType.Card;
                }
            }

            if (type.IndexOf(FaceIdUtilities.FaceToken) >= 0)
            {
                if (type.IndexOf("&") >= 0)
                {
                    result.OpenDoorType = FaceIdCheckmethodType.BothFaceAndCard;
                }
                else
                {
                    result.OpenDoorType |= FaceIdCheckmethodType.Face;
                }
            }

            if (type.IndexOf(FaceIdUtilities.PhotoToken) >= 0)
            {
                result.OpenDoorType |= FaceIdCheckmethodType.Photo;
            }

            if (type.IndexOf(FaceIdUtilities.NumberToken) >= 0)
            {
                result.OpenDoorType |= FaceIdCheckmethodType.Number;
            }

            if (type.IndexOf(FaceIdUtilities.PasswordToken) >= 0)
            {
                result.OpenDoorType |= FaceIdCheckmethodType.Password;
            }
            #endregion Opendoor Type

            // The password key is optional; when it is missing, an empty string is stored.
            result.Password = FaceIdUtilities.TryExtractTokenData(data, FaceIdUtilities.PasswordToken);

            #region Face Datas
            // Reads the face_data values in order, with each search starting one past the previous
            // match so the same key is not found twice. The loop ends at the first missing or
            // empty value.
            var startIndex = 0;
            while (true)
            {
                type = FaceIdUtilities.ExtractNextTokenData(data, FaceIdUtilities.FaceDataToken, startIndex + 1, out startIndex);

                if (string.IsNullOrEmpty(type))
                {
                    break;
                }

                result.FaceData.Add(type);
            }
            #endregion

            return result;
        }

        /// <summary>
        /// Any exception from Parse, including one for a missing required key, gives false and a
        /// null result.
        /// </summary>
        public static bool TryParse(string data, out StFaceUserInfo result)
        {
            try
            {
                result = Parse(data);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// F110, F710 and F710N write the user as the face terminal's SetEmployee takes it: the
        /// fields that Parse reads back from its replies. Any other format is the plain ToString.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            if (format != "F110" && format != "F710" && format != "F710N")
                return ToString();
            // Check and open-door types exist only on StFaceUserInfo; for any other instance
            // faceUser is null and FaceIdCheckmethodType.None is written for both. Example: Id 7
            // starts the text with id="7" followed by a space.
            var faceUser = this as StFaceUserInfo;
            var text = new System.Text.StringBuilder()
                .AppendFormat(DataFieldFormat, FaceIdUtilities.IdToken, Id)
                .AppendFormat(DataFieldFormat, FaceIdUtilities.NameToken, UserName)
                .AppendFormat(DataFieldFormat, FaceIdUtilities.CardNumberToken, CardNumber)
                .AppendFormat(DataFieldFormat, FaceIdUtilities.AuthorityToken, AuthorityText(Authority))
                .AppendFormat(DataFieldFormat, FaceIdUtilities.CheckTypeToken, CheckTypeText(faceUser?.CheckmethodType ?? FaceIdCheckmethodType.None))
                .AppendFormat(DataFieldFormat, FaceIdUtilities.OpenDoorTypeToken, CheckTypeText(faceUser?.OpenDoorType ?? FaceIdCheckmethodType.None))
                .AppendFormat(DataFieldFormat, FaceIdUtilities.PasswordToken, Password);
            // Each face string gets its own face_data key, in list order, which matches Parse's
            // loop.
            foreach (var face in FaceData)
                text.AppendFormat(DataFieldFormat, FaceIdUtilities.FaceDataToken, face);
            return text.ToString();
        }

        /// <summary>The authority codes that Parse reads.</summary>
        private static string AuthorityText(FaceIdAuthority authority)
        {
            // AttendanceAndAccessControl and any unlisted value fall to 0X0, which Parse reads
            // back as AttendanceAndAccessControl.
            switch (authority)
            {
                case FaceIdAuthority.AttendanceOnly:
                    return "0X55";
                case FaceIdAuthority.AccessControlOnly:
                    return "0XAA";
                case FaceIdAuthority.Others:
                    return "0XFF";
                default:
                    return "0X0";
            }
        }

        /// <summary>The check and door-opening types as the tokens that Parse looks for.</summary>
        private static string CheckTypeText(FaceIdCheckmethodType type)
        {
            // BothFaceAndCard becomes face&card, which Parse turns back into BothFaceAndCard
            // because of the "&"; any other flags set alongside it are not written. Otherwise the
            // set flags are joined with "|", so Card and Password become card|password.
            if (type.HasFlag(FaceIdCheckmethodType.BothFaceAndCard))
                return FaceIdUtilities.FaceToken + "&" + FaceIdUtilities.CardToken;
            var tokens = new List<string>();
            if (type.HasFlag(FaceIdCheckmethodType.Card)) tokens.Add(FaceIdUtilities.CardToken);
            if (type.HasFlag(FaceIdCheckmethodType.Face)) tokens.Add(FaceIdUtilities.FaceToken);
            if (type.HasFlag(FaceIdCheckmethodType.Photo)) tokens.Add(FaceIdUtilities.PhotoToken);
            if (type.HasFlag(FaceIdCheckmethodType.Number)) tokens.Add(FaceIdUtilities.NumberToken);
            if (type.HasFlag(FaceIdCheckmethodType.Password)) tokens.Add(FaceIdUtilities.PasswordToken);
            return string.Join("|", tokens);
        }

        /// <summary>
        /// Reads (length - offset) / 4 little-endian ints starting at offset, and ignores leftover
        /// bytes at the end. Example: 01 02 00 00 at offset 0 gives 513.
        /// </summary>
        public static int[] bytesToInt(byte[] src, int offset)
        {
            var intValue = new int[(src.Length - offset) / 4];
            for (var i = 0; i < intValue.Length; i++)
            {
                var value = (src[offset]
                    | ((src[offset + 1] & 0xFF) << 8)
                    | ((src[offset + 2] & 0xFF) << 16)
                    | ((src[offset + 3] & 0xFF) << 24));

                intValue[i] = value;
                offset += 4;
            }
            return intValue;
        }

        /// <summary>
        /// The result begins with offset zero bytes followed by each int in little-endian order, so
        /// bytesToInt with the same offset reads the values back. Example: 513 at offset 0 gives 01
        /// 02 00 00.
        /// </summary>
        public static byte[] intToBytes(int[] src, int offset)
        {
            var intValue = new byte[offset + src.Length * 4];
            for (var i = 0; i < src.Length; i++)
            {
                intValue[offset + 3] = (byte)((src[i] >> 24) & 0xFF);
                intValue[offset + 2] = (byte)((src[i] >> 16) & 0xFF);
                intValue[offset + 1] = (byte)((src[i] >> 8) & 0xFF);
                intValue[offset + 0] = (byte)(src[i] & 0xFF);
                offset += 4;
            }

            return intValue;
        }

        /// <summary>
        /// Shallow copy: the lists and byte arrays are shared with the original, so changing a list
        /// through the copy changes both.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        #endregion Utilities

        #region Structures
        [Serializable]
        public struct Palm
        {
            public string Template;
            public int PalmIndex;
            public int Lenght;

            /// <summary>
            /// PalmIndex is the single digit just before the last comma in template; for example,
            /// ab2,cd gives 2. With no comma, or a non-digit in that place, parsing throws before
            /// any field is set, so all three keep their old values. Because Palm is a struct, this
            /// changes the variable it is called on and returns a copy.
            /// </summary>
            public Palm SetPalm(string template)
            {
                try
                {
                    PalmIndex = int.Parse(template[template.LastIndexOf(',') - 1].ToString() ?? "");
                    Template = template;
                    Lenght = template.Length;
                }
                catch
                {
                    // ignored
                }
                return this;
            }
        }

        [Serializable]
        public struct Finger
        {
            public string Template;
            public int FingerIndex;
            public int Lenght;
            public string RawTemplate;
        }
        #endregion
    }
}
