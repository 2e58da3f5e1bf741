/*
 * Exchanges employee and card data with a time clock over its connection. Valid card numbers go up
 * as checksummed hexadecimal text; everything else goes through HDLC packets: fingerprint enroll,
 * verify and identify, reading the user list, one or all user records and user pictures, and
 * adding, updating or deleting users. Most HDLC calls follow one sequence: connect if needed,
 * clear the input buffer, send a command byte usually followed by five employee-id bytes, expect a
 * one-byte Success status, then read data packets with GetHdlcPacket. The fingerprint workers run
 * as DoWork handlers of the shared _bw. Their completion handlers remove that handler pair from
 * _bw and raise the matching completed event. Most failures end as false, null,
 * ScanState.Unsupported or HdlcResults.Error rather than as exceptions.
 */
namespace TorleTor
{
   using System;
   using System.Collections.Generic;
   using System.Collections.Specialized;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.IO;
   using System.Text;
   using System.Threading;

    public partial class Clock : Device
    {
        /// <summary>
        /// Sends one chunk of card text with a checksum and a ';' appended, trying up to
        /// _connection.RetryCount times until the clock gives an accepted reply. If RetryCount is
        /// zero or less the loop never runs and the method returns false without sending anything.
        /// </summary>
        private bool SendValidCardsBuffer(StringBuilder buffer)
        {
            bool result = false;
            for (int tryId = 1; tryId <= _connection.RetryCount; tryId++)
            {
                // The checksum is recomputed on every try from the same buffer, so each try sends
                // identical text.
                byte checkValue = 0;
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Each pair of characters ending at an odd index is read as one hex byte. Line
                    // breaks at odd indexes are skipped. Every card line is the card digits plus
                    // "\n\r", an even length, so the breaks never split a digit pair. For an
                    // 8-digit card, '\n' sits at index 8 and '\r' at index 9, and index 9 is
                    // skipped.
                    if (buffer[i] != '\n' && buffer[i] != '\r' && i % 2 == 1)
                    {
                        // Worked example: for the buffer "1A2B\n\r", index 1 gives 0x1A and index
                        // 3 gives 0x2B, so the checksum is 0x1A ^ 0x2B = 0x31. A character that is
                        // not hex makes Convert.ToInt32 throw FormatException, and the exception
                        // leaves this method.
                        checkValue = (byte)(checkValue ^ Convert.ToInt32(buffer[i - 1].ToString() + buffer[i].ToString(), 16));
                    }
                }

                // The checksum is always two upper-case hex digits, so 0x05 is sent as "05". For
                // the example above, the text ends in "31;".
                if (this._connection.SendCommandWithoutEncoding(buffer + checkValue.ToString("X").PadLeft(2, '0') + ";"))
                {
                    // A reply is accepted only if it is non-empty, contains no 'R', and contains
                    // an 'N' or an 'F'. Any other reply, or a failed send, leads to the next try.
                    string str = _connection.GetResult(1);
                    if (!string.IsNullOrEmpty(str) && str.IndexOf('R') <= -1 && (str.IndexOf('N') > -1 || str.IndexOf('F') > -1))
                    {
                        result = true;
                        break;
                    }
                }
            }

            if (result)
            {
                Logger.Log(TraceEventType.Verbose, "Successfully send valid cards buffer in SendValidCards method,Clock class");
            }
            else
            {
                Logger.Log(TraceEventType.Verbose, "send valid cards buffer Completed With Error");
            }

            // Returns false only after every try failed; a single accepted reply ends the loop at
            // once.
            return result;
        }

