/*
 * Wraps a network UHF tag reader behind connect, disconnect, start and a tag event. Start arms two
 * lazily created timers: one polls the reader every 10 ms and raises GetRecordRaised for each tag
 * whose hex ID passes a marker check; the other, every 3 s, reconnects when the last poll status
 * equals ERR_SCMND_FAIL. Polling, reconnecting, device queries and closing all take
 * _uhfAccessLock, and _status carries the poll result to the reconnect timer. Disconnect, Dispose
 * and the finalizer stop and dispose both timers before closing the TCP link.
 */
using System;
using MR6100Api;
using System.Timers;

namespace TorleTor
{
    public class UHFControler : IDisposable
    {
        #region parameters

        /// <summary>
        /// Raised on a timer thread while _uhfAccessLock is held, so handlers block further polling
        /// until they return.
        /// </summary>
        public event EventHandler<RecordEvent.RecordEventArgs> GetRecordRaised;

        /// <summary>
        /// Poll status that makes the reconnect timer try Connect again.
        /// </summary>
        private const int ERR_SCMND_FAIL = 2009;
        object _uhfAccessLock = new object();
        static Record _lastRecord;
        const string DefaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";

        #endregion

        #region fields

        private MR6100Api.MR6100Api _api;

        /// <summary>
        /// Buffer passed by ref to EpcMultiTagIdentify, one row per tag; only columns 2 to 13 are
        /// read back.
        /// </summary>
        private byte[,] _tagData;
        private int tagCount = 0;
        /// <summary>
        /// Holds the result of the last connect or identify call and is read by the reconnect
        /// timer.
        /// </summary>
        private int _status;

        /// <summary>
        /// Timer handlers return at once while false, so ticks already queued after Disconnect do
        /// nothing.
        /// </summary>
        private bool _continue;
        private string _deviceIp = string.Empty;
        private int _devicePort = 0;

        System.Timers.Timer _reConnectTimer;
        System.Timers.Timer _getRecordTimer;

        #endregion

        #region properties

        public bool IsConnected
        {
            // Has side effects: it may call Connect and it updates FirmwareVersion or
            // ErrorMessage.
            get => !string.IsNullOrEmpty(GetDeviceInfo());
        }

        /// <summary>
        /// Holds the last caught exception text and is not cleared when a later call succeeds.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        public string FirmwareVersion { set; get; } = string.Empty;

        #endregion

        #region ctor

        public UHFControler(string deviceIp, int devicePort = 100)
        {
            _deviceIp = deviceIp;
            _devicePort = devicePort;

            _api = new MR6100Api.MR6100Api();
            _continue = false;
        }

        ~UHFControler()
        {
            Disconnect();
        }

        #endregion

        #region methods

        /// <summary>
        /// Standard Communications Functions
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                // Stop runs first so no further polls start before the link is closed.
                Stop();

                _continue = false;
                // Keeps a reconnect tick that is already running from reopening the connection.
                _disConnected = true;

                lock (_uhfAccessLock)
                {
                    if (_api.TcpCloseConnect() != MR6100Api.MR6100Api.SUCCESS_RETURN)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
            }

            return false;
        }

        bool _connected = false;
        bool _disConnected = false;

        public bool Start()
        {
            _continue = true;
            // Allocated here rather than in the constructor, so each Start gets a fresh 500-row
            // buffer.
            _tagData = new byte[500, 14];

            // Start does not connect by itself; the first poll needs an open link or an earlier
            // Connect.
            if (!ReconnectTimer.Enabled)
                ReconnectTimer.Enabled = true;

            if (!GetRecordTimer.Enabled)
                GetRecordTimer.Enabled = true;

            return true;
        }

        public bool Connect(bool checkPortType = false)
        {
            try
            {
                // With checkPortType set, connecting is refused unless the static PortType is 1.
                if (checkPortType && MR6100Api.MR6100Api.PortType != 1) // NetWork check
                    return false;

                if (!_api.isNetWorkConnect(_deviceIp))
                    throw new Exception("ارتباط شبکه دستگاه ، با خطا مواجه شده است");

                _status = _api.TcpConnectReader(_deviceIp, _devicePort);
                if (_status != MR6100Api.MR6100Api.SUCCESS_RETURN)
                    throw new Exception("اتصال به ریدر دستگاه ، با خطا مواجه شده است");

                _connected = true;
                _disConnected = false;

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
            }

            return false;
        }

