/*
 * Drives a fingerprint sensor over a Connection by sending commands written as hex text and
 * parsing the fixed 13-byte replies with ZkSensorRecord. Most short operations, such as verify,
 * delete and parameter reads and writes, send one command and parse one reply. Bulk reads of user
 * lists, templates and images go through the SendCommandAndGetResultExtended* helpers; most of
 * these send an opening command, read a header whose Param is the packet count, then request
 * packets in turn and join them into one array. These helpers retry on most failures up to a retry
 * limit and clear the input buffer between tries, but OperationCanceledException always passes
 * straight through. Settings live in numbered sensor parameters reached through ReadParameter and
 * WriteParameter, and state shared between calls is the connection and its ReadTimeout, the cached
 * enroll mode, the user-input seconds and the switch that moves template reads to extended mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Enum;

namespace TorleTor
{
    public class ZkSensor : Sensor
    {
        #region Propertyies

        /// <summary>
        /// Raises when progress value changes
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;

        #endregion

        #region Field Members
        /// <summary>
        /// Length of every fixed reply record read with SendCommandAndGetResult. The extended
        /// helpers also strip embedded records in 13-byte steps, and the inline template read asks
        /// for 13 + 1664 bytes.
        /// </summary>
        private const int SensorPacketSize = 13;
        /// <summary>
        /// Serves three roles. It is the connection's ReadInCompleteTimeOut set in the constructor
        /// and the number of read attempts in GetTemplates. It is also the byte value 10 that is
        /// appended to outgoing template and image data and required as the last byte of incoming
        /// user lists and templates.
        /// </summary>
        private const int DefaultUserInputTimeout = 10;
        /// <summary>
        /// User input timeout in seconds, which GetUserInputTimeout turns into milliseconds. It
        /// changes only through SetUserInputTimeout, and only after the sensor accepts the new
        /// value.
        /// </summary>
        private int _userInputTimeout = 30;
        /// <summary>
        /// Packet size that the public wrappers pass as maxPacketSize. Most extended helpers assign
        /// their own value to that parameter on entry (4096, or 0 in one overload), and the number
        /// placed in their command strings comes from that assignment.
        /// </summary>
        private const int ExCommandPacketSize = 512;
        /// <summary>
        /// Length of one template in bytes. SendCommandAndGetResultExtendedJustForTemplate reads
        /// SensorPacketSize + 1664 bytes per exchange, that is, one reply record followed by one
        /// template.
        /// </summary>
        public const int TemplateSize = 1664;
        /// <summary>
        /// Cached enroll mode. It starts as UnKnown, and EnrollByScan reads it from parameter 101
        /// the first time it finds the field equal to the enum's zero value. SetEnrollMode writes
        /// the parameter without updating this field.
        /// </summary>
        private SensorEnrollModeZk _enrollMode;
        /// <summary>
        /// Becomes true the first time the plain template read throws on a serial connection. From
        /// then on, GetUserTemplates goes straight to the extended read for the rest of this
        /// instance's life.
        /// </summary>
        private bool _useExtendedMode;
        /// <summary>
        /// True only while one of the two user-input-timeout reads is running. Both of them reset
        /// it in a finally block, so it is false again even when the read throws.
        /// </summary>
        private bool _isInSendCommandAndGetResultWithUserInputTimeout;
        /// <summary>
        /// Firmware version text built by LoadVersion from two characters of the parameter 110
        /// reply, joined with a dot.
        /// </summary>
        private string _firmwareVer;
        #endregion
        #region Constructors
        /// <summary>
        /// The supplied connection is passed through ConnectionFactory, and the created one is used
        /// from here on. ReadTimeout starts at 1000 ms, and GetUserInputTimeout adds it to the
        /// user-input seconds, so the default user wait is 30 * 1000 + 1000 = 31000 ms.
        /// </summary>
        public ZkSensor(Connection connection, ProtocolType protocolType)
        {
            _connection = ConnectionFactory.CreateConnection(connection);
            _connection.Owner = this;
            _connection.ReadTimeout = 1000;
            _connection.ReadInCompleteTimeOut = DefaultUserInputTimeout;
            SetProtocol(protocolType, 1);
            _enrollMode = SensorEnrollModeZk.UnKnown;
        }
        #endregion
        #region Instance Methods
        #region Native Private Methods

        /// <summary>
        /// Send Command And MeanWhile till user input his fingerprint to sensor
        /// this method disable timeout that is maybe set before .
        /// </summary>
        /// <param name="command"></param>
        /// <param name="resultLength"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultWithUserInputTimeout(string command, int resultLength)
        {
            // Serves a command whose reply only arrives after the user touches the sensor: the
            // read timeout is raised to GetUserInputTimeout for this one exchange and restored on
            // both the success and the error path. On cancellation it sends the code-78 command,
            // and when that reply reports Canceled it reads one more reply so it is consumed.
            // Every failure ends by rethrowing the original exception.
            try
            {
                _isInSendCommandAndGetResultWithUserInputTimeout = true;
                // Captured before the change because GetUserInputTimeout adds the current
                // ReadTimeout. With 1000 ms and 30 s the new timeout is 31000 ms, and this saved
                // 1000 is what gets restored.
                int temp = _connection.ReadTimeout;
                _connection.ReadTimeout = GetUserInputTimeout();
                byte[] result;

                try
                {
                    _connection.SendCommand(command);
                    _connection.GetResult(out result);
                    _connection.ReadTimeout = temp;
                }
                catch (Exception ex)
                {
                    _connection.ReadTimeout = temp;
                    if (ex is OperationCanceledException)
                    {
                        ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult("78000000000000000000", SensorPacketSize));
                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            byte[] dummy;
                            record = ZkSensorRecord.Parse(_connection.GetResult(out dummy));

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
        /// Same timeout handling as SendCommandAndGetResultWithUserInputTimeout, but it only reads
        /// a reply of resultLength bytes to a command already sent. On cancellation it sends the
        /// code-60 command instead, and drains one 13-byte reply when the state is Canceled.
        /// </summary>
        private byte[] GetResultWithUserInputTimeout(int resultLength)
        {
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
                        ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult("60000000000000000000", SensorPacketSize));
                        if (record.ScanStateZk == ScanStateZk.Canceled)
                        {
                            record = ZkSensorRecord.Parse(_connection.GetResult(SensorPacketSize));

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
        /// Extended Data Transfer Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="flag"></param>
        /// <param name="progressBar"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultExtendedGetImage(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // The maxPacketSize argument is replaced by 4096, and a retryCount of 0 means the
            // inherited RetryCount. A Success reply with Size 0 returns null. Any other state
            // throws InvalidDataInRecordException, which the outer catch counts as a retry like
            // every other failure except OperationCanceledException.
            maxPacketSize = 4096;
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            // The opening command is the command byte as two lowercase hex digits (0x83 or 0x84
            // from the callers here), then FormatID(0) and FormatID(4096) as eight digits each,
            // then the flag.
            string commandString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            // Kept so that every outer retry restarts from the opening command, because
            // commandString is overwritten by the packet requests below.
            string openingCommand = commandString;
            int resendCount = 0;
            bool isFirst = true;
            // Cleared at the start of each transfer. The packet loop checks it after each chunk
            // and stops with OperationCanceledException once it is set.
            _operationCanceled = false;
            ExModePacketSize = 0;

            while (true)
            {
                int packetIndex;
                byte[] result = null;
                int receivedDataIndex;
                commandString = openingCommand;
                
                try
                {
                    ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return result;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        // With CalculateDataSizeInExMode, the reply Size holds two 16-bit halves:
                        // the low half is the packet size and the high half the packet count. For
                        // Size 0x00100200 that gives packets of 0x200 = 512 bytes, 0x10 = 16
                        // packets and an 8192-byte result.
                        if (CalculateDataSizeInExMode)
                        {
                            ExModePacketSize = (int)record.Size & 0xFFFF; // take LSB
                            result = new byte[(record.Size >> 16) * ExModePacketSize];// take MSB
                        }
                        else
                        {
                            result = new byte[record.Size];
                        }

                        packetIndex = 0;
                        receivedDataIndex = 0;
                        byte[] buffer = new byte[0];
                        try
                        {
                            byte[] temp;
                            // After the accepted opening reply, a further 13-byte header arrives.
                            // Its Param is the packet count and its Size goes into the first
                            // packet request. The 32 bytes read next are discarded before that
                            // request is sent.
                            record = ZkSensorRecord.Parse(_connection.GetResult(out temp, SensorPacketSize));                            

                            if (isFirst && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                isFirst = false;
                            }

                            var packetCount = Convert.ToInt32(record.Param);
                            var packetSize = Convert.ToInt32(record.Size);
                            _connection.GetResult(out temp, 32);

                            // Send extend mode command
                            string commandType = "83";
                            // The first packet request holds the command byte, the low two bytes
                            // of the packet count and of the packet index (the first four digits
                            // of FormatID), the header's packet size and type 83. For 5 packets
                            // and index 0 the middle reads 0500 then 0000.
                            commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(packetIndex).Substring(0, 4) + FormatID(packetSize) + commandType;
                            _connection.SendCommand(commandString);

                            while (true)
                            {
                                // Chunks are read only for indexes 0 to packetCount - 2. A
                                // transfer announced as 5 packets leaves after 4 chunks, and one
                                // announced as 1 packet reads none.
                                if (packetIndex > packetCount - 2)
                                {
                                    break;
                                }

                                //Copy Data from serial port buffer to local buffer with out command in first and last 
                                // because of sensor protocol
                                if (packetIndex == packetCount - 2)
                                {                                    
                                    // The chunk at index packetCount - 2 is read with no length,
                                    // taking whatever the connection returns.
                                    _connection.GetResult(out temp);
                                }
                                else
                                {
                                    // Every earlier chunk asks for 4096 + 17 = 4113 bytes.
                                    _connection.GetResult(out temp, maxPacketSize + 17);
                                }
                                
                                if (temp.Length > 0)
                                {
                                    // A 58-byte chunk more than ten packets before the end is
                                    // treated as an invalid record. That exception passes the
                                    // inner catch, and the outer catch counts it as a retry,
                                    // clears the input and restarts from the opening command.
                                    if (temp.Length == 58 && packetIndex < (packetCount - 10))
                                    {
                                        throw new InvalidRecordException(string.Empty);
                                    }

                                    int localBufferStartByte = 0;
                                    // A chunk may begin with up to two 13-byte reply records, each
                                    // marked by 0x70 at its first byte and 10 at its last, and
                                    // each one found moves the copy start by 13. Reading temp[13]
                                    // and temp[25] needs at least 26 bytes, so a shorter chunk
                                    // throws and is handled as a retry.
                                    if (temp[0] == 0x70 && temp[12] == 10)
                                    {
                                        localBufferStartByte++;
                                    }

                                    if(temp[13] == 0x70 && temp[25] == 10)
                                    {
                                        // has full command and command type and data in it
                                        localBufferStartByte++;
                                    }

                                    // For a 4113-byte chunk with one leading record, 4100 bytes
                                    // are kept, copied from offset 13.
                                    Array.Resize(ref buffer, temp.Length - localBufferStartByte * 13);
                                    //Copy Data From Temporary Buffer buffer
                                    Array.Copy(temp, localBufferStartByte * 13, buffer, 0, temp.Length - localBufferStartByte * 13);
                                }

                                commandType = "83";
                                if (_operationCanceled)
                                {
                                    throw new OperationCanceledException();
                                }

                                //Copy From buffer Buffer To result
                                if (buffer.Length + receivedDataIndex <= result.Length)
                                {
                                    Array.Copy(buffer, 0, result, receivedDataIndex, buffer.Length);
                                }
                                else
                                {
                                    Array.Copy(buffer, 0, result, receivedDataIndex, result.Length - receivedDataIndex);
                                }
                                receivedDataIndex = receivedDataIndex + buffer.Length;
                                //Reset buffer Buffer

                                buffer = new byte[0];
                                if (progressBar != null)
                                {
                                    progressBar.Value = packetIndex;
                                }

                                // Acknowledges the chunk and asks for the next one by raising
                                // packetIndex in place. From here on, requests carry 4096 instead
                                // of the header's packet size.
                                commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(++packetIndex).Substring(0, 4) + FormatID(maxPacketSize) + commandType;
                                _connection.SendCommand(commandString);

                                if (commandType == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }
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
                            // Any failure in the packet phase other than cancellation and invalid
                            // records counts toward retryCount. It clears leftover input bytes and
                            // restarts the whole transfer from the opening command.
                            resendCount++;
                            if (resendCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                            _connection.ClearInputBuffer();
                            continue;
                        }

                        return result;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Every failure that reaches here, including the InvalidRecordException and
                    // InvalidDataInRecordException thrown above, shares the inner catch's counter.
                    // Once retryCount is reached, the transfer ends with
                    // InvalidDataInRecordException.
                    resendCount++;
                    if (resendCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Extended Data Transfer Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="flag"></param>
        /// <param name="progressBar"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultExtended(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // This overload builds its opening command with a packet size of 0 and sizes the
            // result directly from the reply Size. A retryCount of 0 falls back to RetryCount, and
            // a Success reply with Size 0 returns null.
            maxPacketSize = 0;
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            string commandString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            int resendCount = 0;
            bool isFirst = true;
            _operationCanceled = false;
            exModePacketSize = 0;

            while (true)
            {
                int packetIndex;
                byte[] result = null;
                int resultIndex;

                try
                {
                    ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return result;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        resultIndex = 0;
                        var buffer = new byte[0];
                        result = new byte[record.Size];
                        try
                        {
                            byte[] temp;
                            // The header reply is read with no length, and this same array is
                            // treated as the first data chunk in the loop below.
                            record = ZkSensorRecord.Parse(_connection.GetResult(out temp));

                            if (isFirst && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                isFirst = false;
                            }

                            var packetCount = Convert.ToInt32(record.Param);
                            var packetSize = Convert.ToInt32(record.Size);
                            string commandType = "83";
                            packetIndex = 0;

                            while (true)
                            {
                                // packetIndex is raised before the test, so the body runs
                                // packetCount times. Each pass copies the chunk read in the step
                                // before, then requests index packetIndex - 1 and reads the next
                                // chunk.
                                packetIndex++;
                                if (packetIndex > packetCount)
                                {
                                    break;
                                }

                                if (temp.Length > 0)
                                {
                                    // Every chunk loses its first 13 bytes, one reply record, and
                                    // its last 4. A 4113-byte chunk leaves 4096 bytes of data.
                                    Array.Resize(ref buffer, temp.Length - 17);
                                    Array.Copy(temp, SensorPacketSize, buffer, 0, temp.Length - 17);
                                }

                                if (commandType == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                Array.Copy(buffer, 0, result, resultIndex, buffer.Length);
                                resultIndex = resultIndex + buffer.Length;
                                buffer = new byte[0];

                                if (progressBar != null)
                                {
                                    progressBar.Value = packetIndex;
                                }

                                commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(packetIndex - 1).Substring(0, 4) + FormatID(packetSize) + commandType;
                                
                                _connection.SendCommand(commandString);
                                _connection.GetResult(out temp);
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
                            resendCount++;
                            if (resendCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }

                        return result;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    resendCount++;
                    if (resendCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Extended Data Transfer Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="flag"></param>
        /// <param name="progressBar"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultExtendedTemplateList(byte command, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // Follows the same packet scheme with 4096 as the packet size, but allocates the
            // result four bytes larger than the reply Size. A Success reply with Size 0 returns
            // null. After the first chunk, requests go out with indexes 1 to packetCount.
            maxPacketSize = 4096;
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            string commandString = Convert.ToString(command, 16) + FormatID(0) + FormatID(maxPacketSize) + FormatFlag(0);
            int resendCount = 0;
            bool isFirst = true;
            _operationCanceled = false;
            exModePacketSize = 0;

            while (true)
            {
                int packetIndex, resultIndex;

                try
                {
                    ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return null;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        resultIndex = 0;
                        var buffer = new byte[0];
                        byte[] result = new byte[record.Size + 4];
                        try
                        {
                            byte[] temp;
                            record = ZkSensorRecord.Parse(_connection.GetResult(out temp));

                            if (isFirst && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                isFirst = false;
                            }

                            var packetCount = Convert.ToInt32(record.Param);
                            string commandType = "83";
                            packetIndex = 0;

                            while (true)
                            {
                                // Runs packetCount times. The first pass copies the header reply
                                // itself, with any leading records removed.
                                if (packetIndex == packetCount)
                                {
                                    break;
                                }

                                if (temp.Length > 0)
                                {
                                    int localBufferStartByte = 0;
                                    if (temp[0] == 0x70 && temp[12] == 10)
                                    {
                                        // command and serial column
                                        localBufferStartByte++;
                                    }

                                    if (temp[13] == 0x70 && temp[25] == 10)
                                    {
                                        // has full command and command type and data in it
                                        localBufferStartByte++;
                                    }

                                    Array.Resize(ref buffer, temp.Length - 13 * localBufferStartByte);
                                    Array.Copy(temp, 13 * localBufferStartByte, buffer, 0, temp.Length - 13 * localBufferStartByte);
                                }

                                if (commandType == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                Array.Copy(buffer, 0, result, resultIndex, buffer.Length);
                                resultIndex = resultIndex + buffer.Length;
                                buffer = new byte[0];

                                if (progressBar != null)
                                {
                                    progressBar.Value = packetIndex;
                                }

                                commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(++packetIndex).Substring(0, 4) + FormatID(maxPacketSize) + commandType;
                                _connection.SendCommand(commandString);
                                _connection.GetResult(out temp);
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
                            resendCount++;
                            if (resendCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }
                        // record now holds the header reply, so the returned copy takes that
                        // header's Size and drops the spare tail of result.
                        byte[] data = new byte[record.Size];
                        Array.Copy(result, 0, data, 0, data.Length);

                        return data;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    resendCount++;
                    if (resendCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Extended Data Transfer Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandString"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="flag"></param>
        /// <param name="progressBar"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultExtended(byte command, string commandString, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int exModePacketSize, int retryCount = 0)
        {
            // The caller supplies the opening command. It is kept in openingCommand and restored
            // at the top of each outer pass, so a retry never resends a packet request.
            // GetUserIDsEx and GetTemplatesEx use this overload, and a Success reply with Size 0
            // returns null.
            maxPacketSize = 4096;
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            int resendCount = 0;
            bool isFirst = true;
            _operationCanceled = false;
            exModePacketSize = 0;
            byte[] data = null;
            string openingCommand = commandString;

            while (true)
            {
                int resultIndex, packetIndex;
                byte[] result = null;
                commandString = openingCommand;
                try
                {
                    ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return result;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        resultIndex = 0;
                        var buffer = new byte[0];
                        result = new byte[record.Size + 4];
                        try
                        {
                            byte[] temp;
                            record = ZkSensorRecord.Parse(_connection.GetResult(out temp));

                            if (isFirst && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                isFirst = false;
                            }

                            var packetCount = Convert.ToInt32(record.Param);
                            var packetSize = Convert.ToInt32(record.Size);
                            string commandType = "83";
                            packetIndex = 0;

                            while (true)
                            {
                                if (packetIndex == packetCount)
                                {
                                    break;
                                }

                                if (temp.Length > 0)
                                {
                                    int localBufferStartByte = 0;
                                    if (temp[0] == 0x70 && temp[12] == 10)
                                    {
                                        // command and serial column
                                        localBufferStartByte++;
                                    }

                                    if (temp[13] == 0x70 && temp[25] == 10)
                                    {
                                        // has full command and command type and data in it
                                        localBufferStartByte++;
                                    }

                                    Array.Resize(ref buffer, temp.Length - 13 * localBufferStartByte);
                                    Array.Copy(temp, 13 * localBufferStartByte, buffer, 0, temp.Length - 13 * localBufferStartByte);
                                }

                                if (commandType == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                // A chunk exactly as long as result replaces its contents from
                                // offset 0 instead of being appended. Any other chunk is appended
                                // at resultIndex.
                                if (buffer.Length == result.Length)
                                {
                                    Array.Copy(buffer, 0, result, 0, buffer.Length);
                                    resultIndex = buffer.Length;
                                }
                                else
                                {
                                    Array.Copy(buffer, 0, result, resultIndex, buffer.Length);
                                    resultIndex = resultIndex + buffer.Length;
                                }
                                buffer = new byte[0];
                                if (progressBar != null)
                                {
                                    progressBar.Value = packetIndex;
                                }

                                // The request after the first chunk carries the header's packet
                                // size, and later ones carry 4096. The index is sent before it is
                                // raised, so requests are numbered 0 to packetCount - 1.
                                if (packetIndex == 0)
                                {
                                    commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(packetIndex).Substring(0, 4) + FormatID(packetSize) + commandType;
                                }
                                else
                                {
                                    commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(packetIndex).Substring(0, 4) + FormatID(maxPacketSize) + commandType;
                                }

                                packetIndex++;
                                _connection.SendCommand(commandString);
                                _connection.GetResult(out temp);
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
                            // Any failure in the packet phase other than an invalid record or
                            // cancellation clears the input and restarts from the opening command,
                            // until retryCount is reached.
                            resendCount++;
                            if (resendCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                            _connection.ClearInputBuffer();
                            continue;
                        }

                        // record holds the header reply here, so data takes that header's Size.
                        // For GetUserIDsEx, that length decides how many eight-byte user entries
                        // are parsed.
                        data = new byte[record.Size];
                        Array.Copy(result, 0, data, 0, data.Length);

                        break;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    resendCount++;
                    if (resendCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Extended Data Transfer Command 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="userId"></param>
        /// <param name="fingerIndex"></param>
        /// <param name="maxPacketSize"></param>
        /// <param name="flag"></param>
        /// <param name="progressBar"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private byte[] SendCommandAndGetResultExtendedGetTemplate(byte command, int userId, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize, int retryCount = 0)
        {
            // The opening command holds the command byte, the user id as eight digits, then the
            // low two bytes of fingerIndex and of 4096, then flag 0. For 4096, FormatID gives
            // 00100000, and the first four digits are 0010.
            maxPacketSize = 4096;
            if (retryCount == 0)
            {
                retryCount = RetryCount;
            }

            string commandString = Convert.ToString(command, 16) + FormatID(userId) + FormatID(fingerIndex).Substring(0, 4) + FormatID(maxPacketSize).Substring(0, 4) + FormatFlag(0);

            ExModePacketSize = 0;

            // Length of All Data
            var data = new byte[0];
            int resendCount = 0;
            bool isFirst = true;
            _operationCanceled = false;

            while (true)
            {
                int packetIndex;
                int resultIndex;

                try
                {
                    ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return null;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        resultIndex = 0;
                        byte[] buffer = new byte[0];
                        try
                        {
                            byte[] temp;
                            record = ZkSensorRecord.Parse(_connection.GetResult(out temp));

                            if (isFirst && progressBar != null)
                            {
                                progressBar.Maximum = Convert.ToInt32(record.Param);
                                isFirst = false;
                            }

                            // With CalculateDataSizeInExMode, the header Size is split into a
                            // 16-bit packet size and a 16-bit count, as in the image transfer.
                            // Otherwise Size is the total length.
                            if (CalculateDataSizeInExMode)
                            {
                                ExModePacketSize = (int)record.Size & 65535;
                                data = new byte[((record.Size >> 16) * ExModePacketSize)];
                            }
                            else
                            {
                                data = new byte[record.Size];
                            }

                            var packetCount = Convert.ToInt32(record.Param);
                            string commandType = "83";
                            packetIndex = 0;

                            while (true)
                            {
                                // Runs packetCount times. Each chunk is read, its last four bytes
                                // are dropped and the rest is appended to data. Then the next
                                // request goes out with the just-raised packetIndex, and its
                                // 13-byte reply is read and not used.
                                packetIndex++;
                                if (packetIndex > packetCount)
                                {
                                    break;
                                }

                                _connection.GetResult(out temp);

                                if (temp.Length > 0)
                                {
                                    Array.Resize(ref buffer, temp.Length - 4);
                                    Array.Copy(temp, 0, buffer, 0, temp.Length - 4);
                                }

                                if (commandType == "82")
                                {
                                    throw new InvalidRecordException(string.Empty);
                                }

                                Array.Copy(buffer, 0, data, resultIndex, buffer.Length);
                                resultIndex = resultIndex + buffer.Length;
                                buffer = new byte[0];

                                if (progressBar != null)
                                {
                                    progressBar.Value = packetIndex;
                                }
                                
                                commandString = Convert.ToString(command, 16) + FormatID(packetCount).Substring(0, 4) + FormatID(packetIndex).Substring(0, 4) + FormatID(maxPacketSize) + commandType;

                                _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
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
                            resendCount++;
                            if (resendCount >= retryCount)
                            {
                                throw new InvalidDataInRecordException("");
                            }
                        }

                        return data;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    resendCount++;
                    if (resendCount < retryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Reads templates that arrive inline: each exchange returns a 13-byte record followed by
        /// one 1664-byte template. ParseJustForReadTemplate gives the state and the template count,
        /// and ParseTemplate extracts the template. Retries use the connection's RetryCount and
        /// clear the input buffer between tries, while cancellation passes straight through.
        /// </summary>
        private List<byte[]> SendCommandAndGetResultExtendedJustForTemplate(string command, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar, bool CalculateDataSizeInExMode, out int ExModePacketSize)
        {
            var templates = new List<byte[]>();
            string commandString = command + "0008" + FormatID(fingerIndex).Substring(0, 4) + FormatFlag(flag);
            int resendCount = 0;
            _operationCanceled = false;
            ExModePacketSize = 0;

            while(true)
            {
                try
                {
                    string r = _connection.SendCommandAndGetResult(commandString, SensorPacketSize + 1664);
                    var record = ZkSensorRecord.ParseJustForReadTemplate(r);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        if (record.Size == 0)
                            return null;

                        if (progressBar != null)
                        {
                            progressBar.Value = 0;
                            progressBar.Minimum = 0;
                        }

                        var result = ZkSensorRecord.ParseTemplate(r);
                        templates.Add(result);

                        // HelperForTwoPartFields gives the number of templates. Further ones are
                        // fetched only when it is above 1, each with flag 1 and its index.
                        if (record.HelperForTwoPartFields > 1)
                        {
                            flag = 1;
                            for (int i = 1; i < record.HelperForTwoPartFields; i++)
                            {
                                // For i = 1 FormatIndex gives 0100, and for i = 2 it gives 0200.
                                // Indexes of 10 or more produce five characters.
                                commandString = command + "0008" + FormatIndex(i) + FormatFlag(flag);
                                result = ZkSensorRecord.ParseTemplate(_connection.SendCommandAndGetResult(commandString, SensorPacketSize + 1664));
                                templates.Add(result);
                            }
                        }

                        return templates;
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    resendCount++;
                    if (resendCount < _connection.RetryCount)
                    {
                        _connection.ClearInputBuffer();
                    }
                    else
                    {
                        throw new InvalidDataInRecordException("");
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list which contains one or more integer elements,
        /// each element represents the Id of an enrolled user.
        /// </summary>
        /// <returns>Returns a List object, which contains all users ID</returns>
        public List<int> GetUserIDs()
        {
            // The first reply's Param is the number of users. The list follows as four bytes per
            // user plus the closing byte 10, so 3 users means reading 13 bytes. A missing closing
            // byte throws InvalidRecordException carrying the raw bytes as code page 1252 text.
            string commandString = "28000000000000000000";

            ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
            byte[] result;
            _connection.GetResult(out result, (int)record.Param * 4 + 1);
            if (result[result.Length - 1] != DefaultUserInputTimeout)
            {
                throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(result));
            }

            Array.Resize(ref result, result.Length - 1);
            var userIds = new List<int>((int)record.Param);

            // After the closing byte is removed, each four-byte group is decoded.
            // ReverseBytesOrderAndConvertToHexString is given the index of the group's last byte,
            // i + 3, and the text it returns is parsed as hex. For 12 bytes the groups start at 0,
            // 4 and 8.
            for (int i = 0; i < result.Length - 1; i = i + 4)
            {
                userIds.Add(int.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3), System.Globalization.NumberStyles.AllowHexSpecifier));
            }

            return userIds;
        }

        private List<SensorUser> GetUserIDsEx(int maxPacketSize, ProgressBar progressBar)
        {
            // The opening command is built here with code 0x86 and passed with a retryCount of 1,
            // so the first failure ends the read with InvalidDataInRecordException.
            string commandString = Convert.ToString(0x86, 16) + FormatID(0) + FormatID(4096) + FormatFlag(0);
            int xxx;
            byte[] result = SendCommandAndGetResultExtended(0x86, commandString, maxPacketSize, 0, progressBar, false, out xxx, 1);

            if (result == null)
            {
                return new List<SensorUser>(0);
            }

            // Each user takes eight bytes: the id is decoded from the group ending at i + 3, and
            // the sub id is the single byte at i + 4. A 24-byte result yields three users starting
            // at 0, 8 and 16.
            var users = new List<SensorUser>(result.Length / 8);

            // index + 3 for userid and index + 4 for sub id
            for (int i = 0; i < result.Length - 1; i = i + 8)
            {
                SensorUser user = new SensorUser();
                long m = (long.Parse(ZkSensorRecord.ReverseBytesOrderAndConvertToHexString(result, i + 3), System.Globalization.NumberStyles.HexNumber));
                user.UserId = Convert.ToInt32(m);
                byte removelouse = (result[i + 4]);
                user.SubID = removelouse;
                users.Add(user);
            }

            return users;
        }

        private List<SensorUser> GetUserIDsEx(int maxPacketSize)
        {
            return GetUserIDsEx(maxPacketSize, null);
        }

        public List<SensorUser> GetUserIDsEx(ProgressBar progressBar)
        {
            return GetUserIDsEx(ExCommandPacketSize, progressBar);
        }

        public List<SensorUser> GetUserIDsEx()
        {
            return GetUserIDsEx(ExCommandPacketSize);
        }

        private List<byte[]> GetTemplates(int id, int fingerIndex)
        {
            FormatFlag(fingerIndex);
            // The finger index is appended as decimal text after nine zeros, so index 0 gives a
            // 20-character command. A reply state of Not_Found makes the method return null.
            var commandString = "24" + FormatID(id) + "000000000" + fingerIndex;

            ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
            if (record.ScanStateZk != ScanStateZk.Not_Found)
            {
                List<byte[]> response = new List<byte[]>();

                // Each pass builds one template from up to ten reads 50 ms apart, stopping once
                // the collected bytes end in 10. A Success state ends the list. Any other state
                // means another 13-byte record is read and one more template is collected.
                while (true)
                {
                    var templateResult = new byte[0];

                    for (int i = 0; i < DefaultUserInputTimeout; i++)
                    {
                        byte[] buffer;
                        _connection.GetResult(out buffer);
                        if (buffer.Length > 0)
                        {
                            Array.Resize(ref templateResult, templateResult.Length + buffer.Length);
                            Array.Copy(buffer, 0, templateResult, templateResult.Length - buffer.Length, buffer.Length);

                            if (templateResult[templateResult.Length - 1] == DefaultUserInputTimeout)
                            {
                                break;
                            }
                        }
                        // wait for the next packet before checking the last byte of the template
                        Thread.Sleep(50);
                    }

                    // If every read returned nothing, indexing the empty array throws
                    // IndexOutOfRangeException. GetUserTemplates catches any exception from this
                    // method.
                    if (templateResult[templateResult.Length - 1] != DefaultUserInputTimeout)
                    {
                        throw new InvalidRecordException(Encoding.GetEncoding(1252).GetString(templateResult));
                    }

                    Array.Resize(ref templateResult, templateResult.Length - 1);
                    response.Add(templateResult);

                    if (record.ScanStateZk == ScanStateZk.Success)
                    {
                        break;
                    }

                    record = ZkSensorRecord.Parse(_connection.GetResult(SensorPacketSize));
                }

                return response;
            }

            return null;
        }

        private List<byte[]> GetTemplatesEx(int id, int fingerIndex, int maxPacketSize, int flag, ProgressBar progressBar)
        {
            flag = 1; // In this mode (extended) Index Specification must be 1
            var response = new List<byte[]>();

            int xxx;

            // The opening command is code 0x89, the user id, the low two bytes of 4096 and of
            // fingerIndex, then flag 1. The list returned always holds exactly one entry, which is
            // null when the sensor reports a size of 0.
            string commandString = Convert.ToString(0x89, 16) + FormatID(id) + FormatID(4096).Substring(0, 4) + FormatID(fingerIndex).Substring(0, 4) + FormatFlag(flag);
            byte[] templateResult = SendCommandAndGetResultExtended(0x89, commandString, ExCommandPacketSize, 1, null, false, out xxx, 0);
            response.Add(templateResult);

            return response;
        }

        private List<byte[]> GetTemplatesEx(int id, int maxPacketSize)
        {
            return GetTemplatesEx(id, 0, maxPacketSize, 1, null);
        }

        private List<byte[]> GetTemplatesEx(int id, ProgressBar progressBar)
        {
            return GetTemplatesEx(id, 0, ExCommandPacketSize, 1, progressBar); //flag should be 1 
        }

        private List<byte[]> GetTemplatesEx(int id)
        {
            return GetTemplatesEx(id, ExCommandPacketSize); //flag should be 1 
        }

        private byte[] GetImage(ProgressBar progressBar)
        {
            return null;
        }

        public byte[] GetImage()
        {
            return GetImage(null);
        }

        private byte[] GetImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int xxx;

            // Uses code 0x84 with a retryCount of 1, so the first failure ends the transfer with
            // InvalidDataInRecordException. GetFingerPrintImage reaches this path.
            byte[] result = SendCommandAndGetResultExtendedGetImage(0x84, maxPacketSize, 0, progressBar, false, out xxx, 1);

            return result;
        }

        /// <summary>
        /// Delegates with the 512-byte default, which the image helper replaces with 4096.
        /// </summary>
        public override byte[] ScanImage(ProgressBar progressBar = null)
        {
            return ScanImageEx(ExCommandPacketSize, progressBar);
        }

        public byte[] ScanImageEx(int maxPacketSize, ProgressBar progressBar)
        {
            int xxx;

            // Uses code 0x83 and leaves retryCount at 0, so the inherited RetryCount applies.
            byte[] result = SendCommandAndGetResultExtendedGetImage(0x83, maxPacketSize, 0, progressBar, false, out xxx);

            return result;
        }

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
        /// Turns each pair of hex digits into one byte, in string order. For example, 1A000000
        /// becomes 0x1A, 0, 0, 0, and an odd trailing digit is ignored.
        /// </summary>
        private byte[] ConvertLittleEndianToDecimalByteArray(string value)
        {
            var result = new byte[value.Length / 2];
            int counter = 0;
            for (int i = 0; i < value.Length - 1; i = i + 2)
            {
                result[counter] = Convert.ToByte(value.Substring(i, 2), 16);
                counter++;
            }

            return result;
        }

        private byte[] ConvertToImageData(Bitmap bitmap, ImageFormat imageFormat)
        {
            byte[] imageData;
            // Every size adds 29 to the pixel bytes: 28 header bytes plus the closing byte.
            int totalPixels = bitmap.Width * bitmap.Height;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    // Binary packs 8 pixels per byte, with black as bit 1 and the leftmost pixel
                    // in the high bit. A 256x288 image gives 9216 bytes plus 29 for the header and
                    // closing byte.
                    imageData = new byte[totalPixels / 8 + 29];
                    break;
                case ImageFormat.Gray:
                    imageData = new byte[totalPixels + 29];
                    break;
                case ImageFormat.Gray4Bit:
                    imageData = new byte[totalPixels / 2 + 29];
                    break;
                default:
                    imageData = new byte[totalPixels + 29];
                    break;
            }

            // The header is seven four-byte fields built through Format and
            // ConvertLittleEndianToDecimalByteArray. In order they are width, height, two zero
            // fields, the format's numeric value minus 48, the pixel count and a final zero field.
            // Pixel data starts at offset 28.
            string value = Format(bitmap.Width);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 0, 4);
            value = Format(bitmap.Height);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 4, 4);
            value = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 8, 4);
            value = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 12, 4);
            value = Format((int)imageFormat - 48);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 16, 4);
            value = Format(totalPixels);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 20, 4);
            value = Format(0);
            Array.Copy(ConvertLittleEndianToDecimalByteArray(value), 0, imageData, 24, 4);
            int counter = 28;
            switch (imageFormat)
            {
                case ImageFormat.Binary:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        // Bits are shifted in from the right, so the pixel at x ends in the high
                        // bit. Pixels past the last full group of eight in a row are not written.
                        for (int x = 0; x + 8 <= bitmap.Width; x = x + 8)
                        {
                            byte b = 0;
                            for (int i = 0; i < 8; i++)
                            {
                                b = (byte)(b << 1);
                                if (bitmap.GetPixel(x + i, y).ToArgb() == Color.Black.ToArgb())
                                {
                                    b = (byte)(b | 1);
                                }
                            }

                            imageData[counter] = b;
                            counter++;
                        }
                    }
                    break;
                case ImageFormat.Gray:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            // Only the blue channel is stored, one byte per pixel.
                            imageData[counter] = bitmap.GetPixel(x, y).B;
                            counter++;
                        }
                    }
                    break;
                case ImageFormat.Gray4Bit:
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        int x = 0;
                        for (int i = 0; i < bitmap.Width / 2; i++)
                        {
                            // Two pixels share a byte: the left pixel's top four blue bits form
                            // the high nibble and the right pixel's form the low nibble. Blue
                            // values 0xA7 and 0x3C give 0xA3.
                            byte b = (byte)(bitmap.GetPixel(x, y).B & 0xF0);
                            b = (byte)(b | ((byte)(bitmap.GetPixel(x + 1, y).B & 0xF0) >> 4));
                            imageData[counter] = b;
                            x = x + 2;
                            counter++;
                        }
                    }
                    break;
            }

            // The last byte is set to 10, and EnrollByImage announces a length one less than the
            // array.
            imageData[imageData.Length - 1] = DefaultUserInputTimeout;
            return imageData;
        }

        /// <summary>
        /// Formats a template index as "0" + index + "00"
        /// </summary>
        /// <param name="input">the index To Format</param>
        /// <returns></returns>
        private string FormatIndex(int input)
        {
            // For index 2 this gives 0200. The index is written in decimal, so 10 gives the five
            // characters 01000.
            return "0" + input + "00";
        }

        /// <summary>
        /// Convert A Decimal Number To Hexa String With LowByte-HighByte Order
        /// The Length of digit is 8
        /// </summary>
        /// <param name="input">the Decimal Number To Convert</param>
        /// <returns></returns>
        protected override string FormatID(int input)
        {
            // Values above 0xFFFF throw ArgumentException. One to four hex digits are reordered
            // low byte first and padded. For example, 5 gives 05000000, 0x1A3 gives a3010000 and
            // 4096 gives 00100000, always with lowercase digits.
            string id = Convert.ToString(input, 16);
            long s = int.Parse("FFFF", System.Globalization.NumberStyles.HexNumber);
            if (int.Parse(id, System.Globalization.NumberStyles.HexNumber) > s)
            {
                throw new ArgumentException("Template Id Is Greater Than FFFF");
            }

            if (id.Length == 1)
            {
                id = "0" + id + "00";
            }
            else if (id.Length == 2)
            {
                id = id + "00";
            }
            else if (id.Length == 3)
            {
                id = id.Substring(1, 2) + "0" + id.Substring(0, 1);
            }
            else if (id.Length == 4)
            {
                id = id.Substring(2, 2) + id.Substring(0, 2);
            }

            if (id.Length < 8)
            {
                for (int i = id.Length; i < 8; i++)
                {
                    id = id + "0";
                }
            }

            MakeLittleEndian(id);
            return id;
        }

        /// <summary>
        /// Same layout as FormatID but without the 0xFFFF limit. Text of five or more digits is not
        /// reordered, only padded to eight, so 0x12345 gives 12345000.
        /// </summary>
        protected string FormatIdWithoutCheckLength(int input)
        {
            string id = Convert.ToString(input, 16);
            if (id.Length == 1)
            {
                id = "0" + id + "00";
            }
            else if (id.Length == 2)
            {
                id = id + "00";
            }
            else if (id.Length == 3)
            {
                id = id.Substring(1, 2) + "0" + id.Substring(0, 1);
            }
            else if (id.Length == 4)
            {
                id = id.Substring(2, 2) + id.Substring(0, 2);
            }

            if (id.Length < 8)
            {
                for (int i = id.Length; i < 8; i++)
                {
                    id = id + "0";
                }
            }

            MakeLittleEndian(id);
            return id;
        }

        private string FormatDateTime(DateTime dateTime)
        {
            // Layout: years since 2000 without padding, two-digit month and day, 00, two-digit
            // hour, minute and second, then 00. A time of 9:05:03 contributes 090503. A
            // single-digit year offset is one character, and SetDateTime pads the whole text on
            // the right to 18 characters.
            string year = (dateTime.Year - 2000).ToString();
            string month = dateTime.Month.ToString();
            string day = dateTime.Day.ToString();
            string hour = dateTime.Hour.ToString();
            string minute = dateTime.Minute.ToString();
            string second = dateTime.Second.ToString();
            return year + month.PadLeft(2, '0') + day.PadLeft(2, '0') + "00" + hour.PadLeft(2, '0') + minute.PadLeft(2, '0') + second.PadLeft(2, '0') + "00";
        }

        /// <summary>
        /// Persists only after the write reports Success. A failed write returns false without
        /// calling SaveSystemParameters, and the result of SaveSystemParameters is not checked.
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

        private ScanStateZk WriteParameter(int id, int value)
        {
            // The command is 11, eight zeros, the value through Format and the parameter id
            // through FormatFlag. The caller gets the reply state.
            var commandString = "11" + "00000000" + Format(value) + FormatFlag(id);
            var data = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            return ZkSensorRecord.Parse(data).ScanStateZk;
        }

        protected override int ReadParameter(int id)
        {
            // The parameter's value comes back in the reply's Size field.
            string commandString = Convert.ToString(0x13, 16) + FormatID(0) + FormatID(0) + FormatFlag(id);
            return (int)ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).Size;
        }

        private bool ResetModule(bool checkResult)
        {
            // Two zeros are appended after the 20-character command. With checkResult, the reply
            // must report Scan_Success. Otherwise the command is sent without reading a reply,
            // which is the path SetBaudRate takes before switching the port speed.
            string commandString = "D0000000000000000000" + "00";
            if (checkResult)
            {
                return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ScanStateZk == ScanStateZk.Scan_Success;
            }

            _connection.SendCommand(commandString);
            return true;
        }

        private bool WaitForSensorToBeReady()
        {
            bool result = false;

            // Runs up to RetryCount rounds. In each, IsBusy is polled every 50 ms until a call
            // returns without throwing or ReadTimeout milliseconds pass. The result is true as
            // soon as one call returns, whatever it says about being busy.
            for (int i = 0; i < _connection.RetryCount; i++)
            {
                int m1 = Environment.TickCount;
                do
                {
                    try
                    {
                        IsBusy();
                        result = true;
                        break;
                    }
                    catch
                    {
                    }
                    //******** Part Of Timeout Management
                    bool timeOut = false;
                    int m2 = Environment.TickCount;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue, and the
                    // unchecked subtraction still gives the elapsed time. For example, m1 =
                    // int.MaxValue - 100 and m2 = int.MinValue + 200 yield 301 ms. Equal readings
                    // count as no time passed.
                    if (m2 > m1)
                    {
                        timeOut = m2 - m1 >= _connection.ReadTimeout;
                    }
                    else if (m2 < m1)
                    {
                        timeOut = unchecked(m2 - m1) >= _connection.ReadTimeout;
                    }

                    if (timeOut)
                    {
                        break;
                    }

                    Thread.Sleep(50);

                } while (true);

                if (result)
                {
                    break;
                }
            }

            return result;
        }

        private int GetUserInputTimeout()
        {
            // Converts the seconds to milliseconds and adds the normal read timeout: 30 s with
            // 1000 ms gives 31000 ms.
            return _userInputTimeout * 1000 + _connection.ReadTimeout;
        }

        private void LoadSensorType()
        {
            // The value of parameter 104 is cast straight to SensorType.
            this.SensorType = (SensorType)ReadParameter(104);
        }

        private void LoadVersion()
        {
            // Reads parameter 110 and builds the version text from single characters of the reply.
            // Index 9 appends 30 or 35, index 6 appends 00 through 50, and indexes 8 and 7 give
            // the firmware version. So B, C, 1 and 4 yield the prefix plus 3520 V1.4. Unmatched
            // characters add nothing, and a state other than Success leaves SensorVersion empty.
            string commandString = "130000000000000000" + FormatFlag(110);

            string response = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            var record = ZkSensorRecord.Parse(response);
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                var sensorVersion = "SFM";
                switch (response[9])
                {
                    case 'A':
                        sensorVersion += "30";
                        break;
                    case 'B':
                        sensorVersion += "35";
                        break;
                }

                switch (response[6])
                {
                    case 'A':
                        sensorVersion += "00";
                        break;
                    case 'B':
                        sensorVersion += "10";
                        break;
                    case 'C':
                        sensorVersion += "20";
                        break;
                    case 'D':
                        sensorVersion += "30";
                        break;
                    case 'E':
                        sensorVersion += "40";
                        break;
                    case 'F':
                        sensorVersion += "50";
                        break;
                }

                _firmwareVer = response[8] + "." + response[7];
                sensorVersion = sensorVersion + " V" + _firmwareVer;
                
                this.SensorVersion =  sensorVersion;
                
            }
            else
            {
                this.SensorVersion = string.Empty;
            }
        }

        #endregion

        #region Methods Implements Sensor Class
        public override SensorRecord CancelCommand()
        {
            // Sends code 0x78 with zero fields and returns the reply parsed as a generic
            // SensorRecord.
            string commandString = Convert.ToString(0x78, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            return SensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
        }

        public override bool IsBusy()
        {
            // Sends code 0x14 with zero fields and 00, and a reply state other than Success causes
            // one resend. The sensor counts as busy when Param is 0x34. Connection exceptions
            // propagate, and WaitForSensorToBeReady and FindBaudRate rely on that to check whether
            // the sensor answers.
            string commandString = Convert.ToString(0x14, 16) + FormatID(0) + FormatID(0) + "00";
            ZkSensorRecord record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
            if (record.ScanStateZk != ScanStateZk.Success)
            {
                record = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
            }

            return record.Param == 0x34;
        }

        public override SensorRecord EnrollByScan(int id, EnrollOptions enrollOption)
        {
            // The enroll mode is read from the sensor only on first use and is cached in
            // _enrollMode after that.
            var options = enrollOption.ToEnrollOptionsZk();

            if (_enrollMode == 0)
            {
                _enrollMode = GetRegistrationMode();
            }

            string options1;
            // Maps the option to its two-digit code. Continue (74) is accepted only in this
            // method, and unmapped options send 00.
            switch (options)
            {
                case EnrollOptionsZk.Add_New:
                    options1 = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    options1 = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    options1 = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    options1 = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    options1 = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    options1 = "92";
                    break;
                case EnrollOptionsZk.Continue:
                    options1 = "74";
                    break;
                default:
                    options1 = "00";
                    break;
            }

            byte commandByte = 0x15;
            string userId = FormatID(id);
            string commandString1 = Convert.ToString(commandByte, 16) + userId + "00000000" + options1;

            SendNotification(SensorNotification.PunchSensor);

            ZkSensorRecord result = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString1, SensorPacketSize));
            // After an accepted first scan, ThreeTimes_I waits for two more replies, reading the
            // second only if the first succeeded. ThreeTimes_II resends the command with option
            // 74, and after a success prompts the user to lift and present the finger, pauses one
            // second and sends it again. Each wait uses the connection's current ReadTimeout, not
            // GetUserInputTimeout.
            if (result.ScanStateZk == ScanStateZk.Success || result.ScanStateZk == ScanStateZk.Scan_Success)
            {
                if (_enrollMode == SensorEnrollModeZk.ThreeTimes_I)
                {
                    byte[] data;
                    result = ZkSensorRecord.Parse(_connection.GetResult(out data));
                    if (result.ScanStateZk == ScanStateZk.Success || result.ScanStateZk == ScanStateZk.Scan_Success)
                    {
                        result = ZkSensorRecord.Parse(_connection.GetResult(out data));
                    }
                }
                else if (_enrollMode == SensorEnrollModeZk.ThreeTimes_II)
                {
                    SendNotification(SensorNotification.GetYourHandAndPunchAgain);

                    commandString1 = Convert.ToString(commandByte, 16) + userId + "0000000074";
                    result = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString1, SensorPacketSize));
                    if (result.ScanStateZk == ScanStateZk.Success || result.ScanStateZk == ScanStateZk.Scan_Success)
                    {
                        SendNotification(SensorNotification.GetYourHandFromSensor);
                        Thread.Sleep(1000);
                        SendNotification(SensorNotification.PunchSensor);
                        result = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString1, SensorPacketSize));
                    }
                }
            }

            // The last reply, whatever its state, is converted, and then the user is told to
            // remove the finger.
            SensorRecord record = result.ConvertToSensorRecord();
            SendNotification(SensorNotification.GetYourHandFromSensor);

            return record;
        }

        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, Bitmap bitmap, ImageFormat imageFormat)
        {
            // Encodes the bitmap in the header-and-pixels layout built by ConvertToImageData and
            // enrolls from those bytes.
            byte[] imageData = ConvertToImageData(bitmap, imageFormat);
            return EnrollByImage(id, enrollOption, imageData);
        }

        public override SensorRecord EnrollByImage(int id, EnrollOptions enrollOption, byte[] imageData)
        {
            EnrollOptionsZk options = enrollOption.ToEnrollOptionsZk();
            string options1 = string.Empty;
            switch (options)
            {
                case EnrollOptionsZk.Add_New:
                    options1 = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    options1 = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    options1 = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    options1 = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    options1 = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    options1 = "92";
                    break;
                default:
                    options1 = "00";
                    break;
            }

            string userId = FormatID(id);
            // The announced length leaves out the closing byte 10 at the end of imageData, so a
            // 256x288 grey image of 73757 bytes is announced as 73756. The reply is then awaited
            // with the user-input timeout, and the previous timeout is restored whether or not the
            // read succeeds.
            var commandString = "80" /*Instead Of Byte 128*/ + userId + Format(imageData.Length - 1) + options1;
            _connection.SendCommand(commandString);
            _connection.SendData(imageData);

            byte[] result;
            var temp = _connection.ReadTimeout;
            _connection.ReadTimeout = GetUserInputTimeout();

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

            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        public override SensorRecord Identify()
        {
            // Sends code 0x21 with zero fields. After the user is prompted, the reply is awaited
            // with the normal ReadTimeout.
            var commandString = Convert.ToString(0x21, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            SendNotification(SensorNotification.PunchSensor);
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord Verify(int id)
        {
            var userId = FormatID(id);
            // The command is 18, the eight-digit id and ten zeros, and its reply is awaited with
            // the normal ReadTimeout.
            string commandString = "18" + userId + "0000000000";
            SendNotification(SensorNotification.PunchSensor);
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteByScan()
        {
            var commandString = "2E000000000000000000";

            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteByID(int id)
        {
            var userId = FormatID(id);
            // The command is F3, the eight-digit id and ten zeros.
            string commandString = "F3" + userId + "0000000000";
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteTemplate(int id, int index)
        {
            const string Finger_Index = "77";
            // The command is code 0x26, then the id and the template index as eight digits each,
            // then the fixed code 77.
            string commandString = Convert.ToString(0x26, 16) + FormatID(id) + FormatID(index) + Finger_Index;
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteTemplate(int id, byte[] template)
        {
            // Finds which of the user's stored templates matches by verifying with it, then
            // deletes that index, taken from the verify reply's Size. A failed verification
            // returns its own record unchanged.
            var result = VerifybyTemplate(id, template);
            if (result.ScanState.ToScanStateZk() == ScanStateZk.Success)
            {
                result = DeleteTemplate(id, result.Size);
                return result;
            }

            return result;
        }

        public override SensorRecord DeleteAllTemplates()
        {
            string commandString = Convert.ToString(0x27, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override SensorRecord DeleteAllUsers()
        {
            string commandString = Convert.ToString(0xF5, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public ZkSensorRecord DeleteDb()
        {
            // Unlike the other delete calls, this one returns the raw ZkSensorRecord.
            string commandString = Convert.ToString(0xF8, 16) + FormatID(0) + FormatID(0) + FormatFlag(0);
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize));
        }

        /// <summary>
        /// User lists always come from the extended code-0x86 read.
        /// </summary>
        public override List<SensorUser> GetUserIDList(ProgressBar progressBar)
        {
            return GetUserIDsEx(progressBar);
        }

        public override List<SensorUser> GetUserIDList()
        {
            return GetUserIDsEx();
        }

        public override bool GetUserIdListAsync(out List<SensorUser> users)
        {
            throw new NotImplementedException();
        }

        public override List<byte[]> GetUserTemplates(int id, ProgressBar progressBar)
        {
            // On a serial connection, the plain read is tried first until it fails once. After
            // that, and on any other connection type, the extended read is used.
            var sensorConnection = _connection as SerialConnection;
            if (sensorConnection != null && _useExtendedMode == false)
            {
                try
                {
                    return GetTemplates(id, 0);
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
            // Parameters 115 and 116 hold the enrolled and the available template counts.
            return ReadParameter(115);
        }

        public override int GetAvailableFingerprintTemplatesCount()
        {
            return ReadParameter(116);
        }

        public override int GetUserTemplatesCount(int id)
        {
            string userId = FormatID(id);
            // The command is F2, the id and ten zeros, and it is resent once when the first reply
            // is empty. The 13-byte reply is parsed, and a further data block is read. -1 means no
            // user entry came back; otherwise the first entry's TemplateCount is returned.
            var commandString = "F2" + userId + "0000000000";
            string result = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            if (string.IsNullOrEmpty(result))
            {
                result = _connection.SendCommandAndGetResult(commandString, SensorPacketSize);
            }

            ZkSensorRecord.Parse(result);
            byte[] data;
            result = _connection.GetResult(out data);

            List<SensorUserZk> users = SensorUserZk.GetUsers(data);

            if (users != null && users.Count > 0)
                return users[0].TemplateCount;
            return -1;
        }

        public override int GetFingerPrintIndex(int userId, byte[] template)
        {
            string commandString = string.Empty;

            string userId1 = FormatID(userId);
            // Array.Resize gives the local parameter a new array, so the caller's template stays
            // unchanged. The added last byte is 10, and the length sent in the command leaves it
            // out. The index comes from the reply's SizeFirstHalf, and an empty first reply
            // triggers one more read.
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = DefaultUserInputTimeout;

            commandString = "20" + userId1 + Format(template.Length - 1) + "00";
            _connection.SendCommand(commandString);
            _connection.SendData(template);
            string result = _connection.GetResult(SensorPacketSize);
            if (string.IsNullOrEmpty(result))
            {
                result = _connection.GetResult(SensorPacketSize);
            }

            return (int)ZkSensorRecord.Parse(result).SizeFirstHalf;
        }

        public override SensorRecord EnrollByTemplate(int id, byte[] template, EnrollOptions enrollOption)
        {
            EnrollOptionsZk options = enrollOption.ToEnrollOptionsZk();
            string options1 = string.Empty;
            switch (options)
            {
                case EnrollOptionsZk.Add_New:
                    options1 = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    options1 = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    options1 = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    options1 = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    options1 = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    options1 = "92";
                    break;
                default:
                    options1 = "00";
                    break;
            }

            var buffer = template;

            string userId = FormatID(id);
            // The length is taken before the closing byte 10 is added, so a 1664-byte template is
            // announced as 1664 and sent as 1665 bytes. An empty first reply triggers one more
            // read.
            string templateLength = Format(buffer.Length);
            string commandString = "17" + userId + templateLength + options1;
            Array.Resize(ref buffer, buffer.Length + 1);
            buffer[buffer.Length - 1] = DefaultUserInputTimeout;

            _connection.SendCommand(commandString);
            _connection.SendData(buffer);

            byte[] data;
            _connection.GetResult(out data);
            if (data == null || data.Length == 0)
            {
                _connection.GetResult(out data);
            }

            return ZkSensorRecord.Parse(data).ConvertToSensorRecord();
        }

        public override SensorRecord EnrollByTemplateEx(int id, byte[] template, EnrollOptions enrollOption)
        {
            EnrollOptionsZk options = enrollOption.ToEnrollOptionsZk();
            string options1 = string.Empty;
            switch (options)
            {
                case EnrollOptionsZk.Add_New:
                    options1 = "71";
                    break;
                case EnrollOptionsZk.Auto_ID:
                    options1 = "79";
                    break;
                case EnrollOptionsZk.CHECK_FINGER:
                    options1 = "84";
                    break;
                case EnrollOptionsZk.Check_ID:
                    options1 = "70";
                    break;
                case EnrollOptionsZk.CHECK_FINGER_AUTO_ID:
                    options1 = "85";
                    break;
                case EnrollOptionsZk.ADD_DURESS:
                    options1 = "92";
                    break;
                default:
                    options1 = "00";
                    break;
            }

            var buffer = template;

            int cmd = 0x87;
            string commandString;
            // The template gains a four-byte checksum, and the opening 0x87 command announces the
            // full length, 1668 for a 1664-byte template. Only a Success or Scan_Success reply
            // leads to the data phase; any other state returns null.
            buffer = CalculateCheckSumAndAttachToArray(buffer);
            commandString = Convert.ToString(cmd, 16) + FormatID(id) + FormatID(buffer.Length) + options1;

            ScanStateZk result = ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ScanStateZk;
            // the state shows whether the sensor accepts the template data
            if (result == ScanStateZk.Success || result == ScanStateZk.Scan_Success)
            {
                // The data packet header is the low two bytes of 0 and of 1, the length without
                // the checksum (1664 in the example) and 00. Two replies follow; the first is read
                // and not used, and the second becomes the result.
                commandString = Convert.ToString(cmd, 16) + FormatID(0).Substring(0, 4) + FormatID(1).Substring(0, 4) + FormatID(buffer.Length - 4) + "00";
                _connection.SendCommand(commandString);
                _connection.SendData(buffer);
                byte[] data;
                _connection.GetResult(out data);
                return ZkSensorRecord.Parse(_connection.GetResult(out data)).ConvertToSensorRecord();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Appends the 4-byte sum of all bytes to the array
        /// </summary>
        private byte[] CalculateCheckSumAndAttachToArray(byte[] inputArray)
        {
            // The checksum is the plain int sum of all bytes, written by BitConverter in the
            // machine's byte order, which is low byte first on little-endian hosts. Bytes 1, 2 and
            // 255 sum to 258 and are appended as 02 01 00 00. Array.Resize leaves the caller's
            // array untouched.
            int checkSum = 0;
            for (int i = 0; i < inputArray.Length; i++)
            {
                checkSum = checkSum + inputArray[i];
            }

            var checkSumBuffer = BitConverter.GetBytes(checkSum);
            Array.Resize(ref inputArray, inputArray.Length + 4);
            Array.Copy(checkSumBuffer, 0, inputArray, inputArray.Length - 4, 4);
            return inputArray;
        }

        public override byte[] GetFingerPrintImage(ProgressBar progressBar)
        {
            return GetImageEx(progressBar);
        }

        public override byte[] GetFingerPrintImage()
        {
            return GetFingerPrintImage(null);
        }

        public override ImageFormat GetImageFormat()
        {
            // The image format is parameter 108. SetImageFormat writes it without calling
            // SaveSystemParameters.
            return (ImageFormat)ReadParameter(108);
        }

        public override bool SetImageFormat(ImageFormat format)
        {
            return WriteParameter(108, (int)format) == ScanStateZk.Success;
        }

        public override bool SetBaudRate(int baudRate)
        {
            // Rounds the requested rate down to the nearest of 9600, 19200, 38400, 57600 and
            // 115200, stored as codes 49 to 53. For example, 100000 becomes 57600 with code 52,
            // and anything below 19200 becomes 9600.
            int temp = 49;
            if (baudRate >= 115200)
            {
                baudRate = 115200;
                temp = 53;
            }
            else if (baudRate >= 57600)
            {
                baudRate = 57600;
                temp = 52;
            }
            else if (baudRate >= 38400)
            {
                baudRate = 38400;
                temp = 51;
            }
            else if (baudRate >= 19200)
            {
                baudRate = 19200;
                temp = 50;
            }
            else
            {
                baudRate = 9600;
                temp = 49;
            }

            // After the code is saved, the module is reset without waiting for a reply, the port
            // moves to the new rate and the sensor is polled until it answers. True is returned
            // once the save succeeded, whatever the polling found.
            if (SaveParameter(113, temp))
            {
                ResetModule(false);
                _connection.BaudRate = baudRate;
                WaitForSensorToBeReady();
                return true;
            }

            return false;
        }

        public int GetBaudRate()
        {
            int val = 0;
            // Reverses the SetBaudRate table, and an unknown code gives 0.
            switch (ReadParameter(113))
            {
                case 49: val = 9600;
                    break;
                case 50: val = 19200;
                    break;
                case 51: val = 38400;
                    break;
                case 52: val = 57600;
                    break;
                case 53: val = 115200;
                    break;
                default: val = 0;
                    break;
            }
            return val;
        }

        public override SensorRecord ResetConfigs()
        {
            string commandString = "49000000000000000000";
            return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ConvertToSensorRecord();
        }

        public override int FindBaudRate()
        {
            // Rates are tried in this order, and each gets RetryCount calls to IsBusy. The first
            // rate at which a call returns is left set on the connection and returned. If none
            // answers, 0 is returned and the connection stays at 19200.
            int[] baudRates = new int[] { 57600, 9600, 115200, 38400, 19200 };
            for (int i = 0; i < baudRates.Length; i++)
            {
                _connection.BaudRate = baudRates[i];
                int counter = 0;
                do
                {
                    try
                    {
                        IsBusy();
                        return baudRates[i];
                    }
                    catch
                    {
                        counter++;
                        if (counter == _connection.RetryCount)
                        {
                            break;
                        }
                    }
                } while (true);
            }

            return 0;
        }

        public override void Restart()
        {
            // Waits for the reset reply, then polls until the sensor answers, then pauses 100 ms.
            ResetModule(true);
            WaitForSensorToBeReady();
            Thread.Sleep(100);
        }

        public override bool SetUserInputTimeout(int timeOut)
        {
            // Only 1 to 20 seconds are accepted, and the value written is timeOut + 48, so 5 is
            // written as 53. The local value changes only after a Success reply; after that,
            // GetUserInputTimeout yields 5000 ms plus ReadTimeout.
            if (timeOut >= 1 && timeOut <= 20)
            {
                //'0' = 48
                if (WriteParameter(98, timeOut + 48) == ScanStateZk.Success)
                {
                    _userInputTimeout = timeOut;
                    return true;
                }

                return false;
            }

            return false;
        }

        public override bool SetRotateImageState(bool rotateImage)
        {
            throw new NotImplementedException();
        }

        public override bool SetRotation(int degree)
        {
            throw new NotImplementedException();
        }

        public override bool GetFreeScanState()
        {
            throw new NotImplementedException();
        }

        public override SensorRecord VerifybyTemplate(int id, byte[] template)
        {
            // Uses the same framing as GetFingerPrintIndex: the closing byte 10 is added to a new
            // array and left out of the announced length. The single 13-byte reply is parsed
            // without a second read.
            string userId = FormatID(id);
            Array.Resize(ref template, template.Length + 1);
            template[template.Length - 1] = DefaultUserInputTimeout;

            string commandString = "20" + userId + Format(template.Length - 1) + "00";
            _connection.SendCommand(commandString);
            _connection.SendData(template);

            string result = _connection.GetResult(SensorPacketSize);
            return ZkSensorRecord.Parse(result).ConvertToSensorRecord();
        }

        public override bool SetFreeScanState(bool enable)
        {
            throw new NotImplementedException();
        }

        public override SensorEnrollMode GetEnrollMode()
        {
            // Parameter 101 holds the enroll mode. GetRegistrationMode casts the same value to
            // SensorEnrollModeZk for EnrollByScan.
            return (SensorEnrollMode)ReadParameter(101);
        }

        public SensorEnrollModeZk GetRegistrationMode()
        {
            return (SensorEnrollModeZk)ReadParameter(101);
        }

        public override bool SetEnrollMode(SensorEnrollMode enrollMode)
        {
            // Writes parameter 101 without calling SaveSystemParameters and without touching
            // _enrollMode.
            return WriteParameter(101, (int)enrollMode) == ScanStateZk.Success;
        }

        public override FastMode GetFastMode()
        {
            throw new NotImplementedException();
        }

        public override bool SetFastMode(FastMode fastMode)
        {
            throw new NotImplementedException();
        }

        public override EnrollDisplacementMode GetEnrollDisplacementMode()
        {
            throw new NotImplementedException();
        }

        public override bool SetEnrollDisplacementMode(EnrollDisplacementMode enrollDisplacementMode)
        {
            throw new NotImplementedException();
        }

        public override FreeScanDelayMode GetFreeScanDelayMode()
        {
            throw new NotImplementedException();
        }

        public override bool SetFreeScanDelaytMode(FreeScanDelayMode freeScanDelayMode)
        {
            throw new NotImplementedException();
        }

        public override MatchingTimeoutMode GetMatchingTimeoutMode()
        {
            throw new NotImplementedException();
        }

        public override bool SetMatchingTimeoutMode(MatchingTimeoutMode matchingTimeoutMode)
        {
            throw new NotImplementedException();
        }

        public override RotateImageMode GetRotateImageMode()
        {
            throw new NotImplementedException();
        }

        public override bool SetRotateImage(RotateImageMode rotateImageMode)
        {
            throw new NotImplementedException();
        }

        public override LighteningCondition GetLighteningCondition()
        {
            throw new NotImplementedException();
        }

        public override bool SetLighteningCondition(LighteningCondition lightMode)
        {
            throw new NotImplementedException();
        }

        public override bool IsEmpty()
        {
            // The sensor counts as empty when parameter 115, the enrolled template count, is 0.
            return GetEnrolledFingerprintTemplatesCount() == 0;
        }

        public override void Prepare()
        {
            // Checks that the sensor answers, disables it, then reads parameters 101, 133, 118 and
            // 122. None of the values read are kept.
            IsBusy();
            Disable();
            ReadParameter(101);
            ReadParameter(133);
            ReadParameter(118);
            ReadParameter(122);
        }

        public int GetNumberOfRegisteredUsers()
        {
            return ReadParameter(122);
        }

        public override void ApplySettings()
        {
        }

        #endregion

        #region Methods Implements User Template Interface

        public override byte[] GetUserTemplate(int id, int templateIndex)
        {
            ProgressBar progressBar = null;
            return GetUserTemplate(id, templateIndex, progressBar);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, ProgressBar progressBar)
        {
            var maximumPacketSize = ExCommandPacketSize;
            return GetUserTemplate(id, templateIndex, maximumPacketSize, progressBar);
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize, ProgressBar progressBar)
        {
            // Every overload ends here with ExCommandPacketSize. The element returned is null when
            // the sensor reports no data.
            var templates = GetTemplatesEx(id, templateIndex, ExCommandPacketSize, 1, progressBar);
            return templates[0];
        }

        public override byte[] GetUserTemplate(int id, int templateIndex, int maxPacketSize)
        {
            return GetUserTemplate(id, templateIndex, maxPacketSize, null);
        }

        #endregion

        #region Users
        public override SensorRecord ReadAllUsers(out List<SensorUserZk> result)
        {
            result = new List<SensorUserZk>();

            // The A0 opening reply must be Success. The next block is parsed as a record whose
            // Param is the user count, and the block after it holds the entries that
            // SensorUserZk.GetUsers parses.
            string commandString = _connection.SendCommandAndGetResult("A0" + Format(0) + Format(0) + FormatFlag(0), SensorPacketSize);
            ZkSensorRecord record = ZkSensorRecord.Parse(commandString);
            if (record.ScanStateZk == ScanStateZk.Success)
            {
                byte[] data;
                _connection.GetResult(out data);
                ZkSensorRecord recordExtra = ZkSensorRecord.Parse(Encoding.GetEncoding(1252).GetString(data));
                
                byte[] data1;
                _connection.GetResult(out data1);
                int userCount = Convert.ToInt32(recordExtra.Param);
                for (int i = 1; i <= userCount; i++)
                {
                    // Each index from 1 to userCount is then requested with type 83, and its
                    // 13-byte reply is parsed. The user list itself comes only from data1.
                    string commandBuffer = "A0" + FormatID(userCount) + FormatID(i) + "83";
                    commandString = _connection.SendCommandAndGetResult(commandBuffer, SensorPacketSize);
                    if (commandString != null)
                    {
                        ZkSensorRecord.Parse(commandString);
                    }
                }
                result = SensorUserZk.GetUsers(data1);
            }
            return record.ConvertToSensorRecord();
        }

        #endregion

        #region Templates
        public override byte[] GetTemplateEx(int userId, int fingerIndex)
        {
            List<byte[]> templates = GetTemplatesEx(userId, fingerIndex, ExCommandPacketSize, 1, null);

            // Returns the first template, which may itself be null, or null when the list is
            // empty.
            if (templates.Count > 0)
            {
                return templates[0];
            }
            return null;
        }
        
        #endregion

        #endregion
        #region Device Control
            public override ScanState SaveSystemParameters()
            {
                // The command is 12 followed by zeros. SaveParameter calls this after a successful
                // write.
                string commandString = "12000000000000000000";
                return ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ScanStateZk.ToScanState();
            }

            public override SensorRecord Disable()
            {
                string commandString = "fa000000000000000000";
                // After a 500 ms pause the reply is read with GetHdlcPacket instead of the usual
                // 13-byte read. Enable follows the same pattern with fb.
                _connection.SendCommand(commandString);
                Thread.Sleep(500);
                byte[] data;
                _connection.GetHdlcPacket(out data);
                return ZkSensorRecord.Parse(data).ConvertToSensorRecord();
            }

            public override bool SetDateTime(DateTime dateTime)
            {
                string commandString;
                // The date text is padded on the right to 18 characters after the 4a code, and
                // only a Success state returns true.
                commandString = "4a" + FormatDateTime(dateTime).PadRight(18,'0');

                if (ZkSensorRecord.Parse(_connection.SendCommandAndGetResult(commandString, SensorPacketSize)).ScanStateZk == ScanStateZk.Success)
                {
                    return true;
                }
                return false;
            }

            public override DateTime GetDateTime()
            {
                throw new NotImplementedException();
            }

            public override SensorRecord Enable()
            {
                string commandString = "fb000000000000000000";
                _connection.SendCommand(commandString);
                Thread.Sleep(500);
                byte[] data;
                _connection.GetHdlcPacket(out data);
                return ZkSensorRecord.Parse(data).ConvertToSensorRecord();
            }

            public override bool UpdateFirmeWare(byte[] firmWareData, ProgressBar progressBar = null)
            {
                throw new NotImplementedException();
            }
        #endregion
    }
}
