// The plain simulated terminal behind the zkemkeeper stand-in: what the SDK calls read and write,
// kept in an XML settings file so that a second run sees what the first wrote. The file is named
// by the environment variable ZKEMKEEPER_TERMINAL; without it, zkterminal.xml in the program's folder
// (copied from stubs/zkemkeeper) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace zkemkeeper
{
    public class ZkUser
    {
        public string EnrollNumber;
        public string Name = "";
        public string Password = "";
        public int Privilege;
        public bool Enabled = true;
        public string CardNumber = "0";
        public int Group = 1;
        public int VerifyStyle;
        public List<ZkTemplate> Fingers = new List<ZkTemplate>();
        public List<ZkTemplate> Faces = new List<ZkTemplate>();
    }

    public class ZkTemplate
    {
        public int Index;
        public int Flag;
        public string Data;
    }

    public class ZkRecord
    {
        public string EnrollNumber;
        public int VerifyMode;
        public int InOutMode;
        public DateTime Time;
        public int WorkCode;
    }

    public class ZkFile
    {
        public string Name;
        public byte[] Data;
    }

    public class ZkNamedValue
    {
        public string Name;
        public string Value;
    }

    public class ZkTerminalState
    {
        public string Address = "127.0.0.1";
        public int Port = 4370;
        public string SerialNumber = "";
        public string FirmwareVersion = "";
        public string Platform = "";
        /// <summary>Device time less PC time, in seconds.</summary>
        public long ClockOffsetSeconds;
        public int FaceCapacity;
        public bool Enabled = true;
        public int Restarts;
        /// <summary>How many records ReadNewGLogData has already handed out.</summary>
        public int ReadMark;
        public List<ZkNamedValue> Options = new List<ZkNamedValue>();
        public List<ZkNamedValue> DeviceInfo = new List<ZkNamedValue>();
        public List<ZkUser> Users = new List<ZkUser>();
        public List<ZkRecord> Records = new List<ZkRecord>();
        /// <summary>Attendance photos, named yyyyMMddHHmmss-ID.jpg.</summary>
        public List<ZkFile> Photos = new List<ZkFile>();
        /// <summary>Files sent to the terminal: user photos and firmware images.</summary>
        public List<ZkFile> Files = new List<ZkFile>();
        /// <summary>Time zones as the 56-character text GetTZInfo hands out.</summary>
        public List<ZkNamedValue> TimeZones = new List<ZkNamedValue>();
        public List<ZkNamedValue> UnlockGroups = new List<ZkNamedValue>();
        public List<ZkNamedValue> Holidays = new List<ZkNamedValue>();
        public List<ZkNamedValue> ShortKeys = new List<ZkNamedValue>();
        public int DaylightSaving;
        public string DaylightBegin = "";
        public string DaylightEnd = "";
        /// <summary>Rows of the Pers_Biotemplate table, each a tab-separated Name=Value line.</summary>
        public List<string> BioTemplates = new List<string>();
        /// <summary>The firmware file last received, by SendFile (.tgz) or UpdateFirmware (.cfg).</summary>
        public ZkFile Firmware;

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("ZKEMKEEPER_TERMINAL");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zkterminal.xml")
                    : path;
            }
        }

        public static ZkTerminalState Load()
        {
            using (var stream = File.OpenRead(FilePath))
                return (ZkTerminalState)new XmlSerializer(typeof(ZkTerminalState)).Deserialize(stream);
        }

        public void Save()
        {
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(ZkTerminalState)).Serialize(stream, this);
        }

        public string GetOption(string name)
        {
            var option = Options.Find(o => o.Name == name);
            return option?.Value;
        }

        public void SetOption(string name, string value)
        {
            SetNamed(Options, name, value);
        }

        public static void SetNamed(List<ZkNamedValue> list, string name, string value)
        {
            list.RemoveAll(o => o.Name == name);
            list.Add(new ZkNamedValue { Name = name, Value = value });
        }

        public ZkUser FindUser(string enrollNumber)
        {
            return Users.Find(u => u.EnrollNumber == (enrollNumber ?? "").Trim());
        }
    }
}
