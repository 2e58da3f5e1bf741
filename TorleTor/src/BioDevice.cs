/*
 * Drives a BSSDK-based attendance device. Connect initializes the SDK and opens a socket into
 * _handle. Most public methods first return a neutral value when client mode is not ready or a
 * stop is in progress, and otherwise call Connect when needed. Log retrieval runs IsEmpty → GetLog
 * → ReadLog: all device log entries are copied into unmanaged memory, selected event types become
 * FaceIdRecord objects, and unseen ones are queued in newRecords. Callers then alternate GetRecord
 * and NextRecord. recordLogs holds the identities of records already seen, seeded by
 * SetAllRecordsBuffer, so re-reads skip duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TorleTor
{
    public class BioDevice : Device
    {
        /// <summary>
        /// Serializes Connect so SDK initialization and socket opening for one instance never
        /// interleave.
        /// </summary>
        private readonly object _connectLock;
        /// <summary>
        /// Filled by BS_OpenInternalUDP and then BS_OpenSocket in Connect, and passed to every
        /// per-device SDK call; it is reset to 0 only when BS_CloseConnection returns 0.
        /// </summary>
        private int _handle;
        /// <summary>
        /// Set when Connect fails or Disconnect begins. While it is true, most operations return
        /// empty string, false or true (IsEmpty) instead of calling the SDK.
        /// </summary>
        private bool _isStopping;
        /// <summary>
        /// Sent through BS_SetDeviceID and used as the default target of the UDP config calls;
        /// ReadSysInfo overwrites it with the ID reported by a BioStation.
        /// </summary>
        private uint _deviceId;
        private bool _connected;
        private bool _connectedClientMode;
        /// <summary>
        /// Lets the close sequence in Disconnect run once; it stays true until the property is
        /// reset from outside.
        /// </summary>
        private bool _disConnected;
        /// <summary>
        /// In client mode, every method that tests it returns early while it is false; Disconnect
        /// clears it.
        /// </summary>
        private bool _isReadyToWorkClientMode;
        private bool _isClientMode;

        public enum BioDeviceType
        {
            BioStation = 0,
            BioLiteNet = 1,
        }
        /// <summary>
        /// Bio device type
        /// </summary>
        public BioDeviceType BioType { get; set; }
        /// <summary>
        /// Cached by ReadSysInfo; while it is empty, GetModel triggers another read.
        /// </summary>
        private string _model = "";
        private string _firmwareVer = "";
        /// <summary>
        /// Pending records: GetRecord peeks at index 0 and NextRecord removes it.
        /// </summary>
        List<ClockRecord> newRecords = new List<ClockRecord>();
        /// <summary>
        /// Identities of the form "ID-yy/MM/dd HH:mm:ss" for records already seen, so at most one
        /// record per user per second is queued.
        /// </summary>
        List<string> recordLogs = new List<string>();
        private bool _automaticDeleteRecords = true;
        public bool AutomaticDeleteRecords
        {
            get { return _automaticDeleteRecords; }
            set { _automaticDeleteRecords = value; }
        }

        /// <summary>
        /// Total entries fetched by the last ReadLog, of every event type; IsEmpty passes it to
        /// DeleteRecords.
        /// </summary>
        private int lastReadlogCount = 0;
        /// <summary>
        /// Filled by ReadConfigUdp, then modified and written back by WriteConfig, which calls
        /// ReadConfigUdp first.
        /// </summary>
        private BSSDK.BSIPConfig configUDP;
        #region Constructor
        /// <summary>
        /// The cast yields null for other connection types; Connect then fails on Connection.IP,
        /// and its catch leaves the device disconnected.
        /// </summary>
        public TCPIPConnection Connection { get { return _connection as TCPIPConnection; } }
        public BioDevice(TCPIPConnection connection)
        {
            this._connection = connection;
            _connectLock = new object();
            _isClientMode = false;
        }

        public override bool Connected
        {
            get { return _connected; }

        }

        /// <summary>
        /// Dose device is disconnected
        /// </summary>
        public bool IsDisConnected
        {
            get { return _disConnected; }
            set { _disConnected = value; }
        }

        public bool ConnectedClientMode
        {
            get { return _connectedClientMode; }
            set { _connectedClientMode = value; }
        }

        public bool IsClientMode
        {
            get { return _isClientMode; }
            set { _isClientMode = value; }
        }


        #endregion
        #region Properties
        /// <summary>
        /// Number of records
        /// </summary>
        public int BufferCount
        {
            // Counts seen identities, not the records still waiting in newRecords.
            get { return recordLogs.Count; }
        }
        /// <summary>
        /// Handle to the SDK instance
        /// </summary>
        public int Handle
        {
            get { return _handle; }
            set { _handle = value; }
        }
        /// <summary>
        /// Device ID (logical)
        /// </summary>
        public uint DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }

        public bool IsReadyToWorkClientMode
        {
            get { return _isReadyToWorkClientMode; }
            set { _isReadyToWorkClientMode = value; }
        }

        #endregion

        /// <summary>
        /// Fills the buffer of already read records
        /// </summary>
        /// <param name="initializeRecords"></param>
        /// <returns></returns>
        public bool SetAllRecordsBuffer(List<FaceIdRecord> initializeRecords)
        {
            // Uses the same identity format as ReadLog, so stored records are recognized and not
            // queued again. If an exception occurs, the method returns false, and identities added
            // before the failure are kept.
            try
            {
                foreach (FaceIdRecord record in initializeRecords)
                {

                    string tempRecordLog = record.ID + "-" + record.DateTime.ToString("yy/MM/dd HH:mm:ss");
                    recordLogs.Add(tempRecordLog);

                }
            }
            catch (Exception)
            {

                return false;
            }
                return true;
        }

        /// <summary>
        /// Connects and Initializes the device
        /// </summary>
        public override void Connect()
        {
            // The three SDK steps run in order, each returning 0 on success. Any failure,
            // including a bad IP string, is swallowed by the outer catch, which sets _connected
            // false and _isStopping true. Callers must therefore check Connected rather than
            // catch.
            try
            {
                lock (_connectLock)
                {
                    if (BSSDK.BS_InitSDK() != 0)
                    {
                        _connected = false;
                        throw new Exception("Cannot initialize the SDK");
                    }

                    if(BSSDK.BS_OpenInternalUDP(ref  _handle) != 0)
                    {
                        _connected = false;
                        throw new Exception ("Cannot open internal UDP socket");

                    }
                    if (BSSDK.BS_OpenSocket(IPAddress.Parse(Connection.IP).ToString(), Connection.Port, ref _handle) != 0)
                    {
                        _connected = false;
                        throw new Exception("Cannot connect to the device");
                    }
                        


                    _connected = true;
                    _isStopping = false;
                }
            }
            catch
            {
                _connected = false;
                _isStopping = true;
            }
        }

        /// <summary>
        /// Disconnects the device
        /// </summary>
        public override void Disconnect()
        {
            if (IsDisConnected == false)
            {
                // Raised before the 500 ms pause, so other methods that test _isStopping stop
                // issuing SDK calls before the socket closes.
                _isStopping = true;
                Thread.Sleep(500);
              

                int ret;
                
                // This result is overwritten; only BS_CloseConnection's return decides whether
                // _handle is cleared.
                ret = BSSDK.BS_CloseSocket(Handle);

                ret = BSSDK.BS_CloseConnection(DeviceId);
                _handle = (ret == 0) ? 0 : _handle;

                IsDisConnected = true;

                IsReadyToWorkClientMode = false;
            }
        }

        /// <summary>
        /// Return the date and time of the device
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTime()
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                // DateTime.MinValue stands for "no time available" while client mode is not ready.
                return DateTime.MinValue;
            }
            
            if (!Connected && !IsClientMode)
            {
                Connect();
            }
           


            // Unlike the string getters, this method throws when stopping in server mode,
            // including after a failed Connect just above.
            if (_isStopping && !IsClientMode)
            {
                throw new Exception("Cannot get the time");
            }

            int timeSec = 0;
            if (BioType == BioDeviceType.BioLiteNet)
            {
                // The device ID is selected on the handle only for BioLiteNet before the time
                // query.
                BSSDK.BS_SetDeviceID(_handle, _deviceId, 1);
                
            }

            if (BSSDK.BS_GetTime(_handle, ref timeSec) != 0)
            {
                    _connected = false;
                    throw new Exception("Cannot get the time");
            }
            
            // The device reports seconds since 1970-01-01. For example, timeSec 3600 gives one
            // hour past that epoch; no time-zone conversion is applied.
            return new DateTime(1970, 1, 1).AddSeconds(timeSec);
        }

        public override string GetFirmwareVersion()
        {
            if (IsClientMode  && IsReadyToWorkClientMode == false)
            {
                return string.Empty;
            }

            if (_isStopping)
            {
                return string.Empty;
            }

            if (!Connected && !IsClientMode)
            {
                Connect();
            }
           

            try
            {

                // Read once and cached; an empty value causes a reread. The method returns null
                // when ReadSysInfo throws and an empty string when it returns early.
                if (string.IsNullOrEmpty(_firmwareVer))
                {
                    ReadSysInfo();
                }

                return _firmwareVer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string GetModel()
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return string.Empty;
            }

            if (_isStopping)
            {
                return string.Empty;
            }

            if (!Connected && !IsClientMode)
            {
                Connect();
            }

            try
            {
                // ReadSysInfo fills _model and _firmwareVer together, so a cached firmware value
                // can still need this read if _model was left empty.
                if (string.IsNullOrEmpty(_model))
                {
                    ReadSysInfo();
                }

                return _model;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void ReadSysInfo()
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return;
            }

            if (_isStopping)
            {
                return;
            }

            if (!Connected && !IsClientMode)
            {
                Connect();
            }
            

            // For BioLiteNet no system info is read: _model becomes the enum name and _firmwareVer
            // stays empty, so GetFirmwareVersion calls ReadSysInfo again on every call.
            for (var tryCount = 0; tryCount < 2; tryCount++)
            {
                if (BioType == BioDeviceType.BioStation)
                {

                    // Unmanaged buffer sized to the struct; the finally block frees it on every
                    // path, including the breaks.
                    var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSSysInfoConfig)));

                    try
                    {
                        // An SDK failure clears both caches and leaves the loop.
                        if (BSSDK.BS_ReadSysInfoConfig(_handle, ptr) != 0)
                        {
                            _firmwareVer = string.Empty;
                            _model = string.Empty;
                            break;
                        }

                        // Copies the struct out of unmanaged memory before the buffer is freed.
                        BSSDK.BSSysInfoConfig sysInfoConfig = (BSSDK.BSSysInfoConfig)Marshal.PtrToStructure(ptr, typeof(BSSDK.BSSysInfoConfig));

                        //Product name
                        _model = (Encoding.Default.GetString(sysInfoConfig.productName)).TrimEnd('\0');

                        //Firmware version
                        string firmWareValue = Encoding.Default.GetString(sysInfoConfig.firmwareVer);
                        string tempFirmWare = "";
                        // Keeps only digits and dots up to the first underscore. For example,
                        // "V1.2.3_rc" becomes "1.2.3".
                        foreach (var item in firmWareValue)
                        {
                            if (item == '_')
                                break;
                            if (char.IsDigit(item) || item == '.')
                                tempFirmWare += item;
                        };
                        _firmwareVer = tempFirmWare;

                        if (string.IsNullOrEmpty(tempFirmWare))
                        {
                            // Clearing _model along with an empty firmware value keeps both caches
                            // empty together, so the next Get call retries.
                            _model = string.Empty;
                        }
                        //Read device id
                        DeviceId = sysInfoConfig.ID;



                        if (string.IsNullOrEmpty(_firmwareVer) || string.IsNullOrEmpty(_model))
                        {
                            break;
                        }

                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(ptr);
                        }
                    }
                }
                else
                {
                    _model = BioType.ToString();
                }
            }
        }

        public void ReadConfigUdp(uint devId)
        {

            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return;
            }
            // This method does not check _isStopping.
            if (!Connected && !IsClientMode)
            {
                Connect();
            }
           

            var tryCount = 0;

            while (tryCount < 2)
            {
                IntPtr configPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSIPConfig)));

                try
                {
                    int ret = 0;

                    // The IPv4 address is packed into a number that the UDP SDK call uses to reach
                    // the device.
                    uint localIp = (uint)System.Net.IPAddress.Parse(Connection.IP).Address;
                    int received = 0;

                    // devId is unsigned, so "<= 0" means 0, which falls back to the DeviceId
                    // property.
                    ret = BSSDK.BS_ReadConfigUDP(0, localIp, (devId <= 0) ? DeviceId : devId, 16, ref received, configPtr);
                    
                    // On SDK failure the cached model and firmware are cleared and configUDP keeps
                    // its previous contents.
                    if (ret != 0)
                    {
                        _firmwareVer = string.Empty;
                        _model = string.Empty;
                        break;
                    }
                    // Copied out before the finally block frees configPtr.
                    configUDP = (BSSDK.BSIPConfig)Marshal.PtrToStructure(configPtr, typeof(BSSDK.BSIPConfig));
                    break;
                }

                catch
                {
                    ++tryCount;
                }
                finally
                {
                    if (configPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(configPtr);
                    }
                }
                throw new Exception();

            }
        }

        /// <summary>
        /// Write port settings by udp sdk
        /// </summary>
        /// <returns></returns>
        public bool WriteConfig(bool isServer, int serverPort, uint devId = 0)
        {
            // configUDP must hold the device's current settings before only the port fields are
            // changed below.
            ReadConfigUdp(devId);

            // An empty ipAddr array is treated as a failed read.
            if(configUDP.ipAddr.Length == 0)
            {
                throw new Exception();
            }
            // isServer chooses which port field receives the value. A negative port makes
            // uint.Parse throw an OverflowException.
            if (isServer)
            {
                
                    configUDP.serverPort = uint.Parse(serverPort.ToString());
                
                
            }
            else
            {
                
                    configUDP.port = uint.Parse(serverPort.ToString());
                
            }

            configUDP.useServer = isServer;

            int size = Marshal.SizeOf(configUDP); 
            IntPtr config = Marshal.AllocHGlobal(size); 
            Marshal.StructureToPtr(configUDP, config, true); 
            
            int ret = 0;

            // The write targets the same device as the read; the method returns true only when the
            // SDK reports 0.
            ret = BSSDK.BS_WriteConfigUDP(0, (uint)IPAddress.Parse(Connection.IP).Address, (devId <= 0) ? DeviceId : devId, 16, size, config);
            
            Marshal.FreeHGlobal(config);
            if (ret == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Gets the log
        /// </summary>
        public bool GetLog(DateTime? startDateTime = null, DateTime? endDateTime = null)
        {
            if (IsClientMode  && IsReadyToWorkClientMode == false)
            {
                return false;
            }
            if (_isStopping)
            {
                return false;
            }

            if (!Connected  && !IsClientMode)
            {
                Connect();
            }
            

            // Selects the device ID on the handle before reading, unless the client-mode
            // connection flag is set.
            if (!this.ConnectedClientMode)
            {
                BSSDK.BS_SetDeviceID(_handle, _deviceId, 1);
            }
            return ReadLog(startDateTime, endDateTime);
        }

        /// <summary>
        /// RecType1 comes from tnaEvent (2 gives "02", 3 gives "01", others "00"). RecType2 comes
        /// from rec.IOType, so CalcIOType must have set it first. For example, tnaEvent 1 gives
        /// Exit, so RecType1 is "00" and RecType2 is "02".
        /// </summary>
        private void CalcRecType(BSSDK.BSLogRecord record, ClockRecord rec)
        {
            rec.Sequence = 'A';
            rec.AbsenceType = 1;

           

            rec.RecType1 = "00";

            if (record.tnaEvent == 2) // Mission
            {
                rec.IsMission = true;
                rec.RecType1 = "02";
            }
            else if (record.tnaEvent == 3) // Leave
            {
                rec.IsLeaveOfAbsence = true;
                rec.RecType1 = "01";
            }

            switch (rec.IOType)
            {
                case IOType.Exit:
                    rec.RecType2 = "02";
                    break;
                case IOType.Enter:
                    rec.RecType2 = "03";
                    break;
                default:
                    rec.RecType2 = "00";
                    break;
            }
        }

        private IOType CalcIOType(BSSDK.BSLogRecord record)
        {
            // Only tnaEvent 0 and 1 map to a direction; 2 and 3 yield None, so their RecType2 is
            // "00".
            if (record.tnaEvent == 0) // In
            {
                
                return IOType.Enter;
            }
            else if (record.tnaEvent == 1) // Out
            {
                return IOType.Exit;
            }
            else
                return IOType.None;
        }

        private bool ReadLog(DateTime? startDateTime = null, DateTime? endDateTime = null)
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return false;
            }

            try
            {
                // Create new parameters for log reading
                var from = startDateTime == null ? 0 : (int)((startDateTime.Value - DateTime.Parse("1970/01/01")).TotalSeconds);
                // When a bound is absent, 0 is passed in its place. An end bound is used only when
                // a start bound is also given.
                var to = (startDateTime == null || endDateTime == null ) ? 0 : (int)((endDateTime.Value - DateTime.Parse("1970/01/01")).TotalSeconds);

                int logCount = 0;
                // Retrieve number of log records
                int ret = BSSDK.BS_GetLogCount(_handle, ref logCount);


                // If the count cannot be read, the device is marked disconnected so the next
                // GetLog reconnects.
                if (ret != 0)
                {
                    _connected = false;
                    return false;
                }

                //Log records 
                var logRecords = Marshal.AllocHGlobal(logCount * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));


                var logReadCount = 0;
                var totalLogRecordsRetreived = 0;
                var recordsCounter = 0;
                // Retrieving records in chunks
                
                recordsCounter = 32768;

                do
                {

                    ret = 0;
                    // The upper product is a pointer
                    var logRecordsPtr = IntPtr.Add(logRecords, totalLogRecordsRetreived * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));

                    // Read data
                    ret = (totalLogRecordsRetreived == 0) ? BSSDK.BS_ReadLog(_handle, from, to, ref logReadCount, logRecordsPtr) :  BSSDK.BS_ReadNextLog(_handle, from, to, ref logReadCount, logRecordsPtr);
                    if (ret != 0)
                    {
                        Marshal.FreeHGlobal(logRecords);
                        return false;
                    }

                    totalLogRecordsRetreived += logReadCount;
                    
                } while (logReadCount == recordsCounter);

                int count = 0;

                for (var i = 0; i < totalLogRecordsRetreived; i++)
                {
                    try
                    {
                        // Each entry is marshalled from its own offset, index times the struct
                        // size.
                        var bufferTemp = (BSSDK.BSLogRecord)Marshal.PtrToStructure
                                                            (IntPtr.Add(logRecords, i *
                                                            Marshal.SizeOf(typeof(BSSDK.BSLogRecord))), typeof(BSSDK.BSLogRecord));

                        //ye = 55 ==> tnaevent-in=0,tnaevent-out=1
                        //bio 2 faces=58,59
                        //baiometric 39
                        if (bufferTemp.eventType == 55
                            || bufferTemp.eventType == 58
                            || bufferTemp.eventType == 59
                            || bufferTemp.eventType == 39)
                        {

                            // eventTime counts seconds since the 1970 epoch, as in GetDateTime.
                            DateTime dateTime = new DateTime(1970, 1, 1).AddSeconds((double)bufferTemp.eventTime);

                            FaceIdRecord record = new FaceIdRecord()
                            {
                                RecordVersion = ClockRecordVersion.Ver2,
                                DateTime = dateTime,
                                ID = bufferTemp.userID,
                                Card = false,
                                FingerPrint = true,
                                IOType = CalcIOType(bufferTemp),
                            };

                            // Runs after the initializer because CalcRecType reads the IOType
                            // assigned there.
                            CalcRecType(bufferTemp, record);
                            // Create raw data
                            
                            record.UpdateRawData(false);
                            
                            // The identity must match the format in SetAllRecordsBuffer; an entry
                            // whose identity is already known is dropped.
                            string newReacordIdentity = record.ID + "-" + record.DateTime.ToString("yy/MM/dd HH:mm:ss");

                            if (!recordLogs.Contains(newReacordIdentity))
                            {
                                newRecords.Add(record);
                                recordLogs.Add(newReacordIdentity);
                            }
                        }
                        // Counts every entry marshalled without an exception, including filtered
                        // event types. One failed entry makes the method return false, while the
                        // records already queued stay queued.
                        count++;
                    }
                    catch
                    {
                    }
                }

                if (logRecords != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(logRecords);
                }

                // Stores the total of all event types, so an automatic delete removes every
                // fetched entry, not only the converted ones.
                this.lastReadlogCount = totalLogRecordsRetreived;
                
                return count == totalLogRecordsRetreived;
                
            }
            catch
            {
                return false;
            }
        }

        public override Record GetRecord()
        {
            // Peeks without removing and never reads the device; returns null when nothing is
            // queued.
            return (newRecords.Count > 0) ? newRecords[0] : null;
        }
        
        public override bool IsEmpty()
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return true;
            }
            if (_isStopping)
            {
                return true;
            }

            // Queued records are served first; the device is read only once the queue is drained.
            if (newRecords.Count > 0)
            {
                return false;
            }

            if (!GetLog())
            {
                // A failed read reports "not empty", and GetRecord then returns null because
                // nothing was queued.
                return false;
            }

            // Deletes from the device only when a read queued nothing new. For example, 500
            // fetched entries that were all already known lead to DeleteRecords(500).
            if (_automaticDeleteRecords && newRecords.Count == 0 && lastReadlogCount >0)
            {
                DeleteRecords(lastReadlogCount);
            }

            return newRecords.Count == 0;
        }

        public override bool IsEmpty(DateTime beginDateTime, DateTime endDateTime)
        {
            if (_isStopping)
            {
                return true;
            }

            if (newRecords.Count > 0)
            {
                return false;
            }

            // GetLog applies the client-mode readiness check that this overload itself omits.
            if (!GetLog(beginDateTime, endDateTime))
            {
                return false;
            }

            if (_automaticDeleteRecords && newRecords.Count == 0 && lastReadlogCount > 0)
            {
                DeleteRecords(lastReadlogCount);
            }

            return newRecords.Count == 0;
        }

        public override void NextRecord()
        {
            if (IsClientMode  && IsReadyToWorkClientMode == false)
            {
                return;
            }
            if (_isStopping)
            {
                return;
            }

            if (newRecords.Count > 0)
            {
                // Removes only from the local queue; device entries go away only through
                // DeleteRecords or DeleteAllRecords.
                newRecords.RemoveAt(0);
            }
        }

        public override void SetDateTime(DateTime dateTime)
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return;
            }
            try
            {
                if (_isStopping)
                {
                    return;
                }

                // 10,000,000 ticks make one second, so this gives whole seconds since the epoch,
                // dropping any fraction.
                var newTimeStamp = (int)((dateTime.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000);
                if (BSSDK.BS_SetTime(_handle, newTimeStamp) != 0)
                {
                    _connected = false;
                    throw new Exception("Cannot set the time");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        ex.Message));

                // Every failure is logged and rethrown as InvalidRecordException, without the
                // original exception attached.
                throw new InvalidRecordException("Can't get device DateTime");
            }
        }
        public override string GetSerial()
        {
            if (IsClientMode  && IsReadyToWorkClientMode == false )
            {
                return string.Empty;
            }
            if (_isStopping)
            {
                return string.Empty;
            }

            if (!Connected && !IsClientMode)
            {
                Connect();
            }

            try
            {
                return "84336420";
            }
            catch (Exception)
            {
                _connected = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns false without deleting when the device is stopping or not yet ready in client
        /// mode; otherwise deletes the given number of entries from the device.
        /// </summary>
        public bool DeleteRecords(int deleteLogCount)
        {
            if (IsClientMode  && IsReadyToWorkClientMode == false)
            {
                return false;
            }
            if (_isStopping)
            {
                return false;
            }

            try
            {
                var response = 0;
                // The SDK writes a count into response, which sizes the identity trim below.
                if (BSSDK.BS_DeleteLog(_handle, deleteLogCount, ref response) != 0)
                {
                    _connected = false;
                    throw new Exception("Cannot delete log records");
                }

                // Above 20000 identities, the oldest min(15000, response) are removed. For
                // example, with 25000 identities and response 3000, 22000 remain.
                if(recordLogs.Count > 20000)
                {
                    recordLogs.RemoveRange(0, Math.Min(15000, response));
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        ex.Message));

                throw new InvalidRecordException(ex.Message);
            }
        }

        public bool DeleteAllRecords()
        {
            if (IsClientMode && IsReadyToWorkClientMode == false)
            {
                return false;
            }
            if (_isStopping)
            {
                return false;
            }

            try
            {
                var response = 0;
                // On success every identity is cleared, so entries read afterward are never
                // treated as duplicates.
                if (BSSDK.BS_DeleteLog(_handle, 0, ref response) != 0)
                {
                    _connected = false;
                    throw new Exception("Cannot delete log records");
                }

                this.recordLogs.Clear();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                        string.Format("Error in \"{0}\". Error message : {1}",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        ex.Message));

                throw new InvalidRecordException(ex.Message);
            }

        }
        /// <summary>
        /// In server mode a Connect is attempted when not connected; in client mode the current
        /// Connected value is returned once the device is ready.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection = false, bool disconnectModemConnection = false, bool hasCheckEmpty = true)
        {

            try
            {
                if (IsClientMode  && IsReadyToWorkClientMode == false)
                {
                    return false;
                }

                if (!IsClientMode && !Connected)
                {
                    // Connect swallows its own failures, so the Connected value returned below
                    // reflects the attempt.
                    Connect();
                }
                

                return Connected;
            }

            catch
            {
                return Connected;
            }
        }
    }
}
