/*
 * Drives an access-control terminal over a Connection, mostly by building HDLC command frames
 * whose first byte selects the operation and whose reply bytes are decoded with the Hdlc helpers.
 * Record reading keeps a buffer of raw 16-byte records: GetRecord fills it from the device when it
 * is empty and parses the head, and NextRecord drops the head and refetches once the last one is
 * consumed. User, time-zone and holiday-table lists are read in pages: a memory-status query gives
 * the count of used entries, then repeated requests resume one past the last index received.
 * Device settings go through a generic parameter read/write pair that the typed getters and
 * setters wrap. Most commands throw on an empty reply or a non-success result rather than
 * returning false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TorleTor
{
    /// <summary>
    /// AccessControlR2
    /// </summary>
    public class AccessControlR2 : Device
    {
        #region Fields

        /// <summary>
        /// Raw 16-byte records fetched from the device but not yet consumed; index 0 is the current
        /// record that GetRecord parses, and NextRecord removes it.
        /// </summary>
        private readonly List<byte[]> _records = new List<byte[]>();

        /// <summary>
        /// Second character of the text reply to the emptiness query; it is set only in IsEmpty.
        /// </summary>
        private byte _lastExecutedCommandCode;

        /// <summary>
        /// The four device info fields are filled by ReadDevInfo, which overwrites all of them on
        /// each call.
        /// </summary>
        private string _hdlcDevModel;

        private string _hdlcDevVer;

        private string _hdlcDevMem;

        private string _hdlcDevCam;
 
        #endregion

        #region Constructors

        /// <summary>
        /// AccessControlR2 4arg ctor. No zero argument ctor since, no default-able properties we have here and also there is no way to find devices.
        /// <para></para>
        /// Creates a working AccessControlR2 instance.
        /// <para></para>
        /// (Serial) Baudrate , parity , data bits and stop bits of connection have to match with device.
        /// <para></para>
        /// Source and dest addresses, and encryption mode are created during hardware and Csharp lib initialization.
        /// </summary>
        public AccessControlR2(Connection connection, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.Hdlc, sourceAddress, destAddress, encryptionMode);
            //Success
            Logger.Log(TraceEventType.Verbose, "Create PosDevice Successfully.");
        }

        /// <summary>
        /// AccessControlR2 1arg ctor.
        /// <para></para> 
        /// Creates a working AccessControlR2 instance.
        /// <para></para>
        /// BaudRate , Parity , DataBits and StopBits of connection have to match with device.
        /// <para></para>
        /// Source, dest Addresses , and encryption mode are created during hardware and Csharp lib initialization.
        /// </summary>
        public AccessControlR2(Connection connection)
            : this(connection, 1, 1, EncryptionMode.None)
        {
        }
        #endregion

        #region Public And Protected Methods

        /// <summary>
        /// Get the DateTime of Device , the calendar that DateTime is based on it , has been defined by CalendarType Parameter
        /// </summary>
        /// <remarks>value of returned DateTime has been Represented in Christian calendar standard</remarks>
        public override DateTime GetDateTime()
        {
            Logger.Log(TraceEventType.Verbose, "AccessControlR2, Getting DateTime from Device.");
            try
            {
                // Command 0x03 with a zero parameter byte requests the clock; a null or empty
                // reply is treated as an invalid record rather than parsed.
                var response = _connection.SendCommandAndGetHdlcResult(new[] { (byte)0x03, (byte)0x00 });
                if (response == null || response.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                var result = Hdlc.BytesToDateTime(response);
                Logger.Log(TraceEventType.Verbose, "AccessControlR2, Getting DateTime Compelted Successfully.");
                return result;
            }
            catch (Exception ex)
            {
                // Failures are logged at Verbose level and rethrown unchanged, so callers still
                // see the original exception type.
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting DateTime Compelted With Error :\r\n {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Set the DateTime of device based on dateTime param which has been established in Christian Calendar standard 
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            Logger.Log(TraceEventType.Verbose, "AccessControlR2, Setting DateTime from Device.");
            // The frame is command byte 4 followed by the full Hdlc.DateTimeToBytes encoding, so
            // it is one byte longer than that encoding.
            var buffer = Hdlc.DateTimeToBytes(dateTime);
            var cmd = new byte[buffer.Length + 1];
            cmd[0] = 4;
            Array.Copy(buffer, 0, cmd, 1, buffer.Length);
            try
            {
                // Only a reply that Hdlc.GetResultType classifies as success is accepted; any
                // other result becomes a HardwareException, which the catch below logs and
                // rethrows.
                var result = Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(cmd));
                if(result != HdlcResults.Success)
                    throw new HardwareException("Set DateTime Error");
                Logger.Log(TraceEventType.Verbose, "AccessControlR2, Setting DateTime Compelted Successfully.");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Setting DateTime Compelted With Error :\r\n {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Get The Device Model
        /// </summary>
        public override string GetModel()
        {
            // Device info is requested anew on every call, with no caching, so each model or
            // version lookup costs one round trip.
            ReadDevInfo();
            return _hdlcDevModel;
        }

        /// <summary>
        /// Get Firmware Version
        /// </summary>
        public override string GetFirmwareVersion()
        {
            ReadDevInfo();
            return _hdlcDevVer;
        }

        /// <summary>
        /// Check for empty records
        /// </summary>
        public override bool IsEmpty()
        {
            // While buffered records remain, the device is not asked at all, because at least one
            // unread record is known to exist.
            if (_records.Count > 0) return false;
            // This query uses the text channel rather than the HDLC byte channel; the request is
            // the single character 0x02.
            var response = _connection.SendCommandAndGetResult(((char)0x02).ToString());
            if (string.IsNullOrEmpty(response))
            {
                throw new InvalidRecordException(response);
            }
            // The reply is read at positions 0 and 1, so it is expected to hold at least two
            // characters; a one-character reply throws IndexOutOfRangeException here.
            _lastExecutedCommandCode = (byte)response[1];
            // A NUL first character means the device reports no records.
            return response[0] == '\0';
        }

        /// <summary>
        /// Get one record
        /// </summary>
        public override Record GetRecord()
        {
            // The first fetch uses command 0x40; NextRecord uses 0x41 for follow-up fetches.
            return GetRecord(false);
        }

        /// <summary>
        /// Iterate to next record
        /// </summary>
        public override void NextRecord()
        {
            // When the head is the only buffered record, removing it empties the buffer, so the
            // next batch is fetched at once with command 0x41 and GetRecord has data again; with
            // an already empty buffer RemoveAt(0) throws ArgumentOutOfRangeException.
            if (_records.Count == 1)
            {
                _records.RemoveAt(0);
                GetRecord(true);
            }
            else
                _records.RemoveAt(0);
        }

        /// <summary>
        /// Dump all records
        /// </summary>
        public List<AccessControl2Record> Dump(int startAddress, int count, out List<byte[]> badRecords)
        {
            var res = new List<AccessControl2Record>();
            badRecords = new List<byte[]>();
            var c = 0;
            // Request frame: command 0x40 in byte 0, then the four bytes of the absolute record
            // address produced by Hdlc.Int32ToBytes.
            var buf = new byte[5];
            buf[0] = 0x40;
            // A negative start address skips the loop, so an empty list is returned without any
            // request being sent.
            if (startAddress >= 0)
                while (c < count)
                {
                    // Each request asks from startAddress plus the number of records counted so
                    // far, so the next request resumes right after the previous batch.
                    Array.Copy(Hdlc.Int32ToBytes(startAddress + c), 0, buf, 1, 4);
                    var response = _connection.SendCommandAndGetHdlcResult(buf);
                    if (response == null || response.Length == 0)
                        throw new InvalidRecordException(string.Empty);
                    // A one-byte reply signals that no more records exist and ends the dump early,
                    // even if fewer than count were read.
                    if (response.Length <= 1)
                        break;
                    // The reply is cut into 16-byte slices; its length is expected to be a
                    // multiple of 16, since a shorter final slice makes Array.Copy throw.
                    for (var i = 0; i < response.Length; i += 16)
                    {
                        var record = new byte[16];
                        Array.Copy(response, i, record, 0, 16);
                        AccessControl2Record parsedResult;
                        if (AccessControl2Record.TryParse(record, out parsedResult))
                        {
                            res.Add(parsedResult);
                        }
                        else
                            badRecords.Add(record);
                        // Parsed and bad records both advance c, and a whole batch is consumed
                        // before count is checked again, so the result can exceed count: for count
                        // 10 and batches of 8, the second request starts at startAddress+8 and c
                        // ends at 16.
                        c++;
                    }
                }
            return res;
        }

        /// <summary>
        /// Guarantees that default timeZone(single time zone that represent constant allowed access for all day , indexed 255) already is defined.  
        /// </summary>
        public bool CreateUser(AccessControlUser user)
        {
            // Frame layout: byte 0 is command 0x10, bytes 1-5 the user code, 6-9 the password,
            // 10-15 valid-from, 16-21 valid-until, 22 the time-zone id, and 23-32 zero.
            var command = new byte[33];
            command[0] = 0x10;
            var code = Hdlc.Int64ToBytes(user.Code);
            var password = Hdlc.Int32ToBytes(user.Password);
            var validFrom = Hdlc.DateTimeToBytes(user.ValidFrom);
            var validUntil = Hdlc.DateTimeToBytes(user.ValidUntil);
            var tzId = Hdlc.Int32ToBytes(user.TimeZoneId);
            // Only five bytes of the code conversion and one byte of the time-zone id are sent, so
            // those values must fit those widths in whatever byte order Hdlc produces.
            Array.Copy(code, 0, command, 1, 5);
            Array.Copy(password, 0, command, 6, 4);
            // Both date encodings are copied from their second byte onward, dropping the first
            // byte and keeping six.
            Array.Copy(validFrom, 1, command, 10, 6);
            Array.Copy(validUntil, 1, command, 16, 6);
            Array.Copy(tzId, 0, command, 22, 1);
            for (var i = 0; i < 10; ++i)
                command[23 + i] = 0;
            // Any non-success result throws, so the method returns true only when the device
            // confirms.
            var result = Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(command));
            if (result != HdlcResults.Success)
                throw new HardwareException("Create User Error");
            return true;
        }

        public AccessControlUser GetUserDataByCode(long code)
        {
            // The code uses the same five-byte width as CreateUser, placed after command byte
            // 0x13.
            var codeBytes = Hdlc.Int64ToBytes(code);
            var command = new byte[6];
            command[0] = 0x13;
            Array.Copy(codeBytes, 0, command, 1, 5);
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            // A single-byte reply that is not success means no such user and yields null; a longer
            // reply is parsed as user data.
            if (response.Length == 1 && Hdlc.GetResultType(response) != HdlcResults.Success)
                return null;
            return AccessControlUser.Parse(response);
        }

        public AccessControlUser GetUserDataByIndex(short index)
        {
            // The frame is command 0x13 followed by every byte of the Int16ToBytes conversion of
            // index, so its length follows that conversion.
            var commandData = Hdlc.Int16ToBytes(index);
            var command = new byte[commandData.Length + 1];
            command[0] = 0x13;
            Array.Copy(commandData, 0, command, 1, commandData.Length);
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (response.Length == 1 && Hdlc.GetResultType(response) != HdlcResults.Success)
                return null;
            return AccessControlUser.Parse(response);
        }

        public bool DeleteUserByCode(long code)
        {
            // The frame is command 0x11 plus the same five-byte code slice that CreateUser sends.
            var codeBytes = Hdlc.Int64ToBytes(code);
            var command = new byte[6];
            command[0] = 0x11;
            Array.Copy(codeBytes, 0, command, 1, 5);
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            // Unlike the lookups, a non-success reply here throws instead of yielding null.
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete User By Code Error");
            return true;
        }

        public bool DeleteUserByIndex(short index)
        {
            // Same frame shape as GetUserDataByIndex, but with command 0x11.
            var commandData = Hdlc.Int16ToBytes(index);
            var command = new byte[commandData.Length + 1];
            command[0] = 0x11;
            Array.Copy(commandData, 0, command, 1, commandData.Length);
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete User By Index Error");
            return true;
        }

        public bool GetUsersMemoryStatus(out int usersMemoryCapacity, out int usedMemory)
        {
            // Command 0x15 returns the capacity in bytes 0-1 and the used count in bytes 2-3; the
            // method either returns true or throws.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x15 });
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            usersMemoryCapacity = Hdlc.BytesToInt32(response, 0, 2);
            usedMemory = Hdlc.BytesToInt32(response, 2, 2);
            return true;
        }

        public List<AccessControlUserIdData> GetUsersList()
        {
            var result = new List<AccessControlUserIdData>();
            int usersMemoryCapacity, usedMemory;
            if (!GetUsersMemoryStatus(out usersMemoryCapacity, out usedMemory))
                return result;
            // Pages are collected until the number of entries reaches the used count the device
            // reported.
            var buffer = new List<byte[]>(usedMemory);
            short sFrom = 0;
            var command = new byte[3];
            command[0] = 0x14;
            while (buffer.Count < usedMemory)
            {
                // Bytes 1-2 carry the start index for this page; the first page starts at 0.
                Array.Copy(Hdlc.Int16ToBytes(sFrom), 0, command, 1, 2);
                var response = _connection.SendCommandAndGetHdlcResult(command);
                if (response == null || response.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // A single-byte 0x01 reply ends paging early, so fewer than usedMemory entries may
                // be returned.
                if (response.Length == 1 && response[0] == 0x01)
                    break;
                // Each entry is 7 bytes, a 2-byte index followed by a 5-byte user code, and both
                // are decoded after the loop.
                for (var i = 0; i < response.Length; i += 7)
                {
                    var resultBuf = new byte[7];
                    Array.Copy(response, i, resultBuf, 0, 7);
                    buffer.Add(resultBuf);
                }
                // The next page starts one past the index of the last entry received: if a page
                // ends with index 5, the next request asks from 6. The cast to short makes 32767 +
                // 1 wrap to -32768.
                sFrom = (short)(Hdlc.BytesToInt16(buffer[buffer.Count - 1], 0, 2) + 1);
            }
            foreach (var res in buffer)
            {
                result.Add(new AccessControlUserIdData(Hdlc.BytesToInt16(res, 0, 2), Hdlc.BytesToInt64(res, 2, 5)));
            }
            return result;
        }

        /// <summary>
        /// Deletes All users or card ... that index value is {a...z , A...Z, SPACE,NUL,",%}. 
        /// </summary>
        public bool DeleteAllUsers()
        {
            // Command 0x12 carries no data bytes.
            var result = Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(new byte[] { 0x12 }));
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete All Users Error");
            return true;
        }

        public bool CreateTimeZone(AccessControlTimeZone timeZone)
        {
            // Frame: byte 0 is command 0x20 and byte 1 the zone index, then four bytes (start
            // hour, start minute, end hour, end minute) for each day type and section, then the
            // holiday-table index, all inside a 163-byte buffer.
            var command = new byte[163];
            command[0] = 0x20;
            // Only element 0 of each conversion is sent, so every value must fit in that single
            // byte.
            command[1] = Hdlc.Int16ToBytes(timeZone.Index)[0];
            var counter = 2;
            // The declared order of the day-type and day-section enums fixes the byte positions,
            // so reordering either enum changes the frame.
            foreach (AccessControlDayType time in System.Enum.GetValues(typeof(AccessControlDayType)))
            {
                foreach (AccessControlDaySection section in System.Enum.GetValues(typeof(AccessControlDaySection)))
                {
                    command[counter] = Hdlc.Int32ToBytes(timeZone[time][section].Start.Hour)[0];
                    command[counter + 1] = Hdlc.Int32ToBytes(timeZone[time][section].Start.Minute)[0];
                    command[counter + 2] = Hdlc.Int32ToBytes(timeZone[time][section].End.Hour)[0];
                    command[counter + 3] = Hdlc.Int32ToBytes(timeZone[time][section].End.Minute)[0];
                    counter += 4;
                }
            }
            // After the loops, counter points just past the last section, which is where the
            // holiday-table index goes.
            command[counter] = Hdlc.Int32ToBytes(timeZone.HolidayTableIndex)[0];
            var result = Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(command));
            if (result != HdlcResults.Success)
                throw new HardwareException("Create Time Zone Error");
            return true;
        }

        public AccessControlTimeZone GetTimeZone(byte index)
        {
            // The frame is command 0x23 plus one index byte; a single-byte non-success reply
            // yields null instead of a parsed zone.
            var command = new byte[] { 0x23, Hdlc.Int16ToBytes(index)[0] };
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (response.Length == 1 && Hdlc.GetResultType(response) != HdlcResults.Success)
                return null;
            return AccessControlTimeZone.Parse(response);
        }

        public bool DeleteTimeZone(byte timeZoneIndex)
        {
            // The frame is command 0x21 followed by one byte for the index.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x21, Hdlc.Int16ToBytes(timeZoneIndex)[0] });
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete Time Zone Error");
            return true;
        }

        public bool DeleteAllTimeZones()
        {
            // Command 0x22 carries no data bytes.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x22 });
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete All Time Zones Error");
            return true;
        }

        public bool GetTimeZonesMemoryStatus(out int timeZonesMemoryCapacity, out int usedMemory)
        {
            // Command 0x25 returns two one-byte fields, the capacity at offset 0 and the used
            // count at offset 1.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x25 });
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            timeZonesMemoryCapacity = Hdlc.BytesToInt32(response, 0, 1);
            usedMemory = Hdlc.BytesToInt32(response, 1, 1);
            return true;
        }

        public List<byte> GetTimeZonesList()
        {
            int timeZonesMemoryCapacity, usedMemory;
            // The used count from the status query tells LoadCustomIndexes how many indexes to
            // collect with command 0x24.
            return GetTimeZonesMemoryStatus(out timeZonesMemoryCapacity, out usedMemory) ? LoadCustomIndexes(0x24, usedMemory) : new List<byte>();
        }

        public bool CreateHolidayTable(AccessControlHolidayTable accessControlHolidayTable)
        {
            // Frame: command 0x30 and the table index, then eight bytes for each month type, each
            // byte packing four days at two bits each, inside a 98-byte buffer.
            var command = new byte[98];
            command[0] = 0x30;
            command[1] = Hdlc.Int16ToBytes(accessControlHolidayTable.Index)[0];
            var counter = 2;
            foreach (AccessControlMonthType time in System.Enum.GetValues(typeof(AccessControlMonthType)))
            {
                // Days 0-31 of a month go four to a byte: day i in bits 7-6, i+1 in bits 5-4, i+2
                // in bits 3-2 and i+3 in bits 1-0. For day values 1, 0, 2, 3 the byte is 0x40 |
                // 0x00 | 0x08 | 0x03 = 0x4B.
                for (byte i = 0; i < 32; i += 4)
                {
                    // Each day value is expected to fit in two bits; a larger value would spill
                    // into the neighbouring day's bits after shifting.
                    byte res = (byte)((byte)accessControlHolidayTable[time][(byte)i] << 6);
                    res |= (byte)((byte)accessControlHolidayTable[time][(byte)(i + 1)] << 4);
                    res |= (byte)((byte)accessControlHolidayTable[time][(byte)(i + 2)] << 2);
                    res |= (byte)accessControlHolidayTable[time][(byte)(i + 3)];
                    command[counter] = Hdlc.Int16ToBytes(res)[0];
                    counter++;
                }
            }
            var result = Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(command));
            if (result != HdlcResults.Success)
                throw new HardwareException("Create Holiday Table Error");
            return true;
        }

        public AccessControlHolidayTable GetHolidayTable(byte index)
        {
            // The frame is command 0x33 plus one index byte; a single-byte non-success reply
            // yields null.
            var command = new byte[] { 0x33, Hdlc.Int16ToBytes(index)[0] };
            var response = _connection.SendCommandAndGetHdlcResult(command);
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (response.Length == 1 && Hdlc.GetResultType(response) != HdlcResults.Success)
                return null;
            return AccessControlHolidayTable.Parse(response);
        }

        public bool DeleteHolidayTable(byte holidayTableIndex)
        {
            // The frame is command 0x31 followed by one byte for the index.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x31, Hdlc.Int16ToBytes(holidayTableIndex)[0] });
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete Holiday Table Error");
            return true;
        }

        public bool DeleteAllHolidayTables()
        {
            // Command 0x32 carries no data bytes.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x32 });
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete All Holiday Tables Error");
            return true;
        }

        public bool GetHolidayTablesMemoryStatus(out int holidayTablesMemoryCapacity, out int usedMemory)
        {
            // Command 0x35 returns two one-byte fields, the capacity at offset 0 and the used
            // count at offset 1.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x35 });
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            holidayTablesMemoryCapacity = Hdlc.BytesToInt32(response, 0, 1);
            usedMemory = Hdlc.BytesToInt32(response, 1, 1);
            return true;
        }

        public List<byte> GetHolidayTablesList()
        {
            int holidayTablesMemoryCapacity, usedMemory;
            // The used count tells LoadCustomIndexes how many table indexes to collect with
            // command 0x34.
            return GetHolidayTablesMemoryStatus(out holidayTablesMemoryCapacity, out usedMemory) ? LoadCustomIndexes(0x34, usedMemory) : new List<byte>();
        }

        public bool GetEventsMemoryStatus(out int eventsMemoryCapacity, out int usedMemory, out int readPointer, out int writePointer)
        {
            // Command 0x45 returns four 4-byte fields in order: capacity, used count, read pointer
            // and write pointer.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x45 });
            if (response == null || response.Length == 0)
                throw new InvalidRecordException(string.Empty);
            eventsMemoryCapacity = Hdlc.BytesToInt32(response, 0, 4);
            usedMemory = Hdlc.BytesToInt32(response, 4, 4);
            readPointer = Hdlc.BytesToInt32(response, 8, 4);
            writePointer = Hdlc.BytesToInt32(response, 12, 4);
            return true;
        }

        public bool DeleteAllEvents()
        {
            // Command 0x42 carries no data bytes.
            var response = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x42 });
            var result = Hdlc.GetResultType(response);
            if (result != HdlcResults.Success)
                throw new HardwareException("Delete All Events Error");
            return true;
        }

        /// <summary>
        /// Get DayLight Saving status (if its enabled at the moment ?!)
        /// </summary>
        public bool GetDayLightSaving()
        {
            // Only a reply byte of 0 or 1 is accepted; any other value throws.
            return GetStateParameter(AccessControlR2Parameters.DaylightSaving);
        }

        /// <summary>
        /// Set DayLight Saving status
        /// </summary>
        public bool SetDayLightSaving(bool enable)
        {
            return SetStateParameter(AccessControlR2Parameters.DaylightSaving, enable);
        }

        /// <summary>
        /// Get Device Address
        /// </summary>
        public int GetAddress()
        {
            // The whole parameter reply is decoded by Hdlc.BytesToInt32.
            return GetNumberParameter(AccessControlR2Parameters.DeviceAddress);
        }

        /// <summary>
        /// Set Device Address
        /// </summary>
        public bool SetAddress(byte value)
        {
            // The address is written as a single byte.
            return SetNumberParameter(AccessControlR2Parameters.DeviceAddress, value, 1);
        }

        /// <summary>
        /// Get BaudRate
        /// </summary>
        public int GetBaudRate()
        {
            // The device stores the rate as a code from 0 to 7, so code 3 returns 9600; any other
            // code throws.
            switch (GetNumberParameter(AccessControlR2Parameters.BaudRate))
            {
                case 0: return 1200;
                case 1: return 2400;
                case 2: return 4800;
                case 3: return 9600;
                case 4: return 19200;
                case 5: return 38400;
                case 6: return 57600;
                case 7: return 115200;
                default: throw new HardwareException("Unknown Baud Rate");
            }
        }

        /// <summary>
        /// Set BaudRate
        /// </summary>
        public bool SetBaudRate(int baudrate)
        {
            var value = 0;
            // The requested rate is rounded up to the nearest supported rate and clamped to 1200
            // below and 115200 above: 10000 becomes 19200 and code 4, while 200000 becomes 115200
            // and code 7.
            if (baudrate <= 1200)
            {
                baudrate = 1200;
            }
            else if (baudrate <= 2400)
            {
                baudrate = 2400;
            }
            else if (baudrate <= 4800)
            {
                baudrate = 4800;
            }
            else if (baudrate <= 9600)
            {
                baudrate = 9600;
            }
            else if (baudrate <= 19200)
            {
                baudrate = 19200;
            }
            else if (baudrate <= 38400)
            {
                baudrate = 38400;
            }
            else if (baudrate <= 57600)
            {
                baudrate = 57600;
            }
            else if (baudrate <= 115200)
            {
                baudrate = 115200;
            }
            else
            {
                baudrate = 115200;
            }
            // At this point baudrate is always one of the eight supported rates, so exactly one
            // case matches.
            switch (baudrate)
            {
                case 1200: value = 0; break;
                case 2400: value = 1; break;
                case 4800: value = 2; break;
                case 9600: value = 3; break;
                case 19200: value = 4; break;
                case 38400: value = 5; break;
                case 57600: value = 6; break;
                case 115200: value = 7; break;
            }
            return SetNumberParameter(AccessControlR2Parameters.BaudRate, value, 1);
        }

        /// <summary>
        /// Get CalendarType
        /// </summary>
        public DateType GetCalendarType()
        {
            // Code 0 maps to Christian and 1 to Solar; any other code throws.
            switch (GetNumberParameter(AccessControlR2Parameters.CalendarType))
            {
                case 0: return DateType.Christian;
                case 1: return DateType.Solar;
                default: throw new HardwareException("Unknown Calendar Type");
            }
        }

        /// <summary>
        /// Set CalendarType
        /// </summary>
        public bool SetCalendarType(DateType dateType)
        {
            // Any DateType other than Christian is written as 1, which GetCalendarType reads back
            // as Solar.
            var value = dateType == DateType.Christian ? 0 : 1;
            return SetNumberParameter(AccessControlR2Parameters.CalendarType, value, 1);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A linear search that returns the whole first item containing itemName, matched with
        /// culture-sensitive IndexOf; it returns an empty string when no item matches.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (var i = 0; i < items.Count; ++i)
            {
                if (items[i].IndexOf(itemName) >= 0)
                    return items[i];
            }
            return string.Empty;
        }

        private void ReadDevInfo()
        {
            // Device info uses the text channel with the single-character request 0x01, and the
            // reply is a semicolon-separated list.
            var request = ((char)0x01).ToString();
            var response = _connection.SendCommandAndGetResult(request);
            if (string.IsNullOrEmpty(response))
            {
                throw new InvalidRecordException(response);
            }
            var items = response.Split(';');
            // The model is taken by position from the first field, while the other fields are
            // found by name anywhere in the list.
            _hdlcDevModel = items[0];
            _hdlcDevVer = GetDevInfoItem(items, "VER");
            _hdlcDevMem = GetDevInfoItem(items, "Rec");
            _hdlcDevCam = GetDevInfoItem(items, "CAM");
        }

        /// <summary>
        /// Fills the buffer only when it is empty, then parses the head record without removing it,
        /// so repeated calls return the same record until NextRecord advances; it returns null when
        /// the device reports no records.
        /// </summary>
        private Record GetRecord(bool useCtrlIAndC)
        {
            Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting Records from Device with Ctrl+I={0} .", useCtrlIAndC));
            AccessControl2Record res = null;
            try
            {
                if (_records.Count == 0)
                {
                    // Command 0x41 is used when useCtrlIAndC is true, otherwise 0x40.
                    var response = _connection.SendCommandAndGetHdlcResult(useCtrlIAndC ? new byte[] { 0x41 } : new byte[] { 0x40 });
                    if (response == null || response.Length == 0)
                        throw new InvalidRecordException(string.Empty);
                    // A one-byte reply is taken to mean no records, which leaves the buffer empty
                    // and the result null.
                    if (response.Length > 1)
                    {
                        for (var i = 0; i < response.Length; i += 16)
                        {
                            var record = new byte[16];
                            Array.Copy(response, i, record, 0, 16);
                            _records.Add(record);
                        }
                    }
                }
                if (_records.Count > 0)
                {
                    var record = _records[0];
                    AccessControl2Record parsedResult;
                    var parsed = AccessControl2Record.TryParse(record, out parsedResult);
                    // An unparseable head throws with its bytes decoded as Windows-1252 text in
                    // the message; the record stays in the buffer, so GetRecord keeps failing
                    // until NextRecord removes it.
                    if (!parsed)
                        throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(record));
                    res = parsedResult;
                }
                Logger.Log(TraceEventType.Verbose, "AccessControlR2, Getting Records Compelted Successfully.");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Verbose, string.Format("AccessControlR2, Getting Records Compelted With Error :\r\n {0}", ex));
                throw;
            }
            return res;
        }

        /// <summary>
        /// Pages through one-byte indexes: each reply byte is one index, and requests continue
        /// until count indexes have been collected.
        /// </summary>
        private List<byte> LoadCustomIndexes(byte commandCode, int count)
        {
            var result = new List<byte>();
            byte sFrom = 0;
            var command = new byte[2];
            command[0] = commandCode;
            while (result.Count < count)
            {
                // Byte 1 is the start index, and the first request uses 0.
                command[1] = sFrom;
                var response = _connection.SendCommandAndGetHdlcResult(command);
                // An empty reply throws instead of being treated as the end of the list.
                if (response == null || response.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // Every reply byte is appended, so the list can exceed count when the last page
                // returns more than needed; if the last index is 255, the byte cast wraps the next
                // start to 0.
                for (var i = 0; i < response.Length; i++)
                {
                    result.Add(response[i]);
                }
                // The next request starts one past the last index received.
                sFrom = (byte)(result[result.Count - 1] + 1);
            }
            return result;
        }

        private byte[] ReadParameter(AccessControlR2Parameters parameter)
        {
            // Index -1 selects the short frame, which has no index byte.
            return ReadParameter(parameter, -1);
        }

        private byte[] ReadParameter(AccessControlR2Parameters parameter, int index)
        {
            // Frame: 0x50, the parameter id, and an index byte only when index is non-negative;
            // indexes above 255 are truncated by the byte cast.
            var command = new byte[index < 0 ? 2 : 3];
            command[0] = 0x50;
            command[1] = (byte)parameter;
            if (index >= 0)
                command[2] = (byte)index;
            var response = _connection.SendCommandAndGetHdlcResult(command);
            // Only a null reply is rejected; an empty reply is returned as is.
            if (response == null)
                throw new InvalidRecordException(string.Empty);

            return response;
        }

        private bool WriteParameter(AccessControlR2Parameters parameter, byte[] value)
        {
            return WriteParameter(parameter, -1, value);
        }

        private bool WriteParameter(AccessControlR2Parameters parameter, int index, byte[] value)
        {
            // Same layout as ReadParameter with command 0x51, followed by the value bytes, which
            // start at byte 3 when an index is present and at byte 2 otherwise.
            var command = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            command[0] = 0x51;
            command[1] = (byte)parameter;
            if (index >= 0)
            {
                command[2] = (byte)index;
                Array.Copy(value, 0, command, 3, value.Length);
            }
            else
                Array.Copy(value, 0, command, 2, value.Length);
            var response = _connection.SendCommandAndGetHdlcResult(command);
            // Returns false instead of throwing on a non-success reply, unlike most public
            // commands.
            return Hdlc.GetResultType(response) == HdlcResults.Success;
        }

        private int GetNumberParameter(AccessControlR2Parameters parameter)
        {
            var result = ReadParameter(parameter);
            // The whole reply is converted, so its width and byte order are left to
            // Hdlc.BytesToInt32.
            return Hdlc.BytesToInt32(result);
        }

        private bool SetNumberParameter(AccessControlR2Parameters parameter, int value, int len)
        {
            // Keeps the first len bytes of the Int32ToBytes conversion; with len 1 only element 0
            // is sent, so the value must fit in that byte under Hdlc's byte order.
            var val = Hdlc.Int32ToBytes(value);
            var buffer = new byte[len];
            Array.Copy(val, 0, buffer, 0, len);
            return WriteParameter(parameter, buffer);
        }

        private bool GetStateParameter(AccessControlR2Parameters parameter)
        {
            var result = ReadParameter(parameter);
            // Only reply byte 0 is examined, and an empty reply throws IndexOutOfRangeException
            // here.
            switch (result[0])
            {
                case 0: return false;
                case 1: return true;
                default: throw new HardwareException("Unknown Clock State");
            }
        }

        private bool SetStateParameter(AccessControlR2Parameters parameter, bool enable)
        {
            // True is written as 0x01 and false as 0x00, the same two values GetStateParameter
            // accepts.
            return WriteParameter(parameter, new[] { (byte)(enable ? 0x01 : 0x00) });
        }
        #endregion
    }
}
