using System;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// PosDevice Model
    /// </summary>
    public class PosDevice : Device
    {
        #region Constructor

        /// <summary>
        /// Create New PosDevice
        /// </summary>
        /// <param name="connection">Connection Of Device</param>
        /// <param name="sourceAddress">Source Address</param>
        /// <param name="destAddress">Destination Address</param>
        /// <param name="encryptionMode">Encryption Mode of Device</param>
        public PosDevice(Connection connection, int sourceAddress, int destAddress, EncryptionMode encryptionMode)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.Hdlc, sourceAddress, destAddress, encryptionMode);
            Logger.Log(System.Diagnostics.TraceEventType.Verbose, "Create PosDevice Successfully.");
        }
        /// <summary>
        /// Create New PosDevice
        /// </summary>
        /// <param name="connection">Connection Of Device</param>
        public PosDevice(Connection connection)
            : this(connection, 1, 1, EncryptionMode.None)
        {
        }
        #endregion

        #region Implementation of Device
        
        /// <summary>
        /// Gets Device DateTime
        /// </summary>
        /// <returns>Date and Time of Device</returns>
        public override DateTime GetDateTime()
        {
            var result = _connection.SendCommandAndGetResult(((char)PosDeviceCommand.GetDateTime).ToString());

            if (string.IsNullOrEmpty(result))
                throw new InvalidRecordException(result);

            // The reply is expected as yyyyMMddHHmmss. A reply shorter than 14 characters throws.
            int year = int.Parse(result.Substring(0, 4)),
                month = int.Parse(result.Substring(4, 2)),
                day = int.Parse(result.Substring(6, 2)),

                hour = int.Parse(result.Substring(8, 2)),
                min = int.Parse(result.Substring(10, 2)),
                second = int.Parse(result.Substring(12, 2));

            // A year of 1800 or less is treated as Persian calendar. For example, "14020101..."
            // converts through PersianCalendar, while 2023 is used as Gregorian.
            return (year <= 1800) ?
                      new System.Globalization.PersianCalendar().ToDateTime(year, month, day, hour, min, second, 0) :
                      new DateTime(year, month, day, hour, min, second, 0);
        }

        /// <summary>
        /// Sets Device DateTime
        /// </summary>
        /// <param name="dateTime">DateTime to Set to Device</param>
        public override void SetDateTime(DateTime dateTime)
        {
            // Code page 1252 maps each character of the command and digits to one byte.
            Encoding iranEncoding = System.Text.Encoding.GetEncoding(1252);
            var packet = _connection.SendCommandAndGetHdlcResult(iranEncoding.GetBytes(string.Format("{0}{1:yyyyMMddHHmmss}", (char)PosDeviceCommand.SetDateTime, dateTime)));

            if (GetResultType(packet) != PosDeviceResult.Successful)
                throw new HardwareException("Set DateTime Error");
        }
        
        /// <summary>
        /// Gets Terminal Info
        /// </summary>
        /// <param name="groupId">Group ID</param> 
        /// <param name="terminalId">Terminal ID</param> 
        /// <returns>True if Get Terminal Info</returns> 
        public bool GetTerminalInfo(out int groupId, out int terminalId)
        {
            var result = _connection.SendCommandAndGetResult(((char)PosDeviceCommand.GetTerminalInfo).ToString());

            if (string.IsNullOrEmpty(result))
                throw new InvalidRecordException(result);

            // The first eight characters are read as a four-digit group followed by a four-digit
            // terminal id.
            groupId = int.Parse(result.Substring(0, 4));
            terminalId = int.Parse(result.Substring(4, 4));

            return true;
        }

        /// <summary>
        /// Get Methode for Device Model
        /// </summary>
        /// <returns>Device Model</returns>
        public override string GetModel()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get Methode for Device Firmware version
        /// </summary>
        /// <returns>Device Firmware Version</returns>
        public override string GetFirmwareVersion()
        {
            var result = _connection.SendCommandAndGetResult(((char)PosDeviceCommand.GetFirmwareVersion).ToString());
            if (string.IsNullOrEmpty(result))
                throw new InvalidRecordException(result);
            return result;
        }

        /// <summary>
        /// Check Device is Empty or not
        /// </summary>
        /// <returns>True if Device is Empty</returns>
        public override bool IsEmpty()
        {
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.GetDumpModeStatus });
            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);
            // Dump here means the device service is open, and the user must close it before
            // reading.
            if (packet[0] == (char) PosDeviceResult.Dump)
                throw new PosDeviceServiceIsOpenException("Please Close Service.");
            // Only a Successful status byte counts as not empty. Any other status is reported as
            // empty.
            return packet[0] != (char)PosDeviceResult.Successful;
        }

        /// <summary>
        /// Get Dump of Device
        /// </summary>
        /// <returns>Dump of Device if Succussfull</returns>
        public override Record GetRecord()
        {
            var result = _connection.SendCommandAndGetResult(((char)PosDeviceCommand.Read).ToString());
            
            if (string.IsNullOrEmpty(result))
                throw new InvalidRecordException(result);

            // A leading Dump byte on Read is reported as not being in dump mode.
            if (result.Length > 0 && result[0] == (char)PosDeviceResult.Dump)
                throw new HardwareException("Not In Dump Mode Error");

            PosDeviceRecord tmp;
            if (!(PosDeviceRecord.TryParse(result, out tmp)))
                throw new InvalidRecordException(result);
            return tmp;
        }

        /// <summary>
        /// Get the Next Record of Device
        /// </summary>
        public override void NextRecord()
        {
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.NextRecord });
            if (GetResultType(packet) != PosDeviceResult.Successful)
            {
                if (packet.Length != 0 && packet[0] == (char) PosDeviceResult.Dump)
                    throw new HardwareException("Not In Dump Mode Error");
                
                throw new HardwareException("NextRecord Error");
            }

        }
        #endregion

        #region Methods
        
        /// <summary>
        /// Sets the Key of Sector
        /// </summary>
        /// <param name="sectorNo">Sector Number</param>
        /// <param name="keyType">KeyType of Sector</param>
        /// <param name="key">Key of Sector</param>
        /// <returns>True if Command Was Successful</returns>
        public bool SetSectorKey(byte sectorNo, MifareKeyType keyType, string key)
        {
            // Exactly 12 characters are required, and they are inserted as text after a two-digit
            // sector number and 'A' or 'B'. For example, sector 3 with KeyA gives "03A" followed
            // by the key.
            if (key.Length != 12)
                throw new HardwareException("Invalid Key : Key(000000000000-FFFFFFFFFFFF)");
            
            Encoding iranEncoding = System.Text.Encoding.GetEncoding(1252);
            var packet = _connection.SendCommandAndGetHdlcResult(iranEncoding.GetBytes(
                                                                                    string.Format("{0}{1:D2}{2}{3}",
                                                                                                  (char) PosDeviceCommand.SetSectorKey, 
                                                                                                  sectorNo,
                                                                                                  (keyType == MifareKeyType.KeyA) ? 'A' : 'B',
                                                                                                  key)));

            if (GetResultType(packet) != PosDeviceResult.Successful)
                throw new HardwareException("Set Sector Key Error");
            
            return true;
        }

        /// <summary>
        /// Reset Device Sale Limit
        /// </summary>
        /// <returns>True if Command Was Successful</returns>
        public bool ResetDeviceSaleLimit()
        {
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.ResetDeviceSaleLimit });

            if (GetResultType(packet) != PosDeviceResult.Successful)
                throw new HardwareException("Reset Device Sale Limit Error");

            return true;
        }
        #endregion

        #region CPU-Specific Methods

        /// <summary>
        /// Gets Type of Result Packet
        /// </summary>
        /// <param name="packet">Result Packet</param>
        /// <returns>PosDeviceResult of Result Packet</returns>
        private static PosDeviceResult GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);

            return (PosDeviceResult)packet[0];
        }

        /// <summary>
        /// Converts Byte Array To Int
        /// </summary>
        /// <param name="buffer">Hex Value</param>
        /// <returns>Converted Value To Int</returns>
        private static int HexToInt32(byte[] buffer, int index, int count)
        {
            var hex = string.Empty;
            for (var i = 0; i < count; i++)
            {
                // The bytes are joined as big-endian hex. A count of four with the top bit set
                // gives a negative value.
                hex += buffer[index + i].ToString("X2");
            }

            return int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        /// <summary>
        /// Returns Card's UID Number.
        /// </summary>
        /// <param name="uid">Card's UID Number</param>
        /// <returns>PosDeviceResult</returns>
        public PosDeviceResult GetCardUId(out long uid)
        {
            uid = -1;
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.GetCardUId });

            var result = GetResultType(packet);
            if (result == PosDeviceResult.Successful)
                uid = unchecked((uint)HexToInt32(packet, 1, 4));
            
            return result;
        }

        /// <summary>
        /// Returns The Card's Credit Value.
        /// </summary>
        /// <param name="uid">The Card's Credit Value</param>
        /// <returns>PosDeviceResult</returns>
        public PosDeviceResult GetCardCredit(out long uid)
        {
            uid = -1;
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.GetCardCredit });

            var result = GetResultType(packet);
            if (result == PosDeviceResult.Successful)
                uid = HexToInt32(packet, 1, 4);

            return result;
        }

        /// <summary>
        /// Decrement The Credit Of Card.
        /// </summary>
        /// <param name="value">Value To Be Decremented</param>
        /// <returns>PosDeviceResult</returns> 
        public PosDeviceResult DecrementCredit(int value)
        {
            // The value is sent as eight ASCII decimal digits, for example 150 becomes "00000150".
            // Values with more than eight digits are truncated, and negative values carry a '-'.
            string tmp = value.ToString().PadLeft(8, '0');
            var valuebytes = Encoding.GetEncoding(1252).GetBytes(tmp);
            var command = new byte[9];
            command[0] = (byte)(PosDeviceCommand.DecCardCredit);
            for (int i = 0; i < 8; i++)
                command[i + 1] = valuebytes[i];
            var packet = _connection.SendCommandAndGetHdlcResult(command);
            return GetResultType(packet);
        }

        /// <summary>
        /// Returns Total Sale of Device.
        /// </summary>
        /// <param name="totalSale">Total Sale</param>
        /// <param name="saleCount">Sale Count</param>
        /// <returns>PosDeviceResult</returns>
        public PosDeviceResult GetSaleInfo(out long totalSale, out int saleCount)
        {
            totalSale = -1;
            saleCount = -1;
            var packet = _connection.SendCommandAndGetHdlcResult(new[] { (byte)PosDeviceCommand.GetSaleInfo });

            var result = GetResultType(packet);
            if (result == PosDeviceResult.Successful)
            {
                // After the status byte, bytes 1 to 8 hold the total as ASCII decimal and bytes 9
                // to 13 hold the count.
                totalSale = long.Parse(Encoding.GetEncoding(1252).GetString(packet, 1, 8));
                saleCount = int.Parse(Encoding.GetEncoding(1252).GetString(packet, 9, 5));
            }
            return result;
        }
        #endregion
    }
}
