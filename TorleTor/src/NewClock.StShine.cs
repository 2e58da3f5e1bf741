/*
 * Adds HDLC commands to the clock: each method builds a byte frame that starts with a one-byte
 * opcode, sends it over the shared connection ce, and reads the reply. Before sending, a method
 * opens ce if it is not connected. The reply is either a single status byte or a fixed-layout
 * record. Each public method checks IsHdlcProtocol before doing anything. Template transfer uses
 * four 96-byte chunks, and the user list needs the packet count that
 * GetCountOfUsersAndTemplatesStShine returns. Most methods turn exceptions inside their try into
 * Error, false or null, while checks placed before the try throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace TorleTor
{
    public partial class NewClock : NewDevice
    {

        /// <summary>
        /// Builds one frame with opcode 100 that holds the section name, the person's fields and
        /// every fingerprint template, sends it, and maps the reply byte to a
        /// HdlcFullPersonItemResults value. The three checks before the try throw to the caller.
        /// Any failure inside the try returns Error, including an overflowing length conversion or
        /// a malformed reply.
        /// </summary>
        public HdlcFullPersonItemResults AddFullPersonItem(SectionRecord section, EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            if (employee.Templates.Count == 0)
                throw new Exception("No fingerprint exists.");

            // The limit counts characters, while the length prefix written below counts UTF-8
            // bytes, so 199 two-byte characters still fit the two-byte prefix.
            if (section.Name.Length > 199)
                throw new ArgumentException(String.Format("SectionRecord.Name must be less than {0}", 199));

            try
            {
                byte[] section_name = Encoding.UTF8.GetBytes(section.Name);
                // BitConverter writes multi-byte values in the machine's byte order, which is
                // little-endian on common hardware, and each bool flag below becomes one byte, 1
                // or 0.
                byte[] employee_id = BitConverter.GetBytes((employee.EmployeeId));
                byte[] first_name = Encoding.UTF8.GetBytes(employee.FirstName);
                byte[] last_name = Encoding.UTF8.GetBytes(employee.LastName);
                byte[] card_id = Encoding.UTF8.GetBytes(employee.CardId);
                byte[] get_io_image = BitConverter.GetBytes(employee.GetIoImage);
                byte[] manager = BitConverter.GetBytes(employee.Manager);
                byte[] is_io_allowed = BitConverter.GetBytes(employee.IsIoAllowed);
                // A null or empty password becomes zero bytes, so its one-byte length prefix below
                // is 0.
                byte[] manager_password = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
                byte[] isRelayAllowed = BitConverter.GetBytes(employee.IsRelayAllowed);              

                List<byte> list = new List<byte>();

                // Variable fields are length-prefixed: section, first name and last name use two
                // bytes, card id and password use one. Example: section "Main" gives 04 00
                // followed by its four bytes.
                list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(section_name.Length))); //Length = Section Name In Device Section Length
                list.AddRange(section_name);
                list.AddRange(employee_id);
                list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(first_name.Length)));//Length = FirstName In Device FirstName Length
                list.AddRange(first_name);
                list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(last_name.Length)));//Length = LastName In Device LastName Length
                list.AddRange(last_name);
                // Convert.ToByte throws OverflowException for a card id longer than 255 bytes, and
                // the catch then returns Error.
                list.Add((BitConverter.GetBytes(Convert.ToByte(card_id.Length)))[0]);//Length = CardId In Device CardId Length
                list.AddRange(card_id);
                list.AddRange(get_io_image);
                list.AddRange(manager);
                list.AddRange(is_io_allowed);
                list.Add((BitConverter.GetBytes(Convert.ToByte(manager_password.Length)))[0]);//Length = ManagerPass In Device ManagerPass Length
                list.AddRange(manager_password);
                list.AddRange(isRelayAllowed);

                // The personal image is sent only when it is present, requested and at most 65535
                // bytes; otherwise a zero length with no image bytes follows.
                if ((employee.PersonalImage != null) & (moveEmployeeImage) && (employee.PersonalImage.Length <= ushort.MaxValue))
                {
                    list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.PersonalImage.Length)));//Length = Register Image Length
                    list.AddRange(employee.PersonalImage);//Register Image
                }
                else
                {
                    list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));//Length = Register Image Length
                }

                // The template length comes from the first template's Template1 only and is
                // followed by the format byte 2. The loop then writes, for each template, the
                // finger index, the quality, both template streams with no length of their own,
                // and an optional image.
                list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(employee.Templates[0].Template1.Length)));//Length =FingerTemplateLength
                list.Add((BitConverter.GetBytes(Convert.ToByte(2))[0]));//FingerTemplateFormat

                foreach (TemplateRecord tr in employee.Templates)
                {
                    list.Add((BitConverter.GetBytes(Convert.ToByte(tr.FingerIndex)))[0]);//FingerIndex       
                    list.Add((BitConverter.GetBytes(Convert.ToByte(tr.Quality)))[0]);//Quality               
                    list.AddRange(tr.Template1);//Fp Template Length Byte Stream    
                    list.AddRange(tr.Template2);//Fp Template Length Byte Stream

                    // A missing image, a cleared move flag or an image over 65535 bytes each give
                    // a zero length and no image bytes.
                    if ((tr.TemplateImage == null) || (!moveFingerprintImage) || (tr.TemplateImage.Length > ushort.MaxValue))
                    {
                        list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0)));
                    }
                    else
                    {
                        list.AddRange(BitConverter.GetBytes(Convert.ToUInt16(tr.TemplateImage.Length)));//TemplateImageLength
                        list.AddRange(tr.TemplateImage);//Fp Template Image Length Byte Stream
                    }
                }

                // The opcode byte 100 goes in front of the collected payload, so data is one byte
                // longer than list.
                byte[] data = new byte[(list.Count + 1)];
                data[0] = 100;

                Array.Copy(list.ToArray(), 0, data, 1, list.Count);

                // The connection is opened on demand and left open afterwards; the input buffer is
                // cleared so the reply read next is not mixed with earlier bytes.
                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);

                (ce as NewSerialConnection2).MaxPacketSize = int.MaxValue;
                // The line above treats ce as a NewSerialConnection2; for any other connection the
                // cast gives null and the call returns Error. The extended send also receives both
                // move flags. A valid reply is exactly one status byte, and an empty or longer
                // reply throws into the catch.
                byte[] hdlcResult = ce.SendCommandAndGetHdlcResultExtended(data, false, moveEmployeeImage, moveFingerprintImage);

                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());

                return Hdlc.GetHdlcFullPersonItemResultType(hdlcResult);
            }
            catch (Exception ex)
            {
                return HdlcFullPersonItemResults.Error;
            }
        }

        /// <summary>
        /// Sends opcode 104 with one argument byte taken from 1 when bWait is true or from 2
        /// otherwise. Returns true only when the one-byte reply reads Success; any exception inside
        /// the try returns false.
        /// </summary>
        public bool WaitForPcControl(bool bWait)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            byte[] value = Hdlc.Int16ToBytes((bWait) ? (short)1 : (short)2);

            // The frame is five bytes, but only the first two are filled and the rest stay zero.
            byte[] data = new byte[5];



            try
            {
                data[0] = 104;
                // Only the first byte that Hdlc.Int16ToBytes returns is copied into the frame.
                Array.Copy(value, 0, data, 1, 1);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);


                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());

                // A 100 ms pause follows each well-formed reply before its status is evaluated.
                Thread.Sleep(100);
                return (HdlcResults)Hdlc.GetResultType(hdlcResult) == HdlcResults.Success;

            }
            catch (Exception ex)
            {
                return false;
            }

        }

        /// <summary>
        /// This method get sensor module type.
        /// </summary>
        /// <returns>Type of module fingerprint sensor.</returns>
        public int GetSensorModuleType()
        {
            // Reads the HdlcParameters.MagenetModule parameter, which SetSensorModuleType writes
            // with a width of 4.
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.MagenetModule);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// This method set sensor module type.
        /// </summary>
        /// <param name="intValue">Type of module fingerprint sensor.</param>
        /// <returns>True if successful else False.</returns>
        public bool SetSensorModuleType(int intValue)
        {
            if (IsHdlcProtocol())
                return SetClockNumberParameter(HdlcParameters.MagenetModule, intValue, 4);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Parses dailyPass as a number and writes it to HdlcParameters.ResetSerial, as a 4-byte
        /// Int32 when bIsOldVersion is true or as an 8-byte Int64 otherwise. A non-numeric or
        /// out-of-range string throws FormatException or OverflowException to the caller, since
        /// nothing here catches it.
        /// </summary>
        public bool ResetShShineCoreSerial(string dailyPass, bool bIsOldVersion = true)
        {

            if (IsHdlcProtocol())
            {
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt32(dailyPass), 4);
                else
                    return SetClockParameter(HdlcParameters.ResetSerial, Convert.ToInt64(dailyPass), 8);
            }
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// Follows the same pattern as ResetShShineCoreSerial for HdlcParameters.ActiveSyncStatus:
        /// a 4-byte Int32 in old-version mode, an 8-byte Int64 otherwise, with parse errors thrown
        /// to the caller.
        /// </summary>
        public bool SetActiveSyncStatus(string activeSyncParam, bool bIsOldVersion = true)
        {
            if (IsHdlcProtocol())
            {
                if (bIsOldVersion)
                    return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt32(activeSyncParam), 4);
                else
                    return SetClockParameter(HdlcParameters.ActiveSyncStatus, Convert.ToInt64(activeSyncParam), 8);
            }
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        /// This method get active sync mode.
        /// </summary>
        /// <returns>Active sync type.</returns>
        public int GetActiveSyncStatus()
        {
            // Reads back the parameter that SetActiveSyncStatus writes.
            if (IsHdlcProtocol())
                return GetClockNumberParameter(HdlcParameters.ActiveSyncStatus);
            else
                throw new HardwareException(NotSupported);
        }

        /// <summary>
        ///  This method provide switching device between fingerprint sensor module and pc.
        /// </summary>
        /// <param name="gotoPcmode">
        ///     True: Switch device from fingerprint sensor to pc, 
        ///     False: Switch device from pc to fingerprint sensor
        /// </param>
        /// <returns>True if switching device was successful else False.</returns>
        public bool GoToConnectToSensorModeStShine(bool gotoPcmode)
        {
               // This method has no try block, so connection errors and malformed replies reach
               // the caller as exceptions.
               if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            if (!(ce.Connected))
            {
                ce.Connect();
            }

            ce.ClearInputBuffer(false);

            byte[] data = new byte[1];

            // Opcode 0xE2 selects PC mode and 0xE3 selects the sensor; the frame carries no
            // argument byte.
            if (gotoPcmode)
                data[0] = 0xE2;//226
            else
                data[0] = 0xE3;//227

            byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
            if (hdlcResult == null || hdlcResult.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (hdlcResult.Length != 1)
                throw new InvalidRecordException(hdlcResult.ToString());

            // The 3-second wait runs after every well-formed reply, whether or not it reports
            // Success.
            Thread.Sleep(3000);

            if ((HdlcResults)Hdlc.GetResultType(hdlcResult) == HdlcResults.Success)
                return true;

            return false;
        }

        /// <summary>
        /// This method provide switching device between free scan mode and pc control mode. 
        /// </summary>
        /// <param name="gotoPcFpm">True: Switch device from free scan to pc mode, False: Switch device from pc mode to free scan mode.</param>
        /// <returns>True if switching device was successful else False.</returns>
        public bool WaitForPcControlStShine(bool gotoPcFpm, bool changeFreeScanMode, bool forceFreeScanOn)
        {
               // The frame is opcode 0x52 followed by 1 for PC mode or 0 for free scan mode, and
               // exceptions here are not caught.
               if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            byte[] data = new byte[2];

            data[0] = 0x52;//82
            if (gotoPcFpm)
                data[1] = 0x01;
            else
            {
                data[1] = 0x00;
            }

            if (!(ce.Connected))
            {
                ce.Connect();
            }

            ce.ClearInputBuffer(false);
            byte[] packet;
            // This overload returns the reply payload in packet together with the packet object.
            // Only packet is checked; packet2 is used only to build the error message when the
            // payload is not exactly one byte.
            HdlcPacket packet2 = ce.SendCommandAndGetHdlcResult(data, out packet, true, 1, 5, 100);

            if (packet == null || packet.Length == 0)
                throw new InvalidRecordException(string.Empty);

            if (packet.Length != 1)
                throw new InvalidRecordException(packet2.ToString());

           
            // A 2-second pause follows each well-formed reply before the status is returned.
            Thread.Sleep(2000);

            HdlcResults hdlcRes = Hdlc.GetResultType(packet);

            return hdlcRes == HdlcResults.Success;
        }
       

        /// <summary>
        /// Writes a fixed, already framed byte sequence with SendData instead of the command and
        /// response path. It reads no reply and returns after a one-second pause, so nothing
        /// reports whether the device acted on the frame.
        /// </summary>
        public void WaitForPcControlStShineWithoutOpenSession()
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            byte[] bytes = new byte[] { 0x7E, 0x01, 0x01, 0x00, 0x02, 0x00, 0x52, 0x00, 0x36, 0xC9, 0x7E };

            if (!ce.Connected)
                ce.Connect();

            ce.ClearInputBuffer(false);
            ce.SendData(bytes, false);

            Thread.Sleep(1000);

        }

        /// <summary>
        /// Sends only the person record that CreatePersonCommandStShine builds, in a single frame.
        /// A one-byte reply is mapped to HdlcFullPersonItemResults, and every failure inside the
        /// try returns Error.
        /// </summary>
        public HdlcFullPersonItemResults AddFullPersonItemStShine(SectionRecord section, EmployeeRecord employee, bool moveEmployeeImage, bool moveFingerprintImage)
        {
 if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);
            try
            {
                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);

                (ce as NewSerialConnection2).MaxPacketSize = int.MaxValue;


                byte[] data = CreatePersonCommandStShine(employee);

                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());

                return Hdlc.GetHdlcFullPersonItemResultType(hdlcResult);
            }
            catch (Exception ex)
            {
                return HdlcFullPersonItemResults.Error;
            }
        }

        /// <summary>
        /// Builds the fixed-size 0x43 person frame: a 5-byte id, a 10-byte ASCII card id, 40-byte
        /// and 60-byte UTF-8 names, the byte 2, four zero card-number bytes, one zero byte, four
        /// flag bytes and a 7-byte password. With the opcode the frame is always 133 bytes, and its
        /// first 125 payload bytes follow the layout that GetUserInfoStShine parses.
        /// </summary>
        private byte[] CreatePersonCommandStShine(EmployeeRecord employee)
        {
         
            byte[] employee_id = BitConverter.GetBytes((employee.EmployeeId));
            // The id bytes from BitConverter are cut or zero-padded to exactly 5 bytes; for an
            // 8-byte value on little-endian hardware this keeps the low five bytes.
            employee_id = SetStShinePacket(employee_id, 5);
            // Encoding.ASCII replaces any non-ASCII character with '?'.
            byte[] card_id = Encoding.ASCII.GetBytes(employee.CardId);
            card_id = SetStShinePacket(card_id, 10);
            byte[] first_name = Encoding.UTF8.GetBytes(employee.FirstName);
            // Names are cut by byte count, not by character count.
            first_name = SetStShinePacket(first_name, 40);
            byte[] last_name = Encoding.UTF8.GetBytes(employee.LastName);
            last_name = SetStShinePacket(last_name, 60);
            byte[] Card_Number = new byte[4];
            byte[] get_io_image = BitConverter.GetBytes(employee.GetIoImage);
            byte[] manager = BitConverter.GetBytes(employee.Manager);
            byte[] is_io_allowed = BitConverter.GetBytes(employee.IsIoAllowed);
            byte[] is_relay_allowed = BitConverter.GetBytes(employee.IsRelayAllowed);          
            byte[] manager_password = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(employee.ManagerPassword) ? string.Empty : employee.ManagerPassword);
            manager_password = SetStShinePacket(manager_password, 5);
            // The password is fitted to 5 bytes and then grown to 7, so its last two bytes are
            // always zero.
            Array.Resize(ref manager_password, 7);
            


            List<byte> list = new List<byte>();

            list.AddRange(employee_id);
            list.AddRange(card_id);
            list.AddRange(first_name);
            list.AddRange(last_name);
            // The byte 2, the four zero card-number bytes and the zero after them fill the six
            // positions between the last name and the flags; GetUserInfoStShine reads past the
            // same six bytes.
            list.Add(2);
            list.AddRange(Card_Number);
            list.Add(0);//CardNumberDefault
            list.AddRange(get_io_image);
            list.AddRange(manager);
            list.AddRange(is_io_allowed);
            list.AddRange(is_relay_allowed);
            list.AddRange(manager_password);


            byte[] data = new byte[(list.Count + 1)];
            data[0] = 0x43;//67

            Array.Copy(list.ToArray(), 0, data, 1, list.Count);

            return data;
        }

        /// <summary>
        /// Returns an array of exactly packetSize bytes: longer input is truncated, and shorter
        /// input is copied and followed by zeros. Example: 3 bytes into size 5 give those 3 bytes
        /// then 00 00, and 12 bytes into size 10 keep the first 10.
        /// </summary>
        private byte[] SetStShinePacket(byte[] sourcePacket, int packetSize)
        {
            byte[] packet = new byte[packetSize];
            if (sourcePacket.Length > packetSize)
            {
                Array.Copy(sourcePacket, 0, packet, 0, packetSize);
            }
            else if (sourcePacket.Length < packetSize)
            {
                Array.Copy(sourcePacket, 0, packet, 0, sourcePacket.Length);
                for (int i = sourcePacket.Length; i < packetSize; i++)
                {
                    packet[i] = 0;
                }
            }
            else
            {
                // When the lengths already match, the source array itself is returned, not a copy.
                packet = sourcePacket;
            }

            return packet;
        }

        /// <summary>
        /// Requests one user by a 5-byte id with opcode 0x41 and fills employeeRecord from a
        /// 125-byte reply. A one-byte reply is a status: the method returns whether it is Success
        /// and leaves employeeRecord as the blank record created below. Any other failure sets
        /// employeeRecord to null and returns false.
        /// </summary>
        public bool GetUserInfoStShine(long employeeId, out EmployeeRecord employeeRecord)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            employeeRecord = new EmployeeRecord();
            byte[] employee_id = Hdlc.Int64ToBytes(employeeId);

            byte[] data = new byte[6];

            try
            {
                data[0] = 0x41;//65
                // Only the first five bytes that Hdlc.Int64ToBytes produces are sent.
                Array.Copy(employee_id, 0, data, 1, 5);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);
                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);
                if (hdlcResult.Length == 1)//Hatali durumlar icin Status donuyor
                {
                    HdlcResults hdlcRes = Hdlc.GetResultType(hdlcResult);
                    return hdlcRes == HdlcResults.Success;
                }
                else if (hdlcResult.Length != 125)
                    throw new InvalidRecordException(hdlcResult.ToString());

                // Reply layout: id at 0 to 4, card id at 5 to 14, first name at 15 to 54, last
                // name at 55 to 114, six unread bytes at 115 to 120, then one flag byte each at
                // 121 to 124.
                employeeRecord.EmployeeId = Hdlc.BytesToInt64(hdlcResult, 0, 5);
                try
                {
                    byte[] temp_card_id = new byte[10];//10 is Default;

                    Array.Copy(hdlcResult, 5, temp_card_id, 0, 10);
                    // IndexOf finds the first zero byte. For "1234" followed by zeros it returns
                    // 4, which gives 6 and a 4-character string. With no zero byte it returns -1,
                    // which gives 11; that is reset to 0 so all ten bytes are read.
                    int Count_ZeroFromRight = 10 - Array.IndexOf(temp_card_id, (byte)0x00);
                    if (Count_ZeroFromRight > 10)
                        Count_ZeroFromRight = 0;

                    employeeRecord.CardId = Encoding.ASCII.GetString(temp_card_id, 0, 10 - Count_ZeroFromRight);//10 is Default;
                    // An empty card id, as when the first byte is zero, becomes "0".
                    if (employeeRecord.CardId == null || (string.Compare(employeeRecord.CardId, string.Empty) == 0))
                        employeeRecord.CardId = "0";

                    // Converting through Int64 drops leading zeros, so "00123" becomes "123";
                    // non-numeric text throws, and the inner catch sets "0".
                    long result = Convert.ToInt64(employeeRecord.CardId);
                    employeeRecord.CardId = result.ToString();
                }
                catch (Exception ex)
                {
                    employeeRecord.CardId = "0";
                }

                // Each name field is decoded in full and then cut at the first NUL character,
                // which the zero padding from CreatePersonCommandStShine supplies.
                employeeRecord.FirstName = Encoding.UTF8.GetString(hdlcResult, 15, 40);
                int iIndex = employeeRecord.FirstName.IndexOf('\0');
                if (iIndex >= 0)
                    employeeRecord.FirstName = employeeRecord.FirstName.Substring(0, iIndex);

                employeeRecord.LastName = Encoding.UTF8.GetString(hdlcResult, 55, 60);
                iIndex = employeeRecord.LastName.IndexOf('\0');
                if (iIndex >= 0)
                    employeeRecord.LastName = employeeRecord.LastName.Substring(0, iIndex);


                // SectionId is not in the reply and is always set to 0; any non-zero flag byte
                // reads as true.
                employeeRecord.SectionId = 0;
                employeeRecord.GetIoImage = hdlcResult[121] == 0 ? false : true;
                employeeRecord.Manager = hdlcResult[122] == 0 ? false : true;
                employeeRecord.IsIoAllowed = hdlcResult[123] == 0 ? false : true;
                employeeRecord.IsRelayAllowed = hdlcResult[124] == 0 ? false : true;

                return true;
            }
            catch (Exception ex)
            {
                employeeRecord = null;
                return false;
            }
        }

        /// <summary>
        /// Sends the same 0x43 frame as AddFullPersonItemStShine but returns the raw HdlcResults.
        /// The frame is built before connecting, so a null name or card id makes Encoding.GetBytes
        /// throw before any I/O, and the method returns Error.
        /// </summary>
        public HdlcResults AddUpdateUserStShine(EmployeeRecord emRecord)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            try
            {
                byte[] data = CreatePersonCommandStShine(emRecord);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);

                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());

                return Hdlc.GetResultType(hdlcResult);
            }
            catch (Exception ex)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Sends opcode 0xE4 without waiting for a reply and without clearing the input buffer,
        /// then polls for the answer packet up to 40 times, sleeping one second after each failed
        /// read. A 5-byte payload is read as 2 bytes of template count, 2 of user count and 1 of
        /// packet count. Any other payload ends the loop at once with Error. The packetCount
        /// returned here is the input GetUserListAndUserTemplateCountStShine expects.
        /// </summary>
        public HdlcResults GetCountOfUsersAndTemplatesStShine(out int usersCount, out int templatesCount, out int packetCount)
        {
            usersCount = 0;
            templatesCount = 0;
            packetCount = 0;
            try
            {
                if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                byte[] data = new byte[1];

                data[0] = 0xE4;//228

                ce.SendCommand(data);

                // With no usable reply the loop waits at least 40 seconds before the final Error.
                for (int i = 0; i < 40; i++)
                {
                    try
                    {
                        byte[] buffer;
                        HdlcPacket packet2 = ce.GetHdlcPacket(out buffer);
                        if (buffer == null || buffer.Length == 0)
                            throw new InvalidRecordException(string.Empty);
                        var array = packet2.GetData();
                        if (array.Length == 5)
                        {
                            templatesCount = (Hdlc.BytesToInt32(array, 0, 2));
                            usersCount = (Hdlc.BytesToInt32(array, 2, 2));
                            packetCount = (Hdlc.BytesToInt32(array, 4, 1));
                            return HdlcResults.Success;
                        }
                        return HdlcResults.Error;
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                return HdlcResults.Error;
            }
            return HdlcResults.Error;
        }

        /// <summary>
        /// Fetches packetCount pages with opcode 0xE5 plus the page index byte, and adds each
        /// reply's 5-byte entries (a 4-byte user id and a 1-byte fingerprint count) to userIdList.
        /// A reply whose length is not a multiple of 5 is skipped, and a packetCount of 0 returns
        /// true with an empty list. A duplicate user id makes Dictionary.Add throw, so the method
        /// returns false with the entries gathered so far still in userIdList.
        /// </summary>
        public bool GetUserListAndUserTemplateCountStShine(out Dictionary<long, int> userIdList, int packetCount)
        {
            userIdList = new Dictionary<long, int>();
            try
            {
                if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                for (int i = 0; i < packetCount; i++)
                {
                    byte[] data = new byte[2];

                    data[0] = 0xE5;//229
                    // Only the first byte that Hdlc.Int32ToBytes(i) returns is sent as the page
                    // index.
                    data[1] = Hdlc.Int32ToBytes(i)[0];

                    byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                    if (hdlcResult == null || hdlcResult.Length == 0)
                        throw new InvalidRecordException(string.Empty);

                    if ((hdlcResult.Length % 5) == 0)
                    {
                        for (int j = 0; j <= hdlcResult.Length - 5; j += 5)
                        {
                            byte[] outputData = new byte[5];
                            Array.Copy(hdlcResult, j, outputData, 0, 5);
                            long userId = Hdlc.BytesToInt64(outputData, 0, 4);
                            int fpCount = Hdlc.BytesToInt32(outputData, 4, 1);
                            userIdList.Add(userId, fpCount);
                        }
                    }
                }

                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a 384-byte template in four 96-byte chunks. Each request is opcode 0xE6, the
        /// 4-byte user id, the finger index byte and, in byte 6, the chunk index 0 to 3. A chunk
        /// whose reply is not exactly 96 bytes, like any other error, returns null instead of a
        /// partial template.
        /// </summary>
        public byte[] GetTemplateStShine(long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                byte[] template = new byte[384];

                byte[] userIdBytes = Hdlc.Int64ToBytes(userId);

                byte[] data = new byte[7];

                data[0] = 0xE6;//230
                Array.Copy(userIdBytes, 0, data, 1, 4);
                data[5] = Hdlc.Int32ToBytes(fingerIndex)[0];

                int j = 0;
                for (int i = 0; i < 4; i++)
                {
                    data[6] = Hdlc.Int32ToBytes(i)[0];
                    byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                    if (hdlcResult == null || hdlcResult.Length != 96)
                        throw new InvalidRecordException(string.Empty);
                    // j advances by 96 for each chunk, giving offsets 0, 96, 192 and 288.
                    Array.Copy(hdlcResult, 0, template, j, 96);
                    j += 96;
                }

                return template;

            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Uploads a template in the same four 96-byte chunks; each 103-byte frame is opcode 0xE7,
        /// the 4-byte id, the finger index, the chunk index and 96 template bytes. Every chunk must
        /// be answered with a one-byte Success. The first other answer stops the upload with Error,
        /// after the earlier chunks have already been sent. template must hold at least 384 bytes,
        /// or Array.Copy throws and Error is returned.
        /// </summary>
        public HdlcResults EnrollUserByTemplateStShine(byte[] template, long userId, int fingerIndex)
        {
            try
            {
                if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                byte[] userIdBytes = Hdlc.Int64ToBytes(userId);
                HdlcResults hdlcRes = HdlcResults.Error;
                byte[] data = new byte[103];

                data[0] = 0xE7;//231
                Array.Copy(userIdBytes, 0, data, 1, 4);
                // fingerIndex is placed in byte 5 of the frame.
                data[5] = Hdlc.Int32ToBytes(fingerIndex)[0];

                int j = 0;
                for (int i = 0; i < 4; i++)
                {
                    data[6] = Hdlc.Int32ToBytes(i)[0];

                    // Chunk i is template bytes 96*i to 96*i+95, copied into frame offsets 7 to
                    // 102; the same data array is reused for every chunk.
                    Array.Copy(template, j, data, 7, 96);
                    byte[] bytes = ce.SendCommandAndGetHdlcResult(data);

                    if (bytes == null || bytes.Length != 1)
                        throw new InvalidRecordException(string.Empty);

                    hdlcRes = Hdlc.GetResultType(bytes);

                    if ((HdlcResults)hdlcRes != HdlcResults.Success)
                        throw new InvalidRecordException(string.Empty);
                    j += 96;

                }
                return hdlcRes;
            }
            catch (Exception ex)
            {
                return HdlcResults.Error;
            }
        }

        /// <summary>
        /// Deletes by opcode 0x44 with the same 5-byte id width as the 0x43 and 0x41 frames. The
        /// protocol check throws to the caller, while failures inside the try return false.
        /// </summary>
        public bool DeleteUserStShine(long employeeId)
        {
            if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

            byte[] employee_id = Hdlc.Int64ToBytes(employeeId);

            byte[] data = new byte[6];

            try
            {
                data[0] = 0x44;//68
                Array.Copy(employee_id, 0, data, 1, 5);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                ce.ClearInputBuffer(false);

                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);
                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());

                return (HdlcResults)Hdlc.GetResultType(hdlcResult) == HdlcResults.Success;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends opcode 0xE8 with a 4-byte id, the same id width as the 0xE5 to 0xE7 commands.
        /// Every error, including a non-HDLC protocol, ends in false because the check is inside
        /// the try.
        /// </summary>
        public bool DeleteUserAndTemplatesStShine(long userId)
        {
            try
            {
                if (!IsHdlcProtocol()) throw new HardwareException(NotSupported);

                if (!(ce.Connected))
                {
                    ce.Connect();
                }

                byte[] data = new byte[5];
                byte[] userIdBytes = Hdlc.Int64ToBytes(userId);
                data[0] = 0xE8;//232
                Array.Copy(userIdBytes, 0, data, 1, 4);

                byte[] hdlcResult = ce.SendCommandAndGetHdlcResult(data);

                if (hdlcResult == null || hdlcResult.Length == 0)
                    throw new InvalidRecordException(string.Empty);

                if (hdlcResult.Length != 1)
                    throw new InvalidRecordException(hdlcResult.ToString());


                if ((HdlcResults)Hdlc.GetResultType(hdlcResult) == HdlcResults.Success)
                    return true;

            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Overlays two bytes on one UInt16: LowByte shares offset 0 with Int16Value, and HighByte
        /// sits at offset 1. On little-endian hardware LowByte holds the value's low 8 bits.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        internal struct ByteArray
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public Byte LowByte;
            [System.Runtime.InteropServices.FieldOffset(1)]
            public Byte HighByte;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public UInt16 Int16Value;

            /// <summary>
            /// Int16Value is assigned last and covers both byte fields, so after construction
            /// LowByte and HighByte hold the bytes of int16Value, not the highByte and lowByte
            /// arguments. Example on little-endian hardware: (1, 2, 0x1234) leaves LowByte at 0x34
            /// and HighByte at 0x12.
            /// </summary>
            public ByteArray(byte highByte, byte lowByte, ushort int16Value)
            {
                HighByte = highByte;
                LowByte = lowByte;
                Int16Value = int16Value;
            }
        }

        /// <summary>
        /// Handler signatures for enrollment progress and enrollment completion; each receives the
        /// sender and its event data object.
        /// </summary>
        public delegate void EnrollFingerprintChangedProgressEventHandler(object sender, EnrollFingerprintEventArgs e);
        public delegate void EnrollFingerprintCompletedEventHandler(object sender, EnrollFingerprintEventArgs e);
        public delegate void VerifyFingerprintCompletedEventHandler(object sender, VerifyFingerprintEventArgs e);
        public delegate void IdentifyFingerprintCompletedEventHandler(object sender, IdentifyFingerprintEventArgs e);

        public enum UpdateType
        {
            STVision,
            SensorFirmware
        }
    }
}
