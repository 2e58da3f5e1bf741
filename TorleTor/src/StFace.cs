using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Globalization;

namespace TorleTor
{
    /// <summary>
    /// this class describes a st_face device and it's functionalities
    /// </summary>
    public class StFace : FaceDevice
    {
        #region const

        private const string DeviceInfoHeader = "DeviceInfo( dev_id = \"{0}\" dev_type = \"HW_HDCP\" comm_type = \"ip\" ip_address = \"{1}\" port_number = \"{2}\" {3} )";
        private const string DeviceInfoPasswordHeader = "password = \"{0}\"";

        private const string GetDeviceInfoCommand = "GetDeviceInfo()";
        private const string GetRecordCommand = "GetRecord(start_time= \"{0}\" end_time=\"{1}\" )";
        private const string DeleteAllRecordCommand = "DeleteAllRecord()";
        private const string SetTimeCommand = "SetDeviceInfo(time=\"{0}\")";
        private const string RecordSeparator = "time=";
        private const string GetPictureCommand = "GetPicture(name=\"{0}\")";
        private const string GetUserIdsCommand = "GetEmployeeID()";
        private const string UserIdsSearchPattern = "id=\"([0-9]+)\"";
        private const string UserIdsTotalPattern = "total=\"([0-9]+)\"";
        private const string GetUserInfoCommand = "GetEmployee(id=\"{0}\")";
        private const string SetUserInfoCommandSt110 = "SetEmployee({0:F110})";
        private const string SetUserInfoCommandSt710 = "SetEmployee({0:F710})";
        private const string SetUserInfoCommandSt710N = "SetEmployee({0:F710N})";


        private const string GetDayLightCommand = "GetDayLight()";
        private const string SetDayLightCommand = "SetDayLight(support=\"{0}\" start_time=\"{1}\" end_time=\"{2}\")";
        private const string SetUsersNameCommand = "SetNameTable({0})";
        private const string DeleteUserCommand = "DeleteEmployee(id=\"{0}\")";
        private const string DeleteAllUsersCommand = "DeleteAllEmployee()";
        private const string GetSecurityPicturesCommand = "GetPictureName(time=\"{0}\" type=\"{1}\")";

        private const string SetWorkCodeCommand = "SetWorkCode({0})";
        private const string ClearWorkCodesCommand = "ClearWorkCode()";
        private const string SetWorkStatusCommand = "SetWorkStatus({0})";

        #endregion const

        #region Fields

        private bool _isFirstConnection = true;

        private List<string> _records;
        private int _currentRecordIndex;
        private DateType _deviceDateType;
        private DateTime _startGetRecordDateTime;
        private DateTime _endGetRecordDateTime;

        private StFaceType _deviceType;
        private string _deviceInfo;
        public bool _isOldFaceSeries;

        #endregion Fields

        public delegate int CallBack(uint nTotal, uint nDone);

        #region Properties
        public bool UseWindowsCurrentYear { set; get; }
        public bool DoCreateFaceLog { set; get; }
        public bool DeleteRecordAfterDumping { get; set; } = true;
        public string IpAddress { get; set; } = string.Empty;
        List<string> _allRecords = new List<string>();
        bool dumpedYet = false;
        bool _mustCheckDeviceDateType = true;
        PersianCalendar _persianCalendar = new PersianCalendar();
        private string _framwareVersion = "";

        #endregion Properties

        #region Implementation

