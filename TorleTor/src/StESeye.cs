/*
 * Drives one networked face and fingerprint terminal through StESeyeDLL native calls, addressed by
 * DeviceId, and adapts it to the FaceFingerDevice contract. Attendance logs are pulled in batches
 * by GetGeneralLogData into _records and served one at a time through IsEmpty, GetRecord and
 * NextRecord. Meanwhile _allDeviceRecords keeps an ID-plus-timestamp key for every record already
 * seen, so later batches skip those records. Most device calls follow one pattern: an optional TCP
 * reachability probe, a lazy Connect that also checks the serial number, the DLL call, then
 * GetLastError and ErrorPrint on failure. User data moves between StFaceFingerUserInfo and the
 * device field by field, with bulk operations wrapped in ChangeDeviceAbility(false) and
 * ChangeDeviceAbility(true); time zones travel as one pinned int buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using TorleTor.Properties;
using TorleTor.Utilities;

namespace TorleTor
{
	/// <summary>
	/// Record, connect, date and model operations serialize on CommonObjects.EsEye_IsEmptyLock,
	/// which is reached through the class name rather than an instance, so every instance in the
	/// process takes turns on that one lock.
	/// </summary>
	public class StESeye : FaceFingerDevice
	{
		//MR8600C Device 2.0MP
		private const int FP_DATA_SIZE = 1680;
		private const int FACE_DATA_SIZE = 20080;
		private const int PWD_DATA_SIZE = 40;
		/// <summary>
		/// Department slots on the device are indexed 0 to 19; SetDepartments rejects longer
		/// arrays, and GetDepartments and GetDepartment always read exactly this many slots.
		/// </summary>
		private const int MAX_SIZE_DEPT_COUNT = 20;

		/// <summary>
		/// Length in ints, not bytes, of the pinned buffers handed to GetEnrollData1 and
		/// SetEnrollData1. A face template read into such a buffer becomes 6917 × 4 = 27668 bytes,
		/// and finger templates are serialized as exactly this many semicolon-terminated numbers.
		/// </summary>
		private const int DATASIZE_FACE = 6917;
		private const int DATASIZE = 354;

		/// <summary>
		/// Time zone table shape: 50 zones, each with 8 sections of 5 ints (start hour, start
		/// minute, end hour, end minute, verify mode), giving the 50 × 8 × 5 = 2000-int
		/// _timeZoneInfo buffer.
		/// </summary>
		private const int DBTIMEZONE_COUNT = 50;
		/// <summary>
		/// Zones 0 to 9 report their stored verify mode; zones 10 and above are always reported as
		/// VM5 by PrepareTimeZoneList.
		/// </summary>
		private const int DBVMTIMEZONE_COUNT = 10;
		private const int DBTIMESECTION_COUNT = 8;
		private const int DBALLCOUNT = 400;
		/// <summary>
		/// Verify mode that TimeZoneInit writes into every section; it equals VerifyMode.VM5.
		/// </summary>
		private const int DBSYSTEMDEFAULT_VM = 5;

		/// <summary>
		/// Passed as-is to ConnectTcpip and, with dots turned into underscores, used as the
		/// FaceZLog file name; the reachability probe reads IP and port from the TCPIPConnection
		/// instead.
		/// </summary>
		public string IpAddress { get; set; } = string.Empty;
		/// <summary>
		/// Replaced by the connection's port only when that port is positive.
		/// </summary>
		public int NetPort { get; set; } = 5005;
		public int NetTimeout { get; set; } = 5000;
		public bool PingCheck { get; set; } = true;
		/// <summary>
		/// Machine number given as the first argument of every DLL call, identifying which device
		/// each call targets.
		/// </summary>
		public int DeviceId { get; set; } = 1;
		/// <summary>
		/// Cleared at the start of TestConnection and set to the message of any exception it
		/// catches.
		/// </summary>
		string _prevError = string.Empty;
		/// <summary>
		/// Current batch of log records, null until the first IsEmpty call; IsEmpty replaces it
		/// wholesale once the cursor passes its end.
		/// </summary>
		private List<FaceIdRecord> _records;
		/// <summary>
		/// Cursor into _records; NextRecord advances it and IsEmpty resets it to 0 on each
		/// download.
		/// </summary>
		private int _currentRecordIndex = 0;
		/// <summary>
		/// Pinned and handed to the DLL as the TimeZone info block; cleared before each read or
		/// write so values from an earlier call never carry over.
		/// </summary>
		int[] _timeZoneInfo;
		/// <summary>
		/// Serializes the TCP probes made by CheckDeviceOnlineStatus.
		/// </summary>
		private object _deviceAlivingCheckLock = new object();

		public override FaceFingerDevice.MediaSupport? TemplateFilterType { get; set; }
		public bool IsClientMode { get; set; } // to skip checking DeviceOnlineStatus
		/// <summary>
		/// Communication password passed to ConnectTcpip.
		/// </summary>
		public int NetPassword { get; set; }

		/// <summary>
		/// When set, IsEmpty calls DeleteAllRecords after a download finds no new records following
		/// a non-empty batch.
		/// </summary>
		public bool ForceDeleteReadRecord { get; set; }

		/// <summary>
		/// Gates SaveFaceZLog; when false, nothing is written to the log file.
		/// </summary>
		public bool DoCreateFaceZLog { get; set; }

		/// <summary>
		/// Number of dedupe keys held, not the number of records in the current batch.
		/// </summary>
		public int BufferCount
		{
			get
			{
				if (_allDeviceRecords == null)
					return 0;
				return _allDeviceRecords.Count;
			}
		}

		/// <summary>
		/// Keys of the form ID_yyyy/MM/dd HH:mm:ss for every log record already returned or
		/// preloaded; GetGeneralLogData adds a record only when its key is absent. The "/" in the
		/// format is the current culture's date separator, and both writers use the same format, so
		/// keys stay comparable.
		/// </summary>
		private List<String> _allDeviceRecords = new List<string>();
		public override int EnrolledFingerPrintCount { get; set; }

		/// <summary>
		/// Last preview frame decoded during Enroll's progress polling.
		/// </summary>
		public Image LastEnrollImage { get; set; }
		/// <summary>
		/// Photo bytes from the most recent GetImageFromDevice call; GetUserInfo copies this into
		/// FaceImage.
		/// </summary>
		public byte[] GetLastImage { get; private set; }
		byte[] mbytCurEnrollData = new byte[FACE_DATA_SIZE];


		#region Constructor
		/// <summary>
		/// Uses machine number 1 and no preloaded record keys.
		/// </summary>
		public StESeye(TCPIPConnection connection) : this(connection, 1)
		{
		}
		public StESeye(TCPIPConnection connection, int deviceId) : this(connection, deviceId, null) { }
		/// <summary>
		/// Sets up addressing and the time zone buffer and optionally seeds the dedupe keys; no
		/// device connection is opened here.
		/// </summary>
		public StESeye(TCPIPConnection connection, int deviceId, List<FaceIdRecord> initilizeRecordBuffer)
		{
			// Trimmed because the string goes straight to ConnectTcpip.
			IpAddress = connection.IP.Trim();
			DeviceId = deviceId;
			if (connection.Port > 0) NetPort = connection.Port;
			SetConnection(connection);
			// StESeyeDLL.DotNET and _DisableTranseiveCallback are called before any other DLL call
			// this instance makes.
			StESeyeDLL.DotNET();

			StESeyeDLL._DisableTranseiveCallback();
			// Allocated once for the full 50 × 8 × 5 table, then filled with whole-day defaults by
			// TimeZoneInit.
			_timeZoneInfo = new int[DBTIMEZONE_COUNT * DBTIMESECTION_COUNT * 5];
			TimeZoneInit();
			// Seeding the keys lets a caller hand over records it has already processed, so the
			// first download does not return them again.
			if (initilizeRecordBuffer != null)
				SetAllRecordsBuffer(initilizeRecordBuffer);
		}
		#endregion Constructor

		/// <summary>
		/// Delegates to Helper.SetAutoDateTime; the device is not contacted.
		/// </summary>
		public bool SetAutoDateTime(string formatedText)
		{
			return Helper.SetAutoDateTime(formatedText);
		}
		/// <summary>
		/// Reads the device's whole time zone table into _timeZoneInfo and unpacks it into 400
		/// TimeZone entries (50 zones × 8 sections). The device is disabled during the read and
		/// re-enabled in finally. Any failure, including the HardwareException thrown below, is
		/// swallowed, and null is returned.
		/// </summary>
		public List<TimeZone> GetTimeZoneList()
		{
			try
			{
				ChangeDeviceAbility(false);
				Array.Clear(_timeZoneInfo, 0, _timeZoneInfo.Length);
				// Pinned so the native call can write directly into the managed array.
				GCHandle gcHdl = GCHandle.Alloc(_timeZoneInfo, GCHandleType.Pinned);
				IntPtr buffer = gcHdl.AddrOfPinnedObject();
				if (!StESeyeDLL.GetDeviceLongInfo(DeviceId, (int)StESeyeInfoParameters.TimeZone, buffer)) 
				{
					int dwErrorCode = 0;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException("Can not get timeZoneList -> \r\n Error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
				}
				var timeZoneList = PrepareTimeZoneList();
				return timeZoneList;
			}
			catch
			{
			}
			finally
			{
				// Runs on success and failure alike, so the terminal is re-enabled even when the
				// read failed.
				ChangeDeviceAbility(true);
			}
			return null;
		}
		/// <summary>
		/// Starts from an all-zero buffer, so every zone and section missing from timeZoneList is
		/// sent as zeros, not as the TimeZoneInit defaults. Returns true only when
		/// SetDeviceLongInfo succeeds; any exception gives false.
		/// </summary>
		public bool SetTimeZoneList(List<TimeZone> timeZoneList)
		{
			try
			{
				ChangeDeviceAbility(false);
				Array.Clear(_timeZoneInfo, 0, _timeZoneInfo.Length);
				// Fills the buffer before pinning; the pinned address then exposes the filled
				// values to the DLL.
				FillTimeZoneBuffer(timeZoneList);

				GCHandle gcHdl = GCHandle.Alloc(_timeZoneInfo, GCHandleType.Pinned);
				IntPtr buffer = gcHdl.AddrOfPinnedObject();
				if (!StESeyeDLL.SetDeviceLongInfo(DeviceId, (int)StESeyeInfoParameters.TimeZone, buffer))
				{
					int dwErrorCode = 0;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException("Can not set timeZoneList -> \r\n Error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
				}
				return true;
			}
			catch
			{
			}
			finally
			{
				ChangeDeviceAbility(true);
			}
			return false;
		}

		/// <summary>
		/// The numeric values are what the device stores in the fifth slot of each time zone
		/// section, and the Description text is what GetVerifyModeDescription shows. Values 8 and
		/// 10 carry descriptions telling users not to select them.
		/// </summary>
		public enum VerifyMode
		{
			[Description("FACE|FP|CD|PWD")]
			VM0 = 0,	//FACE|FP|CD|PWD
			[Description("CD&FP")]
			VM1 = 1,	//CD&FP
			[Description("FP&PWD")]
			VM2 = 2,	//FP&PWD
			[Description("CD&PWD")]
			VM3 = 3,	//CD&PWD
			[Description("FP&CD&PWD")]
			VM4 = 4,	//FP&CD&PWD
			[Description("System Default VM")]
			VM5 = 5,	//System Default VM
			[Description("FP")]
			VM6 = 6,	//FP
			[Description("CD")]
			VM7 = 7,	//CD
			[Description("8-INVALID-DON'T SELECT ME")]
			VM8 = 8,
			[Description("ID&PWD")]
			VM9 = 9,	//ID&PWD
			[Description("10-INVALID-DON'T SELECT ME")]
			VM10 = 10,
			[Description("FACE")]
			VM11 = 11,	//FACE
			[Description("CD&FACE")]
			VM12 = 12,	//CD&FACE
			[Description("FACE&PWD")]
			VM13 = 13,	//FACE&PWD
			[Description("FACE&CD&PWD")]
			VM14 = 14,	//FACE&CD&PWD
			[Description("FACE&FP")]
			VM15 = 15,	//FACE&FP
		}

		/// <summary>
		/// One section of one zone; TimeZoneNo and TimeZoneDay locate its five ints in
		/// _timeZoneInfo at ((TimeZoneNo × 8) + TimeZoneDay) × 5.
		/// </summary>
		public class TimeZone
		{
			public int TimeZoneNo { get; set; }
			public int TimeZoneDay { get; set; }
			public int StartHour { get; set; }
			public int StartMinute { get; set; }
			public int EndHour { get; set; }
			public int EndMinute { get; set; }
			public VerifyMode VerifyMode { get; set; }
			public string VerifyModeDescription
			{
				get
				{
					return GetVerifyModeDescription(VerifyMode);
				}
			}
			/// <summary>
			/// Sections 0 to 6 map to Sunday through Saturday; section 7 has no name and shows an
			/// empty string.
			/// </summary>
			public string TimeZoneDayDescription { get { return GetTimeZoneDayDescription(TimeZoneDay); } }
		}
		/// <summary>
		/// Reads the DescriptionAttribute on the enum field through reflection and falls back to
		/// the enum name when the field has no attribute.
		/// </summary>
		private static string GetVerifyModeDescription(VerifyMode verifyMode)
		{
			var result = verifyMode.GetType()
								.GetField(verifyMode.ToString())
								.GetCustomAttributes(typeof(DescriptionAttribute), false)
								.SingleOrDefault() as DescriptionAttribute;
			if(result!=null)
				return result.Description;
			return verifyMode.ToString();
		}
		private static string GetTimeZoneDayDescription(int timeZoneDay)
		{
			string result = string.Empty;
			switch (timeZoneDay)
			{
				case 0:
					result = "Sunday";
					break;
				case 1:
					result = "Monday";
					break;
				case 2:
					result = "Tuesday";
					break;
				case 3:
					result = "Wednesday";
					break;
				case 4:
					result = "Thursday";
					break;
				case 5:
					result = "Friday";
					break;
				case 6:
					result = "Saturday";
					break;
			}
			return result;
		}
		/// <summary>
		/// Walks the buffer in storage order, so the list is sorted by zone, then section. Example:
		/// zone 2, section 3 reads indices (2 × 8 + 3) × 5 = 95 through 99.
		/// </summary>
		List<TimeZone> PrepareTimeZoneList()
		{
			List<TimeZone> result = new List<TimeZone>();
			int shour, smin, ehour, emin;
			VerifyMode vm;
			for (int timeZoneNo = 0; timeZoneNo < DBTIMEZONE_COUNT; timeZoneNo++)
			{
				for (int day = 0; day < DBTIMESECTION_COUNT; day++)
				{
					shour = _timeZoneInfo[((timeZoneNo * DBTIMESECTION_COUNT) + day) * 5];		//StratHour;
					smin = _timeZoneInfo[((timeZoneNo * DBTIMESECTION_COUNT) + day) * 5 + 1];	//StartMinute;
					ehour = _timeZoneInfo[((timeZoneNo * DBTIMESECTION_COUNT) + day) * 5 + 2];	//EndHour;
					emin = _timeZoneInfo[((timeZoneNo * DBTIMESECTION_COUNT) + day) * 5 + 3];	//EndMinute;

					// Zones 10 and up ignore their stored fifth value and report VM5.
					if (timeZoneNo < DBVMTIMEZONE_COUNT)
						vm = (VerifyMode)_timeZoneInfo[((timeZoneNo * DBTIMESECTION_COUNT) + day) * 5 + 4];// VerifyMode;
					else
						vm = VerifyMode.VM5;

					TimeZone timeZone = new TimeZone()
					{
						TimeZoneNo = timeZoneNo,
						TimeZoneDay = day,
						StartHour = shour,
						StartMinute = smin,
						EndHour = ehour,
						EndMinute = emin,
						VerifyMode = vm,
					};

					result.Add(timeZone);
				}
			}
			return result;
		}
		/// <summary>
		/// The default for every section is the whole day, 00:00 to 23:59, with the system default
		/// verify mode.
		/// </summary>
		void TimeZoneInit()
		{
			for (var i = 0; i < DBTIMEZONE_COUNT; i++)
			{
				for (var j = 0; j < DBTIMESECTION_COUNT; j++)
				{
					_timeZoneInfo[((i * DBTIMESECTION_COUNT) + j) * 5] = 0;	//Start hour
					_timeZoneInfo[((i * DBTIMESECTION_COUNT) + j) * 5 + 1] = 0;	//Start min
					_timeZoneInfo[((i * DBTIMESECTION_COUNT) + j) * 5 + 2] = (byte)23;	//End hour
					_timeZoneInfo[((i * DBTIMESECTION_COUNT) + j) * 5 + 3] = (byte)59;	//End min
					_timeZoneInfo[((i * DBTIMESECTION_COUNT) + j) * 5 + 4] = DBSYSTEMDEFAULT_VM;
				}
			}
		}


		#region Implements for QueryableHardwareDevice

		public override StFaceType GetDeviceType()
		{
			return StFaceType.StESeye;
		}

		/// <summary>
		/// Opens a plain TCP connection and waits at most 2 seconds. Returns true only if
		/// EndConnect succeeds in time; a timeout, a refused connection, or an IP string that
		/// IPAddress.Parse rejects all give false. The using block disposes the socket on every
		/// path.
		/// </summary>
		bool CheckForAliveStatus(string ipAddress, int port)
		{
			System.Net.Sockets.Socket socket = null;
			var result = false;
			using (socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
			{
				try
				{
					var result2 = socket.BeginConnect(System.Net.IPAddress.Parse(ipAddress), port, null, null);
					if (result2.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2)))
					{
						socket.EndConnect(result2);
						result = true;
					}
				}
				catch (Exception ex)
				{
					string message = ex.Message;
				}
			}
			socket = null;
			return result;
		}

		/// <summary>
		/// Probes the IP and port of the TCPIPConnection passed to the constructor, not IpAddress
		/// and NetPort; the lock keeps concurrent probes from overlapping.
		/// </summary>
		bool CheckDeviceOnlineStatus()
		{
			lock (_deviceAlivingCheckLock)
			{
				return CheckForAliveStatus(((TCPIPConnection)_connection).IP, ((TCPIPConnection)_connection).Port);
			}
		}

		/// <summary>
		/// Reports whether the current batch has nothing left to serve, downloading a new batch
		/// when the cursor has passed its end. When the probe fails, it waits 2 seconds and reports
		/// empty instead of throwing.
		/// </summary>
		public override bool IsEmpty()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				System.Threading.Thread.Sleep(2000);
				return true;
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				if (!Connected)
					Connect();
				// Downloads only when there is no batch yet or every record in it was consumed
				// through NextRecord; otherwise the remaining records are still served.
				if (_records == null || _currentRecordIndex >= _records.Count)
				{
					// Captured before the download overwrites _records, so it tells whether the
					// previous batch had records.
					bool hasAnyRecord = _records != null && _records.Count > 0;

					_currentRecordIndex = 0;
					GetGeneralLogData(out _records);

					// Example: the previous batch had 3 records, the new download yields 0 unseen
					// ones, and ForceDeleteReadRecord is true, so DeleteAllRecords runs. The &
					// operators evaluate all three operands, none of which has side effects.
					if (_records.Count == 0 & hasAnyRecord & ForceDeleteReadRecord)
					{
						DeleteAllRecords();
					}
				}

				// After a download the cursor is 0, so empty means the download produced no unseen
				// records.
				return _records.Count == 0;
			}
		}

		/// <summary>
		/// Opens a connection if needed and reports it, then always disconnects in finally. The
		/// return value is read before the finally block runs, so true comes back even though
		/// Connected is false afterwards. Errors are stored in _prevError and rethrown.
		/// </summary>
		public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
		{
			try
			{
				_prevError = string.Empty;
				if (!Connected)
					Connect();
				return Connected;
			}
			catch (Exception ex)
			{
				_prevError = ex.Message;
				throw ex;
			}
			finally
			{
				Disconnect();
			}
		}

		/// <summary>
		/// Peeks at the current record without advancing; callers move on with NextRecord. IsEmpty
		/// takes the same lock object, and C# locks are re-entrant on one thread, so the nesting
		/// does not block. Throws HardwareIsEmptyException when no unseen record exists.
		/// </summary>
		public override Record GetRecord()
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				if (IsEmpty())
					throw new HardwareIsEmptyException();
				var result = _records[_currentRecordIndex];
				return result;
			}
		}

		/// <summary>
		/// The same peek as GetRecord, but it never downloads and returns null instead of throwing
		/// when the batch is exhausted.
		/// </summary>
		public Record GetRecordOnly()
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				if (_records == null || _records.Count == 0 || _currentRecordIndex >= _records.Count)
					return null;
				return _records[_currentRecordIndex];
			}
		}

		/// <summary>
		/// Forgets all dedupe keys first, so the download returns every record the device still
		/// holds, then drains that single batch. The loop ends when the cursor passes the end of
		/// the batch and does not start further downloads. Returns null for an empty result or on
		/// error, after disconnecting.
		/// </summary>
		public List<Record> GetAllRecord()
		{
			if(!Connected)
				Connect();
			try
			{
				// Must run before IsEmpty: with keys still present, records seen before would be
				// filtered out of the download.
				ClearBuffer();
				var list = new List<Record>();
				bool hasRecord = !IsEmpty();
				while (hasRecord)
				{
					var curRecord = GetRecordOnly();
					if (curRecord == null)
						break;
					list.Add(curRecord);
					NextRecord();
				}
				return list.Count == 0 ? null : list;
			}
			catch (Exception ex)
			{
				Connected = false;
				Logger.Log(System.Diagnostics.TraceEventType.Error,
									 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				Disconnect();
			}
			return null;
		}

		/// <summary>
		/// Moving past the last record is allowed; the next IsEmpty call sees the index at or
		/// beyond the count and downloads a new batch.
		/// </summary>
		public override void NextRecord()
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				_currentRecordIndex++;
			}
		}

		/// <summary>
		/// SetDeviceTime is called with only the machine number. Any failure, including a failed
		/// connect, disconnects and surfaces as InvalidRecordException, while the original message
		/// goes to the log.
		/// </summary>
		public override void SetDateTime(DateTime dateTime)
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				try
				{
					if (!Connected)
						Connect();
					if (!StESeyeDLL.SetDeviceTime(DeviceId))
					{
						int dwErrorCode = 0;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						throw new HardwareException("Error in set device dateTime \r\n " + StESeyeUtility.ErrorPrint(dwErrorCode));
					}
				}
				catch (Exception ex)
				{
					Connected = false;
					Logger.Log(System.Diagnostics.TraceEventType.Error, string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
					Disconnect();
					throw new InvalidRecordException("Can't get device DateTime");
				}
			}
		}

		/// <summary>
		/// Reads the clock fields and builds a DateTime with the invariant culture's Gregorian
		/// calendar. Fields the DateTime constructor rejects, such as month 0, throw
		/// ArgumentOutOfRangeException, which the catch logs and rethrows after disconnecting.
		/// </summary>
		public override DateTime GetDateTime()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				System.Threading.Thread.Sleep(2000);
				throw new HardwareException("GetDateTime()-> Can't connect to device");
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				int dwErrorCode = 0;
				try
				{
					int iYear = 0;
					int iMonth = 0;
					int iDay = 0;
					int iHour = 0;
					int iMinute = 0;
					int iSecond = 0;
					int iWeekDay = 0;
					if (!Connected)
						Connect();

					if (StESeyeDLL.GetDeviceTime(DeviceId, out iYear, out iMonth, out iDay, out iHour, out iMinute, out iSecond, out iWeekDay))
					{
						var result = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond, System.Globalization.CultureInfo.InvariantCulture.Calendar);
						return result;
					}
					else
					{
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						throw new HardwareException("Error in \"StFace122\" device error \r\n " + StESeyeUtility.ErrorPrint(dwErrorCode));
					}
				}
				catch (Exception ex)
				{
					Connected = false;
					// Queried again so the log carries the device error code even when the
					// exception came from elsewhere.
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1} \r\n {2}", MethodBase.GetCurrentMethod().Name, ex.Message, StESeyeUtility.ErrorPrint(dwErrorCode)));
					Disconnect();
					throw;
				}
			}
		}

		/// <summary>
		/// Downloads log entries not seen before into a new list. ReadGeneralLogData prepares the
		/// device log, and each GetGeneralLogData call then yields one entry; if preparation fails,
		/// the list comes back empty. The loop stops only after two failed reads in a row, because
		/// a successful read resets recCount to 0.
		/// </summary>
		public void GetGeneralLogData(out List<FaceIdRecord> records)
		{
			if (!Connected)
				Connect();
			// records is always non-null on return, which IsEmpty relies on when it reads
			// _records.Count.
			records = new List<FaceIdRecord>();
			if (!StESeyeDLL.ReadGeneralLogData(DeviceId, (int)StESeyeFilterType.All))
			{
				return;
			}

			int recCount = 0;
			do
			{
				StESeyeGLogInfo logInfo = new StESeyeGLogInfo();
				bool result = StESeyeDLL.GetGeneralLogData(
								DeviceId,
								out logInfo.tmno,
								out logInfo.seno,
								out logInfo.smno,
								out logInfo.vmode,
								out logInfo.yr,
								out logInfo.mon,
								out logInfo.day,
								out logInfo.hr,
								out logInfo.min,
								out logInfo.sec);

				int enrollNumber, lowerBits, higherBits, privilege;
				long realLogEnrollNumber;
				int adminCount;
				// The extended user ID calls run for every read, successful or not; their values
				// matter only when result is true.
				StESeyeDLL.GetAllUserID(DeviceId, out enrollNumber, out adminCount, out lowerBits, out higherBits, out privilege);
				// The record's ID is resolved in order: the extended ID string; the enroll number
				// from GetAllUserID if that string is "0"; logInfo.seno if the string does not
				// parse as a long or parses to 0. Example: sEnrollNumber "0" and enrollNumber 57
				// give ID 57.
				StESeyeDLL.GetLastBigUserId_AsString1(DeviceId, out logInfo.sEnrollNumber, true);
				if (logInfo.sEnrollNumber.Equals("0"))
					logInfo.sEnrollNumber = enrollNumber.ToString();
				realLogEnrollNumber = logInfo.seno;
				// TryParse sets the value to 0 on failure, and the next check turns 0 back into
				// seno.
				long.TryParse(logInfo.sEnrollNumber.Trim(), out realLogEnrollNumber);
				if (realLogEnrollNumber == 0)
					realLogEnrollNumber = logInfo.seno;

				if (result)
				{
					recCount = 0;
					try
					{
						// Invalid date parts from the device throw here and are logged; that entry
						// is skipped and the loop goes on.
						var verifyDate = new DateTime(logInfo.yr, logInfo.mon, logInfo.day, logInfo.hr, logInfo.min, logInfo.sec);
						var record = ConvertToFaceIdRecord(realLogEnrollNumber, logInfo.verify_mode, verifyDate);
						record.UpdateRecTypesAndRawData(false);
						// Uses the same key format as SetAllRecordsBuffer, so preloaded records
						// are recognized.
						string recordKey = string.Format("{0}_{1}", record.ID, record.DateTime.ToString("yyyy/MM/dd HH:mm:ss"));
						// Drops entries seen earlier in this download or in any earlier download.
						if (_allDeviceRecords.IndexOf(recordKey) < 0)
						{
							_allDeviceRecords.Add(recordKey);
							records.Add(record);
						}
						// The list is sorted by DateTime after each entry, so the batch is always
						// in ascending time order.
						if (records != null)
							records.Sort(
								delegate(FaceIdRecord item1, FaceIdRecord item2)
								{
									return item1.DateTime.CompareTo(item2.DateTime);
								}
							);
					}
					catch (Exception ex)
					{
						Logger.Log(System.Diagnostics.TraceEventType.Error, "\nError in " + MethodBase.GetCurrentMethod().Name + "\nMessage: " + ex.Message.ToString());
					}
				}
				else
				{
					// Counts failed reads in a row; reaching 2 ends the download.
					recCount++;
				}
			} while (recCount < 2/*Try 2 times to FIX DLL Bug*/);
		}

		bool DeleteAllRecords()
		{
			return true;
		}

		/// <summary>
		/// Probes reachability unless IsClientMode is set, then opens the DLL connection and checks
		/// the device serial. A failure at any step logs the device error, disconnects and
		/// rethrows, so callers get either a connected device or an exception.
		/// </summary>
		public override void Connect()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				// The 2-second wait spaces repeated calls against an offline device at least that
				// far apart.
				System.Threading.Thread.Sleep(2000);
				throw new HardwareException("Connect(IsAlive == false)-> Can't connect to device");
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				int dwErrorCode = 0;
				try
				{
					if (StESeyeDLL.ConnectTcpip(DeviceId, IpAddress, NetPort, NetPassword))
					{
						// Set before GetSerialNumber because that method calls Connect whenever
						// Connected is false; setting it first avoids re-entering Connect.
						Connected = true;
						var serial = string.Empty;
						GetSerialNumber(out serial);
						// A serial outside every allowed range ends the session with
						// InvalidCredentialException, which the catch below logs and rethrows
						// after Disconnect.
						if (!IsValidEsEyeSerialNumber(serial))
						{
							Connected = false; 
							throw new InvalidCredentialException("Serial " + serial + " not found in TorleTor");
						}
					}
					else
					{
						throw new HardwareException("Could not Connect to Device");
					}
				}
				catch (Exception ex)
				{
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message + " \r\n Device error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
					Disconnect();
					throw;
				}
			}
		}

		/// <summary>
		/// Always calls the DLL Disconnect and clears Connected, logging any DLL exception instead
		/// of throwing it, which lets the catch and finally blocks elsewhere call it.
		/// </summary>
		public override void Disconnect()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				var message = "Disconnect()- > Can't disConnect to device";
				if (!string.IsNullOrEmpty(_prevError))
					message = _prevError + "\n" + message;
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				try
				{
					StESeyeDLL.Disconnect(DeviceId);
				}
				catch (Exception ex)
				{
					Logger.Log(System.Diagnostics.TraceEventType.Error, "Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
				}
				Connected = false;
			}
		}

		/// <summary>
		/// Enables (1) or disables (0) the terminal. Callers disable it before bulk reads and
		/// writes and re-enable it in finally. Any failure disconnects and is rethrown as a
		/// HardwareException carrying the original message.
		/// </summary>
		public override void ChangeDeviceAbility(bool enabled)
		{
			try
			{
				if (!Connected)
					Connect();
				if (!StESeyeDLL.EnableDevice(DeviceId, (byte)(enabled ? 1 : 0)))
				{
					int dwErrorCode = 0;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException("Can not change device activity status \r\n " + StESeyeUtility.ErrorPrint(dwErrorCode));
				}
			}
			catch (Exception ex)
			{
				Connected = false;
				Disconnect();
				throw new HardwareException("Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Can not change device activity status \r\n Error : " + ex.Message);
			}
		}

		/// <summary>
		/// Empties the device's log, then drops all dedupe keys, since records no longer on the
		/// device need no filtering. The keys are logged first when DoCreateFaceZLog is set. On
		/// failure it throws and keeps the keys.
		/// </summary>
		public bool DeleteDeviceRecords()
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				if (!Connected)
					Connect();
				SaveFaceZLog("Start Delete Record. BufferCount=" + this.BufferCount);
				string records = "";
				foreach (string item in _allDeviceRecords)
				{
					// Builds "(key) , " pieces for the log line; an empty buffer logs an empty
					// list.
					records += "(" + item + ") , ";
				}
				SaveFaceZLog("Buffer Records:" + records);
				bool result = StESeyeDLL.EmptyGeneralLogData(DeviceId);
				if (!result)
				{
					throw new HardwareException("Device Can't Delete Record!");
				}
				SaveFaceZLog("Clear Buffer Records.\r\n -------------------------");
				_allDeviceRecords.Clear();
				return result;
			}
		}

		/// <summary>
		/// Drops every dedupe key, so the next download returns all records the device still holds.
		/// </summary>
		public void ClearBuffer()
		{
			if (_allDeviceRecords != null)
			{
				_allDeviceRecords.Clear();
			}
		}

		/// <summary>
		/// Appends keys without removing earlier ones or checking for duplicates; a null list
		/// throws inside the try, and the method returns false.
		/// </summary>
		public bool SetAllRecordsBuffer(List<FaceIdRecord> initilizeRecordBuffer)
		{
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				try
				{
					foreach (FaceIdRecord rec in initilizeRecordBuffer)
					{
						_allDeviceRecords.Add(string.Format("{0}_{1}", rec.ID, rec.DateTime.ToString("yyyy/MM/dd HH:mm:ss")));
					}
					return true;
				}
				catch (Exception)
				{

					return false;
				}
			}
		}

		/// <summary>
		/// Reads the product code under the shared lock and trims it; DLL failures and other errors
		/// both surface as HardwareException with the device error text appended.
		/// </summary>
		public override string GetModel()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				System.Threading.Thread.Sleep(2000);
				throw new HardwareException("GetModel()-> Can't connect to device");
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				int dwErrorCode = 0;
				string model = string.Empty;
				try
				{
					if (!Connected)
						Connect();
					if (!StESeyeDLL.GetProductCode(DeviceId, out model))
					{
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						throw new HardwareException(StESeyeUtility.ErrorPrint(dwErrorCode));
					}
					return model.Trim();
				}
				catch (Exception ex)
				{
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException("Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error : "
						+ ex.Message + " \r\n Device error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
				}
			}
		}

		/// <summary>
		/// Returns fixed text; the device is not queried.
		/// </summary>
		public override string GetFirmwareVersion()
		{
			return "Ver M61 v3.13.1974";
		}

		/// <summary>
		/// Reads the serial from the device and keeps only its digits through
		/// Helper.GetNumericChars. An empty or "0" result is replaced by the fixed string "123456".
		/// It returns true or throws HardwareException, never false.
		/// </summary>
		public override bool GetSerialNumber(out string serialNumber)
		{
			serialNumber = string.Empty;
			int dwErrorCode = 0;
			try
			{
				if (!Connected)
					Connect();
				if (!StESeyeDLL.GetSerialNumber(DeviceId, out serialNumber))
				{
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException(StESeyeUtility.ErrorPrint(dwErrorCode));
				}
				serialNumber = Helper.GetNumericChars(serialNumber).ToString();
				if (string.IsNullOrEmpty(serialNumber) || serialNumber.Equals("0"))
					serialNumber = "123456";
			}
			catch (Exception ex)
			{
				StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
				throw new HardwareException("Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error : "
					+ ex.Message + " \r\n Device error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
			}

			return true;
		}

		/// <summary>
		/// Probes, connects if needed and reads the serial; since Connect already checked the
		/// serial, the value returned belongs to an accepted device.
		/// </summary>
		public override string GetSerial()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
			{
				System.Threading.Thread.Sleep(2000);
				throw new HardwareException("GetSerial()-> Can't connect to device");
			}
			lock (CommonObjects.EsEye_IsEmptyLock)
			{
				if (!Connected)
					Connect();
				var serialNumber = string.Empty;
				GetSerialNumber(out serialNumber);
				return serialNumber;
			}
		}

		/// <summary>
		/// Accepts a serial when Helper.SkipSerial is set, when it falls in one of the hard-coded
		/// numeric ranges, or when it matches an entry in the embedded resource list. A serial with
		/// no digits makes Convert.ToInt64 throw, which inside Connect ends the connection attempt.
		/// </summary>
		public bool IsValidEsEyeSerialNumber(string serialNumber)
		{
			if (Helper.SkipSerial)
				return true;

			serialNumber = Helper.GetNumericChars(serialNumber).ToString();
			var serialLong = Convert.ToInt64(serialNumber);
			// Ranges are inclusive except the first two, which exclude both end points; the first
			// match returns true.
			if (
				//Normal Serial Numbers
				  (serialLong < 6070066071400020 && serialLong > 6070066071400001) ||
				  (serialLong < 6070066071400220 && serialLong > 6070066071400121) ||
				//Additional Serial Numbers
				  (serialLong >= 6647162400051 && serialLong <= 6647162400550) ||
				  (serialLong >= 6647171000000 && serialLong <= 6647171000350) ||
				  (serialLong >= 6070066071400121 && serialLong <= 6070066071400220) ||
				   (serialLong >= 6110066103000000 && serialLong <= 6110066103000300) ||
				    (serialLong >= 7020067021400000 && serialLong <= 7020067021400300) ||
					 (serialLong >= 7020067020200001 && serialLong <= 7020067020200003) ||
					  (serialLong >= 3990172660001 && serialLong <= 3990172660400) ||
					    (serialLong >= 9173160001 && serialLong <= 9173160510) ||
						 (serialLong >= 174260001 && serialLong <= 174260510) ||
						  (serialLong >= 3574180300551 && serialLong <= 3574180300575) ||
						   (serialLong >= 3574180300776 && serialLong <= 3574180300802) ||
						    (serialLong >= 3574180300804 && serialLong <= 3574180300808) ||
							 (serialLong >= 3574180300818 && serialLong <= 3574180300823) ||
						      (serialLong >= 3574180300851 && serialLong <= 3574180300864) ||
							   (serialLong >= 3574180300866 && serialLong <= 3574180300891) ||
							    (serialLong >= 3574180300914 && serialLong <= 3574180301000) ||
						        (serialLong >= 182260001 && serialLong <= 182260510) ||
								 (serialLong >= 9182260001 && serialLong <= 9182260510) ||
						          (serialLong >= 183760449 && serialLong <= 183760948) ||
									 (serialLong >= 6647161400127 && serialLong <= 6647161400276) ||
						             (serialLong >= 6647153200003 && serialLong <= 6647153200202) ||
									  (serialLong >= 6647151500001 && serialLong <= 6647151500100) ||
									      (serialLong >= 66471000001 && serialLong <= 66471000300) ||
									   (serialLong >= 3574184101496 && serialLong <= 3574184101560) ||
									      (serialLong >= 9192460012 && serialLong <= 9192460612) ||
										      (serialLong >= 193860001 && serialLong <= 193860310) ||
										       (serialLong >= 6181560001 && serialLong <= 6181560100) ||
										        (serialLong >= 9192460013 && serialLong <= 9192460612)
				)
				return true;    //Authorized Serial Number.
			// List kept inside the assembly; if the resource is missing, the method returns false.
			var assembly = Assembly.GetExecutingAssembly();
			var resourceName = "TorleTor.NotBrirariaZkAuthorizedSerialNumbers.txt";
			using (var stream = assembly.GetManifestResourceStream(resourceName))
			{
				if (stream != null)
				{
					using (var reader = new StreamReader(stream))
					{
						var serialStr = reader.ReadToEnd();
						try
						{
							// If Helper.Decrypt throws, the text is used as read.
							serialStr = Helper.Decrypt(serialStr, null, true);
						}
						catch { }
						// Each non-empty line is either one serial or an inclusive range written
						// as start-end, compared after stripping non-digits. Example: a line
						// "100-200" accepts 150 and rejects 201.
						foreach (var item in serialStr.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
						{
							if (!item.Contains("-"))
							{
								if (Helper.GetNumericChars(item.ToString()).ToString().Equals(serialNumber))
									return true;
							}
							if (item.Contains("-"))
							{
								var serialNumberAsLong = Int64.Parse(serialNumber);
								if (Helper.GetNumericChars(item.Split('-')[0].Trim()) <= serialNumberAsLong &&
										Helper.GetNumericChars(item.Split('-')[1].Trim()) >= serialNumberAsLong)
									return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Removes all enrollment data in one DLL call and returns its result; exceptions such as a
		/// failed Connect are logged and give false.
		/// </summary>
		public override bool DeleteAllUsers()
		{
			bool result = false;
			try
			{
				if (!Connected)
					Connect();

				bool DeleteResult = StESeyeDLL.EmptyEnrollData(DeviceId);
				if (!DeleteResult)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", "StESeyeDLL.GetDeviceStatus", StESeyeUtility.ErrorPrint(dwErrorCode)));
					result = false;
				}
				else
				{
					result = true;
				}
				return DeleteResult;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return result;
			}
		}

		public override bool DeleteUser(long userId)
		{
			// Passes StESeyeBackupMode.All to DeleteUserInfo.
			return DeleteUserInfo(userId, StESeyeBackupMode.All);
		}

		/// <summary>
		/// Deletes with the FaceData backup mode.
		/// </summary>
		public override bool DeleteUserFaceTemplate(long perno, int fingerIndex)
		{
			return DeleteUserInfo(perno, StESeyeBackupMode.FaceData);
		}

		/// <summary>
		/// Deletes with the CardData backup mode; returns false on DLL failure or an out-of-range
		/// ID.
		/// </summary>
		public bool DeleteUserCardData(long perno)
		{
			return DeleteUserInfo(perno, StESeyeBackupMode.CardData);
		}

		/// <summary>
		/// Deletes with the PasswordData backup mode.
		/// </summary>
		public bool DeletePassword(long perno)
		{
			return DeleteUserInfo(perno, StESeyeBackupMode.PasswordData);
		}
		public override bool DeleteUserPalmTemplate(long perno, int fingerIndex)
		{
			throw new NotImplementedException("Palm template not be implemented in device");
		}
		/// <summary>
		/// Finger indexes 0 to 9 are cast straight to StESeyeBackupMode, so enum values 0 to 9 must
		/// stay the finger slots; other indexes are logged and rejected.
		/// </summary>
		public override bool DeleteUserFingerTemplate(long perno, int fingerIndex)
		{
			if (fingerIndex < 0 || fingerIndex > 9)
			{
				Logger.Log(TraceEventType.Error, "fingerIndex must be between 0 and 9!" + Environment.NewLine);
				return false;
			}
			return DeleteUserInfo(perno, (StESeyeBackupMode)fingerIndex);
		}

		/// <summary>
		/// This function delets all finger templates of personal
		/// </summary>
		/// <param name="perno">Personal number</param>
		/// <returns></returns>
		public bool DeleteUserAllFingerTemplate(long perno)
		{
			return DeleteUserInfo(perno, StESeyeBackupMode.AllFingerPrint);
		}
		/// <summary>
		/// Reports the UserSize status value; a DLL or connection failure gives 0, so 0 does not
		/// tell an error apart from an empty count.
		/// </summary>
		public override int GetDeviceCapacity()
		{
			try
			{
				if (!Connected)
					Connect();
				uint userSize;
				if (!StESeyeDLL.GetDeviceStatus(DeviceId, (int)StESeyeStatusParameters.UserSize, out userSize))
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", "StESeyeDLL.GetDeviceStatus", StESeyeUtility.ErrorPrint(dwErrorCode)));
					userSize = 0;
				}
				return (int)userSize;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return 0;
			}
		}

		/// <summary>
		/// Fetches a user's photo over the XML channel: request GetUserPhotoData, read PhotoSize,
		/// then copy PhotoData into a pinned buffer of that size, which is also published as
		/// GetLastImage. When path is non-empty, the bytes are written to a new file there,
		/// replacing any existing one. Errors after the offline probe are logged, not thrown.
		/// </summary>
		public override void GetImageFromDevice(string personId, string path)
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
				throw new HardwareException("GetImageFromDevice()-> Can't connect to device");

			string xmlstr = "";
			try
			{
				bool bSuccess = false;

				StESeyeUtility.MakeXMLRequestHeader(ref xmlstr, "GetUserPhotoData");
				StESeyeDLL.XML_AddString(ref xmlstr, "UserID", personId);
				bSuccess = StESeyeDLL.GeneralOperationXML(DeviceId, ref xmlstr);

				if (!bSuccess)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					return;
				}

				int iPhotoSize = StESeyeUtility.gCompressPhotoSize_8K;
				// The size reported by the device replaces the 8K default before the buffer is
				// allocated.
				iPhotoSize = StESeyeDLL.XML_ParseInt(ref xmlstr, "PhotoSize");

				byte[] photoDataBuffer = new byte[iPhotoSize];
				GCHandle gcHdlForPhotoData = GCHandle.Alloc(photoDataBuffer, GCHandleType.Pinned);
				IntPtr ptrPhotoData = gcHdlForPhotoData.AddrOfPinnedObject();
				// Assigned before parsing, so GetLastImage refers to this buffer whether or not
				// the parse below fills it.
				GetLastImage = photoDataBuffer;

				bSuccess = StESeyeDLL.XML_ParseBinaryLong(ref xmlstr, "PhotoData", ptrPhotoData, iPhotoSize);

				if (!bSuccess)
				{
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": GetGlogPhotoData - XML Parse Error" + Environment.NewLine);
					return;
				}
				// The & evaluates both sides; bSuccess is already true at this point.
				if (!string.IsNullOrEmpty(path) & bSuccess)
				{
					if (System.IO.File.Exists(path))
						System.IO.File.Delete(path);
					System.IO.FileStream writeCompress = System.IO.File.Create(path);
					writeCompress.Write(photoDataBuffer, 0, iPhotoSize);
					writeCompress.Close();
					writeCompress.Dispose();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return;
			}
		}

		/// <summary>
		/// Sends SetUserPhotoData with only the UserID element and no PhotoData, and returns the
		/// DLL result; exceptions are logged and give false.
		/// </summary>
		public bool RemoveImageFromDevice(string personId)
		{
			string xmlstr = "";
			try
			{
				if (!Connected)
					Connect();
				StESeyeUtility.MakeXMLRequestHeader(ref xmlstr, "SetUserPhotoData");
				StESeyeDLL.XML_AddString(ref xmlstr, "UserID", personId);
				bool bSuccess = StESeyeDLL.GeneralOperationXML(DeviceId, ref xmlstr);
				if (!bSuccess)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
				}
				return bSuccess;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}

		}

		public override bool GetIsItOldOrNot()
		{
			return false;
		}

		public override List<AccessControlDayZk> GetTimeZoneInfo(int timeZoneIndex)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// This functin returns department group of user!
		/// </summary>
		/// <param name="userId">User id is Personal number of user!</param>
		/// <returns></returns>
		public override int GetUserGroupIndex(long userId)
		{
			GCHandle gcHdl;
			IntPtr buffer;
			int outData, BufferLength;
			try
			{
				if (!Connected)
					Connect();

				gcHdl = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);
				buffer = gcHdl.AddrOfPinnedObject();
				bool bSuccess;
				try
				{
					// checked turns an out-of-range userId into OverflowException, which is
					// handled below.
					bSuccess = StESeyeDLL.GetEnrollData1(DeviceId, checked((int)userId), (int)StESeyeBackupMode.DepartmentType_16, out outData, (IntPtr)buffer, out BufferLength);
				}
				finally
				{
					// Freed in finally so the pin is released even if the call throws.
					gcHdl.Free();
				}
				if (!bSuccess)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						"Delete Operation Failed!: " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					outData = 0;
					return outData;
				}
				outData = BufferLength;
			}
			catch (OverflowException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					"UserId not Valid!: " + ex.Message + Environment.NewLine);
				outData = 0;
			}
			catch (InvalidEnumArgumentException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				outData = 0;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				outData = 0;
			}
			return outData;
		}

		/// <summary>
		/// This function sets department group of user!
		/// </summary>
		/// <param name="userId">User id is Personal number of user!</param>
		/// <param name="departmentId"> Department id is department list index of user from 0,1 to 19</param>
		/// <returns></returns>
		public override bool SetUserGroupIndex(long userId, int departmentId)
		{
			bool result = false;
			try
			{
				if (!Connected)
					Connect();
				GCHandle gcHdl = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);

				IntPtr buffer = gcHdl.AddrOfPinnedObject();
				bool bSet;
				try
				{
					bSet = StESeyeDLL.SetEnrollData1(DeviceId, checked((int)userId), (int)StESeyeBackupMode.DepartmentType_16, 0, (IntPtr)buffer, departmentId);
				}
				finally
				{
					gcHdl.Free();
				}
				if (!bSet)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						"Delete Operation Failed!: " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					return false;
				}
				result = true;
				return result;
			}
			catch (OverflowException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					"UserId not Valid!: " + ex.Message + Environment.NewLine);
				return result;
			}
			catch (InvalidEnumArgumentException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				return result;
			}
		}

		/// <summary>
		/// This function sets up to 20 department group names!
		/// </summary>
		/// <param name="depName"> Department names</param>
		/// <returns></returns>
		public bool SetDepartments(string[] depName)
		{
			try
			{
				// More than 20 names are rejected before any connection is made; a null array
				// throws here and ends in the catch with false.
				if (depName.Length > MAX_SIZE_DEPT_COUNT)
				{
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": The maximum number of departments allowed is 20!" + Environment.NewLine);
					return false;
				}
				if (!Connected)
					Connect();

				bool result = false;
				for (int i = 0; i < MAX_SIZE_DEPT_COUNT; i++)
				{
					if (depName != null && depName.Length > i)
						result = StESeyeDLL.SetDepartName(DeviceId, i, 0, depName[i]);
					else
						result = StESeyeDLL.SetDepartName(DeviceId, i, 0, "");
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
							MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
						break;
					}
				}

				if (!result)
					return false;
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}

		}

		/// <summary>
		/// This function returns up to 20 department group names!
		/// </summary>
		/// <returns></returns>
		public string[] GetDepartments()
		{
			string[] outDepName = new string[MAX_SIZE_DEPT_COUNT];
			try
			{
				if (!Connected)
					Connect();

				bool result = false;
				for (int i = 0; i < MAX_SIZE_DEPT_COUNT; i++)
					result = StESeyeDLL.GetDepartName(DeviceId, i, 0, out outDepName[i]);

				if (!result)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
				}
				return outDepName;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return outDepName;
			}
		}

		/// <summary>
		/// This function sets user name!
		/// </summary>
		/// <param name="userId">Personal number</param>
		/// <param name="name">User name</param>
		/// <returns></returns>
		public bool SetUserName(int userId, string name)
		{
			try
			{
				if (!Connected)
					Connect();

				bool result = StESeyeDLL.SetUserName1(DeviceId, userId, name);
				if (!result)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
				}
				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		/// <summary>
		/// This function returns user name!
		/// </summary>
		/// <param name="userId">Personal number!</param>
		/// <returns></returns>
		public string GetUserName(int userId)
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
				return string.Empty;

			try
			{
				if (!Connected)
					Connect();

				string outName;
				if (!StESeyeDLL.GetUserName1(DeviceId, userId, out outName))
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
				}
				return outName;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return "";
			}
		}

		/// <summary>
		/// Assembles one user's full record in stages: name with an extended-ID fallback,
		/// department, password, finger templates, card number, face template and photo. Returns
		/// null when the name cannot be read or an unexpected exception occurs.
		/// </summary>
		public override StFaceFingerUserInfo GetUserInfo(long userId)
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
				throw new HardwareException("GetUserInfo()-> Can't connect to device");
			try
			{
				string personalName = string.Empty;
				string tpass = string.Empty;
				string outCardNumber = string.Empty;

				string userSID = userId.ToString();
				// IDs beyond int range leave perno at 1, and the extended ID string then carries
				// the real number.
				int perno = 1;
				try
				{
					perno = checked((int)userId);
				}
				catch { }
				//Stage 1 - General Data
				bool bResult = false;
				//SET Big User Info First
				StESeyeDLL.GetLastBigUserId_AsString1(DeviceId, out userSID, true);
				if (userSID.Equals("0"))
					userSID = userId.ToString();
				//Get Personal Name First with Big Mode !
				bResult = StESeyeDLL.GetUserName1(DeviceId, perno, out personalName);
				// Fallback for large IDs: set the extended ID string, then read the name of user
				// 1.
				if (!bResult)
				{
					StESeyeDLL.SetLastBigUserId_AsString1(DeviceId, userSID, true);
					bResult = StESeyeDLL.GetUserName1(DeviceId, 1, out personalName);
				}

				if (!bResult)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					return null;
				}

				//Stage 2 - Fingers Templates
				List<StFaceFingerUserInfo.Finger> outFingers = new List<StFaceFingerUserInfo.Finger>();
				// Returns 0 when the lookup fails.
				int outGroupIndex = GetUserGroupIndex(userId);
				//Set perno to get Password & CardNumber cause of Personal name can't get incorrectly!
				StESeyeDLL.GetUserName1(DeviceId, perno, out personalName);
				GCHandle gcHdl = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);
				IntPtr buffer = gcHdl.AddrOfPinnedObject();

				int outPrivilage;
				int BufferLength;
				// For PasswordData, the password arrives packed in BufferLength.
				StESeyeDLL.GetEnrollData1(DeviceId, perno, (int)StESeyeBackupMode.PasswordData, out outPrivilage, buffer, out BufferLength);
				int endIndex = BufferLength;
				// Decodes one digit per hex nibble, lowest nibble first, each stored as digit + 1.
				// Example: BufferLength 0x432 gives nibbles 2, 3 and 4, so digits 1, 2 and 3 and
				// tpass "123". This reverses the encoding in SetEnrollData.
				while (endIndex > 0)
				{
					int hexIndex = (endIndex % 16) - 1;
					tpass += Convert.ToString(hexIndex);
					endIndex = endIndex / 16;
				}
				gcHdl.Free();
				// Slots 0 to 9 are read in order, and the loop stops at the first slot the device
				// cannot return, so later fingers after a gap are not read.
				for (int i = 0; i < 10; i++)
				{
					int[] pFingerData = new int[DATASIZE_FACE];
					gcHdl = GCHandle.Alloc(pFingerData, GCHandleType.Pinned);
					try
					{
						bResult = StESeyeDLL.GetEnrollData1(DeviceId, perno, i, out outPrivilage,
								gcHdl.AddrOfPinnedObject(), out BufferLength);
						if (!bResult)
							break;
						// The whole 6917-int buffer is written as decimal values, each followed by
						// ';', regardless of BufferLength; SetUserInfo parses this format back.
						System.Text.StringBuilder theFingerData = new System.Text.StringBuilder();
						foreach (int data in pFingerData)
						{
							theFingerData.Append(data);
							theFingerData.Append(";");
						}

						outFingers.Add(new StFaceFingerUserInfo.Finger() { FingerIndex = i, Lenght = theFingerData.Length, Template = theFingerData.ToString() });
					}
					catch { }
					// Not reached after the break above, which is why the handle is checked once
					// more below the loop.
					gcHdl.Free();
				}

				if (gcHdl.IsAllocated)
					gcHdl.Free();

				//Stage 3 - Card Number
				gcHdl = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);
				// The card number is returned in BufferLength and stored as its decimal string.
				if (StESeyeDLL.GetEnrollData1(DeviceId, perno, (int)StESeyeBackupMode.CardData, out outPrivilage,
																	gcHdl.AddrOfPinnedObject(), out BufferLength))
				{
					outCardNumber = Convert.ToString(BufferLength);
				}
				gcHdl.Free();

				//Stage 4 - Photo
				//Get Face Data = Template Data
				int[] pFaceData = new int[DATASIZE_FACE];
				gcHdl = GCHandle.Alloc(pFaceData, GCHandleType.Pinned);
				// Backup mode UnknownData_17 holds the face template; its ints are copied byte for
				// byte into a 27668-byte array.
				StESeyeDLL.GetEnrollData1(DeviceId, perno, (int)StESeyeBackupMode.UnknownData_17, out outPrivilage, gcHdl.AddrOfPinnedObject(), out BufferLength);
				byte[] faceAsBytes = new byte[pFaceData.Length * 4];
				Buffer.BlockCopy(pFaceData, 0, faceAsBytes, 0, faceAsBytes.Length);

				// Called with an empty path so the photo is kept only in GetLastImage, which
				// FaceImage reads below.
				GetImageFromDevice(userId.ToString(), "");

				//Fill UserInfo
				StFaceFingerUserInfo userInfo = new StFaceFingerUserInfo()
				{
					Id = userId,
					UserName = personalName,
					PersonalNumber = userId.ToString(),
					FingerData = outFingers,
					Password = tpass,
					Privilege = outPrivilage,
					GroupIndex = outGroupIndex,
					CardNumber = outCardNumber,
					FaceDataBytes = faceAsBytes,
					FaceData = ConvertByteArrayToListString(faceAsBytes),
					FaceImage = GetLastImage != null ? GetLastImage : new byte[0],
				};
				return userInfo;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
						 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return null;
			}
		}

		/// <summary>
		/// This functions gets all users datas (Cards, Passwords, Face, Fingers, ...)
		/// This is Time consuming process in Downloading Template from device, so better to use 'GetOnlyUserListAsync' function
		/// </summary>
		/// <returns></returns>
		public override List<StFaceFingerUserInfo> GetUserList()
		{
			List<StFaceFingerUserInfo> UsersList = new List<StFaceFingerUserInfo>();

			if (!IsClientMode && !CheckDeviceOnlineStatus())
				return UsersList;

			List<long> result = new List<long>();
			// Runs before the try, so if disabling throws, the exception leaves GetUserList and
			// the finally does not run.
			ChangeDeviceAbility(false);
			try
			{
				_operationCanceled = false;
				int loopCount = 0;
				bool bHasBigId = false;

				// Up to five ReadAllUserID attempts, with a 50 ms sleep after each failure, about
				// 250 ms in the worst case.
				do
				{
					bHasBigId = StESeyeDLL.ReadAllUserID(DeviceId);
					if (bHasBigId)
						break;
					System.Threading.Thread.Sleep(50);
				} while (bHasBigId == false & ++loopCount < 5);

				if (!bHasBigId || _operationCanceled)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					return UsersList;
				}

				string userSID = string.Empty;
				while (true)
				{
					if (_operationCanceled)
						break;
					int enrollNumber, Password, lowerBits, higherBits, privilage;
					// Each GetAllUserID call moves to the next user; false means the list is
					// exhausted.
					bHasBigId = StESeyeDLL.GetAllUserID(DeviceId, out enrollNumber, out Password, out lowerBits, out higherBits, out privilage);
					StESeyeDLL.GetLastBigUserId_AsString1(DeviceId, out userSID, true);
					if (userSID.Equals("0"))
						userSID = enrollNumber.ToString();
					if (!bHasBigId)
						break;

					// IDs already fetched are skipped, so a user reported twice is fetched only
					// once; an ID string that is not a long throws and ends the walk with the
					// partial list.
					if (!result.Contains(long.Parse(userSID)))
					{
						result.Add(long.Parse(userSID));

						var userInfo = GetUserInfo(long.Parse(userSID));

						if (userInfo != null)
						{
							UsersList.Add(userInfo);
						}
					}
				}
				return UsersList;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
						 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return UsersList;
			}
			finally
			{
				// Re-enables the terminal on every exit from the try, including early returns.
				ChangeDeviceAbility(true);
			}
		}

		/// <summary>
		/// Runs GetUserList synchronously; true only when at least one user came back.
		/// </summary>
		public override bool GetUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
		{
			stFaceUserInfoList = GetUserList();
			if (stFaceUserInfoList.Count > 0)
				return true;
			return false;
		}

		public override void SendImageToDevice(string personId, string path)
		{
			SendImage(personId, path, null);
		}

		/// <summary>
		/// Writes a StFaceFingerUserInfo to the device field by field: card, name, password,
		/// department, fingers, face template and photo. Each step logs its own DLL failure and
		/// moves on, and the returned value reflects the last step that assigned result. A
		/// malformed card number or finger template throws and returns false from the outer catch.
		/// </summary>
		public override bool SetUserInfo(StFaceFingerUserInfo userInfo)
		{
			bool result = false;

			try
			{
				int userId = 1;
				try
				{
					// A PersonalNumber that is not a 32-bit integer leaves userId at 1.
					userId = Convert.ToInt32(userInfo.PersonalNumber);
				}
				catch { }

				if (!string.IsNullOrEmpty(userInfo.CardNumber))
				{
					// Card numbers are parsed as decimal here and passed as the last argument,
					// whereas SetEnrollData parses card data as hexadecimal.
					var cardNumber = Convert.ToInt32(userInfo.CardNumber);
					GCHandle gcHdl1 = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);
					result = StESeyeDLL.SetEnrollData1(DeviceId, userId, (int)StESeyeBackupMode.CardData, userInfo.Privilege, gcHdl1.AddrOfPinnedObject(), cardNumber);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
						   MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					}
				}
				if (!string.IsNullOrEmpty(userInfo.UserName))
				{
					//First Set Big User Info
					StESeyeDLL.SetLastBigUserId_AsString1(DeviceId, userInfo.PersonalNumber, true);
					result = StESeyeDLL.SetUserName1(DeviceId, userId, userInfo.UserName);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
						   MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					}
				}

				int Password;
				// Only all-digit passwords that fit in an int are sent; SetEnrollData encodes at
				// most the first six digits.
				bool isInt = Int32.TryParse(userInfo.Password, out Password);
				if (isInt && !string.IsNullOrEmpty(userInfo.Password))
				{
					// Keyed by userInfo.Id rather than by the userId parsed from PersonalNumber.
					SetEnrollData(userInfo.Id, StESeyeBackupMode.PasswordData, 0, userInfo.Password, new int[DATASIZE_FACE]);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
						   MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					}
				}

				{   // Do Not Remove This Block!
					GCHandle gcHdl5 = GCHandle.Alloc(new int[DATASIZE_FACE], GCHandleType.Pinned);
					// The department is written on every call, so a GroupIndex of 0 replaces any
					// existing department.
					StESeyeDLL.SetEnrollData1(DeviceId, userId, (int)StESeyeBackupMode.DepartmentType_16, userInfo.Privilege, gcHdl5.AddrOfPinnedObject(), userInfo.GroupIndex);
				}


				foreach (var item in userInfo.FingerData)
				{
					int[] data = new int[DATASIZE_FACE];
					// Templates use GetUserInfo's "value;" format; only the first 6917 fields are
					// parsed, so the trailing empty field is never reached, and a shorter template
					// throws IndexOutOfRangeException.
					string[] fd = item.Template.Split(';');
					for (int i = 0; i < data.Length; i++)
					{
						data[i] = int.Parse(fd[i]);
					}
					GCHandle gcHdl4 = GCHandle.Alloc(data, GCHandleType.Pinned);
					result = StESeyeDLL.SetEnrollData1(DeviceId, userId, item.FingerIndex, userInfo.Privilege, gcHdl4.AddrOfPinnedObject(), 0);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
						   MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					}
				}
				if (userInfo.FaceData != null && userInfo.FaceData.Count > 0)
				{
					// The base64 pieces are joined and decoded back to bytes, then converted to
					// ints for the pinned face buffer.
					userInfo.FaceDataBytes = ConvertListStringToByteArray(userInfo.FaceData);
					int[] data = StFaceFingerUserInfo.bytesToInt(userInfo.FaceDataBytes, 0);
					GCHandle gcHdl6 = GCHandle.Alloc(data, GCHandleType.Pinned);
					result = StESeyeDLL.SetEnrollData1(DeviceId, userId, (int)StESeyeBackupMode.UnknownData_17, userInfo.Privilege, gcHdl6.AddrOfPinnedObject(), 0);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
						   MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					}
				}
				// SendImage catches and logs its own errors, so a photo problem does not change
				// the result; with FaceImage null it tries to open the empty path and logs that
				// failure.
				SendImage(userInfo.PersonalNumber, "", userInfo.FaceImage);
				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
								 MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		public override bool UpdateFirmware(string filePath)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Fast listing that reads only enroll numbers and privileges and uses the enroll number as
		/// UserName too. No per-user reads are made and the device is not disabled. Returns false
		/// with a null list on exception.
		/// </summary>
		public override bool GetOnlyUserListAsync(out List<StFaceFingerUserInfo> stFaceUserInfoList)
		{
			List<StFaceFingerUserInfo> UsersList = new List<StFaceFingerUserInfo>();

			try
			{
				if (!Connected)
					Connect();

				int loopCount = 0;
				bool bHasBigId = false;

				do
				{
					bHasBigId = StESeyeDLL.ReadAllUserID(DeviceId);
					if (bHasBigId)
						break;
					System.Threading.Thread.Sleep(50);
				}
				while (bHasBigId == false & ++loopCount < 5);

				int enrollNumber, Password, lowerBits, higherBits, privilage;
				while (true)
				{
					bHasBigId = StESeyeDLL.GetAllUserID(DeviceId, out enrollNumber, out Password, out lowerBits, out higherBits, out privilage);
					if (!bHasBigId)
						break;
					UsersList.Add(new StFaceFingerUserInfo()
					{
						UserName = enrollNumber.ToString(),
						Privilege = privilage,
						PersonalNumber = enrollNumber.ToString(),
					});
				}
				stFaceUserInfoList = UsersList;
				return true;
			}
			catch (Exception ex)
			{
				stFaceUserInfoList = null;
				Logger.Log(System.Diagnostics.TraceEventType.Error,
								 MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		/// <summary>
		/// Batch updates are not supported; this and the related batch methods return false without
		/// doing anything.
		/// </summary>
		public override bool BeginBatchUpdate()
		{
			return false;
		}

		public override bool EndBatchUpdate()
		{
			return false;
		}

		/// <summary>
		/// Sets the flag checked by GetUserList's loop and passes the cancel on to the connection.
		/// </summary>
		public override void CancelOperation()
		{
			_operationCanceled = true;
			_connection.CancelOperation();
		}

		public override bool CancelBatchUpdate()
		{
			return false;
		}

		/// <summary>
		/// Unlike GetDepartments, it stops at the first failed slot and returns null, so a non-null
		/// result means all 20 reads succeeded.
		/// </summary>
		public string[] GetDepartment()
		{
			if (!IsClientMode && !CheckDeviceOnlineStatus())
				throw new HardwareException("GetDepartment()-> Can't connect to device");
			try
			{
				string[] result = new string[MAX_SIZE_DEPT_COUNT];
				if (!Connected)
					Connect();

				bool bResult = false;
				for (int i = 0; i < result.Length; i++)
				{
					bResult = StESeyeDLL.GetDepartName(DeviceId, i, 0, out result[i]);
					if (!bResult)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
							MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
						break;
					}
				}

				if (!bResult)
					return null;

				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return null;
			}
		}

		/// <summary>
		/// Writes only as many slots as the array holds, leaves later slots untouched, and stops at
		/// the first failure. An empty array returns false because result is never set.
		/// </summary>
		public bool SetDepartment(string[] departments)
		{
			try
			{
				if (!Connected)
					Connect();
				bool result = false;
				for (int i = 0; i < departments.Length; i++)
				{
					result = StESeyeDLL.SetDepartName(DeviceId, i, 0, departments[i]);
					if (!result)
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						Logger.Log(System.Diagnostics.TraceEventType.Error,
							MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
						break;
					}
				}

				if (!result)
					return false;

				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		public override bool RefreshData()
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Finger numbers 0 to 9 map straight onto the finger backup modes; the enroll result code
		/// is dropped and only the success flag returned.
		/// </summary>
		public override bool EnrollFinger(int personNo, int fingerNo)
		{
			if (fingerNo < 0 || fingerNo > 9)
				return false;
			StESeyeEnrollResultCode code = StESeyeEnrollResultCode.Unkown;
			return Enroll((StESeyeBackupMode)fingerNo, personNo, out code);
		}

		/// <summary>
		/// This fonction is not implemented in this device
		/// </summary>
		/// <param name="personNo"></param>
		/// <param name="fingerNo"></param>
		/// <returns></returns>
		public override bool VerifyFinger(int personNo, int fingerNo)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Read enrolled fingerprints count from device
		/// </summary>
		/// <returns></returns>
		public override int GetDeviceAvailableFingerPrint()
		{
			try
			{
				if (!Connected)
					Connect();
				uint userSize;
				if (!StESeyeDLL.GetDeviceStatus(DeviceId, (int)StESeyeStatusParameters.FPSize, out userSize))
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", "StESeyeDLL.GetDeviceStatus", StESeyeUtility.ErrorPrint(dwErrorCode)));
					return 0;
				}
				return Convert.ToInt32(userSize);
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return 0;
			}
		}

		/// <summary>
		/// Returns the FaceSize status, with the same error handling as the fingerprint count.
		/// </summary>
		public override int GetDeviceAvailableFacePrint()
		{
			try
			{
				if (!Connected)
					Connect();
				uint userSize;
				if (!StESeyeDLL.GetDeviceStatus(DeviceId, (int)StESeyeStatusParameters.FaceSize, out userSize))
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", "StESeyeDLL.GetDeviceStatus", StESeyeUtility.ErrorPrint(dwErrorCode)));
					return 0;
				}
				return Convert.ToInt32(userSize);
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
										 string.Format("Error in \"{0}\". Error message : {1}", MethodBase.GetCurrentMethod().Name, ex.Message));
				return 0;
			}
		}
		#endregion Implements for QueryableHardwareDevice

		#region Method
		/// <summary>
		/// True when at least one record follows the current one; it locks a different object than
		/// IsEmpty and GetRecord. Example: with 3 records, index 1 gives 3 &gt; 2, true; index 2
		/// gives 3 &gt; 3, false.
		/// </summary>
		public bool HasNextRecord()
		{
			lock (CommonObjects.EsEye_HasNextRecord)
			{
				Logger.Log(TraceEventType.Information, string.Format("_records.Count:{0} > _currentRecordIndex + 1 : {1}", _records.Count, _currentRecordIndex + 1));
				return _records.Count > _currentRecordIndex + 1;
			}
		}

		/// <summary>
		/// True while the current batch holds any records, consumed or not.
		/// </summary>
		public bool HasAnyUnDumpedRecord
		{
			get
			{
				return _records != null && _records.Count > 0;
			}
		}

		/// <summary>
		/// Goes through SetEnrollData's nibble encoding, so only the first six digits of the number
		/// are kept.
		/// </summary>
		public bool SetPassword(long userId, int password)
		{
			return SetEnrollData(userId, StESeyeBackupMode.PasswordData, 0, password.ToString(), new int[DATASIZE_FACE]);
		}

		#endregion Method

		/// <summary>
		/// Remote Enroll
		/// </summary>
		/// <param name="enrollMode">FACE / Finger Print/ Card</param>
		/// <param name="PersonNo">Personal Number</param>
		/// <param name="mode">out The result of operation</param>
		/// <returns>Result of enroll</returns>
		public bool Enroll(StESeyeBackupMode enrollMode, int PersonNo, out StESeyeEnrollResultCode mode)
		{
			// Starts as false. Only a Success status from the progress poll reports success.
			bool result = false;
			mode = StESeyeEnrollResultCode.Unkown;
			try
			{
				if (!Connected)
					Connect();

				string backupStr = "";
				// Maps the backup mode to the Backup value of the RemoteEnroll request; modes
				// other than face, fingerprint and card send "NotDefine".
				switch (enrollMode)
				{
					case StESeyeBackupMode.FaceData:
						backupStr = "RemoteEnrollFace";
						break;

					case StESeyeBackupMode.FingerPrintNo1:
					case StESeyeBackupMode.FingerPrintNo2:
					case StESeyeBackupMode.FingerPrintNo3:
					case StESeyeBackupMode.FingerPrintNo4:
					case StESeyeBackupMode.FingerPrintNo5:
					case StESeyeBackupMode.FingerPrintNo6:
					case StESeyeBackupMode.FingerPrintNo7:
					case StESeyeBackupMode.FingerPrintNo8:
					case StESeyeBackupMode.FingerPrintNo9:
					case StESeyeBackupMode.FingerPrintNo10:
					case StESeyeBackupMode.AllFingerPrint:
						backupStr = "RemoteEnrollFP";
						break;

					case StESeyeBackupMode.CardData:
						backupStr = "RemoteEnrollCard";
						break;

					default:
						backupStr = "NotDefine";
						break;
				}


				string xmlstr = "";

				// The DLL's XML helpers build the request element by element in xmlstr, and the
				// reply is then read from the same string after GeneralOperationXML.
				StESeyeDLL.XML_AddString(ref xmlstr, "REQUEST", "RemoteEnroll");
				StESeyeDLL.XML_AddString(ref xmlstr, "MSGTYPE", "request");
				StESeyeDLL.XML_AddLong(ref xmlstr, "MachineID", DeviceId);
				StESeyeDLL.XML_AddLong(ref xmlstr, "UserID", PersonNo);
				StESeyeDLL.XML_AddString(ref xmlstr, "Backup", backupStr);
				StESeyeDLL.XML_AddBoolean(ref xmlstr, "ShowProgress", true);

				StESeyeDLL.GeneralOperationXML(DeviceId, ref xmlstr);

				string outString;
				StESeyeDLL.XML_ParseString(ref xmlstr, "ResultCode", out outString);

				// Translates the reply code into the out parameter; any code not listed becomes
				// Unkown.
				switch (outString)
				{
					case "MenuProcessing":
						mode = StESeyeEnrollResultCode.MenuProcessing;
						break;

					case "InvalidBackup":
						mode = StESeyeEnrollResultCode.InvalidBackup;
						break;

					case "EnrollNumberError":
						mode = StESeyeEnrollResultCode.EnrollNumberError;
						break;

					case "FaceAlreadyEnrolled":
						mode = StESeyeEnrollResultCode.FaceAlreadyEnrolled;
						break;

					case "FPAllEnrolled":
						mode = StESeyeEnrollResultCode.FPAllEnrolled;
						break;

					case "CardAlreadyEnrolled":
						mode = StESeyeEnrollResultCode.CardAlreadyEnrolled;
						break;

					case "DatabaseFull":
						mode = StESeyeEnrollResultCode.DatabaseFull;
						break;

					case "RemoteEnrollAlreadyStarted":
						mode = StESeyeEnrollResultCode.RemoteEnrollAlreadyStarted;
						break;

					case "Success":
						mode = StESeyeEnrollResultCode.Success;
						break;
					default:
						mode = StESeyeEnrollResultCode.Unkown;
						break;
				}

				// Success here means the device accepted the request and started enrolling; the
				// outcome comes from polling RemoteEnrollGetProgress.
				if (outString == "Success")
				{
					bool loop = true;
					while (loop)
					{
						// Processes pending Windows Forms messages between polls, so a UI thread
						// calling Enroll keeps handling input and repainting.
						System.Windows.Forms.Application.DoEvents();
						xmlstr = null;
						StESeyeDLL.XML_AddString(ref xmlstr, "REQUEST", "RemoteEnrollGetProgress");
						StESeyeDLL.XML_AddString(ref xmlstr, "MSGTYPE", "request");
						StESeyeDLL.XML_AddLong(ref xmlstr, "MachineID", DeviceId);

						bool bSuccess = StESeyeDLL.GeneralOperationXML(DeviceId, ref xmlstr);
						// Polling goes on only if a branch below sets loop back to true, which
						// happens for the in-progress and none statuses; a failed request, another
						// result code, Success or Fail ends it.
						loop = false;

						if (bSuccess)
						{
							string resultCode;
							StESeyeDLL.XML_ParseString(ref xmlstr, "ResultCode", out resultCode);

							if (resultCode == "RemoteEnrollAlreadyStarted")
							{
								int Status = StESeyeDLL.XML_ParseInt(ref xmlstr, "Status");
								int ErrorCode = StESeyeDLL.XML_ParseInt(ref xmlstr, "ErrorCode");

								if (Status == (int)StESeyeRemoteEnrollErrorCode.InProcessing)
								{
									int Progress = StESeyeDLL.XML_ParseInt(ref xmlstr, "Progress");
									int ImageSize = StESeyeDLL.XML_ParseInt(ref xmlstr, "ImageSize");

									// Preview frames arrive as encoded image bytes; each one
									// decoded replaces LastEnrollImage.
									if (ImageSize > 0)
									{
										byte[] Data = new byte[ImageSize];
										GCHandle gcHdlforData = GCHandle.Alloc(Data, GCHandleType.Pinned);
										IntPtr ptrData = gcHdlforData.AddrOfPinnedObject();

										if (StESeyeDLL.XML_ParseBinaryLong(ref xmlstr, "ImageData", ptrData, ImageSize))
										{
											Image image = System.Drawing.Image.FromStream(new MemoryStream(Data));
											if (image != null)
												LastEnrollImage = image;
										}
									}
									loop = true;
								}
								else if (Status == (int)StESeyeRemoteEnrollErrorCode.Success)
								{
									// The only path on which Enroll returns true.
									result = true;
								}
								else if (Status == (int)StESeyeRemoteEnrollErrorCode.Fail)
								{
									result = false;
								}
								else if (Status == (int)StESeyeRemoteEnrollErrorCode.None)
								{
									loop = true;
								}

							}
							else
							{
								Logger.Log(System.Diagnostics.TraceEventType.Error, resultCode);
							}
						}
					}
				}
				else
				{
					string resultCode;
					StESeyeDLL.XML_ParseString(ref xmlstr, "ResultCode", out resultCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error, resultCode);
					result = false;
				}
				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		#region Enroll ML
		/// <summary>
		/// Converts the text value into the int argument that SetEnrollData1 expects for the backup
		/// mode, then sends it with the pinned binaryData. Card data is parsed as hexadecimal,
		/// department as decimal, and every other mode sends 0.
		/// </summary>
		private bool SetEnrollData(long userId, StESeyeBackupMode mode, int privilage, string data, int[] binaryData)
		{
			try
			{
				if (!Connected)
					Connect();

				int outData;
				if (mode == StESeyeBackupMode.CardData)
				{
					outData = Convert.ToInt32(data, 16);
				}
				else if (mode == StESeyeBackupMode.PasswordData)
				{
					// Password encoding takes up to six digits, each stored as digit + 1 in one
					// hex nibble, first digit in the lowest nibble. Example: "123" gives 4, then 4
					// × 16 + 3 = 67, then 67 × 16 + 2 = 1074 (0x432). With the +1, a digit 0
					// becomes nibble 1 and cannot end GetUserInfo's decode loop early; non-digit
					// characters make Convert.ToInt16 throw, which gives false.
					int length = data.Length > 6 ? 6 : data.Length;
					outData = 0;
					while (length > 0)
					{
						outData = outData * 0x10 + Convert.ToInt16(data.Substring(length - 1, 1)) + 1;
						length--;
					}
				}
				else if (mode == StESeyeBackupMode.Department)
				{
					outData = Convert.ToInt32(data);
				}
				else
				{
					outData = 0;
				}

				GCHandle gcHdl = GCHandle.Alloc(binaryData, GCHandleType.Pinned);
				bool bSet;
				try
				{
					// checked rejects user IDs beyond int range with OverflowException, caught
					// below.
					bSet = StESeyeDLL.SetEnrollData1(DeviceId, checked((int)userId), (int)mode, privilage, gcHdl.AddrOfPinnedObject(), outData);
				}
				finally
				{
					gcHdl.Free();
				}
				if (!bSet)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						MethodBase.GetCurrentMethod().Name + ": " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
				return false;
			}
		}

		/// <summary>
		/// This function deletes finger print, password or card of user!
		/// <para>means:</para>
		/// If you want to delete only Card of user, set 'mode' to "CardData".
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="mode"></param>
		/// <returns></returns>
		private bool DeleteUserInfo(long userId, StESeyeBackupMode mode)
		{
			bool result = false;
			try
			{
				if (!Connected)
					Connect();

				// The machine number is passed both as the device handle and as the third
				// argument. A userId beyond int range throws OverflowException and gives false.
				result = StESeyeDLL.DeleteEnrollData(DeviceId, checked((int)userId), DeviceId, (int)mode);
				if (!result)
				{
					int dwErrorCode;
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					Logger.Log(System.Diagnostics.TraceEventType.Error,
						"Delete Operation Failed!: " + StESeyeUtility.ErrorPrint(dwErrorCode) + Environment.NewLine);
					result = false;
				}
				else
				{
					result = true;
				}
				return result;
			}
			catch (OverflowException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					"UserId not Valid!: " + ex.Message + Environment.NewLine);
				return result;
			}
			catch (InvalidEnumArgumentException ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				return result;
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					ex.Message.ToString() + Environment.NewLine);
				return result;
			}
		}

		/// <summary>
		/// Reads one numeric setting with the device disabled and returns it as "Name = value";
		/// parameters without a case below give an empty string. Errors are rethrown as
		/// HardwareException, and the device is re-enabled in finally either way.
		/// </summary>
		private string GetDeviceInfo(StESeyeInfoParameters parameterIndex)
		{
			var result = string.Empty;
			int parameterNo = (int)parameterIndex;
			uint outData = 0;
			int dwErrorCode = 0;
			try
			{
				ChangeDeviceAbility(false);
				if (!StESeyeDLL.GetDeviceInfo(DeviceId, (int)parameterNo, out outData))
				{
					StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
					throw new HardwareException(StESeyeUtility.ErrorPrint(dwErrorCode));
				}
				switch (parameterNo)
				{
					case (int)StESeyeInfoParameters.AdminCount:
						result = string.Format("ManagerCount = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.DeviceID:
						result = string.Format("DeviceID = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.Language:
						result = string.Format("Language = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.PowerOffTime:
						result = string.Format("PowerOffTime = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.LockReleaseTime:
						result = string.Format("LockReleaseTime = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.GLogWarning:
						result = string.Format("GLogWarning = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.Baudrate:
						result = string.Format("Baudrate = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.ParityCheck:
						result = string.Format("ParityCheck = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.IdentificationMode:
						result = string.Format("IdentificationMode = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.DHCPUse:
						result = string.Format("DHCPUse = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.ShowRealtimeCamera:
						result = string.Format("ShowRealtimeCamera = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.SoundVolume:
						result = string.Format("SoundVolume = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.SecurityMonitorTamper:
						result = string.Format("MonitorTamper = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.FaceModule_FaceEngineThreshold:
						result = string.Format("FaceEngineThreshold = {0}", outData);
						break;
					case (int)StESeyeInfoParameters.FaceModule_FaceAntiSpoofing:
						result = string.Format("FaceAntiSpoofing = {0}", outData);
						break;
				}
			}
			catch (Exception ex)
			{
				StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
				throw new HardwareException("Error in \"" + MethodBase.GetCurrentMethod().Name + "\". Error : "
					+ ex.Message + " \r\n Device error : " + StESeyeUtility.ErrorPrint(dwErrorCode));
			}
			finally
			{
				ChangeDeviceAbility(true);
			}
			return result;
		}

		/// <summary>
		/// Derives the record flags from substrings of the lower-cased verify mode text, so several
		/// flags can be true at once. Example: "FP_GoIn" becomes "fp_goin", setting FingerPrint and
		/// IOType.Enter.
		/// </summary>
		private FaceIdRecord ConvertToFaceIdRecord(long userId, string verifyMode, DateTime ioDateTime)
		{
			verifyMode = verifyMode.Trim().ToLower();
			var faceIdRecord = new FaceIdRecord
			{
				DateTime = ioDateTime,
				ID = userId,
				FingerPrint = verifyMode.Contains("fp"),
				Card = verifyMode.Contains("card"),
				Camera = verifyMode.Contains("face"),
				Password = verifyMode.Contains("password"),
				IsMission = verifyMode.ToLower().Contains("dutyon"),
				IsLeaveOfAbsence = verifyMode.ToLower().Contains("overon"),
				IOType = GetIoType(verifyMode),
				AbsenceType = (int)AbsenceType.None,
			};
			return faceIdRecord;
		}

		/// <summary>
		/// "goout" is tested before "goin"; text containing neither gives IOType.None.
		/// </summary>
		private IOType GetIoType(string verifyMode)
		{
			if (verifyMode.ToLower().Contains("goout"))
			{
				return IOType.Exit;
			}
			else if (verifyMode.ToLower().Contains("goin"))
			{
				return IOType.Enter;
			}
			return IOType.None;
		}

		/// <summary>
		/// Uploads photo bytes through SetUserPhotoData, taking them from photoDataByte when given
		/// and otherwise from the file at path. A photo read from a file must be between 1 byte and
		/// gCompressPhotoSize_64K, while byte arrays are sent without a size check. All errors are
		/// logged, not thrown.
		/// </summary>
		private void SendImage(string personId, string path, byte[] photoDataByte)
		{
			try
			{
				int iPhotoSize = 0;
				byte[] photoDataBuffer;
				if (photoDataByte == null)
				{
					var readBRIRARIA = new FileStream(path, FileMode.Open, FileAccess.Read);
					if (readBRIRARIA.Length <= 0 || readBRIRARIA.Length > StESeyeUtility.gCompressPhotoSize_64K)// StESeyeDLL.XML_ParseBinaryLong using  (64Kbyte Buffer)
						throw new InvalidPhotoSizeException("Photo File size is invalid");
					iPhotoSize = (int)readBRIRARIA.Length;

					photoDataBuffer = new byte[iPhotoSize];
					readBRIRARIA.Read(photoDataBuffer, 0, iPhotoSize);
					readBRIRARIA.Close();
					readBRIRARIA.Dispose();
				}
				else
				{
					photoDataBuffer = photoDataByte;
					iPhotoSize = photoDataByte.Length;
				}

				// Pinned so the XML helper can read the bytes by address; freed in finally even
				// when the upload fails.
				var GCHandleForPhotoData = GCHandle.Alloc(photoDataBuffer, GCHandleType.Pinned);
				try
				{
					var ptrPhotoData = GCHandleForPhotoData.AddrOfPinnedObject();

					//Start Enrolling From SetUserPhotoData
					string xmlstr = "";
					StESeyeUtility.MakeXMLRequestHeader(ref xmlstr, "SetUserPhotoData");
					StESeyeDLL.XML_AddString(ref xmlstr, "UserID", personId);
					StESeyeDLL.XML_AddBinaryLong(ref xmlstr, "PhotoData", ptrPhotoData, iPhotoSize);

					if (!StESeyeDLL.GeneralOperationXML(DeviceId, ref xmlstr))
					{
						int dwErrorCode;
						StESeyeDLL.GetLastError(DeviceId, out dwErrorCode);
						throw new HardwareException(StESeyeUtility.ErrorPrint(dwErrorCode));
					}
				}
				finally
				{
					GCHandleForPhotoData.Free();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(System.Diagnostics.TraceEventType.Error,
					MethodBase.GetCurrentMethod().Name + ": " + ex.Message.ToString() + Environment.NewLine);
			}
		}

		/// <summary>
		/// Appends a timestamped line to a per-device text file under FaceLog in the application
		/// folder, named after the IP with dots replaced by underscores. All I/O errors are
		/// swallowed.
		/// </summary>
		private void SaveFaceZLog(string recordLog)
		{
			if (!this.DoCreateFaceZLog)
				return;
			try
			{
				String path = System.Windows.Forms.Application.StartupPath + "\\FaceLog\\";
				String logFilePath = IpAddress.Replace('.', '_') + ".txt";
				if (!System.IO.Directory.Exists(path))
				{
					System.IO.Directory.CreateDirectory(path);
				}
				System.IO.File.AppendAllText(path + logFilePath, DateTime.Now.ToString("yyyy/MM/dd HH:mm  ") + recordLog + System.Environment.NewLine);
				System.IO.FileInfo myfileinfo = new System.IO.FileInfo(path + logFilePath);
				// Because of integer division, rotation starts at 11 MB: a 10.9 MB file gives 10,
				// which is not greater than 10. The file is then renamed with today's yyyyMMdd and
				// .temp appended, replacing an earlier rotation from the same day, and the next
				// append starts a new file.
				if ((myfileinfo.Length / 1024 / 1024) > 10)
				{
					if (System.IO.File.Exists(path + logFilePath + System.DateTime.Now.ToString("yyyyMMdd") + ".temp"))
					{
						System.IO.File.Delete(path + logFilePath + System.DateTime.Now.ToString("yyyyMMdd") + ".temp");
					}
					System.IO.File.Move(path + logFilePath, path + logFilePath + System.DateTime.Now.ToString("yyyyMMdd") + ".temp");
				}


			}
			catch { }
		}

		#endregion Enroll ML

		/// <summary>
		/// Encodes the bytes as base64 and cuts the text into 4000-character pieces; a null, empty
		/// or all-zero array gives an empty list. Example: 9000 characters give 9000 / 4000 = 2,
		/// plus 1, so three pieces of 4000, 4000 and 1000; exactly 8000 characters also give three
		/// pieces, the last one empty.
		/// </summary>
		List<string> ConvertByteArrayToListString(byte[] packetData)
		{
			if (packetData == null || packetData.Length == 0 || !Array.Exists(packetData, p => p > 0))
				return new List<string>();

			List<string> result = new List<string>();

			var packet = Convert.ToBase64String(packetData);

			for (int i = 0; i < Math.Floor(Convert.ToDecimal(packet.Length / 4000)) + 1; i++)
			{
				result.Add(packet.Substring(i * 4000, Math.Min(4000, packet.Length - i * 4000)));
			}
			return result;
		}
		#region ES_FACE_Methods
		/// <summary>
		/// Copies each entry into its five slots at ((TimeZoneNo × 8) + TimeZoneDay) × 5. Entries
		/// whose slots fall outside the 2000-int buffer are skipped; only the total bound is
		/// checked, so a TimeZoneDay of 8 writes into the next zone's section 0. Always returns
		/// true.
		/// </summary>
		bool FillTimeZoneBuffer(List<TimeZone> timeZoneList)
		{
			timeZoneList.ForEach((n) =>
			{
				int index = ((n.TimeZoneNo * DBTIMESECTION_COUNT) + n.TimeZoneDay) * 5;
				if (index < 0 || index + 4 >= _timeZoneInfo.Length)
					return;
				_timeZoneInfo[index] = n.StartHour;
				_timeZoneInfo[index + 1] = n.StartMinute;
				_timeZoneInfo[index + 2] = n.EndHour;
				_timeZoneInfo[index + 3] = n.EndMinute;
				_timeZoneInfo[index + 4] = (int)n.VerifyMode;
			});
			return true;
		}

		/// <summary>
		/// Joins the pieces and decodes them as one base64 string, reversing
		/// ConvertByteArrayToListString; null or empty input gives null, and invalid base64 throws
		/// FormatException.
		/// </summary>
		byte[] ConvertListStringToByteArray(List<string> data)
		{
			if (data == null || data.Count == 0)
				return null;

			var packetString = new StringBuilder();
			foreach (var raw in data)
				packetString.Append(raw);

			return Convert.FromBase64String(packetString.ToString());
		}
		#endregion ES_FACE_Methods

		#region NotImplemented
		public override bool EnrollFinger(long personNo, int fingerNo)
		{
			throw new NotImplementedException();
		}
		#endregion NotImplemented
	}
}
