/*
 * Implements the Clock device's commands over two wire protocols, a binary HDLC protocol and a
 * text command protocol, choosing between them per call through IsHdlcProtocol. HDLC commands are
 * byte arrays that start with an opcode byte, sent through
 * _connection.SendCommandAndGetHdlcResult, while text commands go through SendCommandAndGetResult.
 * Most HDLC replies pass through SetRecivedPacketBasedOnDeviceModel, which strips a model-specific
 * prefix and so depends on the model string that is fetched lazily through GetModel and cached in
 * _deviceModel. Parameter access shares one framing (0x51 read, 0x50 write) in ReadHdlcParameter
 * and WriteHdlcParameter, with typed helpers layered on top. ReadDevInfo fills the cached
 * _hdlcDev* fields. Several calls also update shared state such as _pcToFpm, the last read
 * date-time stamps and the record-empty status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Exceptions;

namespace TorleTor
{
    public partial class Clock : Device
    {
        #region HDLC methods
        /// <summary>
        /// Streams count 14-byte records starting at startAddress and returns those that parse,
        /// putting the rest as text into badRecords. One dump command is sent, then packets are
        /// read until count records have been consumed or an empty or missing packet arrives. The
        /// loop can therefore end early, and it returns whatever was collected up to that point.
        /// </summary>
        private List<ClockRecord> HdlcDump(int startAddress, int count, out List<string> badRecords)
        {
            // The model must be known before any reply is unwrapped, because the prefix stripping
            // depends on it. Only an empty string triggers the lookup.
            if (_deviceModel == string.Empty) 
            {
                _deviceModel = GetModel();
            }

            var records = new List<ClockRecord>();
            badRecords = new List<string>();

            // Command layout is seven bytes: opcode 0x22, then the first three bytes of the start
            // address, then the first three bytes of the record count, both produced by
            // Hdlc.Int32ToBytes.
            var commandBuffer = new byte[7];
            commandBuffer[0] = 0x22;
            var startAddr = Hdlc.Int32ToBytes(startAddress);
            var recCount = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddr, 0, commandBuffer, 1, 3);
            Array.Copy(recCount, 0, commandBuffer, 4, 3);
            var recordBuffer = new byte[14];
            // i counts records, not packets. One packet holding three records advances it by
            // three, so i can pass count if the device sends more than asked.
            int i = 0;
            _connection.SendCommand(commandBuffer);
            while (i < count)
            {
                byte[] buffer;
                // The out buffer is overwritten on the next line by the packet's data, so only the
                // returned packet object matters here.
                var packet = _connection.GetHdlcPacket(out buffer);
                buffer = packet != null ? packet.GetData() : null;

                // An empty or missing packet is the only way to stop before count records have
                // arrived.
                if (buffer == null || buffer.Length == 0)
                {
                    break;
                }
                // A one-byte packet carries no records. It is skipped without advancing i, and the
                // loop waits for the next packet.
                if (buffer.Length > 1)
                {
                    buffer = SetRecivedPacketBasedOnDeviceModel(buffer);
                    // Slices the unwrapped payload into 14-byte records, so the payload length is
                    // expected to be a multiple of 14. A 28-byte payload yields two records, at
                    // offsets 0 and 14.
                    for (int j = 0; j < buffer.Length; j += 14)
                    {
                        Array.Copy(buffer, j, recordBuffer, 0, 14);
                        i++;
                        ClockRecord record;
                        // The R2 flag requires "R2" to appear after the first character of the
                        // HDLC model string. A model string that begins with "R2" gives IndexOf 0
                        // and counts as not R2.
                        if (ClockRecord.TryParseHdlc(recordBuffer, out record, (_hdlcDevModel.IndexOf("R2") > 0), _hdlcDevModel))
                        {
                            records.Add(record);
                        }
                        else
                        {
                            // Unparseable records are kept as Windows-1252 text so the caller can
                            // report them instead of losing them.
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(recordBuffer));
                        }
                    }
                    // Any packet with records marks the clock as not empty and stamps the time,
                    // which other record-status logic in the class reads.
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                // Pumps the Windows Forms message queue between packets, so a UI thread running a
                // long dump stays responsive.
                Application.DoEvents();
            }
            return records;
        }

        /// <summary>
        /// Same dump protocol as the list-returning overload, with the records handed back through
        /// an out parameter. The return value is true whenever the loop finishes without an
        /// exception, even if fewer than count records arrived.
        /// </summary>
        private bool HdlcDump(int startAddress, int count, out List<ClockRecord> records, out List<string> badRecords)
        {
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();
            }

            records = new List<ClockRecord>();
            badRecords = new List<string>();

            var commandBuffer = new byte[7];
            commandBuffer[0] = 0x22;
            var startAddr = Hdlc.Int32ToBytes(startAddress);
            var recCount = Hdlc.Int32ToBytes(count);
            Array.Copy(startAddr, 0, commandBuffer, 1, 3);
            Array.Copy(recCount, 0, commandBuffer, 4, 3);
            var recordBuffer = new byte[14];
            int i = 0;
            _connection.SendCommand(commandBuffer);
            while (i < count)
            {
                byte[] buffer;
                var packet = _connection.GetHdlcPacket(out buffer);
                buffer = packet != null ? packet.GetData() : null;

                if (buffer == null || buffer.Length == 0)
                {
                    break;
                }
                if (buffer.Length > 1)
                {
                    buffer = SetRecivedPacketBasedOnDeviceModel(buffer);
                    for (int j = 0; j < buffer.Length; j += 14)
                    {
                        Array.Copy(buffer, j, recordBuffer, 0, 14);
                        i++;
                        ClockRecord record;
                        if (ClockRecord.TryParseHdlc(recordBuffer, out record, (_hdlcDevModel.IndexOf("R2") > 0), _hdlcDevModel))
                        {
                            records.Add(record);
                        }
                        else
                        {
                            badRecords.Add(Encoding.GetEncoding(1252).GetString(recordBuffer));
                        }
                    }
                    _lastGetRecordIsEmptyStatus = false;
                    _lastGetRecordIsEmptyStatusTickCount = Environment.TickCount;
                }

                Application.DoEvents();
            }
            return true;
        }

        /// <summary>
        /// Reads the clock time with command 0x03 0x00. An empty or missing reply throws
        /// InvalidRecordException, and otherwise the reply is unwrapped for the model and decoded
        /// by Hdlc.BytesToDateTime.
        /// </summary>
        private DateTime HdlcGetDateTime()
        {
            var bytes = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x03, 0x00 });

            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            bytes = SetRecivedPacketBasedOnDeviceModel(bytes);
            return Hdlc.BytesToDateTime(bytes);
        }

        /// <summary>
        /// Sends a login with command bytes 0x09 0x01 followed by the numeric password. It returns
        /// false without sending anything if the password is not an unsigned 32-bit number.
        /// </summary>
        public bool StzLogin(string password)
        {
            var bufferArray = new byte[] { 0x09, 0x01, 0x00, 0x00, 0x00, 0x00 };

            uint oldPassword;
            // Non-numeric, negative or overflowing text, such as "abc" or "-5", fails here.
            if (!uint.TryParse(password, out oldPassword))
            {
                return false;
            }
            // BitConverter writes the four bytes in the machine's byte order. On a little-endian
            // machine "1234" (0x04D2) becomes D2 04 00 00 in command bytes 2 to 5.
            var pass = BitConverter.GetBytes(oldPassword);
            Array.Copy(pass, 0, bufferArray, 2, 4);

            var result = _connection.SendCommandAndGetHdlcResult(bufferArray);

            if (result == null || result.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            result = SetRecivedPacketBasedOnDeviceModel(result);
            // Login counts as accepted only when the unwrapped reply begins 0x00 0x01, so the
            // reply needs at least two bytes.
            return (result[0] == 00 && result[1] == 0x01);
        }

        /// <summary>
        /// Logs out with 0x09 0x00 and reports success only when the unwrapped reply begins 0x00
        /// 0x00.
        /// </summary>
        public bool StzLogOut()
        {
            var result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x09, 0x00 });

            if (result == null || result.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            result = SetRecivedPacketBasedOnDeviceModel(result);
            return (result[0] == 00 && result[1] == 0x00);

        }

        /// <summary>
        /// Sends the bare 0x09 opcode and returns true only when the unwrapped reply starts 0x01
        /// 0x09. An empty or missing reply throws.
        /// </summary>
        private bool HdlcStzLogin()
        {
            var result = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x09 });

            if (result == null || result.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            result = SetRecivedPacketBasedOnDeviceModel(result);
            return (result[0] == 0x01 && result[1] == 0x09);
        }

        #region ST
        /// <summary>
        /// Forces the cached model to a value whose upper-case form contains "ST_ELITE". Later
        /// replies then go through that branch of SetRecivedPacketBasedOnDeviceModel, including its
        /// login-required check, and GetModel is not called.
        /// </summary>
        public void SetStz()
        {
            _deviceModel = "ST_Elite";
        }
        #endregion

        /// <summary>
        /// Removes the model-specific header from an HDLC reply and returns a new shorter array, or
        /// the input unchanged when the header is absent. Callers check for empty replies first,
        /// because the final branch reads packet[0] without a length check.
        /// </summary>
        private byte[] SetRecivedPacketBasedOnDeviceModel(byte[] packet)
        {
            if (_deviceModel == string.Empty)
            {
                _deviceModel = GetModel();
            }
            // Matching is on the upper-cased model, so mixed-case model strings still select the
            // right branch.
            var model = _deviceModel.ToUpper();

            // "ST-PRO R2" replies carry no header and are returned as received.
            if (model.Contains("ST-PRO R2"))
            {
                return packet;
            }
            // ST_SHINE replies lose a three-byte prefix 0x58 0x59 0x5A, but only when all three
            // bytes are present. Shorter or differently prefixed packets are returned untouched.
            if (model.Contains("ST_SHINE"))
            {
                if (packet.Length < 3)
                    return packet;
                if (packet[0] != 0x58 || packet[1] != 0x59 || packet[2] != 0x5a)
                    return packet;
                // The tail is copied aside before the resize, then copied back to the start, which
                // shifts the payload left by three. For example, 58 59 5A 01 02 becomes 01 02.
                byte[] buffer = new byte[packet.Length - 3];
                Array.Copy(packet, 3, buffer, 0, packet.Length - 3);

                Array.Resize(ref packet, packet.Length - 3);
                Array.Copy(buffer, 0, packet, 0, buffer.Length);

                return packet;

            }

            // ST_ELITE handling is like ST_SHINE, with one extra check for a login-required reply.
            if (model.Contains("ST_ELITE"))
            {
                // The exact four-byte reply 08 25 FE A9 is how the device says it needs a login.
                // It is turned into DeviceLoginExeption so callers can prompt for a password and
                // retry.
                if (packet.Length == 4 && packet[0] == 0x08 && packet[1] == 0x25 && packet[2] == 0xFE && packet[3] == 0xA9)
                {
                    throw new Exceptions.DeviceLoginExeption("Device needed login  ...");
                }
                if (packet.Length < 3)
                    return packet;
                if (packet[0] != 0x58 || packet[1] != 0x59 || packet[2] != 0x5a)
                    return packet;
                byte[] buffer = new byte[packet.Length - 3];
                Array.Copy(packet, 3, buffer, 0, packet.Length - 3);

                Array.Resize(ref packet, packet.Length - 3);
                Array.Copy(buffer, 0, packet, 0, buffer.Length);
                if (packet[0] != 0x58 && packet[1] != 0x59 && packet[2] != 0x5a)
                {
                    new Exceptions.DeviceLoginExeption("Device needed login  ...");
                }
                return packet;
            }
            // All other models use a two-byte prefix 0x58 0x59. When both bytes match, the payload
            // is shifted left by two, so 58 59 0A becomes 0A.
            if (packet[0] != 0x58 || packet[1] != 0x59)
                return packet;

            byte[] buff = new byte[packet.Length - 2];
            Array.Copy(packet, 2, buff, 0, packet.Length - 2);

            Array.Resize(ref packet, packet.Length - 2);
            Array.Copy(buff, 0, packet, 0, buff.Length);

            return packet;
        }

        /// <summary>
        /// Writes the clock time as opcode 0x04 followed by the Hdlc.DateTimeToBytes encoding. Any
        /// result other than HdlcResults.Success becomes HardwareException.
        /// </summary>
        private void HdlcSetDateTime(DateTime dateTime)
        {
            var buffer = Hdlc.DateTimeToBytes(dateTime);
            var bufferWithCommand = new byte[buffer.Length + 1];
            bufferWithCommand[0] = 0x04;
            Array.Copy(buffer, 0, bufferWithCommand, 1, buffer.Length);
            // This reply is not passed through SetRecivedPacketBasedOnDeviceModel.
            // Hdlc.GetResultType reads the raw result.
            if (Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(bufferWithCommand)) != HdlcResults.Success)
            {
                throw new HardwareException("Set DateTime Error");
            }
        }

        /// <summary>
        /// Returns the whole first entry that contains itemName anywhere, such as a field holding
        /// "Ver" plus its value, rather than the value alone. If no entry matches, it returns an
        /// empty string.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (int i = 0; i < items.Count; i++)
                if (items[i].IndexOf(itemName) >= 0)
                    return items[i];
            return string.Empty;
        }

        /// <summary>
        /// Fetches the device info with opcode 0x01 and caches model, version, record and camera
        /// fields for the getters below. Every call goes back to the device; nothing is reused
        /// between calls.
        /// </summary>
        private void ReadDevInfo()
        {
            var bytes = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x01 });
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            // The reply is decoded as Windows-1252 text and split on ';' without unwrapping the
            // model header. The first field is taken as the model, and the others are found by
            // substring.
            var devInfo = Encoding.GetEncoding(1252).GetString(bytes).Split(';');
            _hdlcDevModel = devInfo[0];
            _hdlcDevVer = GetDevInfoItem(devInfo, "Ver");
            _hdlcDevMem = GetDevInfoItem(devInfo, "Rec");
            _hdlcDevCam = GetDevInfoItem(devInfo, "CAM");
        }

        private string HdlcGetFirmwareVersion()
        {
            ReadDevInfo();
            return _hdlcDevVer;
        }

        private string HdlcGetModel()
        {
            ReadDevInfo();
            return _hdlcDevModel;
        }

        /// <summary>
        /// The camera flag is true only when the matched field is exactly "CAM". If reading fails,
        /// the retry flag is set so the check is attempted again later, and the exception still
        /// propagates.
        /// </summary>
        private void HdlcCheckClockCaptureImageCapability()
        {
            try
            {
                ReadDevInfo();
                _clockHasCaptureImageCapability = (_hdlcDevCam == "CAM");
            }
            catch
            {
                _mustCheckClockHasCaptureImageCapability = true;
                throw;
            }
        }

        #endregion

        #region ASCII methods

        /// <summary>
        /// Sends a text command with a carriage-return argument and returns only the payload that
        /// the current Protocol extracts from the framed reply.
        /// </summary>
        private string ReadParameter(string parameter)
        {
            var data = _connection.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(data);
        }

        /// <summary>
        /// Uses the same round trip as ReadParameter. The returned payload is the device's answer
        /// to the write.
        /// </summary>
        private string WriteParameter(string parameter)
        {
            var result = _connection.SendCommandAndGetResult(parameter, "\r");
            return Protocol.GetPacketData(result);
        }

        /// <summary>
        /// A reply that is not an integer yields 0, which cannot be told apart from a real zero.
        /// </summary>
        private int ReadIntParameter(string parameter)
        {
            int value;
            int.TryParse(ReadParameter(parameter), out value);
            return value;
        }
        #endregion

        #region HDLC Parameters

        internal byte[] ReadHdlcParameter(HdlcParameters parameter)
        {
            return ReadHdlcParameter(parameter, -1);
        }

        /// <summary>
        /// Builds a read command: 0x51, the parameter code and, only when index is zero or more,
        /// one index byte. A negative index, such as the -1 used by the overload above, means the
        /// parameter has no index.
        /// </summary>
        internal byte[] ReadHdlcParameter(HdlcParameters parameter, int index)
        {
            // The cast keeps only the low byte, so index 256 is sent as 0 and 300 as 44.
            var command = new byte[index < 0 ? 2 : 3];
            command[0] = 0x51;
            command[1] = (byte)parameter;
            if (index >= 0)
                command[2] = (byte)index;
            var result = _connection.SendCommandAndGetHdlcResult(command);
            // Only a null reply throws. An empty reply is returned to the caller, and
            // GetClockStateParameter rejects it separately.
            if (result == null)
            {
                throw new InvalidRecordException(string.Empty);
            }
            return result;
        }

        internal bool WriteHdlcParameter(HdlcParameters parameter, byte[] value)
        {
            return WriteHdlcParameter(parameter, -1, value);
        }

        /// <summary>
        /// Builds a write command: 0x50, the parameter code, an optional index byte, then the value
        /// bytes. For parameter code P, index 2 and value {0x0A}, it sends {0x50, P, 0x02, 0x0A}.
        /// It returns true only for an HdlcResults.Success reply.
        /// </summary>
        internal bool WriteHdlcParameter(HdlcParameters parameter, int index, byte[] value)
        {
            var command = new byte[index < 0 ? value.Length + 2 : value.Length + 3];
            command[0] = 0x50;
            command[1] = (byte)parameter;
            if (index >= 0)
            {
                command[2] = (byte)index;
                Array.Copy(value, 0, command, 3, value.Length);
            }
            else
            {
                Array.Copy(value, 0, command, 2, value.Length);
            }
            var result = _connection.SendCommandAndGetHdlcResult(command);
            return (Hdlc.GetResultType(result) == HdlcResults.Success);
        }

        #endregion

        /// <summary>
        /// Polls GetDateTime every 50 ms until it succeeds or ReadTimeout milliseconds pass,
        /// repeating that window up to RetryCount times. A success in any window returns true.
        /// </summary>
        private bool WaitForClockToBeReady()
        {
            bool result = false;
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                int start = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        GetDateTime();
                        result = true;
                    }
                    catch
                    {
                        /* Suppress any exception until timeout */
                    }
                    if (result)
                    {
                        break;
                    }

                    // Environment.TickCount wraps from int.MaxValue to int.MinValue after about
                    // 24.9 days. Elapsed time is therefore computed with wrapping subtraction.
                    var timeout = false;
                    var current = Environment.TickCount;
                    if (current > start)
                    {
                        timeout = (current - start >= _connection.ReadTimeout);
                    }
                    else if (current < start)
                    {
                        // Across a wrap, current is below start, and unchecked subtraction still
                        // gives the true gap. For example, start = int.MaxValue - 10 and current =
                        // int.MinValue + 5 give 16 ms.
                        timeout = unchecked(current - start) >= _connection.ReadTimeout;
                    }

                    if (timeout)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                if (result)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a one-byte flag parameter to a bool: 0x00 is false and 0x01 is true. An empty reply
        /// or any other first byte throws HardwareException.
        /// </summary>
        private bool GetClockStateParameter(HdlcParameters parameter)
        {
            var buffer = ReadHdlcParameter(parameter);
            if (buffer.Length == 0)
            {
                throw new HardwareException("Unknown Clock Command");
            }
            switch (buffer[0])
            {
                case 0x00:
                    return false;
                case 0x01:
                    return true;
                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        private bool SetClockStateParameter(HdlcParameters parameter, bool enable)
        {
            var buffer = new byte[1];
            buffer[0] = (byte)(enable ? 0x1 : 0x0);
            return WriteHdlcParameter(parameter, buffer);
        }

        /// <summary>
        /// Packs a 14-byte password change: bytes 0 to 3 hold the new password, bytes 4 to 9 are
        /// zero, and bytes 10 to 13 hold the old password. Both passwords are in BitConverter's
        /// machine byte order.
        /// </summary>
        public bool SetStzPassword(uint oldPassWord, uint password)
        {

            var buffer = BitConverter.GetBytes(password);
            Array.Resize(ref buffer, 14);
            Array.Copy(BitConverter.GetBytes(oldPassWord), 0, buffer, 10, 4);
            buffer[8] = buffer[9] = buffer[4] = buffer[5] = buffer[6] = buffer[7] = 0;
            return WriteHdlcParameter(HdlcParameters.SetupPassword, buffer);
        }

        private int GetClockNumberParameter(HdlcParameters parameter)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter));
        }
        private string GetClockStringParameter(HdlcParameters parameter)
        {
            return Hdlc.BytesToString(ReadHdlcParameter(parameter));
        }

        private int GetClockNumberParameter(HdlcParameters parameter, int index)
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(parameter, index));
        }

        /// <summary>
        /// Writes only the first len bytes of Hdlc.Int32ToBytes(value). The default len of 1 sends
        /// a single byte, so callers needing wider fields pass len explicitly.
        /// </summary>
        private bool SetClockNumberParameter(HdlcParameters parameter, int value, int len = 1)
        {
            var source = Hdlc.Int32ToBytes(value);
            var dest = new byte[len];
            Array.Copy(source, 0, dest, 0, len);
            return WriteHdlcParameter(parameter, dest);
        }

        /// <summary>
        /// Sends the full Hdlc.StringToBytes encoding; the copy into dest has the same length.
        /// </summary>
        private bool SetClockStringParameter(HdlcParameters parameter, string value)
        {
            var source = Hdlc.StringToBytes(value);
            var dest = new byte[source.Length];
            Array.Copy(source, 0, dest, 0, source.Length);
            return WriteHdlcParameter(parameter, dest);
        }

        #region Connect And DisConnect

        private bool ConnectDisconnectSensor(bool disconnect)
        {
            return ConnectDisconnectSensor(disconnect, false);
        }

        /// <summary>
        /// Switches the link between clock mode and sensor mode, and returns whether the sensor or
        /// clock could be reached. When tryToConnect is true, stale PC-mode state is reset and a
        /// baud-rate search is allowed.
        /// </summary>
        private bool ConnectDisconnectSensor(bool disconnect, bool tryToConnect)
        {
            if (Sensor == null)
            {
                return false;
            }

            // Leaving the sensor uses the clock-mode baud rate, and reaching it uses the
            // sensor-mode rate.
            var sensorBaudrate = disconnect ? ClockModeBaudrate : SensorModeBaudrate;

            if (PcToFPM)
            {
                try
                {
                    // In PC mode, a successful sensor probe proves the link. A connect request
                    // then returns true at once, and a disconnect hands back to the clock at the
                    // chosen baud rate.
                    Sensor.IsBusy();
                    if (disconnect)
                    {
                        DisconnectFromSensor(sensorBaudrate);
                    }
                    return true;
                }
                catch
                {
                    // A failed probe in PC mode either drops the PC-mode flag and falls through to
                    // the clock path below, when tryToConnect is set, or reports failure.
                    if (tryToConnect)
                    {
                        // we are in PC mode but cannot connect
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
                bool isTestConnectionHalted;
                // If the connection test reports that it was halted, the method stops at once with
                // false and does not try the recovery steps.
                var result = TestConnection(false, false, out isTestConnectionHalted, true);

                if (isTestConnectionHalted)
                {
                    return false;
                }

                // A first failure triggers a switch back to the mainboard, which resets the modem,
                // and then a second test.
                if (!result)
                {
                    // reset modem and try again
                    SwitchFPMBetweenMainboardAndPC(false);
                    result = TestConnection(false, false, out isTestConnectionHalted, true);
                }

                // The baud-rate scan runs only when connecting. It counts as success when
                // FindBaudRate returns a nonzero rate.
                if (!result && tryToConnect)
                {
                    // try to find device in all baudrates
                    result = (FindBaudRate() != 0);
                }

                // The firmware version and model select between two sensor handshakes.
                // _firmwareVer is reset first so a failed parse leaves 0.
                if (result)
                {
                    _firmwareVer = 0.0f;
                    var firmwareVersion = GetFirmwareVersion();
                    var model = GetModel();

                    if (!string.IsNullOrEmpty(firmwareVersion) && (firmwareVersion.Length > 3))
                    {
                        // The version number is read from the fourth character onward with
                        // invariant culture. A string shaped like "XYZ2.65" yields 2.65, and an
                        // unparseable tail leaves 0.
                        Single.TryParse(firmwareVersion.Substring(3, firmwareVersion.Length - 3).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _firmwareVer);
                    }
                    // Firmware below 2.7 on a model without "R2" uses the older handshake, and
                    // everything else uses the 2.70 one. A parse failure (version 0) therefore
                    // takes the older path unless the model contains R2.
                    if (_firmwareVer < 2.7 && model.IndexOf("R2") < 0)
                    {
                        return ConnectDisconnectClockSensor265(disconnect, tryToConnect, sensorBaudrate);
                    }
                    return ConnectDisconnectClockSensor270(disconnect, sensorBaudrate);
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Text protocol only. It sends "AUR=" plus the address, up to MaxBadRecordRetryCount
        /// times, and returns true on the first reply that contains "OK".
        /// </summary>
        private bool SetUserReadPointer(int addr)
        {
            if (IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            bool setUserPointerOk = false;
            for (int i = 0; i < MaxBadRecordRetryCount; i++)
            {
                var ret = _connection.SendCommandAndGetResult("AUR=" + addr, "\r");
                // An empty reply waits 50 ms before retrying. A non-empty reply without "OK" is
                // retried immediately, with no pause.
                if (string.IsNullOrEmpty(ret))
                {
                    Thread.Sleep(50);
                    continue;
                }
                if (ret.IndexOf("OK") >= 0)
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
        /// Truncates the 64-bit encoding to its first len bytes. SetDeviceSerial passes 8.
        /// </summary>
        private bool SetClockSerialNumberParameter(HdlcParameters parameter, Int64 value, int len)
        {
            var source = Hdlc.Int64ToBytes(value);
            var dest = new byte[len];
            Array.Copy(source, 0, dest, 0, len);
            return WriteHdlcParameter(parameter, dest);
        }

        /// <summary>
        /// Writes the first len bytes of Hdlc.Int64ToBytes(value). Both branches perform the same
        /// write, so len only decides how many bytes are sent.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, Int64 value, int len)
        {
            var source = Hdlc.Int64ToBytes(value);
            var dest = new byte[len];
            Array.Copy(source, 0, dest, 0, len);

            if (len == 4)
            {
                return WriteHdlcParameter(parameter, dest);
            }
            else
            {
                return WriteHdlcParameter(parameter, dest);
            }

        }


        /// <summary>
        /// Decodes the whole parameter reply with Hdlc.BytesToInt32, the same as
        /// GetClockNumberParameter.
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
        /// Writes the first len bytes of the 32-bit encoding. For example, SetNetworkPort uses 2
        /// and SetTouchKeys uses 4.
        /// </summary>
        private bool SetClockParameter(HdlcParameters parameter, int value, int len)
        {
            var source = Hdlc.Int32ToBytes(value);
            var dest = new byte[len];
            Array.Copy(source, 0, dest, 0, len);
            var result = WriteHdlcParameter(parameter, dest);
            return result;
        }

        /// <summary>
        /// Requests the I/O mode setting with opcode 0x65 and returns the raw reply as Windows-1252
        /// text, without unwrapping the model header. An empty reply throws.
        /// </summary>
        private string ReadIOModeSetting()
        {
            var bytes = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x65 });
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            return Encoding.GetEncoding(1252).GetString(bytes).ToString();
        }

        /// <summary>
        /// Any nonzero first byte counts as enabled. This is looser than GetClockStateParameter,
        /// which throws on values other than 0 and 1.
        /// </summary>
        private bool GetHdlcPCCheckState()
        {
            var buffer = ReadHdlcParameter(HdlcParameters.MatchOnServer);
            if (buffer == null)
            {
                return false;
            }
            if (buffer[0] == 0)
            {
                return false;
            }
            return true;
        }

        private bool SetHdlcPCCheckState(bool enable)
        {
            var buffer = new byte[1];
            buffer[0] = (byte)(enable ? 1 : 0);
            return WriteHdlcParameter(HdlcParameters.MatchOnServer, buffer);
        }
        /// <summary>
        /// Sends opcode 0x75 and reports success only when the first reply byte is 0. A null reply
        /// returns false.
        /// </summary>
        private bool HdlcOpenGate()
        {
            var buffer = _connection.SendCommandAndGetHdlcResult(new byte[] { 0x75 });
            if (buffer == null || buffer[0] != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Describes the clock by its connection.
        /// </summary>
        public override string ToString()
        {
            return Connection.ToString();
        }
        /// <summary>
        /// Set Device Reset Parameter
        /// </summary>
        /// <param name="dailyPass">dailyPass</param>
        /// <param name="bIsOldVersion">Default=true</param>
        /// <returns></returns>
        public bool SetDeviceReset(string dailyPass, bool bIsOldVersion = true)
        {
            // The reset code is sent as a 4-byte integer in the old format or an 8-byte integer
            // otherwise. Convert throws FormatException or OverflowException for text that does
            // not fit.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            if (bIsOldVersion)
                return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt32(dailyPass), 4);
            return SetClockParameter(HdlcParameters.ClockReset, Convert.ToInt64(dailyPass), 8);
        }

        /// <summary>
        /// Asks for the number of log entries of the given type and returns 0 on any communication
        /// error. It still throws HardwareException for the text protocol, because that check runs
        /// before the try block.
        /// </summary>
        public int GetLogDataCount(int nItemType)
        {
            int nLogCount = 0;

            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            var commandBuffer = new byte[6];

            // The command is opcode 0xB9 followed by the first five bytes of the 64-bit item type
            // encoding.
            byte[] value = Hdlc.Int64ToBytes(nItemType);

            try
            {
                commandBuffer[0] = 0xB9;

                Array.Copy(value, 0, commandBuffer, 1, 5);

                if (!_connection.Connected)
                {
                    _connection.Connect();
                }
                _connection.ClearInputBuffer(false);


                // The request is sent RetryCount times. Each non-empty reply replaces the count,
                // so the last non-empty reply wins.
                for (int i = 0; i < _connection.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "GetLogDataCount Try=" + i);

                    var bytes = _connection.SendCommandAndGetHdlcResult(commandBuffer);

                    if (bytes != null && bytes.Length > 0)
                    {
                        nLogCount = 0;
                        var j = 0;
                        foreach (var b in bytes)
                        {
                            // Reply bytes are combined least significant first. For example, reply
                            // {0x10, 0x02} gives 0x10 | 0x02 << 8 = 528.
                            nLogCount |= b << j;
                            j += 8;
                        }
                    }
                }
            }
            catch (Exception)
            {
                nLogCount = 0;
            }

            return nLogCount;
        }

        /// <summary>
        /// Downloads the log file of the given type into picdata with opcode 0xB7 plus the
        /// five-byte item type. Any exception returns false.
        /// </summary>
        public bool GetLogData(int nItemType, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            var commandBuffer = new byte[6];
            byte[] value = Hdlc.Int64ToBytes(nItemType);
            var transferComplete = true;
            picdata = new MemoryStream();
            try
            {
                commandBuffer[0] = 0xB7;/* Get Clock Log Files*/
                Array.Copy(value, 0, commandBuffer, 1, 5);

                if (!_connection.Connected)
                {
                    _connection.Connect();
                }
                _connection.ClearInputBuffer(false);

                for (int i = 0; i < _connection.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting GetLogData Files Try=" + i);

                    if (_connection.SendCommand(commandBuffer))
                    {

                        // A non-null result from GetHdlcImage is final and returned at once. A
                        // null result with transferComplete false stops the retries.
                        var result = GetHdlcImage(ref picdata, out transferComplete);
                        if (result != null)
                        {
                            return result.Value;
                        }
                        if (!transferComplete)
                        {
                            break;
                        }
                    }
                }

                Logger.Log(TraceEventType.Verbose, transferComplete ? "Getting Clock Log Files Completed With Error" :
                      "Getting Clock Log Files Completed Successfully");
                // Without a definite result, the method returns the negation of the last
                // transferComplete. An early break gives true, while failed sends on every try
                // keep the initial true and so give false.
                return (!transferComplete);

            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SetDeviveVideoOutput(int state)
        {
            if (IsHdlcProtocol())
            {
                // Uses the public one-byte overload, so state is sent as a single byte.
                return SetClockParameter(HdlcParameters.VideoOutput, state);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Reads the parameter as an integer and casts it straight to NetworkType. Values with no
        /// named member pass through unchanged.
        /// </summary>
        public NetworkType GetNetworkType()
        {
            if (IsHdlcProtocol())
            {
                return (NetworkType)GetClockNumberParameter(HdlcParameters.NetworkType);
            }
            throw new HardwareException("Unknown SoundMessages Type");
        }
        /// <summary>
        /// On the text protocol this returns an empty string instead of throwing, unlike the
        /// neighbouring getters.
        /// </summary>
        public string GetIOModeSetting()
        {
            if (IsHdlcProtocol())
            {
                return ReadIOModeSetting();
            }
            return string.Empty;
        }

        public bool GetClockStateParam(HdlcParameters hdlcParameters)
        {
            return GetClockStateParameter(hdlcParameters);
        }

        public int GetTouchKeys()
        {
            if (IsHdlcProtocol())
            {
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.TouchKey));
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Reads any parameter the caller names and decodes it as a 32-bit integer.
        /// </summary>
        public int GetSensorSetting(HdlcParameters param)
        {
            if (IsHdlcProtocol())
            {
                return Hdlc.BytesToInt32(ReadHdlcParameter(param));
            }
            throw new HardwareException(NotSupported);
        }

        public CardType GetCardType()
        {

            if (IsHdlcProtocol())
            {
                return (CardType)GetClockNumberParameter(HdlcParameters.CardType);
            }
            throw new HardwareException("Unknown CardType Type");

        }

        /// <summary>
        /// The key code text is parsed with Convert.ToInt32 and written as four bytes. Non-numeric
        /// text throws before anything is sent.
        /// </summary>
        public bool SetTouchKeys(string touchKeyCode)
        {
            if (IsHdlcProtocol())
            {
                return SetClockParameter(HdlcParameters.TouchKey, Convert.ToInt32(touchKeyCode), 4);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// On the text protocol, callers passing isForSTVision skip the query and get true.
        /// Otherwise "RDLS" is sent, and only a payload of exactly "ENABLE" means enabled.
        /// </summary>
        public bool GetDayLightSaving(bool isForSTVision = false)
        {
            if (IsHdlcProtocol())
            {
                return GetClockStateParam(HdlcParameters.DaylightSaving);
            }
            string ret = "ENABLE";


            if (!isForSTVision)
            {

                ret = ReadParameter("RDLS");
            }

            return (ret == "ENABLE");

        }

        /// <summary>
        /// The port is written as a two-byte field.
        /// </summary>
        public bool SetNetworkPort(int value)
        {
            if (IsHdlcProtocol())
            {
                return SetClockParameter(HdlcParameters.Port, value, 2);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Like SetDeviceReset, the old format sends four bytes and the new format sends eight.
        /// </summary>
        public bool SetFirewallStatus(string firewallParam, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt32(firewallParam), 4);
                return SetClockParameter(HdlcParameters.FirewallStatus, Convert.ToInt64(firewallParam), 8);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Public entry point for single-byte parameter writes. nValueIndex is the value written,
        /// not a parameter index.
        /// </summary>
        public bool SetClockParameter(HdlcParameters param, int nValueIndex)
        {
            if (IsHdlcProtocol())
            {
                return SetClockParameter(param, nValueIndex, 1);
            }
            throw new HardwareException(NotSupported);
        }

        public bool SetDeviceSerial(Int64 nDeviceSerialNo)
        {
            if (IsHdlcProtocol())
            {
                return SetClockSerialNumberParameter(HdlcParameters.DeviceSerialNumber, nDeviceSerialNo, 8);
            }
            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sends an arbitrary HDLC command after making sure the link is open and the input buffer
        /// is empty. It lifts the packet-size limit so large payloads are not rejected.
        /// </summary>
        public HdlcResults SendDataCommand(byte[] command)
        {
            if (!_connection.Connected)
            {
                _connection.Connect();
            }
            _connection.ClearInputBuffer(false);

            // The connection is expected to be either TCPIPConnection or SerialConnection. Any
            // other type makes the second cast null.
            if (_connection is TCPIPConnection)
            {
                (_connection as TCPIPConnection).MaxPacketSize = Int32.MaxValue;
            }
            else
            {
                (_connection as SerialConnection).MaxPacketSize = Int32.MaxValue;
            }

            return Hdlc.GetResultType(_connection.SendCommandAndGetHdlcResult(command));
        }

        /// <summary>
        /// A lazy iterator: nothing is sent until enumeration starts. Each step asks IsEmpty before
        /// reading, so enumeration ends the first time the clock reports no records.
        /// </summary>
        public IEnumerator<Record> GetEnumerator()
        {
            while (!IsEmpty())
            {
                yield return GetRecord();
            }
        }

        public override bool IsEmpty()
        {
            if (IsHdlcProtocol())
            {
                return HdlcIsEmpty();
            }

            // On the text protocol, command "A" expects one raw byte over RS232 or six framed
            // bytes otherwise. The raw reply is also appended to LastReadData for diagnostics.
            var receiveByteCount = (Protocol is RS232) ? 1 : 6;
            var ret = _connection.SendCommandAndGetResult("A", receiveByteCount);
            _connection.LastReadData += ret;
            ret = Protocol.GetPacketData(ret);

            if (string.IsNullOrEmpty(ret))
            {
                Logger.Log(TraceEventType.Error, MethodBase.GetCurrentMethod().Name + ":Packet Data: " + ret);
                throw new InvalidRecordException(ret);
            }

            // A payload of "1" means no records remain. An empty payload is treated as a bad reply
            // and throws.
            return (ret == "1");
        }

        /// <summary>
        /// Advances the device's record pointer, using command "I" on the text protocol. The reply
        /// is read but not checked.
        /// </summary>
        public override void NextRecord()
        {
            if (IsHdlcProtocol())
            {
                HdlcNextRecord();
                return;
            }
            var receiveByteCount = (Protocol is RS232) ? 1 : 6;
            _connection.SendCommandAndGetResult("I", receiveByteCount);
        }

        /// <summary>
        /// Routes the fingerprint module to the PC or back to the mainboard, and records the
        /// resulting mode in _pcToFpm only on success.
        /// </summary>
        public bool SwitchFPMBetweenMainboardAndPC(bool toPc)
        {
            if (IsHdlcProtocol())
            {
                return HdlcSwitchFpmBetweenMainboardAndPc(toPc);
            }
            bool result = false;
            // A "G" in the reply to "V" confirms the switch to PC mode.
            if (toPc)
            {
                if (_connection.SendCommandAndCheckResult("V", "G"))
                {
                    _pcToFpm = true;
                    result = true;
                }
            }
            else
            {
                // RS485 returns with a single "WREL". Other links send "G" and "WREL" without
                // checking replies, wait 200 ms for the modem to reset, and confirm with "W".
                if (Protocol is RS485)
                {
                    if (_connection.SendCommandAndCheckResult("WREL", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
                else
                {
                    // reset modem
                    _connection.SendCommand("G");
                    _connection.SendCommand("WREL");

                    // let modem to reset
                    Thread.Sleep(200);

                    if (_connection.SendCommandAndCheckResult("W", "G"))
                    {
                        _pcToFpm = false;
                        result = true;
                    }
                }
            }

            // A fixed 500 ms pause follows every attempt, successful or not, before the mode is
            // used.
            Thread.Sleep(500);

            if (result)
            {
                Logger.Log(TraceEventType.Verbose, toPc ? "Successfully switch FPM to PC mode in SwitchFPMBetweenMainboardAndPC method,Clock class"
                    : "Successfully switch FPM to Mainboard mode in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }
            else
            {
                Logger.Log(TraceEventType.Verbose, toPc ? "Switch FPM to PC mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class"
                    : "Switch FPM to Mainboard mode failed in SwitchFPMBetweenMainboardAndPC method,Clock class");
            }

            return result;
        }

        /// <summary>
        /// On the text protocol, "E" returns an 18-character framed reply holding yyyyMMdd, a
        /// weekday digit and HHmm. The parsed time is cached with the tick count at which it was
        /// read.
        /// </summary>
        public override DateTime GetDateTime()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetDateTime();
            }

            var result = _connection.SendCommandAndGetResult("E", 18);
            _connection.LastReadData += result;
            // A framed reply starts with 0x01. The packet check covers the text after the three
            // header characters, minus the last character, and the payload keeps 13 characters by
            // dropping 3 leading and 2 trailing ones.
            if (result.StartsWith(((char)0x01).ToString()) && RS485.IsValidPacket(result.Substring(3, result.Length - 4)))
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

            var year = Convert.ToInt16(result.Substring(0, 4));
            var month = Convert.ToInt16(result.Substring(4, 2));
            var day = Convert.ToInt16(result.Substring(6, 2));
            var week = Convert.ToInt16(result.Substring(8, 1));
            var hour = Convert.ToInt16(result.Substring(9, 2));
            var minute = Convert.ToInt16(result.Substring(11, 2));

            DateTime dt;
            // Years from 0 to 1499 are read as Persian solar dates, and years below 1400 are
            // shifted up. For example, a year field of 3 becomes 1403, while 1402 stays 1402; a
            // year of 2024 is read as Gregorian.
            if (year < 1500 && year >= 0)
            {
                if (year < 1400)
                {
                    year += 1400;
                }
                dt = new PersianCalendar().ToDateTime(year, month, day, hour, minute, 0, 0);
                DateType = DateType.Solar;
            }
            else
            {
                dt = new DateTime(year, month, day, hour, minute, 0);
                DateType = DateType.Christian;
            }

            // These fields record the last successful read and when it happened, for use elsewhere
            // in the class.
            _lastReadDateTime = dt;
            _isDateTimeRead = true;
            _lastReadDateTimeTickCount = Environment.TickCount;
            return dt;
        }

        /// <summary>
        /// On the text protocol the clock must first answer "G" with "!". The time is then sent as
        /// "T" plus yyyyMMdd, a weekday digit and HHmm.
        /// </summary>
        public override void SetDateTime(DateTime dateTime)
        {
            if (IsHdlcProtocol())
            {
                HdlcSetDateTime(dateTime);
                return;
            }
            if (!_connection.SendCommandAndCheckResult("G", "!"))
            {
                throw new HardwareException("Clock is not ready");
            }

            // The weekday digit runs from 1 for Sunday to 7 for Saturday, so a Wednesday at 14:05
            // contributes "4" followed by "1405". The date uses en-US formatting so a regional
            // calendar cannot change the digits.
            var ret = _connection.SendCommandAndGetResult(string.Concat("T", dateTime.ToString("yyyyMMdd",
                                                                                               new CultureInfo("en-us")), (int)dateTime.DayOfWeek + 1,
                                                                          dateTime.ToString("HHmm")), "G");

            if (ret.IndexOf('G') == -1)
            {
                throw new HardwareException("Set date and time failed");
            }
        }

        /// <summary>
        /// On the text protocol, "AFV?" returns the version string as the payload extracted by
        /// Protocol.
        /// </summary>
        public override string GetFirmwareVersion()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetFirmwareVersion();
            }

            var firmwareVersion = _connection.SendCommandAndGetResult("AFV?", "\r");
            return Protocol.GetPacketData(firmwareVersion);
        }

        /// <summary>
        /// The order matters: IsFreeScan is cleared before ApplySettings, so the applied settings
        /// include it. The method assumes Sensor is not null.
        /// </summary>
        public void PrepareSensor()
        {
            Sensor.Restart();
            Sensor.Prepare();
            Sensor.IsFreeScan = false;
            Sensor.ApplySettings();
        }

        /// <summary>
        /// On HDLC this reads the device-info model field, which also refreshes the other cached
        /// _hdlcDev* fields.
        /// </summary>
        public override string GetModel()
        {
            if (IsHdlcProtocol())
            {
                return HdlcGetModel();
            }

            var model = _connection.SendCommandAndGetResult("X", "\r");
            if (!string.IsNullOrEmpty(model))
            {
                // A reply starting with 0x01 loses 3 leading and 2 trailing characters, so a
                // 12-character framed reply yields 7. Any other reply loses only its final
                // character.
                model = model[0] == 0x01 ? model.Substring(3, model.Length - 5) : model.Substring(0, model.Length - 1);
            }
            return model;
        }
    }
}