        /// <summary>Send Valid cards to clock
        /// </summary>
        /// <param name="validList">List of valid card numbers</param>
        /// <returns>
        /// True if send successfuly then Return true; else Return false
        /// </returns>
        public override bool SendValidCards(List<string> validList)
        {
            // An empty list returns false before any command reaches the clock.
            if (validList.Count < 1)
            {
                return false;
            }

            // The first entry sets the card length for the whole upload, and every entry is
            // left-padded with '0' to that length. PadLeft never shortens, so a longer entry is
            // sent at its full length. The terminator added below goes into the caller's own list,
            // so the caller sees one extra entry after every call that gets past the empty check.
            int cardIdLen = validList[0].Length;
            int recBufSize = cardIdLen == 8 ? 32 : 26;

            // add terminator to valid cards that send to clock (end of valid cards data )
            validList.Add(cardIdLen == 8 ? "EEEEEEEE" : "EEEEEEEEEE");

            // The ALST command must be answered with "OK" before any card data is sent. If it is
            // not, the method returns without sending the SUB character in the finally block.
            if (!this._connection.SendCommandAndCheckResult("ALST", "OK"))
            {
                return false;
            }

            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieving valid cards' in SendValidCards method,Clock class");

            // The buffer collects card lines until 256 card digits are gathered. The "\n\r" pairs
            // are not counted toward that limit.
            StringBuilder buffer = new StringBuilder(256);
            // Counts the card digits in the current buffer, without the line breaks.
            int rcvField = 0;

            try
            {
                for (int pocID = 0; pocID < validList.Count; pocID++)
                {
                    string str = validList[pocID].PadLeft(cardIdLen, '0');
                    buffer.Append(str).Append("\n").Append("\r");
                    // A chunk is sent when the digit count reaches 256. With 8-digit cards, 32
                    // cards make exactly 256, so the buffer is sent whole and nothing carries
                    // over.
                    rcvField = rcvField + cardIdLen;
                    if (rcvField >= 256)
                    {
                       
                        int val = 0;
                        // If the count passes 256, the current card is split. Worked example with
                        // 10-digit cards: 25 cards give 250 digits and the 26th makes 260, so val
                        // = 10 - (260 - 256) = 6. The 6 leading digits close the chunk and the
                        // remaining 4 digits start the next one.
                        if (rcvField > 256)
                        {
                            val = str.Length - (rcvField - 256);
                            // Removes the whole last card and its two break characters, then
                            // appends only the leading part. The part is added without a line
                            // break, so the chunk holds exactly 256 digits.
                            buffer.Length -= str.Length + 2;
                            buffer.Append(str.Substring(0, val));
                        }

                        if (!this.SendValidCardsBuffer(buffer))
                        {
                            return false;
                        }

                        // Resets both the text and the count, so the next chunk is counted from
                        // zero.
                        buffer.Length = 0;
                        rcvField = 0;

                        // The rest of the split card starts the next buffer with its own "\n\r".
                        // The count starts at that rest's length, 4 in the example above.
                        if (val > 0)
                        {
                            buffer.Append(str.Substring(val)).Append("\n").Append("\r");
                            rcvField = str.Length - val;
                        }
                    }
                    else if (pocID == validList.Count - 1)
                    {
                        // Send remain buffer
                        if (!this.SendValidCardsBuffer(buffer))
                        {
                            return false;
                        }

                        buffer.Length = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a FormatException from the checksum, is logged together
                // with the unsent buffer text, and the method returns false.
                Logger.Log(TraceEventType.Error, string.Format("Exception: {0}\nError In Sending buffer: {1}", ex.Message.ToString(), buffer));
                return false;
            }
            finally
            {
                // Runs on every exit from the try block, including the early false returns after a
                // failed chunk. The clock therefore gets the end character whether or not all
                // chunks were accepted. The result of this send is ignored.
                this._connection.SendCommandWithoutEncoding(((char)0x1A).ToString()); // send SUB
            }

            // Reached only when every chunk got an accepted reply.
            return true;
        }

        /// <summary>
        /// Try To enroll finger print from St-vision
        /// </summary>
        /// <param name="employeeId">Employee Id</param>
        /// <param name="fingerprintId">ID of fingerprint</param>
        /// <returns>Sensor record of the scan</returns>
        public SensorRecord EnrollByScanStVision(long employeeId, int fingerprintId)
        {
            // Stays null if no two-byte reply arrives in the 20 polls. A null return therefore
            // means a timeout, while an exception returns the Unsupported record instead.
            SensorRecord returnSensorRecord = null;
            SensorRecord sensorRecord = new SensorRecord() { ScanState = ScanState.Unsupported, Quality = 0 };

            try
            {
                // Command layout: byte 0 is the command type, bytes 1 to 5 are the first five
                // bytes from Int64ToBytes of the employee id, and byte 6 is the first byte from
                // Int32ToBytes of the fingerprint id.
                byte[] data = new byte[7];

                byte[] bfingerprintID = Hdlc.Int32ToBytes(fingerprintId);
                byte[] bEmployeID = Hdlc.Int64ToBytes(employeeId);

                data[0] = (byte)HdlcCommandTypes.EnrollByScan; // Command Type 1 byte
                Array.Copy(bEmployeID, 0, data, 1, 5);
                Array.Copy(bfingerprintID, 0, data, 6, 1);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                // Pending input is dropped before the command is sent, so the next reply read
                // belongs to this command.
                _connection.ClearInputBuffer(false);
                var result = this._connection.SendCommandAndGetHdlcResult(data);
                // The clock must answer with exactly one status byte that means Success. Any other
                // answer throws, and the catch turns it into the Unsupported record.
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1 || Hdlc.GetResultType(result) != HdlcResults.Success)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // Polls up to 20 times and sleeps 2 seconds before each read. The calling thread
                // can be blocked for about 40 seconds plus the read time.
                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Try=" + i);
                    Thread.Sleep(2000);
                    byte[] readEnrollFpData;

                    var packet = _connection.GetHdlcPacket(out readEnrollFpData);
                    // The out value is replaced by the packet's own data, or by null if no packet
                    // was read.
                    readEnrollFpData = packet != null ? packet.GetData() : null;

                    // Only a two-byte payload ends the wait: byte 0 is the scan state and byte 1
                    // the quality. Payloads of any other length are ignored and polling continues.
                    if (readEnrollFpData != null && readEnrollFpData.Length == 2)
                    {
                        sensorRecord.ScanState = (ScanState)Hdlc.BytesToInt16(readEnrollFpData, 0, 1);
                        sensorRecord.Quality = Hdlc.BytesToInt16(readEnrollFpData, 1, 1);
                        returnSensorRecord = sensorRecord;
                        Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Completed Successfully");
                        break;
                    }
                }
            }
            catch (Exception)
            {
                //// eat the exception
                returnSensorRecord = sensorRecord;
            }

            return returnSensorRecord;
        }

        /// <summary>Back Ground Worker To Enroll Fingerprint from St-Vision
        /// </summary>
        /// <param name="sender">Backgroud worker is sender</param>
        /// <param name="e">Argument</param>
        private void bw_EnrollFingerprint(object sender, DoWorkEventArgs e)
        {
            // e.Result is set before any work, so a run where no two-byte reply arrives still
            // reports the Unsupported record with quality 0. EnrollByScanStVision returns null in
            // that case.
            SensorRecord sensorRecord = new SensorRecord() { ScanState = ScanState.Unsupported, Quality = 0 };
            e.Result = sensorRecord;
            try
            {

                BackgroundWorker worker1 = sender as BackgroundWorker;
                // The argument list must hold a boxed long at index 0 and a boxed int at index 1.
                // Unboxing needs the exact type, so a boxed int at index 0 throws
                // InvalidCastException, and the run ends with the Unsupported record.
                List<object> args = e.Argument as List<object>;
                
                // A missing list throws ArgumentNullException. The general catch handles it, so
                // the completed event sees the Unsupported record rather than an error.
                if (args == null)
                    throw new ArgumentNullException("e.Argument must not be null");

                long employeeId1 = (long)args[0];
                int fingerprintId1 = (int)args[1];
                byte[] data = new byte[7];

                byte[] bfingerprintID = Hdlc.Int32ToBytes(fingerprintId1);
                byte[] bEmployeID = Hdlc.Int64ToBytes(employeeId1);

                data[0] = (byte)HdlcCommandTypes.EnrollByScan; // Command Type 1 byte
                Array.Copy(bEmployeID, 0, data, 1, 5);
                Array.Copy(bfingerprintID, 0, data, 6, 1);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                var result = this._connection.SendCommandAndGetHdlcResult(data);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1 || Hdlc.GetResultType(result) != HdlcResults.Success)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Try=" + i);
                    Thread.Sleep(2000);
                    // Cancellation is checked after each 2-second sleep and before each read, so a
                    // cancel request takes effect within about one sleep.
                    if (worker1 != null && worker1.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }

                    byte[] readEnrollFpData;
                    // Same reply handling as EnrollByScanStVision: only a two-byte payload of scan
                    // state and quality is accepted.
                    var packet = _connection.GetHdlcPacket(out readEnrollFpData);
                    readEnrollFpData = packet != null ? packet.GetData() : null;

                    if (readEnrollFpData != null && readEnrollFpData.Length == 2)
                    {
                        sensorRecord.ScanState = (ScanState)Hdlc.BytesToInt16(readEnrollFpData, 0, 1);
                        sensorRecord.Quality = Hdlc.BytesToInt16(readEnrollFpData, 1, 1);
                        e.Result = sensorRecord;
                        Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Completed Successfully");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Marks the run as cancelled. The completed handler then reports a null record
                // instead of reading e.Result.
                e.Cancel = true;
            }
            catch (Exception)
            {
                //// eat the exception
                e.Result = sensorRecord;
            }
        }

