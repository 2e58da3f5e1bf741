/*
 * Reads and writes clock settings by two routes. When IsHdlcProtocol is true, values go through
 * HDLC parameter helpers that handle numbers, on/off states or raw byte arrays. Otherwise they go
 * through short text commands, and the reply is compared with a fixed acknowledgement string. Many
 * settings exist only on the HDLC route and throw a HardwareException with NotSupported otherwise,
 * while a few text-only settings never check the protocol. Dump, TestConnection and FindBaudRate
 * cover record download and link setup, retrying up to ce.RetryCount times. After the device
 * accepts a text-command change, SetBaudRate, SetProtocolType and SetTRT also update ce.BaudRate,
 * call SetProtocol or set the RS485 Address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlTypes;
using System.Threading;
namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        #region Initialize
        /// <summary>
        /// Downloads count records, starting at startAddress in the device's record memory. Lines
        /// that parse go to records, and lines that fail go to badRecords as raw text, so one bad
        /// line never stops the download. HDLC devices are handed off to HdlcDump with the same
        /// arguments.
        /// </summary>
        public bool Dump(int startAddress, int count,
            out List<ClockRecord> records, out List<string> badRecords)
        {
            if (this.IsHdlcProtocol())
                return this.HdlcDump(startAddress, count, out records, out badRecords);

            // Both lists are created before any command is sent, so a caller that catches the
            // pointer-setting exception below still gets two non-null out values.
            records = new List<ClockRecord>();
            badRecords = new List<string>();

            int retryCount;

            // Calls GetDateTime up to ce.RetryCount times and stops at the first call that returns
            // normally. Every exception is swallowed, so the dump goes on even if all attempts
            // fail. Parse later receives _lastReadDateTime.
            for (retryCount = 0; retryCount < this.ce.RetryCount; retryCount++)
            {
                try
                {
                    this.GetDateTime();
                }
                catch
                {
                    continue;
                }
                break;
            }

            bool result = false;

            // Sends the read-pointer command until a reply contains "OK". For example,
            // startAddress 120 sends "AUR=120". If ce.RetryCount is zero or less, no attempt is
            // made and the exception below is thrown.
            for (retryCount = 0; retryCount < this.ce.RetryCount; retryCount++)
            {
                string output = this.ce.SendCommandAndGetResult("AUR=" + startAddress, "\r");
                if (output.IndexOf("OK") >= 0)
                {
                    result = true;
                    break;
                }
            }

            if (!result)
                throw new HardwareException("Error in Setting User Read Pointer");

            // The cancel flag is cleared before the loop, so a cancel request left over from an
            // earlier operation does not end this dump at once.
            this._operationCanceled = false;
            // Each pass sends one "U" command and handles one reply. With count 0 no record is
            // requested, but the read pointer has still been set.
            for (int i = 0; i < count; i++)
            {
                string recordText = ce.SendCommandAndGetResult("U", "\r");

                try
                {
                    // Parse gets the raw reply, _lastReadDateTime, DateType and false. Any
                    // exception from it counts that line as bad.
                    ClockRecord record = ClockRecord.Parse(recordText, this._lastReadDateTime,
                        this.DateType, false);
                    records.Add(record);
                }
                catch (Exception)
                {
                    badRecords.Add(recordText);
                }
                // DoEvents lets pending window messages run between records. That is where code
                // can set _operationCanceled, and the flag is checked right after, so a cancel
                // takes effect after the current record.
                System.Windows.Forms.Application.DoEvents();
                if (this._operationCanceled)
                    break;
            }


            // On the text route the method returns true whenever it gets this far, even if every
            // record went to badRecords; failure to set the pointer is reported by the exception
            // instead.
            return true;
        }

        /// <summary>
        /// First tries the derived three-argument TestConnection. It falls back to switching the
        /// FPM line and running the base test only when the first test fails and equalBaudRate
        /// comes back false.
        /// </summary>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection)
        {
            // A pending _connectionBaudRate is applied once and then reset to 0, so later calls
            // keep whatever ce.BaudRate holds unless another value is queued.
            if (this._connectionBaudRate != 0)
            {
                this.ce.BaudRate = this._connectionBaudRate;
                this._connectionBaudRate = 0;
            }

            bool result;
            bool equalBaudRate;
            result = this.TestConnection(connectModemConnection, disconnectModemConnection, out equalBaudRate);

            // When equalBaudRate is true, the failed result is returned as it is, and the FPM
            // switch is not tried.
            if (!result && !equalBaudRate)
            {
                try
                {
                    // If SwitchFPMBetweenMainboardAndPC(false) returns false, the method returns
                    // false without running the base test; if it or the base test throws, the
                    // result is false.
                    if (this.SwitchFPMBetweenMainboardAndPC(false))
                        result = base.TestConnection(connectModemConnection, disconnectModemConnection);
                    else
                        return false;
                }
                catch (Exception)
                {
                    result = false;
                }
            }

            return result;
        }


        /// <summary>
        /// Searches for a working serial rate by setting ce.BaudRate to each candidate in turn. It
        /// returns the first rate that answers, or 0 when none does or when a test reports
        /// equalBaudRate.
        /// </summary>
        public int FindBaudRate()
        {
            // Candidates are tried in this fixed order, so a device at 4800 is found only after
            // the four other rates fail.
            int[] baudrates = new int[] { 9600, 57600, 19200, 2400, 4800 };

            for (int i = 0; i < baudrates.Length; i++)
            {

                this.ce.BaudRate = baudrates[i];
                int errorCount = 0;
                bool equalBaudRate;
                // A true equalBaudRate after a failed test stops the whole search with 0, and the
                // remaining candidates are skipped.
                if(this.TestConnection(false, false, out equalBaudRate))
                    return baudrates[i];
                else if (equalBaudRate)
                    return 0;
                // Fallback for the current rate: switch the FPM line and call IsEmpty. If neither
                // throws, the rate is accepted even though its earlier test failed.
                while (true)
                {
                    try
                    {
                        this.SwitchFPMBetweenMainboardAndPC(false);
                        this.IsEmpty();
                        return baudrates[i];
                    }
                    catch
                    {
                        errorCount++;
                        // errorCount is raised before this check, so with RetryCount 3 the pair of
                        // calls is tried three times before moving on to the next candidate.
                        if (errorCount == this.ce.RetryCount)
                            break;
                        else
                            continue;
                    }
                }
            }
            // Reached only after every candidate has failed both its test and its retries.
            return 0;
        }
        #endregion

        #region LABEL: Company Information

        /// <summary>
        /// On HDLC, the serial number bytes are turned into an Int32 and returned as decimal text;
        /// otherwise the text comes from the "ACFG?" reply.
        /// </summary>
        public override string GetSerial()
        {
            if (this.IsHdlcProtocol())
                return Hdlc.BytesToInt32(
                  this.ReadHdlcParameter(HdlcParameters.SerialNumber)).ToString();

            // An empty or null reply is returned as it is, without slicing.
            string result = this.ce.SendCommandAndGetResult("ACFG?", "\r");
            // If the reply's first character has code 1, the 8-character serial starts at index 3;
            // otherwise it starts at index 0. The reply must be at least 11 or 8 characters long
            // for that, or Substring throws ArgumentOutOfRangeException.
            if (!string.IsNullOrEmpty(result))
                result = result.Substring(result[0] == 1 ? 3 : 0, 8);
            return result;
        }

        /// <summary>
        /// Writes on HDLC only. Like SetFactoryCode it passes 4 as the last argument, where most
        /// number settings in this class pass 1.
        /// </summary>
        public bool SetSerial(int serialNo)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.SerialNumber, serialNo, 4);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Reads the factory code on HDLC only; the raw bytes become an Int32 through
        /// Hdlc.BytesToInt32.
        /// </summary>
        public int GetFactoryCode()
        {
            if (this.IsHdlcProtocol())
                return Hdlc.BytesToInt32(
                    this.ReadHdlcParameter(HdlcParameters.FactoryCode));

            throw new HardwareException(NotSupported);
        }

        public bool SetFactoryCode(int factoryCode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.FactoryCode,
                    factoryCode, 4);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// HDLC keeps the rate as a code from 0 to 4, mapped here to 9600 up to 115200. Any other
        /// code throws. The text route returns the RBDR reply as an integer without mapping.
        /// </summary>
        public int GetBaudRate()
        {
            if (this.IsHdlcProtocol())
            {
                switch (this.GetClockNumberParameter(HdlcParameters.BaudRate))
                {
                    case 0: return 9600;
                    case 1: return 19200;
                    case 2: return 38400;
                    case 3: return 57600;
                    case 4: return 115200;
                    default: throw new HardwareException("Unknown Baud Rate");
                }
            }
            else
                return this.ReadIntParameter("RBDR");
        }

        /// <summary>
        /// Arranges the given baudrate to a suitable adjecnet baudrate that BRIRARIA device support,
        /// then if the new baudrate is different from previous baudrate set it.
        /// </summary>
        public bool SetBaudRate(int baudrate)
        {
            bool result = false;
            int data = 0;
            if (this.IsHdlcProtocol())
            {
                // Rounds the request up to the next rate the HDLC table holds and caps it at
                // 115200. For example, 20000 becomes 38400, and 200000 becomes 115200.
                if (baudrate <= 9600)
                    baudrate = 9600;
                else if (baudrate <= 19200)
                    baudrate = 19200;
                else if (baudrate <= 38400)
                    baudrate = 38400;
                else if (baudrate <= 57600)
                    baudrate = 57600;
                else if (baudrate <= 115200)
                    baudrate = 115200;
                else
                    // Default
                    baudrate = 115200;

                // Turns the rounded rate into the code GetBaudRate maps back: 38400 becomes 2.
                switch (baudrate)
                {
                    case 9600:
                        data = 0;
                        break;
                    case 19200:
                        data = 1;
                        break;
                    case 38400:
                        data = 2;
                        break;
                    case 57600:
                        data = 3;
                        break;
                    case 115200:
                        data = 4;
                        break;
                }
                // The HDLC branch returns the write result directly and does not change
                // ce.BaudRate.
                return this.SetClockNumberParameter(HdlcParameters.BaudRate, data, 1);
            }
            else
            {
                // Rounds up to the next text-route rate. A request above 57600 is left unchanged,
                // matches no case below, and leaves data at 0.
                if (baudrate <= 2400)
                    baudrate = 2400;
                else if (baudrate <= 4800)
                    baudrate = 4800;
                else if (baudrate <= 9600)
                    baudrate = 9600;
                else if (baudrate <= 19200)
                    baudrate = 19200;
                else if (baudrate <= 57600)
                    baudrate = 57600;

                // These are the numbers the text command sends: 14400 rounds to 19200 and is sent
                // as "WBDR192".
                switch (baudrate)
                {
                    case 2400:
                        data = 240; break;
                    case 4800:
                        data = 480; break;
                    case 9600:
                        data = 960; break;
                    case 19200:
                        data = 192; break;
                    case 57600:
                        data = 576; break;
                }

                // The current rate is read first, so asking for the rate already set sends nothing
                // and returns false.
                int currentBaudrate = this.GetBaudRate();

                // Writes only when a rate was matched and it differs from the current one; in
                // every other case the method returns false.
                if (data != 0 & baudrate != currentBaudrate)
                {
                    // ce.BaudRate is changed only after the device answers "BAUD OK", so it stays
                    // on the old rate if the write fails.
                    result = (this.WriteParameter("WBDR" + data) == "BAUD OK");
                    if (result)
                        this.ce.BaudRate = baudrate;
                }
            }
            return result;
        }
        #endregion

        #region LABEL: IO Protocol

        /// <summary>
        /// Gets either RS232 or RS485
        /// </summary>
        public ProtocolType GetProtocolType()
        {
            // Only an exact "RS232" reply counts as RS232; any other reply, empty included, is
            // reported as RS485.
            string type = this.ReadParameter("RPTL");
            if (type == "RS232")
                return ProtocolType.RS232;
            else
                return ProtocolType.RS485;
        }

        /// <summary>
        /// Chnages the device protocol type between RS232 and RS485, then switches
        /// dircet mode to reflect this change
        /// </summary>
        public bool SetProtocolType(ProtocolType protocolType)
        {
            // RS485 is sent as "WPTL485", and every other value is sent as "WPTL232".
            string commandPrm = protocolType == ProtocolType.RS485 ? "485" : "232";

            if (this.WriteParameter("WPTL" + commandPrm) == "INF OK")
            {
                // Keeps the RS485 address when the current Protocol is RS485, and uses 1
                // otherwise. This is the address passed to SetProtocol for the new type.
                int address = 1;
                if (this.Protocol is RS485)
                    address = (this.Protocol as RS485).Address;
                // SetProtocol is called only after the device answers "INF OK", so a rejected
                // write leaves Protocol as it was.
                this.SetProtocol(protocolType, address);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns the device address number: the TrtAddress parameter on HDLC, or the integer RADR
        /// reply otherwise.
        /// </summary>
        public int GetTRT()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockNumberParameter(HdlcParameters.TrtAddress);
            else
                return this.ReadIntParameter("RADR");
        }

        /// <summary>
        /// Chnages and sets the TRT nunmber both inside device protocol and inside the DLL
        /// </summary>
        public bool SetTRT(int trt)
        {
            // HDLC addresses are clamped to 1 through 255 and written as a one-unit number; the
            // local RS485 Address is not updated on this route.
            if (this.IsHdlcProtocol())
            {
                if (trt < 1)
                    trt = 1;
                else if (trt > 255)
                    trt = 255;

                return this.SetClockNumberParameter(HdlcParameters.TrtAddress, trt, 1);
            }
            else
            {
                // Text-route addresses are clamped to 1 through 32 before they are formatted.
                if (trt < 1)
                    trt = 1;
                else if (trt > 32)
                    trt = 32;

                // The address is padded to two digits, so 7 is sent as "WADR07".
                if (this.WriteParameter("WADR" + trt.ToString().PadLeft(2, '0')) == "ADR OK")
                {
                    // After "ADR OK", the RS485 Address is changed to match, so the next frames
                    // use the device's new address.
                    if (this.Protocol is RS485)
                        (this.Protocol as RS485).Address = trt;
                    return true;
                }
                else
                    return false;
            }
        }
        #endregion

        #region LABEL: Display Protocol

        /// <summary>
        /// Maps HDLC language codes 0, 1 and 2 to English, Persian and Arabic names, and throws for
        /// any other code. The text route returns the RLNG reply as it stands.
        /// </summary>
        public string GetLanguage()
        {
            if (this.IsHdlcProtocol())
            {
                switch (this.GetClockNumberParameter(HdlcParameters.Language))
                {
                    case 0: return "ENGLISH";
                    case 1: return "PERSIAN";
                    case 2: return "ARABIC";
                    default: throw new HardwareException("Unknown Language Type");
                }
            }
            else
                return this.ReadParameter("RLNG");
        }

        /// <summary>
        /// Reads the same Language parameter as GetLanguage but with codes 0 and 1 swapped: 0 reads
        /// as PERSIAN here. Pair it with SetSTVisionLanguage, not with SetLanguage.
        /// </summary>
        public string GetSTVisionLanguage()
        {
            if (this.IsHdlcProtocol())
            {
                switch (this.GetClockNumberParameter(HdlcParameters.Language))
                {
                    case 0: return "PERSIAN";
                    case 1: return "ENGLISH";
                    case 2: return "ARABIC";
                    default: throw new HardwareException("Unknown Language Type");
                }
            }
            else
                return this.ReadParameter("RLNG");
        }

        /// <summary>
        /// Pairs with GetLanguage: English is 0, Arabic is 2, and any other name becomes Persian,
        /// code 1.
        /// </summary>
        public bool SetLanguage(string language)
        {
            // The name is lowercased first, so "English" and "ENGLISH" both match. A null argument
            // throws at this call.
            language = language.ToLower();

            // Persian is the starting value, so any name that is not English or Arabic, including
            // an empty string, sets Persian.
            string param = "PE";
            int data = 1;
            if (language == "english")
            {
                param = "EN";
                data = 0;
            }
            else if (language == "arabic")
            {
                param = "AR";
                data = 2;
            }

            // On HDLC the numeric code is written; otherwise the two-letter code is sent, for
            // example "WLNGAR", and the reply must be "LNG OK".
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.Language, data, 1);
            else
                return this.WriteParameter("WLNG" + param) == "LNG OK";
        }
        /// <summary>
        /// Same as SetLanguage but with the codes GetSTVisionLanguage reads: Persian is 0 and
        /// English is 1.
        /// </summary>
        public bool SetSTVisionLanguage(string language)
        {
            language = language.ToLower();

            string param = "PE";
            // Persian code 0 is the starting value here, so an unknown name writes 0, which
            // GetSTVisionLanguage reads back as PERSIAN.
            int data = 0;
            if (language == "english")
            {
                param = "EN";
                data = 1;
            }
            else if (language == "arabic")
            {
                param = "AR";
                data = 2;
            }

            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.Language, data, 1);
            else
                return this.WriteParameter("WLNG" + param) == "LNG OK";
        }


        /// <summary>
        /// HDLC code 0 means Christian and 1 means Solar, and any other code throws. On the text
        /// route, only the exact reply "SOLAR" gives Solar, and anything else gives Christian.
        /// </summary>
        public DateType GetCalendarType()
        {
            if (this.IsHdlcProtocol())
            {
                switch (this.GetClockNumberParameter(HdlcParameters.Calendar))
                {
                    case 0: return DateType.Christian;
                    case 1: return DateType.Solar;
                    default: throw new HardwareException("Unknown Calendar Type");
                }
            }
            else
            {
                if (this.ReadParameter("RCAL") == "SOLAR")
                    return DateType.Solar;
                else
                    return DateType.Christian;
            }
        }

        public bool SetCalendarType(DateType dateType)
        {
            if (this.IsHdlcProtocol())
            {
                // Any DateType other than Christian is written as 1, which GetCalendarType reads
                // back as Solar.
                int value = (dateType == DateType.Christian) ? 0 : 1;
                return this.SetClockNumberParameter(HdlcParameters.Calendar, value, 1);
            }
            else
                return this.WriteParameter("WCAL" + ((int)dateType == 0 ? "SO" : "CH")) == "CALENDAR OK";
        }

        /// <summary>
        /// The HDLC route reads an on/off state; the text route is true only for the exact reply
        /// "ENABLE".
        /// </summary>
        public bool GetDayLightSaving()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.DaylightSaving);
            return this.ReadParameter("RDLS") == "ENABLE";
        }

        /// <summary>
        /// The bIsForSTVision flag matters only on the text route. HDLC always writes the state.
        /// </summary>
        public bool SetDayLightSaving(bool enable, bool bIsForSTVision = false)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.DaylightSaving, enable);
            else
            {
                string successMessage = "DLS OK";
                // With bIsForSTVision true, nothing is sent and the preset "DLS OK" makes the
                // method return true.
                if (!bIsForSTVision)
                {
                    successMessage = this.WriteParameter("WDLS" + (enable ? "Y" : "N")); ;
                }
                return successMessage == "DLS OK";
            }
        }

        /// <summary>
        /// The speaker, backlight and module settings from here to SetInterPacketDelay all share
        /// one shape. Each reads or writes one HDLC parameter, and on any other route it throws a
        /// HardwareException with NotSupported.
        /// </summary>
        public bool GetSpeakerState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.Speaker);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetSpeakerState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.Speaker, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetBacklightState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.Backlight);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetBacklightState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.Backlight, enable);
            else
                throw new HardwareException(NotSupported);
        }
        #endregion

        #region LABEL: Device State

        /// <summary>
        /// Reads the Displacement on/off state; SetInOutState writes the same parameter.
        /// </summary>
        public bool GetInOutState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.Displacement);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetInOutState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.Displacement, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetF1KeyState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.F1Key);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetF1KeyState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.F1Key, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetF2KeyState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.F2Key);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetF2KeyState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.F2Key, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetMissionKeyState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.MissionKey);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMissionKeyState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.MissionKey, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetVacationKeyState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.VacationKey);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetVacationKeyState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.VacationKey, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetMissionCardState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.MissionCard);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMissionCardState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.MissionCard, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetFingerModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.FingerModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetFingerModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.FingerModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetMifareModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.MifareModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMifareModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.MifareModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The mode getters cast the stored number straight to the enum without a range check, so a
        /// number with no named member gives an unnamed enum value.
        /// </summary>
        public MifareMode GetMifareMode()
        {
            if (this.IsHdlcProtocol())
                return (MifareMode)this.GetClockNumberParameter(HdlcParameters.MifareMode);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMifareMode(MifareMode mifareMode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.MifareMode, (int)mifareMode, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public int GetMifareSector()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockNumberParameter(HdlcParameters.MifareSector);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMifareSector(int sector)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.MifareSector, sector, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public int GetMifareBlock()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockNumberParameter(HdlcParameters.MifareBlock);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMifareBlock(int block)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.MifareBlock, block, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetContactlessModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.ContactlessModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetContactlessModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.ContactlessModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Like the other mode setters, SetContactlessMode writes the enum's underlying int as a
        /// one-unit number.
        /// </summary>
        public ContactlessMode GetContactlessMode()
        {
            if (this.IsHdlcProtocol())
                return (ContactlessMode)this.GetClockNumberParameter(HdlcParameters.ContactlessMode);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetContactlessMode(ContactlessMode contactlessMode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.ContactlessMode,
                    (int)contactlessMode, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetMagenetModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.MagenetModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMagenetModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.MagenetModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public MagnetMode GetMagnetMode()
        {
            if (this.IsHdlcProtocol())
                return (MagnetMode)this.GetClockNumberParameter(HdlcParameters.MagnetMode);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetMagnetMode(MagnetMode magnetMode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.MagnetMode, (int)magnetMode, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetBarcodeModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.BarcodeModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetBarcodeModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.BarcodeModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public BarcodeMode GetBarcodeMode()
        {
            if (this.IsHdlcProtocol())
                return (BarcodeMode)this.GetClockNumberParameter(HdlcParameters.BarcodeMode);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetBarcodeMode(BarcodeMode barcodeMode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.BarcodeMode, (int)barcodeMode, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetCameraModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.CameraModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetCameraModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.CameraModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public CameraMode GetCameraMode()
        {
            if (this.IsHdlcProtocol())
                return (CameraMode)this.GetClockNumberParameter(HdlcParameters.CameraMode);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetCameraMode(CameraMode cameraMode)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.CameraMode, (int)cameraMode, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetNetModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.NetModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetNetModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.NetModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetWifiModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.WifiModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetWifiModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.WifiModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetGprsModuleState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.GprsModule);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetGprsModuleState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.GprsModule, enable);
            else
                throw new HardwareException(NotSupported);
        }

        public bool GetVacationCardState()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockStateParameter(HdlcParameters.VacationCard);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetVacationCardState(bool enable)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockStateParameter(HdlcParameters.VacationCard, enable);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Session timeout and inter-packet delay are plain numbers with no clamping here. The
        /// value is passed through to SetClockNumberParameter with 1 as the last argument.
        /// </summary>
        public int GetSessionTimeout()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockNumberParameter(HdlcParameters.SessionTimeout);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetSessionTimeout(int value)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.SessionTimeout, value, 1);
            else
                throw new HardwareException(NotSupported);
        }

        public int GetInterPacketDelay()
        {
            if (this.IsHdlcProtocol())
                return this.GetClockNumberParameter(HdlcParameters.InterPacketDelay);
            else
                throw new HardwareException(NotSupported);
        }

        public bool SetInterPacketDelay(int value)
        {
            if (this.IsHdlcProtocol())
                return this.SetClockNumberParameter(HdlcParameters.InterPacketDelay, value, 1);
            else
                throw new HardwareException(NotSupported);
        }

        #endregion

        #region LABEL: Network

        /// <summary>
        /// Formats the MAC as six hex pairs joined by dashes.
        /// </summary>
        public string GetMacAddress()
        {
            if (this.IsHdlcProtocol())
            {
                // Only a 6-byte reply is formatted. On HDLC, any other length falls through to the
                // NotSupported exception below.
                byte[] rawMac = this.ReadHdlcParameter(HdlcParameters.MacAddress);
                // PadLeft gives each byte two hex digits, so the bytes 0x0A and 0x05 become "0A"
                // and "05".
                if (rawMac.Length == 6)
                    return string.Format("{0}-{1}-{2}-{3}-{4}-{5}",
                        rawMac[0].ToString("X").PadLeft(2, '0'),
                        rawMac[1].ToString("X").PadLeft(2, '0'),
                        rawMac[2].ToString("X").PadLeft(2, '0'),
                        rawMac[3].ToString("X").PadLeft(2, '0'),
                        rawMac[4].ToString("X").PadLeft(2, '0'),
                        rawMac[5].ToString("X").PadLeft(2, '0'));
            }

            throw new HardwareException(NotSupported);
        }


        public string GetIpAddress(bool bIsForStVision = false)
        {
            if (this.IsHdlcProtocol())
            {
                // GetSubnet and GetGetway below repeat this exact pattern for their own
                // parameters.
                byte[] rawIpAddresss = this.ReadHdlcParameter(HdlcParameters.IpAddress);
                // If the flag is set but the reply is not 4 bytes long, the text-decoding branch
                // is used instead.
                if (bIsForStVision && rawIpAddresss.Length == 4)
                    return string.Format("{0}.{1}.{2}.{3}",
                        rawIpAddresss[0],
                        rawIpAddresss[1],
                        rawIpAddresss[2],
                        rawIpAddresss[3]);
                else
                    return this.ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(rawIpAddresss));
            }
            throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// The MAC text is converted by ConvertMacAddressToHdlcNumber before writing; the text
        /// route throws NotSupported.
        /// </summary>
        public bool SetMacAddress(string value)
        {
            if (this.IsHdlcProtocol())
                return this.WriteHdlcParameter(HdlcParameters.MacAddress,
                    this.ConvertMacAddressToHdlcNumber(value));

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The IP, subnet, gateway and server setters all write through ConvertIpToHdlcNumber, even
        /// when the matching getter was called with bIsForStVision.
        /// </summary>
        public bool SetIpAddress(string value)
        {
            if (this.IsHdlcProtocol())
                return this.WriteHdlcParameter(HdlcParameters.IpAddress,
                    this.ConvertIpToHdlcNumber(value));

            throw new HardwareException(NotSupported);
        }


        /// <summary>
        /// Same two decodings as GetIpAddress, applied to the Subnet parameter.
        /// </summary>
        public string GetSubnet(bool bIsForStVision = false)
        {
            if (this.IsHdlcProtocol())
            {
                byte[] rawSubnet =this.ReadHdlcParameter(HdlcParameters.Subnet);
                if (bIsForStVision && rawSubnet.Length == 4)
                    return string.Format("{0}.{1}.{2}.{3}",
                        rawSubnet[0],
                        rawSubnet[1],
                        rawSubnet[2],
                        rawSubnet[3]);
                else
                    return this.ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(rawSubnet));
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetSubnet(string value)
        {
            if (this.IsHdlcProtocol())
                return this.WriteHdlcParameter(HdlcParameters.Subnet,
                    this.ConvertIpToHdlcNumber(value));

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Same two decodings as GetIpAddress, applied to the Getway parameter.
        /// </summary>
        public string GetGetway(bool bIsForStVision = false)
        {
            if (this.IsHdlcProtocol())
            {
                byte[] rawGatewaey = this.ReadHdlcParameter(HdlcParameters.Getway);
                if (bIsForStVision && rawGatewaey.Length == 4)
                    return string.Format("{0}.{1}.{2}.{3}",
                        rawGatewaey[0],
                        rawGatewaey[1],
                        rawGatewaey[2],
                        rawGatewaey[3]);
                else
                    return this.ConvertHdlcNumberToIp(Encoding.GetEncoding(1252).GetString(rawGatewaey));
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetGetway(string value)
        {
            if (this.IsHdlcProtocol())
                return this.WriteHdlcParameter(HdlcParameters.Getway,
                    this.ConvertIpToHdlcNumber(value));

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Unlike the other address getters, this one has no raw-byte branch; it always decodes
        /// through code page 1252 and ConvertHdlcNumberToIp.
        /// </summary>
        public string GetServer()
        {
            if (this.IsHdlcProtocol())
                return this.ConvertHdlcNumberToIp(
                    Encoding.GetEncoding(1252).GetString(this.ReadHdlcParameter(HdlcParameters.Server)));

            throw new HardwareException(NotSupported);

        }

        /// <summary>
        /// Writes the server address the same way SetIpAddress writes the IP.
        /// </summary>
        public bool SetServer(string value)
        {
            if (this.IsHdlcProtocol())
                return this.WriteHdlcParameter(HdlcParameters.Server,
                    this.ConvertIpToHdlcNumber(value));

            throw new HardwareException(NotSupported);
        }
        #endregion

        #region LABEL: Validity Checks

        /// <summary>
        /// Gets repeatition time in minute. Returns zero for disabled
        /// </summary>
        public int GetReapetCheck()
        {
            //  check in hdlc section
            if (this.IsHdlcProtocol())
            {
                // The HDLC value is returned without a check, so any number the device holds comes
                // back as it is.
                return this.GetClockNumberParameter(HdlcParameters.RepeatTime); ;
            }
            else
            {
                // "DISABLE" and an empty or null reply both map to 0. Any other reply goes through
                // Convert.ToInt32, which throws FormatException if it is not numeric.
                string result = this.ReadParameter("RRCK");
                if (result == "DISABLE")
                    return 0;
                else if (string.IsNullOrEmpty(result))
                    return 0;
                else
                    return Convert.ToInt32(result);

            }
        }

        /// <summary>
        /// Sets repeatition time in minute. Passing zero will disable repeatition.
        /// </summary>
        /// 
        public bool SetReapetCheck(int reapetCheck)
        {
            // HDLC accepts 0 to 99 minutes and clamps anything outside: -5 becomes 0 and 150
            // becomes 99.
            if (this.IsHdlcProtocol())
            {
                if (reapetCheck < 0)
                    reapetCheck = 0;
                else if (reapetCheck > 99)
                    reapetCheck = 99;

                return this.SetClockNumberParameter(HdlcParameters.RepeatTime, reapetCheck, 1);
            }
            else
            {
                // The text route is capped at 30 instead: 45 is sent as 30.
                if (reapetCheck < 0)
                    reapetCheck = 0;
                else if (reapetCheck > 30)
                    reapetCheck = 30;
                // The value is padded to two digits, so 5 minutes is sent as "WRCK05". Success
                // needs the reply "RPT OK".
                return this.WriteParameter("WRCK" + reapetCheck.ToString().PadLeft(2, '0')) == "RPT OK";
            }
        }

          /// <summary>
        /// Gets Standby Time in minute. Returns zero for disabled
        /// </summary>
        public int GetStandbyTime()
        {
            if (this.IsHdlcProtocol())
            {
                // Reads StandbyTime as a plain number; there is no text-route equivalent.
                return this.GetClockNumberParameter(HdlcParameters.StandbyTime); ;
            }

            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sets Standby Time in minute. Passing zero will disable repeatition.
        /// </summary>
        /// 
        public bool SetStandbyTime(int standbyTime)
        {
            // Clamped to 0 through 99 the same way as the HDLC repeat time, then written as a
            // one-unit number.
            if (this.IsHdlcProtocol())
            {
                if (standbyTime < 0)
                    standbyTime = 0;
                else if (standbyTime > 99)
                    standbyTime = 99;

                return this.SetClockNumberParameter(HdlcParameters.StandbyTime, standbyTime, 1);
            }
            else
            {
               throw new HardwareException(NotSupported);
            }
        }

        /// <summary>
        /// Gets repeatition enable of restaurant.
        /// </summary>
        public bool GetReapetCheckRestaurant()
        {
            // Uses the same RRCK command as GetReapetCheck and never checks the protocol. Any
            // reply other than "DISABLE", empty included, counts as enabled.
            return this.ReadParameter("RRCK") != "DISABLE";
        }

        /// <summary>
        /// Sets repeatition enable of restaurant
        /// </summary>
        /// 
       public bool SetReapetCheckRestaurant(bool enable)
        {
            // Uses the WRCK command with Y or N instead of the two-digit minutes SetReapetCheck
            // sends, and expects the same "RPT OK" reply.
            return this.WriteParameter("WRCK" + (enable ? "Y" : "N")) == "RPT OK"; 
        }


        /// <summary>
        /// Can gets validity check in time and record type
        /// </summary>
        public bool GetValidityCheck()
        {
            // True only for the exact reply "YES"; there is no HDLC branch.
            return this.ReadParameter("RVCK") == "YES";
        }

        /// <summary>
        /// Can sets validity check in time and record type
        /// </summary>
        public bool SetValidityCheck(bool enable)
        {
            // Sends "WVCKY" or "WVCKN" and succeeds only on "VAL OK".
            return this.WriteParameter("WVCK" + (enable ? "Y" : "N")) == "VAL OK";
        }
        #endregion

        #region LABEL: PC Settings

        /// <summary>
        /// Sends the single-letter "S" query directly and checks the reply shape by protocol type;
        /// IsHdlcProtocol is not consulted.
        /// </summary>
        public bool GetPCCheckState()
        {
            // Passes length 1 when Protocol is RS232 and 6 otherwise, and this length decides how
            // the reply is checked below.
            int length = this.Protocol is RS232 ? 1 : 6;
            // An empty or null reply is read as false, not as an error.
            string result = ce.SendCommandAndGetResult("S", length);
            if (string.IsNullOrEmpty(result))
                return false;
            // RS232 must reply exactly "Y". Any other protocol is judged only by the character at
            // index 3, so its reply must be at least 4 characters long or the index throws.
            if (this.Protocol is RS232)
                return result == "Y";
            else
                return result[3] == 'Y';
        }

        /// <summary>
        /// Sends "P" to enable or "Q" to disable, with the same length choice as GetPCCheckState.
        /// </summary>
        public bool SetPCCheckState(bool enable)
        {
            string command = enable ? "P" : "Q";
            int length = this.Protocol is RS232 ? 1 : 6;
            string result = ce.SendCommandAndGetResult(command, length);
            if (string.IsNullOrEmpty(result))
                return false;
            // Success is a "G" reply: the whole reply on RS232, or the character at index 3
            // otherwise.
            if (this.Protocol is RS232)
                return result == "G";
            else
                return result[3] == 'G';
        }


        /// <summary>
        /// Any unrecognised reply, empty included, gives SendOnline, the same as "ONLINE".
        /// </summary>
        public PCCheckType GetPCCheckType()
        {
            switch (this.ReadParameter("RPCF"))
            {
                case "ANYWAY": return PCCheckType.RecordAnyway;
                case "INHIBIT": return PCCheckType.InhibitRecording;
                case "ONLINE": return PCCheckType.SendOnline;
                default: return PCCheckType.SendOnline;
            }
        }


        /// <summary>
        /// Sets Product Receive status.
        /// </summary>
        public bool SetPCCheckType(PCCheckType pcheckType)
        {
            // A PCCheckType with no case here leaves param empty, so only "WPCF" is sent.
            string param = string.Empty;
            switch (pcheckType)
            {
                case PCCheckType.RecordAnyway: param = "R"; break;
                case PCCheckType.InhibitRecording: param = "I"; break;
                case PCCheckType.SendOnline: param = "O"; break;
            }
            // Success needs the exact acknowledgement "PCFAIL OK".
            return this.WriteParameter("WPCF" + param) == "PCFAIL OK";
        }

        #endregion

        #region LABEL: Other

        /// <summary>
        /// An unknown RPXR reply gives ID35, the same as "ID35".
        /// </summary>
        public ClockIdFormat GetIdFromat()
        {
            switch (this.ReadParameter("RPXR"))
            {
                case "ID35": return ClockIdFormat.ID35;
                case "ID6H": return ClockIdFormat.ID6H;
                case "ID8": return ClockIdFormat.ID8;
                default: return ClockIdFormat.ID35;
            }
        }

        public bool SetIdFromat(ClockIdFormat clockIdFormat)
        {
            string param = string.Empty;
            switch (clockIdFormat)
            {
                case TorleTor.ClockIdFormat.ID35: param = "35"; break;
                case TorleTor.ClockIdFormat.ID6H: param = "6H"; break;
                // ID8 is sent as "8D", while the other two formats reuse their reply names without
                // the "ID" prefix.
                case TorleTor.ClockIdFormat.ID8: param = "8D"; break;
            }
            // An unlisted format leaves param empty and sends only "WPXR"; success needs "PXRID
            // OK".
            return this.WriteParameter("WPXR" + param) == "PXRID OK";
        }
        /// <summary>
        /// Gets device password for settings(pass Lock)
        /// Password is maximum 6 digit ASCII
        /// </summary>
        public string GetSetupPassword()
        {
            // On HDLC, the stored number is returned as decimal text. Any exception while reading
            // gives an empty string instead of propagating.
            if (this.IsHdlcProtocol())
            {
                try
                {
                    int value = this.GetClockNumberParameter(HdlcParameters.SetupPassword);
                    // A stored 0 comes back as "0" on this route, since the "0"-to-empty mapping
                    // below is reached only on the text route.
                    return value.ToString();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            // The text route reads RPSW; the reply is cut down only when it passes both checks
            // below.
            string result = this.ReadParameter("RPSW");
            // When the reply starts with Command.ResponseOfGetSetupPassword and the text after its
            // first three characters passes RS485.IsValidPacket, the reply is trimmed. The first
            // three characters and the last one are removed. For example, a 10-character reply
            // keeps the 6 characters at positions 3 to 8.
            if (result.StartsWith(Command.ResponseOfGetSetupPassword) && RS485.IsValidPacket(result.Substring(3, result.Length - 3)))
                result = result.Substring(3, result.Length - 4);
            // "0" is read as no password and returned as an empty string.
            return result == "0" ? string.Empty : result;
        }

        /// <summary>
        /// Sets device password for settings(pass Lock)
        /// Password is maximum 6 digit ASCII
        /// </summary>
        public bool SetSetupPassword(string password)
        {
            // On HDLC the password is stored as a number, so leading zeros are lost: "001234" is
            // written as 1234.
            if (this.IsHdlcProtocol())
            {
                int value;
                try
                {
                    // A null or empty password is written as 0. Non-numeric or out-of-range text
                    // makes Convert.ToInt32 throw, and that is turned into a HardwareException.
                    value = string.IsNullOrEmpty(password) ? 0 : Convert.ToInt32(password);
                }
                catch (Exception)
                {
                    throw new HardwareException("Password only can be max 6 digit");
                }
                // Passes 3 as the last argument, where the serial and factory code pass 4 and most
                // other number settings pass 1.
                return this.SetClockNumberParameter(HdlcParameters.SetupPassword, value, 3);
            }
            else if (password == null)
                password = string.Empty;
            // From here on only the text route runs: null has been turned into an empty string,
            // and surrounding spaces are removed.
            password = password.Trim();
            // "000000" is refused as an explicit password because it is what an empty password is
            // sent as. Passwords longer than 6 characters are refused as well, and both throw
            // ArgumentException.
            if ((password == "000000") || (password.Length > 6))
                throw new ArgumentException();
            // An empty password is sent as "000000", so " 1234 " is sent as "WPSW1234" while "" is
            // sent as "WPSW000000".
            if (string.IsNullOrEmpty(password))
                password = "000000";
            // Success needs the exact reply "PASS OK".
            return this.WriteParameter("WPSW" + password) == "PASS OK";
        }

        /// <summary>
        /// True only for the exact reply "ENABLE"; like SetIndentifyState, it has no HDLC branch.
        /// </summary>
        public bool GetIndentifyState()
        {
            return this.ReadParameter("RIDN") == "ENABLE";
        }

        public bool SetIndentifyState(bool enable)
        {
            // Sends "WIDNY" or "WIDNN" and succeeds only on "IDN OK".
            return this.WriteParameter("WIDN" + (enable ? "Y" : "N")) == "IDN OK";
        }
        #endregion
    }
}
