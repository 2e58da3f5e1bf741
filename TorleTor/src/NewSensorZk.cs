/*
 * Talks to a sensor module over the inherited connection ce by sending hex command strings and
 * parsing each fixed-size status reply into a ZkSensorRecord. Public methods turn that record into
 * a SensorRecord or a plain value. Settings go through ReadParameter and WriteParameter with a
 * numeric parameter id, and SaveParameter also sends the save command. User lists, images and
 * templates come through the extended helpers, which read an opening status and then a header
 * giving packet count and size. They fetch the packets one by one, strip four trailing bytes from
 * each and acknowledge with a code string, and they repeat the whole exchange on failure up to a
 * retry count. Waits for user input swap in a longer ce.ReadTimeout and put it back afterwards,
 * and LoadVersion fills _firmwareVer, which decides how a cancel ends the string-opcode transfer.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using TorleTor.Enum;
using TorleTor.Extensions;

#endregion

namespace TorleTor
{
    /// <summary>
    /// Builds on the inherited connection ce, RetryCount, _operationCanceled and the Format and
    /// FormatFlag helpers, and overrides FormatID with its own byte-reordering form.
    /// </summary>
    public class NewSensorZk : NewSensor
    {
        #region Constant

        /// <summary>
        /// Length of the fixed status replies read by count, as in EnrollByImage and between
        /// template blocks in GetTemplates; 13 plus TemplateSize 1664 gives the 1677-byte replies
        /// of the template-only transfer.
        /// </summary>
        private const int SensorPacketSize = 13;

        /// <summary>
        /// Despite the name, no timeout reads this value: it is the byte 10 that ends data blocks
        /// (checked in GetUserIDs and GetTemplates, appended in ConvertToImageData and
        /// EnrollByTemplate) and the ten-read bound in GetTemplates.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;

        /// <summary>
        /// Default maxPacketSize handed to the extended transfers; the byte-opcode variants replace
        /// it with 2048 before building their commands.
        /// </summary>
        private const int ExCommandPacketSize = 512;

        public const int TemplateSize = 1664;

        #endregion

        #region Public Event

        public override event ProgressChangedEventHandler ProgressChanged;

        #endregion

        #region Private Members

        private SensorEnrollModeZk _enrollMode;

        /// <summary>
        /// Seconds the sensor waits for user input, turned into milliseconds by
        /// GetUserInputTimeout; it starts at 30 although SetUserInputTimeout accepts only 1 to 20.
        /// </summary>
        private int _userInputTimeout = 30;

        private bool _useExtendedMode;

        /// <summary>
        /// True only while one of the two user-input wait helpers runs; their finally blocks clear
        /// it whether the call returns or throws.
        /// </summary>
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;

        /// <summary>
        /// Firmware version as "major.minor", built from two reply characters in LoadVersion; null
        /// until that runs, and compared in ordinal order by the string-opcode extended transfer.
        /// </summary>
        private string _firmwareVer;

        #endregion

        #region Constructor

        /// <summary>
        /// The connection is created by the factory and linked back to this sensor through Owner
        /// before SetProtocol is called; the enroll mode starts as UnKnown.
        /// </summary>
        public NewSensorZk(NewConnection connection, ProtocolType protocolType)
        {
            ce = NewConnectionFactory.CreateConnection(connection);
            ce.Owner = this;
            SetProtocol(protocolType, 1);
            _enrollMode = SensorEnrollModeZk.UnKnown;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sends a command whose reply needs user action, with ce.ReadTimeout raised to
        /// GetUserInputTimeout() for the call and restored on every path. The count passed to
        /// GetResult is the raised timeout divided by 500: a 30 s user timeout and a 1000 ms read
        /// timeout give 31000 / 500 = 62. On a cancel it sends a fixed follow-up command before
        /// rethrowing.
        /// </summary>
        private byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength)
        {
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                // Saved before the swap; GetUserInputTimeout reads the current ReadTimeout, so the
                // raised value is built from the normal timeout and not from an earlier raised
                // one.
                var oldReadTimeout = ce.ReadTimeout;
                ce.ReadTimeout = GetUserInputTimeout();
                byte[] result;
                try
                {
                    ce.SendCommand(command, true, true, true);
                    ce.GetResult(out result, true, ce.ReadTimeout / 500);
                    ce.ReadTimeout = oldReadTimeout;
                }
                catch (Exception exception)
                {
                    // Restored first, so the follow-up command sent on a cancel runs under the
                    // normal timeout rather than the long user-input one.
                    ce.ReadTimeout = oldReadTimeout;
                    var oex = exception;
                    if (oex is OperationCanceledException)
                    {
                        var tempZkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult("78000000000000000000", true));
                        // When the follow-up reply reports Canceled, one more reply is read and
                        // parsed before rethrowing, so that reply is consumed and not left for a
                        // later read; any other status rethrows at once.
                        if (tempZkSensorRecord.ScanStateZk == ScanStateZk.Canceled)
                        {
                            byte[] finalResultCancel;
                            var tempZkSensorRecordFinalResult = ZkSensorRecord.Parse(ce.GetResult(out finalResultCancel, true));
                            throw;
                        }
                    }
                    throw;
                }
                return result;
            }
            finally
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }

        /// <summary>
        /// Same timeout swap as the helper above, but for a command that was already sent; it reads
        /// exactly resultLength bytes. On a cancel it sends a different fixed command and, if that
        /// reports Canceled, consumes one SensorPacketSize reply before rethrowing.
        /// </summary>
        private byte[] GetResultWithUserInputTimeout(int resultLength)
        {
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                var oldReadTimeout = ce.ReadTimeout;
                ce.ReadTimeout = GetUserInputTimeout();
                byte[] result;
                try
                {
                    ce.GetResult(out result, resultLength);
                    ce.ReadTimeout = oldReadTimeout;
                }
                catch (Exception exception)
                {
                    ce.ReadTimeout = oldReadTimeout;
                    var oex = exception;
                    if (oex is OperationCanceledException)
                    {
                        var tempZkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult("60000000000000000000", true));
                        if (tempZkSensorRecord.ScanStateZk == ScanStateZk.Canceled)
                        {
                            var tempZkSensorRecordFinalResult = ZkSensorRecord.Parse(ce.GetResult(SensorPacketSize));
                            throw;
                        }
                    }
                    throw;
                }
                return result;
            }
            finally
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = false;
            }
        }

        /// <summary>
        /// Extended transfer for a string opcode. It sends the opening command and sizes the result
        /// from its reply, then reads a ZkSensorRecordEx header. Each packet is then received, its
        /// body sum is checked against the trailing four bytes, and it is acknowledged with "82" or
        /// "83" before being stored. Cancels are rethrown at once; other failures repeat the whole
        /// exchange until retryCount attempts have failed.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(string command, int maxPacketSize, int flag, ProgressBar progressBar,
                                                       bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // A retryCount of 0 means the inherited RetryCount is used; any other value, including
            // 1 for a single attempt, is used as given.
            if (retryCount == 0)
                retryCount = RetryCount;
            // Opening command: the caller's prefix, the formatted packet size and the formatted
            // flag.
            var newCommand = command + Format(maxPacketSize) + FormatFlag(flag);
            var counter = 0;
            var FirstIteration = true;
            // Cleared so that a cancel left over from an earlier transfer does not end this one;
            // it can be set again while Application.DoEvents runs inside the packet loop.
            _operationCanceled = false;
            ExModePacketSize = 0;
            // Each pass is one full attempt from the opening command; counter counts failed
            // attempts across both the inner and the outer catch.
            while (true)
            {
                try
                {
                    var zkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true, 20));
                    if (zkSensorRecord.ScanStateZk == ScanStateZk.Success)
                    {
                        // A successful opening reply with Size 0 means there is nothing to fetch,
                        // and null is returned rather than an empty array.
                        if (zkSensorRecord.Size == 0)
                            return null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        byte[] result;
                        if (CalculateDataSizeInExMode)
                        {
                            // In ex mode Size packs two values: the low 16 bits are the packet
                            // size and the rest is the packet count. For example, 0x00030200 gives
                            // 0x200 = 512 bytes times 3 = a 1536-byte buffer; otherwise Size is
                            // the buffer length itself.
                            ExModePacketSize = (int) zkSensorRecord.Size & 0x0000FFFF;
                            result = new byte[(zkSensorRecord.Size >> 16) * ExModePacketSize];
                        }
                        else
                            result = new byte[zkSensorRecord.Size];
                        var receivedCount = 0;
                        var i = 0;
                        var receivedPacket = new byte[0];
                        try
                        {
                            byte[] resultArray;
                            // The header's NumberOfDataPackets sets the loop count and the
                            // progress maximum, and SizeOfDataBody is the body length a packet
                            // must reach before its checksum is read.
                            var tempZkSensorRecordFinalResult = ZkSensorRecordEx.Parse(ce.GetResult(out resultArray, true));
                            // Only the first attempt that gets this far sets the progress maximum;
                            // later retries leave it as it is.
                            if (FirstIteration)
                            {
                                if (progressBar != null)
                                    progressBar.Maximum = (int)tempZkSensorRecordFinalResult.NumberOfDataPackets;
                                FirstIteration = false;
                            }
                            do
                            {
                                // The two start unequal, so a packet that never reaches full
                                // length within RetryCount reads is answered with "82".
                                uint dataPacketCheckSum = 1;
                                uint calculatedDataPacketCheckSum = 2;
                                // Data arrives in pieces; each non-empty read is appended until
                                // the buffer holds the body plus the four checksum bytes.
                                for (int z = 0;z < RetryCount;z++)
                                {
                                    ce.GetResult(out resultArray, false);
                                    if (resultArray.Length != 0)
                                    {
                                        Array.Resize(ref receivedPacket, receivedPacket.Length + resultArray.Length);
                                        Array.Copy(resultArray, 0, receivedPacket,receivedPacket.Length - resultArray.Length, resultArray.Length);
                                        if (receivedPacket.Length - 4 == tempZkSensorRecordFinalResult.SizeOfDataBody)
                                        {
                                            byte[] resultChecksum;
                                            ce.GetResult(out resultChecksum);
                                            resultChecksum = new byte[4];
                                            // The checksum is the packet's last four bytes read
                                            // low byte first: bytes 10 02 00 00 give 0x0210 = 528,
                                            // which must equal the sum of the body bytes.
                                            Array.Copy(receivedPacket, receivedPacket.Length - 4, resultChecksum, 0, 4);
                                            if (resultChecksum.Length != 4)
                                                break;
                                            dataPacketCheckSum = resultChecksum[0] | (uint)(resultChecksum[1] << 8) |(uint)(resultChecksum[2] << 16) | (uint)(resultChecksum[3] << 24);
                                            calculatedDataPacketCheckSum = 0;
                                            // Plain byte sum in a uint; for example, 512 bytes of
                                            // 0xFF sum to 130560.
                                            for (int v = 0; v < tempZkSensorRecordFinalResult.SizeOfDataBody; v++)
                                                calculatedDataPacketCheckSum += receivedPacket[v];
                                            break;
                                        }
                                    }
                                }

                                // Pumps pending UI messages so the progress bar repaints and a
                                // cancel handler can set _operationCanceled before the
                                // acknowledgement is chosen.
                                Application.DoEvents();

                                string signal;
                                // "82" answers a checksum mismatch, an incomplete packet or a
                                // cancel, and "83" answers a good packet; the acknowledgement is
                                // sent in every case before any exception is thrown.
                                if (dataPacketCheckSum != calculatedDataPacketCheckSum || _operationCanceled)
                                    signal = "82";
                                else
                                    signal = "83";
                                ce.SendCommandAndGetResult(command + "00000000" + signal, true, 0, null, 1, 20);
                                // Ordinal string comparison: a firmware of "1.8" or "1.9" throws
                                // OperationCanceledException here. "1.7" or a null version, since
                                // null sorts before any string, does not throw here and goes on to
                                // the "82" branch.
                                if (_operationCanceled && (string.Compare(_firmwareVer, "1.8", StringComparison.Ordinal) >= 0))
                                    throw new OperationCanceledException();

                                // This exception passes through the inner catch and is then caught
                                // by the outer generic catch, so a bad packet restarts the whole
                                // request and counts as a failed attempt.
                                if (signal == "82")
                                    throw new InvalidRecordException(string.Empty);
                                // Only the body is stored; the four checksum bytes are left out,
                                // and receivedCount moves past the body alone.
                                Array.Copy(receivedPacket, 0, result, receivedCount, receivedPacket.Length - 4);
                                receivedCount = receivedCount + receivedPacket.Length - 4;
                                receivedPacket = new byte[0];
                                ++i;
                                if (progressBar != null)
                                    progressBar.Value = i;
                            } while (i != tempZkSensorRecordFinalResult.NumberOfDataPackets);
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            counter++;
                            // Here a failure inside the packet loop counts toward retryCount, and
                            // the request is repeated until the limit is reached.
                            if (counter >= retryCount)
                                throw new InvalidDataInRecordException("");
                            // Discards unread bytes from the failed attempt so they are not parsed
                            // as the reply to the repeated request.
                            ce.ClearInputBuffer();
                            continue;
                        }
                        return result;
                    }
                    // A non-success opening status becomes InvalidDataInRecordException and,
                    // through the outer catch, counts as a failed attempt.
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // Below retryCount the input buffer is cleared and the loop repeats; at
                    // retryCount the caller gets InvalidDataInRecordException, so a retryCount of
                    // 1 ends the call at the first failure.
                    counter++;
                    if (counter < retryCount)
                        ce.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Image transfer for a byte opcode. An opening status sizes the buffer, and a header gives
        /// the packet count (Param) and the packet size (Size). Then one request goes out per
        /// packet, and each is answered by a status reply and the data, whose last four bytes are
        /// cut before the body is appended. Cancels are rethrown; other failures repeat the whole
        /// exchange up to retryCount times.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
                                                       bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // The size argument is replaced by 2048, whose FormatID form is "00080000": 0x800
            // gives "800", which is reordered to "0008" and then padded.
            maxPacketSize = 2048;
            if (retryCount == 0)
                retryCount = RetryCount;
            // Opening command: two hex digits of the opcode (0x83 gives "83"), FormatID(0) as
            // "00000000", FormatID(2048), then FormatFlag(0).
            var newCommand = System.Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            var openingCommand = newCommand;
            var counter = 0;
            var FirstIteration = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                // newCommand is reused for the per-packet requests, so each attempt resets it to
                // the opening command.
                newCommand = openingCommand;
                try
                {
                    var zkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true,0, null, 1, 50));
                    if (zkSensorRecord.ScanStateZk == ScanStateZk.Success)
                    {
                        if (zkSensorRecord.Size == 0)
                            return null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        byte[] result;
                        if (CalculateDataSizeInExMode)
                        {
                            ExModePacketSize = (int)zkSensorRecord.Size & 0x0000FFFF;
                            result = new byte[(zkSensorRecord.Size >> 16) * ExModePacketSize];
                        }
                        else
                            result = new byte[zkSensorRecord.Size];
                        var receivedCount = 0;
                        var i = 0;
                        var receivedPacket = new byte[0];
                        try
                        {
                            byte[] resultArray;
                            // The second reply is the transfer header: Param is the packet count
                            // and Size is the packet size.
                            zkSensorRecord = ZkSensorRecord.Parse(ce.GetResult(out resultArray, true, 50));
                            if (FirstIteration)
                            {
                                if (progressBar != null)
                                    progressBar.Maximum = Convert.ToInt32(zkSensorRecord.Param);
                                FirstIteration = false;
                            }
                            int totalNumberOfPackets = System.Convert.ToInt32(zkSensorRecord.Param);
                            int sizeOfPacket = System.Convert.ToInt32(zkSensorRecord.Size);
                           
                            ce.GetResult(out resultArray, false, 50);
                            string signal = "83";
                            // Per-packet request: the opcode, then the packet count and packet
                            // index as the first four characters of FormatID (count 3 gives
                            // "0300", index 0 gives "0000"), then the eight-character packet size
                            // and "83".
                            newCommand = System.Convert.ToString(command, 16) + FormatID(totalNumberOfPackets).Substring(0, 4) + FormatID(i).Substring(0, 4) + FormatID(sizeOfPacket) + signal;
                            ce.SendCommand(newCommand, true, true, true);
                            zkSensorRecord = ZkSensorRecord.Parse(ce.GetResult(out resultArray, true, 50));
                            // From here, i is the number of requests already sent; each pass of
                            // the loop below receives the data answering the latest request.
                            i++;
                            while (true)
                            {
                                // Each packet comes as a status reply followed by the data; the
                                // status is read but not parsed.
                                ce.GetResult(out resultArray, true, 50);
                                ce.GetResult(out resultArray, false, 50);
                                if (resultArray.Length != 0)
                                {
                                    // The trailing four bytes are cut off; a read that returns
                                    // nothing leaves receivedPacket empty, and nothing is appended
                                    // for that pass.
                                    Array.Resize(ref receivedPacket, resultArray.Length-4);
                                    Array.Copy(resultArray, 0, receivedPacket, 0, resultArray.Length-4);
                                }
                                // Appending past the end of result throws ArgumentException from
                                // Array.Copy, which the generic catch below counts as a failed
                                // attempt.
                                Array.Copy(receivedPacket, 0, result, receivedCount, receivedPacket.Length);
                                receivedCount = receivedCount + receivedPacket.Length;
                                receivedPacket = new byte[0];
                                if (progressBar != null)
                                    progressBar.Value = i;
                                // Stops once the data for request number totalNumberOfPackets is
                                // stored, so a header with Param 1 gives one request and one pass.
                                if (i == totalNumberOfPackets)
                                    break;
                                i++;
                                newCommand = System.Convert.ToString(command, 16) + FormatID(totalNumberOfPackets).Substring(0, 4) + FormatID(i).Substring(0, 4) + FormatID(sizeOfPacket) + signal;
                                ce.SendCommand(newCommand, true, true, true);
                            
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            counter++;
                            if (counter >= retryCount)
                                throw new InvalidDataInRecordException("");
                            ce.ClearInputBuffer();
                            continue;
                        }
                        return result;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    counter++;
                    if (counter < retryCount)
                        ce.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Byte-opcode transfer used for the user list. It has the same opening command and header
        /// as the image transfer, but the buffer is sized from the header reply rather than the
        /// opening one. Each packet is acknowledged after it is stored, and the acknowledgement
        /// carries the index of that packet.
        /// </summary>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar,
                                                      bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0)
                retryCount = RetryCount;
            // Opening command: opcode digits, FormatID(0), FormatID(2048) and FormatFlag(0); for
            // 0x86 that is "86" + "00000000" + "00080000" + the flag.
            var newCommand = System.Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            var openingCommand = newCommand;
            var counter = 0;
            var FirstIteration = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                newCommand = openingCommand;
                try
                {
                    var zkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true, 0, null, 1, 50));
                    if (zkSensorRecord.ScanStateZk == ScanStateZk.Success)
                    {
                        if (zkSensorRecord.Size == 0)
                            return null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var result = new byte[0];
                        var receivedCount = 0;
                        var i = 0;
                        var receivedPacket = new byte[0];
                        try
                        {
                            byte[] resultArray;
                            zkSensorRecord = ZkSensorRecord.Parse(ce.GetResult(out resultArray, true, 50));
                            if (FirstIteration)
                            {
                                if (progressBar != null)
                                    progressBar.Maximum = Convert.ToInt32(zkSensorRecord.Param);
                                FirstIteration = false;
                            }
                            int totalNumberOfPackets = Convert.ToInt32(zkSensorRecord.Param);
                            int sizeOfPacket = Convert.ToInt32(zkSensorRecord.Size);
                            // In ex mode the header Size packs the packet size in its low 16 bits
                            // and the count above them: 0x00040100 gives 256 bytes times 4 = 1024.
                            // Otherwise the header Size itself is the buffer length.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)zkSensorRecord.Size & 0x0000FFFF;
                                result = new byte[(zkSensorRecord.Size >> 16) * ExModePacketSize];
                            }
                            else
                                result = new byte[zkSensorRecord.Size];
                            string signal = "83";
                            // i is incremented before the check, so packets 1 to
                            // totalNumberOfPackets are read; a count of 0 reads nothing and
                            // returns the zero-filled buffer.
                            while (true)
                            {
                                i++;
                                if (i > totalNumberOfPackets)
                                    break;
                                ce.GetResult(out resultArray, false, 50);
                                if (resultArray.Length != 0)
                                {
                                    Array.Resize(ref receivedPacket, resultArray.Length - 4);
                                    Array.Copy(resultArray, 0, receivedPacket, 0, resultArray.Length - 4);
                                }
                                if (signal == "82")
                                    throw new InvalidRecordException(string.Empty);
                                Array.Copy(receivedPacket, 0, result, receivedCount, receivedPacket.Length);
                                receivedCount = receivedCount + receivedPacket.Length;
                                receivedPacket = new byte[0];
                                if (progressBar != null)
                                    progressBar.Value = i;
                                // Acknowledgement for packet i, built like the image transfer's
                                // requests with "83"; its reply is read by SendCommandAndGetResult
                                // and not inspected.
                                newCommand = System.Convert.ToString(command, 16) + FormatID(totalNumberOfPackets).Substring(0, 4) + FormatID(i).Substring(0, 4) + FormatID(sizeOfPacket) + signal;
                                ce.SendCommandAndGetResult(newCommand, true, 0, null, 1, 10);
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            counter++;
                            if (counter >= retryCount)
                                throw new InvalidDataInRecordException("");
                            ce.ClearInputBuffer();
                            continue;
                        }
                        return result;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    counter++;
                    if (counter < retryCount)
                        ce.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Fetches one user's template for one finger by byte opcode. It runs the same
        /// receive-and-acknowledge loop as the byte-opcode transfer above, but the opening command
        /// names the user and the finger, and the buffer is sized from the header reply.
        /// </summary>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar,
                                                      bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            maxPacketSize = 2048;
            if (retryCount == 0)
                retryCount = RetryCount;
            // Opening command: the opcode, FormatID(userId) in eight characters, the finger index
            // and 2048 cut to four characters each (index 1 gives "0100", 2048 gives "0008"), then
            // FormatFlag(0).
            var newCommand = Convert.ToString(command, 16) + FormatID(userId) + FormatID(fingerIndex).Substring(0, 4) + FormatID(maxPacketSize).Substring(0, 4) + FormatFlag(0);
            var openingCommand = newCommand;
            var counter = 0;
            var FirstIteration = true;
            _operationCanceled = false;
            ExModePacketSize = 0;
            // Declared outside the retry loop, but each attempt assigns it again from the header
            // before any packet is stored.
            var result = new byte[0];
            while (true)
            {
                newCommand = openingCommand;
                try
                {
                    var zkSensorRecord = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true, 0, null, 1, 50));
                    if (zkSensorRecord.ScanStateZk == ScanStateZk.Success)
                    {
                        if (zkSensorRecord.Size == 0)
                            return null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var receivedCount = 0;
                        var i = 0;
                        var receivedPacket = new byte[0];
                        try
                        {
                            byte[] resultArray;
                            zkSensorRecord = ZkSensorRecord.Parse(ce.GetResult(out resultArray, true, 50));
                            if (FirstIteration)
                            {
                                if (progressBar != null)
                                    progressBar.Maximum = Convert.ToInt32(zkSensorRecord.Param);
                                FirstIteration = false;
                            }
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)zkSensorRecord.Size & 0x0000FFFF;
                                result = new byte[(zkSensorRecord.Size >> 16) * ExModePacketSize];
                            }
                            else
                                result = new byte[zkSensorRecord.Size];

                            int totalNumberOfPackets = Convert.ToInt32(zkSensorRecord.Param);
                            int sizeOfPacket = Convert.ToInt32(zkSensorRecord.Size);

                            string signal = "83";
                            uint dataPacketCheckSum = 2;
                            
                            // Packets are read as in the byte-opcode transfer: increment, stop
                            // once the count is passed, strip four bytes, append, then acknowledge
                            // with the packet index.
                            while (true)
                            {
                                i++;
                                if (i > totalNumberOfPackets)
                                    break;
                                ce.GetResult(out resultArray, false, 50);
                                if (resultArray.Length != 0)
                                {
                                    Array.Resize(ref receivedPacket, resultArray.Length - 4);
                                    Array.Copy(resultArray, 0, receivedPacket, 0, resultArray.Length - 4);
                                    if (receivedPacket.Length == sizeOfPacket)
                                    {
                                        var resultChecksum = new byte[4];
                                        Array.Copy(receivedPacket, receivedPacket.Length - 4, resultChecksum, 0, 4);
                                        if (resultChecksum.Length == 4)
                                        {
                                            dataPacketCheckSum = 0;
                                            for (int j = 0; j < sizeOfPacket; j++)
                                                dataPacketCheckSum += receivedPacket[j];
                                        }
                                    }
                                }
                                if (signal == "82")
                                    throw new InvalidRecordException(string.Empty);
                                Array.Copy(receivedPacket, 0, result, receivedCount, receivedPacket.Length);
                                receivedCount = receivedCount + receivedPacket.Length;
                                receivedPacket = new byte[0];
                                if (progressBar != null)
                                    progressBar.Value = i;
                                newCommand = System.Convert.ToString(command, 16) + FormatID(totalNumberOfPackets).Substring(0, 4) + FormatID(i).Substring(0, 4) + FormatID(sizeOfPacket) + signal;
                                ce.SendCommandAndGetResult(newCommand, true, 0, null, 1, 10);
                            }
                        }
                        catch (InvalidRecordException)
                        {
                            throw;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            counter++;
                            if (counter >= retryCount)
                                throw new InvalidDataInRecordException("");
                            ce.ClearInputBuffer();
                            continue;
                        }
                        return result;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    counter++;
                    if (counter < retryCount)
                        ce.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }

        /// <summary>
        /// Reads every stored template item for one id as separate arrays. The first request
        /// returns both the status and item 0, and the status also gives the number of items. The
        /// remaining items are requested one by one with flag 1, and failures repeat the first
        /// request up to ce.RetryCount times.
        /// </summary>
        private List<byte[]> SendCommandAndGetResultExtendedJustForTemplate(string command, int maxPacketSize, int flag, ProgressBar progressBar,
                                                       bool CalculateDataSizeInExMode, out int ExModePacketSize)
        {
            var tempList = new List<byte[]>();
            // Request for item 0: the caller's prefix (opcode plus FormatID(id)), the fixed
            // "0008", FormatIndex(0) as "0000", and the flag.
            var newCommand = command + "0008" + FormatIndex(0) + FormatFlag(flag);
            var counter = 0;
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    // Each reply is read as a fixed 1677 bytes, which is SensorPacketSize 13 plus
                    // TemplateSize 1664; the status and the template are both parsed from that one
                    // buffer.
                    var messageOfFirstTemplate = ce.SendCommandAndGetResult(newCommand, 1677);
                    var parsedFirstTemplate = ZkSensorRecord.ParseJustForReadTemplate(messageOfFirstTemplate);
                    if (parsedFirstTemplate.ScanStateZk == ScanStateZk.Success)
                    {
                        if (parsedFirstTemplate.Size == 0)
                            return null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        var tempTemplate = ZkSensorRecord.ParseTemplate(messageOfFirstTemplate);
                        tempList.Add(tempTemplate);
                        // HelperForTwoPartFields holds the item count: 4 requests items 1, 2 and 3
                        // with flag 1, giving four entries in all, while 2 or less keeps only item
                        // 0.
                        if (parsedFirstTemplate.HelperForTwoPartFields > 2)
                        {
                            flag = 1;
                            for (int item = 1; item < parsedFirstTemplate.HelperForTwoPartFields; item++)
                            {
                                newCommand = command + "0008" + FormatIndex(item) + FormatFlag(flag);
                                tempTemplate = ZkSensorRecord.ParseTemplate(ce.SendCommandAndGetResult(newCommand, 1677));
                                tempList.Add(tempTemplate);
                            }
                        }
                        return tempList;
                    }
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    counter++;
                    // This retry limit comes from ce.RetryCount, not from the inherited RetryCount
                    // or a parameter.
                    if (counter < ce.RetryCount)
                        ce.ClearInputBuffer();
                    else
                        throw new InvalidDataInRecordException("");
                }
            }
        }
        /// <summary>
        /// Reads all user ids by plain command: the status Param gives the id count, and then one
        /// block of four bytes per id plus an end byte follows.
        /// </summary>
        public List<int> GetUserIDs()
        {
            var newCommand = "28000000000000000000";
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            byte[] resultArrray;
            // Param ids of four bytes each plus one end byte are read: Param 3 gives 13 bytes.
            ce.GetResult(out resultArrray, (int)parsed.Param * 4 + 1);
            // The last byte must be 10; otherwise the raw bytes, decoded as code page 1252, become
            // the exception message.
            if (resultArrray[resultArrray.Length - 1] != DefaultUserInputTimeout)
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(resultArrray));
            Array.Resize(ref resultArrray, resultArrray.Length - 1);
            var userIDList = new List<int>((int)parsed.Param);
            // After the end byte is removed, ids are read four bytes at a time. The helper gets
            // the index of each group's last byte (3, 7, 11 and so on), and its text is parsed as
            // a hex int.
            for (var i = 0; i < resultArrray.Length - 1; i = i + 4)
            {
                userIDList.Add(int.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(resultArrray, i + 3), System.Globalization.NumberStyles.AllowHexSpecifier));
            }
            return userIDList;
        }

        /// <summary>
        /// Fetches the templates of one id and finger by plain command. The first status reply is
        /// followed by blocks that each end in byte 10, with a 13-byte status after each block that
        /// isn't last. Not_Found gives null; otherwise the list holds at least one block.
        /// </summary>
        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            var sFingerIndex = FormatFlag(fingerIndex);
            // The finger index is appended as decimal text after nine zeros: index 3 gives "24",
            // eight id characters, "000000000" and "3", 20 characters in all, while an index of 10
            // or more makes the command one character longer.
            var newCommand = "24" + FormatID(id) + "000000000" + fingerIndex;
            var result = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            if (result.ScanStateZk != ScanStateZk.Not_Found)
            {
                var tempList = new List<byte[]>();
                while (true)
                {
                    var resultArray = new byte[0];
                    // At most ten reads, 50 ms apart, gather one block; a read that ends the
                    // buffer with byte 10 stops the gathering early.
                    for (var i = 0; i < DefaultUserInputTimeout; i++)
                    {
                        byte[] tempResult;
                        ce.GetResult(out tempResult, false);
                        if (tempResult.Length != 0)
                        {
                            Array.Resize(ref resultArray, resultArray.Length + tempResult.Length);
                            Array.Copy(tempResult, 0, resultArray, resultArray.Length - tempResult.Length, tempResult.Length);
                            if (resultArray[resultArray.Length - 1] == DefaultUserInputTimeout)
                                break;
                        }
                        Thread.Sleep(50);
                    }
                    // A block that never ended in 10 raises InvalidRecordException carrying its
                    // bytes as text; if no read returned anything, the empty array makes this
                    // index throw IndexOutOfRangeException instead.
                    if (resultArray[resultArray.Length - 1] != DefaultUserInputTimeout)
                        throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(resultArray));
                    Array.Resize(ref resultArray, resultArray.Length - 1);
                    tempList.Add(resultArray);
                    // The status read before this block decides whether more blocks follow:
                    // Success marks the last one, and any other status leads to reading the next
                    // 13-byte status and another block.
                    if (result.ScanStateZk == ScanStateZk.Success)
                        break;
                    result = ZkSensorRecord.Parse(ce.GetResult(SensorPacketSize));
                }
                return tempList;
            }
            return null;
        }

        /// <summary>
        /// Asks the template-only transfer for all items of the id, with the opcode "89" and the
        /// eight-character id as the command prefix.
        /// </summary>
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize, int flag, ProgressBar progressBar)
        {
            int ExModePacketSize;
            var templates = SendCommandAndGetResultExtendedJustForTemplate("89" + FormatID(id), maxPacketSize, flag, progressBar, true, out ExModePacketSize);
            return templates;
        }

        /// <summary>
        /// These overloads fill in flag 0, ExCommandPacketSize 512 and a null progress bar.
        /// </summary>
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize)
        {
            return GetTemplatesEx(id, maxPacketSize, 0, null);
        }

        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar)
        {
            return GetTemplatesEx(id, ExCommandPacketSize, 0, progressBar);
        }

        private List<byte[]> GetTemplatesEx(int id)
        {
            return GetTemplatesEx(id, ExCommandPacketSize);
        }

        /// <summary>
        /// Returns null on every call, so the public GetImage() below returns null too.
        /// </summary>
        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        public byte[] GetImage()
        {
            return GetImage(null);
        }

        /// <summary>
        /// Fetches an image with opcode 0x84 and retryCount 1, so the first failed attempt throws
        /// InvalidDataInRecordException.
        /// </summary>
        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar)
        {
           
            int ExModePacketSize;
            return SendCommandAndGetResultExtendedGetImage(0x84, maxPacketSize, 0, progressBar, false, out ExModePacketSize, 1);
            
        }
        /// <summary>
        /// Scans a new image through ScanImageEx with the 512 default, which the transfer replaces
        /// with 2048.
        /// </summary>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }
        /// <summary>
        /// Opcode 0x83 with retryCount 0, which the transfer turns into the inherited RetryCount;
        /// the size given here is replaced with 2048 inside the transfer.
        /// </summary>
        public byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int ExModePacketSize;
            return SendCommandAndGetResultExtendedGetImage(0x83, maxPacketSize, 0, progressBar, false, out ExModePacketSize, 0);
        }
        /// <summary>
        /// These overloads fill in ExCommandPacketSize and a null progress bar before reaching the
        /// 0x84 transfer.
        /// </summary>
        private byte[] GetImageEx(int maxPacketSize)
        {
            return GetImageEx(maxPacketSize, null);
        }

        private byte[] GetImageEx(ProgressBar progressBar)
        {
            return GetImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] GetImageEx()
        {
            return GetImageEx(ExCommandPacketSize);
        }


        /// <summary>
        /// Parses the string as hex pairs into bytes in the same order: "2c010000" gives 2C 01 00
        /// 00. The array holds Length / 2 bytes, so an odd final character is dropped.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            var result = new byte[value.Length / 2];
            var counter = 0;
            for (var i = 0; i < value.Length - 1; i = i + 2)
            {
                result[counter] = Convert.ToByte(value.Substring(i, 2), 16);
                counter++;
            }
            return result;
        }

        /// <summary>
        /// Builds the buffer that EnrollByImage sends: seven four-byte header fields made from
        /// Format strings, the packed pixel body from offset 28, and a final byte of 10. The header
        /// fields, in order, are width, height, two zero fields, the format number, the pixel count
        /// and one more zero field.
        /// </summary>
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            var imageByteLength = bitmap.Width * bitmap.Height;
            byte[] result;

            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // The buffer is a 28-byte header, then the pixel body, then one terminator
                    // byte. Binary packs 8 pixels per byte: 73728/8 + 29 = 9245 bytes.
                    result = new byte[imageByteLength / 8 + 29];
                    break;
                case ImageFormat.Gray:
                    result = new byte[imageByteLength + 29];
                    break;
                // Gray4Bit holds two pixels per byte: a 160 by 120 image gives 19200 / 2 + 29 =
                // 9629 bytes.
                case ImageFormat.Gray4Bit:
                    result = new byte[imageByteLength / 2 + 29];
                    break;
                default:
                    result = new byte[imageByteLength + 29];
                    break;
            }

            var tempValue = Format(bitmap.Width);
            // Each Format string must convert to at least four bytes, or Array.Copy throws
            // ArgumentException.
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 0, 4);

            tempValue = Format(bitmap.Height);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 4, 4);

            tempValue = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 8, 4);

            tempValue = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 12, 4);

            // The enum value minus the character code of '0' (48) is written, so a value of 50 is
            // stored as 2.
            tempValue = Format((int)imageFormat - '0');
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 16, 4);

            // The pixel count is stored whatever the packing: 160 by 120 writes 19200 even though
            // the Binary body holds 2400 bytes.
            tempValue = Format(imageByteLength);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 20, 4);

            tempValue = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(tempValue), 0, result, 24, 4);

            var startIndex = 28;

            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Binary packs eight pixels per byte with the leftmost pixel in the high bit.
                    // Only an exact ARGB match with black gives 1, and columns after the last full
                    // group of eight are skipped.
                    for (var i = 0; i < bitmap.Height; i++)
                        for (var j = 0; j + 8 <= bitmap.Width; j = j + 8)
                        {
                            byte imageDataItem = 0;
                            for (var m = 0; m < 8; m++)
                            {
                                imageDataItem = (byte)(imageDataItem << 1);
                                if (bitmap.GetPixel(j + m, i).ToArgb() == Color.Black.ToArgb())
                                    imageDataItem |= 0x01;
                            }
                            result[startIndex] = imageDataItem;
                            startIndex++;
                        }
                    break;
                case ImageFormat.Gray:
                    for (var i = 0; i < bitmap.Height; i++)
                        for (var j = 0; j < bitmap.Width; j++)
                        {
                            // Only the blue channel of each pixel is stored as its gray value.
                            result[startIndex] = bitmap.GetPixel(j, i).B;
                            startIndex++;
                        }
                    break;
                case ImageFormat.Gray4Bit:
                    for (var i = 0; i < bitmap.Height; i++)
                    {
                        var column = 0;
                        for (var j = 0; j < bitmap.Width / 2; j++)
                        {
                            // The high nibble comes from the left pixel's blue value and the low
                            // nibble from the right pixel's: blue 0xAB and 0xCD give 0xAC. With an
                            // odd width the last column is left out.
                            var item = ((byte)(bitmap.GetPixel(column, i).B & 0xF0));
                            item |= ((byte)((bitmap.GetPixel(column + 1, i).B & 0xF0) >> 4));
                            result[startIndex] = item;
                            column = column + 2;
                            startIndex++;
                        }
                    }
                    break;
                default:
                    break;
            }
            // The final byte is set to 10; EnrollByImage announces Length - 1 as the data size, so
            // this byte isn't counted.
            result[result.Length - 1] = DefaultUserInputTimeout;
            return result;
        }

        /// <summary>
        /// Wraps the decimal index as "0", the index and "00": 0 gives "0000" and 3 gives "0300",
        /// while an index of 10 or more gives five characters.
        /// </summary>
        private string FormatIndex(int input)
        {
            var result = string.Empty;
            var temp = "0";
            temp = string.Concat(temp, input);
            result = string.Concat(temp, "00");

            return result;
        }

        /// <summary>
        /// Turns an id into eight hex characters, low byte first: 5 gives "05000000", 300 (0x12c)
        /// gives "2c010000" and 4660 (0x1234) gives "34120000". Values above 0xFFFF throw
        /// ArgumentException. A negative value passes the check and, since no branch handles eight
        /// digits, comes back as its two's-complement hex, so -1 gives "ffffffff".
        /// </summary>
        protected override string FormatID(int input)
        {
            var result = string.Empty;
            var stringInput = input.ToString();
            var hexInput = Convert.ToString(input, 16);
            long maxId = int.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            if (int.Parse(hexInput, System.Globalization.NumberStyles.HexNumber) > maxId)
                throw new ArgumentException("Template Id Is Greater Than FFFF");
            if (hexInput.Length == 1)
                hexInput = "0" + hexInput + "00";
            else if (hexInput.Length == 2)
                hexInput = hexInput + "00";
            else if (hexInput.Length == 3)
                hexInput = hexInput.Substring(1, 2) + "0" + hexInput.Substring(0, 1);
            else if (hexInput.Length == 4)
                hexInput = hexInput.Substring(2, 2) + hexInput.Substring(0, 2);
            if (hexInput.Length < 8)
            {
                var tempLength = hexInput.Length;
                for (var i = 0; i < 8 - tempLength; i++)
                    hexInput = hexInput + "0";
            }
            MakeLittleEndian(hexInput);
            return hexInput;
        }

        /// <summary>
        /// Uses the same reordering as FormatID but without the 0xFFFF check; a five-digit value
        /// such as 0x12345 is not reordered, only padded, giving "12345000".
        /// </summary>
        protected string FormatIdWithoutCheckLength(int input)
        {
            var result = string.Empty;
            var stringInput = input.ToString();
            var hexInput = Convert.ToString(input, 16);
            var num = int.Parse(hexInput, System.Globalization.NumberStyles.HexNumber);
            if (hexInput.Length == 1)
                hexInput = "0" + hexInput + "00";
            else if (hexInput.Length == 2)
                hexInput = hexInput + "00";
            else if (hexInput.Length == 3)
                hexInput = hexInput.Substring(1, 2) + "0" + hexInput.Substring(0, 1);
            else if (hexInput.Length == 4)
                hexInput = hexInput.Substring(2, 2) + hexInput.Substring(0, 2);
            if (hexInput.Length < 8)
            {
                var tempLength = hexInput.Length;
                for (var i = 0; i < 8 - tempLength; i++)
                    hexInput = hexInput + "0";
            }
            MakeLittleEndian(hexInput);
            return hexInput;
        }

        /// <summary>
        /// Joins the year minus 2000, the month and day padded to two digits, "00", the hour,
        /// minute and second padded to two digits, and "00". The year part is not padded, so an
        /// offset below 10 makes the string one character shorter; a time of 9:05:07 contributes
        /// "090507".
        /// </summary>
        private string FormatDateTime(DateTime dateTime)
        {
            var year = (dateTime.Year - 2000).ToString();
            var month = dateTime.Month.ToString();
            var day = dateTime.Day.ToString();
            var hour = dateTime.Hour.ToString();
            var minute = dateTime.Minute.ToString();
            var second = dateTime.Second.ToString();
            return year + month.PadLeft(2, '0') + day.PadLeft(2, '0') + "00" + hour.PadLeft(2, '0') + minute.PadLeft(2, '0') + second.PadLeft(2, '0') + "00";
        }

        /// <summary>
        /// Sends the save command only after the write reports Success; the save's own status is
        /// not checked, and true is returned either way.
        /// </summary>
        private bool SaveParameter(int id, int value)
        {
            if (WriteParameter(id, value) == ScanStateZk.Success)
            {
                SaveSystemParameters();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Command: a fixed prefix, Format(value) and FormatFlag(id); only the reply's status is
        /// returned.
        /// </summary>
        private ScanStateZk WriteParameter(int id, int value)
        {
            var newCommand = "1100000000" + Format(value) + FormatFlag(id);
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            return parsed.ScanStateZk;
        }

        /// <summary>
        /// Returns the reply's Size field as the parameter value, whatever status the reply
        /// carries.
        /// </summary>
        protected override int ReadParameter(int id)
        {
            var newCommand = "130000000000000000" + FormatFlag(id);
            var result = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            return (int)result.Size;
        }

        /// <summary>
        /// With checkResult set, the reply must report Scan_Success; without it, the command is
        /// sent, no reply is read and true is returned.
        /// </summary>
        private bool ResetModule(bool checkResult)
        {
            var newCommand = "D000000000000000000000";
            if (checkResult)
            {
                var result = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
                return result.ScanStateZk == ScanStateZk.Scan_Success;
            }
            else
            {
                ce.SendCommand(newCommand);
                return true;
            }
        }

        /// <summary>
        /// Calls IsBusy until a call returns without throwing, for up to ce.RetryCount rounds. Each
        /// round polls every 50 ms until ce.ReadTimeout milliseconds have passed. Returns true once
        /// a call succeeds and false when every round times out.
        /// </summary>
        private bool WaitForSensorToBeReady()
        {
            var isBusy = false;
            for (var i = 0;i < ce.RetryCount;i++)
            {
                var startTickCountForTimeOut = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        isBusy = true;
                        break;
                    }
                    catch (Exception )
                    {
                    }
                    var isTimeOut = false;
                    var endTickCountForTimeOut = Environment.TickCount;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue, and the
                    // unchecked difference still gives the elapsed time: a start of int.MaxValue -
                    // 100 and an end of int.MinValue + 200 give 301. Equal counts are treated as
                    // not timed out.
                    if (endTickCountForTimeOut > startTickCountForTimeOut)
                        isTimeOut = endTickCountForTimeOut - startTickCountForTimeOut >= ce.ReadTimeout; //Timeout
                    else if (endTickCountForTimeOut < startTickCountForTimeOut)
                    {
                        //Tick count is restart 
                        isTimeOut = unchecked(endTickCountForTimeOut - startTickCountForTimeOut) >= ce.ReadTimeout;
                    }
                    if (isTimeOut)
                        break;
                    Thread.Sleep(50);
                }
                if (isBusy)
                    break;
            }
            return isBusy;
        }

        /// <summary>
        /// Milliseconds: the seconds times 1000 plus the current read timeout, so 30 s with a 1000
        /// ms read timeout gives 31000.
        /// </summary>
        private int GetUserInputTimeout()
        {
            return (_userInputTimeout * 1000 + ce.ReadTimeout);
        }

        /// <summary>
        /// Reads parameter 104 and casts it to SensorType without a range check.
        /// </summary>
        private void LoadSensorType()
        {
            SensorType = (SensorType)ReadParameter(104);
        }

        /// <summary>
        /// Reads parameter 110 and, on Success, builds SensorVersion from single characters of the
        /// raw reply. Position 9 picks two digits, position 6 two more, and positions 8 and 7 give
        /// the firmware version. With 'B', 'C', '1' and '8' in those places, the fixed prefix gets
        /// "35", "20" and " V1.8", and _firmwareVer becomes "1.8". Unlisted characters add nothing.
        /// </summary>
        private void LoadVersion()
        {
            var sendQuery = "130000000000000000" + FormatFlag(110);
            var getResult = ce.SendCommandAndGetResult(sendQuery, true);
            var result = ZkSensorRecord.Parse(getResult);
            if (result.ScanStateZk == ScanStateZk.Success)
            {
                var tempVersion = "SFM";
                var tempChar = getResult[9];
                switch (tempChar)
                {
                    case 'A':
                        tempVersion += "30";
                        break;
                    case 'B':
                        tempVersion += "35";
                        break;
                }
                tempChar = getResult[6];
                switch (tempChar)
                {
                    case 'A':
                        tempVersion += "00";
                        break;
                    case 'B':
                        tempVersion += "10";
                        break;
                    case 'C':
                        tempVersion += "20";
                        break;
                    case 'D':
                        tempVersion += "30";
                        break;
                    case 'E':
                        tempVersion += "40";
                        break;
                    case 'F':
                        tempVersion += "50";
                        break;
                    default:
                        break;
                }
                _firmwareVer = getResult[8].ToString() + "." + getResult[7].ToString();
                tempVersion += (" V" + _firmwareVer);
                SensorVersion = tempVersion;
            }
            else
                SensorVersion = string.Empty;
        }

        #endregion

        #region NotImplemented Methods

        /// <summary>
        /// Returns null without sending anything.
        /// </summary>
        public override SensorRecord CancelCommand()
        {
            return null;
        }

        /// <summary>
        /// As written here it always returns false and never throws, and WaitForSensorToBeReady and
        /// FindBaudRate treat a call that doesn't throw as a responding sensor.
        /// </summary>
        public override bool IsBusy()
        {
            return false;
        }

        /// <summary>
        /// Returns null without contacting the sensor.
        /// </summary>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            return null;
        }

        /// <summary>
        /// Packs the bitmap with ConvertToImageData and then enrols it through the byte-array
        /// overload.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            var imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }

        /// <summary>
        /// Enrols from packed image data: the command announces the id, the data length and the
        /// option code, then the data follows, and a single 13-byte reply is read under the
        /// user-input timeout.
        /// </summary>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();
            var sEnrollOption = string.Empty;
            // Maps the option to its two-character code, and options not listed send "00";
            // EnrollByTemplate and EnrollByTemplateEx use the same table.
            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    sEnrollOption = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    sEnrollOption = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    sEnrollOption = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    sEnrollOption = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    sEnrollOption = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    sEnrollOption = "92";
                    break;
                default:
                    sEnrollOption = "00";
                    break;
            }
            var sId = FormatID(id);
            // The announced length leaves out the end byte, so a 9245-byte Binary buffer is
            // announced as 9244.
            var newCommand = "80" + sId + Format(imageData.Length - 1) + sEnrollOption;
            // Command and data go out back to back with no reply read between them; only the reply
            // after the data is read.
            ce.SendCommand(newCommand);
            ce.SendData(imageData, false);
            var oldReadTimeout = ce.ReadTimeout;
            ce.ReadTimeout = GetUserInputTimeout();
            byte[] result;
            try
            {
                // ReadTimeout is restored on both paths, so later commands don't keep the long
                // user-input wait.
                ce.GetResult(out result, SensorPacketSize);
                ce.ReadTimeout = oldReadTimeout;
            }
            catch
            {
                ce.ReadTimeout = oldReadTimeout;
                throw;
            }
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        /// <summary>
        /// Returns null without contacting the sensor.
        /// </summary>
        public override SensorRecord Identify()
        {
            return null;
        }

        /// <summary>
        /// Opcode "18", the eight-character id and ten zeros make a 20-character command, and the
        /// reply is awaited under the user-input timeout.
        /// </summary>
        public override SensorRecord Verify(int id)
        {
            var sId = FormatID(id);
            var newCommand = "18" + sId + "0000000000";
            return ZkSensorRecord.Parse(SendCommandAndGetResultWithUserInputTimeout(newCommand, SensorPacketSize)).ConvertToSensorRecord();
        }

        /// <summary>
        /// Sends a fixed command and converts its single reply.
        /// </summary>
        public override SensorRecord DeleteByScan()
        {
            var newCommand = "2E000000000000000000";
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            return parsed.ConvertToSensorRecord();
        }

        /// <summary>
        /// Opcode "F3", the formatted id and ten zeros; the single reply is converted as it is.
        /// </summary>
        public override SensorRecord DeleteByID(int id)
        {
            var sId = FormatID(id);
            var newCommand = "F3" + sId + "0000000000";
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            return parsed.ConvertToSensorRecord();
        }

        /// <summary>
        /// This method and the three delete methods after it return null without contacting the
        /// sensor.
        /// </summary>
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            return null;
        }

        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            return null;
        }

        public override SensorRecord DeleteAllTemplates()
        {
            return null;
        }

        public override SensorRecord DeleteAllUsers()
        {
            return null;
        }

        public override List<SensorUserZk> GetUserIDList()
        {
            return GetUserIDList(null);
        }

        /// <summary>
        /// Fetches the user table with opcode 0x86 and retryCount 1, then reads it as eight-byte
        /// records. The helper gets i + 3 to read the id from bytes i to i + 3, and byte i + 4
        /// becomes ByteSubIds. A null transfer result gives an empty list, not null.
        /// </summary>
        public override List<SensorUserZk> GetUserIDList(ProgressBar progressBar)
        {
            int exModePacketSize;
            var result = SendCommandAndGetResultExtended(0x86, ExCommandPacketSize, 0, progressBar, false, out exModePacketSize, 1);
            var users = new List<SensorUserZk>();
            if (result == null)
                return users;
            for (var i = 0; i < result.Length - 1; i = i + 8)
                users.Add(new SensorUserZk { UserId = int.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3), System.Globalization.NumberStyles.HexNumber), ByteSubIds = result[i + 4] });
            return users;
        }


        /// <summary>
        /// Reads all template items for the id through the template-only transfer, with the 512
        /// default size.
        /// </summary>
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            var dummy = ce;
            return GetTemplatesEx(id, progressBar);
        }

        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, null);
        }

        /// <summary>
        /// Returns parameter 115 as a count; IsEmpty tests it for 0.
        /// </summary>
        public override int GetEnrolledFingerprintTemplatesCount()
        {
            return ReadParameter(115);
        }

        /// <summary>
        /// Returns parameter 116 as a count.
        /// </summary>
        public override int GetAvailableFingerprintTemplatesCount()
        {
            return ReadParameter(116);
        }

        /// <summary>
        /// Not_Found means 0 and Exist_ID returns the reply's Size as the count; any other status
        /// gives -1.
        /// </summary>
        public override int GetUserTemplatesCount(int id)
        {
            var sId = FormatID(id);
            var newCommand = "19" + sId + "0000000000";
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            if (parsed.ScanStateZk == ScanStateZk.Not_Found)
                return 0;
            if (parsed.ScanStateZk == ScanStateZk.Exist_ID)
                return (int)parsed.Size;
            return -1;
        }

        /// <summary>
        /// Enrols a stored template: the command is "17", the id, Format(template length) and the
        /// option code, and it is followed by the template plus one byte of 10. The announced
        /// length counts only the template, so 1664 is announced while 1665 bytes go out.
        /// </summary>
        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();
            var sEnrollOption = string.Empty;
            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    sEnrollOption = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    sEnrollOption = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    sEnrollOption = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    sEnrollOption = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    sEnrollOption = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    sEnrollOption = "92";
                    break;
                default:
                    sEnrollOption = "00";
                    break;
            }
            var resultArray = template;
            var sId = FormatID(id);
            var sImageDataLength = Format(resultArray.Length);
            var newCommand = "17" + sId + sImageDataLength + sEnrollOption;
            // Array.Resize gives the local a new, longer array, so the caller's template keeps its
            // length.
            Array.Resize(ref resultArray, resultArray.Length + 1);
            resultArray[resultArray.Length - 1] = DefaultUserInputTimeout;
            ce.SendCommand(newCommand, true, true, true);
            ce.SendData(resultArray, true);
            byte[] result;
            // The single reply after the data is parsed and converted.
            return ZkSensorRecord.Parse(ce.GetResult(out result, true, 30)).ConvertToSensorRecord();
        }

        /// <summary>
        /// Two-step enrol with opcode 0x87. A first command announces the id, template length and
        /// option, and only a Success or Scan_Success reply leads to the second step. That step
        /// sends a packet command and then the template with a four-byte checksum. Two replies
        /// follow, and the first is read and dropped while the second is returned; any other first
        /// status gives null.
        /// </summary>
        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            var enrollOptions = enrollOption.ToEnrollOptionsZk();
            var sEnrollOption = string.Empty;
            switch (enrollOptions)
            {
                case EnrollOptionsZk.Add_New:
                    sEnrollOption = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    sEnrollOption = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    sEnrollOption = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    sEnrollOption = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    sEnrollOption = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    sEnrollOption = "92";
                    break;
                default:
                    sEnrollOption = "00";
                    break;
            }
            var resultArray = template;
            var command = 0x87;
            // FormatID holds the length to 0xFFFF or less and throws above it; 1664 becomes
            // "80060000".
            var newCommand = Convert.ToString(command, 16) + FormatID(id) + FormatID(resultArray.Length) + sEnrollOption;
            resultArray = CalculateCheckSumAndAttachToArray(resultArray);
            var ret = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand,true)).ScanStateZk;
            if (ret == ScanStateZk.Success || ret == ScanStateZk.Scan_Success)
            {
                // Second command: "87", "0000", "0100", the eight-character length without the
                // checksum (which equals the template length), and "00".
                newCommand = Convert.ToString(command, 16) + FormatID(0).Substring(0,4) + FormatID(1).Substring(0,4) + FormatID(resultArray.Length - 4) + "00";
                ce.SendCommand(newCommand);
                ce.SendData(resultArray, false);
                byte[] tempResult;
                ce.GetResult(out tempResult, true, 30);
                byte[] result;
                return ZkSensorRecord.Parse(ce.GetResult(out result,true,30)).ConvertToSensorRecord();
            }
            return null;

        }

        /// <summary>
        /// Appends the int sum of all bytes in BitConverter's byte order, low byte first on
        /// little-endian machines: {1, 2, 3} gains 06 00 00 00. Array.Resize makes a new array, so
        /// the caller's array is unchanged, and 1664 bytes sum to at most 424320, well within int.
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            var rowDataChecksum = 0;
            for (int i = 0; i < inputArray.Length; i++)
            {
                rowDataChecksum += inputArray[i];
            }
            var outputArray = System.BitConverter.GetBytes(rowDataChecksum);
            Array.Resize(ref inputArray, inputArray.Length + 4);
            Array.Copy(outputArray, 0, inputArray, inputArray.Length - 4,4);
            return inputArray;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Makes one GetImageEx call (opcode 0x84, one attempt) and returns its image, or null when
        /// the transfer gives null.
        /// </summary>
        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            var getReady = false;
            byte[] image = null;
            if (!getReady)
            {
                image = GetImageEx(progressBar);
                getReady = true;
            }
            if (getReady && image != null)
                return image;
            return null;
        }

        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage(null);
        }

        /// <summary>
        /// Parameter 108 cast to ImageFormat; SetImageFormat writes it without the save command
        /// that SaveParameter adds.
        /// </summary>
        public override ImageFormat GetImageFormat()
        {
            return (ImageFormat)ReadParameter(108);
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter(108, (int)format) == ScanStateZk.Success;
        }

        /// <summary>
        /// Rounds the request down to a supported rate, so 100000 becomes 57600 and anything under
        /// 19200 becomes 9600. The stored parameter is the int value of the code character ('4' is
        /// 52). After a saved write, true is returned even if the readiness poll gives up; a failed
        /// write changes nothing and returns false.
        /// </summary>
        public override bool SetBaudRate(int baudRate)
        {
            var baudRateAssigned = '1';
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                baudRateAssigned = '5'; //115200
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                baudRateAssigned = '4'; //57600
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                baudRateAssigned = '3'; //38400
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                baudRateAssigned = '2'; //19200
            }
            else
            {
                baudRate = 9600;
                baudRateAssigned = '1'; //9600
            }
            if (SaveParameter(113, baudRateAssigned))
            {
                // The reset is sent at the old rate, and only then does ce.BaudRate change and
                // polling begin.
                ResetModule(false);
                ce.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the stored code character back to a rate; any other value gives 0.
        /// </summary>
        public int GetBaudRate()
        {
            var result = ReadParameter(113);
            var baudRate = 0;
            switch (result)
            {
                case '1':
                    baudRate = 9600;
                    break;
                case '2':
                    baudRate = 19200;
                    break;
                case '3':
                    baudRate = 38400;
                    break;
                case '4':
                    baudRate = 57600;
                    break;
                case '5':
                    baudRate = 115200;
                    break;
                default:
                    baudRate = 0;
                    break;
            }
            return baudRate;
        }

        /// <summary>
        /// This method tries to fin correct baud rate using basic baud rates
        /// </summary>
        /// <returns>Correct baud rate if find one, else returns 0</returns>
        public override int FindBaudRate()
        {
            // Rates are tried in this order, with up to ce.RetryCount IsBusy calls at each, and
            // the first call that doesn't throw returns that rate. When none answers, 0 is
            // returned and ce.BaudRate stays at 19200, the last rate tried.
            int[] baudRates = { 57600, 9600, 115200, 38400, 19200 };
            int i, j, result = 0;
            for (i = 0; i < baudRates.Length; i++)
            {
                ce.BaudRate = baudRates[i];
                j = ce.RetryCount;
                while (true)
                {
                    try
                    {
                        IsBusy();//Dont commend this line may cause exception
                        result = baudRates[i];
                    }
                    catch
                    {
                        j--;
                        if (j == 0)
                            break;
                        else
                            continue;
                    }
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Resets with the reply checked, though the result is not used, then polls until ready and
        /// pauses 100 ms.
        /// </summary>
        public override void Restart()
        {
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Polls once, sends the disable command, then reads parameters 101, 133, 118 and 122 in
        /// that order, keeping none of the values.
        /// </summary>
        public override void Prepare()
        {
            IsBusy();
            Disable();
            ReadParameter(101);
            ReadParameter(133);
            ReadParameter(118);
            ReadParameter(122);
        }

        public override void ApplySettings()
        {
        }

        /// <summary>
        /// Sends a fixed command and reads one HDLC packet as its reply, which is discarded.
        /// </summary>
        private void Disable()
        {
            // After Disable a fixed 500 ms wait comes before the reply is read.
            ce.SendCommand("fa000000000000000000");
            Thread.Sleep(500);
            byte[] data;
            ce.GetHdlcPacket(out data);
        }

        /// <summary>
        /// Accepts 1 to 20 seconds and writes timeOut + 48, so 5 is written as 53 and 12 as 60. The
        /// local value that GetUserInputTimeout uses changes only after a Success reply. The value
        /// is written without SaveSystemParameters.
        /// </summary>
        public override bool SetUserInputTimeout(int timeOut)
        {
            if (timeOut >= 1 && timeOut <= 20)
            {
                if (WriteParameter(98, timeOut + 48) == ScanStateZk.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// This method and SetFreeScanState return false without contacting the sensor.
        /// </summary>
        public override bool GetFreeScanState()
        {
            return false;
        }

        public override bool SetFreeScanState(bool enable)
        {
            return false;
        }

        /// <summary>
        /// Parameter 101 cast to the shared enum; GetRegistrationMode reads the same parameter as
        /// the module's own enum.
        /// </summary>
        public override SensorEnrollMode GetEnrollMode()
        {
            return (SensorEnrollMode)ReadParameter(101);
        }

        public SensorEnrollModeZk GetRegistrationMode()
        {
            return (SensorEnrollModeZk)ReadParameter(101);
        }

        /// <summary>
        /// Writes parameter 101 without the save step.
        /// </summary>
        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return WriteParameter(101, (int)enrollMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// Each get and set pair below reads or writes one parameter id (147, 138, 145, 136, 144);
        /// the setters report Success only and none of them sends the save command.
        /// </summary>
        public override FastMode GetFastMode()
        {
            return (FastMode)ReadParameter(147);
        }
        public override bool SetFastMode(FastMode fastMode)
        {
            return WriteParameter(147, (int)fastMode) == ScanStateZk.Success;
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            return (EnrollDisplacementMode)ReadParameter(138);
        }
        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            return WriteParameter(138, (int)enrollDisplacementMode) == ScanStateZk.Success;
        }

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            return (FreeScanDelayMode)ReadParameter(145);
        }
        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            return WriteParameter(145, (int)freeScanDelayMode) == ScanStateZk.Success;
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            return (MatchingTimeoutMode)ReadParameter(136);
        }
        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return WriteParameter(136, (int)matchingTimeoutMode) == ScanStateZk.Success;
        }

        public override RotateImageMode GetRotateImageMode()
        {
            return (RotateImageMode)ReadParameter(119);
        }

        /// <summary>
        /// Returns false without writing parameter 119, which GetRotateImageMode reads.
        /// </summary>
        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return false;
        }

        public override LighteningCondition GetLighteningCondition()
        {
            return (LighteningCondition)ReadParameter(144);
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return WriteParameter(144, (int)lightMode) == ScanStateZk.Success;
        }

        /// <summary>
        /// True when the parameter 115 count is 0.
        /// </summary>
        public override bool IsEmpty()
        {
            return (GetEnrolledFingerprintTemplatesCount() == 0);
        }

        /// <summary>
        /// Returns parameter 122, which Prepare also reads.
        /// </summary>
        public int GetNumberOfRegisteredUsers()
        {
            return (ReadParameter(122));
        }

        #endregion

        /// <summary>
        /// These overloads lead to the four-argument version, which fetches by GetTemplates and
        /// keeps only the first block.
        /// </summary>
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return GetUserTemplate(id, templateIndex, null);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            // GetTemplates gives null for Not_Found or a list with at least one block, so
            // templates[0] exists whenever the list does.
            var templates = GetTemplates(id, templateIndex);
            return templates == null ? null : templates[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }

        /// <summary>
        /// Reads all user records: an opening status, a header whose Param is the record count, and
        /// a block holding every record. The block is followed by one "83" acknowledgement per
        /// record and is then parsed by SensorUserZk.GetUsers.
        /// </summary>
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();
            // Opening command: "A0", two Format(0) fields and flag 0.
            var command = "A0" + Format(0) + Format(0) + FormatFlag(0);
            var messageOfFirstRecord = ce.SendCommandAndGetResult(command, true);
            var parsedFirstRecord = ZkSensorRecord.Parse(messageOfFirstRecord);
            if (parsedFirstRecord.ScanStateZk == ScanStateZk.Success)
            {
                byte[] resultArray;
                ce.GetResult(out resultArray, true);
                // The header arrives as bytes and is decoded as code page 1252 text before
                // parsing; its Param is the record count.
                var parsedRecord = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(resultArray));
                byte[] allUserInformation;
                // The next reply holds every user record at once, and it is parsed only after the
                // acknowledgement loop.
                ce.GetResult(out allUserInformation, true);
                var numberOfAllUsers = Convert.ToInt32(parsedRecord.Param);
                for (var i = 1; i <= numberOfAllUsers; i++)
                {
                    // One acknowledgement per record with the total and the index in eight
                    // characters each: for 3 users the first is "A0", "03000000", "01000000" and
                    // "83", and the index runs up to 3.
                    var newCommand = "A0" + FormatID(numberOfAllUsers) + FormatID(i) + "83";
                    messageOfFirstRecord = ce.SendCommandAndGetResult(newCommand, true);
                    if (messageOfFirstRecord != null)
                    {
                        var temp = ZkSensorRecord.Parse(messageOfFirstRecord);
                    }
                }
                result = SensorUserZk.GetUsers(allUserInformation);
            }
            // The opening status is returned even when it was not Success, in which case result
            // stays empty.
            return parsedFirstRecord.ConvertToSensorRecord();
        }


        #region ExObjectForZk

        /// <summary>
        /// Fetches one template with opcode 0x89, flag 1 and retryCount 1, so the first failure
        /// throws.
        /// </summary>
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            int ExModePacketSize;
            return SendCommandAndGetResultExtendedGetTemplate(0x89, userId, fingerIndex, ExCommandPacketSize, 1, null, false, out ExModePacketSize, 1);
        }

        /// <summary>
        /// Sends the fixed save command and converts its status to ScanState.
        /// </summary>
        public override ScanState SaveSystemParameters()
        {
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult("12000000000000000000", true));
            return parsed.ScanStateZk.ToScanState();
        }
        

        #endregion

        /// <summary>
        /// Opcode "4a" followed by the formatted time; true only on a Success reply.
        /// </summary>
        public override bool SetDateTime(DateTime dateTime)
        {
            // The date string is padded to 18 characters so the command, with its opcode, has the
            // same 20-character frame length as the others.
            var newCommand = "4a" + FormatDateTime(dateTime).PadRight(18, '0');
            var parsed = ZkSensorRecord.Parse(ce.SendCommandAndGetResult(newCommand, true));
            if (parsed.ScanStateZk == ScanStateZk.Success)
                return true;
            return false;
        }
    }
}