        /// <summary>
        /// Background worker to do EnrollFingerPrint on St shine And ZK clock
        /// </summary>
        /// <param name="sender">Background worker that do the thread</param>
        /// <param name="e">Double Work Event Arguments</param>
        private void bw_EnrollFingerPrintStShineZk(object sender, DoWorkEventArgs e)
        {
            // Nothing is stored in e.Result before the try. Every path that is not cancelled sets
            // it either on success or in the catch.
            SensorRecord sensorRecord = new SensorRecord() { ScanState = ScanState.Unsupported, Quality = 0 };

            try
            {
                List<object> args = e.Argument as List<object>;

                if (args == null)
                    throw new ArgumentNullException("e.Argument must not be null");

                // Convert.ToInt32 accepts any convertible argument type, unlike the long cast used
                // in bw_EnrollFingerprint. A value outside the int range throws OverflowException,
                // which ends in the Unsupported record.
                var employeeId = Convert.ToInt32(args[0]);

                // Progress is reported through the _bw field, not through sender.
                // BackgroundWorker.ReportProgress throws InvalidOperationException when
                // WorkerReportsProgress is false, and this catch would turn that into the
                // Unsupported record.
                _bw.ReportProgress(10);

                Sensor.Enable();

                // The sensor's record replaces the default one. The progress value 20 is reported
                // only after the scan call returns.
                sensorRecord = Sensor.EnrollByScan(employeeId, EnrollOptions.CHECK_FINGER_AUTO_ID);

                _bw.ReportProgress(20);


                e.Result = sensorRecord;
            }
            catch (OperationCanceledException)
            {
                // This handler never checks CancellationPending itself, so this branch runs only
                // when the code it calls throws OperationCanceledException.
                e.Cancel = true;
            }
            catch (Exception)
            {
                e.Result = sensorRecord;
            }
        }

        /// <summary>Back-Ground Worker for enroll fingerprint
        /// </summary>
        /// <param name="sender">Backgroud Worker That do thread</param>
        /// <param name="e">Argument</param>
        private void bw_EnrollFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Removes this operation's DoWork and completion handlers from _bw, so the next
            // operation can attach its own pair. If they stayed attached, they would run again on
            // the next RunWorkerAsync.
            _bw.DoWork -= bw_EnrollFingerprint;
            _bw.RunWorkerCompleted -= bw_EnrollFingerprintCompleted;

