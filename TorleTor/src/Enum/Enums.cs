/*
 * Declares the enumerations shared by the clock library: command and parameter codes, result and
 * status codes, device and protocol kinds, and calendar and day names. A member without an
 * explicit value takes the previous member's value plus one, and the first member takes 0.
 * Inserting, removing or reordering a member therefore shifts every later value, which matters
 * wherever a value is cast to or from an int or byte. Two enums are Flags sets whose members are
 * single bits meant to be combined, and two members are aliases that share a number with another
 * member.
 */
namespace TorleTor
{
    /// <summary>
    /// Each module has its own bit, so a record's active modules combine with OR: Card|Pin is 5,
    /// and HasFlag(Finger) tests a single module. None is 0, the empty set.
    /// </summary>
    [System.Flags]
    public enum AccessControl2RecordActiveModules
    {
        None = 0,
        Card = 1,
        Finger = 2,
        Pin = 4,
        Camera = 8,
    }

    /// <summary>
    /// Declares no members, yet a variable of this type still defaults to 0, which has no name and
    /// prints as "0". The same holds for each of the other empty enums here.
    /// </summary>
    public enum AccessControl2RecordType
    {
    }

    /// <summary>
    /// Section1 to Section4 are 0 to 3.
    /// </summary>
    public enum AccessControlDaySection
    {
        Section1,
        Section2,
        Section3,
        Section4,
    }

