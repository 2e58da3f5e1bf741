/*
 * Reads attendance records and device settings from a clock, choosing per call between the HDLC
 * path (when IsHdlcProtocol() is true) and a text-command path that sends short commands ended by
 * ConnCommand.Cr over _connection and inspects the replies. Before records are read, the device
 * date/time must have been read, because ClockRecord.Parse takes _lastReadDateTime. The dumps then
 * position the device's user read pointer and send one "U" command per slot, putting unparsable
 * replies into badRecords. Shared state includes _badRecordRetryCount, which carries across
 * GetRecord calls, and _operationCanceled, which each dump clears before reading and checks after
 * Application.DoEvents so a UI action can stop it. Settings getters and setters map between device
 * codes and .NET values, and many settings exist only on the HDLC path and throw
 * HardwareException(NotSupported) otherwise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using BaseObjects;

namespace TorleTor
{
    public partial class Clock : Device
    {
        #region Public Methods

        /// <summary>
        /// Gets a ClockRecord from the connected device
        /// </summary>
        /// <returns></returns>
        public override Record GetRecord()
        {
            // HDLC devices use a separate reader; everything below is the text-command path.
            if (IsHdlcProtocol())
                return HdlcGetRecord();

            // ClockRecord parsing depends on _lastReadDateTime, so the device time is fetched
            // before the first record and again whenever MustReadDateTime asks for it.
            if (!_isDateTimeRead || MustReadDateTime())
                GetDateTime();

            // The record is requested with the "C" command; its raw reply is the only input to the
            // parse below.
            var readData = _connection.SendCommandAndGetResult("C", ConnCommand.Cr);
            // The raw reply is appended to _connection.LastReadData before parsing, so it is kept
            // even when parsing fails below.
            _connection.LastReadData += readData;
            ClockRecord record;
            try
            {
                record = ProccessRecordData(readData);
                // A good record ends a run of failures; the counter is a field, so it counts
                // consecutive failures across separate GetRecord calls rather than within one
                // call.
                _badRecordRetryCount = 0;
                Logger.Log(System.Diagnostics.TraceEventType.Verbose,
                           "Get Record in Clock class GetRecord method: " + Environment.NewLine +
                           "AbsenceType: " + record.AbsenceType + Environment.NewLine +
                           "DateTime: " + record.DateTime + Environment.NewLine +
                           "FingerPrint: " + record.FingerPrint + Environment.NewLine +
                           "ID: " + record.ID + Environment.NewLine +
                           "IOType: " + record.IOType + Environment.NewLine +
                           "IsLeaveOfAbsence: " + record.IsLeaveOfAbsence + Environment.NewLine +
                           "IsMission: " + record.IsMission + Environment.NewLine);
            }
            catch (InvalidDataInRecordException)
            {
                // Both invalid-record exceptions follow one policy: pause 250 ms, count the
                // failure and rethrow so the caller can ask again. Once the count reaches
                // MaxBadRecordRetryCount, NextRecord moves past the record and the count restarts;
                // with a limit of 3, the third failure in a row skips the record.
                Thread.Sleep(250);
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= MaxBadRecordRetryCount)
                {
                    NextRecord();
                    Logger.Log(System.Diagnostics.TraceEventType.Information,
                        string.Format(
                            "NextRecord occured after InvalidDataInRecordException -> _badRecordRetryCount : {0}-MaxBadRecordRetryCount : {1}{2}",
                            _badRecordRetryCount, MaxBadRecordRetryCount,
                            Environment.NewLine));
                    _badRecordRetryCount = 0;
                }
                // throw; rethrows the original exception with its stack, so the caller still sees
                // the failure even when the record was skipped.
                throw;
            }
            catch (InvalidRecordException)
            {
                // Same handling as InvalidDataInRecordException above, sharing the same counter,
                // so a mix of both exceptions adds up toward the limit.
                Thread.Sleep(250);
                _badRecordRetryCount++;
                if (_badRecordRetryCount >= MaxBadRecordRetryCount)
                {
                    NextRecord();
                    Logger.Log(System.Diagnostics.TraceEventType.Information,
                        string.Format(
                            "NextRecord occured after InvalidRecordException -> _badRecordRetryCount : {0}-MaxBadRecordRetryCount : {1}{2}",
                            _badRecordRetryCount, MaxBadRecordRetryCount,
                            Environment.NewLine));
                    _badRecordRetryCount = 0;
                }
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged and swallowed; the caller receives null and the
                // retry counter is left unchanged.
                record = null;
                Logger.Log(System.Diagnostics.TraceEventType.Error,
                           "Exception generated in Clock class, GetRecord method :" + Environment.NewLine + e.Message);
            }

            return record;
        }

        /// <summary>
        /// Gets all Records respect to the ram capacity from the connected device
        /// </summary>
        /// <param name="startAddress">address of the briraria clock Read Variable</param>
        /// <param name="count">Capacity of the briraria clock</param>
        /// <param name="badRecords">Out parameter, the bad records will be returned,</param>
        /// <returns></returns>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords, bool isMustCorrectAll)
        {
            // HDLC devices use HdlcDump, to which isMustCorrectAll is not passed.
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);

            // The device model is fetched only while it is not yet held in _deviceModel, so later
            // dumps reuse it.
            if (_deviceModel == string.Empty)
                _deviceModel = this.GetModel();

            var startTime = DateTime.Now;
            var records = new List<ClockRecord>();
            badRecords = new List<string>();
            // emptyRecordCount counts consecutive failed reads of the current slot and is reset
            // whenever a slot is settled; allEmptyCount totals empty replies over the whole dump
            // and is only logged.
            var emptyRecordCount = 0;
            var allEmptyCount = 0;

            // The time read is attempted up to MaxBadRecordRetryCount times; if the last attempt
            // also throws, the dump stops at once and returns an empty list, with the single bad
            // entry "can not read time".
            if (!_isDateTimeRead || MustReadDateTime())
            {
                for (int i = 0; i < MaxBadRecordRetryCount; i++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (i != MaxBadRecordRetryCount - 1)
                            continue;
                        badRecords.Add("can not read time");
                        return records;
                    }
                    // Reached only after GetDateTime succeeds, ending the retry loop.
                    break;
                }
            }

            // The device's user read pointer is placed at startAddress; the local startAddress is
            // then advanced after each "U" command to mirror where the device pointer should be.
            bool result = SetUserReadPointer(startAddress);
            if (!result)
                throw new HardwareException("Error in Setting User Read Pointer");
            _operationCanceled = false;
            // i2 counts settled slots, either parsed or given up as bad, so count bounds settled
            // slots rather than commands sent; a slot being retried can cost several "U" commands.
            int i2 = 0;
            while (i2 < count)
            {
                _connection.ClearInputBuffer(false);
                string readData = _connection.SendCommandAndGetResult("U", ConnCommand.Cr);
                // This local address is compared with the device's own pointer in the recovery
                // branch below.
                startAddress++;
                try
                {
                    // Parse throws for unusable replies; the record is accepted and the slot
                    // settled only if it returns.
                    var record = ClockRecord.Parse(readData, _lastReadDateTime, DateType);
                    i2++;
                    emptyRecordCount = 0;
                    records.Add(record);
                }
                catch (Exception e)
                {
                    // Only the two invalid-record exceptions can be retried; any other exception
                    // gives the slot up at once in the outer else.
                    if (e is InvalidRecordException || e is InvalidDataInRecordException)
                    {
                        emptyRecordCount++;
                        bool continueOrNot;
                        // A non-empty but invalid reply is retried only when isMustCorrectAll is
                        // true; an empty reply is retried until the consecutive-failure limit is
                        // hit.
                        if (!string.IsNullOrEmpty(readData))
                        {
                            Logger.Log(System.Diagnostics.TraceEventType.Error,
                                       string.Format(
                                           "Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}",
                                           readData)
                                       + Environment.NewLine + e.Message);
                            continueOrNot = isMustCorrectAll;
                        }
                        else
                        {
                            allEmptyCount++;
                            continueOrNot = true;
                        }

                        // Give up on the slot: advance i2, reset the failure run and keep the raw
                        // reply in badRecords. This happens after MaxBadRecordRetryCount
                        // consecutive failures, or at once when retrying is not wanted.
                        if (emptyRecordCount >= MaxBadRecordRetryCount || !continueOrNot)
                        {
                            emptyRecordCount = 0;
                            i2++;
                            badRecords.Add(readData);
                            Logger.Log(System.Diagnostics.TraceEventType.Error,
                                       string.Format(
                                           "Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}",
                                           i2, allEmptyCount) + Environment.NewLine + e.Message);
                        }
                        else
                        {
                            // Retry path: the device is asked for its read pointer and the local
                            // address is reconciled with it before the next "U". If neither test
                            // below matches, only a log entry is written and the loop reads again
                            // with i2 unchanged.
                            result = false;
                            int clockAddress = GetUserReadPointer();
                            Logger.Log(System.Diagnostics.TraceEventType.Error,
                                string.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress,
                                              startAddress));
                            // If the device pointer is one behind the local address, the local
                            // address steps back and the pointer is rewritten so the same slot is
                            // read again. Example: reading at 100 makes startAddress 101; a device
                            // answer of 100 gives 101 == 100 + 1, so both go back to 100. If the
                            // rewrite fails, the slot is given up.
                            if (startAddress == clockAddress + 1)
                            {
                                startAddress--;
                                result = SetUserReadPointer(startAddress);
                                if (!result)
                                {
                                    emptyRecordCount = 0;
                                    i2++;
                                    badRecords.Add(readData);
                                }
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                           string.Format(
                                               "Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}",
                                               i2, allEmptyCount, emptyRecordCount, result) + Environment.NewLine +
                                           e.Message);
                            }
                            else if (clockAddress < 0)
                            {
                                // A negative answer from GetUserReadPointer gives the slot up
                                // without any attempt to move the pointer.
                                emptyRecordCount = 0;
                                i2++;
                                badRecords.Add(readData);
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                           string.Format(
                                               "Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}",
                                               i2, allEmptyCount, emptyRecordCount, result) + Environment.NewLine +
                                           e.Message);
                            }
                            else
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                    string.Format(
                                        "Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}",
                                        i2, allEmptyCount, emptyRecordCount, result, clockAddress, startAddress) +
                                    Environment.NewLine + e.Message);
                        }
                    }
                    else
                    {
                        // Any other exception settles the slot as bad immediately, with no retry
                        // and no pointer check.
                        emptyRecordCount = 0;
                        i2++;
                        badRecords.Add(readData);
                        Logger.Log(System.Diagnostics.TraceEventType.Error,
                                   string.Format(
                                       "Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}",
                                       i2, badRecords.Count, allEmptyCount) + Environment.NewLine + e.Message);
                    }
                }
                // DoEvents runs queued Windows messages so the UI stays responsive during a long
                // dump and can set _operationCanceled, which is checked right after.
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }

            // Totals and duration are logged at Verbose level; the records collected so far are
            // returned, also after a cancel.
            var endTime = DateTime.Now;
            Logger.Log(System.Diagnostics.TraceEventType.Verbose,
                       string.Format(
                           "Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}",
                           badRecords.Count, allEmptyCount, endTime - startTime));
            return records;
        }

        /// <summary>
        /// get specific of records in a specific time for all internal rams
        /// </summary>
        /// <param name="capacity"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="badRecords"></param>
        /// <returns></returns>
        public List<ClockRecord> Dump(int capacity, DateTime fromDate, DateTime toDate, out List<string> badRecords)
        {
            // HDLC devices use HdlcDump with the same date range.
            if (IsHdlcProtocol())
                return HdlcDump(capacity, fromDate, toDate, out badRecords);

            var startTime = DateTime.Now;
            // Reading starts one below this write pointer and moves toward lower addresses,
            // wrapping to the top of the capacity-sized memory when it passes 0.
            var writePointer = GetWritePointer();
            var records = new List<ClockRecord>();
            badRecords = new List<string>();
            var emptyRecordCount = 0;
            var allEmptyCount = 0;
            // startAddress tracks the expected read pointer inside the current block, for the same
            // pointer reconciliation as the other Dump.
            var startAddress = 0;
            bool result = false;

            // Same time-read retry as the other Dump; if every attempt fails, an empty list is
            // returned with "can not read time".
            if (!_isDateTimeRead || MustReadDateTime())
            {
                for (int i = 0; i < MaxBadRecordRetryCount; i++)
                {
                    try
                    {
                        GetDateTime();
                    }
                    catch
                    {
                        if (i != MaxBadRecordRetryCount - 1)
                            continue;
                        badRecords.Add("can not read time");
                        return records;
                    }
                    break;
                }
            }

            // The outer loop reads blocks of up to 18 slots going backwards and stops when
            // itemnumbers, the slots scheduled so far, reaches capacity, or when getRecordSucceed
            // is set because a record older than fromDate appeared after at least one in-range
            // record was kept.
            var getRecordSucceed = false;
            var itemnumbers = 0;
            writePointer -= 1;
            while (!getRecordSucceed && itemnumbers < capacity)
            {
                int recordsNumber;
                // Traced with a write pointer of 100: writePointer becomes 99, the block is 82..99
                // (18 slots) and writePointer becomes 81, so the next block is 64..81; each block
                // ends just below the previous one.
                if (writePointer - 17 >= 0)
                {
                    result = SetUserReadPointer(writePointer - 17);
                    if (!result)
                        throw new HardwareException("Error in Setting User Read Pointer");
                    startAddress = writePointer - 17;
                    recordsNumber = 17 + 1;
                    writePointer -= recordsNumber;
                }
                else if (writePointer <= 0)
                {
                    // At 0 or below the read wraps to the top: the block is the 18 slots ending at
                    // capacity - 1, and writePointer becomes capacity - 19, just below that block.
                    // A device write pointer of 0 lands here at once, since writePointer starts at
                    // -1.
                    result = SetUserReadPointer(capacity - 17 - 1);
                    if (!result)
                        throw new HardwareException("Error in Setting User Read Pointer");
                    startAddress = capacity - 17 - 1;
                    recordsNumber = 17 + 1;
                    writePointer = capacity - recordsNumber - 1;
                }
                else
                {
                    // Fewer than 18 slots remain below: the block runs from 0 up to writePointer,
                    // e.g. 0..10 (11 slots) when writePointer is 10, and writePointer becomes 0 so
                    // the next pass wraps.
                    result = SetUserReadPointer(0);
                    if (!result)
                        throw new HardwareException("Error in Setting User Read Pointer");
                    startAddress = 0;
                    recordsNumber = writePointer + 1;
                    writePointer = 0;
                }
                // The capacity check is made before each block, so the total scheduled can pass
                // capacity by part of a block.
                itemnumbers += recordsNumber;
                // Cleared before each block; the checks after DoEvents then end both loops.
                _operationCanceled = false;
                int i2 = 0;
                // The whole block is read even after getRecordSucceed is set, because that flag is
                // only tested by the outer loop.
                while (i2 < recordsNumber)
                {
                    _connection.ClearInputBuffer(false);
                    string readData = _connection.SendCommandAndGetResult("U", ConnCommand.Cr);
                    startAddress++;
                    try
                    {
                        ClockRecord record = ClockRecord.Parse(readData, _lastReadDateTime, DateType);
                        i2++;
                        emptyRecordCount = 0;
                        // Only records whose time lies in fromDate..toDate, both ends included,
                        // are kept; they are added block by block, newest block first, each block
                        // in ascending address order.
                        if (record.DateTime >= fromDate && record.DateTime <= toDate)
                            records.Add(record);
                        // A record older than fromDate after a match ends the search; older
                        // records met before any match do not stop it.
                        if (records.Count > 0 && record.DateTime < fromDate)
                            getRecordSucceed = true;
                    }
                    catch (Exception e)
                    {
                        if (e is InvalidRecordException || e is InvalidDataInRecordException)
                        {
                            emptyRecordCount++;
                            bool continueOrNot;
                            // Unlike the other Dump, a non-empty invalid reply is never retried
                            // here; only empty replies are retried, up to MaxBadRecordRetryCount
                            // in a row.
                            if (!string.IsNullOrEmpty(readData))
                            {
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                           string.Format(
                                               "Clock::Dump InvalidRecordException or InvalidDataInRecordException: isMustCorrectAll = false && data = {0}",
                                               readData)
                                           + Environment.NewLine + e.Message);
                                continueOrNot = false;
                            }
                            else
                            {
                                allEmptyCount++;
                                continueOrNot = true;
                            }
                            
                            // Give up on the slot: advance i2, reset the failure run and keep the
                            // raw reply in badRecords.
                            if (emptyRecordCount >= MaxBadRecordRetryCount || !continueOrNot)
                            {
                                emptyRecordCount = 0;
                                i2++;
                                badRecords.Add(readData);
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                           string.Format(
                                               "Clock::Dump InvalidRecordException or InvalidDataInRecordException: badRecordRetryCount >= MaxBadRecordRetryCount record:{0}  allEmtryReturnCount:{1}",
                                               i2, allEmptyCount) + Environment.NewLine + e.Message);
                            }
                            else
                            {
                                // Same reconciliation as the other Dump: step back and rewrite
                                // when the device is one behind, give up on a negative answer,
                                // otherwise only log and read again with i2 unchanged.
                                result = false;
                                var clockAddress = GetUserReadPointer();
                                Logger.Log(System.Diagnostics.TraceEventType.Error,
                                    string.Format("Clock::Dump clockAddress:{0} startAddress:{1}", clockAddress,
                                                  startAddress));
                                if (startAddress == clockAddress + 1)
                                {
                                    startAddress--;
                                    result = SetUserReadPointer(startAddress);
                                    if (!result)
                                    {
                                        emptyRecordCount = 0;
                                        i2++;
                                        badRecords.Add(readData);
                                    }
                                    Logger.Log(System.Diagnostics.TraceEventType.Error,
                                               string.Format(
                                                   "Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress == startAddress + 1 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}",
                                                   i2, allEmptyCount, emptyRecordCount, result) + Environment.NewLine +
                                               e.Message);
                                }
                                else if (clockAddress < 0)
                                {
                                    emptyRecordCount = 0;
                                    i2++;
                                    badRecords.Add(readData);
                                    Logger.Log(System.Diagnostics.TraceEventType.Error,
                                               string.Format(
                                                   "Clock::Dump InvalidRecordException or InvalidDataInRecordException clockAddress < 0 record:{0} allEmtryReturnCount:{1} badRecordRetryCount:{2} setUserPointerOk:{3}",
                                                   i2, allEmptyCount, emptyRecordCount, result) + Environment.NewLine +
                                               e.Message);
                                }
                                else
                                    Logger.Log(System.Diagnostics.TraceEventType.Error,
                                        string.Format(
                                            "Clock::Dump InvalidRecordException or InvalidDataInRecordException record:{0} allEmtryReturnCount:{1}  badRecordRetryCount:{2} setUserPointerOk:{3} clockAddress:{4} startAddress{5}",
                                            i2, allEmptyCount, emptyRecordCount, result, clockAddress, startAddress) +
                                        Environment.NewLine + e.Message);
                            }
                        }
                        else
                        {
                            // Any other exception settles the slot as bad at once, with no retry.
                            emptyRecordCount = 0;
                            i2++;
                            badRecords.Add(readData);
                            Logger.Log(System.Diagnostics.TraceEventType.Error,
                                       string.Format(
                                           "Clock::Dump Exception record:{0} badRecords.Count:{1} allEmtryReturnCount:{2}",
                                           i2, badRecords.Count, allEmptyCount) + Environment.NewLine + e.Message);
                        }
                    }
                    // Runs queued UI messages, which is how _operationCanceled can become true in
                    // the middle of a block.
                    Application.DoEvents();
                    // Cancel leaves the inner loop, and the outer loop then ends as well, so the
                    // records read so far are returned.
                    if (_operationCanceled)
                        break;
                }
                if (_operationCanceled)
                    break;
            }
            // Totals and duration are logged at Verbose level before the matching records are
            // returned.
            var endTime = DateTime.Now;
            Logger.Log(System.Diagnostics.TraceEventType.Verbose,
                       string.Format(
                           "Clock::Dump Exception badRecords.size:{0} allEmtryReturnCount:{1} Duration:{2}",
                           badRecords.Count, allEmptyCount, endTime - startTime));
            return records;
        }

        /// <summary>
        /// Gets all Records respect to the ram capacity from the connected device
        /// </summary>
        /// <param name="startAddress">address of the briraria clock Read Variable</param>
        /// <param name="count">Capacity of the briraria clock</param>
        /// <param name="badRecords">Out parameter, the bad records will be returned</param>
        /// <returns></returns>
        public List<ClockRecord> Dump(int startAddress, int count, out List<string> badRecords)
        {
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out badRecords);

            var records = new List<ClockRecord>();
            badRecords = new List<string>();

            // Up to _connection.RetryCount attempts to read the time; unlike the dumps above,
            // failure of every attempt is ignored and the dump goes on, parsing with whatever
            // _lastReadDateTime then holds.
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                try
                {
                    GetDateTime();
                }
                catch
                {
                    continue;
                }
                break;
            }

            var result = false;
            // The read pointer is set with "AUR=" followed by the address in decimal; a reply
            // containing "OK" anywhere counts as success, and the command is repeated up to
            // RetryCount times before HardwareException is thrown.
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                if (_connection.SendCommandAndGetResult("AUR=" + startAddress, ConnCommand.Cr).IndexOf("OK") >= 0)
                {
                    result = true;
                    break;
                }
            }
            if (!result)
                throw new HardwareException("Error in Setting User Read Pointer");

            _operationCanceled = false;
            // Exactly count "U" commands are sent unless cancelled; a slot that fails to parse
            // goes into badRecords once and is not retried, and there is no buffer clearing or
            // pointer check.
            for (var i = 0; i < count; i++)
            {
                var readData = _connection.SendCommandAndGetResult("U", ConnCommand.Cr);

                try
                {
                    var record = ClockRecord.Parse(readData, _lastReadDateTime, DateType);
                    records.Add(record);
                }
                catch (Exception)
                {
                    badRecords.Add(readData);
                }
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }

            return records;
        }

        /// <summary>
        /// Gets all Records respect to the ram capacity from the connected device
        /// </summary>
        /// <param name="startAddress">address of the briraria clock Read Variable</param>
        /// <param name="count">Capacity of the briraria clock</param>
        /// <param name="records">The readed records will be returned</param>
        /// <param name="badRecords">Out parameter, the bad records will be returned</param>
        /// <returns></returns>
        public bool Dump(int startAddress, int count, out List<ClockRecord> records, out List<string> badRecords)
        {
            // Same steps as the list-returning overload above, with records as a second out
            // parameter; on the text path true is returned whenever the end is reached, and a
            // pointer failure is reported by exception instead.
            if (IsHdlcProtocol())
                return HdlcDump(startAddress, count, out records, out badRecords);

            records = new List<ClockRecord>();
            badRecords = new List<string>();

            for (var i = 0; i < _connection.RetryCount; i++)
            {
                try
                {
                    GetDateTime();
                }
                catch
                {
                    continue;
                }
                break;
            }

            var result = false;
            for (var i = 0; i < _connection.RetryCount; i++)
            {
                if (_connection.SendCommandAndGetResult("AUR=" + startAddress, ConnCommand.Cr).IndexOf("OK") >= 0)
                {
                    result = true;
                    break;
                }
            }
            if (!result)
                throw new HardwareException("Error in Setting User Read Pointer");

            _operationCanceled = false;
            for (var i = 0; i < count; i++)
            {
                var readData = _connection.SendCommandAndGetResult("U", ConnCommand.Cr);

                try
                {
                    var record = ClockRecord.Parse(readData, _lastReadDateTime, DateType);
                    records.Add(record);
                }
                catch (Exception)
                {
                    badRecords.Add(readData);
                }
                Application.DoEvents();
                if (_operationCanceled)
                    break;
            }

            return true;
        }

        /// <summary>
        /// Test the connection with the device, the difference of this method with Device class's TestConnection is that
        /// this method tests several baudrates, because of some compatibility problems between different TorleTor
        /// </summary>
        /// <param name="connectModemConnection"></param>
        /// <param name="disconnectModemConnection"></param>
        /// <returns></returns>
        public override bool TestConnection(bool connectModemConnection, bool disconnectModemConnection,
            bool hasCheckEmpty = true)
        {
            // _connectionBaudRate is one-shot: when non-zero it is applied to the connection and
            // cleared, so it affects only this test.
            if (_connectionBaudRate != 0)
            {
                _connection.BaudRate = _connectionBaudRate;
                _connectionBaudRate = 0;
            }

            bool noMoreRetry;
            // The overload with noMoreRetry does the first test; noMoreRetry true makes a failure
            // final, so no fallback is tried.
            var result = TestConnection(connectModemConnection, disconnectModemConnection, out noMoreRetry, hasCheckEmpty);
            if (!result && !noMoreRetry)
            {
                try
                {
                    // Fallback: SwitchFPMBetweenMainboardAndPC(false) must return true before the
                    // base Device test is repeated; false makes this method return false, and an
                    // exception from either call becomes false.
                    if (SwitchFPMBetweenMainboardAndPC(false))
                        result = base.
                            TestConnection(connectModemConnection, disconnectModemConnection, hasCheckEmpty);
                    else
                        return false;
                }
                catch (Exception)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Find the biggest baudrate which connect correctly 
        /// </summary>
        /// <returns></returns>
        public int FindBaudRate()
        {
            // Candidates are tried in this fixed order, starting with ClockModeBaudrate and
            // SensorModeBaudrate, and the first that works is returned.
            var baudRates = new[]
            {
                ClockModeBaudrate,
                SensorModeBaudrate,
                19200, 2400, 4800
            };
            for (var i = 0; i < baudRates.Length; i++)
            {
                // The connection is left at the last rate tried, so on success it already runs at
                // the returned rate.
                _connection.BaudRate = baudRates[i];
                int retry = 0;
                bool noMoreRetry;
                if (TestConnection(false, false, out noMoreRetry))
                    return baudRates[i];
                // noMoreRetry stops the whole search with 0, without trying the remaining rates.
                if (noMoreRetry)
                    return 0;
                // Second check at the same rate: switch with SwitchFPMBetweenMainboardAndPC(false)
                // and query IsEmpty; if neither throws, the rate is accepted whatever they return.
                // After RetryCount throwing attempts the next rate is tried.
                while (true)
                {
                    try
                    {
                        this.SwitchFPMBetweenMainboardAndPC(false);
                        this.IsEmpty();
                        return baudRates[i];
                    }
                    catch
                    {
                        retry++;
                        if (retry == this._connection.RetryCount)
                            break;
                        else
                            continue;
                    }
                }
            }
            // 0 means no candidate passed either check.
            return 0;
        }

        public override string GetSerial()
        {
            // The HDLC serial is the parameter bytes decoded by Hdlc.BytesToUInt32 and printed in
            // decimal.
            if (IsHdlcProtocol())
                return Hdlc.BytesToUInt32(ReadHdlcParameter(HdlcParameters.SerialNumber)).ToString();

            // A reply longer than 7 characters is shortened by 7: when its first character has
            // code 1 the first 7 are dropped, otherwise the last 7. A 12-character reply starting
            // with code 1 yields characters 7..11.
            var result = _connection.SendCommandAndGetResult("ASN?", ConnCommand.Cr);
            if (!string.IsNullOrEmpty(result) && result.Length > 7)
            {
                result = result.Substring(result[0] == 1 ? 7 : 0, result.Length - 7);
            }
            else
            {
                // Otherwise the serial comes from the "ACFG?" reply: 8 characters starting at
                // index 3 when it begins with character code 1, or at index 0. A null or empty
                // reply is returned unchanged.
                result = _connection.SendCommandAndGetResult("ACFG?", ConnCommand.Cr);
                if (!string.IsNullOrEmpty(result))
                    result = result.Substring(result[0] == 1 ? 3 : 0, 8);
            }
            return result;
        }

        /// <summary>
        /// Only HDLC can write the serial; it goes through SetClockNumberParameter with 4 as the
        /// last argument, where the small settings below pass 1.
        /// </summary>
        public bool SetSerial(int serialNo)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.SerialNumber, serialNo, 4);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The factory code is decoded as a signed Int32, while the serial above is decoded as
        /// unsigned.
        /// </summary>
        public int GetFactoryCode()
        {
            if (IsHdlcProtocol())
                return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.FactoryCode));

            throw new HardwareException(NotSupported);
        }

        public bool SetFactoryCode(int factoryCode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.FactoryCode, factoryCode, 4);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// HDLC stores a code 0 to 4 mapped to ClockModeBaudrate, 19200, 38400, 57600 and 115200;
        /// any other code throws. The text path returns the RBDR parameter as an integer.
        /// </summary>
        public int GetBaudRate()
        {
            if (IsHdlcProtocol())
            {
                switch (GetClockNumberParameter(HdlcParameters.BaudRate))
                {
                    case 0:
                        return ClockModeBaudrate;
                    case 1:
                        return 19200;
                    case 2:
                        return 38400;
                    case 3:
                        return 57600;
                    case 4:
                        return 115200;
                    default:
                        throw new HardwareException("Unknown Baud Rate");
                }
            }

            return ReadIntParameter("RBDR");
        }

        public bool SetBaudRate(int baudrate)
        {
            var result = false;
            var baudRateCommand = 0;
            if (IsHdlcProtocol())
            {
                // HDLC rounds the request up to the next supported rate and caps it at 115200;
                // e.g. 30000 becomes 38400, which the switch turns into code 2.
                if (baudrate <= ClockModeBaudrate)
                    baudrate = ClockModeBaudrate;
                else if (baudrate <= 19200)
                    baudrate = 19200;
                else if (baudrate <= 38400)
                    baudrate = 38400;
                else if (baudrate <= SensorModeBaudrate)
                    baudrate = SensorModeBaudrate;
                else if (baudrate <= 115200)
                    baudrate = 115200;
                else
                    baudrate = 115200;

                switch (baudrate)
                {
                    case 9600:
                        baudRateCommand = 0;
                        break;
                    case 19200:
                        baudRateCommand = 1;
                        break;
                    case 38400:
                        baudRateCommand = 2;
                        break;
                    case 57600:
                        baudRateCommand = 3;
                        break;
                    case 115200:
                        baudRateCommand = 4;
                        break;
                }

                // Only the device setting is written here; the local connection rate is not
                // changed on this path.
                return SetClockNumberParameter(HdlcParameters.BaudRate, baudRateCommand, 1);
            }

            // Text path: round up to 2400, 4800, ClockModeBaudrate, 19200 or SensorModeBaudrate;
            // values above SensorModeBaudrate are left as given. E.g. 3000 rounds to 4800 and is
            // sent as "WBDR480".
            if (baudrate <= 2400)
                baudrate = 2400;
            else if (baudrate <= 4800)
                baudrate = 4800;
            else if (baudrate <= ClockModeBaudrate)
                baudrate = ClockModeBaudrate;
            else if (baudrate <= 19200)
                baudrate = 19200;
            else if (baudrate <= SensorModeBaudrate)
                baudrate = SensorModeBaudrate;

            // A rate without a case keeps baudRateCommand at 0, and then nothing is written and
            // false is returned.
            switch (baudrate)
            {
                case 2400:
                    baudRateCommand = 240;
                    break;
                case 4800:
                    baudRateCommand = 480;
                    break;
                case 9600:
                    baudRateCommand = 960;
                    break;
                case 19200:
                    baudRateCommand = 192;
                    break;
                case 57600:
                    baudRateCommand = 576;
                    break;
            }

            // The current rate is read first, so asking for the rate already set sends no command
            // and the result stays false.
            var oldBaud = GetBaudRate();
            if ((baudRateCommand != 0) & (baudrate != oldBaud))
            {
                // Success requires the exact reply "BAUD OK".
                result = (WriteParameter("WBDR" + baudRateCommand) == "BAUD OK");
                if (result)
                {
                    // The local side follows only after the device has confirmed: over
                    // TCPIPConnection the code waits 1 s and then calls WaitForClockToBeReady; any
                    // other connection switches to the new rate so later commands match the
                    // device.
                    if (_connection is TCPIPConnection)
                    {
                        Thread.Sleep(1000);
                        this.WaitForClockToBeReady();
                    }
                    else
                        _connection.BaudRate = baudrate;
                }
            }

            return result;
        }

        /// <summary>
        /// Any reply other than exactly "RS232", including an error text, is read as RS485.
        /// </summary>
        public ProtocolType GetProtocolType()
        {
            var result = ReadParameter("RPTL");
            return result == "RS232" ? ProtocolType.RS232 : ProtocolType.RS485;
        }

        public bool SetProtocolType(ProtocolType protocolType)
        {
            // On "INF OK" the local protocol is rebuilt with SetProtocol, keeping the current
            // RS485 address when there is one and using 1 otherwise.
            if (WriteParameter("WPTL" + (protocolType == ProtocolType.RS485 ? "485" : "232")) == "INF OK")
            {
                int trtAdr = 1;
                if (this.Protocol is RS485)
                    trtAdr = ((RS485)this.Protocol).Address;
                this.SetProtocol(protocolType, trtAdr);

                return true;
            }

            return false;
        }

        /// <summary>
        /// HDLC reads the TrtAddress number; the text path reads RADR as an integer.
        /// </summary>
        public int GetTRT()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.TrtAddress);

            return ReadIntParameter("RADR");
        }

        public bool SetTRT(int trt)
        {
            // HDLC accepts 1..255 and the text path 1..32; out-of-range values are clamped, not
            // rejected, e.g. 40 becomes 32 on the text path.
            if (IsHdlcProtocol())
            {
                if (trt < 1)
                    trt = 1;
                else if (trt > 255)
                    trt = 255;

                return SetClockNumberParameter(HdlcParameters.TrtAddress, trt, 1);
            }

            if (trt < 1)
                trt = 1;
            else if (trt > 32)
                trt = 32;

            // The address is sent as two digits, so 5 goes out as "WADR05"; on "ADR OK" the local
            // RS485 address is updated to follow the device.
            if (WriteParameter("WADR" + trt.ToString().PadLeft(2, '0')) == "ADR OK")
            {
                if (this.Protocol is RS485)
                    ((RS485)this.Protocol).Address = trt;

                return true;
            }

            return false;
        }

        /// <summary>
        /// HDLC codes here are 0 ENGLISH, 1 PERSIAN, 2 ARABIC, and other codes throw; the text path
        /// returns the RLNG reply as is.
        /// </summary>
        public string GetLanguage()
        {
            if (IsHdlcProtocol())
            {
                switch (GetClockNumberParameter(HdlcParameters.Language))
                {
                    case 0:
                        return "ENGLISH";
                    case 1:
                        return "PERSIAN";
                    case 2:
                        return "ARABIC";
                    default:
                        throw new HardwareException("Unknown Language Type");
                }
            }

            return ReadParameter("RLNG");
        }

        /// <summary>
        /// Same as GetLanguage but with codes 0 and 1 swapped, 0 being PERSIAN and 1 ENGLISH; it
        /// must stay paired with SetSTVisionLanguage.
        /// </summary>
        public string GetSTVisionLanguage()
        {
            if (IsHdlcProtocol())
            {
                switch (GetClockNumberParameter(HdlcParameters.Language))
                {
                    case 0:
                        return "PERSIAN";
                    case 1:
                        return "ENGLISH";
                    case 2:
                        return "ARABIC";
                    default:
                        throw new HardwareException("Unknown Language Type");
                }
            }

            return ReadParameter("RLNG");
        }

        public bool SetLanguage(string language)
        {
            // Matching is case-insensitive through ToLower; anything other than english or arabic
            // selects Persian, "PE" with HDLC code 1.
            language = language.ToLower();
            string languageCommand = "PE";
            int hdlcLanguage = 1;
            if (language == "english")
            {
                languageCommand = "EN";
                hdlcLanguage = 0;
            }
            else if (language == "arabic")
            {
                languageCommand = "AR";
                hdlcLanguage = 2;
            }

            // Both the HDLC code and the text command are prepared first; only the one for the
            // active protocol is sent, and the text path succeeds only on "LNG OK".
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.Language, hdlcLanguage, 1);

            return WriteParameter("WLNG" + languageCommand) == "LNG OK";
        }

        /// <summary>
        /// Mirror of SetLanguage using the STVision HDLC codes, where Persian is 0 and English 1;
        /// the text commands are identical.
        /// </summary>
        public bool SetSTVisionLanguage(string language)
        {
            language = language.ToLower();
            string languageCommand = "PE";
            int hdlcLanguage = 0;
            if (language == "english")
            {
                languageCommand = "EN";
                hdlcLanguage = 1;
            }
            else if (language == "arabic")
            {
                languageCommand = "AR";
                hdlcLanguage = 2;
            }

            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.Language, hdlcLanguage, 1);

            return WriteParameter("WLNG" + languageCommand) == "LNG OK";
        }

        /// <summary>
        /// HDLC code 0 is Christian and 1 Solar, other codes throw; on the text path any reply but
        /// exactly "SOLAR" counts as Christian.
        /// </summary>
        public DateType GetCalendarType()
        {
            if (IsHdlcProtocol())
            {
                switch (GetClockNumberParameter(HdlcParameters.Calendar))
                {
                    case 0:
                        return DateType.Christian;
                    case 1:
                        return DateType.Solar;
                    default:
                        throw new HardwareException("Unknown Calendar Type");
                }
            }

            var result = ReadParameter("RCAL");
            return result != "SOLAR" ? DateType.Christian : DateType.Solar;
        }

        public bool SetCalendarType(DateType dateType)
        {
            if (IsHdlcProtocol())
            {
                // Any DateType other than Christian is written as 1 on HDLC, while the text path
                // sends "CH" for anything other than Solar.
                int hdlcCalendarType = dateType == DateType.Christian ? 0 : 1;
                return SetClockNumberParameter(HdlcParameters.Calendar, hdlcCalendarType, 1);
            }

            return WriteParameter("WCAL" + (dateType == DateType.Solar ? "SO" : "CH")) == "CALENDAR OK";
        }

        /// <summary>
        /// HDLC reads the DaylightSaving state; the text path is true only for the exact reply
        /// "ENABLE".
        /// </summary>
        public bool GetDayLightSaving()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.DaylightSaving);

            return ReadParameter("RDLS") == "ENABLE";
        }

        /// <summary>
        /// With bIsForSTVision on the text path no command is sent and true is returned; on HDLC
        /// the flag is ignored.
        /// </summary>
        public bool SetDayLightSaving(bool enable, bool bIsForSTVision = false)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.DaylightSaving, enable);

            string strwdls = "DLS OK";
            if (!bIsForSTVision)
            {
                strwdls = WriteParameter("WDLS" + (enable ? "Y" : "N"));
            }

            return strwdls == "DLS OK";
        }

        /// <summary>
        /// This and the following feature getters and setters exist only on HDLC: they read or
        /// write an on/off state through GetClockStateParameter or SetClockStateParameter and throw
        /// HardwareException(NotSupported) on the text path.
        /// </summary>
        public bool GetSpeakerState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Speaker);

            throw new HardwareException(NotSupported);
        }

        public bool SetSpeakerState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Speaker, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetBacklightState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Backlight);

            throw new HardwareException(NotSupported);
        }

        public bool SetBacklightState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Backlight, enable);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The in/out state is kept in the Displacement parameter.
        /// </summary>
        public bool GetInOutState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.Displacement);

            throw new HardwareException(NotSupported);
        }

        public bool SetInOutState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.Displacement, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetF1KeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.F1Key);

            throw new HardwareException(NotSupported);
        }

        public bool SetF1KeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.F1Key, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetF2KeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.F2Key);

            throw new HardwareException(NotSupported);
        }

        public bool SetF2KeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.F2Key, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetMissionKeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MissionKey);

            throw new HardwareException(NotSupported);
        }

        public bool SetMissionKeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MissionKey, enable);
            
            throw new HardwareException(NotSupported);
        }

        public bool GetVacationKeyState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.VacationKey);

            throw new HardwareException(NotSupported);
        }

        public bool SetVacationKeyState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.VacationKey, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetMissionCardState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MissionCard);

            throw new HardwareException(NotSupported);
        }

        public bool SetMissionCardState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MissionCard, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetFingerModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.FingerModule);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Unlike its neighbours this does not check IsHdlcProtocol and reads the HDLC parameter
        /// directly; it is true only when the value decodes to 1.
        /// </summary>
        public bool IsShineFingerAndCardMode()
        {
            return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.ShineFingerAndCardSuport)) == 1;
        }

        public bool SetFingerModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.FingerModule, enable);

            throw new HardwareException(NotSupported);
        }

        public bool GetMifareModuleState()
        {
            if (IsHdlcProtocol())
                return GetClockStateParameter(HdlcParameters.MifareModule);

            throw new HardwareException(NotSupported);
        }

        public bool SetMifareModuleState(bool enable)
        {
            if (IsHdlcProtocol())
                return SetClockStateParameter(HdlcParameters.MifareModule, enable);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// The stored number is cast to MifareMode with no range check, so an unknown code gives an
        /// undefined enum value rather than an exception.
        /// </summary>
        public MifareMode GetMifareMode()
        {
            if (IsHdlcProtocol())
                return (MifareMode)GetClockNumberParameter(HdlcParameters.MifareMode);

            throw new HardwareException(NotSupported);
        }

        public bool SetMifareMode(MifareMode mifareMode)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareMode, (int)mifareMode, 1);

            throw new HardwareException(NotSupported);
        }

        public int GetMifareSector()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.MifareSector);

            throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Sector and block are written like the other small settings, with 1 as the last argument,
        /// and are read back through GetClockNumberParameter.
        /// </summary>
        public bool SetMifareSector(int sector)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareSector, sector, 1);

            throw new HardwareException(NotSupported);
        }

        public int GetMifareBlock()
        {
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.MifareBlock);

            throw new HardwareException(NotSupported);
        }

        public bool SetMifareBlock(int block)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MifareBlock, block, 1);

            throw new HardwareException(NotSupported);
        }

        #endregion
    }
}
