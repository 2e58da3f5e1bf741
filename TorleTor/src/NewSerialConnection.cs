/*
 * Serial-port transport for a device. It opens one SerialPort per port name, shared by all
 * instances through a static list, and a driver event handler collects incoming bytes in a store.
 * SendCommandAndGetResult and GetResult poll on a timer: they call ProcessRecievedData to cut the
 * stored bytes into packets on a queue, then take a packet from that queue. The order is Connect
 * (create or reuse the port, attach the handler, open, flush), then send and poll, then
 * Disconnect. Static helpers unstuff and check framed packets with a CRC-16, and other helpers
 * convert dates and numbers to and from device byte layouts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace TorleTor
{
	public class NewSerialConnection : Device
	{
		/// <summary>
		/// Same value as the chunk size and the single-write limit that Write uses as a literal.
		/// </summary>
		private const int MaxPacketSize = 512;

		/// <summary>
		/// Same value as the driver read buffer size set in CreateAndOpenSerialPort.
		/// </summary>
		private const int ReadBufferSize = 204800;

		private const int WriteBufferSize = 8192;

		private const int RetryCountConnect = 6;

		private const int MaxPointer = 58879;

		private readonly int _sourceAddress;

		private readonly int _destinationAddress;

		/// <summary>
		/// Serializes writes and whole send-and-wait exchanges. Monitor locks are reentrant, so
		/// SendCommand can take this lock again on the same thread inside SendCommandAndGetResult
		/// without blocking.
		/// </summary>
		private readonly object _sendCommandLock = new object();

		/// <summary>
		/// Guards _recieveDataList, the queue of complete packets waiting to be taken by the
		/// polling methods.
		/// </summary>
		private readonly object _recievedDataListLock = new object();

		/// <summary>
		/// Guards _recievedBytesRepository, which the driver event thread appends to while the
		/// polling methods cut packets out of it.
		/// </summary>
		private readonly object _recievedBytesRepositoryLock = new object();

		private readonly string _portName;

		private readonly List<byte[]> _events;

		private bool _lastGetRecordIsEmptyStatus;

		private byte _lastExecutedCommandCode;

		/// <summary>
		/// Raw bytes received and not yet moved into a packet. It is null until the first flush or
		/// receive event, and FlushSerialPort resets it to an empty array.
		/// </summary>
		private byte[] _recievedBytesRepository;

		/// <summary>
		/// Packets cut from the byte store, oldest first. The Get* methods remove each packet as
		/// they return it.
		/// </summary>
		private List<byte[]> _recieveDataList;

		private int _retryCount = 5;

		/// <summary>
		/// Set on every receive event and cleared when ProcessRecievedData extracts a framed
		/// packet. When true, bytes arrived but no packet was formed from them yet.
		/// </summary>
		private bool _recievebyteFlag;

		private static object _serialPortsListLock = new object();

		/// <summary>
		/// Shared by every instance in the process and keyed by port name, so two connections on
		/// the same COM number get the same SerialPort object.
		/// </summary>
		private static List<PortData> _serialPortsList = new List<PortData>();

		private const int MaxEventCountDump = 180;

		public int RetryCount
		{
			get
			{
				return this._retryCount;
			}
			set
			{
				this._retryCount = value;
			}
		}

		public Hardware Owner { get; set; }

		public int DataRecievedSubscribedCount { get; set; }

		public int ReadTimeout;

		/// <summary>
		/// The default constructor replaces this 2000 with 1000. The value reaches the port only
		/// inside CreateAndOpenSerialPort.
		/// </summary>
		private int WriteTimeout = 2000;

		private int ReadInCompleteTimeOut;

		private int WaitBeforeRead;

		protected SerialPort _serialPort;

		private int _portNumber;

		private int _baudRate;

		private Parity _parity;

		/// <summary>
		/// Forwards subscriptions straight to the underlying SerialPort, and only one subscriber is
		/// allowed. While no port exists, add and remove are silently ignored.
		/// </summary>
		public event SerialDataReceivedEventHandler DataReceived
		{
			add
			{
				if (this._serialPort == null)
				{
					return;
				}
				// The count is raised before the check. A second add therefore leaves it at 2 and
				// throws before attaching the handler.
				this.DataRecievedSubscribedCount++;
				if (this.DataRecievedSubscribedCount > 1)
				{
					throw new MemberAccessException("DataReceived is subscribed more than 1");
				}
				this._serialPort.DataReceived += new SerialDataReceivedEventHandler(value);
			}
			remove
			{
				if (this._serialPort == null)
				{
					return;
				}
				// Removal lowers the count first and detaches the handler. It then throws if a
				// subscriber still remains counted, for example when the count was 2 before this
				// call.
				if (this.DataRecievedSubscribedCount > 0)
				{
					this.DataRecievedSubscribedCount--;
				}
				this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(value);
				if (this.DataRecievedSubscribedCount > 0)
				{
					throw new MemberAccessException("DataReceived is subscribed more than 1");
				}
			}
		}

		public int PortNumber
		{
			get
			{
				return this._portNumber;
			}
			set
			{
				this._portNumber = value;
			}
		}

		public int BaudRate
		{
			get
			{
				return this._baudRate;
			}
			set
			{
				// A new value closes and drops the port, ignoring any error. Connect must run
				// again to reopen it with the new rate. Setting the same value does nothing.
				if (this._baudRate != value)
				{
					this._baudRate = value;
					try
					{
						this.Disconnect();
					}
					catch
					{
					}
				}
			}
		}

		public Parity Parity
		{
			get
			{
				return this._parity;
			}
			// Unlike BaudRate, a change here does not disconnect. It reaches the port only on the
			// next CreateAndOpenSerialPort.
			set
			{
				this._parity = value;
			}
		}

		/// <summary>
		/// Linear search under the shared lock. It returns the first entry whose Data equals
		/// portName, or null if there is none.
		/// </summary>
		private PortData GetFromActiveSerialPortsList(string portName)
		{
			PortData result;
			lock (NewSerialConnection._serialPortsListLock)
			{
				PortData tmpPd = null;
				for (int i = 0; i < NewSerialConnection._serialPortsList.Count; i++)
				{
					if (NewSerialConnection._serialPortsList[i].Data == portName)
					{
						tmpPd = NewSerialConnection._serialPortsList[i];
						break;
					}
				}
				result = tmpPd;
			}
			return result;
		}

		/// <summary>
		/// Sets Initialized on the matching shared entry. If no entry has that name, nothing
		/// changes.
		/// </summary>
		protected void SetInitializedStateInActiveSerialPortsList(string portName, bool initializedState)
		{
			lock (NewSerialConnection._serialPortsListLock)
			{
				for (int i = 0; i < NewSerialConnection._serialPortsList.Count; i++)
				{
					if (NewSerialConnection._serialPortsList[i].Data == portName)
					{
						NewSerialConnection._serialPortsList[i].Initialized = initializedState;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Only builds or reuses the SerialPort object; opening it is left to Connect. A reused
		/// port gets this instance's baud rate, parity and write timeout, which replace those of
		/// any other user of the same name.
		/// </summary>
		private void CreateAndOpenSerialPort()
		{
			try
			{
				// For example, PortNumber 3 gives "COM3".
				string name = "COM" + this.PortNumber;
				PortData pd = this.GetFromActiveSerialPortsList(name);
				if (pd == null)
				{
					this._serialPort = new SerialPort
					{
						PortName = name,
						StopBits = StopBits.One,
						Handshake = Handshake.None,
						DataBits = 8,
						RtsEnable = true,
						DtrEnable = true,
						BaudRate = this.BaudRate,
						Parity = this.Parity,
						WriteTimeout = this.WriteTimeout,
						ReadBufferSize = 204800,
						WriteBufferSize = 8192
					};
					pd = new PortData(new object(), new object(), new object(), new object(), this._serialPort, name, false);
					// Added under the shared lock so that later instances asking for the same name
					// find and reuse this SerialPort.
					lock (NewSerialConnection._serialPortsListLock)
					{
						NewSerialConnection._serialPortsList.Add(pd);
					}
				}
				else
				{
					this._serialPort = (SerialPort)pd.Port;
					this._serialPort.BaudRate = this.BaudRate;
					this._serialPort.Parity = this.Parity;
					this._serialPort.WriteTimeout = this.WriteTimeout;
				}
			}
			catch (Exception exp)
			{
				// On any failure the error is logged, the port is dropped through Disconnect, and
				// the exception is rethrown to Connect.
				Logger.Log(TraceEventType.Error, exp.Message);
				this.Disconnect();
				throw;
			}
		}

		/// <summary>
		/// Defaults: COM1, 9600 baud, no parity, 3000 ms read and incomplete-read timeouts, 1000 ms
		/// write timeout.
		/// </summary>
		public NewSerialConnection()
		{
			this._recieveDataList = new List<byte[]>();
			this.ReadTimeout = 3000;
			this.ReadInCompleteTimeOut = 3000;
			this.WriteTimeout = 1000;
			this._portNumber = 1;
			this._baudRate = 9600;
			this._parity = Parity.None;
			this.DataRecievedSubscribedCount = 0;
		}

		/// <summary>
		/// The incomplete-read timeout is set equal to the read timeout.
		/// </summary>
		public NewSerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut)
		{
			this._recieveDataList = new List<byte[]>();
			this.ReadTimeout = readTimeOut;
			this.ReadInCompleteTimeOut = readTimeOut;
			this.WriteTimeout = writeTimeOut;
			this._portNumber = portNumber;
			this._baudRate = baudRate;
			this._parity = parity;
			this.DataRecievedSubscribedCount = 0;
			Logger.Log(TraceEventType.Verbose, string.Concat(new object[]
			{
				"Create serial connention with this properties in SerialConnection class constructor: ",
				Environment.NewLine,
				"Port Name: ",
				this._portNumber,
				Environment.NewLine,
				"BaudRate: ",
				this._baudRate,
				Environment.NewLine,
				"Parity: ",
				this._parity,
				Environment.NewLine,
				"ReadTimeout: ",
				this.ReadTimeout,
				Environment.NewLine,
				"WriteTimeout: ",
				this.WriteTimeout,
				Environment.NewLine
			}));
		}

		/// <summary>
		/// Same as the previous constructor, but with a separate incomplete-read timeout.
		/// </summary>
		public NewSerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
		{
			this._recieveDataList = new List<byte[]>();
			this.ReadTimeout = readTimeOut;
			this.WriteTimeout = writeTimeOut;
			this.ReadInCompleteTimeOut = readInCompleteTimeout;
			this._portNumber = portNumber;
			this._baudRate = baudRate;
			this._parity = parity;
			this.DataRecievedSubscribedCount = 0;
			Logger.Log(TraceEventType.Verbose, string.Concat(new object[]
			{
				"Create serial connention with this properties in SerialConnection class constructor: ",
				Environment.NewLine,
				"Port Name: ",
				this._portNumber,
				Environment.NewLine,
				"BaudRate: ",
				this._baudRate,
				Environment.NewLine,
				"Parity: ",
				this._parity,
				Environment.NewLine,
				"ReadTimeout: ",
				this.ReadTimeout,
				Environment.NewLine,
				"WriteTimeout: ",
				this.WriteTimeout,
				Environment.NewLine,
				"ReadInCompleteTimeOut: ",
				readInCompleteTimeout,
				Environment.NewLine
			}));
		}

		/// <summary>
		/// Same as the previous constructor, plus a wait-before-read value that is stored only.
		/// </summary>
		public NewSerialConnection(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut, int readInCompleteTimeout, int waitBeforeRead)
		{
			this._recieveDataList = new List<byte[]>();
			this.ReadTimeout = readTimeOut;
			this.WriteTimeout = writeTimeOut;
			this.ReadInCompleteTimeOut = readInCompleteTimeout;
			this.WaitBeforeRead = waitBeforeRead;
			this._portNumber = portNumber;
			this._baudRate = baudRate;
			this._parity = parity;
			this.DataRecievedSubscribedCount = 0;
			Logger.Log(TraceEventType.Verbose, string.Concat(new object[]
			{
				"Create serial connention with this properties in SerialConnection class constructor: ",
				Environment.NewLine,
				"Port Name: ",
				this._portNumber,
				Environment.NewLine,
				"BaudRate: ",
				this._baudRate,
				Environment.NewLine,
				"Parity: ",
				this._parity,
				Environment.NewLine,
				"ReadTimeout: ",
				this.ReadTimeout,
				Environment.NewLine,
				"WriteTimeout: ",
				this.WriteTimeout,
				Environment.NewLine,
				"ReadInCompleteTimeOut: ",
				readInCompleteTimeout,
				Environment.NewLine
			}));
		}

		public override void Connect()
		{
			try
			{
				// A port is created only when this instance holds none. After Disconnect it is
				// null, so the next Connect looks up the shared list again.
				if (this._serialPort == null)
				{
					this.CreateAndOpenSerialPort();
				}
				// The receive handler is removed before it is attached, so repeated Connect calls
				// never hang it on the port twice and a shared port that is already open still gets it.
				if (this._serialPort != null)
				{
					this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.SerialPortOnDataReceived);
					this._serialPort.DataReceived += new SerialDataReceivedEventHandler(this.SerialPortOnDataReceived);
					if (!this._serialPort.IsOpen)
					{
						this._serialPort.Open();
					}
				}
				// Runs after Open so that the in and out buffers of the driver are discarded too,
				// together with the local byte store and packet queue.
				this.FlushSerialPort();
				Logger.Log(TraceEventType.Verbose, "Connection is Connected, in SerialConnection class,Connect method");
			}
			catch (IOException ioExp)
			{
				Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:" + Environment.NewLine + ioExp.Message);
				throw;
			}
			catch (UnauthorizedAccessException uae)
			{
				Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:" + Environment.NewLine + uae.Message);
				throw;
			}
			catch (Exception exp)
			{
				// Exceptions other than I/O and access errors are logged and not rethrown. Callers
				// should check Connected after Connect.
				Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:" + Environment.NewLine + exp.Message);
			}
		}

		/// <summary>
		/// Dispose already nulls the port; the assignment here keeps Disconnect safe if Dispose
		/// changes.
		/// </summary>
		public override void Disconnect()
		{
			this.Dispose();
			this._serialPort = null;
		}

		/// <summary>
		/// Flushes, detaches the receive handler, then closes and disposes the port. With no port
		/// it does nothing, so repeated calls are harmless.
		/// </summary>
		public void Dispose()
		{
			if (this._serialPort != null)
			{
				this.FlushSerialPort();
				this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(this.SerialPortOnDataReceived);
				this._serialPort.Close();
				this._serialPort.Dispose();
				this._serialPort = null;
			}
		}

		public override bool Connected
		{
			get
			{
				return this._serialPort != null && this._serialPort.IsOpen;
			}
		}

		/// <summary>
		/// Blocking read straight from the port. Any exception, timeout included, is logged and
		/// reported as 0 bytes, so callers cannot tell no data from failure.
		/// </summary>
		protected int Read(byte[] buffer, int offset, int count)
		{
			int numBytes;
			try
			{
				numBytes = this._serialPort.Read(buffer, offset, count);
				Logger.Log(TraceEventType.Verbose, "Successfully read data in SerialConnection class, Read method");
			}
			catch (TimeoutException tmExp)
			{
				Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method: " + Environment.NewLine + tmExp.Message);
				numBytes = 0;
			}
			catch (Exception exp)
			{
				Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + exp.Message);
				numBytes = 0;
			}
			return numBytes;
		}

		public bool Initialize()
		{
			return true;
		}

		public bool FinalizeConnection()
		{
			return true;
		}

		/// <summary>
		/// Runs on the driver's event thread. It takes whatever is waiting in the driver and
		/// appends it to the byte store; packet cutting happens later, in the polling thread.
		/// </summary>
		private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
		{
			try
			{
				this._recievebyteFlag = true;
				object recievedBytesRepositoryLock = this._recievedBytesRepositoryLock;
				lock (recievedBytesRepositoryLock)
				{
					if (this._recievedBytesRepository == null)
					{
						this._recievedBytesRepository = new byte[0];
					}
					// BytesToRead is sampled once. Bytes that arrive after this read are picked up
					// by the next event.
					byte[] recievedByte = new byte[this._serialPort.BytesToRead];
					this._serialPort.Read(recievedByte, 0, recievedByte.Length);
					Logger.Log(TraceEventType.Verbose, "Byte Recieved");
					Logger.Log(TraceEventType.Verbose, this.CreatePacketLogString(recievedByte));
					int beforIndex = this._recievedBytesRepository.Length;
					// Grows the store by the new chunk and copies it after the old bytes. For
					// example, a 5-byte store plus a 3-byte chunk becomes 8 bytes.
					Array.Resize<byte>(ref this._recievedBytesRepository, beforIndex + recievedByte.Length);
					Array.Copy(recievedByte, 0, this._recievedBytesRepository, beforIndex, recievedByte.Length);
				}
			}
			catch (Exception exp)
			{
				Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method" + Environment.NewLine + exp.Message);
			}
		}

		/// <summary>
		/// Returns null when the queue is empty; otherwise it removes and returns the oldest
		/// packet.
		/// </summary>
		private byte[] GetFirstRecievedPacket()
		{
			if (this._recieveDataList.Count == 0)
			{
				return null;
			}
			byte[] result = this._recieveDataList[0];
			object recievedDataListLock = this._recievedDataListLock;
			lock (recievedDataListLock)
			{
				this._recieveDataList.RemoveAt(0);
			}
			return result;
		}

		/// <summary>
		/// Returns and removes the first packet whose bytes at startIndex match compareArray, or
		/// null if none match. A packet shorter than startIndex + compareArray.Length is passed over.
		/// </summary>
		private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
		{
			byte[] result;
			object recievedDataListLock = this._recievedDataListLock;
			lock (recievedDataListLock)
			{
				byte[] res = null;
				foreach (byte[] packet in this._recieveDataList)
				{
					if (packet.Length < startIndex + compareArray.Length)
						continue;
					// Copies the candidate slice and compares it byte by byte with compareArray.
					// An empty compareArray matches the first packet.
					byte[] comparingArray = new byte[compareArray.Length];
					Array.Copy(packet, startIndex, comparingArray, 0, compareArray.Length);
					bool isPacket = true;
					for (int i = 0; i < compareArray.Length; i++)
					{
						if (compareArray[i] != comparingArray[i])
						{
							isPacket = false;
							break;
						}
					}
					if (isPacket)
					{
						res = packet;
						// Removing while enumerating is allowed here only because the loop breaks
						// right after. Another iteration would make the enumerator throw.
						this._recieveDataList.Remove(packet);
						break;
					}
				}
				result = res;
			}
			return result;
		}

		/// <summary>
		/// Empties the local byte store and packet queue, each under its own lock. The finally
		/// block discards the driver's buffers even if clearing fails, but only while the port is
		/// open.
		/// </summary>
		private void FlushSerialPort()
		{
			try
			{
				object recievedBytesRepositoryLock = this._recievedBytesRepositoryLock;
				lock (recievedBytesRepositoryLock)
				{
					this._recievedBytesRepository = new byte[0];
				}
				recievedBytesRepositoryLock = this._recievedDataListLock;
				lock (recievedBytesRepositoryLock)
				{
					this._recieveDataList.Clear();
				}
			}
			catch (Exception exp)
			{
				Logger.Log(TraceEventType.Error, exp.Message);
			}
			finally
			{
				if (this._serialPort != null && this._serialPort.IsOpen)
				{
					this._serialPort.DiscardInBuffer();
					this._serialPort.DiscardOutBuffer();
				}
			}
		}

		/// <summary>
		/// Buffers under 512 bytes go out in one call. Larger ones go in 512-byte chunks with a 5
		/// ms pause between them; for example, 1200 bytes are sent as 512, 512 and 176. Timeouts
		/// are logged and rethrown, and other exceptions pass through unlogged.
		/// </summary>
		private void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				Logger.Log(TraceEventType.Verbose, "Write on Port");
				Logger.Log(TraceEventType.Verbose, this.CreatePacketLogString(buffer));
				if (count < 512)
				{
					this._serialPort.Write(buffer, offset, count);
				}
				else
				{
					int recentIndex = 0;
					while (true)
					{
						if (recentIndex + 512 <= count)
						{
							this._serialPort.Write(buffer, offset + recentIndex, 512);
							recentIndex += 512;
						}
						else
						{
							this._serialPort.Write(buffer, offset + recentIndex, count - recentIndex);
							break;
						}
						Thread.Sleep(5);
					}
				}
			}
			catch (TimeoutException tmExp)
			{
				Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Write method: " + Environment.NewLine + tmExp.Message);
				throw;
			}
		}

		/// <summary>
		/// Sends one command, then polls for the reply. Each send attempt runs
		/// retryCountForGetHdlcPacket polls, sleeping sleepBetweenGetResult ms before each one, and
		/// a 500 ms pause follows every attempt. With the defaults, that is about 500 ms of polling
		/// plus 500 ms before null is returned. The reply comes back as code page 1252 text.
		/// Connect must have run first so that the byte store is not null.
		/// </summary>
		public string SendCommandAndGetResult(string command, bool clearRecieveDataList = false, int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true)
		{
			object sendCommandLock = this._sendCommandLock;
			string result;
			lock (sendCommandLock)
			{
				int sendWriteLoopCounter = 0;
				for (int numberOfSendTry = 0; numberOfSendTry < retryCountForSend; numberOfSendTry++)
				{
					try
					{
						// From the second attempt on, leftovers from the failed attempt are
						// cleared so they cannot be taken as the new reply.
						if (sendWriteLoopCounter > 0)
						{
							Logger.Log(TraceEventType.Verbose, "Retry Sending");
							this.FlushSerialPort();
						}
						// Always encoded through Owner.Protocol, so Owner must be set. When
						// clearRecieveDataList is true, SendCommand also flushes before each send.
						this.SendCommand(command, clearRecieveDataList, true, true);
						sendWriteLoopCounter++;
						for (int numberOfRetry = 0; numberOfRetry < retryCountForGetHdlcPacket; numberOfRetry++)
						{
							Thread.Sleep(sleepBetweenGetResult);
							if (this._recieveDataList.Count > 0)
							{
								// With compareArray, only a packet matching at searchStartIndex is
								// accepted. Non-matching packets stay queued and the poll
								// continues.
								byte[] recievedBuffer = (compareArray != null) ? this.GetSpecificRecievedPacket(searchStartIndex, compareArray) : this.GetFirstRecievedPacket();
								if (recievedBuffer == null)
								{
									continue;
								}
								// Returning inside the lock releases it, so the next exchange can
								// start.
								return Encoding.GetEncoding(1252).GetString(recievedBuffer);
							}
							else
							{
								object recievedBytesRepositoryLock = this._recievedBytesRepositoryLock;
								lock (recievedBytesRepositoryLock)
								{
									if (this._recievedBytesRepository.Length != 0)
									{
										// Queue empty but raw bytes present: cut them into packets
										// now so that the next poll can find them.
										this.ProcessRecievedData(packetRecieveMode);
									}
								}
							}
						}
					}
					catch (Exception exp)
					{
						// Errors in one attempt are logged and the next attempt starts after the
						// pause. Only after all attempts fail is null returned.
						Logger.Log(TraceEventType.Error, exp.Message);
					}
					Thread.Sleep(500);
				}
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Three encodings: through Owner.Protocol when encodePacket is set, otherwise as raw code
		/// page 1252 bytes, or as hex text parsed by StringToByteArray when hasHeaderAndCrc is
		/// false. The optional flush happens before the lock is taken.
		/// </summary>
		public void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true)
		{
			if (clearRecieveDataList)
			{
				this.FlushSerialPort();
			}
			object sendCommandLock = this._sendCommandLock;
			lock (sendCommandLock)
			{
				byte[] buff;
				if (encodePacket)
				{
					buff = this.Owner.Protocol.EncodePacket(command);
				}
				else
				{
					buff = (hasHeaderAndCrc ? Encoding.GetEncoding(1252).GetBytes(command) : NewSerialConnection.StringToByteArray(command));
				}
				this.Write(buff, 0, buff.Length);
			}
		}

		/// <summary>
		/// Writes the bytes as given, with no encoding, under the send lock.
		/// </summary>
		public void SendData(byte[] tempBuffer, bool clearRecieveDataList = false)
		{
			if (clearRecieveDataList)
			{
				this.FlushSerialPort();
			}
			object sendCommandLock = this._sendCommandLock;
			lock (sendCommandLock)
			{
				this.Write(tempBuffer, 0, tempBuffer.Length);
			}
		}

		/// <summary>
		/// Parses hex text two digits at a time; for example, "0A1F" gives {10, 31}. Text of odd
		/// length gives an empty array, and a non-hex pair makes Convert.ToByte throw.
		/// </summary>
		private static byte[] StringToByteArray(string hex)
		{
			List<byte> result = new List<byte>();
			if (hex.Length % 2 == 0)
			{
				for (int i = 0; i < hex.Length - 1; i += 2)
				{
					result.Add(Convert.ToByte(hex.Substring(i, 2), 16));
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Same polling as SendCommandAndGetResult, but nothing is sent first. The packet is
		/// returned as code page 1252 text; buffer gets the payload of a valid frame under the
		/// framed protocol, otherwise the packet itself.
		/// </summary>
		public string GetResult(out byte[] buffer, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null, bool packetRecieveMode = true)
		{
			// The out buffer starts empty, so it stays empty when null is returned. This method
			// does not take the send lock, so callers running it beside a send must order the two
			// themselves.
			buffer = new byte[0];
			for (int numberOfRetry = 0; numberOfRetry < retryCountForHdlcPacket; numberOfRetry++)
			{
				Thread.Sleep(sleepBetweenGetResult);
				if (this._recieveDataList.Count > 0)
				{
					byte[] recievedBuffer = (compareArray != null) ? this.GetSpecificRecievedPacket(searchStartIndex, compareArray) : this.GetFirstRecievedPacket();
					if (recievedBuffer != null)
					{
						HdlcPacket hdlcPacket;
						// If the protocol is Hdlc but the packet fails the length or CRC check,
						// TryParse logs it and the raw packet is returned in buffer instead.
						if (this.Owner.Protocol is Hdlc && NewSerialConnection.TryParse(recievedBuffer, 0, recievedBuffer.Length, out hdlcPacket))
						{
							buffer = hdlcPacket.GetData();
						}
						else
						{
							buffer = recievedBuffer;
						}
						return Encoding.GetEncoding(1252).GetString(recievedBuffer);
					}
				}
				else if (this._recievedBytesRepository.Length != 0)
				{
					this.ProcessRecievedData(packetRecieveMode);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first item that contains itemName, compared ordinally, or an empty string if
		/// none does.
		/// </summary>
		private static string GetDevInfoItem(IList<string> items, string itemName)
		{
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
				{
					return items[i];
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Picks the exception type from _recievebyteFlag: bytes that arrived but formed no packet
		/// give an invalid-data error, and no bytes at all give a no-data error.
		/// </summary>
		private Exception ExceptionHelper(string description)
		{
			if (this._recievebyteFlag)
			{
				return new InvalidRecordException(description + " : Invalid Received Data");
			}
			return new HardwareException(description + " : No Data");
		}

		/// <summary>
		/// Lists each byte as a decimal with a leading space; for example, {1, 255} gives " 1 255".
		/// A null packet gives an empty string.
		/// </summary>
		private string CreatePacketLogString(byte[] packet)
		{
			string result = string.Empty;
			try
			{
				byte[] array = packet;
				for (int i = 0; i < array.Length; i++)
				{
					byte touch = array[i];
					result = result + " " + touch;
				}
				return result;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// The first 256 bytes are a text header in code page 1252, split on '-'. The first and
		/// fourth fields must equal fixed text, and the fifth, with '*' removed, is a decimal CRC
		/// that must match CreateCrc16 over the bytes after the header. Files under 256 bytes
		/// return false with an empty dataFile.
		/// </summary>
		private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
		{
			bool result;
			try
			{
				if (inputFile.Length < 256)
				{
					dataFile = new byte[0];
					return false;
				}
				// Size works out to inputFile.Length - 256. A file of exactly 256 bytes gives
				// empty data, whose CRC is the initial value 65535.
				dataFile = new byte[inputFile.Length - 256 - 1 + 1];
				byte[] fileHeader = new byte[256];
				Array.Copy(inputFile, fileHeader, 256);
				Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);
				string[] items = Encoding.GetEncoding(1252).GetString(fileHeader).Split(new char[]
				{
					'-'
				});
				if (items[0] == "Dorvinex" && items[3].Equals("GUARDE2"))
				{
					// A missing fifth field or non-numeric text throws here. The handler then logs
					// it, disconnects and rethrows.
					int crc = Convert.ToInt32(items[4].Replace("*", string.Empty));
					result = (NewSerialConnection.CreateCrc16(dataFile, 0, dataFile.Length) == crc);
				}
				else
				{
					result = false;
				}
			}
			catch (Exception exp)
			{
				Logger.Log(TraceEventType.Error, exp.Message);
				this.Disconnect();
				throw;
			}
			return result;
		}

		/// <summary>
		/// A command that already starts and ends with byte 126 is taken as framed and returned
		/// unchanged. Anything else is wrapped in an HdlcPacket with this connection's addresses.
		/// An empty command throws on the index.
		/// </summary>
		private byte[] EncodePacket(byte[] command)
		{
			if (command[0] == 126 && command[command.Length - 1] == 126)
			{
				return command;
			}
			HdlcPacket hdlc = new HdlcPacket(command, Convert.ToByte(this._sourceAddress), Convert.ToByte(this._destinationAddress));
			return hdlc.GetHdlcBytes();
		}

		/// <summary>
		/// Cuts the byte store into packets for the queue. In packet mode only spans of exactly 13
		/// bytes from a 112 byte to a 10 byte count as packets. Otherwise the whole store becomes
		/// one packet and the store is emptied.
		/// </summary>
		private void ProcessRecievedData(bool packetRecieveMode = true)
		{
			byte startHdlcByte = 112;
			byte endHdlcByte = 10;
			List<int> startHdlc = new List<int>();
			List<int> endHdlc = new List<int>();
			int packetMinLength = 13;
			List<List<int>> completePacket = new List<List<int>>();
			object recievedBytesRepositoryLock = this._recievedBytesRepositoryLock;
			lock (recievedBytesRepositoryLock)
			{
				// Records the positions of every start byte and every end byte in one pass.
				for (int i = 0; i < this._recievedBytesRepository.Length; i++)
				{
					if (this._recievedBytesRepository[i] == startHdlcByte)
					{
						startHdlc.Add(i);
					}
					else if (this._recievedBytesRepository[i] == endHdlcByte)
					{
						endHdlc.Add(i);
					}
				}
				for (int j = 0; j < startHdlc.Count; j++)
				{
					// For each start, only the first end that makes a span of exactly 13 bytes is
					// paired. Starts with no such end are ignored.
					for (int k = 0; k < endHdlc.Count; k++)
					{
						if (endHdlc[k] - startHdlc[j] + 1 == packetMinLength)
						{
							completePacket.Add(new List<int>
							{
								j,
								k
							});
							break;
						}
					}
				}
				if (packetRecieveMode)
				{
					while (completePacket.Count > 0)
					{
						// For example, in a 20-byte store with 112 at index 3 and 10 at index 15,
						// bytes 3 to 15 become the packet, bytes 0 to 2 and 16 to 19 are kept, and
						// the store shrinks to 7 bytes.
						int startHdlcId = completePacket[0][0];
						int endHdlcId = completePacket[0][1];
						byte[] recievedPacket = new byte[packetMinLength];
						Array.Copy(this._recievedBytesRepository, startHdlc[startHdlcId], recievedPacket, 0, endHdlc[endHdlcId] - startHdlc[startHdlcId] + 1);
						this._recieveDataList.Add(recievedPacket);
						this._recievebyteFlag = false;
						byte[] firstData = new byte[0];
						byte[] secondData = new byte[0];
						if (startHdlc[startHdlcId] > 0)
						{
							firstData = new byte[startHdlc[startHdlcId]];
							Array.Copy(this._recievedBytesRepository, 0, firstData, 0, firstData.Length);
						}
						if (endHdlc[endHdlcId] < this._recievedBytesRepository.Length - 1)
						{
							secondData = new byte[this._recievedBytesRepository.Length - 1 - endHdlc[endHdlcId]];
							Array.Copy(this._recievedBytesRepository, endHdlc[endHdlcId] + 1, secondData, 0, secondData.Length);
						}
						// The store is rebuilt from the bytes before and after the packet, in
						// their original order.
						this._recievedBytesRepository = new byte[0];
						if (firstData.Length != 0)
						{
							Array.Resize<byte>(ref this._recievedBytesRepository, firstData.Length);
							Array.Copy(firstData, 0, this._recievedBytesRepository, 0, firstData.Length);
						}
						if (secondData.Length != 0)
						{
							int index = this._recievedBytesRepository.Length;
							Array.Resize<byte>(ref this._recievedBytesRepository, index + secondData.Length);
							Array.Copy(secondData, 0, this._recievedBytesRepository, index, secondData.Length);
						}
						completePacket.RemoveAt(0);
						// After each removal, every recorded start and end position is moved back
						// by the packet length before the next pair is used.
						for (int j = 0; j < startHdlc.Count; j++)
						{
							startHdlc[j] -= recievedPacket.Length;
						}
						for (int k = 0; k < endHdlc.Count; k++)
						{
							endHdlc[k] -= recievedPacket.Length;
						}
					}
					// Bytes that formed no packet stay in the store, so a reply split across reads
					// is joined by the next call.
				}
				else
				{
					object recievedDataListLock = this._recievedDataListLock;
					lock (recievedDataListLock)
					{
						// The whole store becomes one queue entry; the next line replaces the
						// store with a fresh array rather than clearing this one.
						this._recieveDataList.Add(this._recievedBytesRepository);
					}
					this._recievedBytesRepository = new byte[0];
				}
			}
		}

		/// <summary>
		/// Wraps Parse. Any exception, whether from unstuffing, the length check or the CRC check,
		/// is logged and turned into false with a null result.
		/// </summary>
		public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
		{
			bool result3;
			try
			{
				result = NewSerialConnection.Parse(buffer, offset, count);
				result3 = true;
			}
			catch (Exception exp)
			{
				Logger.Log(TraceEventType.Error, exp.Message);
				result = null;
				result3 = false;
			}
			return result3;
		}

		/// <summary>
		/// Unstuffs the frame, builds the packet, then checks that the unstuffed length minus 7
		/// equals the packet's DataLength and that the trailing CRC matches. Either failure throws
		/// with the raw frame as text.
		/// </summary>
		public static HdlcPacket Parse(byte[] buffer, int offset, int count)
		{
			byte[] packetBytes = NewSerialConnection.HdlcToBytes(buffer, offset, count);
			HdlcPacket result = new HdlcPacket(packetBytes);
			if (packetBytes.Length - 7 != result.DataLength)
			{
				throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));
			}
			if (!NewSerialConnection.PacketCrcIsValid(packetBytes))
			{
				throw new InvalidDataInRecordException("Invalid Packet Crc : " + Encoding.GetEncoding(1252).GetString(buffer));
			}
			return result;
		}

		/// <summary>
		/// Drops the first and last byte of the span and unescapes the bytes between them. A 125
		/// followed by 93 gives 125, followed by 94 gives 126, and followed by anything else both
		/// bytes are dropped. For example, {126, 1, 125, 94, 2, 126} gives {1, 126, 2}.
		/// </summary>
		private static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
		{
			List<byte> result = new List<byte>();
			for (int i = 1; i < count - 1; i++)
			{
				if (buffer[i + offset] == 125)
				{
					i++;
					byte tByte = buffer[i + offset];
					if (tByte != 93)
					{
						if (tByte == 94)
						{
							result.Add(126);
						}
					}
					else
					{
						result.Add(125);
					}
				}
				else
				{
					result.Add(buffer[i + offset]);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// The CRC covers every byte except the last two, and those two hold it low byte first. For
		/// example, a CRC of 0x1234 must appear as 0x34 then 0x12.
		/// </summary>
		private static bool PacketCrcIsValid(IList<byte> buffer)
		{
			ushort crcValue = NewSerialConnection.CreateCrc16(buffer, 0, buffer.Count - 2);
			byte crcHigh = (byte)(crcValue >> 8 & 255);
			byte crcLow = (byte)(crcValue & 255);
			int index = buffer.Count - 2;
			return buffer[index] == crcLow && buffer[index + 1] == crcHigh;
		}

		/// <summary>
		/// Bitwise CRC-16, least significant bit first, with initial value 65535 and mask 40961
		/// (0xA001) applied whenever a 1 bit is shifted out.
		/// </summary>
		private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
		{
			ushort crc = 65535;
			// The loop stops at count, not at offset + count, so count acts as an end index. All
			// callers here pass offset 0, where the two are the same.
			for (int i = offset; i < count; i++)
			{
				crc ^= buffer[i];
				for (int j = 0; j < 8; j++)
				{
					ushort savedCrc = crc;
					crc >>= 1;
					if ((savedCrc & 1) != 0)
					{
						crc ^= 40961;
					}
				}
			}
			return crc;
		}

		/// <summary>
		/// Gives seven bytes: the year's low byte and high byte, then month, day, hour, minute and
		/// second. The year goes through hex text; for example, 4660 is "1234", which gives 0x34
		/// then 0x12. Years below 256 leave the high text empty, which Convert.ToInt32 rejects.
		/// </summary>
		public byte[] DateTimeToBytesGuardE2(DateTime value)
		{
			string hexYear = value.Year.ToString("X");
			string yearswapped = hexYear.Substring(hexYear.Length - 2, 2);
			string yearsswapped2 = hexYear.Substring(0, hexYear.Length - 2);
			return new byte[]
			{
				(byte)Convert.ToInt32(yearswapped, 16),
				(byte)Convert.ToInt32(yearsswapped2, 16),
				Convert.ToByte(value.Month),
				Convert.ToByte(value.Day),
				Convert.ToByte(value.Hour),
				Convert.ToByte(value.Minute),
				Convert.ToByte(value.Second)
			};
		}

		/// <summary>
		/// Writes the first four bytes as eight hex digits with data[0] first; for example, {0x12,
		/// 0x34, 0x56, 0x78} gives "12345678". Fewer than four bytes throw.
		/// </summary>
		private static string BytesToNumber(byte[] data)
		{
			string res = string.Empty;
			res = data[3].ToString("X2") + res;
			res = data[2].ToString("X2") + res;
			res = data[1].ToString("X2") + res;
			res = data[0].ToString("X2") + res;
			return res;
		}

		/// <summary>
		/// Converts from unix timestamp to date time.
		/// </summary>
		/// <param name="unixTime">
		/// Value of unix date
		/// </param>
		/// <returns>
		/// DateTime object contains date value.
		/// </returns>
		private DateTime FromUnixTime(long unixTime)
		{
			// The result keeps DateTimeKind.Utc and is not converted to local time; negative input
			// gives times before the epoch.
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return epoch.AddSeconds((double)unixTime);
		}

		/// <summary>
		/// Reads three bytes. The bits of each hex digit are reversed within that digit, while the
		/// digits keep their order. Byte 0 gives the leading decimal, and bytes 1 and 2 give a
		/// 16-bit decimal padded to five digits. For example, {0x10, 0x00, 0x01} gives "1000 0000"
		/// = 128 and "0000 0000 0000 1000" = 8, so the result is 12800008.
		/// </summary>
		private long ConvertTo3_5Digit(byte[] input)
		{
			string result = input[0].ToString("X");
			if (result.Length < 2)
			{
				result = "0" + result;
			}
			string first = result;
			result = input[1].ToString("X");
			if (result.Length < 2)
			{
				result = "0" + result;
			}
			string second = result;
			result = input[2].ToString("X");
			if (result.Length < 2)
			{
				result = "0" + result;
			}
			string third = second + result;
			string part11 = NewSerialConnection.HexToBinary(first[0].ToString());
			part11 = this.ReverseString(part11);
			string part12 = NewSerialConnection.HexToBinary(first[1].ToString());
			part12 = this.ReverseString(part12);
			string part21 = NewSerialConnection.HexToBinary(third[0].ToString());
			part21 = this.ReverseString(part21);
			string part22 = NewSerialConnection.HexToBinary(third[1].ToString());
			part22 = this.ReverseString(part22);
			string part23 = NewSerialConnection.HexToBinary(third[2].ToString());
			part23 = this.ReverseString(part23);
			string part24 = NewSerialConnection.HexToBinary(third[3].ToString());
			part24 = this.ReverseString(part24);
			string firstPart = Convert.ToInt32(part11 + part12, 2).ToString();
			string secondPart = Convert.ToInt32(part21 + part22 + part23 + part24, 2).ToString().PadLeft(5, '0');
			return Convert.ToInt64(firstPart + secondPart);
		}

		/// <summary>
		/// Parses one hex digit and returns its value as four binary characters; for example, "1"
		/// gives "0001" and "A" gives "1010". Only the lowest byte of the parsed value is used.
		/// </summary>
		private static string HexToBinary(string hexValue)
		{
			byte[] values = BitConverter.GetBytes(ulong.Parse(hexValue, NumberStyles.HexNumber));
			string result = string.Empty;
			result += Convert.ToString(values[0], 2);
			string addtionalBits = string.Empty;
			if (result.Length < 4)
			{
				for (int i = 0; i < 4 - result.Length; i++)
				{
					addtionalBits += "0";
				}
			}
			result = addtionalBits + result;
			return result;
		}

		/// <summary>
		/// Left-pads to four characters, then reverses; for example, "11" becomes "0011", then
		/// "1100". Longer input is reversed whole.
		/// </summary>
		private string ReverseString(string input)
		{
			string newInput = string.Empty;
			if (input.Length < 4)
			{
				for (int i = 0; i < 4 - input.Length; i++)
				{
					newInput += "0";
				}
				input = newInput + input;
			}
			string output = string.Empty;
			for (int j = input.Length - 1; j > -1; j--)
			{
				output += input[j].ToString();
			}
			return output;
		}
	}
}