    /// <summary>
    /// Sunday to Saturday are 0 to 6, the same order and numbers as System.DayOfWeek, so a cast
    /// between the two keeps the day. The three holiday types follow as 7 to 9.
    /// </summary>
    public enum AccessControlDayType
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday,
        Holiday1,
        Holiday2,
        Holiday3,
    }

    /// <summary>
    /// None takes 0 here, so Holiday1 is 1, while AccessControlDayType.Holiday1 is 7; the two are
    /// not interchangeable by number.
    /// </summary>
    public enum AccessControlHolidayType
    {
        None,
        Holiday1,
        Holiday2,
        Holiday3,
    }

    /// <summary>
    /// The Persian months count from 0, so a month number from 1 to 12 is one more than its value:
    /// Mehr is 6 and is month 7.
    /// </summary>
    public enum AccessControlMonthType
    {
        Farvardin,
        Ordibehesht,
        Khordad,
        Tir,
        Mordad,
        Shahrivar,
        Mehr,
        Aban,
        Azar,
        Dey,
        Bahman,
        Esfand,
    }

    public enum AccessControlR2Parameters
    {
        DaylightSaving,
        DeviceAddress,
        BaudRate,
        CalendarType,
    }

    public enum BarcodeMode
    {
    }

    /// <summary>
    /// Ordered fastest first: B115200 is 0 and B300 is 5.
    /// </summary>
    public enum BaudrateMode
    {
        B115200,
        B57600,
        B38400,
        B19200,
        B9600,
        B300,
    }

    public enum BitsPerByteMode
    {
    }

    public enum CameraImageSize
    {
    }

    public enum CameraMode
    {
    }

    public enum CardType
    {
    }

    public enum ClockIdFormat
    {
        ID35,
        ID6H,
        ID8,
    }

    public enum ClockRecordVersion
    {
        Ver2,
    }

    public enum ConnectionTypes
    {
    }

    public enum ContactlessMode
    {
    }

    public enum DSDataConnectionStatus
    {
        Closed,
        SendingARPOrEstablishingPPPLink,
        BeingEstablished,
        TCPConnectionEstablishedOrBeingClosed,
        UDPConnectionEstablished,
        ResetByRemoteHost,
        LinkServerLoginFailed,
        LinkServerLoginInProgress,
    }

    public enum DSErrorStatus
    {
        NoErrorsDetected,
        RunningInTheErrorMode,
        EthernetPortFailure,
    }

    public enum DSIPAddressStatus
    {
        NotObtainedYet,
        ObtainedViaDHCP,
        FixedSetManually,
    }

    public enum DSOverflowState
    {
        NoOverflow,
        OverflowDetected,
    }

    public enum DSProgrammingMode
    {
        None,
        Serial,
        OutOfBandUDP,
        InbandTCPOrCommandPhaseTCP,
    }

    public enum DTRMode
    {
    }

    public enum DateType
    {
        /// <summary>
        /// Christian is 0 and Solar is 1. Persian equals Solar, so ToString on the value 1 may
        /// print either name.
        /// </summary>
        Christian,
        Solar,
        // The same solar calendar: Clock.GetDateTime sets Solar where ClockRecord.Parse reads Persian.
        Persian = Solar,
    }

    /// <summary>
    /// Starts with Saturday as 0, unlike System.DayOfWeek, which starts with Sunday. Friday is 6
    /// here but 5 there, so a direct cast shifts the day by one; ((int)day + 1) % 7 maps a
    /// System.DayOfWeek to this order, so Saturday 6 becomes 0.
    /// </summary>
    public enum DayOfWeekPersian
    {
        Saturday,
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
    }

    public enum EncryptionMode
    {
        None,
        Aes,
    }

    public enum EnrollDisplacementMode
    {
    }

    /// <summary>
    /// Here CHECK_FINGER_AUTO_ID is 0 and Add_New is 1, while EnrollOptionsZk gives Add_New 0 and
    /// CHECK_FINGER_AUTO_ID 3, so a cast between the two does not keep the name.
    /// </summary>
    public enum EnrollOptions
    {
        CHECK_FINGER_AUTO_ID,
        Add_New,
        Auto_ID,
        Check_ID,
        Continue,
        Check_Finger,
        None,
    }

    public enum FaceIdAuthority
    {
        AttendanceAndAccessControl,
        AttendanceOnly,
        AccessControlOnly,
        Others,
    }

    /// <summary>
    /// Each method is a single bit, from 1 up to 65536, so a set of methods is an OR: Card|Face is
    /// 2|8 = 10. FingerPrintAndCard is its own bit, 4, and is not FingerPrint|Card, which is 3.
    /// </summary>
    [System.Flags]
    public enum FaceIdCheckmethodType
    {
        None = 0,
        FingerPrint = 1 << 0,
        Card = 1 << 1,
        FingerPrintAndCard = 1 << 2,
        Face = 1 << 3,
        Password = 1 << 4,
        Palm = 1 << 5,
        Photo = 1 << 6,
        BothFaceAndCard = 1 << 7,
        Number = 1 << 8,
        FaceOpenDoorVerification = 1 << 9,
        PalmOpenDoorVerification = 1 << 10,
        FingerOpenDoorVerification = 1 << 11,
        PasswordOpenDoorVerification = 1 << 12,
        CardOpenDoorVerification = 1 << 13,
        AllOpenDoorVerification = 1 << 14,
        TriggerWithFingerOrFacePalmorCardPass = 1 << 15,
        DefaultOpenDoor = 1 << 16,
    }

    public enum FaceIdSecurityPictureType
    {
        Success,
        Fail,
        Card,
    }

    public enum FastMode
    {
    }

    public enum FreeScanDelayMode
    {
    }

    public enum HdlcFullPersonItemResults
    {
        Error,
    }

    public enum HdlcGaudE3Results
    {
        // GuardE2.EnrollByScan takes the enrolled id only from a reply whose result byte is 1.
        Success = 1,
        /// <summary>
        /// The members after Success count up from it: FingerIsInUnderDuress is 2, Timeout 4 and
        /// UnDefinedError 25. The value 0 has no name.
        /// </summary>
        FingerIsInUnderDuress,
        DuressFingerIDNotFound,
        Timeout,
        FingerExists,
        DuressFingerMapIsFull,
        FingerIsToolSmall,
        NoFinger,
        LeftFinger,
        RightFinger,
        UpFinger,
        DownFinger,
        WetFinger,
        DryFinger,
        FeatureExtractionError,
        DifferentImageQuality,
        ChecksumError,
        IDRangeORMaxNumberOfIdError,
        UnregisteredUser,
        UserAreaIsFull,
        ComparisonFails,
        RegisteredID,
        NumberOfFingerprintExtractionLessThan3,
        ROMWriteError,
        UnDefinedError,
    }

    public enum HdlcParameters
    {
        /// <summary>
        /// Every member's value is its position, so Port is 8; adding a member anywhere but the end
        /// moves every later value.
        /// </summary>
        SetupPassword,
        MatchOnServer,
        ClockReset,
        VideoOutput,
        NetworkType,
        TouchKey,
        CardType,
        DaylightSaving,
        Port,
        FirewallStatus,
        DeviceSerialNumber,
        SerialNumber,
        FactoryCode,
        BaudRate,
        TrtAddress,
        Language,
        Calendar,
        Speaker,
        Backlight,
        Displacement,
        F1Key,
        F2Key,
        MissionKey,
        VacationKey,
        MissionCard,
        FingerModule,
        ShineFingerAndCardSuport,
        MifareModule,
        MifareMode,
        MifareSector,
        MifareBlock,
        ContactlessModule,
        ContactlessMode,
        MagenetModule,
        MagnetMode,
        BarcodeModule,
        BarcodeMode,
        CameraModule,
        CameraMode,
        NetModule,
        WifiModule,
        GprsModule,
        VacationCard,
        SessionTimeout,
        InterPacketDelay,
        MacAddress,
        IpAddress,
        Subnet,
        Getway,
        Server,
        RepeatTime,
        StandbyTime,
        ReadPointer,
        WritePointer,
        RelayChangeStatus,
        SoundMessage,
        PowerManagement_R,
        LoggingLevel,
        CameraImageSize,
        RemoveALLManagers,
        TakePictuteActivity,
        RemoveAllPersonelCardNumber,
        RelayActivity,
        Alarm,
        ReaderSchedule,
        SensorCapacity,
        SensorFreeCapacity,
        MifareSerial,
        SavingSerial,
        ResetTime,
        Sensitivity,
        ResetSerial,
        ActiveSyncStatus,
        ElectricityAdapterState,
        PublicMessage,
        WifiActivity,
        WifiSsidName,
        WifiSsidPassword,
        WifiMacAddress,
        PowerManagement_W,
        FaceDetectionLCD_Timeout,
        LanSupport,
        FaceENABLE,
        FingerENABLE,
        RfidENABLE,
        DnsENABLE,
        DnsServerAdress,
        G,
        StEliteFalshDumping,
    }

    public enum HdlcResults
    {
        Success,
        // The same reply: Clock reads Ok where NewClock reads Success for command 0x52.
        Ok = Success,
        /// <summary>
        /// NoData is set to 2, so Error becomes 3 and the value 1 has no name.
        /// </summary>
        NoData = 2,
        Error,
    }

    public enum HysoonInfoParameters
    {
        Serialnumber,
    }

    public enum IOType
    {
        /// <summary>
        /// Exit is 0 and Enter is 1, so a default IOType is Exit, not None, which is 2.
        /// </summary>
        Exit,
        Enter,
        None,
        Vacation,
        Mission,
    }

    public enum ImageFormat
    {
        Binary,
        Gray,
        Gray4Bit,
    }

    public enum LighteningCondition
    {
    }

    public enum LoggingLevel
    {
    }

    public enum MagnetMode
    {
    }

    public enum MatchingTimeoutMode
    {
    }

    public enum MifareClass
    {
        MIFARE_1K,
    }

    public enum MifareDeviceKeyType
    {
        // MifareEncoder.SaveKey: 0x00 is key A, 0x01 key B.
        KeyA = 0x00,
        KeyB = 0x01,
    }

    public enum MifareKeyType
    {
        KeyA,
    }

    public enum MifareMode
    {
    }

    public enum MifareOperation
    {
        Increment,
        Decrement,
    }

    public enum MifareStatus
    {
        SUCCESS,
        WRITE_FAIL,
        CMD_ERR,
    }

    public enum NetworkModuleType
    {
        Tibbo,
        TibboDS,
        MR6100H,
    }

    public enum NetworkType
    {
    }

    public enum PCCheckType
    {
        RecordAnyway,
        InhibitRecording,
        SendOnline,
    }

    public enum ParityMode
    {
    }

    public enum PosDeviceResult
    {
        Successful,
        Dump,
    }

    public enum PowerManagementItems
    {
    }

    public enum ProtocolType
    {
        /// <summary>
        /// Hdlc is 0, so an unset ProtocolType reads as Hdlc.
        /// </summary>
        Hdlc,
        RS232,
        Suprema,
        Zk,
        SilkId,
        RS485,
        RS485_AccessControl,
        Bio,
        RS485_GPS,
        GNetPlusMifare,
        Fuge,
        FugeF,
    }

    public enum RotateImageMode
    {
        UprightImage,
    }

    public enum RoutingMode
    {
    }

    public enum ScanState
    {
        /// <summary>
        /// ScanState and ScanStateZk share many names but not their numbers: Success is 3 here and
        /// 1 in ScanStateZk, so a cast between them does not keep the name.
        /// </summary>
        Unsupported,
        Scan_Success,
        Scan_Fail,
        Success,
        Data_Error,
        Data_Ok,
        Not_Found,
        Not_Matched,
        Try_Again,
        Time_Out,
        Mem_Full,
        Exist_ID,
        Finger_Limit,
        Continue,
        Invalid_ID,
        Timeout_Match,
        Busy,
        Canceled,
        Exist_Finger,
        Duress_Finger,
        Locked,
        Rejected_Id,
        Entrance_Limit,
        DuplicateImage,
        Error,
    }

    public enum SensorEnrollMode
    {
        None,
        OneTime,
        TwoTime,
        TwoTemplates,
        TwoTimeWith2Request,
        TwoTemplatesWith2Request,
    }

    public enum SensorNotification
    {
        PunchSensor,
        GetYourHandFromSensor,
        GetYourHandAndPunchAgain,
    }

    public enum SensorType
    {
    }

    public enum SerialInterfaceMode
    {
    }

    public enum SoundMessagesType
    {
    }

    public enum StESeyeBackupMode
    {
        /// <summary>
        /// Finger n, for n from 1 to 10, is n-1. From All at 10, every value up to 17 is set
        /// explicitly.
        /// </summary>
        FingerPrintNo1 = 0,
        FingerPrintNo2 = 1,
        FingerPrintNo3 = 2,
        FingerPrintNo4 = 3,
        FingerPrintNo5 = 4,
        FingerPrintNo6 = 5,
        FingerPrintNo7 = 6,
        FingerPrintNo8 = 7,
        FingerPrintNo9 = 8,
        FingerPrintNo10 = 9,
        All = 10,
        FaceData = 11,
        CardData = 12,
        PasswordData = 13,
        AllFingerPrint = 14,
        Department = 15,
        DepartmentType_16 = 16,
        UnknownData_17 = 17,
    }

    public enum StESeyeEnrollResultCode
    {
        /// <summary>
        /// Unkown is 0, so a default result reads as Unkown, and Success is 9.
        /// </summary>
        Unkown,
        MenuProcessing,
        InvalidBackup,
        EnrollNumberError,
        FaceAlreadyEnrolled,
        FPAllEnrolled,
        CardAlreadyEnrolled,
        DatabaseFull,
        RemoteEnrollAlreadyStarted,
        Success,
    }

    public enum StESeyeInfoParameters
    {
        TimeZone,
        AdminCount,
        DeviceID,
        Language,
        PowerOffTime,
        LockReleaseTime,
        GLogWarning,
        Baudrate,
        ParityCheck,
        IdentificationMode,
        DHCPUse,
        ShowRealtimeCamera,
        SoundVolume,
        SecurityMonitorTamper,
        FaceModule_FaceEngineThreshold,
        FaceModule_FaceAntiSpoofing,
    }

    public enum StFaceType
    {
        /// <summary>
        /// Unknown sits at 5 in the middle, so the types after it run from StFace710N at 6 to
        /// StFace120 at 9.
        /// </summary>
        EClock_E512,
        EClock_E500,
        StFaceH,
        StFace160,
        StESeye,
        Unknown,
        StFace710N,
        StFace110,
        StFace710,
        StFace120,
    }

    public enum SydeRaCardType
    {
        CityWay,
        CityPay,
    }

    public enum SydeRaComamndResult
    {
        LowCredit,
        AuthunticationFail,
        NoTag,
        TasfiyeError,
        PriceError,
        SuccessfulCommand,
        TimeOut,
    }

    public enum TransportProtocolMode
    {
    }

    public enum VerifyModeHysoon
    {
        VK_FP,
        VK_CARD,
    }

    public enum ZKTDeviceInfo
    {
        Language = 0,
    }

    public enum ZKTVFStatus
    {
        /// <summary>
        /// Values 0 to 3 are set by hand and match the declaration order.
        /// </summary>
        FaceCapacity = 0,
        NumberOfFingerprintTemplatesInDevice = 1,
        NumberOfFaces = 2,
        NumberOfAttendanceRecords = 3,
    }

    public enum ZkLanguages
    {
        Unknown,
        English,
        Persian,
        None,
    }

    public enum ZkVerifyStyle
    {
        FaceVerifyStyle,
        PalmVerifyStyle,
        FingerVerifyStyle,
        PasswordVerifyStyle,
        CardVerifyStyle,
        FingerOrPasswordVerifyStyle,
        FingerAndPasswordVerifyStyle,
    }

    public enum ParameterNo
    {
        /// <summary>
        /// The parameter numbers are explicit and not contiguous, so a number without a member has
        /// no name rather than shifting any other value.
        /// </summary>
        PARA_SAVE_LOG = 54,
        PARA_FP_FORMAT = 81,
        PARA_INPUT_TMO = 98,
        PARA_REGISTER_MODE = 101,
        PARA_FP_VERSION = 104,
        PARA_IMG_SIZE = 108,
        PARA_FP_SENSOR_TYPE = 109,
        PARA_BAUDRATE_INDEX = 113,
        PARA_FP_ENROLL = 115,
        PARA_FP_COUNT = 116,
        PARA_USER_COUNT = 121,
        PARA_LOG_OVERFLOW = 123,
        PARA_LOG_COUNT = 124,
        PARA_AUTO_ACK = 130,
        PARA_ENROLL_DELAY = 136,
        PARA_BUILD_NUM = 137,
        PARA_TXE_MAX_COUNT = 138,
        PARA_FINGER_BUFFER = 144,
        PARA_FREE_SCAN_DELAY = 145,
        PARA_FAST_MODE = 147,
    }

    public enum CommandCode
    {
        /// <summary>
        /// Every command number is explicit, so only each member's value matters, not its place in
        /// the list.
        /// </summary>
        CMD_SET_PARAM = 17,
        CMD_GET_PARAM = 19,
        CMD_ENROLL_PRE = 21,
        CMD_ENROLL_USER = 23,
        CMD_VERIFY_ID = 24,
        CMD_IDENTIFY_TMPL = 33,
        CMD_DEL_USER_TEMP = 38,
        CMD_DEL_ALL_USER_TEMP = 39,
        CMD_AUTO_DEL = 46,
        CMD_USD_USER_REQ = 66,
        CMD_USD_FUSER_REQ = 67,
        CMD_DATETIME_SET = 74,
        CMD_DATETIME_GET = 75,
        CMD_CANCEL = 120,
        CMD_CAPTURE_BIODATA = 131,
        CMD_READ_USER = 137,
        CMD_READ_ALL_USERID = 160,
        CMD_USD_FTMPL_REQ = 171,
        CMD_ExitDevice = 204,
        CMD_RESET_DEFAULT = 208,
        CMD_READ_USER_INFO = 242,
        CMD_DELETE_ID = 243,
        CMD_DEL_ALL_USER = 245,
        CMD_TEMPLATEDATABASE_DEL = 248,
        CMD_Disable = 250,
        CMD_Enable = 251,
        CMD_AUTO_TEMPLATE = 252,
    }

    public enum ZkCommandCode
    {
        /// <summary>
        /// Its 18 and 20 fall in the gaps between CommandCode's 17, 19 and 21, so no number stands
        /// for a command in both enums.
        /// </summary>
        CMD_SAVE_PARM = 18,
        CMD_CHECK_SENSOR_STATUS = 20,
    }

    public enum ParameterValue_BAUDRATE_ID
    {
        /// <summary>
        /// Consecutive codes from 0x31 to 0x35 rise with the rate, the reverse of BaudrateMode,
        /// where 0 is the fastest rate.
        /// </summary>
        VALUE_ID_BAUDRATE_9600 = 0x31,
        VALUE_ID_BAUDRATE_19200 = 0x32,
        VALUE_ID_BAUDRATE_38400 = 0x33,
        VALUE_ID_BAUDRATE_57600 = 0x34,
        VALUE_ID_BAUDRATE_115200 = 0x35,
    }

    public enum AbsenceType
    {
        None,
    }

    public enum ZkDeviceError
    {
    }

    public enum StESeyeStatusParameters
    {
        UserSize = 0,
        FPSize = 1,
        FaceSize = 2,
    }

    public enum StESeyeRemoteEnrollErrorCode
    {
        /// <summary>
        /// None is 0 and Success is 2.
        /// </summary>
        None,
        InProcessing,
        Success,
        Fail,
    }

    public enum StESeyeFilterType
    {
        All,
    }

    public enum PosDeviceCommand
    {
        /// <summary>
        /// GetDateTime is 0 through GetSaleInfo at 12, in declaration order.
        /// </summary>
        GetDateTime,
        SetDateTime,
        GetTerminalInfo,
        GetFirmwareVersion,
        GetDumpModeStatus,
        Read,
        NextRecord,
        SetSectorKey,
        ResetDeviceSaleLimit,
        GetCardUId,
        GetCardCredit,
        DecCardCredit,
        GetSaleInfo,
    }
}

