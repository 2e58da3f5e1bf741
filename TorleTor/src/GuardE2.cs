using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TorleTor.Utilities;

namespace TorleTor
{
    /// <summary>
    /// Guard device connected over a serial port
    /// </summary>
    public class GuardE2 : Device
    {
        #region Fields

        /// <summary>
        /// Filled by ReadDevInfo with the first ';'-separated device-info field that contains
        /// "Ver", or with an empty string when no field does.
        /// </summary>
        public string DevVersion;
        /// <summary>
        /// ConnectToPcCount through PowerConsumption are filled by GetLog from fixed offsets of its
        /// 32-byte reply and keep their values until the next successful GetLog.
        /// </summary>
        public int ConnectToPcCount = 0;
        public int LowBattery = 0;
        public string BadRecordsBytesString { get; set; } = string.Empty;
        public int ClickCount = 0;
        public long TagReadCount = 0;
        public int UnlockCount = 0;
        public long ClickDuration = 0;
        public long ConnectionDuration = 0;
        public int BackupLogCount = 0;
        public long PowerConsumption = 0;
        public int SearchEventCount = 0;
        /// <summary>
        /// Derived in GetLog from ReadIndex and WriteIndex on a ring ending at MaxPointer;
        /// HdlcGetRecord compares ReadEventCount against it to decide that no events are left.
        /// </summary>
        public int UnReadEventCount = 0;
        /// <summary>
        /// Raised by HdlcGetRecord each time it examines the head of the event queue and reset to 0
        /// only by the constructors, so it keeps counting across sessions of the same instance.
        /// </summary>
        public int ReadEventCount = 0;
        /// <summary>
        /// ReadIndex and WriteIndex are the device's ring pointers from bytes 0-1 and 2-3 of the
        /// GetLog reply; DumpRecords starts its read relative to ReadIndex.
        /// </summary>
        public int ReadIndex = 0;
        public int WriteIndex = 0;

        /// <summary>
        /// Used as the wait limit of every Monitor.TryEnter here and as the poll interval for the
        /// finger enrol and identify commands, where five polls of 5000 ms give about 25 seconds.
        /// </summary>
        private const int LockTimeout = 5000; // in miliseconds
        private const string NotSupported = "Not Supported!";

        private ManualResetEvent _responseReceivedEvent;
        private bool _isReadyToGetResult = false;
        private bool _connected = false;

        /// <summary>
        /// Write sends frames of this size or more in chunks of 512 bytes with short pauses between
        /// them.
        /// </summary>
        private const int MaxPacketSize = 512;
        /// <summary>
        /// The buffer sizes, baud rate and timeouts below are applied to each SerialPort created by
        /// ConnectMain and InitializeConnectionSettings; ResetReciever opens its own port with
        /// other settings.
        /// </summary>
        private const int ReadBufferSize = 204800;
        private const int WriteBufferSize = 8192;
        private const int BaudRate = 115200;
        private const int WriteTimeout = 2000;
        /// <summary>
        /// Besides being the port read timeout, this 3000 ms value is also passed as a reply poll
        /// interval by GetLog, DeleteFingerPrintByScan(bool, ...) and HdlcGetRecordMain.
        /// </summary>
        private const int ReadTimeout = 3000;
        /// <summary>
        /// Highest index of the device's event ring: GetLog uses it for the wrap-around unread
        /// count, GetIndexesAndCountOfRecords as the end of a wrapped first interval, and DumpAsync
        /// as the clamp for start + count.
        /// </summary>
        private const int MaxPointer = 58879;
        private const int RetryCount = 3;
        /// <summary>
        /// Starts as the constructor's source address; during online dumping the receive path
        /// overwrites it with the address byte of incoming frames, and EncodePacket, session
        /// requests and decoded records (GuardE3_Id) use it while IsOnlineDumping is true.
        /// </summary>
        private int _sourceAddress;
        /// <summary>
        /// The constructor's source address, left unchanged, used as the frame source whenever
        /// IsOnlineDumping is false.
        /// </summary>
        private int _originalSourceAddress;
        private readonly int _destinationAddress;
        /// <summary>
        /// FIFO of 8-byte events fetched by HdlcGetRecord; GetRecord decodes the head without
        /// removing it and NextRecord removes it.
        /// </summary>
        private readonly List<byte[]> _events;
        /// <summary>
        /// Returned by IsEmpty: set true when a record request is answered with the single byte
        /// 0x02 (or, in HdlcGetRecord, when ReadEventCount has reached UnReadEventCount), and false
        /// when a batch of events arrives.
        /// </summary>
        private bool _lastGetRecordIsEmptyStatus;
        /// <summary>
        /// True when the last fetched batch held at least one Record event; when false in IsGuardE3
        /// mode the next pointer advance in HdlcGetRecord sends 0x24 instead of 0x23 while online
        /// dumping.
        /// </summary>
        private bool _isOrdinaryRecord = true;
        private byte _lastExecutedCommandCode;
        private SerialPort _serialPort;
        private readonly string _portName;
        private readonly object _sendCommandLock = new object();
        /// <summary>
        /// Raw byte accumulator filled by the receive handlers; frames are cut out of it between
        /// 0x7E bytes. Several paths zero-fill it instead of shrinking it, and ProcessSerialData
        /// then sees the leading 0x00 and starts a new empty buffer.
        /// </summary>
        private byte[] _recievedBytesStorage;
        /// <summary>
        /// Guards both the byte buffer and the frame queue: the receive handler holds it while
        /// appending and splitting, and the queue readers and FlushSerialPort take it with a
        /// LockTimeout limit, giving up if it is not free in time.
        /// </summary>
        private readonly object _recieveDataListLock = new object();
        /// <summary>
        /// Complete frames, each running from one 0x7E to the next inclusive, in arrival order; the
        /// reply readers parse them with TryParse and drop those that fail.
        /// </summary>
        private List<byte[]> _recieveDataList;
        /// <summary>
        /// Set true when the non-E3 receive path starts reading and cleared whenever a whole frame
        /// is queued; ExceptionHelper uses it to tell "bytes came but no usable frame" from
        /// "nothing came".
        /// </summary>
        private bool _recievebyteFlag = false;
        /// <summary>
        /// Number of extra session attempts: the loops in Connect and Connect1 run this value + 1
        /// rounds, so 0 still gives one round.
        /// </summary>
        private int _retryCountConnect = 6;
        /// <summary>
        /// Shared by HdlcGetRecord and ProcessRecievedOnlineData so record requests and online
        /// frame extraction never run at the same time.
        /// </summary>
        private object _getPacketLock = new object();

        //Constant Values
        private const int MaxEventCountDump = 180;

        #endregion

        #region Public - Fields



        /// <summary>
        /// Starts with a fixed default and is replaced by ReadDevInfo; GetEventType and
        /// ProccessRecordData lower-case it, pass it through Helper.AllTrim and look for "guarde3"
        /// to pick the record layout, so record decoding depends on ReadDevInfo having run.
        /// </summary>
        public string DevModel = "ST-GUARD E3";

        #endregion

        /// <summary>
        /// Event that occurs when a response is receive from device
        /// </summary>
        private event EventHandler<ResponseReceivedEventArgs> _responseReceived;


        /// <summary>
        /// Event that occurs when data is receive from device
        /// </summary>
        public event Action<byte[]> DataReceivedEvent;

        /// <summary>
        /// True when online dumping activated
        /// </summary>
        public bool IsOnlineDumping { get; set; } = false;

        /// <summary>
        /// Passed straight to Thread.Sleep in the E3 connect loops, so it counts milliseconds; it
        /// also fixes how many session packets fit into about 60 seconds, floor(60000 / (value +
        /// 10)), which is 59 for the default 1000.
        /// </summary>
        public int GuardE3FingerDetectionDurationBySecond { get; set; } = 1000;

        /// <summary>
        /// Gets and sets connected status
        /// </summary>
        public bool Connected
        {
            get
            {
                return _connected;
            }
            private set
            {
                _connected = value;
            }
        }
        /// <summary>
        /// Gets readers response to command received
        /// </summary>
        public bool IsReadyToGetResult
        {
            get
            {
                // Set true by the E3 receive path as soon as a CRC-valid frame arrives; the E3
                // connect loops check it before each resend and clear it once seen.
                return this._isReadyToGetResult;
            }

            set
            {
                _isReadyToGetResult = value;
            }
        }

        /// <summary>
        /// Selects the E3 timings and framing checks, and gates the E3-only commands, which throw
        /// InvalidRecordException while it is false.
        /// </summary>
        public bool IsGuardE3 { get; set; } = false;

        /// <summary>
        /// Packet header has size indicator plus aditional 8 byte for each recorded date, time and guard id
        /// </summary>
        protected virtual int HdlcRecordLen => 8;

        /// <summary>
        /// True if got Cancel
        /// </summary>
        public bool IsCanceled { get; set; }

        /// <summary>
        /// Get records one by one 
        /// </summary>
        public bool NextRecordWithNoCommandToDevice { get; set; } = false;

        /// <summary>
        /// Raised by DumpAsync(int, ...) with the running count of events read, only while that
        /// count is still below the requested count.
        /// </summary>
        public event Action<int> OnProgressChanged;

        #region Private - Fields

        /// <summary>
        /// Thread started by StartOnlineDumping; a further call aborts and replaces the running
        /// one.
        /// </summary>
        private Thread _serialPortListenerThread;
        /// <summary>
        /// Set by SendCommandAndGetHdlcResult when called with sendOnce true; while set, further
        /// calls skip sending and only poll for reply frames. DumpAsync(int, ...) clears it in its
        /// finally.
        /// </summary>
        private bool _sendOnce;

        #endregion

        /// <summary>
        /// SendCommand sets it true before writing and most command methods clear it in finally; in
        /// IsGuardE3 mode RemoveNoises keeps a 7E 00 14 reply only while it is true, and pushed
        /// online frames go to the online parser only while it is false.
        /// </summary>
        public bool IsCommandMode { get; set; }

        #region Constructs

        /// <summary>
        /// Initiates Device
        /// </summary>
        /// <param name="sourceAddress">Source Guard Id</param>
        /// <param name="destAddress">Device Id</param>
        /// <param name="portNumber">Port Name</param>
        /// <param name="retryCountConnect">Default is 6, for GuardE3, the defaut is 0</param>
        public GuardE2(int sourceAddress, int destAddress, int portNumber, bool enableLog = false,
            string logFilePath = null, int retryCountConnect = 6)
        {
            _retryCountConnect = retryCountConnect;
            // _sourceAddress may be overwritten during online dumping, so the untouched copy goes
            // to _originalSourceAddress.
            _sourceAddress = sourceAddress;
            _destinationAddress = destAddress;
            _originalSourceAddress = sourceAddress;
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            // The port name is "COM" plus the number, e.g. 3 gives COM3.
            _portName = string.Format("COM{0}", portNumber);
            ReadEventCount = 0;
            // Logging is configured from the arguments; a null logFilePath leaves Logger.Path as
            // it was.
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create GuardE2 in class constructor ");
        }
        /// <summary>
        /// Same setup as the constructor above, but the port name is used exactly as given, without
        /// adding a COM prefix.
        /// </summary>
        public GuardE2(int sourceAddress, int destAddress, string portName, bool enableLog = false, string logFilePath = null, int retryCountConnect = 6)
        {
            _retryCountConnect = retryCountConnect;
            _sourceAddress = sourceAddress;
            _originalSourceAddress = sourceAddress;
            _destinationAddress = destAddress;
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            _portName = portName;
            ReadEventCount = 0;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create GuardE2 in class constructor ");
        }

        /// <summary>
        /// Initiates GuardE2 for GuardE3
        /// </summary>
        /// <param name="portNumber">Port number</param>
        /// <param name="retryCountConnect">Default value is 0</param>
        public GuardE2(int portNumber, bool enableLog = false, string logFilePath = null, int retryCountConnect = 6)
        {
            // These port-only constructors fix source address 20 and destination 0; RemoveNoises
            // accepts a reply frame only when its third byte is 20, the same value.
            _retryCountConnect = retryCountConnect;
            _sourceAddress = 20;
            _originalSourceAddress = _sourceAddress;
            _destinationAddress = 0;
            Logger.Log(TraceEventType.Verbose, $"portNumber : {portNumber}, _sourceAddress:{this._sourceAddress},_destinationAddress : {this._destinationAddress}, enableLog :{enableLog}, logFilePath : {logFilePath}");
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            _portName = "COM" + portNumber;
            ReadEventCount = 0;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create GuardE2 in class constructor ");
        }
        /// <summary>
        /// Uses the fixed addresses 20 and 0 and does not set _retryCountConnect, so the field
        /// initialiser value of 6 applies.
        /// </summary>
        public GuardE2(string portName, bool enableLog = false, string logFilePath = null)
        {
            _sourceAddress = 20;
            _originalSourceAddress = _sourceAddress;
            _destinationAddress = 0;
            _recieveDataList = new List<byte[]>();
            _events = new List<byte[]>();
            _portName = portName;
            ReadEventCount = 0;
            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create GuardE2 in class constructor ");
        }
        #endregion

        /// <summary>
        /// Starts listening to reader continuously
        /// </summary>
        public void StartOnlineDumping()
        {
            // An earlier listener thread is aborted and given up to one second to end before a new
            // one starts; the new thread only opens the port, and data then arrives through the
            // DataReceived handler rather than this thread.
            try
            {
                if (_serialPortListenerThread != null)
                {
                    _serialPortListenerThread.Abort();
                    _serialPortListenerThread.Join(1000);
                    _serialPortListenerThread = null;
                }
                _serialPortListenerThread = new Thread(() => { StartListening(); });
                _serialPortListenerThread.Start();
            }
            catch (Exception)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }
        }

