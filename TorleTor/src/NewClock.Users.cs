/*
 * Handles the clock's user operations over the connection object ce. Special messages and the
 * valid-card list go out as text commands framed with an XOR checksum, ';' and a char 26
 * terminator. User lists, user records, pictures and most fingerprint work use binary HDLC
 * requests: a command letter, usually followed by HdlcPacket.Int40ByteLength bytes of employee ID.
 * Before an HDLC exchange the code connects if needed and clears the input buffer. The fingerprint
 * operations run as DoWork handlers on the shared worker _bw, and their completion handlers detach
 * themselves from _bw before raising the public events.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace TorleTor
{
    public partial class NewClock:NewDevice
    {
        /// <summary>
        /// Sends a message for one card in four steps. AMSG must answer OK, then the card,
        /// rearranged message and checksum go out and the device must answer N. A char 26
        /// terminator follows, and the device must answer F. Any failing step returns false. A card
        /// number that is not hex makes Convert.ToInt32 throw, and that exception is not caught
        /// here.
        /// </summary>
        public bool SendSpecialMessage(string cardNo,string message)
        {
            if (!ce.SendCommandAndCheckResult("AMSG","OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieved SpecialMessage mode' in SendSpecialMessage method,Clock class");
            // Card numbers shorter than 8 characters are left-padded with zeros, so 1234 becomes
            // 00001234. Longer ones are kept whole.
            cardNo = cardNo.PadLeft(8, '0');
            string cmd = "" + cardNo;
            string messageSent = message.Trim().WinToIran().Trim();
            // Padding to 96 puts short text at the right end, and the next line swaps the two
            // 48-character halves. A short text such as HI therefore ends up at the end of the
            // first half. Text longer than 96 keeps only its last 48 and first 48 characters.
            messageSent = messageSent.PadLeft(96, ' ');
            messageSent = messageSent.Substring(messageSent.Length - 48, 48) + messageSent.Substring(0, 48);
            string shouldBeCheckSum = cardNo + messageSent;
            byte checkSum = 0;
            char[] charArray = shouldBeCheckSum.ToCharArray();
            // The checksum first reads the card's 8 characters as four hex byte pairs, taking each
            // odd index together with the one before. It then XORs in the low byte of every
            // message character. For card 00001234 the pairs give 0x00^0x00^0x12^0x34 = 0x26
            // before the message is added. The value is computed on the text before the HighLow
            // step below.
            for (int i = 0; i < shouldBeCheckSum.Length; i++)
            {
                if (i < 8)
                {
                    if (charArray[i] != '\n' && charArray[i] != '\r')
                    {
                        if (i % 2 == 1)
                            checkSum ^= (byte)Convert.ToInt32(charArray[i - 1] + "" + charArray[i], 16);
                    }
                }
                else
                    checkSum ^= (byte)charArray[i];
            }
            messageSent = messageSent.HighLow();
            cmd += messageSent;
            // The checksum is written as two hex digits. The whole command, message included, is
            // then uppercased and closed with ';'.
            cmd = (cmd + checkSum.ToString("x2") + ";").ToUpper();

            if (!ce.SendCommandWithoutEncoding(cmd))
                return false;
            string result = ce.GetResult("N");
            if (result != "N")
                return false;

            Logger.Log(TraceEventType.Verbose, "Successfully finished sending SpecialMessage in SendSpecialMessage method,Clock class");
            // Char 26 ends the transfer. Its own send result is not checked, only the F reply that
            // follows.
            ce.SendCommandWithoutEncoding(((char)26).ToString(CultureInfo.InvariantCulture));
            result = ce.GetResult("F");
            if (result != "F")
                return false;

            Logger.Log(TraceEventType.Verbose, "Successfully finished sending SpecialMessage in SendSpecialMessage method,Clock class");                
            return true;
        }
        /// <summary>
        /// Erases all stored special messages with AEML and returns true only when the device
        /// answers OK.
        /// </summary>
        public bool ClearAllSpecialMessages()
        {
            if (!ce.SendCommandAndCheckResult("AEML", "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully clear all SpecialMessages in ClearAllSpecialMessages method,Clock class");
            return true;
        }

        /// <summary>
        /// Sends one block of the card list with a two-digit uppercase hex checksum and ';'
        /// appended, retrying up to ce.RetryCount times. A reply is accepted when it is non-empty,
        /// has no R and contains N or F. Anything else, including a failed send, leads to another
        /// try.
        /// </summary>
        private bool SendValidCardsBuffer(StringBuilder buffer)
        {
            bool fine = false;
            for (int i = 1; i <= ce.RetryCount; i++)
            {
                byte checkSum = 0;
                // The checksum XORs hex byte pairs, taking each odd index with the one before and
                // skipping positions that hold \n or \r. For 8- or 10-character cards, a card plus
                // its \n\r is an even length, so the pairs stay aligned. For example, 00001234\n\r
                // gives 0x26, sent as 26;.
                for (int j = 0; j < buffer.Length; j++)
                {
                    if (buffer[j] != '\n' && buffer[j] != '\r')
                    {
                        if (j % 2 == 1)
                            checkSum ^= (byte)Convert.ToInt32(buffer[j - 1] + buffer[j].ToString(), 16);
                    }
                }
                if (ce.SendCommandWithoutEncoding(string.Format("{0}{1}{2}", buffer, checkSum.ToString("X").PadLeft(2, '0'), ";")))
                {
                    string result = ce.GetResult(1);
                    if (!string.IsNullOrEmpty(result))
                        if (result.IndexOf('R') <= -1)
                            if (result.IndexOf('N') > -1 || result.IndexOf('F') > -1)
                            {
                                fine = true;
                                break;
                            }
                }
            }
            if (fine)
                Logger.Log(TraceEventType.Verbose, "Successfully send valid cards buffer in SendValidCards method,Clock class");
            else
                Logger.Log(TraceEventType.Verbose, "send valid cards buffer Completed With Error");
            return fine;
        }

        /// <summary>
        /// Uploads the valid-card list after ALST answers OK, in blocks of 256 card characters; the
        /// \n\r separators are not counted. Each block goes through SendValidCardsBuffer. The first
        /// entry's length sets the padding width for every card. Returns false on an empty list, a
        /// refused mode switch, a rejected block or any exception. Once the try is entered, the
        /// char 26 terminator follows every exit.
        /// </summary>
        public virtual bool SendValidCards(List<string> validList)
        {
            if (validList.Count < 1)
                return false;
            int cardLen = validList[0].Length;
            int addLen = cardLen == 8 ? 32 : 26;
            // The end marker is 8 E's when the first card has 8 characters and 10 E's otherwise.
            // It is added to the caller's own list, so that list grows by one entry on each call,
            // even when the call later fails.
            validList.Add(cardLen == 8 ? "EEEEEEEE" : "EEEEEEEEEE");

            if (!ce.SendCommandAndCheckResult("ALST", "OK"))
                return false;
            Logger.Log(TraceEventType.Verbose, "Successfully transport clock to 'recieving valid cards' in SendValidCards method,Clock class");

            StringBuilder buffer = new StringBuilder(256);
            int len = 0;
            try
            {
                for (int j = 0; j < validList.Count; j++)
                {
                    string card = validList[j].PadLeft(cardLen, '0');
                    buffer.Append(card).Append("\n").Append("\r");
                    len += cardLen;
                    // When a card pushes the count past 256, it is split. The card and its \n\r
                    // are removed, only the part that fits is appended without separators, and the
                    // rest opens the next block. With 10-character cards, 25 cards make 250 and
                    // the 26th makes 260. So beg = 10 - 4 = 6 characters go now, 4 carry over, and
                    // len becomes 4. With 8-character cards, 32 cards fill 256 exactly and nothing
                    // is split.
                    if (len >= 256)
                    {
                        int beg = 0;
                        if (len > 256)
                        {
                            beg = card.Length - (len - 256);
                            buffer.Length -= card.Length + 2;
                            buffer.Append(card.Substring(0, beg));
                        }
                        if (!SendValidCardsBuffer(buffer))
                            return false;

                        buffer.Length = 0;
                        len = 0;
                        if (beg > 0)
                        {
                            buffer.Append(card.Substring(beg)).Append("\n").Append("\r");
                            len = card.Length - beg;
                        }
                    }
                    else if (j == validList.Count - 1)
                    {
                        if (!SendValidCardsBuffer(buffer))
                            return false;
                        buffer.Length = 0;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // This runs after every return inside the try, including the early false returns,
                // so the terminator is sent on each of those exits.
                ce.SendCommandWithoutEncoding(((char) 26).ToString(CultureInfo.InvariantCulture));
            }
            return true;
        }

        /// <summary>
        /// DoWork handler for enrollment on the device itself. e.Argument must be a
        /// List&lt;object&gt; holding a boxed long employee ID and a boxed int fingerprint number;
        /// other boxed types fail the unboxing casts and end in the Unsupported result. The request
        /// is V, then the ID bytes, then byte 0 of Hdlc.Int32ToBytes(fpNumber) at index 6. After
        /// one Success byte acknowledges it, the device is polled up to 20 times, 2 seconds apart,
        /// for a 2-byte state and quality packet. The wait can therefore last about 40 seconds.
        /// </summary>
        private void bw_EnrollFingerprint(object sender, DoWorkEventArgs e)
        {
            SensorRecord sr = new SensorRecord { ScanState = ScanState.Unsupported, Quality = 0 };
            // The result is set before any work, so a failure, or a timeout without a 2-byte
            // packet, still gives the completion handler the Unsupported record with quality 0.
            e.Result = sr;

            try
            {
                BackgroundWorker bw = sender as BackgroundWorker;

                List<object> lst = e.Argument as List<object>;
                if (lst == null)
                    throw new ArgumentNullException("e.Argument must not be null");

                long employeeId = (long)lst[0];
                int fpNumber = (int)lst[1];
                byte[] dataToSend = new byte[7];
                byte[] fpNumberArr = Hdlc.Int32ToBytes(fpNumber);
                byte[] empArr = Hdlc.Int64ToBytes(employeeId);
                dataToSend[0] = (byte)'V';
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                Array.Copy(fpNumberArr, 0, dataToSend, 6, 1);
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length != 1 || Hdlc.GetResultType(recievedData) != HdlcResults.Success)
                    throw new InvalidRecordException(string.Empty);
                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Try=" + i);
                    Thread.Sleep(2000);

                    // Cancellation is noticed only here, once per 2-second step. It becomes
                    // e.Cancel so the worker reports the run as cancelled.
                    if (bw != null && bw.CancellationPending)
                        throw new OperationCanceledException();

                    byte[] recData;
                    HdlcPacket data = ce.GetHdlcPacket(out recData);
                    recData = (data != null) ? data.GetData() : null;
                    if (recData != null && recData.Length == 2)
                    {
                        sr.ScanState = (ScanState)Hdlc.BytesToInt16(recData, 0, 1);
                        sr.Quality = Hdlc.BytesToInt16(recData, 1, 1);
                        e.Result = sr;
                        Logger.Log(TraceEventType.Verbose, "EnrollFingerprint Completed Successfully");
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
                // Any other failure, such as a missing acknowledgement, hands back the record as
                // it stands. It still holds Unsupported and quality 0 unless the state had already
                // been read.
                e.Result = sr;
            }
        }
        /// <summary>
        /// DoWork handler that enrolls through Sensor.EnrollByScan instead of the ce protocol. The
        /// first scan uses CHECK_FINGER_AUTO_ID. Up to two more scans use Continue, each only after
        /// the previous one returned Success and a 1-second pause, so a finger is scanned at most
        /// three times. Progress from 10 to 50 is reported through _bw rather than sender. e.Result
        /// gets the record of the last scan made, successful or not.
        /// </summary>
        private void bw_EnrollFingerPrintStShineZk(object sender, DoWorkEventArgs e)
        {
            SensorRecord sr = new SensorRecord { ScanState = ScanState.Unsupported, Quality = 0 };

            try
            {
                List<object> lst = e.Argument as List<object>;
                if (lst == null)
                    throw new ArgumentNullException("e.Argument must not be null");

                // Convert.ToInt32 accepts a boxed long or int here. An ID beyond the int range
                // throws OverflowException and ends in the catch with the Unsupported record.
                int empid = Convert.ToInt32(lst[0]);
                // ReportProgress throws InvalidOperationException when _bw does not have
                // WorkerReportsProgress set. The catch below then returns the current record.
                _bw.ReportProgress(10);
                sr = Sensor.EnrollByScan(empid, EnrollOptions.CHECK_FINGER_AUTO_ID);
                _bw.ReportProgress(20);
                if (sr.ScanState == ScanState.Success)
                {
                    Thread.Sleep(1000);
                    _bw.ReportProgress(30);
                    sr = Sensor.EnrollByScan(empid, EnrollOptions.Continue);
                    _bw.ReportProgress(40);
                    if (sr.ScanState == ScanState.Success)
                    {
                        Thread.Sleep(1000);
                        _bw.ReportProgress(50);
                        sr = Sensor.EnrollByScan(empid, EnrollOptions.Continue);
                    }
                }
                e.Result = sr;
                
            }
            catch (OperationCanceledException)
            {
                // This is reached only if the scan calls throw OperationCanceledException; this
                // handler never checks CancellationPending itself.
                e.Cancel = true;
            }
            catch (Exception)
            {
                e.Result = sr;
            }
        }

        /// <summary>
        /// Removes both enrollment handlers from the shared _bw, so the next operation can attach
        /// its own without these firing again. It then raises EnrollFingerprintCompleted. e.Result
        /// is read only when the run was not cancelled, because RunWorkerCompletedEventArgs.Result
        /// throws for a cancelled run. Subscribers get a null record in that case.
        /// </summary>
        private void bw_EnrollFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_EnrollFingerprint;
            _bw.RunWorkerCompleted -= bw_EnrollFingerprintCompleted;
            if (EnrollFingerprintCompleted != null)
            {
                EnrollFingerprintEventArgs args =
                    new EnrollFingerprintEventArgs(e.Error,
                                                   e.Cancelled,
                                                   e.UserState,
                                                   (e.Cancelled) ? null : (SensorRecord)e.Result);

                EnrollFingerprintCompleted(sender, args);
            }
        }
        /// <summary>
        /// Completion handler for the Sensor-based enrollment. It detaches that path's DoWork and
        /// completion handlers from _bw and raises the same EnrollFingerprintCompleted event, with
        /// a null record when cancelled.
        /// </summary>
        private void BwOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_EnrollFingerPrintStShineZk;
            _bw.RunWorkerCompleted -= BwOnRunWorkerCompleted;
            if (EnrollFingerprintCompleted != null)
            {
                EnrollFingerprintEventArgs args =
                    new EnrollFingerprintEventArgs(e.Error,
                                                   e.Cancelled,
                                                   e.UserState,
                                                   (e.Cancelled) ? null : (SensorRecord)e.Result);

                EnrollFingerprintCompleted(sender, args);
            }
        }

        /// <summary>
        /// Relays a progress percentage through EnrollFingerprintChangedProgress, carried in the
        /// Size of a new SensorRecord. The args always hold a freshly made, non-null Exception and
        /// Cancelled set to false, so in progress events the error field does not signal a failure.
        /// </summary>
        private void BwOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (EnrollFingerprintChangedProgress != null)
            {
                var exp = new Exception();
                var sr = new SensorRecord {Size = e.ProgressPercentage};
                var args = new EnrollFingerprintEventArgs(exp, false, e.UserState,sr);
                EnrollFingerprintChangedProgress(sender, args);
            }
        }
        
        /// <summary>
        /// DoWork handler that checks a finger against one employee. e.Argument must be a boxed
        /// long, and the request is W plus the ID bytes. After one Success byte acknowledges it,
        /// the device is polled up to 20 times, 2 seconds apart, for a 1-byte packet whose value
        /// becomes the ScanState result. A timeout or any failure leaves ScanState.Unsupported.
        /// Cancellation is checked after each pause.
        /// </summary>
        private void bw_VerifyFingerprint(object sender, DoWorkEventArgs e)
        {
            e.Result = ScanState.Unsupported;

            try
            {
                BackgroundWorker bw = sender as BackgroundWorker;
                byte[] empArr = Hdlc.Int64ToBytes((long)e.Argument);
                byte[] dataToSend = new byte[1 + HdlcPacket.Int40ByteLength];
                dataToSend[0] = (byte)'W';
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length != 1 || Hdlc.GetResultType(recievedData) != HdlcResults.Success)
                    throw new InvalidRecordException(string.Empty);
                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "VerifyFingerprint Try=" + i);
                    Thread.Sleep(2000);

                    if (bw != null && bw.CancellationPending)
                        throw new OperationCanceledException();

                    byte[] recData;
                    HdlcPacket data = ce.GetHdlcPacket(out recData);
                    recData = (data != null) ? data.GetData() : null;
                    if (recData != null && recData.Length == 1)
                    {
                        e.Result = (ScanState)Hdlc.BytesToInt16(recData, 0, 1);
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
                e.Result = ScanState.Unsupported;
            }
        }

        /// <summary>
        /// Detaches the verify handlers from _bw and raises VerifyFingerprintCompleted. When the
        /// run was cancelled, it reports Unsupported instead of reading e.Result.
        /// </summary>
        private void bw_VerifyFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_VerifyFingerprint;
            _bw.RunWorkerCompleted -= bw_VerifyFingerprintCompleted;
            if (VerifyFingerprintCompleted != null)
            {
                VerifyFingerprintEventArgs args =
                    new VerifyFingerprintEventArgs(e.Error,
                                                   e.Cancelled,
                                                   e.UserState,
                                                   (e.Cancelled) ? ScanState.Unsupported : (ScanState)e.Result);

                VerifyFingerprintCompleted(sender, args);
            }
        }

        /// <summary>
        /// DoWork handler that identifies whoever presents a finger. The request is the single byte
        /// X, acknowledged by a Success byte. The answer is a 6-byte packet: a 5-byte employee ID
        /// followed by a scan state byte. The device is polled for it up to 20 times, 2 seconds
        /// apart; without it the result stays an Unsupported record with ID 0.
        /// </summary>
        private void bw_IdentifyFingerprint(object sender, DoWorkEventArgs e)
        {
            SensorRecord sr = new SensorRecord { ScanState = ScanState.Unsupported, ID = 0 };
            e.Result = sr;

            try
            {
                BackgroundWorker bw = sender as BackgroundWorker;
                byte[] dataToSend = new[] { (byte)'X' };

                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length != 1 || Hdlc.GetResultType(recievedData) != HdlcResults.Success)
                    throw new InvalidRecordException(string.Empty);

                for (int i = 0; i < 20; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "IdentifyFingerprint Try=" + i);
                    Thread.Sleep(2000);

                    if (bw != null && bw.CancellationPending)
                        throw new OperationCanceledException();

                    byte[] recData;
                    HdlcPacket data = ce.GetHdlcPacket(out recData);
                    recData = (data != null) ? data.GetData() : null;
                    if (recData != null && recData.Length == 6)
                    {
                        sr.ID = Hdlc.BytesToInt64(recData, 0, 5);
                        sr.ScanState = (ScanState)Hdlc.BytesToInt16(recData, 5, 1);
                        e.Result = sr;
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
                e.Result = sr;
            }
        }

        /// <summary>
        /// Detaches the identify handlers from _bw and raises IdentifyFingerprintCompleted, passing
        /// a null record when cancelled.
        /// </summary>
        private void bw_IdentifyFingerprintCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _bw.DoWork -= bw_IdentifyFingerprint;
            _bw.RunWorkerCompleted -= bw_IdentifyFingerprintCompleted;
            if (IdentifyFingerprintCompleted != null)
            {
                IdentifyFingerprintEventArgs args =
                    new IdentifyFingerprintEventArgs(e.Error,
                                                     e.Cancelled,
                                                     e.UserState,
                                                     (e.Cancelled) ? null : (SensorRecord)e.Result);

                IdentifyFingerprintCompleted(sender, args);
            }
        }

        /// <summary>
        /// Reads one image sent as pairs of 256-byte HDLC packets, joined into 512-byte blocks.
        /// Each block holds a packet number in bytes 0-1 and a payload length in bytes 2-3, each
        /// stored into a ByteArray as low then high byte, followed by the payload from offset 4.
        /// Returns true or false when the device answers with a single status byte, and null
        /// otherwise. In the null case, errorInRead separates a finished image (false) from a bad
        /// packet (true).
        /// </summary>
        private bool? GetHdlcImage(ref MemoryStream picdata, out bool errorInRead)
        {
            bool contPost = true;
            errorInRead = false;

            byte[] tempByte = new byte[512];
            bool concatPrevoiusData = false;
            ByteArray packNo = new ByteArray(0, 0, 0);
            ByteArray packLength = new ByteArray(0, 0, 0);

            picdata.Flush();
            // The stream is emptied first, so a retry from GetUserPicture does not append to an
            // earlier partial image.
            picdata.SetLength(0);
            while (contPost)
            {
                byte[] recievedData;
                HdlcPacket data = ce.GetHdlcPacket(out recievedData);
                recievedData = (data != null) ? data.GetData() : null; 
                if (recievedData != null && recievedData.Length == 256)
                {
                    // The first 256-byte packet of a pair is only stored. Nothing is parsed or
                    // written until the second half arrives.
                    if (!concatPrevoiusData)
                    {
                        Array.Copy(recievedData, 0, tempByte, 0, 256);
                        concatPrevoiusData = true;
                        continue;
                    }

                    Array.Copy(recievedData, 0, tempByte, 256, 256);
                    concatPrevoiusData = false;

                    packNo.LowByte = tempByte[0];
                    packNo.HighByte = tempByte[1];
                    packLength.LowByte = tempByte[2];
                    packLength.HighByte = tempByte[3];
                    bool crcOk = IsValidImagePacket(tempByte, packLength.Int16Value);
                    // The payload is written even when the CRC check fails; the failure is only
                    // flagged and logged, and the read then stops. A length above 508 makes Write
                    // throw ArgumentException, because the block holds only 508 payload bytes.
                    picdata.Write(tempByte, 4, packLength.Int16Value);
                    if (!crcOk)
                    {
                        errorInRead = true;
                        Logger.Log(TraceEventType.Error, "Getting Image Packet Error =" + packNo.Int16Value + Environment.NewLine + "Data=" + Encoding.GetEncoding(1252).GetString(tempByte));
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Getting Image Packet OK =" + packNo.Int16Value);
                    }
                }
                else
                {
                    // A single-byte packet is a status reply. It ends the read at once, returns
                    // whether it equals Success, and leaves errorInRead false.
                    if (recievedData != null && recievedData.Length == 1)
                        return Hdlc.GetResultType(recievedData) == HdlcResults.Success;
                    errorInRead = true;
                    if (recievedData == null)
                        Logger.Log(TraceEventType.Error, "Getting Image Packet Error : data is null");
                    else
                        Logger.Log(TraceEventType.Error, "Getting Image Packet Error Packet Len=" + recievedData.Length + Environment.NewLine + "Data=" + recievedData);

                }
                // A bad packet causes a 5-second pause and a cleared input buffer before the
                // method returns null with errorInRead true, so stale packets of this image are
                // dropped before any resend.
                if (errorInRead)
                {
                    Thread.Sleep(5000);
                    ce.ClearInputBuffer(true);
                    break;
                }
                // A block whose payload length reaches MaxImagePacketSize means more blocks
                // follow. A shorter block is the last, and the loop ends with errorInRead false.
                if (packLength.Int16Value >= MaxImagePacketSize)
                    continue;
                contPost = false;
            }

            return null;
        }

        /// <summary>
        /// Reads every employee ID stored on the device with the @ command. The first reply packet
        /// begins with a 4-byte total count. Each packet then carries up to 50 IDs of 5 bytes, and
        /// the count drops per packet until it reaches zero; for 120 users that is packets of 50,
        /// 50 and 20. Throws HardwareException without the HDLC protocol. After all ce.RetryCount
        /// tries fail, it returns whatever the last try collected, possibly an empty list.
        /// </summary>
        public List<long> GetUserList()
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            // The model is fetched only while _deviceModel is not yet set, then kept for later
            // calls. The 4-byte reply handling below depends on it.
            if (_deviceModel == string.Empty)
                _deviceModel = GetModel();

            int allecount = 0;
            List<long> employeeIdLst = new List<long>();
            bool first = true;
            bool isDataCorrect = true;
            if (!ce.Connected)
                ce.Connect();
            ce.ClearInputBuffer(false);

            for (int retryCount = 0; retryCount < ce.RetryCount; retryCount++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock GetUserList Try=" + retryCount);
                bool flagit = true;
                // Each try starts over from the first packet, so IDs from a failed try are
                // discarded.
                employeeIdLst.Clear();
                first = true;
                isDataCorrect = true;
                byte[] dataToSend = new byte[] { (byte)'@' };
                if (!ce.SendCommand(dataToSend))
                    continue;
                while (flagit)
                {
                    byte[] recData;
                    HdlcPacket data = ce.GetHdlcPacket(out recData);
                    recData = (data != null) ? data.GetData() : null;
                    if (recData != null && recData.Length > 4)
                    {
                        int ofset;
                        if (first)
                        {
                            allecount = Hdlc.BytesToInt32(recData, 0, 4);
                            ofset = 4;
                            first = false;
                        }
                        else
                            ofset = 0;

                        // A packet is accepted only if it has at least count * 5 bytes. Otherwise
                        // the whole try is abandoned below.
                        int count = allecount < 50 ? allecount : 50;
                        if (recData.Length < count * 5)
                            isDataCorrect = false;

                        if (isDataCorrect)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                long temp = Hdlc.BytesToInt64(recData, ofset + (i * 5), 5);
                                employeeIdLst.Add(temp);
                            }

                            allecount -= count;
                            if (allecount == 0)
                                flagit = false;
                        }
                    }
                    else
                        if (recData != null && recData.Length == 4 && this._deviceModel.ToUpper().Contains("ST_SHINE"))
                        {
                            allecount = Hdlc.BytesToInt32(recData, 0, 4);
                            flagit = false;
                        }
                        else
                            isDataCorrect = false;

                    // Bad data causes a 5-second pause and a cleared input buffer before the next
                    // try resends @.
                    if (!isDataCorrect)
                    {
                        Thread.Sleep(5000);
                        ce.ClearInputBuffer(true);
                        break;
                    }

                }
                if (isDataCorrect)
                    break;
            }
            return employeeIdLst;
        }
        
        /// <summary>
        /// Fetches one employee with the A command. A one-byte reply is a status: the method
        /// returns whether it is Success and leaves employeeRecord as a new, unfilled record. A
        /// full reply is exactly 134 bytes. Any other length, a null or empty reply, or an
        /// exception gives false with employeeRecord set to null. The HardwareException for a
        /// non-HDLC device is thrown before the try, so it reaches the caller.
        /// </summary>
        public bool GetUserInfo(long employeeId, out EmployeeRecord employeeRecord)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);

            employeeRecord = new EmployeeRecord();
            byte[] empArr = Hdlc.Int64ToBytes(employeeId);
            byte[] dataToSend = new byte[1 + HdlcPacket.Int40ByteLength];
            try
            {
                dataToSend[0] = (byte)'A';
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length == 1)
                    return Hdlc.GetResultType(recievedData) == HdlcResults.Success;
                if (recievedData.Length != 134)
                    throw new InvalidRecordException(recievedData.ToString());

                // Layout: bytes 0-4 ID; 5-14 card, empty when byte 5 is zero; 15-54 first name and
                // 55-114 last name, UTF-8 cut at the first NUL; 115-118 section; 119 fingerprint
                // count; 120-122 the GetIoImage, Manager and IsIoAllowed flags; 123-126 sensor
                // user ID; 127-128 finger mask; 129-132 password; 133 relay flag.
                employeeRecord.EmployeeId = Hdlc.BytesToInt64(recievedData, 0, 5);
                if (recievedData[5] == 0)
                    employeeRecord.CardId = "";
                else
                    employeeRecord.CardId = Encoding.ASCII.GetString(recievedData, 5, 10);
                employeeRecord.FirstName = Encoding.UTF8.GetString(recievedData, 15, 40);
                var findex = employeeRecord.FirstName.IndexOf('\0');
                employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, findex < 0 ? employeeRecord.FirstName.Length : findex);
                employeeRecord.LastName = Encoding.UTF8.GetString(recievedData, 55, 60);
                findex = employeeRecord.LastName.IndexOf('\0');
                employeeRecord.LastName = employeeRecord.LastName.Substring(0, findex < 0 ? employeeRecord.LastName.Length : findex);
                employeeRecord.SectionId = Hdlc.BytesToInt32(recievedData, 115, 4);

                employeeRecord.FingerprintCount = recievedData[119];
                employeeRecord.GetIoImage = recievedData[120] != 0;
                employeeRecord.Manager = recievedData[121] != 0;
                employeeRecord.IsIoAllowed = recievedData[122] != 0;
                employeeRecord.SensorUserId = Hdlc.BytesToInt32(recievedData, 123, 4);
                var temp = Hdlc.BytesToInt16(recievedData, 127, 2);
                // BitVector32.CreateMask starts at mask 1, and each further call doubles it, so
                // finger i reads bit i. A mask value of 5 marks fingers 0 and 2.
                var bv32 = new BitVector32(temp);
                var section = BitVector32.CreateMask(); //First Section
                for (int i = 0; i < 10; i++)
                {
                    employeeRecord.Fingerprints[i] = bv32[section];
                    section = BitVector32.CreateMask(section);
                }

                var pass = Hdlc.BytesToInt32(recievedData, 129, 4);
                // A negative stored password yields an empty string; any other value becomes its
                // decimal digits.
                employeeRecord.ManagerPassword = pass < 0 ? string.Empty : pass.ToString();
                employeeRecord.IsRelayAllowed = recievedData[133] != 0;
                return true;
            }
            catch (Exception)
            {
                employeeRecord = null;
                return false;
            }
        }
        /// <summary>
        /// Downloads full records for all users with the i command, only on a model named ST-VISION
        /// (compared after uppercasing); other models return false. Records use the same 134-byte
        /// layout as GetUserInfo, at most 4 per packet, after a 4-byte count in the first packet.
        /// The caller's list is replaced at entry and is not cleared between tries, so records kept
        /// from a failed try remain. Returns true only when a try counts down to zero.
        /// </summary>
        public bool GetAllUsersInfo(ref List<EmployeeRecord> employeeRecordList,long lastRecivedUserPersonalNumber)
        {
            const int chunk = 4;
            employeeRecordList = new List<EmployeeRecord>();
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            if (_deviceModel == string.Empty)
                _deviceModel = GetModel();
            if (_deviceModel.ToUpper() != "ST-VISION")
                return false;

            int allecount = 0;
            bool first = true;
            bool isDataCorrect = false;
            const int oneRecord = 134;
            if (!ce.Connected)
                ce.Connect();
            ce.ClearInputBuffer(false);

            for (int retryCount = 0; retryCount < ce.RetryCount; retryCount++)
            {
                Logger.Log(TraceEventType.Verbose, "Getting Clock GetAllUsersInfo Try=" + retryCount);
                bool flagit = true;
                
                byte[] lastIdArr = Hdlc.Int64ToBytes(lastRecivedUserPersonalNumber);
                byte[] cmd = new byte[1 + HdlcPacket.Int40ByteLength];
                cmd[0] = (byte)'i';
                Array.Copy(lastIdArr, 0, cmd, 1, HdlcPacket.Int40ByteLength);
                if (ce.SendCommand(cmd))
                {
                    // Each try asks again from the last user received, and its reply starts with a count.
                    first = true;
                    isDataCorrect = true;
                    try
                    {
                        while (flagit)
                        {
                            byte[] recData;
                            HdlcPacket data = ce.GetHdlcPacket(out recData);
                            recData = (data != null) ? data.GetData() : null;
                            if (recData != null && recData.Length > 4)
                            {
                                int ofset;
                                if (first)
                                {
                                    allecount = Hdlc.BytesToInt32(recData, 0, 4);
                                    ofset = 4;
                                    first = false;
                                }
                                else
                                    ofset = 0;

                                // Each packet must hold count * 134 bytes, where count is the
                                // remaining total capped at 4. A shorter packet abandons the try.
                                int count = allecount < chunk ? allecount : chunk;
                                if (recData.Length < count * oneRecord)
                                    isDataCorrect = false;

                                if (isDataCorrect)
                                {
                                    for (int i = 0; i < count; i++)
                                    {
                                        long employeeId = Hdlc.BytesToInt64(recData, ofset + (i * oneRecord), 5);
                                        string cardId;
                                        if (recData[ofset + (i * oneRecord) + 5] == 0)
                                            cardId = "";
                                        else
                                            cardId = Encoding.ASCII.GetString(recData, ofset + (i * oneRecord) + 5, 10);
                                        string firstName = Encoding.UTF8.GetString(recData, ofset + (i * oneRecord) + 15, 40);
                                        var findex = firstName.IndexOf('\0');
                                        firstName = firstName.Substring(0, findex < 0 ? firstName.Length : findex);
                                        string lastName = Encoding.UTF8.GetString(recData, ofset + (i * oneRecord) + 15 + 40, 60);
                                        findex = lastName.IndexOf('\0');
                                        lastName = lastName.Substring(0, findex < 0 ? lastName.Length : findex);
                                        int sectionId = Hdlc.BytesToInt32(recData, ofset + (i * oneRecord) + 15 + 100, 4);

                                        int fingerPrintCount = recData[ofset + (i * oneRecord) + 15 + 100 + 4];
                                        var getIoImage = recData[ofset + (i * oneRecord) + 15 + 100 + 4 + 1] != 0;
                                        var manager = recData[ofset + (i * oneRecord) + 15 + 100 + 4 + 2] != 0;
                                        var isIoAllowed = recData[ofset + (i * oneRecord) + 15 + 100 + 4 + 3] != 0;
                                        var sensorUserId = Hdlc.BytesToInt32(recData, ofset + (i * oneRecord) + 15 + 100 + 4 + 4, 4);
                                        var temp = Hdlc.BytesToInt16(recData, ofset + (i * oneRecord) + 15 + 100 + 4 + 8, 2);
                                        var bitverctor32 = new BitVector32(temp);
                                        var section = BitVector32.CreateMask(); //First Section
                                        var employeeRecord = new EmployeeRecord();
                                        for (int k = 0; k < 10; k++)
                                        {
                                            employeeRecord.Fingerprints[k] = bitverctor32[section];
                                            section = BitVector32.CreateMask(section);
                                        }

                                        var pass = Hdlc.BytesToInt32(recData, ofset + (i * oneRecord) + 15 + 100 + 4 + 10, 4);
                                        var managerPassword = pass < 0 ? string.Empty : pass.ToString();
                                        var isRelayAllowed = recData[ofset + (i * oneRecord) + 15 + 100 + 4 + 14] != 0;

                                        employeeRecord.EmployeeId = employeeId;
                                        employeeRecord.CardId = cardId;
                                        employeeRecord.FirstName = firstName;
                                        employeeRecord.LastName = lastName;
                                        employeeRecord.SectionId = sectionId;
                                        employeeRecord.FingerprintCount = (byte)fingerPrintCount;
                                        employeeRecord.GetIoImage = getIoImage;
                                        employeeRecord.Manager = manager;
                                        employeeRecord.IsIoAllowed = isIoAllowed;
                                        employeeRecord.SensorUserId = sensorUserId;
                                        employeeRecord.ManagerPassword = managerPassword;
                                        employeeRecord.IsRelayAllowed = isRelayAllowed;
                                        employeeRecordList.Add(employeeRecord);
                                        // The start point moves forward with each record, so after
                                        // a failure mid-packet the next try is sent with the last
                                        // record kept.
                                        lastRecivedUserPersonalNumber = employeeId;
                                        allecount -= 1;
                                    }

                                    if (allecount == 0)
                                        flagit = false;
                                }
                            }
                            else
                                isDataCorrect = false;

                            // Unlike GetUserList, bad data here pauses only 2 seconds and does not
                            // clear the input buffer before the next try.
                            if (!isDataCorrect)
                            {
                                Thread.Sleep(2000);
                                
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        isDataCorrect = false;
                        Thread.Sleep(2000);
                    }

                    if (isDataCorrect)
                        break;
                }
            }
            // If every send fails, isDataCorrect keeps its initial false and the method returns
            // false.
            return isDataCorrect;
        }

        /// <summary>
        /// Fetches an employee's picture with the B command, retrying up to ce.RetryCount times. A
        /// status reply from GetHdlcImage is returned directly. A read with no error ends the loop
        /// with success, and a read error leads to a resend. error starts true, so the result is
        /// false when every send fails. Exceptions also give false, and picdata then holds whatever
        /// that try had written.
        /// </summary>
        public bool GetUserPicture(long employeeId, out MemoryStream picdata)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] dataToSend = new byte[1 + HdlcPacket.Int40ByteLength];
            byte[] empArr = Hdlc.Int64ToBytes(employeeId);
            bool error = true;
            picdata = new MemoryStream();
            try
            {
                dataToSend[0] = (byte)'B';
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                for (int i = 0; i < ce.RetryCount; i++)
                {
                    Logger.Log(TraceEventType.Verbose, "Getting Clock User Picture Try=" + i);
                    if (!ce.SendCommand(dataToSend))
                        continue;
                    bool? result = GetHdlcImage(ref picdata, out error);
                    if (result != null)
                        return (bool)result;
                    if(!error)
                        break;
                }
                Logger.Log(TraceEventType.Verbose, error ? "Getting Clock User Picture Completed With Error" : "Getting Clock User Picture Completed Successfully");
                return !error;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Creates or updates a user with a 125-byte C request. Layout: byte 0 is C; the ID starts
        /// at byte 1; 6-15 card; first name from 16; last name from 56; 116 fingerprint count;
        /// 117-120 section; 122-124 the GetIoImage, Manager and IsIoAllowed flags as 1 or 0. Bytes
        /// not written stay zero. The reply must be one byte and is returned as its HdlcResults
        /// value. Any other reply or exception, including a null first or last name, yields
        /// HdlcResults.Error.
        /// </summary>
        public HdlcResults AddUpdateUser(EmployeeRecord emRecord)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            try
            {
                byte[] dataToSend = new byte[125];
                Array.Clear(dataToSend, 0, dataToSend.Length);
                dataToSend[0] = (byte)'C';
                byte[] empArr = Hdlc.Int64ToBytes(emRecord.EmployeeId);
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                if (emRecord.CardId != null && emRecord.CardId.Length > 0)
                {
                    // The card is zero-padded to 10 characters, and the padded value is written
                    // back into emRecord. Only its first 10 characters are sent, each char cast to
                    // one byte.
                    emRecord.CardId = emRecord.CardId.PadLeft(10, '0');

                    for (int i = 0; i < 10; i++)
                        dataToSend[6 + i] = (byte)emRecord.CardId[i];
                }
                else
                    dataToSend[6] = 0;
                byte[] textArr = Encoding.UTF8.GetBytes(emRecord.FirstName);
                // A first name over 20 UTF-8 bytes is cut to 19, and one of 20 or fewer is copied
                // whole. A last name over 30 bytes is cut to 29. Because the array starts zeroed,
                // each copied name is followed by a zero byte.
                if (textArr.Length > 20)
                    Array.Copy(textArr, 0, dataToSend, 16, 19); //null
                else
                    Array.Copy(textArr, 0, dataToSend, 16, textArr.Length);

                textArr = Encoding.UTF8.GetBytes(emRecord.LastName);
                if (textArr.Length > 30)
                    Array.Copy(textArr, 0, dataToSend, 56, 29); //null
                else
                    Array.Copy(textArr, 0, dataToSend, 56, textArr.Length);


                // Only byte 0 of Hdlc.Int32ToBytes(FingerprintCount) is sent, while the section ID
                // takes all four bytes.
                Array.Copy(Hdlc.Int32ToBytes(emRecord.FingerprintCount), 0, dataToSend, 116, 1);
                Array.Copy(Hdlc.Int32ToBytes(emRecord.SectionId), 0, dataToSend, 117, 4);

                dataToSend[122] = emRecord.GetIoImage ? (byte)1 : (byte)0;
                dataToSend[123] = emRecord.Manager ? (byte)1 : (byte)0;
                dataToSend[124] = emRecord.IsIoAllowed ? (byte)1 : (byte)0;
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length != 1)
                    throw new InvalidRecordException(recievedData.ToString());
                return Hdlc.GetResultType(recievedData);
            }
            catch (Exception)
            {
                return HdlcResults.Error;
            }
        }
        /// <summary>
        /// Deletes one employee with the D command. Returns true only when the device answers with
        /// a single Success byte, and false for any other reply or an exception. The
        /// HardwareException for a non-HDLC device is thrown before the try.
        /// </summary>
        public bool DeleteUser(long employeeId)
        {
            if (!IsHdlcProtocol())
                throw new HardwareException(NotSupported);
            byte[] empArr = Hdlc.Int64ToBytes(employeeId);
            byte[] dataToSend = new byte[1 + HdlcPacket.Int40ByteLength];
            try
            {
                dataToSend[0] = (byte)'D';
                Array.Copy(empArr, 0, dataToSend, 1, HdlcPacket.Int40ByteLength);
                if (!ce.Connected)
                    ce.Connect();
                ce.ClearInputBuffer(false);
                byte[] recievedData = ce.SendCommandAndGetHdlcResult(dataToSend);
                if (recievedData == null || recievedData.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (recievedData.Length != 1)
                    throw new InvalidRecordException(recievedData.ToString());
                return Hdlc.GetResultType(recievedData) == HdlcResults.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
