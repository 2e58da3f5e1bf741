// State of the guard stand-in (stubs/Guard), which stands for an ST-GUARD E2/E3 patrol reader that
// can't be had here: what it reports, its events and fingers, and the firmware it was sent, kept in
// an XML file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Guard
{
    /// <summary>
    /// One event: the 8 bytes the guard hands out are the Unix time (4 bytes, high first), the type
    /// (1 a tag read, 0 an impact; an E3 guard puts the finger id in the upper seven bits) and the
    /// tag's 3 bytes.
    /// </summary>
    public class GuardEvent
    {
        public DateTime Time;
        public byte Type = 1;
        public byte FingerId;
        public string Tag = "000000";

        public byte[] ToBytes()
        {
            var seconds = (uint)(Time - new DateTime(1970, 1, 1)).TotalSeconds;
            var tag = Enumerable.Range(0, 3).Select(i => Convert.ToByte(Tag.Substring(i * 2, 2), 16));
            return new[] { (byte)(seconds >> 24), (byte)(seconds >> 16), (byte)(seconds >> 8), (byte)seconds, (byte)(FingerId << 1 | Type) }
                .Concat(tag).ToArray();
        }
    }

    public class GuardFinger
    {
        public int Id;
        public string Name;
        public bool Duress;
    }

    public class GuardState
    {
        public string Model = "ST-GUARD E2";
        public string Version = "2.10";
        /// <summary>What an E3 guard adds to its model (the tenth item of its information).</summary>
        public string Variant = "FP";
        public int SerialNumber = 12345;
        public int Address;
        public byte GuardId = 1;
        public byte Battery = 80;
        public byte SensorType = 1;
        public byte TagStatus = 1;
        public bool LongRange;
        public double ClockOffsetSeconds;
        public List<GuardEvent> Events = new List<GuardEvent>();
        /// <summary>Events before this index have been read.</summary>
        public int ReadIndex;
        public int ConnectToPcCount;
        public int UnlockCount;
        public bool Locked = true;
        public List<GuardFinger> Fingers = new List<GuardFinger>();
        /// <summary>Names of the fingers to be laid on the sensor, one per scan.</summary>
        public List<string> Presented = new List<string>();
        public bool BootMode;
        /// <summary>The last firmware image the bootloader received whole.</summary>
        public byte[] Firmware;

        [XmlIgnore] public string FilePath;

        public string TakePresented()
        {
            if (Presented.Count == 0) return null;
            var finger = Presented[0];
            Presented.RemoveAt(0);
            return finger;
        }

        public static GuardState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (GuardState)new XmlSerializer(typeof(GuardState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(GuardState)).Serialize(stream, this);
        }
    }
}
