/*
 * Runs command-level operations on a time clock over a shared connection that speaks either HDLC
 * framing or a text command protocol. Many methods first call IsHdlcProtocol, then either hand off
 * to an HDLC helper or send text commands and check each reply. The operations are: downloading a
 * record image, uploading a file in 256-byte packets, dumping records backward from the write
 * pointer, reading and writing HdlcParameters values, exchanging PC check records and messages,
 * and sending alarm, reader and in/out schedules and card messages. Some methods change connection
 * timeouts for a while and put them back. Some cache device facts in fields such as _deviceModel
 * and the capture image flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// Briraria clock functionalities
    /// </summary>
    public partial class Clock : Device
    {
        /// <summary>
        /// Fills data with the image stored for a record and returns true only when every packet
        /// arrived whole and passed its check. HDLC devices are handled by model-specific helpers.
        /// Other devices get a text RDML request and packet reads, with retries up to
        /// _connection.RetryCount. Throws for a readPointer of -1 or a null stream. Returns false
        /// without talking to the device when the clock lacks the capture image capability.
        /// </summary>
        public bool GetRecordImage(int readPointer, MemoryStream data)
        {
            Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image");
            if (readPointer == -1)
            {
                throw new ArgumentOutOfRangeException("readPointer");
            }
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // The capability probe runs lazily, once per instance. The flag is cleared before the
            // probe, so even a probe that throws is not repeated; later calls trust
            // _clockHasCaptureImageCapability as it stands.
            if (_mustCheckClockHasCaptureImageCapability)
            {
                _mustCheckClockHasCaptureImageCapability = false;
                CheckClockCaptureImageCapability();
            }
            if (!_clockHasCaptureImageCapability)
            {
                Logger.Log(TraceEventType.Verbose, @"Clock has not Capture Image Capability->Return");
                return false;
            }
            // Rewinds the caller's stream so the HDLC helpers write from the start; the text path
            // also truncates it on each attempt.
            data.Position = 0;
            data.Seek(0, SeekOrigin.Begin);
            if (IsHdlcProtocol())
            {
                // The model string is fetched once and cached in _deviceModel. The ST_SHINE match
                // ignores case because of ToUpper, so a model such as "st_shine" also takes the
                // StShine path.
                if (_deviceModel == string.Empty) _deviceModel = GetModel();
                if (_deviceModel.ToUpper().Contains("ST_SHINE"))
                    return GetHdlcRecordImageStShine(readPointer, data);
                else
                    return GetHdlcRecordImage(readPointer, data);
            }
            else
            {
                // Turns a record index into the device memory address: each record owns 20 units
                // above a base of 20000. For readPointer 5 this gives 5*20+20000 = 20100, sent as
                // "RDML=020100" after zero padding to six digits.
                readPointer = (readPointer * 20) + 20000;
                string sendCommand = "RDML=" + readPointer.ToString().PadLeft(6, '0');
                // Starts as true so that, if RetryCount is zero or every SendCommand fails, the
                // method reports failure.
                bool bHasImageError = true;
                ByteArray iPacketNumber = new ByteArray(0, 0, 0);
                ByteArray iBufferSize = new ByteArray(0, 0, 0);

                for (int i = 0; i < _connection.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Try=" + i);
                    if (_connection.SendCommand(sendCommand))
                    {
                        bool bHasNext = true;
                        // Each attempt clears the error flags and truncates data, so a retry
                        // rebuilds the image from its first packet instead of appending to a
                        // partial one.
                        bHasImageError = false;
                        bool hasChecksumError = false;
                        data.SetLength(0);
                        while (bHasNext)
                        {
                            byte[] resData;
                            // Each packet is a fixed MaxImagePacketSize + 6 bytes. Bytes 0–1 hold
                            // the packet number, bytes 2–3 the count of valid payload bytes, and
                            // the payload starts at offset 4.
                            _connection.GetResultWithoutDecoding(out resData, MaxImagePacketSize + 6);
                            if (resData != null && resData.Length == MaxImagePacketSize + 6)
                            {
                                iPacketNumber.LowByte = resData[0];
                                iPacketNumber.HighByte = resData[1];
                                iBufferSize.LowByte = resData[2];
                                iBufferSize.HighByte = resData[3];
                                // The payload is written even when the packet fails its check. The
                                // attempt then ends with hasChecksumError set and is retried after
                                // the remaining packets are read.
                                bool status = IsValidImagePacket(resData, iBufferSize.Int16Value);
                                data.Write(resData, 4, iBufferSize.Int16Value);
                                if (!status)
                                {
                                    hasChecksumError = true;
                                    Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error =" + iPacketNumber.Int16Value + Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(resData));
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Packet OK =" + iPacketNumber.Int16Value);
                                }
                            }
                            else
                            {
                                // A missing or short read is treated as a broken stream, not a bad
                                // packet: the loop waits 5 seconds and clears pending input so
                                // leftover bytes can't mix into the next attempt.
                                bHasImageError = true;
                                if (resData == null)
                                {
                                    Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error : resData is null");
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Error, "Getting Clock Record Image Packet Error Packet Len=" + resData.Length + Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(resData));
                                }
                            }
                            if (bHasImageError)
                            {
                                Thread.Sleep(5000);
                                _connection.ClearInputBuffer(true);
                                break;
                            }
                            // A packet with fewer valid bytes than MaxImagePacketSize is the last
                            // one; a full-size packet means more follow.
                            if (iBufferSize.Int16Value < MaxImagePacketSize)
                            {
                                bHasNext = false;
                            }
                        }
                        // Only an attempt with no framing error and no checksum error ends the
                        // retry loop. Any other attempt is marked failed and, if tries remain, the
                        // command is sent again.
                        if (!bHasImageError && !hasChecksumError)
                            break;
                        bHasImageError = true;
                    }
                }
                if (bHasImageError)
                {
                    Logger.Log(TraceEventType.Error, "Getting Clock Record Image Completed With Error");
                }
                else
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully");
                }
                return !bHasImageError;
            }
        }

        /// <summary>
        /// Uploads a file to an HDLC device in 256-byte packets and returns true once every packet
        /// is acknowledged. Each packet is 0xf0, two bytes of packet number, then the chunk. The
        /// last chunk carries 0xffff in place of its number. A packet is sent up to 3 times, and it
        /// is acknowledged only when the first two reply bytes match its number bytes. An empty
        /// file, a packet that is never acknowledged, or any exception gives false. Read and write
        /// timeouts are raised to 10 s and 5 s for the upload and put back in finally.
        /// </summary>
        public bool ProgramDevice(string fileName, out int packetCount)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            packetCount = 0;
            int readTimeout = _connection == null ? 5000 : _connection.ReadTimeout;
            int writeTimeout = _connection == null ? 3000 : _connection.WriteTimeout;
            _connection.ReadTimeout = 10 * 1000;
            _connection.WriteTimeout = 5 * 1000;
            try
            {
                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    if (reader.BaseStream.Length == 0)
                        return false;
                    reader.BaseStream.Position = 0;
                    int offset = 0;
                    int packetNumber = 0;
                    bool isEOF = false;
                    while (!isEOF)
                    {
                        byte[] data = reader.ReadBytes(256);
                        // The last chunk is the one that comes back short or reaches the stream
                        // length exactly. A 600-byte file sends packets 0 and 1 of 256 bytes and
                        // then an 88-byte packet tagged 0xffff. A 512-byte file tags its second
                        // 256-byte packet 0xffff, because offset 256 + 256 equals the length.
                        isEOF = (data.Length < 256 || (offset + data.Length) == reader.BaseStream.Length);
                        byte[] len = isEOF ? Hdlc.Int32ToBytes(0xffff) : Hdlc.Int32ToBytes(packetNumber);
                        byte[] packetData = new byte[data.Length + 3];
                        packetData[0] = 0xf0;
                        // Only the first two bytes from Hdlc.Int32ToBytes go into the header, and
                        // the same two bytes are compared with the reply below.
                        Array.Copy(len, 0, packetData, 1, 2);
                        Array.Copy(data, 0, packetData, 3, data.Length);
                        bool sendPacketFailed = true;
                        for (int i = 0; i < 3; i++)
                        {
                            byte[] rData = _connection.SendCommandAndGetHdlcResult(packetData);
                            if (rData[0] == len[0] && rData[1] == len[1])
                            {
                                sendPacketFailed = false;
                                break;
                            }
                        }
                        if (sendPacketFailed)
                        {
                            return false;
                        }
                        // A 10 ms pause separates acknowledged packets before the next one is
                        // sent.
                        Thread.Sleep(10);
                        offset += data.Length;
                        packetNumber++;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (_connection != null)
                {
                    _connection.ReadTimeout = readTimeout;
                    _connection.WriteTimeout = writeTimeout;
                }
            }
        }

        /// <summary>
        /// Works like the two-argument overload, and also counts acknowledged packets in
        /// packetCount. isEnded becomes true when the upload finishes, the file is empty, or a
        /// packet fails after three tries. It stays false when an exception is caught, so a caller
        /// can tell an aborted transfer from a completed or refused one.
        /// </summary>
        public bool ProgramDevice(string fileName, out int packetCount, out bool isEnded)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            int readTimeout = _connection == null ? 5000 : _connection.ReadTimeout;
            int writeTimeout = _connection == null ? 3000 : _connection.WriteTimeout;
            _connection.ReadTimeout = 10 * 1000;
            _connection.WriteTimeout = 5 * 1000;
            isEnded = false;
            packetCount = 0;
            try
            {
                using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    if (reader.BaseStream.Length == 0)
                    {
                        isEnded = true;
                        return false;
                    }
                    reader.BaseStream.Position = 0;
                    int offset = 0;
                    int packetNumber = 0;
                    bool isEOF = false;
                    while (!isEOF)
                    {
                        byte[] data = reader.ReadBytes(256);
                        isEOF = (data.Length < 256 || (offset + data.Length) == reader.BaseStream.Length);
                        byte[] len = isEOF ? Hdlc.Int32ToBytes(0xffff) : Hdlc.Int32ToBytes(packetNumber);
                        byte[] packetData = new byte[data.Length + 3];
                        packetData[0] = 0xf0;
                        Array.Copy(len, 0, packetData, 1, 2);
                        Array.Copy(data, 0, packetData, 3, data.Length);
                        bool sendPacketFailed = true;
                        for (int i = 0; i < 3; i++)
                        {
                            byte[] rData = _connection.SendCommandAndGetHdlcResult(packetData);
                            if (rData[0] == len[0] && rData[1] == len[1])
                            {
                                sendPacketFailed = false;
                                break;
                            }
                        }
                        if (sendPacketFailed)
                        {
                            isEnded = true;
                            return false;
                        }
                        packetCount++;
                        Thread.Sleep(10);
                        offset += data.Length;
                        packetNumber++;
                    }
                }
                isEnded = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (_connection != null)
                {
                    _connection.ReadTimeout = readTimeout;
                    _connection.WriteTimeout = writeTimeout;
                }
            }
        }

        /// <summary>
        /// HDLC devices use HdlcOpenGate. Text devices get "AOPN", and success means the reply
        /// contains "GATE OPEN" in any letter case. An empty or null reply gives false.
        /// </summary>
        public bool OpenGate()
        {
            if (IsHdlcProtocol())
                return HdlcOpenGate();
            string res = _connection.SendCommandAndGetResult("AOPN", "\r");
            if (String.IsNullOrEmpty(res))
                return false;
            if (res.ToUpper().Contains("GATE OPEN"))
                return true;
            return false;
        }

        public bool SetShineRelayStatus(bool enabled)
        {
            // Writes a single byte, 1 to enable and 0 to disable, to the RelayChangeStatus
            // parameter; no protocol check is made here.
            return WriteHdlcParameter(HdlcParameters.RelayChangeStatus, new byte[] { (byte)(enabled ? 1 : 0) });
        }

        /// <summary>
        /// Sends a card sector key to a text-protocol device and returns true only if the reply
        /// check for "MF OK" passes. keyType 0 selects key A and 1 selects key B. sectorId must be
        /// 0–99. keyValue must parse as hex, and a null keyValue fails TryParse and throws
        /// ArgumentException. Exceptions raised while sending are turned into false.
        /// </summary>
        public bool WriteMiferKey(uint sectorId, uint keyType, string keyValue)
        {
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (keyType != 0 && keyType != 1)
                throw new Briraria_OutOfRangeException("keyType must be 0 or 1");
            if (sectorId > 99)
                throw new Briraria_OutOfRangeException("SectorID must be in range of 0-99");
            long tmp;
            if (!long.TryParse(keyValue, System.Globalization.NumberStyles.AllowHexSpecifier, null, out tmp))
                throw new ArgumentException("keyValue must be Hex value");
            try
            {
                // Builds "ASKR=" plus a two-digit sector, the key letter and the key left-padded
                // with zeros to 12 characters. Sector 5, key type 1 and key "FFFF" give
                // "ASKR=05B00000000FFFF".
                StringBuilder sendCmd = new StringBuilder();
                sendCmd.Append("ASKR=");
                sendCmd.AppendFormat("{0:D2}", sectorId);
                sendCmd.Append(keyType == 0 ? "A" : "B");
                sendCmd.Append(keyValue.PadLeft(12, '0'));
                if (!_connection.SendCommandAndCheckResult(sendCmd.ToString(), "MF OK"))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects records dated within [fromDate, toDate] by reading backward from the record
        /// just below the write pointer in blocks of up to 90. It stops once at least one record
        /// matched and a record older than fromDate appears, or once the records asked for reach
        /// capacity. Because Dump is called once per block with the same out argument, badRecords
        /// holds only the list from the last block read.
        /// </summary>
        public List<ClockRecord> HdlcDump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            int addr = GetWritePointer();
            List<ClockRecord> outList = new List<ClockRecord>();
            bool isDone = false;
            int count = 0;
            badRecords = null;
            addr--;
            while (!isDone && count < capacity)
            {
                int cnt;
                // Picks the next block so that it ends at addr. With the write pointer at 200:
                // addr 199 gives block 110–199, then 20–109, then the short block 0–19 with cnt
                // 20. When addr falls to 0 or below, reading wraps to the top of the store at
                // capacity-90.
                if ((addr - (72 + 17)) >= 0)
                {
                    cnt = 90;
                    addr -= cnt - 1;
                }
                else if (addr <= 0)
                {
                    cnt = 90;
                    addr = capacity - cnt;
                }
                else
                {
                    cnt = addr + 1;
                    addr -= addr;
                }
                count += cnt;
                foreach (ClockRecord cr in Dump(addr, cnt, out badRecords, false))
                {
                    if (cr.DateTime >= fromDate && cr.DateTime <= toDate)
                        outList.Add(cr);
                    if (outList.Count > 0 && cr.DateTime < fromDate)
                        isDone = true;
                }
                // The next block ends just below the one read.
                addr--;
            }
            return outList;
        }

        /// <summary>
        /// Follows the same backward block walk and stop rules as HdlcDump. It also counts every
        /// record Dump returned in countReadedEvents, matching or not. It returns true whatever was
        /// read.
        /// </summary>
        public bool HdlcDumpAsync(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords, out List<ClockRecord> result, out int countReadedEvents)
        {
            int addr = GetWritePointer();
            result = new List<ClockRecord>();
            countReadedEvents = 0;
            bool isDone = false;
            int count = 0;
            badRecords = null;
            addr--;
            while (!isDone && count < capacity)
            {
                int cnt;
                if ((addr - (72 + 17)) >= 0)
                {
                    cnt = 90;
                    addr -= cnt - 1;
                }
                else if (addr <= 0)
                {
                    cnt = 90;
                    addr = capacity - cnt;
                }
                else
                {
                    cnt = addr + 1;
                    addr -= addr;
                }
                count += cnt;
                foreach (ClockRecord cr in Dump(addr, cnt, out badRecords, false))
                {
                    if (cr.DateTime >= fromDate && cr.DateTime <= toDate)
                        result.Add(cr);
                    if (result.Count > 0 && cr.DateTime < fromDate)
                        isDone = true;
                    countReadedEvents++;
                }
                addr--;
            }
            return true;
        }

        /// <summary>
        /// Asks an HDLC device for count records starting at startAddress, then parses replies
        /// until count records are read or an empty packet arrives. Valid records go to result.
        /// Records that fail parsing are kept as code page 1252 text in badRecords.
        /// countReadedEvents counts both. Returns true in all cases, even if the device stops
        /// early.
        /// </summary>
        public bool HdlcDumpAsync(int startAddress, int count, out List<string> badRecords, out List<ClockRecord> result, out int countReadedEvents)
        {
            if (_deviceModel == string.Empty)
                _deviceModel = GetModel();

            countReadedEvents = 0;
            result = new List<ClockRecord>();
            badRecords = new List<string>();

            // The request is 7 bytes: command byte 0x22, three bytes of start address and three
            // bytes of count, each taken from the start of Hdlc.Int32ToBytes.
            byte[] sendPacketData = new byte[7];
            sendPacketData[0] = 0x22;
            byte[] addr = Hdlc.Int32ToBytes(startAddress);
            byte[] cnt = Hdlc.Int32ToBytes(count);

            Array.Copy(addr, 0, sendPacketData, 1, 3);
            Array.Copy(cnt, 0, sendPacketData, 4, 3);

            byte[] data = new byte[14];
            int readed = 0;

            _connection.SendCommand(sendPacketData);
            while (readed < count)
            {
                byte[] rData;
                HdlcPacket packet = _connection.GetHdlcPacket(out rData);

                // A null packet or an empty payload ends the read even when fewer than count
                // records have arrived.
                rData = (packet != null) ? packet.GetData() : null;
                if (rData == null || rData.Length == 0)
                    break;

                // A one-byte payload carries no records and is skipped, and the loop keeps
                // waiting. Longer payloads are first reshaped for the device model and then cut
                // into 14-byte records.
                if (rData.Length > 1)
                {
                    rData = SetRecivedPacketBasedOnDeviceModel(rData);
                    for (int i = 0; i < rData.Length; i += 14)
                    {
                        Array.Copy(rData, i, data, 0, 14);
                        readed++;
                        ClockRecord record;
                        // The R2 flag is true only when "R2" occurs after the first character of
                        // _hdlcDevModel, because IndexOf must return more than 0.
                        if (ClockRecord.TryParseHdlc(data, out record, _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel))
                        {
                            result.Add(record);
                        }
                        else
                        {
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(data));
                        }
                        countReadedEvents++;
                    }
                    // Records that data arrived and when, in Environment.TickCount, in fields
                    // shared with other record-reading code.
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                // Pumps the Windows message loop between packets so a form calling this on the UI
                // thread stays responsive during a long read.
                Application.DoEvents();
            }
            return true;
        }

        public SoundMessagesType GetSoundMessagesType()
        {
            if (IsHdlcProtocol())
                return (SoundMessagesType)GetClockNumberParameter(HdlcParameters.SoundMessage);
            else
                throw new HardwareException("Unknown SoundMessages Type");
        }

        public int GetNetworkPort()
        {
            if (IsHdlcProtocol())
                return GetClockParameter(HdlcParameters.Port);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Reads one power management item by its index from an HDLC device and then clears the
        /// input buffer, so leftover reply bytes don't reach the next command. Text-protocol
        /// devices get 0 with no exchange.
        /// </summary>
        public int GetPowerManagementItems(PowerManagementItems pItems)
        {
            if (IsHdlcProtocol())
            {
                int val = GetClockNumberParameter(HdlcParameters.PowerManagement_R, (int)pItems);
                _connection.ClearInputBuffer();
                return val;
            }
            return 0;
        }

        public LoggingLevel GetLoggingLevel()
        {
            if (IsHdlcProtocol())
                return (LoggingLevel)GetClockNumberParameter(HdlcParameters.LoggingLevel);
            else
                throw new HardwareException("Unknown LoggingLevel Type");
        }

        public CameraImageSize GetCameraImageSize()
        {
            if (IsHdlcProtocol())
                return (CameraImageSize)GetClockNumberParameter(HdlcParameters.CameraImageSize);
            else
                throw new HardwareException("Unknown CameraImageSize ");
        }

        /// <summary>
        /// Sends the daily pass as a 4-byte int when bIsOldVersion is true and as an 8-byte long
        /// otherwise. A pass that is not numeric makes Convert throw FormatException before
        /// anything is sent.
        /// </summary>
        public bool RemoveClockAllManagers(string dailyPass, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.RemoveALLManagers, bIsOldVersion ? Convert.ToInt32(dailyPass) : Convert.ToInt64(dailyPass), bIsOldVersion ? 4 : 8);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Encodes the on/off choice in the number itself: activating sends the daily pass plus 1,
        /// deactivating sends the pass unchanged. Pass "1234" gives 1235 or 1234, sent in 4 or 8
        /// bytes depending on bIsOldVersion.
        /// </summary>
        public bool TakePictureActivity(string dailyPass, bool bTakePictureActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.TakePictuteActivity,
                    bIsOldVersion ? (bTakePictureActivate ? (Convert.ToInt32(dailyPass) + 1) : Convert.ToInt32(dailyPass)) : (bTakePictureActivate ? (Convert.ToInt64(dailyPass) + 1) : Convert.ToInt64(dailyPass)), bIsOldVersion ? 4 : 8);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Uses the same encoding: the daily pass plus 1 removes all cards and the plain pass does
        /// not; bIsOldVersion picks 4 or 8 bytes.
        /// </summary>
        public bool RemovePersonnelsCardNumber(string dailyPass, bool bALLCardRemove, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.RemoveAllPersonelCardNumber,
                    bIsOldVersion ? (bALLCardRemove ? (Convert.ToInt32(dailyPass) + 1) : Convert.ToInt32(dailyPass)) : (bALLCardRemove ? (Convert.ToInt64(dailyPass) + 1) : Convert.ToInt64(dailyPass)), bIsOldVersion ? 4 : 8);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Uses the same encoding: the daily pass plus 1 activates the relay and the plain pass
        /// deactivates it; bIsOldVersion picks 4 or 8 bytes.
        /// </summary>
        public bool SetClockRelayActivity(string dailyPass, bool bIsRelayActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.RelayActivity,
                    bIsOldVersion ? (bIsRelayActivate ? (Convert.ToInt32(dailyPass) + 1) : Convert.ToInt32(dailyPass)) : (bIsRelayActivate ? (Convert.ToInt64(dailyPass) + 1) : Convert.ToInt64(dailyPass)), bIsOldVersion ? 4 : 8);
            else
                throw new HardwareException(NotSupported);
        }

        #region PCCheck
        /// <summary>
        /// Returns the PC check records for this clock's TRTAdress. It drains any pending input,
        /// parses it against the clock's last read date and time, and merges the result with
        /// records already held in the connection's shared PCCheckRecords store. A parse exception
        /// is logged and only the stored records are returned.
        /// </summary>
        public PCCheckRecord[] GetPCCheck()
        {
            List<PCCheckRecord> records = null;
            int saveReadTimeout = _connection.ReadTimeout;
            int saveWaitBeforeRead = _connection.WaitBeforeRead;
            // Reads with a 100 ms timeout and no wait so that only data already waiting is picked
            // up. The text left in LastReadData by earlier reads is joined in front and then
            // cleared so it isn't parsed twice. The old settings are restored before the date read
            // below.
            _connection.ReadTimeout = 100;
            _connection.WaitBeforeRead = 0;
            string lastReadData = _connection.LastReadData + _connection.GetResultWithoutDecoding();
            _connection.LastReadData = string.Empty;
            _connection.ReadTimeout = saveReadTimeout;
            _connection.WaitBeforeRead = saveWaitBeforeRead;
            // PCCheckRecord.Parse needs _lastReadDateTime, so the clock time is read first if it
            // was never read or MustReadDateTime says it is stale.
            if (!_isDateTimeRead || MustReadDateTime())
            {
                GetDateTime();
            }
            if (!string.IsNullOrEmpty(lastReadData))
            {
                try
                {
                    records = PCCheckRecord.Parse(TRTAdress, lastReadData, _lastReadDateTime, DateType);
                    Logger.Log(TraceEventType.Verbose, "cards recieved in GetPCCheck function :" + records.Count);
                }
                catch (Exception err)
                {
                    Logger.Log(TraceEventType.Error, "Exception generated in Clock class, GetPCCheck method :" + Environment.NewLine + err.Message);
                }
            }

            // The result starts with records the shared store holds for this address. Newly parsed
            // records for this address are appended after them. All parsed records, including
            // those for other addresses, are then handed to the store with AddRecords.
            List<PCCheckRecord> outRecords;
            if (_connection.PCCheckRecords != null)
            {
                outRecords = _connection.PCCheckRecords.GetRecords(TRTAdress);
            }
            else
            {
                outRecords = new List<PCCheckRecord>();
            }
            if (records != null)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    if (records[i].TRTAddress == TRTAdress)
                        outRecords.Add(records[i]);
                }
                if (_connection.PCCheckRecords != null)
                {
                    _connection.PCCheckRecords.AddRecords(records, TRTAdress);
                }
            }
            return outRecords.ToArray();
        }

        /// <summary>
        /// Sends a PC check answer with two display messages. The text is prepared by
        /// PCCheckFunctions, padded right to 32 characters, and its halves are swapped. On RS232
        /// only "O" or "D" is sent and the message text is not used. Otherwise the message gets the
        /// prefix "OR" plus the reserve code as a character, "OM", or "DM". Success means the reply
        /// check for "G" passes.
        /// </summary>
        protected bool SetPcCheck(bool isOk, string message1, string message2, bool isReserve, byte reserveCode)
        {
            message1 = PCCheckFunctions.ReadyMessage(message1);
            message2 = PCCheckFunctions.ReadyMessage(message2);
            string message = message1 + message2;
            message = PCCheckFunctions.WinToIran(message);
            message = message.PadRight(32, ' ');
            // Swaps the two 16-character halves: "AAAA…BBBB…" becomes "BBBB…AAAA…". PadRight does
            // not shorten, so with 40 characters the result is characters 24–39 followed by 0–15,
            // and characters 16–23 are dropped.
            message = message.Substring(message.Length - 16, 16) + message.Substring(0, 16);
            message = PCCheckFunctions.HighLow(message, false);
            if (Protocol is RS232)
            {
                return _connection.SendCommandAndCheckResult(isOk ? "O" : "D", "G");
            }

            if (isOk)
            {
                if (isReserve)
                {
                    message = "OR" + ((char)reserveCode) + message;
                }
                else
                {
                    message = "OM" + message;
                }
            }
            else
            {
                message = "DM" + message;
            }
            return _connection.SendCommandAndCheckResult(message, "G");
        }

        /// <summary>
        /// Public entry point for a plain OK or deny answer, with no reservation and reserve code
        /// 0.
        /// </summary>
        public bool SetPCCheck(bool isOK, string message1, string message2)
        {
            return SetPcCheck(isOK, message1, message2, false, 0);
        }
        #endregion

        #region Alarms
        /// <summary>
        /// Sends the alarm table for one weekday, 1 to 7, and returns false at the first step whose
        /// reply is not as expected. Times is padded in place to 8 entries, so the caller's list
        /// grows. Text devices are put into alarm mode with "ALAR". When enabled, the 8 "AT" times
        /// are sent, then the day switch "AD", the duration "AL", and finally "AWAL", each answered
        /// with "OK".
        /// </summary>
        public bool SendAlarms(bool enableAlarms, Alarms alarms)
        {
            if (alarms.DayOfWeek == 0 || alarms.DayOfWeek > 7)
            {
                throw new Briraria_OutOfRangeException("Day of week must be in range of 1-7");
            }
            while (alarms.Times.Count < 8)
            {
                alarms.Times.Add("");
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendAlarms(enableAlarms, alarms);
            }
            if (!_connection.SendCommandAndCheckResult("ALAR", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved alarms mode' in SendAlarms method,Clock class");
            string sendData;
            if (enableAlarms)
            {
                for (int i = 1; i <= 8; i++)
                {
                    sendData = FormatTime(alarms.Times[i - 1]);
                    // The day and the 1-based slot are written with no separator: day 3, slot 2
                    // gives "AT32=" followed by the formatted time.
                    sendData = "AT" + alarms.DayOfWeek + i + "=" + sendData;
                    if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
                    {
                        return false;
                    }
                    Logger.Log(TraceEventType.Verbose, "Successfully send AlarmTime in SendAlarms method,Clock class");
                }
            }
            sendData = "AD" + alarms.DayOfWeek + "=";
            if (enableAlarms)
            {
                sendData += "*";
            }
            else
            {
                sendData += "-";
            }
            if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully send DayOfWeek in SendAlarms method,Clock class");
            // The duration is written with at least two digits: 5 gives "AL=05", while 120 stays
            // "AL=120".
            sendData = "AL=" + alarms.Duration.ToString("00");
            if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully send Duration in SendAlarms method,Clock class");
            sendData = "AWAL";
            if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending alarms in SendAlarms method,Clock class");
            return true;
        }

        /// <summary>
        /// Writes the 8 alarm slots as separate Alarm parameters. Each slot is 4 bytes: duration,
        /// weekday, hour and minute. Day 7 is sent as 0 and days 1–6 as they are. A failed write
        /// makes the result false, but the remaining slots are still written. The 50 ms pause
        /// separates writes.
        /// </summary>
        private bool HdlcSendAlarms(bool enableAlarms, Alarms alarms)
        {
            bool result = true;
            byte[] data = new byte[4];

            int dayOfWeek = alarms.DayOfWeek == 7 ? 0 : alarms.DayOfWeek;

            for (int i = 0; i < 8; i++)
            {
                // With alarms disabled or a duration of 0 or less, every slot is written as four
                // zero bytes, which clears the table on the device.
                if (!enableAlarms || alarms.Duration <= 0)
                {
                    for (int j = 0; j < data.Length; j++)
                        data[j] = 0x00;
                }
                else
                {
                    data[0] = Hdlc.Int32ToBytes(alarms.Duration)[0];
                    data[1] = Hdlc.Int32ToBytes(dayOfWeek)[0];
                    try
                    {
                        // Times are read as "HH:MM", so "07:30" gives hour 7 and minute 30. An
                        // empty or malformed entry, such as the padding added by SendAlarms, is
                        // caught and written as 00:00.
                        data[2] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(0, 2)))[0];
                        data[3] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(3, 2)))[0];
                    }
                    catch (Exception)
                    {
                        data[2] = data[3] = 0x00;
                    }
                }
                result &= WriteHdlcParameter(HdlcParameters.Alarm, i, data);
                Thread.Sleep(50);
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Sends 8 time ranges during which the reader is enabled, padding the caller's list in
        /// place with empty ranges. All padding entries are one shared TimeRangeString object. Text
        /// devices get "ARCS" and then one "AR=" line of 8 begin/end pairs joined by "-". Each step
        /// must pass its check against "OK".
        /// </summary>
        public bool SendEnableReaderRanges(List<TimeRangeString> enableReaderRanges)
        {
            TimeRangeString nullTr = new TimeRangeString(string.Empty, string.Empty);
            while (enableReaderRanges.Count < 8)
            {
                enableReaderRanges.Add(nullTr);
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendEnableReaderRanges(enableReaderRanges);
            }
            if (!_connection.SendCommandAndCheckResult("ARCS", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved EnableReaderRanges mode' in SendEnableReaderRanges method,Clock class");
            string sendData = "AR=";
            for (int i = 1; i <= 8; i++)
            {
                if (i > 1)
                {
                    sendData += "-";
                }
                sendData += FormatTime(enableReaderRanges[i - 1].BeginTime) + FormatTime(enableReaderRanges[i - 1].EndTime);
            }
            if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending EnableReaderRanges in SendEnableReaderRanges method,Clock class");
            return true;
        }

        /// <summary>
        /// Writes each of the 8 ranges as a 5-byte ReaderSchedule parameter: enable flag, begin
        /// hour, begin minute, end hour, end minute. A range missing either time is written as
        /// zeros, and its Enable is set to false on the caller's object, so data[0] is 0 as well.
        /// Unlike the alarm writer, a time that fails int.Parse throws here.
        /// </summary>
        private bool HdlcSendEnableReaderRanges(IList<TimeRangeString> enableReaderRanges)
        {
            bool result = true;
            byte[] data = new byte[5];
            for (int i = 0; i < 8; i++)
            {
                if (string.IsNullOrEmpty(enableReaderRanges[i].BeginTime)
                    || string.IsNullOrEmpty(enableReaderRanges[i].EndTime))
                {
                    for (int j = 0; j < data.Length; j++)
                    {
                        data[j] = 0x00;
                    }
                    enableReaderRanges[i].Enable = false;
                }
                else
                {
                    data[1] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(0, 2)))[0];
                    data[2] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(3, 2)))[0];
                    data[3] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(0, 2)))[0];
                    data[4] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(3, 2)))[0];
                }
                // For filled ranges the enable byte comes from the caller's Enable flag, so a
                // range can be sent with its times but switched off.
                data[0] = (byte)(enableReaderRanges[i].Enable ? 1 : 0);
                result &= WriteHdlcParameter(HdlcParameters.ReaderSchedule, i, data);
                Thread.Sleep(50);
            }
            return result;
        }

        /// <summary>
        /// Reads the 8 ReaderSchedule entries back into "HH:MM" strings. Bytes [1, 8, 0, 17, 30]
        /// give an enabled range from "08:00" to "17:30". Text-protocol devices get an empty list.
        /// </summary>
        public List<TimeRangeString> GetEnableReaderRanges()
        {
            List<TimeRangeString> ranges = new List<TimeRangeString>();
            if (IsHdlcProtocol())
            {
                for (int i = 0; i < 8; i++)
                {
                    byte[] data = ReadHdlcParameter(HdlcParameters.ReaderSchedule, i);
                    ranges.Add(new TimeRangeString(data[0] == 1, data[1].ToString("00") + ":" + data[2].ToString("00"),
                        data[3].ToString("00") + ":" + data[4].ToString("00")));
                }
            }
            return ranges;
        }

        #region Set and Read in/out rangs
        /// <summary>
        /// Works the same way as SendEnableReaderRanges, but with 4 ranges: the caller's list is
        /// padded in place, and text devices get "AIOS" and then one "AS=" line of 4 pairs joined
        /// by "-".
        /// </summary>
        public bool SendInOutRanges(List<TimeRangeString> inOutRanges)
        {
            while (inOutRanges.Count < 4)
            {
                inOutRanges.Add(new TimeRangeString(string.Empty, string.Empty));
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendInOutRanges(inOutRanges);
            }
            if (!_connection.SendCommandAndCheckResult("AIOS", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved InOutRanges mode' in SendInOutRanges method,Clock class");
            string sendData = "AS=";
            for (int i = 1; i <= 4; i++)
            {
                if (i > 1)
                {
                    sendData += "-";
                }
                sendData += FormatTime(inOutRanges[i - 1].BeginTime) + FormatTime(inOutRanges[i - 1].EndTime);
            }
            if (!_connection.SendCommandAndCheckResult(sendData, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending InOutRanges in SendInOutRanges method,Clock class");
            return true;
        }

        /// <summary>
        /// Writes the 4 ranges as 5-byte Displacement parameters in the same layout as the reader
        /// schedule. Empty ranges are zeroed and their Enable is cleared on the caller's object. A
        /// failed write makes the result false without stopping the loop.
        /// </summary>
        private bool HdlcSendInOutRanges(IList<TimeRangeString> inOutRanges)
        {
            bool result = true;
            byte[] data = new byte[5];
            for (int i = 0; i < 4; i++)
            {
                if (string.IsNullOrEmpty(inOutRanges[i].BeginTime)
                    || string.IsNullOrEmpty(inOutRanges[i].EndTime))
                {
                    for (int j = 0; j < data.Length; j++)
                    {
                        data[j] = 0x00;
                    }
                    inOutRanges[i].Enable = false;
                }
                else
                {
                    data[1] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(0, 2)))[0];
                    data[2] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(3, 2)))[0];
                    data[3] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(0, 2)))[0];
                    data[4] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(3, 2)))[0];
                }
                data[0] = (byte)(inOutRanges[i].Enable ? 1 : 0);
                result &= WriteHdlcParameter(HdlcParameters.Displacement, i, data);
                Thread.Sleep(50);
            }
            return result;
        }
        #endregion

        #region Send SpecialMessage
        /// <summary>
        /// Stores a message for one card on a text-protocol device. After "AMSG" it sends the
        /// 8-digit card number, the 96-character message with its halves swapped and run through
        /// HighLow, a two-hex-digit LRC and ";", all in upper case. It then expects "N", sends
        /// character 26 to end the transfer, and expects "F".
        /// </summary>
        public bool SendSpecialMessage(string cardNo, string message)
        {
            if (!_connection.SendCommandAndCheckResult("AMSG", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved SpecialMessage mode' in SendSpecialMessage method,Clock class");
            cardNo = cardNo.PadLeft(8, '0');
            string sendMessage = "" + cardNo;
            string message2 = PCCheckFunctions.WinToIran(message.Trim()).Trim();
            // Pads left to 96 characters and puts the last 48 first, so text placed in the right
            // half ends up at the front.
            message2 = message2.PadLeft(96, ' ');
            message2 = message2.Substring(message2.Length - 48, 48) + message2.Substring(0, 48);
            string message3 = cardNo + message2;
            byte lrc = 0;
            char[] chs = message3.ToCharArray();
            // For the 8 card characters, each pair is read as one hex byte, for example "00001234"
            // gives 0x00, 0x00, 0x12, 0x34. Their XOR is 0x26. Every message character is then
            // XORed in as its low byte. A card number with non-hex digits makes Convert.ToInt32
            // throw.
            for (int i = 0; i < message3.Length; i++)
            {
                if (i < 8)
                {
                    if (chs[i] != 10 && chs[i] != 13 && i % 2 == 1)
                    {
                        lrc = (byte)(lrc ^ Convert.ToInt32(chs[i - 1].ToString() + chs[i], 16));
                    }
                }
                else
                {
                    lrc = (byte)(lrc ^ ((byte)(chs[i])));
                }
            }
            // HighLow is applied after the LRC, so the checksum covers the message before that
            // step.
            message2 = PCCheckFunctions.HighLow(message2, true);
            sendMessage += message2;
            sendMessage = (sendMessage + lrc.ToString("x2") + ";").ToUpper();
            if (!_connection.SendCommandWithoutEncoding(sendMessage))
            {
                return false;
            }
            if (_connection.GetResult("N") != "N")
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending SpecialMessage in SendSpecialMessage method,Clock class");
            _connection.SendCommandWithoutEncoding((char)26 + "");
            if (_connection.GetResult("F") != "F")
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending SpecialMessage in SendSpecialMessage method,Clock class");
            return true;
        }
        #endregion

        /// <summary>
        /// Clears the Special message
        /// </summary>
        public bool ClearAllSpecialMessages()
        {
            // Sends "AEML" and reports success only if the reply check against "OK" passes; the
            // protocol type is not checked.
            if (!_connection.SendCommandAndCheckResult("AEML", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully clear all SpecialMessages in ClearAllSpecialMessages method,Clock class");
            return true;
        }
    }
}
