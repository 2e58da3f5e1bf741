/*
 * Holds a device's Connection and Protocol objects and provides the operations shared by all
 * hardware. SetProtocol builds the protocol object from a ProtocolType, and the address properties
 * read and write whatever address field that protocol has. Apart from Connected and Disconnect,
 * methods that use _connection have no null check, so a connection must be attached first, for
 * example through SetConnection. TestConnection connects if needed, optionally probes the device
 * through IsEmpty, then returns the link to the state it was found in. PingHost is a separate
 * network reachability check.
 */
using System;
using System.Net.NetworkInformation;

namespace TorleTor
{
public class Hardware : IDisposable, IHardware
{
    protected Connection _connection;
    private Protocol _protocol;
    private short _Adress16;

    private DateType _dateType;
    protected bool _operationCanceled;
        private object _pingCheckLock = new object();
        private object _isAliveLock = new object();

    public void Dispose()
    {
        Disconnect();
    }

    //Non virtuals Property
    public Protocol Protocol { get { return _protocol; } set { _protocol = value; } }
    public short Adress16 { get { return _Adress16; } set { _Adress16 = value; } }
    /// <summary>
    /// Maps the device number onto the protocol. RS485 and RS485_AccessControl use the RS485
    /// address and HDLC uses the destination address. Any other protocol, or none, gives 1.
    /// </summary>
    public int TRTAdress
    {
        get
        {
            if (_protocol is RS485 || _protocol is RS485_AccessControl)
                return (_protocol as RS485).Address;
            if (_protocol is Hdlc)
                return (_protocol as Hdlc).DestinationAddress;
            return 1;
        }
        // Writes are ignored for protocols without an address; for HDLC, Convert.ToByte throws
        // OverflowException outside 0..255.
        set
        {
            if (_protocol is RS485 || _protocol is RS485_AccessControl)
                (_protocol as RS485).Address = value;
            if (_protocol is Hdlc)
                (_protocol as Hdlc).DestinationAddress = Convert.ToByte(value);
        }
    }
    /// <summary>
    /// HDLC source address; it reads as 1 and ignores writes for other protocols.
    /// </summary>
    public int SourceAddress
    {
        get
        {
            if (_protocol is Hdlc)
                return (_protocol as Hdlc).SourceAddress;
            return 1;
        }
        set
        {
            if (_protocol is Hdlc)
                (_protocol as Hdlc).SourceAddress = Convert.ToByte(value);
        }
    }
    public Connection Connection { get { return _connection; } }
    public DateType DateType { get { return _dateType; } set { _dateType = value; } }

