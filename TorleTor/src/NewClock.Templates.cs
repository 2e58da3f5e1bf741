using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {
        /// <summary>
        /// Gets the template for the given employee id and the given template id.
        /// </summary>
        /// <param name="employeeId">The employee id to receive the template of.</param>
        /// <param name="templateId">The template id to receive.</param>
        /// <param name="fingerprintId">When this method returns, contains the fingerprint id. This parameter is passed uninitialized.</param>
        /// <param name="templateData">When this method returns, contains the array of bytes containing the fingerprint template. This parameter is passed uninitialized.</param>
        /// <param name="quality">When this method returns, contains the fingerprint quality. This parameter is passed uninitialized.</param>
        /// <returns><see cref="HdlcResults.Success"/> if the template is read successfully; otherwise, the appropriate error result.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public HdlcResults GetTemplate(long employeeId, int templateId, out int fingerprintId, out byte[] templateData, out int quality)
        {
            // Every operation in this class needs the packet protocol; any other protocol throws
            // before anything is sent to the clock.
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            // Command layout: one opcode byte, five bytes of employee id and one byte of template
            // id, 7 bytes in all.
            byte[] cmdBuff = new byte[7];
            byte[] eid_bytes = Hdlc.Int64ToBytes(employeeId);
            byte[] templateId_bytes = Hdlc.Int32ToBytes(templateId);
            // The buffer is filled in two halves, one from each of the two reply packets.
            templateData = new byte[TorleTor.Sensor.TemplateSize];
            bool isError = true;
            fingerprintId = -1;
            quality = 0;
            // Starts at the default so the finally block still has a valid value to restore if the
            // code throws before the current timeout is read.
            int iOldReadTotalTimeout = 5000 /*default timeout*/;

            try
            {
                cmdBuff[0] = 0x45;  // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);
                Array.Copy(templateId_bytes, 0, cmdBuff, 6, 1);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();

                // in this command default timeout (5000 miliseconds) is not enough as much as clock is busy from getting template from sensor
                iOldReadTotalTimeout = ce.ReadTimeout;
                // 1000 + 3000 + 8000 + 1000 gives a 13000 ms read timeout for this command only;
                // the finally block puts the old value back.
                ce.ReadTimeout = 1000 /*default timeout*/ + 3000 /*clock's sleeping after send a HDLC templete response packet to PC*/
                    + 8000 /*sensor reading speed*/ + 1000; // additional 1000 millisenconds

                
                // A retry is taken only when a reply is malformed. A one-byte result code from the
                // clock is returned at once and is not retried.
                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Sensor Template Try=" + retry);
                    if (ce.SendCommand(cmdBuff))
                    {
                        isError = false;
                        byte[] data1;
                        var packet = ce.GetHdlcPacket(out data1);
                        data1 = packet != null ? packet.GetData() : null;
                        // The first packet is one quality byte, then the fingerprint id byte, then
                        // the first half of the template, so its length is TemplateSize / 2 + 2.
                        if (data1 != null && data1.Length == (TorleTor.Sensor.TemplateSize / 2 + 2))
                        {
                            fingerprintId = data1[1];
                            quality = data1[0];
                            Array.Copy(data1, 2, templateData, 0, TorleTor.Sensor.TemplateSize / 2);
                            
                            // reading of second part of the fingerprint template
                            packet = ce.GetHdlcPacket(out data1);
                            data1 = packet != null ? packet.GetData() : null;
                            // The second packet has one leading byte that is skipped, then the
                            // second half of the template, so its length is TemplateSize / 2 + 1.
                            if (data1 != null && data1.Length == (TorleTor.Sensor.TemplateSize / 2 + 1))
                            {
                                Array.Copy(data1, 1, templateData, TorleTor.Sensor.TemplateSize / 2, TorleTor.Sensor.TemplateSize / 2);
                            }
                            else
                            {
                                isError = true;
                            }
                        }
                        else
                        {
                            // A one-byte reply is the clock's own result code (for example no such
                            // template), and it goes back to the caller unchanged.
                            if (data1 != null && data1.Length == 1)
                                return Hdlc.GetResultType(data1);
                            else
                                isError = true;
                        }
                        if (!isError) break;
                        // Drops any leftover bytes from the failed exchange so the next try does
                        // not read a stale packet.
                        ce.ClearInputBuffer(true);
                    }
                }
                Logger.Log(TraceEventType.Verbose, isError ?
                    "Getting Sensor Template Completed With Error" : "Getting Sensor Template Completed Successfully");
                if (isError)
                {
                    // Resets the out value so callers never see an id taken from a half-read
                    // template.
                    fingerprintId = -1;
                    return HdlcResults.Error;
                }
                else
                {
                    return HdlcResults.Success;
                }
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
            finally
            {
                // Runs on every exit path, including the early return of a result code and the
                // catch, so the longer timeout never carries over to later commands.
                ce.ReadTimeout = iOldReadTotalTimeout;
            }
        }

        /// <summary>
        /// Same exchange as GetTemplate with opcode 0x80, but a single reply holds two templates,
        /// each with its own quality byte.
        /// </summary>
        public HdlcResults GetTemplateStVision(long employeeId, int fingerPrintId, out int templateId, out List<byte[]> templateList, out List<int> quality)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            byte[] cmdBuff = new byte[7];
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);
            var templateId_bytes = Hdlc.Int32ToBytes(fingerPrintId);
            templateList = new List<byte[]>();
            bool isError = true;
            templateId = -1;
            quality = new List<int>();
            int iOldReadTotalTimeout = 5000 /*default timeout*/;

            try
            {
                cmdBuff[0] = 0x80;  // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);
                Array.Copy(templateId_bytes, 0, cmdBuff, 6, 1);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();

                // in this command default timeout (5000 miliseconds) is not enough as much as clock is busy from getting template from sensor
                iOldReadTotalTimeout = ce.ReadTimeout;
                ce.ReadTimeout = 1000 /*default timeout*/ + 3000 /*clock's sleeping after send a HDLC templete response packet to PC*/
                    + 8000 /*sensor reading speed*/ + 1000; // additional 1000 milliseconds
                
                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Sensor Template Try=" + retry);

                    if (ce.SendCommand(cmdBuff))
                    {
                        isError = false;
                        byte[] data1;
                        var packet = ce.GetHdlcPacket(out data1);
                        data1 = packet != null ? packet.GetData() : null;
                        // Layout is [quality, template, quality, template], so the length is 2 *
                        // (TemplateSize + 1). For example, a 384-byte template gives 770 bytes.
                        if (data1 != null && data1.Length == (2 * ((TorleTor.Sensor.TemplateSize) + 1)))
                        {
                            quality.Add(data1[0]);
                            var buff = new byte[TorleTor.Sensor.TemplateSize];
                            Array.Copy(data1, 1, buff, 0, TorleTor.Sensor.TemplateSize);
                            templateList.Add(buff);

                            // The second quality byte comes straight after the first template, at
                            // offset TemplateSize + 1.
                            quality.Add(data1[TorleTor.Sensor.TemplateSize + 1]);
                            buff = new byte[TorleTor.Sensor.TemplateSize];
                            Array.Copy(data1, TorleTor.Sensor.TemplateSize + 2, buff, 0, TorleTor.Sensor.TemplateSize);
                            templateList.Add(buff);
                        }
                        else
                        {
                            if (data1 != null && data1.Length == 1)
                                return Hdlc.GetResultType(data1);
                            else
                                isError = true;
                        }
                        if (!isError) break;
                        ce.ClearInputBuffer(true);
                    }
                }
                Logger.Log(TraceEventType.Verbose, isError ?
                    "Getting Sensor Template Completed With Error" : "Getting Sensor Template Completed Successfully");
                if (isError)
                {
                    // On error the lists may still hold entries from a partly handled reply, so
                    // callers should check the result before reading them.
                    templateId = -1;
                    return HdlcResults.Error;
                }
                else
                {
                    return HdlcResults.Success;
                }
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
            finally
            {
                ce.ReadTimeout = iOldReadTotalTimeout;
            }
        }

        /// <summary>
        /// By calling this method, the sensor to change protocol.
        /// </summary>
        /// <returns>bool is a return for if success the result will be True either False</returns>
        public bool StartSensorManagement()
        {
            // Opcode 0x48 switches the sensor into management mode, and 0x49 switches it back. Any
            // failure, including a bad reply, ends up as false.
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            try
            {
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                byte[] data = ce.SendCommandAndGetHdlcResult(new byte[] { 0x48 });
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // A reply longer than one byte is not a result code, so it is treated as an
                // invalid record.
                if (data.Length != 1)
                    throw new InvalidRecordException(data.ToString());
                return Hdlc.GetResultType(data) == HdlcResults.Success;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// By calling this method, the sensor to change into normal protocol.
        /// </summary>
        /// <returns>bool is a return for if success the result will be True either False</returns>
        public bool StopSensorManagement()
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            try
            {
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                byte[] data = ce.SendCommandAndGetHdlcResult(new byte[] { 0x49 });
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (data.Length != 1)
                    throw new InvalidRecordException(data.ToString());
                return Hdlc.GetResultType(data) == HdlcResults.Success;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the fingerprint for the given employee id and the fingerprint id.
        /// </summary>
        /// <param name="employeeId">The employee id.</param>
        /// <param name="fingerprintId">The fingerprint id.</param>
        /// <param name="sensorResult">When this method returns, contains the sensor result. This parameter is passed uninitialized.</param>
        /// <returns><see cref="HdlcResults.Success"/> if fingerprint is deleted successfully; otherwise, the appropriate error result.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public HdlcResults DeleteTemplate(long employeeId, int fingerprintId, out ScanState sensorResult)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Same 7-byte layout as GetTemplate: opcode, five bytes of employee id, one byte of
            // fingerprint id.
            byte[] cmdBuff = new byte[7];

            var eid_bytes = Hdlc.Int64ToBytes(employeeId);
            var templateId_bytes = Hdlc.Int32ToBytes(fingerprintId);

            try
            {
                sensorResult = ScanState.Unsupported;

                cmdBuff[0] = 0x47;  // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);
                Array.Copy(templateId_bytes, 0, cmdBuff, 6, 1);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                var data = ce.SendCommandAndGetHdlcResult(cmdBuff);
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // The clock answers with a result code alone, or a result code followed by a
                // sensor scan state byte.
                if (data.Length != 1 && data.Length != 2)
                    throw new InvalidRecordException(data.ToString());
                if (data.Length == 2)
                {
                    // The sensor state is only available in the two-byte form. Otherwise it stays
                    // Unsupported.
                    sensorResult = (ScanState)data[1];
                }
                return Hdlc.GetResultType(data);
            }
            catch (Exception ex)
            {
                sensorResult = ScanState.Unsupported;
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Deletes (all)fingerprints for the given employee id.
        /// </summary>
        /// <param name="employeeId">The employee id.</param>
        /// <param name="sensorResult">When this method returns, contains the sensor result. This parameter is passed uninitialized.</param>
        /// <returns><see cref="HdlcResults.Success"/> if fingerprint is deleted successfully; otherwise, the appropriate error result.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public HdlcResults DeleteAllTemplates(long employeeId, out ScanState sensorResult)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Uses the same 7-byte frame as the single delete. The fingerprint byte is left at
            // zero because this opcode deletes every template for the employee.
            byte[] cmdBuff = new byte[7];
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);
            try
            {
                sensorResult = ScanState.Unsupported;

                cmdBuff[0] = 0x67;  // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                var data = ce.SendCommandAndGetHdlcResult(cmdBuff);
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (data.Length != 1 && data.Length != 2)
                    throw new InvalidRecordException(data.ToString());
                if (data.Length == 2)
                {
                    sensorResult = (ScanState)data[1];
                }
                return Hdlc.GetResultType(data);
            }
            catch (Exception ex)
            {
                sensorResult = ScanState.Unsupported;
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Add the new template with the given star vision performance of the clock.
        /// </summary>
        /// <param name="employeeId">The employee id.</param>
        /// <param name="fingerprintId">The fingerprint id to be added.</param>
        /// <param name="id">The id.</param>
        /// <param name="templateData">An array byte containing the fingerprint template.</param>
        /// <param name="sensorResult">When this method returns, contains the sensor result. This parameter is passed uninitialized.</param>
        /// <returns><see cref="HdlcResults.Success"/> if fingerprint is add successfully; otherwise, the appropriate error result.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public HdlcResults AddTemplateStVision(long employeeId, int fingerprintId, int id, byte[] templateData, out ScanState sensorResult)
        {
            // The template goes out in two frames of 192 bytes each, so templateData must hold at
            // least 384 bytes or the copies throw and Error is returned.
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            // First frame is 201 bytes: opcode, subopcode 0, five bytes of employee id,
            // fingerprint id, id, then template bytes 0 to 191.
            byte[] cmdBuff = new byte[201];
            // Second frame is 194 bytes: opcode, subopcode 1, then template bytes 192 to 383.
            byte[] cmdBuff1 = new byte[194];
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);
            var fingerPrintId_bytes = Hdlc.Int32ToBytes(fingerprintId);
            var id_bytes = Hdlc.Int32ToBytes(id);
            sensorResult = ScanState.Unsupported;

            try
            {
                cmdBuff[0] = 0x46;  // opcode
                cmdBuff[1] = 0x00; // subopcode
                Array.Copy(eid_bytes, 0, cmdBuff, 2, 5);
                Array.Copy(fingerPrintId_bytes, 0, cmdBuff, 7, 1);
                Array.Copy(id_bytes, 0, cmdBuff, 8, 1);
                Array.Copy(templateData, 0, cmdBuff, 9, 192);

                cmdBuff1[0] = 0x46;
                cmdBuff1[1] = 0x01;
                Array.Copy(templateData, 192, cmdBuff1, 2, 192);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();

                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "Adding Sensor Template Try=" + retry);
                    if (ce.SendCommand(cmdBuff))
                    {
                        byte[] data1;
                        var packet = ce.GetHdlcPacket(out data1);
                        data1 = packet != null ? packet.GetData() : null;
                        // The second half is sent only after the clock accepts the first half with
                        // a single Success byte. Otherwise this try is abandoned.
                        if (data1 != null && data1.Length == 1 && (Hdlc.GetResultType(data1) == HdlcResults.Success))
                        {
                            // A short pause between the two frames gives the clock time to get
                            // ready for the next one.
                            Thread.Sleep(20);
                            if (!ce.SendCommand(cmdBuff1))
                            {
                                // If the second frame cannot be sent, the next try starts again
                                // from the first frame.
                                continue;
                            }
                            packet = ce.GetHdlcPacket(out data1);
                            data1 = packet != null ? packet.GetData() : null;
                            Logger.Log(TraceEventType.Verbose, "Adding Sensor Template Completed Successfully");
                            if (data1 != null && data1.Length == 1)
                            {
                                return Hdlc.GetResultType(data1);
                            }
                            else if (data1 != null && data1.Length == 2)
                            {
                                // A two-byte reply carries the sensor scan state after the result
                                // code, as in DeleteTemplate.
                                sensorResult = (ScanState)data1[1];
                                return Hdlc.GetResultType(data1);
                            }
                        }
                        // After a failed try, waits 5 seconds and clears the input before
                        // resending, so a late reply from the clock is not read as the answer to
                        // the next try.
                        Thread.Sleep(5000);
                        ce.ClearInputBuffer(true);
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
        /// Sends the user picture to the clock that employee id specified.
        /// </summary>
        /// <param name="employeeId">The employee id to set the picture to.</param>
        /// <param name="picdata">The picture data.</param>
        /// <returns>true if picture is send successfully; otherwise, false.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool SendUserPicture(long employeeId, MemoryStream picdata)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Start frame: opcode and five bytes of employee id, with no fingerprint byte.
            byte[] cmdBuff = new byte[6];
            byte[] cmdBuffTmp = new byte[257];
            // Each chunk is built in 512 bytes: a 2-byte index, a 2-byte size, up to
            // MaxImagePacketSize data bytes, then one checksum byte. The data plus 5 bytes must
            // fit in 512.
            byte[] dataBuff = new byte[512];
            var index = (short)0;
            var globalOfs = 0;
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);

            try
            {
                cmdBuff[0] = 0x53;      // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();

                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "SendUserPicture Try=" + retry);
                    if (ce.SendCommand(cmdBuff))
                    {
                        Thread.Sleep(20);
                        // globalOfs is not reset between tries, so on a retry the loop is skipped
                        // once the whole picture has been sent and only the result is read again.
                        while (globalOfs < picdata.Length)
                        {
                            var size = 0;
                            // Every chunk is full size except the last. For example, 1000 bytes
                            // with a chunk size of 400 go out as 400, 400 and 200.
                            if (globalOfs + MaxImagePacketSize < picdata.Length)
                            {
                                size = MaxImagePacketSize;
                            }
                            else
                            {
                                size = (int)picdata.Length - globalOfs;
                            }

                            // GetBuffer returns the stream's underlying array, which can be longer
                            // than the stream. Only bytes up to picdata.Length are taken.
                            Array.Copy(picdata.GetBuffer(), globalOfs, dataBuff, 4, size);
                            Array.Copy(Hdlc.Int16ToBytes(index), 0, dataBuff, 0, 2);
                            index++;
                            // Only the first two bytes of the 32-bit size are written. That is
                            // enough because a chunk is never larger than 507 bytes.
                            Array.Copy(Hdlc.Int32ToBytes(size), 0, dataBuff, 2, 2);
                            /*compute checksum*/
                            var chksum = (byte)0;
                            // The checksum is the byte sum of the header and the data, wrapping at
                            // 256. For example, bytes that add up to 300 give 44.
                            for (var i = 0; i < (size + 4); i++)
                            {
                                chksum += dataBuff[i];
                            }
                            dataBuff[size + 4] = chksum;
                            /*send packet part 1*/
                            cmdBuffTmp[0] = 0x53;
                            // The 512-byte chunk is sent as two 257-byte frames, each made of the
                            // opcode and one 256-byte half. Bytes after the checksum are leftovers
                            // and are ignored.
                            Array.Copy(dataBuff, 0, cmdBuffTmp, 1, 256);

                            if (ce.SendCommand(cmdBuffTmp))
                            {
                                Thread.Sleep(20);
                                /*send packet part 2*/
                                cmdBuffTmp[0] = 0x53;
                                Array.Copy(dataBuff, 256, cmdBuffTmp, 1, 256);

                                if (ce.SendCommand(cmdBuffTmp))
                                {
                                    Thread.Sleep(20);
                                    // The offset moves forward only when both halves were sent.
                                    // Otherwise the chunk loop ends and the data is sent again on the next try.
                                    globalOfs = globalOfs + size;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }

                        /*receive result*/
                        byte[] data1;
                        // The clock answers once, after the whole picture, not after each chunk.
                        var packet = ce.GetHdlcPacket(out data1);
                        data1 = packet != null ? packet.GetData() : null;
                        Logger.Log(TraceEventType.Verbose, "Send User Picture Completed Successfully");
                        if (data1 != null && data1.Length == 1)
                        {
                            return (Hdlc.GetResultType(data1) == HdlcResults.Success);
                        }
                        Thread.Sleep(5000);
                        ce.ClearInputBuffer(true);
                        Logger.Log(TraceEventType.Verbose, "Send User Picture Completed by Error");
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Upgrades the clock by the specified file name with specified packet length 
        /// from the list of sequential commands and acknowledges for the part of the firmware file.
        /// </summary>
        /// <param name="type">The type of the update.</param>
        /// <param name="fileName">The file name of the firmware. </param>
        /// <param name="maxPacketLen">The packet length per the specified command.</param>
        /// <param name="packetCount">When this method returns, contains the packet count. This parameter is passed uninitialized.</param>
        /// <returns>True if upgrade was successfully completed, otherwise false.</returns>
        /// <exception cref="Briraria_OutOfRangeException"><paramref name="maxPacketLen"/> must be in range of 256-10000</exception>
        /// <exception cref="ArgumentException">wrong combination: sensor firmware file was used to update program device
        /// or
        /// wrong combination: program device file was used to update sensor firmware</exception>
        public bool UpgradeDevice(UpdateType type, string fileName, int maxPacketLen, out int packetCount)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // The packet length is limited to 256–10000 bytes, and a value outside that range
            // throws before the file is opened.
            if (maxPacketLen > 10000 || maxPacketLen < 256) throw new Briraria_OutOfRangeException("maxPacketLen must be in range of 256-10000");
            // The check uses the last three characters of the name, so "bin" files are refused for
            // STVision and "enc" files are refused for sensor firmware. Other extensions are not
            // checked.
            if (type == UpdateType.STVision && fileName.Substring(fileName.Length - 3) == "bin")
            {
                throw new ArgumentException("wrong combination: sensor firmware file was used to update program device");
            }
            if (type == UpdateType.SensorFirmware && fileName.Substring(fileName.Length - 3) == "enc")
            {
                throw new ArgumentException("wrong combination: program device file was used to update sensor firmware");
            }
            packetCount = 0;

            try
            {
                using (var binStreamReader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // An empty file sends nothing and counts as a failure.
                    if (binStreamReader.BaseStream.Length == 0)
                    {
                        return false;
                    }
                    binStreamReader.BaseStream.Position = 0;
                    var globalOfs = 0;
                    var pktSeqNum = 0;
                    var isLastPacket = false;

                    while (!isLastPacket)
                    {
                        var packetContent = binStreamReader.ReadBytes(maxPacketLen);
                        // A packet is last when it is short or when it ends exactly at the end of
                        // the file. For example, 512 bytes in 256-byte packets end after the
                        // second packet, with no empty third packet.
                        isLastPacket = (packetContent.Length < maxPacketLen) || (globalOfs + packetContent.Length == binStreamReader.BaseStream.Length);

                        // The last packet carries 0xFFFF in place of its sequence number, and that
                        // is how the clock knows the transfer is complete. Earlier packets carry
                        // 0, 1, 2, and so on.
                        var sequenceMark = isLastPacket ? Hdlc.Int32ToBytes(0xFFFF) : Hdlc.Int32ToBytes(pktSeqNum);
                        // Frame: opcode (0xF0 for program, 0xF1 for sensor firmware), two sequence
                        // bytes, then the file bytes.
                        var cmdBuff = new byte[packetContent.Length + 3];
                        switch (type)
                        {
                            case UpdateType.STVision:
                                cmdBuff[0] = 0xF0;
                                break;
                            case UpdateType.SensorFirmware:
                                cmdBuff[0] = 0xF1;
                                break;
                        }

                        Array.Copy(sequenceMark, 0, cmdBuff, 1, 2);
                        Array.Copy(packetContent, 0, cmdBuff, 3, packetContent.Length);

                        var iSendFailed = true;
                        if (!ce.Connected)
                        {
                            ce.Connect();
                        }
                        ce.ClearInputBuffer();

                        // Each packet gets up to three tries. The clock's reply must echo the two
                        // sequence bytes, or it does not count as an acknowledgement.
                        for (var i = 0; i < 3; i++)
                        {
                            var ackBuff = ce.SendCommandAndGetHdlcResult(cmdBuff);
                            if (ackBuff[0] == sequenceMark[0] && ackBuff[1] == sequenceMark[1])
                            {
                                iSendFailed = false;
                                break;
                            }
                        }

                        // One packet that is never acknowledged stops the whole upgrade, and the
                        // rest of the file is not sent.
                        if (iSendFailed)
                        {
                            return false;
                        }
                        // A short pause between packets before the next one goes out.
                        Thread.Sleep(10);
                        // globalOfs is used only to detect the last packet, so it must grow by
                        // exactly the number of bytes read.
                        globalOfs = globalOfs + packetContent.Length;
                        pktSeqNum = pktSeqNum + 1;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the image of the fingerprint for the given employee id and the given fingerprint id.
        /// </summary>
        /// <param name="employeeId">The employee id to receive the fingerprint image of.</param>
        /// <param name="fingerprintId">The fingerprint id to receive.</param>
        /// <param name="picdata">When this method returns, contains the image. This parameter is passed uninitialized.</param>
        /// <returns>true if image is successfully received; otherwise, false.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool GetFingerprintImage(long employeeId, int fingerprintId, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            byte[] cmdBuff = new byte[7];
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);
            var templateId_bytes = Hdlc.Int32ToBytes(fingerprintId);
            var isError = true;
            // Callers always get a stream back, even on failure, though it may then be empty or
            // partly filled.
            picdata = new MemoryStream();

            try
            {
                cmdBuff[0] = 0x54;  // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);
                Array.Copy(templateId_bytes, 0, cmdBuff, 6, 1);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Fingerprint Image Try=" + retry);
                    if (ce.SendCommand(cmdBuff))
                    {
                        // A non-null result from GetHdlcImage is final and is returned as it
                        // stands. A null result leaves the choice to isError, which ends the
                        // retries when it is false.
                        var result = GetHdlcImage(ref picdata, out isError);
                        if (result != null)
                        {
                            return result.Value;
                        }
                        if (!isError) break;
                    }
                }
                Logger.Log(TraceEventType.Verbose, isError ?
                    "Getting Fingerprint Image Completed With Error" : "Getting Fingerprint Image Completed Successfully");

                return !isError;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the fingerprint image to the clock.
        /// </summary>
        /// <param name="employeeId">The employee id to set the image to.</param>
        /// <param name="fingerprintId">The fingerprint id to sets.</param>
        /// <param name="picdata">The privture data.</param>
        /// <returns>true if image is send successfully; otherwise, false.</returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool SendFingerprintImage(long employeeId, int fingerprintId, MemoryStream picdata)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Start frame: opcode 0x55, five bytes of employee id and one byte of fingerprint id.
            // The chunks that follow use the same layout and checksum as SendUserPicture.
            byte[] cmdBuff = new byte[7];
            byte[] cmdBuffTmp = new byte[257];
            byte[] dataBuff = new byte[512];
            var index = (short)0;
            var globalOfs = 0;
            var fingerPrintId_bytes = Hdlc.Int32ToBytes(fingerprintId);
            var eid_bytes = Hdlc.Int64ToBytes(employeeId);

            try
            {
                cmdBuff[0] = 0x55;      // opcode
                Array.Copy(eid_bytes, 0, cmdBuff, 1, 5);
                Array.Copy(fingerPrintId_bytes, 0, cmdBuff, 6, 1);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                for (var retry = 0; retry < ce.RetryCount; retry++)
                {
                    Logger.Log(TraceEventType.Verbose, "SendFingerprintImage Try=" + retry);
                    if (ce.SendCommand(cmdBuff))
                    {
                        Thread.Sleep(20);
                        // As in SendUserPicture, the offset is kept across tries, so a retry only
                        // reads the result again once every chunk has gone out.
                        while (globalOfs < picdata.Length)
                        {
                            var size = 0;
                            if (globalOfs + MaxImagePacketSize < picdata.Length)
                            {
                                size = MaxImagePacketSize;
                            }
                            else
                            {
                                size = (int)picdata.Length - globalOfs;
                            }

                            Array.Copy(picdata.GetBuffer(), globalOfs, dataBuff, 4, size);
                            Array.Copy(Hdlc.Int16ToBytes(index), 0, dataBuff, 0, 2);
                            index++;
                            Array.Copy(Hdlc.Int32ToBytes(size), 0, dataBuff, 2, 2);
                            /*compute checksum*/
                            var chksum = (byte)0;
                            for (var i = 0; i < (size + 4); i++)
                            {
                                chksum += dataBuff[i];
                            }
                            dataBuff[size + 4] = chksum;
                            /*send packet part 1*/
                            cmdBuffTmp[0] = 0x55;
                            Array.Copy(dataBuff, 0, cmdBuffTmp, 1, 256);

                            if (ce.SendCommand(cmdBuffTmp))
                            {
                                Thread.Sleep(20);
                                /*send packet part 2*/
                                cmdBuffTmp[0] = 0x55;
                                Array.Copy(dataBuff, 256, cmdBuffTmp, 1, 256);

                                if (ce.SendCommand(cmdBuffTmp))
                                {
                                    Thread.Sleep(20);
                                    globalOfs = globalOfs + size;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }

                        byte[] data1;
                        var packet = ce.GetHdlcPacket(out data1);
                        data1 = packet != null ? packet.GetData() : null;
                        Logger.Log(TraceEventType.Verbose, "Send Fingerprint Completed Successfully");
                        if (data1 != null && data1.Length == 1)
                        {
                            return (Hdlc.GetResultType(data1) == HdlcResults.Success);
                        }
                        Thread.Sleep(5000);
                        ce.ClearInputBuffer(true);
                        Logger.Log(TraceEventType.Verbose, "Send Fingerprint Image Completed by Error");
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Enrolls the fingerprint async.
        /// </summary>
        /// <param name="employeeId">The employee id.</param>
        /// <param name="fingerprintId">The fingerprint id to enroll.</param>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        /// <exception cref="ExecutionEngineException">Background Worker is busy.</exception>
        public void EnrollFingerprintAsync(long employeeId, int fingerprintId)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // The class has one shared background worker, so only one enrol, verify or identify
            // operation can run at a time.
            if (_bw.IsBusy)
            {
                throw new ExecutionEngineException("Background Worker is busy!");
            }
            _bw.WorkerSupportsCancellation = true;
            _bw.DoWork += bw_EnrollFingerprint;
            _bw.RunWorkerCompleted += bw_EnrollFingerprintCompleted;
            // The worker gets its arguments as a list in the order employee id, fingerprint id.
            var lstArguments = new List<object>();
            lstArguments.Add(employeeId);
            lstArguments.Add(fingerprintId);
            _bw.RunWorkerAsync(lstArguments);
        }

        /// <summary>
        /// It enrolls fingerprint in Shine Ze sensor.
        /// </summary>
        /// <param name="employeeId">The employee identifier.</param>
        /// <param name="fingerprintId">The fingerprint identifier.</param>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        /// <exception cref="System.ExecutionEngineException">Background Worker is busy.</exception>
        public void EnrollFingerprintShineZkAsync(long employeeId, int fingerprintId)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            if (_bw.IsBusy)
            {
                throw new ExecutionEngineException("Background Worker is busy!");
            }
            _bw.WorkerSupportsCancellation = true;
            _bw.DoWork += bw_EnrollFingerPrintStShineZk;
            _bw.RunWorkerCompleted += BwOnRunWorkerCompleted;
            _bw.ProgressChanged += BwOnProgressChanged;
            _bw.WorkerReportsProgress = true;
            // Only the employee id is passed here. The fingerprintId parameter is not sent to the
            // worker.
            var lstArguments = new List<object> {employeeId};
            _bw.RunWorkerAsync(lstArguments);
        }

        /// <summary>
        /// Verifies the fingerprint async.
        /// </summary>
        /// <param name="employeeId">The employee id.</param>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        /// <exception cref="ExecutionEngineException">Background Worker is busy.</exception>
        public void VerifyFingerprintAsync(long employeeId)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            if (_bw.IsBusy)
            {
                throw new ExecutionEngineException("Background Worker is busy!");
            }
            _bw.WorkerSupportsCancellation = true;
            _bw.DoWork += bw_VerifyFingerprint;
            _bw.RunWorkerCompleted += bw_VerifyFingerprintCompleted;
            _bw.RunWorkerAsync(employeeId);
        }

        /// <summary>
        /// Cancels the asynchronous.
        /// </summary>
        /// <returns></returns>
        public bool CancelAsync()
        {
            if (_bw == null)
                return true;
            // Stops the local worker first, then sends opcode 0x59 so the clock also stops waiting
            // for a finger.
            _bw.CancelAsync();
            try
            {
                byte[] data = ce.SendCommandAndGetHdlcResult(new byte[] { 0x59 });    // 0x59 is opcode of CancelFunction() in API
                // received data should be a packet length of 1
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // Only a single result byte counts as a valid answer to the cancel request.
                if (data.Length != 1)
                    throw new InvalidRecordException(string.Empty);
                return (Hdlc.GetResultType(data) == HdlcResults.Success);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Identifies the fingerprint async.
        /// </summary>
        /// <exception cref="NotSupportedException"> Specified protocol is not valid for this operation!</exception>
        /// <exception cref="ExecutionEngineException">Background Worker is busy.</exception>
        public void IdentifyFingerprintAsync()
        {
            if (!IsHdlcProtocol()) throw new NotSupportedException();
            if (_bw.IsBusy)
            {
                throw new ExecutionEngineException("Background Worker is busy!");
            }
            _bw.WorkerSupportsCancellation = true;
            _bw.DoWork += bw_IdentifyFingerprint;
            _bw.RunWorkerCompleted += bw_IdentifyFingerprintCompleted;
            // The worker gets this instance as its argument, because identification has no
            // employee id.
            _bw.RunWorkerAsync(this);
        }

        /// <summary>
        /// Gets the sensor capacity.
        /// </summary>
        /// <returns></returns>
        public int ReadSensorCapacity()
        {
            // Unlike most methods here, there is no protocol check and no catch, so connection or
            // parse failures reach the caller.
            if (!ce.Connected)
            {
                ce.Connect();
            }
            ce.ClearInputBuffer();
            return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.SensorCapacity));
        }

        /// <summary>
        /// Gets the sensor free capacity.
        /// </summary>
        /// <returns></returns>
        public int ReadSensorFreeCapacity()
        {
            if (!ce.Connected)
            {
                ce.Connect();
            }
            ce.ClearInputBuffer();
            return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.SensorFreeCapacity));
        }

        /// <summary>
        /// Sets the clock serial.
        /// </summary>
        /// <param name="serialNo">The serial no.</param>
        /// <returns></returns>
        public bool SetClockSerial(long serialNo)
        {
            if (IsHdlcProtocol())
            {
                // The serial number is written as an 8-byte value.
                return SetClockSerialNumberParameter(HdlcParameters.SerialNumber, serialNo, 8);
            }

            throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// Sets the mifare serial.
        /// </summary>
        /// <param name="serialNo">The serial no.</param>
        /// <returns></returns>
        public bool SetMifareSerial(long serialNo)
        {
            if (IsHdlcProtocol())
            {
                return SetClockSerialNumberParameter(HdlcParameters.MifareSerial, serialNo, 8);
            }

            throw new HardwareException(NotSupported);

        }
        /// <summary>
        /// Sets the mifare sensor saving.
        /// For old clocks we will pass false to bIsOldVersion parameter.
        /// This version will be supported for almost CroCoS OS and old Shine OS products.
        /// For Shine OS products from October 2013 we will pass true to bIsOldVersion parameter.
        /// </summary>
        /// <param name="dailyPass">The daily pass.</param>
        /// <param name="bIsOldVersion">state of the old firmware</param>
        /// <returns></returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool SetMifareReaderSensorSaving(string dailyPass, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                // Older firmware takes the value as a 4-byte Int32, and newer firmware as an
                // 8-byte Int64. A non-numeric or out-of-range string throws from Convert before
                // anything is sent.
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.SavingSerial, Convert.ToInt32(dailyPass), 4);

                return SetClockParameter(HdlcParameters.SavingSerial, Convert.ToInt64(dailyPass), 8);
            }

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Gets the section list.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public List<int> GetSectionList()
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Failures return this list instead of throwing, so an empty list may mean no sections
            // or a failed read.
            var lstMain = new List<int>();
            try
            {
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                lstMain.Clear();
                var data = ce.SendCommandAndGetHdlcResult(new byte[] { 0x60 });   // 0x60 is opcode of GetSecionList() in API
                // received data should be packet length of 4x +1 
                if (data == null || data.Length < 4)
                    throw new InvalidRecordException(string.Empty);
                // The reply is a 4-byte count followed by one 4-byte id per section. For example,
                // 3 sections give (3 + 1) * 4 = 16 bytes.
                var iSectionNum = Hdlc.BytesToInt32(data, 0, 4);
                // A length that does not match the count is rejected before any id is read, so a
                // reply is never partly used.
                if (data.Length != ((iSectionNum + 1) * 4))
                    throw new InvalidRecordException(data.ToString());
                for (var i = 0; i < iSectionNum; i++)
                {
                    var iSectionId = Hdlc.BytesToInt32(data, 4 + (i * 4), 4);
                    lstMain.Add(iSectionId);
                }
                return lstMain;
            }
            catch (Exception ex)
            {
                return lstMain;
            }
        }

        /// <summary>
        /// Gets the section information.
        /// </summary>
        /// <param name="sectionId">The section id.</param>
        /// <param name="sectionInfo">The section information.</param>
        /// <returns></returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool GetSectionInfo(int sectionId, out SectionRecord sectionInfo)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            sectionInfo = new SectionRecord();
            var bSecId_array = Hdlc.Int64ToBytes(sectionId);

            // Makes sure the firmware version is known before the section is read.
            if (String.IsNullOrEmpty(_hdlcDevVer))
            {
                GetFirmwareVersion();
            }

            var cmdBuff = new byte[5];
            cmdBuff[0] = 0x61; // opcode of GetSecionData() in API
            Array.Copy(bSecId_array, 0, cmdBuff, 1, 4);

            try
            {
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                var data = ce.SendCommandAndGetHdlcResult(cmdBuff);
                // received data should be paket length of 2 or bigger
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                // A one-byte reply is a result code with no section data, so sectionInfo keeps
                // only its defaults.
                if (data.Length == 1)
                    return (Hdlc.GetResultType(data) == HdlcResults.Success);

                sectionInfo.Id = sectionId;
                sectionInfo.Name = Encoding.UTF8.GetString(data, 0, data.Length);
                // The name is padded with NUL characters, and only the text before the first NUL
                // is kept.
                var iIndex = sectionInfo.Name.IndexOf('\0');
                sectionInfo.Name = sectionInfo.Name.Substring(0, iIndex);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the update section.
        /// </summary>
        /// <param name="secRecord">The secretary record.</param>
        /// <returns></returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public HdlcResults AddUpdateSection(SectionRecord secRecord)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            if (secRecord.Name.Length > 199)
            {
                secRecord.Name = secRecord.Name.Substring(0, 99);
            }
            try
            {
                if (secRecord.Name.Length > 199)
                {
                    throw new InvalidRecordException("Invalid Section Name Size");
                }
                // Frame: opcode, a 4-byte id, a 1-byte name length in characters, then the UTF-8
                // name bytes.
                var cmdBuff = new byte[6 + Math.Max(2 * secRecord.Name.Length, Encoding.UTF8.GetByteCount(secRecord.Name))];
                Array.Clear(cmdBuff, 0, cmdBuff.Length);
                cmdBuff[0] = 0x62;      // opcode of AddUpdateSection() in API
                Array.Copy(Hdlc.Int32ToBytes(secRecord.Id), 0, cmdBuff, 1, 4);  // Id
                // Only the low byte of the 16-bit length is copied, so the length written here is
                // the character count modulo 256.
                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(secRecord.Name.Length)), 0, cmdBuff, 5, 1);   // name size
                var buffer = Encoding.UTF8.GetBytes(secRecord.Name);    // name
                Array.Copy(buffer, 0, cmdBuff, 6, buffer.Length);

                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                var data = ce.SendCommandAndGetHdlcResult(cmdBuff);
                // received data should be a packet length of 1
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (data.Length != 1)
                    throw new InvalidRecordException(data.ToString());
                return Hdlc.GetResultType(data);
            }
            catch (Exception ex)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Deletes the section.
        /// </summary>
        /// <param name="sectionId">The section id.</param>
        /// <returns></returns>
        /// <exception cref="HardwareException"> Specified protocol is not valid for this operation!</exception>
        public bool DeleteSection(int sectionId)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            // Frame: opcode 0x63 followed by the 4-byte section id.
            var bSecId_array = Hdlc.Int32ToBytes(sectionId);
            var cmdBuff = new byte[5];
            try
            {
                cmdBuff[0] = 0x63;      // opcode of DeleteSection() in API
                Array.Copy(bSecId_array, 0, cmdBuff, 1, 4);  // Section Id
                if (!ce.Connected)
                {
                    ce.Connect();
                }
                ce.ClearInputBuffer();
                var data = ce.SendCommandAndGetHdlcResult(cmdBuff);
                // received data should be a packet length of 1
                if (data == null || data.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (data.Length != 1)
                    throw new InvalidRecordException(data.ToString());
                return (Hdlc.GetResultType(data) == HdlcResults.Success);
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
