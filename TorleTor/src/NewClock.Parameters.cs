/*
 * Reads and writes clock settings, the date and time, firmware and model text, and stored
 * attendance records, and switches the attached sensor between the PC and the mainboard. Most
 * public methods first call IsHdlcProtocol(): on HDLC they use Hdlc* helpers or
 * ReadHdlcParameter/WriteHdlcParameter with byte-encoded values, and otherwise they send text
 * commands through ce and unwrap replies with Protocol. GetDateTime stores _lastReadDateTime,
 * DateType and _isDateTimeRead, and the text-protocol record readers pass these into parsing, so
 * the date must be read before records. Record dumps set the clock's read pointer first and then
 * repeat "U" reads, resyncing the pointer after empty replies.
 */
namespace TorleTor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// the class represents a new generation of clocks.
    /// </summary>
    public partial class NewClock : NewDevice
    {
        // Methods
        /// <summary>
        /// Waits for clock to ready.
        /// </summary>
        /// <returns>true if clock is ready otherwise false</returns>
        private bool WaitForClockToBeReady()
        {
            // Calls GetDateTime repeatedly until one call succeeds. Each of the ce.RetryCount
            // attempts polls every 50 ms until ce.ReadTimeout milliseconds have passed, so the
            // longest wait is about RetryCount × ReadTimeout plus call time; for example, 3 × 1000
            // ms is about 3 s. Any exception from GetDateTime is swallowed and counts as not
            // ready. A successful call also refreshes the cached clock date, as GetDateTime always
            // does.
            bool clockIsReady = false;
            for (int retry = 0; retry < ce.RetryCount; retry++)
            {
                // The start of this attempt's timeout window. It is taken again for every retry,
                // so each attempt gets a full ReadTimeout.
                int tickCount = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        // The returned date is discarded; only whether the call throws matters.
                        GetDateTime();
                        clockIsReady = true;
                    }
                    catch
                    {
                    }
                    if (clockIsReady)
                    {
                        break;
                    }
                    bool b = false;
                    int tc = Environment.TickCount;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue, and the
                    // unchecked subtraction still gives the elapsed milliseconds. For example, a
                    // start of int.MaxValue-10 and a current value of int.MinValue+20 give 31.
                    // Equal counts leave b false, so polling continues.
                    if (tc > tickCount)
                    {
                        b = (tc - tickCount) >= ce.ReadTimeout;
                    }
                    else if (tc < tickCount)
                    {
                        b = unchecked(tc - tickCount) >= ce.ReadTimeout;
                    }
                    if (b)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                if (clockIsReady)
                {
                    break;
                }
            }
            return clockIsReady;
        }

        /// <summary>
        /// Only the first byte of the reply is used: 0 gives false and 1 gives true. Any other
        /// value throws "Unknown Clock State", and an empty reply throws "Unknown Clock Command";
        /// any further bytes are ignored.
        /// </summary>
        private bool GetClockStateParameter(HdlcParameters parameter)
        {
            byte[] result = ReadHdlcParameter(parameter);
            if (result.Length == 0)
            {
                throw new HardwareException("Unknown Clock Command");
            }
            switch (result[0])
            {
                case 0:
                    return false;

                case 1:
                    return true;
            }
            throw new HardwareException("Unknown Clock State");
        }

        /// <summary>
        /// Sends a single byte, 1 for enable and 0 for disable, and returns WriteHdlcParameter's
        /// result unchanged.
        /// </summary>
        private bool SetClockStateParameter(HdlcParameters parameter, bool enable)
        {
            byte[] value = new byte[] { enable == true ? (byte)1 : (byte)0 };
            return WriteHdlcParameter(parameter, value);
        }

        /// <summary>
        /// Converts the raw parameter bytes with Hdlc.BytesToInt32. The overload below passes an
        /// index through to ReadHdlcParameter for indexed parameters.
        /// </summary>
        private int GetClockNumberParameter(HdlcParameters parameter)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter));
        }

        private int GetClockNumberParameter(HdlcParameters parameter, int index)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter, index));
        }

        /// <summary>
        /// Encodes value with Hdlc.Int32ToBytes and sends only the first len bytes of that array. A
        /// len longer than the encoded array makes Array.Copy throw ArgumentException. The private
        /// int SetClockParameter overload uses the same encoding.
        /// </summary>
        private bool SetClockNumberParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] array = Hdlc.Int32ToBytes(value);
            byte[] sendArray = new byte[len];
            Array.Copy(array, 0, sendArray, 0, len);
            return WriteHdlcParameter(parameter, sendArray);
        }

        /// <summary>
        /// Same as the two-argument overload with tryToConnect false, so a failed sensor probe
        /// returns false instead of falling back to the clock-side connection.
        /// </summary>
        private bool ConnectDisconnectSensor(bool disconnect)
        {
            return ConnectDisconnectSensor(disconnect, false);
        }

        /// <summary>
        /// Returns false when no Sensor is attached. The target baud rate is ClockModeBaudrate when
        /// disconnecting and SensorModeBaudrate when connecting, and it is passed to whichever
        /// routine does the switch.
        /// </summary>
        private bool ConnectDisconnectSensor(bool disconnect, bool tryToConnect)
        {
            if (Sensor == null)
            {
                return false;
            }
            
            int baudrate = disconnect ? ClockModeBaudrate : SensorModeBaudrate;
            // When PcToFPM is already set, the sensor is probed with IsBusy. If the probe works,
            // disconnecting changes the baud rate and connecting needs nothing more. If it throws,
            // the method returns false unless tryToConnect is set; in that case PcToFPM is cleared
            // so the clock-side path below runs.
            if (PcToFPM)
            {
                try
                {
                    Sensor.IsBusy();
                    if (disconnect)
                    {
                        DisconnectFromSensor(baudrate);
                    }
                    return true;
                }
                catch
                {
                    if (tryToConnect)
                    {
                        PcToFPM = false;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            if (!PcToFPM)
            {
                bool hasException;
                // An exception while testing the connection aborts with false. A plain failure is
                // retried once after returning the sensor to the mainboard. With tryToConnect, a
                // nonzero result from FindBaudRate also counts as connected.
                bool connected = TestConnection(false, false, out hasException);
                if (hasException)
                {
                    return false;
                }
                if (!connected)
                {
                    SwitchFPMBetweenMainboardAndPC(false);
                    connected = TestConnection(false, false, out hasException);
                }
                if (!connected & tryToConnect)
                {
                    connected = FindBaudRate() != 0;
                }
                if (connected)
                {
                    // Reset so that a missing or too-short version string leaves 0, not a value
                    // from an earlier connection.
                    _firmwareVer = 0f;
                    string firmwareVersion = GetFirmwareVersion();
                    string clockModel = GetModel();
                    if (!string.IsNullOrEmpty(firmwareVersion) && (firmwareVersion.Length > 3))
                    {
                        // Parses the characters from the fourth onward as an invariant-culture
                        // float; for example, a tail of " 2.65" gives 2.65. If parsing fails,
                        // TryParse stores 0.
                        float.TryParse(firmwareVersion.Substring(3, firmwareVersion.Length - 3).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _firmwareVer);
                    }

                    // A version below 2.7 on a model without "R2" uses the 265 routine; 2.7 or
                    // higher, or any model containing "R2", uses the 270 routine. A version of 0
                    // from a failed parse therefore goes to the 265 routine unless the model
                    // contains "R2".
                    if ((_firmwareVer < 2.7) && clockModel.IndexOf("R2") < 0)
                    {
                        return ConnectDisconnectClockSensor265(disconnect, tryToConnect, baudrate);
                    }
                    return ConnectDisconnectClockSensor270(disconnect, baudrate);
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the clock's user read pointer on the text protocol only; HDLC throws NotSupported.
        /// It tries up to MaxBadRecordRetryCount times and logs an error if no reply contains "OK".
        /// </summary>
        private bool SetUserReadPointer(int addr)
        {
            if (IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            bool setUserPointerOk = false;
            for (int retry = 0; retry < MaxBadRecordRetryCount; retry++)
            {
                // Sends "AUR=" followed by the decimal address and reads up to a carriage return;
                // for example, address 250 sends "AUR=250".
                string resultFromClock = ce.SendCommandAndGetResult(string.Concat("AUR=", addr), "\r");
                if (string.IsNullOrEmpty(resultFromClock))
                {
                    // An empty reply waits 50 ms before the next try. A non-empty reply without
                    // "OK" is retried at once.
                    Thread.Sleep(50);
                }
                else if (resultFromClock.IndexOf("OK") >= 0)
                {
                    setUserPointerOk = true;
                    break;
                }
            }

            if (!setUserPointerOk)
            {
                Logger.Log(TraceEventType.Error, "Clock::SetUserReadPointer Error setUserPointerOk = false");
            }

            return setUserPointerOk;
        }

        /// <summary>
        /// Same as SetClockNumberParameter but uses the 64-bit encoding from Hdlc.Int64ToBytes;
        /// SetDeviceSerial passes a len of 8.
        /// </summary>
        private bool SetClockSerialNumberParameter(HdlcParameters parameter, long value, int len)
        {
            byte[] array = Hdlc.Int64ToBytes(value);
            byte[] sendArray = new byte[len];
            Array.Copy(array, 0, sendArray, 0, len);
            return WriteHdlcParameter(parameter, sendArray);
        }

        /// <summary>
        /// The 64-bit encoding used by SetDeviceReset and SetFirewallStatus when their version flag
        /// is false; both pass a len of 8.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, long value, int len)
        {
            byte[] array = Hdlc.Int64ToBytes(value);
            byte[] sendArray = new byte[len];
            Array.Copy(array, 0, sendArray, 0, len);
            return WriteHdlcParameter(parameter, sendArray);
        }

        /// <summary>
        /// Reads and converts exactly as GetClockNumberParameter does, including the indexed
        /// overload below.
        /// </summary>
        private int GetClockParameter(HdlcParameters parameter)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter));
        }

        private int GetClockParameter(HdlcParameters parameter, int index)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter, index));
        }

        /// <summary>
        /// The int encoding; the public SetClockParameter(param, value) calls this with len 1, so
        /// only the first encoded byte is sent.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, int value, int len)
        {
            byte[] array = Hdlc.Int32ToBytes(value);
            byte[] sendArray = new byte[len];
            Array.Copy(array, 0, sendArray, 0, len);
            return WriteHdlcParameter(parameter, sendArray);
        }

        /// <summary>
        /// Sends a one-byte command and decodes the whole reply as Windows-1252 text. A null or
        /// empty reply throws InvalidRecordException with an empty message.
        /// </summary>
        private string ReadIOModeSetting()
        {
            byte[] result = ce.SendCommandAndGetHdlcResult(new byte[] { 101 });

            if (result == null || result.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }

            return Encoding.GetEncoding(1252).GetString(result).ToString();
        }

        /// <summary>
        /// Sets the device reset.
        /// </summary>
        /// <param name="dailyPass">The daily pass.</param>
        /// <returns></returns>
        public bool SetDeviceReset(string dailyPass, bool bIsOldVersion = true)
        {
            // With bIsOldVersion, dailyPass is sent as a 4-byte int; otherwise it is sent as an
            // 8-byte long. Convert throws FormatException for non-numeric text and
            // OverflowException for values out of range, and a null string converts to 0. The text
            // protocol throws NotSupported.
            if (IsHdlcProtocol())
            {
                if (bIsOldVersion == true)
                {
                    return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt32(dailyPass), 4);
                }
                else
                {
                    return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt64(dailyPass), 8);
                }
            }

            throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// Asks the device for a count and returns it as an int. It returns 0 on any exception, so
        /// a failure cannot be told apart from a count of zero.
        /// </summary>
        public int GetLogDataCount(int nItemType)            
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // Request layout: a command byte followed by the first five bytes of
            // Hdlc.Int64ToBytes(nItemType).
            byte[] bytes = new byte[6];
            byte[] nItemByte = Hdlc.Int64ToBytes(nItemType);
            int nCount = 0;
            try
            {
                bytes[0] = 185;
                Array.Copy(nItemByte, 0, bytes, 1, 5);
                // Connects if needed and drops any pending input, so an earlier reply is not read
                // as this one.
                if (!ce.Connected)
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);
                // All ce.RetryCount requests are sent even after a good reply. The value from the
                // last non-empty reply is kept, and null or empty replies leave the previous value
                // in place.
                for (int i = 0; i < ce.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "GetLogDataCount Try=" + i);

                    byte[] resArr = ce.SendCommandAndGetHdlcResult(bytes);
                    if (resArr != null && (resArr.Length != 0))
                    {
                        int j = 0;
                        nCount = 0;
                        // Reply bytes are assembled least significant first, with byte i shifted
                        // left by 8·i; for example, {0x10, 0x02} gives 16 + 2·256 = 528.
                        foreach (byte b in resArr)
                        {
                            nCount |=  b << j;
                            j += 8;
                        }
                    }
                }
                return nCount;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Requests data for nItemType and collects it into picdata through GetHdlcImage. Returns
        /// true only when the transfer finishes without error, and false on any exception.
        /// </summary>
        public bool GetLogData(int nItemType,out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            byte[] bytes = new byte[6];
            byte[] nItemByte = Hdlc.Int64ToBytes(nItemType);
            bool hasError = true;
            // The out stream is assigned before the try block, so the caller always gets a stream,
            // even when an exception makes the method return false.
            picdata = new MemoryStream();
            try
            {
                bytes[0] = 183;
                // Uses the same six-byte layout as GetLogDataCount: a command byte, then five
                // bytes of the item type.
                Array.Copy(nItemByte, 0, bytes, 1, 5);
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer(false);
                for (int i = 0; i < ce.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting GetLogData Files Try=" + i);
                    // A failed send goes to the next retry and leaves hasError unchanged. If every
                    // send fails, hasError keeps its starting value of true and the method returns
                    // false.
                    if (!ce.SendCommand(bytes))
                    {
                        continue;
                    }

                    // GetHdlcImage may replace picdata through ref. A non-null result is returned
                    // at once as the final answer. A null result without error ends the retries as
                    // a success, and a null result with an error tries again.
                    bool? res = GetHdlcImage(ref picdata, out hasError);
                    if (res != null)
                        return (bool)res;

                    if (!hasError)
                        break;
                }

                Logger.Log(TraceEventType.Verbose, hasError ? "Getting Clock Log Files Completed With Error" : "Getting Clock Log Files Completed Successfully");
                return !hasError;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends state as a single byte through the public SetClockParameter overload, so only the
        /// first byte of the int encoding reaches the device.
        /// </summary>
        public bool SetDeviveVideoOutput(int state)
        {
            if (IsHdlcProtocol())
            {
                return SetClockParameter(HdlcParameters.VideoOutput, state);
            }
            
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Gets the type of the network.
        /// </summary>
        /// <returns>the type network.</returns>
        public NetworkType GetNetworkType()
        {
            if (IsHdlcProtocol())
            {
                // The number is cast straight to NetworkType; a value with no named member still
                // casts without error. The text protocol throws HardwareException.
                return (NetworkType)GetClockNumberParameter(HdlcParameters.NetworkType);
            }

            throw new HardwareException("Unknown SoundMessages Type");
        }
        /// <summary>
        /// Unlike the other getters here, the text protocol returns an empty string instead of
        /// throwing.
        /// </summary>
        public string GetIOModeSetting()
        {
            if (IsHdlcProtocol())
            {
                return ReadIOModeSetting();
            }

            return string.Empty;
        }

        /// <summary>
        /// Public wrapper with no protocol check, so any behaviour on the text protocol comes from
        /// ReadHdlcParameter.
        /// </summary>
        public bool GetClockStateParam(HdlcParameters hdlcParameters)
        {
            return GetClockStateParameter(hdlcParameters);
        }

        /// <summary>
        /// Reads TouchKey and converts it the same way GetClockNumberParameter does.
        /// </summary>
        public int GetTouchKeys()
        {
            if (IsHdlcProtocol())
            {
                return (Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.TouchKey)));
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Reads whichever parameter is passed and converts it with Hdlc.BytesToInt32; any
        /// HdlcParameters value is accepted.
        /// </summary>
        public int GetSensorSetting(HdlcParameters param)
        {
            if (IsHdlcProtocol())
            {
                return (Hdlc.BytesToInt32(ReadHdlcParameter(param)));
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Gets the type of the card.
        /// </summary>
        /// <returns>the card type</returns>
        public CardType GetCardType()
        {
            if (IsHdlcProtocol())
            {
                // Cast to CardType as in GetNetworkType; unnamed values pass through without
                // error.
                return (CardType)GetClockNumberParameter(HdlcParameters.CardType);
            }

            throw new HardwareException("Unknown CardType Type");
        }

        /// <summary>
        /// Sets the touch keys.
        /// </summary>
        /// <param name="touchKeyCode">The touch key code.</param>
        /// <returns>true if operation is success otherwise false</returns>
        public bool SetTouchKeys(string touchKeyCode)
        {
            if (IsHdlcProtocol())
            {
                // The key code text is parsed as an int and sent as 4 bytes. Convert's
                // FormatException and OverflowException reach the caller.
                return SetClockParameter(HdlcParameters.TouchKey, Convert.ToInt32(touchKeyCode), 4);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Gets the day light saving.
        /// </summary>
        /// <param name="isForSTVision">if set to <c>true</c> [is for ST vision].</param>
        /// <returns>the day light saving</returns>
        public bool GetDayLightSaving(bool isForSTVision = false)
        {
            // On HDLC the DaylightSaving state byte is read. On the text protocol the device is
            // asked with "RDLS" and only the exact reply "ENABLE" means true. With isForSTVision,
            // the query is skipped and true is returned.
            if (IsHdlcProtocol())
            {
                return GetClockStateParam(HdlcParameters.DaylightSaving);
            }

            string res = "ENABLE";
            if (!isForSTVision)
            {
                res = ReadParameter("RDLS");
            }
            return (res == "ENABLE");
        }

        public bool SetNetworkPort(int value)
        {
            if (IsHdlcProtocol())
            {
                // The port is sent as the first two bytes of its int encoding.
                return SetClockParameter(HdlcParameters.Port, value, 2);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sets the firewall status.
        /// </summary>
        /// <param name="firewallParam">The firewall value.</param>
        /// <param name="bIsOldVersion">if set to <c>true</c> [b is old version].</param>
        /// <returns>true if operation is success otherwise false</returns>
        public bool SetFirewallStatus(string firewallParam, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Same size switch as SetDeviceReset: 4 bytes for the old version and 8 bytes
                // otherwise, with the same Convert exceptions.
                if (bIsOldVersion == true)
                {
                    return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt32(firewallParam), 4);
                }
                return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt64(firewallParam), 8);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sets the clock parameter.
        /// </summary>
        /// <param name="param">The HDLC parameters.</param>
        /// <param name="nValueIndex">The n value.</param>
        /// <returns></returns>
        public bool SetClockParameter(HdlcParameters param, int nValueIndex)
        {
            // One-byte write: only the first byte of the int encoding is sent, so values need to
            // fit in a single byte.
            if (IsHdlcProtocol())
            {
                return SetClockParameter(param, nValueIndex, 1);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sets the device serial.
        /// </summary>
        /// <param name="nDeviceSerialNo">The n device serial no.</param>
        /// <returns></returns>
        public bool SetDeviceSerial(long nDeviceSerialNo)
        {
            if (IsHdlcProtocol())
            {
                // The serial number is sent as 8 bytes of the Int64 encoding.
                return SetClockSerialNumberParameter(HdlcParameters.DeviceSerialNumber, nDeviceSerialNo, 8);
            }
            
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sends a raw command and returns only the classification of the reply from
        /// Hdlc.GetResultType, not the reply data itself.
        /// </summary>
        public HdlcResults SendDataCommand(byte[] command)
        {
            if (!ce.Connected)
            {
                ce.Connect();
            }
            
            ce.ClearInputBuffer(false);
            // Raises MaxPacketSize on the shared connection to int.MaxValue. The setting stays on
            // ce after this call and affects later exchanges.
            var en = ce as NewSerialConnection2;
            en.MaxPacketSize = int.MaxValue;
            byte[] command2 = ce.SendCommandAndGetHdlcResult(command);
            return Hdlc.GetResultType(command2);
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns>the enumerator</returns>
        public IEnumerator<Record> GetEnumerator()
        {
            // A lazy iterator: each step calls IsEmpty and then GetRecord, and it never calls
            // NextRecord itself. On the text protocol, GetRecord can return null, so the sequence
            // may contain null elements.
            while (!IsEmpty())
            {
                yield return GetRecord();
            }
        }

        /// <summary>
        /// Determines whether this instance is empty.
        /// </summary>
        /// <returns>true if instance is empty otherwise false.</returns>
        public override bool IsEmpty()
        {
            if (IsHdlcProtocol())
            {
                return HdlcIsEmpty();
            }
            
            // RS232 replies are read as 1 character and other protocols as 6, because the packet
            // frame surrounds the data. The raw reply is added to LastReadData before it is
            // unwrapped.
            int len = this.Protocol is RS232 ? 1 : 6;
            string result = ce.SendCommandAndGetResult("A", len);
            ce.LastReadData += result;
            result = this.Protocol.GetPacketData(result);
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }
            // Only the payload "1" means no records are left; any other non-empty payload means
            // records remain.
            return (result == "1");
        }

        /// <summary>
        /// Nexts the record.
        /// </summary>
        public override void NextRecord()
        {
            if (IsHdlcProtocol())
            {
                HdlcNextRecord();
                return;
            }

            // The "I" command's reply is read with the same length rule as IsEmpty and then
            // discarded.
            int len = this.Protocol is RS232 ? 1 : 6;
            ce.SendCommandAndGetResult("I", len);
        }

        /// <summary>
        /// Switchs the FPM between mainboard and PC.
        /// </summary>
        /// <param name="toPc">if set to <c>true</c> [to pc].</param>
        /// <returns>true if operation is success otherwise false</returns>
        public bool SwitchFPMBetweenMainboardAndPC(bool toPc)
        {
            if (IsHdlcProtocol())
            {
                return HdlcSwitchFpmBetweenMainboardAndPc(toPc);
            }
            
            bool result = false;
            // Switching to the PC needs a "G" reply to "V"; only then is _pcToFpm set.
            if (toPc)
            {
                if (ce.SendCommandAndCheckResult("V", "G"))
                {
                    _pcToFpm = true;
                    result = true;
                }
            }
            else if (Protocol is RS485)
            {
                // On RS485 a single "WREL" exchange that answers "G" returns the sensor to the
                // mainboard.
                if (ce.SendCommandAndCheckResult("WREL", "G"))
                {
                    _pcToFpm = false;
                    result = true;
                }
            }
            else
            {
                // On other protocols, "G" and "WREL" are sent without checking their replies.
                // After a 200 ms pause, only the "W" exchange decides success.
                ce.SendCommand("G");
                ce.SendCommand("WREL");
                Thread.Sleep(200);
                if (ce.SendCommandAndCheckResult("W", "G"))
                {
                    _pcToFpm = false;
                    result = true;
                }
            }

            // The 500 ms pause runs after every attempt, successful or not, before the result is
            // logged and returned.
            Thread.Sleep(500);
            if (result)
            {
                Logger.Log(TraceEventType.Verbose, toPc
                    ? "Successfully switch FPM to PC mode in SwitchFPMBetweenMainboardAndPC method,Clock class"
                    : "Successfully switch FPM to Mainboard mode in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }
            else
            {
                Logger.Log(TraceEventType.Verbose, toPc
                    ? "Switch FPM to PC mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class"
                    : "Switch FPM to Mainboard mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }

            return result;
        }

        /// <summary>
        /// Gets the date time.
        /// </summary>
        /// <returns>the date and time</returns>
        public override DateTime GetDateTime()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetDateTime();
            }
            
            // Expects an 18-character reply that starts with character 1. Validity is checked over
            // the characters from index 3 through the second-to-last, and the payload is 13
            // characters after dropping 3 leading and 2 trailing characters. Any other reply
            // becomes empty and throws InvalidRecordException.
            string result = ce.SendCommandAndGetResult("E", 18);
            ce.LastReadData += result;
            if (result.StartsWith("\u0001") && RS485.IsValidPacket(result.Substring(3, result.Length - 4)))
            {
                result = result.Substring(3, result.Length - 5);
            }
            else
            {
                result = string.Empty;
            }
            if (string.IsNullOrEmpty(result))
            {
                throw new InvalidRecordException(result);
            }
            
            // The payload layout is yyyyMMdd, one digit, then HHmm. That digit sits where
            // SetDateTime writes the weekday; it is parsed but its value is discarded. Seconds are
            // always 0, and non-digit text makes Convert.ToInt16 throw FormatException.
            int year = Convert.ToInt16(result.Substring(0, 4));
            int month = Convert.ToInt16(result.Substring(4, 2));
            int day = Convert.ToInt16(result.Substring(6, 2));
            Convert.ToInt16(result.Substring(8, 1));
            int hour = Convert.ToInt16(result.Substring(9, 2));
            int minute = Convert.ToInt16(result.Substring(11, 2));
            DateTime dt;
            // Years from 71 to 1499 are Persian solar years, and those below 1300 get 1300 added,
            // so 99 becomes 1399 while 1402 stays as is. Years of 70 or less, or 1500 and above,
            // are built as Gregorian dates.
            if (year < 1500 && year > 70)
            {
                if (year < 1300)
                {
                    year += 1300;
                }
                dt = new PersianCalendar().ToDateTime(year, month, day, hour, minute, 0, 0);
                DateType = DateType.Solar;
            }
            else
            {
                dt = new DateTime(year, month, day, hour, minute, 0, 0);
                DateType = DateType.Christian;
            }
            // These cached values feed GetRecord's and Dump's decision to re-read the date, and
            // _lastReadDateTime and DateType are passed into ClockRecord.Parse.
            _lastReadDateTime = dt;
            _isDateTimeRead = true;
            _lastReadDateTimeTickCount = Environment.TickCount;
            return dt;
        }

        /// <summary>
        /// Sets the date time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        public override void SetDateTime(DateTime dateTime)
        {
            if (IsHdlcProtocol())
            {
                HdlcSetDateTime(dateTime);
                return;
            }

            // The device must first answer "G" with "!", otherwise the method throws "Clock is not
            // ready".
            if (!ce.SendCommandAndCheckResult("G", "!"))
            {
                throw new HardwareException("Clock is not ready");
            }

            // Builds "T", then yyyyMMdd, then the weekday as DayOfWeek+1 (Sunday 1 through
            // Saturday 7), then HHmm, so a Wednesday at 09:05 ends in "40905"; seconds are
            // dropped. A reply without "G" means failure.
            string result = ce.SendCommandAndGetResult(string.Concat(new object[] { "T", dateTime.ToString("yyyyMMdd"), (int)dateTime.DayOfWeek + 1, dateTime.ToString("HHmm") }), "G");
            if (result.IndexOf('G') == -1)
            {
                throw new HardwareException("Set date and time failed");
            }
        }

        /// <summary>
        /// Gets the firmware version.
        /// </summary>
        /// <returns>the firmware vewrsion</returns>
        public override string GetFirmwareVersion()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetFirmwareVersion();
            }
            
            // Sends "AFV?", reads up to a carriage return, and lets Protocol strip the packet
            // frame.
            string data = ce.SendCommandAndGetResult("AFV?", "\r");
            return this.Protocol.GetPacketData(data);
        }

        /// <summary>
        /// Prepares the sensor associated with this class.
        /// It's useful for read thumb value.
        /// </summary>
        public void PrepareSensor()
        {
            // Needs a non-null Sensor; otherwise the first call throws NullReferenceException.
            // ApplySettings runs after IsFreeScan has been cleared.
            Sensor.Restart();
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }

        /// <summary>
        /// Gets the model of clock.
        /// </summary>
        /// <returns>the model</returns>
        public override string GetModel()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetModel();
            }

            // The "X" reply is read up to a carriage return. A framed reply, whose first character
            // has code 1, loses 3 leading and 2 trailing characters; otherwise only the final
            // character is dropped. A null or empty reply is returned as it is.
            string d = ce.SendCommandAndGetResult("X", "\r");
            if (!string.IsNullOrEmpty(d))
            {
                d = d[0] == 1 ? d.Substring(3, d.Length - 5) : d.Substring(0, d.Length - 1);
            }
            return d;
        }

        /// <summary>
        /// Gets the record.
        /// </summary>
        /// <returns>the record</returns>
        public override Record GetRecord()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetRecord();
            }
            
            // Refreshes the clock date when it has never been read or MustReadDateTime asks for
            // it.
            if (!_isDateTimeRead || MustReadDateTime())
            {
                GetDateTime();
            }
            string result = ce.SendCommandAndGetResult("C", "\r");
            ce.LastReadData += result;
            ClockRecord re;
            try
            {
                // A successful parse resets the count of consecutive bad records.
                re = ProccessRecordData(result);
                _badRecordRetryCount = 0;
                Logger.Log(TraceEventType.Verbose, "Get Record in Clock class GetRecord method: " + Environment.NewLine +
                    "AbsenceType: " + re.AbsenceType +Environment.NewLine +
                    "DateTime: " + re.DateTime + Environment.NewLine +
                    "FingerPrint: " + re.FingerPrint + Environment.NewLine +
                    "ID: " + re.ID + Environment.NewLine +
                    "IOType: " + re.IOType+ Environment.NewLine +
                    "IsLeaveOfAbsence: " + re.IsLeaveOfAbsence+ Environment.NewLine +
                    "IsMission: " + re.IsMission+ Environment.NewLine );
            }
            catch (InvalidDataInRecordException)
            {
                // After MaxBadRecordRetryCount consecutive invalid records in a row, that record
                // is skipped with NextRecord and the counter restarts; with a limit of 3, the
                // third failure skips it. The exception is always rethrown, so the caller sees
                // every failure.
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= MaxBadRecordRetryCount)
                {
                    NextRecord();
                    _badRecordRetryCount = 0;
                }
                throw;
            }
            catch (InvalidRecordException)
            {
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= MaxBadRecordRetryCount)
                {
                    NextRecord();
                    _badRecordRetryCount = 0;
                }
                throw;
            }
            catch(Exception exp)
            {
                // Any other exception is logged and swallowed, and the method returns null.
                re = null;
                Logger.Log(TraceEventType.Error, "Exception generated in Clock class, GetRecord method :" + Environment.NewLine + exp.Message);
            }
            
            return re;
        }

        /// <summary>
        /// Dumps records.
        /// </summary>
        /// <param name="startAddress">The start address.</param>
        /// <param name="count">The count.</param>
        /// <param name="badRecords">out records with bad format.</param>
        /// <param name="isMustCorrectAll">if set to <c>true</c> [Wait to correct all clock record].</param>
        /// <returns>list of records</returns>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords, bool isMustCorrectAll)
        {
            // Reads count records starting at startAddress. Each settled record ends either parsed
            // in the returned list or as its raw reply in badRecords, so their totals together
            // equal readDataCount unless the dump is cancelled or returns early.
            if (IsHdlcProtocol())
            {
                return HdlcDump(startAddress, count, out badRecords);
            }

            // The model is fetched only while _deviceModel is an empty string and is cached after
            // that.
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();
            }

            DateTime start = DateTime.Now;
            List<ClockRecord> records = new List<ClockRecord>();
            badRecords = new List<string>();
            int allEmtryReturnCount = 0;
            int absoluteRecordCountIncludefailureRead = 0;
            if (!_isDateTimeRead || MustReadDateTime())
            {
                // The date is read before parsing because ClockRecord.Parse receives
                // _lastReadDateTime and DateType. After MaxBadRecordRetryCount failures, the dump
                // returns an empty list with a single "can not read time" entry in badRecords.
                for (int retry = 0; retry < MaxBadRecordRetryCount; retry++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (retry == (MaxBadRecordRetryCount - 1))
                        {
                            badRecords.Add("can not read time");
                            return records;
                        }
                        continue;
                    }
                    break;
                }
            }

            bool setUserPointerOk = SetUserReadPointer(startAddress);
            if (!setUserPointerOk)
            {
                throw new HardwareException("Error in Setting User Read Pointer");
            }

            // Clears any earlier cancel request so it cannot stop this dump.
            _operationCanceled = false;
            int readDataCount = 0;
            while (readDataCount < count)
            {
                ce.ClearInputBuffer(false);
                string data = ce.SendCommandAndGetResult("U", "\r");
                // startAddress tracks the address the next "U" read should return. It grows on
                // every read, whatever the outcome, and is used for resyncing.
                startAddress++;
                try
                {
                    ClockRecord record = ClockRecord.Parse(data, _lastReadDateTime, DateType, false);

                    readDataCount++;
                    allEmtryReturnCount = 0;
                    records.Add(record);
                }
                catch (Exception exp)
                {
                    if (exp is InvalidRecordException || exp is InvalidDataInRecordException)
                    {
                        allEmtryReturnCount++;
                        
                        bool updateUserDateReadPointer;
                        // With isMustCorrectAll false, a non-empty invalid reply is recorded as
                        // bad at once. With true, it goes through the pointer resync like an empty
                        // reply does.
                        if (string.IsNullOrEmpty(data) == false)
                        {
                            Logger.Log(TraceEventType.Error, 
                                               String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}", data) +
                                               Environment.NewLine + exp.Message);
                            updateUserDateReadPointer = isMustCorrectAll;
                        }
                        else
                        {
                            absoluteRecordCountIncludefailureRead++;
                            updateUserDateReadPointer = true;
                        }

                        // Gives up on this record when the limit of consecutive failures is
                        // reached or no resync is wanted. Because every failure increments
                        // allEmtryReturnCount and only success or giving up resets it, a record is
                        // tried at most MaxBadRecordRetryCount times.
                        if (allEmtryReturnCount >= MaxBadRecordRetryCount || updateUserDateReadPointer == false)
                        {
                            allEmtryReturnCount = 0;
                            readDataCount++;
                            badRecords.Add(data);

                            Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", readDataCount , absoluteRecordCountIncludefailureRead) +
                                               Environment.NewLine + exp.Message);
                        }
                        else
                        {

                            setUserPointerOk = false;

                            // Asks the clock where its read pointer now is, to compare it with the
                            // address expected next.
                            int clockAddress = this.GetUserReadPointer();

                            Logger.Log(TraceEventType.Error, String.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress, startAddress));
                            // If the clock pointer is one below startAddress, it still points at
                            // the record just tried, so the address steps back and is set again
                            // for a re-read. For example, reading 100 leaves startAddress at 101;
                            // a clock reply of 100 moves back to 100 and sends "AUR=100". A failed
                            // set counts the record as bad.
                            if (startAddress == clockAddress + 1)
                            {
                                startAddress--;
                                setUserPointerOk = SetUserReadPointer(startAddress);
                                if (setUserPointerOk == false)
                                {
                                    allEmtryReturnCount = 0;
                                    readDataCount++;
                                    badRecords.Add(data);
                                }
                                Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", readDataCount, absoluteRecordCountIncludefailureRead, allEmtryReturnCount, setUserPointerOk) +
                                               Environment.NewLine + exp.Message);
                            }
                            else if (clockAddress < 0)
                            {
                                // A negative pointer value from the clock means the record is
                                // counted as bad with no further retry.
                                allEmtryReturnCount = 0;
                                readDataCount++;
                                badRecords.Add(data);
                                Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", readDataCount, absoluteRecordCountIncludefailureRead, allEmtryReturnCount, setUserPointerOk) +
                                               Environment.NewLine + exp.Message);                               
                            }
                            else
                            {

                                // In any other case the failure is only logged, and the loop reads
                                // again without counting a record.
                                Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", readDataCount, absoluteRecordCountIncludefailureRead, allEmtryReturnCount, setUserPointerOk, clockAddress, startAddress) +
                                               Environment.NewLine + exp.Message);
                            }
                        }
                    }
                    else
                    {
                        // Exceptions other than the two invalid-record types record the raw reply
                        // as bad at once, with no retries.
                        allEmtryReturnCount = 0;
                        readDataCount++;
                        badRecords.Add(data);
                        Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", readDataCount, badRecords.Count, absoluteRecordCountIncludefailureRead) +
                                               Environment.NewLine + exp.Message);
                    }
                }

                // DoEvents processes pending window messages between reads so the UI stays
                // responsive. A set _operationCanceled ends the loop and returns the records read
                // so far.
                Application.DoEvents();
                if (_operationCanceled) break;
            }

            DateTime end = DateTime.Now;
            Logger.Log(TraceEventType.Verbose, 
                       string.Format("Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}", badRecords.Count, absoluteRecordCountIncludefailureRead, end-start));
            
            return (records);
        }

        /// <summary>
        /// Dumps records.
        /// </summary>
        /// <param name="capacity">The maximum of records.</param>
        /// <param name="fromDate">the start of date to dump records.</param>
        /// <param name="toDate">the end of date to dump records.</param>
        /// <param name="badRecords">out records with bad format.</param>
        /// <returns></returns>
        public List<ClockRecord> Dump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            // Walks the clock's storage backwards from the write pointer in blocks of 18. It reads
            // each block in ascending order and keeps the records dated within [fromDate, toDate].
            // The result lists blocks newest first, each in ascending order.
            if (IsHdlcProtocol())
            {
                return HdlcDump(capacity, fromDate, toDate, out badRecords);
            }

            DateTime start = DateTime.Now;
            var _WritePointerCount = GetWritePointer();
            List<ClockRecord> records = new List<ClockRecord>();
            badRecords = new List<string>();
            int allEmtryReturnCount = 0;
            int emptyRecordCount = 0;
            int absoluteRecordCountIncludefailureRead = 0;
            if (!_isDateTimeRead || MustReadDateTime())
            {
                for (int retry = 0; retry < MaxBadRecordRetryCount; retry++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (retry == (MaxBadRecordRetryCount - 1))
                        {
                            badRecords.Add("can not read time");
                            return records;
                        }
                        continue;
                    }
                    break;
                }
            }

            bool reachToFromDate = false;
            int readDataCount = 0;

            // The walk starts at the address one below the write pointer.
            _WritePointerCount-=1;
            while (!reachToFromDate && readDataCount < capacity)
            {
                int step;
                bool setUserPointerOk;
                // Full blocks cover W-17 through W. For a write pointer of 40, W is 39: the first
                // block is 22–39, then 4–21, then a short block 0–3 with step 4, after which W is
                // 0 and the walk wraps to the top.
                if ((_WritePointerCount - 17) >= 0)
                {
                    setUserPointerOk = SetUserReadPointer(_WritePointerCount - 17);
                    if (!setUserPointerOk)
                    {
                        throw new HardwareException("Error in Setting User Read Pointer");
                    }

                    absoluteRecordCountIncludefailureRead = _WritePointerCount - 17;
                    step = 18;
                    _WritePointerCount = _WritePointerCount - step;
                }
                else if (_WritePointerCount <= 0)
                {
                    // When W reaches 0 or below, the walk wraps to the last 18 addresses below
                    // capacity and continues downward from capacity-19.
                    setUserPointerOk = SetUserReadPointer(capacity - 18);
                    if (!setUserPointerOk)
                    {
                        throw new HardwareException("Error in Setting User Read Pointer");
                    }
                    absoluteRecordCountIncludefailureRead = capacity - 18;
                    step = 18;
                    _WritePointerCount = capacity - step - 1;
                }
                else
                {
                    // Fewer than 18 addresses remain, so W+1 records are read from address 0 and W
                    // becomes 0.
                    setUserPointerOk = SetUserReadPointer(0);
                    if (!setUserPointerOk)
                    {
                        throw new HardwareException("Error in Setting User Read Pointer");
                    }
                    absoluteRecordCountIncludefailureRead = 0;
                    step = _WritePointerCount + 1;
                    _WritePointerCount = _WritePointerCount - _WritePointerCount;
                }

                // readDataCount grows by the block size before any read, so capacity limits the
                // addresses visited, not the number of records kept.
                readDataCount = readDataCount + step;
                
                // The cancel flag is cleared at the start of every block.
                _operationCanceled = false;
                int stepCounter = 0;
                while (stepCounter < step)
                {
                    ce.ClearInputBuffer(false);                
                    string data = ce.SendCommandAndGetResult("U", "\r");
                    // Tracks the address expected next, for the same pointer resync that the
                    // address-based Dump uses.
                    absoluteRecordCountIncludefailureRead++;
                    try
                    {
                        ClockRecord record = ClockRecord.Parse(data, _lastReadDateTime, DateType, false);
                        stepCounter++;

                        allEmtryReturnCount = 0;                        
                        // The inner loop does not check reachToFromDate, so the current block is
                        // always finished.
                        if (record.DateTime >= fromDate && record.DateTime <= toDate)
                        {
                            records.Add(record);
                        }
                        // Once at least one record has been kept, the first record older than
                        // fromDate ends the walk after this block. Older records seen before
                        // anything is kept do not stop it.
                        if (records.Count > 0 && record.DateTime < fromDate)
                        {
                            reachToFromDate = true;
                        }
                    }
                    catch (Exception exp)
                    {
                        if (exp is InvalidRecordException || exp is InvalidDataInRecordException)
                        {
                            allEmtryReturnCount++;
                            
                            bool updateUserDateReadPointer;
                            if (string.IsNullOrEmpty(data) == false)
                            {
                                Logger.Log(TraceEventType.Error, 
                                           String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}", data) +
                                           Environment.NewLine + exp.Message);
                                // Unlike the address-based Dump, a non-empty invalid reply is
                                // always recorded as bad at once here; only empty replies trigger
                                // a resync.
                                updateUserDateReadPointer = false;
                            }
                            else
                            {
                                emptyRecordCount++;
                                updateUserDateReadPointer = true;
                            }

                            if (allEmtryReturnCount >= MaxBadRecordRetryCount || updateUserDateReadPointer == false)
                            {
                                allEmtryReturnCount = 0;
                                stepCounter++;
                                badRecords.Add(data);
                                Logger.Log(TraceEventType.Error,
                                           String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}", stepCounter, emptyRecordCount) +
                                           Environment.NewLine + exp.Message);
                            }
                            else
                            {

                                setUserPointerOk = false;

                                int clockAddress = this.GetUserReadPointer();

                                Logger.Log(TraceEventType.Error, String.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress, absoluteRecordCountIncludefailureRead));

                                // Same resync rule as the address-based Dump: if the clock pointer
                                // is one below the expected address, it steps back and sets the
                                // pointer again.
                                if (absoluteRecordCountIncludefailureRead == clockAddress + 1)
                                {
                                    absoluteRecordCountIncludefailureRead--;
                                    setUserPointerOk = SetUserReadPointer(absoluteRecordCountIncludefailureRead);
                                    if (setUserPointerOk == false)
                                    {
                                        allEmtryReturnCount = 0;
                                        stepCounter++;
                                        badRecords.Add(data);
                                    }
                                    Logger.Log(TraceEventType.Error,
                                                   String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", stepCounter, emptyRecordCount, allEmtryReturnCount, setUserPointerOk) +
                                                   Environment.NewLine + exp.Message);
                                }
                                else if (clockAddress < 0)
                                {
                                    allEmtryReturnCount = 0;
                                    stepCounter++;
                                    badRecords.Add(data);
                                    Logger.Log(TraceEventType.Error,
                                                   String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}", stepCounter, emptyRecordCount, allEmtryReturnCount, setUserPointerOk) +
                                                   Environment.NewLine + exp.Message);                               
                                }
                                else
                                {
                                    Logger.Log(TraceEventType.Error,
                                                   String.Format("Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}", stepCounter, emptyRecordCount, allEmtryReturnCount, setUserPointerOk, clockAddress, absoluteRecordCountIncludefailureRead) +
                                                   Environment.NewLine + exp.Message);
                                }
                            }
                        }
                        else
                        {
                            allEmtryReturnCount = 0;
                            stepCounter++;
                            badRecords.Add(data);
                            Logger.Log(TraceEventType.Error,
                                               String.Format("Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}", stepCounter, badRecords.Count, emptyRecordCount) +
                                               Environment.NewLine + exp.Message);
                        }
                    }

                    Application.DoEvents();
                    if (_operationCanceled) break;
                }
                // Carries a cancel from the inner loop out of the block loop, so the records
                // gathered so far are returned.
                if (_operationCanceled) break;
            }
            DateTime end = DateTime.Now;
            Logger.Log(TraceEventType.Verbose, 
                       String.Format("Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}", badRecords.Count,emptyRecordCount,end-start));
            return records;
        }

        /// <summary>
        /// Dumps records.
        /// </summary>
        /// <param name="startAddress">The start address.</param>
        /// <param name="count">The count.</param>
        /// <param name="badRecords">The bad records.</param>
        /// <returns></returns>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords)
        {
            // The simplest dump: exactly count "U" reads unless cancelled, with no pointer resync.
            if (IsHdlcProtocol())
            {
                return HdlcDump(startAddress, count, out badRecords);
            }

            List<ClockRecord> records = new List<ClockRecord>();
            badRecords = new List<string>();
            // The date read is tried up to ce.RetryCount times. If every try fails, the dump goes
            // on with whatever date and DateType are cached.
            for (int retry = 0; retry < ce.RetryCount; retry++)
            {
                try
                {
                    GetDateTime();
                }
                catch
                {
                    continue;
                }
                break;
            }
            bool setUserPointerOk = false;
            for (int retry = 0; retry < ce.RetryCount; retry++)
            {
                // Sends "AUR=" directly instead of calling SetUserReadPointer, so there is no
                // pause between tries and no error log. It makes up to ce.RetryCount tries.
                if (ce.SendCommandAndGetResult(string.Concat("AUR=", startAddress), "\r").IndexOf("OK") >= 0)
                {
                    setUserPointerOk = true;
                    break;
                }
            }
            if (!setUserPointerOk)
            {
                throw new HardwareException("Error in Setting User Read Pointer");
            }

            _operationCanceled = false;
            // Any parse exception puts the raw reply in badRecords, so records.Count plus
            // badRecords.Count equals the number of reads made.
            for (int i = 0; i < count; i++)
            {
                string data = ce.SendCommandAndGetResult("U", "\r");
                
                try
                {
                    ClockRecord record = ClockRecord.Parse(data, _lastReadDateTime, DateType, false);
                    records.Add(record);
                }
                catch (Exception)
                {
                    badRecords.Add(data);
                }

                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }
            return records;
        }
    }
}
