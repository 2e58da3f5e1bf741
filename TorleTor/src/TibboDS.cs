using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace TorleTor
{
    public class TibboDS
    {
        /// <summary>
        /// Number of empty polls GetResult makes before giving up. With its 50 ms sleep, that is
        /// roughly half a second of silence.
        /// </summary>
        private const int MaxRetryCout = 10;

        private const string LoginCommand = "L";
        private const string LogoutCommand = "O";

        /// <summary>
        /// The only reply that counts as success. Any other reply, including "R" or "D", makes a
        /// command return false.
        /// </summary>
        private const string OkReply = "A";
        private const string RejectedReply = "R";
        private const string DeniedReply = "D";

        /// <summary>
        /// Null whenever no UDP session is open. Connect sets it, and Disconnect or a failed
        /// Connect clears it.
        /// </summary>
        private UdpClient _udpClient;

        //------------Index---------
        public string MACAddress { get; set; }
        /// <summary>
        /// DataPortNumber and the status properties after it are filled only by Pars, from a status
        /// reply.
        /// </summary>
        public int DataPortNumber { get; set; }
        public DSProgrammingMode ProgrammingMode { get; set; }
        public DSErrorStatus ErrorStatus { get; set; }
        public DSIPAddressStatus IPAddressStatus { get; set; }
        public DSDataConnectionStatus DataConnectionStatus { get; set; }
        public DSOverflowState EthernetToSerialBufferOverflowState { get; set; }
        public DSOverflowState SerialToEthernetBufferOverflowState { get; set; }
        //--------------------------
        public string OwnerName { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Not part of the status text. TibboDSManager sets it from the address the reply came
        /// from.
        /// </summary>
        public string IPAddress { get; set; }

        public TibboDS(string macAddress)
        {
            MACAddress = macAddress;
        }

        private static void SendCommand(Connection connection, string command)
        {
            command = "\u0002" + command + "\r";
            for (int i = 0; ; i++)
            {
                try
                {
                    connection.SendCommandWithoutEncoding(command);
                }
                catch
                {
                    if (i + 1 == connection.RetryCount)
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Reads the expected payload plus two framing characters and cuts off the first and last.
        /// For Login's one-character reply, it reads three characters and returns the middle one.
        /// </summary>
        private static string GetResult(Connection connection, int resultLength)
        {
            string result = connection.GetResultWithoutDecoding(resultLength + 2);
            result = result.Substring(1, result.Length - 2);
            return result;
        }

        private static string GetLogoutResult(Connection connection)
        {
            string result = connection.GetResultWithoutDecoding(1);
            return result;
        }


        /// <summary>
        /// Login over the serial path. A null password becomes empty, and a longer one is cut to
        /// its first six characters, so "secret99" is sent as "Lsecret". Returns true only on the
        /// reply "A". Any failure while sending or reading, including exhausted retries, becomes a
        /// TibboDSLoginException.
        /// </summary>
        public static bool Login(Connection connection, string loginPassword)
        {
            try
            {
                if (loginPassword == null)
                    loginPassword = string.Empty;

                if (loginPassword.Length > 6)
                    loginPassword = loginPassword.Substring(0, 6);
                string command = LoginCommand + loginPassword;
                SendCommand(connection, command);
                string result = GetResult(connection, OkReply.Length);
                if (result == OkReply)
                    return true;
                return false;
            }
            catch
            {
                throw new TibboDSLoginException();
            }
        }

        /// <summary>
        /// Sends the logout command and reads one character of reply. The reply's content has no
        /// effect, and nothing is returned.
        /// </summary>
        public static void Logout(Connection connection)
        {
            SendCommand(connection, LogoutCommand);
            string result = GetLogoutResult(connection);
        }

        /// <summary>
        /// Returns true at once if a connected socket already exists. UDP Connect only fixes the
        /// default remote endpoint at port 32767, so success does not mean the device answered. Any
        /// exception leaves the field null and returns false.
        /// </summary>
        public bool Connect(string ipAddress)
        {
            try
            {
                if (_udpClient != null
                    && _udpClient.Client.Connected)
                    return true;

                _udpClient = new UdpClient();
                _udpClient.Connect(ipAddress, 32767);
                return true;
            }
            catch
            {
                _udpClient = null;
                return false;
            }
        }

        /// <summary>
        /// Does nothing when already disconnected. Afterwards every command returns false until
        /// Connect is called again.
        /// </summary>
        public void Disconnect()
        {
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }
        }

        /// <summary>
        /// Sends the command as code page 1252 bytes with no framing, unlike the static path.
        /// Returns false without sending when there is no connected socket, and also returns false
        /// if the send throws.
        /// </summary>
        private bool SendCommand(string command)
        {
            if (_udpClient != null
                && _udpClient.Client.Connected)
            {
                try
                {
                    byte[] Data = Encoding.GetEncoding(1252).GetBytes(command);

                    _udpClient.Send(Data, Data.Length);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Polls Available every 50 ms and gives up after ten empty polls. Each arriving datagram
        /// restarts the wait, and only the last one is kept, so the call returns once the device
        /// has been silent for about half a second. Returns the decoded text, or an empty string
        /// when nothing arrived, the socket is not connected or a receive throws.
        /// </summary>
        private string GetResult()
        {
            if (_udpClient != null
                && _udpClient.Client.Connected)
            {
                try
                {
                    IPEndPoint ServerEP = new IPEndPoint(System.Net.IPAddress.Any, 0);
                    bool flag = false;
                    byte[] Data = null;
                    while (!flag)
                    {
                        int IR = 0;
                        while (_udpClient.Available == 0)
                        {
                            if (_udpClient.Available == 0)
                            {
                                IR++;
                                if (IR >= MaxRetryCout)
                                {
                                    flag = true;
                                    break;
                                }
                            }
                            System.Threading.Thread.Sleep(50);
                            // DoEvents lets the Windows Forms message loop run during the wait.
                            // Other UI handlers may therefore execute before this method returns.
                            System.Windows.Forms.Application.DoEvents();
                        }
                        if (!flag)
                            Data = _udpClient.Receive(ref ServerEP);
                    }
                    if (Data != null)
                        return Encoding.GetEncoding(1252).GetString(Data);
                    return string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Handles the password the same way as the static Login, but over UDP. Returns true only
        /// if the datagram was sent and the reply is exactly "A".
        /// </summary>
        public bool Login(string loginPassword)
        {
            if (loginPassword == null)
                loginPassword = string.Empty;

            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            bool ret = SendCommand(LoginCommand + loginPassword);
            ret = ret && GetResult() == OkReply;
            return ret;
        }
        /// <summary>
        /// Succeeds only when the device acknowledges with "A" after the send, the same as the
        /// other commands.
        /// </summary>
        public bool Logout()
        {
            bool ret = SendCommand(LogoutCommand);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Cuts the password to six characters, the same limit Login applies, and sends it after
        /// "SPW".
        /// </summary>
        public bool SetPassword(string loginPassword)
        {
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            bool ret = SendCommand("SPW" + loginPassword);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Clamps the timeout to 99, keeping it to at most two digits. For example, 150 is sent as
        /// "SCT99" and 30 as "SCT30".
        /// </summary>
        public bool SetConnectionTimeout(uint timeout)
        {
            if (timeout > 99)
                timeout = 99;

            bool ret = SendCommand("SCT" + timeout);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Enum settings are sent as the member's integer value after the three-letter command. A
        /// member with value 2 is sent as "STP2".
        /// </summary>
        public bool SetTransportProtocol(TransportProtocolMode transportProtocolMode)
        {
            bool ret = SendCommand("STP" + ((int)transportProtocolMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetRoutingMode(RoutingMode routingMode)
        {
            bool ret = SendCommand("SRM" + ((int)routingMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Flags are sent as 1 or 0, so enabling filtering sends "SSF1".
        /// </summary>
        public bool SetSourceIPFiltering(bool Enable)
        {
            int VLan = Enable ? 1 : 0;
            bool ret = SendCommand("SSF" + VLan);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetDataLogin(bool Enable)
        {
            int VLan = Enable ? 1 : 0;
            bool ret = SendCommand("SDL" + VLan);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetSerialInterface(SerialInterfaceMode serialInterfaceMode)
        {
            bool ret = SendCommand("SSI" + ((int)serialInterfaceMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetFlowControl(bool Enable)
        {
            int VLan = Enable ? 1 : 0;
            bool ret = SendCommand("SFC" + VLan);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetDTRMode(DTRMode dtrMode)
        {
            bool ret = SendCommand("SDT" + ((int)dtrMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// A reply is accepted only if its first character is "A"; the rest is parsed as the
        /// integer value of the BaudrateMode, so "A5" yields (BaudrateMode)5. A failed send, an
        /// empty reply and a reply not starting with "A" all return B300. A genuine B300 therefore
        /// cannot be told apart from failure.
        /// </summary>
        public BaudrateMode GetBaudrate()
        {
            if (SendCommand("GBR"))
            {
                string command = GetResult();
                if (!string.IsNullOrEmpty(command))
                {
                    if (command[0].ToString() == OkReply)
                        return (BaudrateMode)int.Parse(command.Substring(1, command.Length - 1));
                }

                return BaudrateMode.B300;
            }

            return BaudrateMode.B300;
        }
        public bool SetBaudrate(BaudrateMode baudrateMode)
        {
            bool ret = SendCommand("SBR" + ((int)baudrateMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetParity(ParityMode parityMode)
        {
            bool ret = SendCommand("SPR" + ((int)parityMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        public bool SetBitsPerByte(BitsPerByteMode bitsPerByteMode)
        {
            bool ret = SendCommand("SBB" + ((int)bitsPerByteMode));
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Clamps the length into 1..255. A value of 0 is sent as "SML1" and 300 as "SML255".
        /// </summary>
        public bool SetMaximumPacketLength(uint length)
        {
            if (length > 255)
                length = 255;
            if (length < 1)
                length = 1;

            bool ret = SendCommand("SML" + length);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Only the upper bound is clamped, to 255; a value of 0 is sent unchanged.
        /// </summary>
        public bool SetMaximumIntercharacterDelay(uint delay)
        {
            if (delay > 255)
                delay = 255;

            bool ret = SendCommand("SMD" + delay);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Success here means no reply arrived within the wait, because GetResult returns empty
        /// text on silence. Any non-empty reply, even "A", makes this return false. A receive error
        /// also yields empty text, so it too returns true.
        /// </summary>
        public bool Reset()
        {
            bool ret = SendCommand("E");
            ret = ret && GetResult() == string.Empty;
            return ret;
        }

        /// <summary>
        /// The address is appended in its ToString form, for example dotted decimal for IPv4.
        /// </summary>
        public bool SetIpAddress(System.Net.IPAddress ipAddress)
        {
            bool ret = SendCommand("SIP" + ipAddress);
            ret = ret && GetResult() == OkReply;
            return ret;
        }

        /// <summary>
        /// Splits the reply on '/'. Field 0 without its first character is the MAC address, and
        /// field 1 is the data port. Field 2 holds four status letters at positions 1 to 4, field 3
        /// holds two overflow letters at positions 0 and 1, and fields 4 and 5 are the owner and
        /// device names. Too few fields, a short field or a non-numeric port throws, which TryPars
        /// turns into false. An unrecognised letter falls to that switch's default case.
        /// </summary>
        public static TibboDS Pars(string data)
        {
            string[] split = data.Split('/');
            TibboDS tibboDS = new TibboDS(split[0].Substring(1, split[0].Length - 1));
            tibboDS.DataPortNumber = int.Parse(split[1]);

            // For example, a third field "*S*IC" gives Serial, NoErrorsDetected, ObtainedViaDHCP
            // and TCPConnectionEstablishedOrBeingClosed. The field's first character is never
            // read.
            switch (split[2][1])
            {
                case '*':
                    tibboDS.ProgrammingMode = DSProgrammingMode.None;
                    break;
                case 'S':
                    tibboDS.ProgrammingMode = DSProgrammingMode.Serial;
                    break;
                case 'U':
                    tibboDS.ProgrammingMode = DSProgrammingMode.OutOfBandUDP;
                    break;
                case 'T':
                    tibboDS.ProgrammingMode = DSProgrammingMode.InbandTCPOrCommandPhaseTCP;
                    break;
                default:
                    tibboDS.ProgrammingMode = DSProgrammingMode.None;
                    break;
            }

            switch (split[2][2])
            {
                case '*':
                    tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected;
                    break;
                case 'E':
                    tibboDS.ErrorStatus = DSErrorStatus.RunningInTheErrorMode;
                    break;
                case 'N':
                    tibboDS.ErrorStatus = DSErrorStatus.EthernetPortFailure;
                    break;
                default:
                    tibboDS.ErrorStatus = DSErrorStatus.NoErrorsDetected;
                    break;
            }

            switch (split[2][3])
            {
                case '*':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet;
                    break;
                case 'I':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.ObtainedViaDHCP;
                    break;
                case 'M':
                    tibboDS.IPAddressStatus = DSIPAddressStatus.FixedSetManually;
                    break;
                default:
                    tibboDS.IPAddressStatus = DSIPAddressStatus.NotObtainedYet;
                    break;
            }

            switch (split[2][4])
            {
                case '*':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
                case 'A':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.SendingARPOrEstablishingPPPLink;
                    break;
                case 'O':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.BeingEstablished;
                    break;
                case 'C':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.TCPConnectionEstablishedOrBeingClosed;
                    break;
                case 'U':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.UDPConnectionEstablished;
                    break;
                case 'R':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.ResetByRemoteHost;
                    break;
                case 'F':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginFailed;
                    break;
                case 'L':
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.LinkServerLoginInProgress;
                    break;
                default:
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
            }
            switch (split[3][0])
            {
                case '*':
                    tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
                case 'E':
                    tibboDS.EthernetToSerialBufferOverflowState = DSOverflowState.OverflowDetected;
                    break;
                default:
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
            }

            switch (split[3][1])
            {
                case '*':
                    tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.NoOverflow;
                    break;
                case 'S':
                    tibboDS.SerialToEthernetBufferOverflowState = DSOverflowState.OverflowDetected;
                    break;
                default:
                    tibboDS.DataConnectionStatus = DSDataConnectionStatus.Closed;
                    break;
            }

            // Fields after index 5 are ignored, and the names are stored exactly as received.
            tibboDS.OwnerName = split[4];
            tibboDS.DeviceName = split[5];
            return tibboDS;
        }

        /// <summary>
        /// Any exception from Pars, such as an out-of-range index or a format error, gives false
        /// and a null device. This lets scanners skip replies that are not status text.
        /// </summary>
        public static bool TryPars(string data, out TibboDS tibboDS)
        {
            try
            {
                tibboDS = Pars(data);
                return true;
            }
            catch
            {
                tibboDS = null;
                return false;
            }
        }
    }
}
