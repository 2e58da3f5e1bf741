/*
 * Drives a fingerprint module over a Connection. Each command is three bytes (an opcode, the user
 * id as a byte, and zero), and each reply is read as eight bytes. Byte 3 of the reply must echo
 * the opcode and byte 4 holds the status. Only delete, template upload and template download talk
 * to the device. ApplySettings, DeleteAllUsers, Enable and GetRotateImageMode answer locally, and
 * the overrides in the region at the end throw NotImplementedException. Templates move in 512-byte
 * chunks with sleeps between them. Downloads are checked with FugeProtocol.CalcCrc.
 * GetUserTemplates raises the connection's timeouts and does not put them back.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Enum;

namespace TorleTor
{
    public class FugeSensor : Sensor
    {
        /// <summary>
        /// Builds a fresh connection through ConnectionFactory from the one passed in, makes this
        /// sensor its owner, and copies the read timeouts.
        /// </summary>
        public FugeSensor(Connection connection, ProtocolType protocolType)
        {
            _connection = ConnectionFactory.CreateConnection(connection);
            _connection.Owner = this;
            _connection.ReadTimeout = connection.ReadTimeout;
            // An incomplete-read timeout of 100 or less is replaced by 1. For example, 80 becomes
            // 1, while 250 is kept.
            _connection.ReadInCompleteTimeOut = connection.ReadInCompleteTimeOut > 100? connection.ReadInCompleteTimeOut: 1;
            SetProtocol(protocolType, 1);
        }

        public List<int> TableMap { get; set; }

        /// <summary>
        /// There are no settings to push to this module, so the override does nothing.
        /// </summary>
        public override void ApplySettings()
        {
        }

        /// <summary>
        /// Sends opcode 0x54 and reports Scan_Success only when the reply echoes 0x54 with status
        /// 0x00 or 0x90.
        /// </summary>
        public override SensorRecord DeleteAllTemplates()
        {
            byte[] cmd = new[] { (byte)0x54, (byte)0x00, (byte)0x00 };
            Connection.SendCommand(cmd);
            byte[] data;
            // The reply must hold at least five bytes, because bytes 3 and 4 are indexed below.
            Connection.GetResult(out data, 8);
            return new SensorRecord
                {
                    ScanState =
                        (data[3] == 0x54 && (data[4] == 0x00 || data[4] == 0x90)) ? ScanState.Scan_Success : ScanState.Scan_Fail
                };
        }

        /// <summary>
        /// Reports Success without sending anything to the device.
        /// </summary>
        public override SensorRecord DeleteAllUsers()
        {
            return new SensorRecord { ScanState = ScanState.Success };
        }

        public override SensorRecord DeleteByID(int id)
        {
            // The id is cast to one byte, so only 0 to 255 reach the device unchanged. For
            // example, 256 is sent as 0 and 300 as 44.
            byte[] cmd = new byte[] { (byte)0x73, (byte)id, (byte)0x00 };
            Connection.SendCommand(cmd);
            byte[] data;
            Connection.GetResult(out data, 8);
            return new SensorRecord
                {
                    ScanState =
                        (data[3] == 0x73 && (data[4] == 0x00 || data[4] == 0x90)) ? ScanState.Success : ScanState.Scan_Fail
                };
        }

        /// <summary>
        /// The index is ignored: the whole entry for the id is removed through DeleteByID.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            return DeleteByID(id);
        }

        /// <summary>
        /// Returns Unsupported as a record, whereas the members in the region below throw.
        /// </summary>
        public override SensorRecord Enable()
        {
            return new SensorRecord { ScanState = ScanState.Unsupported };
        }

        /// <summary>
        /// Uploads a CRC-framed template as hex text, waiting timeOut milliseconds after each
        /// chunk. The device's reply decides between Success and Data_Error.
        /// </summary>
        public SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption, int timeOut)
        {
            byte[] cmd = new byte[] { (byte)0x78, (byte)id, (byte)0x00 };
            Connection.SendCommand(cmd);
            var len = template.Length;
            // The frame is 3 prefix bytes, 2 length bytes, the template and 1 CRC byte, so len + 6
            // in total. For example, a 498-byte template gives a 504-byte frame.
            var templateData = new byte[len + 6];
            templateData[0] = 0x6C;
            templateData[1] = 0x63;
            templateData[2] = 0x62;

            // The length goes in as the two bytes BitConverter gives for a 16-bit value, so a
            // template longer than 32767 bytes does not fit this field.
            templateData[3] = BitConverter.GetBytes((short)len)[0];
            templateData[4] = BitConverter.GetBytes((short)len)[1];

            Array.Copy(template, 0, templateData, 5, len);
            // CalcCrc runs over the whole frame while its last byte is still zero, and the result
            // is then stored in that byte. GetUserTemplates rebuilds its frame the same way before
            // checking.
            templateData[templateData.Length - 1] = FugeProtocol.CalcCrc(templateData);

            // Splits the frame into 512-byte chunks with a shorter last one. For example, a
            // 1200-byte frame goes out as 512, 512 and 176 bytes.
            for (var offset = 0; offset < templateData.Length; offset += 512)
            {
                var data = new byte[512];
                if (templateData.Length - offset < 512)
                    data = new byte[templateData.Length - offset];


                Array.Copy(templateData, offset, data, 0, data.Length);
                // Each chunk is sent as uppercase hex without the dashes of BitConverter.ToString,
                // so 512 bytes become 1024 characters. It bypasses the connection's usual header
                // and encoding.
                Connection.SendCommandWithoutHeaderAndEncoding(BitConverter.ToString(data).Replace("-", ""));
                Thread.Sleep(timeOut);
            }


            // Waits another half second after the last chunk before reading the eight-byte reply.
            Thread.Sleep(500);

            byte[] responseData;
            Connection.GetResult(out responseData, 8);
            // Accepts only status 0x00 with the 0x78 echo. Unlike the delete calls, 0x90 is not
            // taken as success here.
            if (responseData != null && responseData[3] == 0x78 && responseData[4] == 0x00)
                return new SensorRecord { ScanState = ScanState.Success };

            return new SensorRecord { ScanState = ScanState.Data_Error };
        }

        /// <summary>
        /// Uses the same 0x78 command, but the frame has no prefix and no CRC. The raw bytes go out
        /// through SendCommand with fixed 200 ms gaps between chunks.
        /// </summary>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            byte[] cmd = new byte[] { (byte)0x78, (byte)id, (byte)0x00 };
            Connection.SendCommand(cmd);

            // build Template Data
            var len = template.Length;
            // The frame is len + 3 bytes: the length at 0 and 1, byte 2 left at zero, and the
            // template from offset 3. For example, a 300-byte template gives a 303-byte frame.
            var templateData = new byte[len + 3];
            templateData[0] = BitConverter.GetBytes((short)len)[0];
            templateData[1] = BitConverter.GetBytes((short)len)[1];

            Array.Copy(template, 0, templateData, 3, len);

            for (var offset = 0; offset < templateData.Length; offset += 512)
            {
                var data = new byte[512];
                if (templateData.Length - offset < 512)
                    data = new byte[templateData.Length - offset];

                Array.Copy(templateData, offset, data, 0, data.Length);
                Connection.SendCommand(data);
                Thread.Sleep(200);
            }
            Thread.Sleep(500);

            byte[] responseData;
            Connection.GetResult(out responseData, 8);
            // A good reply is reported as Data_Ok here, not Success as in the timed overload.
            if (responseData != null && responseData[3] == 0x78 && responseData[4] == 0x00)
                return new SensorRecord { ScanState = ScanState.Data_Ok };

            return new SensorRecord { ScanState = ScanState.Data_Error };
        }

        public override RotateImageMode GetRotateImageMode()
        {
            // A fixed answer; the device is not asked.
            return RotateImageMode.UprightImage;
        }

        /// <summary>
        /// Returns only the user's first template; the module keeps one a user.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            // Yields null when the download fails, because GetUserTemplates returns null rather
            // than an empty list in that case.
            return GetUserTemplates(id)?[0];
        }

        /// <summary>
        /// Requests the template with opcode 0x77 and waits for an eight-byte header. It then reads
        /// a 3-byte type, a 2-byte size and size + 1 bytes (the template plus its CRC). The result
        /// is a one-item list, or null on any failure.
        /// </summary>
        public override List<byte[]> GetUserTemplates(int id)
        {
            byte[] cmd = new byte[] { (byte)0x77, (byte)id, (byte)0x00 };
            Connection.SendCommand(cmd);

            // Raises the timeouts for the long transfer: 15 s on the connection, 15 s on a TCP
            // socket or 5 s on a serial port. These values are not restored afterwards.
            Connection.ReadTimeout = 15000;
            if (Connection is TCPIPConnection)
                (Connection as TCPIPConnection).Socket.ReceiveTimeout = 15000;
            else
                (Connection as SerialConnection).Socket.ReadTimeout = 5000;

            // The incomplete-read wait drops to 50 and stays there after this method returns.
            Connection.ReadInCompleteTimeOut = 50;

            var responseHeader = new byte[8];
            var x = Connection.Read(responseHeader, 0, 8);
            // If the first read gets nothing, up to ten more reads follow, 200 ms apart, before
            // the header is given up on.
            if (x == 0)
            {
                for (var z = 0; z < 10; z++)
                {
                    x = Connection.Read(responseHeader, 0, 8);
                    if (x != 0)
                        break;
                    Thread.Sleep(200);
                }
            }

            // Continues only when the header echoes 0x77 with status 0x00; any other header
            // returns null.
            if (x > 0 && responseHeader[3] == 0x77 && responseHeader[4] == 0x00)
            {
                // Get Data Info
                var type = new byte[3];
                x = Connection.Read(type, 0, 3);

                var sizeData = new byte[2];
                x = Connection.Read(sizeData, 0, 2);

                // The size is a signed 16-bit value. Raw bytes that read as negative, for example
                // -1, return null.
                var size = BitConverter.ToInt16(sizeData, 0);
                if (size < 0)
                    return null;

                // Rebuilds the upload frame for the CRC check: 3 type bytes, 2 size bytes, the
                // data and a trailing zero byte, so size + 6 in total.
                var template = new byte[size + 6];

                var data = new byte[size + 1];
                var readIndex = 0;
                // Allows (size + 1) / 512 + 10 reads to leave room for short reads. For example,
                // size 1000 gives 1001 / 512 + 10 = 11 attempts.
                for (var index = 0; index < (size + 1) / 512 + 10; index++)
                {
                    var bufferData = new byte[512];
                    x = Connection.Read(bufferData, 0, 512);
                    // Reads of fewer than 10 bytes pause for 200 ms so more data can arrive.
                    if (x < 10)
                        Thread.Sleep(200);

                    if (x > 0)
                    {
                        // The count is clamped, so bytes past size + 1 are dropped instead of
                        // overflowing data.
                        var count = Math.Min(x, data.Length - readIndex);
                        Array.Copy(bufferData, 0, data, readIndex, count);
                        readIndex = readIndex + count;
                    }


                    // Stops once the template and its CRC byte are complete. If all attempts run
                    // out first, the unfilled tail stays zero and the CRC check below decides.
                    if (readIndex >= size + 1)
                        break;
                }

                // The last byte is the device's CRC. The array is then trimmed to the template
                // alone.
                var crc = data[size];
                Array.Resize(ref data, size);

                Array.Copy(type, 0, template, 0, 3);
                Array.Copy(sizeData, 0, template, 3, 2);
                Array.Copy(data, 0, template, 5, size);

                // A checksum mismatch, or data cut short, gives no template.
                if (FugeProtocol.CalcCrc(template) != crc)
                {
                    // Logs how many bytes arrived, which shows whether the transfer ended short.
                    Logger.Log(TraceEventType.Error, "Crc Erorr : " + readIndex);
                    return null;
                }

                // Returns the template bytes without the type, size or CRC.
                return new List<byte[]> { data };
            }

            return null;
        }

        #region Not supported by this device

        /// <summary>
        /// This override and every one after it up to the end of the region throw
        /// NotImplementedException, so callers must not use them with this sensor.
        /// </summary>
        public override SensorRecord CancelCommand()
        {
            throw new NotImplementedException();
        }

        public override SensorRecord DeleteByScan()
        {
            throw new NotImplementedException();
        }

        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord Disable()
        {
            throw new NotImplementedException();
        }

        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            throw new NotImplementedException();
        }

        public override int FindBaudRate()
        {
            throw new NotImplementedException();
        }

        public override int GetAvailableFingerprintTemplatesCount()
        {
            throw new NotImplementedException();
        }

        public override DateTime GetDateTime()
        {
            throw new NotImplementedException();
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            throw new NotImplementedException();
        }

        public override SensorEnrollMode GetEnrollMode()
        {
            throw new NotImplementedException();
        }

        public override int GetEnrolledFingerprintTemplatesCount()
        {
            throw new NotImplementedException();
        }

        public override FastMode GetFastMode()
        {
            throw new NotImplementedException();
        }

        public override byte[] GetFingerPrintImage()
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

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            throw new NotImplementedException();
        }

        public override bool GetFreeScanState()
        {
            throw new NotImplementedException();
        }

        public override ImageFormat GetImageFormat()
        {
            throw new NotImplementedException();
        }

        public override LighteningCondition GetLighteningCondition()
        {
            throw new NotImplementedException();
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            throw new NotImplementedException();
        }

        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public override List<SensorUser> GetUserIDList()
        {
            throw new NotImplementedException();
        }

        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only the two-argument GetUserTemplate and the one-argument GetUserTemplates work. The
        /// ProgressBar and packet-size overloads here throw.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            throw new NotImplementedException();
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            throw new NotImplementedException();
        }

        public override int GetUserTemplatesCount(int id)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord Identify()
        {
            throw new NotImplementedException();
        }

        public override bool IsBusy()
        {
            throw new NotImplementedException();
        }

        public override void Prepare()
        {
            throw new NotImplementedException();
        }

        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            throw new NotImplementedException();
        }

        protected override int ReadParameter(int id)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord ResetConfigs()
        {
            throw new NotImplementedException();
        }

        public override void Restart()
        {
            throw new NotImplementedException();
        }

        public override ScanState SaveSystemParameters()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Image capture is not offered: ScanImage, GetFingerPrintImage and both EnrollByImage
        /// overloads throw.
        /// </summary>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            throw new NotImplementedException();
        }

        public override bool SetBaudRate(int baudRate)
        {
            throw new NotImplementedException();
        }

        public override bool SetDateTime(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetFreeScanState(bool enable)
        {
            throw new NotImplementedException();
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            throw new NotImplementedException();
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            throw new NotImplementedException();
        }

        public override bool SetRotateImageState(bool rotateImage)
        {
            throw new NotImplementedException();
        }

        public override bool SetRotation(int degree)
        {
            throw new NotImplementedException();
        }

        public override bool SetUserInputTimeout(int timeOut)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No matching command is offered, so Verify, VerifybyTemplate and Identify all throw.
        /// </summary>
        public override SensorRecord Verify(int id)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
