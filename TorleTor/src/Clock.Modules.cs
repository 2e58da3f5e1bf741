/*
 * Exposes clock settings as get and set method pairs that choose between two wire paths. When
 * IsHdlcProtocol() is true, values go through the HdlcParameters helpers; otherwise they go as
 * short text commands through ReadParameter, WriteParameter or the connection, and a write counts
 * as successful only if the reply equals a fixed acknowledgement text. Many members support only
 * one path and throw HardwareException(NotSupported) on the other, while a few text-only members
 * never check the protocol. The record pointer methods retry their reads and writes, and the HDLC
 * read pointer never reports less than the highest value cached in _currentPointer. The sensor
 * connection result is cached in _isSensorConnected by ConnectToSensor and then read by
 * DisconnectFromSensor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using TorleTor.IPC;
using TorleTor.Properties;
namespace TorleTor
{
    /// <summary>
    /// Clock (Machine) object for all the operations 
    /// </summary>
    public partial class Clock : Device
    {
        #region Attributes

        /// <summary>
        /// Every accessor from here through SetServer tests IsHdlcProtocol() first and throws
        /// HardwareException(NotSupported) for any other protocol, so callers on text-protocol
        /// clocks get an exception rather than a false result.
        /// </summary>
        public bool GetContactlessModuleState()
        {
            if (IsHdlcProtocol())
            {
                // On/off module flags go through GetClockStateParameter, and the matching setters
                // return whatever SetClockStateParameter reports as success.
                return GetClockStateParameter(HdlcParameters.ContactlessModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetContactlessModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.ContactlessModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public ContactlessMode GetContactlessMode()
        {
            if (IsHdlcProtocol())
            {
                // The stored number is cast straight to ContactlessMode with no range check, so a
                // number the enum does not name still comes back, as an unnamed enum value; the
                // other mode getters cast the same way.
                return (ContactlessMode)GetClockNumberParameter(HdlcParameters.ContactlessMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetContactlessMode(ContactlessMode contactlessMode)
        {
            if (IsHdlcProtocol())
            {
                // The enum is sent as its underlying integer, so the enum's numeric values must
                // match what the clock stores.
                return SetClockNumberParameter(HdlcParameters.ContactlessMode, (int)contactlessMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetMagenetModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.MagenetModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetMagenetModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.MagenetModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public MagnetMode GetMagnetMode()
        {
            if (IsHdlcProtocol())
            {
                return (MagnetMode)GetClockNumberParameter(HdlcParameters.MagnetMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetMagnetMode(MagnetMode magnetMode)
        {
            if (IsHdlcProtocol())
            {
                return SetClockNumberParameter(HdlcParameters.MagnetMode, (int)magnetMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetBarcodeModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.BarcodeModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetBarcodeModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.BarcodeModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public BarcodeMode GetBarcodeMode()
        {
            if (IsHdlcProtocol())
            {
                return (BarcodeMode)GetClockNumberParameter(HdlcParameters.BarcodeMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetBarcodeMode(BarcodeMode barcodeMode)
        {
            if (IsHdlcProtocol())
            {
                return SetClockNumberParameter(HdlcParameters.BarcodeMode, (int)barcodeMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetCameraModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.CameraModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetCameraModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.CameraModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public CameraMode GetCameraMode()
        {
            if (IsHdlcProtocol())
            {
                return (CameraMode)GetClockNumberParameter(HdlcParameters.CameraMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetCameraMode(CameraMode cameraMode)
        {
            if (IsHdlcProtocol())
            {
                return SetClockNumberParameter(HdlcParameters.CameraMode, (int)cameraMode);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetNetModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.NetModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetNetModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.NetModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetWifiModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.WifiModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetWifiModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.WifiModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetGprsModuleState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.GprsModule);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetGprsModuleState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.GprsModule, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public bool GetVacationCardState()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParameter(HdlcParameters.VacationCard);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetVacationCardState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetClockStateParameter(HdlcParameters.VacationCard, enable);
            }
            throw new HardwareException(NotSupported);
        }

        public int GetSessionTimeout()
        {
            if (IsHdlcProtocol())
            {
                return GetClockNumberParameter(HdlcParameters.SessionTimeout);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetSessionTimeout(int value)
        {
            if (IsHdlcProtocol())
            {
                // Written unchanged: unlike SetReapetCheck and SetStandbyTime, this setter and
                // SetInterPacketDelay do no clamping, so any int, including a negative one, is
                // passed to SetClockNumberParameter as given.
                return SetClockNumberParameter(HdlcParameters.SessionTimeout, value);
            }
            throw new HardwareException(NotSupported);
        }

        public int GetInterPacketDelay()
        {
            if (IsHdlcProtocol())
            {
                return GetClockNumberParameter(HdlcParameters.InterPacketDelay);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetInterPacketDelay(int value)
        {
            if (IsHdlcProtocol())
            {
                return SetClockNumberParameter(HdlcParameters.InterPacketDelay, value);
            }
            throw new HardwareException(NotSupported);
        }

        #region Network Attribute

        public string GetMacAddress()
        {
            if (IsHdlcProtocol())
            {
                // The MAC payload must be exactly six bytes; any other length falls out of the if
                // and reaches the NotSupported throw, even on an HDLC clock.
                var resp = ReadHdlcParameter(HdlcParameters.MacAddress);
                if (resp.Length == 6)
                {
                    // Each byte is written as uppercase hex padded to two digits and joined with
                    // hyphens, e.g. bytes 0x00, 0x1A, 0x2B, 0x03, 0xC4, 0x5F give
                    // "00-1A-2B-03-C4-5F"; PadLeft turns a single-digit value such as 3 into "03".
                    return String.Format("{0}-{1}-{2}-{3}-{4}-{5}", resp[0].ToString("X").PadLeft(2, '0'),
                        resp[1].ToString("X").PadLeft(2, '0'),
                        resp[2].ToString("X").PadLeft(2, '0'),
                        resp[3].ToString("X").PadLeft(2, '0'),
                        resp[4].ToString("X").PadLeft(2, '0'),
                        resp[5].ToString("X").PadLeft(2, '0'));
                }
            }
            throw new HardwareException(NotSupported);
        }

        public string GetIpAddress(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                var resp = ReadHdlcParameter(HdlcParameters.IpAddress);
                // The flag changes decoding only when the reply is exactly four bytes; with the
                // flag false, or with any other length, the bytes take the text path below.
                if (bIsForStVision == true && resp.Length == 4)
                {
                    return $"{resp[0]}.{resp[1]}.{resp[2]}.{resp[3]}";
                }
                else
                {
                    // The payload is read as code page 1252 text, one character per byte, and
                    // ConvertHdlcNumberToIp turns that text into the returned address string.
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(resp));
                }
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetMacAddress(string value)
        {
            if (IsHdlcProtocol())
            {
                // The text is converted by ConvertMacAddressToHdlcNumber before writing, so that
                // helper's accepted format governs what may be passed in.
                return WriteHdlcParameter(HdlcParameters.MacAddress, ConvertMacAddressToHdlcNumber(value));
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetIpAddress(string value)
        {
            if (IsHdlcProtocol())
            {
                // SetSubnet, SetGetway and SetServer use the same ConvertIpToHdlcNumber
                // conversion, so all four accept the same address text.
                return WriteHdlcParameter(HdlcParameters.IpAddress, ConvertIpToHdlcNumber(value));
            }
            throw new HardwareException(NotSupported);
        }

        public string GetSubnet(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                var resp = ReadHdlcParameter(HdlcParameters.Subnet);
                // Decoded exactly like GetIpAddress: four raw bytes when the flag is set,
                // otherwise code page 1252 text through ConvertHdlcNumberToIp; GetGetway below
                // follows the same rule.
                if (bIsForStVision == true && resp.Length == 4)
                {
                    return $"{resp[0]}.{resp[1]}.{resp[2]}.{resp[3]}";
                }
                else
                {
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(resp));
                }
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetSubnet(string value)
        {
            if (IsHdlcProtocol())
            {
                return WriteHdlcParameter(HdlcParameters.Subnet, ConvertIpToHdlcNumber(value));
            }
            throw new HardwareException(NotSupported);
        }

        public string GetGetway(bool bIsForStVision = false)
        {
            if (IsHdlcProtocol())
            {
                var resp = ReadHdlcParameter(HdlcParameters.Getway);
                if (bIsForStVision == true && resp.Length == 4)
                {
                    return $"{resp[0]}.{resp[1]}.{resp[2]}.{resp[3]}";
                }
                else
                {
                    return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(resp));
                }
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetGetway(string value)
        {
            if (IsHdlcProtocol())
            {
                return WriteHdlcParameter(HdlcParameters.Getway, ConvertIpToHdlcNumber(value));
            }
            throw new HardwareException(NotSupported);
        }

        public string GetServer()
        {
            if (IsHdlcProtocol())
            {
                // Unlike the IP, subnet and gateway getters, this one has no raw four-byte option;
                // the reply is always decoded as code page 1252 text.
                return ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(ReadHdlcParameter(HdlcParameters.Server)));
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetServer(string value)
        {
            if (IsHdlcProtocol())
            {
                return WriteHdlcParameter(HdlcParameters.Server, ConvertIpToHdlcNumber(value));
            }
            throw new HardwareException(NotSupported);
        }

        #endregion

        /// <summary>
        /// Gets or sets the interval for which the clock will not accept a second 
        /// punch from the same IDN. Measured in minutes.
        /// <para><value>Range: 0 - 30</value></para>
        /// </summary>
        public int GetReapetCheck()
        {
            if (IsHdlcProtocol())
            {
                // HDLC clocks return the stored number directly, without the DISABLE handling of
                // the text path.
                return GetClockNumberParameter(HdlcParameters.RepeatTime);
            }
            // Text clocks answer RRCK with a number or DISABLE; DISABLE, null and empty all read
            // as 0, so callers cannot tell a disabled check from a zero interval.
            var repeatTime = ReadParameter("RRCK");
            if (repeatTime == "DISABLE") return 0;
            if (string.IsNullOrEmpty(repeatTime)) return 0;
            // Any other non-numeric reply makes Convert.ToInt32 throw FormatException, and it is
            // not caught here.
            return Convert.ToInt32(repeatTime);
        }

        public bool SetReapetCheck(int reapetCheck)
        {
            if (IsHdlcProtocol())
            {
                // HDLC clocks accept 0 to 99, e.g. 150 is stored as 99 and -4 as 0.
                if (reapetCheck < 0)
                    reapetCheck = 0;
                else if (reapetCheck > 99)
                    reapetCheck = 99;
                return SetClockNumberParameter(HdlcParameters.RepeatTime, reapetCheck);
            }
            // Text clocks accept only 0 to 30, the range in the summary, and the value is padded
            // to two digits, so 5 is sent as WRCK05 and 45 is clamped and sent as WRCK30.
            if (reapetCheck < 0)
                reapetCheck = 0;
            else if (reapetCheck > 30)
                reapetCheck = 30;
            // Success requires the reply to equal "RPT OK" exactly; any other reply, including an
            // empty one, gives false.
            return WriteParameter("WRCK" + reapetCheck.ToString().PadLeft(2,'0')) == "RPT OK";
        }

        /// <summary>
        /// Gets or sets the standby time in seconds before clock goes to standby after use
        /// </summary>
        public int GetStandbyTime()
        {
            if (IsHdlcProtocol())
            {
                return GetClockNumberParameter(HdlcParameters.StandbyTime);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Gets or sets the standby time in seconds before clock goes to standby after use
        /// </summary>
        public bool SetStandbyTime(int standbyTime)
        {
            if (IsHdlcProtocol())
            {
                // Clamped to 0 to 99 before writing, e.g. 120 is stored as 99.
                if (standbyTime < 0)
                    standbyTime = 0;
                else if (standbyTime > 99)
                    standbyTime = 99;
                return SetClockNumberParameter(HdlcParameters.StandbyTime, standbyTime);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// When enabled repeat check continuously every time
        /// </summary>
        public bool GetReapetCheckRestaurant()
        {
            // Reads the same RRCK value as GetReapetCheck, so any reply other than exactly DISABLE
            // counts as enabled, including a number, an empty string or null. Neither this method
            // nor its setter checks IsHdlcProtocol.
            var repeat = ReadParameter("RRCK");
            return repeat != "DISABLE";
        }

        /// <summary>
        /// Enables or disables repeat check <see cref="GetReapetCheckRestaurant"/>
        /// </summary>
        public bool SetReapetCheckRestaurant(bool enable)
        {
            // Sends WRCKY or WRCKN on the same command that SetReapetCheck uses with two digits,
            // and expects the same RPT OK acknowledgement.
            return WriteParameter("WRCK" + (enable ? 'Y' : 'N')) == "RPT OK";
        }

        /// <summary>
        /// When enabled PC will clear the last record first and then send the new id
        /// <para>If disabled, PC will first send the new id and then clear the previous record</para>
        /// </summary>
        public bool GetValidityCheck()
        {
            // Only the exact reply YES counts as enabled.
            return ReadParameter("RVCK") == "YES";
        }

        public bool SetValidityCheck(bool enable)
        {
            // The flag is sent as one Y or N character appended to the command, as in the other
            // text-protocol flag setters here, each of which has its own acknowledgement text that
            // must match exactly.
            return WriteParameter("WVCK" + (enable ? 'Y' : 'N')) == "VAL OK";
        }

        /// <summary>
        /// Gets value whether the pc check is on or off.
        /// <para>
        /// Alternatively, this tells you whether you can turn on and off the LCD background lighting.
        /// </para>
        /// </summary>
        public bool GetPCCheckState()
        {
            if (IsHdlcProtocol())
            {
                // HDLC clocks hand the whole read to GetHdlcPCCheckState.
                return GetHdlcPCCheckState();
            }

            // On RS232 the reply is a single character; on other protocols the connection is asked
            // for at least six characters, and the flag sits at index 3.
            int minLength = (Protocol is RS232) ? 1 : 6;
            string result = _connection.SendCommandAndGetResult("S", minLength);
            // An empty or null reply is reported as false rather than as an error.
            if (string.IsNullOrEmpty(result))
                return false;

            if (Protocol is RS232)
            {
                return result == "Y";
            }

            // E.g. a six-character reply whose fourth character is Y gives true; any other
            // character there gives false.
            return result[3] == 'Y';
        }

        /// <summary>
        /// Sets the clock to enable/disable pc check.
        /// </summary>
        public bool SetPCCheckState(bool enable)
        {
            if (IsHdlcProtocol())
            {
                return SetHdlcPCCheckState(enable);
            }

            // P turns the check on and Q turns it off; the clock acknowledges either one with G.
            string cmd = enable ? "P" : "Q";

            int minLength = (Protocol is RS232) ? 1 : 6;
            string result = _connection.SendCommandAndGetResult(cmd, minLength);
            if (string.IsNullOrEmpty(result))
                return false;

            if (Protocol is RS232)
            {
                return result == "G";
            }

            // The reply layout is the same as in GetPCCheckState, with the acknowledgement at
            // index 3 in non-RS232 replies.
            return result[3] == 'G';
        }

        /// <summary>
        /// Gets the type of pc check applied on the clock.
        /// <para>
        /// <see cref="PCCheckType.RecordAnyway"/>: Clock records punch anyway.
        /// </para>
        /// <para>
        /// <see cref="PCCheckType.InhibitRecording"/>: Does not record punch without a successfull online query to pc
        /// </para>
        /// <para>
        /// <see cref="PCCheckType.SendOnline"/>: Just sends data without online punch.
        /// </para>
        /// </summary>
        public PCCheckType GetPCCheckType()
        {
            string pcFailSetting = ReadParameter("RPCF");

            switch (pcFailSetting)
            {
                case "ANYWAY":
                    {
                        return PCCheckType.RecordAnyway;
                    }
                case "INHIBIT":
                    {
                        return PCCheckType.InhibitRecording;
                    }
                case "ONLINE":
                    {
                        return PCCheckType.SendOnline;
                    }
            }

            // Any unknown reply, including null or empty, falls back to SendOnline, so a failed
            // read looks the same as an ONLINE setting.
            return PCCheckType.SendOnline;
        }

        /// <summary>
        /// Sets the type of pc check applied on the clock.
        /// </summary>
        public bool SetPCCheckType(PCCheckType pcheckType)
        {
            string pcFailSetting = string.Empty;
            switch (pcheckType)
            {
                case PCCheckType.RecordAnyway:
                    {
                        pcFailSetting = "R";
                        break;
                    }
                case PCCheckType.InhibitRecording:
                    {
                        pcFailSetting = "I";
                        break;
                    }
                case PCCheckType.SendOnline:
                    {
                        pcFailSetting = "O";
                        break;
                    }
            }

            // An enum value outside the three cases leaves the code empty, so only WPCF is sent,
            // and the result depends on whether the clock still replies PCFAIL OK.
            return WriteParameter("WPCF" + pcFailSetting) == "PCFAIL OK";
        }

        /// <summary>
        /// Gets the ID format setting in the clock
        /// <para>Refer to <see cref="ClockIdFormat"/></para>
        /// </summary>
        public ClockIdFormat GetIdFromat()
        {
            string clockIdFormat = ReadParameter("RPXR");

            switch (clockIdFormat)
            {
                case "ID35":
                    {
                        return ClockIdFormat.ID35;
                    }
                case "ID6H":
                    {
                        return ClockIdFormat.ID6H;
                    }
                case "ID8":
                    {
                        return ClockIdFormat.ID8;
                    }
            }

            // Unrecognised or empty replies default to ID35.
            return ClockIdFormat.ID35;
        }

        /// <summary>
        /// Sets the ID format suitable for the clock.
        /// <para>Refer to <see cref="ClockIdFormat"/></para>
        /// </summary>
        public bool SetIdFromat(ClockIdFormat clockIdFormat)
        {
            // The write codes are not the read words: ID35 is written as 35, ID6H as 6H, and ID8
            // as 8D although it reads back as ID8. An undefined enum value sends WPXR alone.
            string pcFailSetting = string.Empty;
            switch (clockIdFormat)
            {
                case ClockIdFormat.ID35:
                    {
                        pcFailSetting = "35";
                        break;
                    }
                case ClockIdFormat.ID6H:
                    {
                        pcFailSetting = "6H";
                        break;
                    }
                case ClockIdFormat.ID8:
                    {
                        pcFailSetting = "8D";
                        break;
                    }
            }

            return WriteParameter("WPXR" + pcFailSetting) == "PXRID OK";
        }

        /// <summary>
        /// Gets password used to set parameters in the clock
        /// </summary>
        public string GetSetupPassword()
        {
            if (IsHdlcProtocol())
            {
                string password;
                try
                {
                    // The HDLC password is stored as a number, so it comes back without leading
                    // zeros, e.g. a stored 42 reads as "42".
                    int pwrd = GetClockNumberParameter(HdlcParameters.SetupPassword);
                    password = pwrd.ToString();
                }
                catch (Exception)
                {
                    // Any failure in the read is swallowed and returned as an empty string. A
                    // stored 0 reads as "0" on this path, whereas the text path below turns "0"
                    // into an empty string.
                    password=string.Empty;
                }
                return password;
            }
            var resp = ReadParameter("RPSW");
            // When the reply starts with Command.ResponseOfGetSetupPassword and
            // RS485.IsValidPacket accepts everything after the first three characters, the
            // three-character prefix and the last character are stripped, e.g. a ten-character
            // reply keeps characters 3 to 8.
            if (resp.StartsWith(Command.ResponseOfGetSetupPassword) && RS485.IsValidPacket(resp.Substring(3, resp.Length - 3)))
            {
                resp = resp.Substring(3, resp.Length - 4);
            }
            // A bare 0 is returned as an empty string.
            return resp == "0" ? string.Empty : resp;
        }

        /// <summary>
        /// Sets the password used to set the clock parameters.
        /// </summary>
        public bool SetSetupPassword(string password)
        {
            if (IsHdlcProtocol())
            {
                int pwrd;
                try
                {
                    // Null or empty clears the password by storing 0; non-numeric text or a value
                    // beyond the int range makes Convert.ToInt32 throw, and that is rethrown as
                    // HardwareException.
                    pwrd = string.IsNullOrEmpty(password) ? 0 : Convert.ToInt32(password);
                }
                catch (Exception)
                {
                    throw new HardwareException("Password only can be max 6 digit");
                }
                return SetClockNumberParameter(HdlcParameters.SetupPassword, pwrd, 3);
            }

            // The text path trims first, so spaces around the password do not count toward the
            // six-character limit.
            password = password.Trim();

            // The literal 000000 and anything longer than six characters are refused with
            // ArgumentException, before the empty check runs.
            if (password == "000000" || password.Length > 6)
                throw new ArgumentException();
            
            // An empty password is sent as 000000, so only clearing can produce that value; e.g.
            // "" sends WPSW000000 while "  12 " sends WPSW12.
            if (string.IsNullOrEmpty(password))
                password = "000000";

            return (WriteParameter("WPSW" + password) == "PASS OK");
        }

        /// <summary>
        /// Shine clock only
        /// </summary>
        /// <returns></returns>
        public bool SetShineSetupPassword(string password,uint dayliPassword)
        {
            if (IsHdlcProtocol())
            {
                // The payload is 11 bytes: the password bytes from Hdlc.StringToBytes start at
                // offset 0, and the daily value fills offsets 7 to 10.
                var pwdBytes = Hdlc.StringToBytes(password);
                // BitConverter writes the uint in the host's byte order, least significant byte
                // first on little-endian machines.
                var dayauBytes = BitConverter.GetBytes(dayliPassword);
                var pwd = new byte[11];
                // Password bytes after the seventh are overwritten by the daily value, and a
                // password of more than eleven bytes makes Array.Copy throw ArgumentException.
                Array.Copy(pwdBytes, 0, pwd, 0, pwdBytes.Length);
                Array.Copy(dayauBytes, 0, pwd, 7, 4);
                return WriteHdlcParameter(HdlcParameters.SetupPassword, pwd);
            }
            // Text-protocol clocks get false here rather than the NotSupported exception used
            // elsewhere.
            return false;
        }

        /// <summary>
        /// Gets whether the ID is accepted or not.
        /// <para>Default value: <see langword="false"/></para>
        /// </summary>
        public bool GetIndentifyState()
        {
            string resp = ReadParameter("RIDN");
            // Only the exact reply ENABLE counts as on; GetVerifyState and GetFreeScanState use
            // the same rule.
            return resp == "ENABLE";
        }

        /// <summary>
        /// Sets whether the ID is accepted or not.
        /// <para>If it's disabled the machine will not recognize id but can be used to verify</para>
        /// <para>On the other hand if its enabled, the machine will be able to recognize ID.</para>
        /// </summary>
        public bool SetIndentifyState(bool enable)
        {
            return WriteParameter("WIDN" + (enable ? 'Y' : 'N')) == "IDN OK";
        }

        /// <summary>
        /// Gets whether the Fingerprint should be accepted or not.(Means verification of fingerprint depends
        /// on this parameter).
        /// <para>Default value: <see langword="false"/></para>
        /// </summary>
        public bool GetVerifyState()
        {
            string resp = ReadParameter("RVER");
            return resp == "ENABLE";
        }

        /// <summary>
        /// Sets whether the Fingerprint should be accepted or not.(Means verification of fingerprint depends
        /// on this parameter).
        /// <para>If it's disabled the machine will not read fingerprint but can be used to recognize id without</para>
        /// <para>being verified. On the other hand, if fingerprint verification is enabled as well as inidentification</para>
        /// <para>then the machine will first read id and then verify the fingerprint mapped to presented ID.</para>
        /// </summary>
        public bool SetVerifyState(bool enable)
        {
            return WriteParameter("WVER" + (enable ? 'Y' : 'N')) == "VER OK";
        }

        /// <summary>
        /// Gets time in seconds for idleness before going in standby mode..
        /// <para>Value ranges between: 0-20</para>
        /// </summary>
        public int GetStandbyWait()
        {
            // This getter and SetStandbyWait use the text protocol only; neither checks
            // IsHdlcProtocol, unlike GetStandbyTime.
            return ReadIntParameter("RSTB");
        }

        /// <summary>
        /// Sets time in seconds for idleness before going in standby mode..
        /// <para>Value ranges between: 0-20</para>
        /// </summary>
        public bool SetStandbyWait(int wait)
        {
            // Clamped to 0 to 20 and padded to two digits, e.g. 7 is sent as WSTB07 and 35 as
            // WSTB20.
            if (wait < 0)
                wait = 0;
            else if (wait > 20)
                wait = 20;

            return WriteParameter("WSTB" + wait.ToString().PadLeft(2, '0')) == "STB OK";
        }

        /// <summary>
        /// Gets whether the receipt printing on each punch is on or off
        /// <para>Default value: <see langword="false"/></para> 
        /// </summary>
        public bool GetPrintReceipt()
        {
            // Only YES counts as enabled.
            return ReadParameter("RPFS") == "YES";
        }

        /// <summary>
        /// Sets whether the receipt printing on each punch is on or off
        /// <para>On the contrary, <see langword="true"/> means receipt printing on.</para>
        /// </summary>
        public bool SetPrintReceipt(bool enable)
        {
            return WriteParameter("WPFS" + (enable ? 'Y' : 'N')) == "PFS OK";
        }

        /// <summary>
        /// Gets whether the reserve state is on or off.
        /// </summary>
        /// <returns>
        /// <table>
        /// <tr><td>Not Support</td><td>-1</td></tr>
        /// <tr><td>NORMAL</td><td>0</td></tr>
        /// <tr><td>RESERVE</td><td>1</td></tr>
        /// </table>
        /// </returns>
        public int GetReserveState()
        {
            // Returns 0 for NORMAL, 1 for RESERVE and -1 for any other reply, including an empty
            // one.
            string resp = ReadParameter("RRSV");
            if (resp == "NORMAL")
                return 0;
            else if (resp == "RESERVE")
                return 1;
            return -1;
        }

        /// <summary>
        /// Sets whether the reserve state is on or off.
        /// </summary>
        public bool SetReserveState(bool enable)
        {
            return WriteParameter("WRSV" + (enable ? 'Y' : 'N')) == "RESERVE OK";
        }

        /// <summary>
        /// Gets whether the first print is enabled or not.
        /// </summary>
        /// <returns>
        /// <table>
        /// <tr><td>Not Support</td><td>-1</td></tr>
        /// <tr><td>YES</td><td>0</td></tr>
        /// <tr><td>NO</td><td>1</td></tr>
        /// </table>
        /// </returns>
        public int GetPrint1ReceiptState()
        {
            // The mapping is YES to 0 and NO to 1, the reverse of the usual true and false order;
            // any other reply gives -1.
            string resp = ReadParameter("RP1F");
            if (resp == "YES")
                return 0;
            else if (resp == "NO")
                return 1;
            return -1;
        }

        /// <summary>
        /// Sets whether the first print is enabled or not.
        /// </summary>
        public bool SetPrint1ReceiptState(bool enable)
        {
            // The acknowledgement text PR1FISH OK must match exactly.
            return WriteParameter("WP1F" + (enable ? 'Y' : 'N')) == "PR1FISH OK";
        }

        /// <summary>
        /// Changes the clock from user mode to programming mode.
        /// </summary>
        public void GotoProgramMode()
        {
            // Sent without reading a reply, so the caller gets no confirmation that the mode
            // changed.
            _connection.SendCommand("APRG");
        }

        /// <summary>
        /// Resets the clock.
        /// </summary>
        public void Reset()
        {
            // Also sent without reading a reply.
            _connection.SendCommand("WRST");
        }

        /// <summary>
        /// Gets whether the times and identification times are scanned or not.
        /// </summary>
        public bool GetFreeScanState()
        {
            return ReadParameter("RFSN") == "ENABLE";
        }

        /// <summary>
        /// Sets whether the times and identification times are scanned or not.
        /// </summary>
        public bool SetFreeScanState(bool enable)
        {
            return WriteParameter("WFSN" + (enable ? 'Y' : 'N')) == "FREES OK";
        }

        /// <summary>
        /// Connects to the fingerprint reader on the clock. <code>Note: This method
        /// will try to connect only once.</code>
        /// </summary>
        /// <returns>Whether the request to connect to sensor succeeded.</returns>
        public bool ConnectToSensor()
        {
            // ConnectDisconnectSensor takes false as its first argument to connect and true to
            // disconnect, as DisconnectFromSensor shows, and the result is cached in
            // _isSensorConnected.
            this._isSensorConnected = ConnectDisconnectSensor(false);
            return this._isSensorConnected;
        }

        /// <summary>
        /// Connects to the fingerprint reader on the clock.
        /// </summary>
        /// <param name="tryToConnect">Tells whether to try to connect to sensor or not.</param>
        /// <returns>Whether the command succeeded.</returns>
        public bool ConnectToSensor(bool tryToConnect)
        {
            // The flag is passed on as ConnectDisconnectSensor's second argument, and the outcome
            // replaces the cached connection state.
            this._isSensorConnected = ConnectDisconnectSensor(false, tryToConnect);
            return this._isSensorConnected;
        }

        /// <summary>
        /// Disconnects from the fingerprint reader on the clock.
        /// </summary>
        /// <returns>Whether the command succeeded.</returns>
        public bool DisconnectFromSensor()
        {
            // Passes the cached connection state as the second argument and leaves
            // _isSensorConnected unchanged, so after a successful disconnect it keeps its old
            // value until the next connect call.
            return ConnectDisconnectSensor(true, this._isSensorConnected);
        }

        /// <summary>
        /// Sets the enroll mode of the sensor system, saves it to clock, and restart sensor.
        /// </summary>
        /// <param name="enrollMode">Enroll mode to use.</param>
        /// <returns>Whether the setting enroll mode succeeded.</returns>
        public bool SetAndSaveSensorEnrollMode(SensorEnrollMode enrollMode)
        {
            // The steps run in this order: restart, set the mode, save it on the sensor, then
            // PrepareSensor. The method always returns true, so a failure shows up only as an
            // exception from one of these calls.
            Sensor.Restart();
            Sensor.SetEnrollMode(enrollMode);
            Sensor.SaveSystemParameters();

            PrepareSensor();// Prepare the sensor

            return true;
        }

        #region Records Fetching

        /// <summary>
        /// Gets the current read pointer location of clock.
        /// </summary>
        public int GetReadPointer()
        {
            // The IP in log lines is read with a null-conditional cast, so a connection that is
            // not TCP logs an empty IP.
            Logger.LogSpecific(TraceEventType.Information, "Ip : " + (_connection as TCPIPConnection)?.IP + " - Enter Reading Pointer");
            int readPointer = -1;

            if (IsHdlcProtocol())
            {
                // The outer loop makes up to RetryCount attempts; an attempt is repeated only when
                // decoding throws, and otherwise the method returns.
                for (var retry = 0; retry < RetryCount; retry++)
                {
                    try
                    {
                        byte[] buffer = null;
                        int count = 0;
                        // The inner loop polls up to five times for a three-byte reply. Each
                        // failed poll clears the input buffer and waits one second, so a silent
                        // clock costs about five seconds per outer attempt.
                        while (true)
                        {
                            try
                            {
                                buffer = ReadHdlcParameter(HdlcParameters.ReadPointer);
                                if (buffer != null && buffer.Length == 3)
                                    break;
                            }
                            catch
                            {
                                // A read that throws is treated the same as a reply of the wrong
                                // length.
                                buffer = null;
                            }

                            _connection?.ClearInputBuffer();

                            System.Threading.Thread.Sleep(1000);

                            if (buffer != null && buffer.Length == 3)
                                break;
                            count++;
                            if (count >= 5)
                                break;
                        }

                        if (buffer != null && buffer.Length == 3)
                        {
                            var bytes = buffer.Select(b => b.ToString("X2")).ToArray();
                            var _strPacket1 = String.Join(" ", bytes);
                            Logger.LogSpecific(TraceEventType.Information, $"GetReadPointer()-> Ip : {(_connection as TCPIPConnection)?.IP} - ReadHdlcParameter bytes : {_strPacket1} - Nth : {retry}");
                            // The three bytes are decoded by Hdlc.BytesToInt32; a result below 0
                            // or above 500000 is thrown into the catch below, and the outer
                            // attempt is repeated.
                            readPointer = Hdlc.BytesToInt32(buffer);
                            if (readPointer < 0 || readPointer > 500000)
                                throw new Exception();
                            // Only positive readings can raise _currentPointer, so the cache only
                            // grows; e.g. with 1200 cached, a reading of 1300 becomes the new
                            // cache and a reading of 1150 leaves it unchanged.
                            if (readPointer > 0)
                            {
                                if (readPointer > _currentPointer)
                                    _currentPointer = readPointer;
                            }
                            Logger.LogSpecific(TraceEventType.Information, $"GetReadPointer()-> Ip : {(_connection as TCPIPConnection)?.IP} - ReadHdlcParameter Pointer : {readPointer} - Nth : {retry}");
                        }
                        else
                        {
                            // With no valid reply after five polls, the cached pointer is used
                            // instead of failing.
                            readPointer = _currentPointer;
                        }

                        // The result is the larger of the reading and the cache, so in the example
                        // above a reading of 0 or 1150 still returns 1200.
                        var reReadPointer = (readPointer > _currentPointer) ? readPointer : _currentPointer;
                        return reReadPointer;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogSpecific(TraceEventType.Error, $"Ip : {(_connection as TCPIPConnection)?.IP} - GetReadPointer error : {ex.Message} - Nth : {retry}");
                        // After a decode failure, waits 200 ms and starts a new five-poll attempt.
                        Thread.Sleep(200);
                        continue;
                    }
                }
                Logger.LogSpecific(TraceEventType.Information, $"GetReadPointer()-> Ip : {(_connection as TCPIPConnection)?.IP} - GetReadPointer Old Pointer : {_currentPointer}");
                // Every attempt threw, so the result is the larger of the cache and the last
                // decoded value.
                return (_currentPointer > readPointer) ? _currentPointer : readPointer;
            }
            else
            {
                // Text clocks answer ARI? with at least 6 characters on RS232 and 10 on other
                // protocols, and GetPacketData extracts the number from the reply.
                int minPacketLength = Protocol is RS232 ? 6 : 10;

                readPointer = -1;
                // Up to _connection.RetryCount tries, with no delay between them; the first reply
                // that parses ends the loop, and -1 is returned if none does. This path neither
                // reads nor updates _currentPointer.
                for (int i = 0; i < _connection.RetryCount; i++)
                {
                    string resp = _connection.SendCommandAndGetResult("ARI?", minPacketLength);

                    try
                    {
                        readPointer = Convert.ToInt32(Protocol.GetPacketData(resp));
                        Logger.LogSpecific(TraceEventType.Verbose, "Ip : " + (_connection as TCPIPConnection)?.IP + " - Clock Read Pointer=" + readPointer);
                    }
                    catch (Exception)
                    {
                        Logger.LogSpecific(TraceEventType.Error, "Ip : " + (_connection as TCPIPConnection)?.IP + " - Error Getting Clock Read Pointer:" + resp);
                        readPointer = -1;
                        continue;
                    }
                    break;
                }

                return readPointer;
            }
        }

        /// <summary>
        /// Sets the read pointer of the clock.
        /// </summary>
        public bool SetReadPointer(int newIndex)
        {
            Logger.LogSpecific(TraceEventType.Information, $"SetReadPointer()-> Enter SetReadPointer to : {newIndex}");

            if (IsHdlcProtocol())
            {
                try
                {
                    // Only the low three bytes of newIndex are written, so values of 16,777,216 or
                    // more lose their top byte; on a little-endian host, 300 (0x12C) is sent as 2C
                    // 01 00.
                    var pn = BitConverter.GetBytes(newIndex);
                    var d = new byte[3];
                    if (BitConverter.IsLittleEndian) // Set byte order correctly
                        Buffer.BlockCopy(pn, 0, d, 0, 3);
                    else
                        Buffer.BlockCopy(pn, 1, d, 0, 3);
                    if (d != null && d.Length > 0)
                    {
                        var bs = d.Select(b => b.ToString("X2")).ToArray();
                        var s = string.Join(" ", bs);
                        Logger.LogSpecific(TraceEventType.Information, "SetReadPointer()-> Ip : " + (_connection as TCPIPConnection)?.IP + " - SetReadPointer bytes : " + s);
                    }
                    // A successful write discards any records held in _records.
                    if (WriteHdlcParameter(HdlcParameters.ReadPointer, d))
                    {
                        _records?.Clear();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged at Information level and reported as false.
                    Logger.LogSpecific(TraceEventType.Information, "SetReadPointer error : " + e.Message);
                }
                return false;
            }
            else
            {
                // Text clocks need two steps: SetUserReadPointer, then AU2R, whose reply must
                // contain OK; a null or empty reply counts as failure.
                if (SetUserReadPointer(newIndex))
                {
                    string reset = _connection.SendCommandAndGetResult("AU2R");
                    if (string.IsNullOrEmpty(reset))
                        return false;

                    if (reset.IndexOf("OK") >= 0)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the user read pointer from the clock.
        /// </summary>
        public int GetUserReadPointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Read Pointer");

            // Text protocol only; HDLC clocks throw.
            if (IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            int minPacketLength = Protocol is RS232 ? 6 : 10;
            int readPointer = -1;
            // Up to MaxBadRecordRetryCount tries, with the input buffer cleared before each so
            // leftover bytes are not parsed; an empty reply or unparsable data moves on to the
            // next try.
            for (int i = 0; i < MaxBadRecordRetryCount; i++)
            {
                _connection.ClearInputBuffer(false);
                string resp = _connection.SendCommandAndGetResult("AUR?", minPacketLength);
                if (!string.IsNullOrEmpty(resp))
                {
                    try
                    {
                        readPointer = Convert.ToInt32(Protocol.GetPacketData(resp));
                        Logger.Log(TraceEventType.Verbose, "Clock User Read Pointer=" + readPointer);
                    }
                    catch (Exception)
                    {
                        Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:" + resp);
                        readPointer = -1;
                        continue;
                    }
                    break;
                }
            }

            // The result is -1 when every try failed, and callers must check for it.
            if (readPointer == -1)
                Logger.Log(TraceEventType.Error, "Error Getting Clock User Read Pointer:");
            return readPointer;
        }

        /// <summary>
        /// Sets the pointer on the clock to given position.
        /// </summary>
        internal bool SetReaderPointer(int addr)
        {
            if (IsHdlcProtocol())
            {
                // Unlike SetReadPointer, the three bytes here are the first three from
                // Hdlc.Int32ToBytes, so their order follows that helper.
                var ps4 = Hdlc.Int32ToBytes(addr);
                var ps3 = new byte[3];
                Array.Copy(ps4, 0, ps3, 0, 3);
                Logger.LogSpecific(TraceEventType.Information, $"Enter SetReaderPointer ({addr})");
                bool ret = false;
                // Up to RetryCount writes; an exception counts as a failed write, and each failure
                // waits 200 ms before the next attempt.
                for (int retry = 0; retry < RetryCount; retry++)
                {
                    try
                    {
                        ret = WriteHdlcParameter(HdlcParameters.ReadPointer, ps3);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogSpecific(TraceEventType.Error, $"SetReaderPointer({addr}) - packet : {string.Join(" ", ps3)} - Nth : {retry} \r\n error : {ex.Message}");
                    }
                    if (ret == true) break;
                    System.Threading.Thread.Sleep(200);
                }
                // Failure after all attempts is logged and returned as false, not thrown.
                if (ret != true)
                    Logger.LogSpecific(TraceEventType.Error, $"SetReaderPointer({addr}) failed...");
                return ret;
            }
            else
            {
                // Text clocks take AUR=addr and then AU2R. Each command is retried up to
                // _connection.RetryCount times until its reply contains OK, and AU2R is sent only
                // after AUR= has succeeded.
                bool setUserPointerOk = false;
                bool setPointerOk = false;
                try
                {
                    for (int i = 0; i < _connection.RetryCount; i++)
                    {

                        if (_connection.SendCommandAndGetResult("AUR=" + addr, "\r").IndexOf("OK") >= 0)
                        {
                            setUserPointerOk = true;
                            break;
                        }
                    }
                    if (!setUserPointerOk)
                    {
                        Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setUserPointerOk failed");
                        return false;
                    }

                    for (int i = 0; i < _connection.RetryCount; i++)
                    {
                        if (_connection.SendCommandAndGetResult("AU2R", "\r").IndexOf("OK") >= 0)
                        {
                            setPointerOk = true;
                            break;
                        }
                    }
                    if (!setPointerOk)
                    {
                        Logger.Log(TraceEventType.Error, "Clock::SetReaderPointer setPointer failed");
                        return false;
                    }

                    return true;

                }
                catch (Exception)
                {
                    // Any exception in either step ends in false.
                    return false;
                }
            }

        }

        /// <summary>
        /// Gets the write pointer from the clock.
        /// </summary>
        public int GetWritePointer()
        {
            Logger.Log(TraceEventType.Verbose, "Getting Clock Write Pointer");

            if (IsHdlcProtocol())
            {
                // HDLC reads are decoded directly, with no retry and no range check, unlike
                // GetReadPointer.
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.WritePointer));
            }

            int minPacketLength = Protocol is RS232 ? 6 : 10;

            int writePointer = -1;
            // The text path sends AWI? up to MaxBadRecordRetryCount times and returns the first
            // value that parses, or -1 if none does.
            for (int i = 0; i < MaxBadRecordRetryCount; i++)
            {
                string resp = _connection.SendCommandAndGetResult("AWI?", minPacketLength);

                try
                {
                    writePointer = Convert.ToInt32(Protocol.GetPacketData(resp));
                    Logger.Log(TraceEventType.Verbose, "Clock Write Pointer=" + writePointer);
                }
                catch (Exception)
                {
                    Logger.Log(TraceEventType.Error, "Error Getting Clock Write Pointer:" + resp);
                    writePointer = -1;
                    continue;
                }
                break;
            }

            return writePointer;
        }

        #endregion

        #endregion
    }

}