        #region HwDevApi's Dll Imports
        /// <summary>
        /// Synchronous calling interface to send a request
        /// </summary>
        /// <param name="pDevInfoBuf">[In]Pointer to the buffer of device information</param>
        /// <param name="nDevInfoLen">[In]Length of device information buffer</param>
        /// <param name="pSendBuf">[In]Pointer to send buffer</param>
        /// <param name="nSendLen">[In]Length of send buffer</param>
        /// <param name="pRecvBuf">[Ou]Pointer to received buffer</param>
        /// <param name="nRecvLen">[Ou]Pointer to received data length,which the actual number of bytes are stored</param>
        /// <param name="pFuncTotalDone"> [In]Update callback function. This parameter may have a empty value,if no update callback function is required.
        /// When it sends or receives data block by block, "pFuncTotalDone" is used to notify the total number of bytes to be sent or received, and the current number of bytes already done
        /// </param>
        /// <returns>Error code, see table below <br></br>
        /// Corresponding on clients: including 0,1,2,3,4,5,6,7,8,1001,1002,1003,1004,1005,1006
        /// Corresponding on serverS: including 1007,1008,1009,1010,1011,1012,1013,1014</returns>
        /// <remarks>
        /// * HwDev_Finish method should be called explicitly to release the return buffer of this method.
        /// Otherwise the memory will leak !
        /// * With different Net device manufacturers, the descriptions are also different.
        /// For Example, ST mode device,"edition" =  "1.005.051" , it actual firmware is 1.5.51   
        /// See "Programmer's Guide with ... .pdf" for more details
        /// </remarks>
        [DllImport("HwDevComm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int HwDev_Execute(string pDevInfoBuf, int nDevInfoLen, IntPtr pSendBuf, int nSendLen, ref IntPtr pRecvBuf, ref uint pRecvLen, CallBack pFuncTotalDone);

        /// <summary>
        /// Release the return buffer of method HwDev_Execute
        /// </summary>
        /// <param name="pRecvBuf">[In]Pointer to receive buffer of method HwDev_Execute</param>
        /// <returns>Error code, see table below<br></br>
        /// Corresponding on clients: including 0,1,2,3,4,5,6,7,8,1001,1002,1003,1004,1005,1006
        /// Corresponding on servers: including 1007,1008,1009,1010,1011,1012,1013,1014</returns>
        [DllImport("HwDevComm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int HwDev_Finish(ref IntPtr pRecvBuf);

        /// <summary>Allocates the specified number of bytes from the heap.</summary>
        /// <param name="uFlags">[in] Object allocation attributes.</param>
        /// <param name="dwBytes">[in] Number of bytes to allocate.</param>
        /// <returns>If the function succeeds, the return value is a handle to the newly allocated memory object.</returns>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(int uFlags, int dwBytes);

        /// <summary>Frees the specified global memory object and invalidates its handle.</summary>
        /// <param name="hMem">[in] Handle to the global memory object.</param>
        /// <returns>If the function succeeds, the return value is NULL.</returns>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>Locks a global memory object and returns a pointer to the first byte of the object's memory block.</summary>
        /// <param name="hMem">[in] Handle to the global memory object.</param>
        /// <returns>If the function succeeds, the return value is a pointer to the first byte of the memory block.</returns>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        /// <summary>Decrements the lock count associated with a memory object that was allocated with GMEM_MOVEABLE.</summary>
        /// <param name="hMem">[in] Handle to the global memory object.</param>
        /// <returns>If the memory object is still locked after decrementing the lock count, the return value is nonzero.
        ///  If the memory object is unlocked after decrementing the lock count, the function returns zero.
        ///  To get extended error information, call GetLastError function.</returns>
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);
        #endregion

        /// <summary>
        /// calls the dll function StFaceManage
        /// </summary>
        /// <param name="devInfoBuffer">device information buffer</param>
        /// <param name="sendBuffer">information to send</param>
        /// <param name="receiveBuffer">information to receive</param>
        /// <param name="totalDoneCallBack">called by the function for status report</param>
        /// <returns>an error identifier</returns>
        private int HwDevExecute(string devInfoBuffer, string sendBuffer, ref string receiveBuffer, CallBack totalDoneCallBack)
        {
            int res;
            IntPtr hMem = IntPtr.Zero;
            IntPtr pRecvBuf = IntPtr.Zero;
            try
            {
                byte[] sendBytes;
                // Before the first reply has been seen, and for devices judged old, the command is
                // encoded with code page 1256; otherwise it goes out as UTF-8. The final else is
                // the same as this branch and is never reached.
                if (_isFirstConnection || _isOldFaceSeries)
                {
                    sendBytes = Encoding.GetEncoding(1256).GetBytes(sendBuffer);
                }
                else if (!_isFirstConnection)
                {
                    sendBytes = Encoding.UTF8.GetBytes(sendBuffer);

                }
                else
                {
                    sendBytes = Encoding.UTF8.GetBytes(sendBuffer);
                }
                int nSendLen = sendBytes.Length;

                hMem = GlobalAlloc(0, nSendLen);
                if (hMem == IntPtr.Zero)
                {
                    return -1;
                }
                // The handle from GlobalAlloc is overwritten by the pointer from GlobalLock. With
                // flags 0 the memory is fixed, so the two values match and the finally block can
                // unlock and free through the same variable.
                hMem = GlobalLock(hMem);
                if (hMem == IntPtr.Zero)
                {
                    return -1;
                }

                System.Runtime.InteropServices.Marshal.Copy(sendBytes, 0, hMem, nSendLen);

                uint nRecvLen = 0;
                // The device-info length passed here is the character count of the string, which
                // equals its byte count only while it holds single-byte characters.
                res = HwDev_Execute(devInfoBuffer, devInfoBuffer.Length, hMem, nSendLen, ref pRecvBuf, ref nRecvLen, totalDoneCallBack);
                // The decoding must match the encoding chosen above. Old or first replies are read
                // as a null-terminated ANSI string; newer ones are copied for exactly nRecvLen
                // bytes and decoded as UTF-8.
                if (_isFirstConnection || _isOldFaceSeries)
                {
                    receiveBuffer = Marshal.PtrToStringAnsi(pRecvBuf);
                }
                else if (!_isOldFaceSeries)
                {
                    byte[] receiveBytes = new byte[nRecvLen];
                    Marshal.Copy(pRecvBuf, receiveBytes, 0, (int)nRecvLen);
                    receiveBuffer = Encoding.UTF8.GetString(receiveBytes);
                }
                else
                {
                    byte[] receiveBytes = new byte[nRecvLen];
                    Marshal.Copy(pRecvBuf, receiveBytes, 0, (int)nRecvLen);
                    receiveBuffer = Encoding.UTF8.GetString(receiveBytes);
                }

                // The device's first reply decides its series. A reply without "max" marks the
                // device as old, and later traffic then stays on code page 1256.
                if (_isFirstConnection && receiveBuffer != null)
                {
                    _isFirstConnection = false;
                    _isOldFaceSeries = receiveBuffer.IndexOf("max") < 0;
                }

                // The receive buffer is owned by the native library and must be released through
                // HwDev_Finish. This is skipped when an exception is thrown earlier in the try
                // block.
                HwDev_Finish(ref pRecvBuf);
            }
            catch (Exception ex)
            {
                res = -1;
                Logger.Log(TraceEventType.Error, string.Format("StFace HwDev_Execute Failed : \r\n {0}", ex));
            }
            finally
            {
                // This runs on every path, including the early returns. When the allocation
                // failed, hMem is still IntPtr.Zero.
                GlobalUnlock(hMem);
                GlobalFree(hMem);
            }
            return res;
        }

        /// <summary>
        /// sends an command and parses the received buffer
        /// </summary>
        /// <param name="command">command to send</param>
        /// <param name="result">parsed result</param>
        /// <returns>returns true, if the result is "Success" and false otherwise</returns>
        private bool SendCommandAndGetResult(string command, out string result)
        {
            result = string.Empty;
            TCPIPConnection tcpipConnection = (TCPIPConnection)_connection;

            string password = tcpipConnection.IsProtected ? string.Format(DeviceInfoPasswordHeader, tcpipConnection.Password) : string.Empty;
            int res = HwDevExecute(string.Format(DeviceInfoHeader,
                                                 TRTAdress,
                                                 tcpipConnection.IP,
                                                 tcpipConnection.Port,
                                                 password),
                                   command, ref result, null);
            if (res != 0)
            {
                Logger.Log(TraceEventType.Error, string.Format("StFace HwDev_Execute Failed : {0} \r\n {1}", res, result));
                return false;
            }

            // The check is "> 0", not ">= 0", so a reply that begins with "success" counts as a
            // failure. Any reply without the word throws instead of returning false; false is
            // returned only for a transport error code.
            if (result.IndexOf("success") > 0) return true;

            Logger.Log(TraceEventType.Error, string.Format("StFace HwDev_Execute Error : \r\n {0}", result));
            throw new HardwareException(result);
        }

        /// <summary>
        /// gets the devices info from hardware complete with all information
        /// </summary>
        /// <returns>the devices info string</returns>
        private string GetDeviceInfo()
        {
            string res;
            if (SendCommandAndGetResult(GetDeviceInfoCommand, out res))
            {
                // Newer devices, whose info contains "max", get a record window from Persian
                // 1300-01-01 to the end of next year's month 12. GetAllRecords overwrites this
                // window anyway.
                _isOldFaceSeries = res.IndexOf("max") < 0;

                if (!_isOldFaceSeries)
                {
                    _startGetRecordDateTime = _persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
                    _endGetRecordDateTime =
                        _persianCalendar.ToDateTime(_persianCalendar.GetYear(DateTime.Now.AddYears(1)), 12, 29, 3, 14,
                                                    59, 59);
                }
                return res;
            }

            return string.Empty;
        }

        /// <summary>
        /// get all current records from the devices
        /// </summary>
        /// <returns>the devices records, or null if an error occured</returns>
        private List<string> GetAllRecords(ref bool dumpedYet)
        {
            if (_mustCheckDeviceDateType) { GetDateTime(); }
            var info = GetDeviceInfo();
            var edition = string.Empty;
            // The offset 9 skips "edition=" (8 characters) plus the opening quote, and then 9
            // characters are taken, e.g. "3.006.121". An info string without "edition=" gives
            // IndexOf -1, so the substring starts at 8.
            if (!string.IsNullOrEmpty(info))
                edition = info.Substring(info.IndexOf("edition=") + 9, 9);
            Logger.Log(TraceEventType.Error, "GetAllRecords() --> Edition : " + edition);
            _startGetRecordDateTime = _persianCalendar.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
            // Old-series devices and these three editions get an end date capped at Persian
            // 1399-12-30. Every other device gets the last month of the Persian year that falls
            // one year from now.
            if (_isOldFaceSeries || edition.Equals("3.006.121") || edition.Equals("3.006.117") || edition.Equals("3.006.120")) //اپیدیت های قدیمی و بعضی جدید ها بدلیل باگ خود دستگاه باید تاریخ رو محدود به سال قبل کنن
            {
                _endGetRecordDateTime = _persianCalendar.ToDateTime(1399, 12, 30, 23, 59, 59, 0);
            }
            else
            {
                _endGetRecordDateTime =
                    _persianCalendar.ToDateTime(_persianCalendar.GetYear(DateTime.Now.AddYears(1)), 12, 29, 3, 14,
                                                59, 59);
            }
            var newRecord = new List<string>();

            var command = string.Format(GetRecordCommand,
                                        FormatDateTime(_startGetRecordDateTime),
                                        FormatDateTime(_endGetRecordDateTime));

            string result;
            if (SendCommandAndGetResult(command, out result))
            {
                var index = result.IndexOf(RecordSeparator, 0);
                // The loop walks the reply from one "time=" to the next. A match at position 0
                // ends the loop at once, and "index = index" is a placeholder because the advance
                // happens at the bottom of the body.
                for (; index > 0 && index + RecordSeparator.Length < result.Length; index = index)
                {

                    var nextIndex = result.IndexOf(RecordSeparator, index + RecordSeparator.Length);
                    if (nextIndex == -1)
                    {
                        // The last record stops one character before the end, so the reply's final
                        // character (presumably a closing bracket) is dropped.
                        nextIndex = result.Length - 1;
                    }
                    var NewData = result.Substring(index, nextIndex - index);
                    // _allRecords remembers every record seen since the last clear, so a repeated
                    // dump returns only the records not seen before. dumpedYet becomes true as
                    // soon as one new record appears.
                    if (_allRecords.IndexOf(NewData) < 0)
                    {
                        _allRecords.Add(NewData);
                        newRecord.Add(NewData);
                        dumpedYet = true;
                    }
                    index = nextIndex;
                }
            }
            return newRecord;
        }

        /// <summary>
        /// gets a saved security picture from the device
        /// </summary>
        /// <param name="pictureName">name of the picture to get</param>
        /// <returns>returns the picture as a bitmap or null if an error occured</returns>
        private Bitmap GetSecurityPicture(string pictureName)
        {
            string result;
            if (
                !SendCommandAndGetResult(
                    string.Format(GetPictureCommand, pictureName),
                    out result))
            {
                return null;
            }

            // The "photo" token is expected to be base64 image data. Malformed data throws here;
            // it does not return null.
            var stream = new MemoryStream(Convert.FromBase64String(FaceIdUtilities.ExtractTokenData(result, "photo")));
            Bitmap bitmap;
            using (var image = new Bitmap(stream))
            {
                bitmap = new Bitmap(image);
            }
            stream.Close();

            return bitmap;
        }

        /// <summary>
        /// delete all records from the device
        /// </summary>
        /// <returns>returns true, if the records are deleted successfully and false otherwise</returns>
        public bool DeleteAllRecords()
        {
            string result;
            bool deleteResult = SendCommandAndGetResult(DeleteAllRecordCommand, out result);
            if (deleteResult)
            {
                _allRecords.Clear();
            }
            return deleteResult;
        }

        public void ClearRecordBuffer()
        {
            if (_allRecords != null)
                _allRecords.Clear();
        }
        /// <summary>
        /// formats an date and time in the format ether
        /// yyyy-MM-dd HH:mm:ss for gregorian date type
        /// or 
        /// yyyy-MM-dd HH:mm:ss for shamsi date tye
        /// </summary>
        /// <param name="dateTime">date and time to format</param>
        /// <returns>date and time as a formatted string</returns>
        private string FormatDateTime(DateTime dateTime)
        {
            if (_deviceDateType == TorleTor.DateType.Christian)
            {
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }

            var shamsiDateTime = new PersianCalendar();
            int shamsiYear, shamsiMonth, shamsiDay;
            // DateTime.MinValue cannot be converted by PersianCalendar, so it is mapped to
            // 1300-01-01 and keeps its time part.
            if (dateTime != DateTime.MinValue)
            {
                shamsiYear = shamsiDateTime.GetYear(dateTime);
                shamsiMonth = shamsiDateTime.GetMonth(dateTime);
                shamsiDay = shamsiDateTime.GetDayOfMonth(dateTime);
            }
            else
            {
                shamsiYear = 1300;
                shamsiMonth = 1;
                shamsiDay = 1;
            }
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3}", shamsiYear, shamsiMonth, shamsiDay, dateTime.ToString("HH:mm:ss"));
        }

        #region New Features

        private void SaveFaceLog(string log)
        {
            if (!DoCreateFaceLog)
                return;
            try
            {

                string fullFaceLogsPath = Application.StartupPath + @"\FaceLog\";
                string fileName = IpAddress.Replace('.', '_') + ".txt";

                if (!Directory.Exists(fullFaceLogsPath))
                {
                    Directory.CreateDirectory(fullFaceLogsPath);
                }

                File.AppendAllText(fullFaceLogsPath + fileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm" + "  ") + log + Environment.NewLine);
                var file = new FileInfo(fullFaceLogsPath + fileName);

                // Once the log passes 10 MiB (integer division, so strictly above 10), it is
                // renamed with a dated .temp suffix and any same-day .temp file is replaced. The
                // next write then starts a fresh file.
                if (file.Length / 1024 / 1024 > 10)
                {
                    if (File.Exists(fullFaceLogsPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp"))
                    {
                        File.Delete(fullFaceLogsPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                    }
                    File.Move(fullFaceLogsPath + fileName, fullFaceLogsPath + fileName + DateTime.Now.ToString("yyyyMMdd") + ".temp");
                }
            }
            catch
            {
            }
        }

        #endregion

        #endregion Implementation

        #region Constructor and Destructor
        public StFace(TCPIPConnection connection)
        {
            // The default port 9922 is written back into the caller's connection object.
            connection.Port = 9922;
            SetConnection(connection);
            var sc = new PersianCalendar();
            _startGetRecordDateTime = sc.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
            // This starting window ends at Persian 1399-12-29. GetAllRecords recomputes it before
            // each read.
            _endGetRecordDateTime = sc.ToDateTime(1399, 12, 29, 23, 59, 59, 59);
            _deviceType = StFaceType.Unknown;
            IpAddress = connection.IP.Trim();
        }
        public StFace(TCPIPConnection connection, int port)
        {
            connection.Port = port;
            SetConnection(connection);
            var sc = new PersianCalendar();
            _startGetRecordDateTime = sc.ToDateTime(1300, 1, 1, 0, 0, 0, 0);
            _endGetRecordDateTime = sc.ToDateTime(1399, 12, 29, 23, 59, 59, 59);
            _deviceType = StFaceType.Unknown;
            IpAddress = connection.IP.Trim();
        }

        #endregion Constructor and Destructor

        #region IFace members

        /// <summary>
        /// Cancels the current Connection to the device
        /// </summary>
        public override void CancelOperation()
        {
            _operationCanceled = true;
            _connection.CancelOperation();
        }

        /// <summary>
        /// tests the connection to the device
        /// </summary>
        /// <param name="connectModemConnection">if true, the modem connection will be established first</param>
        /// <param name="disconnectModemConnection">if true, the modem connection will be disconnected after the operation if it was not connected before</param>
        /// <returns>returns true, if the device could be connected or false</returns>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
        {
            try
            {
                _deviceInfo = GetDeviceInfo();
                return !string.IsNullOrEmpty(_deviceInfo);
            }
            catch (HardwareException ex)
            {
                Logger.Log(TraceEventType.Error, "StFace TestConnection Hardware Error : " + Environment.NewLine + ex);
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "StFace TestConnection Error : " + Environment.NewLine + ex);
            }
            return false;
        }

        /// <summary>
        /// gets the current time and date
        /// </summary>
        /// <returns>the device's current date and time</returns>
        public override DateTime GetDateTime()
        {
            _deviceInfo = GetDeviceInfo();

            var dt = FaceIdUtilities.ExtractTokenData(_deviceInfo, "time");
            var year = Convert.ToInt32(dt.Substring(0, 4));
            // A device-clock year above 1800 means the device uses Gregorian dates; anything else
            // is treated as Persian. FormatDateTime relies on this to choose the output calendar.
            _deviceDateType = year > 1800 ? DateType.Christian : DateType.Persian;
            _mustCheckDeviceDateType = false;
            return FaceIdUtilities.ConvertToDateTime(dt);
        }

        /// <summary>
        /// sets the current time and date
        /// </summary>
        /// <param name="dateTime">date and time to set</param>
        public override void SetDateTime(DateTime dateTime)
        {
            if (_mustCheckDeviceDateType)
            {
                // The date type is probed here only if it was never read before. Any failure is
                // ignored, so the date type stays at its default.
                try
                {
                    GetDateTime();
                }
                catch (Exception)
                {
                }
            }
            string result;
            if (!SendCommandAndGetResult(string.Format(SetTimeCommand, FormatDateTime(dateTime)), out result))
            {
                throw new HardwareException("Set DataTime Error" + result);
            }
        }

        /// <summary>
        /// gets the device serial number
        /// </summary>
        /// <returns>the device serial number</returns>
        public override string GetSerial()
        {
            if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
            return FaceIdUtilities.ExtractTokenData(_deviceInfo, "dev_id");
        }

        public override string GetModel()
        {
            return "ST-Face 710/110";
        }

        /// <summary>
        /// gets the device firmware version
        /// </summary>
        /// <returns>the device firmware version</returns>
        public override string GetFirmwareVersion()
        {
            if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
            return FaceIdUtilities.ExtractTokenData(_deviceInfo, "edition");
        }

        /// <summary>
        /// checks, if any records are on the device
        /// </summary>
        public override bool IsEmpty()
        {
            // A new batch is fetched only when the cursor has passed the end of the current one,
            // so each call to IsEmpty within a batch stays local.
            if (_records == null || _currentRecordIndex >= _records.Count)
            {
                var wasfull = _records != null && _records.Count > 0;
                _currentRecordIndex = 0;
                _records = GetAllRecords(ref dumpedYet);

                // Device records are deleted only when all of these hold: the last batch was
                // non-empty, a refetch now returns nothing new, deletion after dumping is enabled,
                // and at least one new record was seen. As a result, records are cleared only
                // after everything has been handed out.
                if ((_records != null && _records.Count == 0) && wasfull && DeleteRecordAfterDumping && dumpedYet)
                {
                    DeleteAllRecords();
                    dumpedYet = false;
                }
            }
            // _records is never null here, because GetAllRecords always returns a list.
            return _records.Count == 0;
        }

        /// <summary>
        /// shifts the record cursor to the next record
        /// </summary>
        public override void NextRecord()
        {
            _currentRecordIndex++;
        }

        /// <summary>
        /// gets the actual record
        /// </summary>
        /// <returns>the actual record</returns>
        public override Record GetRecord()
        {
            if (IsEmpty())
            {
                throw new HardwareIsEmptyException();
            }
            int timeIndex = _records[_currentRecordIndex].ToLower().IndexOf("time");
            // The offset 6 skips "time=" plus the quote, and the date runs up to the first space.
            // The date is expected as year-month-day.
            string my_Date = _records[_currentRecordIndex].Remove(0, timeIndex + 6).Substring(0, _records[_currentRecordIndex].Remove(0, timeIndex + 6).IndexOf(" "));
            // The whole date is compared against 1395-08-17, so a date such as 1390-12-01 passes
            // this test. Matching records have the first two digits of the year replaced with
            // "14".
            if (long.Parse(my_Date.Split('-')[0]) * 10000 + long.Parse(my_Date.Split('-')[1]) * 100 + long.Parse(my_Date.Split('-')[2]) <= 13950817)
            {
                try
                {
                    if (timeIndex > -1)
                    {
                        // This takes "time=\"" plus the first two year digits. The length is the
                        // position of the first '-' minus 2, e.g. time="1395- gives time="13,
                        // which is replaced with time="14.
                        string strDate = _records[_currentRecordIndex].Remove(0, timeIndex).Substring(0, _records[_currentRecordIndex].Remove(0, timeIndex).IndexOf("-") - 2);
                        _records[_currentRecordIndex] = _records[_currentRecordIndex].Replace(strDate, "time=\"14");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "GetRecord _persianCalendar: " + ex);
                }
            }
            return FaceIdRecord.Parse(_records[_currentRecordIndex]);
        }

        #endregion IFace member

        #region IStFace Members

        /// <summary>
        /// gets a list of all user id's on the device
        /// </summary>
        /// <returns>the id's or an empty list, if no id's are found or an error occured</returns>
        public List<long> GetUserIds()
        {
            var userids = new List<long>();
            string result;
            if (SendCommandAndGetResult(GetUserIdsCommand, out result))
            {
                //need all the users faceid id's
                MatchCollection matchCollection = Regex.Matches(result, UserIdsSearchPattern);
                Match match = Regex.Match(result, UserIdsTotalPattern);
                int totalNumber = 0;
                if (match.Success)
                {
                    // The offset 7 skips `total="`. The end point is the final quote, so only the
                    // digits are parsed.
                    totalNumber = int.Parse(match.Value.Substring(match.Value.IndexOf("total") + 7,
                                                                  match.Value.LastIndexOf("\"") -
                                                                  (match.Value.IndexOf("total") + 7)));
                }
                int cnt = 0;
                foreach (Match mat in matchCollection)
                {
                    cnt++;

                    // Only the last totalNumber id matches are kept. Any earlier "id=" matches are
                    // skipped, and with a total of 0 the result is empty.
                    if (matchCollection.Count - cnt < totalNumber && totalNumber > 0)
                    {
                        // The offset 2 skips `="`. The length Value.Length - 5 removes the `id="`
                        // prefix and the closing quote, e.g. id="123" gives 123.
                        userids.Add(long.Parse(mat.Value.Substring(mat.Value.IndexOf("=") + 2, mat.Value.Length - 5)));
                    }
                }

            }

            return userids;
        }

        /// <summary>
        /// gets the information of the user with the given id
        /// </summary>
        /// <param name="userId">id of the user to get information about</param>
        /// <returns>user information or null if the user could not be read or if an error occured</returns>
        public override StFaceUserInfo GetUserInfo(long userId)
        {
            StFaceUserInfo info = null;

            string res;
            if (SendCommandAndGetResult(string.Format(GetUserInfoCommand, userId), out res))
            {
                StFaceUserInfo.TryParse(res, out info);
            }

            return info;
        }

        /// <summary>
        /// changes the user information on the device
        /// </summary>
        /// <param name="userInfo">new information of the user to set</param>
        /// <returns>returns true, if the information was successfully changed or false otherwise</returns>
        public override bool SetUserInfo(StFaceUserInfo userInfo)
        {
            try
            {
                string result;
                // The model is read once from the first five characters of the edition and cached.
                // "1.100" maps to the 110 model here, but GetDeviceType maps it to the 710.
                if (_deviceType == StFaceType.Unknown)
                {
                    if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
                    Logger.Log(TraceEventType.Error, string.Format("dev info: {0} \r\n", _deviceInfo));

                    string deviceEdition = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "edition");
                    if (deviceEdition == string.Empty)
                    {
                        return false;
                    }
                    var subStr = deviceEdition.Substring(0, 5);
                    switch (subStr)
                    {
                        case "1.007":
                            _deviceType = StFaceType.StFace710N;
                            break;
                        case "1.004":
                        case "1.100":
                            _deviceType = StFaceType.StFace110;
                            break;
                        default:
                            _deviceType = StFaceType.StFace710;
                            break;
                    }
                }

                switch (_deviceType)
                {
                    case StFaceType.StFace710N:
                        // Each model uses its own format specifier, F110, F710 or F710N, which
                        // StFaceUserInfo must handle through IFormattable.
                        return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt710N, userInfo), out result);
                    case StFaceType.StFace110:
                        return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt110, userInfo), out result);
                    default:
                        return SendCommandAndGetResult(string.Format(SetUserInfoCommandSt710, userInfo), out result);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// changes the user name on the device
        /// </summary>
        /// <param name="users">new information of the user to set (id,name)</param>
        /// <returns>returns true, if the information was successfully changed or false otherwise</returns>
        public bool SetUsersName(Dictionary<long, string> users)
        {
            var strCMD = new StringBuilder();
            foreach (var userInfo in users)
            {
                // The pairs are joined with no separator between them, e.g. 12="Ali"34="Sara". A
                // quote inside a name is sent unescaped.
                strCMD.AppendFormat("{0}=\"{1}\"", userInfo.Key, userInfo.Value);
            }
            string result;
            return SendCommandAndGetResult(string.Format(SetUsersNameCommand, strCMD), out result);
        }

        /// <summary>
        /// deletes the information of the user with the given id
        /// </summary>
        /// <param name="userId">id of the user to delete</param>
        /// <returns>returns true, if the information of the user is successfully deleted or false otherwise</returns>
        public override bool DeleteUser(long userId)
        {
            string result;
            return SendCommandAndGetResult(string.Format(DeleteUserCommand, userId), out result);
        }

        /// <summary>
        /// deletes the information of all users
        /// </summary>
        /// <returns>returns true, if all user informations are successfully deleted or false otherwise</returns>
        public override bool DeleteAllUsers()
        {
            string result;
            return SendCommandAndGetResult(DeleteAllUsersCommand, out result);
        }

        /// <summary>
        /// gets all security pictures of a specific day and type from the device
        /// </summary>
        /// <param name="day">day to get pictures of</param>
        /// <param name="securityPictureType">type of pictures to get (success, fail)</param>
        /// <returns>returns a list of bitmaps containing all security pictures of the given date and type</returns>
        public List<Bitmap> GetSecurityPictures(DateTime day, FaceIdSecurityPictureType securityPictureType)
        {
            var result = new List<Bitmap>();

            string type;
            switch (securityPictureType)
            {
                case FaceIdSecurityPictureType.Success:
                    type = "face";
                    break;
                case FaceIdSecurityPictureType.Fail:
                    type = "photo";
                    break;
                case FaceIdSecurityPictureType.Card:
                    type = "card";
                    break;
                default:
                    type = "face";
                    break;
            }

            string res;
            if (SendCommandAndGetResult(
                string.Format(GetSecurityPicturesCommand, day.ToString("yyyy-MM-dd"), type),
                out res))
            {
                var pictureNames = FaceIdUtilities.ExtractAllPictureName(res);

                for (int index = 0; index < pictureNames.Count; index++)
                {
                    Bitmap bitmap = GetSecurityPicture(pictureNames[index]);
                    if (bitmap != null)
                    {
                        result.Add(bitmap);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// gets the device type
        /// </summary>
        /// <returns>the device type</returns>
        public override StFaceType GetDeviceType()
        {
            if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
            var deviceEdition = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "edition");
            if (deviceEdition == string.Empty)
            {
                return StFaceType.Unknown;
            }
            var subStr = deviceEdition.Substring(0, 5);
            switch (subStr)
            {
                case "1.007":
                    return StFaceType.StFace710N;
                case "1.004":
                    return StFaceType.StFace110;
                default:
                    return StFaceType.StFace710;
            }
        }

        /// <summary>
        /// gets the device capacity
        /// </summary>
        /// <returns>the device capacity or 500, if the capacity cannot be specified</returns>
        public override int GetDeviceCapacity()
        {
            if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
            var max = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "max_faceregist");
            int i;
            return string.IsNullOrEmpty(max) || !int.TryParse(max, out i) ? 500 : i;
        }

        /// <summary>
        /// gets the device available face print capacity
        /// </summary>
        /// <returns>available face print count or 0 if the capacity cannot be specified</returns>
        public override int GetDeviceAvailableFacePrint()
        {
            if (string.IsNullOrEmpty(_deviceInfo)) { _deviceInfo = GetDeviceInfo(); }
            var real = FaceIdUtilities.TryExtractTokenData(_deviceInfo, "real_faceregist");
            int i;
            return string.IsNullOrEmpty(real) || !int.TryParse(real, out i) ? 0 : i;
        }

        public bool SetWorkCode(Dictionary<int, string> workCodes)
        {
            var strCMD = new StringBuilder();
            foreach (var workCode in workCodes)
            {
                // Work-code names are cut to at most 12 characters before sending.
                strCMD.AppendFormat("{0}=\"{1}\"", workCode.Key, (workCode.Value.Length <= 12? workCode.Value : workCode.Value.Substring(0,12)));
            }
            string result;
            return SendCommandAndGetResult(string.Format(SetWorkCodeCommand, strCMD), out result);
        }

        public bool ClearWorkCodes()
        {
            string result;
            return SendCommandAndGetResult(ClearWorkCodesCommand, out result);
        }

        public bool SetWorkStatus(Dictionary<int, string> workStatusList)
        {
            var strCMD = new StringBuilder();
            foreach (var workCode in workStatusList)
            {
                strCMD.AppendFormat("{0}=\"{1}\"", workCode.Key, (workCode.Value.Length <= 12 ? workCode.Value : workCode.Value.Substring(0, 12)));
            }
            string result;
            return SendCommandAndGetResult(string.Format(SetWorkStatusCommand, strCMD), out result);
        }
        #endregion IStFace Members

        #region New Members

        public override List<StFaceUserInfo> GetUserList()
        {
            var useridList = GetUserIds();
            var userList = new List<StFaceUserInfo>();
            foreach (var userid in useridList)
            {
                var user = GetUserInfo(userid);
                // An id whose profile cannot be parsed adds a null entry to the list.
                userList.Add(user);
            }
            return userList;
        }

        public override bool GetUserListAsync(out List<StFaceUserInfo> stFaceUserInfoes)
        {
            var userids = GetUserIds();
            stFaceUserInfoes = new List<StFaceUserInfo>();
            foreach (var userid in userids)
            {
                StFaceUserInfo stFaceUserInfo = GetUserInfo(userid);
                stFaceUserInfoes.Add(stFaceUserInfo);
            }
            return true;
        }

        public override void SendImageToDevice(string personList, string filePath)
        {
        }

        public override void GetImageFromDevice(string personNumber, string path)
        {
            throw new NotSupportedException();
        }

        public override bool GetIsItOldOrNot()
        {
            string result;
            if (SendCommandAndGetResult(GetDeviceInfoCommand, out result))
            {
                // This updates the device's flag, so later commands use the detected series.
                return _isOldFaceSeries = result.IndexOf("max") < 0;
            }
            return false;
        }

        public bool DeleteDeviceRecords()
        {
            if (DoCreateFaceLog)
            {
                try
                {
                    // The buffer is logged before the delete, so records can still be traced if
                    // the clear runs.
                    SaveFaceLog(string.Format("{0} Start Delete Record.BufferCount = {1}", Environment.NewLine, _allRecords.Count));
                    var strSaveRecords = "";
                    foreach (var allRecord in _allRecords)
                    {
                        strSaveRecords += "(" + allRecord + ")" + " , ";
                    }
                    SaveFaceLog("Buffer Records: " + strSaveRecords);
                }
                catch
                {
                }
            }

            string result = string.Empty;
            var success =
                SendCommandAndGetResult(DeleteAllRecordCommand, out result);
            if (success)
            {
                SaveFaceLog("Clear Buffer Records." + Environment.NewLine + " -------------------------");
                _allRecords.Clear();
            }
            return success;
        }

        public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
        {
            throw new NotSupportedException();
        }

        public override bool UpdateFirmware(string filePath)
        {
            throw new NotSupportedException();
        }

        public override bool GetSerialNumber(out string serialNumber)
        {
            throw new NotSupportedException();
        }

        public bool GetDayLightSaving()
        {
            string res;
            return SendCommandAndGetResult(GetDayLightCommand, out res)
                && !string.IsNullOrEmpty(res)
                && !res.ToLower().Contains("daylight disabled")
                && !string.IsNullOrEmpty(FaceIdUtilities.TryExtractTokenData(res, "start_time"))
                && !string.IsNullOrEmpty(FaceIdUtilities.TryExtractTokenData(res, "end_time"));
        }

        public bool SetDayLightSaving(bool active)
        {
            string res = string.Empty;
            bool gregorian = IsGregorianCalendarType();
            // These are month-day-hour values. The Persian pair 01-02 to 06-31 applies only if the
            // calendar check returns false.
            string startTime = gregorian ? "03-22 00" : "01-02 00";
            string endTime = gregorian ? "09-22 00" : "06-31 00";
            return SendCommandAndGetResult(string.Format(SetDayLightCommand, active ? 1 : 0, startTime, endTime), out res)
                && !string.IsNullOrEmpty(res)
                && FaceIdUtilities.TryExtractTokenData(res, "result").ToLower().Equals("success");
        }

        public bool HasNextRecord()
        {
            Logger.Log(TraceEventType.Information, string.Format("_records.Count:{0} > _currentRecordIndex + 1 : {1}", _records.Count, _currentRecordIndex + 1));
            // This is true only while at least one record remains after the current one. It throws
            // if no batch has been fetched yet.
            return (_records.Count > _currentRecordIndex + 1);
        }

        public override int GetUserGroupIndex(long userId)
        {
            throw new NotSupportedException();
        }

        public override bool SetUserGroupIndex(long userId, int userGroup)
        {
            throw new NotSupportedException();
        }

        public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
        {
            throw new NotSupportedException();
        }

        private bool IsGregorianCalendarType()
        {
            return true;
        }
        #endregion
    }
}
