/*
 * Drives one device model over the inherited connection by building byte commands, sending them
 * through Connection and parsing the replies by fixed offsets. Connect runs the base connection,
 * then GetModel, which on its first run picks EliteType and the Sensor object. Password login
 * follows. GetBioType, IsFaceFuge and the enroll methods read that model state, so they give
 * model-specific answers only after GetModel has run. The user map table (slot index to 5-byte
 * user id) is read or written in one frame or in pages, and each transfer replaces the cached
 * _mapTable. Other methods read and write single HDLC parameters, enroll or delete templates, and
 * send an AES-encrypted camera record.
 */
using Briraria;
using TorleTor.Assiciate;
using TorleTor.Core;
using TorleTor.Core.Security;
using TorleTor.Enum;
using TorleTor.Exceptions;
using TorleTor.Suprema;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    public class StEliteClock : Clock
    {
        #region Fields
        /// <summary>
        /// Becomes true after the first GetModel call. Later calls then leave EliteType and Sensor
        /// as they are and only refresh _modle.
        /// </summary>
        private bool firstGetModle = false;
        /// <summary>
        /// Cache of the last user map table read from or written to the device. The list index is
        /// the device slot and the value is the user id in that slot.
        /// </summary>
        private List<long> _mapTable;
        /// <summary>
        /// Model string cached by GetModel. It stays empty until that runs, and IsFaceFuge uses the
        /// empty value as its cue to fetch the model.
        /// </summary>
        private string _modle = "";
        #endregion

        #region Properties
        public long NoneUser
        {
            get
            {
                // Equals 0xFFFFFFFFFF, the largest value that fits in the five bytes used for user
                // ids on the wire. GetUserListAsSensorUser treats slots holding this value or more
                // as empty.
                return 1099511627775;
            }
        }

        public string Password { get; set; }
        public StEliteType EliteType { get; set; }

        /// <summary>
        /// Fetches the model lazily and compares both sides in lower case, so "st_elitef" also
        /// matches. Any exception, including a failed device read, is reported as false rather than
        /// thrown.
        /// </summary>
        public bool IsFaceFuge
        {
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(_modle))
                        GetModel();
                    return (_modle.ToLower() == "ST_EliteF".ToLower());
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The setter only replaces the local cache and sends nothing to the device. Use
        /// SetUserMapTable or SetUserMapTableEx to change the device.
        /// </summary>
        public List<long> MapTable
        {
            get
            {
                return _mapTable;
            }

            set
            {
                _mapTable = value;
            }
        }
        #endregion

        #region Ctrs

        public StEliteClock()
        {
        }

        /// <summary>
        /// Fixes the protocol to HDLC with source and destination address 1 and no encryption.
        /// Sensor stays unset until GetModel chooses one.
        /// </summary>
        public StEliteClock(Connection connection, string password)
        {
            SetConnection(connection);
            SetProtocol(ProtocolType.Hdlc, 1, 1, EncryptionMode.None);
            Password = password;
            Logger.Log(TraceEventType.Verbose, "Create clock instance with this properties in Clock class constructor: " + Environment.NewLine);
        }

        public StEliteClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, string password)
        {
            SetConnection(connection);
            SetProtocol(protocol, sourceAddress, destAddress, encryptionMode);
            Password = password;
        }

        /// <summary>
        /// The sensor class is picked from sensorProtocolType, and any other value leaves Sensor
        /// untouched. On its first run GetModel replaces whatever sensor was set here.
        /// </summary>
        public StEliteClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType, string password)
        {
            SetConnection(connection);
            SetProtocol(protocol, trtNumber);
            Password = password;
            if (sensorProtocolType == ProtocolType.Suprema)
            {
                this.Sensor = new SensorSuprema(connection, sensorProtocolType);
            }
            if (sensorProtocolType == ProtocolType.Zk)
            {
                this.Sensor = new ZkSensor(connection, sensorProtocolType);
            }
            if (sensorProtocolType == ProtocolType.SilkId)
            {
                this.Sensor = new SensorSilkId(connection, sensorProtocolType);
            }
            if (sensorProtocolType == ProtocolType.Fuge)
            {
                this.Sensor = new FugeSensor(connection, sensorProtocolType);
            }
            Logger.Log(TraceEventType.Verbose, "Create clock by sensor instance with this properties in Clock class constructor: " + Environment.NewLine + "sensorProtocolType: " + sensorProtocolType);
        }
        #endregion

        #region Functions

        /// <summary>
        /// AES with a 128-bit key and block in ECB mode with no padding. The input length must be a
        /// multiple of 16, or TransformFinalBlock throws and the method returns null. The key comes
        /// from a fixed ASCII string, which must be exactly 16 characters long.
        /// </summary>
        public byte[] EncryptByteArray(byte[] plainByte)
        {
            try
            {
                RijndaelManaged cipher = new RijndaelManaged();

                cipher.KeySize = 128;
                cipher.BlockSize = 128;

                cipher.Mode = CipherMode.ECB;
                cipher.Padding = PaddingMode.None;

                // 16 bytes key.
                cipher.Key = Encoding.ASCII.GetBytes("YOUR_16_BYTE_KEY");

                // ECB does not use an IV, so neither the generated IV nor the zero IV below
                // affects the output.
                cipher.GenerateIV();

                // Must be set after key was generated.
                cipher.IV = new byte[16];

                return cipher.CreateEncryptor().TransformFinalBlock(plainByte, 0, plainByte.Length);
            }
            catch (Exception ex)
            {
            }
            // Null signals any failure, such as a wrong input length.
            return null;
        }

        /// <summary>
        /// True when the first byte of the LanSupport parameter is anything other than 1. A failed
        /// or empty read gives false. The flash-dumping accessors depend on this check.
        /// </summary>
        public bool SupportLan()
        {
            try
            {
                return ReadHdlcParameter(HdlcParameters.LanSupport)[0] != 1;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Both 255 and 1 count as enabled, although the setter only ever writes 1 or 0. An
        /// exception or an empty reply gives false.
        /// </summary>
        public bool FaceENABLE()
        {
            try
            {
                byte[] b = ReadHdlcParameter(HdlcParameters.FaceENABLE);
                return b[0] == 255 || b[0] == 1; //0 => disable //1 => enable 
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes 1 for true and 0 for false. A write exception is reported as false.
        /// </summary>
        public bool SetFaceENABLE(bool value)
        {
            try
            {
                return WriteHdlcParameter(HdlcParameters.FaceENABLE, new byte[] { (byte)(value ? 1 : 0) });
            }
            catch { return false; }
        }

        /// <summary>
        /// Same decoding as FaceENABLE: 255 or 1 means enabled, and a failed read gives false.
        /// </summary>
        public bool FingerENABLE()
        {
            try
            {
                byte[] b = ReadHdlcParameter(HdlcParameters.FingerENABLE);
                return b[0] == 255 || b[0] == 1; //0 => disable //1 => enable 
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes 1 or 0. Exceptions are reported as false.
        /// </summary>
        public bool SetFingerENABLE(bool value)
        {
            try
            {
                return WriteHdlcParameter(HdlcParameters.FingerENABLE, new byte[] { (byte)(value ? 1 : 0) });
            }
            catch { return false; }
        }

        /// <summary>
        /// Same decoding as FaceENABLE, applied to the RFID parameter.
        /// </summary>
        public bool RfidENABLE()
        {
            try
            {
                byte[] b = ReadHdlcParameter(HdlcParameters.RfidENABLE);
                return b[0] == 255 || b[0] == 1; //0 => disable //1 => enable 
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes 1 or 0. Exceptions are reported as false.
        /// </summary>
        public bool SetRfidENABLE(bool value)
        {
            try
            {
                return WriteHdlcParameter(HdlcParameters.RfidENABLE, new byte[] { (byte)(value ? 1 : 0) });
            }
            catch { return false; }
        }

        /// <summary>
        /// True for any byte other than 1. SetDnsENABLE(true) writes 2, so a write followed by a
        /// read returns the same value.
        /// </summary>
        public bool DnsENABLE()
        {
            try
            {
                return ReadHdlcParameter(HdlcParameters.DnsENABLE)[0] != 1; //1 => enable ,2 => Disable 
            }
            catch { }
            return false;
        }
        /// <summary>
        /// true writes 2 and false writes 1, matching the read test in DnsENABLE.
        /// </summary>
        public bool SetDnsENABLE(bool value)
        {
            try
            {
                return WriteHdlcParameter(HdlcParameters.DnsENABLE, new byte[] { (byte)(value ? 2 : 1) });//1 => enable ,2 => Disable 
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike the flag setters, this has no try block, so device errors reach the caller. Null
        /// or empty input and encodings longer than 20 bytes throw InvalidDataException before
        /// anything is sent.
        /// </summary>
        public bool SetDnsServerAddres(string dnsAddress)
        {
            if (string.IsNullOrEmpty(dnsAddress))
                throw new InvalidDataException("Length of DNS is zero");

            byte[] addressBytes = Hdlc.StringToBytes(dnsAddress);
            if (addressBytes.Length > 20)
                throw new InvalidDataException("Max Length of DNS is 20 characters");

            return WriteHdlcParameter(HdlcParameters.DnsServerAdress, addressBytes);
        }

        /// <summary>
        /// Drops the last byte of the reply before decoding it with the system default encoding. An
        /// empty reply makes Array.Resize throw, and that happens outside the try.
        /// </summary>
        public string GetDnsServerAddres()
        {
            byte[] b = ReadHdlcParameter(HdlcParameters.DnsServerAdress);
            Array.Resize(ref b, b.Length - 1);
            string value = "";
            try
            {
                value = Encoding.Default.GetString(b);
            }
            catch { }
            return value;
        }

        /// <summary>
        /// Mirror of EncryptByteArray with the same key and mode. The reply length must be a
        /// multiple of 16, otherwise the result is null.
        /// </summary>
        public byte[] DecrypByteArray(byte[] encryptedByte)
        {
            try
            {
                RijndaelManaged cipher = new RijndaelManaged();

                cipher.KeySize = 128;
                cipher.BlockSize = 128;

                cipher.Mode = CipherMode.ECB;
                cipher.Padding = PaddingMode.None;

                // 16 bytes key.
                cipher.Key = Encoding.ASCII.GetBytes("YOUR_16_BYTE_KEY");

                cipher.GenerateIV();

                // Must be set after key was generated.
                cipher.IV = new byte[16];

                return cipher.CreateDecryptor().TransformFinalBlock(encryptedByte, 0, encryptedByte.Length);
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// Sums every byte except byte 0 and keeps the low 8 bits. Example: {0x60, 0x10, 0xF5}
        /// gives 0x105 &amp; 0xFF = 0x05.
        /// </summary>
        public byte CalcCrc(byte[] cmd)
        {
            int add = 0;
            for (int i = 1; i < cmd.Length; i++)
            {
                add += cmd[i];
            }

            return (byte)(add & 0xFF);
        }
        /// <summary>
        /// Sums bytes 1 through the second-to-last and compares the low 8 bits with the final byte.
        /// Example: {0x60, 0x10, 0xF5, 0x05} passes, because 0x10 + 0xF5 = 0x105 and 0x105 &amp;
        /// 0xFF = 0x05. A one-byte array compares 0 with its only byte, and an empty array throws.
        /// </summary>
        public bool CrcCheck(byte[] cmd)
        {
            if (cmd == null)
                return false;
            int add = 0;
            for (int i = 1; i < cmd.Length - 1; i++)
            {
                add += cmd[i];
            }

            return (byte)(add & 0xFF) == cmd[cmd.Length - 1];
        }

        /// <summary>
        /// Delegates to GetUserMapTable, which may switch to the paged reader depending on the
        /// firmware version.
        /// </summary>
        public override List<long> GetUserList()
        {
            return GetUserMapTable();
        }

        /// <summary>
        /// Values match byte 1 of the decrypted reply. Any other byte value is cast straight to an
        /// undefined member.
        /// </summary>
        public enum SetCameraResult
        {
            Succes = 0x00,
            Fail = 0x01,

            NotValidStatus = 0x02,
            DateTimeNotValid = 0x03
        }
        /// <summary>
        /// Builds one 16-byte block so that the unpadded cipher accepts it. Byte 0 is 1 for a valid
        /// user and 0 when notValidUser is set. Byte 1 is 0x17. Bytes 2-6 hold the low five bytes
        /// of userId, bytes 7-8 the low two bytes of the year, then month, day, hour, minute and
        /// second, then two zero bytes.
        /// </summary>
        public SetCameraResult SetCameraRecord(ulong userId, DateTime dateTime, bool notValidUser = false)
        {
            byte[] userIdB = BitConverter.GetBytes(userId);
            byte[] cmd = new byte[16] { (notValidUser ? (byte)0 : (byte)0x01), (byte)0x17, userIdB[0], userIdB[1], userIdB[2], userIdB[3], userIdB[4],
                BitConverter.GetBytes(dateTime.Year)[0],BitConverter.GetBytes(dateTime.Year)[1],
                (byte)dateTime.Month , (byte)dateTime.Day , (byte)dateTime.Hour , (byte)dateTime.Minute, (byte)dateTime.Second, 0x00, 0x00 };
            // The ciphertext gets a 0x60 prefix and goes through SendCommandAndGetHdlcResult,
            // which returns the reply frame.
            byte[] encripted = EncryptByteArray(cmd);
            byte[] hdlcCmd = new byte[encripted.Length + 1];
            hdlcCmd[0] = 0x60;
            Array.Copy(encripted, 0, hdlcCmd, 1, encripted.Length);
            byte[] result = _connection.SendCommandAndGetHdlcResult(hdlcCmd);
            // No reply gives Fail. If decryption fails the method also ends at Fail.
            if (result == null)
                return SetCameraResult.Fail;
            else
            {
                result = DecrypByteArray(result);
                if (result != null)
                {
                    // Success needs bytes 0 and 1 to be zero. Otherwise byte 1 is cast to the
                    // enum, so a reply of {1, 3} maps to DateTimeNotValid.
                    if (result[0] == 0 && result[1] == 0)
                        return SetCameraResult.Succes;
                    else return (SetCameraResult)result[1];
                }
            }
            return SetCameraResult.Fail;
        }
        
        /// <summary>
        /// Each slot index becomes the single sub-id. Slot 0 is always skipped, as are ids of 0 and
        /// ids at or above NoneUser. Example: the map [7, 42, 0, 1099511627775, 9] yields users 42
        /// (slot 1) and 9 (slot 4). GetBioType runs per kept slot and may trigger one GetModel call
        /// through IsFaceFuge.
        /// </summary>
        public List<ElitSensorUser> GetUserListAsSensorUser(bool isExtend=true)
        {
            List<long> userMaps = isExtend? GetUserMapTableEx() : GetUserMapTable();
            List<ElitSensorUser> users = new List<ElitSensorUser>();
            for (int i = 0; i < userMaps.Count; i++)
            {
                if (i > 0 && userMaps[i] > 0 && userMaps[i] < NoneUser)
                    users.Add(new ElitSensorUser()
                    {
                        UserId = userMaps[i],
                        SubIds = new List<int> { i },
                        IsFace = GetBioType(i) == TemplateBioTypes.Face
                    });
            }
            return users;
        }

        /// <summary>
        /// Every slot counts as face on the ST_EliteF model. On H1 slots up to 1000 are face, and
        /// on H2 slots up to 2000. Example: on H1, slot 1000 is face and slot 1001 is finger. Other
        /// models are always finger.
        /// </summary>
        public TemplateBioTypes GetBioType(int i)
        {
            if (IsFaceFuge) return TemplateBioTypes.Face;
            else if (EliteType == StEliteType.ST_EliteH1 && i <= 1000)
                return TemplateBioTypes.Face;
            else if (EliteType == StEliteType.ST_EliteH2 && i <= 2000)
                return TemplateBioTypes.Face;
            else return TemplateBioTypes.Finger;
        }

        /// <summary>
        /// Frame layout: 0x39, then the count as its low two bytes, then five bytes per id.
        /// Example: two users give 1 + 2 + 10 = 13 bytes. Counts above 65535 lose their high bits.
        /// The reply is read but not inspected, so true means only that send and read did not
        /// throw. The cache is replaced on success.
        /// </summary>
        public bool SetUserMapTable(List<long> userList)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    ms.WriteByte(0x39);
                    byte[] byteLenUserList = BitConverter.GetBytes((int)userList.Count);
                    ms.Write(byteLenUserList, 0, 2);

                    for (int i = 0; i < userList.Count; i++)
                    {
                        byte[] userId = BitConverter.GetBytes((ulong)userList[i]);
                        ms.Write(userId, 0, 5);
                    }
                    byte[] sendCmd = ms.ToArray();

                    this.Connection.SendCommand(sendCmd);

                    byte[] lastResult;
                    this.Connection.GetResult(out lastResult);

                    _mapTable = userList;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "SetUserMapTable Error: " + Environment.NewLine + ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Header layout: 0x37, the start offset (bytes 1-2), the count field (bytes 3-4 and again
        /// 5-6), eight zero bytes (7-14), then five bytes per id from byte 15. Bytes 5-6 are
        /// overwritten afterwards with a checksum of all eight bytes of each id.
        /// </summary>
        private bool SetUserMapTablePart(List<long> userList,ushort packetIndex, ushort packetCount)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    ms.WriteByte(0x37);

                    byte[] byteLenUserList = BitConverter.GetBytes(packetIndex);
                    ms.Write(byteLenUserList, 0, 2);

                    byteLenUserList = BitConverter.GetBytes(packetCount);
                    // Checksum example: ids 1 and 2 give 1 + 2 = 3, which is written to bytes 5-6
                    // as 03 00.
                    uint checkSum = 0;
                    ms.Write(byteLenUserList, 0, 2);
                    ms.Write(byteLenUserList, 0, 2);
                    ms.Write(new byte[8], 0, 8);

                    for (int i = 0; i < userList.Count; i++)
                    {
                        byte[] userId = BitConverter.GetBytes((ulong)userList[i]);
                        foreach (byte item in userId)
                            checkSum += item;
                        ms.Write(userId, 0, 5);
                    }

                    // Seeking back overwrites only bytes 5-6. ToArray still returns the whole
                    // buffer, whatever the position.
                    ms.Seek(5, SeekOrigin.Begin);
                    // On a uint, the shift left then right clears the top two bits. The ushort
                    // cast then keeps the low 16 bits.
                    byteLenUserList = BitConverter.GetBytes((ushort)((checkSum << 2)  >> 2 ));
                    ms.Write(byteLenUserList, 0, 2);

                    byte[] sendCmd = ms.ToArray();

                    this.Connection.SendCommand(sendCmd);

                    byte[] lastResult;
                    string lastCommand=this.Connection.GetResult(out lastResult);
                    // An empty reply gets one more read after 500 ms. The second result is not
                    // checked.
                    if (string.IsNullOrEmpty(lastCommand) || lastResult == null)
                    {
                        System.Threading.Thread.Sleep(500);
                        this.Connection.GetResult(out lastResult);
                    }
                    // The cache is set to this chunk only, so after a paged send _mapTable holds
                    // the last chunk.
                    _mapTable = userList;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "SetUserMapTable Error: " + Environment.NewLine + ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the list in chunks of packetCount, each tagged with its start offset. packetCount
        /// must be positive, because i never advances when it is 0. Example: 250 users with
        /// packetCount 100 send offset 0 (count 100), offset 100 (count 100) and offset 200 with 50
        /// ids and count field 250. An empty list sends nothing and returns true.
        /// </summary>
        public bool SetUserMapTableEx(List<long> userList,ushort packetCount)
        {
            for (int i = 0; i < userList.Count; i += packetCount)
            {
                bool res=false;
                if (userList.Count - i < packetCount)
                    res = SetUserMapTablePart(userList.GetRange(i, userList.Count - i), (ushort)i, (ushort)userList.Count);
                else
                    res = SetUserMapTablePart(userList.GetRange(i, packetCount), (ushort)i, (ushort)packetCount);
                // Each chunk is sent once more after a failure, and a second failure throws.
                // SetUserMapTablePart returns false only when it throws internally.
                if(!res)
                {
                    if (userList.Count - i < packetCount)
                        res = SetUserMapTablePart(userList.GetRange(i, userList.Count - i), (ushort)i, (ushort)userList.Count);
                    else
                        res = SetUserMapTablePart(userList.GetRange(i, packetCount), (ushort)i, (ushort)packetCount);
                    if(!res)
                    throw new Exception("send packet error: "+i+" , count:"+packetCount);
                }
            }
            return true;
        }

        /// <summary>
        /// Order matters: base connect, then model detection (so EliteType and Sensor are set),
        /// then login. Model errors are swallowed. A rejected password throws DeviceLoginExeption,
        /// while any other login error is ignored. An empty Password skips login.
        /// </summary>
        public override void Connect()
        {
            base.Connect();
            try
            {
                if (Connected && !firstGetModle)
                    GetModel();
            }
            catch
            { }
            try
            {
                if (!string.IsNullOrEmpty(Password) && !StzLogin(Password))
                    throw new DeviceLoginExeption("Device needed login  ...");
            }
            catch (DeviceLoginExeption) { throw; }
            catch { }
        }

        /// <summary>
        /// On the first call the model string picks EliteType and the Sensor class, matched
        /// case-insensitively. An unknown model sets only the flag. _modle is refreshed on every
        /// call.
        /// </summary>
        public override string GetModel()
        {
            string modle = base.GetModel();
            if (!firstGetModle)
            {
                if (modle.ToLower() == "ST_EliteM".ToLower())
                {
                    EliteType = StEliteType.ST_EliteM;
                    this.Sensor = new SensorSilkId(_connection, ProtocolType.SilkId);
                }
                else if (modle.ToLower() == "ST_EliteS".ToLower())
                {
                    EliteType = StEliteType.ST_EliteS;
                    this.Sensor = new FugeSensor(_connection, ProtocolType.Fuge);
                }
                else if (modle.ToLower() == "ST_EliteF".ToLower())
                {
                    EliteType = StEliteType.ST_EliteF;
                    this.Sensor = new FugeSensor(_connection, ProtocolType.FugeF);
                }
                else if (modle.ToLower() == "ST_EliteH1".ToLower())
                {
                    EliteType = StEliteType.ST_EliteH1;
                    this.Sensor = new FugeSensor(_connection, ProtocolType.FugeF);
                }
                else if (modle.ToLower() == "ST_EliteH2".ToLower())
                {
                    EliteType = StEliteType.ST_EliteH2;
                    this.Sensor = new FugeSensor(_connection, ProtocolType.FugeF);
                }
                firstGetModle = true;
            }
            _modle = modle;
            return modle;
        }

        /// <summary>
        /// Firmware strings are reduced to digits to choose the reader. Example: "Ver 9.80.12"
        /// becomes "98012", which is above 98011, so the paged GetUserMapTableEx is used. A version
        /// that does not parse as an int throws FormatException.
        /// </summary>
        public List<Int64> GetUserMapTable()
        {
            string version = GetFirmwareVersion();
            if (!string.IsNullOrEmpty(version) && int.Parse(version.Replace("Ver ", "").Replace(".", "")) > 98011)
                return GetUserMapTableEx();
            // Legacy path: one 0x38 request, a 1 s wait and a single read. The whole table must
            // arrive in that read.
            byte[] cmd = new byte[] { 0x38 };

            this.Connection.SendCommand(cmd);
            Thread.Sleep(1000);
            byte[] result;
            this.Connection.GetResult(out result);


            List<Int64> userMap = new List<Int64>();

            // Ids start at offset 3, five bytes each, so the bytes after the 3-byte header must
            // come in whole groups of five. A null or empty reply returns null and leaves the
            // cache untouched.
            if (result != null && result.Length > 0)
            {
                int len = BitConverter.ToInt32(new byte[] { 0x00, result[0], result[1], result[2] }, 0);

                for (int i = 4 - 1; i < result.Length; i += 5)
                {
                    byte[] idByteArray = new byte[] {
                        result[i],
                        result[i+1],
                        result[i+2],
                        result[i+3],
                        result[i+4],
                        0x00,
                        0x00,
                        0x00};
                    // A 5-byte value has at most 13 decimal digits (max 1099511627775), so padding
                    // to 15 and taking the last 15 leaves it unchanged. Example: 2A 00 00 00 00
                    // gives 42, then "000000000000042", then 42.
                    long id = long.Parse(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Substring(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Length - 15, 15));
                    userMap.Add(id);
                }
            }
            else
                return null;

            _mapTable = userMap;
            return userMap;

        }

        /// <summary>
        /// Paged read with command 0x36: start index in bytes 1-2 and count (at most 100) in byte
        /// 3. Reply byte 0 must be 0. Bytes 1-2 hold the total part count, 3-4 the index and 5-6
        /// the packet size, and ids follow from byte 15. The buffer is sized from the first reply's
        /// total.
        /// </summary>
        public List<Int64> GetUserMapTableEx2()
        {
            byte partSize = 100;

            byte[] userBytes;
            byte[] bts;
            byte[] cmd = new byte[] { 0x36, 0, 0, partSize, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            Connection.SendCommand(cmd);
            Thread.Sleep(100);

            if (string.IsNullOrEmpty(Connection.GetResult(out bts, 16)) || bts == null)
            {
                System.Threading.Thread.Sleep(500);
                Connection.GetResult(out bts, 16);
            }


            int len = 0;
            int bi = 0;

            // A missing first reply or a nonzero status byte returns null before any buffer is
            // allocated.
            if (bts == null || bts[0] != 0x00) return null;

            ushort partsCount = BitConverter.ToUInt16(bts, 1);
            userBytes = new byte[partsCount * 5];
            ushort partIndex = BitConverter.ToUInt16(bts, 3);
            ushort packetSize = BitConverter.ToUInt16(bts, 5);
            // len counts consecutive failed re-requests. Five in a row end the loop, and whatever
            // has been gathered is decoded.
            while (len < 5)
            {
                if (bts == null || bts.Length == 0 || bts[0] != 0x00)
                {
                    Connection.ClearInputBuffer();
                    Connection.SendCommand(cmd);
                    bts = null;
                    if (string.IsNullOrEmpty(Connection.GetResult(out bts, 512)))
                    {
                        System.Threading.Thread.Sleep(500);
                        Connection.GetResult(out bts, 512);
                    }
                    if (bts == null || bts.Length == 0 || bts[0] != 0x00)
                    {
                        len++;
                        continue;
                    }
                }
                len = 0;
                // Progress comes from each reply's header, not from local counting.
                partsCount = BitConverter.ToUInt16(bts, 1);
                partIndex = BitConverter.ToUInt16(bts, 3);
                packetSize = BitConverter.ToUInt16(bts, 5);
       
                try
                {
                    // Copy failures, such as a reply shorter than 15 bytes or data past the buffer
                    // end, are ignored, but bi still advances by the reply length minus 15.
                    Array.Copy(bts, 15, userBytes, bi, bts.Length - 15);
                }
                catch { }
                bi += bts.Length - 15;
                // Moves to the next page. Example with 250 parts: index 0 becomes 100, then 200
                // (the next request asks for 50), then 250, which is at the total and ends the
                // loop.
                if (partsCount - partIndex >= partSize) partIndex += partSize;
                else partIndex += ((ushort)(partsCount - partIndex));
                if (partIndex >= partsCount) break;
                byte bb = partsCount - partIndex >= partSize ? partSize : BitConverter.GetBytes((ushort)(partsCount - partIndex))[0];
                cmd = new byte[] { 0x36, BitConverter.GetBytes(partIndex)[0], BitConverter.GetBytes(partIndex)[1], bb, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
                Connection.SendCommand(cmd);
                bts = null;
                Thread.Sleep(100);

                if (string.IsNullOrEmpty(Connection.GetResult(out bts, 512)))
                {
                    System.Threading.Thread.Sleep(500);
                    Connection.GetResult(out bts, 512);
                }
            }


            List<Int64> userMap = new List<Int64>();

            if (userBytes != null && userBytes.Length > 0)
            {

                for (int i = 0; i < userBytes.Length; i += 5)
                {
                    byte[] idByteArray = new byte[] {
                        userBytes[i],
                        userBytes[i+1],
                        userBytes[i+2],
                        userBytes[i+3],
                        userBytes[i+4],
                        0x00,
                        0x00,
                        0x00};
                    long id = long.Parse(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Substring(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Length - 15, 15));
                    userMap.Add(id);
                }
            }
            else
                return null;

            _mapTable = userMap;
            return userMap;


        }


        /// <summary>
        /// Fills up to len bytes from Connection. If data is short, it runs up to 10 rounds, each
        /// with up to three more reads after 100, 500 and 500 ms waits, and pumps Windows messages
        /// before the third read. The worst case is about 11 s. The array is trimmed to the bytes
        /// received, and that count is returned.
        /// </summary>
        private int Reader(Connection con,out byte[] bytes, int len)
        {
            byte[] dest = new byte[len];
            int rl=this.Connection.Read(dest, 0, len);
            for (int i = 10; rl < len && i>0; i--)
            {
                Thread.Sleep(100);
                rl += this.Connection.Read(dest, rl, len-rl);
                if (rl < len)
                {
                    Thread.Sleep(500);
                    rl += this.Connection.Read(dest, rl, len - rl);
                    if(rl<len)
                    {
                        Application.DoEvents();
                        Thread.Sleep(500);
                        rl += this.Connection.Read(dest, rl, len - rl);
                    }
                }
            }
            if(rl<len)
                Array.Resize(ref dest, rl);
            bytes = dest;
            return rl;
        }

        /// <summary>
        /// Same 0x36 paging as GetUserMapTableEx2, but it reads raw frames of up to 524 bytes
        /// through Reader. Header fields are taken from the still-escaped buffer at offsets 7, 9
        /// and 11. After HdlcPacket.HdlcToBytes, ids start at offset 20, and the last two bytes of
        /// the frame are excluded.
        /// </summary>
        public List<Int64> GetUserMapTableEx()
        {
            byte[] bts;
            byte[] temp = new byte[32];
            byte partSize = 100;

            int findedByteLen = 524;
            byte[] cmd = new byte[] { 0x36, 0, 0, partSize, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            Connection.SendCommand(cmd);
            Thread.Sleep(100);
            temp = new byte[findedByteLen];

            int readedAllDataLen = Reader(Connection, out temp, findedByteLen);
            // An empty first read is retried once after 500 ms. If that read still has fewer than
            // 13 bytes, parsing the header throws.
            if (readedAllDataLen == 0)
            {
                System.Threading.Thread.Sleep(500);
                readedAllDataLen = Reader(Connection, out temp, findedByteLen);
            }
            int len = 0;
            int bi = 0;
            ushort partsCount = BitConverter.ToUInt16(temp, 7);
            bts = new byte[partsCount * 5];
            ushort partIndex = BitConverter.ToUInt16(temp, 9);
            ushort packetSize = BitConverter.ToUInt16(temp,11);
            while (len < 5)
            {
                // len is reset on every pass, so the loop ends only through the break once the
                // position reaches the reported total.
                len = 0;
                partsCount = BitConverter.ToUInt16(temp, 7);
                partIndex = BitConverter.ToUInt16(temp, 9);
                packetSize = BitConverter.ToUInt16(temp, 11);

                try
                {
                    temp = HdlcPacket.HdlcToBytes(temp, 0, temp.Length);
                    // Copy errors are swallowed, and bi still moves by the frame length minus 22.
                    Array.Copy(temp,20,bts,bi,temp.Length-22);
                }
                catch { }
                bi += temp.Length-22;
                if (partsCount - partIndex >= partSize) partIndex += partSize;
                else partIndex += ((ushort)(partsCount - partIndex));
                if (partIndex >= partsCount) break;
                byte bb = partsCount - partIndex >= partSize? partSize: BitConverter.GetBytes((ushort)(partsCount - partIndex))[0];
                cmd = new byte[] { 0x36, BitConverter.GetBytes(partIndex)[0], BitConverter.GetBytes(partIndex)[1], bb, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
                Connection.SendCommand(cmd);
                temp = null;
                temp = new byte[1024];
                readedAllDataLen = Reader(Connection, out temp,findedByteLen);
                // Trimming to the bytes actually read keeps the length-minus-22 arithmetic tied to
                // the real frame size.
                Array.Resize(ref temp, readedAllDataLen);
            }


            List<Int64> userMap = new List<Int64>();
            // Forces the buffer to exactly five bytes per reported part before decoding.
            Array.Resize(ref bts, partsCount*5);
            if (bts != null && bts.Length > 0)
            {

                for (int i = 0; i < bts.Length; i += 5)
                {
                    byte[] idByteArray = new byte[] {
                        bts[i],
                        bts[i+1],
                        bts[i+2],
                        bts[i+3],
                        bts[i+4],
                        0x00,
                        0x00,
                        0x00};
                    long id = long.Parse(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Substring(BitConverter.ToUInt64(idByteArray, 0).ToString().PadLeft(15, '0').Length - 15, 15));
                    userMap.Add(id);
                }
            }
            else
                return null;

            _mapTable = userMap;
            return userMap;
        }

        public byte[] GetParamG()
        {
            return ReadHdlcParameter(HdlcParameters.G);
        }

        /// <summary>
        /// The push flag is stored in the MacAddress parameter slot as 1 or 0. GetPushDataEnable
        /// reads the same slot.
        /// </summary>
        public bool SetPushDataEnable(bool enable)
        {
            return WriteHdlcParameter(HdlcParameters.MacAddress, new byte[] { (enable ? (byte)0x01 : (byte)0x00) });
        }
        public KeyValuePair<string, short> GetPushDataServer()
        {
            byte[] b = ReadHdlcParameter(HdlcParameters.Server);
            short port = BitConverter.ToInt16(b, b.Length - 2);
            Array.Resize(ref b, b.Length - 2);
            string ip =ConvertHdlcNumberToIp(b);
            if (DnsENABLE())
                return new KeyValuePair<string, short>(GetDnsServerAddres(),port);
            else return new KeyValuePair<string, short>(ip,port);
        }
        /// <summary>
        /// Converts each of the first four bytes separately and ignores any extra bytes. A null or
        /// short array, or a conversion error, becomes an ArgumentException.
        /// </summary>
        private static string ConvertHdlcNumberToIp(byte[] number)
        {
            if (number == null)
            {
                throw new ArgumentException("number can not be empty");
            }
            if (number.Length < 4)
            {
                throw new ArgumentException("Invalid IP format");
            }
            try
            {
                return string.Format("{0}.{1}.{2}.{3}",
                    Hdlc.BytesToInt32(new byte[] { number[0] }),
                    Hdlc.BytesToInt32(new byte[] { number[1] }),
                    Hdlc.BytesToInt32(new byte[] { number[2] }),
                    Hdlc.BytesToInt32(new byte[] { number[3] })
                    );
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }
        /// <summary>
        /// True only when the first byte of the reply is 1.
        /// </summary>
        public bool GetPushDataEnable()
        {
            byte[] data = ReadHdlcParameter(HdlcParameters.MacAddress);
            return data != null & data[0] == 1;
        }

        /// <summary>
        /// The first character decides the mode: a digit means IP, anything else means DNS name.
        /// The DNS flag is written first. In DNS mode a fixed IP and the port are written to the
        /// Server parameter, then the name is written, and only that last write's result is
        /// returned. An empty address returns false without writing.
        /// </summary>
        public bool SetPushDataServer(string address, int port)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            int res;
            bool isDns = !int.TryParse(address[0].ToString(), out res);
            SetDnsENABLE(isDns);
            if (!isDns)
            {
                byte[] number = ConvertIpToHdlcNumber(address, port);
                return WriteHdlcParameter(HdlcParameters.Server, number);
            }
            byte[] number2 = ConvertIpToHdlcNumber("192.168.10.10", port);
            WriteHdlcParameter(HdlcParameters.Server, number2);
            return SetDnsServerAddres(address);
        }

        /// <summary>
        /// Needs at least four dot-separated parts and ignores any extras. Each part keeps only
        /// byte 0 of Hdlc.Int32ToBytes. The port keeps its low 16 bits through the short cast.
        /// Example: 40000 is 0x9C40 and is written as 40 9C.
        /// </summary>
        private static byte[] ConvertIpToHdlcNumber(string ipAddress, int port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                throw new ArgumentException("IP Address can not be empty");
            }
            string[] numberStr = ipAddress.Split('.');
            if (numberStr.Length < 4)
            {
                throw new ArgumentException("Invalid IP format");
            }
            try
            {
                return new byte[]{
                Hdlc.Int32ToBytes(int.Parse(numberStr[0]))[0],
                Hdlc.Int32ToBytes(int.Parse(numberStr[1]))[0],
                Hdlc.Int32ToBytes(int.Parse(numberStr[2]))[0],
                Hdlc.Int32ToBytes(int.Parse(numberStr[3]))[0],
                BitConverter.GetBytes((short)port)[0],BitConverter.GetBytes((short)port)[1]
            };
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Invalid IP format", ex);
            }
        }

        /// <summary>
        /// The command is 16 bytes: 0x56, a 5-byte user id, then the index copied over bytes 6-9.
        /// Byte 13 selects 2 for face or 1 for finger only on H1 and H2, and 0 on other models. The
        /// reply is polled up to five times at 250 ms, reusing personCodeByte as the buffer.
        /// </summary>
        public SensorRecord EnrollFingerprintByScan(long personCode, int index = 0, bool isFace = false)
        {
            byte[] personCodeByte = BitConverter.GetBytes((ulong)personCode);
            byte[] cmd = new byte[]{
            0x56,                   //Function code
            personCodeByte[0],      //User ID 1
            personCodeByte[1],      //User ID 2
            personCodeByte[2],      //User ID 3
            personCodeByte[3],      //User ID 4
            personCodeByte[4],      //User ID 5
            0x00,                   //Finger ID 1 => index
            0x00,                   //Finger ID 2
            0x00,                   //Finger ID 3
            0x00,                   //Finger ID 4
            0x00,                   //Number of Sensor
            0x00,                   //0x01=>Stop on first success
            0x00,                   //Lan
            (byte)((this.EliteType == StEliteType.ST_EliteH1 || this.EliteType == StEliteType.ST_EliteH2) ? ((isFace) ? 0x02 : 0x01) : 0x00),     //Fpmode, 0 => default, 1 => finger, 2 => face
            0x00,
            0x00
            };
            Array.Copy(BitConverter.GetBytes(index), 0, cmd, 6, 4);
            this.Connection.SendCommand(cmd);
            Thread.Sleep(150);


            for (int i = 0; i < 5; i++)
            {
                if (!string.IsNullOrEmpty(this.Connection.GetResult(out personCodeByte)))
                    break; // First Acknowledge
                Thread.Sleep(250);
            }

            if (personCodeByte != null)
            {
                // On success the slot comes from bytes 7-10. Byte 11 equal to 1 adds 1000 on H1 or
                // 2000 on H2. Example: H1 slot 5 with byte 11 set gives 1005.
                if (personCodeByte[0] == 0x00 && personCodeByte[1] == 0x00)
                {

                    int id = BitConverter.ToInt32(personCodeByte, 7);
                    id = BitConverter.ToInt32(personCodeByte, 7);
                    if (this.EliteType == StEliteType.ST_EliteH1 && personCodeByte[11] == 1)
                        id += 1000;
                    if (this.EliteType == StEliteType.ST_EliteH2 && personCodeByte[11] == 1)
                        id += 2000;
                    return new SensorRecord { ID = id, RawData = BitConverter.ToString(personCodeByte), ScanState = ScanState.Success, Quality = 88, Command = 0x56 };
                }
            }
            else
                personCodeByte = new byte[] { 0x00, 0x03 };
            return new SensorRecord
            {
                ID = personCodeByte.Length >= 11 ? BitConverter.ToInt32(personCodeByte, 7) : 0,
                RawData = BitConverter.ToString(personCodeByte),
                ScanState = personCodeByte[1] == 0x03 ? ScanState.DuplicateImage : ScanState.Error
            };
        }

        /// <summary>
        /// Finger mode at index 0. Success means only that the scan reply reported success.
        /// </summary>
        public override bool EnrollByScanStShine(long userId)
        {
            SensorRecord record = EnrollFingerprintByScan(userId);
            return record != null && record.ScanState == ScanState.Success;
        }

        public bool EnrollByScanStShine(long userId,bool isFace=false)
        {
            SensorRecord record = EnrollFingerprintByScan(userId, 0, isFace);
            return record != null && record.ScanState == ScanState.Success;
        }

        /// <summary>
        /// Same 0x56 code as the scan command, but byte 10 is 1 and bytes 11-12 carry the low 16
        /// bits of the template length. The template starts at byte 16. The reply read of 13 bytes
        /// is retried once immediately. fingerIndex is a value parameter here, so the adjusted
        /// index stays inside the method.
        /// </summary>
        public override HdlcResults EnrollUserByTemplateStShine(byte[] template, long userId, int fingerIndex)
        {
            byte[] cmd = new byte[template.Length + 16];
            cmd[0] = 0x56;
            Array.Copy(BitConverter.GetBytes(userId), 0, cmd, 1, 5);
            Array.Copy(BitConverter.GetBytes(fingerIndex), 0, cmd, 6, 4);
            cmd[10] = 1;
            Array.Copy(BitConverter.GetBytes(template.Length), 0, cmd, 11, 2);
            Array.Copy(template, 0, cmd, 16, template.Length);
            this.Connection.SendCommand(cmd);
            byte[] result;
            if (string.IsNullOrEmpty(this.Connection.GetResult(out result, 13)))
            {
                this.Connection.GetResult(out result, 13);
            }
            Thread.Sleep(500);
            if (result != null && result[0] == 0x00 && result[1] == 0x00)
            {
                fingerIndex = BitConverter.ToInt32(result, 7);
                if (this.EliteType == StEliteType.ST_EliteH1 && result[11] == 1)
                    fingerIndex += 1000;
                if (this.EliteType == StEliteType.ST_EliteH2 && result[11] == 1)
                    fingerIndex += 2000;
                return HdlcResults.Success;
            }
            return HdlcResults.NoData;
        }

        /// <summary>
        /// Same layout as EnrollUserByTemplateStShine, plus the face/finger mode byte at 13 for H1
        /// and H2. The retry comes after a 500 ms pause. On success the device-assigned slot, with
        /// the H1 or H2 offset, is passed back through the ref parameter.
        /// </summary>
        public HdlcResults EnrollUserByTemplateElite(byte[] template, long userId, ref int fingerIndex, bool isFace = false)
        {
            byte[] cmd = new byte[template.Length + 16];
            cmd[0] = 0x56;
            Array.Copy(BitConverter.GetBytes(userId), 0, cmd, 1, 5);
            Array.Copy(BitConverter.GetBytes(fingerIndex), 0, cmd, 6, 4);
            cmd[10] = 1;
            Array.Copy(BitConverter.GetBytes(template.Length), 0, cmd, 11, 2);
            cmd[13] = (byte)((this.EliteType == StEliteType.ST_EliteH1 || this.EliteType == StEliteType.ST_EliteH2) ? ((isFace) ? 0x02 : 0x01) : 0x00);
            Array.Copy(template, 0, cmd, 16, template.Length);
            this.Connection.SendCommand(cmd);
            byte[] result;
            if (string.IsNullOrEmpty(this.Connection.GetResult(out result, 13)))
            {
                Thread.Sleep(500);
                this.Connection.GetResult(out result, 13);
            }
            if (result != null && result[0] == 0x00 && result[1] == 0x00)
            {
                fingerIndex = BitConverter.ToInt32(result, 7);
                if (this.EliteType == StEliteType.ST_EliteH1 && result[11] == 1)
                    fingerIndex += 1000;
                if (this.EliteType == StEliteType.ST_EliteH2 && result[11] == 1)
                    fingerIndex += 2000;
                return HdlcResults.Success;
            }
            return HdlcResults.NoData;
        }

        /// <summary>
        /// Copying four index bytes to offset 1 overwrites bytes 1-4, so the 0x02 in byte 4 is
        /// always replaced. userId is not sent. Reads arrive in 32-byte pieces.
        /// </summary>
        public byte[] GetUserTemplate2(long userId, int fingerprintIndex)
        {
            List<int> indices = new List<int>();
            indices.Add(fingerprintIndex);

            if (indices.Count != 0)
            {
                byte[] cmd = new byte[] { 0x45, 0x00, 0x00, 0x00, 0x02 };
                Array.Copy(BitConverter.GetBytes(indices[0]), 0, cmd, 1, 4);

                this.Connection.SendCommand(cmd);

                Thread.Sleep(500);

                int len = 0;
                int fullLen = 3853;
                bool reading = false;

                byte[] temp = new byte[10000];

                int reads = 0;

                while (!reading)
                {
                    byte[] readBytes = new byte[32];
                    int readed = Connection.Read(readBytes, 0, 32);
                    if (readed == 0)
                    {
                        reads++;
                        Thread.Sleep(700);
                    }
                    if (readed > 0)
                    {
                        reads = 0;
                        Array.Copy(readBytes, 0, temp, len, readed);
                        // The first piece is unescaped to read the template length at offset 16.
                        // The expected total is that length plus 33.
                        if (len == 0 && readBytes != null)
                        {
                            int len1 = BitConverter.ToInt16(HdlcPacket.HdlcToBytes(readBytes, 0, readed), 16);
                            fullLen = len1 + 33;
                        }
                        len += readed;
                    }
                    // Stops when the expected length has arrived, or after six empty reads 700 ms
                    // apart. Replies longer than the 10000-byte buffer make Array.Copy throw.
                    if (reads == 6 || len >= fullLen)
                        break;
                }
                temp = HdlcPacket.HdlcToBytes(temp, 0, len);
                // Fewer than 500 raw bytes gives null. Otherwise the template length is read at
                // offset 16 of the unescaped frame, and the data starts at offset 18.
                if (len < 500)
                    return null;
                byte[] fp = new byte[BitConverter.ToInt16(temp, 16)];
                Array.Copy(temp, 18, fp, 0, fp.Length);
                return fp;
            }
            else
                return null;
        }

        /// <summary>
        /// Same request and parsing as GetUserTemplate2, but it reads 5 bytes at a time. It ends
        /// when the latest received byte is 0x7E, the HDLC flag byte, or after six empty reads.
        /// </summary>
        public byte[] GetUserTemplate(long userId, int fingerprintIndex)
        {
            List<int> indices = new List<int>();
            indices.Add(fingerprintIndex);

            if (indices.Count != 0)
            {
                byte[] cmd = new byte[5] { 0x45, 0x00, 0x00, 0x00, 0x02 };
                Array.Copy(BitConverter.GetBytes(indices[0]), 0, cmd, 1, 4);

                Connection.SendCommand(cmd);

                Thread.Sleep(500);

                int len = 0;
                bool reading = false;

                byte[] temp = new byte[10000];

                int reads = 0;

                while (!reading)
                {
                    byte[] readBytes = new byte[5];
                    int readed = Connection.Read(readBytes, 0, readBytes.Length);
                    if (readed == 0)
                    {
                        reads++;
                        Thread.Sleep(700);
                    }
                    else
                        reads = 0;
                    if (readed > 0)
                    {
                        reads = 0;
                        Array.Copy(readBytes, 0, temp, len, readed);
                        if (len >= 250 && len <= 270 && readBytes != null)
                        {
                            int len1 = BitConverter.ToInt16(HdlcPacket.HdlcToBytes(temp, 0, 255), 16);
                        }
                        len += readed;
                    }

                    if (reads == 6 || (len > 0 && temp[len - 1] == 0x7E))
                        break;
                }


                temp = HdlcPacket.HdlcToBytes(temp, 0, len);
                if (len < 500)
                    return null;
                byte[] fp = new byte[BitConverter.ToInt16(temp, 16)];
                Array.Copy(temp, 18, fp, 0, fp.Length);
                return fp;
            }
            else
                return null;
        }
       

        /// <summary>
        /// The command is 0x53, a 5-byte employee id, a flag byte at 6, a 4-byte fingerprint id at
        /// 7-10 and a flag byte at 11. employeeId 0 sets byte 6 to 0x55. fingerprintId 0 with a
        /// nonzero employee sets byte 11 to 0xAA.
        /// </summary>
        public override HdlcResults DeleteTemplate(long employeeId, int fingerprintId, out ScanState sensorResult)
        {
            byte[] employeeIdB = BitConverter.GetBytes(employeeId);
            byte[] fingerprintIdB = BitConverter.GetBytes(fingerprintId);
            byte[] deleteUserFingerCommand = new byte[] { 0x53, employeeIdB[0], employeeIdB[1], employeeIdB[2], employeeIdB[3], employeeIdB[4], 0x00, fingerprintIdB[0], fingerprintIdB[1], fingerprintIdB[2], fingerprintIdB[3], 0x00 };
            if (employeeId == 0)
            {
                deleteUserFingerCommand[6] = 0x55;
            }
            if (fingerprintId == 0 && employeeId!=0)
            {
                deleteUserFingerCommand[11] = 0xAA;
            }
            this.Connection.SendCommand(deleteUserFingerCommand);
            // Up to three reads, stopping at the first non-empty reply.
            for (int i = 0; i < 3; i++)
            {
                employeeIdB = null;
                this.Connection.GetResult(out employeeIdB);
                if (employeeIdB != null && employeeIdB.Length > 0)
                    break;
            }

            // sensorResult is always Success. The return value alone carries the outcome: Success
            // only when reply bytes 0 and 1 are zero.
            sensorResult = ScanState.Success;

            if (employeeIdB != null && employeeIdB[0] == 0x00 && employeeIdB[1] == 0x00)
            {
                return HdlcResults.Success;
            }
            return HdlcResults.Error;
        }

        /// <summary>
        /// Requires SupportLan to be true. Every exception, including that check's own, is rethrown
        /// as a plain Exception with the same message, so the original type and stack are lost.
        /// True when the first byte is 1.
        /// </summary>
        public bool GetStEliteFlashDumpingStatus()
        {
            try
            {
                if (!SupportLan())
                    throw new Exception("StElite should be lan based for this parameter");
                return ReadHdlcParameter(HdlcParameters.StEliteFalshDumping)[0] == 1;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Same LAN guard and exception rewrapping as the getter. Writes 1 or 0.
        /// </summary>
        public bool SetStEliteFlashDumpingStatus(bool value)
        {
            try
            {
                if (!SupportLan())
                    throw new Exception("StElite should be lan based for this parameter");
                return WriteHdlcParameter(HdlcParameters.StEliteFalshDumping, new byte[] { (byte)(value ? 1 : 0) });
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion
    }
}
