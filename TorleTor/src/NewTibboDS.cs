using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace TorleTor
{
    public class NewTibboDS
    {
        /// <summary>
        /// Shared by Connect, Disconnect and the instance SendCommand and GetResult; null means
        /// there is no connection, and every instance command checks it before using the socket.
        /// </summary>
        private UdpClient _udpClient;
        /// <summary>
        /// Number of empty 50 ms polls GetResult allows while waiting for a datagram. The tenth
        /// empty poll ends the wait before sleeping, so a quiet socket is given about 450 ms.
        /// </summary>
        private const int MaxRetryCout = 10;

        /// <summary>
        /// The password, cut to six characters, is appended straight after this letter with no
        /// separator.
        /// </summary>
        private const string LoginCommand = "L";

        private const string LogoutCommand = "O";

        /// <summary>
        /// Instance setters compare the entire reply text against this value. The static Login
        /// compares it against the single character taken from the middle of its reply.
        /// </summary>
        private const string OkReply = "A";

        private const string RejectedReply = "R";

        private const string DeniedReply = "D";

        public string MACAddress { get; set; }

        public int DataPortNumber { get; set; }

        public DSProgrammingMode ProgrammingMode { get; set; }

        public DSErrorStatus ErrorStatus { get; set; }

        public DSIPAddressStatus IPAddressStatus { get; set; }

        public DSDataConnectionStatus DataConnectionStatus { get; set; }

        public DSOverflowState EthernetToSerialBufferOverflowState { get; set; }

        public DSOverflowState SerialToEthernetBufferOverflowState { get; set; }

        public string OwnerName { get; set; }

        public string DeviceName { get; set; }

        public string IPAddress { get; set; }

        public NewTibboDS(string macAddress)
        {
            MACAddress = macAddress;
        }

        private static void SendCommand(NewConnection connection, string command)
        {
            command = "\u0002" + command + "\r";
            int errcount = 0;
            while (true)
            {
                try
                {
                    connection.SendCommandWithoutEncoding(command);
                    break;
                }
                catch
                {
                    errcount++;
                    if (errcount == connection.RetryCount)
                    {
                        throw;
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads resultLength + 2 characters and removes the first and the last. With resultLength
        /// 1, a three-character reply such as "xAy" yields "A".
        /// </summary>
        private static string GetResult(NewConnection connection, int resultLength)
        {
            string result = connection.GetResultWithoutDecoding(resultLength + 2);
            result = result.Substring(1, result.Length - 2);
            return result;
        }

        /// <summary>
        /// The logout reply is read as one character with nothing stripped, and Logout throws it
        /// away.
        /// </summary>
        private static string GetLogoutResult(NewConnection connection)
        {
            return connection.GetResultWithoutDecoding(1);
        }

        /// <summary>
        /// A null password becomes empty and a longer one is cut to six characters, so "abcdefgh"
        /// is sent as "Labcdef" inside the framing. Any exception from sending, including the one
        /// rethrown after retries run out, or from reading, surfaces as TibboDSLoginException. A
        /// reply other than "A" returns false instead.
        /// </summary>
        public static bool Login(NewConnection connection, string loginPassword)
        {
            try
            {
                if (loginPassword == null)
                    loginPassword = string.Empty;

                if (loginPassword.Length > 6)
                    loginPassword = loginPassword.Substring(0, 6);

                string command = LoginCommand + loginPassword;

                SendCommand(connection, command);
                if (GetResult(connection, 1) == OkReply)
                    return true;

                return false;
            }
            catch
            {
                throw new TibboDSLoginException();
            }
        }

        /// <summary>
        /// The reply is only read and never checked, so this cannot report a rejected logout.
        /// Exceptions from the send or read propagate unchanged.
        /// </summary>
        public static void Logout(NewConnection connection)
        {
            SendCommand(connection, LogoutCommand);
            GetLogoutResult(connection);
        }

        /// <summary>
        /// An existing connected client is kept and true is returned even if ipAddress differs from
        /// the one it was connected to. On any failure the field is reset to null, so later
        /// commands see no connection.
        /// </summary>
        public bool Connect(string ipAddress)
        {
            try
            {
                if (_udpClient != null && _udpClient.Client.Connected)
                {
                    return true;
                }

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
        /// Safe to call repeatedly: after the first call the field is null and nothing more
        /// happens.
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
        /// Unlike the static overload, no framing characters are added. Returns false both when
        /// there is no connected client and when Send throws, so callers cannot tell the two apart.
        /// </summary>
        private bool SendCommand(string command)
        {
            if(_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    byte[] sendData = Encoding.GetEncoding(1252).GetBytes(command);

                    _udpClient.Send(sendData, sendData.Length);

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
        /// Blocks until the socket stays silent for the whole polling window. Every datagram that
        /// arrives before then is received, and only the last one is kept. As a result, even a
        /// prompt reply costs at least one further window of about 450 ms. Returns empty on
        /// timeout, on any exception, or without a connection.
        /// </summary>
        private string GetResult()
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    // Accepts a datagram from any sender; Receive overwrites this endpoint with
                    // the actual source.
                    var remoteIPEndPoint = new IPEndPoint(System.Net.IPAddress.Any, 0);
                    byte[] receivedData = null;
                    bool finished = false;
                    while (!finished)
                    {
                        int tryGetResponse = 0;
                        while (_udpClient.Available == 0)
                        {
                            if (_udpClient.Available == 0)
                            {
                                tryGetResponse++;
                                if(tryGetResponse >= MaxRetryCout)
                                {
                                    finished = true;
                                    break;
                                }
                            }

                            // Pumps the Windows Forms message queue between polls so a UI thread
                            // calling this keeps responding during the wait.
                            System.Threading.Thread.Sleep(50);
                            System.Windows.Forms.Application.DoEvents();
                        }
                        // Once a datagram has been read, the outer loop starts a fresh count of
                        // empty polls rather than returning.
                        if(!finished)
                            receivedData = _udpClient.Receive(ref remoteIPEndPoint);
                    }


                    if (receivedData != null)
                        return Encoding.GetEncoding(1252).GetString(receivedData);
                    else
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
        /// Applies the same null and six-character rules as the static Login but sends without
        /// framing. It does not throw: a send failure, a timeout or any other reply all give false.
        /// </summary>
        public bool Login(string loginPassword)
        {
            if (loginPassword == null)
                loginPassword = string.Empty;

            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            string command = LoginCommand + loginPassword;

            if (SendCommand(command) && GetResult() == OkReply)
                return true;

            return false;
        }

        public bool Logout()
        {
            if (SendCommand(LogoutCommand)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Method for set the lonign password.
        /// </summary>
        /// <param name="loginPassword">Password for login.</param>
        /// <returns>
        /// 		<c>true</c> if it's successful othervise it's <c>false</c>
        /// </returns>
        public bool SetPassword(string loginPassword)
        {
            // Unlike Login, there is no null check here, so a null password throws
            // NullReferenceException before anything is sent. A longer value is cut so that
            // "abcdefgh" is sent as "SPWabcdef".
            if (loginPassword.Length > 6)
                loginPassword = loginPassword.Substring(0, 6);

            if (SendCommand("SPW" + loginPassword)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Method that sets the connection timeout
        /// </summary>
        /// <param name="timeout">Timeout between 0 and 99</param>
        /// <returns>
        /// 		<c>true</c> if it's successful othervise it's <c>false</c>.
        /// </returns>
        public bool SetConnectionTimeout(uint timeout)
        {
            // Values above 99 are clamped rather than rejected, so 150 is sent as "SCT99". Being
            // uint, the value cannot be negative.
            if (timeout > 99)
                timeout = 99;

            if (SendCommand("SCT" + timeout)&&GetResult() == OkReply)
                return true;

            return false;
        }


        /// <summary>
        /// Method wich sets the transport protocol to be used when the data connection is established.
        /// </summary>
        public bool SetTransportProtocol(TransportProtocolMode transportProtocolMode)
        {
            // The enum is sent as the decimal text of its underlying integer value. The serial,
            // routing, DTR, baud rate, parity and bits-per-byte setters use the same encoding.
            if (SendCommand("STP" + (int)transportProtocolMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Method that sets the routing mode
        /// </summary>
        public bool SetRoutingMode(RoutingMode routingMode)
        {
            if (SendCommand("SRM" + (int)routingMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Method that enables or disables source IP address filtering
        /// </summary>
        /// <param name="Enable">Defines the status of the SFC filter.</param>
        public bool SetSourceIPFiltering(bool Enable)
        {
            // The flag is sent as the digit 1 or 0 after the three-letter command.
            int par = 0;
            if (Enable)
                par = 1;

            if (SendCommand("SSF" + par)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Method that enables or disables data login (only for outband TCP connection)
        /// </summary>
        public bool SetDataLogin(bool Enable)
        {
            int par = 0;
            if (Enable)
                par = 1;

            if (SendCommand("SDL" + par)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetSerialInterface(SerialInterfaceMode serialInterfaceMode)
        {
            if (SendCommand("SSI" + (int)serialInterfaceMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetFlowControl(bool Enable)
        {
            int par = 0;
            if (Enable)
                par = 1;

            if (SendCommand("SFC" + par)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetDTRMode(DTRMode dtrMode)
        {
            if (SendCommand("SDT" + (int)dtrMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Expects a reply of "A" followed by the decimal enum value, so "A5" gives
        /// (BaudrateMode)5. A failed send, an empty reply or a reply that does not start with "A"
        /// all fall back to B300. A tail that is not an integer makes int.Parse throw out of this
        /// method.
        /// </summary>
        public BaudrateMode GetBaudrate()
        {
            if (SendCommand("GBR"))
            {
                string reply = GetResult();
                if(!string.IsNullOrEmpty(reply))
                {
                    if(reply[0].ToString() == OkReply)
                    {
                        return (BaudrateMode)int.Parse(reply.Substring(1, reply.Length-1));
                    }
                }
                return BaudrateMode.B300;
            }

            return BaudrateMode.B300;
        }

        public bool SetBaudrate(BaudrateMode baudrateMode)
        {
            if (SendCommand("SBR" + (int)baudrateMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetParity(ParityMode parityMode)
        {
            if (SendCommand("SPR" + (int)parityMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetBitsPerByte(BitsPerByteMode bitsPerByteMode)
        {
            if (SendCommand("SBB" + (int)bitsPerByteMode)&&GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetMaximumPacketLength(uint length)
        {
            // Clamps into 1..255, so 0 is sent as "SML1" and 300 as "SML255".
            if (length > 255)
                length = 255;

            if (length < 1)
                length = 1;

            if (SendCommand("SML" + length) && GetResult() == OkReply)
                return true;

            return false;
        }

        public bool SetMaximumIntercharacterDelay(uint delay)
        {
            // Only the upper bound is clamped here, so 0 is sent unchanged.
            if (delay > 255)
                delay = 255;

            if (SendCommand("SMD" + delay) && GetResult() == OkReply)
                return true;

            return false;
        }

        public bool Reset()
        {
            // Success here means no datagram at all arrived during the wait, which is the empty
            // string GetResult returns on silence. Any reply, including "A", counts as failure.
            if (SendCommand("E")&&GetResult() == string.Empty)
                return true;

            return false;
        }

        public bool SetIpAddress(System.Net.IPAddress ipAddress)
        {
            // The address is appended in its ToString form.
            if (SendCommand("SIP" + ipAddress)&&GetResult() == OkReply)
                return true;

            return false;
        }

        /// <summary>
        /// Splits on '/' and reads fields by position. parts[0] without its first character is the
        /// MAC, parts[1] is the data port, characters 1 to 4 of parts[2] are four status flags, the
        /// first two characters of parts[3] are overflow flags, and parts[4] and parts[5] are owner
        /// and device names. For example, a parts[2] of "?SEMU" gives Serial,
        /// RunningInTheErrorMode, FixedSetManually and UDPConnectionEstablished. Fewer than six
        /// fields, or shorter flag fields, throw IndexOutOfRangeException, and a non-numeric port
        /// throws FormatException. The result is a TibboDS.
        /// </summary>
        public static TibboDS Pars(string data)
        {
            string[] parts = data.Split('/');
            TibboDS tibboDS = new TibboDS(parts[0].Substring(1, parts[0].Length - 1));
            tibboDS.DataPortNumber = int.Parse(parts[1]);
            // Character 0 of parts[2] is never read. Any unrecognised flag character falls to the
            // default case instead of throwing.
            switch (parts[2][1])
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

            switch (parts[2][2])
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

            switch (parts[2][3])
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

            switch (parts[2][4])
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

            // '*' means no overflow and 'E' means overflow detected in the Ethernet-to-serial
            // direction.
            switch (parts[3][0])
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

            // Same scheme for the serial-to-Ethernet direction, where 'S' marks an overflow.
            switch (parts[3][1])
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

            tibboDS.OwnerName = parts[4];
            tibboDS.DeviceName = parts[5];
            return tibboDS;
        }

        /// <summary>
        /// Any exception from Pars, whether a short field list, a bad port number or a null input,
        /// becomes false with tibboDS set to null.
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
