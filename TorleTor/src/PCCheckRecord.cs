/*
 * Turns a block of clock reply text into PCCheckRecord entries. Parse splits the text on '\r',
 * passes each line's bytes through RS485.FilterNoises (which may shorten them through recSize),
 * and keeps only lines that start with ESC P and pass the XOR check in IsValidRec. Fixed character
 * positions give the address, ID, month, day, hour, minute and two hex type codes, while the year
 * comes from the clock's own date. Lines that fail to parse, or repeat an earlier address, ID and
 * time, are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorleTor
{
    public class PCCheckRecord : ClockRecord
    {
        /// <summary>
        /// Set by Parse from the two digits right after the three-character prefix of a record
        /// line.
        /// </summary>
        public int TRTAddress { get; set; }

        /// <summary>
        /// The last character is the checksum, and every character before it is XORed into one byte
        /// and compared with it. Parse passes the line from index 3 on, so the first three
        /// characters are not part of the sum.
        /// </summary>
        private static bool IsValidRec(string rec)
        {
            // Casting the char to byte keeps only its low 8 bits; the XOR below is truncated the
            // same way.
            var checkSum = (byte)rec[rec.Length - 1];
            byte tmpCheckSum = 0;
            for (int i = 0; i < rec.Length - 1; i++)
            {
                tmpCheckSum = (byte)(tmpCheckSum ^ rec[i]);
            }

            // A sum of 0, 10, 13 or 26 is raised by 64 before comparing, so 13 becomes 77. The
            // checksum character therefore never equals '\r', the character Parse splits lines on.
            switch (tmpCheckSum)
            {
                case 0:
                case 10:
                case 13:
                case 26:
                    tmpCheckSum += 64;
                    break;
            }


            return tmpCheckSum == checkSum;
        }

        /// <summary>
        /// Each line is handled on its own, and results keep first-seen order. Expected layout:
        /// ESC, 'P', one more character, address at 3–4, ID at 5–12, month 13–14, day 15–16, hour
        /// 17–18, minute 19–20, type codes at 21–22 and 23–24, then the checksum as the last
        /// character.
        /// </summary>
        public static List<PCCheckRecord> Parse(int trtAddress, string data, DateTime clockDateTime, DateType clockDateType)
        {
            var result = new List<PCCheckRecord>();

            var recLines = data.Split('\r');
            var rs485Filter = new RS485();
            // Code page 1252 maps one character to one byte, so recSize counts characters as well
            // as bytes.
            Encoding asciiEncoding = Encoding.GetEncoding(1252);
            for (int i = 0; i < recLines.Length; i++)
            {
                byte[] recBytes = asciiEncoding.GetBytes(recLines[i]);
                var recSize = recBytes.Length;
                // The reply filter cuts or empties any line that starts with ESC P, so those lines are left as they came.
                if (!recLines[i].StartsWith("\x1bP"))
                    rs485Filter.FilterNoises(recBytes, ref recSize);
                // Only the first recSize bytes, as left by FilterNoises, become the new line text.
                recLines[i] = asciiEncoding.GetString(recBytes, 0, recSize);

                // Length above 3 leaves at least one character for IsValidRec, so it always has a
                // checksum to read.
                if (recLines[i].StartsWith("\x1bP") && recLines[i].Length > 3 && IsValidRec(recLines[i].Substring(3, recLines[i].Length - 3)))
                {
                    // Any failure in the fixed-position reads, number conversions or date building
                    // falls into the empty catch below. A short or malformed line is then skipped
                    // without stopping the remaining lines.
                    try
                    {
                        var recBRIRARIA = new PCCheckRecord();
                        recBRIRARIA.RawData = recLines[i];
                        recBRIRARIA.TRTAddress = Convert.ToInt32(recLines[i].Substring(3, 2));
                        recBRIRARIA.ID = Convert.ToInt64(recLines[i].Substring(5, 8));

                        // Records carry no year. It is taken from the clock's date: the Gregorian
                        // year for Christian, and the Persian year for any other type.
                        int year;
                        if (clockDateType == DateType.Christian)
                            year = clockDateTime.Year;
                        else
                        {
                            var pc = new PersianCalendar();
                            year = pc.GetYear(clockDateTime);
                        }

                        var month = Convert.ToInt16(recLines[i].Substring(13, 2));

                        var day = Convert.ToInt16(recLines[i].Substring(15, 2));

                        var hour = Convert.ToInt16(recLines[i].Substring(17, 2));

                        var minute = Convert.ToInt16(recLines[i].Substring(19, 2));

                        if (clockDateType == DateType.Solar)
                        {
                            var pc = new PersianCalendar();

                            // A record month past 6, read while the clock is before month 6,
                            // belongs to last year. Clock month 2 of year Y with record month 11
                            // gives month 11 of Y-1.
                            if (pc.GetMonth(clockDateTime) < 6 && month > 6)
                                year--;
                            recBRIRARIA.DateTime = pc.ToDateTime(year, month, day, hour, minute, 0, 0);
                        }
                        else
                        {
                            // Same rollback in the Gregorian calendar: clock month 3 of Y with
                            // record month 12 gives month 12 of Y-1.
                            if (clockDateTime.Month < 6 && month > 6)
                                year--;
                            recBRIRARIA.DateTime = new DateTime(year, month, day, hour, minute, 0, 0);
                        }

                        recBRIRARIA.RecType1 = recLines[i].Substring(21, 2);
                        recBRIRARIA.RecType2 = recLines[i].Substring(23, 2);
                        recBRIRARIA.Sequence = 'A';

                        // BitArray index 0 is the least significant bit of the parsed byte.
                        // RecType1 "07" sets all three flags below, and "04" sets only
                        // FingerPrint.
                        var recType1Value = new BitArray(new byte[] { Convert.ToByte(recBRIRARIA.RecType1, 16) }); ;

                        recBRIRARIA.IsLeaveOfAbsence = Convert.ToBoolean(recType1Value[0]);
                        recBRIRARIA.IsMission = Convert.ToBoolean(recType1Value[1]);
                        recBRIRARIA.FingerPrint = Convert.ToBoolean(recType1Value[2]);

                        // The bool array index is the bit number, so the mask keeps bits 4, 5 and
                        // 6. And overwrites recType1Value in place, after the three flags have
                        // already been read from it.
                        var filter = new BitArray(new bool[8] { false, false, false, false, true, true, true, false });
                        recType1Value.And(filter);

                        var recType1ByteValue = ConvertBitArrayToValue(recType1Value);
                        // Shifting by 4 moves the kept bits 4–6 down to 0–2. For RecType1 "5C" the
                        // masked bits are 4 and 6.
                        recBRIRARIA.AbsenceType = (byte)(recType1ByteValue >> 4);

                        BitArray recType2Value = new BitArray(new byte[] { Convert.ToByte(recBRIRARIA.RecType2, 16) });

                        // A clear bit 1 gives None. Otherwise bit 0 becomes the IOType value
                        // (false 0, true 1), so "03" gives IOType 1 and "01" gives None.
                        if (!recType2Value[1]) //no io
                            recBRIRARIA.IOType = IOType.None;
                        else
                            recBRIRARIA.IOType = (IOType)Convert.ToInt16(recType2Value[0]);

                        // Records match when address, ID and DateTime are all equal; the first one
                        // seen is kept and later copies are dropped. The scan is linear over
                        // result, so the cost grows with the square of the kept count.
                        var isExists = false;
                        for (var j = 0; j < result.Count; j++)
                        {
                            if (result[j].TRTAddress == recBRIRARIA.TRTAddress && result[j].ID == recBRIRARIA.ID && result[j].DateTime == recBRIRARIA.DateTime)
                            {
                                isExists = true;
                                break;
                            }
                        }

                        if (!isExists)
                        {
                            // ESC appears as the text <ESC> in RawData, only for records that are
                            // kept.
                            recBRIRARIA.RawData = recBRIRARIA.RawData.Replace("\u001b", "<ESC>");
                            result.Add(recBRIRARIA);
                        }
                    }
                    catch { }
                }
            }

            return result;
        }
    }
}
