/*
 * Turns attendance-clock export files into lists of ClockRecord objects. GetRecordsFromFile checks
 * that the file exists and hands it to TryParseStringToRecord, which picks a per-format parser
 * from the FileRecordType and adds each line or entry that parses; lines a parser rejects are
 * skipped. The StShine and StVision formats are read as bytes and decoded first through a native
 * library chosen by process bitness. The StFace122 and EClock formats switch between normal and
 * deleted-record parsing through the shared _isDumpedFromDevice field, driven by marker lines in
 * the same file. Two public static TryParseFileRecordStPro overloads parse a single string and
 * return null instead of false on failure.
 */
namespace TorleTor
{
    #region using System
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using TorleTor.Enum;
    using TorleTor.Utilities;

    #endregion using System

    public class StFile
    {
        #region extern
        /// Preparing dump files (64 bit)
        [DllImport("EncryptorVC_X64.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr PrepareDumpFile_X64(System.IntPtr byteArray, int size);

        /// Releasing memory (64 bit)
        [DllImport("EncryptorVC_X64.dll", CharSet = CharSet.Auto)]
        public static extern int ReleaseMemory_X64(System.IntPtr ptr);

        /// Preparing dump files (32 bit)
        [DllImport("EncryptorVC_X86.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr PrepareDumpFile_X32(System.IntPtr byteArray, int size);

        /// Releasing memory (32 bit)
        [DllImport("EncryptorVC_X86.dll", CharSet = CharSet.Auto)]
        public static extern int ReleaseMemory_X32(System.IntPtr ptr);
        #endregion

        #region Variable And Constant
        /// <summary>
        /// Decides how StFace122 and EClock rows are read: true sends a row to the normal parser,
        /// false to the deleted-log parser. A first column of "no" sets it true, and a
        /// format-specific marker line sets it false. It is an instance field changed only by those
        /// lines. After a file that ended in the deleted section, the next file read through the
        /// same instance starts in that section until its own header row appears.
        /// </summary>
        private bool _isDumpedFromDevice = true;
        #endregion

        /// <summary>
        /// Returns false with an empty list only when the file is absent. Otherwise the list holds
        /// whatever TryParseStringToRecord collected, possibly nothing, and the result is true. Any
        /// exception, such as an unreadable file or a row that throws inside a parser without
        /// catching it, is logged and rethrown. dateType matters only for the StPro, StProR2,
        /// StShine, StVision, Face110 and Face710 formats.
        /// </summary>
        public bool GetRecordsFromFile(string filePath, FileRecordType fileRecordType, out List<ClockRecord> records, DateType dateType = DateType.Christian)
        {
            records = new List<ClockRecord>();
            try
            {
                // File.Exists also answers false for a null or empty path, so those return false
                // rather than throwing.
                if (!File.Exists(filePath))
                    return false;
                // The boolean this call returns is not used; success here means only that parsing
                // completed without an exception.
                TryParseStringToRecord(fileRecordType, filePath, out records, dateType);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Splits the string on '(' and ')' and keeps each piece that contains an underscore. For
        /// example, "(1001_2024/03/15 08:30:00)(1002_2024/03/15 09:00:00)" yields the two inner
        /// "id_datetime" texts. Text between or around the parentheses is dropped unless it also
        /// contains an underscore, and an input with no underscore gives an empty list.
        /// </summary>
        private void ExtractDeletedLogData(string rawDataString, out List<string> rawDataStringList)
        {
            rawDataStringList = new List<string>();
            foreach (var recItem in rawDataString.Split(new char[] { '\x0028', '\x0029' }))
            {
                if (recItem.Contains("_"))
                    rawDataStringList.Add(recItem);
            }
        }
        /// <summary>
        /// Opens the file, dispatches on fileRecordType, and appends each parsed entry to records;
        /// an unlisted format leaves the list empty. The method returns false on every path that
        /// finishes, so callers read the outcome from records. Exceptions from parsers that do not
        /// catch them, those for StFace122 and EClock rows, pass out of here after the reader is
        /// closed.
        /// </summary>
        private bool TryParseStringToRecord(FileRecordType fileRecordType, string filePath, out List<ClockRecord> records, DateType dateType)
        {
            records = new List<ClockRecord>();
            // The reader is opened for every format, including the encrypted ones that read the
            // file again as bytes. It is closed when the switch finishes, normally or not.
            StreamReader fileStream = new StreamReader(filePath);
            string recordLine;
            try
            {
            switch (fileRecordType)
            {

                case FileRecordType.Face160:
                case FileRecordType.Face120:
                    // Each line goes to TryParseFileRecordZk, which accepts either of its two
                    // delimited layouts; a line it rejects, including an empty one, is skipped.
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {
                        FaceIdRecord fingerRec;
                        if (TryParseFileRecordZk(recordLine, out fingerRec))
                            records.Add(fingerRec);
                    }
                    break;

                case FileRecordType.StShine:
                case FileRecordType.StVision:
                    // The encrypted dump is decoded as a whole before it is split, and only a CR
                    // LF pair separates one record from the next.
                    var encDumpedDataByte = File.ReadAllBytes(filePath);
                    string decodedString = DecryptArray(encDumpedDataByte);
                    string[] dmpRecords = Regex.Split(decodedString, "\r\n");
                    foreach (var recElement in dmpRecords)
                    {
                        ClockRecord fingerRec;
                        // false selects the classic layout, but the parser still switches to the
                        // R2 layout for any line that begins with "R2_".
                        if (TryParseFileRecordStPro(recElement, out fingerRec, dateType, false))
                            records.Add(fingerRec);
                    }
                    break;

                case FileRecordType.Face110:
                case FileRecordType.Face710:
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {
                        ClockRecord fingerRec;
                        // TryParseFileRecordHonvon takes the first and second double-quoted values
                        // of the line as date-time and user ID.
                        if (TryParseFileRecordHonvon(recordLine, out fingerRec, dateType))
                            records.Add(fingerRec);
                    }
                    break;

                case FileRecordType.StPro:
                case FileRecordType.StProR2:
                    // StProR2 forces the R2 layout for every line. For StPro the parser still
                    // chooses R2 per line when a line carries the "R2_" prefix.
                    bool isForR2 = false;
                    if (fileRecordType == FileRecordType.StProR2)
                        isForR2 = true;
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {
                        ClockRecord fingerRec;
                        if (TryParseFileRecordStPro(recordLine, out fingerRec, dateType, isForR2))
                            records.Add(fingerRec);
                    }
                    break;

                case FileRecordType.StElite:
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {
                        FaceIdRecord fingerRec;
                        if (TryParseFileRecordStElite(recordLine, out fingerRec))
                            records.Add(fingerRec);
                    }
                    break;

                case FileRecordType.StFace122:
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {
                        FaceIdRecord faceRec;
                        // Each row is passed through Helper.CleansingNumberToLatin and split on
                        // tabs; the column positions used by the row parsers refer to this split.
                        var arr = Helper.CleansingNumberToLatin(recordLine).Split('\t');
                        if (arr == null || arr.Length == 0) continue;
                        // A first column equal to "no", in any case, marks a header row. That row
                        // turns normal parsing back on and is not itself parsed.
                        var flg = arr.Length != 0 && arr[0].ToLower() == "no";

                        if (flg)
                        {
                            _isDumpedFromDevice = true;
                            continue;
                        }
                        // A first column containing this text, in any case and with any text
                        // around it, opens the deleted-record section. The marker row is skipped,
                        // and the rows after it go to the deleted-log parser until the next header
                        // row.
                        var startDeleteFlg = arr.Length != 0 && arr[0].ToLower().Contains("start delete record. buffercount");

                        if (startDeleteFlg)
                        {
                            _isDumpedFromDevice = false;
                            continue;
                        }
                        // In the normal section a row whose third column is not a whole number is
                        // rejected and skipped. A row too short for the columns the parser indexes
                        // throws instead, and that exception ends the whole read.
                        if (_isDumpedFromDevice)
                        {
                            if (TryParseFileRecordStFace122(arr, out faceRec))
                                records.Add(faceRec);
                        }
                        else
                        {
                            // Only the first column is examined in this section. Each
                            // parenthesized "id_datetime" group in it becomes one record, so a
                            // single row can add several, and a row with no such group adds none.
                            List<FaceIdRecord> recordList=new List<FaceIdRecord>();
                            if (TryParseFileRecordStEClock_E500_DeletedLog(arr, out recordList))
                                records.AddRange(recordList);
                        }
                    }
                    break;

                // The EClock formats follow the same header and section rules as StFace122. Only
                // the marker text that opens the deleted section differs, and normal rows use the
                // E500 column layout.
                case FileRecordType.EClock_E500:
                case FileRecordType.EClock_E512:
                    while ((recordLine = fileStream.ReadLine()) != null)
                    {

                        FaceIdRecord faceRec;
                        var arr = Helper.CleansingNumberToLatin(recordLine).Split('\t');
                        if (arr == null || arr.Length == 0) continue;
                        var flg = arr.Length != 0 && arr[0].ToLower() == "no";

                        if (flg)
                        {
                            _isDumpedFromDevice = true;
                            continue;
                        }
                        // This marker, matched in any case as part of the first column, opens the
                        // deleted section for these formats.
                        var startDeleteFlg = arr.Length != 0 && arr[0].ToLower().Contains("fill buffer. buffercount");

                        if (startDeleteFlg)
                        {
                            _isDumpedFromDevice = false;
                            continue;
                        }

                        if (_isDumpedFromDevice)
                        {
                            // Once a numeric user ID is found, a normal row needs at least seven
                            // columns. Non-numeric mode columns or an unparsable date raise
                            // exceptions that end the read.
                            if (TryParseFileRecordStEClock_E500(arr, out faceRec))
                                records.Add(faceRec);
                        }
                        else
                        {
                            List<FaceIdRecord> recordList=new List<FaceIdRecord>();
                            if (TryParseFileRecordStEClock_E500_DeletedLog(arr, out recordList))
                                records.AddRange(recordList);
                         
                        }

                    }
                    break;

                // Any other FileRecordType reads nothing and leaves records empty.
                default:
                    break;
            }
            }
            finally
            {
                fileStream.Close();
            }
            return false;
        } 

        /// <summary>
        /// Parses one tab-split E500/E512 row: column 2 is the numeric user ID, 3 the name, 4 the
        /// pass type, 5 the verify mode and 6 the date and time. A non-numeric ID returns false.
        /// Non-numeric mode columns make int.Parse throw, and that exception is not caught here.
        /// </summary>
        private bool TryParseFileRecordStEClock_E500(string[] recordElement, out FaceIdRecord record)
        {
            //No	RowNo	人員編號	姓名	通行模式	驗證模式	通行時間
            record = new FaceIdRecord();
            long userId;
            if (long.TryParse(recordElement[2], out userId))
                record.ID = userId;
            else {
                return false;
            }

            record.UserName = recordElement[3];
            int verifyMode = int.Parse(recordElement[5].Trim().ToLower());
            SetVerifyMode(verifyMode, ref record);
            int ioType = int.Parse(recordElement[4].Trim().ToLower());
            SetIoType(ioType, ref record);

            bool logError = false;

            // AlgorithmType only reports whether a calendar is solar, lunar or lunisolar, so this
            // is true for any current culture whose calendar reports a solar algorithm. Together
            // with a year below 2000, it selects the fa-IR culture for parsing.
            bool isJalali = (CultureInfo.CurrentCulture.Calendar.AlgorithmType ==
                             CalendarAlgorithmType.SolarCalendar);
            // Keeps only the first and last space-separated tokens, so runs of spaces between date
            // and time disappear. "2024/03/15  08:30:00" splits into "2024/03/15", "" and
            // "08:30:00" and is rebuilt as "2024/03/15 08:30:00". The cleaned text is written back
            // into the caller's array.
            string[] onlyDateTime = recordElement[6].Split(' ');
            recordElement[6] = onlyDateTime[0].Trim() + " " + onlyDateTime[onlyDateTime.Length - 1].Trim();
            int year = 0;
            // This reads the first four characters as a year. For day-first dates such as
            // "15/03/2024" that parse fails, so the last four characters are read instead.
            int.TryParse(onlyDateTime[0].Trim().Substring(0, 4), out year);
            if (year == 0)
                int.TryParse(onlyDateTime[0].Trim().Substring(onlyDateTime[0].Trim().Length - 4), out year);
            // "1402/05/10 08:30:00" reads year 1402 and, under a solar-calendar culture, uses
            // fa-IR. "15/03/2024 08:30:00" falls back to the last four characters, 2024, and uses
            // en-US. A year left at 0 because neither slice is a number also counts as below 2000.
            CultureInfo provider = isJalali && year < 2000 ? new CultureInfo("fa-IR") : new CultureInfo("en-US");
            // Four exact patterns are tried in turn: day-first with slashes, year-first with
            // slashes, year-first with dashes, then day-first with dashes. The first pattern that
            // matches sets the date. A '/' in a pattern stands for the provider's date separator.
            try
            {
                record.DateTime=DateTime.ParseExact(recordElement[6], "dd/MM/yyyy HH:mm:ss", provider);
            }
            catch (FormatException)
            {
                logError = true;
            }

            if (logError)
            {
                try
                {
                    record.DateTime = DateTime.ParseExact(recordElement[6], "yyyy/MM/dd HH:mm:ss", provider);
                    logError = false;
                }
                catch (FormatException)
                {
                    logError = true;
                }
            }

            if (logError)
            {
                try
                {
                    record.DateTime = DateTime.ParseExact(recordElement[6], "yyyy-MM-dd HH:mm:ss", provider);
                    logError = false;
                }
                catch (FormatException)
                {
                    logError = true;
                }
            }

            if (logError)
            {
                try
                {
                    record.DateTime = DateTime.ParseExact(recordElement[6], "dd-MM-yyyy HH:mm:ss", provider);
                }
                catch (FormatException)
                {

                    // As a last resort Convert.ToDateTime parses the text with the current
                    // culture. If that also fails, its FormatException leaves this method and ends
                    // the read.
                    record.DateTime = Convert.ToDateTime(recordElement[6]);
                }

            }
            // This parser passes true to UpdateRecTypesAndRawData, while the other parsers here
            // that call it pass false.
            record.UpdateRecTypesAndRawData(true);
            return true;
        }

        /// <summary>
        /// Builds one tab-separated output line with these columns: row index, a fixed finger value
        /// of 1, user ID, an empty column, the IOType as its integer value with None written as
        /// Enter, 8 when Camera is set and 1 otherwise, and the date. For row 5, ID 1001 and no
        /// camera, the line starts "5", "1", "1001", "". Any exception is logged and returns false
        /// with an empty string.
        /// </summary>
        private bool PrepareRecordToSaveIntoFile(ClockRecord crec, int rowIndex, out string record)
        {
            record = string.Empty;

            int finger = 1;
            try
            {
                // The '/' in the date format is the current culture's date separator, and the year
                // comes from the current culture's calendar, so the output depends on the culture.
                record = string.Format("{0}\t{1}\t{2}\t", rowIndex, finger, crec.ID) +
                      string.Format("{0}\t{1}\t{2}\t", string.Empty, (int)(crec.IOType == IOType.None ? IOType.Enter : crec.IOType), crec.Camera ? 8 : 1) +

                         crec.DateTime.ToString("yyyy/MM/dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error in \"" + System.Reflection.MethodBase.GetCurrentMethod().Name + "\". Error message : " + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads deleted-record entries from the first column only. Each "id_datetime" group
        /// becomes a record with that ID, the date parsed with the invariant culture, IOType None
        /// and Camera set. "(1001_2024/03/15 08:30:00)" gives ID 1001 at 2024-03-15 08:30:00. If
        /// there is no group the method returns false; a group whose ID or date does not convert
        /// throws out of it.
        /// </summary>
        private bool TryParseFileRecordStEClock_E500_DeletedLog(string[] recordElement, out List<FaceIdRecord> recordList)
        {
            List<string> listOfDeletedRecord = new List<string>();
            recordList = new List<FaceIdRecord>();
            ExtractDeletedLogData(recordElement[0], out listOfDeletedRecord);

            if (listOfDeletedRecord == null || listOfDeletedRecord.Count == 0)
                return false;

            foreach (var deletedRecordLog in listOfDeletedRecord)
            {
                var logRecordArray = deletedRecordLog.Split('_');
                FaceIdRecord deletedRecord = new FaceIdRecord()
                {
                    ID = Convert.ToInt64(logRecordArray[0].Trim()),
                    DateTime = Convert.ToDateTime(logRecordArray[1].Trim(), CultureInfo.InvariantCulture),
                    IOType = IOType.None,
                    Camera = true
                };
                deletedRecord.UpdateRecTypesAndRawData(false);
                recordList.Add(deletedRecord);
            }
            return true;
        }

        /// <summary>
        /// Maps the numeric pass type: 1 None, 2 Enter, 3 Exit, 4 Vacation with leave set, 5
        /// Mission with mission set. AbsenceType becomes 1 and both flags are cleared before the
        /// switch, so that holds for every value. A number outside 1 to 5 leaves IOType as the
        /// record already had it.
        /// </summary>
        private void SetIoType(int ioType, ref FaceIdRecord record)
        {
            record.AbsenceType = 1;
            record.IsLeaveOfAbsence = false;
            record.IsMission = false;
            switch (ioType.ToString())

            {
                case "1":
                    record.IOType = IOType.None;
                    break;
                case "2":
                    record.IOType = IOType.Enter;
                    break;
                case "3":
                    record.IOType = IOType.Exit;
                    break;
                case "4":
                    record.IOType = IOType.Vacation;
                    record.IsLeaveOfAbsence = true;
                    record.IsMission = false;
                    break;
                case "5":
                    record.IsLeaveOfAbsence = false;
                    record.IsMission = true;
                    record.IOType = IOType.Mission;
                    break;
            }
        }

        /// <summary>
        /// Maps the verify-mode number onto the record's method flags: 1 and 7 fingerprint, 3 and 5
        /// card, 4 and 6 card plus fingerprint, 8 face with Camera set. Mode 2 and any unlisted
        /// value change nothing, so the record keeps its initial flags and method type.
        /// </summary>
        private void SetVerifyMode(int verifyMode, ref FaceIdRecord record)
        {
            switch (verifyMode)
            {
                case 1:
                case 7:
                    record.FingerPrint = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
                    break;
                case 2:
                    break;
                case 8:
                    record.Camera = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                    break;
                case 3:
                case 5:
                    record.Card = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
                    break;
                case 4:
                case 6:
                    record.Card = true;
                    record.FingerPrint = true;
                    record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrintAndCard;
                    break;
            }
        }

        /// <summary>
        /// Parses one tab-split StFace122 row: column 2 is the numeric user ID, 3 the name, 5 the
        /// access type, 6 the pass type and 9 the date and time. A non-numeric ID returns false. A
        /// row with a numeric ID but fewer than ten columns throws.
        /// </summary>
        private bool TryParseFileRecordStFace122(string[] recordElement, out FaceIdRecord record)
        {
            //No	RowNo	人員編號	姓名	通行模式	通行狀態 (ﾛｸﾞ種別)	存取原因	解除名	登録日時
            record = new FaceIdRecord();
            long userId;
            if (long.TryParse(recordElement[2], out userId))
                record.ID = userId;
            else
                return false;
            record.UserName = recordElement[3];
            // The access-type checks are independent substring tests on the lower-cased text, in
            // Persian or English, so a value naming both finger and card sets both flags. A face
            // match sets only the method type, not Camera, and a fingerprint or card match does
            // not set the method type.
            var accessType = recordElement[5].Trim().ToLower();
            if (accessType.Contains("چهره") || accessType.Contains("face"))
                record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
            if (accessType.Contains("انگشت") || accessType.Contains("fp"))
                record.FingerPrint = true;
            if (accessType.Contains("کارت") || accessType.Contains("cd"))
                record.Card = true;

            string recType2 = recordElement[6].Trim().ToLower();
            // Pass-type words, in English or Persian, map to Mission, Vacation, Exit or Enter with
            // the matching flag. Any other text, including an empty column, gives None.
            switch (recType2)
            {
                case "dutyon":
                case "ماموریت":
                    record.IOType = IOType.Mission;
                    record.IsMission = true;
                    break;
                case "overon":
                case "مرخصی":
                    record.IOType = IOType.Vacation;
                    record.IsLeaveOfAbsence = true;
                    break;
                case "goout":
                case "خروج":
                    record.IOType = IOType.Exit;
                    break;
                case "goin":
                case "ورود":
                    record.IOType = IOType.Enter;
                    break;
                default:
                    record.IOType = IOType.None;
                    break;
            }

            try
            {
                // The invariant "yyyy-MM-dd HH:mm:ss" pattern is tried first. Other text goes to
                // Convert.ToDateTime under the current culture, and a failure there throws out of
                // the method.
                record.DateTime = DateTime.ParseExact(recordElement[9], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {

                record.DateTime = Convert.ToDateTime(recordElement[9]);
            }
            record.UpdateRecTypesAndRawData(false);
            return true;
        }

        /// <summary>
        /// Counts only the characters equal to the first character of targetString; for "a,b,c" and
        /// "," it returns 2. An empty targetString throws when its first character is read.
        /// </summary>
        private int CountOccurrences(string mainString, string targetString)
        {
            return mainString.Count(sub => sub == targetString[0]);
        }

        /// <summary>
        /// Parses one line in one of two layouts. The first applies when the line holds more than
        /// four of the delimiter character in the literal below, the second when it holds more than
        /// four commas. In both, column 0 is the user ID and column 3 a type code, where "2" sets
        /// leave and "3" sets mission; IOType stays None. Empty input returns false, and any
        /// conversion or index error is logged and returns false.
        /// </summary>
        private bool TryParseFileRecordZk(string input, out FaceIdRecord record)
        {
            record = new FaceIdRecord();
            try
            {
                if (string.IsNullOrEmpty(input))
                    return false;
                string delimiter = "	";
                if (CountOccurrences(input, delimiter) > 4)
                {
                    // In this layout column 1 holds the whole date and time, which
                    // Convert.ToDateTime reads under the current culture.
                    var splittedRec = Regex.Split(input, delimiter);
                    record = new FaceIdRecord()
                    {
                        ID = Convert.ToInt64(splittedRec[0].Trim()),
                        DateTime = Convert.ToDateTime(splittedRec[1].Trim()),
                        AbsenceType = 0,
                        IsLeaveOfAbsence = false,
                        IsMission = false,
                        IOType = IOType.None
                    };
                    if (splittedRec[3].Equals("2"))
                        record.IsLeaveOfAbsence = true;
                    else if (splittedRec[3].Equals("3"))
                        record.IsMission = true;
                }
                else
                {
                    delimiter = ",";
                    if (CountOccurrences(input, delimiter) > 4)
                    {
                        // Quotes are removed before splitting. Column 2 is read as a Persian date
                        // by fixed position (year 0-3, month 5-6, day 8-9) and column 1 as a time
                        // (hour 0-1, minute 3-4, second 6-7). For "1402/05/10" and "08:30:15",
                        // PersianCalendar gives 2023-08-01 08:30:15.
                        var splittedRec = Regex.Split(input.Replace("\"", ""), delimiter);


                        var year = splittedRec[2].Trim().Substring(0, 4);
                        var month = splittedRec[2].Trim().Substring(5, 2);
                        var day = splittedRec[2].Trim().Substring(8, 2);
                        var hour = splittedRec[1].Trim().Substring(0, 2);
                        var mins = splittedRec[1].Trim().Substring(3, 2);
                        var sec = splittedRec[1].Trim().Substring(6, 2);
                        DateTime persianDate = new PersianCalendar().ToDateTime(Convert.ToInt32(year), Convert.ToInt32(month), Convert.ToInt32(day), Convert.ToInt32(hour), Convert.ToInt32(mins), Convert.ToInt32(sec), 0, 0);

                        record = new FaceIdRecord()
                        {
                            ID = Convert.ToInt64(splittedRec[0].Trim()),
                            DateTime = persianDate,
                            AbsenceType = 0,
                            IsLeaveOfAbsence = false,
                            IsMission = false,
                            IOType = IOType.None
                        };
                        if (splittedRec[3].Equals("2"))
                            record.IsLeaveOfAbsence = true;
                        else if (splittedRec[3].Equals("3"))
                            record.IsMission = true;
                    }
                }
                record.UpdateRecTypesAndRawData(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes the encrypted bytes through the native PrepareDumpFile from the library that
        /// matches the process bitness, and returns the result as ASCII text. An empty array
        /// returns an empty string without a native call, and a zero pointer from the native call
        /// also yields an empty string.
        /// </summary>
        private string DecryptArray(byte[] encDumpedDataByte)
        {
            if (encDumpedDataByte.Length == 0)
                return string.Empty;
            // The unmanaged buffer holds one byte per input byte, since Marshal.SizeOf of a byte
            // is 1.
            IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf(encDumpedDataByte[0]) * encDumpedDataByte.Length);
            IntPtr resultVal = IntPtr.Zero;
            string decodedString = string.Empty;
            bool is64BitProcess = IntPtr.Size == 8;
            try
            {
                Marshal.Copy(encDumpedDataByte, 0, file, encDumpedDataByte.Length);
                resultVal = is64BitProcess ? PrepareDumpFile_X64(file, encDumpedDataByte.Length) : PrepareDumpFile_X32(file, encDumpedDataByte.Length);
                if (resultVal != IntPtr.Zero)
                {
                    // Exactly as many bytes as were sent are copied back, so the native result is
                    // read at the input's length. Encoding.ASCII turns any byte above 0x7F into
                    // '?'.
                    var resultByteArray = new byte[encDumpedDataByte.Length];
                    Marshal.Copy(resultVal, resultByteArray, 0, encDumpedDataByte.Length);
                    decodedString = Encoding.ASCII.GetString(resultByteArray);
                }
            }
            finally
            {
                // The native result and the unmanaged input buffer are both released here, even
                // when the native call or a copy throws. The release call goes to the same library
                // as the prepare call.
                if (is64BitProcess)
                    ReleaseMemory_X64(resultVal);
                else
                    ReleaseMemory_X32(resultVal);
                Marshal.FreeHGlobal(file);
                file = IntPtr.Zero;
                resultVal = IntPtr.Zero;
            }
            return decodedString;
        }

        /// <summary>
        /// Splits the line on double quotes, so the first quoted value lands at index 1 and the
        /// second at index 3. The line "2024/03/15 08:30:00","1001" gives date text 2024/03/15
        /// 08:30:00 and ID 1001. Only ID and DateTime are filled. Empty input returns false, and
        /// any parse or index error is logged and returns false.
        /// </summary>
        private bool TryParseFileRecordHonvon(string input, out ClockRecord record, DateType dateType)
        {
            record = new FaceIdRecord();
            try
            {
                if (string.IsNullOrEmpty(input))
                    return false;
                var splittedRec = input.Split('\"', '\"');
                var dateTime = splittedRec[1].Replace("/", "-").Replace("\"", "").Trim().Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                DateTime date;
                // For Persian dates the slashes become dashes and the text splits into date and
                // time parts. A year above 1390 is used as written; otherwise it becomes "14" plus
                // the year's third and fourth characters, so "1302" becomes 1402. Seconds come
                // from the third time field, so a time without seconds throws and the line is
                // rejected. Christian dates go to Convert.ToDateTime under the current culture.
                if (dateType == DateType.Persian)
                    date = new PersianCalendar().ToDateTime(int.Parse(dateTime[0].Split(new[] { '-' })[0]) > 1390 ? int.Parse(dateTime[0].Split(new[] { '-' })[0]) : int.Parse("14" + dateTime[0].Split(new[] { '-' })[0].Substring(2, 2)), int.Parse(dateTime[0].Split(new[] { '-' })[1]), int.Parse(dateTime[0].Split(new[] { '-' })[2]),
                                  int.Parse(dateTime[1].Split(new[] { ':' })[0]), int.Parse(dateTime[1].Split(new[] { ':' })[1]), int.Parse(dateTime[1].Split(new[] { ':' })[2]), 0);
                else
                    date = Convert.ToDateTime(splittedRec[1].Replace('\"', ' ').Trim());
                record = new FaceIdRecord()
                {
                    ID = Convert.ToInt64(splittedRec[3].Replace('\"', ' ').Trim()),
                    DateTime = date
                };
                ((FaceIdRecord)record).UpdateRecTypesAndRawData(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses one StPro line split on the letter X. A leading "R2_", in any case, is stripped
        /// and forces the R2 layout, where all fields sit in the first segment: ID 0-9, year 10-11,
        /// month 12-13, day 14-15, hour 16-17, minute 18-19, RecType1 20-21, RecType2 22-23. In the
        /// classic layout the ID is the first segment from index 6, and the second segment holds
        /// hour 0-1, minute 2-3, month 4-5, day 6-7, year 9-10, RecType1 14-15 and RecType2 16-17.
        /// Seconds are always 0.
        /// </summary>
        private bool TryParseFileRecordStPro(string input, out ClockRecord record, DateType dateType, bool IsForR2 = false)
        {
            record = new ClockRecord();
            try
            {
                if (string.IsNullOrEmpty(input))
                    return false;
                // Substring(0, 3) throws on a line shorter than three characters; the outer catch
                // logs that and returns false.
                if (input.Substring(0, 3).ToUpper().Equals("R2_"))
                {
                    input = input.Substring(3);
                    IsForR2 = true;
                }
                int index = IsForR2 ? 0 : 1;

                var splittedRec = Regex.Split(input, "X");
                if (IsForR2)
                    record.ID = Convert.ToInt64(splittedRec[0].Substring(0, 10));
                else
                    record.ID = Convert.ToInt64(splittedRec[0].Substring(6, splittedRec[0].Length - 6));
                string date;
                // Christian years are "20" followed by the two digits, so "24" becomes 2024.
                if (dateType == DateType.Christian)
                {
                    if (IsForR2)
                        date = "20" + splittedRec[index].Substring(10, 2);
                    else
                        date = "20" + splittedRec[index].Substring(9, 2);

                    record.DateTime = new DateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 12 : 4, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 14 : 6, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 16 : 0, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 18 : 2, 2)),
                                  0);
                }
                else
                {
                    // For Persian years, two digits above 80 go to the 1300s and the rest to the
                    // 1400s, so "99" gives 1399 and "02" gives 1402. In the classic layout a value
                    // of 13 or 14 is taken as the first half of a four-digit year, and the two
                    // digits at 11-12 of the second segment are used instead.
                    var yearVal = int.Parse(splittedRec[index].Substring(IsForR2 ? 10 : 9, 2));

                    if (IsForR2)
                        date = (yearVal > 80 ? "13" : "14") + splittedRec[index].Substring(IsForR2 ? 10 : 9, 2);
                    else
                    {
                        if (yearVal == 14 || yearVal == 13)
                            yearVal = int.Parse(splittedRec[1].Substring(11, 2));
                        date = (yearVal > 80 ? "13" : "14") + yearVal.ToString("00");
                    }


                    PersianCalendar persianCalendar = new PersianCalendar();
                    record.DateTime = persianCalendar.ToDateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 12 : 4, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 14 : 6, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 16 : 0, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 18 : 2, 2)),
                                  0, 0);
                }
                // Flag decoding has its own try. A failure in it keeps the ID and date already
                // set, plus any flags filled before the failure, and the record is still returned
                // as parsed.
                try
                {
                    record.IsLeaveOfAbsence = false;
                    record.IsMission = false;
                    record.RecType1 = splittedRec[index].Substring(IsForR2 ? 20 : 14, 2);
                    record.RecType2 = splittedRec[index].Substring(IsForR2 ? 22 : 16, 2);

                    // In the classic layout, RecType1's first digit becomes AbsenceType and its
                    // second digit, in binary, carries the flags. With three or more bits, the
                    // first bit sets FingerPrint, the second mission and the third leave. Digit 5
                    // gives "101": fingerprint and leave set, mission, Card and Camera clear.
                    // Digits 0 to 3 give fewer bits and set no flags. In R2 the whole two-digit
                    // value is converted, AbsenceType starts at 2, and the last three bits are
                    // read, with Card the opposite of FingerPrint.
                    if (record.RecType1.Trim().Length == 2)
                    {
                        if (IsForR2)
                            record.AbsenceType = 2;
                        else
                            record.AbsenceType = Convert.ToByte(record.RecType1.Trim().Substring(0, 1));

                        char[] binaryFlags = Convert.ToString(int.Parse(IsForR2 ? record.RecType1.Trim() : record.RecType1.Trim().Substring(1, 1)), 2).ToCharArray();
                        if (binaryFlags.Length >= 3)
                        {
                            record.FingerPrint = binaryFlags[IsForR2 ? binaryFlags.Length - 3 : 0] == '1';
                            record.Card = IsForR2 ? !record.FingerPrint : binaryFlags[0] == '0';
                            record.Camera = !record.Card && !record.FingerPrint;

                            record.IsLeaveOfAbsence = binaryFlags[IsForR2 ? binaryFlags.Length - 1 : 2] == '1';
                            record.IsMission = binaryFlags[IsForR2 ? binaryFlags.Length - 2 : 1] == '1';
                        }
                    }

                    // RecType2 "02" means Exit and "03" Enter in both layouts, and R2 also maps
                    // "01" to Enter. Any other code leaves None.
                    record.IOType = IOType.None;
                    if (record.RecType2 == "02" || (IsForR2 && record.RecType2 == "02"))
                        record.IOType = IOType.Exit;
                    else if (record.RecType2 == "03" || (IsForR2 && record.RecType2 == "01"))
                        record.IOType = IOType.Enter;

                    // In R2, AbsenceType is decreased by one here unless a mission or leave record
                    // has AbsenceType 0, so the 2 set above becomes 1.
                    if (IsForR2)
                    {
                        if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
                            record.AbsenceType = 7;
                        else
                            record.AbsenceType--;
                    }
                }
                catch
                {
                    ;
                }

                // RawData keeps the text after the prefix is stripped, with "R2_" restored for
                // every R2 line. That includes lines read as R2 only because the file type was
                // StProR2.
                record.RawData = IsForR2 ? "R2_" + input : input + "";
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Parses one fixed-width hexadecimal StElite line. Chars 0-9 are the ID in hex. Chars
        /// 10-17 in hex give a decimal yyyyMMdd, so "0134D7BB" is 20240315. Chars 18-23 in hex give
        /// HHmmss after padding to six digits, so "014438" is 83000, read as 08:30:00. Chars 24-25
        /// hold the pass code and 26-27 the check code. A short line, bad hex or an impossible date
        /// is logged and returns false.
        /// </summary>
        private bool TryParseFileRecordStElite(string input, out FaceIdRecord record)
        {
            record = new FaceIdRecord();
            try
            {
                record.ID = Int64.Parse(input.Substring(0, 10), NumberStyles.HexNumber);
                string extractYmd = int.Parse(input.Substring(10, 8), NumberStyles.HexNumber).ToString().PadLeft(8, '0');
                var y = int.Parse(extractYmd.Substring(0, 4));
                var M = int.Parse(extractYmd.Substring(4, 2));
                var d = int.Parse(extractYmd.Substring(6, 2));

                string extractHms = int.Parse(input.Substring(18, 6), NumberStyles.HexNumber).ToString().PadLeft(6, '0');
                var h = int.Parse(extractHms.Substring(0, 2));
                var m = int.Parse(extractHms.Substring(2, 2));
                var s = int.Parse(extractHms.Substring(4, 2));
                record.DateTime = new DateTime(y, M, d, h, m, s);

                var ioType = input.Substring(24, 2);
                record.IsMission = false;
                record.IsLeaveOfAbsence = false;
                // Pass codes are 00 None, 80 Enter, C0 Exit, 10 Mission and 08 Vacation, matched
                // without regard to case. Any other code leaves IOType unchanged.
                switch (ioType.ToUpper())
                {
                    case "00":
                        record.IOType = IOType.None;
                        break;
                    case "80":
                        record.IOType = IOType.Enter;
                        break;
                    case "C0":
                        record.IOType = IOType.Exit;
                        break;
                    case "10":
                        record.IOType = IOType.Mission;
                        record.IsMission = true;
                        break;
                    case "08":
                        record.IOType = IOType.Vacation;
                        record.IsLeaveOfAbsence = true;
                        break;
                }

                var checkType = input.Substring(26, 2);
                record.FingerPrint = false;
                record.Camera = false;
                record.Card = false;
                // Check codes are 05 fingerprint, 06 card and 07 face. Face sets only the method
                // type, so all three device flags stay false for it, and an unknown code leaves
                // every flag false.
                switch (checkType.ToUpper())
                {
                    case "05":
                        record.FingerPrint = true;
                        record.FaceIdCheckmethodType = FaceIdCheckmethodType.FingerPrint;
                        break;
                    case "06":
                        record.Card = true;
                        record.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
                        break;
                    case "07":
                        record.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                        break;
                }




                // This parser stores the raw line itself and does not call
                // UpdateRecTypesAndRawData, unlike the other FaceIdRecord parsers here.
                record.RawData = input;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return false;
            }


        }

        /// <summary>
        /// A public form of the private StPro parser with the same layout rules, returning the
        /// record, or null instead of false. A call with only input and dateType binds to the
        /// two-parameter overload below, because C# prefers the candidate that needs no default
        /// argument. This overload is reached only when IsForR2 is passed explicitly.
        /// </summary>
        public static ClockRecord TryParseFileRecordStPro(string input, DateType dateType,bool IsForR2=false)
        {
            ClockRecord record = new ClockRecord();
            try
            {
                if (string.IsNullOrEmpty(input))
                    return null;
                // A line shorter than three characters throws here, and the outer catch returns
                // null.
                if (input.Substring(0, 3).ToUpper().Equals("R2_"))
                {
                    input = input.Substring(3);
                    IsForR2 = true;
                }
                int index = IsForR2 ? 0 : 1;

                var splittedRec = Regex.Split(input, "X");
                if (IsForR2)
                    record.ID = Convert.ToInt64(splittedRec[0].Substring(0, 10));
                else
                    record.ID = Convert.ToInt64(splittedRec[0].Substring(6, splittedRec[0].Length - 6));
                string date;
                if (dateType == DateType.Christian)
                {
                    if (IsForR2)
                        date = "20" + splittedRec[index].Substring(10, 2);
                    else
                        date = "20" + splittedRec[index].Substring(9, 2);

                    record.DateTime = new DateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 12 : 4, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 14 : 6, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 16 : 0, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 18 : 2, 2)),
                                  0);
                }
                else
                {
                    var yearVal = int.Parse(splittedRec[index].Substring(IsForR2 ? 10 : 9, 2));

                    if (IsForR2)
                        date = (yearVal > 80 ? "13" : "14") + splittedRec[index].Substring(IsForR2 ? 10 : 9, 2);
                    else
                    {
                        if (yearVal == 14 || yearVal == 13)
                            yearVal = int.Parse(splittedRec[1].Substring(11, 2));
                        date = (yearVal > 80 ? "13" : "14") + yearVal.ToString("00");
                    }


                    PersianCalendar persianCalendar = new PersianCalendar();
                    record.DateTime = persianCalendar.ToDateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 12 : 4, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 14 : 6, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 16 : 0, 2)),
                                  Convert.ToInt32(splittedRec[index].Substring(IsForR2 ? 18 : 2, 2)),
                                  0, 0);
                }
                // A failure while decoding flags keeps the record; only failures outside this
                // block lead to null.
                try
                {
                    record.IsLeaveOfAbsence = false;
                    record.IsMission = false;
                    record.RecType1 = splittedRec[index].Substring(IsForR2 ? 20 : 14, 2);
                    record.RecType2 = splittedRec[index].Substring(IsForR2 ? 22 : 16, 2);

                    if (record.RecType1.Trim().Length == 2)
                    {
                        if (IsForR2)
                            record.AbsenceType = 2;
                        else
                            record.AbsenceType = Convert.ToByte(record.RecType1.Trim().Substring(0, 1));

                        char[] binaryFlags = Convert.ToString(int.Parse(IsForR2 ? record.RecType1.Trim() : record.RecType1.Trim().Substring(1, 1)), 2).ToCharArray();
                        if (binaryFlags.Length >= 3)
                        {
                            record.FingerPrint = binaryFlags[IsForR2 ? binaryFlags.Length - 3 : 0] == '1';
                            record.Card = IsForR2 ? !record.FingerPrint : binaryFlags[0] == '0';
                            record.Camera = !record.Card && !record.FingerPrint;

                            record.IsLeaveOfAbsence = binaryFlags[IsForR2 ? binaryFlags.Length - 1 : 2] == '1';
                            record.IsMission = binaryFlags[IsForR2 ? binaryFlags.Length - 2 : 1] == '1';
                        }
                    }

                    record.IOType = IOType.None;
                    if (record.RecType2 == "02" || (IsForR2 && record.RecType2 == "02"))
                        record.IOType = IOType.Exit;
                    else if (record.RecType2 == "03" || (IsForR2 && record.RecType2 == "01"))
                        record.IOType = IOType.Enter;

                    if (IsForR2)
                    {
                        if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
                            record.AbsenceType = 7;
                        else
                            record.AbsenceType--;
                    }
                }
                catch
                {
                    ;
                }

                record.RawData = IsForR2 ? "R2_" + input : input + "";
                return record;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses the classic StPro layout only, with no R2 handling. A line longer than 50
        /// characters first loses the two characters at positions 26 and 27 before splitting on X.
        /// Fields sit in the second segment: hour 0-1, minute 2-3, month 4-5, day 6-7, a letter at
        /// 8, year 9-10, RecType1 11-12, RecType2 13-14. Null or empty input returns null, as does
        /// any error outside the flag block.
        /// </summary>
        public static ClockRecord TryParseFileRecordStPro(string input, DateType dateType)
        {
            ClockRecord record = new ClockRecord();
            try
            {
                if (string.IsNullOrEmpty(input))
                    return null;
                if (input.Length > 50)
                {
                    input = input.Remove(26, 2);
                }
                var splittedRec = Regex.Split(input, "X");

                record.ID = Convert.ToInt64(splittedRec[0].Substring(6, splittedRec[0].Length - 6));
                string date;
                if (dateType == DateType.Christian)
                {
                    date = "20" + splittedRec[1].Substring(9, 2);
                    record.DateTime = new DateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[1].Substring(4, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(6, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(0, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(2, 2)),
                                  0);

                }
                else
                {
                    // The Persian year rule matches the other StPro parsers: 13 or 14 here means a
                    // four-digit year whose last two digits sit at 11-12. Two digits above 80 then
                    // go to the 1300s, the rest to the 1400s.
                    var yearVal = int.Parse(splittedRec[1].Substring(9, 2));
                    if (yearVal == 14 || yearVal == 13)
                        yearVal = int.Parse(splittedRec[1].Substring(11, 2));
                    date = (yearVal > 80 ? "13" : "14") + yearVal.ToString("00");

                    PersianCalendar persianCalendar = new PersianCalendar();
                    record.DateTime = persianCalendar.ToDateTime(Convert.ToInt32(date),
                                  Convert.ToInt32(splittedRec[1].Substring(4, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(6, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(0, 2)),
                                  Convert.ToInt32(splittedRec[1].Substring(2, 2)),
                                  0, 0);
                }
                try
                {
                    record.IsLeaveOfAbsence = false;
                    // Position 8 of the second segment is a letter: E sets leave and F sets
                    // mission. IsMission is not cleared first, so otherwise it keeps the new
                    // record's default. This parser sets neither IOType nor the device flags.
                    if (splittedRec[1].Substring(8, 1) == "E")
                        record.IsLeaveOfAbsence = true;
                    else if (splittedRec[1].Substring(8, 1) == "F")
                        record.IsMission = true;
                    record.RecType1 = splittedRec[1].Substring(11, 2);
                    record.RecType2 = splittedRec[1].Substring(13, 2);
                }
                catch
                {
                    ;
                }
                // RawData is the line after any two-character removal, not the text as passed in.
                record.RawData = input;
                return record;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                return null;
            }
        }
    }
}
