/*
 * Drives a fingerprint sensor module through a serial connection. It builds each request as hex
 * text and sends it with _connection, then parses the reply with ZkSensorRecord. Most commands are
 * 20 hex characters long: two for the request code from Convert.ToString(code, 16), eight each for
 * two fields from FormatID or Format, and two for a flag. Multi-packet transfers (templates,
 * images, user lists) first read a header that gives the packet count, then read each packet and
 * acknowledge it with a command ending in "83", or "82" on a bad checksum. Settings go through
 * ReadParameter and WriteParameter with numeric parameter ids. Prepare is meant to run after
 * Connect to load the version and sensor type and to set the input timeout.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Enum;

#endregion

namespace TorleTor
{
    /// <summary>
    /// NewSensor implementation in which every operation is a request/reply exchange over the
    /// single NewConnection passed to the constructor. Parsed replies are ZkSensorRecord objects,
    /// and most public methods convert them with ConvertToSensorRecord before returning.
    /// </summary>
    public class NewSensorZkSilk : NewSensor
    {
        #region ReadSensor Commands

        private const int SensorPacketSize = 14;
        /// <summary>
        /// Used in several roles: the timeout in seconds that Prepare writes to the sensor, a
        /// wait/retry argument to several connection calls, and a millisecond pause between packet
        /// reads in the template loops.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Chunk size for EnrollByImage packets and the size passed to the extended transfer
        /// helpers. The template and image-scan helpers overwrite it with 2048.
        /// </summary>
        private const int ExCommandPacketSize = 512;
        public const int TemplateSize = 1664;
        /// <summary>
        /// Every read and write goes through this connection. The constructor makes this sensor its
        /// Owner, and Disconnect always closes it.
        /// </summary>
        private readonly NewConnection _connection;
        private bool _useExtendedMode;
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;
        /// <summary>
        /// Set only by LoadVersion, as "&lt;char&gt;.&lt;char&gt;" taken from two positions of the
        /// version reply.
        /// </summary>
        private string _firmwareVer;

        #endregion

        public event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Seconds. It starts at 30, and SetUserInputTimeout changes it only after the sensor
        /// accepts the new value. GetUserInputTimeout turns it into milliseconds.
        /// </summary>
        private int _userInputTimeout = 30;

        #region Init

        /// <summary>
        /// Registers this instance as the connection's owner before anything else runs, then
        /// selects the protocol through the base SetProtocol with a second argument of 1. No I/O
        /// happens until Connect.
        /// </summary>
        public NewSensorZkSilk(NewSerialConnection2 connection, ProtocolType protocolType)
        {
            _connection = connection;
            _connection.Owner = this;
            SetProtocol(protocolType, 1);
        }

        /// <summary>
        /// Opens the link only. Version, sensor type and timeout are loaded later by Prepare.
        /// </summary>
        public override void Connect()
        {
            _connection.Connect();
        }

        /// <summary>
        /// Taken from the connection on every read. The extended transfer helpers use it when they
        /// are passed a retry count of 0, and WaitForSensorToBeReady and FindBaudRate use it as
        /// their attempt limit.
        /// </summary>
        public override int RetryCount
        {
            get { return _connection.RetryCount; }
        }


        /// <summary>
        /// The first reply's Param is the number of user IDs. The data that follows is Param*4
        /// bytes of IDs plus one terminator byte. For Param 3, the code reads 13 bytes, checks that
        /// byte 12 is 10, trims it, and decodes three 4-byte groups.
        /// </summary>
        public List<long> GetUserIDs()
        {
            var command = "28000000000000000000";
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command));
            byte[] responseData;
            _connection.GetResult(out responseData, ((int) record.Param*4) + 1);

            // The last byte must be 10. If it is not, the raw bytes, decoded as code page 1252,
            // become the exception message so the bad reply can be seen.
            if (responseData[responseData.Length - 1] != 10)
            {
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(responseData));
            }
            // Removes the terminator so that only whole 4-byte ID groups are left for the loop.
            Array.Resize(ref responseData, responseData.Length - 1);

            var result = new List<long>((int) record.Param);
            // For each group starting at i, the index of its last byte (i + 3) goes to
            // ZkSensorRecord.ReverseBytesOrderAndConvertToHexString, and the hex text that comes
            // back is parsed as an Int32. With 12 bytes, i takes the values 0, 4 and 8.
            for (var i = 0; i < responseData.Length - 1; i += 4) { result.Add(Int32.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(responseData, i + 3), NumberStyles.AllowHexSpecifier)); }
            return result;
        }

        /// <summary>
        /// Wraps the single template from the int overload of GetTemplateEx in a one-element list.
        /// GetUserTemplate takes element 0, so this list never holds more than one template.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            var template = GetTemplateEx(id, fingerIndex);
            var result = new List<byte[]> {template};
            return result;
        }

        public override bool Connected
        {
            get { return _connection.Connected; }
        }

        #endregion

        #region General

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        public byte[] GetImage()
        {
            return GetImage(null);
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, keeping the order of the text and
        /// doing no reordering. For example, "40010000" gives 0x40, 0x01, 0x00, 0x00. With an odd
        /// length, the last character is ignored, because the array has Length/2 bytes and the loop
        /// stops before Length - 1.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            var retValue = new byte[value.Length/2];
            for (int i = 0, j = 0; i < value.Length - 1; i = i + 2, j++)
            {
                retValue[j] = Convert.ToByte(value.Substring(i, 2), 16);
            }

            return retValue;
        }

        /// <summary>
        /// Builds the byte buffer that EnrollByImage sends: a 28-byte header of seven 4-byte
        /// fields, then packed pixel data, then a final byte of 10. The extra size covers header
        /// and terminator. For a 256x288 Gray image, 73728 pixels + 29 gives 73757 bytes. Binary
        /// reserves one byte more than the other formats.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            var pixelCount = (bitmap.Width*bitmap.Height);
            byte[] imgData;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    imgData = new byte[(pixelCount/8) + 30];
                    break;
                case ImageFormat.Gray:
                    imgData = new byte[(pixelCount) + 29];
                    break;
                case ImageFormat.Gray4Bit:
                    imgData = new byte[(pixelCount/2) + 29];
                    break;
                default:
                    imgData = new byte[(pixelCount) + 29];
                    break;
            }
            var param = new byte[4];

            //Write Width.
            var input = Format(bitmap.Width);

            // Copies only the first four bytes of the hex text from Format, so each header field
            // holds exactly four bytes at its fixed offset.
            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 0, 4);

            //Write Height.
            input = Format(bitmap.Height);

            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 4, 4);


            //Write Hardware brightness.
            input = Format(0);

            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 8, 4);

            //Write Software brightness.
            input = Format(0);

            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 12, 4);

            //Write Grayscale.
            input = Format((int) imageFormat - 48);

            // The header stores the ImageFormat's numeric value less 48, not the raw enum value.
            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 16, 4);

            //Write Pixel Count.
            input = Format((pixelCount));

            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 20, 4);

            //Write JpgQuality.
            input = Format(0);

            Array.Copy(ConvertLittleEndianToDecimalByteArray(input), 0, imgData, 24, 4);

            // Pixel data starts right after the seven 4-byte header fields (7 x 4 = 28).
            int dataIndex = 28;

            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Packs eight pixels per byte, leftmost pixel in the high bit. Only exact
                    // black sets a 1 bit. For example, black, six non-black, black gives 0x81. If
                    // the width is not a multiple of 8, the last pixels of each row are dropped by
                    // the j + 8 <= Width test.
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        for (int j = 0; j + 8 <= bitmap.Width; j = j + 8)
                        {
                            byte temp = 0;

                            for (int k = 0; k < 8; k++)
                            {
                                temp = (byte) (temp << 1);
                                if (bitmap.GetPixel(j + k, i).ToArgb() == Color.Black.ToArgb())
                                {
                                    temp = (byte) (temp | 0x01);
                                }
                            }

                            imgData[dataIndex] = temp;
                            dataIndex++;
                        }
                    }

                    break;
                case ImageFormat.Gray:
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        for (int j = 0; j < bitmap.Width; j++)
                        {
                            // Uses the blue channel as the gray level, one byte per pixel, row by
                            // row. This assumes the bitmap is already grayscale, so R, G and B are
                            // equal.
                            imgData[dataIndex] = bitmap.GetPixel(j, i).B;
                            dataIndex++;
                        }
                    }

                    break;

                // Two pixels per byte. The left pixel's top four bits form the high nibble and the
                // right pixel's top four bits the low nibble. Blue values 0xA7 and 0x3C give 0xA0
                // | 0x03 = 0xA3. With an odd width, the last pixel of each row is skipped.
                case ImageFormat.Gray4Bit:
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        var pixel = 0;
                        for (int j = 0; j < bitmap.Width/2; j++)
                        {
                            var pixelData = (byte) (bitmap.GetPixel(pixel, i).B & 0xF0);
                            pixelData = (byte) (pixelData | ((byte) (bitmap.GetPixel(pixel + 1, i).B & 0xF0)  >> 4));

                            imgData[dataIndex] = pixelData;
                            pixel = pixel + 2;
                            dataIndex++;
                        }
                    }

                    break;
            }
            // The buffer ends with byte 10. This is the same terminator GetUserIDs checks for and
            // VerifybyTemplate appends.
            imgData[imgData.Length - 1] = 10;
            return imgData;
        }

        private string FormatIndex(int input)
        {
            var retValue = string.Empty;
            return "0" + input + "00";
        }

        /// <summary>
        /// Returns eight lowercase hex characters with the low byte first, padded with zeros. 5
        /// gives "05000000". 291 (0x123) gives "123", then "2301", then "23010000". 0xABCD gives
        /// "cdab0000". Values above 0xFFFF throw ArgumentException, which is why callers mask or
        /// split larger numbers first. Callers that need a 16-bit field take Substring(0, 4), and
        /// callers that need one byte take Substring(0, 2).
        /// </summary>
        protected override string FormatID(int input)
        {
            var retValue = string.Empty;
            input.ToString();

            var inp = Convert.ToString(input, 16);
            var limit = Int64.Parse("FFFF", NumberStyles.HexNumber);
            if (Int32.Parse(inp, NumberStyles.HexNumber) > limit) throw new ArgumentException("Template Id Is Greater Than FFFF");

            // These branches reorder one to four hex digits into low-byte-first order and fill a
            // missing high nibble with 0. The padding loop below then brings every result up to
            // eight characters.
            if (inp.Length == 1) { inp = "0" + inp + "00"; }
            else if (inp.Length == 2) { inp = inp + "00"; }
            else if (inp.Length == 3)
            {
                var substring = inp;
                inp = substring.Substring(1, 2) + "0" + substring.Substring(0, 1);
            }
            else if (inp.Length == 4)
            {
                var substring = inp;
                inp = substring.Substring(2, 2) + substring.Substring(0, 2);
            }
            if (inp.Length < 8)
            {
                var diff = inp.Length;
                for (var i = 0; i < (8 - diff); i++) { inp += "0"; }
            }
            MakeLittleEndian(inp);
            return inp;
        }

        /// <summary>
        /// Uses the same reordering as FormatID and feeds the size fields in EnrollByImage. For
        /// example, 8 gives "08000000" and 516 (0x204) gives "04020000".
        /// </summary>
        protected string FormatSize(int input)
        {
            var retValue = string.Empty;
            input.ToString();

            var inp = Convert.ToString(input, 16);
            var limit = Int64.Parse("FFFFFFFF", NumberStyles.HexNumber);
            if (Int32.Parse(inp, NumberStyles.HexNumber) > limit) throw new ArgumentException("Template Id Is Greater Than FFFF");

            if (inp.Length == 1) { inp = "0" + inp + "00"; }
            else if (inp.Length == 2) { inp = inp + "00"; }
            else if (inp.Length == 3)
            {
                var substring = inp;
                inp = substring.Substring(1, 2) + "0" + substring.Substring(0, 1);
            }
            else if (inp.Length == 4)
            {
                var substring = inp;
                inp = substring.Substring(2, 2) + substring.Substring(0, 2);
            }
            if (inp.Length < 8)
            {
                var diff = inp.Length;
                for (var i = 0; i < (8 - diff); i++) { inp += "0"; }
            }
            MakeLittleEndian(inp);
            return inp;
        }

        /// <summary>
        /// Writes the parameter and, only if the write reports Success, persists it with
        /// SaveSystemParameters. The save's own result is not checked, so true means the write
        /// succeeded.
        /// </summary>
        private bool SaveParameter(int id, int value)
        {
            if (WriteParameter(id, value) == ScanStateZk.Success)
            {
                SaveSystemParameters();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends request 208 (hex "d0") with zero fields. With checkResult, it waits for the reply
        /// and returns true only on Scan_Success. Otherwise it sends without reading a reply and
        /// always returns true. SetBaudRate uses the no-wait form and then switches the
        /// connection's rate.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            const byte requestCode = 208;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            if (checkResult)
            {
                var parser = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command));
                return parser.ScanStateZk == ScanStateZk.Scan_Success;
            }
            _connection.SendCommand(command);
            return true;
        }

        /// <summary>
        /// Up to RetryCount rounds. Each round calls IsBusy every 50 ms until a call returns
        /// without throwing (its busy value is ignored) or until ReadTimeout milliseconds pass.
        /// Returns true as soon as any call gets through.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            var result = false;
            for (var retry = 0; retry < _connection.RetryCount; retry++)
            {
                var lastTick = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        result = true;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                    var timeExpired = false;
                    var currentTick = Environment.TickCount;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue. When the
                    // current tick is lower, the unchecked subtraction still gives the real
                    // elapsed time. For example, last = int.MaxValue - 10 and current =
                    // int.MinValue + 20 give 31. Equal ticks never count as expired.
                    if (currentTick > lastTick)
                    {
                        timeExpired = ((currentTick - lastTick) >= _connection.ReadTimeout);
                    }
                    else if (currentTick < lastTick)
                    {
                        timeExpired = unchecked(currentTick - lastTick) >= _connection.ReadTimeout;
                    }
                    if (timeExpired)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                if (result)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Seconds to milliseconds plus the link's own read timeout. The default of 30 gives 30000
        /// + ReadTimeout.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return (_userInputTimeout*1000) + _connection.ReadTimeout;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Parameter 104's raw value is cast straight to SensorType, with no range check.
        /// </summary>
        private void LoadSensorType()
        {
            SensorType = (SensorType) ReadParameter(104);
        }

        /// <summary>
        /// Sends request 19 with flag 99 and builds SensorVersion from characters of the reply
        /// text. Index 9 picks "30" or "35", index 6 picks "00" to "50", and indexes 8 and 7 become
        /// the firmware version. For example, 'B' at 9, 'C' at 6, '2' at 8 and '1' at 7 give
        /// "SFM3520 V2.1". Letters not listed add nothing. A non-Success reply sets an empty
        /// version.
        /// </summary>
        private void LoadVersion()
        {
            var id = 19;
            var command = Convert.ToString(id, 16) + FormatID(0) + FormatID(0) + FormatFlag(99);
            var response = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            if (ZkSensorRecord.Parse(response).ScanStateZk == ScanStateZk.Success)
            {
                var verStr = "SFM";
                switch (response[9])
                {
                    case 'A':
                        verStr = verStr + "30";
                        break;
                    case 'B':
                        verStr = verStr + "35";
                        break;
                }
                switch (response[6])
                {
                    case 'A':
                        verStr = verStr + "00";
                        break;
                    case 'B':
                        verStr = verStr + "10";
                        break;
                    case 'C':
                        verStr = verStr + "20";
                        break;
                    case 'D':
                        verStr = verStr + "30";
                        break;
                    case 'E':
                        verStr = verStr + "40";
                        break;
                    case 'F':
                        verStr = verStr + "50";
                        break;
                }
                // Adding a char to a string concatenates it, so this gives text such as "2.1", not
                // a sum of character codes.
                _firmwareVer = response[8] + "." + response[7];
                verStr = verStr + " V" + _firmwareVer;
                SensorVersion = verStr;
            }
            else
            {
                SensorVersion = string.Empty;
            }
        }

        #endregion

        #region Operations

        /// <summary>
        /// Request 120. Unlike the other commands, the reply is parsed with SensorRecord.Parse
        /// rather than ZkSensorRecord.Parse.
        /// </summary>
        public override SensorRecord CancelCommand()
        {
            const byte requestCode = 120;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = SensorRecord.Parse(combinedPacket);
            return record;
        }

        /// <summary>
        /// Request 46 with all-zero fields. The sensor decides which template to delete from a live
        /// scan, so the reply may take longer than a plain status exchange.
        /// </summary>
        public override SensorRecord DeleteByScan()
        {
            const byte requestCode = 46;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        /// <summary>
        /// Request 243, the same code DeleteUser sends. The ID must fit FormatID's 0xFFFF limit.
        /// </summary>
        public override SensorRecord DeleteByID(int id)
        {
            const byte requestCode = 243;
            var command = Convert.ToString(requestCode, 16) + FormatID(id) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        /// <summary>
        /// The first FormatID call only checks the range (it throws above 0xFFFF). Its result is
        /// discarded, and the ID is formatted again for the command. Request 38 is the same code
        /// DeleteTemplate(int, int) uses, but with flag 0 instead of "77".
        /// </summary>
        public SensorRecord DeleteAllUserTemplates(int userId)
        {
            FormatID(userId);
            const byte requestCode = 38;
            var command = Convert.ToString(requestCode, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        /// <summary>
        /// Deletes a template by matching it first. VerifybyTemplate runs against the user, and on
        /// Success the reply's Size is passed as the template index to DeleteTemplate(int, int).
        /// Any other state is returned unchanged and nothing is deleted.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            var record = VerifybyTemplate(id, template);
            if (record.ScanState.ToScanStateZk() == ScanStateZk.Success)
            {
                record = DeleteTemplate(id, record.Size);
                return record;
            }
            return record;
        }

        /// <summary>
        /// Runs the extended packet transfer with request 0xA0 and 512-byte packets. A null result
        /// (Param 0 or a non-Success reply) becomes an empty list rather than null.
        /// </summary>
        public override List<SensorUserZk> GetUserIDList(ProgressBar progressBar)
        {
            int exModePacketSize;
            var data = SendCommandAndGetResultExtended(0xA0, ExCommandPacketSize, 0, progressBar, false, out exModePacketSize, 1);

            if (data == null)
            {
                return new List<SensorUserZk>();
            }
            return SensorUserZk.GetUsers(data);
        }

        /// <summary>
        /// Sends the "A0" request and, on Success, reads a second header whose Param is the total
        /// record count, then reads the user data once. The loop then acknowledges indexes 1 to
        /// total-1 with "83" commands and parses their replies without keeping them. A total of 0
        /// or 1 sends no acknowledgements.
        /// </summary>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();
            var response = _connection.SendCommandAndGetResult("A0" + Format(0) + Format(0) + FormatFlag(0));
            var record = ZkSensorRecord.Parse(response);
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] responseData;
                _connection.GetResult(out responseData);
                var extra = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(responseData));

                _connection.GetResult(out responseData, false);
                var totalRecord = Convert.ToInt32(extra.Param);
                // Only the data read before this loop is passed to GetUsers.
                for (var index = 1; index < totalRecord; index++)
                {
                    var progressInputs = "A0" + FormatID(totalRecord) + FormatID(index) + "83";
                    response = _connection.SendCommandAndGetResult(progressInputs);
                    if (response != null) ZkSensorRecord.Parse(response);
                }
                result = SensorUserZk.GetUsers(responseData);
            }

            // This fixed command is sent on every path, Success or not, and no reply is read for
            // it.
            _connection.SendCommand("0A010000000000000083");
            
            return record.ConvertToSensorRecord();
        }

        public override List<SensorUserZk> GetUserIDList()
        {
            return GetUserIDList(null);
        }

        #region GetUserTemplates

        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            return null;
        }

        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, null);
        }

        #endregion

        #region GetEnrolledFingerprintTemplatesCount

        /// <summary>
        /// Parameter 115. IsEmpty compares this to zero.
        /// </summary>
        public override int GetEnrolledFingerprintTemplatesCount()
        {
            return ReadParameter(115);
        }

        #endregion

        #region getAvailableFingerprintTemplatesCount

        /// <summary>
        /// Parameter 116, the value ReadSID_FP_COUNT also returns.
        /// </summary>
        public override int GetAvailableFingerprintTemplatesCount()
        {
            return ReadParameter(116);
        }

        #endregion

        #region GetUserTemplatesCount

        /// <summary>
        /// Request 25. Not_Found gives 0, Exist_ID gives the reply's Size as the count, and any
        /// other state gives -1. Callers must treat a negative result as a failure, not as a count.
        /// </summary>
        public override int GetUserTemplatesCount(int id)
        {
            const byte requestCode = 25;
            var command = Convert.ToString(requestCode, 16) + FormatID(id) + FormatID(0) + FormatFlag(0);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            if (record.ScanStateZk == ScanStateZk.Not_Found)
            {
                return 0;
            }
            if (record.ScanStateZk == ScanStateZk.Exist_ID)
            {
                return Convert.ToInt32(record.Size);
            }
            return -1;
        }

        #endregion

        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage(null);
        }

        /// <summary>
        /// Parameter 108's raw value is cast straight to ImageFormat. SetImageFormat writes the
        /// same parameter.
        /// </summary>
        public override ImageFormat GetImageFormat()
        {
            var value = ReadParameter(108);
            return (ImageFormat) value;
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter(108, (int) format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Rounds the requested rate down to the nearest supported one and picks its code. 50000
        /// becomes 38400 (0x33), and anything below 19200, including 0 or negatives, becomes 9600
        /// (0x31). The code is saved as parameter 113. The module is then reset without waiting,
        /// the local port switches rate, and the method polls until the sensor answers. True means
        /// only that the parameter was written. The readiness result is not checked.
        /// </summary>
        public override bool SetBaudRate(int baudRate)
        {
            //9600, 19200, 38400, 57600, 115200
            var value = 0x31;
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                value = 0x35;
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                value = 0x34;
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                value = 0x33;
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                value = 0x32;
            }
            else
            {
                baudRate = 9600;
                value = 0x31;
            }

            // The order matters: the new rate has to be saved before the reset, and the local port
            // has to switch before polling, or the readiness checks would run at the old rate.
            if (SaveParameter(113, value))
            {
                ResetModule(false);
                _connection.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inverse of SetBaudRate's table. Any code outside 0x31 to 0x35 gives 0.
        /// </summary>
        public int GetBaudRate()
        {
            var retVal = 0;
            var value = ReadParameter(113);
            switch (value)
            {
                case 0x31:
                    retVal = 9600;
                    break;
                case 0x32:
                    retVal = 19200;
                    break;
                case 0x33:
                    retVal = 38400;
                    break;
                case 0x34:
                    retVal = 57600;
                    break;
                case 0x35:
                    retVal = 115200;
                    break;
                default:
                    retVal = 0;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Tries each rate in the listed order, calling IsBusy up to RetryCount times per rate, and
        /// returns the first rate at which a call does not throw. The connection stays at that
        /// rate. If none answers, it returns 0 and the connection is left at 19200, the last rate
        /// tried. The inner loop leaves only when j equals RetryCount exactly, so it needs
        /// RetryCount of at least 1.
        /// </summary>
        public override int FindBaudRate()
        {
            var baudRates = new[] {57600, 9600, 115200, 38400, 19200};
            int i, j, result;

            for (i = 0; i < baudRates.Length; i++)
            {
                _connection.BaudRate = baudRates[i];
                j = 0;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        result = baudRates[i];
                        return result;
                    }
                    catch
                    {
                        j++;
                        if (j == _connection.RetryCount) break;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Waits for the reset reply, polls until the sensor answers again, then pauses 100 ms
        /// before returning.
        /// </summary>
        public override void Restart()
        {
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Accepts only 1 to 20 seconds. Anything else returns false without any I/O. The value
        /// written to parameter 98 is the timeout plus 48, so 10 is written as 58. The local
        /// _userInputTimeout changes only after the sensor reports Success.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut)
        {
            if (timeOut >= 1 && timeOut <= 20)
            {
                if (WriteParameter(98, timeOut + 48) == ScanStateZk.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }
                return false;
            }
            return false;
        }

        public override bool SetRotateImageState(bool rotateImage)
        {
            return false;
        }

        #region Verification after enrollment

        /// <summary>
        /// Sends a template for 1:1 matching against a user ID. A byte of 0x0A is appended, but the
        /// size field carries the length without it: a 1664-byte template sends 1665 bytes with
        /// Format(1664). Array.Resize gives the local parameter a new array, so the caller's array
        /// is not changed.
        /// </summary>
        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            var userID = FormatID(id);
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = 0x0A;
            var command = "20" + userID + Format(template.Length - 1) + "00";

            // The command goes first and the raw template bytes follow, without a checksum. Only
            // then is one reply read.
            _connection.SendCommand(command);
            _connection.SendData(template, false);

            byte[] responseData;
            var record = ZkSensorRecord.Parse(_connection.GetResult(out responseData));

            return record.ConvertToSensorRecord();
        }

        #endregion

        #region etc

        public override bool SetRotation(int degree)
        {
            return false;
        }

        public override bool GetFreeScanState()
        {
            return false;
        }

        public override bool SetFreeScanState(bool enable)
        {
            return false;
        }

        #endregion

        #region Method

        /// <summary>
        /// Parameter 101. SetEnrollMode writes the same id. EnrollByScan also calls this getter but
        /// discards its value.
        /// </summary>
        public override SensorEnrollMode GetEnrollMode()
        {
            var value = ReadParameter(101);
            return (SensorEnrollMode) value;
        }

        /// <summary>
        /// ScanImageEx hands 512 to the scan-image helper, which replaces it with 2048 in its
        /// request.
        /// </summary>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return WriteParameter(101, (int) enrollMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Each getter/setter pair in this region shares one parameter id. The getter casts the raw
        /// value to the enum with no range check, and the setter writes the enum's numeric value
        /// and returns true only on Success.
        /// </summary>
        public override FastMode GetFastMode()
        {
            var value = ReadParameter(147);
            return (FastMode) value;
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            return WriteParameter(147, (int) fastMode) == ScanStateZk.Success;
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            var value = ReadParameter(138);
            return (EnrollDisplacementMode) value;
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return WriteParameter(138, (int) enrollDisplacementMode) == ScanStateZk.Success;
        }

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            var value = ReadParameter(145);
            return (FreeScanDelayMode) value;
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return WriteParameter(145, (int) freeScanDelayMode) == ScanStateZk.Success;
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            var value = ReadParameter(136);
            return (MatchingTimeoutMode) value;
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return WriteParameter(136, (int) matchingTimeoutMode) == ScanStateZk.Success;
        }

        public override RotateImageMode GetRotateImageMode()
        {
            var value = ReadParameter(119);
            return (RotateImageMode) value;
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        public override LighteningCondition GetLighteningCondition()
        {
            var value = ReadParameter(144);
            return (LighteningCondition) value;
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return WriteParameter(144, (int) lightMode) == ScanStateZk.Success;
        }

        #endregion

        #region GeneralProperty

        /// <summary>
        /// True only when parameter 115 reads 0. Any communication failure propagates as an
        /// exception rather than returning false.
        /// </summary>
        public override bool IsEmpty()
        {
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        /// <summary>
        /// Must run after Connect. It loads the version string and sensor type, then sets the input
        /// timeout to 10 seconds. If the sensor rejects the timeout, _userInputTimeout keeps its
        /// previous value.
        /// </summary>
        public override void Prepare()
        {
            LoadVersion();
            LoadSensorType();
            SetUserInputTimeout(DefaultUserInputTimeout);
        }

        #endregion

        public override void ApplySettings()
        {
        }

        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return GetUserTemplate(id, templateIndex, null);
        }

        /// <summary>
        /// All GetUserTemplate overloads end in GetTemplates, which ignores maxPacketSize and
        /// progressBar and passes templateIndex on as the finger index.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        #region GetUserTemplate

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            return GetTemplates(id, templateIndex)[0];
        }

        #endregion

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }

        /// <summary>
        /// Request 250 with zero fields. EnableSensor (251) uses the same exchange and reply
        /// handling.
        /// </summary>
        public override SensorRecord DisableSensor()
        {
            const byte requestCode = 250;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        public override SensorRecord EnableSensor()
        {
            const byte requestCode = 251;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        #endregion

        #region Non method

        /// <summary>
        /// Request 19 with both 8-character fields fixed at zero and the parameter id in the flag
        /// position. The reply's Param, cast to int, is the value. Unlike WriteParameter, this call
        /// passes the request code as an expected reply code.
        /// </summary>
        protected override int ReadParameter(int id)
        {
            const byte requestCode = 19;
            var command = Convert.ToString(requestCode, 16) + "0000000000000000" + FormatFlag(id);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 1, new[] {requestCode}, 1, 5, 100, true));
            return (int) record.Param;
        }


        /// <summary>
        /// These wrappers return raw parameter values with no conversion. 113 uses GetBaudRate's
        /// codes (0x31 to 0x35), 98 holds the timeout that SetUserInputTimeout writes (seconds +
        /// 48), and 115 and 116 are the same values as the template count getters.
        /// </summary>
        public int ReadSID_SAVE_LOG()
        {
            return ReadParameter(54);
        }

        public int ReadSID_AUTO_ACK()
        {
            return ReadParameter(130);
        }

        public int ReadSID_TIMEOUT()
        {
            return ReadParameter(98);
        }

        public int ReadSID_FW_VER()
        {
            return ReadParameter(110);
        }

        public int ReadSID_BAUDRATE()
        {
            return ReadParameter(113);
        }

        public int ReadSID_ENROLL_FP()
        {
            return ReadParameter(115);
        }

        public int ReadSID_FP_COUNT()
        {
            return ReadParameter(116);
        }

        public int ReadUserCount()
        {
            return ReadParameter(121);
        }

        public int ReadSID_LOG_NUM()
        {
            return ReadParameter(124);
        }

        public int ReadSID_LOG_COUNT()
        {
            return ReadParameter(123);
        }

        public int ReadSID_BUILD_NUM()
        {
            return ReadParameter(137);
        }

        public int ReadSID_MODULE_ID()
        {
            return ReadParameter(109);
        }

        /// <summary>
        /// Parameter 81 codes: 0x30, 0x32 and 0x33 map to the three known formats. Any other value,
        /// including 0x31, maps to Unkown.
        /// </summary>
        public ZkTemplateFormat ReadTemplateFormat()
        {
            switch (ReadParameter(81))
            {
                case 0x30:
                    return ZkTemplateFormat.ZK;
                case 0x32:
                    return ZkTemplateFormat.Ansi378;
                case 0x33:
                    return ZkTemplateFormat.ISO19794_2;
                default:
                    return ZkTemplateFormat.Unkown;
            }
        }

        /// <summary>
        /// Exact inverse of ReadTemplateFormat. An unsupported format returns Data_Error without
        /// sending anything.
        /// </summary>
        public ScanStateZk WriteTemplateFormat(ZkTemplateFormat format)
        {
            int value;
            switch (format)
            {
                case ZkTemplateFormat.ZK:
                    value = 0x30;
                    break;
                case ZkTemplateFormat.Ansi378:
                    value = 0x32;
                    break;
                case ZkTemplateFormat.ISO19794_2:
                    value = 0x33;
                    break;

                default:
                    return ScanStateZk.Data_Error;
            }
            return WriteParameter(81, value);
        }

        /// <summary>
        /// Request 18. It persists values already written with WriteParameter. SaveParameter calls
        /// it after each successful write.
        /// </summary>
        public override ScanState SaveSystemParameters()
        {
            const byte requestCode = 18;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            return ZkSensorRecord.Parse(combinedPacket).ScanStateZk.ToScanState();
        }

        /// <summary>
        /// Layout: "11", the 16-bit parameter id low byte first (FormatID(id).Substring(0, 4)), the
        /// first four characters of Format(value), eight characters of zeros, then the flag. For id
        /// 108, FormatID gives "6c000000", so "6c00" is used. The value field holds only four hex
        /// characters, so only a 16-bit value fits.
        /// </summary>
        private ScanStateZk WriteParameter(int id, int value, string flag = "00")
        {
            const int requestCode = 17;
            var command = Convert.ToString(requestCode, 16) + FormatID(id).Substring(0, 4) + Format(value).Substring(0, 4) + FormatID(0) + flag;
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            return record.ScanStateZk;
        }

        /// <summary>
        /// Request 20. If the first reply is not Success, the command is sent once more using the
        /// connection's default arguments. The sensor counts as busy when Param is 0x34.
        /// WaitForSensorToBeReady and FindBaudRate ignore the result and only care whether the call
        /// throws.
        /// </summary>
        public override bool IsBusy()
        {
            const byte requestCode = 20;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + "00";
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 1, new[] {requestCode}, 1, 40, 100, true));
            if (record.ScanStateZk != ScanStateZk.Success)
            {
                record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command));
            }
            return record.Param == 0x34;
        }

        #endregion

        #region Method

        #region EnrollByScan

        /// <summary>
        /// Maps the option to a two-character mode code ("00" when not listed) and sends request
        /// 21. Up to three replies are read, and a later reply is read only while the previous one
        /// reports Success or Scan_Success. The last reply read is returned, so a failure at any
        /// stage ends the sequence with that failure.
        /// </summary>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            var enrollOptionZk = enrollOption.ToEnrollOptionsZk();
            GetEnrollMode();

            string enrollModeStr;
            switch (enrollOptionZk)
            {
                case EnrollOptionsZk.Add_New:
                    enrollModeStr = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollModeStr = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollModeStr = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollModeStr = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollModeStr = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollModeStr = "92";
                    break;
                case EnrollOptionsZk.Continue:
                    enrollModeStr = "74";
                    break;
                default:
                    enrollModeStr = "00";
                    break;
            }

            const byte requestCode = 21;
            // IDs of 65532 and up keep only their low 16 bits here. The mask drops the high
            // half, so 70000 (0x11170) becomes 0x1170.
            var idStr = FormatID(id < 65532 ? id : (id & 0xFFFF)).Substring(0, 4);
            // The ID's third byte goes into its own two-character field. 70000 >> 16 is 1, so
            // FormatID(1) gives "01000000", of which "01" is used. IDs below 65536 send "00".
            var idEx = FormatID(id >> 16).Substring(0, 2);

            // Reaches 20 characters: "15", four ID characters, two high-byte characters, ten zeros
            // and the mode.
            var command = Convert.ToString(requestCode, 16) + idStr + idEx + "0000000000" + enrollModeStr;
            var rawData = _connection.SendCommandAndGetResult(command, true, 1, new[] {requestCode}, 1, 40, 100, true);
            var record = ZkSensorRecord.Parse(rawData);

            if ((record.ScanStateZk == ScanStateZk.Success) || (record.ScanStateZk == ScanStateZk.Scan_Success))
            {
                byte[] responseData;

                record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 40, 100, 0, null));
                if ((record.ScanStateZk == ScanStateZk.Success) || (record.ScanStateZk == ScanStateZk.Scan_Success))
                {
                    record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 40, 100, 0, null));
                }
            }
            return record.ConvertToSensorRecord();
        }

        #endregion

        /// <summary>
        /// First sends request 128 announcing an 8-byte payload: the image length as four bytes in
        /// reversed BitConverter order plus a 4-byte checksum. Then the image goes out in 512-byte
        /// packets, each followed by its own reply, and the loop stops at the first reply that is
        /// neither Success nor Scan_Success. enrollOption is not used.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            const string etcCommand = "00";
            const byte requestCode = 128;
            var command = Convert.ToString(requestCode, 16) + FormatID(id).Substring(0, 4) + "0000" + FormatSize(8) + etcCommand;
            _connection.SendCommand(command, true, true, true);
            var imageLength = BitConverter.GetBytes(imageData.Length);
            Array.Reverse(imageLength);
            imageLength = CalculateCheckSumAndAttachToArray(imageLength);
            _connection.SendData(imageLength, false);

            byte[] responseData;
            var record = ZkSensorRecord.Parse(_connection.GetResult(out responseData)).ConvertToSensorRecord();
            if (!((record.ScanState == ScanState.Success) || (record.ScanState == ScanState.Scan_Success)))
            {
                return record;
            }
            // Packet count is rounded up: 73757 bytes give 144 full packets plus 1, so 145.
            var totalPacket = imageData.Length/ExCommandPacketSize;
            if ((imageData.Length%ExCommandPacketSize) != 0)
            {
                totalPacket++;
            }
            var sendImageIndex = 0;
            for (int packetIndex = 1; packetIndex <= totalPacket; packetIndex++)
            {
                // Each packet command carries the total and the 1-based packet index as 16-bit
                // fields, plus a size field of 516.
                command = Convert.ToString(requestCode, 16) + FormatID(totalPacket).Substring(0, 4) + FormatID(packetIndex).Substring(0, 4) + FormatSize(ExCommandPacketSize + 4) + "00";
                _connection.SendCommand(command, true, true, true);
                // The buffer is 516 bytes with data in the first 512 and zeros after. The checksum
                // call then appends four more bytes, so 520 bytes go out.
                var packetImage = new byte[ExCommandPacketSize + 4];
                if (sendImageIndex + ExCommandPacketSize <= imageData.Length)
                {
                    Array.Copy(imageData, sendImageIndex, packetImage, 0, ExCommandPacketSize);
                    packetImage = CalculateCheckSumAndAttachToArray(packetImage);
                    _connection.SendData(packetImage, true);
                    sendImageIndex = sendImageIndex + ExCommandPacketSize;
                }
                else
                {
                    // The last partial packet is zero-padded to the same 516-byte buffer. When the
                    // image length is an exact multiple of 512, this branch never runs and the
                    // loop ends after the last full packet.
                    Array.Copy(imageData, sendImageIndex, packetImage, 0, (imageData.Length - sendImageIndex));
                    packetImage = CalculateCheckSumAndAttachToArray(packetImage);
                    _connection.SendData(packetImage, true);
                    sendImageIndex = imageData.Length;
                    // The short last packet's reply is read and returned before leaving the loop.
                    record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 40, 100, 0, null)).ConvertToSensorRecord();
                    break;
                }
                // The reply for each full packet decides whether to continue. The loop stops at
                // the first reply that is neither Success nor Scan_Success, and that record is
                // returned.
                record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 40, 100, 0, null)).ConvertToSensorRecord();
                if (!((record.ScanState == ScanState.Success) || (record.ScanState == ScanState.Scan_Success)))
                {
                    break;
                }
            }
            return record;
        }

        /// <summary>
        /// Builds the header and pixel buffer with ConvertToImageData, then sends it like any other
        /// raw image.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            var imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }

        #region EnrollByTemplate

        /// <summary>
        /// Only CHECK_FINGER sets flag "84". Every other option sends "00". The template gets a
        /// 4-byte checksum, and the length field includes it: 1664 bytes are announced as 1668.
        /// Because that length passes through FormatID, template plus checksum must not exceed
        /// 0xFFFF bytes.
        /// </summary>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptionZk = enrollOption.ToEnrollOptionsZk();
            string finalCommandStr;
            switch (enrollOptionZk)
            {
                case EnrollOptionsZk.CHECK_FINGER:
                    finalCommandStr = "84";
                    break;
                default:
                    finalCommandStr = "00";
                    break;
            }

            var templateData = template;
            templateData = CalculateCheckSumAndAttachToArray(templateData);

            const byte requestCode = 23;
            var command = Convert.ToString(requestCode, 16) + FormatID(id).Substring(0, 4) + "0000" + FormatID(templateData.Length) + finalCommandStr;
            // The command and the checksummed data are sent separately, and one reply is read with
            // a longer wait.
            _connection.SendCommand(command, true, true, true);
            _connection.SendData(templateData, false);

            byte[] responseData;
            var record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 20, 100, 0, null)).ConvertToSensorRecord();
            return record;
        }

        #endregion

        #region EnrollByTemplateEx

        /// <summary>
        /// Same as the three-argument form, except that the second field carries the finger slot in
        /// its low byte as fingerIndex + 1: finger index 0 is sent as "01".
        /// </summary>
        public SensorRecord EnrollByTemplate(int id, int fingerIndex, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptionZk = enrollOption.ToEnrollOptionsZk();
            string finalCommandStr;
            switch (enrollOptionZk)
            {
                case EnrollOptionsZk.CHECK_FINGER:
                    finalCommandStr = "84";
                    break;
                default:
                    finalCommandStr = "00";
                    break;
            }

            var templateData = template;
            templateData = CalculateCheckSumAndAttachToArray(templateData);

            const byte requestCode = 23;
            var command = Convert.ToString(requestCode, 16) + FormatID(id).Substring(0, 4);
            command = command + FormatID(fingerIndex + 1).Substring(0, 2) + "00" + FormatID(templateData.Length) + finalCommandStr;
            _connection.SendCommand(command, true, true, true);
            _connection.SendData(templateData, false);

            byte[] responseData;
            var record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 20, 100, 0, null)).ConvertToSensorRecord();
            return record;
        }

        #endregion

        #region Identify        
        /// <summary>
        /// Request 33 (hex "21") with zero fields. This is a 1:N search, so no user ID is sent.
        /// </summary>
        public override SensorRecord Identify()
        {
            const byte requestCode = 33;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + "00";
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }
        #endregion

        #region Verification after enrollment(Called by Command code 24H

        /// <summary>
        /// Request 24 with flag "61". It waits longer than most exchanges (40 instead of 5 in the
        /// same argument position).
        /// </summary>
        public override SensorRecord Verify(int id)
        {
            const byte requestCode = 24;
            var command = Convert.ToString(requestCode, 16) + FormatID(id) + FormatID(0) + "61";
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 40, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        #endregion

        #region Delete all templates

        /// <summary>
        /// Request 39. Unlike the other exchanges, it passes false as the first option and 30 as
        /// the wait argument.
        /// </summary>
        public override SensorRecord DeleteAllTemplates()
        {
            const byte requestCode = 39;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, false, 0, null, 1, 30, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }
        #endregion

        #region DeleteTemplate

        /// <summary>
        /// ID and index are each cut to 16-bit fields, and the flag is "77". DeleteTemplate(int,
        /// byte[]) calls this with the index reported by template verification.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            const byte requestCode = 38;
            var command = Convert.ToString(requestCode, 16) + FormatID(id).Substring(0, 4) + FormatID(index).Substring(0, 4) + FormatID(0) + "77";
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 20, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }
        #endregion

        #region GetTemplateEx

        /// <summary>
        /// Request 137 with the user ID, finger index and flag 1. On Success, a second header's
        /// ParamFirstHalf gives the packet count. For each packet, reads continue until one comes
        /// back empty, every chunk is appended to data, and an "83" acknowledgement with the total
        /// and packet number is sent. The user ID must fit in an Int32 and stay within FormatID's
        /// 0xFFFF limit.
        /// </summary>
        public SensorRecord GetTemplateEx(long userId, int fingerIndex, out byte[] data)
        {
            const byte requestCode = 137;
            data = new byte[0];

            var command = Convert.ToString(requestCode, 16) + FormatID(Convert.ToInt32(userId)).Substring(0, 4) + Format(fingerIndex).Substring(0, 4) + FormatID(0) + FormatFlag(1);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 1, new[] {requestCode}, 1, 20, 500, true));
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] responseData;
                var response = ZkSensorRecord.Parse(_connection.GetResult(out responseData));
                var commandPacketNumbers = response.ParamFirstHalf;

                for (var i = 1; i <= commandPacketNumbers; i++)
                {
                    var tempData = _connection.GetResult(out responseData, false, 20, 100, 0, null);
                    while (!string.IsNullOrEmpty(tempData))
                    {
                        Array.Resize(ref data, data.Length + responseData.Length);
                        Array.Copy(responseData, 0, data, data.Length - responseData.Length, responseData.Length);
                        tempData = _connection.GetResult(out responseData, false);
                    }
                    // data.Length counts everything received so far, so after the first chunk
                    // arrives, each later packet is acknowledged even if that packet itself
                    // produced no data.
                    if (data.Length != 0)
                    {
                        command = Convert.ToString(requestCode, 16) + FormatID(Convert.ToInt32(commandPacketNumbers)) + Format(i) + FormatID(0) + "83";
                        _connection.SendCommandAndGetResult(command, true, 1, new[] {requestCode}, 1, DefaultUserInputTimeout, 500, true);
                    }
                }
            }
            return record.ConvertToSensorRecord();
        }

        #endregion

        #region GetUserAllTemplate

        /// <summary>
        /// Requests slots 0 to 10 in turn (11 requests). Replies are read until one reports Success
        /// or Not_Found or a read comes back empty. On Success with a non-zero header Size, chunks
        /// longer than 13 bytes are collected under the slot number, and the exchange closes with a
        /// fixed command and a pause. The returned record is the last slot's, so a Not_Found for
        /// slot 10 is reported even when earlier slots were read.
        /// </summary>
        public SensorRecord GetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList, int sendDelay = DefaultUserInputTimeout)
        {
            temlateList = new Dictionary<int, byte[]>();

            var idStr = FormatID(Convert.ToInt32(userId)).Substring(0, 4);
            var record = new ZkSensorRecord();
            for (int i = 0; i < 11; i++)
            {
                var command = "89" + idStr + Format(i).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 5, 5, sendDelay, true));
                while (record.ScanStateZk != ScanStateZk.Success && record.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] responseData;
                    var temp = _connection.GetResult(out responseData, true, 5, 100, 0, null);
                    if (string.IsNullOrEmpty(temp))
                    {
                        break;
                    }
                    record = ZkSensorRecord.Parse(temp);
                }
                if (record.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] responseData1;
                    var tempRecord = ZkSensorRecord.Parse(_connection.GetResult(out responseData1));
                    if (tempRecord != null && tempRecord.Size != 0)
                    {
                        var tempResult = _connection.GetResult(out responseData1, false);
                        while (!string.IsNullOrEmpty(tempResult))
                        {
                            if (responseData1.Length > 13)
                            {
                                if (temlateList.ContainsKey(i))
                                {
                                    var tempTemplate = temlateList[i];
                                    // An entry grows by each chunk while it is shorter than
                                    // record.Param and is then trimmed to Param. For example, with
                                    // Param 1664, chunks of 1024 and 1024 give 2048, which is cut
                                    // back to 1664.
                                    if (tempTemplate.Length < record.Param)
                                    {
                                        Array.Resize(ref tempTemplate, tempTemplate.Length + responseData1.Length);
                                    }
                                    Array.Copy(responseData1, 0, tempTemplate, tempTemplate.Length - responseData1.Length, responseData1.Length);
                                    if (tempTemplate.Length > record.Param) Array.Resize(ref tempTemplate, (int) record.Param);
                                    temlateList[i] = tempTemplate;
                                }
                                else
                                {
                                    temlateList.Add(i, responseData1);
                                }
                            }
                            Thread.Sleep(DefaultUserInputTimeout);
                            tempResult = _connection.GetResult(out responseData1, false);
                        }
                        _connection.SendCommand("89010000000000000083");
                        Thread.Sleep(DefaultUserInputTimeout);
                    }
                }
            }
            return record.ConvertToSensorRecord();
        }

        #endregion
        #region GetUserAllTemplate

        /// <summary>
        /// Same per-slot exchange as the overload above, but only for the sub-IDs the user record
        /// lists, with 50 as the send delay. Results are keyed by sub-ID.
        /// </summary>
        public SensorRecord GetUserAllTemplates(SensorUserZk user, out Dictionary<int, byte[]> temlateList)
        {
            const byte requestCode = 137;
            temlateList = new Dictionary<int, byte[]>();

            var idStr = FormatID(Convert.ToInt32(user.UserId)).Substring(0, 4);
            var record = new ZkSensorRecord();
            foreach (var value in user.SubIds)
            {
                var command = "89" + idStr + Format(value).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 5, 5, 50, true));
                while (record.ScanStateZk != ScanStateZk.Success && record.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] responseData;
                    var temp = _connection.GetResult(out responseData, true, 5, 100, 0, null);
                    if (string.IsNullOrEmpty(temp))
                    {
                        break;
                    }
                    record = ZkSensorRecord.Parse(temp);
                }
                if (record.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] responseData1;
                    var tempRecord = ZkSensorRecord.Parse(_connection.GetResult(out responseData1));
                    if (tempRecord != null && tempRecord.Size != 0)
                    {
                        var tempResult = _connection.GetResult(out responseData1, false);
                        while (!string.IsNullOrEmpty(tempResult))
                        {
                            if (responseData1.Length > 13)
                            {
                                // Chunks for the same sub-ID are appended and the total is cut
                                // back to record.Param bytes.
                                AppendTemplateChunk(temlateList, value, responseData1, (int) record.Param);
                            }
                            tempResult = _connection.GetResult(out responseData1, false);
                            Thread.Sleep(DefaultUserInputTimeout);
                        }
                        _connection.SendCommand("89010000000000000083");
                        Thread.Sleep(DefaultUserInputTimeout);
                    }
                }
            }
            return record.ConvertToSensorRecord();
        }

        #endregion
        #region SetUserAllTemplate

        /// <summary>
        /// Despite its name, reads templates rather than writing them. It runs the same per-slot
        /// exchange as GetUserAllTemplates, but for slots 1 to 10 only, and keys results by slot
        /// number.
        /// </summary>
        public SensorRecord SetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList)
        {
            const byte requestCode = 137;
            temlateList = new Dictionary<int, byte[]>();

            var idStr = FormatID(Convert.ToInt32(userId)).Substring(0, 4);
            var record = new ZkSensorRecord();
            for (int i = 1; i < 11; i++)
            {
                var command = "89" + idStr + Format(i).Substring(0, 4) + FormatID(0) + FormatFlag(1);
                record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 5, 5, DefaultUserInputTimeout, true));
                while (record.ScanStateZk != ScanStateZk.Success && record.ScanStateZk != ScanStateZk.Not_Found)
                {
                    byte[] responseData;
                    var temp = _connection.GetResult(out responseData, true, 5, 100, 0, null);
                    if (string.IsNullOrEmpty(temp))
                    {
                        break;
                    }
                    record = ZkSensorRecord.Parse(temp);
                }
                if (record.ScanStateZk == ScanStateZk.Success)
                {
                    byte[] responseData1;
                    var tempRecord = ZkSensorRecord.Parse(_connection.GetResult(out responseData1));
                    if (tempRecord != null && tempRecord.Size != 0)
                    {
                        var tempResult = _connection.GetResult(out responseData1, false);
                        while (!string.IsNullOrEmpty(tempResult))
                        {
                            if (responseData1.Length > 13)
                            {
                                AppendTemplateChunk(temlateList, i, responseData1, (int) record.Param);
                            }
                            tempResult = _connection.GetResult(out responseData1, false);
                            Thread.Sleep(DefaultUserInputTimeout);
                        }
                        _connection.SendCommand("89010000000000000083");
                        Thread.Sleep(DefaultUserInputTimeout);
                    }
                }
            }
            return record.ConvertToSensorRecord();
        }

        #endregion

        #region ScanTemplate

        /// <summary>
        /// Request 252 with zero fields, using the standard single-reply exchange.
        /// </summary>
        public SensorRecord ScanTemplate()
        {
            const byte requestCode = 252;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }
        #endregion
        #endregion

        #region User and storage methods
        /// <summary>
        /// Request 241. The second field carries 32, the user record's bytes follow through
        /// SendDataWithCheckSum, and then one reply is read.
        /// </summary>
        public SensorRecord AddUser(SensorUserZk sensorUserZk)
        {
            const byte requestCode = 241;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(32) + FormatFlag(0);
            _connection.SendCommand(command, true, true, true);
            _connection.SendDataWithCheckSum(sensorUserZk.GetBytes(),false);
            byte[] responseBuffer;
            var combinedPacket = _connection.GetResult(out responseBuffer);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        /// <summary>
        /// Request 242. On Success, chunks are appended to data until a read comes back empty. On
        /// any other state, data stays empty and the parsed record is returned as is.
        /// </summary>
        public ZkSensorRecord ReadUser(int userId, out byte[] data)
        {
            const byte requestCode = 242;
            data = new byte[0];
            var command = Convert.ToString(requestCode, 16) + FormatID(userId) + FormatID(0) + FormatFlag(0);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] responseData;
                var tempData = _connection.GetResult(out responseData, false);
                while (!string.IsNullOrEmpty(tempData))
                {
                    Array.Resize(ref data, data.Length + responseData.Length);
                    Array.Copy(responseData, 0, data, data.Length - responseData.Length, responseData.Length);
                    tempData = _connection.GetResult(out responseData, false);
                }
            }
            return record;
        }

        /// <summary>
        /// Same request code (243) as DeleteByID. The long ID must fit in an Int32 and in
        /// FormatID's 16-bit range.
        /// </summary>
        public SensorRecord DeleteUser(long userId)
        {
            const byte requestCode = 243;
            var command = Convert.ToString(requestCode, 16) + FormatID(Convert.ToInt32(userId)) + FormatID(0) + FormatFlag(0);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Request 245, with a wait argument of 50, which is longer than the usual 5.
        /// </summary>
        public override SensorRecord DeleteAllUsers()
        {
            const byte requestCode = 245;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 50, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }

        /// <summary>
        /// Request 75. On Success, the next reply's bytes are attached as ExtraData and decoded by
        /// CalcDateTime. On failure, it returns DateTime.MinValue rather than throwing.
        /// </summary>
        public override DateTime GetDateTime()
        {
            const byte requestCode = 75;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            if (record.ConvertToSensorRecord().ScanState == ScanState.Success)
            {
                byte[] responseData;
                _connection.GetResult(out responseData, false);
                record.ExtraData = responseData;
                record.CalcDateTime();
                return record.DateTime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Sends the date in the command itself and the time as extra bytes in the same send. The
        /// date field is day, month, year - 2000 and a zero byte as hex, so only years from 2000 to
        /// 2255 fit. The time is seconds, minutes, hours and a zero byte, so 30 s, 15 min, 9 h give
        /// "1E0F0900". Zero fields pad this, and 16 characters (8 bytes) are taken, which matches
        /// the 8 in the size field.
        /// </summary>
        public override bool SetDateTime(DateTime dateTime)
        {
            var result = 0;

            const byte requestCode = 74;
            var day = new[] { (byte)dateTime.Day, (byte)dateTime.Month, (byte)(dateTime.Year - 2000), (byte)0 };
            var time = new[] { (byte)dateTime.Second, (byte)dateTime.Minute, (byte)dateTime.Hour, (byte)0 };
            var timeInt32 = BitConverter.ToString(time).Replace("-", "") + FormatID(0) + FormatID(0) + FormatID(0);
            if (!int.TryParse(timeInt32[0].ToString(), out result))
            {
                timeInt32 = "0" + timeInt32;
            }

            var command = Convert.ToString(requestCode, 16) + BitConverter.ToString(day).Replace("-", "") + FormatID(8) + FormatFlag(0);
            var response = _connection.SendCommandAndGetResult(command + timeInt32.Substring(0, 16), true, 0, null, 2);
            // An empty or null reply returns false before parsing is attempted.
            if (string.IsNullOrEmpty(response)) return false;
            if (ZkSensorRecord.Parse(response).ConvertToSensorRecord().ScanState == ScanState.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the extended template transfer for request 137 with flag 1 and a retry count of 1,
        /// so the first failure throws rather than retrying. The reported packet size is discarded.
        /// </summary>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            int exModePacketSize;
            var data = SendCommandAndGetResultExtendedGetTemplate(137, userId, fingerIndex, ExCommandPacketSize, 1, null, false, out exModePacketSize, 1);

            return data;
        }

        /// <summary>
        /// Parse2 returns the reply bytes in one array: 13 bytes of status record, 13 bytes of
        /// header whose ParamFirstHalf is the packet count, then the first packet's data. At least
        /// 26 bytes are needed, or the buffer length goes negative and the allocation throws.
        /// Packets 2 to ParamFirstHalf are then drained into the same buffer.
        /// </summary>
        public SensorRecord ReadTemplateDataBase(out byte[] result)
        {
            result = new byte[0];
            const byte requestCode = 162;
            var response = _connection.SendCommandAndGetResult("A2" + Format(0) + Format(0) + FormatFlag(0));
            var responseSend = ZkSensorRecord.Parse2(response);
            var responseFirst = new byte[13];
            var responseSecond = new byte[13];
            Array.Copy(responseSend, 0, responseFirst, 0, 13);
            var record = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(responseFirst));

            if (record.ScanStateZk == ScanStateZk.Success)
            {
                Array.Copy(responseSend, 13, responseSecond, 0, 13);
                var recordSecond = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(responseSecond));
                var paramFirstHalf = recordSecond.ParamFirstHalf;
                var paramSecondHalf = recordSecond.ParamSecondHalf;
                var size = recordSecond.Size;

                var buffer = new byte[responseSend.Length - 26];
                if (responseSend.Length > 26)
                {
                    Array.Copy(responseSend, 26, buffer, 0, responseSend.Length - 26);
                }
                result = buffer;

                for (var i = 1; i < paramFirstHalf; i++)
                {
                    byte[] responseData;
                    var tempData = _connection.GetResult(out responseData, false);
                    while (!string.IsNullOrEmpty(tempData))
                    {
                        Array.Resize(ref buffer, buffer.Length + responseData.Length);
                        Array.Copy(responseData, 0, buffer, buffer.Length - responseData.Length, responseData.Length);
                        tempData = _connection.GetResult(out responseData, false);
                    }
                }
                // Array.Resize swaps in a new array, so result must be set again after the loop.
                // Otherwise it would hold only the first packet's data.
                result = buffer;
            }
            return record.ConvertToSensorRecord();
        }

        /// <summary>
        /// Request 248, the same as DeleteDb. This form returns only whether the state was Success.
        /// </summary>
        public bool DeleteDatabase()
        {
            const byte requestCode = 248;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record.ScanState == ScanState.Success;
        }

        public bool WriteTemplateDb(byte[] dataBaseFile)
        {
            return false;
        }

        /// <summary>
        /// Request 66, a plain status exchange. It returns true only on Success.
        /// </summary>
        public bool UploadUserStorageFile()
        {
            const byte requestCode = 66;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            if (record.ScanState == ScanState.Success)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Request 171. On Success, reads a header record and then the data into its ExtraData,
        /// acknowledges with the header's Param as the first field and flag 0x83, and reads and
        /// drops one more reply. Returns null when the first reply is not Success.
        /// </summary>
        public ZkSensorRecord DownloadTemplateStorageFile()
        {
            const byte requestCode = 171;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
            if (record.ConvertToSensorRecord().ScanState == ScanState.Success)
            {
                byte[] responseData;
                record = ZkSensorRecord.Parse(_connection.GetResult(out responseData, false));
                _connection.GetResult(out responseData, false);
                record.ExtraData = responseData;

                command = Convert.ToString(requestCode, 16) + FormatID((int) record.Param) + FormatID(0) + FormatFlag(0x83);
                ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true));
                _connection.GetResult(out responseData, false);
                return record;
            }
            return null;
        }

        /// <summary>
        /// Request 67, a plain status exchange like UploadUserStorageFile.
        /// </summary>
        public bool DownloadUserStorageFile()
        {
            const byte requestCode = 67;
            var command =  Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            if (record.ScanState == ScanState.Success)
            {
                return true;
            }
            return false;
        }

        public SensorRecord DeleteDb()
        {
            const byte requestCode = 248;
            var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            var combinedPacket = _connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true);
            var record = ZkSensorRecord.Parse(combinedPacket).ConvertToSensorRecord();
            return record;
        }
        #endregion

        #region Non Method

        /// <summary>
        /// Native command, internal use.
        /// </summary>
        /// <param name="maxPacketSize"></param>
        /// <param name="progressBar"></param>
        /// <returns></returns>
        private byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            // Request 131. The helper uses its own 2048 packet size in the command in place of
            // maxPacketSize.
            const byte requestCode = 131;

            int exModePacketSize;
            var data = SendCommandAndGetResultExtendedScanImage(requestCode, maxPacketSize, 0, progressBar, false, out exModePacketSize, 1);
            return data;
        }

        /// <summary>
        /// Sends request 204 first. Any exception from that exchange is swallowed, and the finally
        /// block closes the connection on every path, including the early return.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                const byte requestCode = 204;
                var command = Convert.ToString(requestCode, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
                ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(command, true, 0, null, 1, 5, 100, true)).ConvertToSensorRecord();
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                _connection.Disconnect();
            }
        }

        /// <summary>
        /// Generic packet download. The first reply's Param gives the total byte count (0 means no
        /// data, so null) and sizes result. A header then gives the packet count. Each packet's
        /// last four bytes are a little-endian checksum of the rest, and the packet is acknowledged
        /// with "83" if it matches and "82" if not. After the last packet, a "61" command closes
        /// the transfer. Failures clear the input buffer and restart until retryCount tries are
        /// used.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // A retryCount of 0 means the connection's RetryCount should be used.
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            var inputIndex = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);

            var tryCount = 0;
            var initProgressBar = true;

            // Cancellation is signalled through _operationCanceled, so it is cleared at the start
            // of every transfer, and a set flag is checked after each packet.
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var response = _connection.SendCommandAndGetResult(inputIndex, true, 0, null, 1, 50, 250, true);
                    var parser = ZkSensorRecord.Parse(response);
                    if (parser.ScanStateZk == ScanStateZk.Success)
                    {
                        if (parser.Param == 0)
                        {
                            //Fail to scan fingerprint.
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var result = new byte[parser.Param];
                        var resultIndex = 0;
                        var packetCount = 0;
                        try
                        {
                            byte[] responseData;
                            var sendData = new byte[0];

                            response = _connection.GetResult(out responseData, true, 50, 100, 0, null);
                            parser = ZkSensorRecord.Parse(response);
                            var totalPacket = Convert.ToInt32(parser.Param);
                            if (initProgressBar && progressBar != null)
                            {
                                progressBar.Maximum = totalPacket;
                                initProgressBar = false;
                            }

                            while (true)
                            {
                                response = _connection.GetResult(out responseData, true, 20, 100, 0, null);
                                if ((parser != null) && (responseData.Length != 0))
                                {
                                    parser = ZkSensorRecord.Parse(response);
                                }
                                Thread.Sleep(50);
                                // Two more reads follow the packet reply, and only the bytes of
                                // the last read are treated as packet payload plus checksum.
                                _connection.GetResult(out responseData, true, DefaultUserInputTimeout, 100, 0, null);
                                _connection.GetResult(out responseData, false, 50, 100, 0, null);
                                string data;
                                if (responseData.Length != 0)
                                {
                                    Array.Resize(ref sendData, sendData.Length + responseData.Length - 4);
                                    Array.Copy(responseData, 0, sendData, sendData.Length - (responseData.Length - 4), responseData.Length - 4);

                                    uint returnCheckSum = 1; //CheckSum
                                    uint checkSum = 2;
                                    var data1 = new byte[4];
                                    Array.Copy(responseData, responseData.Length - 4, data1, 0, 4);

                                    if (data1.Length == 4)
                                    {
                                        // The checksum trailer is read with its first byte as the
                                        // lowest. The local sum is the byte total of this packet's
                                        // payload only, in a uint that wraps at 2^32. For payload
                                        // 01 02 03, the sum is 6, so the trailer must be 06 00 00
                                        // 00.
                                        returnCheckSum = data1[0] | (uint) ((uint) data1[1] << 8) | (uint) ((uint) data1[2] << 16) | (uint) ((uint) data1[3] << 24);
                                        checkSum = 0;
                                        for (var i = 0; i < sendData.Length; i++)
                                        {
                                            checkSum += sendData[i];
                                        }
                                    }

                                    packetCount++;
                                    if (progressBar != null)
                                    {
                                        progressBar.Value = packetCount;
                                    }

                                    // A checksum mismatch or a cancellation both mark the packet
                                    // "82". Cancellation then throws OperationCanceledException
                                    // before any acknowledgement is sent.
                                    if ((returnCheckSum != checkSum) || _operationCanceled)
                                    {
                                        data = "82";
                                    }
                                    else
                                    {
                                        data = "83";
                                    }
                                }
                                else
                                {
                                    data = "82";
                                }
                                if (_operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }

                                Array.Copy(sendData, 0, result, resultIndex, sendData.Length);
                                resultIndex += sendData.Length;
                                sendData = new byte[0];
                                // After the final packet, a "61" command with zero fields ends the
                                // transfer, and no "82" check is done for that packet.
                                if (packetCount == totalPacket)
                                {
                                    inputIndex = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + "61";
                                    _connection.SendCommand(inputIndex);
                                    break;
                                }
                                // An "82" before the last packet throws InvalidRecordException.
                                // The inner handler rethrows it, but the outer bare catch counts
                                // it as a failed try and restarts.
                                if (data == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
                                inputIndex = Convert.ToString(command, 16) + FormatID(totalPacket).Substring(0, 4) + FormatID(packetCount).Substring(0, 4) + FormatID(0) + data;
                                _connection.SendCommand(inputIndex);
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            tryCount++;
                            if (tryCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        return result;
                    }
                    return null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }

                catch
                {
                    tryCount++;
                    if (tryCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                        continue;
                    }
                    throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Template download by user ID and finger index. The header's Param is the packet count.
        /// Its Size gives the buffer size: Size - 4 normally, or, with CalculateDataSizeInExMode,
        /// packet size from the low 16 bits times the count from the high 16 bits (0x00040200 gives
        /// 4 x 512 = 2048). Each packet's last four bytes are dropped without being checked, and
        /// each packet is acknowledged with "83", waiting for a reply.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex,
                                                                  int maxPacketSize, int flag, ProgressBar progressBar,
                                                                  bool CalculateDataSizeInExMode,
                                                                  out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;

            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            var inputIndex = Convert.ToString(command, 16) + FormatID(userId).Substring(0, 4) + FormatID(fingerIndex).Substring(0, 4) + FormatID(0) + FormatFlag(1);

            var tryCount = 0;
            var initProgressBar = true;

            _operationCanceled = false;
            ExModePacketSize = 0;
            var result = new byte[0];

            while (true)
            {
                try
                {
                    var record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(inputIndex, true, 0, null, 1, 50, 100, true));
                    // A non-Success first reply throws. The outer bare catch counts this as a try,
                    // so with a retryCount of 1 it ends as InvalidDataInRecordException.
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var resultIndex = 0;
                        var packetCount = 0;
                        var sendData = new byte[0];
                        byte[] responseData;
                        try
                        {
                            var parser = ZkSensorRecord.Parse(_connection.GetResult(out responseData, true, 50, 100, 0, null));

                            if (initProgressBar && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(parser.Param);
                                initProgressBar = false;
                            }

                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int) parser.Size & 65535;
                                result = new byte[(int) (parser.Size >> 16)*ExModePacketSize];
                            }
                            else
                            {
                                result = new byte[parser.Size - 4];
                            }

                            var totalPacket = Convert.ToInt32(parser.Param);
                            var dataSize = Convert.ToInt32(parser.Size);
                            var data = "83";
                            while (true)
                            {
                                packetCount = packetCount + 1;
                                // Packets are counted from 1 and the loop leaves once the count
                                // passes the header's total. No closing "61" command is sent here.
                                if (packetCount > totalPacket) { break; }
                                _connection.GetResult(out responseData, false, 50, 100, 0, null);
                                if (responseData.Length > 0)
                                {
                                    Array.Resize(ref sendData, responseData.Length);
                                    Array.Copy(responseData, 0, sendData, 0, responseData.Length);
                                }

                                if (data == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                Array.Copy(sendData, 0, result, resultIndex, sendData.Length - 4);
                                resultIndex += sendData.Length;
                                sendData = new byte[0];
                                if (progressBar != null)
                                {
                                    progressBar.Value = packetCount;
                                }
                                inputIndex = Convert.ToString(command, 16) + FormatID(totalPacket).Substring(0, 4) + FormatID(packetCount).Substring(0, 4) + FormatID(0) + data;
                                _connection.SendCommandAndGetResult(inputIndex, true, 0, null, 1, DefaultUserInputTimeout, 100, true);
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            tryCount++;
                            if (tryCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        return result;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    tryCount++;
                    if (tryCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Same packet protocol as SendCommandAndGetResultExtended, with three differences: the
        /// request carries 2048 as the packet size (FormatID gives "00080000"), result grows packet
        /// by packet instead of being sized from the first reply, and the packet reads use the
        /// connection's default arguments without a pause.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedScanImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;

            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            var inputIndex = Convert.ToString(command, 16) + FormatID(maxPacketSize) + FormatID(0) + FormatFlag(0);

            var tryCount = 0;
            var initProgressBar = true;

            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    var response = _connection.SendCommandAndGetResult(inputIndex, true, 0, null, 1, 50, 100, true);
                    var parser = ZkSensorRecord.Parse(response);
                    if (parser.ScanStateZk == ScanStateZk.Success)
                    {
                        if (parser.Param == 0)
                        {
                            //Fail to scan fingerprint.
                            return null;
                        }

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var result = new byte[0];
                        var resultIndex = 0;
                        var packetCount = 0;
                        try
                        {
                            byte[] responseData;
                            var sendData = new byte[0];

                            response = _connection.GetResult(out responseData, true, 50, 100, 0, null);
                            parser = ZkSensorRecord.Parse(response);
                            var totalPacket = Convert.ToInt32(parser.Param);
                            if (initProgressBar && progressBar != null)
                            {
                                progressBar.Maximum = totalPacket;
                                initProgressBar = false;
                            }

                            #region response extraction

                            while (true)
                            {
                                response = _connection.GetResult(out responseData);
                                if ((parser != null) && (responseData.Length != 0))
                                {
                                    parser = ZkSensorRecord.Parse(response);
                                }

                                _connection.GetResult(out responseData);
                                _connection.GetResult(out responseData, false, 50, 100, 0, null);
                                string data;
                                if (responseData.Length != 0)
                                {
                                    Array.Resize(ref sendData, sendData.Length + responseData.Length - 4);
                                    Array.Copy(responseData, 0, sendData, sendData.Length - (responseData.Length - 4), responseData.Length - 4);

                                    uint returnCheckSum = 1; //CheckSum
                                    uint checkSum = 2; // CheckSum
                                    var data1 = new byte[4];
                                    Array.Copy(responseData, responseData.Length - 4, data1, 0, 4);

                                    if (data1.Length == 4)
                                    {
                                        returnCheckSum = data1[0] | (uint) (data1[1] << 8) | (uint) (data1[2] << 16) | (uint) (data1[3] << 24);
                                        checkSum = 0;
                                        for (var i = 0; i < sendData.Length; i++)
                                        {
                                            checkSum += sendData[i];
                                        }
                                    }

                                    packetCount++;
                                    if (progressBar != null)
                                    {
                                        progressBar.Value = packetCount;
                                    }

                                    if ((returnCheckSum != checkSum) || _operationCanceled)
                                    {
                                        data = "82";
                                    }
                                    else
                                    {
                                        data = "83";
                                    }
                                }
                                else
                                {
                                    data = "82";
                                }

                                if (_operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }

                                // result grows by exactly this packet's payload length, so its
                                // final size is the sum of payloads, without the 4-byte trailers.
                                Array.Resize(ref result, result.Length + sendData.Length);
                                Array.Copy(sendData, 0, result, resultIndex, sendData.Length);
                                resultIndex += sendData.Length;
                                sendData = new byte[0];
                                if (packetCount == totalPacket)
                                {
                                    inputIndex = Convert.ToString(command, 16) + FormatID(0).Substring(0, 4) + FormatID(0).Substring(0, 4) + FormatID(0) + "61";
                                    _connection.SendCommand(inputIndex);
                                    break;
                                }
                                if (data == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
                                inputIndex = Convert.ToString(command, 16) + FormatID(totalPacket).Substring(0, 4) + FormatID(packetCount).Substring(0, 4) + FormatID(0) + data;
                                _connection.SendCommand(inputIndex);
                            }

                            #endregion
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            tryCount++;
                            if (tryCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        return result;
                    }
                    return null;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    tryCount++;
                    if (tryCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                        continue;
                    }
                    throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Clears the connection's input buffer, passing false. The transfer helpers use the
        /// no-argument form before retrying.
        /// </summary>
        public void ClearBuffer()
        {
            _connection.ClearInputBuffer(false);
        }

        /// <summary>
        /// Adds all bytes as an int and appends the sum as four BitConverter bytes, low byte first
        /// on the usual little-endian hosts. For example, 0x01 and 0xFF give a sum of 256, appended
        /// as 00 01 00 00. Array.Resize makes a new array, so the caller's array is not changed and
        /// the result must be used.
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            var checkSum = 0;
            for (var i = 0; i < inputArray.Length; i++)
            {
                checkSum += inputArray[i];
            }

            var check = BitConverter.GetBytes(checkSum);
            Array.Resize(ref inputArray, inputArray.Length + 4);
            Array.Copy(check, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;
        }

        /// <summary>
        /// Appends chunk to the entry for key, creating an empty entry first if needed, then trims
        /// the total to length. With a length of 1664, chunks of 1000 and 1000 give 2000, which is
        /// cut to 1664. Once an entry reaches length, later chunks are appended and then cut off
        /// again.
        /// </summary>
        private static void AppendTemplateChunk(Dictionary<int, byte[]> list, int key, byte[] chunk, int length)
        {
            byte[] existing;
            if (!list.TryGetValue(key, out existing))
            {
                existing = new byte[0];
            }
            var offset = existing.Length;
            Array.Resize(ref existing, offset + chunk.Length);
            Array.Copy(chunk, 0, existing, offset, chunk.Length);
            if (existing.Length > length) Array.Resize(ref existing, length);
            list[key] = existing;
        }

        #endregion
    }
}
