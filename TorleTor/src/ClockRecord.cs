/*
 * Turns clock-device data into ClockRecord objects from two formats. The first is an ASCII record
 * that starts with 0x01 and ends in an XOR checksum, with field positions that depend on its
 * length. The second is a binary record of at least 13 bytes with the date and flags packed into
 * single bytes. In text records, RecType1 and RecType2 are hex byte codes that ProcessRecType1And2
 * expands into leave, mission, fingerprint, absence-type and direction properties, and
 * CreateRecType1And2 rebuilds those codes. Further helpers read tab-separated dumps and image
 * dumps, and the TryParse methods wrap the parsers, turning exceptions into false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorleTor
{
    [Serializable]
    public class ClockRecord : Record
    {
        private ClockRecordVersion _recordVersion;
        private MemoryStream _imageData;
        /// <summary>
        /// Starts at -1, and Parse also sets -1 explicitly on each record it builds.
        /// </summary>
        private int _readPointer = -1;

        public ClockRecordVersion RecordVersion
        {
            get { return _recordVersion; }
            set { _recordVersion = value; }
        }

        public bool IsLeaveOfAbsence { get; set; }
        public bool IsMission { get; set; }
        public byte AbsenceType { get; set; }
        public bool FingerPrint { get; set; }

        public bool Password { get; set; }
        public bool Card { get; set; }
        public bool Camera { get; set; }

        public IOType IOType { get; set; }
        public string RecType1 { get; set; }
        public string RecType2 { get; set; }

        public char Sequence { get; set; }
        public object ClockRecordObj { get; set; }

        public MemoryStream ImageData
        {
            get { return _imageData; }
            set { _imageData = value; }
        }

        public int ReadPointer
        {
            get { return _readPointer; }
            set { _readPointer = value; }
        }

        /// <summary>
        /// Reads the second character of RecType2 as a decimal digit, so "03" gives 3. It throws if
        /// RecType2 is null, shorter than two characters, or that character is a hex letter.
        /// </summary>
        public int FoodNumber
        {
            get { return int.Parse((RecType2[1] + "")); }
        }

        /// <summary>
        /// True when the first character of RecType2, upper-cased, is '9' or 'B'. 'B' sets both
        /// Desert1 and Desert2.
        /// </summary>
        public bool Desert1
        {
            get { return RecType2.ToUpper()[0] == '9' || RecType2.ToUpper()[0] =='B'; }
        }

        public bool Desert2
        {
            get { return RecType2.ToUpper()[0] == 'A' || RecType2.ToUpper()[0] =='B'; }
        }

        /// <summary>
        /// Fingerprint id for GuardE3 devices(not converted version)
        /// </summary>
        public long GuardE3_FingerPrintId { get; set; }

        /// <summary>
        /// Converted version of fingerprintid
        /// </summary>
        public int GuardE3_Id { get; set; }

        public string HardwareSerial { get; set; }

        #region Parse methods

        /// <summary>
        /// The last character is an XOR checksum over all earlier characters. For example, "AB"
        /// followed by char 0x03 is valid because 0x41 ^ 0x42 = 0x03. An empty string throws at
        /// rec[-1].
        /// </summary>
        private static bool IsValidRec(string rec)
        {
            int wrsChecksum = rec[rec.Length - 1];

            int csNow = 0;
            for (int i = 0; i < rec.Length - 1; i++)
                csNow = csNow ^ rec[i];

            return csNow == wrsChecksum;
        }


        /// <summary>
        /// Same rule for binary records: the last byte must equal the XOR of all earlier bytes.
        /// </summary>
        private static bool IsValidRec(Byte[] rec)
        {
            byte wrsChecksum = rec[rec.Length - 1];

            int csNow = 0;
            for (int i = 0; i < rec.Length - 1; i++)
                csNow = csNow ^ rec[i];

            return csNow == wrsChecksum;
        }

        /// <summary>
        /// Packs bits into a byte with index 0 as the least significant bit. A bit at index 8 or
        /// higher becomes 0 in the byte cast.
        /// </summary>
        protected static byte ConvertBitArrayToValue(BitArray recType1)
        {
            byte _re = 0;
            for (byte i = 0; i < recType1.Count; i++)
                _re |= (byte)(recType1[i] ? 1 << i : 0);
            return _re;
        }


        private static void Divide(IEnumerable myList, int myWidth)
        {
            var myDividedList = string.Empty;

            int myCellCounter = myWidth;
            foreach (var _cell in myList)
            {
                if (myCellCounter <= 0) myCellCounter = myWidth;

                myCellCounter--;
            }
        }

        /// <summary>
        /// Defaults are the current local time as clock time, the Christian calendar, the record's
        /// own timestamp, a decimal ID and a non-face-ID record.
        /// </summary>
        public static ClockRecord Parse(string data)
        {
            return Parse(data, DateTime.Now, DateType.Christian, false);
        }

        public static ClockRecord Parse(string data, DateTime clockDateTime, DateType clockDateType)
        {
            return Parse(data, clockDateTime, clockDateType, false);
        }

        public static ClockRecord Parse(string data, DateTime clockDateTime, DateType clockDateType, bool useClockDateTime)
        {
            return Parse(data, clockDateTime, clockDateType, useClockDateTime, false, 0);
        }

        /// <summary>
        /// isFaceIdRecord is a byte, and only the value 1 changes the field layout.
        /// </summary>
        public static ClockRecord Parse(string data, DateTime clockDateTime, DateType clockDateType, bool useClockDateTime, byte isFaceIdRecord)
        {
            return Parse(data, clockDateTime, clockDateType, useClockDateTime, false, isFaceIdRecord);
        }

        /// <summary>
        /// تجزیه رکورد ساعت
        /// </summary>
        /// <param name="data">رشته حاوی رکورد</param>
        /// <param name="clockDateTime">تاریخ و زمان دستگاه ساعت</param>
        /// // <param name="clockDateType">
        /// نوع تعریف تقویم در دستگاه ساعت 
        /// در صورت وارد نکردن این پارامتر و مهم نبودن زمان های رکورد ساعت این تابع سال های نادرستی را تولید میکند
        /// </param>
        /// <param name="useClockDateTime">فلگ مشخص کننده استفاده از زمان دستگاه</param>
        /// <returns>رکورد ساعت یک الگوی تکرار برای رکوردهای ساعت میباشد</returns>
        /// <exception cref="TorleTor.InvalidRecordException">
        /// خطای طول رکورد و کاراکترهای رکورد نشاندهنده اشکالات رابط میباشد
        /// </exception>
        public static ClockRecord Parse(string data,
                                        DateTime clockDateTime,
                                        DateType clockDateType,
                                        bool useClockDateTime,
                                        bool useHexIdFormat, byte isFaceIdRecord)
        {
            // A text record must begin with 0x01; anything else is rejected before any field is
            // read.
            if (!data.StartsWith(((char)0x01).ToString()))
            {
                throw new InvalidRecordException(data);
            }

            // The checked span runs from index 3 to the second-to-last character, and that
            // character is the checksum. The three header characters and the final character fall
            // outside it. Data shorter than five characters throws here from Substring or
            // IsValidRec, outside the try, so it does not become InvalidDataInRecordException.
            if (!IsValidRec(data.Substring(3, data.Length - 4)))
            {
                throw new InvalidRecordException(data);
            }

            try
            {
                var record = new ClockRecord
                {
                    RawData = data,
                    ImageData = null,
                    ReadPointer = -1
                };

                int recLength = data.Length;
                int read_start = 0;
                int year;
                bool yearIsPresian = false; ;
                int clockYear;
                // The clock's year is taken in the clock's own calendar, so both the two-digit
                // year window and the Persian conversion below work in that calendar.
                if (clockDateType == DateType.Christian)
                    clockYear = clockDateTime.Year;
                else
                    clockYear = new PersianCalendar().GetYear(clockDateTime);
                // Records of 38 or more characters carry a 10-digit ID at index 3 and a two-digit
                // year at index 13. This shifts every later field 4 characters right (read_start =
                // 4).
                if (recLength >= 38)
                {
                    record.ID = Convert.ToInt64(data.Substring(3, 10));
                    year = Convert.ToInt16(data.Substring(13, 2));
                    // The two-digit year is taken in the century of the clock's own year, or the
                    // one before when that would put it after the clock's year.
                    year += clockYear - clockYear % 100;
                    // For example, if the clock year ends in 24, record digits 30 land after the
                    // clock year and fall back one century, while digits 10 stay in the current
                    // century.
                    if (year > clockYear) year -= 100;
                    read_start += 4;
                }
                else
                {
                    // Shorter records have no year. Face-ID records still carry a 10-digit ID,
                    // which shifts fields 2 to the right. Other records carry an 8-character ID,
                    // read as hex when useHexIdFormat is set, so "000000FF" gives 255.
                    if (isFaceIdRecord == 1)
                    {
                        record.ID = Convert.ToInt64(data.Substring(3, 10));
                        read_start += 2;
                    }
                    else
                    {
                        record.ID = useHexIdFormat
                                        ? Convert.ToInt64(data.Substring(3, 8), 16)
                                        : Convert.ToInt64(data.Substring(3, 8));
                    }


                    // The year is inferred from the clock, and yearIsPresian marks it as inferred
                    // so the month rollback below applies, whatever the calendar type.
                    year = clockYear;
                    yearIsPresian = true;
                }

                // An ID of zero is rejected. Since this throw is inside the try, the caller sees
                // InvalidDataInRecordException.
                if (record.ID == 0)
                    throw new InvalidRecordException(data);

                // With useClockDateTime set, the record's month, day, hour and minute are not read
                // at all.
                if (useClockDateTime)
                    record.DateTime = clockDateTime;
                else
                {
                    int month = Convert.ToInt16(data.Substring(11 + read_start, 2));
                    int day = Convert.ToInt16(data.Substring(13 + read_start, 2));
                    int hour = Convert.ToInt16(data.Substring(15 + read_start, 2));
                    int minute = Convert.ToInt16(data.Substring(17 + read_start, 2));

                    if (clockDateType == DateType.Persian)
                    {
                        var p_Calendar = new PersianCalendar();
                        // With an inferred year, a clock in months 1 to 5 and a record month of 7
                        // to 12 mean the record is from the previous year. For example, clock
                        // month 2 with record month 11 gives year - 1.
                        if (yearIsPresian)
                        {
                            p_Calendar.GetYear(clockDateTime);
                            if (p_Calendar.GetMonth(clockDateTime) < 6 && month > 6)
                                year--;
                        }
                        // ToDateTime converts the Persian date to a DateTime. An impossible month
                        // or day throws, and the catch reports it as invalid data.
                        record.DateTime = p_Calendar.ToDateTime(year, month, day, hour, minute, 0, 0);
                    }
                    else
                    {
                        // Same rollback rule, using the Gregorian month of clockDateTime.
                        if (yearIsPresian && clockDateTime.Month < 6 && month > 6)
                        {
                            year--;
                        }
                        record.DateTime = new DateTime(year, month, day, hour, minute, 0, 0);
                    }
                }

                // After the date come two 2-character hex type codes and a one-character sequence
                // at 19, 21 and 23, plus the shift.
                record.RecType1 = data.Substring(19 + read_start, 2);
                record.RecType2 = data.Substring(21 + read_start, 2);
                record.Sequence = data.Substring(23 + read_start, 1)[0];

                ProcessRecType1And2(record);
                return record;
            }
            catch
            {
                // Any failure inside the try, including format and range errors from Convert and
                // DateTime, becomes InvalidDataInRecordException carrying the whole input.
                throw new InvalidDataInRecordException(data);
            }
        }

        /// <summary>
        /// RecType1 bit 0 is leave of absence, bit 1 is mission, bit 2 is fingerprint, and bits 4
        /// to 6 are the absence type. For example, "35" (0011 0101) gives leave, fingerprint and
        /// absence type 3.
        /// </summary>
        protected static void ProcessRecType1And2(ClockRecord record)
        {
            var type1 = new BitArray(new[] { Convert.ToByte(record.RecType1, 16) });

            record.IsLeaveOfAbsence = Convert.ToBoolean(type1[0]);
            record.IsMission = Convert.ToBoolean(type1[1]);
            record.FingerPrint = Convert.ToBoolean(type1[2]);

            var absenceTypemask = new BitArray(new[] { false, false, false, false, true, true, true, false });
            // The mask keeps bits 4 to 6 only. And alters type1 in place, which is why the three
            // flags are read before it.
            type1.And(absenceTypemask);

            var absenceType = ConvertBitArrayToValue(type1);
            record.AbsenceType = (byte)(absenceType >> 4);

            var type2 = new BitArray(new[] { Convert.ToByte(record.RecType2, 16) });
            // If RecType2 bit 1 is clear the direction is None. Otherwise bit 0, as 0 or 1, is
            // cast directly to IOType.
            record.IOType = type2[1] == false ? IOType.None : (IOType)Convert.ToInt16(type2[0]);
        }

        /// <summary>
        /// Uses the default settings of the short overloads; any exception gives false and a null
        /// result.
        /// </summary>
        public static bool TryParse(string data, out ClockRecord result)
        {
            try
            {
                result = Parse(data, DateTime.Now, DateType.Christian, false);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Binary layout: bytes 0 to 4 hold the ID; bytes 5 to 10 hold year, month, day, hour,
        /// minute and second as plain byte values; byte 11 holds direction and absence flags; byte
        /// 12 holds capture-method flags. Formatting each byte as "D2" and reparsing it leaves the
        /// value unchanged. Arrays shorter than 13 bytes throw.
        /// </summary>
        private static ClockRecord ParseHdlc(Byte[] data, bool isForR2, bool crcNotCheck = false)
        {
            if (!crcNotCheck && !IsValidRec(data))
                throw new InvalidDataInRecordException(Encoding.GetEncoding(1252).GetString(data));

            var record = new ClockRecord
                             {
                                 RecordVersion = ClockRecordVersion.Ver2,
                                 RawData = Encoding.GetEncoding(1252).GetString(data),
                                 ID = Hdlc.BytesToInt64(data, 0, 5),
                             };

            int year = int.Parse(((byte)data[5]).ToString("D2")),
                month = int.Parse(data[6].ToString("D2")),
                day = int.Parse(data[7].ToString("D2")),
                hour = int.Parse(data[8].ToString("D2")),
                minute = int.Parse(data[9].ToString("D2")),
                second = int.Parse(data[10].ToString("D2"));

            // Year bytes below 50 are Gregorian years offset from 2000, and 50 or above are
            // Persian years offset from 1300. For example, byte 3 gives 2003 Gregorian and byte 99
            // gives 1399 Persian.
            if (year < 50)
            {
                year += 2000;
                var gregorianCulture = new CultureInfo("en-US");
                record.DateTime = new DateTime(year, month, day, hour, minute, second,
                                               0, gregorianCulture.Calendar);
            }
            else
            {
                year += 1300;
                var pCalendar = new PersianCalendar();
                record.DateTime = pCalendar.ToDateTime(year, month, day, hour, minute, second, 0);
            }

            byte b = data[11];

            // Bit 7 says a direction is present and bit 6 picks Enter when set or Exit when clear.
            // Bit 4 is mission, bit 3 is leave, and bits 0 to 2 are the absence type. For example,
            // 0xC9 gives Enter, leave and absence type 1.
            if ((b & 0x80) == 0x80)
                record.IOType = (b & 0x40) == 0x40 ? IOType.Enter : IOType.Exit;
            else
                record.IOType = IOType.None;

            record.IsMission = (b & 0x010) == 0x010;
            record.IsLeaveOfAbsence = (b & 0x008) == 0x008;
            record.AbsenceType = (byte)(b & 0x007);

            // R2 devices store the absence type one higher, so it is decremented. A stored 0
            // together with mission or leave becomes 7 instead.
            if (isForR2)
            {
                if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
                    record.AbsenceType = (byte)7;
                else
                    record.AbsenceType--;
            }

            b = data[12];
            // Byte 12 bits 0, 1 and 2 mark fingerprint, card and camera capture.
            record.FingerPrint = (b & 0x001) == 0x001;
            record.Card = (b & 0x002) == 0x002;
            record.Camera = (b & 0x004) == 0x004;

            return record;
        }

        /// <summary>
        /// Same parsing as the overload above, with one extra step at the end. If the model name
        /// contains "elite" in any case, byte 12 is read as a whole code rather than as bits: 5
        /// means fingerprint, 6 means card, and 7 or 23 means camera.
        /// </summary>
        private static ClockRecord ParseHdlc(Byte[] data, bool isForR2, bool crcNotCheck = false, string modle = "")
        {
            if (!crcNotCheck && !IsValidRec(data))
                throw new InvalidDataInRecordException(Encoding.GetEncoding(1252).GetString(data));

            var record = new ClockRecord
            {
                RecordVersion = ClockRecordVersion.Ver2,
                RawData = Encoding.GetEncoding(1252).GetString(data),
                ID = Hdlc.BytesToInt64(data, 0, 5),
            };

            int year = int.Parse(((byte)data[5]).ToString("D2")),
                month = int.Parse(data[6].ToString("D2")),
                day = int.Parse(data[7].ToString("D2")),
                hour = int.Parse(data[8].ToString("D2")),
                minute = int.Parse(data[9].ToString("D2")),
                second = int.Parse(data[10].ToString("D2"));

            if (year < 50)
            {
                year += 2000;
                var gregorianCulture = new CultureInfo("en-US");
                record.DateTime = new DateTime(year, month, day, hour, minute, second,
                                               0, gregorianCulture.Calendar);
            }
            else
            {
                year += 1300;
                var pCalendar = new PersianCalendar();
                record.DateTime = pCalendar.ToDateTime(year, month, day, hour, minute, second, 0);
            }

            byte b = data[11];

            if ((b & 0x80) == 0x80)
                record.IOType = (b & 0x40) == 0x40 ? IOType.Enter : IOType.Exit;
            else
                record.IOType = IOType.None;

            record.IsMission = (b & 0x010) == 0x010;
            record.IsLeaveOfAbsence = (b & 0x008) == 0x008;
            record.AbsenceType = (byte)(b & 0x007);

            if (isForR2)
            {
                if ((record.IsMission || record.IsLeaveOfAbsence) && record.AbsenceType == 0)
                    record.AbsenceType = (byte)7;
                else
                    record.AbsenceType--;
            }

            b = data[12];
            record.FingerPrint = (b & 0x001) == 0x001;
            record.Card = (b & 0x002) == 0x002;
            record.Camera = (b & 0x004) == 0x004;

            if (!string.IsNullOrEmpty(modle) && modle.ToLower().Contains("elite"))
            {
                record.FingerPrint = b == 5;
                record.Card = b == 6;
                record.Camera = b == 7 || b == 23;
            }

            return record;
        }

        /// <summary>
        /// تجزیه رکورد ساعت در فرمت Hdlc
        /// </summary>
        /// <param name="data">رشته حاوی رکورد</param>
        /// <param name="isForR2">
        /// آیا رکورد ساعت مربوط به دستگاه ریموت رابط R2 میباشد
        /// </param>
        public static bool TryParseHdlc(Byte[] data, out ClockRecord result, bool isForR2)
        {
            try
            {
                // Three arguments bind to the overload without a model parameter, so the elite
                // handling never runs from here.
                result = ParseHdlc(data, isForR2, false);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        public static bool TryParseHdlc(Byte[] data, out ClockRecord result, bool isForR2, string modle)
        {

            try
            {
                result = ParseHdlc(data, isForR2, false, modle);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as TryParseHdlc, but it accepts data whose last byte does not match the XOR
        /// checksum.
        /// </summary>
        public static bool TryParseHdlcWithoutCrcChek(Byte[] data, out ClockRecord result, bool isForR2)
        {
            {
                try
                {
                    result = ParseHdlc(data, isForR2, true, "");
                }
                catch (Exception)
                {
                    result = null;
                    return false;
                }
                return true;
            }
        }
        #endregion

        public override string ToString()
        {
            // Uses a two-digit year and drops seconds.
            return "ID:" + ID + ",DateTime:" + DateTime.ToString("yy/MM/dd HH:mm");
        }

        /// <summary>
        /// Reverse of ProcessRecType1And2. The absence type is written into bits 4 and up only when
        /// leave or mission is set. For example, mission with Enter and absence type 2 gives "22"
        /// and "03".
        /// </summary>
        protected static void CreateRecType1And2(ClockRecord record, out string recType1, out string recType2)
        {
            byte _record1 = 0;
            _record1 |= (byte)(record.IsLeaveOfAbsence ? 1 << 0 : 0);
            _record1 |= (byte)(record.IsMission ? 1 << 1 : 0);
            _record1 |= (byte)(record.FingerPrint ? 1 << 2 : 0);
            if (record.IsLeaveOfAbsence || record.IsMission)
                _record1 |= (byte)(record.AbsenceType << (byte)4);



            byte _record2 = 0;
            if (record.IOType != IOType.None)
            {
                _record2 |= (byte)(record.IOType == IOType.Enter ? 1 << 0 : 0);
                _record2 |= (byte)(1 << 1);
            }
            recType1 = _record1.ToString("X2");
            recType2 = _record2.ToString("X2");
        }

        /// <summary>
        /// Splits on CR and LF separately, so a CRLF pair yields empty lines, which fail the
        /// three-field check and are skipped. Each line holds tab-separated ID and date-time fields
        /// plus at least one more field, which is not read. The direction is always None, and a
        /// malformed ID or date throws.
        /// </summary>
        public static List<Record> GetRecordFromStFaceDump(string dumpData)
        {
            var records = new List<Record>();
            foreach (var split in dumpData.Split("\r\n".ToCharArray()))
            {
                var ss = split.Split("\t".ToCharArray());
                if (ss.Length >= 3)
                {
                    var tmpID = int.Parse(ss[0]);
                    var dt = DateTime.Parse(ss[1]);
                    var status = IOType.None;

                    records.Add(new ClockRecord { ID = tmpID, DateTime = dt, IOType = status, RawData = split });
                }
            }
            return records;
        }

        /// <summary>
        /// Reads only the text before the first "CMD" and throws if there is none. On a line
        /// starting with "pin", the name after '=' begins with 14 timestamp digits, which the
        /// inserts turn into "yyyy/MM/dd HH:mm:ss". The digits between '-' and ".jpg" are the ID.
        /// The image bytes are all the text after "uploadphoto" and one more character, in the
        /// given encoding.
        /// </summary>
        public static Record GetImageRecordFromStFaceImageDump(string dumpData, Encoding encoding,
                                                   bool returnNotFoundRecorde = true)
        {
            Record record = new ClockRecord();
            string[] cmds = dumpData.Substring(0, dumpData.IndexOf("CMD")).Split('\n');
            foreach (string s in cmds)
            {
                if (s.ToLower().StartsWith("pin"))
                {
                    var ss = s.Split('=');
                    if (ss.Length > 1)
                    {
                        var tmpId = ss[1].Substring(0, ss[1].IndexOf("-") > 0 ? ss[1].IndexOf("-") : ss[1].IndexOf("."));
                        record.ID = ss[1].IndexOf("-") > 0 ? long.Parse(ss[1].Remove(0, ss[1].IndexOf("-") + 1).Replace(".jpg", "")) : 0;
                        // A name without '-' gives ID 0. With returnNotFoundRecorde false this
                        // returns null; otherwise the record keeps ID 0.
                        if (record.ID == 0 && !returnNotFoundRecorde)
                        {
                            return null;
                        }


                        tmpId = tmpId.Insert(4, "/").Insert(7, "/").Insert(10, " ").Insert(13, ":").Insert(16, ":");
                        record.DateTime = DateTime.Parse(tmpId);
                    }
                    (record as ClockRecord).ImageData =
                        new MemoryStream(encoding.GetBytes(dumpData.Remove(0, dumpData.IndexOf("uploadphoto") + 12)));
                }
            }
            record.RawData = dumpData;
            return record;
        }
    }
}