            if (this.EnrollFingerprintCompleted != null)
            {
                // e.Result is read only when the run was not cancelled, because
                // RunWorkerCompletedEventArgs.Result throws InvalidOperationException on a
                // cancelled run. A cancelled enroll reports a null record.
                EnrollFingerprintEventArgs args =
                    new EnrollFingerprintEventArgs(e.Error, e.Cancelled, e.UserState, (SensorRecord)(e.Cancelled ? null : e.Result));
                EnrollFingerprintCompleted(sender, args);
            }
        }

        /// <summary>Back-Ground Worker for enroll fingerprint
        /// </summary>
        /// <param name="sender">Backgroud Worker That do thread</param>
        /// <param name="e">Argument</param>
        private void BwOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Detaches the StShineZk worker pair from _bw, mirroring
            // bw_EnrollFingerprintCompleted.
            _bw.DoWork -= bw_EnrollFingerPrintStShineZk;
            _bw.RunWorkerCompleted -= this.BwOnRunWorkerCompleted;

            if (this.EnrollFingerprintCompleted != null)
            {
                EnrollFingerprintEventArgs args =
                    new EnrollFingerprintEventArgs(e.Error, e.Cancelled, e.UserState, (SensorRecord)(e.Cancelled ? null : e.Result));
                EnrollFingerprintCompleted(sender, args);
            }
        }

        /// <summary>Back-Ground Worker for Progress Changed on Fingerprint Enrolling
        /// </summary>
        /// <param name="sender">Backgroud Worker That do thread</param>
        /// <param name="e">Argument</param>
        private void BwOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The progress percentage travels in the Size field of a fresh SensorRecord. The event
            // arguments carry a new, empty Exception and Cancelled set to false. For example,
            // ReportProgress(10) gives a record with Size 10, so subscribers must read progress
            // from Size.
            if (this.EnrollFingerprintChangedProgress != null)
            {
                Exception ex = new Exception();
                SensorRecord tmpSensorRecord = new SensorRecord();
                tmpSensorRecord.Size = e.ProgressPercentage;

                EnrollFingerprintEventArgs args = new EnrollFingerprintEventArgs(ex, false, e.UserState, tmpSensorRecord);
                this.EnrollFingerprintChangedProgress(sender, args);
            }
        }

        /// <summary>
        /// Work Done:  Verify Fingerprint(Check is current fingerprint belong to current employee ?)
        /// </summary>
        /// <param name="sender">Background worker that do this thread</param>
        /// <param name="e">argument</param>
        private void bw_VerifyFingerprint(object sender, DoWorkEventArgs e)
        {
            // The boxed default is replaced only by a one-byte reply, so a timeout and a failure
            // both report Unsupported.
            e.Result = ScanState.Unsupported;

            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;
                // Command layout: byte 0 is the command type and bytes 1 to 5 are the first five
                // bytes of the employee id.
                byte[] data = new byte[6];
                // e.Argument must be a boxed long. A boxed int or null throws here, and the catch
                // reports Unsupported.
                long employeeId = (long)e.Argument;
                byte[] bEmployeeId = Hdlc.Int64ToBytes(employeeId);
                data[0] = (byte)HdlcCommandTypes.VerifyFingerprint; // Command Type;
                Array.Copy(bEmployeeId, 0, data, 1, 5);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                var result = this._connection.SendCommandAndGetHdlcResult(data);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1 || Hdlc.GetResultType(result) != HdlcResults.Success)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "VerifyFingerprint Try=" + i);
                    Thread.Sleep(2000);
                    if (worker != null && worker.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }

                    byte[] readVerifyFpData;
                    var packet = _connection.GetHdlcPacket(out readVerifyFpData);
                    readVerifyFpData = packet != null ? packet.GetData() : null;

                    // The verify reply is a single byte holding the scan state. Longer or shorter
                    // payloads are ignored until the 20 polls run out.
                    if (readVerifyFpData != null && readVerifyFpData.Length == 1)
                    {
                        e.Result = (ScanState)Hdlc.BytesToInt16(readVerifyFpData, 0, 1);
                        Logger.Log(TraceEventType.Verbose, "VerifyFingerprint Completed Successfully");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
            }
            catch (Exception)
            {
                //// eat the exception
                e.Result = ScanState.Unsupported;
            }
        }

        /// <summary>
        /// Handle Completed event of bw_VerifyFingerprint
        /// </summary>
        /// <param name="sender">Sender that do this event</param>
        /// <param name="e">Argument</param>
        private void bw_VerifyFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_VerifyFingerprint;
            _bw.RunWorkerCompleted -= bw_VerifyFingerprintCompleted;

            // A cancelled verify reports Unsupported, the same value as a failed one. Subscribers
            // must check Cancelled to tell the two apart.
            if (this.VerifyFingerprintCompleted != null)
            {
                //// if error or cancel occured , we must not call e.result;
                //// examine if value is null, problem will be solved.
                VerifyFingerprintEventArgs args = new VerifyFingerprintEventArgs(e.Error, e.Cancelled, e.UserState, (ScanState)(e.Cancelled ? ScanState.Unsupported : e.Result));
                VerifyFingerprintCompleted(sender, args);
            }
        }

        /// <summary>
        /// Background worker for identify fingerprint
        /// </summary>
        /// <param name="sender">Background worker that do this job</param>
        /// <param name="e">Arguments</param>
        private void bw_IdentifyFingerprint(object sender, DoWorkEventArgs e)
        {
            // The default record has ID 0 and state Unsupported, and it is what the event carries
            // when no six-byte reply arrives.
            SensorRecord sensorRecord = new SensorRecord() { ScanState = ScanState.Unsupported, ID = 0 };
            e.Result = sensorRecord;

            try
            {
                BackgroundWorker worker = sender as BackgroundWorker;
                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                // Identify sends only the command byte, with no employee id. The clock's reply
                // names the employee.
                var result = this._connection.SendCommandAndGetHdlcResult(new[] { (byte)HdlcCommandTypes.IdentifyFingerprint });
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1 || Hdlc.GetResultType(result) != HdlcResults.Success)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "IdentifyFingerprint Try=" + i);
                    Thread.Sleep(2000);
                    if (worker != null && worker.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }

                    byte[] readIdentifyFpData;
                    var packet = _connection.GetHdlcPacket(out readIdentifyFpData);
                    readIdentifyFpData = packet != null ? packet.GetData() : null;

                    // A six-byte reply holds the employee id in bytes 0 to 4 and the scan state in
                    // byte 5.
                    if (readIdentifyFpData != null && readIdentifyFpData.Length == 6)
                    {
                        sensorRecord.ID = Hdlc.BytesToInt64(readIdentifyFpData, 0, 5);
                        sensorRecord.ScanState = (ScanState)Hdlc.BytesToInt16(readIdentifyFpData, 5, 1);
                        e.Result = sensorRecord;
                        Logger.Log(TraceEventType.Verbose, "IdentifyFingerprint Completed Successfully");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
            }
            catch (Exception)
            {
                //// catch & eat the exception
                e.Result = sensorRecord;
            }
        }

        /// <summary>
        /// Background worker completion event for identify fingerprint
        /// </summary>
        /// <param name="sender">Background worker that do this job</param>
        /// <param name="e">Event completion arguments </param>
        private void bw_IdentifyFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_IdentifyFingerprint;
            _bw.RunWorkerCompleted -= bw_IdentifyFingerprintCompleted;

            if (this.IdentifyFingerprintCompleted != null)
            {
                // A cancelled identify passes a null record. Otherwise the record from e.Result is
                // passed, and it is never null because the worker always sets it.
                IdentifyFingerprintEventArgs args = new IdentifyFingerprintEventArgs(
                    e.Error, 
                    e.Cancelled, 
                    e.UserState, 
                    (SensorRecord)(e.Cancelled ? null : e.Result));
                
                IdentifyFingerprintCompleted(sender, args);
            }
        }

        /// <summary>
        /// Read Image Data
        /// </summary>
        /// <param name="picdata">Data buffer to store image data</param>
        /// <param name="errInRead">If Image can not be read then errInRead Return true</param>
        /// <returns>False: if reading image was not successfull
        /// <para>True;if reading image was successfull</para>
        /// </returns>
        private bool? GetHdlcImage(ref MemoryStream picdata, out bool errInRead)
        {
            // Returns true or false when a one-byte status packet ends the transfer, with true
            // only for Success. Returns null when the loop ends without a status packet, either
            // after a read error or after a short last block. errInRead tells those two cases
            // apart for GetUserPicture.
            bool loop = true;
            errInRead = false;

            // Each image block is assembled from two 256-byte packets into this 512-byte buffer.
            byte[] data = new byte[512];
            // True while the first half of a block is held and the second half is still awaited.
            bool dataPacketFlag = false;
            ByteArray picInfo = new ByteArray(0, 0, 0);
            ByteArray dataSize = new ByteArray(0, 0, 0);
            // The caller's stream is emptied, so each retry from GetUserPicture starts the image
            // again from zero bytes.
            picdata.Flush();
            picdata.SetLength(0);

            while (loop)
            {
                byte[] rtnData;
                var packet = _connection.GetHdlcPacket(out rtnData);
                rtnData = packet != null ? packet.GetData() : null;

                // Only 256-byte payloads are image halves. Any other payload either ends the
                // transfer as a status or counts as a read error.
                if (rtnData != null && rtnData.Length == 256)
                {
                    if (!dataPacketFlag)
                    {
                        Array.Copy(rtnData, 0, data, 0, 256);
                        dataPacketFlag = true;
                        // Skips the block-size check at the end of the loop. On the first pass
                        // that check would compare the initial zero size and could end the loop
                        // before any block was read.
                        continue;
                    }
                    else
                    {
                        // Copy Data
                        Array.Copy(rtnData, 0, data, 256, 256);
                        dataPacketFlag = false;


                        // Get PicInfo buffer
                        picInfo.LowByte = data[0];
                        // picInfo comes from bytes 0 and 1 of the block and is used only in log
                        // messages.
                        picInfo.HighByte = data[1];

                        // Get Data Size of Image
                        dataSize.LowByte = data[2];
                        // Bytes 2 and 3 give the payload size, and the payload starts at byte 4,
                        // so at most 508 bytes fit in the 512-byte block.
                        dataSize.HighByte = data[3];

                        bool isValid = IsValidImagePacket(data, dataSize.Int16Value);

                        // The block is written to the stream before its validity is acted on, so
                        // an invalid block's bytes stay in the stream. A size above 508 or below
                        // zero makes MemoryStream.Write throw, and the exception leaves this
                        // method.
                        picdata.Write(data, 4, dataSize.Int16Value);

                        if (!isValid)
                        {
                            errInRead = true;
                            Logger.Log(TraceEventType.Error,
                                "Getting Image Packet Error =" + picInfo.Int16Value + Environment.NewLine
                                + "Data=" + Encoding.GetEncoding(1252).GetString(data));

                        }
                        else
                        {
                            Logger.Log(TraceEventType.Verbose, "Getting Image Packet OK =" + picInfo.Int16Value);
                        }
                    }
                }
                else
                {
                    if (rtnData != null && rtnData.Length == 1)
                    {
                        // A single-byte packet is the clock's final status and ends the transfer
                        // at once, even between the two halves of a block.
                        return Hdlc.GetResultType(rtnData) == HdlcResults.Success;
                    }

                    // A missing packet or a payload of any other length counts as a read error.
                    errInRead = true;
                    if (rtnData == null)
                    {
                        Logger.Log(TraceEventType.Error, "Getting Image Packet Error : data is null");
                    }
                    else
                    {
                        Logger.Log(
                          TraceEventType.Error,
                          "Getting Image Packet Error Packet Len=" + rtnData.Length + Environment.NewLine + "Data=" + rtnData);

                    }
                }

                // After a read error the method waits 5 seconds, clears the input buffer with
                // true, and returns null with errInRead set, so the caller can resend the command.
                if (errInRead)
                {
                    Thread.Sleep(5000);
                    _connection.ClearInputBuffer(true);
                    break;
                }

                // A block whose declared size is below MaxImagePacketSize is taken as the last
                // one. The loop ends and null is returned with errInRead false, which
                // GetUserPicture treats as a complete image.
                if (dataSize.Int16Value < MaxImagePacketSize)
                {
                    loop = false;
                }
            }

            return null;
        }

        public virtual List<long> GetUserList()
        {
            // User commands exist only on the HDLC protocol. Any other protocol throws
            // HardwareException rather than returning a value.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // The model is fetched once and cached in _deviceModel. It is needed below to accept
            // the count-only reply of ST_SHINE models.
            if (this._deviceModel == string.Empty)
            {
                this._deviceModel = this.GetModel();
            }

            int recordCount = 0;
            List<long> employeeIdList = new List<long>();
            bool first = true;
            bool stateOk = true;

            if (!_connection.Connected)
            {
                _connection.Connect();
            }

            // Input is cleared once before the first try. Later tries rely on the clearing done
            // after a failed try.
            _connection.ClearInputBuffer(false);

            // Each try resends the command and rebuilds the list from empty, so ids from a failed
            // try are dropped.
            for (int tryToGetUsersListCount = 0; tryToGetUsersListCount < _connection.RetryCount; tryToGetUsersListCount++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock GetUserList Try=" + tryToGetUsersListCount);

                bool rcv = true;
                employeeIdList.Clear();
                first = true;
                stateOk = true;
                // A failed send moves straight to the next try without waiting.
                if (!_connection.SendCommand(new[] { (byte)HdlcCommandTypes.GetUserList }))
                {
                    continue;
                }

                while (rcv)
                {
                    byte[] data;
                    var packet = _connection.GetHdlcPacket(out data);
                    // One extra read is made when no packet arrives, to allow for a packet that
                    // has not fully arrived yet.
                    if (packet == null)
                    {
                        // try once more get the packet
                        packet = _connection.GetHdlcPacket(out data); // Wait until the packet receives completely
                    }

                    data = packet != null ? packet.GetData() : null;

                    // The first packet starts with a four-byte record count followed by 5-byte
                    // ids. Later packets hold ids only, starting at offset 0.
                    if (data != null && data.Length > 4)
                    {
                        int dptr;
                        if (first)
                        {
                            recordCount = Hdlc.BytesToInt32(data, 0, 4);
                            dptr = 4;
                            first = false;
                        }
                        else
                        {
                            dptr = 0;
                        }

                        // At most 50 ids are read per packet. Worked example: a count of 120 is
                        // read as 50, 50 and 20 ids, and the count reaches 0 after the third
                        // packet. A first packet announcing a count of 0 ends reception with an
                        // empty list and success.
                        int blockCount = recordCount < 50 ? recordCount : 50;

                        // The length check counts only 5 bytes per id. A short packet fails the
                        // whole try.
                        if (data.Length < blockCount * 5)
                        {
                            stateOk = false;
                        }

                        if (stateOk)
                        {
                            for (int i = 0; i < blockCount; i++)
                            {
                                long eId = Hdlc.BytesToInt64(data, dptr + i * 5, 5);
                                employeeIdList.Add(eId);
                            }

                            recordCount -= blockCount;

                            if (recordCount == 0)
                            {
                                rcv = false;
                            }
                        }
                    }
                    else if (data != null && data.Length == 4 && this._deviceModel.ToUpper().Contains("ST_SHINE")) // Check Employ Id Count
                    {
                        recordCount = Hdlc.BytesToInt32(data, 0, 4);
                        rcv = false;
                    }
                    else
                    {
                        stateOk = false;
                    }

                    if (!stateOk)
                    {
                        // A failed try waits 5 seconds and clears the input buffer with true
                        // before the next try.
                        Thread.Sleep(5000);
                        _connection.ClearInputBuffer(true);
                        break;
                    }
                }

                if (stateOk)
                {
                    break;
                }
            }

            // If every try fails, the ids gathered by the last try are returned, and the caller
            // cannot tell a partial list from a full one. If no send succeeded, the list is empty.
            return employeeIdList;
        }

        /// <summary>
        /// Gets an Employee with the given id from biometric server and fills the information in a <see cref="EmployeeRecord" />.
        /// </summary>
        /// <param name="employeeId">Personal number of the employee</param>
        /// <param name="employeeRecord">Information of employee</param>
        /// <returns>
        /// True : get record successfuly
        /// <para>False : can not get or read record
        /// </para>
        /// </returns>
        public bool GetUserInfo(long employeeId, out EmployeeRecord employeeRecord)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // The record is created before the try and replaced by null only in the catch. A false
            // return with a non-null record comes from a status reply.
            employeeRecord = new EmployeeRecord();

            byte[] bEmployeeId = Hdlc.Int64ToBytes(employeeId);
            // Command layout: byte 0 is the command type and bytes 1 to 5 are the first five bytes
            // of the employee id.
            byte[] data = new byte[6];

            try
            {
                data[0] = (byte)HdlcCommandTypes.GetEmployee; // Command Type 1 bytes
                Array.Copy(bEmployeeId, 0, data, 1, 5);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                var result = this._connection.SendCommandAndGetHdlcResult(data);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }


                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length == 1) // Error Occured
                {
                    // A single-byte reply is a status. A Success status returns true with the
                    // record still at its defaults.
                    return Hdlc.GetResultType(result) == HdlcResults.Success;
                }

                // A full record is exactly 134 bytes: id 0-4, card 5-14, first name 15-54, last
                // name 55-114, section 115-118, fingerprint count 119, three flag bytes 120-122,
                // sensor user id 123-126, finger mask 127-128, passcode 129-132 and relay flag
                // 133.
                if (result.Length != 134)
                {
                    throw new InvalidRecordException(result.ToString());
                }

                employeeRecord.EmployeeId = Hdlc.BytesToInt64(result, 0, 5);
                // A zero first card byte means no card. Otherwise all 10 bytes are decoded as
                // ASCII.
                employeeRecord.CardId = result[5] != 0x00 ? Encoding.ASCII.GetString(result, 5, 10) : string.Empty;
                employeeRecord.FirstName = Encoding.UTF8.GetString(result, 15, 40);

                // The name fields are cut at the first NUL. If a field has none, IndexOf returns
                // -1 and the whole decoded field is kept.
                int index = employeeRecord.FirstName.IndexOf('\0');
                employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, index < 0 ? employeeRecord.FirstName.Length : index);

                employeeRecord.LastName = Encoding.UTF8.GetString(result, 55, 60);
                index = employeeRecord.LastName.IndexOf('\0');
                employeeRecord.LastName = employeeRecord.LastName.Substring(0, index < 0 ? employeeRecord.LastName.Length : index);

                employeeRecord.SectionId = Hdlc.BytesToInt32(result, 115, 4);
                employeeRecord.FingerprintCount = result[119];
                employeeRecord.GetIoImage = result[120] != 0x00;
                employeeRecord.Manager = result[121] != 0x00;
                employeeRecord.IsIoAllowed = result[122] != 0x00;
                employeeRecord.SensorUserId = Hdlc.BytesToInt32(result, 123, 4);

                // The two-byte value is a mask in which bit n marks finger n.
                // BitVector32.CreateMask() starts at 1 and each CreateMask(prev) call doubles it.
                // Worked example: a mask of 0x0005 sets fingers 0 and 2 to true and the rest to
                // false.
                var tmpFpLen = Hdlc.BytesToInt16(result, 127, 2);
                var fprints = new BitVector32(tmpFpLen);
                int tmp = BitVector32.CreateMask();

                for (int i = 0; i < 10; i++)
                {
                    employeeRecord.Fingerprints[i] = fprints[tmp];
                    tmp = BitVector32.CreateMask(tmp);
                }

                // if length of ManagerPassCode user field =-1 ,its not valid
                var tmpLen = Hdlc.BytesToInt32(result, 129, 4);
                // A non-negative value becomes the password text, so 1234 gives "1234". Leading
                // zeros cannot survive the integer form. Any negative value gives an empty string.
                employeeRecord.ManagerPassword = tmpLen < 0 ? string.Empty : tmpLen.ToString();

                //// skip reserved;
                employeeRecord.IsRelayAllowed = result[133] != 0x00;
                return true;
            }
            catch (Exception)
            {
                // Any exception, including connection or length failures, gives a null record and
                // false.
                employeeRecord = null;
                return false;
            }
        }

        /// <summary>
        /// Gets All employee info
        /// </summary>
        /// <param name="employeeRecordList">List of all users info</param>
        /// <param name="lastRecivedUserPersonalNumber">Last Recived user's personal number</param>
        /// <returns>
        /// true ,All users info is get seccussfully ,
        /// <para>False ,Error Occured In Get Users List</para>
        /// </returns>
        public bool GetAllUsersInfo(ref List<EmployeeRecord> employeeRecordList, long lastRecivedUserPersonalNumber)
        {
            ////number of employee that have to retrieve
            int cntOfUserToRetrv = 4; //// 1024/134

            // The caller's list is always replaced by a new one, even when the method returns
            // false or throws.
            employeeRecordList = new List<EmployeeRecord>();
            if (!this.IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            if (this._deviceModel == string.Empty)
            {
                this._deviceModel = this.GetModel();
            }

            // Only a model named exactly ST-VISION, ignoring case, is served. Other models return
            // false with the empty list.
            if (this._deviceModel.ToUpper() != "ST-VISION")
            {
                return false;
            }

            int recordCount = 0;
            bool first = true;
            bool stateOk = false;
            // Each record uses the same 134-byte layout that GetUserInfo reads.
            int hdlcPkLen = 134; // length of each user hdlc packet (STVision has 5 additional byte of passcode)

            if (!this._connection.Connected)
            {
                this._connection.Connect();
            }

            _connection.ClearInputBuffer(false);

            for (int tryToGetUsersListCount = 0; tryToGetUsersListCount < _connection.RetryCount; tryToGetUsersListCount++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock GetAllUsersInfo Try=" + tryToGetUsersListCount);

                bool rcv = true;
                // The start id is rebuilt on every try from lastRecivedUserPersonalNumber, which
                // is updated as records are parsed. A retry therefore asks for the records after
                // the last one already stored. The parameter is passed by value, so the caller
                // never sees that update.
                byte[] lastUserPersNum = Hdlc.Int64ToBytes(lastRecivedUserPersonalNumber);
                byte[] data = new byte[6];
                data[0] = (byte)HdlcCommandTypes.GetUsersInfo; // Command Type 1 byte
                Array.Copy(lastUserPersNum, 0, data, 1, 5);
                // A failed send moves on to the next try with no wait.
                if (!this._connection.SendCommand(data))
                {
                    continue;
                }

                // The list is not cleared here, so records parsed in an earlier failed try are
                // kept and the retry appends after them.
                first = true;
                stateOk = true;
                try
                {
                    while (rcv)
                    {
                        byte[] recievedData;
                        var packet = this._connection.GetHdlcPacket(out recievedData);
                        recievedData = packet != null ? packet.GetData() : null;

                        if (recievedData != null && recievedData.Length > 4)
                        {
                            int dptr;
                            if (first)
                            {
                                // As in GetUserList, only the first packet of a try carries the
                                // four-byte record count.
                                recordCount = Hdlc.BytesToInt32(recievedData, 0, 4);
                                dptr = 4;
                                first = false;
                            }
                            else
                            {
                                dptr = 0;
                            }

                            // At most four records are read per packet. Worked example: a count of
                            // 10 is read as 4, 4 and 2 records.
                            int blockCount = recordCount < cntOfUserToRetrv ? recordCount : cntOfUserToRetrv;

                            // A packet too short for its block of records fails the try.
                            if (recievedData.Length < blockCount * hdlcPkLen)
                            {
                                stateOk = false;
                            }

                            if (stateOk)
                            {
                                for (int i = 0; i < blockCount; i++)
                                {
                                    EmployeeRecord employeeRecord = new EmployeeRecord();
                                    // A record starts at dptr + i * 134. For example, the second
                                    // record of the first packet starts at 4 + 134 = 138.
                                    employeeRecord.EmployeeId = Hdlc.BytesToInt64(recievedData, dptr + i * hdlcPkLen, 5);

                                    employeeRecord.CardId = recievedData[dptr + i * hdlcPkLen + 5] != 0x00
                                        ? Encoding.ASCII.GetString(recievedData, dptr + i * hdlcPkLen + 5, 10)
                                        : string.Empty;
                                    employeeRecord.FirstName = Encoding.UTF8.GetString(recievedData, dptr + i * hdlcPkLen + 15, 40);
                                    int index = employeeRecord.FirstName.IndexOf('\0');
                                    employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, index < 0 ? employeeRecord.FirstName.Length : index);

                                    employeeRecord.LastName = Encoding.UTF8.GetString(recievedData, dptr + i * hdlcPkLen + 15 + 40, 60);
                                    index = employeeRecord.LastName.IndexOf('\0');
                                    employeeRecord.LastName = employeeRecord.LastName.Substring(0, index < 0 ? employeeRecord.LastName.Length : index);

                                    employeeRecord.SectionId = Hdlc.BytesToInt32(recievedData, dptr + (i * hdlcPkLen) + 15 + 100, 4);
                                    employeeRecord.FingerprintCount = recievedData[dptr + (i * hdlcPkLen) + 15 + 100 + 4];
                                    employeeRecord.GetIoImage = recievedData[dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 1] != 0x00;
                                    employeeRecord.Manager = recievedData[dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 2] != 0x00;
                                    employeeRecord.IsIoAllowed = recievedData[dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 3] != 0x00;
                                    employeeRecord.SensorUserId = Hdlc.BytesToInt32(recievedData, dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 4, 4);

                                    var tmpFpLen = Hdlc.BytesToInt16(recievedData, dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 8, 2);
                                    var fprints = new BitVector32(tmpFpLen);
                                    int tmp = BitVector32.CreateMask();
                                    for (int j = 0; j < 10; j++)
                                    {
                                        employeeRecord.Fingerprints[j] = fprints[tmp];
                                        tmp = BitVector32.CreateMask(tmp);
                                    }

                                    var tmpLen = Hdlc.BytesToInt32(recievedData, dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 10, 4);

                                    // if length of ManagerPassCode user field =-1 ,its not valid
                                    employeeRecord.ManagerPassword = tmpLen < 0 ? string.Empty : tmpLen.ToString();

                                    //// skip reserved;
                                    employeeRecord.IsRelayAllowed = recievedData[dptr + (i * hdlcPkLen) + 15 + 100 + 4 + 14] != 0x00;

                                    employeeRecordList.Add(employeeRecord);

                                    // set last employeeId
                                    lastRecivedUserPersonalNumber = employeeRecord.EmployeeId;
                                    // The count is lowered once per parsed record rather than once
                                    // per block as in GetUserList.
                                    recordCount--;
                                }

                                if (recordCount == 0)
                                {
                                    rcv = false;
                                }
                            }
                        }
                        else
                        {
                            // A missing packet or one of four bytes or fewer fails the try.
                            stateOk = false;
                        }

                        if (!stateOk)
                        {
                            // A failed try waits 2 seconds but does not clear the input buffer,
                            // unlike GetUserList.
                            Thread.Sleep(2000);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    //// eat the exception
                    stateOk = false;
                    // Exceptions such as an index outside the packet also fail the try, after the
                    // same 2-second wait.
                    Thread.Sleep(2000);
                }

                if (stateOk)
                {
                    break;
                }
            }

            // Once the model check passes, the method returns false when no try completed. The
            // list holds whatever was parsed.
            return stateOk;
        }

        /// <summary>
        /// Gets employee's image
        /// </summary>
        /// <param name="employeeId">Employee Number</param>
        /// <param name="picdata">MemoryStream to store image</param>
        /// <returns>
        /// True: Image is get from server successfuly
        /// <para>False: Get Image failed</para>
        /// </returns>
        public bool GetUserPicture(long employeeId, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }


            byte[] data = new byte[6];
            byte[] bEmployeeId = Hdlc.Int64ToBytes(employeeId);
            // Starts as true, so if no send succeeds in any try, the method logs an error and
            // returns false.
            bool errRead = true;
            // A new stream is handed out on every path, including failures. It may hold partial
            // image data.
            picdata = new MemoryStream();

            try
            {
                data[0] = (byte)HdlcCommandTypes.GetEmployeePicture; // Command Type 1 Byte
                Array.Copy(bEmployeeId, 0, data, 1, 5);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);

                for (int i = 0; i < _connection.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock User Picture Try=" + i);

                    if (this._connection.SendCommand(data))
                    {
                        // The same stream is passed on every try and is emptied inside
                        // GetHdlcImage before the image is read again.
                        var result = this.GetHdlcImage(ref picdata, out errRead);
                        // A status packet ends the method with the clock's result, whatever the
                        // retry count.
                        if (result != null)
                        {
                            return result.Value;
                        }

                        // A null result without a read error means the last block was short, so
                        // the image is complete and the method returns true.
                        if (!errRead)
                        {
                            break;
                        }

                        // A read error starts the next try. GetHdlcImage has already waited 5
                        // seconds and cleared the input.
                        continue;
                    }
                }

                Logger.Log(TraceEventType.Verbose, errRead ? "Getting Clock User Picture Completed With Error" : "Getting Clock User Picture Completed Successfully");

                return !errRead;
            }
            catch (Exception)
            {
                // Any exception, such as one from a connection or an oversized block, returns
                // false.
                return false;
            }
        }

        /// <summary>
        /// Sends an Employee to the biometric service.
        /// </summary>
        /// <param name="emRecord">
        /// Record of the employee.
        /// </param>
        /// <returns>
        /// Result reported by the clock
        /// </returns>
        public HdlcResults AddUpdateUser(EmployeeRecord emRecord)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            try
            {
                // Command layout in the 125 bytes: type 0, id 1-5, card 6-15, first name from 16,
                // last name from 56, fingerprint count 116, section 117-120, and flags 122-124.
                // Byte 121 stays zero.
                byte[] bpOptions = new byte[125];
                Array.Clear(bpOptions, 0, bpOptions.Length);


                bpOptions[0] = (byte)HdlcCommandTypes.AddUpdateEmployee; // Command Type 1 bytes
                Array.Copy(Hdlc.Int64ToBytes(emRecord.EmployeeId), 0, bpOptions, 1, 5);

                // CardId
                if (emRecord.CardId != null && emRecord.CardId.Length > 0)
                {
                    // The padded card id is written back into the caller's record. Only the first
                    // 10 characters are sent, and each char is cast to a byte, which keeps its low
                    // 8 bits.
                    emRecord.CardId = emRecord.CardId.PadLeft(10, '0');
                    for (int i = 0; i < 10; i++)
                    {
                        bpOptions[6 + i] = (byte)emRecord.CardId[i];
                    }
                }
                else
                {
                    // A zero first card byte is the same marker GetUserInfo reads as no card.
                    bpOptions[6] = 0;
                }

                // A first name over 20 UTF-8 bytes is cut to 19 bytes, and a shorter one is copied
                // whole. For example, 25 bytes become 19 while exactly 20 stay 20. A null name
                // makes GetBytes throw, and the method returns HdlcResults.Error.
                byte[] cname = Encoding.UTF8.GetBytes(emRecord.FirstName);
                if (cname.Length > 20)
                {
                    Array.Copy(cname, 0, bpOptions, 16, 19);
                }
                else
                {
                    Array.Copy(cname, 0, bpOptions, 16, cname.Length);
                }

                // A last name over 30 bytes is cut to 29 bytes, and one of up to 30 bytes is
                // copied whole.
                cname = Encoding.UTF8.GetBytes(emRecord.LastName);
                if (cname.Length > 30)
                {
                    Array.Copy(cname, 0, bpOptions, 56, 29);
                }
                else
                {
                    Array.Copy(cname, 0, bpOptions, 56, cname.Length);
                }

                // Only the first byte of the converted fingerprint count is sent.
                Array.Copy(Hdlc.Int32ToBytes(emRecord.FingerprintCount), 0, bpOptions, 116, 1); // Number of Finger Prints

                Array.Copy(Hdlc.Int32ToBytes(emRecord.SectionId), 0, bpOptions, 117, 4); // Sec=Group No.

                bpOptions[122] = emRecord.GetIoImage ? (byte)1 : (byte)0;
                bpOptions[123] = emRecord.Manager ? (byte)1 : (byte)0;
                bpOptions[124] = emRecord.IsIoAllowed ? (byte)1 : (byte)0;

                ////        +-- total 125 bytes --+
                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                // The clock answers with a single status byte. Any other length throws, and the
                // catch turns it into Error.
                var result = this._connection.SendCommandAndGetHdlcResult(bpOptions);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1)
                {
                    throw new InvalidRecordException(result.ToString());
                }

                // The clock's status is returned as it is, so callers must check for Success
                // themselves.
                return Hdlc.GetResultType(result);
            }
            catch (Exception)
            {
                // Any exception, including connection failures, is reported as HdlcResults.Error.
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Deletes an employee with the given ID.
        /// </summary>
        /// <param name="employeeId"> ID of employee to delete.</param>
        /// <returns>True on success.</returns>
        public bool DeleteUser(long employeeId)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // Command layout: byte 0 is the command type and bytes 1 to 5 are the first five bytes
            // of the employee id.
            byte[] delEmpCom = new byte[6];
            byte[] bEmpID = Hdlc.Int64ToBytes(employeeId);

            try
            {
                delEmpCom[0] = (byte)HdlcCommandTypes.DeleteEmployee;
                Array.Copy(bEmpID, 0, delEmpCom, 1, 5);

                if (!this._connection.Connected)
                {
                    this._connection.Connect();
                }

                _connection.ClearInputBuffer(false);
                var result = this._connection.SendCommandAndGetHdlcResult(delEmpCom);
                if (result == null || result.Length == 0)
                {
                    throw new InvalidRecordException(string.Empty);
                }

                // For HDLC Protocol , When a command is valid , its result is an HDLC Packet
                if (result.Length != 1)
                {
                    throw new InvalidRecordException(result.ToString());
                }

                // Only a Success status counts as deleted. Every other status returns false.
                return Hdlc.GetResultType(result) == HdlcResults.Success;
            }
            catch
            {
                return false;
            }
        }
    }
}