namespace TorleTor.Enum
{
    public enum EnrollOptionsZk
    {
        /// <summary>
        /// ADD_DURESS, at 6, has no counterpart in EnrollOptions.
        /// </summary>
        Add_New,
        Auto_ID,
        Check_ID,
        CHECK_FINGER_AUTO_ID,
        Continue,
        CHECK_FINGER,
        ADD_DURESS,
    }

    public enum FileRecordType
    {
        /// <summary>
        /// Face160 is 0. EClock_E500 and EClock_E512 are 10 and 11 here, the reverse of
        /// StFaceType's order, where EClock_E512 is 0 and EClock_E500 is 1.
        /// </summary>
        Face160,
        Face120,
        StShine,
        StVision,
        Face110,
        Face710,
        StPro,
        StProR2,
        StElite,
        StFace122,
        EClock_E500,
        EClock_E512,
    }

    public enum PcCheckResopnse
    {
        NotAuthorized,
    }

    public enum ScanStateZk
    {
        Canceled,
        Success,
        Not_Found,
        Scan_Success,
        Exist_ID,
        Data_Error,
        Fail,
        Not_Matched,
        Try_Again,
        Time_Out,
        Mem_Full,
        Finger_Limit,
        Continue,
        Unsupported,
        Invalid_ID,
        Timeout_Match,
        Busy,
        Data_Ok,
        Exist_Finger,
        Duress_Finger,
        Locked,
        Rejected_Id,
        Entrance_Limit,
    }

    public enum SensorEnrollModeZk
    {
        /// <summary>
        /// UnKnown is 0, so a default mode reads as UnKnown.
        /// </summary>
        UnKnown,
        ThreeTimes_I,
        ThreeTimes_II,
    }

    public enum ShineValidListStatusType
    {
        Error,
    }

    public enum StEliteType
    {
        ST_EliteH1,
        ST_EliteH2,
        ST_EliteM,
        ST_EliteS,
        ST_EliteF,
    }

    public enum TemplateBioTypes
    {
        Face,
        Finger,
    }

    public enum ZkTemplateFormat
    {
        /// <summary>
        /// Unkown is last, at 3, so the default value 0 is ZK rather than Unkown.
        /// </summary>
        ZK,
        Ansi378,
        ISO19794_2,
        Unkown,
    }
}

