/*
 * Turns a tokenized text message from a face recognition clock into a ClockRecord with id, time,
 * user name, check method, optional photo and in, out, leave or mission status, then rebuilds
 * RecType1, RecType2 and RawData in the device's text frame. Parse reads tokens through
 * FaceIdUtilities and wraps any failure in InvalidDataInRecordException; UpdateRawData frames the
 * id, date and rec types and appends an XOR checksum. TryParse turns any exception into false with
 * a null result.
 */
using System;
using System.Drawing;
using System.IO;

namespace TorleTor
{
    [Serializable]
    public class FaceIdRecord : ClockRecord
    {
        public int inOutMode { get; set; }
        public string UserName { get; set; }
        public FaceIdCheckmethodType FaceIdCheckmethodType { get; set; }
        public Bitmap Photo { get; set; }

        /// <summary>
        /// XORs every character after the first three, keeping the low byte; UpdateRawData calls it
        /// before adding the closing "B", so the checksum covers the id, date, rec types and
        /// trailing "A".
        /// </summary>
        private static char CreateChecksum(string data)
        {
            byte checkSum = 0;
            string body = data.Substring(3);
            for (int i = 0; i < body.Length; i++)
            {
                checkSum ^= (byte)body[i];
            }
            return (char)checkSum;
        }

        /// <exception cref="InvalidRecordException">
        ///     data is null or empty.
        /// </exception>
        /// <exception cref="InvalidDataInRecordException">
        ///     data is not a valid face id record.
        /// </exception>
        public static FaceIdRecord Parse(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new InvalidRecordException(data);

            try
            {
                var result = new FaceIdRecord
                                 {
                                     DateTime = FaceIdUtilities.ConvertToDateTime(FaceIdUtilities.ExtractTokenData(data, "time")),
                                     ID = Convert.ToInt64(FaceIdUtilities.ExtractTokenData(data, "id")),
                                     UserName = FaceIdUtilities.TryExtractTokenData(data, "name")
                                 };

                // A card check also sets the Card flag; any other or unknown type falls back to
                // Face.
                string checkType = FaceIdUtilities.TryExtractTokenData(data, "type");
                switch (checkType)
                {
                    case "card":
                        result.FaceIdCheckmethodType = FaceIdCheckmethodType.Card;
                        result.Card = true;
                        break;
                    case "face":
                        result.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                        break;
                    case "photo":
                        result.FaceIdCheckmethodType = FaceIdCheckmethodType.Photo;
                        break;
                    case "password":
                        result.FaceIdCheckmethodType = FaceIdCheckmethodType.Password;
                        break;
                    default:
                        result.FaceIdCheckmethodType = FaceIdCheckmethodType.Face;
                        break;
                }

                string photoData = FaceIdUtilities.TryExtractTokenData(data, "photo");
                if (!string.IsNullOrEmpty(photoData))
                {
                    // A photo that fails to decode leaves Photo null without rejecting the record.
                    try
                    {
                        MemoryStream stream = new MemoryStream(Convert.FromBase64String(photoData));
                        Bitmap photo = new Bitmap(stream);
                        // The stream stays open, as the bitmap reads from it for as long as it lives.
                        result.Photo = photo;
                    }
                    catch (Exception)
                    {
                        result.Photo = null;
                    }
                }

                // Status flags are reset before the status token sets at most one of enter, exit,
                // leave or mission.
                result.IOType = IOType.None;
                result.IsLeaveOfAbsence = false;
                result.IsMission = false;
                result.FingerPrint = false;
                result.AbsenceType = 0;

                string status = FaceIdUtilities.ExtractTokenData(data, "status");
                if (string.IsNullOrEmpty(status))
                {
                    result.IOType = IOType.None;
                }
                else
                {
                    int statusValue = int.Parse(status);
                    // Values 3 to 5 mark leave and 6 to 8 mark a mission, each with AbsenceType 0
                    // to 2; for example 7 gives a mission of type 1. Values outside 0 to 8 keep
                    // the defaults, and non-numeric text fails the whole parse.
                    switch (statusValue)
                    {
                        case 0:
                            result.IOType = IOType.None;
                            break;
                        case 1:
                            result.IOType = IOType.Enter;
                            break;
                        case 2:
                            result.IOType = IOType.Exit;
                            break;
                        case 3:
                        case 4:
                        case 5:
                            result.IsLeaveOfAbsence = true;
                            result.AbsenceType = (byte)(statusValue - 3);
                            break;
                        case 6:
                        case 7:
                        case 8:
                            result.IsMission = true;
                            result.AbsenceType = (byte)(statusValue - 6);
                            break;
                    }
                }

                // Runs last, after all fields are set, because the rec types and RawData are
                // derived from them.
                result.UpdateRecTypesAndRawData(false);
                return result;
            }
            catch (Exception)
            {
                throw new InvalidDataInRecordException(data);
            }
        }

        /// <summary>
        /// Any exception here is swallowed, so a failure may leave RecType1, RecType2 or RawData at
        /// earlier values.
        /// </summary>
        public void UpdateRecTypesAndRawData(bool newMethod = false)
        {
            try
            {
                string recType1;
                string recType2;
                CreateRecType1And2(this, out recType1, out recType2);
                RecType1 = recType1;
                RecType2 = recType2;
                UpdateRawData(newMethod);
            }
            catch
            {
            }
        }

        public void UpdateRawData(bool newMethod = false)
        {
            // With newMethod the digits come from the DateTime's own month, day, hour and minute;
            // otherwise a format string is used, which follows the current culture's calendar.
            string dateText = DateTime.Month.ToString("00") + DateTime.Day.ToString("00") +
                              DateTime.Hour.ToString("00") + DateTime.Minute.ToString("00");
            if (!newMethod)
            {
                dateText = DateTime.ToString("MMddHHmm");
            }
            Sequence = 'A';
            // The frame is three 0x01 characters, the id zero-padded to at least 10 digits,
            // MMddHHmm, RecType1, RecType2 and "A"; id 42 at 09:05 on 3 July gives 0000000042 then
            // 07030905.
            RawData = string.Format("\u0001\u0001\u0001{0}{1}{2}{3}A",
                                    ID.ToString("D").PadLeft(10, '0'),
                                    dateText,
                                    RecType1,
                                    RecType2);
            RawData = RawData + CreateChecksum(RawData);
            RawData += "B";
        }

        public static bool TryParse(string data, out FaceIdRecord result)
        {
            try
            {
                result = Parse(data);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }
    }
}
