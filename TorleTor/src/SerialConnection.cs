/*
 * Opens serial COM ports and lets several SerialConnection instances share one open SerialPort,
 * keyed by port name in a static list of PortData entries. Connect creates or reuses the port
 * through CreateAndOpenSerialPort, then adopts the entry's lock objects and Initialized flag.
 * Disconnect leaves the entry and closes the port only when no instance remains. Write splits
 * large buffers into timed chunks. Read polls a port whose own read timeout is 1 ms, so a read
 * finding no data ends almost at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using FP_CLOCKLib;
using TorleTor.Utilities;

namespace TorleTor
{
    public class SerialConnection : Connection
    {

        /// <summary>
        /// Writes of this many bytes or more are sent in chunks of this size with a 5 ms pause
        /// between chunks.
        /// </summary>
        public int MaxPacketSize = 512;
        private static readonly object _serialPortsListLock = new object();
        /// <summary>
        /// One entry per open port name, shared by every instance in the process and always
        /// accessed under _serialPortsListLock.
        /// </summary>
        private static readonly List<PortData> _serialPortsList = new List<PortData>();
        /// <summary>
        /// Value reported by RetryCount; the default here is 5.
        /// </summary>
        private int _retryCount = 5;

        /// <summary>
        /// Defaults: COM1 at 9600 baud, no parity, 3000 ms read and incomplete-read timeouts and a
        /// 1000 ms write timeout. Nothing is opened until Connect.
        /// </summary>
        public SerialConnection()
        {
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            _portNumber = 1;
            _baudRate = 9600;
            _parity = Parity.None;
            DataRecievedSubscribedCount = 0;
        }

        public SerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut,
            int writeTimeOut)
        {
            ReadTimeout = readTimeOut;
            // This overload has no separate incomplete-read value, so ReadTimeout is reused for
            // it.
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;
            Logger.Log(TraceEventType.Verbose,
                "Create serial connention with this properties in SerialConnection class constructor: " +
                Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine +
                "BaudRate: " + _baudRate + Environment.NewLine + "Parity: " + _parity + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine);
        }
        /// <summary>
        /// Serial connection constructor with readIncompleteTimeout argument
        /// </summary>
        /// <param name="portNumber">serial port number</param>
        /// <param name="baudRate">port baud rate</param>
        /// <param name="parity">serial connection parity</param>
        /// <param name="readTimeOut">read timeout</param>
        /// <param name="writeTimeOut">write timeout</param>
        /// <param name="readInCompleteTimeout">read incomplete timeout</param>
        public SerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut,
            int writeTimeOut, int readInCompleteTimeout)
        {
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;
            Logger.Log(TraceEventType.Verbose,
                "Create serial connention with this properties in SerialConnection class constructor: " +
                Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine +
                "BaudRate: " + _baudRate + Environment.NewLine + "Parity: " + _parity + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine +
                "ReadInCompleteTimeOut: " + readInCompleteTimeout + Environment.NewLine);
        }
        /// <summary>
        /// Serial connection constructor with all arguments
        /// </summary>
        /// <param name="portNumber">serial port number</param>
        /// <param name="baudRate">port baud rate</param>
        /// <param name="parity">serial connection parity</param>
        /// <param name="readTimeOut">read timeout</param>
        /// <param name="writeTimeOut">write timeout</param>
        /// <param name="readInCompleteTimeout">read incomplete timeout</param>
        /// <param name="waitBeforeRead">wait before any read</param>
        public SerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut,
            int writeTimeOut, int readInCompleteTimeout, int waitBeforeRead)
        {
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            // Only this constructor sets WaitBeforeRead; the others leave the value the base class
            // gives it.
            WaitBeforeRead = waitBeforeRead;
            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;
            Logger.Log(TraceEventType.Verbose,
                "Create serial connention with this properties in SerialConnection class constructor: " +
                Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine +
                "BaudRate: " + _baudRate + Environment.NewLine + "Parity: " + _parity + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine +
                "ReadInCompleteTimeOut: " + readInCompleteTimeout + Environment.NewLine);
        }
        /// <summary>
        /// May be the same SerialPort object that other instances on this port use. Disconnect
        /// clears it, which sends the next Connect back through CreateAndOpenSerialPort.
        /// </summary>
        protected SerialPort _serialPort;
        /// <summary>
        /// Number of handlers attached through the DataReceived event below.
        /// </summary>
        public int DataRecievedSubscribedCount { get; set; }
        public SerialPort Socket
        {
            get
            {
                return _serialPort;
            }
            set
            {
                _serialPort = value;
            }
        }
        /// <summary>
        /// Hides the base event and forwards handlers straight to the SerialPort. Add raises the
        /// counter before attaching and throws MemberAccessException once it passes 1, so a second
        /// handler is never attached. Remove lowers the counter, detaches the handler, and throws
        /// if the counter is still above zero.
        /// </summary>
        public new event SerialDataReceivedEventHandler DataReceived
        {
            add
            {
                // With no port yet, the handler is dropped without being counted, so subscribe
                // only after Connect has created the port.
                if (_serialPort == null)
                    return;
                DataRecievedSubscribedCount++;
                if (DataRecievedSubscribedCount > 1)
                    throw new MemberAccessException("DataReceived is subscribed more than 1");
                _serialPort.DataReceived += value;
            }
            remove
            {
                if (_serialPort == null)
                    return;
                if (DataRecievedSubscribedCount > 0)
                    DataRecievedSubscribedCount--;
                _serialPort.DataReceived -= value;
                if (DataRecievedSubscribedCount > 0)
                    throw new MemberAccessException("DataReceived is subscribed more than 1");
            }
        }


        private int _portNumber;
        public int PortNumber
        {
            get
            {
                return _portNumber;
            }
            set
            {
                _portNumber = value;
            }
        }

        private int _baudRate;
        /// <summary>
        /// A changed rate is not pushed to an open port; it disconnects instead. Disconnect clears
        /// _serialPort, so the next Connect runs CreateAndOpenSerialPort, which writes the new rate
        /// to the port. Errors from Disconnect are ignored. Setting the current value does nothing.
        /// </summary>
        public override int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                    try
                    {
                        Disconnect();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private Parity _parity;
        public Parity Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }

        #region Private helper methods

        /// <summary>
        /// Linear search by port name under the list lock; returns the first match, or null when
        /// the name is not listed.
        /// </summary>
        private PortData GetFromActiveSerialPortsList(string portName)
        {
            lock (_serialPortsListLock)
            {
                PortData resultPort = null;
                for (int i = 0; i < _serialPortsList.Count; i++)
                {
                    if ((string)_serialPortsList[i].Data == portName)
                    {
                        resultPort = _serialPortsList[i];
                        break;
                    }
                }
                return resultPort;
            }
        }
        /// <summary>
        /// Records the initialized state on the shared entry so that connections joining later read
        /// it in CreateAndOpenSerialPort. An unlisted name is ignored.
        /// </summary>
        protected void SetInitializedStateInActiveSerialPortsList(string portName, bool initializedState)
        {
            lock (_serialPortsListLock)
            {
                for (int i = 0; i < _serialPortsList.Count; i++)
                {
                    if ((string)_serialPortsList[i].Data == portName)
                    {
                        _serialPortsList[i].Initialized = initializedState;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// If another instance has already opened this COM name, its SerialPort is reused;
        /// otherwise a new port is configured, opened and listed. In both cases this instance joins
        /// the entry's active connections and takes the entry's four lock objects. As a result,
        /// every instance on one port serializes its commands through the same locks.
        /// </summary>
        private void CreateAndOpenSerialPort()
        {
            // PortNumber 3 gives COM3, which is both the device name and the key in the static
            // list.
            var portName = "COM" + PortNumber;
            PortData portData = GetFromActiveSerialPortsList(portName);

            if (portData == null)
            {
                _serialPort = SerialPortEvents.Watch(new SerialPort());
                _serialPort.PortName = portName;
                _serialPort.StopBits = StopBits.One;
                _serialPort.Handshake = Handshake.None;
                _serialPort.DataBits = 8;
                _serialPort.RtsEnable = true;
                _serialPort.DtrEnable = true;

                _serialPort.BaudRate = BaudRate;
                _serialPort.Parity = Parity;
                // The port's own read timeout is 1 ms; Read waits by retrying with sleeps, and
                // this class's ReadTimeout is not passed to the port here.
                _serialPort.ReadTimeout = 1;
                _serialPort.WriteTimeout = WriteTimeout;
                _serialPort.ReadBufferSize = ReadBufferSize;
                _serialPort.WriteBufferSize = WriteBufferSize;
                _serialPort.Close();
                _serialPort.Open();

                // A new entry starts with Initialized false and its own fresh lock objects.
                portData = new PortData(new object(), new object(), new object(), new object(), _serialPort, portName, false);
                lock (_serialPortsListLock)
                {
                    _serialPortsList.Add(portData);
                }
            }
            else
            {
                // On a reused port, baud rate, parity and write timeout are overwritten with this
                // instance's values, which changes them for every instance sharing the port. The 1
                // ms read timeout set at creation stays.
                _serialPort = (SerialPort)portData.Port;
                _serialPort.BaudRate = BaudRate;
                _serialPort.Parity = Parity;
                _serialPort.WriteTimeout = WriteTimeout;
            }
            // Joining the entry's active connections is what keeps the port open until the last
            // sharing instance disconnects.
            ConnectionPortData = portData;
            ConnectionPortData.AddActiveConnections(this);


            SendCommandLock = portData.SendCommandLock;
            GetResultLock = portData.GetResultLock;
            SendCommandAndGetResultLock = portData.SendCommandAndGetResultLock;
            SendCommandAndGetResultExtendedLock = portData.SendCommandAndGetResultExtendedLock;
            Initialized = portData.Initialized;


        }

        #endregion

        #region Public methods

        /// <summary>
        /// A port is created or reused only when this instance holds none. A held port that is
        /// closed is reopened. IOException and UnauthorizedAccessException are logged and rethrown,
        /// while any other exception is only logged, so callers should check Connected afterwards.
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (_serialPort == null)
                {
                    CreateAndOpenSerialPort();
                }
                if (_serialPort != null)
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }

                Logger.Log(TraceEventType.Verbose,
                    "Connection is Connected, in SerialConnection class,Connect method");
            }
            catch (IOException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception during openning connection in SerialConnection class,Connect method:" +
                    Environment.NewLine + ex.Message);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception during openning connection in SerialConnection class,Connect method:" +
                    Environment.NewLine + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception during openning connection in SerialConnection class,Connect method:" +
                    Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Runs the base disconnect first, then leaves the shared entry. When no instance remains,
        /// the SerialPort is closed, ignoring close errors, and the entry is removed, so the next
        /// Connect on that name opens the port fresh. _serialPort is cleared in every case.
        /// </summary>
        public override void Disconnect(bool closeHdlcSession = true)
        {
            base.Disconnect(closeHdlcSession);
            if (ConnectionPortData != null)
            {
                ConnectionPortData.RemoveActiveConnections(this);

                lock (_serialPortsListLock)
                {
                    if (ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        try
                        {
                            _serialPort.Close();
                        }
                        catch { }
                        _serialPortsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
            }

            _serialPort = null;
        }

        /// <summary>
        /// Reflects IsOpen of the held SerialPort. It returns false once this instance has
        /// disconnected, even while others still hold the port open.
        /// </summary>
        public override bool Connected
        {
            get
            {
                if (_serialPort != null)
                    return _serialPort.IsOpen;
                return false;
            }
        }

        public override int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// Buffers shorter than MaxPacketSize go out in one call. Longer ones go out in full chunks
        /// with a 5 ms sleep after each, then the remainder. For example, 1100 bytes with 512 are
        /// sent as 512, 512, then 88. When count is an exact multiple of the chunk size, the final
        /// call writes zero bytes. Only TimeoutException is caught here; it is logged and rethrown.
        /// </summary>
        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {

                if (count < MaxPacketSize)
                {
                    _serialPort.Write(buffer, offset, count);
                }
                else
                {
                    int toatlWritten = 0;
                    while (true)
                    {
                        if (toatlWritten + MaxPacketSize <= count)
                        {
                            _serialPort.Write(buffer, offset + toatlWritten, MaxPacketSize);
                            toatlWritten += MaxPacketSize;
                            Thread.Sleep(5);
                            continue;
                        }
                        else
                        {
                            _serialPort.Write(buffer, offset + toatlWritten, count - toatlWritten);
                            break;
                        }
                    }
                }
                Logger.Log(TraceEventType.Verbose,
                    "Successfully write data in SerialConnection class, Write method");
            }
            catch(TimeoutException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Write method: " + Environment.NewLine +
                    ex.Message);
                throw;
            }
        }

        /// <summary>
        /// When bytes are waiting, count is capped at BytesToRead, measured once at entry. The loop
        /// then reads until count is reached, sleeping 100 ms after each short read, for at most
        /// 500 tries, which is about 50 seconds. For example, count 64 with 10 bytes waiting reads
        /// 10 and returns. With nothing waiting, all 64 are asked for, and the 1 ms port timeout
        /// usually ends the first read with TimeoutException.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            try
            {
                if (_serialPort.BytesToRead > 0)
                {
                    count = Math.Min(count, _serialPort.BytesToRead);
                }
                for (int i = 0; i < 500 && (totalRead < count); i++)
                {
                    totalRead = totalRead +
                                _serialPort.Read(buffer, offset + totalRead, count - totalRead);
                    if (totalRead < count)
                    {
                        Thread.Sleep(100);
                    }
                }
                Logger.Log(TraceEventType.Verbose,
                    "Successfully read data in SerialConnection class, Read method");
                return totalRead;
            }
            catch (TimeoutException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method: " + Environment.NewLine +
                    ex.Message);
                // A timeout ends the read with what came before it; other errors come back as
                // zero bytes read rather than as an exception.
                return totalRead;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method" + Environment.NewLine +
                    ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// The array is shrunk to the bytes actually read.
        /// </summary>
        public override byte[] Read(int count)
        {
            var result = new byte[count];
            // For example, Read(100) that receives 12 bytes returns a 12-byte array, and a read
            // that gets nothing returns an empty array.
            Array.Resize(ref result, Read(result, 0, count));
            return result;
        }

        /// <summary>
        /// Initialize and FinalizeConnection do no work on a serial link and always report success.
        /// </summary>
        public override bool Initialize()
        {
            return true;
        }
        public override bool FinalizeConnection()
        {
            return true;
        }
        #endregion
    }
}
