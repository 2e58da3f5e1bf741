/*
 * Sends commands to a device and reads its replies over a byte transport that subclasses supply
 * through Connect, Read and Write. Send paths connect on demand and can encode through the owner's
 * protocol. When that protocol is Hdlc they first make sure a session is open. Read paths either
 * build one Hdlc frame byte by byte, or gather raw bytes until a length, an expected text, an idle
 * timeout or an abort is reached. The read paths share one receive buffer, separate lock objects
 * serialize sending, reading and the combined send-and-read calls, and a session-closed reply
 * clears the session flag so that a retry or the next send reopens it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using TorleTor.Exceptions;

namespace TorleTor {
	public abstract class Connection {
		/// <summary>
		/// Size of the shared receive buffer (204800 bytes). GetResult also uses it as the target
		/// length when the caller passes 0, so such reads stop on a full buffer, on the expected
		/// text, on a timeout or on an abort.
		/// </summary>
		protected const Int32 ReadBufferSize = 200 * 1024;
		protected const Int32 WriteBufferSize = 8 * 1024;
		/// <summary>
		/// Pause in milliseconds between drain reads in ClearInputBuffer and between empty reads in
		/// GetResult's raw path. It therefore also sets how finely that path's timeouts are
		/// checked.
		/// </summary>
		private const Int32 SleepTime = 100;
		/// <summary>
		/// These lock objects are only read here, so they must be assigned before any send or read,
		/// since locking on null throws. SendCommandAndGetResult holds its lock while SendCommand
		/// and GetResult take the send and read locks inside it.
		/// </summary>
		protected object SendCommandLock;
		protected object GetResultLock;
		protected object SendCommandAndGetResultLock;
		protected object SendCommandAndGetResultExtendedLock;
		/// <summary>
		/// Set by CancelOperation and checked on each pass of the packet and result read loops,
		/// which then throw OperationCanceledException. GetResult and CloseHdlcSession reset it to
		/// false before reading.
		/// </summary>
		protected bool IsOperationCanceled;
		protected PortData ConnectionPortData;
		/// <summary>
		/// Shared by ClearInputBuffer, both packet readers and GetResult. Results are copied out
		/// before returning, and the next read overwrites the contents.
		/// </summary>
		private readonly Byte[] _readBuffer = new Byte[ReadBufferSize];
		public Hardware Owner { get; set; }
		public Boolean Initialized { get; set; }	
		/// <summary>
		/// Only GetResult's raw-byte loop checks this flag. Nothing here clears it except
		/// ResetAbortRead, so once set it also ends later raw reads after their first pass.
		/// </summary>
		private Boolean _abortRead;
		/// <summary>
		/// Becomes true only when OpenHdlcSession receives an ack reply. CheckHdlcSession opens a
		/// session while it is false, and any session-closed reply sets it back to false.
		/// </summary>
		private Boolean _sessionIsOpen;
		/// <summary>
		/// When true, GetResult takes the frame length from a 4-byte header and
		/// SendCommandAndGetResult waits an extra 50 ms after sending.
		/// </summary>
		public Boolean IsForMifare { get; set; }
		//Read Timeout
		public Int32 ReadTimeout { get; set; }
		//Write Timeout
		public Int32 WriteTimeout { get; set; }
		//Write read io timeout to complete the buffer if not enough data.
		public Int32 ReadInCompleteTimeOut { get; set; }
		/// <summary>
		/// When positive, this is a sleep in milliseconds. On the Hdlc paths an empty read is
		/// retried up to 499 more times with this sleep between tries, because the counter starts
		/// at 0 and the loop runs while ++counter &lt; 500.
		/// </summary>
		public Int32 WaitBeforeRead { get; set; }
		private const Int32 HeaderLengthMifare = 6;
		/// <summary>
		/// While true, CheckHdlcSession opens no session and GetResult reads raw bytes even when
		/// the protocol is Hdlc.
		/// </summary>
		protected Boolean IsInModemCommandMode;
		/// <summary>
		/// When set, GetResult's raw path writes the running byte count into Value, so Maximum must
		/// cover the expected reply length or the WinForms control throws.
		/// </summary>
		public ProgressBar ProgressBar { get; set; }

		public PCCheckRecords PCCheckRecords {
			get {
				return ConnectionPortData != null ? ConnectionPortData.PCCheckRecords : null;
			}
		}

		//Method for set  / Get receive buffer of connection
		public String LastReadData {
			// Without port data, reads give an empty string rather than null and writes are
			// dropped.
			get {
				if (ConnectionPortData == null) return String.Empty;
				return ConnectionPortData.LastReadData;
			}
			set {
				if (ConnectionPortData != null) {
					ConnectionPortData.LastReadData = value;
				}
			}
		}
		public abstract void Connect();
		public abstract Int32 Read(byte[] buffer, Int32 offset, Int32 count);
		public abstract Byte[] Read(Int32 v);
		protected abstract void Write(Byte[] buffer, Int32 offset, Int32 count);
		public abstract Boolean Connected { get; }
		public abstract Int32 RetryCount { get; set; }

		/// <summary>
		/// The base version only closes an Hdlc session that is marked open, which costs a request
		/// and a frame read. Pass false to skip that exchange.
		/// </summary>
		public virtual void Disconnect(Boolean closeHdlcSession = true) {
			if (closeHdlcSession) {
				CheckHdlcProtocolAndCloseHdlcSession();
			}
		}

		public abstract Boolean Initialize();
		public abstract Boolean FinalizeConnection();
		public abstract Int32 BaudRate { get; set; }

		//Send A Command To Device
		private Boolean SendCommand(byte[] command, Boolean encodePacket) {
			if (!Connected) {
				Connect();
			}
			lock (SendCommandLock) {
				if (command == null || command.Length == 0) {
					return false;
				}
				var toSend = encodePacket ? Owner.Protocol.EncodePacket(command) : command;
				Write(toSend, 0, toSend.Length);
				Logger.Log(TraceEventType.Verbose, "Successfully SendCommand =" + command + " : " + GetBytesCode(toSend));
				// This fixed 200 ms pause applies only to byte-array sends, including every Hdlc
				// session request. The string overload returns as soon as it has written.
				Thread.Sleep(200);
				return true;
			}
		}


		private Boolean SendCommand(String command, Boolean encodePacket, Boolean hasHeaderAndCrc = true) {
			if (!Connected) {
				Connect();
			}
			lock (SendCommandLock) {
				if (String.IsNullOrEmpty(command)) {
					return false;
				}
				// The bytes are chosen three ways: protocol encoding when encodePacket is true,
				// the text as code page 1252 bytes when hasHeaderAndCrc is true, or otherwise the
				// text read as hex pairs, so "0A1B" sends 0x0A, 0x1B.
				var toSend = encodePacket ? Owner.Protocol.EncodePacket(command) : hasHeaderAndCrc ? System.Text.Encoding.GetEncoding(1252).GetBytes(command) : StringToByteArray(command);
				Write(toSend, 0, toSend.Length);
				Logger.Log(TraceEventType.Verbose, "Successfully SendCommand =" + command + " : " + GetBytesCode(toSend));
				return true;
			}
		}

		/// <summary>
		/// Renders bytes as decimal values, each prefixed by '#', for the verbose log. For example
		/// {1, 255} gives "#1#255".
		/// </summary>
		private static String GetBytesCode(byte[] buffer) {
			var stb = new System.Text.StringBuilder();
			for (var i = 0; i < buffer.Length; i++) {
				stb.Append("#" + buffer[i]);
			}
			return stb.ToString();
		}
		//Send A Command To Device
		public Boolean SendCommand(String command) {
			// Runs before the send so that, under Hdlc and outside modem command mode, a session
			// request and its reply are exchanged ahead of the command whenever no session is
			// open. It may therefore throw a session or busy exception before anything is written.
			CheckHdlcSession();
			return SendCommand(command, true, true);
		}
		public Boolean SendCommand(byte[] command) {
			CheckHdlcSession();
			return SendCommand(command, true);
		}

		public Boolean SendCommandWithoutEncoding(String command) {
			CheckHdlcSession();
			return SendCommand(command, false, true);
		}
        /// <summary>
        /// Pass false to write the text without the session check, for example while no session may
        /// be opened.
        /// </summary>
        public Boolean SendCommandWithoutEncoding(string command, Boolean checkHdlcSession)
        {
            if (checkHdlcSession)
            {
                CheckHdlcSession();
            }
            return SendCommand(command, false, true);
        }
		/// <summary>
		/// Writes the bytes exactly as given, under the same send lock as the command paths, with
		/// no session check, no encoding, no log and no pause.
		/// </summary>
		public Boolean SendData(byte[] data) {
			if (!Connected) {
				Connect();
			}
			lock (SendCommandLock) {
				if (data == null || data.Length == 0) {
					return false;
				}
				Write(data, 0, data.Length);
				return true;
			}
		}
		public void ClearInputBuffer() {
			ClearInputBuffer(true);
		}	
		/// <summary>
		/// Reads until a read returns 0 bytes, pausing 100 ms between reads. It returns only once
		/// the transport has no data for one read, then disconnects by default, which under Hdlc
		/// also closes an open session.
		/// </summary>
		public void ClearInputBuffer(Boolean disconnect) {
			var bytesRead = Read(_readBuffer, 0, _readBuffer.Length);
			while (bytesRead > 0) {
				// Pumps the WinForms message loop so the UI stays responsive while draining, which
				// means other UI events can run during this loop.
				Application.DoEvents();
				Thread.Sleep(SleepTime);
				bytesRead = Read(_readBuffer, 0, _readBuffer.Length);
			}
			if (disconnect) {
				Disconnect();
			}
		}

		/// <summary>
		/// Takes effect at the end of the current pass of GetResult's raw-byte loop. It has no
		/// effect on Hdlc frame reads.
		/// </summary>
		public void AbortRead() {
			_abortRead = true;
		}

		protected void ResetAbortRead() {
			_abortRead = false;
		}

		//Get Complete Hdlc Packet From Device 
		public HdlcPacket GetHdlcPacket(out byte[] buffer) 
		{ 
			// Reads one byte at a time into the shared buffer and tries a parse each time the
			// newest byte is the terminator. It returns the parsed packet, or null once the idle
			// timeout passes, and in both cases buffer receives the raw bytes read.
			HdlcPacket resultPacket = null; 
			var readIndex = 0; 
			var beginTickCount = Environment.TickCount; 
			do { 

				// Single-byte reads let the loop see a terminator the moment it arrives, so it can
				// stop before consuming bytes that follow the frame.
				var data = Read(_readBuffer, readIndex, sizeof(Byte)); 

				if (data != 0) { 
					readIndex += data; 
					if (readIndex > 1 && _readBuffer[readIndex - 1] == Hdlc.HdlcTerminator) { 
						if (readIndex > 2 && HdlcPacket.TryParse(_readBuffer, 0, readIndex, out resultPacket)) { 
							break; 
						} 
						// A failed parse, or two terminators in a row, drops everything before
						// this terminator and keeps it as the opening flag. For example, noise X
						// followed by a terminator leaves just that terminator at index 0.
						_readBuffer[0] = Hdlc.HdlcTerminator; 
						readIndex = 1; 
					} 
					// Each received byte restarts the idle timer, so the limits below measure
					// silence, not total time.
					beginTickCount = Environment.TickCount; 
				} 
				else { 
					var currentTickCount = Environment.TickCount; 
					// The wait for the first byte is ReadTimeout, and the wait once part of a
					// frame has arrived is ReadInCompleteTimeOut, both in milliseconds. Empty
					// reads are polled every 2 ms.
					if ((Math.Abs(currentTickCount - beginTickCount) >= ReadTimeout && readIndex == 0) || (Math.Abs(currentTickCount - beginTickCount) >= ReadInCompleteTimeOut && readIndex > 0)) { 
						break; 
					} 
					Thread.Sleep(2); 
				} 

				if (IsOperationCanceled) 
					throw new OperationCanceledException(); 

			} while (true); 
			// The caller gets every byte kept since the last reset, terminators included, whether
			// or not a frame parsed.
			buffer = new Byte[readIndex]; 
			Array.Copy(_readBuffer, buffer, readIndex); 

			// A reply whose bytes 6 to 9 match this fixed four-byte signature throws
			// DeviceLoginExeption instead of returning. GetResult checks the same four bytes at
			// the start of the decoded data.
			if (buffer.Length >= 10 && buffer[6] == 0x08 && buffer[7] == 0x25 && buffer[8] == 0xFE && buffer[9] == 0xA9) { 
				throw new DeviceLoginExeption("Device needed login  ..."); 
			} 
			return resultPacket; 
		} 

		/// <summary>
		/// Uses the same framing as GetHdlcPacket, but newTimeOut replaces ReadTimeout for the wait
		/// before the first byte, and the login signature is not checked.
		/// </summary>
		public HdlcPacket GetHdlcPacketWithNewReadTimeout(out byte[] buffer, Int32 newTimeOut) {
			HdlcPacket resultPacket = null;
			var readIndex = 0;
			var beginTickCount = Environment.TickCount;
			do {
				var data = Read(_readBuffer, readIndex, sizeof(Byte));
				
				if (data != 0) {
					readIndex += data;
					if (readIndex > 1 && _readBuffer[readIndex - 1] == Hdlc.HdlcTerminator) {
						if (readIndex > 2 && HdlcPacket.TryParse(_readBuffer, 0, readIndex, out resultPacket)) {
							break;
						}
						_readBuffer[0] = Hdlc.HdlcTerminator;
						readIndex = 1;
					}
					beginTickCount = Environment.TickCount;
				} else {
					var currentTickCount = Environment.TickCount;
					if ((Math.Abs(currentTickCount - beginTickCount) >= newTimeOut && readIndex == 0) || (Math.Abs(currentTickCount - beginTickCount) >= ReadInCompleteTimeOut && readIndex > 0)) {
						break;
					}
					Thread.Sleep(2);
				}
				if (IsOperationCanceled)
					throw new OperationCanceledException();
			} while (true);
			buffer = new Byte[readIndex];
			Array.Copy(_readBuffer, buffer, readIndex);

			return resultPacket;
		}
		//Get a result From device
		private String GetResult(out Byte[] buffer, Int32 resultLength, String expectedResult, Boolean decodePacket) {
			// Reads one reply in one of two ways: a single Hdlc frame under Hdlc outside modem
			// command mode, or otherwise raw bytes until a stop condition. Either way the returned
			// text is the final bytes in code page 1252, and an empty string means nothing usable
			// arrived.
			if (!Connected) {
				Connect();
			}
			lock (GetResultLock) {
				//Reset Operation Cancel
				IsOperationCanceled = false;
				Int32 dataLength, beginTickCount;
				Int32 waitCTR0 = 0;
				buffer = null;

				// This branch ignores resultLength and expectedResult. Only one frame is read and
				// its data decoded.
				if (Owner.Protocol is Hdlc && !IsInModemCommandMode) {//Check for Hdlc Protocol
					var hdlcPacket = GetHdlcPacket(out buffer);                   //Get Hdlc Packet
					// Each retry sleeps WaitBeforeRead before reading again, up to 499 extra
					// reads.
					while (WaitBeforeRead > 0 && hdlcPacket == null && ++waitCTR0 < 500)
					{//Try again
						Thread.Sleep(WaitBeforeRead);
						hdlcPacket = GetHdlcPacket(out buffer);
					}
					if (hdlcPacket == null) return String.Empty;
					// A nack with the session flag, but neither ack nor busy, is treated as the
					// device closing the session. The flag is cleared so the next checked send
					// opens a new one.
					if (!hdlcPacket.Ack && hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
						_sessionIsOpen = false;
						throw new HardwareSessionClosedException("Device Busy or Session Closed by device");
					}

					var t = hdlcPacket.GetData();
					// DecodePacket works on the frame data in place. If decoding fails, the result
					// is empty while buffer still holds the raw frame bytes from GetHdlcPacket.
					if (Owner.Protocol.DecodePacket(ref t)) {
						buffer = t;
						if (t.Length >= 4 && t[0] == 0x08 && t[1] == 0x25 && t[2] == 0xFE && t[3] == 0xA9) {
							throw new DeviceLoginExeption("Device needed login  ...");
						}

						return System.Text.Encoding.GetEncoding(1252).GetString(t);
					}
					return String.Empty;
				}
				// A length of 0 means read up to the full shared buffer.
				if (resultLength == 0) {
					resultLength = ReadBufferSize;
				}
				dataLength = 0;
				beginTickCount = Environment.TickCount;
				var maxLengthRead = 0;
				var shiftAmountAfterMifareParse = 0;
				do {
					//Read Operations
					//MIFARE
					if (IsForMifare) {
						// Each Mifare pass first asks for 4 bytes at the current end, and a full
						// 4-byte read sets the frame length and moves the next read past them. For
						// example, a length byte of 10 gives 16, the next read asks for 16 - 0 - 4
						// = 12 bytes at offset 4, and if all arrive dataLength reaches 16 and the
						// loop ends.
						maxLengthRead = Read(_readBuffer, dataLength, 4);
						if (maxLengthRead == 4) {
							// Frame length equals the payload length plus the header. A length
							// byte of 10 gives 10 + 6 = 16 bytes in all.
							resultLength = Convert.ToInt32(_readBuffer[3]) + HeaderLengthMifare;
							shiftAmountAfterMifareParse = 4;

						}
					}
					var readCount = Read(_readBuffer, dataLength + shiftAmountAfterMifareParse, resultLength - dataLength - maxLengthRead) + maxLengthRead;

					if (readCount != 0) {
						dataLength += readCount;
						if (ProgressBar != null) {
							ProgressBar.Value = dataLength;
						}
						// Any progress restarts the idle timer, so a slow but steady reply never
						// times out.
						beginTickCount = Environment.TickCount;
					} else {
						var currentTickCount = Environment.TickCount;
						var isTimedOut = false;

						// Elapsed ticks are compared when the counter has moved forward, or
						// through unchecked subtraction when it is below the start, as after
						// Environment.TickCount wraps. Equal counts never time out. For example, a
						// start of Int32.MaxValue - 10 and a current count of Int32.MinValue + 5
						// give 16 ms.
						if (currentTickCount > beginTickCount) {
							isTimedOut = dataLength == 0
								? currentTickCount - beginTickCount >= ReadTimeout
								: currentTickCount - beginTickCount >= ReadInCompleteTimeOut;
						} else if (currentTickCount < beginTickCount) {
							isTimedOut = dataLength == 0
								? unchecked(currentTickCount - beginTickCount) >= ReadTimeout
								: unchecked(currentTickCount - beginTickCount) >= ReadInCompleteTimeOut;
						}
						if (isTimedOut) {
							break;
						}
						// Sleeps 100 ms between empty reads before the next try.
						Thread.Sleep(SleepTime);
					}
					if (IsOperationCanceled) {
						throw new OperationCanceledException();
					}
					if (decodePacket && !(Owner is SydeRaParkingClock)) {
						// Removes noise bytes from the data received so far and may shorten
						// dataLength. SydeRaParkingClock answers are left as they are.
						Owner.Protocol.FilterNoises(_readBuffer, ref dataLength);
					}
					// Stops once the requested length is reached, or once the shared buffer is
					// full when the length was 0.
					if (dataLength >= resultLength) {
						break;
					}
					// Each pass with data copies everything received so far, decodes it when
					// decoding is on, and stops as soon as the code page 1252 text contains
					// expectedResult. A copy that fails to decode keeps the loop waiting.
					if (dataLength > 0 && !String.IsNullOrEmpty(expectedResult)) {
						var temp = new Byte[dataLength];
						Array.Copy(_readBuffer, 0, temp, 0, dataLength);
						if ((!decodePacket || Owner.Protocol.DecodePacket(ref temp)) && System.Text.Encoding.GetEncoding(1252).GetString(temp).Contains(expectedResult)) {
							break;
						}
					}
				} while (!_abortRead);
				// With no data at all the result is empty and buffer stays null.
				if (dataLength == 0) {
					return String.Empty;
				}
				buffer = new Byte[dataLength];
				Array.Copy(_readBuffer, buffer, dataLength);
				if (decodePacket && !Owner.Protocol.DecodePacket(ref buffer)) {
					return String.Empty;
				}
				
				return System.Text.Encoding.GetEncoding(1252).GetString(buffer);
			}
		}
		/// <summary>
		/// The decoding overloads below fill in 0 for the length (read up to the full buffer) and
		/// an empty expectedResult (no text match).
		/// </summary>
		public String GetResult(out Byte[] buffer, Int32 resultLength, string expectedResult) {
			return GetResult(out buffer, resultLength, expectedResult, true);
		}
		public String GetResult(out Byte[] buffer, Int32 resultLength) {
			return GetResult(out buffer, resultLength, String.Empty);
		}
		public String GetResult(out Byte[] buffer, String expectedResult) {
			return GetResult(out buffer, 0, expectedResult);

		}
		public String GetResult(out Byte[] buffer) {
			return GetResult(out buffer, 0, String.Empty);
		}
		public String GetResult(Int32 resultLength) {
			Byte[] buffer;
			return GetResult(out buffer, resultLength);
		}
		public String GetResult(String expectedResult) {
			Byte[] buffer;
			return GetResult(out buffer, expectedResult);
		}
		public String GetResult() {
			Byte[] buffer;
			return GetResult(out buffer);
		}
		/// <summary>
		/// These mirror the GetResult overloads but pass decodePacket false, which also skips noise
		/// filtering and decoding before the expectedResult match.
		/// </summary>
		public String GetResultWithoutDecoding(out Byte[] buffer, Int32 resultLength, string expectedResult) {
			return GetResult(out buffer, resultLength, expectedResult, false);
		}
		public String GetResultWithoutDecoding(out Byte[] buffer, Int32 resultLength) {
			return GetResultWithoutDecoding(out buffer, resultLength, String.Empty);
		}
		public String GetResultWithoutDecoding(out Byte[] buffer, String expectedResult) {
			return GetResultWithoutDecoding(out buffer, 0, expectedResult);
		}
		public String GetResultWithoutDecoding(out Byte[] buffer) {
			return GetResultWithoutDecoding(out buffer, 0, String.Empty);
		}
		public String GetResultWithoutDecoding(Int32 resultLength) {
			Byte[] buffer;
			return GetResultWithoutDecoding(out buffer, resultLength);
		}
		public String GetResultWithoutDecoding(string expectedResult) {
			Byte[] buffer;
			return GetResultWithoutDecoding(out buffer, expectedResult);
		}
		public String GetResultWithoutDecoding() {
			Byte[] buffer;
			return GetResultWithoutDecoding(out buffer);
		}        
		/// <summary>
		/// Sends a byte command through the checked, encoded send and waits for one Hdlc frame. It
		/// returns the frame's data without protocol decoding, or null when no frame comes.
		/// </summary>
		public Byte[] SendCommandAndGetHdlcResult(byte[] command)
		{
			Byte[] buffer = null;
			if (!Connected) {
				Connect();
			}
			
			// The command must be non-empty, since its first byte is read before anything else. A
			// command starting with 0x21 gets one try, and other commands get RetryCount tries.
			var retryCount = (command[0] == 0x21) ? 1 : RetryCount;

			lock (SendCommandAndGetResultLock) {
				// Declared outside the retry loop, so the budget of 499 extra reads is shared by
				// all tries.
				Int32 waitCTR0 = 0;
				for (var i = 0; i < retryCount; i++) {
					Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetHdlcResult, Try {0}.", i));
					try {
						SendCommand(command);
						var hdlcPacket = GetHdlcPacket(out buffer);
						while (WaitBeforeRead > 0 && hdlcPacket == null && ++waitCTR0 < 500)
						{
							Thread.Sleep(WaitBeforeRead);
							hdlcPacket = GetHdlcPacket(out buffer);
						}						
						if (hdlcPacket != null) {
							if (!hdlcPacket.Ack && hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
                                _sessionIsOpen = false;
								Logger.Log(TraceEventType.Error, string.Format("Connection, SendCommandAndGetHdlcResult, Device Busy or Session Closed by device", i));
								throw new HardwareSessionClosedException("Device Busy or Session Closed by device");
							}
                            // The data is returned as the frame carries it and is not passed to
                            // DecodePacket, unlike in GetResult.
                            buffer = hdlcPacket.GetData();
							break;
						}
						buffer = null;
						// When no frame arrives, a 0x21 command ends here with null, while other
						// commands go to the next try and are resent.
						if (buffer == null && command[0] == 0x21) {
							break;
						}
					} catch (HardwareSessionClosedException e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						// The session flag is already false, so Disconnect sends no close request.
						// After 150 ms Connect runs, and the next try's checked send opens a new
						// session. On the last try the exception is rethrown.
						if (i < retryCount - 1) {
							Disconnect();
							Thread.Sleep(150);
							Connect();
						} else {
							throw;
						}
					} catch (Exception e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						throw;
					}
				}
			}
			return buffer;
		}	

		private static byte[] StringToByteArray(String hex) {
			List<byte> lst=new List<byte>();
			if (hex.Length % 2 == 0) {
				for (var i = 0; i < hex.Length; i+=2) {
					lst.Add(Convert.ToByte(hex.Substring(i,2),16));
				}
			}
			
			return lst.ToArray();
		}
		/// <summary>
		/// Sends a command that may be large, then waits for one Hdlc frame whose data is returned
		/// undecoded, or null after five empty tries. A session-closed reply throws here without
		/// retry.
		/// </summary>
		public Byte[] SendCommandAndGetHdlcResultExtended(byte[] command, bool bIsNetwork, Boolean transferEmpImage = false, Boolean transferFingImage = false) {
			if (!Connected) {
				Connect();
			}
			Byte[] buffer;
			lock (SendCommandAndGetResultExtendedLock) {
				// The chunk size is 60000 bytes on a network, otherwise BaudRate / 2 - 4000. For
				// example, 115200 baud gives 53600 and 9600 gives 800.
				int sizeOfPacket = bIsNetwork ? 60000 : (BaudRate/2)-4000 ;
				if (command.Length <= sizeOfPacket) {
					var cmd = new List<byte> { Convert.ToByte(255) };
					cmd.AddRange(command);
					if (!SendCommandWithRetry(cmd.ToArray())) {
                        throw new Exception("Unable to send command.");
                    }
				} else {
					var cmd = new List<byte> { 0 };
					// A long command is announced by a 0 byte followed by its length as 4 bytes in
					// the machine's byte order.
					cmd.AddRange(BitConverter.GetBytes(command.Length));
					if (!SendCommandWithRetry(cmd.ToArray())) {
						throw new Exception("Unable to send command.");
					}
					// Each chunk follows a 500 ms pause. For example, 130000 bytes over a network
					// make ceil(130000 / 60000) = 3 chunks of 60000, 60000 and 10000 bytes.
					for (var i = 0; i < Convert.ToInt32(Math.Ceiling((decimal)command.Length / Convert.ToDecimal(sizeOfPacket))); i++) {
						Thread.Sleep(500);
						var length = Math.Min(sizeOfPacket, command.Length - (i * sizeOfPacket));

						var data = new Byte[length];
						Array.Copy(command, i * sizeOfPacket, data, 0, length);
						cmd = new List<byte>();
						// Each chunk starts with its 1-based index as one byte, so more than 255
						// chunks make Convert.ToByte throw OverflowException.
						cmd.Add(BitConverter.GetBytes(Convert.ToByte(i + 1))[0]);
						cmd.AddRange(data);
						if (!SendCommandWithRetry(cmd.ToArray()))
                        {   
							throw new Exception("Unable to send command.");
						}
					}
                }
                try {
                    // Only image transfers wait WaitBeforeRead before the first read.
                    if (WaitBeforeRead > 0 && (transferEmpImage || transferFingImage)) {
                        Thread.Sleep(WaitBeforeRead);
                    }
 
					HdlcPacket hdlcPacket = null;
					int every5sec = 0;
					buffer = null;
					// Reads at most five frames, sleeping 1 s after each empty one only for image
					// transfers.
					while (hdlcPacket == null && every5sec < 5) {
						hdlcPacket = GetHdlcPacket(out buffer);
						if (hdlcPacket == null && (transferEmpImage || transferFingImage)) {
							Thread.Sleep(1000);
						}
						every5sec++;
					}

					if (hdlcPacket != null) {
						if (!hdlcPacket.Ack && hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
                            _sessionIsOpen = false;
                            Logger.Log(TraceEventType.Error, string.Format("Connection, SendCommandAndGetHdlcResultExtended, Device Busy or Session Closed by device"));
                            throw new HardwareSessionClosedException("Device Busy or Session Closed by device");
						} else {
						    buffer = hdlcPacket.GetData();
						}
					}
				} catch (Exception e) {
					Logger.Log(TraceEventType.Error, e.ToString());
					throw;
				}
			}
			
			return buffer;
		}	

        
		/// <summary>
		/// Sends the text as hex-pair bytes, with no encoding and no 1252 conversion, after the
		/// session check.
		/// </summary>
		public bool SendCommandWithoutHeaderAndEncoding(String command) {
			CheckHdlcSession();
			return SendCommand(command, false, false);
		}
        
		//Send command and get the answer
		public string SendCommandAndGetResultWithoutHeaderAndEncoding(string command, out byte[] result, Int32 resultLength, string expectedResult) {
			// Sends the command as hex bytes, then reads through the decoding GetResult. A
			// session-closed exception reopens the session and retries, up to RetryCount tries,
			// and any other exception is rethrown at once. With a RetryCount of 0 nothing is sent
			// and result is null.
			if (!Connected) {
				Connect();
			}
			lock (SendCommandAndGetResultLock) {
				for (var i = 0; i < RetryCount; i++) {
					Logger.Log(TraceEventType.Verbose, string.Format("Connection, {0}, Try {1}.", System.Reflection.MethodBase.GetCurrentMethod().Name, i));
					try {
						SendCommandWithoutHeaderAndEncoding(command);
						if (WaitBeforeRead > 0) {
							Thread.Sleep(WaitBeforeRead);
						}
						return GetResult(out result, resultLength, expectedResult);
					} catch (HardwareSessionClosedException e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						if (i < RetryCount - 1) {
							OpenHdlcSession();
						} else {
							throw;
						}
					} catch (Exception e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						throw;
					}
				}
			}
			result = null;
			return String.Empty;
		}
		public string SendCommandAndGetResult(string command, out byte[] result, Int32 resultLength, string expectedResult) {
			// Sends with encoding and the session check, then reads with decoding. An empty reply
			// gets one more read after 75 ms and is then returned as is. Only session-closed
			// exceptions lead to another try, after reopening the session.
			if (!Connected) {
				Connect();
			}
			lock (SendCommandAndGetResultLock) {
				for (var i = 0; i < RetryCount; i++) {
					Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetResult, Try {0}.", i));
					try {                        
						SendCommand(command);
						if (WaitBeforeRead > 0) {
							Thread.Sleep(WaitBeforeRead);
						}
						// Mifare replies get an extra 50 ms before the first read.
						if (IsForMifare && command.Length > 0) {
							Thread.Sleep(50);
						}
						var res = GetResult(out result, resultLength, expectedResult);
						//If return value is empty try again to read response
                        if (string.IsNullOrEmpty(res)) { 
                            // The loop runs once, so there is exactly one extra read.
                            for (int j = 0; j < 1; j++) { 
                                Thread.Sleep(75); 
                                res = GetResult(out result, resultLength, expectedResult); 
                                if (!String.IsNullOrEmpty(res)) { 
                                    break; 
                                } 
                            }                            
                        }
                        return res;
					} catch (HardwareSessionClosedException e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						if (i < RetryCount - 1) {
							OpenHdlcSession();
						} else {
							throw;
						}
					} catch (Exception e) {
						Logger.Log(TraceEventType.Error, e.ToString());
						throw;
					}
				}
			}
			result = null;
			return String.Empty;
		}
		public String SendCommandAndGetResult(string command, out byte[] result, Int32 resultLength) {
			return SendCommandAndGetResult(command, out result, resultLength, String.Empty);
		}
		public String SendCommandAndGetResult(string command, out byte[] result, string expectedResult) {
			return SendCommandAndGetResult(command, out result, 0, expectedResult);
		}
		public String SendCommandAndGetResult(string command, out byte[] result) {
			return SendCommandAndGetResult(command, out result, 0);
		}

		public String SendCommandAndGetResult(string command, Int32 resultLength) {
			byte[] buffer;
			return SendCommandAndGetResult(command, out buffer, resultLength);
		}
		public String SendCommandAndGetResult(string command, string expectedResult) {
			byte[] buffer;
			return SendCommandAndGetResult(command, out buffer, expectedResult);
		}
		public String SendCommandAndGetResult(string command) {
			return SendCommandAndGetResult(command, 0);
		}

		/// <summary>
		/// True when expectedResult appears anywhere in the decoded reply, even with other bytes
		/// around it. An empty expectedResult always gives true.
		/// </summary>
		public bool SendCommandAndCheckResult(string command, string expectedResult) {
			//Maybe receive dirty things
			return SendCommandAndGetResult(command, expectedResult).IndexOf(expectedResult) >= 0;
		}

		/// <summary>
		/// Takes effect at the next check inside a packet or result read loop. GetResult clears the
		/// flag when it starts, so a cancel set before a GetResult call has no effect on it.
		/// </summary>
		public void CancelOperation() {
			IsOperationCanceled = true;
		}
		/// <summary>
		/// Returns true after the first successful checked, encoded send. A session-closed
		/// exception reopens the session until the last try, which rethrows, and false comes back
		/// only when RetryCount is 0 or less.
		/// </summary>
		private Boolean SendCommandWithRetry(byte[] command) {
			for (var i = 0; i < RetryCount; i++) {
				Logger.Log(TraceEventType.Verbose, string.Format("Connection, SendCommandAndGetHdlcResultExtended, Try {0}.", i));
				try {
					SendCommand(command);
					return true;
				} catch (HardwareSessionClosedException e) {
					Logger.Log(TraceEventType.Error, e.ToString());
					if (i < RetryCount - 1) {
						OpenHdlcSession();
					} else {
						throw;
					}
				} catch (Exception e) {
					Logger.Log(TraceEventType.Error, e.ToString());
					throw;
				}
			}
			return false;
		}

		protected void CheckHdlcProtocolAndCloseHdlcSession() {
			if (!(Owner.Protocol is Hdlc)) {
				return;
			}
			if (_sessionIsOpen) {
				CloseHdlcSession();
			}
		}
		/// <summary>
		/// Sends the same session request used for opening, unencoded and without the session
		/// check, then reads one frame. The cancel flag is cleared first so a pending cancel cannot
		/// abort the close.
		/// </summary>
		private void CloseHdlcSession() {
			Logger.Log(TraceEventType.Verbose, "Connection, Closing Hdlc Session");
			IsOperationCanceled = false;
			var cnt = (Hdlc)Owner.Protocol;
			var sessionRequest = Hdlc.GetSessionRequestPacket(Convert.ToByte(Owner.SourceAddress), Convert.ToByte(Owner.TRTAdress), cnt.EncryptionMode);
			SendCommand(sessionRequest, false);

			byte[] buffer;
			var hdlcPacket = GetHdlcPacket(out buffer);
            // The session is marked closed whether or not a reply arrived. The nack test below
            // only decides whether success is logged.
            _sessionIsOpen = false;
			if (hdlcPacket != null && !hdlcPacket.Ack && hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
				_sessionIsOpen = false;
				Logger.Log(TraceEventType.Verbose, "Connection, Closing Hdlc Session Compelted Successfully.");
			}
		}
		/// <summary>
		/// Waits 500 ms, then sends session requests until the reply settles the outcome. An ack
		/// with the session flag opens the session and hands the reply to LoadSession, a busy reply
		/// throws HardwareException, and no reply throws HdlcOpenSessionException.
		/// </summary>
		private void OpenHdlcSession() {
            Thread.Sleep(500);
            Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session");
			var cnt = (Hdlc)Owner.Protocol;
			var sessionRequest = Hdlc.GetSessionRequestPacket(Convert.ToByte(Owner.SourceAddress), Convert.ToByte(Owner.TRTAdress), cnt.EncryptionMode);
			Int32 waitCTR0 = 0;

			while (true)
            {
                // The private send skips CheckHdlcSession, so opening never re-enters itself, and
                // its 200 ms pause follows every request.
                SendCommand(sessionRequest, false);
                byte[] buffer;
                var hdlcPacket = GetHdlcPacket(out buffer);
                while (WaitBeforeRead > 0 && hdlcPacket == null && ++waitCTR0 < 500)
                {
                    Thread.Sleep(WaitBeforeRead);
                    hdlcPacket = GetHdlcPacket(out buffer);
                }

                // This comes after up to 499 extra reads when WaitBeforeRead is positive, a budget
                // shared by all resends in this call.
                if (hdlcPacket == null) {
                    Logger.Log(TraceEventType.Error, "Connection, Openning Hdlc Session, No response");
                    throw new HdlcOpenSessionException("No response");
                }
                if (hdlcPacket.Ack && !hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
                    _sessionIsOpen = true;
                    cnt.LoadSession(hdlcPacket);
                    Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session Compelted Successfully.");
                    return;
                }
                // A nack with the session flag resends the request, and any flag mix not matched
                // here also resends. Only a busy reply leaves the loop to throw below.
                if (!hdlcPacket.Ack && hdlcPacket.Nack && !hdlcPacket.Busy && hdlcPacket.Session) {
                    _sessionIsOpen = false;
                    Logger.Log(TraceEventType.Verbose, "Connection, Openning Hdlc Session, Trying to Reopen it.");
                }
                else if (!hdlcPacket.Ack && !hdlcPacket.Nack && hdlcPacket.Busy && hdlcPacket.Session)
                {
                    break;
                }
            }

			_sessionIsOpen = false;
			Logger.Log(TraceEventType.Error, "Connection, Openning Hdlc Session, Device is Busy.");
			throw new HardwareException("Device is Busy");
		}

	    /// <summary>
	    /// Does nothing unless the protocol is Hdlc, modem command mode is off and no session is
	    /// marked open. Otherwise it opens one, which may throw.
	    /// </summary>
	    private void CheckHdlcSession() {
	        
			if (!(Owner.Protocol is Hdlc)) {
				return;
			}
			if (IsInModemCommandMode) {
				return;
			}
			if (!_sessionIsOpen) {
				OpenHdlcSession();
			}
		}
	}
}
