/*
 * Talks to a time clock over either a text command protocol or an HDLC byte protocol: it fetches
 * attendance records with their captured images, reads device info, date and time, and parameters,
 * and moves the fingerprint sensor between the clock mainboard and the PC. On HDLC, HdlcGetRecord
 * fills the _records buffer from one reply, ProccessRecordData parses the head entry, and
 * ReadRecordImage fetches its image at _hdlcReadPointer plus _hdlcReadPointerOffset.
 * HdlcNextRecord drops the head and refills the buffer once it runs dry. Most HDLC replies first
 * pass through SetRecivedPacketBasedOnDeviceModel, which needs _deviceModel and reads it lazily
 * through GetModel. Whether the clock can capture images is checked once, on the first record that
 * needs an image, and checked again only if that check fails.
 */
using Briraria.Utils.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        /// <summary>
        /// Raw HDLC records from the last record reply, each HdlcRecordLen bytes long. Index 0 is
        /// the current record, and HdlcIsEmpty reports "not empty" without asking the clock while
        /// any remain.
        /// </summary>
        readonly List<byte[]> _records = new List<byte[]>();

        /// <summary>
        /// Backs PcToFPM. It is set only after the clock confirms a routing switch in
        /// HdlcSwitchFpmBetweenMainboardAndPc, so it reflects the last switch that succeeded.
        /// </summary>
        bool _pcToFpm;

        /// <summary>
        /// This control is internal and mustn't be used by ps2 programmers
        /// </summary>
        public bool PcToFPM
        {
            get { return _pcToFpm; }
            set { _pcToFpm = value; }
        }

        /// <summary>
        /// Sensor interface. Clock can be access sensor functionalities by this interface.
        /// </summary>
        public NewSensor Sensor { get; set; }

        /// <summary>
        /// if true, in 265 clocks with fingerprint module, the accurate baud rate is determined autometically
        ///  (after connecting the sample clock it would be necessary to connect with another baud rate to automatically detect the accurate one).
        /// if false, baud rate don't change.
        /// </summary>
        public bool ClockSensor265AutoBaudRate { get; set;}

        /// <summary>
        /// Sensor-side and clock-side serial speeds. The sensor methods here take the baud rate as
        /// a parameter instead of reading these constants.
        /// </summary>
        private const int SensorModeBaudrate = 57600;
        private const int ClockModeBaudrate = 9600;

        /// <summary>
        /// Milliseconds, so MustReadDateTime asks for a fresh clock time once 30 seconds have
        /// passed since the last stamp.
        /// </summary>
        const int MustReadDateTimeTickCount = 30000;

        /// <summary>
        /// Payload size of a full image packet. A packet that carries exactly this many bytes means
        /// more packets follow, and a shorter one ends the image.
        /// </summary>
        const int MaxImagePacketSize = 506;

        const string NotSupported = "Not Supported!";

        /// <summary>
        /// Clock time used as the reference when text-protocol records are parsed in
        /// ProccessRecordData(string).
        /// </summary>
        protected DateTime _lastReadDateTime;
        /// <summary>
        /// Environment.TickCount stamp compared by MustReadDateTime. Its starting value of 0 makes
        /// the first check depend only on how long the machine has been up.
        /// </summary>
        int _lastReadDateTimeTickCount = 0;

        #region FP285 Internal Attributes 

        /// <summary>
        /// Starts true so the first record that needs an image runs the capability check. It is set
        /// true again whenever a check ends without a definite answer.
        /// </summary>
        bool _mustCheckClockHasCaptureImageCapability = true;
        /// <summary>
        /// The getting of the record images can be balance between getting speed and the possibility.
        /// If the value is CardsOnly, it mustn't get the images for finger prints.
        /// </summary>
        public ClockGetIoImagesState GetRecordIoImagesState
        {
            get { return _getRecordIoImagesState; }
            set { _getRecordIoImagesState = value; }
        }
        ClockGetIoImagesState _getRecordIoImagesState = ClockGetIoImagesState.All;

        public int MaxBadRecordRetryCount
        {
            get { return _maxBadRecordRetryCount; }
            set { _maxBadRecordRetryCount = value; }
        }
        int _maxBadRecordRetryCount = 3;
        readonly BackgroundWorker _bw = new BackgroundWorker();

              
        int _connectionBaudRate; // this is used for restore Baud rate in 265 with finger print module
        #endregion

        #region HDLC Private Attributes

        /// <summary>
        /// Model string used to pick how many prefix bytes to strip from replies. Empty means not
        /// read yet, and it is filled from GetModel on first use.
        /// </summary>
        private string _deviceModel = string.Empty;
        int _badRecordRetryCount;

        bool _isDateTimeRead;

        bool _isSensorConnected;

        /// <summary>
        /// Count of records taken from _records since the last reply. Added to _hdlcReadPointer, it
        /// gives the clock-side pointer of the current record for image reads.
        /// </summary>
        int _hdlcReadPointerOffset;

        /// <summary>
        /// Read pointer fetched through GetReadPointer right after each record reply. It is the
        /// base that _hdlcReadPointerOffset counts from.
        /// </summary>
        int _hdlcReadPointer;

        /// <summary>
        /// Second byte of the last empty-status reply. It is stored but not read anywhere in this
        /// class.
        /// </summary>
        byte _lastExecutedCommandCode;

        /// <summary>
        /// Cached empty status and the TickCount at which it was set. HdlcIsEmpty reuses it for one
        /// second, and record replies refresh it.
        /// </summary>
        bool _lastGetRecordIsEmptyStatus;
        int _lastGetRecordIsEmptyStatusTickCount;

        /// <summary>
        /// Fields of the last device-info reply from ReadDevInfo. The model is the first field, and
        /// the others are the whole fields that contain "Ver", "Rec" and "CAM".
        /// </summary>
        string _hdlcDevModel;
        string _hdlcDevVer;
        string _hdlcDevMem;
        string _hdlcDevCam;

        #endregion

        #region HDLC Internal Attributes
        /// <summary>
        /// Compared with 2.7 in DisconnectFromSensor. It is never assigned here, so it stays 0
        /// unless set elsewhere, and 0 takes the below-2.7 branch.
        /// </summary>
        float _firmwareVer;

        /// <summary>
        /// Result of the last conclusive capability check. ReadRecordImage requests an image only
        /// when this is true.
        /// </summary>
        bool _clockHasCaptureImageCapability;

        #endregion

        #region constructor 
        public NewClock()
        {
        }

        /// <summary>
        /// Only stores the connection. No protocol or sensor is set up, so Sensor stays null until
        /// assigned.
        /// </summary>
        public NewClock(NewConnection connection)
        {
            SetConnection(connection);

            Logger.Log(TraceEventType.Verbose, @"Create clock instance with this properties in Clock class constructor: " + "\r\n");
        }

        /// <summary>
        /// Create nclock device when sensor protocol is ZK and communicate with sensor directly
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="protocol"></param>
        /// <param name="sourceAddress"></param>
        /// <param name="destAddress"></param>
        /// <param name="encryptionMode"></param>
        /// <param name="sensorProtocolType"></param>
        public NewClock(NewConnection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
        {
            // Protocol setup with explicit addresses. Sensor is created only for ProtocolType.Zk,
            // and any other sensor type leaves it null.
            SetConnection(connection);
            SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            if (sensorProtocolType == ProtocolType.Zk)
            {
                Sensor = new NewSensorZk(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose, @"Create clock by sensor instance with this properties in Clock class constructor: " + "\r\n" +
                                      "sensorProtocolType: " + sensorProtocolType);
        }

        public NewClock(NewConnection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType)
        {
            SetConnection(connection);
            SetProtocol(protocol, trtNumber);
            // Same as the address constructor but takes a single trtNumber. Sensor is again
            // created only for ProtocolType.Zk.
            if (sensorProtocolType == ProtocolType.Zk)
            {
                Sensor = new NewSensorZk(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose, @"Create clock by sensor instance with this properties in Clock class constructor: " + "\r\n" +
                                      "sensorProtocolType: " + sensorProtocolType);
        }
        #endregion

        #region overridable
        /// <summary>
        /// Bytes per record in an HDLC record reply. HdlcGetRecord slices replies at this length,
        /// so a subclass with longer records changes the slicing by overriding it.
        /// </summary>
        protected virtual int HdlcRecordLen
        {
            get { return 14; }
        }

        /// <summary>
        /// Parses a text-protocol record against _lastReadDateTime and DateType, then tries to
        /// attach its image through ReadRecordImage.
        /// </summary>
        protected virtual ClockRecord ProccessRecordData(string result)
        {

            var clockRecord = ClockRecord.Parse(result, _lastReadDateTime, DateType, false);
            ReadRecordImage(clockRecord);
            return clockRecord;
        }

        /// <summary>
        /// Turns one raw HDLC record into a ClockRecord, fills in the sequence and record-type
        /// codes, and attaches the image. A record that fails to parse raises
        /// InvalidRecordException carrying the raw bytes read as code page 1252 text.
        /// </summary>
        protected virtual Record ProccessRecordData(byte[] data)
        {
            Logger.Log(TraceEventType.Verbose,@"ProccessRecordData");
            ClockRecord clockRecord;
            // The flag passed to TryParseHdlc is true only when "R2" appears in the model string
            // after its first character. IndexOf returns 0 for a match at the start, and 0 does
            // not count.
            if (!ClockRecord.TryParseHdlc(data, out clockRecord, !String.IsNullOrEmpty(_hdlcDevModel) && _hdlcDevModel.IndexOf("R2") > 0,_hdlcDevModel))
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(data));
            // Every HDLC record gets sequence 'A'. No other sequence value is produced on this
            // path.
            clockRecord.Sequence = 'A';

            // Leave of absence wins over mission when both are set. Example: a record flagged as
            // both gets RecType1 "01".
            if (clockRecord.IsLeaveOfAbsence)
                clockRecord.RecType1 = "01";
            else if (clockRecord.IsMission)
                clockRecord.RecType1 = "02";
            else
                clockRecord.RecType1 = "00";

            // Exit maps to "02", Enter maps to "03", and any other IOType maps to "00".
            switch (clockRecord.IOType)
            {
                case IOType.Exit:
                    clockRecord.RecType2 = "02";
                    break;
                case IOType.Enter:
                    clockRecord.RecType2 = "03";
                    break;
                default:
                    clockRecord.RecType2 = "00";
                    break;
            }

            ReadRecordImage(clockRecord);
            return clockRecord;
        }

        #endregion

        #region ProgressChanged Event
        /// <summary>
        /// Backing event for this class's handlers. The public ProgressChanged hides the base event
        /// with new and feeds into this one.
        /// </summary>
        protected event ProgressChangedEventHandler _progressChanged;

        /// <summary>
        /// This event is raise only when sensor operation done alone and clock, unconnected.
        /// It raised periodically in Verify or Identify operation.
        /// not raised in Enroll operation.
        /// </summary>
        public new event ProgressChangedEventHandler ProgressChanged
        {
            // A handler is also attached to Sensor only if Sensor exists at the moment of
            // subscription. Handlers added before Sensor is assigned are not passed on to it
            // later.
            add
            {
                _progressChanged += value;
                if (Sensor != null)
                    Sensor.ProgressChanged += value;
            }
            // Removal mirrors add. It detaches from the Sensor present now, which may differ from
            // the one the handler was attached to.
            remove
            {
                _progressChanged -= value;
                if (Sensor != null)
                    Sensor.ProgressChanged -= value;
            }
        }
        #endregion

        #region FingerPrint Operations

        #region Identify Fingerprint

        /// <summary>
        /// This operations done alone and clock, unconnected.
        /// steps:
        /// 1. Call UpdateFingerprintDatabase to update clock sensor database.
        /// 2. Call BeginIdentifyFingerprint
        /// 
        /// ProgressChanged Event is raised periodically, when finger pressing is acceptable.
        /// in this time a valid fingerprint leads to the finishing of the operation.
        /// in this event, no error is raised.
        /// 
        /// if time is out a TimeOutException is raised.
        /// 
        /// </summary>
        public event IdentifyFingerprintCompletedEventHandler IdentifyFingerprintCompleted;
        #endregion

        #region Enroll Fingerprint

        public event EnrollFingerprintCompletedEventHandler EnrollFingerprintCompleted;
        public event EnrollFingerprintChangedProgressEventHandler EnrollFingerprintChangedProgress;
        #endregion

        #region Verify Fingerprint

        public event VerifyFingerprintCompletedEventHandler VerifyFingerprintCompleted;
        #endregion

        #endregion

        #region utilitie Member Functions

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ipAddress">
        /// format: 
        /// 255.255.255.255</param>
        /// <returns></returns>
        byte[] ConvertIpToHdlcNumber(string ipAddress)
        {
            // Rejects null or empty input before splitting, so the parsing below always has a
            // string to work on.
            if (String.IsNullOrEmpty(ipAddress))
            {
                throw new ArgumentException("IP Address can not be empty");
            }

            // At least four dot-separated parts are required. A fifth or later part is ignored,
            // because only indexes 0 to 3 are read.
            var groups = ipAddress.Split('.');
            if (groups.Length < 4)
            {
                throw new ArgumentException("Invalid IP format");
            }

            try
            {
                var value = new byte[4];

                // Each part is parsed as a decimal int, and byte 0 of Hdlc.Int32ToBytes goes into
                // the result. Any parse failure is rethrown as ArgumentException with the original
                // as inner exception.
                value[0] = Hdlc.Int32ToBytes(int.Parse(groups[0]))[0];
                value[1] = Hdlc.Int32ToBytes(int.Parse(groups[1]))[0];
                value[2] = Hdlc.Int32ToBytes(int.Parse(groups[2]))[0];
                value[3] = Hdlc.Int32ToBytes(int.Parse(groups[3]))[0];

                return value;
            }
            catch (Exception exp)
            {
                throw new ArgumentException("Invalid IP format", exp);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="macAddress">
        /// format: 
        /// 55:55:55:55:55</param>
        /// <returns></returns>
        byte[] ConvertMacAddressToHdlcNumber(string macAddress)
        {
            // Same flow as ConvertIpToHdlcNumber, but it splits on ':' and needs at least six
            // hexadecimal parts, which give six bytes.
            if (String.IsNullOrEmpty(macAddress))
            {
                throw new ArgumentException("IP Address can not be empty");
            }

            var groups = macAddress.Split(':');
            if (groups.Length < 6)
            {
                throw new ArgumentException("Invalid IP format");
            }

            try
            {
                var value = new byte[6];

                // NumberStyles.HexNumber lets a part such as "A0" parse to 160 before byte 0 of
                // Hdlc.Int32ToBytes is taken.
                value[0] = Hdlc.Int32ToBytes(int.Parse(groups[0], NumberStyles.HexNumber))[0];
                value[1] = Hdlc.Int32ToBytes(int.Parse(groups[1], NumberStyles.HexNumber))[0];
                value[2] = Hdlc.Int32ToBytes(int.Parse(groups[2], NumberStyles.HexNumber))[0];
                value[3] = Hdlc.Int32ToBytes(int.Parse(groups[3], NumberStyles.HexNumber))[0];
                value[4] = Hdlc.Int32ToBytes(int.Parse(groups[4], NumberStyles.HexNumber))[0];
                value[5] = Hdlc.Int32ToBytes(int.Parse(groups[5], NumberStyles.HexNumber))[0];

                return value;
            }
            catch (Exception exp)
            {
                throw new ArgumentException("Invalid IP format", exp);
            }
        }

        string ConvertHdlcNumberToIp(string number)
        {
            // Expects each of the first four characters to hold one octet. More characters are
            // ignored, and fewer raise ArgumentException.
            if (String.IsNullOrEmpty(number))
            {
                throw new ArgumentException("number can not be empty");
            }

            if (number.Length < 4)
            {
                throw new ArgumentException("Invalid IP format");
            }

            try
            {
                // Each character is cast to byte, which keeps only its low 8 bits, then turned
                // into an int through Hdlc.BytesToInt32 and written in dotted form.
                return string.Format("{0}.{1}.{2}.{3}", Hdlc.BytesToInt32(new[] { (byte)number[0] }), Hdlc.BytesToInt32(new[] { (byte)number[1] }), Hdlc.BytesToInt32(new[] { (byte)number[2] }), Hdlc.BytesToInt32(new[] { (byte)number[3] }));
            }
            catch (Exception exp)
            {
                throw new ArgumentException("Invalid IP format", exp);
            }
        }

        #endregion

        #region Record Image Functions
        /// <summary>
        /// Read and return the record image
        /// </summary>
        /// <param name="readPointer">the record pointer</param>
        /// <param name="data">the data stream that image is saved on it </param>
        bool GetHdlcRecordImage(int readPointer, MemoryStream data)
        {
            // Starts true so that an attempt whose SendCommand fails, or a retry count of zero,
            // counts as a failure.
            bool errorInRead = true;
            var bigPacketLen = new ByteArray(0, 0, 0);
            var packetLen = new ByteArray(0, 0, 0);
            var readPointerData = Hdlc.Int32ToBytes(readPointer);
            var msg = new byte[4];
            // Image request: command byte 48 followed by three bytes of the record read pointer.
            msg[0] = 48;
            Array.Copy(readPointerData, 0, msg, 1, 3);

            // Holds one full image packet put together from two 256-byte HDLC frames. The packet
            // has 2 bytes of bigPacketLen, 2 bytes of payload length, the payload, then a checksum
            // byte.
            var res = new byte[512];


            // Where this image starts in the caller's stream. Each retry truncates back to it, so
            // bytes from a failed attempt never stay in front of the image.
            var imageStart = data.Length;
            for (int i = 0; i < CommunicationEngine.RetryCount; i++)
            {
                bool isFirstPacket = false;
                // Resets the half-packet toggle and the stream at the start of each attempt, so a
                // retry always begins with the first half of a packet.
                data.SetLength(imageStart);
                Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Try=" + i);
                if (CommunicationEngine.SendCommand(msg))
                {
                    var continueFlag = true;
                    errorInRead = false;
                    bool badPacket = false;
                    while (continueFlag)
                    {
                        byte[] resultData;
                        var packet = CommunicationEngine.GetHdlcPacket(out resultData);
                        resultData = packet != null ? packet.GetData() : null;
                        // Any frame that is not exactly 256 bytes, or is missing, ends the attempt
                        // through errorInRead below.
                        if (resultData != null && resultData.Length == 256)
                        {
                            // The first 256-byte frame only fills res[0..255], and continue skips
                            // the end-of-image check because no length has been read yet.
                            if (!isFirstPacket)
                            {
                                Array.Copy(resultData, 0, res, 0, 256);
                                isFirstPacket = true;
                                continue;
                            }
                            else
                            {
                                // The second frame completes res. The toggle flips back so the
                                // next frame starts a new packet.
                                Array.Copy(resultData, 0, res, 256, 256);
                                isFirstPacket = false;

                                // res[0] and res[1] form bigPacketLen, which is used only in log
                                // messages. res[2] and res[3] form the payload length that drives
                                // the write, the checksum and the end test.
                                bigPacketLen.LowByte = res[0];
                                bigPacketLen.HighByte = res[1];

                                packetLen.LowByte = res[2];
                                packetLen.HighByte = res[3];
                                // Checked before the write but acted on after it. A bad checksum
                                // does not stop the reading; it only marks the attempt as failed.
                                bool isValidPacket = IsValidImagePacket(res, packetLen.Int16Value);

                                // The payload is written even when the checksum fails. A bad
                                // packet causes a retry of the whole image, and the retry starts
                                // the stream again from where the image began.
                                data.Write(res, 4, packetLen.Int16Value);
                                // Reading goes on to the last packet even after a checksum
                                // failure. badPacket then makes the whole image be fetched again.
                                if (!isValidPacket)
                                {
                                    badPacket = true;
                                    Logger.Log(TraceEventType.Error, @"Getting Clock Record Image Packet Error =" + bigPacketLen.Int16Value + "\r\n" +
                                                              "Data=" + Encoding.GetEncoding(1252).GetString(res));
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Packet OK =" + bigPacketLen.Int16Value);
                                }
                            }
                        }
                        else
                        {
                            // A missing or wrong-sized frame fails the attempt at once.
                            errorInRead = true;
                            if (resultData == null)
                            {
                                Logger.Log(TraceEventType.Error, @"Getting Clock Record Image Packet Error : data is null");
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Error, @"Getting Clock Record Image Packet Error Packet Len=" + resultData.Length + "\r\n" +
                                                          "Data=" + resultData);
                            }
                        }
                        // Waits five seconds and clears the input buffer before the next attempt,
                        // so frames still arriving from this attempt are not read as the next
                        // attempt's first packet.
                        if (errorInRead)
                        {
                            Thread.Sleep(5000);
                            CommunicationEngine.ClearInputBuffer(true);
                            break;
                        }
                        // Example: a payload length of 506 keeps reading, and a length of 120
                        // marks the final packet of the image.
                        if (packetLen.Int16Value < MaxImagePacketSize)
                            continueFlag = false;
                    }

                    // A checksum failure anywhere in the image makes this attempt fail, so the
                    // loop retries unless this was the last try.
                    errorInRead |= badPacket;
                    if (!errorInRead)
                    {
                        break;
                    }
                }
            }


            Logger.Log(TraceEventType.Verbose, errorInRead ? "Getting Clock Record Image Completed With Error" : "Getting Clock Record Image Completed Successfully");
            return !errorInRead;
        }

        /// <summary>
        /// Read and return the record image
        /// </summary>
        /// <param name="readPointer">the record pointer</param>
        /// <param name="data">the data stream that image is saved on it </param>
        bool GetHdlcRecordImageStShine(int readPointer, MemoryStream data)
        {
            // Page size asked for in the request. Only its low byte is sent, and it also sizes the
            // buffer each reply payload is copied into.
            int maxPacketSize = 184;
            int packetCount = 0;
            const byte opCode = (byte)0x53;

            byte[] msg;
            byte[] resultData;
            var readPointerData = Hdlc.Int32ToBytes(readPointer);

            #region Step 1 : Get Count of Packets
            // Step 1 asks how many packets the image has. It stops on a valid answer or on an
            // explicit "no image" reply. Exceptions and unrecognised replies retry up to
            // RetryCount times.
            for (int i = 0; i < CommunicationEngine.RetryCount; i++)
            {
                packetCount = 0;

                // Count request: 0x32, opcode 0x53, three pointer bytes, then the page size byte.
                msg = new byte[6];
                msg[0] = (byte)0x32;
                msg[1] = opCode;
                Array.Copy(readPointerData, 0, msg, 2, 3);
                var maxPacketSizeData = Hdlc.Int32ToBytes(maxPacketSize);
                Array.Copy(maxPacketSizeData, 0, msg, 5, 1);

                Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Try=" + i);
                try
                {
                    CommunicationEngine.SendCommand(msg);
                    CommunicationEngine.GetResult(out resultData);
                    // A valid count reply repeats the opcode, the pointer and the page size, and
                    // carries the count in bytes 5 to 7. A single byte of 2 means no image exists
                    // for this pointer, and the loop stops with a count of 0.
                    if (resultData != null)
                    {
                        if (resultData.Length > 7 && resultData[0] == opCode && resultData[1] == readPointerData[0] && resultData[2] == readPointerData[1] && resultData[3] == readPointerData[2] && resultData[4] == maxPacketSizeData[0])
                        {
                            // Example: a count of 3 makes step 2 request packet indexes 0, 1 and
                            // 2.
                            packetCount = Hdlc.BytesToInt32(resultData, 5, 3);
                            break;
                        }
                        else if (resultData.Length == 1 && resultData[0] == 2)
                        {
                            Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Error No Data for Requested Image Number =" + readPointer);
                            break;
                        }
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, @"Getting Clock Record Image Error No Data for Requested Image Number =" + readPointer);
                    }
                }
                catch (Exception exc)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in sending commnad =" + exc);
                    continue;
                }
            }
            #endregion

            #region Step 2 : Get Packets

            // Step 2 fetches the packets one at a time, by index, starting from index 0 in
            // packetData.
            bool errorInRead = false;
            bool continueFlag = true;

            var packetData = new byte[3];
            msg = new byte[8];
            int errorPacketCount = 0;
            // A count of 0, whether from no image or from failed count requests, skips step 2 and
            // returns false.
            if (packetCount > 0)
            {
                errorInRead = false;
                while (continueFlag)
                {
                    errorInRead = false;
                    // Packet request: 0x32, opcode 0x44, three pointer bytes, then the three-byte
                    // packet index.
                    msg[0] = (byte)0x32;
                    var opCodeId = (byte)0x44;
                    msg[1] = opCodeId;
                    Array.Copy(readPointerData, 0, msg, 2, 3);
                    Array.Copy(packetData, 0, msg, 5, 3);

                    try
                    {
                        CommunicationEngine.SendCommand(msg);
                        CommunicationEngine.GetResult(out resultData);
                        // A reply is accepted only if it repeats the opcode, the pointer and the
                        // requested index. A null reply throws here and is handled as a failed
                        // packet.
                        if (resultData[0] == opCodeId && resultData[1] == readPointerData[0] && resultData[2] == readPointerData[1] && resultData[3] == readPointerData[2] && resultData[4] == packetData[0] && resultData[5] == packetData[1] && resultData[6] == packetData[2])
                        {
                            var imageData = new byte[maxPacketSize];
                            // The payload is everything after the 7-byte header. A payload longer
                            // than maxPacketSize makes Array.Copy throw, and that counts as a
                            // failed packet.
                            Array.Copy(resultData, 7, imageData, 0, resultData.Length - 7);
                            data.Write(imageData, 0, resultData.Length - 7);

                            // Moves to the next index only after a good packet. A failed packet is
                            // requested again with the same index.
                            var currentPacketCount = Hdlc.BytesToInt32(packetData, 0, 3);
                            // The last index is packetCount - 1. Reaching it ends the loop with
                            // errorInRead false.
                            if (currentPacketCount == packetCount - 1)
                                continueFlag = false;
                            else
                            {
                                currentPacketCount++;
                                Array.Copy(Hdlc.Int32ToBytes(currentPacketCount), 0, packetData, 0, 3);
                            }
                        }
                        else
                        {
                            errorInRead = true;
                            Logger.Log(TraceEventType.Verbose, "Getting Clock Record Image Error in getting data");
                        }

                        if (errorInRead)
                        {
                            throw new Exception("errorInRead = Invalid Recived Packet");
                        }
                    }
                    catch (Exception)
                    {
                        // Pauses and clears the buffer before asking for the same packet again, so
                        // a late reply is not taken as the answer to the retry.
                        Thread.Sleep(500);
                        CommunicationEngine.ClearInputBuffer(true);
                        Thread.Sleep(1000);
                        errorPacketCount++;
                        errorInRead = true;
                        // The error count runs across the whole image, not per packet. RetryCount
                        // failures in total end the transfer with errorInRead true.
                        if (errorPacketCount == CommunicationEngine.RetryCount)
                            break;
                    }
                }

                // Errors along the way do not fail the image. Only the state after the last
                // request decides the result.
                if (errorPacketCount > 0)
                {
                    if (errorInRead)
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
                // No packet count means no image, so the method returns false.
                errorInRead = true;
                Logger.Log(TraceEventType.Error, "Getting Clock Record Image Error in Getting Packet Count");
            }
            #endregion
            return !errorInRead;
        }

        /// <summary>
        /// Sums the 4 header bytes and packetLen payload bytes into a byte that wraps at 256, and
        /// compares the sum with the byte after the payload. Example: packetLen 506 sums
        /// res[0..509] and checks res[510].
        /// </summary>
        private bool IsValidImagePacket(byte[] data, int packetLen)
        {
            try
            {
                byte checkSum = 0;
                // A packetLen too large for data makes the indexing throw, and the catch turns
                // that into false.
                for (int i = 0; i < packetLen + 4; i++)
                {
                    checkSum = (byte)(checkSum + data[i]);
                }
                return checkSum == data[packetLen + 4];
            }
            catch (Exception exc)
            {
                Logger.Log(TraceEventType.Error, @"IsValidImagePacket Error:" + exc);
                return false;
            }
        }
        #endregion

        #region Operations

        #region Internal ConnectDisconnectClockSensor
       
        /// <summary>
        /// Disconnecting restarts the sensor, then hands it back to the mainboard. Connecting hands
        /// it to the PC first, then prepares it. Returns false when the routing switch fails, and
        /// newBaudrate is not used here.
        /// </summary>
        private bool ConnectDisconnectClockSensor270(bool disconnect, int newBaudrate)
        {
            if (disconnect)
            {
                Sensor.Restart();
                if (SwitchFPMBetweenMainboardAndPC(false))
                    return true;
            }
            else if (SwitchFPMBetweenMainboardAndPC(true))
            {
                PrepareSensor();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Routes the sensor to the PC in both directions, so Restart and SetBaudRate go to it on
        /// the PC side. A disconnect then hands it back to the mainboard, and a connect initialises
        /// it. Returns false when the first switch fails or no working baud rate is found.
        /// </summary>
        private bool ConnectDisconnectClockSensor265(bool disconnect, bool tryToConnect, int newBaudrate)
        {
            // Saves the engine's current baud rate before any sensor-side rate changes.
            _connectionBaudRate = CommunicationEngine.BaudRate;

            if (SwitchFPMBetweenMainboardAndPC(true))
            {
                try
                {
                    Sensor.Restart();

                    // SetBaudRate is sent only when ClockSensor265AutoBaudRate is set. Otherwise
                    // the sensor keeps its current rate.
                    if (ClockSensor265AutoBaudRate)
                        Sensor.SetBaudRate(newBaudrate);

                    if (disconnect)
                        SwitchFPMBetweenMainboardAndPC(false);
                    else
                        InitializeSensor265();

                    return true;
                }
                catch
                {
                    // Without tryToConnect, any failure returns false at once and the sensor stays
                    // routed to the PC.
                    if (!tryToConnect)
                        return false;

                    // A result of 0 means FindBaudRate found no rate that works.
                    var foundBaudRate = Sensor.FindBaudRate();
                    if (foundBaudRate == 0)
                        return false;

                    Sensor.Restart();
                    // The rate is changed only if the found rate differs from the wanted one.
                    // Exceptions thrown in this recovery path are not caught.
                    if (ClockSensor265AutoBaudRate && foundBaudRate != newBaudrate)
                        Sensor.SetBaudRate(newBaudrate);
                    if (disconnect)
                        SwitchFPMBetweenMainboardAndPC(false);
                    else
                        InitializeSensor265();

                    return true;
                }
            }
            else
                return false;

        }
        /// <summary>
        /// Runs the sensor setup in order. ApplySettings runs last, after IsFreeScan has been
        /// turned off.
        /// </summary>
        private void InitializeSensor265()
        {
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }

        /// <summary>
        /// Firmware below 2.7 may also set the sensor baud rate before handing the sensor back.
        /// Newer firmware only restarts the sensor and switches it back.
        /// </summary>
        private void DisconnectFromSensor(int newBaudrate)
        {
            // While _firmwareVer is still 0, the below-2.7 branch is taken.
            if (_firmwareVer < 2.7)
            {
                Sensor.Restart(); // Restart the sensor
                if (ClockSensor265AutoBaudRate)
                    Sensor.SetBaudRate(newBaudrate);
                SwitchFPMBetweenMainboardAndPC(false);
            }
            else
            {
                Sensor.Restart(); // Restart the sensor
                SwitchFPMBetweenMainboardAndPC(false);
            }
        }
        #endregion

        /// <summary>
        /// HDLC clocks answer through the device-info reply. Other clocks are sent the text query
        /// "ACM?" until a definite yes or no comes back, or the retries run out.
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
            // The second argument of SendCommandAndGetResult is 4 under RS232 and 8 for other
            // protocols.
            var packetInfoLen = Protocol is RS232 ? 4 : 8;
            bool firstTry = true;
            bool checkCapability = false;

            // A reply whose data starts with "YES" ends the check at once. The reply "I" counts as
            // a no only the second time it arrives, and other replies wait a second, clear the
            // buffer and retry.
            for (int i = 0; i < CommunicationEngine.RetryCount; i++)
            {
                var rxBuffer = CommunicationEngine.SendCommandAndGetResult("ACM?", packetInfoLen);
                rxBuffer = Protocol.GetPacketData(rxBuffer);
                rxBuffer = rxBuffer.ToUpper();
                // Example: replies "I", garbage, "I" give NO on the third try, because the garbage
                // reply does not reset firstTry.
                if (rxBuffer.IndexOf("YES") == 0)
                {
                    _clockHasCaptureImageCapability = true;
                    checkCapability = true;
                    Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = YES");
                    break;
                }
                else if (rxBuffer == "I")
                {
                    if (firstTry)
                    {
                        firstTry = false;
                    }
                    else
                    {
                        _clockHasCaptureImageCapability = false;
                        checkCapability = true;
                        Logger.Log(TraceEventType.Verbose, "Clock Capture Image Capability = NO");
                        break;
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                    CommunicationEngine.ClearInputBuffer();
                    Logger.Log(TraceEventType.Verbose, "Error in Checking Clock Capture Image Capability:" + rxBuffer);
                }
            }
            // If no retry gave a definite answer, the flag is raised again so the next record that
            // needs an image repeats the check, and the capability stays false meanwhile.
            _mustCheckClockHasCaptureImageCapability = !checkCapability;

        }

        /// <summary>
        /// Sends 'R' with 1 to route the sensor to the PC or 0 to route it to the mainboard.
        /// PcToFPM is updated only when the clock reports success.
        /// </summary>
        private bool HdlcSwitchFpmBetweenMainboardAndPc(bool toPc)
        {
            var result = CommunicationEngine.SendCommandAndGetHdlcResult(new[] { (byte)'R', (byte)(toPc ? 1 : 0) });

            // Waits one second after every switch attempt, whether or not it succeeded, before the
            // result is checked.
            Thread.Sleep(1000);
            if (Hdlc.GetResultType(result) == HdlcResults.Success)
            {
                PcToFPM = toPc;
                return true;
            }
            return false;
        }
        #endregion

        private bool IsHdlcProtocol()
        {
            return Protocol is Hdlc;
        }

        /// <summary>
        /// Returns true once at least MustReadDateTimeTickCount milliseconds have passed since
        /// _lastReadDateTimeTickCount. Example: a stamp of 10000 and a tick of 45000 differ by
        /// 35000, so it returns true.
        /// </summary>
        private bool MustReadDateTime()
        {
            bool mustRead = false;
            int tik = Environment.TickCount;

            if (tik > _lastReadDateTimeTickCount)
            {
                mustRead = (tik - _lastReadDateTimeTickCount) >= MustReadDateTimeTickCount;
            }
            else if (tik < _lastReadDateTimeTickCount)
            {
                // Environment.TickCount wraps from int.MaxValue to negative after about 24.9 days,
                // and the unchecked difference is the time elapsed across the wrap. If the tick
                // equals the stored one, mustRead stays false.
                mustRead = unchecked(tik - _lastReadDateTimeTickCount) >= MustReadDateTimeTickCount;
            }

            return mustRead;
        }

        #region ReadRecordImage
        /// <summary>
        /// Clears any earlier image, then fetches one only when the record version allows it, the
        /// image policy includes this record, and the clock can capture images. Any failure leaves
        /// ImageData null.
        /// </summary>
        void ReadRecordImage(ClockRecord clockRecord)
        {
            Logger.Log(TraceEventType.Verbose, string.Format("ReadRecordImage RecordVersion:{0} Camera:{1}", clockRecord.RecordVersion, clockRecord.Camera));
            // ReadPointer is set to -1 here and is not set to anything else in this method.
            clockRecord.ImageData = null;
            clockRecord.ReadPointer = -1;

            // A Ver2 record without the camera flag has no image to fetch.
            if (clockRecord.RecordVersion == ClockRecordVersion.Ver2 && !clockRecord.Camera)
                return;

            Logger.Log(TraceEventType.Verbose, string.Format("GetRecordIoImagesState:{0}", GetRecordIoImagesState));
            // All fetches every image. CardsOnly fetches images only for records not made by
            // fingerprint, and any other state fetches none.
            if (GetRecordIoImagesState == ClockGetIoImagesState.All ||
                (GetRecordIoImagesState == ClockGetIoImagesState.CardsOnly && !clockRecord.FingerPrint))
            {
                // The flag is cleared before the check runs. An exception from the HDLC check
                // raises it again and propagates out of this method, because the call is outside
                // the try.
                if (_mustCheckClockHasCaptureImageCapability)
                {
                    _mustCheckClockHasCaptureImageCapability = false;
                    CheckClockCaptureImageCapability();
                }

                if (_clockHasCaptureImageCapability)
                {
                    clockRecord.ImageData = new MemoryStream();
                    try
                    {
                        int pointer;
                        if (IsHdlcProtocol())
                        {
                            // On HDLC the pointer is the base read pointer plus the number of
                            // records already taken from the buffer. Example: base 100 after two
                            // HdlcNextRecord calls gives pointer 102.
                            pointer = _hdlcReadPointer + _hdlcReadPointerOffset;
                        }
                        else
                        {
                            pointer = GetReadPointer();
                        }

                        // A false result closes the half-filled stream and drops it, so a record
                        // never carries a partial image.
                        if (!GetRecordImage(pointer, clockRecord.ImageData))
                        {
                            clockRecord.ImageData.Close();
                            clockRecord.ImageData = null;
                        }
                    }
                    catch (Exception)
                    {
                        // Exceptions from the pointer lookup or the image read are swallowed here,
                        // and the record is kept without an image.
                        if (clockRecord.ImageData != null)
                        {
                            clockRecord.ImageData.Close();
                            clockRecord.ImageData = null;
                        }
                    }
                }
            }
        }
        #endregion

        #region IsEmpty

        /// <summary>
        /// Buffered records mean not empty without asking the clock. Otherwise the cached status is
        /// reused for up to one second, and only after that is command 2 sent again.
        /// </summary>
        bool HdlcIsEmpty()
        {
            if (_records.Count > 0)
                return false;

            if (Math.Abs(Environment.TickCount - _lastGetRecordIsEmptyStatusTickCount) >= 1000)
            {
                byte[] result;
                // Command 2 asks for the empty status. Any reply other than a missing or empty one
                // replaces the cache.
                CommunicationEngine.SendCommandAndGetHdlcResult(new byte[] { 2 }, out result, true, 1, 1000, 5);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // A first reply byte of 0 means no records are waiting.
                _lastGetRecordIsEmptyStatus = result[0] == 0;
                _lastExecutedCommandCode = result[1];
                _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
            }

            return _lastGetRecordIsEmptyStatus;
        }
        #endregion

        #region GetRecord and NextRecord
        /// <summary>
        /// The plain form uses the normal record command and returns the parsed head record.
        /// </summary>
        Record HdlcGetRecord()
        {
            return HdlcGetRecord(false);
        }

        /// <summary>
        /// With useCtrlIAndC false it fetches a batch if the buffer is empty and returns the head
        /// record parsed, or null if there is none. With true it sends '!' instead, only refills
        /// the buffer, and always returns null.
        /// </summary>
        Record HdlcGetRecord(bool useCtrlIAndC)
        {
            Record result = null;

            // The clock is asked only when the buffer is empty, so repeated calls before
            // HdlcNextRecord return the same head record without any traffic.
            if (_records.Count == 0)
            {
                _hdlcReadPointerOffset = 0; //reset read pointer offset

                // ' ' is the normal record request, and '!' is the request HdlcNextRecord sends
                // once the buffer runs out.
                byte[] resultData = CommunicationEngine.SendCommandAndGetHdlcResult(useCtrlIAndC ? new[] { (byte)'!' } : new[] { (byte)' ' });
                if (resultData == null || resultData.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                #region if
                // Each reply longer than one byte has its prefix stripped and is cut into
                // HdlcRecordLen-byte records. Example: 28 bytes after stripping gives two 14-byte
                // records.
                if (resultData.Length > 1) //decode
                {
                    resultData = SetRecivedPacketBasedOnDeviceModel(resultData);

                    for (var j = 0; j < resultData.Length; j += HdlcRecordLen)
                    {
                        var recData = new byte[HdlcRecordLen];
                        Array.Copy(resultData, j, recData, 0, HdlcRecordLen);
                        _records.Add(recData);
                    }

                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                else if (resultData.Length == 1)
                {
                    // A one-byte reply is a status code, and NoData marks the clock as empty.
                    _lastGetRecordIsEmptyStatus = Hdlc.GetResultType(resultData) == HdlcResults.NoData;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }
                #endregion

                // The base pointer is read after every record request, even one that returned no
                // data.
                _hdlcReadPointer = GetReadPointer();

            }

            // With useCtrlIAndC true the refill is kept in the buffer and not parsed now. The
            // caller's next HdlcGetRecord parses it.
            if (_records.Count > 0 && !useCtrlIAndC)
            {
                var resultData = _records[0];

                result = ProccessRecordData(resultData);
            }
            return result;
        }

        /// <summary>
        /// Drops the current record and counts it in the pointer offset. An empty buffer does
        /// nothing.
        /// </summary>
        void HdlcNextRecord()
        {
            if (_records.Count <= 0)
                return;

            // Taking the last buffered record also asks the clock for the next batch. That request
            // resets the offset to 0 and reads a new base pointer.
            if (_records.Count == 1)
            {
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
                HdlcGetRecord(true);
            }
            else
            {
                _records.RemoveAt(0);
                _hdlcReadPointerOffset++;
            }
        }
        #endregion

        /// <summary>
        /// Turns "HH:MM" into "HHMM" by dropping the character at index 2. Example: "08:30" becomes
        /// "0830", and any string not 5 characters long becomes "FFFF".
        /// </summary>
        static string FormatTime(string time)
        {
            string result;
            if (time == string.Empty || time.Length != 5)
                result = "FFFF";
            else
                result = time.Substring(0, 2) + time.Substring(3, 2);
            return result;
        }

        /// <summary>
        /// Dump Clock Raw Data 128
        /// </summary>
        /// <param name="startAddress">start Address</param>
        /// <param name="count">Numbers of records</param>
        /// <param name="badRecords">bad records</param>
        /// <returns></returns>
        List<ClockRecord> HdlcDump(int startAddress, int count, out List<string> badRecords)
        {
            // The model is needed before the first reply is stripped, so it is read up front if it
            // is not known yet.
            if (_deviceModel == String.Empty)
            {
                _deviceModel = GetModel();
            }

            var result = new List<ClockRecord>();
            badRecords = new List<string>();
            // Dump request: '"', three bytes of start address, then three bytes of record count.
            var msg = new byte[7];
            msg[0] = (byte)'"';
            var startAddressData = Hdlc.Int32ToBytes(startAddress);
            var countData = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddressData, 0, msg, 1, 3);
            Array.Copy(countData, 0, msg, 4, 3);

            var record = new byte[14];
            int i = 0;
            // One request, then as many packets as it takes. Reading stops when count records have
            // been handled or a packet is missing or empty.
            CommunicationEngine.SendCommand(msg);
            // The count is checked only between packets, so every record in the last packet is
            // handled even when that passes count.
            while (i < count)
            {
                byte[] resultData;
                var packet = CommunicationEngine.GetHdlcPacket(out resultData);
                resultData = packet != null ? packet.GetData() : null;
                if (resultData == null || resultData.Length == 0)
                {
                    break;
                }
                else
                {
                    #region if
                    if (resultData.Length > 1) //decode
                    {
                        resultData = SetRecivedPacketBasedOnDeviceModel(resultData);

                        // Slices every 14 bytes into the reused record buffer. TryParseHdlc gets
                        // its own copy of the bytes through the record argument on each pass.
                        for (var j = 0; j < resultData.Length; j += 14)
                        {
                            Array.Copy(resultData, j, record, 0, 14);
                            i++;
                            ClockRecord clockRecord;
                            // Records that parse go to the result, and those that fail go to
                            // badRecords as code page 1252 text. Both kinds count toward count.
                            if (ClockRecord.TryParseHdlc(record, out clockRecord, _hdlcDevModel.IndexOf("R2") > 0,_hdlcDevModel))
                            {
                                result.Add(clockRecord);
                            }
                            else
                            {
                                badRecords.Add(Encoding.GetEncoding(1252).GetString(record));
                            }
                        }
                        _lastGetRecordIsEmptyStatus = false;
                        _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                    }
                    #endregion
                }
                // Pumps the Windows Forms message queue between packets so a UI thread running the
                // dump keeps handling events.
                Application.DoEvents();
            }
            return result;
        }

        /// <summary>
        /// Command 3 with argument 0 reads the clock time. The reply has its prefix stripped before
        /// Hdlc.BytesToDateTime decodes it.
        /// </summary>
        DateTime HdlcGetDateTime()
        {
            var resultData = CommunicationEngine.SendCommandAndGetHdlcResult(new byte[] { 3, 0 });
            if (resultData == null || resultData.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            resultData = SetRecivedPacketBasedOnDeviceModel(resultData);

            return Hdlc.BytesToDateTime(resultData);
        }
        /// <summary>
        /// Strips a device-specific prefix from a reply. Array.Resize gives the parameter a new,
        /// shorter array and leaves the caller's array unchanged, so callers must use the returned
        /// array.
        /// </summary>
        private byte[] SetRecivedPacketBasedOnDeviceModel(byte[] packet)
        {

            // The model lookup is made at most once while it returns a non-empty string. An empty
            // result makes the next call ask again.
            if (_deviceModel == String.Empty)
            {
                _deviceModel = GetModel();
            }

            // ST_SHINE replies carry a 3-byte prefix and other models a 2-byte prefix. ST-PRO R2
            // replies are used as received. The prefix is dropped only when all of its marker bytes
            // match.
            if (_deviceModel.ToUpper().Contains("ST_SHINE"))
            {
                if (packet[0] == 88 && packet[1] == 89 && packet[2] == 90)
                {
                    // Example: a 17-byte reply that starts with the three marker bytes becomes the
                    // 14 bytes after them.
                    var newPacket = new byte[packet.Length - 3];
                    Array.Copy(packet, 3, newPacket, 0, packet.Length - 3);
                    Array.Resize<byte>(ref packet, packet.Length - 3);
                    Array.Copy(newPacket, 0, packet, 0, newPacket.Length);
                }
            }
            else if (_deviceModel.ToUpper().Contains("ST-PRO R2"))
            {
            }
            else
            {
                if (packet[0] == 88 && packet[1] == 89)
                {
                    var newPacket = new byte[packet.Length - 2];
                    Array.Copy(packet, 2, newPacket, 0, packet.Length - 2);   
                    Array.Resize<byte>(ref packet, packet.Length - 2);                     
                    Array.Copy(newPacket, 0, packet, 0, newPacket.Length);
                }
            }

            return packet;
        }
        /// <summary>
        /// Command 4 followed by the encoded date and time. Any result other than Success raises
        /// HardwareException.
        /// </summary>
        void HdlcSetDateTime(DateTime dateTime)
        {
            var value = Hdlc.DateTimeToBytes(dateTime);
            var setMsg = new byte[value.Length + 1];
            setMsg[0] = 4;
            Array.Copy(value, 0, setMsg, 1, value.Length);
            var result = CommunicationEngine.SendCommandAndGetHdlcResult(setMsg);
            if (Hdlc.GetResultType(result) != HdlcResults.Success)
                throw new HardwareException("Set DateTime Error");
        }

        /// <summary>
        /// Returns the first whole item that contains itemName anywhere in it, not just the text
        /// after the name. Returns an empty string when no item matches.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].IndexOf(itemName) >= 0)
                    return items[i];
            }

            return string.Empty;
        }
        /// <summary>
        /// Command 1 returns the device info as text separated by ';'. The first field is always
        /// taken as the model, whatever it holds. A missing or empty reply raises
        /// InvalidRecordException.
        /// </summary>
        private void ReadDevInfo()
        {
            byte[] result;
            CommunicationEngine.SendCommandAndGetHdlcResult(new byte[] { 1 }, out result, true, 1, 70, 100);
            if (result == null || result.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }

            var info = Encoding.GetEncoding(1252).GetString(result);
            var params1 = info.Split(new[] { ';' });

            // Example: a reply "A;VerX;RecY;CAM" gives model "A", version "VerX", memory "RecY"
            // and camera "CAM".
            _hdlcDevModel = params1[0];
            _hdlcDevVer = GetDevInfoItem(params1, "Ver");
            _hdlcDevMem = GetDevInfoItem(params1, "Rec");
            _hdlcDevCam = GetDevInfoItem(params1, "CAM");
        }
        /// <summary>
        /// Makes a fresh device-info request and returns the whole field that contains "Ver",
        /// prefix included.
        /// </summary>
        private string HdlcGetFirmwareVersion()
        {
            ReadDevInfo();
            return _hdlcDevVer;
        }

        /// <summary>
        /// Makes a fresh device-info request and returns its first field.
        /// </summary>
        private string HdlcGetModel()
        {
            ReadDevInfo();
            return _hdlcDevModel;
        }

        /// <summary>
        /// Camera support requires a device-info field that is exactly "CAM". A field that only
        /// contains "CAM" alongside other text does not count.
        /// </summary>
        private void HdlcCheckClockCaptureImageCapability()
        {
            try
            {
                ReadDevInfo();
                _clockHasCaptureImageCapability = _hdlcDevCam == "CAM";
            }
            catch
            {
                // Raises the flag again so the next record that needs an image repeats the check,
                // then rethrows the original exception.
                _mustCheckClockHasCaptureImageCapability = true;
                throw;

            }
        }

        /// <summary>
        /// Sends the parameter text ending in "\r" and returns the data part of the reply.
        /// </summary>
        private string ReadParameter(string parameter)
        {
            var result = CommunicationEngine.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        /// <summary>
        /// Same exchange as ReadParameter. The write is the command text itself, and the returned
        /// string is the reply's data.
        /// </summary>
        private string WriteParameter(string parameter)
        {
            var result = CommunicationEngine.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        /// <summary>
        /// A reply that doesn't parse as an integer gives 0, so 0 can't be told apart from a failed
        /// read.
        /// </summary>
        private int ReadIntParameter(string parameter)
        {
            int result;
            int.TryParse(ReadParameter(parameter), out result);
            return result;
        }
        private byte[] ReadHdlcParameter(HdlcParameters parameter)
        {
            return ReadHdlcParameter(parameter, -1);
        }
        /// <summary>
        /// Builds 'Q', the parameter code, and an optional index byte. A negative index leaves the
        /// index out, and only a null reply raises an exception.
        /// </summary>
        private byte[] ReadHdlcParameter(HdlcParameters parameter, int index)
        {
            var msg = new byte[index < 0 ? 2 : 3];
            msg[0] = (byte)'Q';
            msg[1] = (byte)parameter;
            if (index >= 0)
                msg[2] = (byte)index;

            var result = CommunicationEngine.SendCommandAndGetHdlcResult(msg);
            if (result == null)
            {
                throw new InvalidRecordException(string.Empty);
            }

            return result;
        }

        private bool WriteHdlcParameter(HdlcParameters parameter, byte[] value)
        {
            return WriteHdlcParameter(parameter, -1, value);
        }
        /// <summary>
        /// Builds 'P', the parameter code, an optional index byte, then the value. Returns true
        /// only when the clock reports Success.
        /// </summary>
        private bool WriteHdlcParameter(HdlcParameters parameter, int index, byte[] value)
        {
            // Example: index 2 with a 4-byte value gives a 7-byte message, and index -1 with the
            // same value gives 6 bytes.
            var msg = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            msg[0] = (byte)'P';
            msg[1] = (byte)parameter;
            if (index >= 0)
            {
                msg[2] = (byte)index;
                Array.Copy(value, 0, msg, 3, value.Length);
            }
            else
            {
                Array.Copy(value, 0, msg, 2, value.Length);
            }
            return Hdlc.GetResultType(CommunicationEngine.SendCommandAndGetHdlcResult(msg)) == HdlcResults.Success;
        }

    }
}
