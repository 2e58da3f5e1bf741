/*
 * Drives a fingerprint module over a Connection by sending hex command strings and parsing each
 * fixed 13-byte reply with ZkSensorRecord. Many commands share one layout: a command code in hex,
 * two 4-byte fields built by FormatID, and a one-byte flag. Parameter access goes through
 * ReadParameter and WriteParameter. Bulk transfers of user lists, templates, images, firmware and
 * template databases run packet loops in which the host answers each packet with an
 * acknowledgement command, and the extended readers and upload paths use a trailing 4-byte
 * byte-sum checksum. Several methods change the shared connection's timeouts, packet size or baud
 * rate, and _firmwareVer, filled by Prepare after Connect, selects the command layout used by the
 * extended reader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using TorleTor.Enum;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

namespace TorleTor
{
    public class SensorSilkId : Sensor
    {
        /// <summary>
        /// Length of every fixed reply record; it is passed as the read size wherever a single
        /// status record is expected.
        /// </summary>
        private const int SensorPacketSize = 13;
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Data chunk size used when streaming an image to the module in EnrollByImage; its hex
        /// form "80" also serves as the command code there.
        /// </summary>
        private const int ExCommandPacketSize = 128;
        public const int TemplateSize = 1664;
        private bool _useExtendedMode;
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;
        /// <summary>
        /// Firmware version text built by LoadVersion; empty until Prepare succeeds, and compared
        /// against "V947" to choose the field order of the extended read command.
        /// </summary>
        private string _firmwareVer;
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged;

        #region Constructors
        /// <summary>
        /// Uses the given serial connection as is, without changing its baud rate or timeouts, and
        /// makes this sensor its owner.
        /// </summary>
        public SensorSilkId(SerialConnection connection, ProtocolType protocolType)
        {
            this._connection = connection;
            this._connection.Owner = this;
            this.SetProtocol(protocolType, 1);
        }
        /// <summary>
        /// Wraps the caller's connection settings in a concrete connection from the factory; serial
        /// links are forced to 57600 baud, the rate FindBaudRate tries first.
        /// </summary>
        public SensorSilkId(Connection connection, ProtocolType protocolType)
        {
            this._connection =
                ConnectionFactory.CreateConnection(connection);
            if (((object)this._connection) is SerialConnection)
            {
                // Serial connection
                this._connection.BaudRate = 57600;
            }
            this._connection.Owner = this;
            this._connection.ReadTimeout = connection.ReadTimeout;
            // A partial-read timeout of 100 or less is replaced by 1, so 50 becomes 1 while 200 is
            // kept.
            this._connection.ReadInCompleteTimeOut = (connection.ReadInCompleteTimeOut > 100 ? connection.ReadInCompleteTimeOut : 1);
            this.SetProtocol(protocolType, 1);
        }
        #endregion
        #region User Commands
        /// <summary>
        /// Opens the link and then reads version and sensor type; a failure in that second step is
        /// swallowed so Connect itself only fails when the link cannot open.
        /// </summary>
        public override void Connect()
        {
            this._connection.Connect();
            try
            {
                this.Prepare();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Get list of UserId of sensor templates
        /// </summary>
        /// <returns></returns>
        public List<long> GetUserIDs()
        {
            return null;
        }
        /// <summary>
        /// Returns the single template fetched by GetTemplateEx wrapped in a one-item list, so the
        /// element is null when the template is not found.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            byte[] templatesData = this.GetTemplateEx(id, fingerIndex);

            return new List<byte[]>() { templatesData };

        }
        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }
        public byte[] GetImage()
        {
            return this.GetImage((ProgressBar)null);
        }
        // Converts 4 byte ID to array of bytes
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            byte[] res = new byte[value.Length / 2];
            int val = 0;
            for (int i = 0; i < value.Length - 1; i += 2)
            {
                res[val] =
                System.Convert.ToByte(value.Substring(i, 2), 16);
                val++;
            }
            return res;
        }
        // Converts System.Drawing.Bitmap image into image data.
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            // One slot per pixel; each format below divides it by its pixels-per-byte count and
            // adds room for header and terminator.
            int dataSize = bitmap.Width * bitmap.Height;
            byte[] outputData;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    {
                        // Binary packs eight pixels per byte, so a 256 by 288 image (73728 pixels)
                        // needs 9216 pixel bytes plus 30, giving 9246.
                        outputData = new byte[dataSize / 8 + 30];
                    }
                    break;
                case ImageFormat.Gray:
                    {
                        // Gray keeps one byte per pixel: 73728 + 29 = 73757 bytes, pixels at 28 to
                        // 73755 and the terminator at 73756.
                        outputData = new byte[dataSize + 30 - 1];
                    }
                    break;
                case ImageFormat.Gray4Bit:
                    {
                        // Gray4Bit stores two pixels per byte, so the buffer is half the pixel
                        // count plus 29.
                        outputData = new byte[dataSize / 2 + 30 - 1];
                    }
                    break;
                default:
                    outputData = new byte[dataSize + 30 - 1];
                    break;
            }
            byte[] buffer = new byte[4];

            // Each header field is the hex string from Format converted to bytes, of which exactly
            // four are copied; field order is width, height, two zero fields, format code, pixel
            // count, and a final zero field.
            string sizeAsHexString = Format(bitmap.Width);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 0, 4);

            sizeAsHexString = Format(bitmap.Height);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 4, 4);

            sizeAsHexString = Format(0);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 8, 4);

            sizeAsHexString = Format(0);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 12, 4);

            // The format field stores the enum value minus 48.
            sizeAsHexString = Format((int)imageFormat - 48);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 16, 4);

            sizeAsHexString = Format(dataSize);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 20, 4);

            sizeAsHexString = Format(0);
            Array.Copy(this.ConvertLittleEndianToDecimalByteArray(sizeAsHexString), 0, outputData, 24, 4);

            // Pixel data begins right after the seven header fields.
            int pixelIndex = 28;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    {
                        for (int i = 0; i < bitmap.Height; i++)
                        {
                            // Walks each row in groups of eight columns; columns after the last
                            // full group of eight are not encoded.
                            for (int ii = 0; ii + 8 <= bitmap.Width; ii += 8)
                            {
                                byte output = 0;
                                for (int iii = 0; iii < 8; iii++)
                                {
                                    // The first pixel of a group ends up in the most significant
                                    // bit; only exact black sets a bit, every other colour gives
                                    // 0.
                                    output <<= 1;
                                    if (bitmap.GetPixel(ii + iii, i).ToArgb() == Color.Black.ToArgb())
                                    {
                                        output |= 1;
                                    }
                                }

                                outputData[pixelIndex] = output;
                                pixelIndex++;
                            }
                        }
                    }
                    break;
                case ImageFormat.Gray:
                    {
                        for (int i = 0; i < bitmap.Height; i++)
                        {
                            for (int ii = 0; ii < bitmap.Width; ii++)
                            {
                                // Only the blue channel is kept, which equals the gray level when
                                // red, green and blue are equal.
                                outputData[pixelIndex] = bitmap.GetPixel(ii, i).B;
                                pixelIndex++;
                            }
                        }
                    }
                    break;
                case ImageFormat.Gray4Bit:
                    {
                        for (int i = 0; i < bitmap.Height; i++)
                        {
                            int mwBitmapX = 0;

                            for (int ii = 0; ii < bitmap.Width / 2; ii++)
                            {
                                // The even column's top four bits fill the high nibble and the
                                // next column's top four bits the low nibble; with an odd width
                                // the last column is skipped.
                                byte output = (byte)(bitmap.GetPixel(mwBitmapX, i).B & 0xF0);

                                output |= (byte)((byte)(bitmap.GetPixel(mwBitmapX + 1, i).B & 0xF0) >> 4);

                                outputData[pixelIndex] = output;
                                mwBitmapX += 2;

                                pixelIndex++;
                            }
                        }
                    }
                    break;
            }
            // Terminator byte; for Binary the byte before it stays zero because the buffer has one
            // more slot than the header and pixels use.
            outputData[outputData.Length - 1] = 10;

            return outputData;
        }
        private string FormatIndex(int input)
        {
            string res = string.Empty;
            return "0" + input + "00";
        }
        // Formats an integer to 8-character hex string (4 byte ID representation in hex format)
        protected override string FormatID(int input)
        {
            string res = string.Empty;
            string temp1 = input.ToString();
            string temp = Convert.ToString(input, 16);
            long tempNumericValue =
                int.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            // Values above 0xFFFF are rejected, so every caller is limited to 16-bit IDs and
            // indexes.
            if (int.Parse(temp, System.Globalization.NumberStyles.HexNumber) > tempNumericValue)
            {
                throw new ArgumentException("Template Id Is Greater Than FFFF");
            }
            // Short hex strings are padded to four digits with their byte order swapped before the
            // trailing zero bytes are added.
            if (temp.Length == 1)
            {
                temp = "0" + temp + "00";
            }
            else if (temp.Length == 2)
            {
                temp = temp + "00";
            }
            else if (temp.Length == 3)
            {
                string temp2 = temp;
                temp = temp2.Substring(1, 2) + "0" + temp2.Substring(0, 1);
            }
            else if (temp.Length == 4)
            {
                string temp2 = temp;
                temp = temp2.Substring(2, 2) + temp2.Substring(0, 2);
            }
            // Pads the 2-byte result with zeros to the 8 characters of a 4-byte field.
            if (temp.Length < 8)
            {
                int num = temp.Length;
                for (int i = 0; i < 8 - num; i++)
                {
                    temp = temp + "0";
                }
            }
            this.MakeLittleEndian(temp);
            return temp;
        }
        // Formats an integer to 8-character hex string (4 byte ID representation in hex format)
        protected string FormatSize(int input)
        {
            string res = string.Empty;
            string temp1 = input.ToString();
            string temp = Convert.ToString(input, 16);
            long tempNumericValue =
                long.Parse("FFFFFFFF", System.Globalization.NumberStyles.HexNumber);
            if (int.Parse(temp, System.Globalization.NumberStyles.HexNumber)
                > tempNumericValue)
            {
                throw new ArgumentException("Template Id Is Greater Than FFFF");
            }
            if (temp.Length == 1)
            {
                temp = "0" + temp + "00";
            }
            else if (temp.Length == 2)
            {
                temp = temp + "00";
            }
            else if (temp.Length == 3)
            {
                string temp2 = temp;
                temp = temp2.Substring(1, 2) + "0" + temp2.Substring(0, 1);
            }
            else if (temp.Length == 4)
            {
                string temp2 = temp;
                temp = temp2.Substring(2, 2) + temp2.Substring(0, 2);
            }
            if (temp.Length < 8)
            {
                int num = temp.Length;
                for (int i = 0; i < 8 - num; i++)
                {
                    temp = temp + "0";
                }
            }
            this.MakeLittleEndian(temp);
            return temp;
        }
        /// <summary>
        /// Writes one parameter and, only if the module reports Success, issues a save command; the
        /// result depends on the write alone because the save reply is not checked.
        /// </summary>
        private bool SaveParameter(int id, int value)
        {
            if (WriteParameter(id, value, "00") == TorleTor.Enum.ScanStateZk.Success)
            {
                this.SaveSystemParameters();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends the reset command; when checkResult is false the reply is not read, which
        /// SetBaudRate needs because the module comes back at a different speed.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            string command = Convert.ToString((int)CommandCode.CMD_RESET_DEFAULT, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            if (checkResult)
            {
                // With checking on, success means the reply state is Scan_Success.
                return ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ScanStateZk
                    == ScanStateZk.Scan_Success;
            }
            else
            {
                this._connection.SendCommand(command);
                return true;
            }
        }
        /// <summary>
        /// Polls IsBusy every 50 ms until a call completes without an exception, giving up after
        /// ReadTimeout milliseconds and then starting again, up to RetryCount rounds; the value
        /// IsBusy returns is ignored, since any answer counts as ready.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            bool result = false;
            for (int i = 0; i < this._connection.RetryCount; i++)
            {
                int currentTickCount = System.Environment.TickCount;
                while (true)
                {
                    try
                    {
                        this.IsBusy();
                        result = true;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                    bool timeoutFlag = false;
                    int newTickCount = System.Environment.TickCount;
                    // Elapsed time is measured on Environment.TickCount; the second branch handles
                    // the counter wrapping between samples.
                    if (newTickCount > currentTickCount)
                    {
                        timeoutFlag = newTickCount - currentTickCount
                            >= this._connection.ReadTimeout;
                    }
                    else if (newTickCount < currentTickCount)
                    {
                        timeoutFlag = int.MaxValue - currentTickCount
                            + newTickCount >= this._connection.ReadTimeout;
                    }
                    if (timeoutFlag)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                }
                if (result)
                {
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Total wait for a finger in milliseconds: the module's input timeout in seconds plus the
        /// link read timeout, for example 30 × 1000 + 2000 = 32000.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return _userInputTimeout * 1000 + this._connection.ReadTimeout;
        }
        /// <summary>
        /// Seconds, kept in step with the module by SetUserInputTimeout.
        /// </summary>
        private int _userInputTimeout = 30;
        private void LoadSensorType()
        {
            this.SensorType = (SensorType)this.ReadParameter((int)(ParameterNo.PARA_FP_VERSION));
        }
        /// <summary>
        /// Reads the version parameter and turns its four bytes into text, most significant byte
        /// first, so the value 0x41424344 becomes "ABCD"; a zero or negative value leaves both
        /// version strings empty.
        /// </summary>
        private void LoadVersion()
        {
            // Cleared before the read so that a failing ReadParameter leaves an empty version,
            // which makes SendCommandAndGetResultExtended call Prepare again.
            this._firmwareVer = "";
            this.SensorVersion = "";

            int pramID = (int)(ParameterNo.PARA_FP_VERSION);
            int value = this.ReadParameter(pramID);
            if (value > 0)
            {
                byte[] retVal = BitConverter.GetBytes(value);
                this._firmwareVer = ((char)retVal[3]).ToString() + ((char)retVal[2]).ToString() + ((char)retVal[1]).ToString() + ((char)retVal[0]).ToString();
                this.SensorVersion = this._firmwareVer;
            }

        }
        /// <summary>
        /// Sends the cancel command with zero fields and returns the reply parsed as a generic
        /// SensorRecord.
        /// </summary>
        public override SensorRecord CancelCommand()
        {
            string command = Convert.ToString((int)CommandCode.CMD_CANCEL, 16) +
                this.FormatID(0) + this.FormatID(0) +
                this.FormatFlag(0);
            SensorRecord result = SensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize));
            return result;
        }
        /// <summary>
        /// Starts a delete in which the module removes whichever stored finger is scanned.
        /// </summary>
        public override SensorRecord DeleteByScan()
        {
            string command = Convert.ToString((int)CommandCode.CMD_AUTO_DEL, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            SensorRecord result = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
            return result;
        }
        /// <summary>
        /// Sends the delete without waiting, then polls for the reply up to four times with pauses
        /// of 100, 1000 and 2500 ms between reads, about 3.6 s of waiting at most.
        /// </summary>
        public override SensorRecord DeleteByID(int id)
        {
            string command = Convert.ToString((int)CommandCode.CMD_DELETE_ID, 16) + this.FormatID(id) + this.FormatID(0) + this.FormatFlag(0);
            this._connection.SendCommand(command);
            string temp = this._connection.GetResult();
            if (string.IsNullOrEmpty(temp))
            {
                Thread.Sleep(100);
                temp = this._connection.GetResult();
                if (string.IsNullOrEmpty(temp))
                {
                    Thread.Sleep(1000);
                    temp = this._connection.GetResult();
                    if (string.IsNullOrEmpty(temp))
                    {
                        Thread.Sleep(2500);
                        temp = this._connection.GetResult();
                    }
                }
            }
            return ZkSensorRecord.Parse(temp).ConvertToSensorRecord();
        }

        /// <summary>
        /// Deletes every template stored for one user; the user ID goes into the first 4-byte
        /// field.
        /// </summary>
        public SensorRecord DeleteAllUserTemplates(int userId)
        {
            string formattedUserId = this.FormatID(userId);
            string command = Convert.ToString((int)CommandCode.CMD_DEL_USER_TEMP, 16) + this.FormatID(userId)
                    + this.FormatID(0) + this.FormatFlag(0);
            SensorRecord result = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
            return result;

        }
        /// <summary>
        /// Finds which stored template of the user matches by verifying first, then deletes that
        /// one using the Size field of the verify reply as its index; any verify result other than
        /// Success is returned as is.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            SensorRecord result = this.VerifybyTemplate(id, template);
            if (result.ScanState.ToScanStateZk() == ScanStateZk.Success)
            {
                result = this.DeleteTemplate(id, result.Size);

                return result;
            }
            else
            {
                return result;
            }
        }
        /// <summary>
        /// Reads the full user ID list through the extended packet reader with a single attempt; a
        /// zero-length answer or a non-success reply yields an empty list instead of null.
        /// </summary>
        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            int exModePacketSize;
            byte[] userCount =
                this.SendCommandAndGetResultExtended(
                (byte)CommandCode.CMD_READ_ALL_USERID,
                ExCommandPacketSize,
                0,
                progressBar,
                false,
                out exModePacketSize,
                1);
            if (userCount == null)
            {
                return new List<SensorUser>();
            }
            return SensorUserZk.GetUsersAsSensorUser(userCount);
        }

        /// <summary>
        /// Requests the user list, then reads a data block and an extra block; the data block is
        /// parsed both as the count record and as the user entries.
        /// </summary>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();
            string temp = this._connection.SendCommandAndGetResult(
                "A0" + base.Format(0) + base.Format(0) + this.FormatFlag(0));
            ZkSensorRecord zkSensorRecord = ZkSensorRecord.Parse(temp);
            if (zkSensorRecord.ScanStateZk == ScanStateZk.Success)
            {
                byte[] usersData;
                this._connection.GetResult(out usersData);
                ZkSensorRecord countRecord = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(usersData));
                byte[] extraData;
                this._connection.GetResult(out extraData);
                int count = Convert.ToInt32(countRecord.Param);
                // With no users the method returns null while the out list stays empty.
                if (count == 0)
                {
                    return null;
                }
                // Acknowledges each announced item with the "83" flag, passing the count and the
                // 1-based index in the two ID fields.
                for (int i = 1; i <= count; i++)
                {
                    string command = "A0" + this.FormatID(count) + this.FormatID(i) + "83";
                    temp = this._connection.SendCommandAndGetResult(command);
                    if (temp != null)
                    {
                        ZkSensorRecord.Parse(temp);
                    }
                }
                result = SensorUserZk.GetUsers(usersData);
            }
            return zkSensorRecord.ConvertToSensorRecord();
        }

        /// <summary>
        /// Get list of UserId of sensor templates
        /// </summary>
        /// <returns></returns>
        public override List<SensorUser> GetUserIDList()
        {
            return this.GetUserIDList((ProgressBar)null);
        }

        /// <summary>
        /// This overload ignores its arguments and always returns null; the single-template getters
        /// below are the ones that read from the module.
        /// </summary>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
             return null ;
        }

        /// <summary>
        /// Gets User Templates( maximum 10 template file)
        /// </summary>
        /// <param name="id">User Id</param>
        /// <returns></returns>
        public override List<byte[]> GetUserTemplates(int id)
        {
            return this.GetUserTemplates(id, (ProgressBar)null);
        }
        public override int GetEnrolledFingerprintTemplatesCount()
        {
            return this.ReadParameter((int)(ParameterNo.PARA_FP_ENROLL));
        }
        /// <summary>
        /// Free slots are the module's capacity minus the enrolled count, for example 3000 − 120 =
        /// 2880; this costs two parameter reads.
        /// </summary>
        public override int GetAvailableFingerprintTemplatesCount()
        {
            return this.ReadParameter((int)(ParameterNo.PARA_FP_COUNT)) -
                this.GetEnrolledFingerprintTemplatesCount();
        }
        public override int GetUserTemplatesCount(int id)
        {
            byte[] temp;
            SensorUserZk user = this.ReadUser(id, out temp);
            // A user that is not found has no templates.
            return user == null ? 0 : user.SubIds.Count;
        }

        public override byte[] GetFingerPrintImage()
        {
            return this.GetFingerPrintImage((ProgressBar)null);
        }
        public override ImageFormat GetImageFormat()
        {
            return (ImageFormat)this.ReadParameter((int)(ParameterNo.PARA_IMG_SIZE));
        }
        public override bool SetImageFormat(ImageFormat format)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_IMG_SIZE), (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Rounds the requested rate down to the nearest supported one (50000 becomes 38400,
        /// anything below 19200 becomes 9600), stores its code on the module and then restarts it.
        /// </summary>
        public override bool SetBaudRate(int baudRate)
        {

            ParameterValue_BAUDRATE_ID value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_9600;
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_115200;
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_57600;
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_38400;
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_19200;
            }
            else
            {
                baudRate = 9600;
                value = ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_9600;
            }

            // The order matters: the module is reset without waiting for a reply, the local port
            // then switches to the new rate, and only then is the module polled until it answers
            // at that rate.
            if (SaveParameter((int)(ParameterNo.PARA_BAUDRATE_INDEX), (int)value))
            {
                ResetModule(false);
                base._connection.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Maps the stored baud rate code back to bits per second; an unknown code gives 0.
        /// </summary>
        public int GetBaudRate()
        {
            int baudRate = 0;
            ParameterValue_BAUDRATE_ID currentBaudRateCode =
                 (ParameterValue_BAUDRATE_ID)(ReadParameter((int)ParameterNo.PARA_BAUDRATE_INDEX));

            switch (currentBaudRateCode)
            {
                case ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_9600:
                    baudRate = 9600;
                    break;
                case ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_19200:
                    baudRate = 19200;
                    break;
                case ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_38400:
                    baudRate = 38400;
                    break;
                case ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_57600:
                    baudRate = 57600;
                    break;
                case ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_115200:
                    baudRate = 115200;
                    break;
                default:
                    baudRate = 0;
                    break;
            }
            return baudRate;
        }

        /// <summary>
        /// Probes each candidate rate by calling IsBusy until it stops throwing, RetryCount
        /// attempts per rate; returns the first rate that answers, or 0, leaving the port at the
        /// last rate tried (19200).
        /// </summary>
        public override int FindBaudRate()
        {
            int[] arrayBaudRateValues ={
                              57600,   // FirmWare Default Baud Rate
                              9600,
                              115200,  
                              38400,  
                              19200                    
                          };

            int i = 0;
            int j = 0;
            int baudRate = 0;
            for (i = 0; i < arrayBaudRateValues.Length; i++)
            {
                base._connection.BaudRate = arrayBaudRateValues[i];
                j = 0;
                while (true)
                {
                    try
                    {
                        this.IsBusy();
                        baudRate = arrayBaudRateValues[i];
                        return baudRate;
                    }
                    catch
                    {
                        j++;
                        if (j == this._connection.RetryCount)
                        {
                            break;
                        }
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Resets the module, waiting for its reply, then polls until it answers again before a
        /// short settle pause.
        /// </summary>
        public override void Restart()
        {
            this.ResetModule(true);
            this.WaitForSensorToBeReady();
            System.Threading.Thread.Sleep(100);
        }
        /// <summary>
        /// Accepts 1 to 20 seconds only and writes 48 plus the value, so 10 is sent as 58; the
        /// local copy changes only when the module reports Success.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut)
        {
            if (timeOut >= 1 && timeOut <= 20)
            {
                int value = 48 + timeOut;
                if (WriteParameter((int)(ParameterNo.PARA_INPUT_TMO), value) == ScanStateZk.Success)
                {
                    this._userInputTimeout = timeOut;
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
        /// <summary>
        /// Sends the template for a one-to-one match against the given user; the array is resized
        /// into a new copy with a trailing byte 10, so the caller's array is unchanged.
        /// </summary>
        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            string formattedUserId = this.FormatID(id);
            // We throw an exception if the argument is out of range.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = 10;
            // The length field carries the original template length, without the added terminator
            // byte.
            string command = "20" + formattedUserId + this.Format(template.Length - 1) + "00";
            // The header goes first as a command and the raw template bytes follow as data; the
            // reply is read once both are sent.
            this._connection.SendCommand(command);
            this._connection.SendData(template);
            byte[] additionalBytes;
            return ZkSensorRecord.Parse(this._connection.GetResult(out additionalBytes)).ConvertToSensorRecord();

        }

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
        /// <summary>
        /// Enroll mode, fast mode, displacement, free-scan delay, matching timeout and lighting
        /// settings below are each a single parameter read or write; setters report true only when
        /// the module answers Success.
        /// </summary>
        public override SensorEnrollMode GetEnrollMode()
        {
            return (SensorEnrollMode)this.ReadParameter((int)(ParameterNo.PARA_REGISTER_MODE));
        }
        /// <summary>
        /// Captures an image from the sensor through the chunked image reader; ExCommandPacketSize
        /// is passed but that reader replaces it with 2048.
        /// </summary>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            return this.ScanImageEx(ExCommandPacketSize, progressBar);
        }
        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_REGISTER_MODE), (int)enrollMode) == ScanStateZk.Success;
        }
        public override FastMode GetFastMode()
        {
            return (FastMode)this.ReadParameter((int)(ParameterNo.PARA_FAST_MODE));
        }
        public override bool SetFastMode(FastMode fastMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_FAST_MODE), (int)fastMode) == ScanStateZk.Success;
        }
        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            return (EnrollDisplacementMode)this.ReadParameter((int)(ParameterNo.PARA_TXE_MAX_COUNT));
        }
        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_TXE_MAX_COUNT), (int)enrollDisplacementMode) == ScanStateZk.Success;
        }
        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            return (FreeScanDelayMode)this.ReadParameter((int)(ParameterNo.PARA_FREE_SCAN_DELAY));
        }
        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_FREE_SCAN_DELAY), (int)freeScanDelayMode) == ScanStateZk.Success;
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            return (MatchingTimeoutMode)this.ReadParameter((int)(ParameterNo.PARA_ENROLL_DELAY));
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_ENROLL_DELAY), (int)matchingTimeoutMode) == ScanStateZk.Success;
        }

        public override RotateImageMode GetRotateImageMode()
        {
            // Reads parameter 119 directly.
            return (RotateImageMode)this.ReadParameter(119);
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        public override LighteningCondition GetLighteningCondition()
        {
            return (LighteningCondition)this.ReadParameter((int)(ParameterNo.PARA_FINGER_BUFFER));
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return this.WriteParameter((int)(ParameterNo.PARA_FINGER_BUFFER), (int)lightMode) == ScanStateZk.Success;
        }
        public override bool IsEmpty()
        {
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }
        /// <summary>
        /// Loads firmware version and sensor type; every error is swallowed, so a failed read
        /// leaves the previous or empty values.
        /// </summary>
        public override void Prepare()
        {
            try
            {
                this.LoadVersion();
                this.LoadSensorType();
            }
            catch
            {
            }
        }

        public override void ApplySettings()
        {
        }
        #endregion
        #region Authentication Commands
        /// <summary>
        /// Template indexes outside 0 to 9 return null without contacting the module.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            if (templateIndex < 0 || templateIndex > 9)
            {
                return null;
            }
                return this.GetUserTemplate(id, templateIndex, (ProgressBar)null);
        }

        /// <summary>
        /// Any exception from the template reader, including CRC and retry failures, is turned into
        /// a null result.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            try
            {

                return this.GetUserTemplate(id, templateIndex,
                ExCommandPacketSize, progressBar);
            }
             catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// maxPacketSize and progressBar are not used; the read always goes through GetTemplateEx
        /// with its own packet settings.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            return this.GetTemplates(id, templateIndex)[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return this.GetUserTemplate(id, templateIndex,
                maxPacketSize, (ProgressBar)null);
        }

        /// <summary>
        /// If the first send gives no reply text, the command is sent a second time before parsing.
        /// </summary>
        public override SensorRecord Disable()
        {
            string command = Convert.ToString((int)CommandCode.CMD_Disable, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            string temp = this._connection.SendCommandAndGetResult(command);
            if (string.IsNullOrEmpty(temp))
            {
                temp = this._connection.SendCommandAndGetResult(command);
            }

            return ZkSensorRecord.Parse(temp).ConvertToSensorRecord();
        }

        public override SensorRecord Enable()
        {
            string command = Convert.ToString((int)CommandCode.CMD_Enable, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            return ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(command,SensorPacketSize)).ConvertToSensorRecord();
        }

        // Parameters & Config Commands
        protected override int ReadParameter(int id)
        {
            string command = Convert.ToString((byte)CommandCode.CMD_GET_PARAM, 16) +
                "0000000000000000" + this.FormatFlag(id);

            string result = this._connection.SendCommandAndGetResult(command, SensorPacketSize);
            if (string.IsNullOrEmpty(result))
            {
                Thread.Sleep(100);
                result = this._connection.SendCommandAndGetResult(command, SensorPacketSize);
            }
            return (int)(ZkSensorRecord.Parse(result)).Param;
        }
        public int ReadSID_SAVE_LOG()
        {
            return this.ReadParameter((int)ParameterNo.PARA_SAVE_LOG);
        }
        public int ReadSID_AUTO_ACK()
        {
            return this.ReadParameter((int)ParameterNo.PARA_AUTO_ACK);
        }
        public int ReadSID_TIMEOUT()
        {
            return this.ReadParameter((int)ParameterNo.PARA_INPUT_TMO);
        }
        public int ReadSID_FW_VER()
        {
            return this.ReadParameter((int)ParameterNo.PARA_FP_VERSION);
        }
        public int ReadSID_BAUDRATE()
        {
            return this.ReadParameter((int)ParameterNo.PARA_BAUDRATE_INDEX);
        }
        public int ReadSID_ENROLL_FP()
        {
            return this.ReadParameter((int)ParameterNo.PARA_FP_ENROLL);
        }
        public int ReadSID_FP_COUNT()
        {
            return this.ReadParameter((int)ParameterNo.PARA_FP_COUNT);
        }
        public int ReadUserCount()
        {
            return this.ReadParameter((int)ParameterNo.PARA_USER_COUNT);
        }
        public int ReadSID_LOG_NUM()
        {
            return this.ReadParameter((int)ParameterNo.PARA_LOG_COUNT);
        }
        public int ReadSID_LOG_COUNT()
        {
            return this.ReadParameter((int)ParameterNo.PARA_LOG_OVERFLOW);
        }
        public int ReadSID_BUILD_NUM()
        {
            return this.ReadParameter((int)ParameterNo.PARA_BUILD_NUM);
        }
        public int ReadSID_MODULE_ID()
        {
            return this.ReadParameter((int)ParameterNo.PARA_FP_SENSOR_TYPE);
        }

        /// <summary>
        /// ZkTemplate Format is : ZkTeco,Ansi378,ISO19794_2 format
        /// </summary>
        public ZkTemplateFormat ReadTemplateFormat()
        {
            int format = this.ReadParameter((int)(ParameterNo.PARA_FP_FORMAT));
            switch (format)
            {
                case 48:
                    return TorleTor.Enum.ZkTemplateFormat.ZK;
                case 50:
                    return TorleTor.Enum.ZkTemplateFormat.Ansi378;
                case 51:
                    return TorleTor.Enum.ZkTemplateFormat.ISO19794_2;
            }
            return ZkTemplateFormat.Unkown;
        }

        /// <summary>
        /// Writes the format code to parameter 81; a format with no code returns Data_Error without
        /// sending anything.
        /// </summary>
        public ScanStateZk WriteTemplateFormat(ZkTemplateFormat format)
        {
            int value;
            switch (format)
            {
                case ZkTemplateFormat.ZK:
                    value = 48;//00
                    return this.WriteParameter(81, value);
                case ZkTemplateFormat.Ansi378:
                    value = 50;//01
                    return this.WriteParameter(81, value);
                case ZkTemplateFormat.ISO19794_2:
                    value = 51;//02
                    return this.WriteParameter(81, value);
            }
            return ScanStateZk.Data_Error;
        }
        /// <summary>
        /// Asks the module to keep the current parameter values and converts its reply state into
        /// the generic ScanState.
        /// </summary>
        public override ScanState SaveSystemParameters()
        {
            string command = Convert.ToString((int)ZkCommandCode.CMD_SAVE_PARM, 16) + this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            return ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ScanStateZk.ToScanState();
        }
        /// <summary>
        /// The command carries the parameter number and the value as the first four hex digits of
        /// their formatted fields, the 16-bit little-endian form; for example parameter 81 (0x51)
        /// becomes "5100".
        /// </summary>
        private ScanStateZk WriteParameter(int id, int value, string flag = "00")
        {
            int writeCommand = (int)(CommandCode.CMD_SET_PARAM);
            string finalCmd = Convert.ToString(writeCommand, 16) + FormatID(id).Substring(0, 4) + this.Format(value).Substring(0, 4) + this.FormatID(0) + flag;
            ScanStateZk result = ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(finalCmd, SensorPacketSize)).ScanStateZk;
            return result;
        }

        #endregion
        #region Check sensor state
        /// <summary>
        /// Checks if sensor is ready to use or not
        /// </summary>
        /// <returns>Returns <c>true</c> if sensor is not ready to use otherwise returns <c>false</c>.</returns>
        public override bool IsBusy()
        {
            string command = Convert.ToString((byte)ZkCommandCode.CMD_CHECK_SENSOR_STATUS, 16) +
                this.FormatID(0) + this.FormatID(0) + "00";
            ZkSensorRecord result = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize));
            // A reply that is not Success is asked for once more before its Param is checked.
            if (result.ScanStateZk != ScanStateZk.Success)
            {
                result = ZkSensorRecord.Parse(
                   this._connection.SendCommandAndGetResult(command, SensorPacketSize));

            }
            // Reports busy only when the reply's Param equals 52; every other value counts as
            // ready.
            return result.Param == 52L;//06 04 
        }
        #endregion
        #region Fingerprint Commands

        /// <summary>
        /// Starts an enrollment by scanning and then polls for status records while the user
        /// presents the finger.
        /// </summary>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            EnrollOptionsZk enrollOptionsZk = enrollOption.ToEnrollOptionsZk();
            SensorEnrollMode enrollMode = this.GetEnrollMode();
            string enrollOptionAscii;
            switch (enrollOptionsZk)
            {
                case EnrollOptionsZk.Add_New:
                    enrollOptionAscii = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollOptionAscii = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollOptionAscii = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollOptionAscii = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollOptionAscii = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollOptionAscii = "92";
                    break;
                case EnrollOptionsZk.Continue:
                    enrollOptionAscii = "74";
                    break;
                default:
                    enrollOptionAscii = "00";
                    break;
            }
            enrollOptionAscii = "00";

            byte commandCode = (byte)CommandCode.CMD_ENROLL_PRE; // 0x15;

            // The ID is split into its low 16 bits (four hex digits) and one byte of the bits
            // above, so 70000 (0x11170) is sent as "7011" and "01".
            string finalCmd = Convert.ToString(commandCode, 16) +
                this.FormatID(id < 65532 ? id : id & 0xFFFF).Substring(0, 4) +
                this.FormatID(id >> 16).Substring(0, 2) +
                  "0000000000" + enrollOptionAscii;
            this._connection.SendCommand(finalCmd);

            int maxTryCount = 50;// finger count on reader
            Thread.Sleep(250);
            byte[] tempData;
            string temp = string.Empty;
            ZkSensorRecord result = new ZkSensorRecord { ScanStateZk = ScanStateZk.Time_Out };

            // Polls 50 times with 250 ms pauses, about 12.5 s in all; each Scan_Success record
            // marks an intermediate step, and any other state ends the enrollment with that
            // result.
            for (int i = 0; i < maxTryCount; i++)
            {

                temp = (this._connection.GetResult(out tempData, SensorPacketSize));
                //requires new populated packet
                Thread.Sleep(250);
                if (!string.IsNullOrEmpty(temp))
                {
                    result = ZkSensorRecord.Parse(temp);
                    if (result.ScanStateZk != ScanStateZk.Scan_Success)
                    {
                        return result.ConvertToSensorRecord();
                    }
                }
            }
            // If every poll ends without a final state, the result is reported as Time_Out.
            result.ScanStateZk = ScanStateZk.Time_Out;
            return result.ConvertToSensorRecord();
        }


        /// <summary>
        /// Same enrollment exchange as the overload above, with a prompt that includes the step
        /// number written to a control through Invoke so it can run off the UI thread.
        /// </summary>
        public SensorRecord EnrollByScan(int id, EnrollOptions enrollOption, Control controlForChangeText)
        {
            EnrollOptionsZk enrollOptionsZk = enrollOption.ToEnrollOptionsZk();
            SensorEnrollMode enrollMode = this.GetEnrollMode();
            string enrollOptionAscii;
            switch (enrollOptionsZk)
            {
                case EnrollOptionsZk.Add_New:
                    enrollOptionAscii = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    enrollOptionAscii = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollOptionAscii = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    enrollOptionAscii = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    enrollOptionAscii = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    enrollOptionAscii = "92";
                    break;
                case EnrollOptionsZk.Continue:
                    enrollOptionAscii = "74";
                    break;
                default:
                    enrollOptionAscii = "00";
                    break;
            }
            enrollOptionAscii = "00";

            byte commandCode = (byte)CommandCode.CMD_ENROLL_PRE; // 0x15;

            string finalCmd = Convert.ToString(commandCode, 16) +
                this.FormatID(id < 65532 ? id : id & 0xFFFF).Substring(0, 4) +
                this.FormatID(id >> 16).Substring(0, 2) +
                  "0000000000" + enrollOptionAscii;
            this._connection.SendCommand(finalCmd);

            int step = 1;
            // Invoke blocks until the UI thread has set the text, so the control must already have
            // a window handle when this runs.
            controlForChangeText.Invoke((MethodInvoker)delegate ()
            {
                controlForChangeText.Text = "مرحله " + step.ToString() + " انگشت خود را روی سنسور قرار دهید";
            });

            int maxTryCount = 50;// finger count on reader
            Thread.Sleep(250);
            byte[] tempData;
            string temp = string.Empty;
            ZkSensorRecord result = new ZkSensorRecord { ScanStateZk = ScanStateZk.Time_Out };

            for (int i = 0; i < maxTryCount; i++)
            {

                temp = (this._connection.GetResult(out tempData, SensorPacketSize));
                //requires new populated packet
                Thread.Sleep(250 + i * 10);
                if (!string.IsNullOrEmpty(temp))
                {
                    result = ZkSensorRecord.Parse(temp);
                    if (result.ScanStateZk != ScanStateZk.Scan_Success)
                    {
                        return result.ConvertToSensorRecord();
                    }
                    controlForChangeText.Invoke((MethodInvoker)delegate ()
                    {
                        controlForChangeText.Text = "مرحله " + step.ToString() + " انگشت خود را روی سنسور قرار دهید";
                    });
                    step++;
                }
            }
            result.ScanStateZk = ScanStateZk.Time_Out;
            return result.ConvertToSensorRecord();
        }

        /// <summary>
        /// Streams raw image bytes to the module in chunks of ExCommandPacketSize bytes after a
        /// header exchange announcing the total length.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            string enrollOptionAscii = "00";

            // The announcing command uses 0x80 as its code and says that 8 bytes of data follow.
            string finalCmd = Convert.ToString(ExCommandPacketSize, 16) +
                this.FormatID(id).Substring(0, 4) + "0000" +
                this.FormatSize(8) + enrollOptionAscii;

            this._connection.SendCommand(finalCmd);

            // The length is sent most significant byte first (reversed from BitConverter's order
            // on little-endian machines), and the checksum appended next makes up the announced 8
            // bytes.
            byte[] finalCmdData = BitConverter.GetBytes(imageData.Length);
            Array.Reverse(finalCmdData);

            finalCmdData = this.CalculateCheckSumAndAttachToArray(finalCmdData);

            this._connection.SendData(finalCmdData);


            byte[] temp;
            SensorRecord result =
                  ZkSensorRecord.Parse(this._connection.GetResult(out temp)).ConvertToSensorRecord();
            // Only a Success or Scan_Success answer to the length allows streaming; anything else
            // is returned to the caller.
            if (result.ScanState != ScanState.Success && result.ScanState != ScanState.Scan_Success)
            {
                return result;
            }

            // Rounds up, so 73757 bytes give 576 full chunks plus one of 29 bytes, 577 in all.
            int totalPackets = imageData.Length / ExCommandPacketSize;

            if (imageData.Length % ExCommandPacketSize != 0)
                totalPackets++;

            int nextPacketStartIndex = 0;

            for (int index = 1; index <= totalPackets; index++)
            {
                // Each chunk header carries the chunk count and the 1-based chunk index in the two
                // ID fields and a size field of 132.
                finalCmd = Convert.ToString(ExCommandPacketSize, 16) +
                 //Actually this is user id but because of this operation is a extra operation not a standard one the we use sub id instade of its.
                this.FormatID(totalPackets).Substring(0, 4) + this.FormatID(index).Substring(0, 4) +
                this.FormatSize(132) + ("00");

                this._connection.SendCommand(finalCmd);
                // The chunk goes into a 132-byte buffer whose unused tail stays zero; the checksum
                // is taken over the whole buffer and appended after it.
                byte[] extraBytes = new byte[ExCommandPacketSize + 4];

                if (nextPacketStartIndex + ExCommandPacketSize <= imageData.Length)
                {
                    Array.Copy(imageData, nextPacketStartIndex, extraBytes, 0, ExCommandPacketSize);

                    extraBytes = this.CalculateCheckSumAndAttachToArray(extraBytes);

                    this._connection.SendData(extraBytes);
                    nextPacketStartIndex += ExCommandPacketSize;
                }
                else
                {
                    Array.Copy(imageData, nextPacketStartIndex, extraBytes, 0, imageData.Length - nextPacketStartIndex);

                    extraBytes = this.CalculateCheckSumAndAttachToArray(extraBytes);

                    this._connection.SendData(extraBytes);
                    nextPacketStartIndex = imageData.Length;
                    // The reply to the final packet is read before leaving the loop.
                    result = ZkSensorRecord.Parse(this._connection.GetResult(out temp, SensorPacketSize)).ConvertToSensorRecord();
                    break;
                }
              
                // After a full chunk, the module's reply must be Success or Scan_Success for
                // streaming to continue; otherwise that reply is returned.
                result = ZkSensorRecord.Parse(this._connection.GetResult(out temp, SensorPacketSize)).ConvertToSensorRecord();
                if (result.ScanState != ScanState.Success && result.ScanState != ScanState.Scan_Success)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Encodes the bitmap in the chosen pixel format with ConvertToImageData and streams the
        /// result.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            byte[] data = this.ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, data);
        }

        /// <summary>
        /// Uploads a stored template for the given ID in a single command string that carries the
        /// template as hex text.
        /// </summary>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            EnrollOptionsZk enrollOptionsZk = enrollOption.ToEnrollOptionsZk();
            string enrollOptionAscii;
            switch (enrollOptionsZk)
            {
                case EnrollOptionsZk.Check_ID:
                    enrollOptionAscii = "70";

                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    enrollOptionAscii = "84";
                    break;
                default:
                    enrollOptionAscii = "00";

                    break;
            }
            int defaultTimeOut = this._connection.ReadTimeout;
            int defaultMaxPacketSize = 512;
            // A serial link's packet limit is raised to 2048 for this upload and put back in the
            // catch and finally blocks whatever the outcome.
            if (this._connection is TorleTor.SerialConnection)
            {
                defaultMaxPacketSize = (this._connection as TorleTor.SerialConnection).MaxPacketSize;
                (this._connection as TorleTor.SerialConnection).MaxPacketSize = 2048;
            }
            try
            {
                byte[] temp = template;
                // The checksum is appended to a copy, and the field after the ID holds the length
                // with those 4 checksum bytes included.
                temp = this.CalculateCheckSumAndAttachToArray(temp);

                byte commandCode = (byte)CommandCode.CMD_ENROLL_USER; // 0x17;

                string finalCmd = Convert.ToString(commandCode, 16) +
                    this.FormatID(id <= 65535 ? id : id & 0xFFFF).Substring(0, 4) +
                    this.FormatID(id >> 16).Substring(0, 2) +
                      "00" + this.FormatID(temp.Length) + enrollOptionAscii;

                // The template bytes are written as hex without separators, so the command text
                // grows by two characters per byte.
                finalCmd += BitConverter.ToString(temp).Replace("-", "");

                try
                {
                    Logger.Log(TraceEventType.Information, "*-EnrollByTemplate Send to device " + finalCmd.Length);
                    // On a send exception the same command is sent once more; a second failure
                    // falls into the outer catch, which reports Try_Again.
                    this._connection.SendCommand(finalCmd);
                    Logger.Log(TraceEventType.Information, "*-EnrollByTemplate Sent to device complet " + finalCmd.Length);

                }
                catch (Exception exxx)
                {
                    Logger.Log(TraceEventType.Information, "*-EnrollByTemplate try Send to device " + finalCmd.Length);
                    this._connection.SendCommand(finalCmd);
                    Logger.Log(TraceEventType.Information, "*-EnrollByTemplate try Sent to device complet " + finalCmd.Length);
                }
                var connection = this._connection as TorleTor.SerialConnection;


                byte[] tempData;

                string result = "";
                if (string.IsNullOrEmpty(result))
                {
                    // Waits up to five times 100 ms for the reply record; if none arrives the
                    // caller gets Try_Again rather than a parse error.
                    for (int i = 0; i < 5; i++)
                    {
                        Thread.Sleep(100);
                        result = this._connection.GetResult(out tempData, SensorPacketSize);
                        if (!string.IsNullOrEmpty(result))
                        {
                            break;
                        }
                        Logger.Log(TraceEventType.Information, "*-EnrollByTemplate try Get result " + finalCmd.Length);

                    }

                }

                // Puts back the read timeout captured on entry.
                this._connection.ReadTimeout = defaultTimeOut;

                if (this._connection is TorleTor.SerialConnection)
                {
                    (this._connection as TorleTor.SerialConnection).MaxPacketSize = defaultMaxPacketSize;
                }
                return !string.IsNullOrEmpty(result) ? ZkSensorRecord.Parse(result).ConvertToSensorRecord() :
                    new SensorRecord() { ScanState = ScanState.Try_Again };
           }

            catch
            {
                if (this._connection is TorleTor.SerialConnection)
                {
                    (this._connection as TorleTor.SerialConnection).MaxPacketSize = defaultMaxPacketSize;
                }
                return new SensorRecord() { ScanState = ScanState.Try_Again };
                
            }
            finally
            {
                if (this._connection is TorleTor.SerialConnection)
                {
                    (this._connection as TorleTor.SerialConnection).MaxPacketSize = defaultMaxPacketSize;
                }
            }
        }
        /// <summary>
        /// Asks the module for a one-to-many search against all stored templates and returns the
        /// parsed reply.
        /// </summary>
        public override SensorRecord Identify()
        {
            string finalCmd = Convert.ToString((int)CommandCode.CMD_IDENTIFY_TMPL, 16) +
                this.FormatID(0) + this.FormatID(0) + "00";
            return ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(finalCmd, SensorPacketSize)).ConvertToSensorRecord();
        }

        /// <summary>
        /// Verifies a presented finger against one user ID; the flag byte is "61".
        /// </summary>
        public override SensorRecord Verify(int id)
        {
            string command = Convert.ToString((int)CommandCode.CMD_VERIFY_ID, 16)
                + FormatID(id) + FormatID(0) + "61";

            return ZkSensorRecord.Parse
                 (_connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
        }

        // Deletes all the templates from sensor
        public override SensorRecord DeleteAllTemplates()
        {
            // Retries once if the first attempt gives no reply text.
            string command = Convert.ToString((int)CommandCode.CMD_DEL_ALL_USER_TEMP, 16) +
                 this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
            string temp = this._connection.SendCommandAndGetResult(command,SensorPacketSize);
            if (string.IsNullOrEmpty(temp))
            {
                temp = this._connection.SendCommandAndGetResult(command, SensorPacketSize);
            }
            return ZkSensorRecord.Parse(temp).ConvertToSensorRecord();

        }


        /// <summary>
        /// Deletes one template of a user; the ID and index each take the 16-bit part of their
        /// formatted field, and the flag byte is "77".
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            byte deleteCommand = (byte)CommandCode.CMD_DEL_USER_TEMP;

            string finalCmd = Convert.ToString(deleteCommand, 16) +
                FormatID(id).Substring(0, 4) +
                FormatID(index).Substring(0, 4) + this.FormatID(0) +
                "77" /*command revision flag*/;

            return ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(finalCmd, SensorPacketSize)).ConvertToSensorRecord();
        }


        /// <summary>
        /// Get Template from reader for target user
        /// </summary>
        /// <param name="userId">Target swipe card id</param>
        /// <param name="fingerIndex">0..9 or -1 for 
        /// template1,templateIndex+1 for template2,templateIndex+2 for template3,...tempalteIndex+9 for template9
        /// </param>
        /// <param name="data">template data returned from sensor</param>
        /// <returns></returns>
        public SensorRecord GetTemplateEx(long userId, int fingerIndex, out byte[] data)
        {
            byte command = (byte)CommandCode.CMD_READ_USER;
            data = new byte[0];
            String finalCmd = Convert.ToString(command, 16) +
                FormatID(Convert.ToInt32(userId)).Substring(0, 4) +
                this.Format(fingerIndex).Substring(0, 4) +
                this.FormatID(0) + this.FormatFlag(1);
            ZkSensorRecord result = ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(finalCmd, SensorPacketSize));

            if (result.ScanStateZk == ScanStateZk.Success)
            {
                byte[] temDataArr;
                // The next record's first parameter half gives the number of packets to collect.
                long count = ZkSensorRecord.Parse(this._connection.GetResult(out temDataArr, SensorPacketSize)).ParamFirstHalf;
                //CMD_USER_WRQ Process
                for (int i = 1; i <= count; i++)
                {
                    string cheksum = this._connection.GetResult(out temDataArr);//packet n+1/n
                    // Each packet arrives as a series of chunks read until an empty reply; chunks
                    // are appended as received, checksum bytes included.
                    while (!string.IsNullOrEmpty(cheksum))
                    {
                        Array.Resize(ref data, data.Length + temDataArr.Length);//copy total 
                        Array.Copy(temDataArr, 0, data, data.Length - temDataArr.Length, temDataArr.Length);
                        cheksum = this._connection.GetResult(out temDataArr);//packet n+1/n
                    }

                    // A packet that produced data is acknowledged with the "83" flag, the count
                    // and the 1-based index.
                    if (data.Length != 0)
                    {
                        finalCmd = Convert.ToString(command, 16) +
                          FormatID((int)(Convert.ToInt32(count))) + Format(i) +
                              FormatID(0) +
                              "83";
                        this._connection.SendCommandAndGetResult(finalCmd);
                    }
                }
            }
            return result.ConvertToSensorRecord();
        }
        /// <summary>
        /// Fetches the user's templates with command 89 and returns them as one concatenated block
        /// in the list.
        /// </summary>
        public SensorRecord GetUserAllTemplates(long userId, out List<byte[]> temlateList)
        {
            temlateList = new List<byte[]>();
            string finalCmd = "89" +
                FormatID(Convert.ToInt32(userId)).Substring(0, 4) +
                this.Format(0).Substring(0, 4) +
                this.FormatID(0) + this.FormatFlag(0);

            this._connection.SendCommand(finalCmd);
            byte[] temDataArr;
            // Parse2 gives the raw reply bytes; the first 13 bytes form the status record and
            // template bytes start at offset 26, after two 13-byte records.
            byte[] mainData = ZkSensorRecord.Parse2(this._connection.GetResult(out temDataArr, SensorPacketSize));
            byte[] recordPacket = new byte[SensorPacketSize];
            byte[] dataSectionPacket = new byte[SensorPacketSize];

            Array.Copy(mainData, 0, recordPacket, 0, SensorPacketSize);
            ZkSensorRecord result = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(recordPacket));

            if (result.ScanStateZk == ScanStateZk.Success)
            {
                Array.Copy(mainData, 0, dataSectionPacket, 0, SensorPacketSize);

                ZkSensorRecord temp2 = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(dataSectionPacket));

                byte[] tempTempList = new byte[mainData.Length - 26];
                if (mainData.Length > 26)
                {
                    Array.Copy(mainData, 26, tempTempList, 0, mainData.Length - 26);
                }
                //CMD_USER_WRQ Process
                //packet n+1/n
                string cheksum = this._connection.GetResult(out temDataArr);
                while (!string.IsNullOrEmpty(cheksum))
                {
                    Array.Resize(ref tempTempList, tempTempList.Length + temDataArr.Length);//copy total 
                    Array.Copy(temDataArr, 0, tempTempList, tempTempList.Length - temDataArr.Length, temDataArr.Length);
                    cheksum = this._connection.GetResult(out temDataArr);//packet n+1/n
                }
                temlateList.Add(tempTempList);
                // User Upload Completed

            }

            return result.ConvertToSensorRecord();
        }
        /// <summary>
        /// New Operation
        /// </summary>
        /// <returns></returns>
        public SensorRecord ScanTemplate()
        {
            string command = Convert.ToString((int)CommandCode.CMD_AUTO_TEMPLATE, 16) +
                FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            return ZkSensorRecord.Parse(
                       this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
        }

        /// <summary>
        /// Reads one user's information record and returns the first user parsed from its extra
        /// data, or null when the reply is not Success or holds no users.
        /// </summary>
        public SensorUserZk ReadUser(int userId, out byte[] data)
        {
            data = new byte[0];
            string command = Convert.ToString((int)CommandCode.CMD_READ_USER_INFO, 16) +
                 FormatID(userId) + this.FormatID(0) + this.FormatFlag(0);
            ZkSensorRecord sensorRecodr = ZkSensorRecord.Parse(
                   this._connection.SendCommandAndGetResult(command, out data));

            if (sensorRecodr.ScanStateZk == ScanStateZk.Success)
            {
                var users = SensorUserZk.GetUsers(sensorRecodr.ExtraData);
                if (users.Count > 0)
                    return users[0];
            }
            return null;
        }

        public override SensorRecord DeleteAllUsers()
        {
            string command = Convert.ToString((int)CommandCode.CMD_DEL_ALL_USER, 16) +
                 this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            return ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override DateTime GetDateTime()
        {
            string command = Convert.ToString((int)CommandCode.CMD_DATETIME_GET, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;
            return DateTime.MinValue;
        }

        public bool SetDateTime()
        {
            string command = Convert.ToString((int)CommandCode.CMD_DATETIME_SET, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;
            if (state == ScanState.Success)
                return true;
            return false;
        }

        /// <summary>
        /// Reads one template through the extended template reader with flag 1 and two attempts; a
        /// Not_Found reply yields null.
        /// </summary>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            int exModePacketSize;

            return SendCommandAndGetResultExtendedGetTemplate(
                  (byte)CommandCode.CMD_READ_USER,
                  userId,//id 
                  fingerIndex,
                  ExCommandPacketSize,
                  1,//flag
                  null,
                  false,
                  out exModePacketSize,2);
        }

        /// <summary>
        /// Downloads the whole template database; the first 13 bytes of the reply are the status,
        /// the next 13 carry packet count, packet index and total size, and data starts at offset
        /// 26.
        /// </summary>
        public SensorRecord ReadTemplateDataBase(out byte[] result)
        {
            result = new byte[0];
            string command = "A2" +
                this.Format(0) + this.Format(0) + this.FormatFlag(0);

            byte[] buffer = ZkSensorRecord.Parse2(this._connection.SendCommandAndGetResult(command));
            byte[] recordPacket = new byte[SensorPacketSize];
            byte[] dataSectionPacket = new byte[SensorPacketSize];

            Array.Copy(buffer, 0, recordPacket, 0, SensorPacketSize);
            ZkSensorRecord zkResult = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(recordPacket));

            if (zkResult.ScanStateZk == ScanStateZk.Success)
            {
                Array.Copy(buffer, SensorPacketSize, dataSectionPacket, 0, SensorPacketSize);
                ZkSensorRecord dataSectionRecordPacket = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(dataSectionPacket));
                long packetsCount = dataSectionRecordPacket.ParamFirstHalf;
                long packetIndex = dataSectionRecordPacket.ParamSecondHalf;
                long templateDatabaseSize = dataSectionRecordPacket.Size;

                byte[] remainData = new byte[buffer.Length - 26];
                if (buffer.Length > 26)
                {
                    Array.Copy(buffer, 26, remainData, 0, buffer.Length - 26);
                }
                result = remainData;
                // Interactive Mode
                for (int i = 1; i < packetsCount; i++)
                {
                    byte[] temDataArr;
                    string cheksum = this._connection.GetResult(out temDataArr);
                    while (!string.IsNullOrEmpty(cheksum))
                    {
                        Array.Resize(ref remainData, remainData.Length + temDataArr.Length);
                        Array.Copy(temDataArr, 0, remainData, remainData.Length - temDataArr.Length, temDataArr.Length);
                        cheksum = this._connection.GetResult(out temDataArr);
                    }
                }
                result = remainData;
            }
            return zkResult.ConvertToSensorRecord();
        }

        /// <summary>
        /// Sends the template database delete and reports true only on Success; DeleteDb sends the
        /// same command but returns the full record.
        /// </summary>
        public bool DeleteDatabase()
        {

            string command = Convert.ToString((int)CommandCode.CMD_TEMPLATEDATABASE_DEL, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;

            if (state == ScanState.Success)
                return true;
            return false;

        }

        public bool WriteTemplateDb(byte[] dataBaseFile)
        {
            return false;
        }

        /// <summary>
        /// The storage file requests below each send one command and return true only when the
        /// reply maps to Success.
        /// </summary>
        public bool UploadUserStorageFile()
        {

            string command = Convert.ToString((int)CommandCode.CMD_USD_USER_REQ, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;

            if (state == ScanState.Success)
                return true;
            return false;

        }
        public bool DownloadTemplateStorageFile()
        {

            string command = Convert.ToString((int)CommandCode.CMD_USD_FTMPL_REQ, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;

            if (state == ScanState.Success)
                return true;
            return false;

        }

        public bool DownloadUserStorageFile()
        {

            string command = Convert.ToString((int)CommandCode.CMD_USD_FUSER_REQ, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            ScanState state = ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord().ScanState;

            if (state == ScanState.Success)
                return true;
            return false;

        }
        public SensorRecord DeleteDb()
        {

            string command = Convert.ToString((int)CommandCode.CMD_TEMPLATEDATABASE_DEL, 16) +
                this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);

            return ZkSensorRecord.Parse(
                this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();

        }
        /// <summary>
        /// Captures an image through the chunked image reader with a single attempt.
        /// </summary>
        private byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int exModePacketSize;

            return this.SendCommandAndGetResultExtendedScanImage(
                   (byte)CommandCode.CMD_CAPTURE_BIODATA,
                   maxPacketSize,
                   0,
                   progressBar,
                   false,
                   out exModePacketSize,
                   1
               );
        }
        #endregion
        #region Misc
        /// <summary>
        /// Sends the exit command and ignores any failure, so the link is always closed in the
        /// finally block; the flag passed to Disconnect is true for every connection that is not
        /// serial.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                string command = Convert.ToString((int)CommandCode.CMD_ExitDevice, 16) +
                    this.FormatID(0) + this.FormatID(0) + this.FormatFlag(0);
                ZkSensorRecord.Parse(
                    this._connection.SendCommandAndGetResult(command, SensorPacketSize)).ConvertToSensorRecord();
            }
            catch (Exception)
            {

            }
            finally
            {
                this._connection.Disconnect(!(((object)_connection) is SerialConnection));
            }
        }


        /// <summary>
        /// Reads a bulk result that the module streams as checksummed packets and returns all
        /// payload bytes in one array, or null when the module reports nothing to send.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // The requested packet size is replaced by 512 whatever the caller passes, and a
            // retryCount of 0 means the connection's RetryCount.
            maxPacketSize = 512;
            if (retryCount == 0)
            {
                retryCount = this.RetryCount;
            }

            string cmd = Convert.ToString(command, 16) +
                this.FormatID(maxPacketSize) + this.FormatID(0) + this.FormatFlag(0);
            // The version decides the field order, so it is loaded here if Prepare has not filled
            // it yet.
            if (string.IsNullOrEmpty(this._firmwareVer))
            {
                this.Prepare();
            }
            // For firmware "V947" the packet size goes in the second field instead of the first.
            if (this._firmwareVer == "V947")
            {
                cmd = Convert.ToString(command, 16) +
                    this.FormatID(0) + this.FormatID(maxPacketSize) + this.FormatFlag(0);
            }
            int i = 0;
            bool flag2 = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;
            // The 2000 ms read timeout stays set on the shared connection after this method
            // returns.
            this._connection.ReadTimeout = 2000;
            int defaultReadInCompleteTimeOut = this._connection.ReadInCompleteTimeOut;

            while (true)
            {
                try
                {
                    string temp = this._connection.SendCommandAndGetResult(cmd, SensorPacketSize);
                    ZkSensorRecord result = ZkSensorRecord.Parse(temp);

                    // In the first reply Param is the total byte count; it sizes completeData and
                    // tells the loop when no further packet header is expected.
                    long count = result.Param;
                    if (result.ScanStateZk == ScanStateZk.Success)
                    {
                        if (result.Param == 0L)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] completeData =
                            new byte[result.Param];
                        int completeDataIndex = 0;

                        int packetCounter = 0;
                        try
                        {
                            byte[] temDataArr;
                            byte[] singlePacketData = new byte[0];
                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);

                            if (string.IsNullOrEmpty(temp))
                            {
                                temp = this._connection.GetResult(SensorPacketSize);
                            }
                            // The second record gives the packet count in Param and, in its first
                            // parameter half, the length of the next packet including its 4
                            // checksum bytes.
                            result = ZkSensorRecord.Parse(temp);
                            int totalPacketCount =
                              Convert.ToInt32(result.Param);
                            if (flag2 && progressBar != null)
                            {
                                progressBar.Maximum = totalPacketCount;
                                flag2 = false;
                            }

                            while (true)
                            {
                                // Once every announced packet is in, leftover input is discarded
                                // before returning.
                                if (packetCounter == totalPacketCount)
                                {
                                    this._connection.ClearInputBuffer();
                                    break;
                                }

                                defaultReadInCompleteTimeOut = 0;
                                int receivedBytes = 0;
                                int timeoutCnt = 0;
                                temDataArr = new byte[(int)result.ParamFirstHalf];
                                // A packet is collected from fragments until its announced length
                                // is reached or nine reads return null.
                                while (receivedBytes < result.ParamFirstHalf)
                                {
                                    if (timeoutCnt > 8)
                                    {
                                        break;
                                    }
                                    byte[] packetPart;
                                    this._connection.GetResult(out packetPart, 50);
                                    if (packetPart == null)
                                    {
                                        timeoutCnt++;
                                    }
                                    else
                                    {
                                        if (packetPart.Length != 0)
                                        {
                                            Array.Copy(packetPart, 0, temDataArr, receivedBytes,
                                                (int)result.ParamFirstHalf > packetPart.Length + receivedBytes ? packetPart.Length : (int)result.ParamFirstHalf - receivedBytes);
                                        }
                                        receivedBytes += packetPart.Length;
                                    }
                                }
                                this._connection.ReadInCompleteTimeOut = defaultReadInCompleteTimeOut;

                                string finalCmdState;

                                if (temDataArr.Length != 0)
                                {
                                    // The last 4 bytes are the checksum, read little-endian and
                                    // compared with the unsigned sum of the payload bytes; for
                                    // payload {1, 2, 3} it must be {6, 0, 0, 0}.
                                    singlePacketData = new byte[temDataArr.Length - 4];
                                    Array.Copy(temDataArr, 0, singlePacketData, 0, temDataArr.Length - 4);
                                    uint checksumReceived = 1;
                                    uint calculatedChecksum = 2;
                                    byte[] checksumValue = new byte[4];
                                    Array.Copy(temDataArr, temDataArr.Length - 4, checksumValue, 0, 4);

                                    if (checksumValue.Length == 4)//Checksum Checking
                                    {
                                        checksumReceived = (uint)((int)(checksumValue[0]) | (int)(checksumValue[1]) << 8 | (int)(checksumValue[2]) << 16 | (int)(checksumValue[3] << 24));
                                        calculatedChecksum = 0;
                                        for (int j = 0; j < singlePacketData.Length; j++)
                                        {
                                            calculatedChecksum = calculatedChecksum + (uint)singlePacketData[j];
                                        }

                                    }
                                    packetCounter++;

                                    if (progressBar != null)
                                    {
                                        progressBar.Value = packetCounter;
                                    }

                                    // A checksum mismatch or a cancel request selects the "82"
                                    // answer, while a good packet gets "83"; a cancel then throws
                                    // before anything else is sent.
                                    if (checksumReceived != calculatedChecksum || this._operationCanceled)
                                    {
                                        finalCmdState = "82";//CMD_DATA;
                                    }
                                    else
                                    {
                                        finalCmdState = "83";//CMD_OK
                                    }
                                }
                                else
                                {
                                    finalCmdState = "82";//CMD_DATA;
                                }

                                if (this._operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }

                                Array.Copy(singlePacketData, 0, completeData, completeDataIndex, singlePacketData.Length);
                                completeDataIndex += (singlePacketData.Length);
                                cmd = Convert.ToString(command, 16) +
                                    this.FormatID(0).Substring(0, 4) + this.FormatID(0).Substring(0, 4) +
                                     this.FormatID(0) + finalCmdState;
                                this._connection.SendCommand(cmd);
                                Thread.Sleep(50);
                                // A new header is read only while bytes are still expected, for
                                // example after one 512-byte payload of a 1000-byte result; waits
                                // grow through 1 s and 2 s, and a header with a zero length is
                                // read again after 0.5, 1 and 1.5 s pauses.
                                if (completeDataIndex < count)
                                {
                                    temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                    if (string.IsNullOrEmpty(temp))
                                    {
                                        Thread.Sleep(1000);
                                        temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        if (string.IsNullOrEmpty(temp))
                                        {
                                            Thread.Sleep(2000);
                                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        }

                                    }
                                    result = ZkSensorRecord.Parse(temp);


                                    if (result.ParamFirstHalf == 0)
                                    {
                                        Thread.Sleep(500);
                                        temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        result = ZkSensorRecord.Parse(temp);
                                        if (result.ParamFirstHalf == 0)
                                        {
                                            Thread.Sleep(1000);
                                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                            result = ZkSensorRecord.Parse(temp);
                                            Thread.Sleep(1500);
                                            if (result.ParamFirstHalf == 0)
                                            {
                                                temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                                result = ZkSensorRecord.Parse(temp);
                                            }
                                        }
                                    }
                                }
                                // A bad checksum shows a message box, copies the packet to the
                                // clipboard as hex and throws; the rethrow below reaches the outer
                                // catch, which clears the input and resends the whole request
                                // while attempts remain.
                                if (finalCmdState == "82")//CMD_DATA
                                {
                                    MessageBox.Show("CRC Error");
                                    try
                                    {
                                        Clipboard.SetText("CRC Error" + Environment.NewLine + BitConverter.ToString(temDataArr));
                                    }
                                    catch { }
                                    throw new InvalidRecordException(string.Empty);
                                }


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
                        catch (Exception ex)
                        {
                            // Below the retry limit the error is not rethrown, so execution goes
                            // on to return completeData with only the bytes copied so far.
                            i++;
                            if (i >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        finally
                        {
                            this._connection.ReadInCompleteTimeOut = defaultReadInCompleteTimeOut;
                        }
                        return completeData;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Any failure other than a cancel clears the input buffer and restarts from
                    // the first command; after retryCount attempts it throws
                    // InvalidDataInRecordException.
                    i++;
                    if (i < retryCount)
                    {
                        this._connection.ClearInputBuffer();
                        continue;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Reads one user's template as checksummed packets; a negative fingerIndex is sent as 0
        /// with flag 0, any other index with flag 1.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 512;
            if (retryCount == 0)
            {
                retryCount = this.RetryCount;
            }

            string cmd = Convert.ToString(command, 16) +
                this.FormatID(userId).Substring(0, 4) +
                this.FormatID(fingerIndex < 0 ? 0 : fingerIndex).Substring(0, 4) +
                this.FormatID(0) + this.FormatFlag(fingerIndex<0?0:1);
            int i = 0;
            bool flag2 = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;
            byte[] exData = new byte[0];

            // The 5000 ms read timeout stays on the shared connection; only the partial-read
            // timeout is restored in finally.
            this._connection.ReadTimeout = 5000;
            int defaultReadInCompleteTimeOut = this._connection.ReadInCompleteTimeOut;

            while (true)
            {
                try
                {
                    #region			Operation

                    this._connection.SendCommand(cmd);//0x89

                    // The first reply gets two extra reads 500 ms apart if it comes back empty.
                    string temp = this._connection.GetResult(SensorPacketSize);
                    if (string.IsNullOrEmpty(temp))
                    {
                        Thread.Sleep(500);
                        temp = this._connection.GetResult(SensorPacketSize);
                        if (string.IsNullOrEmpty(temp))
                        {
                            Thread.Sleep(500);
                            temp = this._connection.GetResult(SensorPacketSize);
                        }
                    }
                    ZkSensorRecord result = ZkSensorRecord.Parse(temp);//CMD_PREPARE_DATA


                    if (result.ScanStateZk == ScanStateZk.Success)//0
                    {
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        int count = 0;
                        int exDataIndex = 0;
                        byte[] outerData = new byte[0];

                        try
                        {

                            //We Are Calulating that size because of the size that we get from device is not clean its contain two peice of 2 byte data
                            //First parameter of the result represent packets count and the second one is each packet size
                            //So we calculate the packet acual size and multiplay it by the first number to get complete data packet size
                            if (CalculateDataSizeInExMode)
                            {
                                //Second 16 bit of result.Size represent number of packet sent and each packet exact size
                                //First 15 bit represent number of packet and the last 15 bit represent the each packet size
                                ExModePacketSize = ((int)result.Size) & 0xFFFF;
                                // In size-from-header mode the low 16 bits of Size are the packet
                                // length and the bits above are the packet count, so 0x00030200
                                // gives 3 × 512 = 1536 bytes.
                                exData = new byte[(result.Size >> 16) * ExModePacketSize];
                            }
                            else
                            {
                                exData = new byte[result.Param];
                            }

                            byte[] temDataArr;
                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                            if (string.IsNullOrEmpty(temp))
                            {//verify zero length if any problem accurd secend time we send get data com
                                temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                            }
                            result = ZkSensorRecord.Parse(temp);
                            if (flag2 && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(result.Param);
                                flag2 = false;
                            }
                            int totalPacketCount =
                              Convert.ToInt32(result.Param);

                            int packetSize =
                              Convert.ToInt32(result.Size);
                            string finalCmdState = "83";
                            while (true)
                            {
                                #region break scop
                                // The loop ends when the announced packets have arrived or the
                                // buffer is full; remaining input such as user packets is then
                                // dropped.
                                if (count >= totalPacketCount || exDataIndex >= exData.Length)  //count->packet numbers  exData->total size of incomming data in byte
                                {
                                    this._connection.ClearInputBuffer(false); //removing other extra packets =>User Packets

                                    break;
                                }
                                #endregion

                                int i2 = 0;
                                int timeoutCnt = 0;
                                temDataArr = new byte[result.ParamFirstHalf];

                                while (i2 < result.ParamFirstHalf)
                                {
                                    byte[] packetPart;
                                    // Fragments are read until the packet length is reached or
                                    // more than ten reads return null; a short packet is then
                                    // trimmed to what arrived.
                                    this._connection.GetResult(out packetPart, 10); //ParamFirstHalf is the size of packet
                                    if (packetPart != null)
                                    {
                                        if (packetPart.Length != 0)
                                        {
                                            Array.Copy(packetPart, 0, temDataArr, i2, packetPart.Length);
                                        }
                                        i2 += packetPart.Length;
                                    }
                                    else
                                    {
                                        timeoutCnt++;
                                    }
                                    if (timeoutCnt > 10)
                                    {
                                        break;
                                    }
                                }
                                if (i2 != temDataArr.Length)
                                {
                                    Array.Resize(ref temDataArr, i2);
                                }

                                this._connection.ReadInCompleteTimeOut = defaultReadInCompleteTimeOut;


                                if (temDataArr.Length != 0)
                                {
                                    outerData = new byte[temDataArr.Length - 4];

                                    Array.Copy(temDataArr, 0, outerData, 0, temDataArr.Length - 4);//Actual data section
                                    uint checksumReceived = 1;
                                    uint calculatedChecksum = 2;
                                    byte[] checksumValue = new byte[4];
                                    Array.Copy(temDataArr, temDataArr.Length - 4, checksumValue, 0, 4);
                                    if (checksumValue.Length == 4)//Checksum Checking
                                    {
                                        checksumReceived = (uint)((int)(checksumValue[0]) | (int)(checksumValue[1]) << 8 | (int)(checksumValue[2]) << 16 | (int)(checksumValue[3] << 24));
                                        calculatedChecksum = 0;
                                        for (int j = 0; j < outerData.Length; j++)
                                        {
                                            calculatedChecksum = calculatedChecksum + (uint)outerData[j];
                                        }

                                    }
                                    count++;
                                    if (progressBar != null)
                                    {
                                        progressBar.Value = count;
                                    }

                                    if (checksumReceived != calculatedChecksum || this._operationCanceled)
                                    {
                                        finalCmdState = "82";//CMD_DATA;
                                    }
                                    else
                                    {
                                        finalCmdState = "83";//CMD_OK
                                    }
                                }
                                else
                                {
                                    finalCmdState = "82";//CMD_DATA;
                                }

                                if (this._operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }
                                // Only packets whose checksum matched are copied into the result.
                                if (finalCmdState != "82")
                                {
                                    Array.Copy(outerData, 0, exData, exDataIndex, outerData.Length);
                                    exDataIndex += (outerData.Length);
                                }
                                outerData = new byte[0];
                                if (progressBar != null)
                                {
                                    progressBar.Value = count;
                                }
                                #region Responding to the Sensor with a post command
                                // While packets remain, the acknowledgement is followed by reading
                                // the next header with the same escalating waits as the general
                                // reader; after the last packet only the acknowledgement is sent.
                                if (count < totalPacketCount)
                                {
                                    cmd = Convert.ToString(command, 16) +
                                        this.FormatID(1).Substring(0, 4) + this.FormatID(0).Substring(0, 4) +
                                         this.FormatID(0) + finalCmdState;
                                    this._connection.SendCommand(cmd);
                                    temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                    if (string.IsNullOrEmpty(temp))
                                    {
                                        Thread.Sleep(1000);
                                        temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        if (string.IsNullOrEmpty(temp))
                                        {
                                            Thread.Sleep(2000);
                                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        }

                                    }
                                    result = ZkSensorRecord.Parse(temp);


                                    if (result.ParamFirstHalf == 0)
                                    {
                                        Thread.Sleep(500);
                                        temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                        result = ZkSensorRecord.Parse(temp);
                                        if (result.ParamFirstHalf == 0)
                                        {
                                            Thread.Sleep(1000);
                                            temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                            result = ZkSensorRecord.Parse(temp);
                                            Thread.Sleep(1500);
                                            if (result.ParamFirstHalf == 0)
                                            {
                                                temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                                result = ZkSensorRecord.Parse(temp);
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    cmd = Convert.ToString(command, 16) +
                                        this.FormatID(1).Substring(0, 4) + this.FormatID(0).Substring(0, 4) +
                                         this.FormatID(0) + finalCmdState;

                                    this._connection.SendCommand(cmd);
                                }
                                #endregion

                                // A bad packet shows a message box and throws; the outer catch
                                // treats that like any other failure and resends the request while
                                // attempts remain.
                                if (finalCmdState == "82")
                                {
                                    MessageBox.Show("CRC Error");
                                    throw new InvalidRecordException(string.Empty);
                                }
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
                        catch (Exception ex)
                        {
                            throw new InvalidDataInRecordException("");
                        }
                        return exData;
                    }
                    else
                    {
                        // Not_Found means there is no such template and gives null; any other
                        // state throws, which the outer catch retries.
                        if (result.ScanStateZk == ScanStateZk.Not_Found)
                        {
                            return null;
                        }

                        throw new InvalidDataInRecordException("");
                    }

                    #endregion
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Each failed attempt clears the input buffer, ignoring errors from that, and
                    // resends from the first command until retryCount is used up.
                    i++;
                    if (i < retryCount)
                    {
                        try
                        {
                            this._connection.ClearInputBuffer(false);
                        }
                        catch
                        {
                        }
                        continue;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }

                }
                finally
                {
                    this._connection.ReadInCompleteTimeOut = defaultReadInCompleteTimeOut;
                }
            }
        }

        /// <summary>
        /// Captures an image streamed in packets and returns the concatenated pixel data; the
        /// requested packet size is replaced by 2048 in the first field.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedScanImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0)
            {
                retryCount = this.RetryCount;
            }

            string cmd = Convert.ToString(command, 16) +
                this.FormatID(maxPacketSize) + this.FormatID(0) + this.FormatFlag(0);
            int i = 0;
            bool flag2 = true;
            this._operationCanceled = false;
            ExModePacketSize = 0;
            this._connection.ReadTimeout = 2000;

            while (true)
            {
                try
                {
                    string temp = this._connection.SendCommandAndGetResult(cmd, SensorPacketSize);
                    ZkSensorRecord result = ZkSensorRecord.Parse(temp);

                    if (result.ScanStateZk == ScanStateZk.Success)
                    {
                        if (result.Param == 0L)
                        {
                            return null;
                        }
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        byte[] exData =
                            new byte[0];
                        int exDataIndex = 0;


                        int packetIndex = 0;
                        try
                        {
                            byte[] temDataArr;
                            byte[] singleData = new byte[0];
                            // The packet count is read from a reply obtained without a size limit.
                            temp = this._connection.GetResult(out temDataArr);
                            result = ZkSensorRecord.Parse(temp);
                            int cnt1 =
                              Convert.ToInt32(result.Param);
                            if (flag2 && progressBar != null)
                            {
                                progressBar.Maximum = cnt1;
                                flag2 = false;
                            }

                            while (true)
                            {
                                // Each round reads a status record, waits 1.5 s, discards a second
                                // 13-byte read and then takes the packet data; at least 1.5 s per
                                // packet, so 40 packets need over a minute.
                                temp = this._connection.GetResult(out temDataArr, SensorPacketSize);
                                if (result != null && temDataArr.Length != 0)
                                {
                                    result = ZkSensorRecord.Parse(temp);
                                }
                                Thread.Sleep(1500);
                                this._connection.GetResult(out temDataArr, SensorPacketSize);
                                this._connection.GetResult(out temDataArr);

                                string finalCmdState;

                                if (temDataArr.Length != 0)
                                {
                                    // The trailing 4 checksum bytes are cut off and the rest is
                                    // appended; the checksum itself is not compared here.
                                    Array.Resize(ref singleData, singleData.Length + ((temDataArr.Length)) - 4);
                                    Array.Copy(temDataArr, 0, singleData, singleData.Length - (temDataArr.Length - 4), temDataArr.Length - 4);

                                    byte[] checksumValue = new byte[4];
                                    Array.Copy(temDataArr, temDataArr.Length - 4, checksumValue, 0, 4);

                                    finalCmdState = "83";//CMD_OK
                                    packetIndex++;
                                }
                                else
                                {
                                    finalCmdState = "82";//CMD_DATA;
                                }

                                if (this._operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }

                                Array.Resize(ref exData, exData.Length + singleData.Length);
                                Array.Copy(singleData, 0, exData, exDataIndex, singleData.Length);
                                exDataIndex += (singleData.Length);
                                singleData = new byte[0];
                                // The success reply is sent once every announced packet has
                                // arrived.
                                if (packetIndex == cnt1)
                                {
                                    cmd = Convert.ToString(command, 16) +
                                        this.FormatID(0).Substring(0, 4) + this.FormatID(0).Substring(0, 4) +
                                         this.FormatID(0) + "61"/*CMD_IMAGE_SUCCEED*/;

                                    this._connection.SendCommand(cmd);
                                    break;
                                }
                                // An empty data read throws, which the outer catch retries by
                                // clearing input and resending the capture command.
                                if (finalCmdState == "82")//CMD_DATA
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                // Intermediate packets are acknowledged with the packet count and
                                // the number of packets received so far.
                                cmd = Convert.ToString(command, 16) +
                                    this.FormatID(cnt1).Substring(0, 4) + this.FormatID(packetIndex).Substring(0, 4) +
                                     this.FormatID(0) + finalCmdState;

                                this._connection.SendCommand(cmd);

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
                        catch (Exception ex)
                        {
                            // Below the retry limit execution goes on to return exData with
                            // whatever data has been collected.
                            i++;
                            if (i >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        return exData;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    i++;
                    if (i < retryCount)
                    {
                        this._connection.ClearInputBuffer();
                        continue;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Tries template slots 1 to 10 for the user with command 89 and collects each template
        /// found, keyed by slot number; the returned record is the one from slot 10.
        /// </summary>
        public SensorRecord SetUserAllTemplates(long userId, out Dictionary<int, byte[]> temlateList)
        {
            temlateList = new Dictionary<int, byte[]>();

            ZkSensorRecord result = new ZkSensorRecord();
            for (int i = 1; i < 11; i++)
            {
                string command = "89" +
               FormatID(Convert.ToInt32(userId)).Substring(0, 4) +
               this.Format(i).Substring(0, 4) +
               this.FormatID(0) + this.FormatFlag(1);
                result = ZkSensorRecord.Parse(this._connection.SendCommandAndGetResult(command, 2048));
                byte[] temData;

                // Status records that are neither Success nor Not_Found are read past until one of
                // those arrives or the link returns nothing.
                while (result.ScanStateZk != ScanStateZk.Success &&
                    result.ScanStateZk != ScanStateZk.Not_Found)
                {
                    string temp = this._connection.GetResult(out temData, 2048);
                    if (string.IsNullOrEmpty(temp))
                        break;
                    result = ZkSensorRecord.Parse(temp);
                }

                if (result.ScanStateZk == ScanStateZk.Success)
                {
                    ZkSensorRecord result2 =
                        ZkSensorRecord.Parse(this._connection.GetResult(out temData, 2048));
                    // A second record with a Size of 0 means the slot has no data to read.
                    if (result2 != null && result2.Size != 0)// 0
                    {
                        byte[] exData = new byte[result.Param];
                        string temp = this._connection.GetResult(out temData);

                        //CMD_USER_WRQ Process
                        while (!string.IsNullOrEmpty(temp))
                        {//packet n+1/n
                            // Only chunks longer than a status record are kept, cut or padded to
                            // the length in the first reply's Param; Dictionary.Add throws if a
                            // second such chunk arrives for the same slot.
                            if (temData.Length > SensorPacketSize)
                            {
                                System.Array.Resize<byte>(ref temData, (int)result.Param);//Packet Size
                                temlateList.Add(i, temData);
                            }

                            temp = this._connection.GetResult(out temData);
                            System.Threading.Thread.Sleep(10);
                        } // user copied.
                          //exit command 89010000000000000083
                        this._connection.SendCommand("89010000000000000083");
                        System.Threading.Thread.Sleep(10);

                    }

                }


            }

            return result.ConvertToSensorRecord();
        }

        /// <summary>
        /// Drops pending input through the connection's ClearInputBuffer(false).
        /// </summary>
        public void ClearBuffer()
        {
            this._connection.ClearInputBuffer(false);
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// We calculate the checksum of given data and concat the result to the end of the data.
        /// </summary>
        /// <param name="inputArray">The input data.</param>
        /// <returns>A byte array containing original data and checksum bytes along.</returns>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            int checksum = 0;
            for (int i = 0; i < inputArray.Length; i++)
            {
                checksum += inputArray[i];
            }
            byte[] temp = BitConverter.GetBytes(checksum);
            Array.Resize(ref inputArray, inputArray.Length + 4);

            Array.Copy(temp, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;

        }
        #endregion

        /// <summary>
        /// Uploads firmware in packets of 508 payload bytes plus a 4-byte checksum, announcing the
        /// total length first and stopping at the first answer that is neither Data_Ok nor Success.
        /// </summary>
        public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar)
        {
            int maxTryCount = 0;
            int tryCount = 1;

            // The announcement carries the length as the hex of its BitConverter bytes, low byte
            // first.
            string temp = "72" +
          BitConverter.ToString(BitConverter.GetBytes(firmWareData.Length)).Replace("-", "") +
          "0000000000";
            int packetSize = 512;
            int realPacketSize = packetSize - 4;
            string exlResult = base._connection.SendCommandAndGetResult(temp, SensorPacketSize);
            SensorSilkId sensorSilkId = this;
            ZkSensorRecord result = ZkSensorRecord.Parse(exlResult);
            if (result.ScanStateZk == ScanStateZk.Success)
            {
                int index = 0;
                int packetNumber = 0;
                // Rounds up: 100000 bytes give 196 full packets of 508 plus one of 432, 197 in
                // all.
                int totalPacket = firmWareData.Length /realPacketSize + ((firmWareData.Length % realPacketSize) > 0 ? 1 : 0);
                // The progress bar is updated through Invoke when called off its UI thread.
                if (progressBar != null)
                {
                    if (progressBar.InvokeRequired)
                    {
                        progressBar.Invoke((MethodInvoker)delegate {
                            progressBar.Maximum = totalPacket;
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        });
                    }
                    else
                    {
                        progressBar.Maximum = totalPacket;
                        progressBar.Value = 0;
                        progressBar.Minimum = 0;
                    }
                }
                while (index < firmWareData.Length)
                {
                    try
                    {
                        if (progressBar != null)
                        {
                            if (!progressBar.InvokeRequired)
                            {
                                progressBar.Value = packetNumber;
                                progressBar.Refresh();
                            }
                            else
                            {
                                progressBar.Invoke((MethodInvoker)delegate
                                {
                                    progressBar.Value = packetNumber;
                                    progressBar.Refresh();
                                });
                            }
                        }


                        byte[] data = new byte[realPacketSize];
                        Array.Copy(firmWareData, index, data, 0, realPacketSize);
                        // Each packet header holds the packet number, the total and the packet
                        // length including the checksum.
                        temp = "72" +
                        this.FormatID(packetNumber).Substring(0, 4) + this.FormatID(totalPacket).Substring(0, 4) +
                            this.FormatID(packetSize)+ ("00");

                        sensorSilkId._connection.SendCommand(temp);
                        sensorSilkId._connection.SendData(this.CalculateCheckSumAndAttachToArray(data));


                        byte[] tempData;
                        result = null;
                        // The last packet gets an extra 200 ms before its reply is read; after
                        // that up to ten more reads 100 ms apart are tried.
                        if ((index + realPacketSize) >= firmWareData.Length)/*Send for last Packet*/
                        {
                            Thread.Sleep(200);
                        }
                        Thread.Sleep(10);
                        temp = sensorSilkId._connection.GetResult(out tempData);
                        if (string.IsNullOrEmpty(temp))
                        {
                            for (int i = 0; i < 10; i++)
                            {
                                if (!string.IsNullOrEmpty(temp))
                                {
                                    break;
                                }
                                Thread.Sleep(100);
                                temp = sensorSilkId._connection.GetResult(out tempData);
                            }
                        }

                        result = string.IsNullOrEmpty(temp) ? null : ZkSensorRecord.Parse(temp);


                        // A Success reply at any point means the module has finished and the
                        // upload returns true at once.
                        if (result != null && result.ScanStateZk == ScanStateZk.Success)
                        {
                            return true;
                        }

                        // With maxTryCount at 0 and tryCount reset to 0 after each good packet,
                        // the first missing or unexpected reply returns false.
                        if (result == null || result.ScanStateZk != ScanStateZk.Data_Ok)
                        {
                            temp = null;
                            result = null;
                            tryCount++;
                            if (tryCount > maxTryCount)
                            {
                                return false;
                            }

                            continue;
                        }

                        // After Data_Ok for the last packet, the final verdict is awaited for up
                        // to 30 reads 100 ms apart, and only Success returns true.
                        if ((index + realPacketSize) >= firmWareData.Length)
                        {
                            temp = sensorSilkId._connection.GetResult(out tempData);
                            if (string.IsNullOrEmpty(temp))
                            {
                                for (int i = 0; i < 30; i++)
                                {
                                    if (!string.IsNullOrEmpty(temp))
                                    {
                                        break;
                                    }
                                    Thread.Sleep(100);
                                    temp = sensorSilkId._connection.GetResult(out tempData);
                                }
                            }
                            if (progressBar != null)
                            {
                                if (progressBar.InvokeRequired)
                                {
                                    progressBar.Invoke((MethodInvoker)delegate
                                    {
                                        progressBar.Value = progressBar.Maximum;
                                        progressBar.Refresh();
                                    });
                                }
                                else
                                {
                                    progressBar.Value = progressBar.Maximum;
                                    progressBar.Refresh();
                                }
                            }
                            result = string.IsNullOrEmpty(temp) ? null : ZkSensorRecord.Parse(temp);
                            if (result != null && result.ScanStateZk == ScanStateZk.Success)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }


                        packetNumber++;
                        index += realPacketSize;
                        // When less than a full packet remains, the last packet shrinks to the
                        // remainder and its header length adds the 4 checksum bytes, so 432 bytes
                        // give 436.
                        if ((index + realPacketSize) > firmWareData.Length)
                        {
                            realPacketSize = firmWareData.Length - index;
                            packetSize = (firmWareData.Length - index)+4;
                        }
                        tryCount = 0;
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        temp = null;
                        result = null;
                        tryCount++;
                        if (tryCount > maxTryCount)
                        {
                            return false;
                        }

                        sensorSilkId.Disconnect();
                        sensorSilkId.Connect();
                    }
                    catch
                    {

                        temp = null;
                        result = null;
                        tryCount++;
                        if (tryCount > maxTryCount)
                        {
                            return false;
                        }

                        continue;
                    }
                }

                return false;

            }
            else
            {
                return false;
            }
        }

        #region Not supported by this device

        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public override int GetFingerPrintIndex(int userId, byte[] template)
        {
            throw new NotImplementedException();
        }

        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord ResetConfigs()
        {
            throw new NotImplementedException();
        }

        public override bool SetDateTime(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