        /// <summary>
        /// Starts listenin on the port
        /// </summary>
        private void StartListening()
        {
            // Does nothing when no connect method has created a port; an already open port is left
            // as it is.
            try
            {
                if (_serialPort != null)
                {
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }
                }
            }
            catch (Exception e)
            {
                _serialPort.Close();
                _serialPort.Dispose();
            }
        }

        /// <summary>
        /// Gets battery percentage for GuardE3
        /// </summary>
        /// <returns>Percentage of battery</returns>
        public int GetBatteryPercentage()
        {
            // Command 0x10 with a one-byte reply, waiting up to 5 polls of 1000 ms after the send.
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetBatteryPercentage() error -> this command exists only for GuardE3 ***");
            //GetBatteryPercentage
            try
            {
                var sendBuffer = new[] { (byte)0x10 };
                byte[] dataReceived;
                var result = SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, 1000);
                // A null packet means no frame parsed, so ExceptionHelper chooses between the
                // no-data and invalid-data errors.
                if (result == null)
                    throw ExceptionHelper("*** GetBatteryPercentage -> No response ***");
                if (dataReceived == null || dataReceived.Length != 1)
                    throw new InvalidRecordException("*** GetBatteryPercentage : Invalid Received Packet ***");
                // Only the levels 5, 20, 40, 60, 80 and 100 pass through; any other byte, such as
                // 50, gives -1.
                return GetValidBatteryPowerValidPercentage(dataReceived[0]);
            }
            catch (Exception ex)
            {
                // As in the other command methods, a failure closes the session and port through
                // Disconnect before the exception leaves the method.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                // IsCommandMode was set by SendCommand; clearing it lets the E3 receive path route
                // pushed online frames to the online parser again.
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets underduress finger map
        /// </summary>
        /// <returns>Array of underduress finger map</returns>
        /// <exception cref="InvalidRecordException">Invalid Received Packet</exception>
        public byte[] GetUnderDuressFingerMap()
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException($"*** GetUnderDuressFingerMap() error -> this command exists only for GuardE3 ***");
            try
            {
                // The command is the ASCII digit '0' (0x30); any non-empty reply is returned
                // unchanged.
                var sendBuffer = new[] { (byte)'0' };
                byte[] dataReceived;
                var result = SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, 1000);
                if (result == null)
                    throw ExceptionHelper("*** GetUnderDuressFingerMap -> No response ***");
                if (dataReceived == null || dataReceived.Length == 0)
                    throw new InvalidRecordException("*** GetUnderDuressFingerMap : Invalid Received Packet ***");
                return dataReceived;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Enrolls a new finger id
        /// </summary>
        /// <param name="enrolledId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results EnrollByScan(out int enrolledId)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** EnrollByScan() error -> this command exists only for GuardE3 ***");

            try
            {
                // Command 0x0C; the reply must be exactly two bytes: a result code mapped through
                // FindEnumValue and the enrolled ID. Polling at LockTimeout gives five polls of
                // 5000 ms for the scan.
                var sendBuffer = new[] { (byte)'\f' }; //ASCII Char Form Feed == 12                
                byte[] dataReceived;
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, LockTimeout);
                if (dataReceived == null || dataReceived.Length != 2)
                    throw ExceptionHelper("*** EnrollByScan  -> No response Or Invalid packet lenght ***");
                
                // The ID is read for any result code, e.g. a reply {0x01, 0x07} gives ID 7.
                enrolledId = Convert.ToInt32(dataReceived[1]);
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Maps each HdlcGaudE3Results value to a fixed Persian user message; values without a
        /// case, such as UnDefinedError, get the default unknown-error text.
        /// </summary>
        public string GetMessage(HdlcGaudE3Results result)
        {
            switch (result)
            {
                case HdlcGaudE3Results.Success:
                    return "عملیات موفقیت";
                case HdlcGaudE3Results.FingerIsInUnderDuress:
                    return "اثر انگشت مختص تهدیداست";
                case HdlcGaudE3Results.DuressFingerIDNotFound:
                    return "اثر انگشت تهدید یافت نشد";
                case HdlcGaudE3Results.Timeout:
                    return "اتمام زمان مجاز";
                case HdlcGaudE3Results.FingerExists:
                    return "اثر انگشت قبلاً ثبت شده است.";
                case HdlcGaudE3Results.DuressFingerMapIsFull:
                    return "تعداد انگشت تهدید تکمیل است";
                case HdlcGaudE3Results.FingerIsToolSmall:
                    return "انگشت بیش از حد کوچک است";
                case HdlcGaudE3Results.NoFinger:
                    return "هیچ انگشتی شناسایی نشد";
                case HdlcGaudE3Results.LeftFinger:
                    return "انگشت چپ شناسایی شده است";
                case HdlcGaudE3Results.RightFinger:
                    return "انگشت راست شناسایی شده است";
                case HdlcGaudE3Results.UpFinger:
                    return "انگشت بالا شناسایی شده است";
                case HdlcGaudE3Results.DownFinger:
                    return "انگشت پایین شناسایی شده است";
                case HdlcGaudE3Results.WetFinger:
                    return "انگشت مرطوب است";
                case HdlcGaudE3Results.DryFinger:
                    return "انگشت خشک است";
                case HdlcGaudE3Results.FeatureExtractionError:
                    return "خطا در استخراج ویژگی اثر انگشت";
                case HdlcGaudE3Results.DifferentImageQuality:
                    return "کیفیت تصویر متفاوت است";
                case HdlcGaudE3Results.ChecksumError:
                    return "خطا در محاسبه Checksum";
                case HdlcGaudE3Results.IDRangeORMaxNumberOfIdError:
                    return "خطای حداکثر تعداد شناسه";
                case HdlcGaudE3Results.UnregisteredUser:
                    return "کاربر ثبت\u200Cنام نشده است";
                case HdlcGaudE3Results.UserAreaIsFull:
                    return "حافظه کاربر تکمیل است";
                case HdlcGaudE3Results.ComparisonFails:
                    return "مقایسه ناموفق";
                case HdlcGaudE3Results.RegisteredID:
                    return "شناسه ثبت\u200C قبلا شده";
                case HdlcGaudE3Results.NumberOfFingerprintExtractionLessThan3:
                    return "تعداد استخراج اثر انگشت کمتر از 3 است";
                case HdlcGaudE3Results.ROMWriteError:
                    return "خطا در نوشتن در ROM";
                default:
                    return "خطای ناشناخته";
            }
        }


        /// <summary>
        /// Enrolls a new finger id
        /// </summary>
        /// <param name="isDuress"></param>
        /// <param name="enrolledId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results EnrollByScan(bool isDuress, out int enrolledId)
        {
            if (IsGuardE3 == false) throw new InvalidRecordException($"*** EnrollByScan() error -> this command exists only for GuardE3 ***");
            try
            {
                // enrolledId stays 0 unless the first reply byte is 0x01, so other result codes
                // report ID 0.
                enrolledId = 0;
                // Duress enrolment sends '1' (0x31); normal enrolment sends 0x0C, the code used by
                // the overload without isDuress.
                byte asciCharForm = isDuress ? (byte)'1' : (byte)'\f'; ;
                var sendBuffer = new[] { asciCharForm }; //ASCII Char Form Feed == 12                
                byte[] dataReceived;
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, LockTimeout);
                if (dataReceived == null || dataReceived.Length != 2)
                    throw ExceptionHelper("*** EnrollByScan  -> No response Or Invalid packet lenght ***");
                if (dataReceived[0] == 0x01)
                    enrolledId = Convert.ToInt32(dataReceived[1]);
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }
        /// <summary>
        /// Gets Id of a matched fingerprint
        /// </summary>
        /// <param name="enrolledId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results GetFingerPrintId(out int enrolledId)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetFingerPrintId() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] dataReceived;
                // Command 0x0E; the two-byte reply carries a result code and the matched ID, and
                // the ID is read for any result code.
                byte asciCharForm =  (byte)'\u000e';
                var sendBuffer = new[] { asciCharForm }; //ASCII Char == 14
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, LockTimeout);
                if (dataReceived == null || dataReceived.Length != 2)
                    throw ExceptionHelper("*** GetFingerPrintId Or Invalid packet lenght ***");
                enrolledId = Convert.ToInt32(dataReceived[1]);
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Delete all fingerprints
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results DeleteAllFingerPrints(bool isDuress = false)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** DeleteAllFingerPrints() error -> this command exists only for GuardE3 ***");
            try
            {
                byte[] dataReceived;
                // '2' (0x32) clears the duress set and 0x0A the normal set; the reply is a single
                // result byte.
                byte asciCharForm = isDuress ? (byte)'2' : (byte)'\n';
                var sendBuffer = new[] { asciCharForm }; //ASCII Char == 10 
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, 1000);
                if (dataReceived == null || dataReceived.Length != 1)
                    throw ExceptionHelper("*** DeleteAllFingerPrints Or Invalid packet lenght ***");
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Deletes a finger print detected by scan
        /// </summary>
        /// <param name="deletedId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results DeleteFingerPrintByScan(out int deletedId)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** DeleteFingerPrintByScan() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataReceived;
                // Command 0x0B; the two-byte reply holds the result code and the ID found by the
                // scan.
                var sendBuffer = new[] { (byte)'\v' }; //ASCII Char == 11 
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, 1000);
                if (dataReceived == null || dataReceived.Length != 2)
                    throw ExceptionHelper("*** DeleteFingerPrintByScan Or Invalid packet lenght ***");
                deletedId = Convert.ToInt32(dataReceived[1]);
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// Deletes a finger print detected by scan
        /// </summary>
        /// <param name="isDuress"></param>
        /// <param name="deletedId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidRecordException"></exception>
        public HdlcGaudE3Results DeleteFingerPrintByScan(bool isDuress, out int deletedId)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** DeleteFingerPrintByScan() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataReceived;
                // '3' (0x33) for duress, 11 (0x0B) otherwise; this overload polls at ReadTimeout,
                // five polls of 3000 ms, longer than the 1000 ms of the overload above.
                byte asciCharForm = (byte)(isDuress ? '3' : 11); 
                var sendBuffer = new[] { asciCharForm }; //ASCII Char == 11 
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, ReadTimeout);
                if (dataReceived == null || dataReceived.Length != 2)
                    throw ExceptionHelper("*** DeleteFingerPrintByScan Or Invalid packet lenght ***");
                deletedId = Convert.ToInt32(dataReceived[1]);
                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// Deletes a finger print by Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public HdlcGaudE3Results DeleteFingerPrintById(byte id, bool isDuress = false)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** DeleteFingerPrintById() error -> this command exists only for GuardE3 ***");

            try
            {
                if (id > 0xff || id < 0)
                    throw ExceptionHelper("*** DeleteFingerPrintById()-> Id range is invalid ***");
                byte[] dataReceived;
                // '4' (0x34) for duress, 0x0D otherwise, followed by the ID, so the payload is two
                // bytes, e.g. {0x0D, 9} for ID 9.
                byte asciCharForm = isDuress ? (byte)'4' : (byte)'\r'; ;
                var sendBuffer = new[] { asciCharForm, id };
                SendCommandAndGetHdlcResult(sendBuffer, out dataReceived, true, 1, 5, 1000);
                if (dataReceived == null || dataReceived.Length != 1)
                    throw ExceptionHelper("*** DeleteFingerPrintById Or Invalid packet lenght ***");

                return FindEnumValue(dataReceived[0]);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw ex;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Attaches or detaches SerialPortOnDataReceived on the current port and returns false only
        /// when no port exists; each true adds one subscription and each false removes one.
        /// </summary>
        public bool SerialDataReceivingActivate(bool activate)
        {
            if (_serialPort == null)
                return false;

            if (activate)
                _serialPort.DataReceived += SerialPortOnDataReceived;
            else
                _serialPort.DataReceived -= SerialPortOnDataReceived;

            return true;
        }
        /// <summary>
        /// True if _serial port is opened and the port name is available in the system
        /// </summary>
        public bool IsPortAlive
        {
            // Alive means the port name still appears in SerialPort.GetPortNames, compared
            // case-insensitively, and the port object reports open; an exception while checking
            // counts as not alive.
            get
            {
                if (_serialPort == null) return false;
                bool listPortValidStatus = false;
                bool sPortValidStatus = false;
                try
                {
                    listPortValidStatus = SerialPort.GetPortNames().Any(x =>
                        x.ToLower().Equals(_portName.ToLower()));
                    if (listPortValidStatus)
                        sPortValidStatus = _serialPort.IsOpen;
                }
                catch
                {
                    // ignored
                }

                return listPortValidStatus && sPortValidStatus;
            }
        }

        /// <summary>
        /// Connects to reader by initiating HDLC session
        /// </summary>
        /// <param name="openSession">specifies if HDLC session should be opened. 
        /// Close session not required but I included it in case you feel better not using close session</param>
        /// <returns></returns>
        public bool ConnectMain(bool openSession = true)
        {
            try
            {
                IsReadyToGetResult = false; // Ensure we're starting fresh
                IsCanceled = false;
                Logger.Log(TraceEventType.Verbose, "Connect");
                IsOnlineDumping = false; //reset to default value
                // A new SerialPort is built on each call: 8 data bits, no parity, one stop bit, no
                // handshake, DTR raised and RTS off.
                _serialPort = new SerialPort
                {
                    PortName = _portName,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    DataBits = 8,
                    RtsEnable = false,
                    DtrEnable = true,
                    BaudRate = BaudRate,
                    Parity = Parity.None,
                    WriteTimeout = WriteTimeout,
                    ReadTimeout = ReadTimeout,
                    ReadBufferSize = ReadBufferSize,
                    WriteBufferSize = WriteBufferSize
                };

                SerialPortEvents.Watch(_serialPort);
                _serialPort.ErrorReceived += SerialPortOnErrorReceived;
                // DataReceived feeds the frame queue the session reply is read from, so it is
                // attached before the port opens and any packet is sent.
                _serialPort.DataReceived += SerialPortOnDataReceived;
                _serialPort.Open();
                // With openSession false only the port is opened, and the result is whether it
                // reports open.
                if (openSession == false)
                {
                    _connected = _serialPort.IsOpen;
                    IsCanceled = false;
                    return _connected;
                }

                // IsOnlineDumping was set false above, so the session request always goes out with
                // _originalSourceAddress here.
                var sessionPacket = Hdlc.GetSessionRequestPacket(
                    Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                    Convert.ToByte(_destinationAddress), EncryptionMode.None);
                var sessionResponse = false;
                // The integer division runs before the float cast: with the default 1000, 60000 /
                // 1010 is 59, plus 5 gives at most 64 session sends per round, about 64 seconds.
                var main_count = (int)(Math.Floor((float)(60000 / (GuardE3FingerDetectionDurationBySecond + 10)))) + 5;
                // IsGuardE3 runs _retryCountConnect rounds and other devices one more; with the
                // default 6 that is 6 or 7 rounds.
                for (var retryCount = 0; retryCount < _retryCountConnect + (IsGuardE3 ? 0 : 1); retryCount++)
                {
                    if (IsGuardE3)//specifically for guarde3
                    {
                        // The E3 inner loop resends the session request after each sleep until the
                        // receive handler flags a valid frame, then clears the flag for later use.
                        for (int i = 0; i < main_count; i++)
                        {
                            if (!IsReadyToGetResult)
                            {
                                SendCommand(sessionPacket, true);
                                Thread.Sleep(GuardE3FingerDetectionDurationBySecond);
                            }
                            else
                            {
                                this.IsReadyToGetResult = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        SendCommand(sessionPacket, true);
                    }

                    if (IsCanceled)
                        return false;

                    try
                    {
                        byte[] dataReceived;
                        // GetResult polls the frame queue 10 times, 500 ms apart for E3 and 100 ms
                        // otherwise.
                        var hdlcPacket = IsGuardE3 ? GetResult(out dataReceived, 10, 500) : GetResult(out dataReceived, 10, 100);
                        // In IsGuardE3 mode the last round index is _retryCountConnect - 1, so
                        // this check and the final throw below take effect only for other devices;
                        // E3 falls through to Dispose and false.
                        if (retryCount != _retryCountConnect)
                        {
                            if (hdlcPacket == null) sessionResponse = true;
                            if (dataReceived == null || dataReceived.Length == 0) sessionResponse = true;
                        }

                        // A session opens only when the reply has Ack and Session set and neither
                        // Nack nor Busy.
                        if (hdlcPacket != null && hdlcPacket.Ack && !hdlcPacket.Nack && !hdlcPacket.Busy &&
                            hdlcPacket.Session)
                        {
                            _connected = true;
                            Logger.Log(TraceEventType.Verbose,
                                "Connect, Openning Hdlc Session Compelted Successfully.");
                            return true;
                        }

                        if (retryCount == _retryCountConnect)
                        {
                            _connected = false;
                            if (sessionResponse)
                                throw new InvalidRecordException("Connect : Invalid Received Packet");
                            throw ExceptionHelper("Connect");
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message; //suspends exception pausing on Visual Studio and Debugging
                        _connected = false;
                        // Errors on earlier rounds are swallowed so the loop retries after the 500
                        // ms pause; only the last round rethrows.
                        if (retryCount == _retryCountConnect)
                            throw;
                    }

                    Thread.Sleep(500);
                }

                // Every round failed without an exception escaping: the port is closed and
                // disposed and false is returned.
                Dispose();
                return false;
            }
            catch (Exception ex)
            {
                // Outer failures, port open errors included, run Disconnect, which also disposes
                // the port, before rethrowing.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Connects to reader by initiating HDLC session
        /// </summary>
        /// <param name="openSession">Specifies if HDLC session should be opened. 
        /// Close session not required but included in case needed</param>
        public bool Connect(bool openSession = true)
        {
            try
            {
                // Resets the flags, then creates and opens a new port with both handlers attached.
                InitializeConnectionSettings();

                if (!openSession)
                {
                    // With openSession false the result is only whether the port reports open.
                    _connected = _serialPort?.IsOpen ?? false;
                    return _connected;
                }

                var sessionPacket = Hdlc.GetSessionRequestPacket(
                    Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                    Convert.ToByte(_destinationAddress), EncryptionMode.None);
                bool sessionResponse = false;
                // No +5 here, unlike ConnectMain and Connect1: the default 1000 gives floor(60000
                // / 1010) = 59 session sends per round.
                int main_count = (int)Math.Floor(60000d / (GuardE3FingerDetectionDurationBySecond + 10));

                bool connectionEstablished = false;

                // Rounds run from 0 through _retryCountConnect inclusive, so the default 6 gives 7
                // rounds and TryReceivePacket's last-round check is reached for every device type.
                for (int retryCount = 0; retryCount <= _retryCountConnect; retryCount++)
                {
                    if (IsGuardE3)
                    {
                        if (ExecuteGuardE3ConnectionLoop(sessionPacket, main_count))
                        {
                            // connectionEstablished is not reset between rounds, so once an E3
                            // round has seen a frame, later rounds also try to read a reply.
                            connectionEstablished = true;
                        }
                    }
                    else
                    {
                        SendCommand(sessionPacket, true);
                        // Without IsGuardE3 the session packet is sent once per round and a reply
                        // is looked for each time.
                        connectionEstablished = true;
                    }

                    if (IsCanceled) 
                        return false;

                    Logger.Log(TraceEventType.Error, "8");

                    // TryReceivePacket returns true only on a valid session reply, with success
                    // also true; otherwise it returns false or, on the last round, throws.
                    if (connectionEstablished && TryReceivePacket(retryCount, ref sessionResponse, out bool success))
                    {
                        return success;
                    }

                    Thread.Sleep(500);
                }

                // All rounds ended without a session: the port is closed and disposed and false is
                // returned.
                Dispose();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }
        /// <summary>
        /// Connects to reader by initiating HDLC session
        /// </summary>
        /// <param name="openSession">Specifies if HDLC session should be opened. 
        /// Close session not required but included in case needed</param>
        public bool Connect1(bool openSession = true)
        {
            try
            {
                InitializeConnectionSettings();

                if (!openSession)
                {
                    // InitializeConnectionSettings has just created the port, so it is set here.
                    _connected = _serialPort.IsOpen;
                    return _connected;
                }

                var sessionPacket = Hdlc.GetSessionRequestPacket(
                    Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                    Convert.ToByte(_destinationAddress), EncryptionMode.None);
                bool sessionResponse = false;
                // Adds 5 like ConnectMain: 64 session sends per round for the default 1000 ms.
                int main_count = (int)Math.Floor(60000d / (GuardE3FingerDetectionDurationBySecond + 10)) + 5;

                bool connectionEstablished = false;

                for (int retryCount = 0; retryCount <= _retryCountConnect; retryCount++)
                {
                    if (IsGuardE3)
                    {
                        if (ExecuteGuardE3ConnectionLoop(sessionPacket, main_count))
                        {
                            connectionEstablished = true;
                        }
                    }
                    else
                    {
                        SendCommand(sessionPacket, true);
                        connectionEstablished = true;
                    }

                    if (IsCanceled)
                        return false;

                    if (connectionEstablished && TryReceivePacket(retryCount, ref sessionResponse, out bool success))
                    {
                        return success;
                    }

                    Thread.Sleep(500);
                }

                Dispose();
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        private void InitializeConnectionSettings()
        {
            // Flags are reset before the port is rebuilt so stale readiness or cancel state from
            // an earlier attempt cannot end the new connect loop early.
            IsReadyToGetResult = false;
            IsCanceled = false;
            Logger.Log(TraceEventType.Verbose, "Connect");
            // With IsOnlineDumping false, EncodePacket and the session request use
            // _originalSourceAddress.
            IsOnlineDumping = false;

            _serialPort = new SerialPort
            {
                PortName = _portName,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                DataBits = 8,
                RtsEnable = false,
                DtrEnable = true,
                BaudRate = BaudRate,
                Parity = Parity.None,
                WriteTimeout = WriteTimeout,
                ReadTimeout = ReadTimeout,
                ReadBufferSize = ReadBufferSize,
                WriteBufferSize = WriteBufferSize
            };

            SerialPortEvents.Watch(_serialPort);
            _serialPort.ErrorReceived += SerialPortOnErrorReceived;
            _serialPort.DataReceived += SerialPortOnDataReceived;
            // Open throws when the port is missing or in use; the connect methods catch that, call
            // Disconnect and rethrow.
            _serialPort.Open();
        }

        private bool ExecuteGuardE3ConnectionLoop(byte[] command, int loopCount)
        {
            // Sends the session request and sleeps GuardE3FingerDetectionDurationBySecond ms,
            // repeating until IsReadyToGetResult is true; the flag is checked before each send, so
            // a reply to one send is seen on the next pass. Returns false when loopCount passes
            // end without a frame, about 59 seconds with the defaults.
            for (int i = 0; i < loopCount; i++)
            {
                if (!IsReadyToGetResult)
                {
                    SendCommand(command, true);
                    Thread.Sleep(GuardE3FingerDetectionDurationBySecond);
                }
                else
                {
                    IsReadyToGetResult = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// counter is the round number, compared with _retryCountConnect to spot the last round;
        /// receivedInvalidPacket is carried across rounds by ref so the last round can report
        /// whether an earlier reply was missing or empty.
        /// </summary>
        private bool TryReceivePacket(int counter, ref bool receivedInvalidPacket, out bool success)
        {
            success = false;
            try
            {
                byte[] dataReceived;
                var hdlcPacket = IsGuardE3 ? GetResult(out dataReceived, 10, 500) : GetResult(out dataReceived, 10, 100);

                if (counter != _retryCountConnect)
                {
                    // Earlier rounds only note the problem here and do not fail.
                    if (hdlcPacket == null || dataReceived == null || dataReceived.Length == 0)
                    {
                        receivedInvalidPacket = true;
                    }
                }

                if (hdlcPacket != null && hdlcPacket.Ack && !hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session)
                {
                    _connected = true;
                    Logger.Log(TraceEventType.Verbose, "Connect, Opening HDLC Session Completed Successfully.");
                    success = true;
                    return true;
                }

                // Last round with no valid session: mark disconnected and throw,
                // InvalidRecordException when an earlier round saw a bad reply, otherwise
                // ExceptionHelper's choice.
                if (counter == _retryCountConnect)
                {
                    _connected = false;
                    if (receivedInvalidPacket)
                    {
                        throw new InvalidRecordException("Connect: Invalid Received Packet");
                    }
                    throw ExceptionHelper("Connect");
                }
            }
            catch (Exception ex)
            {
                _connected = false;
                Logger.Log(TraceEventType.Error, ex.Message);
                // The throws above land here as well; they escape only on the last round, so
                // earlier rounds fall through to false and the caller retries.
                if (counter == _retryCountConnect)
                    throw;
            }

            return false;
        }

        private void SerialPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Removing before adding means the error itself never leaves an extra DataReceived
            // subscription behind; a port found closed is reopened.
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.DataReceived += SerialPortOnDataReceived;
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }
            }
        }

        /// <summary>
        /// Disconnects device
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Disconnect");
                // The session request packet is sent again with one short wait of 10 polls at 100
                // ms, and the reply is only logged.
                var devPacket = Hdlc.GetSessionRequestPacket(
                    Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                    Convert.ToByte(_destinationAddress), EncryptionMode.None);

                HdlcPacket hdlcPacket = SendCommandAndGetHdlcResult(devPacket, out var dataRecieved, true,
                    1, 10, 100);

                if (hdlcPacket != null && hdlcPacket.Ack && !hdlcPacket.Nack && !hdlcPacket.Busy &&
                    hdlcPacket.Session)
                {
                    Logger.Log(TraceEventType.Verbose,
                        "Connection, Openning Hdlc Session Compelted Successfully.");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return;
            }
            finally
            {
                // Whatever happened, IsCommandMode is cleared and Dispose closes the port, so a
                // connect method must run before further commands.
                IsCommandMode = false;
                Dispose();
            }
        }

        /// <summary>
        /// Disposes _serial port connection
        /// </summary>
        public void Dispose()
        {
            // Returns at once when the port is already gone, so a second Dispose does nothing.
            if (_serialPort == null) return;
            Logger.Log(TraceEventType.Verbose, "Dispose enter");
            // FlushSerialPort empties the byte buffer and frame queue and discards the port
            // buffers before the handlers are detached and the port closed.
            FlushSerialPort();
            _serialPort.DataReceived -= SerialPortOnDataReceived;
            _serialPort.ErrorReceived -= SerialPortOnErrorReceived;
            _serialPort.Close();
            _serialPort.Dispose();
            _serialPort = null;
            _connected = false;

            Logger.Log(TraceEventType.Verbose, "Dispose end");
        }


        /// <summary>
        /// Get reader date and time
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTime()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "GetDateTime");

                byte[] dataRecieved;

                // Command 0x03 0x00; E3 allows 1000 polls of 100 ms, about 100 seconds, against 5
                // polls for other devices.
                if (IsGuardE3)
                {
                    SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 }, out dataRecieved, true, 1, 1000, 100);
                }
                else
                {
                    SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 }, out dataRecieved, true, 1, 5, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("GetDateTime");

                // The reply must be exactly seven bytes, which Hdlc.BytesToDateTime turns into the
                // device time.
                if (dataRecieved.Length != 7)
                    throw new InvalidRecordException("GetDateTime : Invalid Received Packet");

                return Hdlc.BytesToDateTime(dataRecieved);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets reader serial number
        /// </summary>
        /// <returns></returns>
        public long GetSerialNumber()
        {
            try
            {
                byte[] dataRecieved;
                HdlcPacket hdlcPacket;
                if (IsGuardE3)
                {
                    // Command 0x05; E3 allows 1000 polls of 100 ms, other devices 10.
                    hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { (byte)0x05 }, out dataRecieved, true, 1, 1000, 100);
                }
                else
                {
                    hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { (byte)0x05 }, out dataRecieved, true, 1, 10, 100);
                }

                if (hdlcPacket == null)
                    throw ExceptionHelper("GetSerialNumber");

                // Exactly four bytes are required; Hdlc.BytesToInt64 converts them into the serial
                // number.
                if (dataRecieved == null || dataRecieved.Length == 0 || dataRecieved.Length != 4)
                    throw new InvalidRecordException("GetSerialNumber : Invalid Received Packet");

                return Hdlc.BytesToInt64(dataRecieved);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets reader address
        /// </summary>
        /// <returns></returns>
        public int GetDeviceAddress()
        {
            try
            {
                byte[] dataRecieved;
                // Command 0x07 with the default waits, one send and 5 polls of 100 ms; a two-byte
                // reply is converted by Hdlc.BytesToInt32.
                var hdlcPacket = SendCommandAndGetHdlcResult(
                    new byte[]
                    {
                        (byte)0x07
                    }, out dataRecieved, true);
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("GetDeviceAddress");

                if (dataRecieved.Length != 2)
                    throw new InvalidRecordException("GetDeviceAddress : Invalid Received Packet");
                return Hdlc.BytesToInt32(dataRecieved);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets log 
        /// </summary>
        /// <param name="typeInput">0 = all log, 1 = partial log</param>
        /// <returns></returns>
        public bool GetLog(int typeInput = 0)
        {
            try
            {
                byte typeLog;
                // Only 0 and 1 map to a type byte; anything else throws HardwareException, which
                // the catch below also answers with Disconnect.
                switch (typeInput)
                {
                    case 0:
                        typeLog = (byte)0x00;
                        break;
                    case 1:
                        typeLog = (byte)0x01;
                        break;
                    default:
                        throw new HardwareException("GetLog : Invalid Input");
                }

                var sendBuffer = new byte[] { (byte)0x09, typeLog };
                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    // E3 sends up to three times with 100 polls at ReadTimeout each; other devices
                    // send once with 100 polls of 100 ms.
                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 3, 100, ReadTimeout);
                }
                else
                {
                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 100, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("GetLog");

                // The log is a 32-byte block: read index at 0, write index at 2, PC connects at 4,
                // low battery at 6, clicks at 8, tag reads at 12, unlocks at 16, click duration at
                // 18, connection duration at 22, backup logs at 26 and power consumption at 28,
                // each 2 or 4 bytes wide.
                if (dataRecieved.Length != 32)
                    throw new InvalidRecordException("GetLog : Invalid Received Packet");

                if (dataRecieved.Length == 32)
                {
                    ReadIndex = Hdlc.BytesToInt32(dataRecieved, 0, 2);
                    WriteIndex = Hdlc.BytesToInt32(dataRecieved, 2, 2);
                    // The event store is a ring ending at MaxPointer, so a write index behind the
                    // read index means it wrapped: ReadIndex 58000 and WriteIndex 100 give 100 + 1
                    // + (58879 - 58000) = 980 unread events.
                    if (WriteIndex >= ReadIndex)
                        UnReadEventCount = WriteIndex - ReadIndex;
                    else
                        UnReadEventCount = WriteIndex + 1 + (MaxPointer - ReadIndex);

                    ConnectToPcCount = Hdlc.BytesToInt32(dataRecieved, 4, 2);
                    LowBattery = Hdlc.BytesToInt32(dataRecieved, 6, 2);
                    ClickCount = Hdlc.BytesToInt32(dataRecieved, 8, 4);
                    TagReadCount = Hdlc.BytesToInt32(dataRecieved, 12, 4);
                    UnlockCount = Hdlc.BytesToInt32(dataRecieved, 16, 2);
                    ClickDuration = Hdlc.BytesToInt64(dataRecieved, 18, 4);
                    ConnectionDuration = Hdlc.BytesToInt64(dataRecieved, 22, 4);
                    BackupLogCount = Hdlc.BytesToInt32(dataRecieved, 26, 2);
                    PowerConsumption = Hdlc.BytesToInt64(dataRecieved, 28, 4);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// Unlocks the reader to able to clones a tag
        /// </summary>
        /// <returns></returns>
        public bool UnlockDevice()
        {
            try
            {
                byte[] dataRecieved;
                // Command 0x62; the reply must be one byte, 0 or 1, and either value returns true.
                var hdlcPacket =
                    SendCommandAndGetHdlcResult(new byte[] { 0x62 }, out dataRecieved, true);

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("UnlockDevice");

                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("UnlockDevice : Invalid Received Packet");
                if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                    throw new InvalidRecordException("UnlockDevice : Invalid Received Packet");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets reader general info
        /// </summary>
        /// <returns></returns>
        public bool ReadDevInfo()
        {
            try
            {
                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    // Command 0x01; E3 sends up to three times, each with 1000 polls of 100 ms.
                    SendCommandAndGetHdlcResult(new byte[] { (byte)0x01 }, out dataRecieved, true, 3, 1000, 100);
                }
                else
                {
                    SendCommandAndGetHdlcResult(new byte[] { (byte)0x01 }, out dataRecieved, true, 1, 5, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("ReadDevInfo");

                // The reply is code page 1252 text with ';'-separated fields, and field 0 is the
                // model.
                var devInfo = Encoding.GetEncoding(1252).GetString(dataRecieved);
                var devInfoItems = devInfo.Split(';');
                DevModel = devInfoItems[0] ?? string.Empty;
                // With IsGuardE3 and at least ten fields, field 9 is appended in parentheses, e.g.
                // model "A" and field 9 "X" give "A (X)".
                if (devInfoItems.Length > 9 && IsGuardE3)
                    DevModel = DevModel + " (" + devInfoItems[9] + ")";
                // The version is the first field containing "Ver", matched ordinally and
                // case-sensitively, or empty when none does.
                DevVersion = GetDevInfoItem(devInfoItems, "Ver");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// Parses the reply like ReadDevInfo; the E3 request instead allows three sends with 5
        /// polls of 10 000 ms each.
        /// </summary>
        public bool ReadDevInfoMain()
        {
            try
            {
                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    SendCommandAndGetHdlcResult(new byte[] { (byte)0x01 }, out dataRecieved, true, 3, 5, 10000);
                }
                else
                {
                    SendCommandAndGetHdlcResult(new byte[] { (byte)0x01 }, out dataRecieved, true, 1, 5, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("ReadDevInfo");

                var devInfo = Encoding.GetEncoding(1252).GetString(dataRecieved);
                var devInfoItems = devInfo.Split(';');
                DevModel = devInfoItems[0] ?? string.Empty;
                DevModel = devInfoItems.Length > 9 
                    ? IsGuardE3  ? DevModel + " (" + devInfoItems[9] + ")" : DevModel
                    : DevModel;
                DevVersion = GetDevInfoItem(devInfoItems, "Ver");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public string GetRecordTagStatus()
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetRecordTagStatus() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataRecieved;
                // Command 17 (0x11); the single reply byte is returned as decimal text, e.g. 1
                // gives "1".
                byte asciCharForm = 17;
                var hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { asciCharForm }, out dataRecieved, true, 1, 5,
                    1000);
                if (dataRecieved == null || dataRecieved.Length != 1)
                    throw ExceptionHelper("GetRecordTagStatus");
                return dataRecieved[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public bool SetRecordTagStatus(int status)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** SetRecordTagStatus() error -> this command exists only for GuardE3 ***");

            try
            {
                var toBeSentStatus = new byte[2];
                // Command 18 (0x12) followed by the status, cut to one byte by the cast, so 257 is
                // sent as 1.
                toBeSentStatus[0] = 18;
                toBeSentStatus[1] = (byte)status;
                byte[] dataRecieved;
                var hdlcPacket = SendCommandAndGetHdlcResult(toBeSentStatus, out dataRecieved, true, 1, 5, 1000);
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("SetRecordTagStatus");
                // Only a single reply byte of 0 or 1 is accepted; the result is true when it
                // equals the status byte sent.
                if (dataRecieved.Length != 1 || dataRecieved[0] != 0x01 && dataRecieved[0] != 0x00)
                    throw new InvalidRecordException("SetRecordTagStatus : Invalid Received Packet");
                bool result = dataRecieved[0] == (byte)status ? true : false;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public string GetLongRangeStatus()
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetLongRangeStatus() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataRecieved;
                // Command 23 (0x17); the single reply byte is returned as decimal text.
                byte asciCharForm = 23;
                var hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { asciCharForm }, out dataRecieved, true, 1, 5,
                    1000);
                if (dataRecieved == null || dataRecieved.Length != 1)
                    throw ExceptionHelper("GetLongRangeStatus");
                return dataRecieved[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Does not use the connected port: it opens a separate port by name at 9600 baud with RTS
        /// raised, writes one fixed byte sequence and closes the port when the using block ends. No
        /// reply is read, so true means only that the write returned.
        /// </summary>
        public bool ResetReciever(string comport)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** ResetReciever() error -> this command exists only for GuardE3 ***");

            if (string.IsNullOrEmpty(comport))
            {
                throw new Exception("Serial port is not defined...");
            }

            using (var serialPort = new SerialPort(comport))
            {
                serialPort.BaudRate = 9600;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.DataBits = 8;
                serialPort.Handshake = Handshake.None;
                serialPort.RtsEnable = true;

                try
                {
                    serialPort.Open();
                    if (!serialPort.IsOpen)
                    {
                        throw new Exception("Serial port is not opened");
                    }

                    // The sequence goes out as raw bytes, not through EncodePacket, so it is sent
                    // exactly as listed.
                    var hexString = "8e 14 00 00 02 00 18 02 c5 78 8e";
                    var data = ConvertHexStringToByteArray(hexString);

                    serialPort.Write(data, 0, data.Length);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                    throw;
                }
            }
         }
        
        public bool SetLongRangeStatus(bool active)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** SetLongRangeStatus() error -> this command exists only for GuardE3 ***");

            try
            {
                var toBeSentActiveStatus = new byte[2];
                // Command 24 (0x18) with 1 to activate and 0 to deactivate; the reply must be 0 or
                // 1, and true means 1 came back.
                toBeSentActiveStatus[0] = 24;
                toBeSentActiveStatus[1] = active ? (byte)0x01 : (byte)0x00;
                byte[] dataRecieved;
                // 20 polls of 1000 ms allow about 20 seconds for the reply.
                var hdlcPacket = SendCommandAndGetHdlcResult(toBeSentActiveStatus, out dataRecieved, true, 1, 20, 1000);
                if (dataRecieved == null || dataRecieved.Length == 0) 
                    throw ExceptionHelper("SetLongRangeStatus");
                if (dataRecieved.Length != 1 || dataRecieved[0] != 0x01 && dataRecieved[0] != 0x00)
                    throw new InvalidRecordException("SetLongRangeStatus : Invalid Received Packet");
                var result = dataRecieved[0] == 0x01 ? true : false;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public string GetGuardID()
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetGuardID() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataRecieved;
                // Command 20 (0x14); the single reply byte is returned as decimal text.
                byte asciCharForm = 20;
                var hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { asciCharForm }, out dataRecieved, true, 1, 5,
                    1000);
                if (dataRecieved == null || dataRecieved.Length != 1)
                    throw ExceptionHelper("GetGuardID");
                return dataRecieved[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public long SetGuardID(byte id)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** SetGuardID() error -> this command exists only for GuardE3 ***");
            try
            {
                var toBeSentId = new byte[2];
                // Command 19 (0x13) with the new ID; the five-byte reply must echo that ID in byte
                // 0, and bytes 1 to 4 are returned through Hdlc.BytesToInt64.
                toBeSentId[0] = 19;
                toBeSentId[1] = id;
                byte[] dataRecieved;
                var hdlcPacket = SendCommandAndGetHdlcResult(toBeSentId, out dataRecieved, true, 1, 5, 1000);
                if (dataRecieved == null || dataRecieved.Length == 0) 
                    throw ExceptionHelper("SetGuardID");
                if (dataRecieved.Length != 5 || dataRecieved[0] != id)
                    throw new InvalidRecordException("SetGuardID : Invalid Received Packet");
                var result = new byte[4];
                Buffer.BlockCopy(dataRecieved, 1, result, 0, 4);
                return Hdlc.BytesToInt64(result);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public string GetSensorType()
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** GetSensorType() error -> this command exists only for GuardE3 ***");

            try
            {
                byte[] dataRecieved;
                // Command 21 (0x15) with up to 20 polls of 1000 ms; the single reply byte is
                // returned as decimal text.
                byte asciCharForm = 21;
                var hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { asciCharForm }, out dataRecieved, true, 1, 20,
                    1000);
                if (dataRecieved == null || dataRecieved.Length != 1)
                    throw ExceptionHelper("GetSensorType");
                return dataRecieved[0].ToString().Trim();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public bool SetSensorType(byte sensorType)
        {
            if (IsGuardE3 == false)
                throw new InvalidRecordException(
                    "*** SetSensorType() error -> this command exists only for GuardE3 ***");

            try
            {
                var toBeSentSensor = new byte[2];
                // Command 22 (0x16) with the type byte; a reply of 1 gives true, 0 gives false,
                // and anything else throws.
                toBeSentSensor[0] = 22;
                toBeSentSensor[1] = sensorType;
                byte[] dataRecieved;
                var hdlcPacket = SendCommandAndGetHdlcResult
                    (toBeSentSensor, out dataRecieved, true, 1, 5, 1000);
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("SetSensorType");
                if (dataRecieved.Length != 1 || dataRecieved[0] != 0x00 && dataRecieved[0] != 0x01)
                    throw new InvalidRecordException("SetSensorType : Invalid Received Packet");
                var result = dataRecieved[0] == 0x01 ? true : false;
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sets reader date and time
        /// </summary>
        /// <param name="dateTime">Date</param>
        /// <returns></returns>
        public bool SetDateTime(DateTime dateTime)
        {
            try
            {
                Logger.LogSpecific(TraceEventType.Error, dateTime.ToString("yyyy/MM/dd HH:mm:ss"));

                // DateTimeToBytesGuardE2 gives seven bytes, low year byte first, so the payload is
                // 0x04 followed by those seven, eight bytes in all.
                var buffer = DateTimeToBytesGuardE2(dateTime);

                var setDateTimeSendBuffer = new byte[buffer.Length + 1];
                setDateTimeSendBuffer[0] = (byte)0x04;

                Array.Copy(buffer, 0, setDateTimeSendBuffer, 1, buffer.Length);

                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    // E3 polls 5 times at 1000 ms, other devices 20 times at 100 ms.
                    SendCommandAndGetHdlcResult(setDateTimeSendBuffer, out dataRecieved, true, 1, 5, 1000);
                }
                else
                {
                    SendCommandAndGetHdlcResult(setDateTimeSendBuffer, out dataRecieved, true, 1, 20, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                   throw ExceptionHelper("SetDateTime");

                // Reply byte 1 means accepted and 0 refused; any other value throws.
                if (dataRecieved[0] == 1)
                    return true;
                
                if (dataRecieved[0] == 0)
                    return false;
                
                throw new InvalidRecordException("SetDateTime : Invalid Received Packet");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// Resets logs
        /// </summary>
        /// <returns></returns>
        public bool ResetLogs()
        {
            try
            {
                byte[] dataRecieved;
                // Command 0x61 with the default waits; a one-byte reply of 1 gives true and 0
                // gives false.
                var hdlcPacket = SendCommandAndGetHdlcResult(
                    new byte[]
                    {
                        0x61
                    }, out dataRecieved, true);

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("ResetLogs");

                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("ResetLogs : Invalid Received Packet");
                if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                    throw new InvalidRecordException("ResetLogs : Invalid Received Packet");
                if (dataRecieved[0] == 1)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        /// <summary>
        /// True if reader has no more unread events
        /// </summary>
        /// <returns></returns>
        public override bool IsEmpty()
        {
            // Reports the flag left by the last record request without asking the device, so it
            // stays false until a request has found the store empty.
            return _lastGetRecordIsEmptyStatus;
        }

        /// <summary>
        /// Sets reader serial number
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool SetSerialNumber(int serialNumber)
        {
            try
            {
                var setSerialNumberSendBuffer = new byte[] { (byte)0x06 };
                // The payload is 0x06 followed by every byte Hdlc.Int32ToBytes returns for the
                // number.
                var readerSerialNumberBytes = Hdlc.Int32ToBytes(serialNumber);
                var sendBuffer = new byte[readerSerialNumberBytes.Length + setSerialNumberSendBuffer.Length];
                Array.Copy(setSerialNumberSendBuffer, 0, sendBuffer, 0, setSerialNumberSendBuffer.Length);
                Array.Copy(readerSerialNumberBytes, 0, sendBuffer, setSerialNumberSendBuffer.Length,
                    readerSerialNumberBytes.Length);

                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    // E3 polls 5 times at 100 ms, other devices 20 times.
                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5, 100);
                }
                else
                {
                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 20, 100);
                }

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("SetSerialNumber");
                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("SetSerialNumber : Invalid Received Packet");
                if (dataRecieved[0] != 0x01 && dataRecieved[0] != 0x00)
                    throw new InvalidRecordException("SetSerialNumber : Invalid Received Packet");
                if (dataRecieved[0] == 1)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Sets reader address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool SetDeviceAddress(int address)
        {
            try
            {
                // Built like SetSerialNumber with command 0x08: the command byte, then the address
                // bytes from Hdlc.Int32ToBytes.
                var setDeviceAddressSendBuffer = new byte[] { (byte)0x08 };
                var readerIdBuffer = Hdlc.Int32ToBytes(address);
                var sendBuffer = new byte[readerIdBuffer.Length + setDeviceAddressSendBuffer.Length];

                Array.Copy(setDeviceAddressSendBuffer, 0, sendBuffer, 0, setDeviceAddressSendBuffer.Length);
                Array.Copy(readerIdBuffer, 0, sendBuffer, setDeviceAddressSendBuffer.Length,
                    readerIdBuffer.Length);

                byte[] dataRecieved;
                var hdlcPacket = SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true);
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("SetDeviceAddress");

                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("SetDeviceAddress : Invalid Received Packet");
                if (dataRecieved[0] != 0x01 && dataRecieved[0] != 0x00)
                    throw new InvalidRecordException("SetDeviceAddress : Invalid Received Packet");
                if (dataRecieved[0] != 1)
                    return false;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Searchs event
        /// </summary>
        /// <param name="dateTimeSearch"></param>
        /// <returns></returns>
        public int SearchEvent(DateTime dateTimeSearch)
        {
            try
            {
                // The payload is 0x24 plus the seven date bytes; the device answers with four
                // bytes.
                var buffer = DateTimeToBytesGuardE2(dateTimeSearch);

                var sendBuffer = new byte[buffer.Length + 1];
                sendBuffer[0] = (byte)0x24;

                Array.Copy(buffer, 0, sendBuffer, 1, buffer.Length);

                byte[] dataRecieved;
                SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5, 200);
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("SearchEvent");

                if (dataRecieved.Length != 4)
                    throw new InvalidRecordException("SearchEvent : Invalid Received Data");

                // Status 0x01 means found, with the event index in bytes 1 to 3; status 0x00 gives
                // -1, which GetIndexesAndCountOfRecords reads as no start or, for the end, as
                // WriteIndex.
                if (dataRecieved[0] == 0x01)
                {
                    var result = new byte[3];
                    Array.Copy(dataRecieved, 1, result, 0, 3);
                    return Hdlc.BytesToInt32(result);
                }

                if (dataRecieved[0] == 0x00)
                    return -1;
                throw new InvalidRecordException("SearchEvent : Invalid Received Data");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public int GetEventCount(DateTime fromDate, DateTime toDate)
        {
            // An inverted range returns 0 without contacting the device.
            if (fromDate > toDate)
                return 0;

            return GetCountOfRecords(fromDate, toDate);
        }

        /// <summary>
        /// Erases logs and resets reader
        /// </summary>
        /// <returns></returns>
        public bool EraseEventsAndReset()
        {
            try
            {
                byte[] dataRecieved;
                if (IsGuardE3)
                {
                    // Command 0x60; E3 allows 2 polls of 5000 ms, other devices 6 polls of 1500
                    // ms.
                    SendCommandAndGetHdlcResult(
                        new byte[]
                        {
                            0x60
                        }, out dataRecieved, true, 1, 2, LockTimeout);
                }
                else
                {
                    SendCommandAndGetHdlcResult(
                        new byte[]
                        {
                            0x60
                        }, out dataRecieved, true, 1, 6, 1500);
                }
                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("EraseEventsAndReset");
                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("EraseEventsAndReset: Invalid Received Packet");
                if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                    throw new InvalidRecordException("EraseEventsAndReset: Invalid Received Packet");

                return dataRecieved[0] == 1 ? true : false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }


        public bool IncrementPointer()
        {
            try
            {
                byte[] dataRecieved;
                // Command 0x23, the same code HdlcGetRecord and GetRecordAsync send to move past a
                // consumed batch; the reply is not checked, so true only means nothing threw.
                var hdlcPacket = SendCommandAndGetHdlcResult(
                    new byte[]
                    {
                        0x23
                    }, out dataRecieved, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Boots reader to bootloader mode
        /// </summary>
        /// <returns></returns>
        public bool GoToBootMode()
        {
            try
            {
                byte[] dataRecieved;
                // Command 0xF0; a zero reply throws and any other byte returns true, so the method
                // returns true or throws.
                var hdlcPacket = SendCommandAndGetHdlcResult(new byte[] { 0xf0 }, out dataRecieved, true);

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("GoToBootMode");

                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("GoToBootMode : Invalid Received Packet");
                if (dataRecieved[0] == 0)
                    throw new InvalidRecordException("GoToBootMode : Invalid Received Packet");
                if (dataRecieved[0] != 0x00)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public bool EraseApplication(byte[] binaryFile)
        {
            try
            {
                byte[] inpFile;
                // The file is checked first; inpFile is the payload after the 256-byte header.
                if (IsValidFirmwareFile(binaryFile, out inpFile) == false)
                    throw new InvalidDataException("EraseApplication : Invalid Binary File");

                var fileSize = Hdlc.Int32ToBytes(inpFile.Length);
                var sendBuffer = new byte[4];
                sendBuffer[0] = (byte)0xf1;
                // Only the first three bytes Hdlc.Int32ToBytes gives for the payload length follow
                // the 0xF1 command.
                Array.Copy(fileSize, 0, sendBuffer, 1, 3);

                byte[] dataRecieved;
                SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 6, 1500);

                if (dataRecieved == null || dataRecieved.Length == 0)
                    throw ExceptionHelper("EraseApplication");

                if (dataRecieved.Length != 1)
                    throw new InvalidRecordException("EraseApplication : Invalid Received Packet");
                if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                    throw new InvalidRecordException("EraseApplication : Invalid Received Packet");
                if (dataRecieved[0] == 1)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        public bool LoadApplication(byte[] binaryFile)
        {
            try
            {
                byte[] inpFile;
                if (IsValidFirmwareFile(binaryFile, out inpFile) == false)
                    throw new InvalidDataException("LoadApplication : Invalid Binary File");

                // The payload goes out in 1440-byte blocks, the count rounded up: 3000 bytes give
                // 3 blocks of 1440, 1440 and 120.
                var packetCount = inpFile.Length / 1440;
                if (1440 * packetCount < inpFile.Length)
                    packetCount++;

                var pointer = 0;
                var packetCounter = 0;
                var retryCounter = 0;
                while (true)
                {
                    var blockSize = 1440;
                    if (pointer + 1440 > inpFile.Length)
                        blockSize = inpFile.Length - pointer;

                    var packetBuffer = new byte[blockSize];
                    Array.Copy(inpFile, pointer, packetBuffer, 0, blockSize);

                    var sendBuffer = new byte[2 + blockSize];
                    sendBuffer[0] = (byte)0xf2; //command
                    // Each block is prefixed by 0xF2 and its sequence number cast to a byte.
                    sendBuffer[1] = (byte)packetCounter;
                    Array.Copy(packetBuffer, 0, sendBuffer, 2, packetBuffer.Length);

                    byte[] dataRecieved;
                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 50, 100);

                    // The device confirms a block by echoing its number in the first reply byte;
                    // only then do the sequence and pointer move on, otherwise the same block is
                    // sent again.
                    if (dataRecieved != null && dataRecieved.Length != 0 && dataRecieved[0] == packetCounter)
                    {
                        packetCounter++;
                        pointer += 1440;
                        retryCounter = 0;
                    }
                    else
                        retryCounter++;

                    // More than three failed sends in a row of one block end the upload with an
                    // error; the counter resets after each confirmed block.
                    if (retryCounter > 3)
                    {
                        if (dataRecieved == null || dataRecieved.Length == 0)
                            throw ExceptionHelper("LoadApplication");
                        throw new InvalidRecordException("LoadApplication : Invalid Received Packet");
                    }
                    else if (packetCount == packetCounter)
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Runs the whole update in order: check the file, connect, boot mode, reconnect, erase and
        /// load, reconnect, erase events, set the clock to local now, unlock, disconnect. A stage
        /// that returns false stops the sequence with false, and finally Disconnects in every case.
        /// </summary>
        public bool InstallApplication(string filePath)
        {
            try
            {
                var binFile = File.ReadAllBytes(filePath);
                byte[] inpFile;
                if (IsValidFirmwareFile(binFile, out inpFile) == false)
                    throw new InvalidDataException("EraseApplication : Invalid Binary File");

                Connect();
                if (GoToBootMode())
                {
                    Disconnect();
                    Connect();
                    if (EraseApplication(binFile) && LoadApplication(binFile))
                    {
                        Disconnect();
                        Connect();
                        if (EraseEventsAndReset())
                        {
                            // The SetDateTime result does not affect the outcome; only the erase
                            // and unlock results decide it.
                            var result = SetDateTime(DateTime.Now);
                            if (UnlockDevice())
                            {
                                Disconnect();
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Same as InstallApplication through loading, without its own file check (EraseApplication
        /// and LoadApplication check the file) and without the event erase, clock set or unlock.
        /// </summary>
        public bool SetUpApplication(string filePath)
        {
            try
            {
                var binFile = File.ReadAllBytes(filePath);
                Connect();
                if (GoToBootMode())
                {
                    Disconnect();
                    Connect();
                    if (EraseApplication(binFile) && LoadApplication(binFile))
                    {
                        Disconnect();
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Gets reader model
        /// </summary>
        /// <returns></returns>
        public override string GetModel()
        {
            // Each call asks the device again through ReadDevInfo.
            ReadDevInfo();

            return DevModel ?? string.Empty;
        }

        /// <summary>
        /// Gets reader firmware version
        /// </summary>
        /// <returns></returns>
        public override string GetFirmwareVersion()
        {
            ReadDevInfo();

            return DevVersion;
        }

        /// <summary>
        /// Gets click counnt
        /// </summary>
        /// <returns></returns>
        public int GetClickCount()
        {
            // GetLog refreshes all log counters; ClickCount comes from bytes 8 to 11 of its reply.
            if (GetLog())
                return ClickCount;

            return -1;
        }

        /// <summary>
        /// Get count of unread events
        /// </summary>
        /// <returns>number of unread Events</returns>
        public int GetUnReadEventCount()
        {
            if (GetLog())
                return UnReadEventCount;

            return -1;
        }

        /// <summary>
        /// Get Next record
        /// </summary>
        /// <returns>Clock Record</returns>
        public override Record GetRecord()
        {
            // Decodes the head of the local event queue, fetching a batch with 0x20 first when the
            // queue is empty; repeated calls return the same head until NextRecord.
            return HdlcGetRecord(false);
        }

        /// <summary>
        /// Move next Record
        /// </summary>
        public override void NextRecord()
        {
            // Drops the queue head; when that empties the queue, HdlcGetRecord(true) tells the
            // device to move past the batch.
            HdlcNextRecord();
        }

        /// <summary>
        /// Gets all records available as well as events
        /// </summary>
        /// <param name="events"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        public bool GetRecordAsync(out List<byte[]> events, out List<Record> records)
        {
            records = new List<Record>();
            events = new List<byte[]>();
            try
            {
                var incrementPointer = false;
                // If IsEmpty already reports true no request is made and both lists come back
                // empty.
                var exitLoop = IsEmpty();
                while (!exitLoop)
                {
                    Logger.Log(TraceEventType.Verbose, incrementPointer ? "IncrementPointer" : "GetRecordAsync");
                    byte[] dataRecieved;
                    // Requests alternate: 0x20 fetches a batch, the next pass sends 0x23 to move
                    // past it, then 0x20 again, until the device answers 0x02;
                    // clearRecieveDataList is false, so queued frames are not flushed first.
                    SendCommandAndGetHdlcResult(
                        incrementPointer
                            ? new byte[]
                            {
                                0x23
                            }
                            : new byte[]
                            {
                                0x20
                            }, out dataRecieved, false);
                    if (incrementPointer)
                    {
                        if (dataRecieved == null || dataRecieved.Length == 0)
                            throw ExceptionHelper("IncrementPointer");
                        if (dataRecieved.Length != 1)
                            throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                        if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                            throw new InvalidRecordException("IncrementPointer : Invalid Received Packet");
                    }

                    if (dataRecieved == null || dataRecieved.Length == 0)
                        throw ExceptionHelper("GetRecordAsync");

                    // A batch must be a whole number of HdlcRecordLen-byte events, e.g. 24 bytes
                    // give three; every event goes into events and Record events are also decoded
                    // into records.
                    if (dataRecieved.Length > 1)
                    {
                        if (dataRecieved.Length % HdlcRecordLen != 0)
                            throw new InvalidRecordException("GetRecordAsync : Invalid Received Packet");

                        for (var index = 0;
                            index < dataRecieved.Length;
                            index += HdlcRecordLen)
                        {
                            var buffer = new byte[HdlcRecordLen];
                            Array.Copy(dataRecieved, index, buffer, 0, HdlcRecordLen);
                            events.Add(buffer);
                            if (GetEventType(buffer) == GuardE2EventType.Record)
                                records.Add(ProccessRecordData(buffer));
                        }

                        _lastGetRecordIsEmptyStatus = false;
                    }
                    else if (dataRecieved.Length == 1 && dataRecieved[0] == 0x02)
                    {
                        // The single byte 0x02 marks an empty store and ends the loop; a one-byte
                        // 0 or 1 from the 0x23 step matches neither branch and the loop goes on.
                        _lastGetRecordIsEmptyStatus = true;
                        exitLoop = true;
                    }

                    incrementPointer = !incrementPointer;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Gets multiple numbers of packets
        /// </summary>
        /// <param name="pointer"></param>
        /// <param name="count">Maximum count is 180</param>
        /// <returns></returns>
        public List<Record> BulkGetEvent(long pointer, int count, ref List<byte[]> badRecords)
        {
            var records = new List<Record>();
            // Payload: 0x22, three bytes of the start pointer and two bytes of the count, each
            // taken from the start of Hdlc.Int64ToBytes.
            var dataBuffer = new byte[6];
            dataBuffer[0] = 0x22;
            Array.Copy(Hdlc.Int64ToBytes(pointer), 0, dataBuffer, 1, 3);
            Array.Copy(Hdlc.Int64ToBytes(count), 0, dataBuffer, 4, 2);
            // Replies come as numbered packets of up to MaxEventCountDump events; the expected
            // number is the count divided by 180 rounded up, at least 1, so 180 gives 1 and 181
            // gives 2.
            var maxCountPacket = count / MaxEventCountDump;
            if (count % MaxEventCountDump != 0)
                maxCountPacket += 1;
            if (maxCountPacket == 0)
                maxCountPacket = 1; //minimum amount of packet command sent is 1 regardless of count

            byte[] dataRecieved;
            // clearRecieveDataList is false, so frames already queued are kept and can be matched
            // below.
            var hdlcPacket = SendCommandAndGetHdlcResult(dataBuffer, out dataRecieved, false, 1, 50, 100);

            // The first payload byte is the packet number and events follow in 8-byte groups from
            // index 1.
            if (dataRecieved.Length < 1)
                throw ExceptionHelper("BulkGetEvent recieve Data ");

            int expectedPacketNumber = -1;
            var recievedPacketNumber = dataRecieved[0];
            while (_recieveDataList.Count > 0 || dataRecieved.Length != 0)
            {
                // Only the packet after the last accepted one is decoded: Record events become
                // records, Empty (all 0xFF) is dropped and other kinds go to badRecords; a
                // repeated or out-of-order number is ignored.
                if (recievedPacketNumber == expectedPacketNumber + 1)
                {
                    for (var i = 1; i < dataRecieved.Length; i += 8)
                    {
                        var data = new byte[8];
                        Array.Copy(dataRecieved, i, data, 0, 8);
                        if (GetEventType(data) == GuardE2EventType.Record)
                            records.Add(ProccessRecordData(data));
                        else if (GetEventType(data) != GuardE2EventType.Empty)
                            badRecords.Add(data);
                    }

                    expectedPacketNumber = recievedPacketNumber;
                }

                // Stops after the last expected packet, e.g. packet 0 when one packet was
                // expected.
                if (expectedPacketNumber == maxCountPacket - 1)
                    break;

                for (var i = 0; i < 3; i++)
                {
                    // Up to three tries look for a queued frame whose byte at offset
                    // recievedPacketNumber equals the next expected number; a reply longer than
                    // one byte ends the tries.
                    var hdlcResult = GetResult(out dataRecieved, 30, 100, recievedPacketNumber,
                        new byte[] { Convert.ToByte(expectedPacketNumber + 1) });
                    if (dataRecieved.Length > 1)
                        break;
                    Thread.Sleep(50);
                }

                // No reply at all: buffers are drained so stray packets cannot feed the next
                // request, and what was collected is returned.
                if (dataRecieved.Length < 1)
                {
                    FlushSerialPort();
                    break;
                }

                recievedPacketNumber = dataRecieved[0];
            }
            // There is no finally here, so IsCommandMode is cleared directly; exceptions go to the
            // calling Dump method.
            IsCommandMode = false;
            return records;
        }

        /// <summary>
        /// Dumps a date range of records and return a list of records
        /// </summary>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="badRecords"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        public bool Dump(DateTime fromDate, DateTime toDate, out List<byte[]> badRecords, out List<Record> records)
        {
            try
            {
                badRecords = new List<byte[]>();
                records = new List<Record>();
                List<int> indexIntervalList;
                // The date range becomes one or two index intervals stored as start and end pairs,
                // and the total covers both.
                var totalRecordCount = GetIndexesAndCountOfRecords(fromDate, toDate, out indexIntervalList);

                for (var index = 0; // read the first interval
                    index < indexIntervalList.Count;
                    index += 2)
                {
                    var pointer = indexIntervalList[index];
                    // Each interval is read from its start in requests of at most 180 events.
                    var currRecordCount = indexIntervalList[index + 1] - indexIntervalList[index];
                    while (currRecordCount > 0)
                    {
                        var badCount = badRecords.Count;
                        var recs = currRecordCount > MaxEventCountDump ? BulkGetEvent(pointer, MaxEventCountDump, ref badRecords) : BulkGetEvent(pointer, currRecordCount, ref badRecords);
                        // The range counts every event, the records and the other events the same call read.
                        var readCount = recs.Count + badRecords.Count - badCount;
                        // A request that yields neither records nor rejected events ends the
                        // interval early, leaving the total above 0 so the method returns false.
                        if (readCount == 0)
                            break; //exit while
                        foreach (var t in recs)
                        {
                            records.Add(t);
                        }

                        currRecordCount -= readCount;
                        totalRecordCount -= readCount;
                        pointer += readCount;
                        // A 500 ms pause separates requests.
                        Thread.Sleep(500);
                    }
                }

                // True only when every counted event was read, e.g. 129 counted and 129 read.
                if (totalRecordCount == 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }


        /// <summary>
        /// Dumps all records based on index and returns the list of records available
        /// </summary>
        /// <param name="pointer"></param>
        /// <param name="count"></param>
        /// <param name="badRecords"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        public bool Dump(int pointer, int count, out List<byte[]> badRecords, out List<Record> records)
        {
            try
            {
                // The count goes into a two-byte field, so counts above UInt16.MaxValue are
                // refused.
                if (count > UInt16.MaxValue)
                    throw new IndexOutOfRangeException("Pointer index is out of range");
                badRecords = new List<byte[]>();
                records = new List<Record>();
                var activeRetryCount = 0;
                while (count > 0)
                {
                    try
                    {
                        var recs = count > MaxEventCountDump ? BulkGetEvent(pointer, MaxEventCountDump, ref badRecords) : BulkGetEvent(pointer, count, ref badRecords);
                        // An empty result counts as a retry without moving the pointer; three in a
                        // row end the dump, which then returns false.
                        if (recs.Count == 0)
                        {
                            activeRetryCount++;
                            Logger.Log(TraceEventType.Verbose, "Retry");
                            if (activeRetryCount >= 3)
                                break;
                            continue;
                        }

                        if (activeRetryCount >= 3)
                            break;

                        foreach (var t in recs)
                        {
                            records.Add(t);
                        }

                        // Only decoded records move the pointer and count; events placed in
                        // badRecords do not.
                        if (recs.Count != 0)
                        {
                            count -= recs.Count;
                            pointer += recs.Count;
                            activeRetryCount = 0;
                        }

                        Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are retried as well, and the fourth in a row logs,
                        // disconnects and rethrows.
                        activeRetryCount++;
                        if (activeRetryCount > 3)
                        {
                            Logger.Log(TraceEventType.Error, ex.Message);
                            Disconnect();
                            throw;
                        }

                        Thread.Sleep(500);
                    }
                }

                if (count == 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Dumps a date interval and return a list of records
        /// </summary>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="badRecords"></param>
        /// <param name="records"></param>
        /// <returns></returns>
        public bool DumpAsync(DateTime fromDate, DateTime toDate, out List<byte[]> badRecords,
            out List<Record> records, out int countReadedEvents)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            try
            {
                List<int> indexesintervalList;
                var totalRecordCount = GetIndexesAndCountOfRecords(fromDate, toDate, out indexesintervalList);

                for (var index = 0; // read the first interval
                    index < indexesintervalList.Count;
                    index += 2)
                {
                    var pointer = indexesintervalList[index];
                    var countCurrent = indexesintervalList[index + 1] - indexesintervalList[index];
                    while (countCurrent > 0)
                    {
                        // The 0x22 request is built here directly: pointer in three bytes and the
                        // count, capped at 180, in two.
                        var dataBuffer = new byte[6];
                        dataBuffer[0] = 0x22;
                        Array.Copy(Hdlc.Int64ToBytes(pointer), 0, dataBuffer, 1, 3);
                        Array.Copy(
                            Hdlc.Int64ToBytes(countCurrent > MaxEventCountDump ? MaxEventCountDump : countCurrent), 0,
                            dataBuffer, 4, 2);
                        byte[] dataRecieved;
                        // Up to three sends, each with 40 polls of 100 ms.
                        SendCommandAndGetHdlcResult(dataBuffer, out dataRecieved, true, 3, 40, 100);

                        if (dataRecieved == null || dataRecieved.Length == 0)
                            throw ExceptionHelper("DumpAsync");

                        // The reply is one packet-number byte followed by 8-byte events, so its
                        // length minus one must be a multiple of 8.
                        if ((dataRecieved.Length - 1) % 8 != 0)
                            throw new InvalidRecordException("DumpAsync : Invalid Received Packet");
                        // The integer division drops the leading byte: 1 + 8 × 180 = 1441 bytes
                        // give 180 events.
                        int currRetievedPackets = dataRecieved.Length / 8;

                        for (var i = 1; i < dataRecieved.Length; i += 8)
                        {
                            // Every event counts here, whether decoded, rejected or Empty; Empty
                            // events go into neither list.
                            countReadedEvents++;
                            var data = new byte[8];
                            Array.Copy(dataRecieved, i, data, 0, 8);
                            if (GetEventType(data) == GuardE2EventType.Record)
                                records.Add(ProccessRecordData(data));
                            else if (GetEventType(data) != GuardE2EventType.Empty)
                                badRecords.Add(data);
                        }

                        if (currRetievedPackets != 0)
                        {
                            countCurrent -= currRetievedPackets;
                            totalRecordCount -= currRetievedPackets;
                            pointer += currRetievedPackets;
                        }

                        Thread.Sleep(500);
                    }
                }

                if (totalRecordCount == 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Dumps a range of records based on index
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="count"></param>
        /// <param name="records"></param>
        /// <param name="countReadedEvents"></param>
        /// <returns></returns>
        public bool DumpAsync(int startIndex, int count, out List<byte[]> badRecords, out List<Record> records,
            out int countReadedEvents, out int countReadedRecords)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;

            // Keeps the requested total for progress reports, since count is adjusted below.
            int totalAsked = count;

            try
            {
                var endOfRange = startIndex + count;

                if (endOfRange == -1 && GetLog() && endOfRange > WriteIndex)
                {
                    endOfRange = WriteIndex;
                    count = endOfRange - startIndex;
                }

                // Keeps the read inside the ring: start 58800 with count 200 is cut to 58879 -
                // 58800 = 79.
                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var pointer = startIndex;
                while (count > 0)
                {
                    var dataBuffer = new byte[6];
                    dataBuffer[0] = 0x22;
                    Array.Copy(Hdlc.Int64ToBytes(pointer), 0, dataBuffer, 1, 3);
                    // The whole remaining count goes into the request, without the 180 cap.
                    Array.Copy(Hdlc.Int64ToBytes(count), 0, dataBuffer, 4, 2);
                    byte[] dataRecieved;
                    // With sendOnce true the first pass sends the request and sets _sendOnce, and
                    // later passes only collect further reply frames, polling 20 times 50 ms
                    // apart.
                    SendCommandAndGetHdlcResult(dataBuffer, out dataRecieved, true, 1, 20, 50, true);
                    // No reply ends the loop instead of throwing; the method then returns false
                    // unless count has reached 0.
                    if (dataRecieved == null || dataRecieved.Length == 0)
                        break;
                    if ((dataRecieved.Length - 1) % 8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");

                    // The number of 8-byte events, the leading byte dropped by the integer
                    // division.
                    int countPackets = dataRecieved.Length / 8;

                    for (var i = 1; i < dataRecieved.Length; i += 8)
                    {
                        var data = new byte[8];
                        Array.Copy(dataRecieved, i, data, 0, 8);
                        if (GetEventType(data) == GuardE2EventType.Record)
                        {
                            records.Add(ProccessRecordData(data));
                            countReadedRecords++;
                        }
                        else if (GetEventType(data) != GuardE2EventType.Empty)
                            badRecords.Add(data);

                        countReadedEvents++;
                    }
                    if (countPackets != 0)
                    {
                        count -= countPackets;
                        pointer += countPackets;
                    }

                    // Progress is reported only below the requested total, so no report is raised
                    // once every event has been read.
                    if (countReadedEvents < totalAsked)
                    {
                        OnProgressChanged?.Invoke(countReadedEvents);
                    }

                    Thread.Sleep(20);
                }

                if (count == 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                // The original exception is replaced by a plain Exception carrying only its
                // message.
                throw new Exception(ex.Message);
            }
            finally
            {
                IsCommandMode = false;
                // Clearing _sendOnce makes the next SendCommandAndGetHdlcResult call send again.
                _sendOnce = false;
            }
        }

        public bool DumpAsync1(int startIndex, int count, out List<byte[]> badRecords, out List<Record> records,
            out int countReadedEvents, out int countReadedRecords)
        {
            records = new List<Record>();
            badRecords = new List<byte[]>();
            countReadedEvents = 0;
            countReadedRecords = 0;

            try
            {
                var endOfRange = startIndex + count;

                if (endOfRange == -1 && GetLog() && endOfRange > WriteIndex)
                {
                    endOfRange = WriteIndex;
                    count = endOfRange - startIndex;
                }

                if (count + startIndex > MaxPointer)
                    count = MaxPointer - startIndex;

                var pointer = startIndex;
                while (count > 0)
                {
                    var dataBuffer = new byte[6];
                    dataBuffer[0] = 0x22;
                    Array.Copy(Hdlc.Int64ToBytes(pointer), 0, dataBuffer, 1, 3);
                    // Each request asks for at most 180 events, and a missing reply throws here.
                    Array.Copy(Hdlc.Int64ToBytes(count > MaxEventCountDump ? MaxEventCountDump : count), 0, dataBuffer, 4,
                        2);
                    byte[] dataRecieved;
                    // Up to five sends, each with 100 polls of 100 ms.
                    SendCommandAndGetHdlcResult(dataBuffer, out dataRecieved, true, 5, 100, 100);
                    if (dataRecieved == null || dataRecieved.Length == 0)
                        throw ExceptionHelper("DumpAsync");
                    if ((dataRecieved.Length - 1) % 8 != 0)
                        throw new InvalidRecordException("DumpAsync : Invalid Received Packet");
                    var countPackets = dataRecieved.Length / 8;

                    for (var i = 1; i < dataRecieved.Length; i += 8)
                    {
                        var data = new byte[8];
                        Array.Copy(dataRecieved, i, data, 0, 8);
                        if (GetEventType(data) == GuardE2EventType.Record)
                        {
                            records.Add(ProccessRecordData(data));
                            countReadedRecords++;
                        }
                        else if (GetEventType(data) != GuardE2EventType.Empty)
                            badRecords.Add(data);

                        countReadedEvents++;
                    }

                    if (countPackets != 0)
                    {
                        count -= countPackets;
                        pointer += countPackets;
                    }

                    Thread.Sleep(200);
                }

                if (count == 0)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
            finally
            {
                IsCommandMode = false;
            }
        }

        /// <summary>
        /// Tests device by getting log, device information, time and events
        /// </summary> 
        /// <param name="testDump">True reads all records</param>
        /// <returns></returns>
        public bool TestReciever(bool testDump = false)
        {
            try
            {
                // All three reads must succeed: GetLog, ReadDevInfo and a GetDateTime whose
                // invariant-culture text is not empty.
                if (GetLog() == true && ReadDevInfo() == true &&
                    !string.IsNullOrEmpty(GetDateTime()
                        .ToString(CultureInfo.InvariantCulture)))
                {
                    if (testDump)
                    {
                        List<byte[]> brs;
                        List<Record> rs;
                        int c1, c2;
                        // Optionally reads five events from index 0 as a dump check.
                        var result = DumpAsync(0, 5, out brs, out rs, out c1, out c2);
                        return result;
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any failure disconnects and reports false instead of throwing.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Tests device by getting log, device information, time and events
        /// </summary>
        /// <param name="records"></param>
        /// <param name="lastRecordCount"></param>
        /// <returns></returns>
        public bool DumpRecords(out List<Record> records, int lastRecordCount = 1)
        {
            records = new List<Record>();
            try
            {
                // ReadIndex here still holds the value from the previous GetLog; the refresh comes
                // below.
                Logger.Log(TraceEventType.Information, $"ReadIndex : {ReadIndex} - Count : {lastRecordCount}");
                if (GetLog() &&
                    ReadDevInfo() &&
                    !string.IsNullOrEmpty(GetDateTime()
                        .ToString(CultureInfo.InvariantCulture)))
                {
                    List<byte[]> badRecords;
                    int c, c2;
                    // Reads the lastRecordCount events before the read index: ReadIndex 100 and
                    // count 10 give start 90, while ReadIndex 10 and count 15 give start 0 and
                    // count 10.
                    var startIndex = ReadIndex - lastRecordCount;
                    if (startIndex <= 0)
                    {
                        startIndex = 0;
                        lastRecordCount = ReadIndex;
                    }

                    var result =
                        DumpAsync(startIndex, lastRecordCount, out badRecords, out records, out c, out c2);
                    return result;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Tests GuardE3 device to see weather reader can be connected or not
        /// </summary>
        /// <param name="deFaultRecord"></param>
        /// <param name="testDump"></param>
        /// <returns>true if environment has read events in right oredr - 
        /// true if finished successfully</returns>
        public bool TestGuard(int deFaultRecord = 2000, bool testDump = false)
        {
            try
            {
                int flag = 0;
                // Walks the queue until one event decodes: GetRecord returns null when decoding
                // fails or no event came, and NextRecord then moves on.
                while (!IsEmpty())
                {
                    var record = GetRecord();
                    if (record != null)
                    {
                        flag++;
                        break;
                    }

                    NextRecord();
                }

                if (flag > 0)
                {
                    if (testDump)
                    {
                        List<byte[]> brs;
                        List<Record> rs;
                        int c1, c2;
                        // With testDump, also dumps deFaultRecord events from index 0.
                        var result = DumpAsync(0, deFaultRecord, out brs, out rs, out c1, out c2);
                        return result;
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                return false;
            }
        }

        #region Private - Methods

        /// <summary>
        /// Append byte returns a new byte buffer containng the delimiter plus the paramter
        /// </summary>
        /// <param name="delimiter"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private byte[] ConcatBytes(byte delimiter, IEnumerable<byte> bytes)
        {
            // Puts the delimiter on both sides, e.g. 0x7E and {1, 2} give {0x7E, 1, 2, 0x7E}.
            return new byte[] { delimiter }
                .Concat(bytes)
                .Concat(new byte[] { delimiter })
                .ToArray();
        }

        private List<byte[]> SplitBytes(byte[] inputBytes, byte delimiter)
        {
            // An empty array gives null, which ProcessSerialData treats as nothing to process.
            if (inputBytes != null && inputBytes.Length == 0)
                return null;
            List<byte[]> outputList = new List<byte[]>();
            // Positions of every delimiter byte, in order.
            List<int> separatorList = inputBytes
                .Select((value, index) => new { value, index })
                .Where(x => x.value == delimiter)
                .Select(x => x.index)
                .ToList();

            // Each neighbouring pair of delimiters forms a candidate, so one delimiter can close a
            // candidate and open the next: 7E a 7E 7E b 7E gives [0..2], [2..3] and [3..5].
            // Candidates under nine bytes, like [2..3], are dropped.
            for (int i = 0; i < separatorList.Count - 1; i++)
            {
                var packet = inputBytes
                    .Skip(separatorList[i])
                    .Take(separatorList[i + 1] - separatorList[i] + 1)
                    .ToArray();
                if (packet == null || packet.Length < 9)
                    continue;
                outputList.Add(packet);
            }

            return outputList;
        }

        /// <summary>
        /// Pairs neighbouring delimiters the same way as SplitBytes but keeps candidates of any
        /// length, such as two adjacent 0x7E bytes.
        /// </summary>
        private List<byte[]> SplitBytesOld(byte[] inputBytes, byte delimiter)
        {
            if (inputBytes != null && inputBytes.Length == 0)
                return null;
           
           
                int i = 0;
                List<byte[]> outputList = new List<byte[]>();
                List<int> separatorList = new List<int>();

                for (i = 0; i < inputBytes.Length; i++)
                {
                    if (inputBytes[i] == delimiter)
                        separatorList.Add(i);
                }

                i = 0;
                for (; i < separatorList.Count - 1; i++)
                {
                    var temp = new byte[separatorList[i + 1] - separatorList[i] + 1];
                    Array.Copy(inputBytes, separatorList[i], temp, 0, separatorList[i + 1] - separatorList[i] + 1);
                    outputList.Add(temp);
                }

                return outputList;
          
        }

        private byte[] ParseHexData(string hexData)
        {
            var hexBytesList = new List<byte>();
            // Spaces and line breaks go first, then tokens split on commas, so "7E, 01,\n02" gives
            // {0x7E, 0x01, 0x02}.
            hexData = new string(hexData.Where(c => c != ' ' && c != '\n' && c != '\r').ToArray());

            foreach (string bytes in hexData.Split(','))
            {
                try
                {
                    // A token that fails as hex with a FormatException is skipped.
                    hexBytesList.Add(Convert.ToByte(bytes, 16));
                }
                catch (FormatException fe)
                {
                    string message = fe.Message; //suspends exception pausing on Visual Studio and Debugging
                }
            }

            return hexBytesList.ToArray();
        }


        /// <summary>
        /// Serial port on data recieved is called when arrow ( \n ) is recieved on serial port, if more than one arrow if recieved function is called for each arrow, reads data in buffer and add it to list of data
        /// </summary>
        /// <param name="sender">Object that called the function</param>
        /// <param name="serialDataReceivedEventArgs">Arguments with function</param>
        private void SerialPortOnDataReceivedOld(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                // Marks that bytes arrived and sleeps 50 ms so more of the frame collects before
                // the read.
                _recievebyteFlag = true;
                Thread.Sleep(50);
                if (IsGuardE3)
                {
                    if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                    {
                        // A null buffer, a zero-filled one (first byte 0x00) or five bytes or
                        // fewer starting with 0x7E are dropped before appending.
                        if (_recievedBytesStorage == null ||
                            (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0x00) ||
                            (_recievedBytesStorage.Length != 0 &&
                             _recievedBytesStorage.Length <= 5 &&
                             _recievedBytesStorage[0] == 0x7e))
                            _recievedBytesStorage = new byte[0];
                        var received = new byte[_serialPort.BytesToRead];
                        _serialPort.Read(received, 0, received.Length);
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(received));
                        var tempIndex = _recievedBytesStorage.Length;

                        Array.Resize(ref _recievedBytesStorage, tempIndex + received.Length);
                        Array.Copy(received, 0, _recievedBytesStorage, tempIndex, received.Length);

                        // While online dumping, byte 1 becomes the source address when bytes 2 and
                        // 3 are zero; otherwise the address is set to 0.
                        if (IsOnlineDumping && _recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                        {
                            var adressInfo = _recievedBytesStorage[1];
                            if (adressInfo > 0 && _recievedBytesStorage[2] == 0 && _recievedBytesStorage[3] == 0)
                                _sourceAddress = adressInfo;
                            else
                                _sourceAddress = 0;
                        }

                        // Online data outside command mode goes to the online parser; in command
                        // mode a buffer starting 7E 00 14 is cut into reply frames.
                        if (IsOnlineDumping)
                        {
                            if (IsCommandMode == false)
                            {
                                IsReadyToGetResult = true;
                                ProcessRecievedOnlineData();
                            }
                        }
                        else if (IsCommandMode && _recievedBytesStorage.Length > 3 &&
                                 _recievedBytesStorage[0] == 0x7e && _recievedBytesStorage[1] == 0x00 &&
                                 _recievedBytesStorage[2] == 20) //specifically for guarde3
                        {
                            IsReadyToGetResult = true;
                            ProcessRecievedData();
                        }
                    }
                }
                else
                {
                    // Other devices append under the lock and cut frames at once.
                    lock (_recieveDataListLock)
                    {
                        if (_recievedBytesStorage == null)
                            _recievedBytesStorage = new byte[0];
                        var received = new byte[_serialPort.BytesToRead];
                        _serialPort.Read(received, 0, received.Length);
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(received));
                        var tempIndex = _recievedBytesStorage.Length;

                        Array.Resize(ref _recievedBytesStorage, tempIndex + received.Length);
                        Array.Copy(received, 0, _recievedBytesStorage, tempIndex, received.Length);
                        ProcessRecievedData();
                    }
                }
            }
            catch (Exception ex)
            {
                if (_recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 &&
                                                      _recievedBytesStorage[0] == 0x00) ||
                    _recievedBytesStorage.Length != 0 &&
                    _recievedBytesStorage.Length <= 5 &&
                    _recievedBytesStorage[0] == 0x7e)
                    _recievedBytesStorage = null;
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + ex.Message);
            }
            finally
            {
                if (IsGuardE3)
                {
                    Monitor.Exit(_recieveDataListLock);
                }
            }
        }

        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                // E3 waits up to LockTimeout for the buffer lock and skips this event if it cannot
                // get it; unread bytes stay in the port buffer until a later call reads them.
                if (IsGuardE3)
                {
                    if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                    {
                        try
                        {
                            ProcessSerialData();
                        }
                        finally
                        {
                            Monitor.Exit(_recieveDataListLock);
                        }
                    }
                }
                else
                {
                    // Marks arrival for ExceptionHelper and sleeps 50 ms so more of the frame
                    // comes in with one read.
                    _recievebyteFlag = true;
                    Thread.Sleep(50);

                    lock (_recieveDataListLock)
                    {
                        if (_recievedBytesStorage == null)
                            _recievedBytesStorage = new byte[0];

                        // Reads everything the port holds, appends it to the buffer and cuts
                        // complete frames into _recieveDataList.
                        var received = new byte[_serialPort.BytesToRead];
                        _serialPort.Read(received, 0, received.Length);
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(received));
                        var tempIndex = _recievedBytesStorage.Length;
                        Array.Resize(ref _recievedBytesStorage, tempIndex + received.Length);
                        Array.Copy(received, 0, _recievedBytesStorage, tempIndex, received.Length);

                        ProcessRecievedData();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors on the event thread are logged and may reset the buffer; they are not
                // rethrown.
                HandleException(ex);
            }
        }

        /// <summary>
        /// Repeatedly cuts the bytes between the first two listed delimiters into the queue and
        /// rebuilds the buffer from the parts before and after; in E3 mode a buffer with one
        /// delimiter or none is zero-filled instead.
        /// </summary>
        private void ProcessRecievedData1()
        {
            try
            {
                if (IsGuardE3)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0)
                        return;
                    if (_recievedBytesStorage.Count(n => n == 0x7e) <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }

                var completeIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e)
                        completeIndexes.Add(i);
                }

                while (completeIndexes.Count > 1)
                {
                    var temp = new byte[completeIndexes[1] - completeIndexes[0] + 1];
                    Array.Copy(_recievedBytesStorage, completeIndexes[0], temp, 0,
                        completeIndexes[1] - completeIndexes[0] + 1);
                    _recieveDataList.Add(temp);
                    _recievebyteFlag = false;

                    var part1 = new byte[] { };
                    var part2 = new byte[] { };

                    if (completeIndexes[0] > 0)
                    {
                        part1 = new byte[completeIndexes[0]];
                        Array.Copy(_recievedBytesStorage, 0, part1, 0, part1.Length);
                    }

                    if (completeIndexes[1] < _recievedBytesStorage.Length - 1)
                    {
                        part2 = new byte[_recievedBytesStorage.Length - 1 - completeIndexes[1]];
                        Array.Copy(_recievedBytesStorage, completeIndexes[1] + 1, part2, 0, part2.Length);
                    }

                    _recievedBytesStorage = new byte[0];
                    if (part1.Length != 0) Array.Resize(ref _recievedBytesStorage, part1.Length);
                    if (part2.Length != 0)
                    {
                        var tempPos = _recievedBytesStorage.Length;
                        Array.Resize(ref _recievedBytesStorage, tempPos + part2.Length);
                        Array.Copy(part2, 0, _recievedBytesStorage, tempPos, part2.Length);
                    }

                    completeIndexes.RemoveAt(0);
                    completeIndexes.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private void ProcessSerialData()
        {
            try
            {
                // Drops a stale buffer first: null, zero-filled by an earlier Array.Clear (first
                // byte 0x00), or five bytes or fewer starting with 0x7E, shorter than the nine
                // bytes SplitBytes needs.
                if (_recievedBytesStorage == null ||
                    (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0x00) ||
                    (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 &&
                     _recievedBytesStorage[0] == 0x7e))
                    _recievedBytesStorage = new byte[0];

                // Works only when bytes are waiting; an event with nothing to read does nothing.
                var bytesAvailable = _serialPort.BytesToRead;
                if (bytesAvailable > 0)
                {
                    var received = new byte[bytesAvailable];
                    _serialPort.Read(received, 0, received.Length);
                    Logger.Log(TraceEventType.Verbose, "Byte Recieved: " + CreatePacketLogString(received));

                    AppendToStorage(received);

                    // Candidates run from one 0x7E to the next inclusive and are at least nine
                    // bytes long.
                    var packetsList = SplitBytes(_recievedBytesStorage, 0x7e);
                    if (packetsList == null)
                        return;

                    foreach (var packet in packetsList)
                    {
                        // Each candidate is converted by HdlcPacket.HdlcToBytes and checked by
                        // CRC; failing ones are skipped.
                        if (HdlcPacket.GetPacketCrcIsValid(HdlcPacket.HdlcToBytes(packet, 0, packet.Length)))
                        {
                            // The valid candidate is copied over the front of the buffer; it came
                            // from that buffer, so it fits.
                            Buffer.BlockCopy(packet, 0, _recievedBytesStorage, 0, packet.Length);

                            if (IsOnlineDumping)
                            {
                                // While online dumping, byte 1 becomes the source address when
                                // bytes 2 and 3 are zero; otherwise the address is left as it was.
                                if (_recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                                {
                                    byte adressInfo = _recievedBytesStorage[1];
                                    if (adressInfo > 0 && _recievedBytesStorage[2] == 0 && _recievedBytesStorage[3] == 0)
                                    {
                                        _sourceAddress = adressInfo;
                                    }
                                }
                            }

                            // Tells the E3 connect loops that a valid frame arrived.
                            IsReadyToGetResult = true;
                            // RemoveNoises returns true at once while online dumping; otherwise it
                            // keeps only a 7E 00 14 frame seen in command mode and reports whether
                            // it found one.
                            bool recordIsValid = RemoveNoises();

                            if (IsOnlineDumping)
                            {
                                // Online command replies are cut into the reply queue only when
                                // kept; pushed online data goes to ProcessRecievedOnlineData after
                                // the empty flag is cleared.
                                if (IsCommandMode)
                                {
                                    if (recordIsValid)
                                    {
                                        ProcessRecievedData();
                                    }
                                }
                                else
                                {
                                    _lastGetRecordIsEmptyStatus = false;
                                    ProcessRecievedOnlineData();
                                }
                            }
                            else if (recordIsValid)
                            {
                                // Outside online dumping a kept reply is cut into the queue read
                                // by SendCommandAndGetHdlcResult.
                                ProcessRecievedData();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message =
                    ex.Message; //suspends exception pausing on Visual Studio and Debugging
                Logger.Log(TraceEventType.Error,
                    "ProcessSerialData()->" + Environment.NewLine + ex.Message);
            }
        }

        private void AppendToStorage(byte[] recievedBytes)
        {
            try
            {
                // A null buffer takes the received array itself rather than a copy.
                if (_recievedBytesStorage == null)
                {
                    _recievedBytesStorage = recievedBytes;
                }
                else
                {
                    // Grows the buffer and copies the new bytes after the old ones.
                    int tempIndex = _recievedBytesStorage.Length;
                    Array.Resize(ref _recievedBytesStorage, tempIndex + recievedBytes.Length);
                    Buffer.BlockCopy(recievedBytes, 0, _recievedBytesStorage, tempIndex, recievedBytes.Length);
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                Logger.Log(TraceEventType.Error,
                    "AppendToStorage()->" + Environment.NewLine + ex.Message);
            }
        }


        /// <summary>
        /// Replaces the buffer with bytes parsed from a comma-separated hex text file next to the
        /// entry assembly, Packet.bin while online dumping and PacketC.bin otherwise; nothing
        /// changes when the file is absent.
        /// </summary>
        private void ManageFiles()
        {
            string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string packetFilePath = exePath + "\\Packet.bin";
            string packetFilePathC = exePath + "\\PacketC.bin";
            if (IsOnlineDumping)
            {
                if (File.Exists(packetFilePath))
                {
                    var data = File.ReadAllText(packetFilePath);
                    var hexPacketFileByte = ParseHexData(data);

                    _recievedBytesStorage = hexPacketFileByte;
                }
            }
            else
            {
                if (File.Exists(packetFilePathC))
                {
                    var data = File.ReadAllText(packetFilePathC);
                    var hexPacketFileByte = ParseHexData(data);
                    _recievedBytesStorage = hexPacketFileByte;
                }
            }
        }

        /// <summary>
        /// Uses the same stale-buffer test as ProcessSerialData but sets the buffer to null, and
        /// the next ProcessSerialData call starts a new empty one.
        /// </summary>
        private void HandleException(Exception e)
        {
            if (_recievedBytesStorage == null ||
                (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0x00) ||
                (_recievedBytesStorage.Length != 0 && _recievedBytesStorage.Length <= 5 &&
                 _recievedBytesStorage[0] == 0x7e))
                _recievedBytesStorage = null;

            Logger.Log(TraceEventType.Error,
                "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + e.Message);
        }

        /// <summary>
        /// Serial port on data recieved is called when arrow ( \n ) is recieved on serial port, if more than one arrow if recieved function is called for each arrow, reads data in buffer and add it to list of data
        /// </summary>
        /// <param name="sender">Object that called the function</param>
        /// <param name="serialDataReceivedEventArgs">Arguments with function</param>
        private void SerialPortOnDataReceivedMain(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            try
            {
                // Marks arrival and waits 50 ms before reading.
                _recievebyteFlag = true;
                Thread.Sleep(50);
                if (IsGuardE3)
                {
                    if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                    {
                        if (_recievedBytesStorage == null ||
                            (_recievedBytesStorage.Length != 0 && _recievedBytesStorage[0] == 0x00) ||
                            (_recievedBytesStorage.Length != 0 &&
                             _recievedBytesStorage.Length <= 5 &&
                             _recievedBytesStorage[0] == 0x7e))
                            _recievedBytesStorage = new byte[0];
                        var received = new byte[_serialPort.BytesToRead];
                        _serialPort.Read(received, 0, received.Length);
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(received));
                        var tempIndex = _recievedBytesStorage.Length;

                        Array.Resize(ref _recievedBytesStorage, tempIndex + received.Length);
                        Array.Copy(received, 0, _recievedBytesStorage, tempIndex, received.Length);
                        // When Packet.bin (online) or PacketC.bin lies next to the entry assembly,
                        // its comma-separated hex contents replace the bytes just read.
                        string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        string packetFilePath = exePath + "\\Packet.bin";
                        string packetFilePathC = exePath + "\\PacketC.bin";
                        if (this.IsOnlineDumping)
                        {
                            if (File.Exists(packetFilePath))
                            {
                                var data = File.ReadAllText(packetFilePath);
                                var hexPacketFileByte = ParseHexData(data);
                                Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                                _recievedBytesStorage = new byte[hexPacketFileByte.Length];
                                _recievedBytesStorage = hexPacketFileByte;
                            }
                        }
                        else
                        {
                            if (File.Exists(packetFilePathC))
                            {
                                var data = File.ReadAllText(packetFilePathC);
                                var hexPacketFileByte = ParseHexData(data);
                                Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                                _recievedBytesStorage = new byte[hexPacketFileByte.Length];
                                _recievedBytesStorage = hexPacketFileByte;
                            }
                        }

                        // Same candidate, CRC, address and routing steps as ProcessSerialData.
                        var packetsList = SplitBytes(_recievedBytesStorage, 0x7e);
                        if (packetsList == null)
                            return;
                        foreach (var packet in packetsList)
                        {
                            if (HdlcPacket.GetPacketCrcIsValid(HdlcPacket.HdlcToBytes(packet, 0, packet.Length)))
                            {
                                // The valid candidate becomes the buffer itself.
                                _recievedBytesStorage = new byte[packet.Length];
                                _recievedBytesStorage = packet;
                                if (IsOnlineDumping)
                                {
                                    if (_recievedBytesStorage != null && _recievedBytesStorage.Length > 3)
                                    {
                                        var adressInfo = _recievedBytesStorage[1];
                                        if (adressInfo > 0 && _recievedBytesStorage[2] == 0 && _recievedBytesStorage[3] == 0)
                                        {
                                            _sourceAddress = adressInfo;
                                        }
                                    }
                                }

                                IsReadyToGetResult = true;
                                var recordIsValid = RemoveNoises();
                                if (IsOnlineDumping)
                                {
                                    if (this.IsCommandMode)
                                    {
                                        if (recordIsValid)
                                        {
                                            ProcessRecievedData();
                                        }
                                    }
                                    else
                                    {
                                        _lastGetRecordIsEmptyStatus = false;
                                        ProcessRecievedOnlineData();
                                    }
                                }
                                else
                                {
                                    if (recordIsValid)
                                    {
                                        ProcessRecievedData();
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    lock (_recieveDataListLock)
                    {
                        if (_recievedBytesStorage == null)
                            _recievedBytesStorage = new byte[0];
                        var received = new byte[_serialPort.BytesToRead];
                        _serialPort.Read(received, 0, received.Length);
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(received));
                        var tempIndex = _recievedBytesStorage.Length;

                        Array.Resize(ref _recievedBytesStorage, tempIndex + received.Length);
                        Array.Copy(received, 0, _recievedBytesStorage, tempIndex, received.Length);

                        ProcessRecievedData();
                    }
                }
            }
            catch (Exception ex)
            {
                if (_recievedBytesStorage == null || (_recievedBytesStorage.Length != 0 &&
                                                      _recievedBytesStorage[0] == 0x00) ||
                    _recievedBytesStorage.Length != 0 &&
                    _recievedBytesStorage.Length <= 5 &&
                    _recievedBytesStorage[0] == 0x7e)
                    _recievedBytesStorage = null;
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + ex.Message);
            }
            finally
            {
                if (IsGuardE3)
                {
                    Monitor.Exit(_recieveDataListLock);
                }


                // The port buffers are discarded after each event, so each event starts from an
                // empty port buffer.
                _serialPort?.DiscardInBuffer();
                _serialPort?.DiscardOutBuffer();
            }
        }

        /// <summary>
        /// Returns true at once while online dumping. Otherwise it keeps the first delimited frame
        /// only in command mode and only when it starts 7E 00 14, copying it over the front of the
        /// zeroed buffer; every other outcome zero-fills the buffer and returns false.
        /// </summary>
        private bool RemoveNoisesOld()
        {
            if (IsOnlineDumping)
                return true;
            try
            {
                var completeIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e)
                        if (i > 0 || (i == 0 && _recievedBytesStorage.Length > 3 &&
                                      _recievedBytesStorage[i + 1] == 0 &&
                                      _recievedBytesStorage[i + 2] == 20))
                            completeIndexes.Add(i);
                }

                if (completeIndexes.Count > 1)
                {
                    var bRecode = new byte[completeIndexes[1] - completeIndexes[0] + 1];
                    Array.Copy(_recievedBytesStorage, completeIndexes[0], bRecode, 0,
                        completeIndexes[1] - completeIndexes[0] + 1);
                    if (IsCommandMode && bRecode.Length > 3 && bRecode[0] == 0x7e &&
                        bRecode[1] == 0x00 &&
                        bRecode[2] == 20) //specifically for guarde3
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        Array.Copy(bRecode, _recievedBytesStorage, bRecode.Length);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }

            Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
            return false;
        }

        private bool RemoveNoises()
        {
            // Pushed online data keeps its whole buffer.
            if (IsOnlineDumping)
                return true;

            try
            {
                var completeIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e)
                    {
                        // A 0x7E at index 0 counts only when followed by 0x00 and 20, so a leading
                        // delimiter of other traffic cannot start the frame; later 0x7E bytes
                        // always count.
                        if (i == 0)
                        {
                            if (_recievedBytesStorage.Length > 3 &&
                                _recievedBytesStorage[1] == 0 &&
                                _recievedBytesStorage[2] == 20)
                            {
                                completeIndexes.Add(i);
                            }
                        }
                        else
                        {
                            completeIndexes.Add(i);
                        }
                    }
                }

                // The first two counted delimiters bound the candidate reply.
                if (completeIndexes.Count > 1)
                {
                    int startIndex = completeIndexes[0];
                    int length = completeIndexes[1] - startIndex + 1;

                    var bRecode = new byte[length];
                    Buffer.BlockCopy(_recievedBytesStorage, startIndex, bRecode, 0, length);

                    // Accepted only in command mode and when it starts 7E 00 14; the buffer is
                    // zeroed and the frame copied to its front, and the trailing zeros are ignored
                    // by ProcessRecievedData, which cuts only between 0x7E bytes.
                    if (IsCommandMode && bRecode.Length > 3 && bRecode[0] == 0x7e && bRecode[1] == 0x00 &&
                        bRecode[2] == 20)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        Buffer.BlockCopy(bRecode, 0, _recievedBytesStorage, 0, bRecode.Length);
                        return true;
                    }
                }

                // No acceptable frame: the buffer is zero-filled, and its leading 0x00 makes the
                // next ProcessSerialData call discard it.
                Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Same rule as RemoveNoises written with LINQ: index 0 counts only before 0x00 and 20, and
        /// only a 7E 00 14 frame in command mode is kept.
        /// </summary>
        private bool RemoveNoises1()
        {
            if (IsOnlineDumping)
                return true;

            var completeIndexes = _recievedBytesStorage
                .Select((value, index) => new { Value = value, Index = index })
                .Where(pair => pair.Value == 0x7e && (pair.Index > 0 ||
                                                      (pair.Index == 0 && _recievedBytesStorage.Length > 3 &&
                                                       _recievedBytesStorage[pair.Index + 1] == 0 &&
                                                       _recievedBytesStorage[pair.Index + 2] == 20)))
                .Select(pair => pair.Index)
                .ToList();


            if (completeIndexes.Count > 1)
            {
                var bRecode = _recievedBytesStorage.Skip(completeIndexes[0])
                    .Take(completeIndexes[1] - completeIndexes[0] + 1).ToArray();
                if (IsCommandMode && bRecode.Length > 3 && bRecode[0] == 0x7e && bRecode[1] == 0x00 &&
                    bRecode[2] == 20) //specifically for guarde3
                {
                    Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                    Array.Copy(bRecode, _recievedBytesStorage, bRecode.Length);
                    return true;
                }
            }

            Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
            return false;
        }

        /// <summary>
        /// Gets first recieved packet stored in seria port recieve data
        /// </summary>
        /// <param name="isFordump"></param>
        /// <returns></returns>
        private byte[] GetFirstRecievedPacket(bool isFordump = false)
        {
            // A quick unlocked check first; the count is checked again under the lock because the
            // receive thread can change it.
            if (_recieveDataList.Count == 0)
                return null;

            byte[] result = null;
            if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
            {
                try
                {
                    if (_recieveDataList.Count == 0)
                        return null;
                    result = _recieveDataList[0];
                    // With isFordump the frame stays queued; SendCommandAndGetHdlcResult asks for
                    // this on E3 0x20 requests, so the same frame can be read again until the
                    // queue is flushed.
                    if (isFordump == false)
                        _recieveDataList.RemoveAt(0);
                }
                finally
                {
                    Monitor.Exit(_recieveDataListLock);
                }
            }

            // null also when the lock was not obtained within LockTimeout.
            return result;
        }

        /// <summary>
        /// Removes and returns the first queued frame whose bytes from startIndex equal
        /// compareArray, e.g. startIndex 1 and {3} match a frame whose byte 1 is 3; frames too
        /// short are skipped, and null means no match or no lock.
        /// </summary>
        private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
        {
            byte[] result = null;
            if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
            {
                try
                {
                    foreach (var item in _recieveDataList)
                    {
                        if (item.Length < startIndex + compareArray.Length)
                            continue;
                        var subItem = new byte[compareArray.Length];
                        Array.Copy(item, startIndex, subItem, 0, compareArray.Length);
                        var isEqual = true;
                        for (var i = 0; i < compareArray.Length; i++)
                        {
                            if (compareArray[i] != subItem[i])
                            {
                                isEqual = false;
                                break;
                            }
                        }

                        if (isEqual)
                        {
                            result = item;
                            // The loop breaks right after the removal, before the enumerator moves
                            // on.
                            _recieveDataList.Remove(item);
                            break;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_recieveDataListLock);
                }
            }

            return result;
        }

        /// <summary>
        /// Clears serial port io buffer
        /// </summary>
        private void FlushSerialPort()
        {
            bool lockTaken = false;

            try
            {
                // Waits up to LockTimeout so the receive thread is not mid-append when the buffer
                // and queue are reset.
                Monitor.TryEnter(_recieveDataListLock, LockTimeout, ref lockTaken);

                if (lockTaken)
                {
                    _recievedBytesStorage = new byte[0];
                    _recieveDataList?.Clear();
                }
                else
                {
                    Logger.Log(TraceEventType.Warning, "Could not obtain lock within the specified timeout.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_recieveDataListLock);
                }

                // The port buffers are discarded even when the lock was not obtained.
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    try
                    {
                        _serialPort.DiscardInBuffer();
                        _serialPort.DiscardOutBuffer();
                    }
                    catch (Exception ioEx)
                    {
                        Logger.Log(TraceEventType.Error, "Failed to discard serial port buffers: " + ioEx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the buffer and queue under the lock, then discards the port's input and output
        /// buffers.
        /// </summary>
        private void FlushSerialPortMain()
        {
            try
            {
                if (Monitor.TryEnter(_recieveDataListLock, LockTimeout))
                {
                    _recievedBytesStorage = new byte[0];
                    _recieveDataList.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
            }
            finally
            {
                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.DiscardInBuffer();
                        _serialPort.DiscardOutBuffer();
                    }
                }

                Monitor.Exit(_recieveDataListLock);
            }
        }

        /// <summary>
        /// Writes buffer to serial port
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        private void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                // Nothing is written for a null or empty buffer.
                if (buffer == null || buffer.Length == 0)
                    return;
                Logger.Log(TraceEventType.Verbose, "Write on Port");
                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                // Frames under 512 bytes go out in one write; longer ones in 512-byte chunks with
                // 5 ms pauses, so 1100 bytes become 512, 512 and 76.
                if (count < MaxPacketSize)
                {
                    _serialPort.Write(buffer, offset, count);
                }
                else
                {
                    var startIndex = 0;
                    while (true)
                    {
                        if (startIndex + MaxPacketSize <= count)
                        {
                            _serialPort.Write(buffer, offset + startIndex, MaxPacketSize);
                            startIndex += MaxPacketSize;
                        }
                        else
                        {
                            _serialPort.Write(buffer, offset + startIndex, count - startIndex);
                            break;
                        }

                        Thread.Sleep(5);
                    }
                }
            }
            catch (TimeoutException ex)
            {
                // Write timeouts follow WriteTimeout (2000 ms) and are logged and rethrown;
                // SendCommand then logs them without rethrowing.
                Logger.Log(TraceEventType.Error,
                    "TimeoutException Generated in SerialConnection class, Write method: " + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Write method: " + Environment.NewLine + ex.Message + "\n E : " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Sends the command, or only sleeps in the E3 online 0x20 case, then polls the queue with
        /// a sleep before each look; a round without a reply ends with a 500 ms pause.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultOld(byte[] command, out byte[] data, bool clearRecieveDataList,
            int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100)
        {
            data = new byte[0];
            int sendCounter = 0;
            for (int cs = 0; cs < retryCountForSend; cs++)
            {
                try
                {
                    if (sendCounter > 0)
                    {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    if (IsGuardE3 && IsOnlineDumping && command[0] == 0x20) //specifically for guarde3
                    {
                        Thread.Sleep(sleepBetweenGetResult);
                    }
                    else
                    {
                        SendCommand(command, clearRecieveDataList);
                        sendCounter++;
                    }

                    for (var ch = 0; ch < retryCountForGetHdlcPacket; ch++)
                    {
                        Thread.Sleep(sleepBetweenGetResult);
                        if (_recieveDataList.Count > 0)
                        {
                            var hdlcBytes =
                                GetFirstRecievedPacket(IsGuardE3 && command[0] == 0x20); //specifically for guarde3
                            if (hdlcBytes != null && TryParse(hdlcBytes, 0, hdlcBytes.Length, out var hdlcPacket))
                            {
                                data = hdlcPacket.GetData();
                                return hdlcPacket;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                }

                Thread.Sleep(500);
            }

            return null;
        }

        /// <summary>
        /// Runs retryCountForSend rounds; each sends the command unless skipped and then polls the
        /// queue up to retryCountForGetHdlcPacket times. clearRecieveDataList flushes before
        /// sending so an old frame is not taken as the reply. A round without a reply waits about
        /// (1 + polls) × sleepBetweenGetResult, 600 ms with the defaults.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList,
            int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100,
            bool sendOnce = false)
        {
            // data starts as an empty array, so a missed reply gives length 0 rather than null.
            data = new byte[0];
            int sendCounter = 0;

            for (int sendAttempt = 0; sendAttempt < retryCountForSend; sendAttempt++)
            {
                try
                {
                    // From the second sending round on, buffers are flushed before resending.
                    if (sendCounter > 0)
                    {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    // A _sendOnce left set by an earlier sendOnce call suppresses sending, and the
                    // call only polls for further replies.
                    if (!_sendOnce)
                    {
                        // In E3 online dumping a 0x20 request is not sent; the method only waits
                        // for frames already arriving.
                        if (!ShouldSkipSendCommand(command))
                        {
                            SendCommand(command, clearRecieveDataList);
                            // While online dumping no pause follows the send and polls run 5 ms
                            // apart.
                            if (IsOnlineDumping == false)
                                Thread.Sleep(sleepBetweenGetResult);
                            sendCounter++;
                        }

                        if (sendOnce)
                        {
                            _sendOnce = true;
                        }
                    }

                    for (int receiveAttempt = 0; receiveAttempt < retryCountForGetHdlcPacket; receiveAttempt++)
                    {
                        if (_recieveDataList.Count > 0)
                        {
                            // E3 0x20 replies are peeked rather than dequeued.
                            var hdlcBytes = GetFirstRecievedPacket(IsGuardE3 && command[0] == 0x20);
                            // continue skips the sleep, so after an unparsable frame the next poll
                            // follows at once.
                            if (hdlcBytes == null || !TryParse(hdlcBytes, 0, hdlcBytes.Length, out HdlcPacket hdlcPacket))
                                continue;

                            data = hdlcPacket.GetData();
                            return hdlcPacket;
                        }
                        Thread.Sleep(IsOnlineDumping ? 5 : sleepBetweenGetResult);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in a round is logged and followed by a 500 ms pause; after the
                    // last round the method returns null.
                    Logger.Log(TraceEventType.Error, ex.Message);
                    Thread.Sleep(500);
                }
            }

            return null;
        }

        private bool ShouldSkipSendCommand(byte[] command)
        {
            return IsGuardE3 && IsOnlineDumping && command[0] == 0x20;
        }

      
        /// <summary>
        /// Sends the command, or only sleeps in the E3 online 0x20 case, then polls with a sleep
        /// before each look; each round without a reply ends with a 500 ms pause.
        /// </summary>
        private HdlcPacket SendCommandAndGetHdlcResultMain(byte[] command, out byte[] data, bool clearRecieveDataList,
            int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100)
        {
            data = new byte[0];
            int sendCounter = 0;
            for (int cs = 0; cs < retryCountForSend; cs++)
            {
                try
                {
                    if (sendCounter > 0)
                    {
                        Logger.Log(TraceEventType.Verbose, "Retry Sending");
                        FlushSerialPort();
                    }

                    if (IsGuardE3 && IsOnlineDumping && command[0] == 0x20) //specifically for guarde3
                    {
                        Thread.Sleep(sleepBetweenGetResult);
                    }
                    else
                    {
                        SendCommand(command, clearRecieveDataList);
                        sendCounter++;
                    }

                    for (var ch = 0; ch < retryCountForGetHdlcPacket; ch++)
                    {
                      
                        Thread.Sleep(sleepBetweenGetResult);
                        if (_recieveDataList.Count > 0)
                        {
                            var hdlcBytes =
                                GetFirstRecievedPacket(IsGuardE3 && command[0] == 0x20); //specifically for guarde3
                            if (hdlcBytes != null && TryParse(hdlcBytes, 0, hdlcBytes.Length, out var hdlcPacket))
                            {
                                data = hdlcPacket.GetData();
                                return hdlcPacket;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                }

                Thread.Sleep(500);
            }

            return null;
        }

        /// <summary>
        /// Optionally flushes, then under the send lock marks command mode, frames the payload and
        /// writes it.
        /// </summary>
        private void SendCommandMain(byte[] command, bool clearRecieveDataList)
        {
            if (clearRecieveDataList)
                FlushSerialPort();

            lock (_sendCommandLock)
            {
                IsCommandMode = true;
                var hdlcDatagram = EncodePacket(command);
                Write(hdlcDatagram, 0, hdlcDatagram.Length);
            }
        }
        private void SendCommand(byte[] command, bool clearRecieveDataList)
        {
            // A null or empty command sends nothing and leaves IsCommandMode unchanged.
            if (command == null || command.Length == 0)
            {
                return;
            }

            // Flushing first discards any earlier reply, so the next queued frame is the answer to
            // this command.
            if (clearRecieveDataList)
            {
                FlushSerialPort();
            }

            bool lockTaken = false;
            try
            {
                // The send lock keeps frames from two threads from interleaving on the wire; after
                // LockTimeout the command is dropped with a warning.
                Monitor.TryEnter(_sendCommandLock, LockTimeout, ref lockTaken);
                if (lockTaken)
                {
                    // IsCommandMode goes true before the write so the E3 receive path handles the
                    // reply as a command answer.
                    IsCommandMode = true;
                    var hdlcDatagram = EncodePacket(command);
                    Write(hdlcDatagram, 0, hdlcDatagram.Length);
                }
                else
                {
                    Logger.Log(TraceEventType.Warning, "Could not obtain lock within the specified timeout.");
                }
            }
            catch (Exception ex)
            {
                // Write errors are logged and not rethrown; the caller only sees a missing reply.
                Logger.Log(TraceEventType.Error, "Exception in SendCommand: " + ex.Message);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(_sendCommandLock);
                }
            }
        }

        /// <summary>
        /// Polls the queue up to retryCountForHdlcPacket times, sleeping before each look; with
        /// compareArray it takes the first frame matching at searchStartIndex instead of the head.
        /// Unparsable frames are dropped and polling goes on, and null follows the last poll.
        /// </summary>
        private HdlcPacket GetResult(out byte[] buffer, int retryCountForHdlcPacket = 1,
            int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            buffer = new byte[0];
            for (int countc = 0; countc < retryCountForHdlcPacket; countc++)
            {
                Thread.Sleep(sleepBetweenGetResult);
                if (_recieveDataList != null && _recieveDataList.Count > 0)
                {
                    var hdlcBytes = compareArray == null
                        ? GetFirstRecievedPacket()
                        : GetSpecificRecievedPacket(searchStartIndex, compareArray);
                    if (hdlcBytes != null && TryParse(hdlcBytes, 0, hdlcBytes.Length, out var hdlcPacket))
                    {
                        buffer = hdlcPacket.GetData();
                        return hdlcPacket;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets event type
        /// </summary>
        /// <param name="input">Data</param>
        /// <returns>Returns event type</returns>
        private GuardE2EventType GetEventType(byte[] input)
        {
            // Fewer than eight bytes is Invalid.
            if (input.Length < 8) return GuardE2EventType.Invalid;
            byte secondLatestByte = 0;
            // The model text, not IsGuardE3, chooses the layout.
            bool isGuardE3 =
                Helper.AllTrim(DevModel.ToLower()).Contains(
                    "guarde3"); //this is a patch due to base calls in record handling
            if (isGuardE3)
                secondLatestByte = Convert.ToByte(Convert.ToString(input[4], 2).PadLeft(8, '0')[7].ToString());

            // Other models use byte 4 as a code: 0 Impact, 1 Record, 2 PC connect, 3 low battery,
            // 4 click without valid tag, 5 unlock. The E3 value is only 0 or 1, so the later cases
            // apply only to other models.
            switch (isGuardE3 ? secondLatestByte : input[4])
            {
                case 0x00:
                    return GuardE2EventType.Impact;
                case 0x01:
                    return GuardE2EventType.Record;
                case 0x02:
                    return GuardE2EventType.ConnectToPc;
                case 0x03:
                    return GuardE2EventType.LowBatteryAlarm;
                case 0x04:
                    return GuardE2EventType.ClickWithoutValidTag;
                case 0x05:
                    return GuardE2EventType.UnlockMemory;
                case 0xff:
                    // 0xFF in byte 4 is Empty only when all eight bytes are 0xFF; any other byte
                    // makes it Invalid.
                    foreach (var b in input)
                        if (b != 0xff)
                            return GuardE2EventType.Invalid;
                    return GuardE2EventType.Empty;
                default:
                    return GuardE2EventType.Invalid;
            }

        }

        /// <summary>
        /// First item containing itemName by ordinal match, or empty; e.g. "Ver" matches
        /// "FwVer1.2".
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            return items.FirstOrDefault(item => item.IndexOf(itemName, StringComparison.Ordinal) >= 0) ?? string.Empty;
        }

        

        /// <summary>
        /// Same search as GetDevInfoItem written as a loop.
        /// </summary>
        private static string GetDevInfoItemMain(IList<string> items, string itemName)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
                    return items[i];
            }

            return string.Empty;
        }

        /// <summary>
        /// raise an exception base on data recieved
        /// </summary>
        /// <param name="description"></param>
        /// <returns></returns>
        private Exception ExceptionHelper(string description)
        {
            // The flag true means bytes arrived after the last complete frame, giving
            // InvalidRecordException with "Invalid Received Data"; otherwise nothing is pending
            // and a HardwareException with "No Data" is returned for the caller to throw.
            if (_recievebyteFlag)
                return new InvalidRecordException(description + " : Invalid Received Data");
            return new HardwareException(description + " : No Data");
        }

        /// <summary>
        /// Creates bytes array of packet in a readable string format
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        private string CreatePacketLogString(byte[] packet)
        {
            // Decimal bytes joined by spaces with a leading space: {126, 0, 20} gives " 126 0 20".
            var tempstring = string.Empty;
            try
            {
                for (var j = 0; j < packet.Length; j++)
                    tempstring = string.Format("{0} {1}", tempstring, packet[j]);
                return tempstring;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks to see if firmware is valid
        /// </summary>
        /// <param name="inputFile"></param>
        /// <returns></returns>
        public bool IsValidFirmwareFile(byte[] inputFile)
        {
            try
            {
                var dataFile = new byte[inputFile.Length - 256];
                if (inputFile.Length < 256)
                    return false;

                // The first 256 bytes are a text header and the rest is the firmware payload.
                var header = new byte[256];
                Array.Copy(inputFile, header, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);
                // The header is read as code page 1252 and split on '-': field 0 must be a fixed
                // vendor tag, field 3 one of two model names, and field 4 the decimal CRC with '*'
                // padding removed.
                var infoes = Encoding.GetEncoding(1252).GetString(header).Split('-');

                if (infoes[0].Equals("Dorvinex"))
                {
                    if (infoes[3].Equals("GUARDE2") || infoes[3].Equals("GUARDE3"))
                    {
                        var crc = Convert.ToInt32(infoes[4].Replace("*", string.Empty));
                        // The CRC-16 of the payload must equal that value.
                        if (CreateCrc16(dataFile, 0, dataFile.Length) == crc)
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                // Parse errors, such as a non-numeric CRC field, disconnect the device and
                // rethrow.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Same checks as the public overload, also returning the payload without its 256-byte
        /// header.
        /// </summary>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
        {
            try
            {
                dataFile = new byte[inputFile.Length - 256];
                if (inputFile.Length < 256)
                    return false;

                var header = new byte[256];
                Array.Copy(inputFile, header, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);
                var infoes = Encoding.GetEncoding(1252).GetString(header).Split('-');

                if (infoes[0].Equals("Dorvinex"))
                {
                    if (infoes[3].Equals("GUARDE2") || infoes[3].Equals("GUARDE3"))
                    {
                        var crc = Convert.ToInt32(infoes[4].Replace("*", string.Empty));
                        if (CreateCrc16(dataFile, 0, dataFile.Length) == crc)
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        private void HdlcNextRecord()
        {
            // Nothing to skip when the queue is empty.
            if (_events.Count == 0)
                return;

            if (_events.Count > 0)
            {
                // The head is dropped; HdlcGetRecord(true) sends the advance command only if that
                // left the queue empty, otherwise it returns at once.
                _events.RemoveAt(0);
                HdlcGetRecord(true);
            }
        }

        /// <summary>
        /// Record fetch with 200 ms pauses before each request and longer polls outside online
        /// dumping; the queue rules, empty detection and decoding match HdlcGetRecord, except that
        /// empty is set only when the queue is also empty.
        /// </summary>
        private Record HdlcGetRecordMain(bool incrementPointer)
        {
            var tempTimeout = ReadTimeout; //new version guard2 does not have delay in sending all of them

            lock (_getPacketLock)
            {
                try
                {
                    Logger.Log(TraceEventType.Verbose,
                        $"HdlcGetRecord() -> DevModel : {DevModel}, incrementPointer : {incrementPointer}, _events != null : {_events != null}, _events.Count: {_events?.Count}");
                    byte[] dataRecieved = null;
                    if (_events?.Count == 0 | incrementPointer)
                    {
                        if (incrementPointer)
                        {
                            if (_events?.Count == 0)
                            {
                                Thread.Sleep(200);

                                if (IsGuardE3 && _isOrdinaryRecord == false)
                                {
                                    var asciCharForm = IsOnlineDumping ? 0x24 : 0x23;
                                    var sendBuffer = new[] { (byte)asciCharForm };
                                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5,
                                        IsOnlineDumping ? 100 : tempTimeout);
                                    _isOrdinaryRecord = true;
                                }
                                else
                                {
                                    if (IsGuardE3)
                                    {
                                        const byte asciCharForm = 0x23;
                                        var sendBuffer = new[] { asciCharForm };
                                        if (!NextRecordWithNoCommandToDevice)
                                        {
                                            if (IsOnlineDumping == false)
                                            {
                                                SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5,
                                                    IsOnlineDumping ? 100 : tempTimeout);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        SendCommandAndGetHdlcResult(
                                            new byte[]
                                            {
                                                0x23
                                            }, out dataRecieved, true, 5,
                                            20, 100);
                                        if (dataRecieved == null || dataRecieved.Length == 0)
                                            throw ExceptionHelper("IncrementPointer");
                                        if (dataRecieved.Length != 1)
                                            throw new InvalidRecordException(
                                                "IncrementPointer : Invalid Received Packet");
                                        if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                                            throw new InvalidRecordException(
                                                "IncrementPointer : Invalid Received Packet");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Thread.Sleep(200);
                            Logger.Log(TraceEventType.Verbose, "Get Record");

                            if (IsGuardE3)
                                SendCommandAndGetHdlcResult(
                                    new byte[]
                                    {
                                        0x20
                                    }, out dataRecieved, true, 2, 5,
                                    IsOnlineDumping ? 100 : tempTimeout); //specifically for guarde3
                            else
                            {
                                SendCommandAndGetHdlcResult(
                                    new byte[]
                                    {
                                        0x20
                                    }, out dataRecieved, true, 5, 20, 100);
                                if (dataRecieved == null)
                                    throw ExceptionHelper("Get Record");
                                if (dataRecieved.Length == 0)
                                    throw ExceptionHelper("Get Record");
                            }
                        }

                        if (dataRecieved != null && dataRecieved.Length > 1)
                        {
                            //add new records received to events

                            for (var index = 0;
                                index + HdlcRecordLen <= dataRecieved.Length;
                                index += HdlcRecordLen)
                            {
                                var buffer = new byte[HdlcRecordLen];
                                Array.Copy(dataRecieved, index, buffer, 0, HdlcRecordLen);
                                if (buffer.Length == 8)
                                    _events.Add(buffer);
                            }

                           
                            _isOrdinaryRecord = _events?.Any(n => GetEventType(n) == GuardE2EventType.Record) ?? true;

                            _lastGetRecordIsEmptyStatus = false;
                        }
                        else if ((dataRecieved != null && dataRecieved.Length == 1 && dataRecieved[0] == 0x02)
                                 || (dataRecieved == null) || (dataRecieved != null && dataRecieved.Length == 0))
                        {
                            if (_events?.Count == 0)
                                _lastGetRecordIsEmptyStatus = true;
                        }
                    }

                    if (_events?.Count <= 0 || incrementPointer) return null;
                    while (_events.Count > 0)
                    {
                        ReadEventCount++;
                        switch (GetEventType(_events[0]))
                        {
                            case GuardE2EventType.Impact:
                            case GuardE2EventType.Record:
                            case GuardE2EventType.Empty:

                                var temp = _events[0];
                                try
                                {
                                    return ProccessRecordData(temp);
                                }
                                catch
                                {
                                    return null;
                                }

                            default:
                                Logger.Log(TraceEventType.Error, "BadRecord");
                                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(_events[0]));
                                _events.RemoveAt(0);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.Message);
                    if(IsOnlineDumping == false)
                        Disconnect();
                    throw;
                }
                finally
                {
                    IsCommandMode = false;
                }
            }

            return null;
        }
        private Record HdlcGetRecord(bool incrementPointer)
        {
            // Held against ProcessRecievedOnlineData, which takes the same lock.
            lock (_getPacketLock)
            {
                try
                {
                    Logger.Log(TraceEventType.Verbose,
                        $"HdlcGetRecord() -> DevModel : {DevModel}, incrementPointer : {incrementPointer}, _events != null : {_events != null}, _events.Count: {_events?.Count}");
                    byte[] dataRecieved = null;
                    // The device is asked only when the queue is empty or an advance is requested;
                    // the non-short-circuit | gives the same result as ||.
                    if (_events?.Count == 0 | incrementPointer)
                    {
                        if (incrementPointer)
                        {
                            // Advances only once the queue is drained, so the device moves past a
                            // batch after all its events were consumed.
                            if (_events?.Count == 0)
                            {
                                // When the last E3 batch held no Record event, the advance uses
                                // 0x24 while online dumping and 0x23 otherwise, and
                                // _isOrdinaryRecord is then reset.
                                if (IsGuardE3 && _isOrdinaryRecord == false)
                                {
                                    var asciCharForm = (byte)(IsOnlineDumping ? 0x24 : 0x23);
                                    var sendBuffer = new[] { asciCharForm };
                                    SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5, 30);
                                    _isOrdinaryRecord = true;
                                }
                                else
                                {
                                    if (IsGuardE3)
                                    {
                                        const byte asciCharForm = 0x23;
                                        var sendBuffer = new[] { asciCharForm };
                                        // With NextRecordWithNoCommandToDevice set, E3 sends no
                                        // advance command here.
                                        if (!NextRecordWithNoCommandToDevice)
                                            SendCommandAndGetHdlcResult(sendBuffer, out dataRecieved, true, 1, 5, 30);
                                    }
                                    else
                                    {
                                        // Other models: one send with 5 polls of 20 ms, and the
                                        // reply must be a single byte of 0 or 1.
                                        SendCommandAndGetHdlcResult(
                                            new byte[]
                                            {
                                                0x23
                                            }, out dataRecieved, true, 1, 5,
                                            20);
                                        if (dataRecieved == null || dataRecieved.Length == 0)
                                            throw ExceptionHelper("IncrementPointer");
                                        if (dataRecieved.Length != 1)
                                            throw new InvalidRecordException(
                                                "IncrementPointer : Invalid Received Packet");
                                        if (dataRecieved[0] != 0 && dataRecieved[0] != 1)
                                            throw new InvalidRecordException(
                                                "IncrementPointer : Invalid Received Packet");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.Log(TraceEventType.Verbose, "Get Record");

                            // Fetch with 0x20: E3 polls 5 times at 30 ms, other models at 20 ms,
                            // and other models also require a non-empty reply.
                            if (IsGuardE3)
                                SendCommandAndGetHdlcResult(
                                    new byte[]
                                    {
                                        0x20
                                    }, out dataRecieved, true, 1, 5, 30);
                            else
                            {
                                SendCommandAndGetHdlcResult(
                                    new byte[]
                                    {
                                        0x20
                                    }, out dataRecieved, true, 1, 5, 20);
                                if (dataRecieved == null || dataRecieved.Length == 0)
                                    throw ExceptionHelper("Get Record");
                            }
                        }

                        // Replies longer than one byte are cut into HdlcRecordLen-byte events, and
                        // a trailing partial event is left out by the index + HdlcRecordLen bound,
                        // e.g. 20 bytes give two events.
                        if (dataRecieved != null && dataRecieved.Length > 1)
                        {
                            //add new records received to events

                            for (var index = 0;
                                index + HdlcRecordLen <= dataRecieved.Length;
                                index += HdlcRecordLen)
                            {
                                var buffer = new byte[HdlcRecordLen];
                                Buffer.BlockCopy(dataRecieved, index, buffer, 0, HdlcRecordLen);
                                // Only 8-byte chunks are queued, so an HdlcRecordLen other than 8
                                // queues nothing.
                                if (buffer.Length == 8)
                                    _events.Add(buffer);
                            }

                           
                            // True when any queued event is a Record.
                            _isOrdinaryRecord = _events?.Any(n => GetEventType(n) == GuardE2EventType.Record) ?? true;

                            _lastGetRecordIsEmptyStatus = false;
                        }
                        else if ((dataRecieved != null && dataRecieved.Length == 1 && dataRecieved[0] == 0x02) ||
                                 ReadEventCount >= UnReadEventCount)
                        {
                            // Empty when the device answers 0x02 or ReadEventCount has reached
                            // UnReadEventCount; without a GetLog, UnReadEventCount is 0, so any
                            // reply without events marks the store empty.
                            _lastGetRecordIsEmptyStatus = true;
                        }
                    }

                    // An advance call, or a fetch that left the queue empty, returns null.
                    if (_events?.Count <= 0 || incrementPointer) return null;
                    while (_events.Count > 0)
                    {
                        // Counted each time the head is examined, so two GetRecord calls on the
                        // same head count it twice.
                        ReadEventCount++;
                        switch (GetEventType(_events[0]))
                        {
                            // Impact, Record and Empty are decoded from the head without removing
                            // it; a decode failure returns null with the head still queued for
                            // NextRecord to remove.
                            case GuardE2EventType.Impact:
                            case GuardE2EventType.Record:
                            case GuardE2EventType.Empty:

                                var temp = _events[0];
                                try
                                {
                                    return ProccessRecordData(temp);
                                }
                                catch
                                {
                                    return null;
                                }

                            // Other kinds are logged and removed, and the loop examines the next
                            // head.
                            default:
                                Logger.Log(TraceEventType.Error, "BadRecord");
                                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(_events[0]));
                                _events.RemoveAt(0);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Outside online dumping a failure disconnects; in both modes the exception
                    // propagates.
                    Logger.Log(TraceEventType.Error, ex.Message);
                    if (IsOnlineDumping == false)
                        Disconnect();
                    throw;
                }
                finally
                {
                    IsCommandMode = false;
                }
            }

            return null;
        }

        protected virtual ClockRecord ProccessRecordData(byte[] data)
        {
            try
            {
                // Cleared here and set to the hex dump of the bytes only when decoding fails.
                BadRecordsBytesString = string.Empty;
                // Bytes 0 to 3 are a big-endian count of seconds since the Unix epoch.
                var returnValue = new ClockRecord
                {
                    DateTime = ByteToDateTimeForRecord(data.Take(4).ToArray())
                };

                // In the E3 layout byte 4 holds the finger ID in bits 7 to 1 and the event bit in
                // bit 0.
                if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
                {
                    returnValue.GuardE3_FingerPrintId = 0;
                    var finger_id = Convert.ToString(data[4], 2).PadLeft(8, '0');
                    // 0xFF in byte 4 means no finger and leaves the ID at 0.
                    if (!finger_id.Equals("11111111"))
                    {
                        // The upper seven bits, left-padded to eight, equal byte 4 shifted right
                        // by one: 0x0B gives 0000101 and ID 5.
                        var finger_idByte = GetBytes(finger_id.Substring(0, 7).PadLeft(8, '0'));
                        returnValue.GuardE3_FingerPrintId = Convert.ToInt64(finger_idByte[0].ToString(), 10);
                    }

                    // The current source address, which online dumping updates from each incoming
                    // frame.
                    returnValue.GuardE3_Id = _sourceAddress;
                }

                // Bytes 5 to 7 become the numeric ID through ConvertTo3_5Digit.
                returnValue.ID = ConvertTo3_5Digit(data.Skip(5).Take(3).ToArray());

                // RawData keeps the eight bytes as text in the system default encoding.
                returnValue.RawData = Encoding.Default.GetString(data);
                return returnValue;
            }
            catch (Exception ex)
            {
                // Decode failures are logged with the bytes in hex and rethrown as
                // InvalidRecordException.
                var hexString = string.Empty;
                if (data != null && data.Length != 0)
                {
                    var stringBytes = data.Select(b => b.ToString("X2")).ToArray();
                    hexString = string.Join(" ", stringBytes);
                    BadRecordsBytesString = hexString;
                }

                Logger.Log(TraceEventType.Error, ex.Message + "\r\n" + "*** Data bytes : " + hexString);
                throw new InvalidRecordException("ProccessRecordData : Invalid Received Packet");
            }
        }
        /// <summary>
        /// Decodes the same way as ProccessRecordData, copying the time and ID bytes with
        /// Array.Copy.
        /// </summary>
        protected virtual ClockRecord ProccessRecordDataMain(byte[] data)
        {
            try
            {
                BadRecordsBytesString = string.Empty;
                var returnValue = new ClockRecord();
                var bufferDateTime = new byte[4];
                Array.Copy(data, bufferDateTime, 4);
                returnValue.DateTime = ByteToDateTimeForRecord(bufferDateTime);

                if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
                {
                    returnValue.GuardE3_FingerPrintId = 0;
                    var finger_id = Convert.ToString(data[4], 2).PadLeft(8, '0');
                    if (!finger_id.Equals("11111111"))
                    {
                        var finger_idByte = GetBytes(finger_id.Substring(0, 7).PadLeft(8, '0'));
                        returnValue.GuardE3_FingerPrintId = Convert.ToInt64(finger_idByte[0].ToString(), 10);
                    }

                    returnValue.GuardE3_Id = _sourceAddress;
                }

                var edata = new byte[3];
                Array.Copy(data, 5, edata, 0, 3);
                returnValue.ID = ConvertTo3_5Digit(edata);

                returnValue.RawData = Encoding.Default.GetString(data);
                return returnValue;
            }
            catch (Exception ex)
            {
                var hexString = string.Empty;
                if (data != null && data.Length != 0)
                {
                    var stringBytes = data.Select(b => b.ToString("X2")).ToArray();
                    hexString = string.Join(" ", stringBytes);
                    BadRecordsBytesString = hexString;
                }

                Logger.Log(TraceEventType.Error, ex.Message + "\r\n" + "*** Data bytes : " + hexString);
                throw new InvalidRecordException("ProccessRecordData : Invalid Received Packet");
            }
        }

        /// <summary>
        /// Decodes like ProccessRecordData but leaves GuardE3_Id and BadRecordsBytesString
        /// untouched and logs only the message on failure.
        /// </summary>
        public ClockRecord ProccessRecordAutoData(byte[] data)
        {
            try
            {
                var returnValue = new ClockRecord();
                var bufferDateTime = new byte[4];
                Array.Copy(data, bufferDateTime, 4);
                returnValue.DateTime = ByteToDateTimeForRecord(bufferDateTime);

                if (Helper.AllTrim(DevModel.ToLower()).Contains("guarde3"))
                {
                    returnValue.GuardE3_FingerPrintId = 0;
                    var finger_id = Convert.ToString(data[4], 2).PadLeft(8, '0');
                    if (!finger_id.Equals("11111111"))
                    {
                        var finger_idByte = GetBytes(finger_id.Substring(0, 7).PadLeft(8, '0'));
                        returnValue.GuardE3_FingerPrintId = Convert.ToInt64(finger_idByte[0].ToString(), 10);
                    }
                }


                var edata = new byte[3];
                Array.Copy(data, 5, edata, 0, 3);

                returnValue.ID = ConvertTo3_5Digit(edata);
                returnValue.RawData = Encoding.Default.GetString(data);
                return returnValue;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw new InvalidRecordException("ProccessRecordData : Invalid Received Packet");
            }
        }


        private static byte[] GetBytes(string bitString)
        {
            // Splits the bit string into 8-bit groups and reverses their order: "0000000100000010"
            // gives {2, 1}; bits beyond a multiple of eight are ignored.
            var retval = Enumerable.Range(0, bitString.Length / 8).Select(pos => Convert.ToByte(bitString.Substring(pos * 8, 8), 2))
                .ToArray();
            var list = new List<byte>();
            for (var i = retval.Length - 1; i >= 0; i--)
            {
                list.Add(retval[i]);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Passes a frame that already starts and ends with 0x7E unchanged; otherwise wraps the
        /// payload with the source and destination addresses.
        /// </summary>
        private byte[] EncodePacketMain(byte[] command)
        {
            if (command[0] == 0x7e && command[command.Length - 1] == 0x7e)
                return command;
            var clientPacket = new HdlcPacket(command,
                Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                Convert.ToByte(_destinationAddress));
            return clientPacket.GetHdlcBytes();
        }
        private byte[] EncodePacket(byte[] command)
        {
            try
            {
                // Input that already begins and ends with 0x7E is taken as a finished frame and
                // sent as it is.
                if (command.Length > 1 && command[0] == 0x7e && command[command.Length - 1] == 0x7e)
                    return command;

                // Otherwise the payload is wrapped with the source address (the current one while
                // online dumping, the constructor's otherwise) and the destination; Convert.ToByte
                // throws for addresses above 255.
                var clientPacket = new HdlcPacket(
                    command,
                    Convert.ToByte(IsOnlineDumping ? _sourceAddress : _originalSourceAddress),
                    Convert.ToByte(_destinationAddress));

                return clientPacket.GetHdlcBytes();
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception in EncodePacket: " + ex.Message);
                throw;
            }
        }
        private void ProcessRecievedData()
        {
            try
            {
                // E3 only: with one delimiter or none there is no complete frame, and the buffer
                // is zero-filled.
                if (IsGuardE3)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0)
                        return;
                    int count = 0;
                    foreach (var byt in _recievedBytesStorage)
                    {
                        if (byt == 0x7e) count++;
                    }

                    if (count <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }

                var completeIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e)
                        completeIndexes.Add(i);
                }

                // Each pass cuts the bytes from the first to the second listed delimiter
                // inclusive, queues them and clears _recievebyteFlag.
                while (completeIndexes.Count > 1)
                {
                    var start = completeIndexes[0];
                    var end = completeIndexes[1];
                    var length = end - start + 1;
                    var temp = new byte[length];
                    Buffer.BlockCopy(_recievedBytesStorage, start, temp, 0, length);

                    _recieveDataList.Add(temp);
                    _recievebyteFlag = false;

                    // The buffer is rebuilt from the bytes before the frame and the bytes after
                    // it.
                    var part1Length = start;
                    var part2Length = _recievedBytesStorage.Length - end - 1;

                    var newStorage = new byte[part1Length + part2Length];

                    if (part1Length > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, 0, newStorage, 0, part1Length);
                    }

                    if (part2Length > 0)
                    {
                        Buffer.BlockCopy(_recievedBytesStorage, end + 1, newStorage, part1Length, part2Length);
                    }

                    _recievedBytesStorage = newStorage;
                    completeIndexes.RemoveAt(0);
                    completeIndexes.RemoveAt(0);

                    // Later delimiter positions move left by the removed length: 7E A B 7E 7E C 7E
                    // has delimiters 0, 3, 4, 6; cutting 0..3 removes 4 bytes, so 4 and 6 become 0
                    // and 2 and the next frame is 7E C 7E.
                    for (int i = 0; i < completeIndexes.Count; i++)
                    {
                        completeIndexes[i] -= length;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are rethrown as a plain Exception with the message only, and the
                // data-received handler catches it.
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Cuts frames between the first two listed delimiters into the queue, rebuilding the
        /// buffer from the parts before and after each frame; in E3 mode a buffer with one
        /// delimiter or none is zero-filled.
        /// </summary>
        private void ProcessRecievedDataMain()
        {
            try
            {
                if (IsGuardE3)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0)
                        return;
                    if (_recievedBytesStorage.Count(n => n == 0x7e) <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }
                }

                var completeIndexes = new List<int>();
                for (var i = 0; i < _recievedBytesStorage.Length; i++)
                {
                    if (_recievedBytesStorage[i] == 0x7e)
                        completeIndexes.Add(i);
                }

                while (completeIndexes.Count > 1)
                {
                    var temp = new byte[completeIndexes[1] - completeIndexes[0] + 1];
                    Array.Copy(_recievedBytesStorage, completeIndexes[0], temp, 0,
                        completeIndexes[1] - completeIndexes[0] + 1);

                    _recieveDataList.Add(temp);
                    _recievebyteFlag = false;

                    var part1 = new byte[] { };
                    var part2 = new byte[] { };

                    if (completeIndexes[0] > 0)
                    {
                        part1 = new byte[completeIndexes[0]];
                        Array.Copy(_recievedBytesStorage, 0, part1, 0, part1.Length);
                    }

                    if (completeIndexes[1] < _recievedBytesStorage.Length - 1)
                    {
                        part2 = new byte[_recievedBytesStorage.Length - 1 - completeIndexes[1]];
                        Array.Copy(_recievedBytesStorage, completeIndexes[1] + 1, part2, 0, part2.Length);
                    }

                    _recievedBytesStorage = new byte[0];
                    if (part1.Length != 0) Array.Resize(ref _recievedBytesStorage, part1.Length);
                    if (part2.Length != 0)
                    {
                        var tempPos = _recievedBytesStorage.Length;
                        Array.Resize(ref _recievedBytesStorage, tempPos + part2.Length);
                        Array.Copy(part2, 0, _recievedBytesStorage, tempPos, part2.Length);
                    }

                    completeIndexes.RemoveAt(0);
                    completeIndexes.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        private void ClearReceivedBytesStorage()
        {
            // Zero-fills without shrinking; the leading 0x00 then marks the buffer stale for
            // ProcessSerialData.
            Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
        }

        /// <summary>
        /// A 0x7E at i opens a frame when byte i+2 is 0 or byte i+1 is the escape 0x7D, and byte
        /// i+3 is 0 or byte i+2 is 0x5E or 0x5D: 7E 05 00 00 passes with address 5, 7E 7D 5E 00
        /// with an escaped address, and 7E 05 01 00 fails.
        /// </summary>
        private bool IsValid7EHeader(int i)
        {
            if (i + 3 <= _recievedBytesStorage.Length)
            {
                if (_recievedBytesStorage[i + 2] == 0 || _recievedBytesStorage[i + 1] == 0x7D)
                    return _recievedBytesStorage[i + 3] == 0 || ((_recievedBytesStorage[i + 2] == 0x5E) ||
                                                                 (_recievedBytesStorage[i + 2] == 0x5D));
            }

            return false;
        }

        /// <summary>
        /// Reads the address after the 0x7E; the HDLC escape 7D 5E stands for 0x7E and 7D 5D for
        /// 0x7D, and offset grows by 1 so later fields are read one byte further on.
        /// </summary>
        private int GetGuardId(int i, ref int offset)
        {
            if (i + 1 <= _recievedBytesStorage.Length)
            {
                if (_recievedBytesStorage[i + 1] == 0x7D &&
                    (_recievedBytesStorage[i + 2] == 0x5E || _recievedBytesStorage[i + 2] == 0x5D))
                {
                    offset += 1;
                    return _recievedBytesStorage[i + 2] == 0x5E ? 0x7E : 0x7D;
                }

                return _recievedBytesStorage[i + 1];
            }

            return 0;
        }

        /// <summary>
        /// The payload size is the little-endian 16-bit value at i+4 and i+5 shifted by offset:
        /// 0x10 0x00 gives 16, two events; a size that is not a multiple of 8, such as 12, gives
        /// -1.
        /// </summary>
        private int GetDataSize(int i, int offset)
        {
            if (i + 4 <= _recievedBytesStorage.Length)
            {
                var dataSize = (_recievedBytesStorage[i + 5 + offset] << 8) | _recievedBytesStorage[i + 4 + offset];
                if (dataSize % 8 != 0)
                    return -1; // Bad packet data size
                return dataSize;
            }

            return -1;
        }

        /// <summary>
        /// True when the buffer holds at least 6 + dataSize + 2 + 1 bytes, e.g. 25 for a 16-byte
        /// payload; only then is the CRC checked.
        /// </summary>
        private bool IsPacketSizeValid(int i, int dataSize)
        {
            return (6 + dataSize + 2 + 1) <= _recievedBytesStorage.Length;
        }

        /// <summary>
        /// Writes the whole buffer as hex to the log file.
        /// </summary>
        private void LogBadPacketDataSize()
        {
            var stringBytes = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
            Logger.LogIntoFile(TraceEventType.Information, "Bad packet data size " + Environment.NewLine +
                                                           string.Join(" ", stringBytes));
        }

        private void LogBadPacketCrc()
        {
            var stringBytes = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
            Logger.LogIntoFile(TraceEventType.Information, "Bad packet crc " + Environment.NewLine +
                                                           string.Join(" ", stringBytes));
        }

        /// <summary>
        /// Opening and closing delimiters come in pairs, so at least two and an even count are
        /// required.
        /// </summary>
        private bool AreSevenEIndexesValid(List<int> sevenEIndexes)
        {
            return sevenEIndexes.Count > 1 && sevenEIndexes.Count % 2 == 0;
        }

        /// <summary>
        /// Cuts each opening and closing pair out of the buffer into the queue.
        /// </summary>
        private void ProcessPackets(List<int> sevenEIndexes)
        {
            try
            {
                while (sevenEIndexes.Count > 1)
                {
                    var packetLength = sevenEIndexes[1] - sevenEIndexes[0] + 1;
                    var temp = new byte[packetLength];
                    Array.Copy(_recievedBytesStorage, sevenEIndexes[0], temp, 0, packetLength);

                    _recieveDataList.Add(temp);
                    _recievebyteFlag = false;

                    RemoveCompletedPacketFromReceivedBytesStorage(sevenEIndexes);
                    // The next pair is rebased so its opening index is 0 and its closing index
                    // keeps its distance from the opening, e.g. 10 and 25 become 0 and 15; this
                    // matches the rebuilt buffer when the next frame began right after the removed
                    // one and nothing came before it.
                    if (sevenEIndexes.Count > 2)
                    {
                        var oldStartIndex = sevenEIndexes[0 + 2];
                        sevenEIndexes[0 + 2] = 0;
                        sevenEIndexes[0 + 3] -= oldStartIndex;
                    }

                    sevenEIndexes.RemoveAt(0);
                    sevenEIndexes.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged.
                Logger.Log(TraceEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Keeps the bytes before the frame and after it: 5 bytes before and 3 after leave an
        /// 8-byte buffer.
        /// </summary>
        private void RemoveCompletedPacketFromReceivedBytesStorage(List<int> sevenEIndexes)
        {
            var part1 = sevenEIndexes[0] > 0 ? _recievedBytesStorage.Take(sevenEIndexes[0]).ToArray() : new byte[0];
            var part2 = sevenEIndexes[1] < _recievedBytesStorage.Length - 1
                ? _recievedBytesStorage.Skip(sevenEIndexes[1] + 1).ToArray()
                : new byte[0];
            _recievedBytesStorage = part1.Concat(part2).ToArray();
        }
       


        private void ProcessRecievedOnlineData()
        {
            if (!IsGuardE3)
                return;

            try
            {
                // Same lock as HdlcGetRecord, so online frame extraction and record requests never
                // overlap.
                lock (_getPacketLock)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0)
                        return;

                    // One delimiter or none cannot bound a frame, so the buffer is zero-filled.
                    if (_recievedBytesStorage.Count(n => n == 0x7e) <= 1)
                    {
                        ClearReceivedBytesStorage();
                        return;
                    }

                    // When fewer than three bytes follow the first 0x7E, the header fields cannot
                    // be read and the buffer is zero-filled.
                    if (Array.IndexOf(_recievedBytesStorage, (byte)0x7e) + 3 > _recievedBytesStorage.Length)
                    {
                        ClearReceivedBytesStorage();
                        return;
                    }

                    var sevenEIndexes = new List<int>();
                    var isValidHeader = false;
                    for (var i = 0; i < _recievedBytesStorage.Length; i++)
                    {
                        if (_recievedBytesStorage[i] == 0x7e)
                        {
                            // A header-like 0x7E opens a frame and its address becomes
                            // _sourceAddress, which records decoded afterwards carry as
                            // GuardE3_Id.
                            if (IsValid7EHeader(i))
                            {
                                sevenEIndexes.Add(i);
                                isValidHeader = true;

                                var offsetZero = 0;
                                _sourceAddress = GetGuardId(i, ref offsetZero);

                                var dataSize = GetDataSize(i, offsetZero);
                                // A size that is not a multiple of 8 zero-fills the buffer, and
                                // the scan goes on over the zeros.
                                if (dataSize == -1)
                                {
                                    LogBadPacketDataSize();
                                    ClearReceivedBytesStorage();
                                }
                                else if (IsPacketSizeValid(i, dataSize) &&
                                         !HdlcPacket.GetPacketCrcIsValid(
                                             HdlcPacket.HdlcToBytes(_recievedBytesStorage, i,
                                                 _recievedBytesStorage.Length - i)))
                                {
                                    // A complete frame with a bad CRC also zero-fills the buffer.
                                    LogBadPacketCrc();
                                    ClearReceivedBytesStorage();
                                }
                            }  
                            else if (isValidHeader)
                            {
                                // The next 0x7E that is not header-like closes the open frame.
                                sevenEIndexes.Add(i);
                                isValidHeader = false;
                            }
                        }
                        
                    }

                    // An even, non-zero number of delimiters is cut into queued frames; otherwise
                    // the whole buffer is zero-filled.
                    if (AreSevenEIndexesValid(sevenEIndexes))
                    {
                        ProcessPackets(sevenEIndexes);
                    }
                    else
                    {
                        ClearReceivedBytesStorage();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
            }
        }
        /// <summary>
        /// Same header test, address capture, size and CRC checks and pairwise cutting as
        /// ProcessRecievedOnlineData, written inline; a bad size moves on to the next byte with
        /// continue.
        /// </summary>
        private void ProcessRecievedOnlineDataMain()
        {
            if (!this.IsGuardE3)
                return;

            try
            {
                lock (_getPacketLock)
                {
                    if (_recievedBytesStorage == null || _recievedBytesStorage.Length == 0)
                        return;

                    if (_recievedBytesStorage.Count(n => n == 0x7e) <= 1)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }

                    if (Array.IndexOf(_recievedBytesStorage, (byte)0x7e) + 3 > _recievedBytesStorage.Length)
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                        return;
                    }

                    var sevenEIndexes = new List<int>();
                    var sevenEInStarts = false;
                    for (var i = 0; i < _recievedBytesStorage.Length; i++)
                    {
                        if (_recievedBytesStorage[i] == 0x7e)
                        {
                            if (i + 3 <= _recievedBytesStorage.Length &&
                                (_recievedBytesStorage[i + 2] == 0 ||
                                 _recievedBytesStorage[i + 1] == 0x7D) &&
                                (_recievedBytesStorage[i + 3] == 0 || (_recievedBytesStorage[i + 2] == 0x5E ||
                                                                       _recievedBytesStorage[i + 2] == 0x5D)))
                            {
                                sevenEIndexes.Add(i);
                                sevenEInStarts = true;
                                var offsetZero = 0;
                                if (i + 1 <= _recievedBytesStorage.Length)
                                {
                                    if (_recievedBytesStorage[i + 1] == 0x7D &&
                                        (_recievedBytesStorage[i + 2] == 0x5E ||
                                         _recievedBytesStorage[i + 2] == 0x5D))
                                    {
                                        if (_recievedBytesStorage[i + 2] == 0x5E)
                                            _sourceAddress = 0x7E;
                                        else if (_recievedBytesStorage[i + 2] == 0x5D)
                                            _sourceAddress = 0x7D;
                                        offsetZero++;
                                    }
                                    else
                                        _sourceAddress = _recievedBytesStorage[i + 1];
                                }

                                var dataSize = 0;
                                if (i + 4 <= _recievedBytesStorage.Length)
                                {
                                    dataSize = (_recievedBytesStorage[i + 5 + offsetZero] << 8) |
                                               _recievedBytesStorage[i + 4 + offsetZero];
                                    if (dataSize % 8 != 0)
                                    {
                                        var stringBytes = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
                                        Logger.LogIntoFile(TraceEventType.Information, "Bad packet data size  " + Environment.NewLine +
                                                                                       string.Join(" ", stringBytes));
                                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                                        continue; //Bad packet data size 
                                    }
                                }

                                if ((6 + dataSize + 2 + 1) <= _recievedBytesStorage.Length)
                                {
                                    if (!HdlcPacket.GetPacketCrcIsValid(
                                            HdlcPacket.HdlcToBytes(_recievedBytesStorage, i,
                                                _recievedBytesStorage.Length - i)))
                                    {
                                        var stringBytes = _recievedBytesStorage.Select(b => b.ToString("X2")).ToArray();
                                        Logger.LogIntoFile(TraceEventType.Information, "Bad packet crc " + Environment.NewLine +
                                                                                       string.Join(" ", stringBytes));
                                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                                    }
                                }
                            }
                            else if (sevenEInStarts)
                            {
                                sevenEIndexes.Add(i);
                                sevenEInStarts = false;
                            }
                        }
                    }

                    if (sevenEIndexes.Count > 1 && sevenEIndexes.Count % 2 == 0)
                    {
                        while (sevenEIndexes.Count > 1)
                        {
                            var temp = new byte[sevenEIndexes[1] - sevenEIndexes[0] + 1];
                            Array.Copy(_recievedBytesStorage, sevenEIndexes[0], temp, 0,
                                sevenEIndexes[1] - sevenEIndexes[0] + 1);

                            _recieveDataList.Add(temp);
                            _recievebyteFlag = false;

                            var part1 = new byte[] { };
                            var part2 = new byte[] { };

                            if (sevenEIndexes[0] > 0)
                            {
                                part1 = new byte[sevenEIndexes[0]];
                                Array.Copy(_recievedBytesStorage, 0, part1, 0, part1.Length);
                            }

                            if (sevenEIndexes[1] < _recievedBytesStorage.Length - 1)
                            {
                                part2 = new byte[_recievedBytesStorage.Length - 1 - sevenEIndexes[1]];
                                Array.Copy(_recievedBytesStorage, sevenEIndexes[1] + 1, part2, 0, part2.Length);
                            }

                            _recievedBytesStorage = new byte[0];
                            if (part1.Length != 0) Array.Resize(ref _recievedBytesStorage, part1.Length);
                            if (part2.Length != 0)
                            {
                                int tempIndex = _recievedBytesStorage.Length;
                                Array.Resize(ref _recievedBytesStorage, tempIndex + part2.Length);
                                Array.Copy(part2, 0, _recievedBytesStorage, tempIndex, part2.Length);
                            }

                            if (sevenEIndexes.Count > 2)
                            {
                                var startIndex = 0;
                                var tempOldStartIndex = sevenEIndexes[startIndex + 2];
                                var tempEndIndex = sevenEIndexes[startIndex + 3];
                                sevenEIndexes[startIndex + 2] = 0;
                                sevenEIndexes[startIndex + 3] = tempEndIndex - tempOldStartIndex;
                            }

                            sevenEIndexes.RemoveAt(0);
                            sevenEIndexes.RemoveAt(0);
                        }
                    }
                    else
                    {
                        Array.Clear(_recievedBytesStorage, 0, _recievedBytesStorage.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
        }

        private int GetIndexesAndCountOfRecords(DateTime fromDate, DateTime toDate,
            out List<int> indexIntervalList)
        {
            try
            {
                // GetLog refreshes WriteIndex, which is used as the end when toDate is not found.
                indexIntervalList = new List<int>();
                GetLog();
                var tempStart = SearchEvent(fromDate);
                // fromDate not found gives an empty list and 0.
                if (tempStart == -1)
                    return 0;
                var tempEnd = SearchEvent(toDate);
                if (tempEnd == -1)
                    tempEnd = WriteIndex;

                // Plain range: start and end with count end - start, e.g. 100 and 250 give 150.
                if (tempEnd > tempStart)
                {
                    indexIntervalList.Add(tempStart);
                    indexIntervalList.Add(tempEnd);
                    return indexIntervalList[1] - indexIntervalList[0];
                }

                // End before start means the ring wrapped: start to MaxPointer, then 0 to end,
                // e.g. start 58800 and end 50 give 79 + 50 = 129.
                if (tempEnd < tempStart)
                {
                    indexIntervalList.Add(tempStart);
                    indexIntervalList.Add(MaxPointer);
                    indexIntervalList.Add(0);
                    indexIntervalList.Add(tempEnd);
                    return indexIntervalList[3] - indexIntervalList[2] + (indexIntervalList[1] - indexIntervalList[0]);
                }

                // Equal indexes give 0 and an empty list.
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Counts like GetIndexesAndCountOfRecords but goes on when fromDate is not found, so a
        /// start of -1 takes part in the comparisons, e.g. -1 and end 40 give 41.
        /// </summary>
        private int GetCountOfRecords(DateTime fromDate, DateTime toDate)
        {
            try
            {
                var indexIntervalList = new List<int>();
                GetLog();
                var tempStart = SearchEvent(fromDate);
                var tempEnd = SearchEvent(toDate);
                if (tempEnd == -1)
                    tempEnd = WriteIndex;

                if (tempEnd > tempStart)
                {
                    indexIntervalList.Add(tempStart);
                    indexIntervalList.Add(tempEnd);
                    return indexIntervalList[1] - indexIntervalList[0];
                }

                if (tempEnd < tempStart)
                {
                    indexIntervalList.Add(tempStart);
                    indexIntervalList.Add(MaxPointer);
                    indexIntervalList.Add(0);
                    indexIntervalList.Add(tempEnd);
                    return indexIntervalList[3] - indexIntervalList[2] + (indexIntervalList[1] - indexIntervalList[0]);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw;
            }
        }

        private byte[] ConvertHexStringToByteArray(string hexString)
        {
            // Spaces are removed and each pair of characters becomes one byte: "0a ff" gives
            // {0x0A, 0xFF}; a trailing odd character is ignored.
            hexString = hexString.Replace(" ", "");
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        #endregion

        #region Public - Methods

        /// <summary>
        /// Wraps Parse: any exception is logged and reported as false with a null packet.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Parses byte array to HdlcPacket object
        /// </summary>
        /// <param name="buffer">Byte array of HDLC packet</param>
        /// <param name="offset">Start byte index</param>
        /// <param name="count">Number of valid bytes in the poserial array</param>
        /// <returns></returns>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            // The frame is converted by HdlcPacket.HdlcToBytes, and the length rule requires
            // exactly 7 bytes around the payload, so a 16-byte payload needs 23 bytes.
            var tempBuffer = HdlcPacket.HdlcToBytes(buffer, offset, count);
            var hdlcPacket = new HdlcPacket(tempBuffer);

            if (tempBuffer.Length - 7 !=
                hdlcPacket.DataLength) // on some reasons the device sends additional non used data with invalid count of bytes size that are not uses in protocol
            {
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " +
                                                       Encoding.GetEncoding(1252).GetString(buffer));
            }

            // A matching length is not enough; the CRC must also verify.
            if (!HdlcPacket.GetPacketCrcIsValid(tempBuffer))
            {
                throw new InvalidDataInRecordException("invalid packet crc : " +
                                                       Encoding.GetEncoding(1252).GetString(buffer));
            }

            
            return hdlcPacket;
        }

        /// <summary>
        /// Checks to see if packet crc is valids
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="crcLow"></param>
        /// <param name="crcHigh"></param>
        /// <returns></returns>
        private static bool PacketCrcIsValid(IList<byte> buffer, out byte crcLow, out byte crcHigh)
        {
            // Computes the CRC over all but the last two bytes and hands its high and low bytes
            // out through the out parameters.
            var crc = CreateCrc16(buffer, 0, buffer.Count - 2);
            crcHigh = (byte)((crc >> 8) & 0xFF);
            crcLow = (byte)(crc & 0xFF);

            var high = buffer[buffer.Count - 2];
            var low = buffer[buffer.Count - 1];

            return true;
        }

        /// <summary>
        /// Creates crc 16
        /// </summary>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">count</param>
        /// <returns>System.UInt16.</returns>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            // Reflected CRC-16 with start value 0xFFFF and polynomial 0xA001, the Modbus form;
            // count serves as the end index, so bytes from offset to count - 1 are covered.
            var crcReg = (ushort)0xFFFF;
            for (var index = offset; index < count; index++)
            {
                crcReg ^= buffer[index];
                for (var i = 0; i < 8; i++)
                {
                    var tmp = crcReg;
                    crcReg >>= 1;
                    // For each bit: shift right, and XOR with 0xA001 when the bit shifted out was
                    // 1.
                    if ((tmp & 0x0001) != 0)
                        crcReg ^= 0xA001;
                }
            }

            return crcReg;
        }

        /// <summary>
        /// converts date to bytes
        /// </summary>
        /// <param name="value">Date</param>
        /// <returns></returns>
        public byte[] DateTimeToBytesGuardE2(DateTime value)
        {

            // The year is split through its hex text: hex 7E8 gives low byte 0xE8 and high byte
            // 0x07; month, day, hour, minute and second follow as single bytes.
            string yearString = value.Year.ToString("X");
            string yearStringLSB = yearString.Substring(yearString.Length - 2, 2);
            string yearStringMSB = yearString.Substring(0, yearString.Length - 2);
            return new[]
            {
                (byte)Convert.ToInt32(yearStringLSB, 16),
                (byte)Convert.ToInt32(yearStringMSB, 16),
                Convert.ToByte(value.Month),
                Convert.ToByte(value.Day),
                Convert.ToByte(value.Hour),
                Convert.ToByte(value.Minute),
                Convert.ToByte(value.Second),
            };
        }
        /// <summary>
        /// Converts bytes to DateTime
        /// </summary>
        /// <param name="sencondsBytes"></param>
        /// <returns></returns>
        private DateTime ByteToDateTimeForRecord(byte[] sencondsBytes)
        {
            // The four bytes are read as a big-endian hex number of seconds: 00 00 0E 10 is 3600
            // seconds after the epoch, in UTC.
            var hextTotalSeconds = long.Parse(BytesToNumber(sencondsBytes), NumberStyles.HexNumber);
            return FromUnixTime(Convert.ToInt64(hextTotalSeconds));
        }

        /// <summary>
        /// Builds the hex text with data[0] first: {0x12, 0x34, 0x56, 0x78} gives "12345678"; only
        /// the first four bytes are used.
        /// </summary>
        private static string BytesToNumber(byte[] data)
        {
            var value = string.Empty;
            value = data[3].ToString("X2") + value;
            value = data[2].ToString("X2") + value;
            value = data[1].ToString("X2") + value;
            value = data[0].ToString("X2") + value;
            return value;
        }

        /// <summary>
        /// Converts Unix to date time
        /// </summary>
        /// <param name="unixTime"></param>
        /// <returns></returns>
        private DateTime FromUnixTime(long unixTime)
        {
            // The result has DateTimeKind.Utc, and no local conversion is applied.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// converts to Guard_id and Event_id packege to a 3.5 digit string
        /// </summary>
        private long ConvertTo3_5Digit(byte[] input)
        {
            // Each byte becomes two hex digits: input[0] gives the prefix digits and input[1] and
            // input[2] four more.
            var strTemp1 = input[0].ToString("X");

            if (strTemp1.Length < 2)
            {
                strTemp1 = "0" + strTemp1;
            }

            var strTemp1sub = strTemp1;

            strTemp1 = input[1].ToString("X");

            if (strTemp1.Length < 2)
            {
                strTemp1 = "0" + strTemp1;
            }

            var strTemp2 = strTemp1;

            strTemp1 = input[2].ToString("X");

            if (strTemp1.Length < 2)
            {
                strTemp1 = "0" + strTemp1;
            }

            var byteSum = strTemp2 + strTemp1;

            // Each hex digit is turned into 4 bits and bit-reversed.
            var binaryValue = HexToBinary(strTemp1sub[0].ToString());
            binaryValue = ReverseString(binaryValue);
            var strTemp1sub1Bin = HexToBinary(strTemp1sub[1].ToString());
            strTemp1sub1Bin = ReverseString(strTemp1sub1Bin);
            var byteSum0Bin = HexToBinary(byteSum[0].ToString());
            byteSum0Bin = ReverseString(byteSum0Bin);
            var byteSum1Bin = HexToBinary(byteSum[1].ToString());
            byteSum1Bin = ReverseString(byteSum1Bin);
            var byteSum2Bin = HexToBinary(byteSum[2].ToString());
            byteSum2Bin = ReverseString(byteSum2Bin);
            var byteSum3Bin = HexToBinary(byteSum[3].ToString());
            byteSum3Bin = ReverseString(byteSum3Bin);

            // Prefix is input[0] with each nibble bit-reversed, in decimal; the rest is the 16
            // nibble-reversed bits of input[1..2] in decimal, padded to 5 digits. {0x12, 0x34,
            // 0x56} gives 1000 0100 = 132 and 1100 0010 1010 0110 = 49830, so 13249830.
            var returnedBin = Convert.ToInt32(binaryValue + strTemp1sub1Bin, 2).ToString();
            var returnedValue = Convert.ToInt32(byteSum0Bin + byteSum1Bin + byteSum2Bin + byteSum3Bin, 2).ToString()
                .PadLeft(5, '0');

            return Convert.ToInt64(returnedBin + returnedValue);
        }

        /// <summary>
        /// Converts hex to binary
        /// </summary>
        /// <param name="hexValue"></param>
        /// <returns></returns>
        private static string HexToBinary(string hexValue)
        {
            // Parses one hex digit and writes its low byte in binary, padded to 4 digits: "3"
            // gives "0011" and "A" gives "1010".
            var bArray =
                BitConverter.GetBytes(ulong.Parse(hexValue, NumberStyles.HexNumber));
            var returnedString = string.Empty;
            returnedString += Convert.ToString(bArray[0], 2);
            var zeroAdd = string.Empty;

            if (returnedString.Length < 4)
            {
                for (var i = 0; i < 4 - returnedString.Length; i++)
                    zeroAdd += "0";
            }

            returnedString = zeroAdd + returnedString;

            return returnedString;
        }

        private string ReverseString(string input)
        {
            // Pads to 4 digits, then reverses: "0011" gives "1100".
            var padding = string.Empty;

            if (input.Length < 4)
            {
                for (var i = 0; i < 4 - input.Length; i++)
                    padding += "0";

                input = padding + input;
            }

            var tempResult = string.Empty;
            for (var i = input.Length - 1; i > -1; i--)
            {
                tempResult += input[i];
            }

            return tempResult;
        }

        private int GetValidBatteryPowerValidPercentage(byte percent)
        {
            // Exact match against the six reported levels, so in-between values are rejected.
            if (new byte[] { 5, 20, 40, 60, 80, 100 }.Any(n => n == percent))
            {
                return percent;
            }
            else
            {
                return -1;
            }
        }

        private HdlcGaudE3Results FindEnumValue(byte valueToFind)
        {
            // Get all the names of the Enum
            var enumNames = System.Enum.GetNames(typeof(HdlcGaudE3Results)); 

            // Find the enum name that matches the provided value
            bool validValue = enumNames.Any(enumName => enumName.Equals(((HdlcGaudE3Results)valueToFind).ToString(), StringComparison.OrdinalIgnoreCase));

            // Casting a byte with no named member makes ToString return the number, which matches
            // no name, so undefined codes give UnDefinedError.
            if (validValue)
            {
                return (HdlcGaudE3Results)valueToFind; // Return the validated enum value
            }

           return HdlcGaudE3Results.UnDefinedError;
        }
        #endregion

        #region Event-Handling
        /// <summary>
        /// Event Arguments for local public event in Serial port class
        /// </summary>
        public class ResponseReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Data which should be accessible
            /// </summary>
            public byte[] Data { get; private set; }

            /// <summary>
            /// Construct Object
            /// </summary>
            /// <param name="data"></param>
            public ResponseReceivedEventArgs(byte[] data)
            {
                this.Data = data;
            }
        }
        #endregion

        #region enums
        /// <summary>
        /// Names for decoded event kinds; the numbers here are not the device codes, which
        /// GetEventType maps case by case.
        /// </summary>
        private enum GuardE2EventType
        {
            Record = 0x00,
            ConnectToPc = 0x01,
            LowBatteryAlarm = 0x02,
            ClickWithoutValidTag = 0x03,
            UnlockMemory = 0x04,
            Invalid = 5,
            Empty = 6,
            Impact = 7,
        }
        #endregion
    }
}
