using System;
#if _BRIRARIA_DLL_
using System.IO.Ports;
#endif
using System.Net.Sockets;

namespace TorleTor
{
    public partial class NewHardware
    {
        protected NewConnection ce;
        private Protocol _protocol;
        private short _Adress16;
        private DateType _dateType;
        protected bool _operationCanceled;

        public void Dispose()
        {
            Disconnect();
        }

        public Protocol Protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }

        public short Adress16
        {
            get { return _Adress16; }
            set { _Adress16 = value; }
        }

        public int TRTAdress
        {
            get
            {
                if (_protocol is RS485 || _protocol is RS485_AccessControl)
                    return (_protocol as RS485).Address;
                else if (_protocol is Hdlc)
                    return (_protocol as Hdlc).DestinationAddress;
                return 1;
            }
            set
            {
                if (_protocol is RS485 || _protocol is RS485_AccessControl)
                    (_protocol as RS485).Address = value;
                else if (_protocol is Hdlc)
                    (_protocol as Hdlc).DestinationAddress = Convert.ToByte(value);
            }
        }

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

        public NewConnection Connection
        {
            get { return ce; }
        }

        protected NewConnection CommunicationEngine
        {
            get { return ce; }
        }

        public DateType DateType
        {
            get { return _dateType; }
            set { _dateType = value; }
        }

        public void SetProtocol(ProtocolType protocol, int trtNumber)
        {
            SetProtocol(protocol, 1, trtNumber, EncryptionMode.None);
        }

        public void SetProtocol(ProtocolType protocol, int sourceAddress, int destinationAddress, EncryptionMode encryptionMode)
        {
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
                    _protocol = new RS485_GPS();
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
            }
        }

        public string SendCommand(string command)
        {
            return ce.SendCommandAndGetResult(command);
        }

        internal void SetConnection(NewConnection connection)
        {
            ce = connection;
            ce.Owner = this;
        }

        public bool TestConnection(bool connectModemConnection, bool disconnectModemConnection, out bool isConnectError)
        {
            bool result = true;
            isConnectError = true;

            bool b = ce.Connected;
            try
            {
                if (b == false)
                {
                    if (!ce.Connected)
                        ce.Connect();
                }
                else
                    ce.Connect();
                isConnectError = false;
                IsEmpty();
            }
            catch (System.Exception e)
            {
                result = false;
            }
            if (b == false)
                ce.Disconnect();
            return result;
        }

        public virtual bool TestConnection(bool connectModemConnection, bool disconnectModemConnection)
        {
            bool tempBool;
            return TestConnection(connectModemConnection, disconnectModemConnection, out tempBool);
        }

        public bool TestConnection()
        {
            return TestConnection(false, false);
        }

        public virtual bool IsEmpty()
        {
            throw new NotImplementedException();
        }

        public virtual string GetSerial()
        {
            throw new NotImplementedException();
        }

        public virtual void NextRecord()
        {
            throw new NotImplementedException();
        }

        public virtual Record GetRecord()
        {
            throw new NotImplementedException();
        }

        public virtual void Connect()
        {
            ce.Connect();
        }

        public virtual bool Connected
        {
            get { return ce.Connected; }
        }

        public void AbortRead()
        {
            ce.CancelOperation();
            ce.AbortRead();
        }

        public virtual void Disconnect()
        {
            ce.Disconnect();
        }

        public virtual void CancelOperation()
        {
            _operationCanceled = true;
            ce.CancelOperation();
        }

        public virtual int RetryCount
        {
            get
            {
                return ce.RetryCount;
            }
        }
    }
}
