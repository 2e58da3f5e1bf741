/*
 * Sends commands to an HDLC-protocol clock device: enrolling a person with fingerprints, changing
 * device parameters, moving files, managing a valid-card list and answering PC-check requests.
 * Most commands build a byte array whose first byte is a command code, make sure the shared
 * _connection is open, clear its input buffer, send, and read a one-byte reply that
 * Hdlc.GetResultType turns into success or failure. The valid-card list is a file, ValidList.bin,
 * on the device. GetFile reads it in numbered, checksummed packets, and SendFileToShineDevice
 * writes it in packets of up to 240 bytes after presenting a password that GetCurrentPass derives
 * from the device serial and the device clock. In PC-check mode the caller sets InPcCheckMode,
 * polls GetPcCheckRecord or GetPcCheckTemplate, which send KeepAlive on each pass, and replies
 * with SendPcCheckAnswer or SendPcCheckAnswerByID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Enum;
using zkemkeeper;
using TorleTor.Utilities;
using TorleTor.Interfaces;
using FP_CLOCKLib;
using System.Linq;

namespace TorleTor
{
    public partial class Clock : Device
    {
        /// <summary>
        /// Device Send  Information of employee
        /// this function is used for new protocol(HDLC)
        /// </summary>
        /// <param name="section">SectionRecord</param>
        /// <param name="employee">EmployeeRecord</param>
        /// <param name="moveEmployeeImage">if move Employee Image</param>
        /// <param name="moveFingerprintImage">if move fingerprint Image</param>
        /// <returns>HdlcFullPersonItemResults</returns>
        public HdlcFullPersonItemResults AddFullPersonItem(SectionRecord section, EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
            // These checks run before the try block, so their exceptions reach the caller instead
            // of becoming HdlcFullPersonItemResults.Error.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // At least one template is required because the Template1 length of the first template
            // is written into the frame header further down.
            if (employee.Templates.Count == 0)
            {
                throw new Exception("No fingerprint exists.");
            }
            // The limit counts string characters, while the UInt16 prefix written later holds the
            // UTF-8 byte count, which is larger than the character count for non-ASCII names.
            if (section.Name.Length > 199)
            {
                throw new ArgumentException(string.Format("SectionRecord.Name must be less than {0}", 199));
            }
            // From here on, every exception, including overflow from the Convert calls and any
            // connection failure, is caught below and reported as HdlcFullPersonItemResults.Error.
            try
            {
                var sectionNameByte = Encoding.UTF8.GetBytes(section.Name);
                var employeeIdByte = BitConverter.GetBytes(employee.EmployeeId);
                var firstNameByte = Encoding.UTF8.GetBytes(employee.FirstName);
                var lastNameByte = Encoding.UTF8.GetBytes(employee.LastName);
                var cardIdByte = Encoding.UTF8.GetBytes(employee.CardId);
                var employeeImageByte = BitConverter.GetBytes(employee.GetIoImage);
                var isManagerByte = BitConverter.GetBytes(employee.Manager);
                var isControlAccessByte = BitConverter.GetBytes(employee.IsIoAllowed);
                // A null or empty manager password becomes zero bytes, so its one-byte length
                // prefix is written as 0 and no password bytes follow.
                var managerPasswordByte = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
                var isControlRelayByte = BitConverter.GetBytes(employee.IsRelayAllowed);

                // Frame layout in order: section name with a two-byte length, employee id, first
                // name and last name each with a two-byte length, card id with a one-byte length,
                // image and flag fields, manager password with a one-byte length, relay flag,
                // optional personal image with a two-byte length, template size, then one record
                // per template.
                var buffer = new List<byte>();
                buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(sectionNameByte.Length)));
                buffer.AddRange(sectionNameByte);
                buffer.AddRange(employeeIdByte);
                buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(firstNameByte.Length)));
                buffer.AddRange(firstNameByte);
                buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(lastNameByte.Length)));
                buffer.AddRange(lastNameByte);
                // Convert.ToByte throws OverflowException when the card id is longer than 255
                // bytes, and the catch then reports it as Error.
                buffer.Add(BitConverter.GetBytes(Convert.ToByte(cardIdByte.Length)).First());
                buffer.AddRange(cardIdByte);
                buffer.AddRange(employeeImageByte);
                buffer.AddRange(isManagerByte);
                buffer.AddRange(isControlAccessByte);
                buffer.Add(BitConverter.GetBytes(Convert.ToByte(managerPasswordByte.Length)).First());
                buffer.AddRange(managerPasswordByte);
                buffer.AddRange(isControlRelayByte);
                // The image is sent only when requested and no larger than 65535 bytes, so its
                // length fits the UInt16 prefix. Otherwise a zero length keeps the field present
                // with no data.
                if (employee.PersonalImage != null & moveEmployeeImage && employee.PersonalImage.Length <= 65535)
                {
                    buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.PersonalImage.Length)));
                    buffer.AddRange(employee.PersonalImage);
                }
                else
                    buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                // A single Template1 length, taken from the first template, is written once for
                // all templates that follow.
                buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.Templates[0].Template1.Length)));
                buffer.Add(BitConverter.GetBytes(Convert.ToByte(2)).First());

                // Each template record is finger index byte, quality byte, Template1 bytes,
                // Template2 bytes, then an optional fingerprint image behind a two-byte length,
                // with 0 when the image is skipped.
                foreach (TemplateRecord item in employee.Templates)
                {
                    buffer.Add(BitConverter.GetBytes(Convert.ToByte(item.FingerIndex)).First());
                    buffer.Add(BitConverter.GetBytes(Convert.ToByte(item.Quality)).First());
                    buffer.AddRange(item.Template1);
                    buffer.AddRange(item.Template2);

                    // Same rule as the personal image: the image must be present, requested and no
                    // larger than 65535 bytes, or a zero length is written.
                    if (item.TemplateImage != null && moveFingerprintImage && item.TemplateImage.Length <= 65535)
                    {
                        buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(item.TemplateImage.Length)));
                        buffer.AddRange(item.TemplateImage);
                    }
                    else buffer.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                }

                // One extra byte is reserved so the command code sits at index 0 and the payload
                // follows from index 1.
                var outBuffer = new byte[buffer.Count + 1];

                outBuffer[0] = 0x64;

                Array.Copy(buffer.ToArray(), 0, outBuffer, 1, buffer.Count);

                // Opening on demand and clearing stale input before sending keeps an old reply
                // from being read as the answer to this command.
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                // Lifting the packet size limit lets the whole person frame, images included, go
                // out as one command. If the connection is neither a TCPIPConnection nor a
                // SerialConnection, the cast gives null and the catch below returns Error.
                if (_connection is TCPIPConnection)
                    (_connection as TCPIPConnection).MaxPacketSize = Int32.MaxValue;
                else
                    (_connection as SerialConnection).MaxPacketSize = Int32.MaxValue;
                // The extended send is told whether the link is TCP and whether either image is
                // included. How it uses these flags is decided inside the connection class.
                byte[] result = _connection.SendCommandAndGetHdlcResultExtended(outBuffer, (this.Connection is TCPIPConnection), moveEmployeeImage, moveFingerprintImage);

                // A valid reply is exactly one status byte. Calling ToString on a byte array gives
                // its type name, not its contents.
                if (result == null || result.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (result.Length != 1)
                    throw new InvalidRecordException(result.ToString());
                // The single status byte is mapped to a HdlcFullPersonItemResults value by Hdlc.
                return Hdlc.GetHdlcFullPersonItemResultType(result);


            }
            catch
            {
                return HdlcFullPersonItemResults.Error;
            }

        }
        /// <summary>
        /// Enable/Disable LightRelay (Red and Green Lamps)
        /// </summary>
        /// <param name="bWait"></param>
        /// <returns></returns>
        public bool WaitForPcControl(bool bWait)
        {
            // Waiting is sent as value 1 and not waiting as value 2.
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            var temp = Hdlc.Int16ToBytes(bWait ? (short)1 : (short)2);
            // The frame is five bytes long, but only the command byte and one value byte are set.
            // The remaining three bytes stay zero.
            var outBuffer = new byte[5];
            try
            {
                outBuffer[0] = 0x68;
                // Only the first byte returned by Int16ToBytes is copied, which holds the whole
                // value because it is 1 or 2.
                Array.Copy(temp, 0, outBuffer, 1, 1);
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);
                if (result == null || result.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (result.Length != 1)
                    throw new InvalidRecordException(result.ToString());
                // The 100 ms pause runs only after a valid one-byte reply, before the result is
                // returned.
                Thread.Sleep(100);

                return Hdlc.GetResultType(result) == HdlcResults.Success;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing or malformed reply, is reported as false rather
                // than thrown.
                return false;
            }
        }
        /// <summary>
        /// set info for shine reset time
        /// </summary>
        /// <param name="scadule">(1)Daily,(2)Weekly,(3)Monthly</param>
        /// <param name="hour">hour</param>
        /// <param name="minute">minute</param>
        /// <returns></returns>
        public bool SetShineResetTime(byte scadule, byte hour, byte minute)
        {
            // The parameter is four bytes: schedule, hour and minute as given, with no range
            // checks, followed by a zero byte.
            var value = new byte[4];
            value[0] = scadule;
            value[1] = hour;
            value[2] = minute;
            value[3] = (byte)0;
            return WriteHdlcParameter(HdlcParameters.ResetTime, value);
        }
        /// <summary>
        /// get info for shine reset time from device
        /// </summary>
        /// <returns>if use ReadHdlcParameter then return byte[] only extract first 4 byte </returns>
        public int GetShineResetTime()
        {
            // The raw parameter bytes come back packed into one int, so the caller has to split it
            // back into schedule, hour and minute using the byte order of Hdlc.BytesToInt32.
            return Hdlc.BytesToInt32(ReadHdlcParameter(HdlcParameters.ResetTime));
        }
        /// <summary>
        /// Get Sensitivity of device
        /// only 0,1 and 2
        /// 0: on reset time
        /// 1: on all time
        /// 2: off
        /// </summary>
        /// <returns>ShineValidListStatusType</returns>
        public ShineValidListStatusType GetShineValidListStatus()
        {
            // Raw values 0, 1 and 2 are cast straight to the enum. Any value of 3 or more is
            // reported as ShineValidListStatusType.Error.
            var status = ReadHdlcParameter(HdlcParameters.Sensitivity);
            return Hdlc.BytesToInt32(status) < 3 ? (ShineValidListStatusType)Hdlc.BytesToInt32(status) : ShineValidListStatusType.Error;
        }
        /// <summary>
        /// Set Sensitivity of device
        /// 0: on reset time
        /// 1: on all time
        /// 2: off
        /// </summary>
        /// <param name="status">ShineValidListStatusType</param>
        /// <returns>if success then return true else false</returns>
        public bool SetShineValidListStatus(ShineValidListStatusType status)
        {
            // The enum value goes in the first byte of a four-byte parameter, and the other three
            // bytes stay zero.
            var value = new byte[4];
            value[0] = (byte)status;
            return WriteHdlcParameter(HdlcParameters.Sensitivity, value);
        }
        /// <summary>
        /// Get device current password
        /// password exchange every day on reset time
        /// to know current password we need device serial
        /// </summary>
        /// <param name="serialNumber">device serial</param>
        /// <returns>password</returns>
        private uint GetCurrentPass(uint serialNumber)
        {

            // The time comes from the device through GetDateTime, not from the PC clock, so the
            // password follows the device's own date and time.
            try
            {
                uint crPass = 0;
                var dateTime = GetDateTime();
                var sn = serialNumber;
                // The date fields are packed into one word with minute in bits 0 to 7, hour in 8
                // to 15, day in 16 to 23 and month in 24 to 31. For example, minute 30, hour 14,
                // day 5 and month 3 give 0x03050E1E.
                crPass = (uint)((dateTime.Minute) | (dateTime.Hour << 8) | (dateTime.Day << 16) | (dateTime.Month << 24));
                // The packed word is XORed with the serial and the year, then the constant is
                // added with unsigned wrap-around on overflow.
                return ((sn ^ crPass ^ (uint)dateTime.Year) + 305402420);
            }
            catch
            {
                // Callers treat 0 as failure to build the password, which is why any exception
                // maps to 0.
                return 0;
            }
        }
        /// <summary>
        /// Send to Shine Device
        /// </summary>
        /// <param name="DailyPass">dailypass</param>
        /// <param name="pathOnDevice">path</param>
        /// <param name="fileNameOnDevice">file name</param>
        /// <param name="content">content of</param>
        /// <returns>if success true else false</returns>
        public bool SendFileToShineDevice(uint DailyPass, string pathOnDevice, string fileNameOnDevice, byte[] content)
        {

            // The protocol check is inside the try, so on a device without HDLC this method
            // returns false instead of throwing.
            try
            {
                if (!IsHdlcProtocol())
                {
                    throw new HardwareException(NotSupported);
                }
                if (!_connection.Connected)
                    _connection.Connect();
                _connection.ClearInputBuffer(false);
                // The path and file name are encoded separately only to get their byte lengths for
                // the header. The name bytes themselves come from encoding the joined string
                // below.
                var pathLength = Hdlc.StringToBytes(pathOnDevice);
                var fileLen = Hdlc.StringToBytes(fileNameOnDevice);
                var pathlen = pathLength.Length;
                var fileNamelen = fileLen.Length;
                // Only the first four bytes of the eight-byte encoding are sent as the password.
                var dayPass = Hdlc.Int64ToBytes(DailyPass);
                // The header packet is the command byte, a two-byte packet number of 0, four
                // password bytes, path length, file name length, then path and file name bytes.
                var first_pk = new byte[9 + pathlen + fileNamelen];
                first_pk[0] = 0x3D;
                first_pk[1] = 0x00;
                first_pk[2] = 0x00;
                first_pk[3] = dayPass[0];
                first_pk[4] = dayPass[1];
                first_pk[5] = dayPass[2];
                first_pk[6] = dayPass[3];
                // The byte casts keep only the low eight bits, so path and file names are limited
                // to 255 encoded bytes each.
                first_pk[7] = (byte)pathLength.Length;
                first_pk[8] = (byte)fileLen.Length;

                var allPathFile = Hdlc.StringToBytes(pathOnDevice + fileNameOnDevice);
                Array.Copy(allPathFile, 0, first_pk, 9, allPathFile.Length);
                byte[] result = _connection.SendCommandAndGetHdlcResult(first_pk);
                // A null reply or a first byte of 0x01 is taken as a rejected password and stops
                // the transfer before any content is sent. An empty reply makes the index throw,
                // and the catch returns false.
                if (result == null || result[0] == 0x01)
                {
                    Logger.Log(TraceEventType.Error, "Error on SendFileToShineDevice: Daily password not correct");
                    return false;
                }
                result = null;
                // Content shorter than 240 bytes goes in one data packet numbered 1: command byte,
                // two-byte number, then the data.
                if (content.Length < 240)
                {
                    first_pk = new byte[content.Length + 3];
                    first_pk[0] = 0x3D;
                    first_pk[1] = Hdlc.Int16ToBytes(1)[0];
                    first_pk[2] = Hdlc.Int16ToBytes(1)[1];
                    Array.Copy(content, 0, first_pk, 3, content.Length);
                    result = _connection.SendCommandAndGetHdlcResult(first_pk);
                    if (result == null || result[0] == 0x01)
                    {
                        Logger.Log(TraceEventType.Error, "Error on SendFileToShineDevice:send file packet error ");
                        return false;
                    }

                }
                else
                {
                    // Larger content is cut into 240-byte chunks numbered from 1, with a shorter
                    // last chunk. For example, 500 bytes go as packets 1 and 2 with 240 bytes
                    // each, then packet 3 with 20 bytes. Exactly 240 bytes goes as one packet
                    // through the else branch.
                    var index = 0;
                    byte packageNumber = 1;
                    while (index < content.Length)
                    {
                        if ((content.Length - index) > 240)
                        {
                            first_pk = new byte[243];
                            first_pk[0] = 0x3D;
                            first_pk[1] = Hdlc.Int16ToBytes(packageNumber)[0];
                            first_pk[2] = Hdlc.Int16ToBytes(packageNumber)[1];
                            Array.Copy(content, index, first_pk, 3, 240);
                            index += 240;
                        }
                        else
                        {
                            first_pk = new byte[(content.Length - index) + 3];
                            first_pk[0] = 0x3D;
                            first_pk[1] = Hdlc.Int16ToBytes(packageNumber)[0];
                            first_pk[2] = Hdlc.Int16ToBytes(packageNumber)[1];
                            Array.Copy(content, index, first_pk, 3, (content.Length - index));
                            index += (content.Length - index);
                        }
                        result = _connection.SendCommandAndGetHdlcResult(first_pk);

                        // Each data packet must be acknowledged with a reply that is not 0x01
                        // before the next is sent.
                        if (result == null || result[0] == 0x01)
                        {
                            Logger.Log(TraceEventType.Error, "Error on SendFileToShineDevice:send file packet error ");
                            return false;
                        }
                        packageNumber += 1;
                        // A 50 ms pause separates consecutive data packets.
                        Thread.Sleep(50);
                    }


                }


                // A packet number of 0xFFFF marks the end of the transfer. Its reply is not
                // checked, and true is returned after a 200 ms pause.
                first_pk = new byte[3];
                first_pk[0] = 0x3D;
                first_pk[1] = 0xFF;
                first_pk[2] = 0xFF;
                result = _connection.SendCommandAndGetHdlcResult(first_pk);
                Thread.Sleep(200);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a connection failure, ends the transfer with false.
                return false;
            }

        }

        /// <summary>
        /// write the cards in device
        /// </summary>
        /// <param name="personCards"></param>
        /// <returns></returns>
        public bool SendShineValidCards(List<string> personCards)
        {
            try
            {
                // Only entries that parse as Int32 are kept. They are reduced by
                // Helper.GetNumericChars, and zero results are dropped.
                var cardList = new List<string>();
                var tmpParse = 0;
                foreach (var item in personCards)
                {
                    if (Int32.TryParse(item, out tmpParse))
                    {
                        var cardnum = Helper.GetNumericChars(item);
                        if (cardnum != 0)
                            cardList.Add(cardnum.ToString());
                    }
                }
                // The serial must parse as UInt32 because it feeds the daily password. A
                // non-numeric serial throws and is logged and rethrown below.
                var serial = UInt32.Parse(this.GetSerial());
                // The file is a fixed five-byte header followed by five bytes per card. For
                // example, three cards give (3 + 1) × 5 = 20 bytes.
                var buffer = new byte[(cardList.Count + 1) * 5];
                buffer[0] = 68;
                buffer[1] = 85;
                buffer[2] = 102;
                buffer[3] = 119;
                buffer[4] = 136;
                for (int i = 0; i < cardList.Count; i++)
                {
                    // Each card is written as the first five bytes of its eight-byte encoding, in
                    // the order Hdlc.Int64ToBytes produces.
                    var cardNumByte = Hdlc.Int64ToBytes(Int64.Parse(cardList[i]));
                    var cropedCard = new byte[] { cardNumByte[0], cardNumByte[1], cardNumByte[2], cardNumByte[3], cardNumByte[4] };
                    Array.Copy(cropedCard, 0, buffer, (i * 5) + 5, 5);
                }
                // This overload writes the given cards as the whole list, replacing what the
                // device held before.
                var password = this.GetCurrentPass(serial);
                if (password == 0)
                    throw new Exception("cannot create DailyPassword");
                // The boolean result of the send is not checked here. Success is decided by the
                // read-back comparison that follows.
                this.SendFileToShineDevice(password, "\\", "ValidList.bin", buffer);
                Thread.Sleep(200);
                var content = this.GetFile("\\", "ValidList.bin");
                // The read-back check compares only the file length with the buffer that was sent,
                // not the card values.
                if (content != null && content.Length == buffer.Length)
                    return true;
                else
                    throw new Exception("can not validate file on device");
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown, so callers get an exception rather than
                // false.
                Logger.Log(TraceEventType.Error, "Error on SendShineValidCards: " + ex.ToString());
                throw ex;
            }


        }
        /// <summary>
        /// added or remove (cards) from device
        /// </summary>
        /// <param name="personCards"></param>
        /// <param name="added"></param>
        /// <returns></returns>
        public bool SendShineValidCards(List<string> personCards, bool added)
        {
            try
            {
                // The cards are filtered the same way as in the overload above: they must parse as
                // Int32, be reduced by Helper.GetNumericChars, and be nonzero.
                var cardList = new List<string>();
                var tmpParse = 0;
                foreach (var item in personCards)
                {
                    if (Int32.TryParse(item, out tmpParse))
                    {
                        var cardnum = Helper.GetNumericChars(item);
                        if (cardnum != 0)
                            cardList.Add(cardnum.ToString());
                    }
                }
                // The serial is tried four times, because the counter is pre-incremented and must
                // stay below 5, with 200 ms between attempts. If every attempt fails, serial stays
                // 0 and the password is still computed from it.
                var trySerial = 5;
                var tryCounter = 0;
                uint serial = 0;
                while (serial == 0 && (++tryCounter) < trySerial)
                {
                    try
                    {
                        serial = UInt32.Parse(this.GetSerial());
                    }
                    catch { }
                    if (serial != 0)
                        break;
                    Thread.Sleep(200);
                }
                var currentCards = new List<string>();
                uint pass = 0;
                // The device's current list is read first so the new file can be built by merging
                // into it or removing from it.
                var currentList = this.GetCurrentListString();

                // Union and Except work on the decimal strings and return distinct items. For
                // example, current {100, 200} with cards {200, 300} gives {100, 200, 300} when
                // adding and {100} when removing.
                if (added)
                    currentCards = currentList.Union(cardList).ToList();
                else
                    currentCards = currentList.Except(cardList).ToList();
                var buffer = new byte[(currentCards.Count + 1) * 5];
                buffer[0] = 68;
                buffer[1] = 85;
                buffer[2] = 102;
                buffer[3] = 119;
                buffer[4] = 136;
                for (int i = 0; i < currentCards.Count; i++)
                {
                    var cardNumByte = Hdlc.Int64ToBytes(Int64.Parse(currentCards[i]));
                    var cropedCard = new byte[] { cardNumByte[0], cardNumByte[1], cardNumByte[2], cardNumByte[3], cardNumByte[4] };
                    Array.Copy(cropedCard, 0, buffer, (i * 5) + 5, 5);
                }
                tryCounter = 0;
                // Password creation gets the same four attempts with 200 ms pauses. If it still
                // returns 0, an exception is thrown before anything is written.
                while (pass == 0 && (++tryCounter) < trySerial)
                {
                    try { pass = this.GetCurrentPass(serial); }
                    catch { }
                    if (pass != 0)
                        break;
                    Thread.Sleep(200);
                }
                if (pass == 0)
                    throw new Exception("cannot create DailyPassword");
                this.SendFileToShineDevice(pass, "\\", "ValidList.bin", buffer);
                Thread.Sleep(200);
                var content = this.GetFile("\\", "ValidList.bin");
                // Success again rests on the length of the file read back matching the buffer that
                // was sent.
                if (currentList != null && content.Length == buffer.Length)
                    return true;
                else
                    throw new Exception("can not validate file on device");

            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error on SendShineValidCards: " + ex.ToString());
                throw ex;
            }


        }


        /// <summary>
        /// Get the different of first list by the second one
        /// </summary>
        /// <param name="list1"></param>
        /// <param name="list2"></param>
        /// <returns></returns>
        private List<string> GetItemsNotInList1(List<string> list1, List<string> list2)
        {
            // Returns the distinct items of list2 that do not appear in list1, in list2's order.
            return list2.Except(list1).ToList();
        }


        /// <summary>
        /// Parses ValidList.bin into decimal card strings, skipping the five-byte header. If the
        /// remainder is not a multiple of 5, no cards are parsed and an empty list is returned.
        /// </summary>
        private List<string> GetCurrentListString()
        {
            var res = new List<string>();
            var validCardFileContent = this.GetFile("\\", "ValidList.bin");
            // A file of five bytes or fewer holds only the header, so the result is an empty list.
            if (validCardFileContent.Length > 5)
            {
                var validCardList = new byte[validCardFileContent.Length - 5];
                Array.Copy(validCardFileContent, 5, validCardList, 0, validCardFileContent.Length - 5);

                if ((validCardList.Length % 5) == 0)
                {
                    for (int i = 0; i < validCardList.Length; i += 5)
                    {
                        var temp = new byte[5];
                        Array.Copy(validCardList, i, temp, 0, 5);
                        // Each five-byte record is passed to Hdlc.BytesToInt64 as a five-byte
                        // array.
                        var validCard = Hdlc.BytesToInt64(temp);
                        res.Add(validCard.ToString());
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Read Cards in device
        /// </summary>
        /// <returns>all cards in List</returns>
        public List<string> ReadShineValidCards()
        {
            var res = new List<string>();
            try
            {
                var validCardFileContent = this.GetFile("\\", "ValidList.bin");
                // A null file or one holding only the header returns an empty list.
                if (validCardFileContent != null && validCardFileContent.Length > 5)
                {
                    // Records start after the five-byte header. Each one is padded with three zero
                    // bytes to the eight bytes Hdlc.BytesToInt64 reads. A trailing partial record
                    // makes the indexing throw, and the exception is logged and rethrown.
                    for (int i = 5; i < validCardFileContent.Length; i += 5)
                    {
                        res.Add(Hdlc.BytesToInt64(new byte[] { validCardFileContent[i], validCardFileContent[i + 1], validCardFileContent[i + 2], validCardFileContent[i + 3], validCardFileContent[i + 4], 0, 0, 0 }).ToString());
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Error on ReadShineValidCards: " + ex.ToString());
                throw ex;
            }

        }
        /// <summary>
        /// Get module of devive
        /// </summary>
        /// <returns>1:sensor(not use)
        ///          2:rfid  (2000)
        ///          3:wifi
        ///          4:fp + sc with list (1510 and 1600)
        ///          5:fp + sc without list(3500,3000,3100 vip and 3510)
        /// </returns>
        public int GetSensorModuleType()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The module type is read as a numeric clock parameter. The return values are listed
            // in the summary above.
            return GetClockNumberParameter(HdlcParameters.MagenetModule);
        }
        /// <summary>
        /// set value for sensor module
        /// this part of code not use
        /// </summary>
        /// <param name="intValue"></param>
        /// <returns></returns>
        public bool SetSensorModuleType(int intValue)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The value is written as a four-byte numeric parameter.
            return SetClockNumberParameter(HdlcParameters.MagenetModule, intValue, 4);
        }
        /// <summary>
        /// for shine get new time from pc and write on device
        /// </summary>
        /// <param name="dailyPass"></param>
        /// <returns></returns>
        public bool ResetShShineCoreSerial(string dailyPass, bool bIsOldVersion = true)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // Old-version devices get the value as a four-byte Int32 and newer ones as an
            // eight-byte Int64. A non-numeric or out-of-range string makes Convert throw here, and
            // nothing catches it in this method.
            if (bIsOldVersion)
                return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt32(dailyPass), 4);


            return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt64(dailyPass), 8);

        }
        /// <summary>
        /// for shine ,consume old protocol
        /// (0) physical
        /// (1) no physical adapter
        /// (2) with physical adapter
        /// </summary>
        /// <param name="activeSyncParam">(0) physical
        ///                               (1) no physical adapter
        ///                               (2) with physical adapter
        /// </param>
        /// <returns></returns>
        public bool SetActiveSyncStatus(string activeSyncParam, bool bIsOldVersion = true)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }

            // Uses the same four-byte or eight-byte split as ResetShShineCoreSerial, decided by
            // bIsOldVersion.
            if (bIsOldVersion)
                return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt32(activeSyncParam), 4);


            return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt64(activeSyncParam), 8);
        }
        /// <summary>
        /// for old protocol
        /// (0) physical
        /// (1) no physical adapter
        /// (2) with physical adapter
        /// </summary>
        /// <returns></returns>
        public int GetActiveSyncStatus()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            return GetClockNumberParameter(HdlcParameters.ActiveSyncStatus);
        }
        /// <summary>
        /// Get adapter status
        /// </summary>
        /// <returns>true if adapter connected</returns>
        public bool IsElectricityAdapterConnected()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // The firmware version and model are fetched only once and kept in fields, so later
            // calls skip those device queries.
            if (String.IsNullOrEmpty(this._hdlcDevVer))
                this.HdlcGetFirmwareVersion();
            if (String.IsNullOrEmpty(this._hdlcDevModel))
                this.HdlcGetModel();
            if (_hdlcDevModel.ToUpper().Equals("ST_SHINE"))
            {
                var ver = this._hdlcDevVer.Split(new char[] { '.' });
                if (ver[0].ToUpper().Equals("VER 95") && ver[1].ToUpper().Equals("0") && ver[2].ToUpper().Equals("1"))
                {
                    if (ver[3].ToUpper().Equals("4") || ver[3].ToUpper().Equals("3") || ver[3].ToUpper().Equals("2"))
                    {
                        return true;
                    }
                }

            }

            // For every other model and firmware, the adapter state parameter is read with 0
            // passed as the second argument. A value of 0 means no adapter, and anything else
            // means connected.
            if (GetClockNumberParameter(HdlcParameters.ElectricityAdapterState, 0) == 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read Device Status
        /// if disable (admin)
        /// </summary>
        /// <returns>if disabled true</returns>
        public bool IsDeviceDisable()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // This command is sent without first checking the connection or clearing the input
            // buffer, unlike most commands in this class.
            var outBuffer = new byte[2];
            outBuffer[0] = 0x51;
            outBuffer[1] = 0x50;
            byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);
            if (result == null)
                throw new InvalidRecordException(string.Empty);
            // The reply must be exactly two bytes. A second byte of 0x01 means disabled, and any
            // other value means enabled.
            if (result.Length != 2)
                throw new InvalidRecordException(string.Empty);
            if (result[1] == 0x01)
                return true;
            return false;
        }
        /// <summary>
        /// enable or disable the device
        /// </summary>
        /// <param name="enable">enable= true,disable =false</param>
        /// <returns>if success then true</returns>
        public bool SetDeviceAbility(bool enable)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var outBuffer = new byte[2];
            // The second byte is 0x00 to enable the device and 0x01 to disable it.
            outBuffer[0] = 0xEE;
            if (enable)
                outBuffer[1] = 0x00;
            else
                outBuffer[1] = 0x01;

            byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);
            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (result.Length != 1)
                throw new InvalidRecordException(result.ToString());
            if (Hdlc.GetResultType(result) == HdlcResults.Success)
                return true;
            return false;

        }
        /// <summary>
        /// Get public message on device
        /// </summary>
        /// <returns></returns>
        public string GetPublicMessage()
        {
            if (IsHdlcProtocol())
            {
                return GetClockStringParameter(HdlcParameters.PublicMessage);
            }
            throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// set public message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool SetPublicMessage(string message)
        {
            if (IsHdlcProtocol())
            {
                // The terminator is appended before measuring, so the text itself can use at most
                // 99 encoded bytes.
                message = message + "\0";
                if (Hdlc.StringToBytes(message).Length > 100)
                    throw new InvalidDataException("Message length is too long");
                return SetClockStringParameter(HdlcParameters.PublicMessage, message);
            }
            throw new HardwareException(NotSupported);
        }
        /// <summary>
        /// Sends a per-user message in a fixed 106-byte frame: command byte, the first five bytes
        /// of the user id, then up to 100 message bytes. Unused bytes stay zero, so a message of
        /// exactly 100 bytes has no zero terminator inside the frame.
        /// </summary>
        public bool SetUserMessage(Int64 userId, string message)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var outBuffer = new byte[106];
            outBuffer[0] = 0x4B;
            Array.Copy(Hdlc.Int64ToBytes(userId), 0, outBuffer, 1, 5);
            var tmpArr = Hdlc.StringToBytes(message);
            if (tmpArr.Length > 100)
                throw new InvalidDataException("Message length is too long");
            Array.Copy(tmpArr, 0, outBuffer, 6, tmpArr.Length);
            byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);
            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (result.Length != 1)
                throw new InvalidRecordException(result.ToString());
            if (Hdlc.GetResultType(result) == HdlcResults.Success)
                return true;
            return false;
        }
        /// <summary>
        /// method to get files from device
        /// using this method in code to get file named ValidList.bin
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public byte[] GetFile(string directory, string fileName)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (!_connection.Connected)
                _connection.Connect();

            _connection.ClearInputBuffer(false);
            var dirLen = Hdlc.StringToBytes(directory);
            var fileLen = Hdlc.StringToBytes(fileName);
            var lenDir = dirLen.Length;
            var lenFile = fileLen.Length;
            // The request is the command byte, directory length, file name length, then directory
            // and file name bytes. Both lengths are cast to byte, so each name is limited to 255
            // encoded bytes.
            var output = new byte[3 + lenDir + lenFile];
            output[0] = 0x3A;
            output[1] = (byte)lenDir;
            output[2] = (byte)lenFile;
            Array.Copy(dirLen, 0, output, 3, dirLen.Length);
            Array.Copy(fileLen, 0, output, 3 + dirLen.Length, fileLen.Length);
            var result = _connection.SendCommandAndGetHdlcResult(output);

            // Reply packets carry a two-byte packet index in bytes 0 and 1, low byte first, the
            // payload length in byte 2, a checksum in byte 3, and the payload from byte 4.
            int lastRecievedIndex = -1;
            var content = new byte[0];
            while (true)
            {
                if (result == null || result.Length == 0)
                {
                    throw new Exception("Packet Error");
                }
                // A payload length of 0 ends the transfer. If the first reply already has length
                // 0, an empty array is returned.
                if (result[2] == 0x00)
                {
                    break; // exit from while loop die to no data
                }
                var lenght = result[2];
                var packetIndex = (result[1] << 8) + result[0];
                // Packets must arrive numbered 0, 1, 2 and so on. On any gap or repeat, the input
                // buffer is cleared and the whole read fails.
                if (packetIndex != (lastRecievedIndex + 1))
                {
                    _connection.ClearInputBuffer();
                    throw new Exception(string.Format("Packet Index Error packetIndex={0} lastRecievedIndex={1}", packetIndex.ToString(), lastRecievedIndex.ToString()));
                }
                lastRecievedIndex = packetIndex;
                var realData = new byte[lenght];
                Array.Copy(result, 4, realData, 0, lenght);
                // Each payload is checked against its checksum byte before it is appended.
                if (this.HasCheckSumError(realData, result[3]))
                {
                    throw new CheckSumError();
                }
                // The content grows by each payload. For example, packets of 240 and 100 bytes
                // followed by an empty packet give 340 bytes.
                Array.Resize(ref content, content.Length + lenght);
                Array.Copy(realData, 0, content, content.Length - lenght, lenght);
                // The next packet is read directly, with no request sent in between.
                result = _connection.GetHdlcPacket(out result).GetData();
            }
            return content;
        }
        /// <summary>
        /// check the sum of byte in packet (old method)
        /// </summary>
        /// <param name="packet">byte</param>
        /// <param name="checkSum">byte </param>
        /// <returns></returns>
        private bool HasCheckSumError(byte[] packet, byte checkSum)
        {
            // The checksum is the low eight bits of the byte sum. For example, payload bytes 0x80
            // and 0x90 sum to 0x110, so the expected checksum is 0x10.
            long sum = 0;
            for (int i = 0; i < packet.Length; i++)
            {
                sum += packet[i];
            }
            if ((sum & 0xFF) != checkSum)
                return true;
            return false;
        }
        /// <summary>
        /// Get log files from device
        /// </summary>
        /// <param name="dateTime">dateTime</param>
        /// <param name="fileName">out fileName</param>
        /// <returns>content of file</returns>
        public byte[] GetDeviceLogFiles(DateTime dateTime, out string fileName)
        {
            // Log files are named by Gregorian year and zero-padded month in the Logs directory.
            // For example, month 3 of year Y gives "Y-03.log".
            var month = dateTime.Month.ToString();
            if (month.Length == 1)
                month = "0" + month;
            fileName = dateTime.Year + "-" + month + ".log";
            return GetFile("Logs", fileName);
        }
        /// <summary>
        /// Get record files from device
        /// </summary>
        /// <param name="dateTime">dateTime</param>
        /// <param name="fileName">out fileName</param>
        /// <returns>content of file</returns>
        public byte[] GetDeviceRecordFiles(DateTime dateTime, out string fileName)
        {
            var month = dateTime.Month.ToString();
            var year = dateTime.Year;
            // Years above 1500 are converted to PersianCalendar year and month before naming the
            // file. Years of 1500 or below are used as given.
            if (year > 1500) // if device is persian
            {
                var perCal = new PersianCalendar();
                year = perCal.GetYear(dateTime);
                month = perCal.GetMonth(dateTime).ToString();
            }
            if (month.Length == 1)
                month = "0" + month;
            // The record file name is year, dash, two-digit month and ".txt", looked up in the
            // Records directory.
            fileName = year + "-" + month + ".txt";
            return GetFile("Records", fileName);
        }
        /// <summary>
        /// true in order to PCCheckMode
        /// </summary>
        public bool InPcCheckMode { set; get; }
        /// <summary>
        /// how many times wait for record
        /// </summary>
        public int PcCheckRecordWaitForRefresh { set; get; }
        /// <summary>
        /// Get record from device if PCCheked
        /// if clock not ready to send then null
        /// </summary>
        /// <returns>Record</returns>
        public Record GetPcCheckRecord()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // InPcCheckMode is also the loop condition below, so setting it to false from another
            // thread ends polling with null.
            if (!InPcCheckMode)
                throw new PcCheckModeException("Device is not in PC check mode");
            // PcCheckRecordWaitForRefresh sets how many empty reads are allowed before giving up.
            // For example, 3 returns null on the third empty read. A value of 0 or less never
            // counts down, so the loop waits until InPcCheckMode is cleared.
            var WaitForRefresh = PcCheckRecordWaitForRefresh;
            while (InPcCheckMode)
            {
                if (!_connection.Connected)
                    _connection.Connect();
                // A keep-alive goes out on every pass so the device stays in PC-check mode while
                // this method waits.
                KeepAlive();
                byte[] result;
                // The read uses 900 as its timeout. An empty read is followed by a 500 ms pause
                // before the next pass.
                var reader = _connection.GetHdlcPacketWithNewReadTimeout(out result, 900);
                if (result == null || result.Length == 0)
                {
                    if (WaitForRefresh > 0)
                    {
                        --WaitForRefresh;
                        if (WaitForRefresh == 0)
                            return null;
                    }
                    Thread.Sleep(500);
                    continue;
                }
                // The packet is adjusted for the device model before it is parsed into a Record.
                byte[] data = reader.GetData();
                data = SetRecivedPacketBasedOnDeviceModel(data);
                return ProccessRecordData(data);
            }
            return null;
        }

        /// <summary>
        /// Get template from device if PC checked 
        /// </summary>
        /// <returns>byte[]</returns>
        public byte[] GetPcCheckTemplate()
        {
            try
            {
                // The model is loaded once, and any error doing so is ignored. The cached model
                // may be used by SetRecivedPacketBasedOnDeviceModel below.
                if (String.IsNullOrEmpty(this._deviceModel))
                    this._deviceModel = this.GetModel();
            }
            catch (Exception)
            {

            }
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            byte[] result; HdlcPacket reader = null;
            // This loop leaves only when a packet with data arrives. It has no retry limit or mode
            // check, so it keeps sending keep-alives until the device answers.
            while (true)
            {
                if (!_connection.Connected)
                    _connection.Connect();
                KeepAlive();
                reader = _connection.GetHdlcPacketWithNewReadTimeout(out result, 5000);
                if (result == null || result.Length == 0 || reader == null)
                {
                    Thread.Sleep(500);
                    continue;
                }
                else break;
            }
            byte[] data = reader.GetData();
            data = SetRecivedPacketBasedOnDeviceModel(data);
            // Payloads shorter than 384 bytes are not treated as templates and give null.
            // Otherwise the last byte is dropped from the returned data.
            if (data == null || data.Length < 384)
                return null;
            Array.Resize(ref data, data.Length - 1);
            return data;
        }

        /// <summary>
        /// Send isauthorized
        /// reply to device :if employee can enter or not 
        /// success and failed is depended on device(lamp ...)
        /// </summary>
        /// <param name="pcCheckResopnse">PcCheckResopnse</param>
        /// <param name="notAuthorizedMessage">string--> must be  maksimom 140 char</param>
        /// <returns></returns>
        public bool SendPcCheckAnswer(PcCheckResopnse pcCheckResopnse, string notAuthorizedMessage = null)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            // A refusal message longer than 99 encoded bytes is rejected before anything is sent,
            // leaving room for the trailing zero byte.
            if (pcCheckResopnse == PcCheckResopnse.NotAuthorized && !string.IsNullOrEmpty(notAuthorizedMessage) && Hdlc.StringToBytes(notAuthorizedMessage).Length > 99)
                throw new Exception("Message Lenght is big");
            if (!_connection.Connected)
                _connection.Connect();

            _connection.ClearInputBuffer(false);
            // Without a message, the frame is six bytes: command, response code and zero bytes.
            // With a message it becomes command, response code, message bytes and a trailing zero,
            // so a 10-byte message gives a 13-byte frame.
            var outBuffer = new byte[6];
            if (pcCheckResopnse == PcCheckResopnse.NotAuthorized && !string.IsNullOrEmpty(notAuthorizedMessage))
            {
                byte[] messageAsByte = Hdlc.StringToBytes(notAuthorizedMessage);
                Array.Resize(ref outBuffer, messageAsByte.Length + 3);
                Array.Copy(messageAsByte, 0, outBuffer, 2, messageAsByte.Length);
            }
            outBuffer[0] = 0x3B;
            outBuffer[1] = Convert.ToByte(pcCheckResopnse);
            outBuffer[outBuffer.Length - 1] = 0x00;
            byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);
            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (result.Length != 1)
                throw new InvalidRecordException(result.ToString());
            if (Hdlc.GetResultType(result) == HdlcResults.Success)
                return true;
            return false;
        }
        /// <summary>
        /// is authorized by ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public bool SendPcCheckAnswerByID(UInt32 ID)
        {
            // The frame is the command byte, the four bytes of ID in BitConverter order, then a
            // zero byte.
            byte[] outBuffer = new byte[6];
            outBuffer[0] = 0x3C;
            var idBytes = BitConverter.GetBytes(ID);
            outBuffer[5] = 0x00;
            outBuffer[4] = idBytes[3];
            outBuffer[3] = idBytes[2];
            outBuffer[2] = idBytes[1];
            outBuffer[1] = idBytes[0];
            // The send happens before the connection check and buffer clearing below, so these
            // only affect later commands.
            var result = _connection.SendCommandAndGetHdlcResult(outBuffer);
            Thread.Sleep(100);
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (result.Length != 1)
                throw new InvalidRecordException(result.ToString());
            if (Hdlc.GetResultType(result) == HdlcResults.Success)
                return true;
            return false;
        }
        /// <summary>
        /// keep device in Pc check mode
        /// </summary>
        public void KeepAlive()
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (!_connection.Connected)
                _connection.Connect();
            // The keep-alive is sent with SendCommand and no reply is read, so a failed keep-alive
            // is not noticed here.
            _connection.ClearInputBuffer(false);
            var outBuffer = new byte[2];
            outBuffer[0] = 0x3b;
            outBuffer[1] = 0xee;
            _connection.SendCommand(outBuffer);
        }
        /// <summary>
        /// for shine toggle between pc check mode and sensor mode
        /// response on success successsenspcmode and successsensormode
        /// </summary>
        /// <param name="gotoPcmode">true--> goto pc mode ,false --> goto sensor mode</param>
        /// <returns></returns>
        public bool GoToConnectToSensorModeStShine(bool gotoPcmode)
        {
            if (!IsHdlcProtocol())
            {
                throw new HardwareException(NotSupported);
            }
            if (!_connection.Connected)
                _connection.Connect();
            _connection.ClearInputBuffer(false);
            var outBuffer = new byte[1];
            // Command 0xE2 switches to PC mode and 0xE3 switches to sensor mode.
            if (gotoPcmode)
                outBuffer[0] = 0xE2;
            else
                outBuffer[0] = 0xE3;
            byte[] result = _connection.SendCommandAndGetHdlcResult(outBuffer);

            if (result == null || result.Length == 0)
                throw new InvalidRecordException(string.Empty);
            if (result.Length != 1)
                throw new InvalidRecordException(result.ToString());
            HdlcResults hResult = Hdlc.GetResultType(result);
            // The pause runs whatever the result: 1000 ms after a switch to PC mode and 300 ms
            // after a switch to sensor mode.
            if (gotoPcmode)
                Thread.Sleep(1000);
            else
                Thread.Sleep(300);
            if (hResult == HdlcResults.Success)
                return true;
            return false;
        }
    }
}