    //Functions
    public  void Init(Connection connection, Protocol protocol)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Uses source address 1 and no encryption; trtNumber becomes the destination address.
    /// </summary>
    public void SetProtocol(ProtocolType protocol, int trtNumber)
    {
        SetProtocol(protocol, 1, trtNumber, EncryptionMode.None);
    }
    public void SetProtocol(ProtocolType protocol, int sourceAddress, int destinationAddress, EncryptionMode encryptionMode)
    {
        // Cleared first, so a ProtocolType with no case below leaves the device with no protocol.
        // Only RS485, RS485_AccessControl, Hdlc and GNetPlusMifare use the addresses. HDLC and
        // GNetPlus addresses must fit a byte or Convert.ToByte throws. Fuge and FugeF share
        // FugeProtocol, and the GPS variant gets this hardware as its Owner.
        _protocol = null;
        switch (protocol)
        {
            case ProtocolType.RS232:
                _protocol = new RS232();
                break;
            case ProtocolType.RS485:
                _protocol = new RS485(destinationAddress);
                break;
            case ProtocolType.RS485_AccessControl:
                _protocol = new RS485_AccessControl(destinationAddress);
                break;
            case ProtocolType.Bio:
                _protocol = new ProtocolBio();
                break;
            case ProtocolType.Suprema:
                _protocol = new ProtocolSuprema();
                break;
            case ProtocolType.RS485_GPS:
                _protocol = new RS485_GPS { Owner = this };
                break;
            case ProtocolType.Hdlc:
                _protocol = new Hdlc(Convert.ToByte(sourceAddress), Convert.ToByte(destinationAddress), encryptionMode);
                break;
            case ProtocolType.GNetPlusMifare:
                _protocol = new GNetPlus(Convert.ToByte(sourceAddress), Convert.ToByte(destinationAddress));
                break;
            case ProtocolType.Zk:
                _protocol = new ZkProtocol(); 
                break;
            case ProtocolType.SilkId:
                _protocol = new SilkProtocol();
                break;
            case ProtocolType.Fuge:
            case ProtocolType.FugeF:
                _protocol = new FugeProtocol();
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// Forwards raw text to the connection and returns its reply.
    /// </summary>
    public string SendCommand(string command)
    {
        return _connection.SendCommandAndGetResult(command);
    }

    internal void SetConnection(Connection connection)
    {
        _connection = connection;
        _connection.Owner = this; //every connection object has an couple connection
    }

    public virtual bool IsEmpty()
    {
        throw new NotImplementedException();
    }
    public virtual bool IsEmpty(DateTime beginDateTime, DateTime endDateTime)
    {
        throw new NotImplementedException();
    }
    public virtual string GetSerial()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Returns true when the device is reachable and, if hasCheckEmpty is set, IsEmpty does not
    /// throw. isConnectError stays true when connecting fails, or when a disconnected modem link is
    /// left alone because connectModemConnection is false. It becomes false once the connect step
    /// passes, so false with isConnectError false means the IsEmpty probe failed. IsEmpty throws
    /// NotImplementedException unless a subclass overrides it, which makes such a test fail.
    /// </summary>
    public bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, out bool isConnectError, bool hasCheckEmpty = true)
    {
        var result = true;
        isConnectError = true;
        // The state before the test. Only links that were not connected are disconnected
        // afterwards, so a link the caller had open stays open.
        var isConnected = _connection.Connected;
        try
        {
            if (!isConnected)
            {
                if (!_connection.Connected)
                {
                    if (_connection is ModemConnection)
                    {
                        if (connectModemConnection)
                            _connection.Connect();
                        else
                            return false;
                    }
                    else _connection.Connect();
                }
            }
            else if (!(_connection is ModemConnection))
                _connection.Connect(); //ping TestConnection

            isConnectError = false;
            if(hasCheckEmpty)
                IsEmpty();
        }
        catch (Exception)
        {
            result = false;
        }
        // Restores the prior state outside the try, so an exception from Disconnect reaches the
        // caller. A modem link is hung up only when disconnectModemConnection is true. The early
        // return for an unconnected modem skips this block, and no connect happened in that case.
        if (!isConnected)
        {
            if (_connection is ModemConnection)
            {
                if (disconnectModemConnection)
                    _connection.Disconnect(true);
            }
            else _connection.Disconnect(true);
        }
        return result;
    }

    public virtual  bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, bool hasCheckEmpty = true)
    {
        bool isConnectError;
        return TestConnection(connectModemConnection, disconnectModemConnection, out isConnectError, hasCheckEmpty);
    }
    /// <summary>
    /// Tests without dialing or hanging up modem links, so a disconnected modem connection returns
    /// false.
    /// </summary>
    public bool TestConnection(bool hasCheckEmpty = true)
    {
        return TestConnection(false, false, hasCheckEmpty);
    }

    public virtual void NextRecord()
    {
        throw new NotImplementedException();
    }
    public virtual Record GetRecord()
    {
        throw new NotImplementedException();
    }//Get one Record each time
    public virtual void Connect()
    {
        _connection.Connect();
    }

    public virtual bool Connected
    {
        get { return _connection != null && _connection.Connected; }
    }

    /// <summary>
    /// Cancels the pending operation on the connection before aborting its read.
    /// </summary>
    public void AbortRead()
    {
        _connection.CancelOperation();
        _connection.AbortRead();
    }
    public virtual void Disconnect()
    {
        if (_connection != null)
            _connection.Disconnect(true);
    }
    /// <summary>
    /// _operationCanceled is only set here; nothing in this class clears it.
    /// </summary>
    public virtual void CancelOperation()
    {
        _operationCanceled = true;
        _connection.CancelOperation();
    }
    public int RetryCount { get { return _connection.RetryCount; } }

    /// <summary>
    /// Returns true without network traffic when pingCheck is false. Otherwise it sends one ICMP
    /// echo with a 3000 ms timeout and returns whether the reply status is Success. A PingException
    /// yields false, while other exceptions from Ping.Send, such as for a null name, reach the
    /// caller.
    /// </summary>
    public bool PingHost(string nameOrAddress, bool pingCheck)
    {
        if (!pingCheck)
            return true;
        // The lock allows only one ping at a time per Hardware instance.
        lock (_pingCheckLock)
        {
            bool pingable = false;
            Ping pinger = null;
            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress, 3000);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException ex)
            {
                var message = ex.Message;
            }
            finally
            {
                // The Ping is disposed whether or not Send threw.
                if (pinger != null)
                    pinger.Dispose();
            }
            return pingable;
        }
    }
}
}
