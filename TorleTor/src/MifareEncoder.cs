using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Configuration;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Functional Commands of Device
    /// </summary>
    public class MifareEncoder : Hardware
    {
        private const int HeaderLength = 6;

        /// <summary>
        /// Commands in Mifare Mode
        /// </summary>
        private enum CommandsFuncCode
        {
            /// <summary>
            /// Get Version Number of Mifare Card
            /// </summary>
            Version = 0x01,
            /// <summary>
            /// Request
            /// </summary>
            Request = 0x20,
            /// <summary>
            /// Reads the Unique Identification Number of Mifare Card.
            /// </summary>
            AntiCollition,
            /// <summary>
            /// Finds and Chooses a Mifare Card Based on its Unique Identification Number.
            /// </summary>
            SelectCard,
            /// <summary>
            /// Initialize (start) the Mifare Card Reader for specific sector
            /// </summary>
            Authenticate,
            /// <summary>
            /// Reads a 16Byte Contents of a Mifare Card Sector
            /// </summary>
            ReadBlock,
            /// <summary>
            /// Write a 16Byte Mifare Structure stored. Use only for sector trailer
            /// </summary>
            WriteBlock,
            /// <summary>
            /// Sets the Increment, Decrement or Initial value of a Value Block
            /// </summary>
            SetValue,
            /// <summary>
            /// Reads the value of a Mifare Card. Use only from the format of Value Block
            /// </summary>
            ReadValue,
            /// <summary>
            /// Specifically format a sector as Value Block
            /// </summary>
            CreateValueBlock,
            /// <summary>
            /// Accesses Mifare Card. sets a sector admittance condition.
            /// </summary>
            AccessCondition,
            /// <summary>
            /// Disables All Devices in the Range of the Reader Antenna.
            /// </summary>
            Halt,
            /// <summary>
            /// Saves the Mifare Card Auth-Key to the Reader.
            /// </summary>
            SaveKey,
            GetSecondSerialNumber,
            AuthenticatePlusKey = 46,
            RequestAll,

            /// <summary>
            /// Reset Device
            /// </summary>
            Reset = 0xEF,

            /// <summary>
            /// Write Factory 
            /// </summary>
            WriteFactory = 0x15,
            /// <summary>
            /// Read Factory
            /// </summary>
            ReadFactory = 0x16,
        };

        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        public string Version
        {
            get
            {
                byte[] versionBytes;
                // The request is repeated once on failure. If both attempts fail, an empty string
                // is returned rather than an exception.
                var result = SendCommandAndGetResult(CommandsFuncCode.Version, string.Empty, 24, out versionBytes);
                // 2- Try again if not success
                if (!result)
                    result = SendCommandAndGetResult(CommandsFuncCode.Version, string.Empty, 24, out versionBytes);

                 // Encoding.Default is the machine's ANSI code page, so non-ASCII firmware text
                 // can decode differently on different hosts.
                 string tempStr = result ? Encoding.Default.GetString(versionBytes) : string.Empty;
                // remove last character
                 if (tempStr.Length > 0)
                     tempStr = tempStr.Remove(tempStr.Length - 1);
                return tempStr;
            }
        }

        #region Constructor
        /// <summary>
        /// Creates and Initializes new Mifare Encoder instance
        /// </summary>
        /// <param name="connection">Connection to Device</param>
        public MifareEncoder(SerialConnection connection)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.GNetPlusMifare, 1);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Get Mifare Command and Get Result from Device(without Checksum in Command)
        /// </summary>
        /// <param name="func">Command Code</param>
        /// <param name="data">Data to Send</param>
        /// <param name="expectedLength">expected Receive Data Length. used to return result packet</param>
        /// <param name="result">Received Data</param>
        /// <returns>True if command was success!</returns>
        /// <remarks>EX: Version Command Code = 01h ==> Ack/Nak = 0x0106 + 24 Char(FirmWare Version)</remarks>
        private bool SendCommandAndGetResult(CommandsFuncCode func, string data, int expectedLength, out byte[] result)
        {
            try
            {
                _connection.IsForMifare = true;
                
                
                // Create Command for Mifare Mode
                var commandCreator = new StringBuilder(2 + data.Length);
                // The frame is built as hex text: two hex digits of function code, two of data
                // byte count, then the data already in hex. For example, ReadBlock of block 4
                // sends "250104".
                commandCreator.Append(((byte)func).ToString("X2"));
                // The length is the number of hex characters divided by two, so data must have an
                // even length. The cast binds before the division, so the quotient is an int that
                // cannot exceed 255.
                commandCreator.Append(((byte)data.Length / 2).ToString("X2"));
                commandCreator.Append(data);
                
                // Commands with no reply data still get one byte reserved, so the read waits for
                // at least a status byte past the header.
                if (expectedLength == 0)
                    expectedLength++;

                byte[] resultPacket;
                // The read length is the payload plus the six header bytes. For example, the
                // version request asks for 24 + 6 = 30 bytes.
                _connection.SendCommandAndGetResult(commandCreator.ToString(), out resultPacket, expectedLength + HeaderLength);
                var hasSuccess = GNetPlus.GetResultType(resultPacket) == GNetPlus.GNetPlusResults.Ack;
                // The returned payload drops the first two bytes of the packet, or only one byte
                // for SaveKey. It is built whether or not the device answered with Ack, so callers
                // must check the return value before using it.
                result = new byte[resultPacket.Length - (func == CommandsFuncCode.SaveKey ? 1 : 2)];
                Array.Copy(resultPacket, func == CommandsFuncCode.SaveKey ? 1 : 2, result, 0, resultPacket.Length - (func == CommandsFuncCode.SaveKey ? 1 : 2));
                
                return hasSuccess;
            }
            catch (Exception e)
            {
                // On any exception the out buffer is null and the error is only logged. Callers
                // that ignore the return value would then dereference null.
                result = null;
                Logger.Log(TraceEventType.Error, e.ToString());
                return false;
            }
            finally
            {
                // IsForMifare is always cleared here, even after a failure, so later non-Mifare
                // traffic on the shared connection is not framed as Mifare.
                _connection.IsForMifare = false;
            }
        }

        /// <summary>
        /// Returns Checksum value for given array
        /// </summary>
        /// <param name="input"> Given Array </param>
        /// <returns> Checksum value </returns>
        private byte GetChecksum(byte[] input)
        {
            // An empty input gives 0. Otherwise the result is the XOR of every byte.
            if (input.Length == 0)
            {
                return 0;
            }

            byte value = input[0];
            for (int i = 1; i < input.Length; ++i)
            {
                value = Convert.ToByte(value ^ input[i]);
            }
            return value;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Requests all devices in the range of reader antenna
        /// </summary>
        /// <param name="key">devices type, check MifareClass enum</param>
        /// <returns>True if command was success!</returns>
        public bool Request(out MifareClass key)
        {
            // The 1K value is only a default. When the command fails, the caller still sees
            // MIFARE_1K and must check the return value.
            key = MifareClass.MIFARE_1K;

            byte[] resultBytes;
            var result = SendCommandAndGetResult(CommandsFuncCode.Request, string.Empty, 2, out resultBytes);
            if (result)
            {
                key = (MifareClass)GNetPlus.BytesToInt16(resultBytes);
            }
            return result;
        }

        /// <summary>
        /// Reads the unique serial number of Requested card
        /// </summary>
        /// <returns>0 if Command failed, otherwise the card serial number</returns>
        public long AntiColision()
        {
            byte[] resultBytes;
            long cardSerialNumber = 0;
            if (SendCommandAndGetResult(CommandsFuncCode.AntiCollition, string.Empty, 4, out resultBytes))
            {
                // The reader returns four bytes. Zero is the return value for failure, so a card
                // whose serial really is 0 cannot be told apart from a failed read.
                cardSerialNumber = GNetPlus.BytesToInt64(resultBytes);
            }
            return cardSerialNumber;
        }

        /// <summary>
        /// To Find and Choose Mifare Card Based on Its Unique Identification Number
        /// </summary>
        /// <param name="cardSerialNumber">Card Serial Number</param>
        /// <param name="piccSize">Card Size</param>
        /// <returns>True if command was success!</returns>
        public bool Select(long cardSerialNumber, out short piccSize)
        {
            byte[] resultBytes;

            // "X2" sets only a minimum width. The serial is then left-padded to eight hex digits,
            // for example 0x1A2B becomes "00001A2B".
            string data = cardSerialNumber.ToString("X2").Trim();
            data = data.PadLeft(8, '0');

            piccSize = 0;
            var result = SendCommandAndGetResult(CommandsFuncCode.SelectCard, data, 1, out resultBytes);
            if (result)
            {
                piccSize = resultBytes[0];
            }
            return result;
        }

        /// <summary>
        /// Authenticates the given sector with the key stored in the reader.
        /// </summary>
        /// <param name="keyType">Authentication mode to be used(KeyA or KeyB) </param>
        /// <param name="sectorId">Sector ID</param>
        /// <returns>True if command was success!</returns>
        public bool Authenticate(MifareDeviceKeyType keyType, short sectorId)
        {
            byte[] resultBytes;

            var data = new StringBuilder(4);
            // The key type and the sector are each truncated to one byte. Sector values above 255
            // wrap around.
            data.Append(((byte)keyType).ToString("X2"));
            data.Append(((byte)sectorId).ToString("X2"));

            bool result = SendCommandAndGetResult(CommandsFuncCode.Authenticate, data.ToString(), 0, out resultBytes);
            return result;
        }

        /// <summary>
        /// Authentication Plus Key
        /// </summary>
        /// <param name="keyType"> keyType </param>
        /// <param name="sectorId"> sectorId</param>
        /// <param name="keyValue"> keyValue </param>
        /// <returns> operation result </returns>
        public bool AuthenticatePlusKey(MifareDeviceKeyType keyType, short sectorId, string keyValue)
        {
            byte[] resultBytes;
            var data = new StringBuilder(8);
            data.Append(((byte)keyType).ToString("X2"));
            data.Append(((byte)sectorId).ToString("X2"));

            // Keys shorter than 12 hex digits are padded on the left with 'F'. Longer keys are
            // sent unchanged, which makes the frame length byte larger.
            keyValue = keyValue.PadLeft(12, 'F');
            data.Append(keyValue);

            return SendCommandAndGetResult(CommandsFuncCode.AuthenticatePlusKey, data.ToString(), 0, out resultBytes);
        }

        /// <summary>
        /// Save Mifare Card Auth-Key to the Reader (optional)
        /// </summary>
        /// <param name="keyType">Key type mode to Save. 0x00 ==> KeyA 0x01 ==> KeyB</param>
        /// <param name="sectorId">Sector Id</param>
        /// <param name="keyValue">Key-Value to Save</param>
        /// <returns>True if command was success!</returns>
        public bool SaveKey(MifareDeviceKeyType keyType, short sectorId, string keyValue)
        {
            byte[] resultBytes;

            var data = new StringBuilder(8);
            data.Append(((byte)keyType).ToString("X2"));
            data.Append(((byte)sectorId).ToString("X2"));
            
            // The same padding rule applies as in AuthenticatePlusKey. SaveKey also changes the
            // reply offset used in SendCommandAndGetResult.
            keyValue = keyValue.PadLeft(12, 'F');
            data.Append(keyValue);
            
            var result = SendCommandAndGetResult(CommandsFuncCode.SaveKey, data.ToString(), 0, out resultBytes);
            
            return  result;
        }

        /// <summary>
        /// Calculates the Checksum of given byte array by xoring its bytes
        /// </summary>
        /// <param name="byteArray">byte array to calculate the checksum</param>
        /// <param name="len">Length of array</param>
        /// <returns></returns>
        private byte CheckSum(byte[] byteArray, int len)
        {
            int i = 0;
            byte checkSum = 0;
            for (; i < len; i++)
            {
                checkSum ^= byteArray[i];
            }

            return checkSum;
        }

        /// <summary>
        /// Reads the contents of specified block Id in the byte[] array which has the length of 16 byte
        /// </summary>
        /// <param name="blockId">the BlockId to read</param>
        /// <returns>BYTE[16] if was success or Null if command was not completed</returns>
        public byte[] ReadBlock(short blockId)
        {
            byte[] resultBytes;

            var data = ((byte)blockId).ToString("X2");

            // Only a successful read returns the buffer. Its length comes from the reply, not from
            // a fixed 16 bytes.
            if (!SendCommandAndGetResult(CommandsFuncCode.ReadBlock, data, 16, out resultBytes))
            {
                resultBytes = null;
            }

            return resultBytes;
        }

        /// <summary>
        /// To Write a 16 Byte Mifare Structure Stored. Use Only For Sector Trailer
        /// </summary>
        /// <param name="blockId">BlockId to write</param>
        /// <param name="data">the byte array to write</param>
        /// <returns>True if command was success!</returns>
        public bool WriteBlock(short blockId, byte[] data)
        {
            byte[] resultBytes;
            var sb = new StringBuilder(34);
            sb.Append(((byte)blockId).ToString("X2"));

            foreach (var t in data)
            {
                // Each byte becomes two lowercase hex digits. A 16-byte block plus the block id
                // gives 34 characters, which matches the builder capacity.
                sb.AppendFormat("{0:x2}", t);
            }

            return SendCommandAndGetResult(CommandsFuncCode.WriteBlock, sb.ToString(), 0, out resultBytes);
        }

        /// <summary>
        /// Write a 16Byte Mifare Structure Stored. Use Only For Sector Trailer
        /// </summary>
        /// <param name="blockId">id of block</param>
        /// <param name="data">a string with length 32</param>
        /// <returns></returns>
        public bool WriteBlockString(short blockId, string data)
        {
            byte[] resultBytes;
            var sb = new StringBuilder(34);
            sb.Append(((byte)blockId).ToString("X2"));
            // The data string is sent as is. It must be an even number of hex digits, normally 32,
            // for the length byte to be correct.
            sb.Append(data);
            return SendCommandAndGetResult(CommandsFuncCode.WriteBlock, sb.ToString(), 0, out resultBytes);
        }

        /// <summary>
        /// Sets the Increment, Decrement and Initial value of block
        /// </summary>
        /// <param name="blockId">id of Block to change value</param>
        /// <param name="opt">operator</param>
        /// <param name="val">value to set</param>
        /// <returns>True if command was success!</returns>
        public bool SetValue(short blockId, MifareOperation opt, int val)
        {
            byte[] resultBytes;

            var data = new StringBuilder(12);
            data.Append(((byte)blockId).ToString("X2"));
            data.Append(((byte)opt).ToString("X2"));

            // The value is written as eight hex digits. For example, 300 becomes "0000012C". A
            // negative value gives its two's-complement form, such as FFFFFFFF for -1.
            var valueStr = val.ToString("X2");
            valueStr = valueStr.PadLeft(8, '0');
            data.Append(valueStr);

            return SendCommandAndGetResult(CommandsFuncCode.SetValue, data.ToString(), 0, out resultBytes);
        }

        /// <summary>
        /// Returns the Value of given blockId in val
        /// </summary>
        /// <param name="blockId">id of block to read</param>
        /// <param name="val">value of Given Block Id</param>
        /// <returns>True if command was success!</returns>
        public bool ReadValue(short blockId, out int val)
        {
            byte[] resultBytes;
            var data = new StringBuilder(2);
            val = 0;
            data.Append(((byte)blockId).ToString("X2"));

            var result = SendCommandAndGetResult(CommandsFuncCode.ReadValue, data.ToString(), 4, out resultBytes);
            if (result)
            {
                val = GNetPlus.BytesToInt32(resultBytes);
            }

            return result;
        }

        /// <summary>
        /// Set the block to Value format
        /// </summary>
        /// <param name="blockId">id of block to set value format</param>
        /// <returns>True if command was success!</returns>
        public bool CreateValueBlock(short blockId)
        {
            byte[] resultBytes;

            var data = ((byte)blockId).ToString("X2");

            return SendCommandAndGetResult(CommandsFuncCode.CreateValueBlock, data, 0, out resultBytes);
        }

        /// <summary>
        /// Halts all devices in the range of reader antenna
        /// </summary>
        /// <returns>True if command was success!</returns>
        public bool Halt()
        {
            byte[] resultBytes;

            return SendCommandAndGetResult(CommandsFuncCode.Halt, string.Empty, 0, out resultBytes);
        }

        /// <summary>
        /// Reset Device
        /// </summary>
        /// <returns> operation result</returns>
        public bool Reset()
        {
            byte[] resultBytes;
            return SendCommandAndGetResult(CommandsFuncCode.Reset, string.Empty, 0, out resultBytes);
        }
        #endregion

        #region Implementation of Device

        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            bool result = true;
            var connectionStatus = _connection.Connected;
            try
            {
                // A connection is opened only when it was not already open. For a modem connection
                // this happens only if the caller allows it.
                if (!(connectionStatus || _connection.Connected))
                {
                    if (_connection is ModemConnection)
                    {
                        if (connectModemConnection)
                        {
                            _connection.Connect();
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        _connection.Connect();
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            // A connection that this method opened is closed again, so the connection state ends
            // as it started. An already-open connection is left alone.
            if (!connectionStatus)
            {
                if (_connection is ModemConnection)
                {
                    if (disconnectModemConnection)
                    {
                        _connection.Disconnect(true);
                    }
                }
                else
                {
                    _connection.Disconnect(true);
                }
            }
            return result;
        }
        #endregion

        /// <summary>
        ///  Write User Key For Factory Card
        /// </summary>
        /// <param name="key"> user key factory</param>
        /// <returns> operation result </returns>
        public MifareStatus WriteFactory(byte[] key)
        {
            try
            {
                byte[] buffer;
                
                // This raw frame skips the normal Mifare framing: a fixed preamble, length and
                // function 0x15, four key bytes, then an XOR checksum over all eight bytes. Slot 7
                // is still zero while the checksum is computed, so it does not affect the result.
                var commandBytes = new byte[8];
                commandBytes[0] = 0xBA;
                commandBytes[1] = 0x06;
                commandBytes[2] = 0x15;
                // The key must hold at least four bytes, or Array.Copy throws and CMD_ERR is
                // returned.
                Array.Copy(key, 0, commandBytes, 3, 4);
                commandBytes[7] = GetChecksum(commandBytes);
                
                var stringCommand = string.Empty;
                foreach (var command in commandBytes)
                {
                    stringCommand += command.ToString("X2");
                }
                _connection.SendCommandAndGetResultWithoutHeaderAndEncoding(stringCommand, out buffer, 8, string.Empty);
                // Leftover input is discarded so the next command does not read stale bytes.
                _connection.ClearInputBuffer();

                // Byte 3 of the eight-byte reply is treated as the status, where zero means
                // success.
                if (buffer[3] == 0x00)
                {
                    return MifareStatus.SUCCESS;
                }
                return MifareStatus.WRITE_FAIL; 
            }
            catch(Exception e)
            {
                Logger.Log(TraceEventType.Error, e.ToString());
                return MifareStatus.CMD_ERR;
            }
        }
        
        public bool ReadFactory(out byte[] key)
        {
            try
            {
                byte[] buffer;

                var commandCreator = new StringBuilder(4);
                commandCreator.Append(((byte)(0xBA)).ToString("X2"));
                commandCreator.Append(((byte)0x02).ToString("X2"));
                commandCreator.Append(((byte)0x16).ToString("X2"));
                commandCreator.Append(((byte)0xAE).ToString("X2"));
                // Unlike WriteFactory, this method opens the connection when it is closed and
                // never closes it afterwards.
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.SendCommandAndGetResultWithoutHeaderAndEncoding(commandCreator.ToString(), out buffer, 9,
                    string.Empty);

                key = null;
                if (buffer == null || buffer.Length != 9)
                {
                    return false;
                }
                key = new byte[4];
                // When the first four reply bytes are all 0xFF, success is returned with an
                // all-zero key instead of copying bytes 4 to 7.
                if (buffer[0] == 0xFF && buffer[1] == 0xFF && buffer[2] == 0xFF && buffer[3] == 0xFF)
                    return true; 
                Array.Copy(buffer, 4, key, 0, 4); 
                return true;
            }
            catch (Exception e)
            {
                key = null;
                Logger.Log(TraceEventType.Error, e.ToString());
                return false;
            }
        }
    }
}
