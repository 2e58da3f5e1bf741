/*
 * Provides the shared logic for a device connection: commands are turned into bytes, sent through
 * a transport-specific Write, and replies are read back and, when the owner's protocol is Hdlc,
 * exchanged inside a session held open with the device. Public send methods first call
 * CheckHdlcSession to open a session if none is open. The private SendCommand overloads then
 * encode the command through Owner.Protocol, or send it as code page 1252 text or as hex-pair
 * bytes, and write it under SendCommandLock. Replies come through the abstract GetResult
 * overloads, and the private GetResult turns them into a string. The send-and-read methods wrap
 * this in retry loops that reopen the session when the device reports it closed, and all of these
 * paths share the _sessionIsOpen flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// base class for different connection types
    /// </summary>
    public abstract class NewConnection
    {
        /// <summary>
        /// the read buffer size for read operations
        /// </summary>
        protected const int ReadBufferSize = 204800;
        /// <summary>
        /// the write buffer size for write operations
        /// </summary>
        protected const int WriteBufferSize = 8192;
        /// <summary>
        /// Lock object for sendcommansLock
        /// </summary>
        protected object SendCommandLock;
        /// <summary>
        /// Lock object for getResultLock
        /// </summary>
        protected object GetResultLock;
        /// <summary>
        /// Lock object for sendCommandAndGetResultLock
        /// </summary>
        protected object SendCommandAndGetResultLock;
        /// <summary>
        /// Lock object for sendCommandAndGetResultExtendedLock
        /// </summary>
        protected object SendCommandAndGetResultExtendedLock;
        /// <summary>
        /// value which specifies high level operations should be canceled or not
        /// </summary>
        protected bool IsOperationCanceled;
        /// <summary>
        /// the port data for current connection settings
        /// </summary>
        protected NewPortData ConnectionPortData;
        /// <summary>
        /// When true, CheckHdlcSession skips opening a session, so commands go out without the HDLC
        /// session exchange.
        /// </summary>
        protected bool IsInModemCommandMode;
        private const int SleepTime = 100;


        #region Hdlc Protocol Variables
        /// <summary>
        /// Set by AbortRead and cleared by ResetAbortRead.
        /// </summary>
        private bool _abortRead;
        /// <summary>
        /// True only between a successful OpenHdlcSession and either CloseHdlcSession or a
        /// Nack-with-session reply; CheckHdlcSession opens a new session whenever it is false.
        /// </summary>
        private bool _sessionIsOpen;
        #endregion 

        private const int HeaderLengthMifare = 6;

        protected object _sendCommandLock;

        /// <summary>
        /// Receive-side state, created in the constructor and set back to null by Dispose, except
        /// _inRecievingLock.
        /// </summary>
        protected byte[] _recievedBytesRepository;
        protected List<byte[]> _recieveDataList;
        protected object _recievedDataListLock;
        protected object _recievedBytesRepositoryLock;
        protected bool _recievebyteFlag;
        protected object _inRecievingLock;
        #region abstract

        /// <summary>
        /// The transport-specific members below are supplied per connection type; the methods of
        /// this class build their send, retry and HDLC session logic on Connect, Write,
        /// FlushSerialPort and the GetResult overloads.
        /// </summary>
        public abstract void Connect();
        protected abstract void Write(byte[] buffer, int offset, int count);
        public abstract bool Connected { get; }
        public abstract int RetryCount { get; set; }
        public abstract bool Initialize();
        public abstract bool FinalizeConnection();
        public abstract int BaudRate { get; set; }
        protected abstract void FlushSerialPort();
        public abstract string SendCommandAndGetResult(string command, bool clearRecieveDataList = false, int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true);
        public abstract void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true);
        public abstract string GetResult(out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null);
        public abstract HdlcPacket GetResult(int test, out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null);
        public abstract HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100);

        #endregion
        /// <summary>
        /// Only the receive-side state is created here. SendCommandLock, GetResultLock,
        /// SendCommandAndGetResultLock and SendCommandAndGetResultExtendedLock stay null, and a
        /// lock on a null object throws ArgumentNullException, so they must be assigned before the
        /// first send.
        /// </summary>
        protected NewConnection()
        {
            _sendCommandLock = new object();
            _recievedBytesRepository = new byte[0];
            _recieveDataList = new List<byte[]>();
            _recievedDataListLock = new object();
            _recievedBytesRepositoryLock = new object();
            _inRecievingLock = new object();
        }


        #region Properties

        /// <summary>
        /// get or set owner device
        /// </summary>
        public NewHardware Owner { get; set; }
        /// <summary>
        /// get or set value which specifies the connection is initialized or not
        /// </summary>
        public bool Initialized { get;  set; }

        /// <summary>
        /// get or set value which specifies the connection is used for mifare devices or not
        /// </summary>
        public bool IsForMifare { get; set; }


        /// <summary>
        /// get or set the read time out
        /// </summary>
        public int ReadTimeout { get;  set; }

        /// <summary>
        /// get or set the write time out
        /// </summary>
        public int WriteTimeout { get;  set; }

        public int ReadInCompleteTimeOut
        {
            get;
            set;
        }

        /// <summary>
        /// get or set the wait time before read commands
        /// </summary>
        public int WaitBeforeRead { get; set; }

        /// <summary>
        /// get or set the progress bar association
        /// </summary>
        public ProgressBar ProgressBar { get; set; }

        /// <summary>
        /// get pccheck records stored in the device
        /// </summary>
        public PCCheckRecords PCCheckRecords
        {
            // Null when no port data is attached.
            get { return ConnectionPortData == null ? null : ConnectionPortData.PCCheckRecords; }
        }

        /// <summary>
        /// get or set(use it carefully!!) last read raw value from device(not converted to string)
        /// </summary>
        public string LastReadData
        {
            // Without port data the getter yields an empty string and the setter below discards
            // the value.
            get { return ConnectionPortData == null ? string.Empty : ConnectionPortData.LastReadData; }
            set
            {
                if (ConnectionPortData != null)
                    ConnectionPortData.LastReadData = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// disconnect from device
        /// </summary>
        public virtual void Disconnect()
        {

            // Only an open HDLC session is closed here; for other protocols this does nothing.
            CheckHdlcProtocolAndCloseHdlcSession();
        }

        /// <summary>
        /// Connects first if needed, outside the lock. A null or empty command returns false
        /// without writing; the write and its log line run under SendCommandLock, so concurrent
        /// senders can't interleave their bytes.
        /// </summary>
        private bool SendCommand(byte[] command, bool encodePacket)
        {
            if ((Connected == false))
            {
                Connect();
            }
            lock (SendCommandLock)
            {

                if ((command == null || command.Length == 0))
                    return false;
                var buffer = encodePacket ? Owner.Protocol.EncodePacket(command) : command;

                Write(buffer, 0, buffer.Length);
                Logger.Log(TraceEventType.Verbose, "Successfully SendCommand =" + command + " : " + GetBytesCode(buffer));
                return true;
            }
        }

        /// <summary>
        /// Chooses how the text becomes bytes: protocol encoding, code page 1252 text when
        /// hasHeaderAndCrc is true, or hex-pair parsing when it is false, e.g. "0A1F" gives {0x0A,
        /// 0x1F}.
        /// </summary>
        private bool SendCommand(string command, bool encodePacket, bool hasHeaderAndCrc = true)
        {
            if (Connected == false)
            {
                Connect();
            }
            lock (SendCommandLock)
            {
                if (string.IsNullOrEmpty(command))
                    return false;
                // An odd-length hex string parses to an empty array, so Write is then called with
                // a count of zero while true is still returned.
                var tmp = encodePacket ? Owner.Protocol.EncodePacket(command) : (hasHeaderAndCrc ? Encoding.GetEncoding(1252).GetBytes(command) : StringToByteArray(command));
                    
               
                Write(tmp, 0, tmp.Length);
                Logger.Log(TraceEventType.Verbose, "Successfully SendCommand =" + command + " : " + GetBytesCode(tmp));
                return true;

            }
        }

        /// <summary>
        /// Renders bytes for the log as decimal values each prefixed with '#', e.g. {1, 2, 255}
        /// gives "#1#2#255".
        /// </summary>
        private static string GetBytesCode(byte[] buffer)
        {
            var strCode = new StringBuilder();
            for (int i = 0; i < buffer.Length; i++)
            {
                strCode.Append("#" + buffer[i]);
            }
            return strCode.ToString();
        }

        /// <summary>
        /// Checks both the protocol type and the session flag, so it can be called on any
        /// connection.
        /// </summary>
        protected void CheckHdlcProtocolAndCloseHdlcSession()
        {

            if (Owner.Protocol is Hdlc == false)
                return;
            
            if (_sessionIsOpen)
                CloseHdlcSession();
        }


        /// <summary>
        /// Sends the session request packet unencoded and reads one reply. _sessionIsOpen is
        /// cleared whatever the reply is, so the next HDLC send opens a fresh session; the reply
        /// check only decides whether success is logged.
        /// </summary>
        private void CloseHdlcSession()
        {
          
            Logger.Log(TraceEventType.Verbose, "Connection, Closing Hdlc Session");
            // Clears any earlier cancel request before the closing exchange.
            IsOperationCanceled = false;
            var myProtocol = (Hdlc)(Owner.Protocol);
            var closeCommand = Hdlc.GetSessionRequestPacket(Convert.ToByte(Owner.SourceAddress), Convert.ToByte(Owner.TRTAdress), myProtocol.EncryptionMode);
            SendCommand(closeCommand, false);
            byte[] tmp;
            var closeSessionPacket = GetHdlcPacket(out tmp);

            _sessionIsOpen = false;
            if (closeSessionPacket != null && !closeSessionPacket.Ack && closeSessionPacket.Nack && !closeSessionPacket.Busy && closeSessionPacket.Session)
            {
              
                _sessionIsOpen = false;
                Logger.Log(TraceEventType.Verbose, "Connection, Closing Hdlc Session Compelted Successfully.");
                
            }
        }

        /// <summary>
        /// Sends the session request until the reply settles it. Ack with session marks the session
        /// open and passes the packet to LoadSession. Nack with session, or any flag mix not tested
        /// below, sends the request again with no limit on tries. Busy with session leaves the loop
        /// and throws HardwareException, and no reply throws HdlcOpenSessionException.
        /// </summary>
        private void OpenHdlcSession()
        {
            Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session");
            var myProtocol =(Hdlc)(Owner.Protocol);
            var command = Hdlc.GetSessionRequestPacket(Convert.ToByte(Owner.SourceAddress), Convert.ToByte(Owner.TRTAdress), myProtocol.EncryptionMode);
            while (true)
            {
                SendCommand(command, false);
                byte[] tmp;
                var sessionPacket = GetHdlcPacket(out tmp);
                if (sessionPacket == null)
                {

                    Logger.Log(TraceEventType.Error, "Connection, Openning Hdlc Session, No response");
                    throw new HdlcOpenSessionException("No response");
                }
                if (sessionPacket.Ack && !sessionPacket.Nack && !sessionPacket.Busy && sessionPacket.Session)
                {
                    _sessionIsOpen = true;
                    myProtocol.LoadSession(sessionPacket);
                    Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session Compelted Successfully.");
                    return;
                }

                if (!sessionPacket.Ack && sessionPacket.Nack && !sessionPacket.Busy && sessionPacket.Session)
                {
                    _sessionIsOpen = false;
                    Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session, Trying to Reopen it.");
                    continue;
                    
                }
                if ((!sessionPacket.Ack && !sessionPacket.Nack && sessionPacket.Busy && sessionPacket.Session))
                {
                    break;
                }
            }
            _sessionIsOpen = false;
            Logger.Log(TraceEventType.Error, "Connection, Openning Hdlc Session, Device is Busy.");
            throw new HardwareException("Device is Busy");
        }

        /// <summary>
        /// Opens a session lazily before a send; skipped for non-HDLC protocols and while
        /// IsInModemCommandMode is set.
        /// </summary>
        private void CheckHdlcSession()
        {
            if (Owner.Protocol is Hdlc == false)
                return;
            if (IsInModemCommandMode)
                return;
            if (_sessionIsOpen == false)
                OpenHdlcSession();
        }

        /// <summary>
        /// The public send overloads make sure an HDLC session exists, then encode through the
        /// protocol; the WithoutEncoding variants write the string as code page 1252 bytes instead.
        /// </summary>
        public bool SendCommand(string command)
        {
            CheckHdlcSession();
            return SendCommand(command, true);
        }

        public bool SendCommand(byte[] command)
        {
            CheckHdlcSession();
            return SendCommand(command, true);
        }

        public bool SendCommandWithoutEncoding(string command)
        {
            CheckHdlcSession();
            return SendCommand(command, false);
        }

        /// <summary>
        /// With checkHdlcSession false no session is opened, so the text goes out even when no HDLC
        /// session is open.
        /// </summary>
        public bool SendCommandWithoutEncoding(string command, bool checkHdlcSession)
        {
            if (checkHdlcSession)
                CheckHdlcSession();
            return SendCommand(command, false);
        }


        /// <summary>
        /// Writes data as given, with no session check and no encoding; clearRecieveDataList
        /// flushes pending input first, so the next read sees only what arrives after this write.
        /// </summary>
        public bool SendData(byte[] data, bool clearRecieveDataList = false)
        {
            if ((Connected == false))
            {
                Connect();
            }
            if (clearRecieveDataList)
            {
                FlushSerialPort();
            }
            lock (SendCommandLock)
            {
                if ((data == null || data.Length == 0))
                    return false;
                Write(data, 0, data.Length);
                return true;
            }
        }

        /// <summary>
        /// Appends a four-byte trailer, the byte sum of data followed by three zero bytes, then
        /// writes the longer array.
        /// </summary>
        public bool SendDataWithCheckSum(byte[] data, bool clearRecieveDataList = false)
        {
            if ((Connected == false))
            {
                Connect();
            }
            if (clearRecieveDataList)
            {
                FlushSerialPort();
            }
            lock (SendCommandLock)
            {
                if ((data == null || data.Length == 0))
                    return false;
                // Byte addition wraps in the default unchecked context, so the sum is modulo 256:
                // {0x80, 0x90} adds up to 0x110 and yields 0x10.
                byte total = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    total += data[i];
                }
                total = Convert.ToByte(total % (0x0100));
                byte[] piece2 = { total, (byte)0x00, (byte)0x00, (byte)0x00 };
                // Array.Resize allocates a new array and rebinds the local parameter, so the
                // caller's array keeps its original length and contents.
                Array.Resize(ref data , data.Length +4);
                Array.Copy(piece2,0,data, data.Length -4,4);

                Write(data, 0, data.Length);
                return true;
            }
        }

        /// <summary>
        /// this method clears the input buffer of the connection
        /// </summary>
        public void ClearInputBuffer()
        {

            ClearInputBuffer(true);
        }

        /// <summary>
        /// Discards pending received bytes through FlushSerialPort.
        /// </summary>
        public void ClearInputBuffer(bool disconnect)
        {
            FlushSerialPort();
        }

        /// <summary>
        /// this method abort the current reading operation
        /// </summary>
        public void AbortRead()
        {

            _abortRead = true;
        }

        protected void ResetAbortRead()
        {
            _abortRead = false;
        }

        /// <summary>The first HDLC packet the connection has received, its data in buffer; null when none came.</summary>
        public HdlcPacket GetHdlcPacket(out byte[] buffer)
        {
            // Reads in packet mode through the abstract GetResult overload; the leading 0 only
            // selects that overload.
            return GetResult(0, out buffer, true);
        }

        /// <summary>
        /// What the connection has received: under HDLC the first packet's data, otherwise the
        /// bytes as they came; decoded by the protocol when asked. Empty when nothing came.
        /// </summary>
        private string GetResult(out byte[] buffer, int resultLength, string expectedResult, bool decodePacket)
        {
            // Under HDLC a missing packet means no reply, otherwise a null string from the
            // transport does; the buffer the read filled, not the packet's data, is what gets
            // decoded below.
            if (Owner.Protocol is Hdlc ? GetHdlcPacket(out buffer) == null : GetResult(out buffer, false) == null)
                return string.Empty;
            // When decoding, a buffer the protocol rejects also yields an empty string, so callers
            // can't tell a bad frame from no reply.
            if (decodePacket && !Owner.Protocol.DecodePacket(ref buffer))
                return string.Empty;
            // Code page 1252 is single-byte, so the string has one char per byte of the buffer.
            return Encoding.GetEncoding(1252).GetString(buffer);
        }

        /// <summary>
        /// This overload and those below fill defaults and lead to the private GetResult with
        /// decoding on.
        /// </summary>
        public string GetResult(out byte[] buffer, int resultLength, string expectedResult)
        {
            return GetResult(out buffer, resultLength, expectedResult, true);
        }

        public string GetResult(out byte[] buffer, int resultLength)
        {
            return GetResult(out buffer, resultLength, string.Empty);
        }

        public string GetResult(out byte[] buffer, string expectedResult)
        {
            return GetResult(out buffer, 0, expectedResult);
        }

        public string GetResult(out byte[] buffer)
        {
            return GetResult(out buffer, 0, string.Empty);
        }

        public string GetResult(int resultLength)
        {
            byte[] buffer;
            return (GetResult(out buffer, resultLength));
        }

        public string GetResult(string expectedResult)
        {
            byte[] buffer;
            return (GetResult(out buffer, expectedResult));
        }

        public string GetResult()
        {
            byte[] buffer;
            return (GetResult(out buffer));
        }

        /// <summary>
        /// Same chain as GetResult but with protocol decoding off, so the string holds the bytes as
        /// received.
        /// </summary>
        public string GetResultWithoutDecoding(out byte[] buffer, int resultLength, string expectedResult)
        {
            return GetResult(out buffer, resultLength, expectedResult, false);
        }

        public string GetResultWithoutDecoding(out byte[] buffer, int resultLength)
        {
            return GetResultWithoutDecoding(out buffer, resultLength, string.Empty);
        }

        public string GetResultWithoutDecoding(out byte[] buffer, string expectedResult)
        {
            return GetResultWithoutDecoding(out buffer, 0, expectedResult);
        }

        public string GetResultWithoutDecoding(out byte[] buffer)
        {
            return GetResultWithoutDecoding(out buffer, 0, string.Empty);
        }

        public string GetResultWithoutDecoding(int resultLength)
        {
            byte[] buffer;
            return (GetResultWithoutDecoding(out buffer, resultLength));
        }

        public string GetResultWithoutDecoding(string expectedResult)
        {
            byte[] buffer;
            return (GetResultWithoutDecoding(out buffer, expectedResult));
        }

        public string GetResultWithoutDecoding()
        {
            byte[] buffer;
            return (GetResultWithoutDecoding(out buffer));
        }

        /// <summary>
        /// Sends a byte command and reads one HDLC packet, trying up to RetryCount times. Returns
        /// the packet's data, or null when no try got a packet or RetryCount is zero.
        /// </summary>
        public byte[] SendCommandAndGetHdlcResult(byte[] command)
        {
            byte[] buffer = null;
            if (Connected == false)
            {
                Connect();
            }
            // The lock is held across the whole send and read, so two exchanges sharing this lock
            // can't interleave requests and replies; the inner send also takes SendCommandLock.
            lock (SendCommandAndGetResultLock)
            {
                for (int i = 0; i < RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetHdlcResult, Try {0}.", i));
                    try
                    {
                        // Goes through the public overload, so a closed session is reopened before
                        // each try.
                        SendCommand(command);
                        var packet = GetHdlcPacket(out buffer);
                        if (packet != null)
                        {
                            // A Nack-with-session reply marks the session closed and throws; the
                            // catch below reopens and tries again, except on the last try, where
                            // the exception propagates.
                            if (!packet.Ack && packet.Nack && !packet.Busy && packet.Session)
                            {
                                _sessionIsOpen = false;
                                Logger.Log(TraceEventType.Error, string.Format("Connection, SendCommandAndGetHdlcResult, Device Busy or Session Closed by device", i));
                                throw new HardwareSessionClosedException("Device Busy or Session Closed by device");
                            }
                            else
                            {
                                buffer = packet.GetData();
                                break;
                            }
                        }
                        else
                        {
                            buffer = null;
                            // buffer was just set to null, so only the first command byte decides:
                            // a command starting with 33 stops after one silent try instead of
                            // retrying.
                            if (buffer == null && command[0] == 33)
                                break;
                        }
                    }
                    catch (HardwareSessionClosedException ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        if (i < RetryCount - 1)
                        {
                            OpenHdlcSession();
                        }
                        else
                            throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure ends the loop at once, without another try.
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        throw;
                    }
                }
                return buffer;
            }
        }

        /// <summary>
        /// Parses pairs of hex digits into bytes; an odd-length string yields an empty array, and a
        /// non-hex pair makes Convert.ToByte throw FormatException.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            List<byte> tmp = new List<byte>();
            if (hex.Length % 2 == 0)
            {
                for (int i = 0; i < hex.Length - 1; i += 2)
                {
                    tmp.Add(Convert.ToByte(hex.Substring(i, 2), 16));
                }
            }
            return tmp.ToArray();
        }
        /// <summary>
        /// Sends a command that may be larger than one piece, then waits for a single HDLC reply.
        /// Commands up to packetLength bytes go out in one piece prefixed with 255; longer ones
        /// start with a 0x00 header carrying the total length, followed by numbered chunks.
        /// </summary>
        public byte[] SendCommandAndGetHdlcResultExtended(byte[] command, bool bIsNetwork, bool transferEmpImage = false, bool transferFingImage = false)
        {
            byte[] buffer;
            if (Connected == false)
            {
                Connect();
            }

            lock (SendCommandAndGetResultExtendedLock)
            {
                // Chunk size is 60000 on a network link, else half the baud rate less 4000, e.g. a
                // BaudRate of 115200 gives 53600.
                var packetLength = bIsNetwork ? 60000 : BaudRate / 2 - 4000;
                if (command.Length <= packetLength)
                {
                    var piece1 = new List<byte>() { Convert.ToByte(255) };
                    piece1.AddRange(command);
                    if (SendCommandWithRetry(piece1.ToArray()) == false)
                        throw new Exception("Unable to send command.");
                }
                else
                {
                    var piece1 = new List<byte>() { (byte)0x00 };
                    // BitConverter writes the length as four bytes in the machine's byte order.
                    piece1.AddRange(BitConverter.GetBytes(command.Length));
                    if (SendCommandWithRetry(piece1.ToArray()) == false)
                        throw new Exception("Unable to send command.");
                    // Chunk count is the length divided by packetLength, rounded up: 130000 bytes
                    // at 60000 gives 3 chunks of 60000, 60000 and 10000 bytes.
                    for (int i = 0; i < Convert.ToInt32(Math.Ceiling(command.Length / Convert.ToDecimal(packetLength))); i++)
                    {
                        Thread.Sleep(500);
                        var currentLength = Math.Min(packetLength, command.Length - (i) * packetLength);
                        var tmp = new byte[currentLength];
                        Array.Copy(command, i * packetLength, tmp, 0, currentLength);
                        piece1 = new List<byte>();
                        // Each chunk is led by its 1-based number as one byte; Convert.ToByte
                        // throws OverflowException past 255 chunks.
                        piece1.Add(BitConverter.GetBytes((short)Convert.ToByte(i + 1))[0]);
                        piece1.AddRange(tmp);
                        if (SendCommandWithRetry(piece1.ToArray()) == false)
                            throw new Exception("Unable to send command.");
                    }
                }
                try
                {
                    // Here the WaitBeforeRead delay applies only to image transfers.
                    if (WaitBeforeRead > 0)
                        if (transferEmpImage | transferFingImage)
                            Thread.Sleep(WaitBeforeRead);

                    HdlcPacket packet = null;
                    var count = 0;
                    buffer = null;

                    // At most five reads, since count++ < 5 compares before incrementing.
                    while ((packet == null) && count++ < 5)
                    {
                        packet = GetHdlcPacket(out buffer);
                        // The | operator binds tighter than &&, so the one-second pause happens
                        // only when no packet came and an image transfer is running.
                        if (packet == null && transferEmpImage | transferFingImage)
                            Thread.Sleep(1000);

                    }
                    if (packet != null)
                    {
                        // The session-closed exception here gets no retry: the catch below logs it
                        // and rethrows.
                        if (!packet.Ack && packet.Nack && !packet.Busy && packet.Session)
                        {
                            _sessionIsOpen = false;
                            Logger.Log(TraceEventType.Error, "Connection, SendCommandAndGetHdlcResultExtended, Device Busy or Session Closed by device");
                            throw new HardwareSessionClosedException("Device Busy or Session Closed by device");
                        }
                        else
                        {
                            buffer = packet.GetData();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.ToString());
                    throw;
                }
                // Without a packet after five reads, buffer is whatever the last read set.
                return buffer;
            }
        }


     

        

        /// <summary>
        /// Writes the string as hex-pair bytes with no protocol encoding, after the session check.
        /// </summary>
        public bool SendCommandWithoutHeaderAndEncoding(string command)
        {
            CheckHdlcSession();
            return SendCommand(command, false, false);
        }

        /// <summary>
        /// Same retry loop as SendCommandAndGetResult but sending hex-pair bytes; the reply still
        /// goes through GetResult with protocol decoding.
        /// </summary>
        public string SendCommandAndGetResultWithoutHeaderAndEncoding(string command, out byte[] result, int resultLength, string expectedResult)
        {
            if (Connected == false)
            {
                Connect();
            }

            lock (SendCommandAndGetResultLock)
            {
                for (var i = 0; i < RetryCount; ++i)
                {
                    // MethodInfo.GetCurrentMethod().Name puts this method's own name into the log
                    // line.
                    Logger.Log(TraceEventType.Verbose, string.Format("Connection, {0}, Try {1}.", MethodInfo.GetCurrentMethod().Name, i));
                    try
                    {
                        SendCommandWithoutHeaderAndEncoding(command);

                        if (WaitBeforeRead > 0)
                            Thread.Sleep(WaitBeforeRead);
                        return GetResult(out result, resultLength, expectedResult);
                    }
                    catch (HardwareSessionClosedException ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        if (i < RetryCount - 1)
                            OpenHdlcSession();
                        else
                            throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        throw;
                    }
                }
            }
            result = null;
            return string.Empty;
        }

        /// <summary>
        /// Returns the reply of the first try that completes without an exception, even an empty
        /// reply. Only HardwareSessionClosedException leads to a reopen and another try, and any
        /// other exception propagates at once.
        /// </summary>
        public string SendCommandAndGetResult(string command, out byte[] result, int resultLength, string expectedResult)
        {
            if (Connected == false)
            {
                Connect();
            }
          
            lock (SendCommandAndGetResultLock)
            {
                for (var i = 0; i < RetryCount; ++i)
                {
                    Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetResult, Try {0}.", i));
                    try
                    {
                        SendCommand(command);

                        if (WaitBeforeRead > 0)
                            Thread.Sleep(WaitBeforeRead);

                        // Mifare connections wait an extra 50 ms after a non-empty command, on top
                        // of WaitBeforeRead.
                        if (IsForMifare && command.Length > 0)
                            Thread.Sleep(50);

                        return GetResult(out result, resultLength, expectedResult);
                    }
                    catch (HardwareSessionClosedException ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        if (i < RetryCount - 1)
                            OpenHdlcSession();
                        else
                            throw;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.ToString());
                        throw;
                    }
                }
            }
            // Reached only when RetryCount is zero or less, since every try either returns,
            // rethrows, or reopens the session and loops, and the last try rethrows.
            result = null;
            return string.Empty;
        }



        public string SendCommandAndGetResult(string command, out byte[] result, int resultLength)
        {
            return SendCommandAndGetResult(command, out result, resultLength, string.Empty);
        }

        public string SendCommandAndGetResult(string command, out byte[] result, string expectedResult)
        {
            return SendCommandAndGetResult(command, out result, 0, expectedResult);
        }

        public string SendCommandAndGetResult(string command, out byte[] result)
        {
            return SendCommandAndGetResult(command, out result, 0);
        }

        public string SendCommandAndGetResult(string command, int resultLength)
        {
            byte[] buffer;
            return (SendCommandAndGetResult(command, out buffer, resultLength));
        }

        public string SendCommandAndGetResult(string command, string expectedResult)
        {
            byte[] buffer;
            return (SendCommandAndGetResult(command, out buffer, expectedResult));
        }

        public string SendCommandAndGetResult(string command)
        {
            return (SendCommandAndGetResult(command, 0));
        }

        /// <summary>
        /// True when the reply contains expectedResult, e.g. reply "OK\r" with "OK" gives index 0;
        /// an empty expectedResult always yields true, since IndexOf of an empty string is 0.
        /// </summary>
        public bool SendCommandAndCheckResult(string command, string expectedResult)
        {
            return SendCommandAndGetResult(command, expectedResult).IndexOf(expectedResult) >= 0;
        }

        /// <summary>
        /// Cancel any action
        /// </summary>
        public void CancelOperation()
        {
            // Only sets the flag; CloseHdlcSession clears it again.
            IsOperationCanceled = true;
        }

        /// <summary>
        /// Sends one piece of a command, reopening the session and trying again after
        /// HardwareSessionClosedException until the last try, which rethrows. Returns true after
        /// the first successful write and false only when RetryCount is zero or less, since the
        /// loop then never runs.
        /// </summary>
        private bool SendCommandWithRetry(byte[] command)
        {
            for (int i = 0; i < RetryCount; i++)
            {
                Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetHdlcResultExtended, Try {0}.", i));
                try
                {

                    SendCommand(command);
                    return true;
                }
                catch (HardwareSessionClosedException ex)
                {
                    Logger.Log(TraceEventType.Error, ex.ToString());
                    if (i < RetryCount - 1)
                    {
                        OpenHdlcSession();
                        continue;
                    }
                    else
                        throw;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, ex.ToString());
                    throw;
                }
            }
            return false;
        }
        /// <summary>
        /// Free all connection resources, after call this method the connection object cannot be used, because the source streams will be disposed
        /// </summary>
        public virtual void Dispose()
        {
            // This base method only drops references. With the locks null, any later send throws
            // ArgumentNullException at its lock statement.
            SendCommandLock = null;
            GetResultLock = null;
            SendCommandAndGetResultLock = null;

            SendCommandAndGetResultExtendedLock = null;
            ConnectionPortData = null;
            _sendCommandLock = null;
            _recievedBytesRepository = null;
            _recieveDataList = null;
            _recievedDataListLock = null;
            _recievedBytesRepositoryLock = null;
            return;

        }
        #endregion
    }
}
