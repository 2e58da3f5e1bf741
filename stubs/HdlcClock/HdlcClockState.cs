// State of the HDLC clock stand-in (stubs/HdlcClock), which stands for a clock that can't be had
// here: its records, users, templates, valid cards and parameters, kept in an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using TorleTor;

namespace HdlcClock
{
    /// <summary>
    /// One attendance record: the 14 bytes the clock hands out are the 5-byte user number, the
    /// date and time from a 2-digit year (Gregorian below 50), the in/out and absence byte, the
    /// finger/card/camera byte and an XOR checksum.
    /// </summary>
    public class HdlcRecord
    {
        public long Id;
        public DateTime Time;
        public byte IoFlags;
        public byte SourceFlags;

        public byte[] ToBytes()
        {
            var bytes = Hdlc.Int64ToBytes(Id).Take(5)
                .Concat(new[] { (byte)(Time.Year - 2000), (byte)Time.Month, (byte)Time.Day, (byte)Time.Hour, (byte)Time.Minute, (byte)Time.Second, IoFlags, SourceFlags })
                .ToList();
            bytes.Add(bytes.Aggregate((byte)0, (sum, b) => (byte)(sum ^ b)));
            return bytes.ToArray();
        }

        /// <summary>Text of the GPS fix that a GPS collector's record carries.</summary>
        public string GpsData = "";

        /// <summary>
        /// A GPS collector's 23 bytes: DB, 1, the 24-bit record number (the Id, high byte first),
        /// six bytes of distance (0) and twelve of GPS data.
        /// </summary>
        public byte[] ToGpsBytes()
        {
            var bytes = new byte[23];
            bytes[0] = 0xDB;
            bytes[1] = 1;
            bytes[2] = (byte)(Id >> 16);
            bytes[3] = (byte)(Id >> 8);
            bytes[4] = (byte)Id;
            Encoding.ASCII.GetBytes(GpsData.PadRight(12).Substring(0, 12)).CopyTo(bytes, 11);
            return bytes;
        }
    }

    /// <summary>One field of a restaurant clock's day menu: the meal's name, foods, desserts or times.</summary>
    public class RestaurantMenuLine
    {
        public int Day;
        public int Meal;
        public int Step;
        public string Text;
    }

    public class HdlcUser
    {
        public long Id;
        public string CardId = "";
        public string FirstName = "";
        public string LastName = "";
        public int SectionId;
        public int FingerprintCount;
        public bool GetIoImage;
        public bool Manager;
        public bool IsIoAllowed;
        public List<HdlcTemplate> Templates = new List<HdlcTemplate>();

        /// <summary>
        /// From an add/update command: the number at 1, card at 6, first name at 16 and last name
        /// at 56, fingerprint count at 116, section at 117 and the three flags at 122.
        /// </summary>
        public static HdlcUser FromCommand(byte[] command)
        {
            return new HdlcUser
            {
                Id = Hdlc.BytesToInt64(command, 1, 5),
                CardId = command[6] == 0 ? "" : Encoding.ASCII.GetString(command, 6, 10),
                FirstName = Encoding.UTF8.GetString(command, 16, 40).TrimEnd('\0'),
                LastName = Encoding.UTF8.GetString(command, 56, 60).TrimEnd('\0'),
                FingerprintCount = command[116],
                SectionId = Hdlc.BytesToInt32(command, 117, 4),
                GetIoImage = command[122] != 0,
                Manager = command[123] != 0,
                IsIoAllowed = command[124] != 0
            };
        }

        /// <summary>
        /// The 134-byte answer to a user query.
        /// </summary>
        public byte[] ToReply()
        {
            var reply = new byte[134];
            Array.Copy(Hdlc.Int64ToBytes(Id), 0, reply, 0, 5);
            Encoding.ASCII.GetBytes(CardId).CopyTo(reply, 5);
            var first = Encoding.UTF8.GetBytes(FirstName);
            Array.Copy(first, 0, reply, 15, Math.Min(39, first.Length));
            var last = Encoding.UTF8.GetBytes(LastName);
            Array.Copy(last, 0, reply, 55, Math.Min(59, last.Length));
            Array.Copy(Hdlc.Int32ToBytes(SectionId), 0, reply, 115, 4);
            reply[119] = (byte)FingerprintCount;
            reply[120] = (byte)(GetIoImage ? 1 : 0);
            reply[121] = (byte)(Manager ? 1 : 0);
            reply[122] = (byte)(IsIoAllowed ? 1 : 0);
            // Bit n of the mask marks fingerprint n as enrolled.
            var mask = Templates.Aggregate(0, (bits, t) => bits | (1 << t.FingerprintId));
            Array.Copy(Hdlc.Int32ToBytes(mask), 0, reply, 127, 2);
            return reply;
        }
    }

    /// <summary>
    /// One 384-byte fingerprint template of a user, under its fingerprint number and index.
    /// </summary>
    public class HdlcTemplate
    {
        public int FingerprintId;
        public int Index;
        public byte[] Data;
    }

    public class HdlcParameter
    {
        public int Id;
        public byte[] Value;
    }

    /// <summary>
    /// What the simulated clock holds, kept in an XML settings file so that a second run sees what
    /// the first wrote.
    /// </summary>
    public class HdlcClockState
    {
        public string Model = "ST_Elite";
        public string FirmwareVersion = "";
        public uint SerialNumber;
        public uint StzPassword;
        /// <summary>Clock time less PC time, in seconds.</summary>
        public long ClockOffsetSeconds;
        public int ReadPointer;
        public List<HdlcRecord> Records = new List<HdlcRecord>();
        public List<HdlcUser> Users = new List<HdlcUser>();
        public List<HdlcParameter> Parameters = new List<HdlcParameter>();
        public List<string> ValidCards = new List<string>();
        /// <summary>The last firmware image programmed, whole.</summary>
        public byte[] Firmware;
        /// <summary>Clock (the default), AccessControl or Pos: which device the stand-in is.</summary>
        public string Kind = "Clock";
        public byte GpsMifareAddress;
        public string RestaurantCompany = "";
        public List<RestaurantMenuLine> RestaurantMenu = new List<RestaurantMenuLine>();
        public AccessControlState AccessControl = new AccessControlState();
        public PosState Pos = new PosState();
        /// <summary>The fingerprint module that command 0x52 switches to the PC.</summary>
        public FingerModuleState FingerModule = new FingerModuleState();
        /// <summary>Punches waiting for the PC's answer in PC check mode, one handed out per keep-alive.</summary>
        public List<HdlcRecord> PcCheckPunches = new List<HdlcRecord>();
        /// <summary>Each PC check answer: the punch's user, then the answer code and message, or the id it names.</summary>
        public List<string> PcCheckAnswers = new List<string>();

        [XmlIgnore]
        public string FilePath;

        [XmlIgnore]
        public DateTime Now => DateTime.Now.AddSeconds(ClockOffsetSeconds);

        public void SetTime(DateTime time)
        {
            ClockOffsetSeconds = (long)(time - DateTime.Now).TotalSeconds;
        }

        public byte[] GetParameter(int id)
        {
            return Parameters.Find(p => p.Id == id)?.Value;
        }

        public void SetParameter(int id, byte[] value)
        {
            Parameters.RemoveAll(p => p.Id == id);
            Parameters.Add(new HdlcParameter { Id = id, Value = value });
        }

        public HdlcUser FindUser(long id)
        {
            return Users.Find(u => u.Id == id);
        }

        public static HdlcClockState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (HdlcClockState)new XmlSerializer(typeof(HdlcClockState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(HdlcClockState)).Serialize(stream, this);
        }
    }
}
