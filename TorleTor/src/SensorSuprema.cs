/*
 * Drives a fingerprint module over a Connection by sending fixed-width hexadecimal command strings
 * and parsing the 13-byte replies with SensorRecord. Simple operations send one command and parse
 * one reply. Operations that wait for a finger go through helpers that raise the read timeout for
 * that one exchange and, if it is cancelled, send a cancel command before rethrowing. Bulk data
 * such as user lists, templates and images comes either as one legacy block ended by a byte 10, or
 * through an extended transfer of numbered packets, each checked against a 4-byte checksum and
 * acknowledged. On serial connections the legacy path is tried first, and its first failure
 * switches the instance to the extended path. Prepare loads the firmware version string that
 * extended transfers compare when a cancellation is pending, and it sets the default user input
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
   /// <summary>
   /// Sensor implementation whose own state, beyond the base class, is the latched transfer mode,
   /// the user input timeout and the firmware version text.
   /// </summary>
   public class SensorSuprema : Sensor
    {
       
        #region Constants
        /// <summary>
        /// Every fixed-size reply and every packet header in this class is read with this length.
        /// </summary>
        const int SensorPacketSize = 13;
        /// <summary>
        /// In seconds; Prepare writes it to the module through SetUserInputTimeout.
        /// </summary>
        const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// Default maximum packet size that the shorter overloads pass to extended transfers.
        /// </summary>
        const int ExCommandPacketSize = 512;
        public const int TemplateSize = 384;
        #endregion
        #region Fields
        /// <summary>
        /// Set to true the first time a legacy template or image read fails on a serial connection;
        /// nothing in this class sets it back, so later calls go straight to the extended path.
        /// </summary>
        private bool _useExtendedMode;
        /// <summary>
        /// True only while one of the two user-input-timeout helpers is running; each helper clears
        /// it in finally, so an exception cannot leave it set.
        /// </summary>
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;
        /// <summary>
        /// User input timeout in seconds, used by GetUserInputTimeout; it changes only when
        /// SetUserInputTimeout gets a Success reply, so 30 applies until then.
        /// </summary>
        private int _userInputTimeout = 30;
        /// <summary>
        /// Built by LoadVersion from two reply characters as "x.y" and compared as a string with
        /// "1.8" during extended transfers; it stays null until a LoadVersion call succeeds.
        /// </summary>
        private string _firmwareVer;
        #endregion
        #region Constructor
        /// <summary>
        /// Builds the working connection from the one given, registers this sensor as its owner,
        /// then selects the protocol.
        /// </summary>
        public SensorSuprema(Connection connection, ProtocolType protocolType)
        {
            _connection = ConnectionFactory.CreateConnection(connection);
            _connection.Owner = this;
            SetProtocol(protocolType, 1);
        }
        #endregion
        #region Private methodes
        /// <summary>
        /// Generate a byte array from a sensor command and get the result.
        /// </summary>
        /// <param name="command">Sensor command. See "BioMini Interface manual Rev.1.3.pdf"</param>
        /// <param name="resultLength">Exact length of expected response</param>
        /// <returns>A Byte[] that contain sensor response</returns>
        byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength)
        {
            // Used for commands that wait for a finger. The read timeout is raised to
            // GetUserInputTimeout for this one exchange and put back on both the success and the
            // failure path. For example, with 10 s and a base timeout of 3000 ms the reply may
            // take up to 13000 ms.
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                // Saved so the caller's normal timeout is restored after the long wait.
                int temp = _connection.ReadTimeout;
                _connection.ReadTimeout = GetUserInputTimeout();
                byte[] result;
                try
                {
                    _connection.SendCommandAndGetResult(command, out result, resultLength);
                    _connection.ReadTimeout = temp;
                }
                catch (Exception ex)
                {
                    _connection.ReadTimeout = temp;
                    // Only a cancellation triggers the cleanup exchange below; any other exception
                    // is rethrown as it is once the timeout has been restored.
                    if (ex is OperationCanceledException)
                    {
                        // Sends a cancel command and reads its 13-byte reply under the already
                        // restored normal timeout.
                        string cancelResult = _connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize);
                        SensorRecord rec = SensorRecord.Parse(cancelResult);
                        // When the module confirms Canceled, one more 13-byte packet is read and
                        // parsed, so it is consumed here rather than by the next command's read;
                        // the parsed record itself is not used.
                        if (rec.ScanState == ScanState.Canceled)
                        {
                            cancelResult = _connection.GetResult(SensorPacketSize);
                            rec = SensorRecord.Parse(cancelResult);
                            // A bare throw rethrows the original OperationCanceledException with
                            // its stack trace intact.
                            throw;
                        }
                        throw;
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
        /// Get a byte array from Sensor response.
        /// </summary>
        /// <param name="resultLength">Exact length of expected response</param>
        /// <returns>A Byte[] that contain sensor response</returns>
        byte[] GetResultWithUserInputTimeout(int resultLength)
        {
            // Same timeout, flag and cancel handling as
            // SendCommandAndGetResultWithUserInputTimeout, but nothing is sent; EnrollByScan uses
            // it to read the second reply of a command it has already sent.
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                int temp = _connection.ReadTimeout;
                _connection.ReadTimeout = GetUserInputTimeout();
                byte[] result;
                try
                {
                    _connection.GetResult(out result, resultLength);
                    _connection.ReadTimeout = temp;
                }
                catch (Exception ex)
                {
                    _connection.ReadTimeout = temp;
                    if (ex is OperationCanceledException)
                    {
                        string cancelResult = _connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize);
                        SensorRecord rec = SensorRecord.Parse(cancelResult);
                        if (rec.ScanState == ScanState.Canceled)
                        {
                            cancelResult = _connection.GetResult(SensorPacketSize);
                            rec = SensorRecord.Parse(cancelResult);
                            throw;
                        }
                        throw;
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
        /// Get A byte array from Sensor with extended mode.
        /// </summary>
        /// <param name="command">Sensor command. See "BioMini Interface manual Rev.1.3.pdf"</param>
        /// <param name="maxPacketSize">Maximume packet size</param>
        /// <param name="flag"></param>
        /// <param name="progressBar">associated progress bar</param>
        /// <param name="CalculateDataSizeInExMode">If there are more than 65535 packets, set this flag to true to Calculate DataSize In Ex Mode.</param>
        /// <param name="ExModePacketSize"></param>
        /// <returns>A Byte[] that contain sensor response</returns>
        private byte[] SendCommandAndGetResultExtended(string command, int maxPacketSize, int flag,
            ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize)
        {
            // The request line is the command code followed by the formatted packet size limit and
            // flag. GetUserTemplate packs a template index into the high 16 bits of maxPacketSize
            // before it gets here.
            string format1 = command + Format(maxPacketSize) + FormatFlag(flag);
            // One retry counter is shared by the outer loop, which resends the whole request, and
            // the inner loop, which reads the next packet again; both stop once it reaches
            // RetryCount.
            int num1 = 0;
            // Lets the progress bar maximum be set from the first packet header only; it is not
            // reset when the request is retried.
            bool flag1 = true;
            // Cleared at the start so that only a cancellation raised during this transfer is
            // acted on.
            _operationCanceled = false;
            ExModePacketSize = 0;
            while (true)
            {
                try
                {
                    // The first reply is a header whose Size field describes the whole transfer.
                    string command_result = _connection.SendCommandAndGetResult(format1, SensorPacketSize);
                    SensorRecord record = SensorRecord.Parse(command_result);
                    if (record.ScanState == ScanState.Success)
                    {
                        // A size of 0 means no data; null is returned and the callers turn it into
                        // an empty result.
                        if (record.Size == 0)
                            return (byte[])null;
                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }
                        if (record.Size < 0)
                            throw new InvalidDataInRecordException("");
                        byte[] numArray1;
                        if (CalculateDataSizeInExMode)
                        {
                            // With CalculateDataSizeInExMode, Size splits into an item size in the
                            // low 16 bits and an item count above them. For example, 0x00020180
                            // gives 384-byte items and 2 items, so 768 bytes are allocated and
                            // ExModePacketSize is 384 for the caller to split on.
                            ExModePacketSize = record.Size & (int)ushort.MaxValue;
                            long totalSize = (long)(record.Size >> 16) * ExModePacketSize;
                            // The product is computed as a long, so a total above int.MaxValue is
                            // rejected instead of wrapping into a wrong array size.
                            if (totalSize > int.MaxValue)
                                throw new InvalidDataInRecordException("");
                            numArray1 = new byte[totalSize];
                        }
                        else
                            numArray1 = new byte[record.Size];
                        int Offset = 0;
                        int num2 = 0;
                        while (true)
                        {
                            try
                            {
                                // Each data packet starts with its own 13-byte header, which gives
                                // the body size and the total packet count.
                                command_result = _connection.GetResult(SensorPacketSize);
                                SensorRecordEx sensorRecordEx = SensorRecordEx.Parse(command_result);
                                if (flag1 && progressBar != null)
                                {
                                    progressBar.Maximum = (int)sensorRecordEx.NumberOfDataPackets;
                                    flag1 = false;
                                }
                                // Preset to unequal values, so a short body read or a short
                                // checksum read counts as a checksum failure and is answered with
                                // 82.
                                uint num3 = 1;
                                uint num4 = 2;
                                // A body larger than the space left is rejected before it is read;
                                // the InvalidRecordException goes to the outer catch, which
                                // restarts the transfer.
                                if ((long)sensorRecordEx.SizeOfDataBody > (long)(numArray1.Length - Offset))
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
                                byte[] result;
                                _connection.GetResult(out result, (int)sensorRecordEx.SizeOfDataBody);
                                if ((long)result.Length == (long)sensorRecordEx.SizeOfDataBody)
                                {
                                    byte[] result1;
                                    // The 4-byte checksum is little-endian and is compared with
                                    // the sum of the body bytes in a uint, which wraps modulo
                                    // 2^32. For example, body bytes 0x10, 0x20, 0x30 sum to 0x60
                                    // and match checksum bytes 60 00 00 00.
                                    _connection.GetResult(out result1, 4);
                                    if (result1.Length == 4)
                                    {
                                        num3 = (uint)((int)result1[0] | (int)result1[1] << 8 | (int)result1[2] << 16 | (int)result1[3] << 24);
                                        num4 = 0U;
                                        for (int index = 0; (long)index < (long)sensorRecordEx.SizeOfDataBody; ++index)
                                            num4 += (uint)result[index];
                                    }
                                }
                                // Lets the UI thread process pending events, so progress updates
                                // appear and a cancel request can set _operationCanceled before
                                // the acknowledgement is chosen.
                                Application.DoEvents();
                                string str;
                                // The acknowledgement is 82 on a checksum mismatch, or on a cancel
                                // when the firmware string compares at or above "1.8"; otherwise
                                // it is 83. The comparison works on strings, so "1.9" passes and
                                // "1.7" does not.
                                if (num3 != num4 || _operationCanceled && _firmwareVer.CompareTo("1.8") >= 0)
                                    str = "82";
                                else
                                    str = "83";
                                // The acknowledgement is sent before either exception below is
                                // thrown, so the module gets an answer for every packet it sent.
                                _connection.SendCommand(command + "00000000" + str);
                                // On firmware below "1.8" a pending cancel is not acted on here,
                                // and the transfer runs to the end.
                                if (_operationCanceled && _firmwareVer.CompareTo("1.8") >= 0)
                                {
                                    throw new OperationCanceledException();
                                }
                                // A rejected packet leaves the inner loop; the outer catch clears
                                // the input and resends the whole request, and Offset starts again
                                // at 0.
                                if (str == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
                                if (result.Length > numArray1.Length - Offset)
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
                                result.CopyTo((Array)numArray1, Offset);
                                Offset += result.Length;
                                ++num2;
                                if (progressBar != null)
                                    progressBar.Value = num2;
                                // The transfer ends once the number of stored packets equals
                                // NumberOfDataPackets from the latest packet header.
                                if (num2 != sensorRecordEx.NumberOfDataPackets)
                                    continue;
                            }
                            catch (InvalidRecordException ex)
                            {
                                throw;
                            }
                            catch (OperationCanceledException ex)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Other failures, such as read timeouts, count one retry and read
                                // the next packet without resending the request.
                                ++num1;
                                if (num1 >= _connection.RetryCount)
                                    throw new InvalidDataInRecordException("");
                                continue;
                            }
                            break;
                        }
                        return numArray1;
                    }
                    // A header with any state other than Success is treated as a failed attempt
                    // and retried by the outer catch.
                    throw new InvalidDataInRecordException("");
                }
                catch (OperationCanceledException ex)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ++num1;
                    if (num1 < _connection.RetryCount)
                    {
                        // Clearing the input drops whatever the failed attempt left in the buffer
                        // before the request is sent again.
                        _connection.ClearInputBuffer();
                    }
                    else
                        break;
                }
            }
            // Reached only after RetryCount attempts have failed.
            throw new InvalidDataInRecordException("");
        }
        /// <summary>
        /// Get all UserID's out of a Sensor.
        /// </summary>
        /// <returns>A List(Int32) that contain list of UserID's</returns>
        private List<int> GetUserIDs()
        {
            // Legacy user list: the reply's Param holds the user count, and the block that follows
            // has 4 bytes per user plus a final byte 10; for example, Param 3 means 13 bytes.
            string command = "18000000000000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            byte[] result;
            _connection.GetResult(out result, rec.Param * 4 + 1);
            // A missing final byte 10 means the block is out of step; the exception message
            // carries the raw bytes as Windows-1252 text.
            if (result[result.Length - 1] != 10)
                throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(result));
            // Drops the final byte so that only whole 4-byte IDs remain.
            Array.Resize(ref result, result.Length - 1);
            var userIDs = new List<int>(rec.Param * 4);
            for (int i = 0; i < result.Length - 1; i += 4)
            {
                // Index i + 3 is the last byte of each 4-byte ID and is passed to the helper
                // together with the buffer.
                userIDs.Add(Convert.ToInt32(SensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3)));
            }
            return userIDs;
        }
        /// <summary>
        /// Get all UserID's out of a Sensor with extended mode.
        /// </summary>
        /// <returns>A List(Int32) that contain list of UserID's</returns>
        private List<SensorUser> GetUserIDsEx(int maxPacketSize, ProgressBar progressBar)
        {
            int ExModePacketSize;
            // Extended user list: 8 bytes per user, no item-size split and flag 0.
            var result = SendCommandAndGetResultExtended("8600000000", maxPacketSize, 0,
                progressBar, false, out ExModePacketSize);
            if (result == null)
                return new List<SensorUser>(0);
            var userIDs = new List<SensorUser>(result.Length / 8);
            for (int i = 0; i < result.Length - 1; i += 8)
            {
                // Any exception while decoding one entry, such as a short last record, skips that
                // entry without a message.
                try
                {
                    SensorUser sensorUser;
                    sensorUser = new SensorUser();
                    // An ID text that does not parse gives UserId -1 instead of dropping the user.
                    if (!int.TryParse(SensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3),
                        out sensorUser.UserId))
                        sensorUser.UserId = -1;

                    // Byte 4 holds the security level in its high nibble and the duress value in
                    // its low nibble.
                    byte b = result[i + 4];
                    sensorUser.SecurityLevel = (byte)(b >> 4);
                    sensorUser.Duress = (byte)(b & 0x0F);

                    // Byte 5 holds AuthenticationMode in its top 2 bits, AdministrationLevel in
                    // the next 2 and SubID in the low 4. For example, 0xB5 gives 2, 3 and 5. Bytes
                    // 6 and 7 are not read.
                    b = result[i + 5];
                    sensorUser.AuthenticationMode = (byte)(b >> 6);
                    b = (byte)(b & 0x3F);
                    sensorUser.AdministrationLevel = (byte)(b >> 4);
                    sensorUser.SubID = (byte)(b & 0x0F);

                    userIDs.Add(sensorUser);
                }
                catch
                {
                }
            }
            return userIDs;
        }
        private bool GetUserIDsExAsync(int maxPacketSize, ProgressBar progressBar, out List<SensorUser> userIDs)
        {
            // Starts as an empty list, so the caller gets an empty list, not null, when the module
            // reports no data.
            userIDs = new List<SensorUser>();
            int ExModePacketSize;
            var result = SendCommandAndGetResultExtended("8600000000", maxPacketSize, 0,
                progressBar, false, out ExModePacketSize);
            if (result == null)
               return true;
           // Same 8-byte layout as GetUserIDsEx, but it runs on the calling thread, a malformed ID
           // throws from Convert.ToInt32 instead of becoming -1, and the method returns true
           // whenever it returns at all.
           userIDs = new List<SensorUser>(result.Length / 8);
            for (int i = 0; i < result.Length - 1; i += 8)
            {
                SensorUser sensorUser;
                sensorUser = new SensorUser();
                sensorUser.UserId = Convert.ToInt32(
                    SensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3));

                byte b = result[i + 4];
                sensorUser.SecurityLevel = (byte)(b >> 4);
                sensorUser.Duress = (byte)(b & 0x0F);

                b = result[i + 5];
                sensorUser.AuthenticationMode = (byte)(b >> 6);
                b = (byte)(b & 0x3F);
                sensorUser.AdministrationLevel = (byte)(b >> 4);
                sensorUser.SubID = (byte)(b & 0x0F);

                userIDs.Add(sensorUser);
            }
            return true;
        }
        ///Overload
        private List<SensorUser> GetUserIDsEx(int maxPacketSize)
        {
            return GetUserIDsEx(maxPacketSize, null);
        }
        //Overload
        private List<SensorUser> GetUserIDsEx(ProgressBar progressBar)
        {
            // Fills in ExCommandPacketSize as the packet size limit.
            return GetUserIDsEx(ExCommandPacketSize, progressBar);
        }
        //Overload
        private List<SensorUser> GetUserIDsEx()
        {
            return GetUserIDsEx(ExCommandPacketSize);
        }
        /// <summary>
        /// Get templates from Sensor.
        /// </summary>
        /// <param name="id">User ID to get templates from Sensor.</param>
        /// <returns>A List(byte[]) that contain List of templates.</returns>
        private List<byte[]> GetTemplates(int id)
        {
            // Legacy template read for one user; the header's Size gives the length of the first
            // template block.
            string command = "14" + FormatID(id) + "0000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            // Not_Found returns null here, whereas GetTemplatesEx returns an empty list.
            if (rec.ScanState != ScanState.Not_Found)
            {                
                List<byte[]> templates = new List<byte[]>();
                while (true)
                {
                    byte[] result;
                    // Each block is Size bytes followed by a byte 10, which is checked and then
                    // removed.
                    _connection.GetResult(out result, rec.Size + 1);
                    if (result[result.Length - 1] != 10)
                        throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(result));
                    Array.Resize(ref result, result.Length - 1);
                    templates.Add(result);
                    // A Success state marks the last block; any other state means another 13-byte
                    // header follows with the next block's size.
                    if (rec.ScanState == ScanState.Success)
                        break;
                    else
                        rec = SensorRecord.Parse(_connection.GetResult(SensorPacketSize));
                }
                return templates;
            }
            return null;
        }
        /// <summary>
        /// Get templates form Sensor with extended mode.
        /// </summary>
        /// <param name="id">User ID to get templates from Sensor.</param>
        /// <returns>A List(byte[]) that contain List of templates.</returns>
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize, int flag, ProgressBar progressBar)
        {
            int ExModePacketSize;
            // Asks for the Size to be split into an item count and item size, so ExModePacketSize
            // comes back as the length of one template.
            byte[] result = SendCommandAndGetResultExtended(
                "89" + FormatID(id), maxPacketSize, flag, progressBar, true, out ExModePacketSize);
            var templates = new List<byte[]>();
            if (result != null)
            {
                // Cuts the data into ExModePacketSize chunks; for example, 768 bytes with an item
                // size of 384 give two templates.
                for (int i = 0; i < result.Length - 1; i += ExModePacketSize)
                {
                    var template = new byte[ExModePacketSize];
                    Array.Copy(result, i, template, 0, ExModePacketSize);
                    templates.Add(template);
                }
            }
            return templates;
        }
        //Overload
        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize)
        {
            return GetTemplatesEx(id, maxPacketSize, 0, null);
        }
        //Overload
        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar)
        {
            return GetTemplatesEx(id, ExCommandPacketSize, 0, progressBar);
        }
        //Overload
        private List<byte[]> GetTemplatesEx(int id)
        {
            return GetTemplatesEx(id, ExCommandPacketSize);
        }
        /// <summary>
        /// Get fp BMP image data from Sensor in compatibility mode.
        /// </summary>
        /// <param name="progressBar"></param>
        /// <returns>A byte[] that contain image</returns>
        private byte[] GetImage(ProgressBar progressBar)
        {
            // Legacy image read: a header, then Size bytes and a final byte 10.
            string command = "20000000000000000000";
            try
            {
                string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
                SensorRecord rec = SensorRecord.Parse(record);
                if (rec.ScanState == ScanState.Success)
                {
                    if (progressBar != null)
                    {
                        progressBar.Value = 0;
                        progressBar.Minimum = 0;
                        // The maximum is Size + 1 because the final byte 10 is read too.
                        progressBar.Maximum = rec.Size + 1;
                        // The connection moves the bar while it reads; the finally block detaches
                        // it even when the read throws.
                        _connection.ProgressBar = progressBar;
                    }
                    byte[] result;
                    _connection.GetResult(out result, rec.Size + 1);
                    if (result[result.Length - 1] != 10)
                        throw new InvalidRecordException(System.Text.Encoding.GetEncoding(1252).GetString(result));
                    Array.Resize(ref result, result.Length - 1);
                    return result;
                }
                else
                    return null;
            }
            finally
            {
                // Runs on every exit, so a later read never updates a bar left over from this
                // call.
                _connection.ProgressBar = null;
            }
        }
        //Overload
        private byte[] GetImage()
        {
            return GetImage(null);
        }
        /// <summary>
        /// Get fp BMP image data from Sensor in Exended mode.
        /// </summary>
        /// <param name="maxPacketSize"></param>
        /// <param name="progressBar"></param>
        /// <returns>A byte[] that contain image</returns>
        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int ExModePacketSize;
            // The result is the packet bodies joined in order, or null when the module reports
            // size 0.
            return SendCommandAndGetResultExtended("8400000000", maxPacketSize, 0, progressBar, false, out ExModePacketSize);
        }
        //Overload
        private byte[] GetImageEx(int maxPacketSize)
        {
            return GetImageEx(maxPacketSize, null);
        }
        //Overload
        private byte[] GetImageEx(ProgressBar progressBar)
        {
            return GetImageEx(ExCommandPacketSize, progressBar);
        }
        //Overload
        private byte[] GetImageEx()
        {
            return GetImageEx(ExCommandPacketSize);
        }
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            // Reads the text as two-character hexadecimal pairs in written order, so "0A01" gives
            // {0x0A, 0x01}; an odd last character is ignored.
            byte[] result = new byte[value.Length / 2];
            int index = 0;
            for (int i = 0; i < value.Length - 1; i += 2)
            {
                result[index] = Convert.ToByte(value.Substring(i, 2), 16);
                index++;
            }
            return result;
        }
        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            // Pixel count; it also goes into the raw-size header field.
            int count = bitmap.Width * bitmap.Height;
            byte[] wsqImageData;
            // Each buffer holds a 28-byte header, the packed pixels and a final byte 10. For
            // example, a 256x360 Gray image takes 92160 + 29 = 92189 bytes, with pixels at
            // 28..92187.
            switch (imageFormat)
            {
                case TorleTor.ImageFormat.Binary:
                    wsqImageData = new byte[(count / 8) + 30];
                    break;
                case TorleTor.ImageFormat.Gray:
                    wsqImageData = new byte[count + 29];
                    break;
                case TorleTor.ImageFormat.Gray4Bit:
                    wsqImageData = new byte[(count / 2) + 29];
                    break;
                default:
                    wsqImageData = new byte[count + 29];
                    break;
            }
            //Compressed image width
            string temp = Format(bitmap.Width);
            // Each header field is the first four bytes parsed from Format's text, copied into its
            // own 4-byte slot.
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 0, 4);
            //Compressed image height
            temp = Format(bitmap.Height);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 4, 4);
            //Horizontal start point
            temp = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 8, 4);
            //Vertical start point
            temp = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 12, 4);
            //Image set(Binary, Gray, Gray4Bit)
            temp = Format((int)imageFormat - 48); //'0'-imageformat
            // Subtracting 48, the code of '0', turns a digit-character value into its number, so
            // 49 becomes 1.
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 16, 4);
            //RAW Image size
            temp = Format(count);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 20, 4);
            //WSQ Compression Ratio
            temp = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(temp), 0, wsqImageData, 24, 4);
            // Pixel data starts right after the seven 4-byte header fields.
            int bitmapIndex = 28;
            switch (imageFormat)
            {
                case TorleTor.ImageFormat.Binary:
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        // Packs eight pixels per byte, with the leftmost pixel in the highest bit;
                        // only pure black sets a bit, so black followed by seven white pixels
                        // gives 0x80. Columns after the last full group of eight are not written.
                        for (int j = 0; j + 8 <= bitmap.Width; j += 8)
                        {
                            byte pixelValue = 0;
                            for (int k = 0; k < 8; k++)
                            {
                                pixelValue <<= 1;
                                if (bitmap.GetPixel(j + k, i).ToArgb() == Color.Black.ToArgb())
                                    pixelValue |= 1;
                            }
                            wsqImageData[bitmapIndex] = pixelValue;
                            bitmapIndex++;
                        }
                    }
                    break;
                case TorleTor.ImageFormat.Gray:
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        for (int j = 0; j < bitmap.Width; j++)
                        {
                            // Only the blue channel is stored as the grey level.
                            wsqImageData[bitmapIndex] = bitmap.GetPixel(j, i).B;
                            bitmapIndex++;
                        }
                    }
                    break;
                case TorleTor.ImageFormat.Gray4Bit:
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        int tempi = 0;
                        for (int j = 0; j < bitmap.Width / 2; j++)
                        {
                            // Packs two pixels per byte, with the top 4 bits of the left pixel
                            // high and the top 4 bits of the right pixel low; blue values 0xAB and
                            // 0x3C give 0xA3. With an odd width the last column is left out.
                            byte p1 = (byte)(bitmap.GetPixel(tempi, i).B & 0xF0);
                            byte p2 = (byte)((byte)(bitmap.GetPixel(tempi + 1, i).B & 0xF0) >> 4);
                            byte pixelValue = (byte)(p1 | p2);
                            wsqImageData[bitmapIndex] = pixelValue;
                            tempi += 2;
                            bitmapIndex++;
                        }
                    }
                    break;
            }
            // The final byte 10 ends the block; EnrollByImage sends a length that leaves it out.
            wsqImageData[wsqImageData.Length - 1] = 10;
            return wsqImageData;
        }
        private bool SaveParameter(int id, int value)
        {
            // Persists with SaveSystemParameters only after the module accepts the write; the
            // result of the save is not checked.
            if (WriteParameter(id, value) == ScanState.Success)
            {
                SaveSystemParameters();
                return true;
            }
            return false; ;
        }
        private ScanState WriteParameter(int id, int value)
        {
            string command;
            // The value goes in through Format and the parameter id through FormatFlag; only the
            // reply's state is returned.
            command = "0100000000" + Format(value) + FormatFlag(id);
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            return rec.ScanState;
        }
        /// <summary>
        /// Get parameter from module
        /// </summary>
        /// <param name="id">Param id</param>
        /// <returns>Value of mode</returns>
        protected override int ReadParameter(int id)
        {
            string command;
            // The parameter value comes back in the reply's Size field; the state is not checked,
            // so a failed read returns whatever Size holds.
            command = "030000000000000000" + FormatFlag(id);
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            return rec.Size;
        }
        private bool ResetModule(bool checkResult)
        {
            string command = "D000000000000000000000";
            // With checkResult false the command is only sent and true is returned, which is how
            // SetBaudRate uses it before it changes the connection rate. With true, only a
            // Scan_Success state counts as success.
            if (checkResult)
            {
                string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
                SensorRecord rec = SensorRecord.Parse(record);
                return rec.ScanState == ScanState.Scan_Success;
            }
            else
            {
                _connection.SendCommand(command);
                return true;
            }
        }
        private bool WaitForSensorToBeReady()
        {
            bool result = false;
            // Up to RetryCount rounds, each polling IsBusy every 50 ms until it answers without
            // throwing or ReadTimeout milliseconds have passed; what IsBusy returns is ignored.
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                int tick = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        result = true;
                    }
                    catch
                    {
                    }
                    if (result)
                        break;
                    bool IsTimedOut = false;
                    int tick2 = Environment.TickCount;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue, and the
                    // unchecked difference still gives the elapsed time: tick = int.MaxValue - 10
                    // and tick2 = int.MinValue + 39 give 50 ms. Equal ticks count as not timed
                    // out.
                    if (tick2 > tick)
                        IsTimedOut = tick2 - tick >= _connection.ReadTimeout;
                    else if (tick2 < tick)
                        IsTimedOut = unchecked(tick2 - tick) >= _connection.ReadTimeout;
                    if (IsTimedOut)
                        break;
                    Thread.Sleep(50);
                }
                if (result)
                    break;
            }
            return result;
        }
        private int GetUserInputTimeout()
        {
            // Converts seconds to milliseconds and adds the base read timeout, so 30 s with 1000
            // ms gives 31000 ms.
            return _userInputTimeout * 1000 + _connection.ReadTimeout;
        }
        private void LoadSensorType()
        {
            // The value of parameter 104 is cast straight to SensorType.
            SensorType = (SensorType)ReadParameter(104);
        }
        private void LoadVersion()
        {
            string command;
            // Same parameter read as ReadParameter, but the raw reply text is kept because the
            // version is taken from single characters of it.
            command = "030000000000000000" + FormatFlag(110);
            string result = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(result);
            if (rec.ScanState == ScanState.Success)
            {
                string firm = "SFM";
                // Characters 9 and 6 each append a two-digit group to the model text; a letter
                // outside the listed cases adds nothing.
                switch (result[9])
                {
                    case 'A':
                        firm += "30";
                        break;
                    case 'B':
                        firm += "35";
                        break;
                }
                switch (result[6])
                {
                    case 'A':
                        firm += "00";
                        break;
                    case 'B':
                        firm += "10";
                        break;
                    case 'C':
                        firm += "20";
                        break;
                    case 'D':
                        firm += "30";
                        break;
                    case 'E':
                        firm += "40";
                        break;
                    case 'F':
                        firm += "50";
                        break;

                }
                // Character 8 becomes the part before the dot and character 7 the part after it,
                // so '1' and '8' give "1.8", the value extended transfers compare against.
                _firmwareVer = result[8].ToString() + "." + result[7].ToString();
                firm += " V" + _firmwareVer;
                SensorVersion = firm;
            }
            else
            {
                // A failed read clears SensorVersion but leaves _firmwareVer as it was.
                SensorVersion = string.Empty;
            }
        }
        #endregion
        public override SensorRecord CancelCommand()
        {
            string command = "6000000000000000000000";
            // Returns the module's reply without checking its state.
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            return rec;
        }
        /// <summary>
        /// Check whether sensor is still busy
        /// </summary>
        /// <returns></returns>
        public override bool IsBusy()
        {
            string command;
            command = "0400000000000000000000";
            // If the first reply is not Success, the input is cleared and the command is sent once
            // more; the second reply is used whatever its state. Exceptions from the connection
            // pass through, and WaitForSensorToBeReady and FindBaudRate rely on that.
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            if (rec.ScanState != ScanState.Success)
            {
                _connection.ClearInputBuffer();
                record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
                rec = SensorRecord.Parse(record);
            }
            // The module counts as busy only when Param is 0x34.
            return rec.Param == 0x34;
        }
        /// <summary>
        /// Enroll by scanning finger
        /// </summary>
        /// <param name="id"></param>
        /// <param name="enrollOption"></param>
        /// <returns></returns>
        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            // Reads the enroll mode again while it is None, 50 reads at most; if it is still None,
            // the switch below throws HardwareException.
            SensorEnrollMode enrollMode = GetEnrollMode();
            int retry = 0;
            while (enrollMode == SensorEnrollMode.None && ++retry < 50)
                enrollMode = GetEnrollMode();

            string strOption;
            // The option code ends the command; options that are not listed send "00".
            switch (enrollOption)
            {
                case EnrollOptions.Add_New:
                    strOption = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    strOption = "79";
                    break;
                case EnrollOptions.Continue:
                    strOption = "74";
                    break;
                case EnrollOptions.Check_ID:
                    strOption = "70";
                    break;
                case EnrollOptions.Check_Finger:
                    strOption = "84";
                    break;
                default:
                    strOption = "00";
                    break;
            }
            string strID= FormatID(id);
            string command = "05" + strID + "00000000" + strOption;
            SendNotification(SensorNotification.PunchSensor);
            switch (enrollMode)
            {
                // One request, one reply, one enroll step.
                case SensorEnrollMode.OneTime:
                    {
                        SetEnrollSteps(1);
                        byte[] enroll_result = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);                        
                        SensorRecord sensor_result = SensorRecord.Parse(enroll_result);
                        SendNotification(SensorNotification.GetYourHandFromSensor);
                        SendEnrollResult(sensor_result.ScanState, 1);
                       return sensor_result;
                    }
                // One request with two replies: the second is read without sending anything, after
                // the user is told to place the finger again.
                case SensorEnrollMode.TwoTime:
               case SensorEnrollMode.TwoTemplates:
                    {
                        SetEnrollSteps(2);
                        byte[] enroll_result = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
                        SensorRecord sensor_result = SensorRecord.Parse(enroll_result);
                        SendEnrollResult(sensor_result.ScanState, 1);
                        if (sensor_result.ScanState != ScanState.Success)
                        {
                            SendNotification(SensorNotification.GetYourHandFromSensor);
                            return sensor_result;
                        }
                        SendNotification(SensorNotification.GetYourHandAndPunchAgain);
                        enroll_result = GetResultWithUserInputTimeout(SensorPacketSize);
                        sensor_result = SensorRecord.Parse(enroll_result);
                        SendEnrollResult(sensor_result.ScanState, 2);
                        return sensor_result;
                    }
                // The second scan is a new request with option 74, the same code
                // EnrollOptions.Continue uses.
                case SensorEnrollMode.TwoTimeWith2Request:
                case SensorEnrollMode.TwoTemplatesWith2Request:
                    {
                        SetEnrollSteps(2);
                        byte[] enroll_result = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
                        SensorRecord sensor_result = SensorRecord.Parse(enroll_result);
                        SendEnrollResult(sensor_result.ScanState, 1);
                        // A failed first scan returns without the GetYourHandFromSensor
                        // notification that the TwoTime branch sends.
                        if (sensor_result.ScanState != ScanState.Success)
                            return sensor_result;
                        command = "05" + strID + "0000000074";
                        SendNotification(SensorNotification.GetYourHandAndPunchAgain);
                        enroll_result = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
                        sensor_result = SensorRecord.Parse(enroll_result);
                        SendEnrollResult(sensor_result.ScanState, 2);
                        return sensor_result;
                    }
                default:
                    throw new HardwareException("Unknown SensorEnrollMode");
            }
        }
        /// <summary>
        /// Enroll by BMP image
        /// </summary>
        /// <param name="id"></param>
        /// <param name="enrollOption"></param>
        /// <param name="bitmap"></param>
        /// <param name="imageFormat"></param>
        /// <returns></returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap,
            ImageFormat imageFormat)
        {
            // Packs the bitmap into the header, pixel and final-byte layout, then sends it through
            // the byte[] overload.
            byte[] imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }        
        /// <summary>
        /// Enroll by WSQ image data
        /// </summary>
        /// <param name="id"></param>
        /// <param name="enrollOption"></param>
        /// <param name="imageData"></param>
        /// <returns></returns>
        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            string strOption = string.Empty;
            // Check_Finger is not listed here, so it sends "00", unlike in EnrollByScan.
            switch (enrollOption)
            {
                case EnrollOptions.Add_New:
                    strOption = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    strOption = "79";
                    break;
                case EnrollOptions.Continue:
                    strOption = "74";
                    break;
                case EnrollOptions.Check_ID:
                    strOption = "70";
                    break;
                case EnrollOptions.None:
                    strOption = "00";
                    break;
                default:
                    strOption = "00";
                    break;
            }
            string strID= FormatID(id);
            // The length leaves out the final byte 10 added by ConvertToImageData, so a 92189-byte
            // buffer is announced as 92188; the whole buffer, final byte included, is then sent.
            string command = "06" + strID + Format(imageData.Length - 1) + strOption;
            _connection.SendCommand(command);
            _connection.SendData(imageData);
            // Only the reply read gets the user input timeout; unlike the shared helper, there is
            // no cancel exchange on failure.
            int temp = _connection.ReadTimeout;
            _connection.ReadTimeout = GetUserInputTimeout();
            byte[] result;
            try
            {
                _connection.GetResult(out result, SensorPacketSize);
                _connection.ReadTimeout = temp;
            }
            catch
            {
                _connection.ReadTimeout = temp;
                throw;
            }
            return SensorRecord.Parse(result);
        }
        /// <summary>
        /// Identify finger
        /// </summary>
        /// <returns></returns>
        public override SensorRecord Identify()
        {
            string command = "11000000000000000000";
            // Waits for a finger under the user input timeout, including the cancel handling of
            // the shared helper.
            byte[] record = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        /// <summary>
        /// Verify whether scaned finger match with template
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public override SensorRecord Verify(int id)
        {
            string strID = FormatID(id);
            string command = "08" + strID + "0000000000";
            // Same user-input wait as Identify, for one user ID.
            byte[] record = SendCommandAndGetResultWithUserInputTimeout(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override SensorRecord DeleteByScan()
        {
            string command = "1E000000000000000000";
            // Uses the normal read timeout, unlike Identify and Verify.
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override SensorRecord DeleteByID(int id)
        {
            string strID = FormatID(id);
            string command = "16" + strID + "0000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override SensorRecord DeleteTemplate(int id, int index)
        {
            string strID = FormatID(id);
            string strIndex = Format(index);
            // The template index goes into the data field and 70 into the option field of the
            // delete command.
            string command = "16" + strID + strIndex + "70";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            // Matches the template against the user's stored ones; on Success the reply's Size is
            // used as the index of the template to delete. Any other state returns the verify
            // record unchanged.
            SensorRecord rec = VerifybyTemplate(id, template);
            if (rec.ScanState == ScanState.Success)
            {
                rec = DeleteTemplate(id, rec.Size);
                return rec;

            }
            else
                return rec;
        }

        public override SensorRecord DeleteAllTemplates()
        {
            // Sends the same command string as DeleteAllUsers.
            string command = "17000000000000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }

        public override SensorRecord DeleteAllUsers()
        {
            string command = "17000000000000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            // Always takes the extended path with the default packet size.
            return GetUserIDsEx(progressBar);
        }
        public override List<SensorUser> GetUserIDList()
        {
            return GetUserIDList(null);
           
        }

        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            // Returns true whenever GetUserIDsExAsync returns.
            return GetUserIDsExAsync(ExCommandPacketSize, null, out users);
        }
        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            // Serial connections try the legacy read first, and any exception latches extended
            // mode and falls through; other connections go straight to the extended read. The
            // legacy read returns null for an unknown user, while the extended one returns an
            // empty list.
            if (_connection is SerialConnection && !_useExtendedMode)
            {
                try
                {
                    return GetTemplates(id);
                }
                catch
                {
                    _useExtendedMode = true;
                }
            }
            return GetTemplatesEx(id, progressBar);
        }

        public override List<byte[]> GetUserTemplates(int id)
        {
            return GetUserTemplates(id, null);
        }

        public override int GetEnrolledFingerprintTemplatesCount()
        {
            // The enrolled count is read from parameter 115; IsEmpty builds on it.
            return ReadParameter(115);
        }
        public override int GetAvailableFingerprintTemplatesCount()
        {
            // The free-slot count is read from parameter 116.
            return ReadParameter(116);
        }
        public override int GetUserTemplatesCount(int id)
        {
            string strID = FormatID(id);
            string command = "19" + strID + "0000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            var rec = SensorRecord.Parse(record);
            // Gives 0 for an unknown user, Size for Exist_ID and -1 for any other state.
            if (rec.ScanState == ScanState.Not_Found)
                return 0;
            else if (rec.ScanState == ScanState.Exist_ID)
                return rec.Size;
            else
                return -1;
        }

        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            string commandOption = string.Empty;
            switch (enrollOption)
            {
                case EnrollOptions.Add_New:
                    commandOption = "71";
                    break;
                case EnrollOptions.Auto_ID:
                    commandOption = "79";
                    break;
                case EnrollOptions.Continue:
                    commandOption = "74";
                    break;
                case EnrollOptions.Check_ID:
                    commandOption = "70";
                    break;
                case EnrollOptions.Check_Finger:
                    commandOption = "84";
                    break;
                default:
                    commandOption = "00";
                    break;
            }
            string strID = FormatID(id);
            // The length is taken before the final byte is appended, so it leaves it out.
            string strLength = Format(template.Length);
            string command = "07" + strID + strLength + commandOption;
            // Array.Resize allocates a new array here, so the caller's template is not modified.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = 10;
            _connection.SendCommand(command);
            _connection.SendData(template);
            // The reply is read under the normal timeout.
            string result = _connection.GetResult(SensorPacketSize);
            return SensorRecord.Parse(result);
        }
        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            bool success = false;
            byte[] result = null;
            if (_connection is SerialConnection && !_useExtendedMode)
            {
                try
                {
                    // A legacy read that returns null on a non-success state still counts as
                    // success, so null is returned and the extended path is not tried.
                    result = GetImage(progressBar);
                    success = true;
                }
                catch
                {
                    _useExtendedMode = true;
                }
            }
            if (!success)
            {
                // Exceptions from the extended read pass through to the caller.
                result = GetImageEx(progressBar);
                success = true;
            }
            if (success && result != null)
                return result;
            return null;
        }
        //Overload
        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage(null);
        }
        public override ImageFormat GetImageFormat()
        {
            return (ImageFormat)ReadParameter(108);
        }
        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter(108, (int)format) == ScanState.Success;
        }
        public override bool SetBaudRate(int baudRate)
        {
            // Rounds down to the nearest supported rate and picks the module code '1' to '5';
            // 100000 becomes 57600 with '4', and anything below 19200 becomes 9600 with '1'.
            int modulebaudRate = '1';
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                modulebaudRate = '5';
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                modulebaudRate = '4';
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                modulebaudRate = '3';
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                modulebaudRate = '2';
            }
            else
            {
                baudRate = 9600;
                modulebaudRate = '1';
            }
            // Only after the new rate is persisted are the module reset, the local rate switched
            // and readiness awaited; true is returned even if the wait runs out.
            if (SaveParameter(113, modulebaudRate))
            {
                ResetModule(false);
                _connection.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }
            return false;
        }
        public override void Restart()
        {
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }
        public override int FindBaudRate()
        {
            // Rates are tried in this order, and the first one at which IsBusy answers without an
            // exception within RetryCount attempts wins. Returns 0 if none answers, leaving the
            // connection at 19200.
            int[] Speeds = new int[] { 57600, 9600, 115200, 38400, 19200 };
            int speedIndex = 0;
            int speed = 0;
            for (speedIndex = 0; speedIndex < Speeds.Length; speedIndex++)
            {
                _connection.BaudRate = Speeds[speedIndex];
                int counter = 0;
                while (true)
                {
                    try
                    {
                        IsBusy();
                        speed = Speeds[speedIndex];
                        return speed;
                    }
                    catch
                    {
                        counter++;
                        if (counter == _connection.RetryCount)
                        {
                            break;
                        }
                        else
                            continue;
                    }
                }
            }
            return speed;
        }
        public override bool SetUserInputTimeout(int timeOut)
        {
            // Accepts 1 to 20 seconds and writes the value as a character code, timeOut + 48, so 5
            // becomes 53; the local value changes only after the module accepts it.
            if ((timeOut >= 1) && (timeOut <= 20))
            {
                if (WriteParameter(98, timeOut + 48) == ScanState.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Set rotate image state
        /// </summary>
        /// <param name="rotateImage">Rotate image state</param>
        /// <returns></returns>
        public override bool SetRotateImageState(bool rotateImage)
        {
            // Writes the character codes '1' or '0' (49 or 48) and persists them through
            // SaveParameter.
            int mode = rotateImage ? '1' : '0';
            return SaveParameter(119, mode);
        }
        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            string strID= FormatID(id);
            // The final byte 10 is appended to a new array, and the length sent leaves it out.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = 10;
            string strTempLen= Format(template.Length - 1);
            string command = "10" + strID + strTempLen + "00";
            _connection.SendCommand(command);
            _connection.SendData(template);
            string record = _connection.GetResult(SensorPacketSize);
            return SensorRecord.Parse(record);
        }
        public override bool SetRotation(int degree)
        {
            // Maps the angle to '1'..'6' in 15-degree bands, so 40 gives '3'; negative angles and
            // angles above 90 end up as '1'.
            int value = '1';
            if (degree <= 15)
                value = '1';
            else if (degree <= 30)
                value = '2';
            else if (degree <= 45)
                value = '3';
            else if (degree <= 60)
                value = '4';
            else if (degree <= 75)
                value = '5';
            else if (degree <= 90)
                value = '6';
            return SaveParameter(120, value);
        }
        public override bool GetFreeScanState()
        {
          // Compares with the character code of '1' (49), matching the values SetFreeScanState
          // writes.
          return ReadParameter(132) == '1';
        }
        public override bool SetFreeScanState(bool enable)
        {
            return WriteParameter(132, enable ? '1' : '0') == ScanState.Success;
        }
        public override SensorEnrollMode GetEnrollMode()
        {
           return (SensorEnrollMode)ReadParameter(101);
        }

        /// <summary>
        /// Each mode getter casts the parameter value to its enum, and each setter writes the enum
        /// value as it is and reports only whether the reply was Success; none of these setters
        /// calls SaveSystemParameters.
        /// </summary>
        public override FastMode GetFastMode()
        {
            return (FastMode)ReadParameter(147);
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            return WriteParameter(147, (int)fastMode) == ScanState.Success;
        }
        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
           return (EnrollDisplacementMode)ReadParameter(138);
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
          return WriteParameter(138, (int)enrollDisplacementMode) == ScanState.Success;
        }
        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            return (FreeScanDelayMode)ReadParameter(145);
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
           return WriteParameter(145, (int)freeScanDelayMode) == ScanState.Success;
        }
        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
           return (MatchingTimeoutMode)ReadParameter(136);
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            return WriteParameter(136, (int)matchingTimeoutMode) == ScanState.Success;
        }
        public override RotateImageMode GetRotateImageMode()
        {
           return (RotateImageMode)ReadParameter(119);
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            return WriteParameter(119, (int)rotateImageMode) == ScanState.Success;
        }
        public override LighteningCondition GetLighteningCondition()
        {
            return (LighteningCondition)ReadParameter(144);
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            return WriteParameter(144, (int)lightMode) == ScanState.Success;
        }
        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            return WriteParameter(101, (int)enrollMode) == ScanState.Success;
        }
        public override bool IsEmpty()
        {
            int fpCount = GetEnrolledFingerprintTemplatesCount();
            // Empty means exactly zero enrolled templates.
            bool isEmpty = fpCount == 0 ? true : false;
            return isEmpty;
        }
        public override void Prepare()
        {
            // Loads the version first, so _firmwareVer is set before any extended transfer, then
            // the sensor type, then applies the 10-second input timeout, ignoring whether that
            // write succeeds.
            LoadVersion();
            LoadSensorType();
            SetUserInputTimeout(DefaultUserInputTimeout);
        }

        public override void ApplySettings()
        {
            // Pushes the base-class ImageFormat and IsFreeScan values to the module, ignoring both
            // results.
            SetImageFormat(ImageFormat);
            SetFreeScanState(IsFreeScan);
        }
        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            return GetUserTemplate(id, templateIndex, null);            
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, System.Windows.Forms.ProgressBar progressBar)
        {
            return GetUserTemplate(id, templateIndex, ExCommandPacketSize, progressBar);            
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, System.Windows.Forms.ProgressBar progressBar)
        {
            // Packs the index above the packet size: index 2 with 512 gives (2 << 16) + 512 =
            // 131584, which is passed as maxPacketSize with flag 1. Only the first template is
            // returned, and an empty result makes the list indexer throw
            // ArgumentOutOfRangeException.
            templateIndex = templateIndex << 16;
            int flag = templateIndex + maxPacketSize;            
            return GetTemplatesEx(id, flag, 1, progressBar)[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }
        public override ScanState SaveSystemParameters()
        {
            string command;
            // Asks the module to persist its current parameters and returns the reply's state.
            command = "0200000000000000000000";
            string record = _connection.SendCommandAndGetResult(command, SensorPacketSize);
            SensorRecord rec = SensorRecord.Parse(record);
            return rec.ScanState;
        }

        public override SensorRecord Disable()
        {
           // Returns a Success record stamped with the current local time without contacting the
           // module.
           return new SensorRecord() { DateTime = DateTime.Now, ScanState = ScanState.Success };
           
        }

        public override SensorRecord Enable()
        {
            // Like Disable, it builds a Success record locally and sends nothing.
            return new SensorRecord() { DateTime = DateTime.Now, ScanState = ScanState.Success };
        }

        #region Not supported by this device

        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            // Every member in this region throws NotImplementedException for this module.
            throw new NotImplementedException();
        }

        public override DateTime GetDateTime()
        {
            throw new NotImplementedException();
        }

        public override int GetFingerPrintIndex(int userId, byte[] template)
        {
            throw new NotImplementedException();
        }

        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            throw new NotImplementedException();
        }

        public override SensorRecord ResetConfigs()
        {
            throw new NotImplementedException();
        }

        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            throw new NotImplementedException();
        }

        public override bool SetDateTime(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
