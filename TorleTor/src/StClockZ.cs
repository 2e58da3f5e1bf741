/*
 * Drives a networked biometric time clock through the zkemkeeper COM connector held in _connector.
 * Connect opens the TCP/IP link, authorises the device by its serial number or device-type option,
 * and caches which biometric kinds the device supports; most other public methods connect lazily
 * when Connected is false. Attendance logs are streamed through the IsEmpty, GetRecord and
 * NextRecord cycle: each refill re-reads the device log, drops entries already delivered (tracked
 * in _allRecords) and can clear the device log once nothing new remains. User methods read and
 * write names, passwords, card numbers, face, finger and palm templates. Devices reporting finger,
 * face and palm support take separate user paths, and card numbers are converted between decimal
 * and an eight-digit 3+5 form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using zkemkeeper;
using TorleTor.Utilities;
using System.Drawing;
using System.Drawing.Imaging;

namespace TorleTor
{
    public partial class StClockZ : FaceFingerDevice 
    {
        /// <summary>
        /// Callback that receives the number of users about to be processed. It is raised once
        /// through OnSetProgressbarCount, before the per-user template pass starts.
        /// </summary>
        public delegate void SetProgressbar(int count);

        /// <summary>
        /// Callback raised once when a progress sequence is finished. Of the methods shown, only
        /// GetUserInfo190 raises it, from its finally block.
        /// </summary>
        public delegate void SetProgressbarEnd();

        /// <summary>
        /// Callback raised each time one user's templates have been collected and merged.
        /// </summary>
        public delegate void SetProgressbarIncrease();

        #region Events

        /// <summary>
        /// Subscribers see Count first, then one Increase per finished user, then End.
        /// GetUserListAsyncSt190 raises Count and Increase but not End. The handlers run
        /// synchronously on the thread doing the download.
        /// </summary>
        public event SetProgressbar SetProgressbarCountEventHandler;
        public event SetProgressbarIncrease SetProgressbarIncreaseEventHandler;
        public event SetProgressbarEnd SetProgressbarEndEventHandler;

        #endregion

        #region Declarations

        /// <summary>
        /// Single connector shared by every device operation of this instance. Most calls pass
        /// DeviceId as the machine number, but the card-number, file and photo calls pass fixed
        /// arguments or none.
        /// </summary>
        private CZKEMClass _connector;

        /// <summary>
        /// Keys of the form "ID-yy/MM/dd HH:mm:ss" for every log entry already handed out. They
        /// outlive each refill, so re-reading the whole device log yields only new entries.
        /// ClearRecordBuffer clears them, and so does a successful DeleteAllRecords.
        /// </summary>
        private List<String> _allRecords;
        /// <summary>
        /// Current batch of log entries, sorted by time. _currentRecordIndex is the read cursor
        /// into it. IsEmpty replaces the batch when the cursor has passed its end.
        /// </summary>
        private List<FaceIdRecord> _records;
        private int _currentRecordIndex;
        /// <summary>
        /// Language cached by GetDeviceLanguage. Once it holds a known value, no further device
        /// query is made.
        /// </summary>
        private ZkLanguages _deviceLanguage;
        /// <summary>
        /// Support flags filled from the BiometricType option by GetBioType. They stay false until
        /// that read succeeds.
        /// </summary>
        private bool _suportFace;
        private bool _suportFinger;
        private bool _suportPalm;
        /// <summary>
        /// Set only when GetBioType parses the option successfully. IsFace190 re-queries the device
        /// on every call until then.
        /// </summary>
        private bool _isCallBioType;
        private readonly List<string> _ignoreList;
        /// <summary>
        /// Nullable flag set that selects which template kinds are downloaded. When it is null, the
        /// lifted &amp; operator yields null, the equality tests fail, and no filtered template
        /// kind is read.
        /// </summary>
        public override MediaSupport? TemplateFilterType { get; set; }
        #endregion

        #region Properties
        public ConnectionTypes ConnectionType { get; set; }
        public int DeviceId { get; set; }
        public String IpAddress { get; set; }
        public int NetPort { get; set; }
        public int NetPassword { get; set; }
        public int NetTimeout { get; set; }
        /// <summary>
        /// Queries the device on every read through GetDeviceAvailableFingerPrint. The setter
        /// discards the value.
        /// </summary>
        public override int EnrolledFingerPrintCount { get { return GetDeviceAvailableFingerPrint(); }set{} }
        private bool _loadRecordImage;
        public bool LoadRecordImage { get { return _loadRecordImage; } set { _loadRecordImage = value; } }
        /// <summary>
        /// When true, IsEmpty clears the device's attendance log once a full pass has been dumped
        /// and a re-read finds nothing new.
        /// </summary>
        public bool DeleteRecordAfterDumping { get; set; }

        #endregion

        #region Event Performers

        /// <summary>
        /// Raises the event only when a handler is attached. OnSetProgressbarIncrease and
        /// OnSetProgressbarEnd follow the same pattern.
        /// </summary>
        protected virtual void OnSetProgressbarCount(int count)
        {
            if (SetProgressbarCountEventHandler != null)
                SetProgressbarCountEventHandler(count);
        }
        protected virtual void OnSetProgressbarIncrease()
        {
            if (SetProgressbarIncreaseEventHandler != null)
                SetProgressbarIncreaseEventHandler();
        }
        protected virtual void OnSetProgressbarEnd()
        {
            if (SetProgressbarEndEventHandler != null)
                SetProgressbarEndEventHandler();
        }
        #endregion

        #region Mem

        /// <summary>
        /// Forces a full garbage collection and blocks until pending finalizers have run. Swap
        /// calls it before choosing its record count.
        /// </summary>
        private void FreeMem()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Uses machine number 1 for every device call that takes DeviceId.
        /// </summary>
        public StClockZ(TCPIPConnection connection)
            :this(connection , 1)
        {
            
        }

        /// <summary>
        /// No connection is opened here; the first device operation connects lazily. NetPort is
        /// copied only when the connection's port is positive, otherwise it keeps its current
        /// value.
        /// </summary>
        public StClockZ(TCPIPConnection connection, int deviceId)
        {
            // The IP is trimmed because Connect_Net receives it exactly as stored.
            IpAddress = connection.IP.Trim();
            DeviceId = deviceId;
            if (connection.Port > 0) NetPort = connection.Port;
            SetConnection(connection);
            _connector = new CZKEMClass();
            _allRecords = new List<string>();
        }

        #endregion

        #region Events

        /// <summary>
        /// Mirrors the connector's connection state into Connected, which every lazy-connect check
        /// reads.
        /// </summary>
        private void connector_OnDisConnected()
        {
            Connected = false;
        }

        private void connector_OnConnected()
        {
            Connected = true;
        }

        #endregion

        #region TemplateOrImageRecieved
                
        /// <summary>
        /// Reads the whole attendance log from the device into data, sorted oldest first, and skips
        /// entries whose key is already in _allRecords. It returns false on any exception, in which
        /// case data holds whatever was collected before the failure.
        /// </summary>
        private bool GetGeneralLogData(out List<FaceIdRecord> data)
        {
            data = new List<FaceIdRecord>();
            try
            {
                if (!Connected)
                    Connect();

                int l = 0;
                // ReadAllGLogData loads the log into the connector's buffer. The loop then keeps
                // fetching for as long as the error code read after each fetch stays above zero.
                _connector.ReadAllGLogData(DeviceId);
                _connector.GetLastError(ref l);

                // data is reassigned here, so on failure the caller receives the entries gathered
                // so far, not the list created at method entry.
                data = new List<FaceIdRecord>();
                while (l > 0)
                {
                    string userId;
                    int booth;
                    int type;
                    int id = 0;
                    int eY;
                    int eM;
                    int eD;
                    int eH;
                    int eM2;
                    int eS;
                    if (_connector.SSR_GetGeneralLogData(DeviceId, out userId, out booth, out type, out eY, out eM, out eD, out eH,
                            out eM2, out eS, ref id))
                    {
                        // Convert.ToInt64 throws on a non-numeric user id, and the DateTime
                        // constructor throws on impossible date parts. Either one ends the whole
                        // read through the outer catch.
                        var ar = new FaceIdRecord() { ID = Convert.ToInt64(userId), DateTime = new DateTime(eY, eM, eD, eH, eM2, eS), IOType = IOType.None };
                        // Type 2 marks an hourly leave and type 3 an hourly mission. Any other
                        // type leaves both flags false, and IOType stays None.
                        switch (type)
                        {
                            case 2:
                                ar.IsLeaveOfAbsence = true;
                                ar.AbsenceType = AbsenceTypes.Hourly;
                                break;
                            case 3:
                                ar.IsMission = true;
                                ar.AbsenceType = AbsenceTypes.Hourly;
                                break;
                        }
                        // Maps the verify mode to how the user was identified: 1 is fingerprint, 4
                        // is card, 3 is password, and 15 or 25 is camera. Other modes set none of
                        // these flags.
                        ar.FingerPrint = booth == 1;
                        ar.Card = booth == 4;
                        ar.Camera = booth == 25 || booth == 15;

                        // try block because problem on some devices doesn't exist "Password"
                        try
                        {
                            ar.Password = booth == 3;
                        }
                        catch
                        {
                        }

                        // The photo is looked up only when LoadRecordImage is true, because it
                        // costs one extra device call per log entry.
                        if (_loadRecordImage)
                        {
                            int b;
                            // The connector writes the photo into this 20480-byte array starting
                            // at element 0, and b receives the number of bytes written.
                            byte[] photoBuffer = new byte[20480];
                            // The name is built from the timestamp and the user id. For example,
                            // user 42 logged at 08:05:09 gives a name ending in "080509-42.jpg",
                            // with the year, month and day digits in front.
                            string photoName = eY.ToString("0000") + eM.ToString("00") + eD.ToString("00") + eH.ToString("00") + eM2.ToString("00") +
                                               eS.ToString("00") + "-" + ar.ID + ".jpg";

                            // A photo counts only when the call succeeds and more than 50 bytes
                            // came back. Smaller results are ignored and Photo stays unset.
                            if (_connector.GetPhotoByName(DeviceId, photoName, out photoBuffer[0], out b) && b > 50)
                            {
                                // The buffer is trimmed to the real length before decoding, so no
                                // trailing zero bytes reach the image decoder.
                                Array.Resize(ref photoBuffer, b);
                                var memoryStream = new MemoryStream(photoBuffer);
                                ar.Photo = (Bitmap)Image.FromStream(memoryStream);
                                // The stream is kept, not disposed, because Image.FromStream needs
                                // its stream open for the bitmap's lifetime.
                                ar.ImageData = memoryStream;
                            }
                        }

                        // Runs after every flag and the photo are set, so it sees the final values
                        // of this entry.
                        ar.UpdateRecTypesAndRawData(false);

                        // The duplicate key has one-second resolution. For user 42 at 08:05:09 it
                        // reads "42-yy/MM/dd 08:05:09", so two entries of one user within the same
                        // second collapse into one.
                        var stringRecord = string.Format("{0}-{1}", ar.ID, ar.DateTime.ToString("yy/MM/dd HH:mm:ss"));
                        if (_allRecords.IndexOf(stringRecord) < 0)
                        {
                            _allRecords.Add(stringRecord);
                            data.Add(ar);
                        }
                    }
                    _connector.GetLastError(ref l);
                }

                // Sorting gives GetRecord entries in ascending time order, whatever order the
                // device returned them in.
                data?.Sort((item1, item2) => item1.DateTime.CompareTo(item2.DateTime));

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Builds a StFaceFingerUserInfo from raw device fields. It fixes the name encoding,
        /// chooses between the 3+5 and plain card forms, and splits face data into the list form
        /// each device family uses. A card number that is not numeric makes Convert.ToInt64 throw
        /// to the caller.
        /// </summary>
        private StFaceFingerUserInfo GetPackedData(long enrollNumber, String name, String password,
                                                         int machinePrivilege,
                                                         String faceData, string cardNumber , List<StFaceFingerUserInfo.Finger> fingerData, ZkVerifyStyle verfiyStyle , List< StFaceFingerUserInfo.Palm> palmData = null)
        {

            var tmpCurrentCulture = Thread.CurrentThread.CurrentCulture.DisplayName;

            var current = Encoding.Default.EncodingName;

            // Only when the thread culture's display name contains "eng" is the name re-decoded:
            // its bytes under code page 1252 are reinterpreted as code page 1256.
            if (tmpCurrentCulture.ToLower().Contains("eng"))
            {
                var bytes = Encoding.GetEncoding(1252).GetBytes(name);
                name = Encoding.GetEncoding(1256).GetString(bytes);
            }

            // The card is converted to the eight-digit 3+5 form. For example, "1193046" (0x123456)
            // becomes "13249830".
            var tmpCardNumber = ConvertDecimalTo3_5Digit(Convert.ToInt64(cardNumber.AllTrim()));

            var strdTmpUserInfo = new StFaceFingerUserInfo { 
                UserName = name,
                Id = enrollNumber,
                Password = password,
                Privilege = machinePrivilege,
                CardNumber = Convert3_5DigitToDecimal(tmpCardNumber).ToString().Equals(cardNumber.AllTrim()) ? tmpCardNumber : cardNumber.AllTrim(),
                FaceData = new List<string>(),
                VerifyStyle = verfiyStyle,
                FingerData = fingerData
            };

            if (palmData != null)
                strdTmpUserInfo.PalmData = palmData;

            // Without face data the result carries an empty FaceData list, never null.
            if (string.IsNullOrEmpty(faceData))
                return strdTmpUserInfo;

            // Devices reporting finger, face and palm support get face data as CRLF-separated
            // rows. Rows of 80 characters or fewer are dropped.
            if (IsFace190())
            {
                foreach (var item in faceData.Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item.Length > 80)
                        strdTmpUserInfo.FaceData.Add(item);
                }
            }
            else
            {
                // Other devices get fixed 4000-character chunks. A 9500-character string gives
                // 9500/4000 = 2, so the loop runs three times and yields chunks of 4000, 4000 and
                // 1500. An exact multiple such as 8000 gives a final empty chunk.
                for (var i = 0; i < Math.Floor(Convert.ToDecimal(faceData.Length / 4000)) + 1; i++)
                {
                    strdTmpUserInfo.FaceData.Add(faceData.Substring(i * 4000, Math.Min(4000, faceData.Length - i * 4000)));
                }
            }

            return strdTmpUserInfo;

        }

        #endregion

        #region Other Methods

        /// <summary>
        /// Caches the device language. Device value 0 maps to English and 1 to Persian. A failed
        /// query or any other value leaves the field unchanged, so a later call asks the device
        /// again.
        /// </summary>
        private void GetDeviceLanguage()
        {
            int value;

            if (_deviceLanguage != ZkLanguages.Unknown)
                return;

            if (!GetDeviceInfo(ZKTDeviceInfo.Language, out value))
                return;

            if (value == 0)
            {
                _deviceLanguage = ZkLanguages.English;
                return;
            }

            if (value == 1)
                _deviceLanguage = ZkLanguages.Persian;
        }

        /// <summary>
        /// Authorises the clock if its numeric serial passes IsValidBrirariaZkSerialNumber, or if
        /// its "Device type" option equals "Dorvinex". Any exception counts as not authorised.
        /// </summary>
        private bool CheckDeviceSecurityInfo()
        {
            try
            {
                if (!Connected)
                    Connect();
                string SerialNumber;
                // GetSerialNumber hands back only the digits of the serial. Its boolean result is
                // not checked here.
                GetSerialNumber(out SerialNumber);
                if (IsValidBrirariaZkSerialNumber(SerialNumber))
                    return true;
                string str;
                _connector.ReadAOptions("Device type", out str);
                if (str == "Dorvinex")
                    return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Runs the same check as the overload above but also returns the serial, which Connect
        /// puts into its error message. The serial starts empty, so an exception before the read
        /// leaves it empty.
        /// </summary>
        private bool CheckDeviceSecurityInfo(out string serialNumber)
        {
            serialNumber = string.Empty;
            try
            {
                if (!Connected)
                    Connect();
                GetSerialNumber(out serialNumber);
                if (IsValidBrirariaZkSerialNumber(serialNumber)) return true;
                string str;
                _connector.ReadAOptions("Device type", out str);
                if (str == "Dorvinex") return true;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Strips every non-digit and parses what remains. "AB-1234" yields 1234. An empty result,
        /// or more than 19 digits, fails TryParse and yields 0.
        /// </summary>
        private long GetNumericChars(string inputString)
        {
            long num = 0;
            long.TryParse(Regex.Replace(inputString, "[^\\d]", string.Empty), out num);
            return num;
        }
        
        /// <summary>
        /// Accepts a serial when Helper.SkipSerial is set, when its digits fall in one of the
        /// hard-coded ranges below, or when it matches a line of the embedded serial list resource.
        /// Only digits are compared, so "SN 1234" and "1234" are treated alike.
        /// </summary>
        public bool IsValidBrirariaZkSerialNumber(string serialNumber)
        {
            if (Helper.SkipSerial) return true;
            serialNumber = Helper.GetNumericChars(serialNumber).ToString();
            var num = Convert.ToInt64(serialNumber);
            // The first two ranges use strict bounds on both ends and the rest are inclusive. &&
            // binds tighter than ||, so each pair of bounds forms one range test.
            if (num < 6070066071400020L && num > 6070066071400001L || (num < 6070066071400220L && num > 6070066071400121L || (num >= 6647162400051L && num <= 6647162400550L || (num >= 6647171000000L && num <= 6647171000350L || (num >= 6070066071400121L && num <= 6070066071400220L || (num >= 6110066103000000L && num <= 6110066103000300L || (num >= 7020067021400000L && num <= 7020067021400300L || (num >= 7020067020200001L && num <= 7020067020200003L || (num >= 3990172660001L && num <= 3990172660400L || (num >= 9173160001L && num <= 9173160510L || (num >= 174260001L && num <= 174260510L || (num >= 3574180300551L && num <= 3574180300575L || (num >= 3574180300776L && num <= 3574180300802L || (num >= 3574180300804L && num <= 3574180300808L || (num >= 3574180300818L && num <= 3574180300823L || (num >= 3574180300851L && num <= 3574180300864L || (num >= 3574180300866L && num <= 3574180300891L || (num >= 3574180300914L && num <= 3574180301000L || (num >= 182260001L && num <= 182260510L || (num >= 9182260001L && num <= 9182260510L || (num >= 183760449L && num <= 183760948L || (num >= 6647161400127L && num <= 6647161400276L || (num >= 6647153200003L && num <= 6647153200202L || (num >= 6647151500001L && num <= 6647151500100L || (num >= 66471000001L && num <= 66471000300L || (num >= 3574184101496L && num <= 3574184101560L || (num >= 9192460012L && num <= 9192460612L || (num >= 193860001L && num <= 193860310L || (num >= 6181560001L && num <= 6181560100L || num >= 9192460013L && num <= 9192460612)))))))))))))))))))))))))))))
                return true;
            // The embedded list is consulted only after every hard-coded range has failed. If the
            // resource is absent, the serial is rejected.
            var assembly = Assembly.GetExecutingAssembly();
            var name = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";
            using (var manifestResourceStream = assembly.GetManifestResourceStream(name))
            {
                if (manifestResourceStream != null)
                {
                    using (var streamReader = new StreamReader(manifestResourceStream))
                    {
                        var str = streamReader.ReadToEnd();
                        try
                        {
                            // The resource text is decrypted when possible. If Decrypt throws, the
                            // raw text is used as is.
                            str = Helper.Decrypt(str, null, true);
                        }
                        catch { }

                        // Splitting on both CR and LF with empty entries removed accepts either
                        // line-ending style.
                        foreach (var str2 in str.Split(Environment.NewLine.ToCharArray(),
                            StringSplitOptions.RemoveEmptyEntries))
                        {
                            // A line without a dash is a single serial, compared by its digits as
                            // strings.
                            if (!str2.Contains("-"))
                            {
                                if (Helper.GetNumericChars(str2).ToString().Equals(serialNumber))
                                    return true;
                            }
                            // A line with a dash is an inclusive range "low-high", and only the
                            // first two dash-separated parts are read. The line "100-200" accepts
                            // 150, 100 and 200.
                            if (str2.Contains("-"))
                            {
                                var serial = long.Parse(serialNumber);
                                if (Helper.GetNumericChars(str2.Split('-')[0].Trim()) <= serial &&
                                    Helper.GetNumericChars(str2.Split('-')[1].Trim()) >= serial)
                                    return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the serial against the same embedded list without decryption, splitting on '\n'
        /// and accepting only an exact digit match. It uses the local GetNumericChars, so lines
        /// without digits compare as "0".
        /// </summary>
        private bool IsValidNotBrirariaZkSerialNumber(string serialNumber)
        {
            serialNumber = GetNumericChars(serialNumber).ToString();
            var assembly = Assembly.GetExecutingAssembly();
            var name = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";
            using (var manifestResourceStream = assembly.GetManifestResourceStream(name))
            {
                if (manifestResourceStream != null)
                {
                    using (var streamReader = new StreamReader(manifestResourceStream))
                    {
                        foreach (var str in streamReader.ReadToEnd().Split('\n'))
                        {
                            if (GetNumericChars(str).ToString().Equals(serialNumber.Trim())) return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Convert 3 Hex Digit and 5 - (1+2+2) Hex Digit = decimal xxx-yyyyy
        /// put 3 bytes in input List
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private long ConvertDecimalTo3_5Digit(Byte[] input)
        {
            // Trace for bytes {0x12, 0x34, 0x56}: byte 0 gives "12", and bytes 1 and 2 give
            // "3456". Each hex digit becomes four bits with the bit order reversed. "12" yields
            // 1000 0100 = 132, and "3456" yields 1100 0010 1010 0110 = 49830, so the result is
            // 13249830.
            var HexValue = input[0].ToString("X");
            if (HexValue.Length < 2)
            {
                HexValue = "0" + HexValue;
            }
            var hexStr0 = HexValue;
            HexValue = input[1].ToString("X");
            if (HexValue.Length < 2)
            {
                HexValue = "0" + HexValue;
            }
            var hexStr1 = HexValue;
            HexValue = input[2].ToString("X");
            if (HexValue.Length < 2)
            {
                HexValue = "0" + HexValue;
            }
            // hexStr2 joins bytes 1 and 2 into four hex digits, which make up the five-digit part.
            // Byte 0 alone makes up the three-digit part.
            var hexStr2 = hexStr1 + HexValue;

            var b1Hex1 = HexToBinary(hexStr0[0].ToString());
            b1Hex1 = ReverseString(b1Hex1);

            var b1Hex2 = HexToBinary(hexStr0[1].ToString());
            b1Hex2 = ReverseString(b1Hex2);

            var b2Hex1 = HexToBinary(hexStr2[0].ToString());
            b2Hex1 = ReverseString(b2Hex1);

            var b2Hex2 = HexToBinary(hexStr2[1].ToString());
            b2Hex2 = ReverseString(b2Hex2);

            var b2Hex3 = HexToBinary(hexStr2[2].ToString());
            b2Hex3 = ReverseString(b2Hex3);

            var b2Hex4 = HexToBinary(hexStr2[3].ToString());
            b2Hex4 = ReverseString(b2Hex4);

            var Hexf3 = Convert.ToInt32(b1Hex1 + b1Hex2, 2).ToString();

            var Hexf5 = Convert.ToInt32(b2Hex1 + b2Hex2 + b2Hex3 + b2Hex4, 2).ToString().PadLeft(5, '0');

            // The three-digit part is not padded, and the joined string is parsed as a number.
            // Byte 0 = 0x01 gives "8" followed by five digits, and byte 0 = 0x00 leaves just the
            // five-digit part.
            return Convert.ToInt64(Hexf3 + Hexf5);
        }

        /// <summary>
        /// Convert 3 Digit And 5 Digit = decimal xxx-yyyyy
        /// put 8 byte to convert
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static long Convert3_5DigitToDecimal(String input)
        {
            // Inverse of the long overload. "13249830" splits into 132 and 49830, in hex 0x84 and
            // 0xC2A6. Each hex digit's four bits are reversed, giving 0x12 and 0x3456, which join
            // to 0x123456 = 1193046. Non-numeric input throws FormatException.
            input = input.PadLeft(8, '0');
            List<String> binList = new List<String>();
            List<String> binReverselist = new List<String>();
            List<String> binReverselist3 = new List<String>();
            List<String> binReverselist5 = new List<String>();
            String hexValueReverseRes = string.Empty;
            String hexValueReverseResM = string.Empty;
            // The first three characters are the high part and characters 3 to 7 the low part.
            // Left padding to 8 makes a short input such as "8" read as 0 and 8.
            var hexValue = Convert.ToInt64(input.Substring(0, 3)).ToString("X");
            var hexValueM = Convert.ToInt64(input.Substring(3, 5)).ToString("X");
            binList.AddRange(from char hexDigit in hexValue select HexToBinary(hexDigit.ToString()));
            binReverselist.AddRange(from char hexDigit in hexValueM select HexToBinary(hexDigit.ToString()));
            binReverselist3.AddRange(binList.Select(ReverseString));
            binReverselist5.AddRange(binReverselist.Select(ReverseString));

            var binValueReverseRes = string.Concat(binReverselist3);
            hexValueReverseRes = string.Concat(binReverselist5);

            var hbin = Convert.ToInt32(binValueReverseRes, 2).ToString("X");

            var hbinM = Convert.ToInt32(hexValueReverseRes, 2).ToString("X");

            var tt = hbin.PadLeft(3, '0');

            // The low part is padded to four hex digits, so it always fills 16 bits below the high
            // part.
            hbinM = string.Concat(Enumerable.Repeat("0", Math.Max(0, 4 - hbinM.Length))) + hbinM;
            // "012" and "3456" join to "0123456", which parsed as hex is 1193046.
            return Convert.ToInt64(tt + hbinM, 16);
        }

        /// <summary>
        /// input Parse 3 digit to 8 available digit for 3_5 Display
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ConvertDecimalTo3_5Digit(long input)
        {
            // Turns a decimal card number into the eight-digit 3+5 form. Its hex digits are
            // bit-reversed one by one; the last four form the five-digit part and any earlier ones
            // form the three-digit part. For 0x123456 the last four reversed digits give 49830 and
            // the first two give 132, so the result is "13249830". Zero returns "0" unchanged.
            try
            {
                if (input == 0) return input.ToString();

                var hexValue = input.ToString("X");
                var binList = new List<string>();
                var binReverseList = new List<string>();

                binList.AddRange(from char hexDigit in hexValue select HexToBinary(hexDigit.ToString()));
                binReverseList.AddRange(binList.Select(ReverseString));

                var sB5Digit = string.Empty;
                try
                {
                    // Collects up to the last four reversed digits. With fewer than four, for
                    // example input 1 (one digit), the loop reaches index -1 and the inner catch
                    // stops it. Only "1000" is kept, so the result is "00000008".
                    for (var i = binReverseList.Count - 1; i > binReverseList.Count - 5; i--)
                    {
                        sB5Digit = binReverseList[i] + sB5Digit;
                    }
                }
                catch { }

                var sB3Digit = string.Empty;
                try
                {
                    // Takes every reversed digit before the last four. With four or fewer hex
                    // digits nothing is taken, and the three-digit part becomes "000".
                    for (var i = 0; i < binReverseList.Count - 4; i++)
                    {
                        sB3Digit += binReverseList[i];
                    }
                }
                catch { }

                var dB3Digit = !string.IsNullOrEmpty(sB3Digit) ? Convert.ToInt32(sB3Digit, 2).ToString().PadLeft(3, '0') : "000";
                var dB5Digit = !string.IsNullOrEmpty(sB5Digit) ? Convert.ToInt32(sB5Digit, 2).ToString().PadLeft(5, '0') : "00000";

                return dB3Digit + dB5Digit;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                // Any failure is logged and reported as "0", which callers treat like an empty
                // card.
                return "0";
            }

        }

        /// <summary>
        /// Gives the four-bit binary text of one hex digit, so "2" becomes "0010". Only the low
        /// byte of the parsed value is read, so callers pass a single hex digit.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            var bytes = BitConverter.GetBytes(ulong.Parse(hexValue, System.Globalization.NumberStyles.HexNumber));
            var tempbaseReverce = string.Empty;
            tempbaseReverce += Convert.ToString(bytes[0], 2);
            var zerosAdd = string.Empty;
            if (tempbaseReverce.Length < 4)
            {
                for (var j = 0; j < 4 - tempbaseReverce.Length; j++)
                {
                    zerosAdd += "0";
                }
            }
            tempbaseReverce = zerosAdd + tempbaseReverce;
            return tempbaseReverce;
        }

        /// <summary>
        /// Left-pads to four characters and then reverses, so "10" becomes "0010" and then "0100".
        /// The 3+5 conversions depend on this per-digit bit reversal.
        /// </summary>
        private static string ReverseString(string input)
        {
            var zerosAdd = string.Empty;
            if (input.Length < 4)
            {
                for (var i = 0; i < 4 - input.Length; i++)
                {
                    zerosAdd += "0";
                }
                input = zerosAdd + input;
            }

            // Declaring local variables 
            var revString = string.Empty;

            // Looping through the length of the reverse 
            for (var i = input.Length - 1; i > -1; i--)
                revString += input[i];
            return revString;
        }
        /// <summary>
        /// Delegates to Helper.SetAutoDateTime; no device call is made here.
        /// </summary>
        public bool SetAutoDateTime(string formatedText)
        {
            return Helper.SetAutoDateTime(formatedText);
        }
        #endregion
        
        #region StFaceFingerImplementation
        
        /// <summary>
        /// Opens the link, authorises the device, then caches its biometric support. Any failure
        /// leaves Connected false and throws. Because most public methods call this lazily, those
        /// exceptions can surface from them too.
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (_connector.Connect_Net(IpAddress, NetPort))
                {
                    // Set before the check, as StFaceZ does: CheckDeviceSecurityInfo calls Connect
                    // again while Connected is false.
                    Connected = true;
                    var SerialNumber = string.Empty;
                    if (CheckDeviceSecurityInfo(out SerialNumber))
                    {
                        Connected = true;
                    }
                    else
                    {
                        Connected = false;
                        // The message carries the serial digits so a rejected device can be
                        // identified in the log.
                        throw new AuthenticationException("Serial " + SerialNumber + " not found in TorleTor");
                    }
                    // Runs only after authorisation succeeds, so IsFace190 and the template
                    // filters have flags to work with.
                    GetBioType();
                }
                else
                {
                    Connected = false;
                    throw new InvalidRecordException("Can't Connect to device");
                }
            }
            catch (InvalidCredentialException ex)
            {
                Logger.Log(TraceEventType.Error,
                    string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                        ex.Message));
                Connected = false;
                throw new InvalidCredentialException("Authorization Faild For Device");
            }
            catch (AuthenticationException ex)
            {
                Logger.Log(TraceEventType.Error,
                    string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                        ex.Message));
                Connected = false;
                // A rejected serial surfaces as a plain Exception carrying the "Serial ... not
                // found" message.
                throw new Exception(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                        ex.Message));
                Connected = false;
                throw new InvalidRecordException("Can't Connect to device");
            }
        }

        /// <summary>
        /// Reads the BiometricType option as a string of digit flags and returns it, or an empty
        /// string when it is shorter than 9 characters or the read throws. Positions 1 or 7 mean
        /// finger, 2 means face, and 6 or 8 mean palm. For example, "011000110" sets all three
        /// flags.
        /// </summary>
        public string GetBioType()
        {
            var str = string.Empty;
            try
            {
                _connector.GetSysOption(DeviceId, "BiometricType", out str);
                if (string.IsNullOrEmpty(str) || str.Length < 9) return string.Empty;

                _suportFinger = str[1] == '1' || str[7] == '1';
                _suportFace = str[2] == '1';
                _suportPalm = str[6] == '1' || str[8] == '1';
                _isCallBioType = true;
                return str;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                        e.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// True only when finger, face and palm support were all reported. This choice routes the
        /// user read and write paths and the face-data format.
        /// </summary>
        public bool IsFace190()
        {
            if (!_isCallBioType) GetBioType();
            return _suportFinger && _suportFace && _suportPalm;
        }

        /// <summary>
        /// Sets "Memory full" when id is below 1000. It returns 9500 for id 1200 with nC 12, 12500
        /// for id 1200 with nC 6, and 0 otherwise.
        /// </summary>
        private int Swap(int id, int nC, out string messages)
        {
            messages = string.Empty;
            int UpdateCnt = 0; //Physical Memory Records

            if (id < 1000)
            { //1000M,500F,500P for 190. Space less than 10k
                messages = "Memory full";
            }

            FreeMem();
            if ((id == 1200) & (nC == 12))
                UpdateCnt = 9500;
            if ((id == 1200) & (nC == 6))
                UpdateCnt = 12500;

            return UpdateCnt;
        }
        
        /// <summary>
        /// Downloads rows of the Pers_Biotemplate table as one text block for a bio type; the
        /// callers here pass 2 for face and 8 for palm. It returns an empty string when every
        /// attempt fails.
        /// </summary>
        private String BatchDownloadBioTemplates(string pin, int aBioType)
        {
            const string tableName = "Pers_Biotemplate";
            const string filterFields = "*";

            //Download data, user by user like the following record set format 
            var filter = aBioType == 1 ? string.Format("Type={0}", aBioType) : string.Format("Pin={0}\tType={1}", pin, aBioType);

            // The row count on the device sets the size of the receive buffer below.
            var RecordCount = _connector.SSR_GetDeviceDataCount(tableName, filter, String.Empty);
            int ntimeout;
            switch (aBioType)
            {
                case 8:
                    ntimeout = 6;
                    break;
                case 7:
                    ntimeout = 3;
                    break;
                case 2:
                    ntimeout = 12;
                    break;
                case 1:
                    ntimeout = 1;
                    break;
                default:
                    ntimeout = 0;
                    break;
            }

            var dataSet = string.Empty;
            var nMessage = 0;
            string clientIp;

            var success = true;
            var rCType = 0;

            while (true)
            {
                dataSet = string.Empty;
                clientIp = string.Empty;

                // The buffer size grows with the row count and a per-type factor. One face row
                // gives 1 × 14500 × 12 = 174000. Unlisted types, or a count of zero, give a size
                // of zero.
                nMessage = RecordCount * 14500 * ntimeout;

                var strOpt = string.Empty;
                try
                {
                    success = _connector.SSR_GetDeviceData(DeviceId, out dataSet, nMessage,
                        tableName, filterFields, filter, strOpt);
                }
                catch (Exception)
                {
                    success = false;
                    var idwErrorCode = 0;
                    _connector.GetLastError(ref idwErrorCode);
                }
                // Up to three attempts are made. Failures at rCType 0 and 1 increment it, and a
                // failure at rCType 2 ends the loop with success false.
                if (success || (!success) && (rCType == 2))
                {
                    break;
                }
                else
                {
                    rCType++;
                }
            }
            return success ? dataSet : string.Empty;

        }

        /// <summary>
        /// Connect is called outside the try, so its exceptions propagate unchanged. A failed read
        /// inside the try is logged, marks the link down and throws InvalidRecordException.
        /// </summary>
        public override DateTime GetDateTime()
        {
            if (!Connected)
                Connect();

            try
            {
                int y = 0, m = 0, d = 0, h = 0, min = 0, sec = 0;

                DateTime resualt;
                if (_connector.GetDeviceTime(DeviceId, ref y, ref m, ref d, ref h, ref min, ref sec))
                {
                    // The seconds the device reports are discarded, so the result always has
                    // second 0.
                    resualt = new DateTime(y, m, d, h, min, 0);
                }
                else
                {
                    Connected = false;
                    throw new InvalidRecordException("Can't get device DateTime");
                }

                return resualt;
            }
            catch (Exception ex)
            {
                Connected = false;
                Logger.
                    Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                            ex.Message));
                throw new InvalidRecordException("Can't get device DateTime");
            }
        }

        /// <summary>
        /// Connects lazily, writes all six date-time parts, and logs and rethrows any exception.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            try
            {
                if (!Connected)
                    Connect();
                _connector.SetDeviceTime2(DeviceId, dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour,
                    dateTime.Minute, dateTime.Second);
            }
            catch (Exception ex)
            {
                Logger.
                    Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                            ex.Message));
                throw;
            }
        }

        /// <summary>
        /// info starts at -1 and stays -1 when an exception occurs. Callers must check the boolean
        /// result before using info. SetDeviceInfo and GetDeviceStatus follow the same pattern.
        /// </summary>
        public bool GetDeviceInfo(ZKTDeviceInfo deviceInfo, out int info)
        {
            info = -1;
            try
            {
                if (!Connected)
                    Connect();
                return _connector.GetDeviceInfo(DeviceId, (int)deviceInfo, ref info);
            }
            catch (Exception ex)
            {
                Logger.
                    Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                            ex.Message));
                return false;
            }
        }

        public bool SetDeviceInfo(ZKTDeviceInfo deviceInfo, int info)
        {
            try
            {
                if (!Connected)
                    Connect();
                return _connector.SetDeviceInfo(DeviceId, (int)deviceInfo, info);
            }
            catch (Exception ex)
            {
                Logger.
                    Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                            ex.Message));
                return false;
            }
        }

        public bool GetDeviceStatus(ZKTVFStatus deviceStatus, out int info)
        {
            info = -1;
            try
            {
                if (!Connected)
                    Connect();
                return _connector.GetDeviceStatus(DeviceId, (int)deviceStatus, ref info);
            }
            catch (Exception ex)
            {
                Logger.
                    Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                            ex.Message));
                return false;
            }
        }

        #region Hardware Operations

        /// <summary>
        /// Clears the device's attendance log. Only if that succeeds are the duplicate keys dropped
        /// too, since nothing remains for them to guard against.
        /// </summary>
        private bool DeleteAllRecords()
        {
            if (!_connector.ClearGLog(DeviceId)) return false;
            _allRecords.Clear();
            return true;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Fill _records and reset _currentRecordIndex
        /// </summary>
        public override bool IsEmpty()
        {
            // Refills only when no batch exists or the cursor has passed the last entry. Otherwise
            // the current batch is reused without a device call.
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                // Records whether the previous batch delivered anything, before _records is
                // replaced.
                var isFilled = _records != null && _records.Count > 0;
                _currentRecordIndex = 0;
                var isRead = GetGeneralLogData(out _records);
                // The device log is cleared only when the read succeeded, the new batch is empty,
                // the old batch had entries, and DeleteRecordAfterDumping is set. So clearing
                // follows a fully delivered pass, never the first empty read.
                if (isRead && _records.Count == 0 & isFilled && DeleteRecordAfterDumping)
                {
                    DeleteAllRecords();
                }
            }

            return _records.Count == 0;
        }

        /// <summary>
        /// Forgets which entries were delivered, so the next refill returns every entry still
        /// stored on the device.
        /// </summary>
        public void ClearRecordBuffer()
        {
            if (_allRecords != null)
                _allRecords.Clear();
        }

        /// <summary>
        /// Each GetRecord call triggers IsEmpty, which may refill the batch and reset the cursor to
        /// 0. It throws when nothing is left.
        /// </summary>
        public override Record GetRecord()
        {
            if (IsEmpty())
                throw new HardwareIsEmptyException();

            return _records[_currentRecordIndex];
        }

        /// <summary>
        /// No bounds check is made here; the next IsEmpty call notices the overrun and refills.
        /// </summary>
        public override void NextRecord()
        {
            _currentRecordIndex += 1;
        }

        /// <summary>
        /// Connects lazily and returns the firmware text, which is empty when the device does not
        /// fill it.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            if (!Connected)
                Connect();

            var vers = string.Empty;
            _connector.GetFirmwareVersion(DeviceId, ref vers);
            return vers;
        }

        /// <summary>
        /// The three flags are ignored. The result is true when a non-empty firmware version comes
        /// back, and Connect exceptions propagate.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            return !string.IsNullOrEmpty(GetFirmwareVersion());
        }

        /// <summary>
        /// The model name depends only on IsFace190.
        /// </summary>
        public override string GetModel()
        {
            return IsFace190() ? "St-Face 190" : "ST-Face 120/160";
        }

        /// <summary>
        /// GetDeviceStatus catches its own exceptions and sets the value to -1, so a failed query
        /// can return -1 here rather than 0.
        /// </summary>
        public override int GetDeviceCapacity()
        {
            var capacity = 0;

            try
            {
                GetDeviceStatus(ZKTVFStatus.FaceCapacity, out capacity);
            }
            catch
            {

            }

            return capacity;
        }

        public override int GetDeviceAvailableFingerPrint()
        {
            var capacity = 0;

            try
            {
                GetDeviceStatus(ZKTVFStatus.NumberOfFingerprintTemplatesInDevice, out capacity);
            }
            catch
            {

            }

            return capacity;
        }

        public override int GetDeviceAvailableFacePrint()
        {
            try
            {
                int capacity;
                GetDeviceStatus(ZKTVFStatus.NumberOfFaces, out capacity);
                return capacity;
            }
            catch
            {

                return 0;
            }
        }

        /// <summary>
        /// Reads one user with name, card, verify style, and the face and finger templates the
        /// support flags and TemplateFilterType allow. Devices passing IsFace190 are routed to
        /// GetUserInfo190. It returns null when the user is missing or any step throws.
        /// </summary>
        public override StFaceFingerUserInfo GetUserInfo(long userId)
        {
            try
            {
                if (!Connected)
                    Connect();
                if (IsFace190())
                    return GetUserInfo190(userId);
                int privilege;
                string name;
                string password;
                var fingerList = new List<StFaceFingerUserInfo.Finger>();
                bool enabled;

                if (_connector.SSR_GetUserInfo(DeviceId, userId.ToString(), out name,
                    out password, out privilege,
                    out enabled))
                {
                    var faceStr = string.Empty;
                    var faceStrLength = 0;

                    // The face string is read only when the device supports faces and the filter
                    // includes FacePrint. Otherwise faceStr stays empty and GetPackedData adds no
                    // face entries.
                    if (_suportFace && (TemplateFilterType & MediaSupport.FacePrint) == MediaSupport.FacePrint)
                        _connector.GetUserFaceStr(DeviceId, userId.ToString(), 50, ref faceStr, ref faceStrLength);

                    string tmpCardNumber;

                    // Called right after SSR_GetUserInfo, so the card number read belongs to that
                    // user.
                    _connector.GetStrCardNumber(out tmpCardNumber);

                    if (_suportFinger && (TemplateFilterType & MediaSupport.FingerPrint) == MediaSupport.FingerPrint)
                    {
                        // Finger indices 0 to 9 are probed, and only the indices the connector
                        // reports are added.
                        for (var i = 0; i < 10; i++)
                        {
                            string template;
                            int length;
                            int flag;

                            if (_connector.GetUserTmpExStr(DeviceId, userId.ToString(), i, out flag,
                                out template, out length))
                            {
                                var strdFinger = new StFaceFingerUserInfo.Finger()
                                {
                                    Template = template,
                                    FingerIndex = i,
                                    Lenght = length
                                };

                                fingerList.Add(strdFinger);
                            }
                        }
                    }

                    // The verify style stays 0 when GetUserInfoEx throws, and is then cast to
                    // ZkVerifyStyle.
                    var tmpVerifyStyle=0;

                    try
                    {
                        var tmpuVerifyStyle = Convert.ToByte(0);
                        _connector.GetUserInfoEx(DeviceId,Convert.ToInt32(userId),out tmpVerifyStyle,out tmpuVerifyStyle);
                    }catch
                    {}

                    // Exceptions from card-number conversion in GetPackedData land in the outer
                    // catch and make the result null.
                    var strdTmpUserInfo = GetPackedData(userId, name, password, privilege,
                        faceStr, tmpCardNumber, fingerList, (ZkVerifyStyle)tmpVerifyStyle);

                    return strdTmpUserInfo;
                }

                return null;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads every user with face and finger templates whatever the support flags or filter.
        /// The device is disabled during the read and re-enabled in finally, even after an error,
        /// in which case null is returned.
        /// </summary>
        public override List<StFaceFingerUserInfo> GetUserList()
        {
            var userList = new List<StFaceFingerUserInfo>();
            try
            {
                if (!Connected)
                    Connect();
                string enrollnumber;
                int privilage;
                string name;
                string password;
                bool enable;
                var n = 0;
                // flag connector  --> no need to block <--
                _connector.EnableDevice(DeviceId, false);

                // SSR_GetAllUserInfo returns the next user on each call and false after the last.
                // Every per-user call below must finish before the next loop iteration.
                while (_connector.SSR_GetAllUserInfo(DeviceId, out enrollnumber,
                    out name, out password, out privilage,
                    out enable))
                {
                    var fingerList = new List<StFaceFingerUserInfo.Finger>();

                    var faceStr = string.Empty;
                    // n receives the face length, but only faceStr is used.
                    _connector.GetUserFaceStr(DeviceId, enrollnumber, 50, ref faceStr, ref n);

                    string tmpCardNumber;

                    _connector.GetStrCardNumber(out tmpCardNumber);

                    for (var i = 0; i < 10; i++)
                    {
                        string template;
                        int length;
                        int flag;

                        if (_connector.GetUserTmpExStr(DeviceId, enrollnumber, i, out flag,
                            out template, out length))
                        {
                            var strdFinger = new StFaceFingerUserInfo.Finger()
                            {
                                Template = template,
                                FingerIndex = i,
                                Lenght = length
                            };
                            fingerList.Add(strdFinger);
                        }
                    }

                    var tmpVerifyStyle = 0;

                    try
                    {
                        var tmpuVerifyStyle = Convert.ToByte(0);
                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(enrollnumber), out tmpVerifyStyle, out tmpuVerifyStyle);
                    }
                    catch
                    { }

                    userList.Add(GetPackedData(Convert.ToInt64(enrollnumber), name, password, privilage,
                        faceStr, tmpCardNumber, fingerList, (ZkVerifyStyle)tmpVerifyStyle));
                }
                return userList;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return null;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }
        }

        /// <summary>
        /// Two passes for devices passing IsFace190. The first pass lists every user with card
        /// number. Progress is then initialised, and the second pass fetches face, palm and finger
        /// templates per user and merges them into the listed entries. Cancellation or any error
        /// returns false with the out list null, and the device is always re-enabled.
        /// </summary>
        private bool GetUserListAsyncSt190(out List<StFaceFingerUserInfo> stFaceFingerUserInfoList)
        {
            stFaceFingerUserInfoList = null;
            var userList = new List<StFaceFingerUserInfo>();
            try
            {
                if (!Connected)
                    Connect();

                // Cleared at the start so an earlier CancelOperation does not stop this run.
                _operationCanceled = false;

                // flag connector  --> no need to block <--
                _connector.EnableDevice(DeviceId, false);

                // Loads user ids and templates into the connector's buffer. A failed load throws,
                // ends the method through the catch and returns false.
                if (!_connector.ReadAllUserID(DeviceId))
                    throw new DeviceBufferException("Error in buffering users");

                if (!_connector.ReadAllTemplate(DeviceId))
                    throw new DeviceBufferException("Error in buffering user templates");
                string enrollnumber;
                int privilage;
                string name;
                string password;
                bool enable;
                string tmpCardNumber;

                while (_connector.SSR_GetAllUserInfo(DeviceId, out enrollnumber,
                    out name, out password, out privilage,
                    out enable))
                {
                    // Checked once per user in both passes. Returning here leaves the out list
                    // null, and the finally still re-enables the device.
                    if (_operationCanceled)
                        return false;

                    _connector.GetStrCardNumber(out tmpCardNumber);

                    var tmpUserInfo = new StFaceFingerUserInfo
                    {
                        Id = Convert.ToInt64(enrollnumber),
                        PersonalNumber = enrollnumber,
                        UserName = name,
                        Password = password,
                        Privilege = privilage,
                        CardNumber = tmpCardNumber
                    };

                    userList.Add(tmpUserInfo);
                }

                var k = 0;

                // userList is never null here, so the count is the number of users listed in the
                // first pass.
                OnSetProgressbarCount(userList?.Count ?? 0);

                foreach (var item in userList)
                {
                    if (_operationCanceled)
                        return false;

                    var fingerList = new List<StFaceFingerUserInfo.Finger>();
                    var palmList = new List<StFaceFingerUserInfo.Palm>();

                    var faceStr = string.Empty;

                    if (_suportFace && (TemplateFilterType & MediaSupport.FacePrint) == MediaSupport.FacePrint)
                    {
                        try
                        {
                            // Face rows are fetched with type 2. A failure leaves faceStr empty
                            // and the user keeps no face data.
                            faceStr = BatchDownloadBioTemplates(item.PersonalNumber, 2);
                        }
                        catch (Exception 
                            ex) 
                        {
                            var message = ex.Message;
                        }
                    }

                    if (_suportPalm && (TemplateFilterType & MediaSupport.PalmPrint) == MediaSupport.PalmPrint)
                    {
                        try
                        {
                            // Palm rows are fetched with type 8. The block is split on CR and LF,
                            // and only pieces longer than 200 characters become palm templates.
                            var tmpPalm = BatchDownloadBioTemplates(item.PersonalNumber, 8);

                            if (!string.IsNullOrWhiteSpace(tmpPalm))
                            {
                                foreach (
                                    var pItem in tmpPalm.Split(Environment.NewLine.ToCharArray()).Where(n => n.Length > 200)
                                    )
                                {
                                    palmList.Add(new StFaceFingerUserInfo.Palm().SetPalm(pItem));
                                }
                            }
                        }
                        catch (Exception
                            ex)
                        {
                            var message = ex.Message;
                        }
                    }

                    var tmpBio = string.Empty;
                    if (_suportFinger && (TemplateFilterType & MediaSupport.FingerPrint) == MediaSupport.FingerPrint)
                    {
                        for (var i = 0; i < 10; i++)
                        {
                            try
                            {
                                int length;
                                int flag;

                                if (_connector.GetUserTmpExStr(DeviceId, item.PersonalNumber, i, out flag,
                                    out tmpBio, out length))
                                {
                                    var strdFinger = new StFaceFingerUserInfo.Finger()
                                    {
                                        Template = tmpBio,
                                        FingerIndex = i,
                                        Lenght = length
                                    };

                                    fingerList.Add(strdFinger);
                                }
                            }
                            catch (Exception
                                ex)
                            {
                                var message = ex.Message;
                            }
                        }
                    }

                    var tmpVerifyStyle = 0;

                    try
                    {
                        var tmpuVerifyStyle = Convert.ToByte(0);
                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(item.PersonalNumber), out tmpVerifyStyle, out tmpuVerifyStyle);
                        item.VerifyStyle = (ZkVerifyStyle) tmpVerifyStyle;
                    }
                    catch (Exception
                        ex)
                    {
                        var message = ex.Message;
                    }

                    // GetPackedData reformats the templates. Only non-empty face, finger and palm
                    // lists replace those of the entry at position k, which matches item because
                    // both move in step.
                    var dItem = GetPackedData(item.Id, item.UserName, item.Password, privilage,
                        faceStr, item.CardNumber, fingerList, (ZkVerifyStyle)tmpVerifyStyle, palmList);

                    if (dItem != null && dItem.FaceData?.Count > 0)
                        userList[k].FaceData = dItem.FaceData;

                    if (dItem != null && dItem.FingerData?.Count > 0)
                        userList[k].FingerData = dItem.FingerData;

                    if (dItem != null && dItem.PalmData?.Count > 0)
                        userList[k].PalmData = dItem.PalmData;

                    k++;

                    OnSetProgressbarIncrease();
                }

                // The out parameter receives a new list, so later changes to userList do not reach
                // the caller.
                stFaceFingerUserInfoList = new List<StFaceFingerUserInfo>(userList);

                return true;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
            finally
            {
                _connector.EnableDevice(DeviceId, true);
            }
        }

        /// <summary>
        /// Single-user version of the two-pass read. Progress gets a count of 1 when the user
        /// exists and 0 otherwise. It returns that user or null, and End is raised in finally
        /// whether it succeeded or not.
        /// </summary>
        private StFaceFingerUserInfo GetUserInfo190(long userId)
        {
            var userList = new List<StFaceFingerUserInfo>();
            try
            {
                if (!Connected)
                    Connect();

                int privilage;
                string name;
                string password;
                bool enable;

                if (_connector.SSR_GetUserInfo(DeviceId, userId.ToString(), out name,
                    out password, out privilage,
                    out enable))
                {
                    string tmpCardNumber;

                    _connector.GetStrCardNumber(out tmpCardNumber);

                    var tmpUserInfo = new StFaceFingerUserInfo
                    {
                        Id = userId,
                        PersonalNumber = userId.ToString(),
                        UserName = name,
                        Password = password,
                        Privilege = privilage,
                        CardNumber = tmpCardNumber
                    };

                    userList.Add(tmpUserInfo);
                }

                var k = 0;

                OnSetProgressbarCount(userList?.Count ?? 0);

                foreach (var item in userList)
                {
                    var fingerList = new List<StFaceFingerUserInfo.Finger>();
                    var palmList = new List<StFaceFingerUserInfo.Palm>();

                    var faceStr = string.Empty;

                    if (_suportFace && (TemplateFilterType & MediaSupport.FacePrint) == MediaSupport.FacePrint)
                    {
                        try
                        {
                            faceStr = BatchDownloadBioTemplates(item.PersonalNumber, 2);
                        }
                        catch (Exception
                            ex)
                        {
                            var message = ex.Message;
                        }
                    }

                    if (_suportPalm && (TemplateFilterType & MediaSupport.PalmPrint) == MediaSupport.PalmPrint)
                    {
                        try
                        {
                            var tmpPalm = BatchDownloadBioTemplates(item.PersonalNumber, 8);

                            foreach (var pItem in tmpPalm.Split(Environment.NewLine.ToCharArray()).Where(n => n.Length > 200))
                            {
                                palmList.Add(new StFaceFingerUserInfo.Palm().SetPalm(pItem));
                            }
                        }
                        catch (Exception
                            ex)
                        {
                            var message = ex.Message;
                        }
                    }

                    if (_suportFinger && (TemplateFilterType & MediaSupport.FingerPrint) == MediaSupport.FingerPrint)
                    {
                        for (var i = 0; i < 10; i++)
                        {
                            try
                            {
                                string template;
                                int length;
                                int flag;

                                if (_connector.GetUserTmpExStr(DeviceId, item.PersonalNumber, i, out flag,
                                    out template, out length))
                                {
                                    var strdFinger = new StFaceFingerUserInfo.Finger()
                                    {
                                        Template = template,
                                        FingerIndex = i,
                                        Lenght = length
                                    };

                                    fingerList.Add(strdFinger);
                                }
                            }
                            catch (Exception
                                ex)
                            {
                                var message = ex.Message;
                            }
                        }
                    }

                    var tmpVerifyStyle = 0;

                    try
                    {
                        var tmpuVerifyStyle = Convert.ToByte(0);
                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(item.PersonalNumber), out tmpVerifyStyle, out tmpuVerifyStyle);
                        item.VerifyStyle = (ZkVerifyStyle)tmpVerifyStyle;
                    }
                    catch (Exception
                        ex)
                    {
                        var message = ex.Message;
                    }

                    var dItem = GetPackedData(item.Id, item.UserName, item.Password, privilage,
                        faceStr, item.CardNumber, fingerList, (ZkVerifyStyle)tmpVerifyStyle, palmList);

                    if (dItem != null && dItem.FaceData?.Count > 0)
                        userList[k].FaceData = dItem.FaceData;

                    if (dItem != null && dItem.FingerData?.Count > 0)
                        userList[k].FingerData = dItem.FingerData;

                    if (dItem != null && dItem.PalmData?.Count > 0)
                        userList[k].PalmData = dItem.PalmData;

                    k++;

                    OnSetProgressbarIncrease();
                }

                // The list holds at most one entry, so this returns that user or null.
                return userList?.Count > 0 ? (userList?.FirstOrDefault() ?? null) : null;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return null;
            }
            finally
            {
                OnSetProgressbarEnd();
            }
        }

        /// <summary>
        /// Reads every user with templates in one pass. Devices passing IsFace190 are handed to
        /// GetUserListAsyncSt190, whose result is returned as is. On other devices a user that
        /// fails is logged and skipped, and true is returned even after an outer failure, with the
        /// users read so far.
        /// </summary>
        public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceFingerUserInfoes)
        {
            stFaceFingerUserInfoes = new List<StFaceFingerUserInfo>();
            try
            {
                if (!Connected)
                    Connect();

                if (IsFace190()) return GetUserListAsyncSt190(out stFaceFingerUserInfoes);

                _operationCanceled = false;

                string eNumberString;
                int privillage;
                string name;
                string password;
                bool enable;
                int k = 0;

                // flag connector  --> no need to block <--
                _connector.EnableDevice(DeviceId, false);

                if (!_connector.ReadAllUserID(DeviceId))
                    throw new DeviceBufferException("Error in buffering users");

                // The result of ReadAllTemplate is not checked, so a failed template load still
                // lets the user loop run.
                _connector.ReadAllTemplate(DeviceId); //NOTE The buffer must update Manualy

                while (_connector.SSR_GetAllUserInfo(DeviceId, out eNumberString,
                    out name, out password, out privillage,
                    out enable))
                {
                    // There is no finally here, so the device is re-enabled explicitly before
                    // returning false.
                    if (_operationCanceled)
                    {
                        _connector.EnableDevice(DeviceId, true);
                        return false;
                    }
                    try
                    {
                        var Finger = new List<StFaceFingerUserInfo.Finger>();
                        var Palm = new List<StFaceFingerUserInfo.Palm>();

                        var faceStr = string.Empty;

                        // Face and palm reads depend only on the support flags; TemplateFilterType
                        // is not consulted on this path.
                        if (_suportFace)
                        {
                            // k only receives the face length from the connector.
                            _connector.GetUserFaceStr(DeviceId, eNumberString, 50, ref faceStr, ref k);
                        }

                        if (_suportPalm)
                        {
                            foreach (
                                var pItem in
                                    BatchDownloadBioTemplates(eNumberString, 8)
                                        .Split(Environment.NewLine.ToCharArray())
                                        .Where(n => n.Length > 200)
                                )
                            {
                                Palm.Add(new StFaceFingerUserInfo.Palm().SetPalm(pItem));
                            }
                        }

                        string sCardNumber;
                        _connector.GetStrCardNumber(out sCardNumber);

                        for (int i = 0; i < 10; i++)
                        {
                            string tmpBio;
                            int length;
                            int flag;

                            if (_connector.GetUserTmpExStr(DeviceId, eNumberString, i, out flag,
                                out tmpBio, out length))
                            {
                                var f1 = new StFaceFingerUserInfo.Finger()
                                {
                                    Template = tmpBio,
                                    FingerIndex = i,
                                    Lenght = length
                                };
                                Finger.Add(f1);
                            }
                        }

                        var vStyle = 0;

                        try
                        {
                            var tmpuVerifyStyle = Convert.ToByte(0);
                            _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(eNumberString), out vStyle,
                                out tmpuVerifyStyle);
                        }
                        catch { }

                        stFaceFingerUserInfoes.Add(GetPackedData(Convert.ToInt64(eNumberString), name, password, privillage,
                            faceStr, sCardNumber,
                            Finger, (ZkVerifyStyle)vStyle, Palm));

                    }
                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error,
                            "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                            ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
            }
            // Reached after normal completion or after an outer failure, so the device is
            // re-enabled either way.
            _connector.EnableDevice(DeviceId, true);
            return true;
        }

        /// <summary>
        /// Lists users with name, password, privilege and verify style only: no templates, and card
        /// "0" for each user. GetPackedData turns "0" back into "0", so CardNumber is "0" for every
        /// entry. Errors are logged, and true is returned with whatever was read.
        /// </summary>
        public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceFingerUserInfoes)
        {
            stFaceFingerUserInfoes = new List<StFaceFingerUserInfo>();
            try
            {
                if (!Connected)
                    Connect();

                // flag connector  --> no need to block <--
                _connector.EnableDevice(DeviceId, false);

                if (!_connector.ReadAllUserID(DeviceId))
                    throw new DeviceBufferException("Error in buffering users");

                _connector.ReadAllTemplate(DeviceId); //NOTE The buffer must update Manualy

                string eNumberString;
                int privillage;
                string name;
                string password;
                bool enable;

                while (_connector.SSR_GetAllUserInfo(DeviceId, out eNumberString,
                    out name, out password, out privillage,
                    out enable))
                {
                    var Finger = new List<StFaceFingerUserInfo.Finger>();

                    var faceData = string.Empty;
                    var cardNumber = "0";
                    var Verifystyle = 0;

                    try
                    {
                        var tmpuVerifyStyle = Convert.ToByte(0);
                        _connector.GetUserInfoEx(DeviceId, Convert.ToInt32(eNumberString), out Verifystyle, out tmpuVerifyStyle);
                    }
                    catch
                    {
                        // A user whose verify style cannot be read is still added, with style 0.
                        Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\".  enrollNumber: " + eNumberString);
                    }

                    stFaceFingerUserInfoes.Add(GetPackedData(Convert.ToInt64(eNumberString), name, password, privillage,
                        faceData, cardNumber,
                        Finger, (ZkVerifyStyle)Verifystyle));

                }
            }
            catch (Exception ex)
            {
                Logger.
                    Log(TraceEventType.Error,
                        "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
            }
            // Re-enabling is attempted even after a failure, and its own errors are swallowed so
            // the method still returns true.
            try
            {
                _connector.EnableDevice(DeviceId, true);
            }
            catch
            { }
            return true;
        }

        /// <summary>
        /// Removes enroll data with backup number 12 and the extended user info. The
        /// non-short-circuit | makes both calls run, and the result is true when either one
        /// succeeded.
        /// </summary>
        public override bool DeleteUser(long userId)
        {
            try
            {
                if (!Connected)
                    Connect();
                var ssrResulat = _connector.SSR_DeleteEnrollData(DeviceId, userId.ToString(), 12);
                var resulat = _connector.DeleteUserInfoEx(DeviceId, Convert.ToInt32(userId));
                return ssrResulat | resulat;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// No lazy connect is done here, so an open connection is required.
        /// </summary>
        public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
        {
            try
            {
                return _connector.SSR_DelUserTmp(DeviceId, perno.ToString(), fingerIndex);
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every palm row (type 8) for the user; fingerIndex is not used. The buffer is
        /// committed and the device data reloaded, but only the delete's result is returned.
        /// </summary>
        public override bool DeleteUserPalmTemplate(long perno, int fingerIndex)
        {
            try
            {
                var tableName = "Pers_Biotemplate";
                var filter = string.Format("Pin={0}\tType={1}", perno, 8);
                var resualt = _connector.SSR_DeleteDeviceData(DeviceId, tableName, filter, String.Empty);
                _connector.BatchUpdate(DeviceId);
                _connector.RefreshData(DeviceId);
                return resualt;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the face entry with fingerIndex as the face index. Like the finger delete, it
        /// needs an open connection.
        /// </summary>
        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            try
            {
                return _connector.DelUserFace(DeviceId, perno.ToString(), fingerIndex);
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses Connect_Net directly, so the device-type fallback and bio caching in Connect are
        /// skipped. The serial must pass IsValidBrirariaZkSerialNumber, and a rejected serial
        /// returns false through the catch. On a device failure the error code is logged as a
        /// ZkDeviceError before returning false.
        /// </summary>
        public override bool UpdateFirmware(string filePath)
        {
            try
            {
                if (!Connected)
                    _connector.Connect_Net(IpAddress, NetPort);
                string SerialNumber;
                GetSerialNumber(out SerialNumber);
                if (!IsValidBrirariaZkSerialNumber(SerialNumber))
                    throw new AuthenticationException("Serial " + SerialNumber + " not found in TorleTor");
                var resault = _connector.UpdateFirmware(filePath);
                if (!resault)
                {
                    int nError = 0;
                    _connector.GetLastError(ref nError);
                    Logger.Log(TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, (ZkDeviceError)nError));
                }
                return resault;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses Connect_Net, not Connect, so no authorisation runs here. Connect reaches this
        /// method through CheckDeviceSecurityInfo after setting Connected to true. The serial is
        /// reduced to its digits, and on exception it is empty.
        /// </summary>
        public override bool GetSerialNumber(out string serialNumber)
        {
            try
            {
                if (!Connected)
                    _connector.Connect_Net(IpAddress, NetPort);
                var success = _connector.GetSerialNumber(DeviceId, out serialNumber);
                serialNumber = Helper.GetNumericChars(serialNumber).ToString();
                return success;
            }
            catch (Exception e)
            {
                serialNumber = string.Empty;
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// List of strings for face data ,put all
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
        {
            try
            {
                if (!Connected)
                    Connect();

                // Devices passing IsFace190 take SetUserInfoFace190, which writes every finger and
                // sends face data as table rows.
                if (IsFace190()) return SetUserInfoFace190(userInfo);
                // The name is converted with false as the second argument; the 190 path passes
                // true.
                userInfo.UserName = TorleTor.Utilities.CommonUtility.ConvertToArabicString(userInfo.UserName, false);
                var flag = 1;
                // A card of "0" is treated as no card, and no card number is set.
                if (!userInfo.CardNumber.AllTrim().Equals("0"))
                {
                    long tmpCardNumber = Convert3_5DigitToDecimal(userInfo.CardNumber.AllTrim());
                    // The 3+5 form is recognised by round-tripping: "13249830" gives 1193046,
                    // which converts back to "13249830", so 1193046 is sent. Input that fails the
                    // round trip is sent as its own number, and non-numeric input throws, making
                    // the method return false.
                    long tmpCardNumberString = ConvertDecimalTo3_5Digit(tmpCardNumber).Equals(userInfo.CardNumber.AllTrim().PadLeft(8, '0'))
                        ? tmpCardNumber
                        : long.Parse(userInfo.CardNumber.AllTrim());
                    _connector.SetStrCardNumber(tmpCardNumberString.ToString());
                }

                if (_connector.SSR_SetUserInfo(DeviceId, userInfo.Id.ToString(), userInfo.UserName, userInfo.Password,
                    userInfo.Privilege, true))
                {
                    if (userInfo.FingerData != null && userInfo.FingerData.Count > 0)
                    {
                        // Only the first entry of FingerData is written, with flag 1.
                        _connector.SetUserTmpExStr(DeviceId, userInfo.Id.ToString(), userInfo.FingerData[0].FingerIndex, flag,
                            userInfo.FingerData[0].Template);
                    }

                    // Commits the finger write before palm rows are sent through
                    // SSR_SetDeviceData.
                    _connector.BatchUpdate(DeviceId);

                    if (userInfo.PalmData != null && userInfo.PalmData.Count > 0)
                    {
                        var sTmp = new StringBuilder();
                        foreach (var item in userInfo.PalmData)
                        {
                            var p1 = item.Template.Split(',');
                            // Each palm template must hold at least ten comma-separated fields f0
                            // to f9, which become "Pin=f0\tValid=f1 ... Tmp=f9" rows ending in
                            // CRLF, with line breaks removed from f9. Fewer fields throw, and the
                            // method returns false.
                            sTmp.Append(string.Format("Pin={0}\tValid={1}\tDuress={2}\tType={3}\tMajorVer={4}\tMinorVer={5}\tFormat={6}\tNo={7}\tIndex={8}\tTmp={9}\r\n",
                                p1[0], p1[1], p1[2], p1[3], p1[4], p1[5], p1[6], p1[7], p1[8], p1[9].Replace(Environment.NewLine, "")));
                        }
                        var strTmp = sTmp.ToString();
                        _connector.SSR_SetDeviceData(DeviceId, "Pers_Biotemplate", strTmp, String.Empty);
                    }
                    if (userInfo.FaceData != null && userInfo.FaceData.Count > 0)
                    {
                        if (IsFace190())
                        {
                            var sTmp = new StringBuilder();
                            foreach (var item in userInfo.FaceData)
                            {
                                var p1 = item.Split(',');
                                sTmp.Append(string.Format("Pin={0}\tValid={1}\tDuress={2}\tType={3}\tMajorVer={4}\tMinorVer={5}\tFormat={6}\tNo={7}\tIndex={8}\tTmp={9}\r\n",
                                    p1[0], p1[1], p1[2], p1[3], p1[4], p1[5], p1[6], p1[7], p1[8], p1[9].Replace(Environment.NewLine, "")));

                            }
                            var strTmp = sTmp.ToString();
                            _connector.SSR_SetDeviceData(DeviceId, "Pers_Biotemplate", strTmp, String.Empty);
                        }
                        else
                        {
                            // Face chunks are joined back into one string, reversing the
                            // 4000-character split done by GetPackedData.
                            var sTmp = new StringBuilder();
                            foreach (var item in userInfo.FaceData)
                            {
                                sTmp.Append(item);
                            }
                            // If the first write of the face string fails, it is sent once more
                            // and that second result is not checked.
                            if (!_connector.SetUserFaceStr(DeviceId, userInfo.Id.ToString(), 50, sTmp.ToString(),
                                sTmp.ToString().Length))
                            {
                                _connector.SetUserFaceStr(DeviceId, userInfo.Id.ToString(), 50, sTmp.ToString(),
                                    sTmp.ToString().Length);
                            }
                        }

                    }

                    _connector.BatchUpdate(DeviceId); //update enroll data from buffer
                    _connector.RefreshData(DeviceId); //the data in device is reloaded to show effect
                    var tmpVerifyStyle = (byte) 0;
                    // The verify style is written last, after the data reload. A false result
                    // throws and the method returns false.
                    var flagResult = _connector.SetUserInfoEx(DeviceId, Convert.ToInt32(userInfo.Id),
                        (int) userInfo.VerifyStyle, ref tmpVerifyStyle);
                    if (!flagResult) throw new HardwareException(string.Format("Data not valid: UserId: {0}", userInfo.Id));
                    return flagResult;
                }
                // When SSR_SetUserInfo fails, the connector's last error code goes into the logged
                // message and the method returns false.
                var dError = -1;
                _connector.GetLastError(ref dError);
                throw new Exception(string.Format("Connector setUserinfo last error={0}", dError));
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a user to a device passing IsFace190 and returns true only when the user info and
        /// the verify style were both accepted. Unlike SetUserInfo, the card is sent unconverted
        /// and every finger template is written.
        /// </summary>
        private bool SetUserInfoFace190(StFaceFingerUserInfo userInfo)
        {
            try
            {
                if (!Connected)
                    Connect();
                userInfo.UserName = TorleTor.Utilities.CommonUtility.ConvertToArabicString(userInfo.UserName, true);
                var flag = 1;
                // Commits pending buffered writes before this user's data is queued.
                _connector.BatchUpdate(DeviceId);
                if (!userInfo.CardNumber.AllTrim().Equals("0"))
                {
                    _connector.SetStrCardNumber(userInfo.CardNumber.AllTrim());
                }

                if (_connector.SSR_SetUserInfo(DeviceId, userInfo.Id.ToString(), userInfo.UserName, userInfo.Password,
                    userInfo.Privilege, true))
                {
                    if (userInfo.FingerData != null && userInfo.FingerData.Count > 0)
                    {
                        // Each finger is written at its own index with flag 1.
                        foreach (var finger in userInfo.FingerData)
                        {
                            _connector.SetUserTmpExStr(DeviceId, userInfo.Id.ToString(), finger.FingerIndex, flag,
                                finger.Template);
                        }
                    }

                    if (userInfo.PalmData != null && userInfo.PalmData.Count > 0)
                    {
                        var sTmp = new StringBuilder();
                        foreach (var item in userInfo.PalmData)
                        {
                            var p1 = item.Template.Split(',');
                            sTmp.Append(string.Format("Pin={0}\tValid={1}\tDuress={2}\tType={3}\tMajorVer={4}\tMinorVer={5}\tFormat={6}\tNo={7}\tIndex={8}\tTmp={9}\r\n",
                                p1[0], p1[1], p1[2], p1[3], p1[4], p1[5], p1[6], p1[7], p1[8], p1[9].Replace(Environment.NewLine, "")));

                        }
                        var strTmp = sTmp.ToString();
                        _connector.SSR_SetDeviceData(DeviceId, "Pers_Biotemplate", strTmp, String.Empty);
                    }

                    if (userInfo.FaceData != null && userInfo.FaceData.Count > 0)
                    {
                        var sTmp = new StringBuilder();
                        foreach (var item in userInfo.FaceData)
                        {
                            // Face rows use the same ten-field comma layout as palm rows, so face
                            // strings lacking ten fields make the method return false.
                            var p1 = item.Split(',');
                            sTmp.Append(string.Format("Pin={0}\tValid={1}\tDuress={2}\tType={3}\tMajorVer={4}\tMinorVer={5}\tFormat={6}\tNo={7}\tIndex={8}\tTmp={9}\r\n",
                                p1[0], p1[1], p1[2], p1[3], p1[4], p1[5], p1[6], p1[7], p1[8], p1[9].Replace(Environment.NewLine, "")));

                        }
                        var strTmp = sTmp.ToString();
                        _connector.SSR_SetDeviceData(DeviceId, "Pers_Biotemplate", strTmp, String.Empty);
                    }

                    _connector.BatchUpdate(DeviceId); //update enroll data from buffer
                    _connector.RefreshData(DeviceId); //the data in device is reloaded to show effect
                    // Re-enables the device after writing; a failed SSR_SetUserInfo skips this and
                    // throws.
                    _connector.EnableDevice(DeviceId, true);
                    var tmpVerifyStyle = (byte) 0;
                    if (!_connector.SetUserInfoEx(DeviceId, Convert.ToInt32(userInfo.Id), (int) userInfo.VerifyStyle,
                        ref tmpVerifyStyle))
                        throw new HardwareException(string.Format("Data not valid: UserId: {0}", userInfo.Id));
                }
                else throw new HardwareException("Invalid Set User Info");
                return true;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Uploads "&lt;filePath&gt;&lt;personNumber&gt;.jpg", so filePath must end with a path
        /// separator. A missing file does nothing, and a failed upload is only logged, never
        /// thrown.
        /// </summary>
        public override void SendImageToDevice(string personNumber, string filePath)
        {
            try
            {
                var uploadFilePath = filePath + personNumber + ".jpg";
                if (File.Exists(uploadFilePath) && uploadFilePath.Length > 0)
                {
                    if (!Connected)
                        Connect();
                    var idwErrorCode = 0;
                    if (!_connector.SendFile(1, uploadFilePath))
                    {
                        _connector.GetLastError(ref idwErrorCode);
                        Logger.Log(TraceEventType.Error,
                            string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name,
                                (ZkDeviceError)idwErrorCode));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
            }
        }

        /// <summary>
        /// Saves "&lt;personNumber&gt;.jpg" into path, creating the folder first. If
        /// DownloadUserPhoto fails, ReadFile is tried. When both fail, FileNotFoundException is
        /// logged and rethrown to the caller.
        /// </summary>
        public override void GetImageFromDevice(string personNumber, string path)
        {
            try
            {
                var getImageFileName = personNumber + ".jpg";

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                if (!Connected)
                    Connect();

                var idwErrorCode = 0;

                if (!_connector.DownloadUserPhoto(1, getImageFileName.Trim(), path.Trim())
                    && !_connector.ReadFile(1, getImageFileName.Trim(), path.Trim()))
                {
                    _connector.GetLastError(ref idwErrorCode);
                    throw new FileNotFoundException("Read File Error From Device");
                }
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + e.Message);
                throw;
            }
        }

        public override bool GetIsItOldOrNot()
        {
            return false;
        }

        /// <summary>
        /// Returns StFace160 for every device; GetModel is where the two models are told apart.
        /// </summary>
        public override StFaceType GetDeviceType()
        {
            return StFaceType.StFace160;
        }

        /// <summary>
        /// Returns the user's group, or throws after logging when the device refuses.
        /// Convert.ToInt32 throws OverflowException for ids above int.MaxValue, and that is
        /// rethrown too.
        /// </summary>
        public override int GetUserGroupIndex(long userId)
        {
            try
            {
                var group = 0;
                if (_connector.GetUserGroup(DeviceId, Convert.ToInt32(userId), ref group))
                    return group;
                throw new HardwareException("Get User Group Faild");
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                throw;
            }
        }

        public override bool SetUserGroupIndex(long userId, int userGroup)
        {
            try
            {
                return _connector.SetUserGroup(DeviceId, Convert.ToInt32(userId), userGroup);
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                throw;
            }
        }

        /// <summary>
        /// Requires a 56-character zone string, otherwise it throws. The arguments are evaluated
        /// left to right, so HourFrom takes characters 0 and 1 (sIndex becomes 2) and MinuteTo
        /// takes characters 4 and 5. For "0830170000..." this gives HourFrom 8 and MinuteTo 17.
        /// Only a Sunday entry is returned.
        /// </summary>
        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
        {
            try
            {
                var timeZone = string.Empty;
                if (_connector.GetTZInfo(DeviceId, timeZoneIndex, ref timeZone))
                {
                    if (string.IsNullOrEmpty(timeZone) || timeZone.Length != 56)
                        throw new InvalidRecordException("Get Time Zone Info Faild");
                    var sIndex = 0;
                    var uZone = new AccessControlDayZk
                    {
                        AccessControlDay = AccessControlDayType.Sunday,
                        HourFrom = Convert.ToInt32(timeZone.Substring(sIndex, sIndex = sIndex + 2)),
                        MinuteTo = Convert.ToInt32(timeZone.Substring(sIndex + 2, 2)),
                    };

                    var timList = new List<AccessControlDayZk> { uZone, };
                    return timList;
                }
                throw new HardwareException("Get Time Zone Info Faild");
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " +
                    e.Message);
                throw;
            }
        }       

        public void Dispose()
        {

        }

        /// <summary>
        /// Passes the flag straight to EnableDevice. No connection is opened here.
        /// </summary>
        public override void ChangeDeviceAbility(bool Enable)
        {
            _connector.EnableDevice(DeviceId, Enable);
        }

        /// <summary>
        /// Starts a batch; writes are then buffered until EndBatchUpdate commits them or
        /// CancelBatchUpdate discards them.
        /// </summary>
        public override bool BeginBatchUpdate()
        {
            var flag = 1;//flag = 1, clear user data in device. flag= 0, don't clear
            var success = _connector.BeginBatchUpdate(DeviceId, flag);
            return success;
        }

        public override bool EndBatchUpdate()
        {
            var success = _connector.BatchUpdate(DeviceId);
            return success;
        }

        public override bool CancelBatchUpdate()
        {
            var success = _connector.CancelBatchUpdate(DeviceId);
            return success;
        }

        /// <summary>
        /// Makes the device reload its data so committed changes take effect.
        /// </summary>
        public override bool RefreshData()
        {
            var success = _connector.RefreshData(DeviceId);
            return success;
        }

        /// <summary>
        /// Sets the flag checked once per user by the user-list downloads, then cancels on the base
        /// connection as well.
        /// </summary>
        public override void CancelOperation()
        {
            _operationCanceled = true;
            _connection.CancelOperation();
        }
        #endregion

        #endregion

        #region Not supported by this device

        /// <summary>
        /// These operations throw NotImplementedException on this device, so callers must avoid
        /// them.
        /// </summary>
        public override bool DeleteAllUsers()
        {
            throw new NotImplementedException();
        }

        public override bool EnrollFinger(int personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        public override bool EnrollFinger(long personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        public override bool VerifyFinger(int personNo, int fingerNo)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
