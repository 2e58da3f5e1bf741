/*
 * Holds the fields, constructors and private helpers of the Clock class, which talks to a clock
 * over a Connection and can reach its fingerprint sensor through the same connection. Over HDLC,
 * HdlcGetRecord sends the read command (0x20 or 0x21) and slices the reply into HdlcRecordLen-byte
 * chunks queued in _records. It parses the head chunk with ProccessRecordData. HdlcNextRecord
 * drops that chunk and bumps _hdlcReadPointerOffset so the image read pointer stays with the
 * record. When the queue runs out, HdlcNextRecord fetches the next batch. Both ProccessRecordData
 * overloads end in ReadRecordImage, which uses GetRecordIoImagesState to decide whether to fill
 * the record's ImageData. The sensor helpers move the fingerprint module between the clock
 * mainboard and the PC, then restart, rebaud or prepare it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace TorleTor
{
    /// <summary>
    /// Rpresents a fingerprint clock.
    /// </summary>
    public partial class Clock : Device
    {
        #region Fields

        private const int SensorModeBaudrate = 57600;
        private const int ClockModeBaudrate = 9600;
        /// <summary>
        /// Milliseconds that must pass since _lastReadDateTimeTickCount before MustReadDateTime
        /// returns true. The new modifier hides a base member of the same name, so code inside
        /// Clock sees 30000.
        /// </summary>
        private new const int MustReadDateTimeTickCount = 30000;
        /// <summary>
        /// In GetHdlcRecordImage, a packet whose length field is below this value ends the
        /// transfer. A packet of exactly this length means another pair of halves follows.
        /// </summary>
        private const int MaxImagePacketSize = 506;
        private const string NotSupported = "Not Supported!";
        private const string InvalidPassword = "Invalid Password!";

        /// <summary>
        /// _hdlcReadPointerOffset counts records taken off _records since the last batch read, and
        /// ReadRecordImage adds it to _hdlcReadPointer. _lastRecordOffsetForSetPointer keeps that
        /// count after HdlcGetRecord resets the offset, so a failed fetch can step the clock's
        /// pointer back by it.
        /// </summary>
        private int _badRecordRetryCount = 0,
                    _connectionBaudRate = 0,
                    _currentPointer = 1,
                    _lastGetRecordIsEmptyStatusTickCount = 0,
                    _lastReadDateTimeTickCount,
                    _hdlcReadPointer,
                    _hdlcReadPointerOffset = 0,
                    _lastRecordOffsetForSetPointer = 0,
                    _maxBadRecordRetryCount = 500;
        /// <summary>
        /// _lastGetRecordIsEmptyStatus caches HdlcIsEmpty's answer, stamped by
        /// _lastGetRecordIsEmptyStatusTickCount. _nextRecordIsError makes HdlcNextRecord refetch
        /// with 0x20 after a failed read pointer reset.
        /// </summary>
        private bool _isDateTimeRead,
                     _isSensorConnected,
                     _lastGetRecordIsEmptyStatus = false,
                     _mustCheckClockHasCaptureImageCapability = true,
                     _pcToFpm = false,
                     _clockHasCaptureImageCapability = false,
                     _nextRecordIsError = false;
        private float _firmwareVer;
        private string _deviceModel = string.Empty,
                       _firmwareVersionTest = "Ver 96.0.0.1",
                       _hdlcDevCam,
                       _hdlcDevMem,
                       _hdlcDevModel,
                       _hdlcDevVer;
        /// <summary>
        /// Set from the second byte of the two-byte reply to the HDLC empty-status command.
        /// </summary>
        private byte _lastExecutedCommandCode;
        private byte[] _oldPacket = null;

        private ClockGetIoImagesState _getRecordIoImagesState;
        private readonly BackgroundWorker _bw = new BackgroundWorker();
        /// <summary>
        /// Raw HDLC records, each HdlcRecordLen bytes long. Index 0 is the record HdlcGetRecord
        /// parses and HdlcNextRecord removes.
        /// </summary>
        private readonly List<byte[]> _records = new List<byte[]>();
        /// <summary>
        /// Passed to ClockRecord.Parse as the reference date for text records.
        /// </summary>
        protected DateTime _lastReadDateTime;
        #endregion Fields

        #region Properties

        /// <summary>
        /// Set by HdlcSwitchFpmBetweenMainboardAndPc only after the clock acknowledges the switch
        /// with Ok.
        /// </summary>
        public bool PcToFPM
        {
            get { return _pcToFpm; }
            set { _pcToFpm = value; }
        }

        public Sensor Sensor { get; set; }

        /// <summary>
        /// When true, the 265 connect path and DisconnectFromSensor on firmware below 2.7 call
        /// Sensor.SetBaudRate with the requested rate.
        /// </summary>
        public bool ClockSensor265AutoBaudRate { get; set; }

        /// <summary>
        /// None fetches no images from this check. CardsOnly fetches them for records whose
        /// FingerPrint flag is false. All fetches them for every record. A record with ID
        /// 9999999999 gets its image in every state.
        /// </summary>
        public ClockGetIoImagesState GetRecordIoImagesState
        {
            get { return _getRecordIoImagesState; }
            set { _getRecordIoImagesState = value; }
        }

        public int MaxBadRecordRetryCount
        {
            get { return _maxBadRecordRetryCount; }
            set { _maxBadRecordRetryCount = value; }
        }

        /// <summary>
        /// The clock's read pointer as last fetched by HdlcGetRecord right after a batch read.
        /// </summary>
        public int CurrentHdlcReadPointer
        {
            get { return _hdlcReadPointer; }
        }

        #endregion Properties

        #region Constructors

        public Clock() { }

        /// <summary>
        /// Sensor stays null with this constructor, so ProgressChanged handlers reach only the
        /// clock's own event.
        /// </summary>
        public Clock(Connection connection)
        {
            SetConnection(connection);
            Logger.Log(TraceEventType.Verbose, "Create clock instance with this properties in Clock class constructor: " + Environment.NewLine);
        }

        /// <summary>
        /// Prepares the specified communication settings required for clock & sensor.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="sourceAddress">The source address.</param>
        /// <param name="destAddress">The dest address.</param>
        public Clock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            // The sensor shares the clock's connection. A sensorProtocolType other than Suprema,
            // Zk or SilkId leaves Sensor null.
            if (sensorProtocolType == ProtocolType.Suprema)
                Sensor = new SensorSuprema(connection, sensorProtocolType);
            else if (sensorProtocolType == ProtocolType.Zk)
                Sensor = new ZkSensor(connection, sensorProtocolType);
            else if (sensorProtocolType == ProtocolType.SilkId)
                Sensor = new SensorSilkId(connection, sensorProtocolType);
            Logger.Log(TraceEventType.Verbose, "Create clock by sensor instance with this properties in Clock class constructor: " + Environment.NewLine + "sensorProtocolType: " + sensorProtocolType);
        }

        /// <summary>
        /// Same as the address-based constructor, but the protocol is set from a single trtNumber
        /// without an encryption mode.
        /// </summary>
        public Clock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, trtNumber);
            if (sensorProtocolType == ProtocolType.Suprema)
                Sensor = new SensorSuprema(connection, sensorProtocolType);
            else if (sensorProtocolType == ProtocolType.Zk)
                Sensor = new ZkSensor(connection, sensorProtocolType);
            else if (sensorProtocolType == ProtocolType.SilkId)
                Sensor = new SensorSilkId(connection, sensorProtocolType);
            Logger.Log(TraceEventType.Verbose, "Create clock by sensor instance with this properties in Clock class constructor: " + Environment.NewLine + "sensorProtocolType: " + sensorProtocolType);
        }

        #endregion Constructors

        #region Events

        protected event ProgressChangedEventHandler _progressChanged;

        /// <summary>
        /// A handler is added to the clock's event and also to the sensor's event if Sensor exists
        /// at that moment. A Sensor assigned later does not get handlers added before it. Removal
        /// mirrors the same rule.
        /// </summary>
        public new event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                _progressChanged += value;
                if (Sensor != null)
                    Sensor.ProgressChanged += value;
            }
            remove
            {
                _progressChanged -= value;
                if (Sensor != null)
                    Sensor.ProgressChanged -= value;
            }
        }

        #endregion Events

        #region Methods

        #region Protected Methods

        /// <summary>
        /// Size of one record in an HDLC batch reply. HdlcGetRecord slices replies by this value,
        /// so an override changes how many records each reply yields.
        /// </summary>
        protected virtual int HdlcRecordLen
        {
            get { return 14; }
        }

        /// <summary>
        /// Parses a text record against _lastReadDateTime and DateType, then attaches its image if
        /// the image rules select it.
        /// </summary>
        protected virtual ClockRecord ProccessRecordData(string result)
        {
            var record = ClockRecord.Parse(result, _lastReadDateTime, DateType, false);
            ReadRecordImage(record);
            return record;
        }


        /// <summary>
        /// The model flag passed to TryParseHdlc is true only when "R2" appears in _hdlcDevModel at
        /// an index above 0. For example, "XR2" gives index 1 and true, while "R2X" gives index 0
        /// and false.
        /// </summary>
        protected virtual Record ProccessRecordData(byte[] data)
        {
            Logger.Log(TraceEventType.Verbose, "ProccessRecordData");
                
            if (!ClockRecord.TryParseHdlc(data, out var record,
                !string.IsNullOrEmpty(_hdlcDevModel) && _hdlcDevModel.IndexOf("R2") > 0, _hdlcDevModel))
            {
                // The raw bytes are put into the exception as Windows-1252 text.
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            }
            record.Sequence = 'A';
            // Leave is checked before mission, so a record flagged as both gets RecType1 "01".
            if (record.IsLeaveOfAbsence)
            {
                record.RecType1 = "01";
            }
            else if (record.IsMission)
            {
                record.RecType1 = "02";
            }
            else
            {
                record.RecType1 = "00";
            }

            // Exit maps to "02", Enter to "03", and any other IOType to "00".
            switch (record.IOType)
            {
                case IOType.Exit:
                    record.RecType2 = "02";
                    break;

                case IOType.Enter:
                    record.RecType2 = "03";
                    break;

                default:
                    record.RecType2 = "00";
                    break;
            }

            // Over HDLC, the image is addressed by _hdlcReadPointer plus the current offset, so
            // this must run before HdlcNextRecord advances the offset.
            ReadRecordImage(record);
            return record;
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Only the first four dot-separated parts are used. For example, "192.168.1.10.5" uses
        /// 192, 168, 1 and 10 and ignores 5. Each part contributes the first byte of
        /// Hdlc.Int32ToBytes. Parse errors are rethrown as ArgumentException with the original as
        /// inner exception.
        /// </summary>
        private static byte[] ConvertIpToHdlcNumber(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                throw new ArgumentException("IP Address can not be empty");

            var ipParts = ipAddress.Split('.');

            if (ipParts.Length < 4)
                throw new ArgumentException("Invalid IP format");

            try
            {
                return new [] {
                    Hdlc.Int32ToBytes(int.Parse(ipParts[0]))[0],
                    Hdlc.Int32ToBytes(int.Parse(ipParts[1]))[0],
                    Hdlc.Int32ToBytes(int.Parse(ipParts[2]))[0],
                    Hdlc.Int32ToBytes(int.Parse(ipParts[3]))[0]
                };
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Same scheme as the IP conversion, but parts are split on ':' and parsed as hex. Only the
        /// first six parts are used, and fewer than six throws.
        /// </summary>
        private static byte[] ConvertMacAddressToHdlcNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
                throw new ArgumentException("IP Address can not be empty");

            var macParts = macAddress.Split(':');

            if (macParts.Length < 6)
                throw new ArgumentException("Invalid IP format");

            try
            {
                return new[] {
                    Hdlc.Int32ToBytes(int.Parse(macParts[0], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[1], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[2], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[3], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[4], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[5], NumberStyles.HexNumber))[0],
                };
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Wifi Case: different from ConvertMacAddressToHdlcNumber since the separator is '-'
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        private static byte[] ConvertWifiMacAddressToHdlcNumber(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress))
                throw new ArgumentException("Mac Address can not be empty");

            var macParts = macAddress.Split('-');

            if (macParts.Length < 6)
                throw new ArgumentException("Invalid Mac format");

            try
            {
                return new[] {
                    Hdlc.Int32ToBytes(int.Parse(macParts[0], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[1], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[2], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[3], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[4], NumberStyles.HexNumber))[0],
                    Hdlc.Int32ToBytes(int.Parse(macParts[5], NumberStyles.HexNumber))[0],
                };
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid Mac format", ex);
            }
        }

        /// <summary>
        /// Inverse of the IP conversion. Each of the first four characters is cast to a byte,
        /// converted with Hdlc.BytesToInt32 and joined with dots. Characters after the fourth are
        /// ignored.
        /// </summary>
        private static string ConvertHdlcNumberToIp(string number)
        {
            if (string.IsNullOrEmpty(number))
                throw new ArgumentException("number can not be empty");

            if (number.Length < 4)
                throw new ArgumentException("Invalid IP format");

            try
            {
                return
                    $"{Hdlc.BytesToInt32(new[] { (byte)number[0] })}." +
                    $"{Hdlc.BytesToInt32(new[] { (byte)number[1] })}." +
                    $"{Hdlc.BytesToInt32(new[] { (byte)number[2] })}." +
                    $"{Hdlc.BytesToInt32(new[] { (byte)number[3] })}";
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// Sends '0' plus three read pointer bytes, then reads 256-byte HDLC packets in pairs into
        /// a 512-byte buffer. Bytes 0-1 of the buffer are a packet index, bytes 2-3 the data
        /// length, data starts at offset 4, and a checksum follows the data. For example, a
        /// 1200-byte image arrives as lengths 506, 506 and 188, and the 188 ends the loop.
        /// </summary>
        private bool GetHdlcRecordImage(int readPointer, MemoryStream data)
        {
            // Starts true so the method returns false if SendCommand fails on every retry.
            bool imageTransferError = true;
            ByteArray startPs = new ByteArray(0, 0, 0);
            ByteArray endPs = new ByteArray(0, 0, 0);

            // The command is the character '0' followed by the first three bytes Hdlc.Int32ToBytes
            // gives for the pointer.
            var rp = Hdlc.Int32ToBytes(readPointer);
            var cmd = new byte[4] { (byte)'0', 0, 0, 0 };
            Array.Copy(rp, 0, cmd, 1, 3);

            var buf = new byte[512];
            // Each retry truncates the stream back to this position so partial data from a failed
            // attempt is not kept.
            var startPosition = data.Position;
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                bool firstPart = false;
                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + i);
                if (_connection.SendCommand(cmd))
                {
                    bool imageTransfer = true;
                    imageTransferError = false;
                    bool errorInImageTransfer = false;
                    data.SetLength(startPosition);
                    while (imageTransfer)
                    {
                        byte[] result;
                        var hdlcPacket = _connection.GetHdlcPacket(out result);
                        result = hdlcPacket?.GetData();
                        // Any reply that is not exactly 256 bytes, including a missing packet,
                        // fails the whole attempt.
                        if ((result != null) && (result.Length == 256))
                        {
                            // The first half is buffered and the loop reads the second half before
                            // checking anything.
                            if (!firstPart)
                            {
                                Array.Copy(result, 0, buf, 0, 256);
                                firstPart = true;
                                continue;
                            }
                            else
                            {
                                Array.Copy(result, 0, buf, 256, 256);
                                firstPart = false;
                                startPs.LowByte = buf[0];
                                startPs.HighByte = buf[1];
                                endPs.LowByte = buf[2];
                                endPs.HighByte = buf[3];
                                // Rejects negative lengths and lengths above 507, since header,
                                // data and checksum must fit in 512 bytes. For example, a length
                                // of 506 needs 511 bytes and passes.
                                if (endPs.Int16Value < 0 || endPs.Int16Value + 5 > buf.Length)
                                {
                                    imageTransferError = true;
                                    Logger.Log(TraceEventType.Error,
                                        "Getting Clock Record Image Packet Error Packet Len=" + endPs.Int16Value);
                                }
                                else
                                {
                                    // The data is written even when the checksum fails.
                                    // errorInImageTransfer then forces another attempt once this
                                    // transfer ends.
                                    var cks = IsValidImagePacket(buf, endPs.Int16Value);
                                    data.Write(buf, 4, endPs.Int16Value);
                                    if (!cks)
                                    {
                                        errorInImageTransfer = true;
                                        Logger.Log(TraceEventType.Error,
                                            "Getting Clock Record Image Packet Error =" + startPs.Int16Value +
                                            Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(buf));
                                    }
                                    else
                                    {
                                        Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Packet OK =" + startPs.Int16Value);
                                    }
                                }
                            }
                        }
                        else
                        {
                            imageTransferError = true;
                            if (result == null)
                                Logger.Log(TraceEventType.Error,
                                    "Getting Clock Record Image Packet Error : data is null");
                            else
                                Logger.Log(TraceEventType.Error,
                                    "Getting Clock Record Image Packet Error Packet Len=" + result.Length +
                                    Environment.NewLine + "Data=" + result);
                        }
                        // A malformed packet waits 5 seconds and flushes input before the command
                        // is resent, so leftover halves are not read as a new pair.
                        if (imageTransferError)
                        {
                            Thread.Sleep(5000);
                            _connection.ClearInputBuffer(true);
                            break;
                        }
                        // endPs keeps the last packet's length. A short packet is the final one,
                        // while a full 506-byte packet keeps the loop reading.
                        if (endPs.Int16Value < MaxImagePacketSize)
                        {
                            imageTransfer = false;
                        }
                    }

                    // Retries stop only after a full transfer with no errors; data written by
                    // failed attempts is discarded when the next attempt starts.
                    if (!imageTransferError && !errorInImageTransfer)
                    {
                        break;
                    }
                    // Marks the attempt failed so the method returns false if no later retry
                    // succeeds.
                    imageTransferError = true;
                }
            }

            Logger.Log(TraceEventType.Verbose, imageTransferError ? "Getting Clock Record Image Completed With Error" : "Getting Clock Record Image Completed Successfully");
            return !imageTransferError;
        }

        /// <summary>
        /// Reads a record image in numbered packets after asking for the packet count.
        /// </summary>
        private bool GetHdlcRecordImageStShine(int readPointer, MemoryStream data)
        {
            // Send command for info about the record:
            var tryCount = 184;
            // The first three bytes of this conversion address the record in both the 'S' and 'D'
            // commands.
            var rp = Hdlc.Int32ToBytes(readPointer);
            var packetsCount = 0;
            // Phase one asks for the packet count. The command carries the pointer and the first
            // byte of tryCount. A valid reply echoes 'S' (0x53), the three pointer bytes and that
            // byte, then gives the count in three bytes at offset 5. Otherwise the request is
            // repeated up to RetryCount times.
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                // Prepare command to Collect number of packets
                packetsCount = 0;
                var cmd = new byte[6] { 0x32, (byte)'S', 0, 0, 0, 0x00 };
                // Read Ponter in 3 bytes format:
                Array.Copy(rp, 0, cmd, 2, 3);
                var tryCountBytes = Hdlc.Int32ToBytes(tryCount);
                Array.Copy(tryCountBytes, 0, cmd, 5, 1);

                Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Try=" + i);
                try
                {
                    _connection.SendCommand(cmd);
                    _connection.GetResult(out byte[] result);
                    if (result != null)
                    {
                        if (result.Length > 7 && result[0] == 0x53 && result[1] == rp[0] && result[2] == rp[1] && result[3] == rp[2] && result[4] == tryCountBytes[0])
                        {
                            packetsCount = Hdlc.BytesToInt32(result, 5, 3);
                            break;
                        }

                        // A one-byte reply of 0x02 stops asking. packetsCount stays 0, so the
                        // method reports an error without reading data.
                        if (result.Length == 1 && result[0] == 0x02)
                        {
                            Logger.Log(TraceEventType.Verbose,
                                            "Getting Clock Record Image Error No Data for Requested Image Number =" +
                                            readPointer);
                            break;
                        }
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error No Data for Requested Image Number =" +
                                            readPointer);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in sending commnad =" + ex.ToString());
                }
            }

            var imageTransferError = false;
            var imageTransfer = true;
            var packetNumber = new byte[3] { 0, 0, 0 };
            // Phase two requests packets in order by a three-byte packet number placed after the
            // three pointer bytes.
            var specCmd = new byte[8] { 0x32, (byte)'D', 0, 0, 0, 0, 0, 0 };
            var failedTimes = 0;

            if (packetsCount > 0)
            {
                // Image transfer
                imageTransferError = false;
                while (imageTransfer)
                {
                    // Prepare packet
                    specCmd[0] = 0x32;
                    specCmd[1] = (byte)'D';
                    Array.Copy(rp, 0, specCmd, 2, 3);
                    Array.Copy(packetNumber, 0, specCmd, 5, 3);
                    try
                    {
                        // Send command
                        _connection.SendCommand(specCmd);

                        // Read data
                        _connection.GetResult(out byte[] result);

                        // received packet is: [Opcode(1)] [ReadPointer(3)] [PacketNumber(3)] [Data(tryCount)]: 
                        if (result != null && result.Length >= 7 && result.Length - 7 <= tryCount &&
                            result[0] == 0x44 && result[1] == rp[0] && result[2] == rp[1] && result[3] == rp[2] && result[4] == packetNumber[0] && result[5] == packetNumber[1] && result[6] == packetNumber[2])
                        {
                            // Up to tryCount payload bytes from offset 7 are appended to the
                            // stream.
                            imageTransferError = false;
                            var bytes = new byte[tryCount];
                            Array.Copy(result, 7, bytes, 0, result.Length - 7);
                            data.Write(bytes, 0, result.Length - 7);

                            // Convert array packetNumber to int and increase by 1
                            var packetNumberInt = Hdlc.BytesToInt32(packetNumber, 0, 3);
                            // Packets are numbered from 0. For example, packetsCount 3 requests
                            // packets 0, 1 and 2 and stops after 2.
                            if (packetNumberInt == packetsCount - 1)
                            {
                                imageTransfer = false;
                            }
                            else
                            {
                                packetNumberInt++;

                                // Convert int to array packetNumber
                                Array.Copy(Hdlc.Int32ToBytes(packetNumberInt), 0, packetNumber, 0, 3);
                            }
                        }
                        else
                        {
                            imageTransferError = true;
                            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in getting data");
                        }

                        // Throwing routes a bad reply into the same retry path as a connection
                        // exception.
                        if (imageTransferError)
                            throw new Exception("errorInRead = Invalid Recived Packet");
                    }
                    catch (Exception)
                    {
                        // After a failure the same packet number is requested again. failedTimes
                        // is never reset, so RetryCount failures across the whole transfer abort
                        // it. For example, with RetryCount 3, one failure on packet 0 and two on
                        // packet 5 end the read with an error.
                        Thread.Sleep(500);
                        _connection.ClearInputBuffer(true);
                        Thread.Sleep(1000);

                        failedTimes++;
                        imageTransferError = true;

                        if (failedTimes == _connection.RetryCount)
                        {
                            break;
                        }
                    }
                }

                // A transfer that recovered from failures still returns true, because
                // imageTransferError is cleared by the last good packet.
                if (failedTimes > 0)
                {
                    if (imageTransferError)
                    {
                        Logger.Log(TraceEventType.Error, "Getting Clock Record Image Completed With Error");
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully With Some Errors During");
                    }
                }
                else
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Completed Successfully");
                }

            }
            else
            {
                imageTransferError = true;
                Logger.Log(TraceEventType.Error, "Getting Clock Record Image Error in Getting Packet Count");
            }

            return !imageTransferError;
        }

        /// <summary>
        /// Sums the 4 header bytes and packetLen data bytes in a byte, wrapping mod 256, and
        /// compares the sum to the byte that follows. For example, with header 10 00 02 00 and data
        /// FF F5, the sum is 0x206, which wraps to 0x06, so byte 6 must be 06. An index past the
        /// array is caught and returns false.
        /// </summary>
        private bool IsValidImagePacket(byte[] data, int packetLen)
        {
            try
            {
                byte cks = 0;
                for (var i = 0; i < packetLen + 4; i++)
                {
                    cks += data[i];
                }
                return (cks == data[packetLen + 4]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "IsValidImagePacket Error:" + ex);
                return false;
            }
        }

        /// <summary>
        /// Disconnecting restarts the sensor while it is still on the PC side, then hands it back
        /// to the mainboard. Connecting switches to the PC first and then prepares the sensor. A
        /// failed switch returns false.
        /// </summary>
        private bool ConnectDisconnectClockSensor270(bool disconnect, int newBaudrate)
        {
            if (disconnect)
            {
                Sensor.Restart();
                if (SwitchFPMBetweenMainboardAndPC(false))
                {
                    return true;
                }
            }
            else
            {
                if (SwitchFPMBetweenMainboardAndPC(true))
                {
                    PrepareSensor();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The module is switched to the PC in both directions before any sensor command runs.
        /// After the restart and optional baud change, a disconnect switches back to the mainboard
        /// and a connect initializes the sensor.
        /// </summary>
        private bool ConnectDisconnectClockSensor265(bool disconnect, bool tryToConnect, int newBaudrate)
        {
            _connectionBaudRate = _connection.BaudRate;

            if (SwitchFPMBetweenMainboardAndPC(true))
            {
                try
                {
                    Sensor.Restart();
                    if (ClockSensor265AutoBaudRate)
                    {
                        Sensor.SetBaudRate(newBaudrate);
                    }
                    if (disconnect)
                    {
                        SwitchFPMBetweenMainboardAndPC(false);
                    }
                    else
                    {
                        InitializeSensor265();
                    }
                    return true;
                }
                catch
                {
                    if (!tryToConnect)
                    {
                        return false;
                    }

                    var findBaudRateResult = Sensor.FindBaudRate();

                    if (findBaudRateResult == 0)
                    {
                        return false;
                    }

                    Sensor.Restart();

                    if (ClockSensor265AutoBaudRate && findBaudRateResult != newBaudrate)
                    {
                        Sensor.SetBaudRate(newBaudrate);
                    }

                    if (disconnect)
                    {
                        SwitchFPMBetweenMainboardAndPC(false);
                    }
                    else
                    {
                        InitializeSensor265();
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prepare runs before IsFreeScan is cleared, and ApplySettings runs last so it sends the
        /// updated settings.
        /// </summary>
        private void InitializeSensor265()
        {
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }

        /// <summary>
        /// Firmware below 2.7 follows the 265 path, with an optional baud change before the switch
        /// to the mainboard. Newer firmware only restarts and switches.
        /// </summary>
        private void DisconnectFromSensor(int newBaudrate)
        {
            if (_firmwareVer < 2.7)
            {
                Sensor.Restart();
                if (ClockSensor265AutoBaudRate)
                {
                    Sensor.SetBaudRate(newBaudrate);
                }
                SwitchFPMBetweenMainboardAndPC(false);
                return;
            }

            Sensor.Restart();

            SwitchFPMBetweenMainboardAndPC(false);
        }

        /// <summary>
        /// Over HDLC the check is delegated and this method leaves
        /// _mustCheckClockHasCaptureImageCapability unchanged. Otherwise it sends "ACM?", expecting
        /// 4 reply bytes over RS232 and 8 otherwise.
        /// </summary>
        private void CheckClockCaptureImageCapability()
        {
            Logger.Log(TraceEventType.Verbose, "Checking Clock Capture Image Capability");
            if (IsHdlcProtocol())
            {
                HdlcCheckClockCaptureImageCapability();
                Logger.Log(TraceEventType.Verbose, string.Format("Clock Capture Image Capability:{0}", _clockHasCaptureImageCapability));
                return;
            }

            _clockHasCaptureImageCapability = false;
            var length = Protocol is RS232 ? 4 : 8;
            var isRetry = true;
            var checkComplete = false;
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                var data = _connection.SendCommandAndGetResult("ACM?", length);
                data = Protocol.GetPacketData(data);
                data = data.ToUpper();
                // A reply starting with YES, checked after ToUpper, sets the capability to true.
                if (data.IndexOf("YES") == 0)
                {
                    _clockHasCaptureImageCapability = true;
                    checkComplete = true;
                    Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = YES");
                    break;
                }

                // The first "I" reply gets one extra try without waiting. A second "I" settles the
                // answer as no.
                if (data == "I")
                {
                    if (isRetry)
                    {
                        isRetry = false;
                        continue;
                    }

                    _clockHasCaptureImageCapability = false;
                    checkComplete = true;
                    Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = NO");
                    break;
                }

                // Any other reply waits a second and flushes input before the next attempt.
                Thread.Sleep(1000);
                _connection.ClearInputBuffer();
                Logger.Log(TraceEventType.Verbose, "Error in Checking Clock Capture Image Capability:" + data);
            }

            // If no attempt settled the answer, the flag is set again so the next image read
            // rechecks.
            _mustCheckClockHasCaptureImageCapability = !checkComplete;
        }

        private bool HdlcSwitchFpmBetweenMainboardAndPc(bool toPc)
        {
            // Sends 0x52 with 1 for the PC or 0 for the mainboard. The 1-second wait happens
            // whatever the reply is.
            var result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x52, (byte)(toPc ? 0x01 : 0x00) });
            Thread.Sleep(1000);
            if (Hdlc.GetResultType(result) == HdlcResults.Ok)
            {
                PcToFPM = toPc;
                return true;
            }
            return false;
        }

        private bool IsHdlcProtocol()
        {
            return Protocol is Hdlc;
        }

        /// <summary>
        /// Compares elapsed milliseconds with 30000. For example, last 100 and now 30100 gives
        /// 30000 and true. Equal counts return false. When the counter has wrapped below the stored
        /// value, elapsed is taken as int.MaxValue minus last plus now.
        /// </summary>
        private bool MustReadDateTime()
        {
            var mustReadDateTime = false;
            var tickCount = Environment.TickCount;

            if (tickCount > _lastReadDateTimeTickCount)
                mustReadDateTime = (tickCount - _lastReadDateTimeTickCount) >= MustReadDateTimeTickCount;
            else if (tickCount < _lastReadDateTimeTickCount)
                mustReadDateTime = ((int.MaxValue - _lastReadDateTimeTickCount + tickCount) >= MustReadDateTimeTickCount);

            return mustReadDateTime;
        }

        /// <summary>
        /// ImageData and ReadPointer are reset first so a record never keeps values from a previous
        /// read. Ver2 records without the Camera flag stop here.
        /// </summary>
        private void ReadRecordImage(ClockRecord clockRecord)
        {
            Logger.Log(TraceEventType.Verbose, $"ReadRecordImage RecordVersion:{clockRecord.RecordVersion} Camera:{clockRecord.Camera}");
            clockRecord.ImageData = null;
            clockRecord.ReadPointer = -1;
            if (clockRecord.RecordVersion == ClockRecordVersion.Ver2)
            {
                if (!clockRecord.Camera)
                    return;
            }

            Logger.Log(TraceEventType.Verbose, $"GetRecordIoImagesState:{GetRecordIoImagesState}");
            //We should get images of all cards too
            if (GetRecordIoImagesState == ClockGetIoImagesState.All
                || clockRecord.ID == 9999999999
                || (GetRecordIoImagesState == ClockGetIoImagesState.CardsOnly && !clockRecord.FingerPrint))
            {

                // The flag is cleared before checking. CheckClockCaptureImageCapability sets it
                // again only on the non-HDLC path when no answer was settled.
                if (_mustCheckClockHasCaptureImageCapability)
                {
                    _mustCheckClockHasCaptureImageCapability = false;
                    CheckClockCaptureImageCapability();
                }

                clockRecord.ImageData = new MemoryStream();
                try
                {
                    int readPointer;
                    if (IsHdlcProtocol())
                    {
                        // _hdlcReadPointer is the pointer fetched after the current batch was
                        // read. Adding the count of records consumed since then addresses the
                        // current queued record.
                        readPointer = _hdlcReadPointer + _hdlcReadPointerOffset;
                    }
                    else
                    {
                        readPointer = GetReadPointer();
                    }

                    // A failed or throwing image read closes the stream and leaves ImageData null.
                    // Errors are not rethrown, so the record is still returned.
                    if (!GetRecordImage(readPointer, clockRecord.ImageData))
                    {
                        clockRecord.ImageData.Close();
                        clockRecord.ImageData = null;
                    }
                }
                catch (Exception)
                {
                    if (clockRecord.ImageData != null)
                    {
                        clockRecord.ImageData.Close();
                        clockRecord.ImageData = null;
                    }
                }
            }
        }


        /// <summary>
        /// Queued records mean not empty without contacting the clock. Otherwise a clock answer
        /// younger than 1000 ms is reused.
        /// </summary>
        private bool HdlcIsEmpty()
        {
            if (_records.Count > 0) return false;

            if (Math.Abs(Environment.TickCount - _lastGetRecordIsEmptyStatusTickCount) >= 1000)
            {
                byte[] resultRaw = null;
                var retry = 0;
                // Sends command 2 until a two-byte reply arrives, at most 5 sends. Each failure is
                // followed by a flush and a 1-second wait. A good first reply breaks out without
                // waiting.
                while (true)
                {
                    try
                    {
                        resultRaw = _connection.SendCommandAndGetHdlcResult(new byte[] {2});
                        if (resultRaw != null && resultRaw.Length == 2)
                            break;
                    }
                    catch
                    {
                        resultRaw = null;
                    }
                    _connection.ClearInputBuffer();
                    Thread.Sleep(1000);
                    if (resultRaw != null && resultRaw.Length == 2)
                        break;
                    if (++retry >= 5)
                        break;
                }
                if (resultRaw == null || resultRaw.Length != 2)
                {
                    // No valid reply after all attempts throws with an empty message.
                    throw new InvalidRecordException(string.Empty);
                }

                // First byte 0x00 means no records are waiting. The second byte is kept as the
                // last command code.
                _lastGetRecordIsEmptyStatus = resultRaw[0] == 0x00;
                _lastExecutedCommandCode = resultRaw[1];
                _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
            }
            return _lastGetRecordIsEmptyStatus;
        }

        private Record HdlcGetRecord()
        {
            return HdlcGetRecord(false);
        }

        /// <summary>
        /// The clock is contacted only when the queue is empty. With useCtrlIAndC, the method sends
        /// 0x21, only queues the batch and returns null. Without it, it sends 0x20 and parses the
        /// head of the queue.
        /// </summary>
        private Record HdlcGetRecord(bool useCtrlIAndC)
        {
            Record record = null;
            if (_records.Count == 0)
            {
                var nReadPointer = GetReadPointer() + _hdlcReadPointerOffset;
                // The new batch starts at offset 0. _lastRecordOffsetForSetPointer still holds how
                // many records the previous batch gave.
                _hdlcReadPointerOffset = 0;

                byte[] resultRaw = _connection.SendCommandAndGetHdlcResult(useCtrlIAndC ? new byte[] { 0x21 } : new byte[] { 0x20 });
                if (resultRaw == null || resultRaw.Length == 0)
                {
                   
                    // An empty reply throws on the 0x20 path. On the 0x21 path it steps the
                    // clock's read pointer back by the last batch's record count, or by 1 if that
                    // count is 0, with up to 9 tries. It then returns null. For example, after 3
                    // records and pointer 120, the pointer is set to 117.
                    if (useCtrlIAndC == false)
                        throw new InvalidRecordException(string.Empty);
                 
                    try
                    {
                        var cpt = 0;
                        while (++cpt < 10)
                        {
                            nReadPointer = GetReadPointer();
                            if (SetReadPointer(nReadPointer - (_lastRecordOffsetForSetPointer > 0 ? _lastRecordOffsetForSetPointer : 1)))
                            {
                                Logger.LogSpecific(TraceEventType.Verbose, $"Ip : {(_connection as TCPIPConnection)?.IP} - Clock::SetReadPointer to : {(nReadPointer - 1)} - Nth : {cpt}\n ");
                                _lastRecordOffsetForSetPointer = 0;
                                _nextRecordIsError = false;
                                break;
                            }

                            Thread.Sleep(200);
                        }
                       
                        
                    }
                    catch (Exception ex)
                    {
                        // A throw while resetting the pointer makes the next HdlcNextRecord
                        // refetch with 0x20.
                        _nextRecordIsError = true;
                        Logger.LogSpecific(TraceEventType.Error, "Ip : " + (_connection as TCPIPConnection)?.IP + " - Clock::SetReadPointer Error. " + ex.ToString());
                    }

                    Logger.LogSpecific(TraceEventType.Verbose, "Ip : " + (_connection as TCPIPConnection)?.IP + " - Clock::HdlcGetRecord(true) return null. ");
                    return record;
                }
                else
                {
                    var bytes = resultRaw.Select(b => b.ToString("X2")).ToArray();
                    var hex = string.Join(" ", bytes);

                    Logger.LogSpecific(TraceEventType.Information, "HdlcGetRecord(" + (useCtrlIAndC ? "0x23" : "0x20") + ")-> Ip : " + (_connection as TCPIPConnection)?.IP + " - ReadHdlcParameter bytes : " + hex);
                }

                // After the device-model adjustment, the reply is cut into whole records and a
                // trailing partial chunk is dropped. For example, 30 bytes give two 14-byte
                // records and 2 leftover bytes.
                if(resultRaw.Length > 1)
                {
                    resultRaw = SetRecivedPacketBasedOnDeviceModel(resultRaw);

                    for (var i = 0; i + HdlcRecordLen <= resultRaw.Length; i += HdlcRecordLen)
                    {
                        var buf = new byte[HdlcRecordLen];
                        Array.Copy(resultRaw, i, buf, 0, HdlcRecordLen);
                        _records.Add(buf);
                    }
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                else if(resultRaw.Length == 1)
                {
                    _lastGetRecordIsEmptyStatus = Hdlc.GetResultType(resultRaw) == HdlcResults.NoData;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                
                try
                {
                    Logger.LogSpecific(TraceEventType.Information, $"HdlcGetRecord({useCtrlIAndC})");

                    // Fetches the pointer after the batch, which the image reads rely on. It
                    // retries once after 100 ms. If both tries fail, the previous value stays.
                    _hdlcReadPointer = GetReadPointer();
                }
                catch (Exception ex)
                {
                    Logger.LogSpecific(TraceEventType.Information,
                        $"HdlcGetRecord({useCtrlIAndC})\r\n error : {ex.Message}");

                    Thread.Sleep(100);

                    try
                    {
                        _hdlcReadPointer = GetReadPointer();
                    }
                    catch (Exception ex1)
                    {
                        Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer try again Error. " + ex1.ToString());
                    }
                    Logger.LogSpecific(TraceEventType.Error, "Clock::GetReadPointer Error. " + ex.ToString());
                }
            }
            // A false flag means the queue can still be non-empty after the fetch, so its head is
            // parsed and returned.
            if (_records.Count > 0 && useCtrlIAndC == false)
            {
                var temp = _records[0];

                record = ProccessRecordData(temp);
            }

            return record;
        }

        private void HdlcNextRecord()
        {
            if (_records.Count <= 0) return;

            // Removing the last queued record fetches the next batch at once. Normally it uses
            // 0x21, which only queues. After a failed pointer reset it uses 0x20, which may throw
            // InvalidRecordException on an empty reply.
            if (_records.Count == 1)
            {
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
                _lastRecordOffsetForSetPointer = _hdlcReadPointerOffset;

                if (_nextRecordIsError)
                {
                    _nextRecordIsError = false;
                    HdlcGetRecord(false);
                    Logger.Log(TraceEventType.Error, "HdlcNextRecord has Error. " );
                }
                else
                    HdlcGetRecord(true);
            }
            else
            {
                // With records still queued, only the offset moves. It is copied so a later failed
                // fetch knows how far to step back.
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
                _lastRecordOffsetForSetPointer = _hdlcReadPointerOffset;
            }
        }

        /// <summary>
        /// A 5-character input drops its third character, so "08:30" becomes "0830". An empty
        /// string or any other length gives "FFFF".
        /// </summary>
        private static string FormatTime(string time)
        {
            string result;
            if (time == string.Empty || time.Length != 5)
            {
                result = "FFFF";
            }
            else
            {
                result = time.Substring(0, 2) + time.Substring(3, 2);
            }
            return result;
        }

        #endregion Private Methods

        #endregion Methods
    }
}
