// State of the text-protocol clock stand-in (stubs/TextClock), which stands for a clock, a bus
// ticket charger or a SydeRa parking clock on an RS232 or RS485 line that can't be had here: what it
// reports and holds, kept in an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TorleTor;

namespace TextClock
{
    /// <summary>A punch: user, time (in the clock's calendar on the line) and the two record-type bytes.</summary>
    public class TextRecord
    {
        public long Id;
        public DateTime Time;
        public string Type1 = "00";
        public string Type2 = "03";
    }

    /// <summary>A bus ticket charge: ticket, charge card, seller, value and time.</summary>
    public class BusCharge
    {
        public long Id;
        public long CardId;
        public long SellerId;
        public long Value;
        public DateTime Time;
    }

    public class SydeRaCard
    {
        /// <summary>The card's 16 hex digits.</summary>
        public string Id;
        public SydeRaCardType Type;
        public ulong Credit;
        public DateTime Time;
    }

    public class TextClockState
    {
        /// <summary>Clock, BusTicketCharger or SydeRa.</summary>
        public string Kind = "Clock";
        /// <summary>The line protocol: RS232, RS485, RS485_AccessControl or RS485_GPS.</summary>
        public string Protocol = "RS232";
        /// <summary>Its bus address (RS485 and RS485_AccessControl), or its 16-bit address (RS485_GPS).</summary>
        public int Address = 1;
        public string Model = "ST-232";
        public string Firmware = "3.25";
        public string Serial = "40012345";
        /// <summary>Whether its calendar is the solar one.</summary>
        public bool Solar;
        public double ClockOffsetSeconds;
        public List<TextRecord> Records = new List<TextRecord>();
        public int ReadPointer;
        public List<string> ValidCards = new List<string>();
        public bool PcCheck;
        /// <summary>Punches waiting for the PC's answer, pushed while the PC check is on.</summary>
        public List<TextRecord> PcCheckPunches = new List<TextRecord>();
        /// <summary>Each answer the PC gave, as it came: the command and its message.</summary>
        public List<string> PcCheckAnswers = new List<string>();
        public List<BusCharge> Charges = new List<BusCharge>();
        /// <summary>The card on a SydeRa clock's reader, or none.</summary>
        public SydeRaCard Card;
        /// <summary>Cards a SydeRa clock reports as hit once the PC is on the line.</summary>
        public List<SydeRaCard> Hits = new List<SydeRaCard>();

        [XmlIgnore] public string FilePath;

        public static TextClockState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (TextClockState)new XmlSerializer(typeof(TextClockState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(TextClockState)).Serialize(stream, this);
        }
    }
}
