/*
 * Drives an HDLC clock and its fingerprint sensor over the shared _connection. It switches PC
 * control on or off, writes, reads and deletes person records, lists users, moves fingerprint
 * templates in 96-byte chunks, reads and writes Wi-Fi parameters, and streams firmware in numbered
 * packets. Most public methods first check IsHdlcProtocol and raise
 * HardwareException(NotSupported) when it is false; some raise it inside their own try and return
 * a failure value instead. The usual sequence is to connect when needed, often clear the input
 * buffer, then send a command whose first byte is a Lan.FuncConst function code. Replies come back
 * through SendCommandAndGetHdlcResult or GetHdlcPacket and are checked by length before Hdlc
 * helpers decode them. Person records built by CreatePersonCommandStShine use the same field
 * offsets that GetUserInfoStShine reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace TorleTor
{
    public partial class Clock : Device
    {
        #region Set Clock To Pc Control
        /// <summary>
        /// Set clock to PC control mode; clock only signing without internet
        /// </summary>
        /// <param name="gotoPcFpm">clock go to pc control mode</param>
        /// <param name="changeFreeScanMode">set sensor mode to free scan mode</param>
        /// <param name="forceFreeScanOn">do change free scan mode whatever the sensor was in free scan or not</param>
        public bool WaitForPcControlStShine(bool gotoPcFpm, bool changeFreeScanMode, bool forceFreeScanOn)
        {
            // Returns true only when the clock answers the two-byte wait-for-PC-control command
            // with a single Success byte. With gotoPcFpm false, the sensor is first put back into
            // free scan and then the clock is released. With gotoPcFpm true and changeFreeScanMode
            // set, the sensor's free scan is switched off only after the clock has accepted
            // control.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // Byte 0 is the function code and byte 1 is the requested control mode, either
            // CONTROLBY_PC or CONTROLBY_OFF.
            var command = new byte[2];
            command[0] = (byte)Lan.FuncConst.LFC_WAIT_FOR_PC_CONTROL;
            byte[] receivedData;
            if (gotoPcFpm)
                command[1] = (byte)Lan.ControlBy.CONTROLBY_PC;
            else
            {
                command[1] = (byte)Lan.ControlBy.CONTROLBY_OFF;
                try
                {
                    // StEliteClock instances skip the sensor step entirely. SensorSuprema gets
                    // free scan switched on, ZkSensor and SensorSilkId are enabled instead, and
                    // any other sensor type is left untouched.
                    if (this is StEliteClock == false && !gotoPcFpm && changeFreeScanMode)
                    {
                        if (Sensor is SensorSuprema)
                        {
                            Sensor.SetFreeScanState(true);
                        }
                        else if (Sensor is ZkSensor)
                        {
                            Sensor.Enable();
                        }
                        else if (Sensor is SensorSilkId)
                        {
                            Sensor.Enable();
                        }
                    }
                }
                catch (Exception)
                {
                    // If the first attempt throws, the same sensor call is retried up to
                    // RetryCount times, and the loop ends on the first call that returns without
                    // throwing. Errors in each retry are swallowed, so the clock command is still
                    // sent even when every sensor attempt fails. For other sensor types the loop
                    // runs and does nothing.
                    for (var i = 0; i < RetryCount; i++)
                    {
                        try
                        {
                            if (Sensor is SensorSuprema)
                            {
                                forceFreeScanOn = Sensor.SetFreeScanState(true);
                                break;
                            }
                            if (Sensor is ZkSensor)
                            {
                                Sensor.Enable();
                                break;
                            }
                            if (Sensor is SensorSilkId)
                            {
                                Sensor.Enable();
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }
            // The connection is opened only when it is not already connected; an open connection
            // is reused as it is.
            if (!_connection.Connected)
                _connection.Connect();
            // For a FugeSensor clock whose read timeout exceeds 1000 ms, the socket timeout is cut
            // for the duration of ClearInputBuffer only: 500 ms on a serial socket, 1000 ms on a
            // TCP socket. Any error from the clear is swallowed, so the saved timeout is put back
            // before the command is sent.
            if (Sensor is FugeSensor && _connection.ReadTimeout > 1000)
            {
                // The value read from _connection is only a starting point; it is replaced by the
                // socket's own timeout before that timeout is changed.
                var oldReadTimeOut = _connection.ReadTimeout;
                if (Connection is SerialConnection)
                {
                    oldReadTimeOut = (Connection as SerialConnection).Socket.ReadTimeout;
                    (Connection as SerialConnection).Socket.ReadTimeout = 500;
                }
                else
                {
                    oldReadTimeOut = (Connection as TCPIPConnection).Socket.ReceiveTimeout;
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = 1000;
                }
                try
                {
                    _connection.ClearInputBuffer();
                }
                catch
                {
                    // ignored
                }
                if (Connection is SerialConnection)
                {
                    (Connection as SerialConnection).Socket.ReadTimeout = oldReadTimeOut;
                }
                else
                {
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = oldReadTimeOut;
                }
            }
            else
                _connection.ClearInputBuffer();

            // The reply must be exactly one status byte. A null, empty or longer reply raises
            // InvalidRecordException out of this method, because no catch surrounds this part.
            receivedData = _connection.SendCommandAndGetHdlcResult(command);

            if (receivedData == null || receivedData.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (receivedData.Length != 1)
                throw new InvalidRecordException(receivedData.ToString());
            // The one-second pause follows every one-byte reply, whatever the status, and comes
            // before the sensor is touched.
            System.Threading.Thread.Sleep(1000);
            var returnCommand = Hdlc.GetResultType(receivedData);
            // Free scan is switched off only after the clock confirms PC control, so a refused
            // command leaves the sensor as it was.
            if (gotoPcFpm && returnCommand == HdlcResults.Success && changeFreeScanMode)
            {
                // A sensor on a serial link is disconnected and reconnected before being
                // reconfigured, followed by a 200 ms pause; sensors on other links keep their
                // connection.
                if (Sensor.Connection is SerialConnection)
                {
                    Sensor.Disconnect();
                    Sensor.Connect();
                }
                System.Threading.Thread.Sleep(200);
                // SensorSuprema has free scan switched off, and ZkSensor and SensorSilkId are
                // disabled, which mirrors the release branch above.
                if (Sensor is SensorSuprema)
                {
                    Sensor.SetFreeScanState(false);
                }
                else if (Sensor is ZkSensor)
                {
                    Sensor.Disable();
                }
                else if (Sensor is SensorSilkId)
                {
                    Sensor.Disable();
                }
            }
            return (returnCommand == HdlcResults.Success);
        }

        /// <summary>
        /// Set clock to PC control mode; clock only signing without internet
        /// </summary>
        public void WaitForPcControlStShineWithoutOpenSession()
        {
            // Unlike WaitForPcControlStShine, this runs the sensor step first and always tries to
            // re-enable free scan, except on StEliteClock. A SocketException with TimedOut,
            // ConnectionRefused, AddressNotAvailable or HostNotFound ends the method here, with
            // nothing sent to the clock. Any other failure is ignored and the clock command still
            // goes out.
            try
            {
                if (this is StEliteClock == false)
                {
                    if (Sensor is SensorSuprema)
                    {
                        Sensor.SetFreeScanState(true);
                    }
                    else if (Sensor is ZkSensor)
                    {
                        Sensor.Enable();
                    }
                    else if (Sensor is SensorSilkId)
                    {
                        Sensor.Enable();
                    }
                }
            }
            catch (SocketException se)
            {
                if (se.SocketErrorCode == SocketError.TimedOut ||
                    se.SocketErrorCode == SocketError.ConnectionRefused ||
                    se.SocketErrorCode == SocketError.AddressNotAvailable ||
                    se.SocketErrorCode == SocketError.HostNotFound)
                {
                    return;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Because the HDLC check comes after the sensor step, a non-HDLC clock still has its
            // sensor touched before the NotSupported exception.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // The whole 11-byte frame is built by hand and bounded by 0x7E at both ends. It holds
            // the packet type, the direction, fixed bytes at indexes 3 to 5, the
            // wait-for-PC-control function at index 6 and a zero at index 7. Every byte is a
            // constant or an enum value; nothing is computed at run time.
            var command = new byte[11];
            command[0] = (byte)0x7E;
            command[1] = (byte)Lan.PacketType.Command;
            command[2] = (byte)Lan.PacketDirection.ToTerminal;
            command[3] = 0;
            command[4] = 2;
            command[5] = 0;
            command[6] = (byte)Lan.FuncConst.LFC_WAIT_FOR_PC_CONTROL;
            command[7] = 0;
            command[8] = 0x36;
            command[9] = 0xc9;
            command[10] = (byte)0x7E;
            // A serial connection is closed with Disconnect(true) and reopened before the frame is
            // sent; a TCP connection is not.
            if (_connection is SerialConnection)
            {
                _connection.Disconnect(true);
                _connection.Connect();
            }
            if (!_connection.Connected)
                _connection.Connect();
            // The same temporary timeout cut around ClearInputBuffer as in
            // WaitForPcControlStShine, with the old timeout restored afterwards.
            if (Sensor is FugeSensor && _connection.ReadTimeout > 1000)
            {
                var oldReadTimeOut = _connection.ReadTimeout;
                if (Connection is SerialConnection)
                {
                    oldReadTimeOut = (Connection as SerialConnection).Socket.ReadTimeout;
                    (Connection as SerialConnection).Socket.ReadTimeout = 500;
                }
                else
                {
                    oldReadTimeOut = (Connection as TCPIPConnection).Socket.ReceiveTimeout;
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = 1000;
                }
                try
                {
                    _connection.ClearInputBuffer();
                }
                catch
                {
                    // ignored
                }
                if (Connection is SerialConnection)
                {
                    (Connection as SerialConnection).Socket.ReadTimeout = oldReadTimeOut;
                }
                else
                {
                    (Connection as TCPIPConnection).Socket.ReceiveTimeout = oldReadTimeOut;
                }
            }
            else
                _connection.ClearInputBuffer();
            // SendData writes the raw frame exactly as built, and GetHdlcPacket then reads one
            // packet back into receivedData.
            _connection.SendData(command);
            _connection.GetHdlcPacket(out var receivedData);

            // A null or empty reply triggers exactly one resend. The second reply is not checked,
            // and no success or failure is reported to the caller.
            if (receivedData == null || receivedData.Length == 0)
            {
                _connection.SendData(command);
                _connection.GetHdlcPacket(out receivedData);
            }

            // The method ends with a one-second pause whenever it gets this far.
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Add Full Person Item To Briraria Clock
        /// </summary>
        /// <param name="section">Section</param>
        /// <param name="employee">Employee</param>
        /// <param name="moveEmployeeImage"></param>
        /// <param name="moveFingerprintImage"></param>
        /// <returns></returns>
        public HdlcFullPersonItemResults AddFullPersonItemStShine(SectionRecord section, EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
            // Sends one LFC_ADD_PERSON command built from the employee and maps the single status
            // byte through GetHdlcFullPersonItemResultType. The NotSupported check sits outside
            // the try and still throws. Any later failure becomes HdlcFullPersonItemResults.Error,
            // including a null CardId that breaks command building.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            try
            {
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer();
                // MaxPacketSize is raised to int.MaxValue on whichever connection type is in use
                // and is left at that value after the method returns.
                if (_connection is TCPIPConnection)
                    (_connection as TCPIPConnection).MaxPacketSize = int.MaxValue;
                else
                    (_connection as SerialConnection).MaxPacketSize = int.MaxValue;
                var command = CreatePersonCommandStShine(employee);

                var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                if (receivedData == null || receivedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (receivedData.Length != 1)
                    throw new InvalidRecordException(receivedData.ToString());
                return Hdlc.GetHdlcFullPersonItemResultType(receivedData);
            }
            catch
            {
                return HdlcFullPersonItemResults.Error;
            }
        }

        /// <summary>
        /// Create Person Command
        /// </summary>
        /// <param name="employee"></param>
        /// <returns></returns>
        private byte[] CreatePersonCommandStShine(EmployeeRecord employee)
        {
            #region Create Person

            // Builds fixed-width fields: the id is 5 bytes at offset 0, the card 10 at 5, the
            // first name 40 at 15 and the last name 60 at 55. Then come 0x02 at 115, four zeros at
            // 116, a zero at 120, one byte each for GetIoImage, Manager, IsIoAllowed and
            // IsRelayAllowed at 121 to 124, and a 7-byte password at 125. That makes a 132-byte
            // record and a 133-byte command. BitConverter gives the id in machine byte order, and
            // only the first five bytes are kept.
            var employeeId = BitConverter.GetBytes(employee.EmployeeId);
            employeeId = SetStShinePacket(employeeId, 5);

            // The card id is ASCII, cut or zero-padded to 10 bytes; for example "12345" becomes
            // those five bytes plus five zeros. A null CardId makes Encoding.ASCII.GetBytes throw.
            var cardId = Encoding.ASCII.GetBytes(employee.CardId);
            cardId = SetStShinePacket(cardId, 10);

            // Names are UTF-8, and a null name is taken as empty. Cutting counts bytes, not
            // characters, so a name longer than its field can end partway through a multi-byte
            // character.
            var firstName = Encoding.UTF8.GetBytes(employee.FirstName ?? "");
            firstName = SetStShinePacket(firstName, 40);

            var lastName = Encoding.UTF8.GetBytes(employee.LastName ?? "");
            lastName = SetStShinePacket(lastName, 60);

            // These four zero bytes, like the literal 0x02 and 0x00 around them, are written as
            // constants; GetUserInfoStShine does not read these positions back.
            var employees = new byte[4];

            var getIoImage = BitConverter.GetBytes(employee.GetIoImage);
            var manager = BitConverter.GetBytes(employee.Manager);
            var ioAllowStatus = BitConverter.GetBytes(employee.IsIoAllowed);
            var relayAllowStatus = BitConverter.GetBytes(employee.IsRelayAllowed);

            // A null or empty password becomes five zero bytes. The password is fitted to 5 bytes,
            // then Array.Resize appends two more zeros to reach 7.
            var managerPassword = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
            managerPassword = SetStShinePacket(managerPassword, 5);
            Array.Resize(ref managerPassword, 7);

            #endregion

            var employeeRecord = new List<byte>();
            employeeRecord.AddRange(employeeId);
            employeeRecord.AddRange(cardId);
            employeeRecord.AddRange(firstName);
            employeeRecord.AddRange(lastName);
            employeeRecord.Add(0x02);
            employeeRecord.AddRange(employees);
            employeeRecord.Add(0x00);
            employeeRecord.AddRange(getIoImage);
            employeeRecord.AddRange(manager);
            employeeRecord.AddRange(ioAllowStatus);
            employeeRecord.AddRange(relayAllowStatus);
            employeeRecord.AddRange(managerPassword);
            // The function code is placed first, so the record starts at index 1 of the command.
            var command = new byte[employeeRecord.Count + 1];
            command[0] = (byte)Lan.FuncConst.LFC_ADD_PERSON;
            Array.Copy(employeeRecord.ToArray(), 0, command, 1, employeeRecord.Count);

            return command;
        }

        /// <summary>
        /// Returns exactly packetSize bytes. A longer source keeps only its leading bytes, and a
        /// shorter one is copied into a zeroed array of that size. A source of exactly the right
        /// size is returned as the same array, not a copy. For example, a 3-byte source with
        /// packetSize 10 yields those 3 bytes and 7 zeros, and a 12-byte source yields its first 10
        /// bytes.
        /// </summary>
        private byte[] SetStShinePacket(byte[] sourcePacket, int packetSize)
        {
            var result = new byte[packetSize];

            if (sourcePacket.Length > packetSize)
            {
                Array.Copy(sourcePacket, 0, result, 0, packetSize);  
            }
            else if (sourcePacket.Length < packetSize)
            {
                Array.Copy(sourcePacket, 0, result, 0, sourcePacket.Length);
                for (var i = sourcePacket.Length; i < packetSize; i++)
                {
                    result[i] = 0;
                }
            }
            else
            {
                result = sourcePacket;
            }
            return result;
        }

        /// <summary>
        /// Get the specified user
        /// </summary>
        /// <param name="employeeId">The user ID</param>
        /// <param name="employeeRecord">Return employee record</param>
        public bool GetUserInfoStShine(long employeeId, out EmployeeRecord employeeRecord)
        {
            // Asks for one person by a 5-byte id and decodes a 125-byte reply, using the offsets
            // CreatePersonCommandStShine writes minus the trailing 7 password bytes. A one-byte
            // reply is a bare status: the method returns whether it was Success, but
            // employeeRecord stays a fresh, unfilled EmployeeRecord. Any other length or decoding
            // failure sets employeeRecord to null and returns false.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            employeeRecord = new EmployeeRecord();
            // Hdlc.Int64ToBytes supplies the id bytes, and the first five are copied in after the
            // function code.
            var uid = Hdlc.Int64ToBytes(employeeId);
            var command = new byte[6];
            try
            {
                command[0] = (byte)Lan.FuncConst.LFC_GET_PERSON;
                Array.Copy(uid, 0, command, 1, 5);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer();

                var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                if (receivedData == null || receivedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (receivedData.Length == 1)
                    return (Hdlc.GetResultType(receivedData) == HdlcResults.Success);
                if (receivedData.Length != 125)
                    throw new InvalidRecordException(receivedData.ToString());
                
                employeeRecord.EmployeeId = Hdlc.BytesToInt64(receivedData, 0,
                    5);
                try
                {
                    // The card field is cut at its first zero byte. If IndexOf finds the zero at
                    // position p, nullPosition is 10 - p and the string keeps 10 - nullPosition =
                    // p characters. With no zero, IndexOf gives -1, nullPosition becomes 11 and is
                    // reset to 0, so all 10 bytes are kept. For example, "4711" followed by six
                    // zeros gives p = 4 and the string "4711".
                    var cardIdBuffer = new byte[10];
                    Array.Copy(receivedData, 5, cardIdBuffer, 0, 10);
                    var nullPosition = 10 - Array.IndexOf(cardIdBuffer, (byte)0);
                    if (nullPosition > 10)
                        nullPosition = 0;
                    employeeRecord.CardId = Encoding.ASCII.GetString(cardIdBuffer, 0, 10 - nullPosition);
                    // An empty card becomes "0". The round trip through Convert.ToInt64 strips
                    // leading zeros, so "00123" is stored as "123". A card that is not a whole
                    // number, or is too large for long, lands in the catch and becomes "0".
                    if (employeeRecord.CardId == null || string.Compare(employeeRecord.CardId, string.Empty) == 0)
                        employeeRecord.CardId = "0";
                    var card = Convert.ToInt64(employeeRecord.CardId);
                    employeeRecord.CardId = card.ToString();
                }
                catch (Exception)
                {
                    employeeRecord.CardId = "0";
                }
                // Reading 40 bytes at offset 15 and 60 bytes at offset 55 mirrors the layout in
                // CreatePersonCommandStShine. If a name fills its field with no zero byte, IndexOf
                // returns -1 and the whole decoded field is kept.
                employeeRecord.FirstName = Encoding.UTF8.GetString(receivedData, 15, 40);
                var index = employeeRecord.FirstName.IndexOf('\0');
                employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, index < 0 ? employeeRecord.FirstName.Length : index);
                employeeRecord.LastName = Encoding.UTF8.GetString(receivedData, 55, 60);
                index = employeeRecord.LastName.IndexOf('\0');
                employeeRecord.LastName = employeeRecord.LastName.Substring(0, index < 0 ? employeeRecord.LastName.Length : index);
                // SectionId is not carried in the reply and is set to 0 here.
                employeeRecord.SectionId = 0;
                // Each flag is true for any non-zero byte, not just for 1.
                employeeRecord.GetIoImage = (receivedData[121] != 0);
                employeeRecord.Manager = (receivedData[122] != 0);
                employeeRecord.IsIoAllowed = (receivedData[123] != 0);
                employeeRecord.IsRelayAllowed = (receivedData[124] != 0);
                
                return true;
            }
            catch (Exception)
            {
                employeeRecord = null;
                return false;
            }
        }

        /// <summary>
        /// Add or Update a new User
        /// </summary>
        public HdlcResults AddUpdateUserStShine(EmployeeRecord emRecord)
        {
            // Sends the same LFC_ADD_PERSON command as AddFullPersonItemStShine, but leaves
            // MaxPacketSize alone and returns the plain HdlcResults status. The command is built
            // before connecting, so a record that cannot be encoded, such as one with a null
            // CardId, returns Error without any traffic.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            try
            {
                var command = CreatePersonCommandStShine(emRecord);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer();

                var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                if (receivedData == null || receivedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (receivedData.Length != 1)
                    throw new InvalidRecordException(receivedData.ToString());
                return Hdlc.GetResultType(receivedData);
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// get stShine briraria clock users count, templates count and packet count
        /// </summary>
        /// <param name="usersCount"></param>
        /// <param name="templatesCount"></param>
        /// <param name="packetCount"></param>
        /// <returns></returns>
        public HdlcResults GetCountOfUsersAndTemplatesStShine(out int usersCount, out int templatesCount, out int packetCount)
        {
            // The out values are zeroed first, so they hold 0 on every failure path.
            usersCount = 0;
            templatesCount = 0;
            packetCount = 0;

            try
            {
                // Here the NotSupported exception is raised inside the try and caught below, so a
                // non-HDLC clock yields Error rather than an exception.
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }

                if (!_connection.Connected)
                    _connection.Connect();

                var command = new byte[1];
                command[0] = (byte)Lan.FuncConst.LFC_TMPLCNT;

                // SendCommand only transmits the request; the reply is polled separately below.
                _connection.SendCommand(command);

                // Up to 40 reads are tried, with a one-second sleep after each failed read, so a
                // silent clock keeps the caller waiting roughly 40 seconds plus the read times.
                var maxRetry = 40;

                for (var retry = 0; retry < maxRetry; retry++)
                {
                    try
                    {
                        var packet = _connection.GetHdlcPacket(out var receivedData);

                        if (receivedData == null || receivedData.Length == 0)
                            throw new InvalidRecordException(string.Empty);
                        // A well-formed answer has 5 data bytes: template count in bytes 0 and 1,
                        // user count in bytes 2 and 3, and packet count in byte 4, each decoded by
                        // Hdlc.BytesToInt32. A packet with any other data length ends the method
                        // with Error at once, without retrying.
                        var data = packet.GetData();
                        if (data.Length == 5)
                        {
                            templatesCount = Hdlc.BytesToInt32(data, 0,2);
                            usersCount = Hdlc.BytesToInt32(data, 2,2);
                            packetCount = Hdlc.BytesToInt32(data, 4,1);
                            return HdlcResults.Success;
                        }
                        return HdlcResults.Error;
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
            return HdlcResults.Error;
        }

        /// <summary>
        /// get stShine briraria clock users list
        /// </summary>
        /// <param name="userIdList"></param>
        /// <param name="packetCount"></param>
        /// <returns></returns>
        public bool GetUserListAndUserTemplateCountStShine(out Dictionary<long, int> userIdList, int packetCount)
        {
            // The dictionary is created before anything can fail, so on a false return the caller
            // still gets the entries added before the failure.
            userIdList = new Dictionary<long, int>();

            try
            {
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }

                if (!_connection.Connected)
                    _connection.Connect();

                //first packet with index 0
                for (var packetId = 0; packetId < packetCount; packetId++)
                {
                    // Sends one request per packet index from 0 to packetCount - 1, normally using
                    // the packetCount from GetCountOfUsersAndTemplatesStShine. Only the first byte
                    // of Hdlc.Int32ToBytes is sent as the index. A packetCount of 0 or less sends
                    // nothing and returns true with an empty dictionary.
                    var command = new byte[2];
                    command[0] = (byte)Lan.FuncConst.LFC_USERLIST;
                    command[1] = Hdlc.Int32ToBytes(packetId)[0];

                    var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                    if (receivedData == null || receivedData.Length == 0) throw new InvalidRecordException(string.Empty);

                    // Replies are read as 5-byte entries: a 4-byte user id followed by a 1-byte
                    // finger count. A 15-byte reply therefore adds three users. A reply whose
                    // length is not a multiple of 5 is skipped without error.
                    if (receivedData.Length % 5 == 0)
                    {
                        for (var i = 0; i <= receivedData.Length - 5; i += 5)
                        {
                            var employee = new byte[5];
                            Array.Copy(receivedData, i, employee, 0, 5);

                            var userId = Hdlc.BytesToInt64(employee,0,4);
                            var fingersCount = Hdlc.BytesToInt32(employee,4,1);

                            // Dictionary.Add throws on a user id that is already present, which
                            // ends the whole listing with false.
                            userIdList.Add(userId, fingersCount);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// get a stShine briraria fingerprint template
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="fingerIndex"></param>
        /// <returns></returns>
        public byte[] GetTemplateStShine(long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }

                if (!_connection.Connected)
                    _connection.Connect();

                // A template is 384 bytes, fetched in four 96-byte chunks. The command carries the
                // function code, four id bytes at 1 to 4, the finger index byte at 5 and the chunk
                // number 0 to 3 at byte 6. Only byte 6 changes between requests.
                var template = new byte[384];
                var uid = Hdlc.Int64ToBytes(userId);

                var command = new byte[7];
                command[0] = (byte)Lan.FuncConst.LFC_GETFP;
                // Template commands carry four id bytes, one fewer than the person commands in
                // this class use.
                Array.Copy(uid, 0, command, 1, 4);
                command[5] = Hdlc.Int32ToBytes(fingerIndex)[0];

                var start = 0;
                for (var i = 0; i < 4; i++)
                {
                    command[6] = Hdlc.Int32ToBytes(i)[0];
                    var receivedData = _connection.SendCommandAndGetHdlcResult(command);
                    // Every chunk must be exactly 96 bytes. Any other size, or a missing reply,
                    // discards the partial template and returns null.
                    if (receivedData == null || receivedData.Length != 96)
                        throw new InvalidRecordException(string.Empty);
                    // start advances through 0, 96, 192 and 288, so the chunks land in order and
                    // fill all 384 bytes.
                    Array.Copy(receivedData, 0, template, start, 96);
                    start += 96;
                }
                return template;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// add a new fingerprint to the stShine briraria clock
        /// </summary>
        /// <param name="template"></param>
        /// <param name="userId"></param>
        /// <param name="fingerIndex"></param>
        /// <returns></returns>
        public virtual HdlcResults EnrollUserByTemplateStShine(byte[] template, long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }

                if (!_connection.Connected)
                    _connection.Connect();

                var uid = Hdlc.Int64ToBytes(userId);
                var returnType = HdlcResults.Error;

                // Each of the four frames is 103 bytes: a 7-byte header laid out like
                // GetTemplateStShine's request, followed by one 96-byte slice of the template. The
                // template must therefore hold at least 384 bytes; a shorter one makes Array.Copy
                // throw and the method return Error.
                var command = new byte[103];
                command[0] = (byte)Lan.FuncConst.LFC_SETFP;
                Array.Copy(uid, 0, command, 1, 4);
                command[5] = Hdlc.Int32ToBytes(fingerIndex)[0];
                var start = 0;
                for (var i = 0; i < 4; i++)
                {
                    command[6] = Hdlc.Int32ToBytes(i)[0];
                    Array.Copy(template, start, command, 7, 96);
                    var receivedData = _connection.SendCommandAndGetHdlcResult(command);
                    // Each chunk must get a single Success byte before the next is sent. The first
                    // failure returns Error, and this method does not withdraw chunks that were
                    // already accepted.
                    if (receivedData == null || receivedData.Length != 1)
                        throw new InvalidRecordException(string.Empty);
                    returnType = Hdlc.GetResultType(receivedData);
                    if (returnType != HdlcResults.Success)
                        throw new InvalidRecordException(string.Empty);
                    start += 96;
                }
                // Reaching this line means all four chunks returned Success, so the value here is
                // Success.
                return returnType;
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// delete a stShine briraria clock user
        /// </summary>
        /// <param name="employeeId"></param>
        /// <returns></returns>
        public bool DeleteUserStShine(long employeeId)
        {
            // Removes a person using the same 5-byte id layout as GetUserInfoStShine. Returns true
            // only for a single Success byte; an empty, longer or failed reply gives false, while
            // a non-HDLC clock still throws.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            var uid = Hdlc.Int64ToBytes(employeeId);
            var command = new byte[6];
            try
            {
                command[0] = (byte)Lan.FuncConst.LFC_DELPERSON;
                Array.Copy(uid, 0, command, 1, 5);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer();

                var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                if (receivedData == null || receivedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (receivedData.Length != 1)
                    throw new InvalidRecordException(receivedData.ToString());
                return (Hdlc.GetResultType(receivedData) == HdlcResults.Success);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// delete all fingerprint of stShine briraria clock user
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool DeleteUserAllTemplatesStShine(long userId)
        {
            // Uses the 4-byte id layout of the template commands. Every failure, including the
            // NotSupported check, ends in the final return false.
            try
            {
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }

                if (!_connection.Connected)
                    _connection.Connect();

                var command = new byte[5];
                var uid = Hdlc.Int64ToBytes(userId);

                command[0] = (byte)Lan.FuncConst.LFC_DELFP;
                Array.Copy(uid, 0, command, 1, 4);
                var receivedData = _connection.SendCommandAndGetHdlcResult(command);

                if (receivedData == null || receivedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (receivedData.Length != 1)
                    throw new InvalidRecordException(receivedData.ToString());
                if (Hdlc.GetResultType(receivedData) == HdlcResults.Success)
                    return true;
            }
            catch (Exception)
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// enroll by scanning stShine briraria clock
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public virtual bool EnrollByScanStShine(long userId)
        {
            // Starts an enrollment scan with a 4-byte id, then waits for the clock's verdict
            // instead of expecting an immediate reply.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            var uid = Hdlc.Int64ToBytes(userId);
            var command = new byte[5];
            command[0] = (byte)Lan.FuncConst.LFC_SCAN;
            Array.Copy(uid, 0, command, 1, 4);

            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer();
            // When SendCommand reports failure, no reply is awaited and the method returns false.
            if (_connection.SendCommand(command))
            {
                // Up to 20 packets are read, 100 ms apart, and the first packet carrying exactly
                // one byte decides the result. Other reads or packets are ignored. When no such
                // packet arrives, the method returns false.
                for (var i = 0; i < 20; i++)
                {
                    try
                    {
                        var receivedData = _connection.GetHdlcPacket(out _).GetData();
                        if (receivedData == null || receivedData.Length == 0)
                            throw new InvalidRecordException(string.Empty);
                        if (receivedData.Length != 1)
                            throw new InvalidRecordException(receivedData.ToString());
                        return (Hdlc.GetResultType(receivedData) == HdlcResults.Success);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            return false;
        }

        /// <summary>
        /// turn off and on of ZK sensor in stShine 
        /// </summary>
        public void TurnOffAndOnStShineZkSensor()
        {
            // Sends the sensor-control function with 0x00 and then with 0x01. Neither reply is
            // inspected, and unlike most methods here it does not call Connect first.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            var command = new byte[2];
            command[0] = (byte)Lan.FuncConst.LFC_SENSOR_CONTROL;
            command[1] = (byte)0x00;
            _connection.SendCommandAndGetHdlcResult(command);
            command[1] = (byte)0x01;
            _connection.SendCommandAndGetHdlcResult(command);
        }

        public bool EraseAllRecords(int password)
        {
            // The password must equal the fixed value compared below. Any other value raises
            // HardwareException(InvalidPassword) before the connection is touched.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            if (password != -1683825772)
            {
                throw new HardwareException(InvalidPassword);
            }

            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer();

            var command = new byte[1];
            command[0] = (byte)Lan.FuncConst.LFC_ERASE_ALL_RECORDS;

            // Unlike the person commands, the reply is not required to be one byte long; any
            // non-empty reply is passed to Hdlc.GetResultType.
            var receivedData = _connection.SendCommandAndGetHdlcResult(command);

            if (receivedData == null || receivedData.Length == 0)
                throw new InvalidRecordException(string.Empty);

            return Hdlc.GetResultType(receivedData) == HdlcResults.Success;
        }



        public bool GetWifiActivity()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The parameter must come back as exactly one byte: 0x00 means inactive and 0x01 means
            // active. A null reply, a longer reply or any other byte value raises
            // HardwareException with a matching message.
            var result = ReadHdlcParameter(HdlcParameters.WifiActivity);
            if (result == null)
            {
                throw new HardwareException("No Response From Clock");
            }
            if (result.Length != 1)
            {
                throw new HardwareException("Unknown Clock Command");
            }
            switch (result[0])
            {
                case 0x00:
                    return false;

                case 0x01:
                    return true;

                default:
                    throw new HardwareException("Unknown Clock State");
            }
        }

        public string GetWifiSsidName()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The stored name is a zero-terminated string of 1 to 30 bytes, terminator included.
            // The terminator is checked, stripped by Array.Resize, and the rest is decoded with
            // Encoding.Default. For example, a 5-byte reply of four ASCII letters and a zero
            // yields a four-character name.
            var result = ReadHdlcParameter(HdlcParameters.WifiSsidName);
            if (result.Length == 0 || result.Length > 30)
            {
                throw new InvalidDataInRecordException("Length of data is invalid : " + result.Length);
            }
            if (result[result.Length - 1] != 0x00)
            {
                throw new InvalidDataInRecordException("");
            }
            Array.Resize(ref result, result.Length - 1);
            return Encoding.Default.GetString(result);
        }

        public string GetWifiSsidPassword()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // Uses the same zero-terminated format as the SSID name, but allows up to 33 bytes
            // including the terminator.
            var result = ReadHdlcParameter(HdlcParameters.WifiSsidPassword);
            if (result.Length == 0 || result.Length > 33)
            {
                throw new InvalidDataInRecordException("Length of data is invalid : " + result.Length);
            }
            if (result[result.Length - 1] != 0x00)
            {
                throw new InvalidDataInRecordException("");
            }
            Array.Resize(ref result, result.Length - 1);
            return Encoding.Default.GetString(result);
        }

        public string GetWifiMacAddress()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            var result = ReadHdlcParameter(HdlcParameters.WifiMacAddress);

            // The reply must be 12 bytes. Each byte becomes two uppercase hex digits, with PadLeft
            // supplying the leading zero, and the pairs are joined by hyphens. Bytes 0x0A and 0xFF
            // start the string "0A-FF-", and the full result is 35 characters long.
            if (result.Length != 12)
            {
                throw new InvalidRecordException("Data Length is invalid");
            }
            var value = result[0].ToString("X").PadLeft(2, '0') + "-";
            value += result[1].ToString("X").PadLeft(2, '0') + "-";
            value += result[2].ToString("X").PadLeft(2, '0') + "-";
            value += result[3].ToString("X").PadLeft(2, '0') + "-";
            value += result[4].ToString("X").PadLeft(2, '0') + "-";
            value += result[5].ToString("X").PadLeft(2, '0') + "-";
            value += result[6].ToString("X").PadLeft(2, '0') + "-";
            value += result[7].ToString("X").PadLeft(2, '0') + "-";
            value += result[8].ToString("X").PadLeft(2, '0') + "-";
            value += result[9].ToString("X").PadLeft(2, '0') + "-";
            value += result[10].ToString("X").PadLeft(2, '0') + "-";
            value += result[11].ToString("X").PadLeft(2, '0');
            return value;
        }

        public bool SetWifiActivity(bool active)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // Writes a single byte, 0x01 for active and 0x00 otherwise, which are the two values
            // GetWifiActivity accepts.
            return WriteHdlcParameter(HdlcParameters.WifiActivity, new byte[] { (byte)(active ? 0x01 : 0x00) });
        }

        public bool SetWifiSsidName(string ssidName)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // Null or empty names are rejected before any conversion.
            if (string.IsNullOrEmpty(ssidName))
            {
                throw new InvalidDataException("Length of SSID name is zero");
            }
            // The limit applies to the bytes Hdlc.StringToBytes produces, not to the character
            // count.
            var command = Hdlc.StringToBytes(ssidName);
            if (command.Length > 30)
            {
                throw new InvalidDataException("Max Length of SSID name is 30 characters");
            }
            return WriteHdlcParameter(HdlcParameters.WifiSsidName, command);
        }

        public bool SetWifiSsidPassword(string ssidPassword)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (string.IsNullOrEmpty(ssidPassword))
            {
                throw new InvalidDataException("Length of SSID password is zero");
            }
            // Accepts up to 33 bytes from Hdlc.StringToBytes, matching the 33-byte bound that
            // GetWifiSsidPassword reads.
            var command = Hdlc.StringToBytes(ssidPassword);
            if (command.Length > 33)
            {
                throw new InvalidDataException("Max Length of SSID password is 30 characters");
            }
            return WriteHdlcParameter(HdlcParameters.WifiSsidPassword, command);
        }

        public bool SetWifiAccessPointPassword(string ssidPassword)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (string.IsNullOrEmpty(ssidPassword))
            {
                throw new InvalidDataException("Length of access point password is zero");
            }
            // Validated like the SSID password, up to 33 bytes, but written to the
            // PowerManagement_W parameter.
            var command = Hdlc.StringToBytes(ssidPassword);
            if (command.Length > 33)
            {
                throw new InvalidDataException("Max Length of access point password is 30 characters");
            }
            return WriteHdlcParameter(HdlcParameters.PowerManagement_W, command);
        }

        public bool SetWifiMacAddress(string value)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The text goes straight to ConvertWifiMacAddressToHdlcNumber; this method makes no
            // format check of its own.
            return WriteHdlcParameter(HdlcParameters.WifiMacAddress, ConvertWifiMacAddressToHdlcNumber(value));
        }

        public bool UpgradeDeviceByStream(UpdateType type, byte[] updateFileBytes, int maxPacketLen, out int packetCount)
        {
            // This throws for any clock without HDLC. An empty file on an HDLC
            // clock instead returns false below.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // maxPacketLen sets the number of data bytes per frame and must lie between 256 and
            // 10000 inclusive.
            if (maxPacketLen > 10000 || maxPacketLen < 256)
                throw new Briraria_OutOfRangeException("maxPacketLen must be in range of 256-10000");

            packetCount = 0;
            var updateFileMemoryStream = new MemoryStream();
            // Create MemoryStream and fill it from byte[]
            updateFileMemoryStream.Write(updateFileBytes, 0, updateFileBytes.Length);

            try
            {
                using (var updateFileBinaryReader = new BinaryReader(updateFileMemoryStream))
                {
                    if (updateFileBinaryReader.BaseStream.Length == 0)
                    {
                        return false;
                    }
                    // Writing leaves the stream positioned at its end, so it is rewound before the
                    // chunks are read.
                    updateFileBinaryReader.BaseStream.Position = 0;
                    var pos = 0;
                    var packetId = 0;
                    var endOfFile = false;
                    while (!endOfFile)
                    {
                        // A chunk is the last one when it is short or ends exactly at the stream
                        // length. For a 600-byte file with maxPacketLen 256, this gives packets 0
                        // and 1 of 256 bytes and a final packet of 88 bytes. A 512-byte file gives
                        // packet 0 and a final 256-byte packet.
                        var data = updateFileBinaryReader.ReadBytes(maxPacketLen);
                        endOfFile = (data.Length < maxPacketLen) || ((pos + data.Length) == updateFileBinaryReader.BaseStream.Length);
                        // The final chunk is numbered 65535 in place of its index. Every frame is
                        // laid out as one function byte, the first two bytes of Hdlc.Int32ToBytes
                        // of that number, then the data.
                        var pkt = endOfFile ? Hdlc.Int32ToBytes(65535) : (Hdlc.Int32ToBytes(packetId));
                        var buffer = new byte[data.Length + 3];
                        // The program goes with the firmware function, as ProgramDeviceByStream sends it.
                        switch (type)
                        {
                            case UpdateType.ProgramDevice:
                            case UpdateType.STVision:
                                buffer[0] = (byte)Lan.FuncConst.LFC_FIRMWARE;
                                break;

                            case UpdateType.SensorFirmware:
                                buffer[0] = (byte)Lan.FuncConst.LFC_PERI_FIRMWARE;
                                break;
                        }
                        Array.Copy(pkt, 0, buffer, 1, 2);
                        Array.Copy(data, 0, buffer, 3, data.Length);
                        var sendResult = true;

                        if (!_connection.Connected)
                            _connection.Connect();
                        _connection.ClearInputBuffer();
                        // A frame is sent up to three times until the reply's first two bytes echo
                        // its packet number. sendResult stays true only when no attempt matched,
                        // and then the whole upgrade stops with false. A reply shorter than two
                        // bytes throws and also ends in false.
                        for (var i = 0; i < 3; i++)
                        {
                            var hdlc = _connection.SendCommandAndGetHdlcResult(buffer);
                            if (hdlc[0] == pkt[0] && hdlc[1] == pkt[1])
                            {
                                sendResult = false;
                                break;
                            }
                        }

                        if (sendResult)
                        {
                            return false;
                        }
                        // A 10 ms pause separates acknowledged frames.
                        System.Threading.Thread.Sleep(10);

                        pos += data.Length;
                        packetId++;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                updateFileMemoryStream.Dispose();
                updateFileMemoryStream = null;
            }
        }

        public bool ProgramDeviceByStream(byte[] updateFilesBytes, out int packetCount)
        {
            packetCount = 0;
            // An empty file is treated like a non-HDLC clock and raises
            // HardwareException(NotSupported), whereas UpgradeDeviceByStream returns false for it.
            if (!IsHdlcProtocol() || updateFilesBytes.Length == 0)
            {
                throw new HardwareException(NotSupported);
            }

            using (var localUpdateFileMemoryStream = new MemoryStream())
            {
                localUpdateFileMemoryStream.Write(updateFilesBytes, 0, updateFilesBytes.Length);
                // For the transfer, the read and write timeouts are raised to 10000 and 5000 ms.
                // The finally block restores the values saved here, however the method ends.
                var oldReadTimout = _connection?.ReadTimeout ?? 5000;
                var oldWriteTimout = _connection?.WriteTimeout ?? 3000;
                _connection.ReadTimeout = 10000;
                _connection.WriteTimeout = 5000;

                try
                {
                    using (var localUpdateFileBinaryReader = new BinaryReader(localUpdateFileMemoryStream))
                    {
                        if (localUpdateFileBinaryReader.BaseStream.Length == 0) return false;
                        localUpdateFileBinaryReader.BaseStream.Position = 0;
                        var pos = 0;
                        var packetId = 0;
                        var endOfFile = false;
                        while (!endOfFile)
                        {
                            // Chunks are fixed at 256 bytes and sent with LFC_FIRMWARE. The same
                            // rules as in UpgradeDeviceByStream apply: 65535 numbers the last
                            // chunk, and each frame gets a three-try echo check. This method
                            // neither connects nor clears the input buffer first.
                            var data = localUpdateFileBinaryReader.ReadBytes(256);
                            endOfFile = (data.Length < 256) || ((pos + data.Length) == localUpdateFileBinaryReader.BaseStream.Length);
                            var pkt = endOfFile ? Hdlc.Int32ToBytes(65535) : (Hdlc.Int32ToBytes(packetId));
                            var buffer = new byte[data.Length + 3];
                            buffer[0] = (byte)Lan.FuncConst.LFC_FIRMWARE;
                            Array.Copy(pkt, 0, buffer, 1, 2);
                            Array.Copy(data, 0, buffer, 3, data.Length);
                            var sendResult = true;

                            for (var i = 0; i < 3; i++)
                            {
                                var hdlc = _connection.SendCommandAndGetHdlcResult(buffer);
                                if (hdlc[0] == pkt[0] && hdlc[1] == pkt[1])
                                {
                                    sendResult = false;
                                    break;
                                }
                            }

                            if (sendResult)
                            {
                                return false;
                            }
                            System.Threading.Thread.Sleep(10);

                            pos += data.Length;
                            packetId++;
                            // packetCount counts acknowledged frames, so after a false return it
                            // shows how many frames the clock confirmed. A 600-byte file that
                            // finishes normally yields 3.
                            packetCount = packetId;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // ignored
                    return false;
                }
                finally
                {
                    if (_connection != null)
                    {
                        _connection.ReadTimeout = oldReadTimout;
                        _connection.WriteTimeout = oldWriteTimout;
                    }
                    localUpdateFileMemoryStream?.Dispose();
                }
            }
        }

        public bool SetFaceDetectionLCD_BuzzerOn(int duration)
        {
            if (!IsHdlcProtocol() && duration>9999)
            {
                throw new HardwareException(NotSupported);
            }

            // The command is the LCD/LED function byte followed by the first two bytes of
            // Hdlc.Int32ToBytes(duration).
            var data = Hdlc.Int32ToBytes(duration);
            var command = new byte[3];
            command[0] = (byte)Lan.FuncConst.LFC_LCD_LED_COMMAND;
            Array.Copy(data, 0, command, 1, 2);

            // The input buffer is cleared and the command is sent without waiting for a reply, so
            // the result only reports whether SendCommand succeeded. No Connect call is made
            // first.
            _connection.ClearInputBuffer();
            return _connection.SendCommand(command);
        }
        #endregion Set Clock To Pc Control
    }
}