        public string GetDeviceInfo()
        {
            lock (_uhfAccessLock)
            {
                // Connect takes no lock itself; calling it here runs it under the same reentrant
                // lock.
                if (!_connected)
                {
                    Connect(false);
                }

                string deviceInfo = string.Empty;

                try
                {
                    byte versionMajor = 0;
                    byte versionMinor = 0;

                    if (_api.GetFirmwareVersion(255, ref versionMajor, ref versionMinor) != MR6100Api.MR6100Api.SUCCESS_RETURN)
                        throw new Exception("اتصال به دستگاه، با خطا مواجه شده است");

                    // Pads each part to two digits, so major 1 and minor 5 give "Ver: 01.05".
                    FirmwareVersion = string.Format("Ver: {0:d2}.{1:d2}", versionMajor, versionMinor);

                    deviceInfo = $"UHF LongRangeReader {FirmwareVersion}";
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message + " - Inner exception : " + (ex.InnerException?.Message ?? "-");
                }

                return deviceInfo;
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
        #endregion


        private System.Timers.Timer ReconnectTimer
        {
            get
            {
                if (_reConnectTimer == null)
                {
                    _reConnectTimer = new System.Timers.Timer();
                    _reConnectTimer.Elapsed += new ElapsedEventHandler(OnTimedReconnectEvent);
                    _reConnectTimer.Interval = 3000;
                    _reConnectTimer.Enabled = false;
                }
                return _reConnectTimer;
            }
            // Stop sets this to null, so the getter builds a new timer the next time Start runs.
            set { _reConnectTimer = value; }
        }

        private System.Timers.Timer GetRecordTimer
        {
            get
            {
                if (_getRecordTimer == null)
                {
                    _getRecordTimer = new System.Timers.Timer();
                    _getRecordTimer.Elapsed += new ElapsedEventHandler(OnTimedGetRecordEvent);
                    _getRecordTimer.Interval = 10;
                    _getRecordTimer.Enabled = false;
                }
                return _getRecordTimer;
            }
            set { _getRecordTimer = value; }
        }

        private void OnTimedReconnectEvent(Object sender, ElapsedEventArgs e)
        {
            if (!_continue) return;

            lock (_uhfAccessLock)
            {
                // Reconnects only after a failed poll and never after an explicit Disconnect.
                if (_status == ERR_SCMND_FAIL && !_disConnected)
                    Connect(checkPortType: true);
            }
        }

        private void OnTimedGetRecordEvent(Object sender, ElapsedEventArgs e)
        {
            if (!_continue) return;

            lock (_uhfAccessLock)
            {
                byte filter = 0;
                // Reset before each call, so if identify fails the loop below sees no stale count.
                tagCount = 0;

                _status = _api.EpcMultiTagIdentify(255, ref _tagData, ref tagCount, ref filter);

                if (_status == MR6100Api.MR6100Api.SUCCESS_RETURN)
                {
                    string tempStr = string.Empty;
                    string str4 = string.Empty;

                    for (int i = 0; i < tagCount; i++)
                    {
                        int j = 0;
                        tempStr = string.Empty;

                        // Turns bytes 2 to 13 of the row into 24 uppercase hex characters.
                        for (j = 2; j < 14; j++)
                        {
                            str4 = string.Format("{0:X2}", _tagData[i, j]);
                            tempStr = tempStr + str4;
                        }

                        // A tag is kept only if it is not all zeros and has "4040" at hex
                        // positions 0 and 12. For bytes 2 to 13 of 40 40 12 34 56 78 40 40 AA BB
                        // CC DD, Data becomes "12345678".
                        if (!(tempStr != "000000000000000000000000" && tempStr.Length == 24 &&
                            tempStr.Substring(0, 4).Equals("4040") && tempStr.Substring(tempStr.Length - 12, 4).Equals("4040")))
                        {
                            continue;
                        }
                        RecordEvent.InstantRecord instantRecord = new RecordEvent.InstantRecord
                        {
                            Data = tempStr.Substring(4, 8),
                            DateTime = DateTime.Now
                        };

                        GetRecordRaised?.Invoke(this, new RecordEvent.RecordEventArgs(instantRecord));
                    }
                }
            }
        }

        private void Stop()
        {
            ReconnectTimer.Enabled = false;
            // Disposing and nulling through the properties means the next access creates fresh
            // timers with their handlers wired again.
            ReconnectTimer.Dispose();
            ReconnectTimer = null;

            GetRecordTimer.Enabled = false;
            GetRecordTimer.Dispose();
            GetRecordTimer = null;
        }
    }
}
