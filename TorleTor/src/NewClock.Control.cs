/*
 * Adds device control operations to the clock class: reading and writing settings, moving record
 * pointers, fetching record images, sending firmware, and sending alarm and time-range tables.
 * Most methods first check IsHdlcProtocol(). On HDLC they use binary parameter reads and writes
 * (ReadHdlcParameter, WriteHdlcParameter, SetClockParameter, GetClockNumberParameter). Otherwise
 * they send short ASCII commands through `ce` and compare the reply with an expected
 * acknowledgement. Shared state is cached lazily: the device model from GetModel, the
 * capture-image capability check, and the sensor connection flag. PC-check records that arrive are
 * buffered in ce.PCCheckRecords so later calls can return them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        public bool GetVerifyState()
        {
            // True only when the reply is exactly "ENABLE". Any other reply, including an empty or
            // failed read, gives false, so "disabled" and "unreadable" look the same to the
            // caller.
            return ReadParameter("RVER") == "ENABLE";
        }

        public bool SetVerifyState(bool enable)
        {
            // The command becomes "WVERY" or "WVERN". Success needs the exact reply "VER OK"; any
            // other text, even with surrounding characters, counts as failure.
            string result = WriteParameter("WVER" + (enable ? "Y" : "N"));
            return result == "VER OK";
        }

        public int GetStandbyWait()
        {
            return ReadIntParameter("RSTB");
        }

        public bool SetStandbyWait(int wait)
        {
            // The wait is clamped to 0..20 so it always fits the two-digit field. For example, 5
            // is sent as "WSTB05", -3 as "WSTB00" and 25 as "WSTB20".
            if (wait < 0)
            {
                wait = 0;
            }
            if (wait > 20)
            {
                wait = 20;
            }
            return WriteParameter("WSTB" + wait.ToString().PadLeft(2, '0')) == "STB OK";
        }

        public bool GetPrintReceipt()
        {
            // Only an exact "YES" reply maps to true.
            return ReadParameter("RPFS") == "YES";
        }

        public bool SetPrintReceipt(bool enable)
        {
            return WriteParameter("WPFS" + (enable ? "Y" : "N")) == "PFS OK";
        }

        public int GetReserveState()
        {
            // Reply text is mapped to 0 for "NORMAL" and 1 for "RESERVE". Any other reply gives
            // -1, so callers can tell an unreadable state from a real one.
            string param = ReadParameter("RRSV");
            switch (param)
            {
                case "NORMAL":
                    return 0;
                case "RESERVE":
                    return 1;
                default:
                    return -1;
            }
        }

        public bool SetReserveState(bool enable)
        {
            return WriteParameter("WRSV" + (enable ? "Y" : "N")) == "RESERVE OK";
        }

        public int GetPrint1ReceiptState()
        {
            // The mapping runs the other way from the bool getters: "YES" gives 0, "NO" gives 1,
            // and anything else gives -1.
            string param = ReadParameter("RP1F");
            switch (param)
            {
                case "YES":
                    return 0;
                case "NO":
                    return 1;
                default:
                    return -1;
            }
        }

        public bool SetPrint1ReceiptState(bool enable)
        {
            // The expected acknowledgement "PR1FISH OK" does not follow the command stem, unlike
            // the other setters; any other reply returns false.
            return WriteParameter("WP1F" + (enable ? "Y" : "N")) == "PR1FISH OK";
        }

        public void GotoProgramMode()
        {
            // The command is sent without reading or checking a reply.
            ce.SendCommand("APRG");
        }

        public void Reset()
        {
            // As with GotoProgramMode, no reply is awaited or checked.
            ce.SendCommand("WRST");
        }

        public bool GetFreeScanState()
        {
            return ReadParameter("RFSN") == "ENABLE";
        }

        public bool SetFreeScanState(bool enable)
        {
            return WriteParameter("WFSN" + (enable ? "Y" : "N")) == "FREES OK";
        }

        public bool ConnectToSensor()
        {
            // This overload passes false, while DisconnectFromSensor passes true. The result is
            // cached in _isSensorConnected, which DisconnectFromSensor later passes on as its
            // second argument.
            _isSensorConnected = ConnectDisconnectSensor(false);
            return _isSensorConnected;
        }

        public bool ConnectToSensor(bool tryToConnect)
        {
            _isSensorConnected = ConnectDisconnectSensor(false, tryToConnect);
            return _isSensorConnected;
        }

        public bool DisconnectFromSensor()
        {
            // The cached flag is passed through but not assigned here; only the ConnectToSensor
            // overloads assign it.
            return ConnectDisconnectSensor(true, _isSensorConnected);
        }

        public bool SetAndSaveSensorEnrollMode(SensorEnrollMode enrollMode)
        {
            // Steps run in this order: restart, set the mode, save system parameters, then
            // PrepareSensor. The method returns true whenever none of these calls throws.
            Sensor.Restart();
            Sensor.SetEnrollMode(enrollMode);
            Sensor.SaveSystemParameters();
            PrepareSensor();
            return true;
        }

        public int GetReadPointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Read Pointer");

            // On HDLC the pointer is read once as a binary parameter, with none of the retry loop
            // below.
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.ReadPointer));

            // Reply length requested from the device: 6 characters on RS232 and 10 on any other
            // protocol.
            int length = Protocol is RS232 ? 6 : 10;
            int out1 = -1;
            // Up to ce.RetryCount tries. A reply that fails to parse is logged and retried; the
            // first good parse stops the loop. If every try fails, or RetryCount is 0, the result
            // is -1.
            for (int i = 0; i < ce.RetryCount; i++)
            {
                // Sometimes long strings came
                string inputData = ce.SendCommandAndGetResult("ARI?", length);
                try
                {
                    out1 = Convert.ToInt32(Protocol.GetPacketData(inputData));
                    Logger.Log(TraceEventType.Verbose, "Clock Read Pointer=" + out1);
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock Read Pointer:" + inputData);
                    out1 = -1;
                    continue;
                }
                break;
            }
            return out1;
        }

        public bool SetReadPointer(int newIndex)
        {
            Logger.Log(TraceEventType.Verbose, "Setting Clock Read Pointer to " + newIndex);

            if (IsHdlcProtocol())
            {
                // BitConverter gives four bytes in machine order, and the three low-order bytes
                // are kept. On a little-endian machine 0x012345 becomes 45 23 01.
                var hdlcData1 = BitConverter.GetBytes(newIndex);
                var data = new byte[3];

                if (BitConverter.IsLittleEndian)
                    Buffer.BlockCopy(hdlcData1, 0, data, 0, 3);
                else
                    Buffer.BlockCopy(hdlcData1, 1, data, 0, 3);

                return WriteHdlcParameter(HdlcParameters.ReadPointer, data);
            }

            // The ASCII path goes through SetUserReadPointer first, and AU2R is sent only if that
            // call succeeds.
            if (SetUserReadPointer(newIndex))
            {
                string data = ce.SendCommandAndGetResult("AU2R");
                // extra test in case our communication failed
                if (string.IsNullOrEmpty(data)) return false;
                // Sample original Command :423332530D - sample OK value: 3C415532520D0D4F4B0D
                {
                    // Any reply that contains "OK" anywhere counts as success.
                    if (data.IndexOf("OK") >= 0) return true;
                }
            }
            return false;
        }


        //*** AUR ***
        //{>AUR?}                  :? NN ... N<CR>     ;Read User  Pointer Cur-Postion
        //NN-NN(2 Byte)            HEX for  PWA value
        //Address Range(Dec)       0 ~  999 : Address of PWA area
        //                       344 ~ 1023 : Address of CY7C145 2nd Stack Memory
        public int GetUserReadPointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Read Pointer");

            // The user pointer has no HDLC form, so the HDLC protocol throws here.
            if (IsHdlcProtocol()) throw new HardwareException(NotSupported);

            int length = Protocol is RS232 ? 6 : 10;
            int out1 = -1;
            // Uses MaxBadRecordRetryCount rather than ce.RetryCount. The input buffer is cleared
            // before each try so stale bytes are not read as the reply. An empty reply neither
            // breaks nor resets out1; it just moves on to the next try.
            for (int i = 0; i < MaxBadRecordRetryCount; i++)
            {
                ce.ClearInputBuffer(false);
                string inputData = ce.SendCommandAndGetResult("AUR?", length);
                if (!string.IsNullOrEmpty(inputData))
                {
                    try
                    {
                        out1 = Convert.ToInt32(Protocol.GetPacketData(inputData));
                        Logger.Log(TraceEventType.Verbose, "Clock User Read Pointer=" + out1);
                    }
                    catch (Exception)
                    {
                        Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:" + inputData);
                        out1 = -1;
                        continue;
                    }
                    break;
                }
            }
            // All tries failed; this extra log line carries no reply text.
            if (out1 == -1)
                Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:");
            return out1;
        }

        internal bool SetReaderPointer(int addr)
        {
            //AUR=addr.<CR>
            //AU2R<CR>

            if (IsHdlcProtocol())
            {
                // Only the first three bytes of Hdlc.Int32ToBytes are sent, the same three-byte
                // size the ReadPointer parameter gets in SetReadPointer.
                byte[] dataBytes = Hdlc.Int32ToBytes(addr);
                var targetPacket = new byte[3];
                Array.Copy(dataBytes, 0, targetPacket, 0, 3);
                return WriteHdlcParameter(HdlcParameters.ReadPointer, targetPacket);
            }

            bool setUserPointerOk = false;
            bool setPointerOk = false;
            try
            {
                // Two phases, each with its own ce.RetryCount budget. First "AUR=<addr>" is sent,
                // for example "AUR=150", then "AU2R". Each reply is read up to "\r" and must
                // contain "OK". If the first phase never succeeds, AU2R is not sent.
                for (int i = 0; i < ce.RetryCount; i++)
                {
                    if (ce.SendCommandAndGetResult("AUR=" + addr, "\r").IndexOf("OK") >= 0)
                    {
                        setUserPointerOk = true;
                        break;
                    }
                }
                if (!setUserPointerOk)
                {
                    Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setUserPointerOk failed");
                    return false;
                }

                for (int i = 0; i < ce.RetryCount; i++)
                {
                    if (ce.SendCommandAndGetResult("AU2R", "\r").IndexOf("OK") >= 0)
                    {
                        setPointerOk = true;
                        break;
                    }
                }
                if (!setPointerOk)
                {
                    Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setPointer failed");
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // An exception in either phase returns false without any log entry.
                return false;
            }
        }

        public int GetWritePointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Write Pointer");

            // Same shape as GetReadPointer, but the ASCII loop uses MaxBadRecordRetryCount and the
            // command "AWI?".
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.WritePointer));

            int length = Protocol is RS232 ? 6 : 10;
            int out1 = -1;
            for (int i = 0; i < MaxBadRecordRetryCount; i++)
            {
                string inputData = ce.SendCommandAndGetResult("AWI?", length);
                try
                {
                    out1 = Convert.ToInt32(Protocol.GetPacketData(inputData));
                    Logger.Log(TraceEventType.Verbose, "Clock Write Pointer=" + out1);
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock Write Pointer:" + inputData);
                    out1 = -1;
                    continue;
                }
                break;
            }
            return out1;
        }

        /// <summary>
        ///     Reads the record image captured by the clock and saves the image as stream
        /// </summary>
        /// <param name="readPointer">The read pointer</param>
        /// <param name="data">The stream to save image to</param>
        /// <returns>Returns true if succeeded and false if failed</returns>
        public bool GetRecordImage(int readPointer, MemoryStream data)
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image");

            if (readPointer == -1)
                throw new ArgumentOutOfRangeException("readPointer");

            if (data == null)
                throw new ArgumentNullException("data");

            // The capability check runs only on the first call. The flag is cleared before the
            // check, so a check that throws is not repeated on later calls.
            if (_mustCheckClockHasCaptureImageCapability)
            {
                _mustCheckClockHasCaptureImageCapability = false;
                CheckClockCaptureImageCapability();
            }

            if (!_clockHasCaptureImageCapability)
            {
                Logger.Log(TraceEventType.Verbose, "Clock has not Capture Image Capability->Return");
                return false;
            }
            // Setting Position and calling Seek both rewind to the start; the ASCII path also
            // truncates the stream on each try.
            data.Position = 0;
            data.Seek(0L, SeekOrigin.Begin);

            if (IsHdlcProtocol())
            {
                // The model is fetched once and cached. Models whose name contains "ST_SHINE", in
                // any case, use their own image reader.
                if (_deviceModel == string.Empty)
                    _deviceModel = GetModel();

                if (_deviceModel.ToUpper().Contains("ST_SHINE"))
                    return GetHdlcRecordImageStShine(readPointer, data);

                return GetHdlcRecordImage(readPointer, data);
            }

            // The record index is mapped to a device address as index*20+20000, padded to six
            // digits. For example, index 5 gives 20100 and the command "RDML=020100".
            readPointer = readPointer * 20 + 20000;
            string command = "RDML=" + readPointer.ToString().PadLeft(6, '0');
            bool hasError = true;
            // These hold the low and high bytes of each packet's index and payload length, read
            // from the first four bytes of every packet.
            var receivedPacketIndex = new ByteArray(0, 0, 0);
            var receivedPacketLen = new ByteArray(0, 0, 0);
            for (int tryNo = 0; tryNo < ce.RetryCount; tryNo++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + tryNo);
                if (ce.SendCommand(command))
                {
                    bool packetRead = true;
                    hasError = false;
                    bool hasBadPacket = false;
                    // The stream is emptied at the start of each try so a retried read does not
                    // append to a partial image.
                    data.SetLength(0);
                    while (packetRead)
                    {
                        byte[] resData;
                        ce.GetResultWithoutDecoding(out resData, 512);
                        // Every packet must be exactly 512 bytes: two index bytes, two length
                        // bytes, then the payload from offset 4. A null or differently sized read
                        // counts as a transport error.
                        if (resData != null && resData.Length == 512)
                        {
                            receivedPacketIndex.LowByte = resData[0];
                            receivedPacketIndex.HighByte = resData[1];
                            receivedPacketLen.LowByte = resData[2];
                            receivedPacketLen.HighByte = resData[3];
                            bool checksumOk = IsValidImagePacket(resData, receivedPacketLen.Int16Value);
                            // The payload is written before its checksum is judged, so a bad
                            // packet still lands in the stream until the next try empties it.
                            data.Write(resData, 4, (int) receivedPacketLen.Int16Value);
                            if (!checksumOk)
                            {
                                hasBadPacket = true;
                                Logger.Log(TraceEventType.Error,
                                    "Getting Clock Record Image Packet Error =" + receivedPacketIndex.Int16Value +
                                    Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(resData));
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Verbose,
                                    "Getting Clock Record Image Packet OK =" + receivedPacketIndex.Int16Value);
                            }
                        }
                        else
                        {
                            hasError = true;
                            if (resData == null)
                            {
                                Logger.Log(TraceEventType.Error,
                                    "Getting Clock Record Image Packet Error : resData is null");
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Error,
                                    "Getting Clock Record Image Packet Error Packet Len=" + resData.Length +
                                    Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(resData));
                            }
                        }
                        // After a transport error the method waits 5 seconds, clears the input
                        // buffer and abandons this try, so the next try starts from a quiet line.
                        if (hasError)
                        {
                            Thread.Sleep(5000);
                            ce.ClearInputBuffer(true);
                            break;
                        }
                        // A payload shorter than MaxImagePacketSize marks the last packet of the
                        // image; a full-size payload means more packets follow.
                        if (receivedPacketLen.Int16Value < MaxImagePacketSize){
                            packetRead = false;
                        }
                    }
                    // A checksum failure leads to another try, and fails the read if it was the last.
                    if (!hasError && !hasBadPacket)
                        break;
                    hasError = true;
                }
            }
            if (hasError) Logger.Log(TraceEventType.Error, "Getting Clock Record Image Completed With Error");
            else Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully");
            return !hasError;
        }

        public bool ProgramDevice(string fileName, out int packetCount)
        {
            // Firmware upload exists only on HDLC; any other protocol throws.
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            packetCount = 0;

            try
            {
                using (var file = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // An empty file is rejected with packetCount left at 0.
                    if (file.BaseStream.Length == 0)
                        return false;

                    file.BaseStream.Position = 0;
                    var readBytes = 0;
                    var frameCount = 0;
                    bool endOfFile = false;
                    while (!endOfFile)
                    {
                        // The file is sent in 256-byte chunks. The last chunk is either a short
                        // read or one that brings the total to the file length. A 600-byte file
                        // goes as 256, 256 and 88 bytes; a 512-byte file ends on its second full
                        // chunk.
                        byte[] bytesRead = file.ReadBytes(256);
                        endOfFile = bytesRead.Length < 256 || readBytes + bytesRead.Length == file.BaseStream.Length;
                        // Each frame is 0xf0, then two bytes from Int32ToBytes, then the data. The
                        // two bytes hold the frame number, or 0xffff on the last frame, which is
                        // how the device learns the upload has ended.
                        byte[] lenByte = endOfFile ? Hdlc.Int32ToBytes(0xffff) : Hdlc.Int32ToBytes(frameCount);
                        var sendBytes = new byte[bytesRead.Length + 3];
                        sendBytes[0] = 0xf0;
                        Array.Copy(lenByte, 0, sendBytes, 1, 2);
                        Array.Copy(bytesRead, 0, sendBytes, 3, bytesRead.Length);

                        var sendFailed = true;
                        // Each frame gets up to three sends. The reply's first two bytes must echo
                        // the two header bytes. A frame that never gets its echo aborts the whole
                        // upload, and packetCount keeps the number of frames already accepted.
                        for (int retry = 0; retry < 3; retry++)
                        {
                            byte[] result = ce.SendCommandAndGetHdlcResult(sendBytes);

                            if (result[0] == lenByte[0] && result[1] == lenByte[1])
                            {
                                sendFailed = false;
                                break;
                            }
                        }

                        if (sendFailed) return false;
                        packetCount++;

                        // A 10 ms pause separates frames.
                        Thread.Sleep(10);
                        readBytes += bytesRead.Length;
                        frameCount += 1;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception, including a failure to open the file, returns false, with
                // packetCount holding the frames sent so far.
                return false;
            }
        }

        public bool OpenGate()
        {
            // The reply is read but ignored, so this always returns true unless the send throws.
            ce.SendCommandAndGetResult("AOPN", "\r");
            return true;
        }

        public bool WriteMiferKey(uint sectorId, uint keyType, string keyValue)
        {
            if (IsHdlcProtocol()) throw new HardwareException(NotSupported);

            // keyType 0 selects key "A" and 1 selects key "B"; other values are rejected before
            // anything is sent.
            if (keyType != 0 && keyType != 1)
                throw new Briraria_OutOfRangeException("keyType must be 0 or 1");

            if (sectorId > 99)
                throw new Briraria_OutOfRangeException("SectorID must be in range of 0-99");

            long num;
            // The key must parse as hex into a long, so up to 16 hex digits pass this check.
            // PadLeft only pads to 12 characters and never cuts.
            if (!long.TryParse(keyValue, NumberStyles.AllowHexSpecifier, null, out num))
                throw new ArgumentException("keyValue must be Hex value");

            try
            {
                // For example, sector 5, key type 1 and key "A1B2" give the command
                // "ASKR=05B00000000A1B2".
                var stringBuilder = new StringBuilder();
                stringBuilder.Append("ASKR=");
                stringBuilder.AppendFormat("{0:D2}", sectorId);
                stringBuilder.Append((keyType == 0) ? "A" : "B");
                stringBuilder.Append(keyValue.PadLeft(12, '0'));

                // Success depends on how SendCommandAndCheckResult compares the reply with "MF
                // OK"; an exception is turned into false.
                return ce.SendCommandAndCheckResult(stringBuilder.ToString(), "MF OK");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public List<ClockRecord> HdlcDump(int capacity, DateTime fromDate, DateTime toDate,
            out List<string> badRecords)
        {
            // Records are read backwards from the write pointer in blocks, newest first.
            // Subtracting 1 makes the pointer the index of the last written record.
            int writePointer = GetWritePointer();
            var result = new List<ClockRecord>();
            bool endDump = false;
            int readRecord = 0;
            badRecords = null;
            writePointer -= 1;

            while (!endDump && readRecord < capacity)
            {
                int recordsToDump;

                // The condition writePointer-89 >= 0 means at least 90 records lie between 0 and
                // the pointer. The block starts 89 below the pointer. For example, pointer 499
                // reads 410..499, and the next block ends at 409.
                if (writePointer - 72 - 17 >= 0)
                {
                    recordsToDump = 90;
                    writePointer -= recordsToDump - 1;
                }
                else if(writePointer <= 0)
                {
                    recordsToDump = 90;
                    // At or below zero the read wraps to the top of the capacity-sized ring. For
                    // example, with capacity 1000 the next block starts at 910.
                    writePointer = capacity - recordsToDump;
                }
                else
                {
                    // Between 1 and 88: the block covers 0 through the pointer. Pointer 40 gives
                    // 41 records starting at 0, and the next pass reaches the wrap branch.
                    recordsToDump = writePointer + 1;
                    writePointer = writePointer - writePointer;
                }

                // readRecord counts records requested, not records returned, so the loop stops
                // once the requested total reaches capacity.
                readRecord += recordsToDump;
                
                // badRecords is replaced on every block, so after the loop it holds only the last
                // block's bad records.
                List<ClockRecord> clockRecords = Dump(writePointer, recordsToDump, out badRecords, false);
                // The next block ends just below the one read.
                writePointer -= 1;
                foreach (ClockRecord clockRecord in clockRecords)
                {
                    // Both date bounds are inclusive.
                    if (clockRecord.DateTime >= fromDate && clockRecord.DateTime <= toDate)
                    {
                        result.Add(clockRecord);
                    }
                    // Blocks come newest first, so once a match exists, an older record means the
                    // range has been passed. The rest of the current block is still scanned before
                    // the loop ends.
                    if (result.Count > 0 && clockRecord.DateTime < fromDate)
                    {
                        endDump = true;
                    }
                }
            }
            return result;
        }

        private bool HdlcDump(int startAddress, int count, out List<ClockRecord> records, out List<string> badRecords)
        {
            // The cached model is filled on first use, as in GetRecordImage.
            if (_deviceModel == string.Empty)
                _deviceModel = GetModel();

            records = new List<ClockRecord>();
            badRecords = new List<string>();
            // The 7-byte request is 0x22, three address bytes and three count bytes, turned into a
            // string byte-for-byte through code page 1252.
            var cmdBytes = new byte[7];
            cmdBytes[0] = 0x22;
            byte[] addrBytes = Hdlc.Int32ToBytes(startAddress);
            byte[] countBytes = Hdlc.Int32ToBytes(count);

            Array.Copy(addrBytes, 0, cmdBytes, 1, 3);
            Array.Copy(countBytes, 0, cmdBytes, 4, 3);
            var oneRecord = new byte[14];

            int result = 0;
            string cmd = Encoding.GetEncoding(1252).GetString(cmdBytes);

            ce.SendCommand(cmd, true, true, true);

            // Reading continues until count 14-byte slots have been received. An empty read throws
            // InvalidRecordException, and a one-byte read is skipped and read again.
            while (result < count)
            {
                byte[] buffer;
                ce.GetResult(1, out buffer, true, 2000, 1, 0, null);

                if (buffer == null || buffer.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (buffer.Length > 1)
                {
                    buffer = SetRecivedPacketBasedOnDeviceModel(buffer);

                    // Each 14-byte slot counts toward count whether it parses or not. Slots that
                    // fail to parse are kept as code page 1252 text in badRecords.
                    for (int i = 0; i < buffer.Length; i += 14)
                    {
                        Array.Copy(buffer, i, oneRecord, 0, 14);
                        result += 1;
                        ClockRecord record;
                        // The flag passed to TryParseHdlc is true only when "R2" appears in
                        // _hdlcDevModel after its first character; an "R2" at index 0 gives false.
                        if (
                            ClockRecord.TryParseHdlc(oneRecord, out record,
                                _hdlcDevModel.IndexOf("R2", StringComparison.Ordinal) > 0, _hdlcDevModel))
                            records.Add(record);
                        else
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(oneRecord));
                    }

                    // Records a non-empty read and the tick count when it happened.
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
            }

            return true;
        }

        public SoundMessagesType GetSoundMessagesType()
        {
            if (IsHdlcProtocol())
                return (SoundMessagesType) GetClockNumberParameter(HdlcParameters.SoundMessage);

            throw new HardwareException("Unknown SoundMessages Type");
        }

        public int GetNetworkPort()
        {
            if (IsHdlcProtocol())
                return GetClockParameter(HdlcParameters.Port);

            throw new HardwareException(NotSupported);
        }

        public int GetPowerManagementItems(PowerManagementItems pItems)
        {
            if (IsHdlcProtocol())
            {
                // The item is passed as the parameter index. The input buffer is cleared after the
                // read, and non-HDLC protocols return 0 instead of throwing.
                int receivedValue = GetClockNumberParameter(HdlcParameters.PowerManagement_R, (int) pItems);
                ce.ClearInputBuffer();
                return receivedValue;
            }
            return 0;
        }

        public LoggingLevel GetLoggingLevel()
        {
            if (IsHdlcProtocol())
                return (LoggingLevel) GetClockNumberParameter(HdlcParameters.LoggingLevel);

            throw new HardwareException("Unknown LoggingLevel Type");
        }

        public CameraImageSize GetCameraImageSize()
        {
            if (IsHdlcProtocol())
                return (CameraImageSize) GetClockNumberParameter(HdlcParameters.CameraImageSize);

            throw new HardwareException("Unknown CameraImageSize ");
        }

        /// <summary>
        ///     Clocks only send number acknowledgment for setting below
        /// </summary>
        public bool RemoveClockAllManagers(string dailyPass, bool bIsOldVersion = true)
        {
            // On old versions the daily pass is sent as a 4-byte int, otherwise as an 8-byte long.
            // A non-numeric pass makes Convert throw before anything is sent.
            if (IsHdlcProtocol())
                return SetClockParameter(HdlcParameters.RemoveALLManagers,
                    bIsOldVersion ? Convert.ToInt32(dailyPass) : Convert.ToInt64(dailyPass),
                    bIsOldVersion ? 4 : 8);

            throw new HardwareException(NotSupported);
        }

        public bool TakePictureActivity(string dailyPass, bool bTakePictureActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // The on/off choice is folded into the pass value. For example, pass "1234" is
                // sent as 1235 to activate and as 1234 to deactivate.
                return SetClockParameter(HdlcParameters.TakePictuteActivity,
                    bIsOldVersion
                        ? bTakePictureActivate ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass)
                        : bTakePictureActivate ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass),
                    bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        public bool RemovePersonnelsCardNumber(string dailyPass, bool bALLCardRemove, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Same encoding as TakePictureActivity: the pass plus 1 removes all cards, and the
                // pass as it is takes the other path.
                return SetClockParameter(HdlcParameters.RemoveAllPersonelCardNumber,
                    bIsOldVersion
                        ? bALLCardRemove ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass)
                        : bALLCardRemove ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass),
                    bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        public bool SetClockRelayActivity(string dailyPass, bool bIsRelayActivate, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Same encoding: the pass plus 1 activates the relay, and the pass alone
                // deactivates it.
                return SetClockParameter(HdlcParameters.RelayActivity,
                    bIsOldVersion
                        ? bIsRelayActivate ? Convert.ToInt32(dailyPass) + 1 : Convert.ToInt32(dailyPass)
                        : bIsRelayActivate ? Convert.ToInt64(dailyPass) + 1 : Convert.ToInt64(dailyPass),
                    bIsOldVersion ? 4 : 8);
            }

            throw new HardwareException(NotSupported);
        }

        public PCCheckRecord[] GetPCCheck()
        {
            List<PCCheckRecord> newlyArrivedCards = null;
            // The read timeout is cut to 100 and the pre-read wait to zero so the poll returns
            // quickly; both are restored right after the read.
            int bakReadTimeout = ce.ReadTimeout;
            int bakWaitBeforeRead = ce.WaitBeforeRead;
            ce.ReadTimeout = 100;
            ce.WaitBeforeRead = 0;
            // Data left in LastReadData by earlier reads is put in front of the new data, and then
            // cleared so it is consumed only once.
            string inputData = ce.LastReadData + ce.GetResultWithoutDecoding();
            ce.LastReadData = string.Empty;
            ce.ReadTimeout = bakReadTimeout;
            ce.WaitBeforeRead = bakWaitBeforeRead;
            // The clock's date and time are fetched when never read or when MustReadDateTime asks
            // for it, because Parse needs _lastReadDateTime.
            if (!_isDateTimeRead || MustReadDateTime())
            {
                GetDateTime();
            }
            if (!string.IsNullOrEmpty(inputData))
            {
                try
                {
                    // A parse failure is logged and swallowed, leaving newlyArrivedCards null so
                    // only stored records are returned.
                    newlyArrivedCards = PCCheckRecord.Parse(TRTAdress, inputData, _lastReadDateTime, DateType);
                    Logger.Log(TraceEventType.Verbose, "cards recieved in GetPCCheck function :" + newlyArrivedCards.Count);
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error,
                        "Exception generated in Clock class, GetPCCheck method :" + Environment.NewLine + ex.Message);
                }
            }
            List<PCCheckRecord> unusedPCCheck;
            if (ce.PCCheckRecords != null)
            {
                // Records stored for this address by earlier calls are returned along with the new
                // ones.
                unusedPCCheck = ce.PCCheckRecords.GetRecords(TRTAdress);
            }
            else
            {
                unusedPCCheck = new List<PCCheckRecord>();
            }
            if (newlyArrivedCards != null)
            {
                for (int i = 0; i < newlyArrivedCards.Count; i++)
                {
                    // Only cards for this clock's address go into the result, but the whole new
                    // list is handed to AddRecords.
                    if (newlyArrivedCards[i].TRTAddress == TRTAdress)
                    {
                        unusedPCCheck.Add(newlyArrivedCards[i]);
                    }
                }
                // add new arrived cards to PCCheckRecords so they can be used for later calls
                if (ce.PCCheckRecords != null)
                {
                    ce.PCCheckRecords.AddRecords(newlyArrivedCards, TRTAdress);
                }
            }
            return unusedPCCheck.ToArray();
        }

        protected bool SetPcCheck(bool isOk, string message1, string message2, bool isReserve, byte reserveCode)
        {
            message1 = PCCheckFunctions.ReadyMessage(message1);
            message2 = PCCheckFunctions.ReadyMessage(message2);

            // Both lines are joined, converted with WinToIran and padded to 32 characters. The
            // halves are then swapped, last 16 first: "AAAA…" plus "BBBB…" becomes "BBBB…AAAA…".
            // Finally HighLow is applied.
            string message = message1 + message2;
            message = PCCheckFunctions.WinToIran(message);

            message = message.PadRight(32, ' ');
            message = message.Substring(message.Length - 16, 16) + message.Substring(0, 16);
            message = PCCheckFunctions.HighLow(message, false);
            // RS232 sends only "O" or "D" and drops the prepared message; every protocol expects
            // "G" back.
            if (Protocol is RS232)
            {
                return ce.SendCommandAndCheckResult(isOk ? "O" : "D", "G");
            }

            if (isOk)
            {
                // An accepted reserve sends "OR", the reserve code as one character, then the
                // text. A plain accept sends "OM" and a rejection sends "DM".
                message = isReserve ? "OR" + (char) reserveCode + message : "OM" + message;
            }
            else
            {
                message = "DM" + message;
            }

            return ce.SendCommandAndCheckResult(message, "G");
        }

        public bool SetPCCheck(bool isOK, string message1, string message2)
        {
            // Public form with no reserve: isReserve false and code 0.
            return SetPcCheck(isOK, message1, message2, false, 0);
        }

        public bool SendAlarms(bool enableAlarms, Alarms alarms)
        {
            // The day must be 1..7. Times is then padded to 8 entries with empty strings in the
            // caller's own list.
            if (alarms.DayOfWeek == 0 || alarms.DayOfWeek > 7) throw new Briraria_OutOfRangeException("Day of week must be in range of 1-7");

            while (alarms.Times.Count < 8)
            {
                alarms.Times.Add("");
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendAlarms(enableAlarms, alarms);
            }
            // start transmition
            if (!ce.SendCommandAndCheckResult("ALAR", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved alarms mode' in SendAlarms method,Clock class");
            string command;
            if (enableAlarms)
            {
                // send times
                for (int i = 1; i <= 8; i++)
                {
                    command = FormatTime(alarms.Times[i - 1]);
                    // For example, day 3 slot 2 gives "AT32=" followed by the formatted time.
                    command = "AT" + alarms.DayOfWeek + i + "=" + command;
                    if (!ce.SendCommandAndCheckResult(command, "OK"))
                    {
                        return false;
                    }
                    Logger.Log(TraceEventType.Verbose, "Successfully send AlarmTime in SendAlarms method,Clock class");
                }
            }
            // send Day
            command = "AD" + alarms.DayOfWeek + "=";
            // The day is sent as "*" to enable alarms or "-" to disable them.
            if (enableAlarms)
            {
                command += "*";
            }
            else
            {
                command += "-";
            }
            if (!ce.SendCommandAndCheckResult(command, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully send DayOfWeek in SendAlarms method,Clock class");
            // send Duration
            command = "AL=" + alarms.Duration.ToString("00");
            // The duration is formatted as two digits, so 5 becomes "AL=05".
            if (!ce.SendCommandAndCheckResult(command, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully send Duration in SendAlarms method,Clock class");
            // end transmition
            command = "AWAL";
            if (!ce.SendCommandAndCheckResult(command, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose, "Successfully finished sending alarms in SendAlarms method,Clock class");
            return true;
        }

        private bool HdlcSendAlarms(bool enableAlarms, Alarms alarms)
        {
            bool result = true;
            var data = new byte[4];
           
            // Day 7 is sent as 0 on HDLC; the caller's object keeps its 7.
            int dayOfWeek = alarms.DayOfWeek == 7 ? 0 : alarms.DayOfWeek;

            for (int i = 0; i < 8; i++)
            {
                // A slot carries data only when alarms are enabled and the duration is positive;
                // otherwise all four bytes are zero. Times are read from characters 0-1 and 3-4,
                // so "07:30" gives 7 and 30, and an unparseable time gives 0 and 0.
                if (enableAlarms && alarms.Duration > 0)
                {
                    data[0] = Hdlc.Int32ToBytes(alarms.Duration)[0];
                    data[1] = Hdlc.Int32ToBytes(dayOfWeek)[0];
                    try
                    {
                        data[2] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(0, 2)))[0];
                        data[3] = Hdlc.Int32ToBytes(int.Parse(alarms.Times[i].Substring(3, 2)))[0];
                    }
                    catch (Exception)
                    {
                        data[2] = data[3] = 0;
                    }
                }
                else
                {
                    for (int j = 0; j < data.Length; j++)
                    {
                        data[j] = 0;
                    }
                }
                // Each of the eight slots is written as its own indexed parameter with a 50 ms
                // gap. Results are ANDed, so one failure gives false but the remaining slots are
                // still sent.
                result &= WriteHdlcParameter(HdlcParameters.Alarm, i, data);
                Thread.Sleep(50);
            }
            return result;
        }

        public bool SendEnableReaderRanges(List<TimeRangeString> enableReaderRanges)
        {
            // One shared instance pads the caller's list to 8 entries. Setting Enable on it in the
            // HDLC path therefore affects every padded slot.
            var EmptyTimeRangeString = new TimeRangeString("", "");
            while (enableReaderRanges.Count < 8)
            {
                enableReaderRanges.Add(EmptyTimeRangeString);
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendEnableReaderRanges(enableReaderRanges);
            }
            // start transmition
            if (!ce.SendCommandAndCheckResult("ARCS", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose,
                "Successfully transport clock to 'recieved EnableReaderRanges mode' in SendEnableReaderRanges method,Clock class");
            // send Enable Reader Clocks
            string command = "AR=";
            // The command joins eight begin-end pairs with "-": "AR=" plus each formatted begin
            // time and end time.
            for (int i = 1; i <= 8; i++)
            {
                if (i > 1)
                {
                    command = command + "-";
                }
                command = command + FormatTime(enableReaderRanges[i - 1].BeginTime) +
                          FormatTime(enableReaderRanges[i - 1].EndTime);
            }
            if (!ce.SendCommandAndCheckResult(command, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose,
                "Successfully finished sending EnableReaderRanges in SendEnableReaderRanges method,Clock class");
            return true;
        }

        private bool HdlcSendEnableReaderRanges(IList<TimeRangeString> enableReaderRanges)
        {
            bool result = true;
            var buffer = new byte[5];

            for (int i = 0; i < 8; i++)
            {
                // A range missing either time is sent as five zero bytes, and the caller's entry
                // gets Enable false, so byte 0 is also 0. Otherwise bytes 1-4 carry begin and end
                // hours and minutes from characters 0-1 and 3-4.
                if (string.IsNullOrEmpty(enableReaderRanges[i].BeginTime) || string.IsNullOrEmpty(enableReaderRanges[i].EndTime))
                {
                    for (int j = 0; j < buffer.Length; j++)
                    {
                        buffer[j] = 0;
                    }
                    enableReaderRanges[i].Enable = false;
                }
                else
                {
                    buffer[1] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(0, 2)))[0];
                    buffer[2] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].BeginTime.Substring(3, 2)))[0];
                    buffer[3] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(0, 2)))[0];
                    buffer[4] = Hdlc.Int32ToBytes(int.Parse(enableReaderRanges[i].EndTime.Substring(3, 2)))[0];
                }
                // For filled ranges, byte 0 reflects the entry's own Enable flag, so a range with
                // times can still be sent disabled.
                buffer[0] = (byte)(enableReaderRanges[i].Enable ? 1 : 0);

                result &= WriteHdlcParameter(HdlcParameters.ReaderSchedule, i, buffer);

                Thread.Sleep(50);
            }

            return result;
        }

        public bool SendInOutRanges(List<TimeRangeString> inOutRanges)
        {
            // Works like SendEnableReaderRanges but with four ranges, padded in the caller's list
            // with fresh empty instances.
            while (inOutRanges.Count < 4)
            {
                inOutRanges.Add(new TimeRangeString("", ""));
            }
            if (IsHdlcProtocol())
            {
                return HdlcSendInOutRanges(inOutRanges);
            }
            //start transmition
            if (!ce.SendCommandAndCheckResult("AIOS", "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose,
                "Successfully transport clock to 'recieved InOutRanges mode' in SendInOutRanges method,Clock class");
            // send InOutRanges
            string command = "AS=";
            // Four pairs joined by "-" after "AS=".
            for (int i = 1; i <= 4; i++)
            {
                if (i > 1)
                {
                    command = command + "-";
                }
                command = command + FormatTime(inOutRanges[i - 1].BeginTime) + FormatTime(inOutRanges[i - 1].EndTime);
            }
            if (!ce.SendCommandAndCheckResult(command, "OK"))
            {
                return false;
            }
            Logger.Log(TraceEventType.Verbose,
                "Successfully finished sending InOutRanges in SendInOutRanges method,Clock class");
            return true;
        }

        private bool HdlcSendInOutRanges(IList<TimeRangeString> inOutRanges)
        {
            bool result = true;
            var buffer = new byte[5];

            for (int i = 0; i < 4; i++)
            {
                // Same byte layout as the reader schedule: Enable in byte 0 and hours and minutes
                // in bytes 1-4. Here it is written to the Displacement parameter, one index per
                // range.
                if (string.IsNullOrEmpty(inOutRanges[i].BeginTime) || string.IsNullOrEmpty(inOutRanges[i].EndTime))
                {
                    for (int j = 0; j < buffer.Length; j++)
                    {
                        buffer[j] = 0;
                    }
                    inOutRanges[i].Enable = false;
                }
                else
                {
                    buffer[1] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(0, 2)))[0];
                    buffer[2] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].BeginTime.Substring(3, 2)))[0];
                    buffer[3] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(0, 2)))[0];
                    buffer[4] = Hdlc.Int32ToBytes(int.Parse(inOutRanges[i].EndTime.Substring(3, 2)))[0];
                }
                buffer[0] = (byte)(inOutRanges[i].Enable ? 1 : 0);

                result &= WriteHdlcParameter(HdlcParameters.Displacement, i, buffer);
                Thread.Sleep(50);
            }
            return result;
        }
    }
}
