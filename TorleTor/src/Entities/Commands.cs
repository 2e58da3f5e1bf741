namespace TorleTor
{
    /// <summary>
    /// Opcodes of the HDLC clock's fingerprint, section and upgrade functions.
    /// </summary>
    public enum HdlcCommands : byte
    {
        GetFingerTemplate = 0x45,
        FingerImage2 = 0x46,
        DeleteFinger = 0x47,
        StartSensorManagement = 0x48,
        StopSensorManagement = 0x49,
        RegularImage = 0x53,
        GetFingerImage = 0x54,
        SendFingerImage = 0x55,
        CancelCommand = 0x59,
        SectionList = 0x60,
        GetSectionInfo = 0x61,
        AddSection = 0x62,
        DeleteSection = 0x63,
        DeleteAllFinger = 0x67,
        GetFingerTemplateStVision = 0x80,
        UpdateSTVisionALG = 0xF0,
        UpdateSensorFirmware = 0xF1,
    }

    /// <summary>
    /// The one-character command types of the HDLC clock's user functions.
    /// </summary>
    public enum HdlcCommandTypes : byte
    {
        GetUserList = (byte)'@',
        GetEmployee = (byte)'A',
        GetEmployeePicture = (byte)'B',
        AddUpdateEmployee = (byte)'C',
        DeleteEmployee = (byte)'D',
        EnrollByScan = (byte)'V',
        VerifyFingerprint = (byte)'W',
        IdentifyFingerprint = (byte)'X',
        GetUsersInfo = (byte)'i',
    }

    public static class Lan
    {
        public enum PacketType : byte
        {
            Command = 0x01,
        }

        public enum PacketDirection : byte
        {
            ToTerminal = 0x01,
        }

        public enum ControlBy : byte
        {
            CONTROLBY_OFF = 0x00,
            CONTROLBY_PC = 0x01,
        }

        /// <summary>
        /// Function codes of the Shine clock's LAN commands.
        /// </summary>
        public enum FuncConst : byte
        {
            LFC_SCAN,
            LFC_SENSOR_CONTROL,
            LFC_ERASE_ALL_RECORDS,
            LFC_FIRMWARE,
            LFC_PERI_FIRMWARE,
            LFC_LCD_LED_COMMAND,
            LFC_GET_PERSON = 0x41,
            LFC_ADD_PERSON = 0x43,
            LFC_DELPERSON = 0x44,
            LFC_WAIT_FOR_PC_CONTROL = 0x52,
            LFC_TMPLCNT = 0xE4,
            LFC_USERLIST = 0xE5,
            LFC_GETFP = 0xE6,
            LFC_SETFP = 0xE7,
            LFC_DELFP = 0xE8,
        }
    }

    public static class ConnCommand
    {
        /// <summary>
        /// A reply is read until the carriage return that ends it.
        /// </summary>
        public const string Cr = "\r";
    }

    public static class Command
    {
        /// <summary>
        /// The frame start (SOH) of a setup-password reply that still holds its frame.
        /// </summary>
        public const string ResponseOfGetSetupPassword = "\u0001";
    }
}
