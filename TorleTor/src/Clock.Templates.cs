/*
 * Runs fingerprint, picture, firmware and section commands against a clock over the HDLC link held
 * in _connection. Nearly every command first checks IsHdlcProtocol, connects if needed and clears
 * the input buffer. It then builds a byte request whose first byte is an HdlcCommands value and
 * checks the reply's length before mapping it through Hdlc.GetResultType. Most methods turn
 * exceptions into HdlcResults.Error or false, but protocol and argument checks made outside their
 * try blocks throw to the caller. Large payloads (templates, pictures, firmware) are split over
 * several sends, with pauses and retries bounded by _connection.RetryCount. The enrol, verify and
 * identify calls share the _bw background worker, so only one of them can run at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Briraria.Common;
using System.IO;
using System.Threading;
using System.Windows.Forms;


namespace TorleTor
{
	#region Clock

	public partial class Clock : Device
	{

		/// <summary>
		/// Builds a 7-byte request: the command byte, the first 5 bytes of the Int64 employee
		/// encoding, then the first byte of the template index encoding. The 384-byte template
		/// arrives split over two reply packets, which are joined into templateData.
		/// </summary>
		public HdlcResults GetTemplate(long employeeId, int templateId, out int fingerprintId, out byte[] templateData, out int quality)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var empId = Hdlc.Int64ToBytes(employeeId);
			var templateIndex = Hdlc.Int32ToBytes(templateId);
			templateData = new byte[384];
			var error = true;
			fingerprintId = -1;
			quality = 0;
			// Seeded with 5000 so that the finally block still writes a value if Connect or
			// ClearInputBuffer throws before the real timeout is saved.
			var tmpTimeout = 5000;
			try
			{
				req[0] = (byte)HdlcCommands.GetFingerTemplate;
				Array.Copy(empId, 0, req, 1, 5);
				Array.Copy(templateIndex, 0, req, 6, 1);

				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				tmpTimeout = _connection.ReadTimeout;
				// Raised for the duration of this call only; the finally block restores the saved
				// value on every exit path.
				_connection.ReadTimeout = 13000;
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "Getting Sensor Template Try=" + i);
					if (_connection.SendCommand(req))
					{
						// Reset on each try that gets its send through; if every send fails, error
						// keeps its starting value true and the call returns Error.
						error = false;
						byte[] result;
						var pkt = _connection.GetHdlcPacket(out result);
						result = pkt == null ? null : pkt.GetData();
						// First packet layout: byte 0 is quality, byte 1 the fingerprint id, bytes
						// 2 to 193 the first half of the template.
						if (result != null && result.Length == 194)
						{
							fingerprintId = result[1];
							quality = result[0];
							Array.Copy(result, 2, templateData, 0, 192);
							pkt = _connection.GetHdlcPacket(out result);
							result = pkt == null ? null : pkt.GetData();
							// Second packet: byte 0 is skipped and bytes 1 to 192 fill
							// templateData positions 192 to 383.
							if (result != null && result.Length == 193)
							{
								Array.Copy(result, 1, templateData, 192, 192);
							}
							else
								error = true;
						}
						else
						{
							// A one-byte reply is a device result code; it is returned at once
							// without further retries.
							if (result != null && result.Length == 1)
								return Hdlc.GetResultType(result);
							error = true;
						}
						if (!error)
							break;
						// Any other reply length discards pending input so the next try starts
						// from a clean buffer.
						_connection.ClearInputBuffer(true);
					}
				}
				Logger.Log(TraceEventType.Verbose, error ? "Getting Sensor Template Completed With Error" : "Getting Sensor Template Completed Successfully");
				if (error)
				{
					// Reset so that callers never see a partly filled id when the overall result
					// is Error.
					fingerprintId = -1;
					return HdlcResults.Error;
				}
				return HdlcResults.Success;
			}
			catch (Exception)
			{
				return HdlcResults.Error;
			}
			finally
			{
				_connection.ReadTimeout = tmpTimeout;
			}
		}

		/// <summary>
		/// Same request shape and retry loop as GetTemplate, but the device returns two complete
		/// templates in a single 770-byte packet.
		/// </summary>
		public HdlcResults GetTemplateStVision(long employeeId, int fingerPrintId, out int templateId, out List<byte[]> templateList, out List<int> quality)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var empId = Hdlc.Int64ToBytes(employeeId);
			var templateIndex = Hdlc.Int32ToBytes(fingerPrintId);
			templateList = new List<byte[]>();
			var error = true;
			templateId = -1;
			quality = new List<int>();
			var tmpTimeout = 5000;
			try
			{
				req[0] = (byte)HdlcCommands.GetFingerTemplateStVision;
				Array.Copy(empId, 0, req, 1, 5);
				Array.Copy(templateIndex, 0, req, 6, 1);

				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				tmpTimeout = _connection.ReadTimeout;
				_connection.ReadTimeout = 13000;
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "Getting Sensor Template Try=" + i);
					if (_connection.SendCommand(req))
					{
						error = false;
						byte[] result;
						var pkt = _connection.GetHdlcPacket(out result);
						result = pkt == null ? null : pkt.GetData();
						// 770 = 2 × (1 quality byte + 384 template bytes). Offsets: quality at 0,
						// template at 1 to 384, second quality at 385, second template at 386 to
						// 769.
						if (result != null && result.Length == 770)
						{
							quality.Add(result[0]);
							var tempTemplate = new byte[384];
							Array.Copy(result, 1, tempTemplate, 0, 384);
							templateList.Add(tempTemplate);
							//Second Template
							quality.Add(result[385]);
							tempTemplate = new byte[384];
							Array.Copy(result, 386, tempTemplate, 0, 384);
							templateList.Add(tempTemplate);

						}
						else
						{
							// A one-byte result code ends the call directly; templateList and
							// quality stay empty in that case.
							if (result != null && result.Length == 1)
								return Hdlc.GetResultType(result);
							error = true;
						}
						if (!error)
							break;
						_connection.ClearInputBuffer(true);
					}
				}
				Logger.Log(TraceEventType.Verbose, error ? "Getting Sensor Template Completed With Error" : "Getting Sensor Template Completed Successfully");
				if (error)
				{
					templateId = -1;
					return HdlcResults.Error;
				}
				return HdlcResults.Success;
			}
			catch (Exception)
			{
				return HdlcResults.Error;
			}
			finally
			{
				_connection.ReadTimeout = tmpTimeout;
			}
		}

		/// <summary>
		/// Sends the single-byte StartSensorManagement command. The reply must be exactly one byte,
		/// and true means the device answered Success.
		/// </summary>
		public bool StartSensorManagement()
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			try
			{
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var result = _connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommands.StartSensorManagement });
				// Null, empty and longer replies all throw, and the catch turns them into false.
				if (result == null || result.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (result.Length != 1)
					throw new InvalidRecordException(result.ToString());
				return Hdlc.GetResultType(result) == HdlcResults.Success;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Mirror of StartSensorManagement using the StopSensorManagement command byte.
		/// </summary>
		public bool StopSensorManagement()
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			try
			{
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var result = _connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommands.StopSensorManagement });
				if (result == null || result.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (result.Length != 1)
					throw new InvalidRecordException(result.ToString());
				return Hdlc.GetResultType(result) == HdlcResults.Success;

			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Request: command byte, 5 employee-id bytes, then one fingerprint-id byte. The reply is a
		/// result code, optionally followed by a sensor state byte.
		/// </summary>
		public virtual HdlcResults DeleteTemplate(long employeeId, int fingerprintId, out ScanState sensorResult)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var empId = Hdlc.Int64ToBytes(employeeId);
			var fpId = Hdlc.Int32ToBytes(fingerprintId);
			try
			{
				sensorResult = ScanState.Unsupported;
				req[0] = (byte)HdlcCommands.DeleteFinger;
				Array.Copy(empId, 0, req, 1, 5);
				Array.Copy(fpId, 0, req, 6, 1);
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var result = _connection.SendCommandAndGetHdlcResult(req);
				if (result == null || result.Length == 0)
					throw new InvalidRecordException(string.Empty);
				// Only 1- or 2-byte replies are accepted; other lengths throw and end in Error
				// with sensorResult Unsupported.
				if (result.Length != 1 && result.Length != 2)
					throw new InvalidRecordException(result.ToString());
				// The second byte is cast straight to ScanState; with a one-byte reply
				// sensorResult keeps Unsupported.
				if (result.Length == 2)
					sensorResult = (ScanState)result[1];
				return Hdlc.GetResultType(result);
			}
			catch (Exception)
			{
				sensorResult = ScanState.Unsupported;
				return HdlcResults.Error;
			}
		}

		/// <summary>
		/// Like DeleteTemplate without a fingerprint id, so request byte 6 stays zero.
		/// </summary>
		public virtual HdlcResults DeleteAllTemplates(long employeeId, out ScanState sensorResult)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var empId = Hdlc.Int64ToBytes(employeeId);
			try
			{
				sensorResult = ScanState.Unsupported;
				req[0] = (byte)HdlcCommands.DeleteAllFinger;
				Array.Copy(empId, 0, req, 1, 5);
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var result = _connection.SendCommandAndGetHdlcResult(req);
				if (result == null || result.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (result.Length != 1 && result.Length != 2)
					throw new InvalidRecordException(result.ToString());
				if (result.Length == 2)
					sensorResult = (ScanState)result[1];
				return Hdlc.GetResultType(result);
			}
			catch (Exception)
			{
				sensorResult = ScanState.Unsupported;
				return HdlcResults.Error;
			}
		}

		/// <summary>
		/// Sends the 384-byte template in two frames. The first frame (201 bytes) carries part
		/// marker 0, 5 employee bytes at 2 to 6, the fingerprint byte at 7, the id byte at 8 and
		/// template bytes 0 to 191 at 9 to 200. The second frame (194 bytes) carries part marker 1
		/// and template bytes 192 to 383. A templateData shorter than 384 bytes makes Array.Copy
		/// throw, which ends in Error.
		/// </summary>
		public HdlcResults AddTemplateStVision(long employeeId, int fingerprintId, int id, byte[] templateData, out ScanState sensorResult)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[201];
			var md2Req = new byte[194];
			var empId = Hdlc.Int64ToBytes(employeeId);
			var fpId = Hdlc.Int32ToBytes(fingerprintId);
			var tId = Hdlc.Int32ToBytes(id);
			sensorResult = ScanState.Unsupported;

			try
			{
				req[0] = (byte)HdlcCommands.FingerImage2;
				req[1] = 0;
				Array.Copy(empId, 0, req, 2, 5);
				Array.Copy(fpId, 0, req, 7, 1);
				Array.Copy(tId, 0, req, 8, 1);
				Array.Copy(templateData, 0, req, 9, 192);
				md2Req[0] = (byte)HdlcCommands.FingerImage2;
				md2Req[1] = 1;
				Array.Copy(templateData, 192, md2Req, 2, 192);
				//Initialize connection
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "Adding Sensor Template Try=" + i);
					//-------first Template----
					if (_connection.SendCommand(req))
					{
						byte[] result;
						var pkt = _connection.GetHdlcPacket(out result);
						result = pkt == null ? null : pkt.GetData();
						// The second frame is sent only after the device acknowledges the first
						// with a one-byte Success.
						if (result != null && result.Length == 1 && Hdlc.GetResultType(result) == HdlcResults.Success)
						{
							//--------second template
							Thread.Sleep(20);
							// A failed second send skips the 5-second back-off below and goes
							// straight to the next try, which resends both frames.
							if (!_connection.SendCommand(md2Req)) continue;
							pkt = _connection.GetHdlcPacket(out result);
							result = pkt == null ? null : pkt.GetData();

							Logger.Log(TraceEventType.Verbose, "Adding Sensor Template Completed Successfully");
							// A 1-byte reply gives only the result code; a 2-byte reply also sets
							// sensorResult from its second byte.
							if (result != null && result.Length == 1)
								return Hdlc.GetResultType(result);
							if (result != null && result.Length == 2)
							{
								sensorResult = (ScanState)result[1];
								return Hdlc.GetResultType(result);
							}
						}
						//if error and not success
						Thread.Sleep(5000);
						_connection.ClearInputBuffer(true);
						Logger.Log(TraceEventType.Verbose, "Adding Sensor Template Completed by Error");
					}
				}
				return HdlcResults.Error;
			}
			catch (Exception)
			{
				return HdlcResults.Error;
			}
		}

		/// <summary>
		/// Streams a picture in chunks of at most MaxImagePacketSize bytes after an announcing
		/// request made of the command byte and 5 employee bytes. The final one-byte reply decides
		/// the result.
		/// </summary>
		public bool SendUserPicture(long employeeId, MemoryStream picdata)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[6];
			var imgPacket = new byte[257];
			// Staging area for one chunk: 2 bytes packet number, 2 bytes size, the data, then a
			// checksum byte. Its 512 bytes are sent as two 256-byte halves, each behind the
			// command byte.
			var imgBuffer = new byte[512];
			short packetNo = 0;
			var offset = 0;
			var empId = Hdlc.Int64ToBytes(employeeId);
			try
			{
				req[0] = (byte)HdlcCommands.RegularImage;
				Array.Copy(empId, 0, req, 1, 5);

				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "SendUserPicture Try=" + i);
					if (_connection.SendCommand(req))
					{
						Thread.Sleep(20);
						// Offset and packet number restart on each retry, so the whole picture is
						// resent from the beginning.
						offset = 0;
						packetNo = 0;

						while (offset < picdata.Length)
						{
							var packetSize = 0;
							// Every chunk is full except the last. For example, with a maximum of
							// 400 a 1000-byte stream goes out as 400, 400 and 200 bytes, numbered
							// 0, 1 and 2.
							if (offset + MaxImagePacketSize < picdata.Length)
							{
								packetSize = MaxImagePacketSize;
							}
							else
								packetSize = (int)(picdata.Length - offset);
							// GetBuffer exposes the stream's backing array from index 0, so data
							// is taken from the start regardless of Position, and picdata.Length
							// bounds the copy.
							Array.Copy(picdata.GetBuffer(), offset, imgBuffer, 4, packetSize);
							// The size field takes the first two bytes of the Int32 encoding.
							Array.Copy(Hdlc.Int16ToBytes(packetNo), 0, imgBuffer, 0, 2);
							packetNo++;
							Array.Copy(Hdlc.Int32ToBytes(packetSize), 0, imgBuffer, 2, 2);
							var checksum = (byte)0;
							// Checksum is the byte sum, modulo 256, of the 4 header bytes plus the
							// data. The header, data and checksum must fit in 512 bytes, so a
							// chunk over 507 bytes would throw and the method would return false.
							for (var j = 0; j < packetSize + 4; j++)
							{
								checksum = (byte)(checksum + imgBuffer[j]);
							}
							// For a 100-byte chunk the checksum lands at index 104.
							imgBuffer[packetSize + 4] = checksum;
							imgPacket[0] = (byte)HdlcCommands.RegularImage;
							Array.Copy(imgBuffer, 0, imgPacket, 1, 256);
							// Both halves are always sent, even when the chunk fits in the first;
							// a failed send of either half stops the chunk loop and goes on to
							// read the reply.
							if (_connection.SendCommand(imgPacket))
							{
								Thread.Sleep(20);
								imgPacket[0] = (byte)HdlcCommands.RegularImage;
								Array.Copy(imgBuffer, 256, imgPacket, 1, 256);
								if (_connection.SendCommand(imgPacket))
								{
									Thread.Sleep(20);
									offset = offset + packetSize;
								}
								else
									break;
							}
							else
								break;
						}
						byte[] result;
						var pkt = _connection.GetHdlcPacket(out result);
						result = pkt == null ? null : pkt.GetData();
						Logger.Log(TraceEventType.Verbose, "Send User Picture Completed Successfully");
						// Only a one-byte reply ends the retries; anything else waits 5 seconds,
						// clears input and tries again.
						if (result != null && result.Length == 1)
							return Hdlc.GetResultType(result) == HdlcResults.Success;

						//if error and not success
						Thread.Sleep(5000);
						_connection.ClearInputBuffer(true);
						Logger.Log(TraceEventType.Verbose, "Send User Picture Completed by Error");
					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends a firmware file in numbered segments of maxPacketLen bytes. Each frame is the
		/// command byte, 2 segment bytes, then the data, and the device must echo the segment bytes
		/// back. The last segment is marked 65535 instead of its index.
		/// </summary>
		public bool UpgradeDevice(UpdateType type, string fileName, int maxPacketLen, out int packetCount)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			if (maxPacketLen > 10000 || maxPacketLen < 256)
				throw new Briraria_OutOfRangeException("maxPacketLen must be in range of 256-10000");
			// The checks read the last three characters of fileName; a name shorter than three
			// characters throws from Substring before the try block.
			if (type == UpdateType.ProgramDevice &&
				fileName.Substring(fileName.Length - 3) == "bin")
				throw new ArgumentException("wrong combination: sensor firmware file was used to update program device");
			if (type == UpdateType.SensorFirmware &&
				fileName.Substring(fileName.Length - 3) == "enc")
				throw new ArgumentException("wrong combination: program device file was used to update sensor firmware");
			packetCount = 0;
			try
			{

				using (var reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					// An empty file sends nothing and returns false.
					if (reader.BaseStream.Length == 0)
						return false;
					reader.BaseStream.Position = 0;
					var total = 0;
					var index = 0;
					var iFinished = false;
					while (!iFinished)
					{
						var data = reader.ReadBytes(maxPacketLen);
						// The loop ends on a short read or when the running total reaches the file
						// length. A 600-byte file with maxPacketLen 256 goes as segments 0, 1 and
						// then 65535 (88 bytes). A 512-byte file goes as segments 0 and 65535, so
						// no empty trailing frame is sent.
						iFinished = data.Length < maxPacketLen || total + data.Length == reader.BaseStream.Length;
						var seg = iFinished ? Hdlc.Int32ToBytes(65535) : Hdlc.Int32ToBytes(index);
						var req = new byte[data.Length + 3];
						switch (type)
						{
							// The program goes with the same command byte as ProgramDevice's (F0).
							case UpdateType.ProgramDevice:
							case UpdateType.STVision:
								req[0] = (byte)HdlcCommands.UpdateSTVisionALG;
								break;
							case UpdateType.SensorFirmware:
								req[0] = (byte)HdlcCommands.UpdateSensorFirmware;
								break;
						}
						Array.Copy(seg, 0, req, 1, 2);
						Array.Copy(data, 0, req, 3, data.Length);
						var blnExit = true;
						if (!_connection.Connected)
							_connection.Connect();
						_connection.ClearInputBuffer(false);
						// Each segment gets up to three attempts, and a mismatched echo on all
						// three aborts the upgrade with false. A null or short reply throws inside
						// the loop and also ends in false.
						for (var i = 0; i < 3; i++)
						{
							var result = _connection.SendCommandAndGetHdlcResult(req);
							if (result[0] == seg[0] && result[1] == seg[1])
							{
								blnExit = false;
								break;
							}
						}
						if (blnExit)
							return false;

						// Short pause between segments; total and index advance only after the
						// echo matched.
						Thread.Sleep(10);
						total += data.Length;
						index++;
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
		/// Same 7-byte request shape as GetTemplate. Reading the image is left to GetHdlcImage,
		/// which fills picdata and sets error.
		/// </summary>
		public bool GetFingerprintImage(long employeeId, int fingerprintId, out MemoryStream picdata)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var empId = Hdlc.Int64ToBytes(employeeId);
			var fpId = Hdlc.Int32ToBytes(fingerprintId);
			var error = true;
			picdata = new MemoryStream();
			try
			{
				req[0] = (byte)HdlcCommands.GetFingerImage;
				Array.Copy(empId, 0, req, 1, 5);
				Array.Copy(fpId, 0, req, 6, 1);
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "Getting Fingerprint Image Try=" + i);
					if (_connection.SendCommand(req))
					{
						var res = GetHdlcImage(ref picdata, out error);
						// A non-null value from GetHdlcImage ends the call with that value. A null
						// value without error stops retrying, and the method then returns true.
						if (res != null)
							return res.Value;
						if (!error)
							break;
					}
				}
				Logger.Log(TraceEventType.Verbose, error ? "Getting Fingerprint Image Completed With Error" : "Getting Fingerprint Image Completed Successfully");
				return !error;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Identical chunking, header, checksum and retry scheme to SendUserPicture. The announcing
		/// request here also carries the fingerprint byte at position 6, and every frame uses the
		/// SendFingerImage command.
		/// </summary>
		public bool SendFingerprintImage(long employeeId, int fingerprintId, MemoryStream picdata)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var req = new byte[7];
			var picPacket = new byte[257];
			var picBuffer = new byte[512];
			short packetNo = 0;
			var offset = 0;
			var fpId = Hdlc.Int32ToBytes(fingerprintId);
			var empId = Hdlc.Int64ToBytes(employeeId);
			try
			{
				req[0] = (byte)HdlcCommands.SendFingerImage;
				Array.Copy(empId, 0, req, 1, 5);
				Array.Copy(fpId, 0, req, 6, 1);
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				for (var i = 0; i < _connection.RetryCount; i++)
				{
					Logger.Log(TraceEventType.Verbose, "SendFingerprintImage Try=" + i);
					if (_connection.SendCommand(req))
					{
						Thread.Sleep(20);
						offset = 0;
						packetNo = 0;
						while (offset < picdata.Length)
						{
							var packetSize = 0;
							if (offset + MaxImagePacketSize < picdata.Length)
							{
								packetSize = MaxImagePacketSize;
							}
							else
								packetSize = (int)(picdata.Length - offset);
							Array.Copy(picdata.GetBuffer(), offset, picBuffer, 4, packetSize);
							Array.Copy(Hdlc.Int16ToBytes(packetNo), 0, picBuffer, 0, 2);
							packetNo++;
							Array.Copy(Hdlc.Int32ToBytes(packetSize), 0, picBuffer, 2, 2);
							var checksum = (byte)0;
							for (var j = 0; j < packetSize + 4; j++)
							{
								checksum = (byte)(checksum + picBuffer[j]);
							}
							picBuffer[packetSize + 4] = checksum;
							picPacket[0] = (byte)HdlcCommands.SendFingerImage;
							Array.Copy(picBuffer, 0, picPacket, 1, 256);
							if (_connection.SendCommand(picPacket))
							{
								Thread.Sleep(20);
								picPacket[0] = (byte)HdlcCommands.SendFingerImage;
								Array.Copy(picBuffer, 256, picPacket, 1, 256);
								if (_connection.SendCommand(picPacket))
								{
									Thread.Sleep(20);
									offset = offset + packetSize;
								}
								else
									break;
							}
							else
								break;
						}
						byte[] result;
						var pkt = _connection.GetHdlcPacket(out result);
						result = pkt == null ? null : pkt.GetData();
						Logger.Log(TraceEventType.Verbose, "Send Fingerprint Completed Successfully");
						if (result != null && result.Length == 1)
							return Hdlc.GetResultType(result) == HdlcResults.Success;
						//if error and not success
						Thread.Sleep(5000);
						_connection.ClearInputBuffer(true);
						Logger.Log(TraceEventType.Verbose, "Send Fingerprint Image Completed by Error");

					}
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Runs bw_EnrollFingerprint on the shared worker. Its argument is a List&lt;object&gt; of
		/// employeeId then fingerprintId, in that order.
		/// </summary>
		public void EnrollFingerprintAsync(long employeeId, int fingerprintId)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			// The worker is shared with the other async operations here, so a second start while
			// one runs throws instead of queueing.
			if (_bw.IsBusy)
				throw new ExecutionEngineException("Background Worker is busy!");
			_bw.WorkerSupportsCancellation = true;
			_bw.DoWork += bw_EnrollFingerprint;
			_bw.RunWorkerCompleted += bw_EnrollFingerprintCompleted;
			var objList = new List<object>();
			objList.Add(employeeId);
			objList.Add(fingerprintId);
			_bw.RunWorkerAsync(objList);
		}

		/// <summary>
		/// Also starts the shared worker, but with progress reporting enabled. Only employeeId goes
		/// into the argument list; fingerprintId is not passed on.
		/// </summary>
		public void EnrollFingerprintShineZkAsync(long employeeId, int fingerprintId)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			if (_bw.IsBusy)
				throw new ExecutionEngineException("Background Worker is busy!");
			_bw.WorkerSupportsCancellation = true;
			_bw.DoWork += bw_EnrollFingerPrintStShineZk;
			_bw.RunWorkerCompleted += BwOnRunWorkerCompleted;
			_bw.ProgressChanged += BwOnProgressChanged;
			_bw.WorkerReportsProgress = true;
			var objList = new List<object>();
			objList.Add(employeeId);
			_bw.RunWorkerAsync(objList);
		}

		/// <summary>
		/// Unlike the enrol calls, employeeId itself is the worker argument rather than a list.
		/// </summary>
		public void VerifyFingerprintAsync(long employeeId)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			if (_bw.IsBusy)
				throw new ExecutionEngineException("Background Worker is busy!");
			_bw.WorkerSupportsCancellation = true;
			_bw.DoWork += bw_VerifyFingerprint;
			_bw.RunWorkerCompleted += bw_VerifyFingerprintCompleted;
			_bw.RunWorkerAsync(employeeId);
		}

		/// <summary>
		/// Asks the worker to stop and also sends CancelCommand to the device, so the clock
		/// abandons its pending operation. No connect or buffer clear is done first. With no worker
		/// it returns true without contacting the device.
		/// </summary>
		public bool CancelAsync()
		{
			if (_bw == null)
				return true;
			_bw.CancelAsync();
			//Cancel Command
			try
			{
				var bHdlcData = _connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommands.CancelCommand });
				if (bHdlcData == null || bHdlcData.Length == 0)
					throw new InvalidRecordException(string.Empty);
				// Only a one-byte Success reply counts as a confirmed cancel.
				if (bHdlcData.Length != 1)
					throw new InvalidRecordException(string.Empty);
				return Hdlc.GetResultType(bHdlcData) == HdlcResults.Success;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Sends the same CancelCommand as CancelAsync without touching the worker. It skips the
		/// protocol check and the connect step, so any failure simply returns false.
		/// </summary>
		public bool CancelOperationStVision()
		{
			//Cancel Command
			try
			{
				var bHdlcData = _connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommands.CancelCommand });
				if (bHdlcData == null || bHdlcData.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (bHdlcData.Length != 1)
					throw new InvalidRecordException(string.Empty);
				return Hdlc.GetResultType(bHdlcData) == HdlcResults.Success;
			}
			catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// Passes the Clock itself as the worker argument. Without HDLC it throws
		/// NotSupportedException rather than HardwareException.
		/// </summary>
		public void IdentifyFingerprintAsync()
		{
			if (!IsHdlcProtocol())
				throw new NotSupportedException();
			if (_bw.IsBusy)
				throw new ExecutionEngineException("Background Worker is busy!");
			_bw.WorkerSupportsCancellation = true;
			_bw.DoWork += bw_IdentifyFingerprint;
			_bw.RunWorkerCompleted += bw_IdentifyFingerprintCompleted;
			_bw.RunWorkerAsync(this);
		}

		/// <summary>
		/// No protocol check or try block here, so connection or parameter errors reach the caller.
		/// </summary>
		public int ReadSensorCapacity()
		{
			if (!_connection.Connected)
				_connection.Connect();
			_connection.ClearInputBuffer(false);
			return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.SensorCapacity));
		}

		public int ReadSensorFreeCapacity()
		{
			if (!_connection.Connected)
				_connection.Connect();
			_connection.ClearInputBuffer(false);
			return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.SensorFreeCapacity));
		}

		/// <summary>
		/// Written as an 8-byte parameter through SetClockSerialNumberParameter.
		/// </summary>
		public bool SetClockSerial(long serialNo)
		{
			if (IsHdlcProtocol())
				return SetClockSerialNumberParameter(HdlcParameters.SerialNumber, serialNo, 8);
			throw new HardwareException(NotSupported);
		}

		public bool SetMifareSerial(long serialNo)
		{
			if (IsHdlcProtocol())
				return SetClockSerialNumberParameter(HdlcParameters.MifareSerial, serialNo, 8);
			throw new HardwareException(NotSupported);
		}

		/// <summary>
		/// dailyPass must be numeric: Convert throws FormatException outside any try. Old devices
		/// take it as a 4-byte Int32, newer ones as an 8-byte Int64.
		/// </summary>
		public bool SetMifareReaderSensorSaving(string dailyPass, bool bIsOldVersion = true)
		{
			if (IsHdlcProtocol())
			{
				if (bIsOldVersion)
					return SetClockParameter(HdlcParameters.SavingSerial, Convert.ToInt32(dailyPass), 4);
				return SetClockParameter(HdlcParameters.SavingSerial, Convert.ToInt64(dailyPass), 8);
			}
			throw new HardwareException(NotSupported);
		}

		public List<int> GetSectionList()
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var sectionList = new List<int>();
			try
			{
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				sectionList.Clear();
				// Reply layout: a 4-byte count, then that many 4-byte section ids.
				var hdlcData = _connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommands.SectionList });
				if (hdlcData == null || hdlcData.Length < 4)
					throw new InvalidRecordException(string.Empty);
				var count = Hdlc.BytesToInt32(hdlcData, 0, 4);
				// The length must match the count exactly; a count of 3 needs a 16-byte reply. A
				// reply that fails the checks yields an empty list.
				if (hdlcData.Length != ((count + 1) * 4))
					throw new InvalidRecordException(hdlcData.ToString());
				for (var i = 0; i < count; i++)
				{
					var tmpId = Hdlc.BytesToInt32(hdlcData, 4 + (i * 4), 4);
					sectionList.Add(tmpId);
				}
				return sectionList;
			}
			catch
			{
				return sectionList;
			}
		}

		/// <summary>
		/// Asks for one section by id and returns its name decoded from the reply. A one-byte reply
		/// is only a result code, and sectionInfo is then left as a fresh record.
		/// </summary>
		public bool GetSectionInfo(int sectionId, out SectionRecord sectionInfo)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			sectionInfo = new SectionRecord();
			var sectionbyte = Hdlc.Int64ToBytes(sectionId);
			// Loads the firmware version first when it is not yet cached.
			if (string.IsNullOrEmpty(_hdlcDevVer))
				GetFirmwareVersion();

			var req = new byte[5];
			req[0] = (byte)HdlcCommands.GetSectionInfo;
			// The id goes out as the first 4 bytes of its Int64 encoding.
			Array.Copy(sectionbyte, 0, req, 1, 4);
			try
			{
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var bHdlcData = _connection.SendCommandAndGetHdlcResult(req);
				if (bHdlcData == null || bHdlcData.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (bHdlcData.Length == 1)
					return Hdlc.GetResultType(bHdlcData) == HdlcResults.Success;
				sectionInfo.Id = sectionId;
				sectionInfo.Name = System.Text.Encoding.UTF8.GetString(bHdlcData, 0, bHdlcData.Length);
				// The name ends at the first zero byte; if the reply has none, IndexOf gives -1,
				// Substring throws and the method returns false.
				var IndexOfZero = sectionInfo.Name.IndexOf('\0');
				sectionInfo.Name = sectionInfo.Name.Substring(0, IndexOfZero);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public HdlcResults AddUpdateSection(SectionRecord secRecord)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			if (secRecord.Name.Length > 199) //399/2 ( Byte name buffersize/2 bytes per letter )
				secRecord.Name = secRecord.Name.Substring(0, 99);

			try
			{
				if (secRecord.Name.Length > 199)
					throw new InvalidRecordException("Invalid Section Name Size");
				// Example: the name "Lab" is 3 characters and 3 UTF-8 bytes, so the buffer is 6 +
				// max(6, 3) = 12 bytes and bytes 9 to 11 stay zero.
				var req = new byte[(6 + Math.Max(2 * secRecord.Name.Length, System.Text.Encoding.UTF8.GetByteCount(secRecord.Name)))];//(sizeHeader + 2(two bytes per letter))
				Array.Clear(req, 0, req.Length);
				req[0] = (byte)HdlcCommands.AddSection;
				Array.Copy(Hdlc.Int32ToBytes(secRecord.Id), 0, req, 1, 4);
				// Byte 5 holds the first byte of BitConverter's encoding of the character count,
				// not of the UTF-8 byte count.
				Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(secRecord.Name.Length)), 0, req, 5, 1);
				var utfName = System.Text.Encoding.UTF8.GetBytes(secRecord.Name);
				// The buffer allows two bytes per character, or more when the UTF-8 name is longer,
				// and the UTF-8 bytes are copied after the 6-byte header.
				Array.Copy(utfName, 0, req, 6, utfName.Length); // this also modifies UTF-16 to UTF-8
				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				// Any reply other than a single result byte is turned into Error by the catch.
				var hdlcData = _connection.SendCommandAndGetHdlcResult(req);
				if (hdlcData == null || hdlcData.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (hdlcData.Length != 1)
					throw new InvalidRecordException(hdlcData.ToString());
				return Hdlc.GetResultType(hdlcData);
			}
			catch (Exception)
			{
				return HdlcResults.Error;
			}
		}

		/// <summary>
		/// Request: command byte plus the 4-byte Int32 section id. True only for a one-byte Success
		/// reply.
		/// </summary>
		public bool DeleteSection(int sectionId)
		{
			if (!IsHdlcProtocol())
				throw new HardwareException(NotSupported);
			var md2sectionbyte = Hdlc.Int32ToBytes(sectionId);
			var req = new byte[5];
			try
			{
				req[0] = (byte)HdlcCommands.DeleteSection;
				Array.Copy(md2sectionbyte, 0, req, 1, 4);

				if (!_connection.Connected)
					_connection.Connect();
				_connection.ClearInputBuffer(false);
				var tmpResult = _connection.SendCommandAndGetHdlcResult(req);
				if (tmpResult == null || tmpResult.Length == 0)
					throw new InvalidRecordException(string.Empty);
				if (tmpResult.Length != 1)
					throw new InvalidRecordException(tmpResult.ToString());
				return Hdlc.GetResultType(tmpResult) == HdlcResults.Success;

			}
			catch (Exception)
			{
				return false;
			}
		}
	}

	#endregion
}
