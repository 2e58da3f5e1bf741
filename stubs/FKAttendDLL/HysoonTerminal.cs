// The plain simulated Hysoon terminal behind the FKAttendDLL stand-in (StClockH's terminal, which
// can't be had here), kept in an XML settings file so that a second run sees what the first wrote.
// The file is named by the environment variable FKATTEND_TERMINAL; without it, hysoonterminal.xml
// in the program's folder (copied from stubs/FKAttendDLL) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ConsoleApplication1
{
    public class HysoonEnrollData
    {
        /// <summary>0-9 a finger template; 10 the password and 11 the card, in Value.</summary>
        public int Backup;
        public int Value;
        public byte[] Data;
    }

    public class HysoonUser
    {
        public string Id;
        public int Privilege;
        public bool Enabled = true;
        public List<HysoonEnrollData> EnrollData = new List<HysoonEnrollData>();
    }

    public class HysoonRecord
    {
        public string Id;
        /// <summary>As TorleTor's VerifyModeHysoon numbers it: 0 finger, 1 card.</summary>
        public int VerifyMode;
        public int InOutMode;
        public DateTime Time;
    }

    public class HysoonTerminalState
    {
        public string Address = "127.0.0.1";
        public int Port = 5005;
        public int Password;
        public string SerialNumber = "";
        /// <summary>Device time less PC time, in seconds.</summary>
        public long ClockOffsetSeconds;
        public bool Enabled = true;
        /// <summary>Whether users and records carry string ids.</summary>
        public bool StringIds;
        /// <summary>How many records a load from the read mark has already handed out.</summary>
        public int ReadMark;
        public List<HysoonUser> Users = new List<HysoonUser>();
        public List<HysoonRecord> Records = new List<HysoonRecord>();

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("FKATTEND_TERMINAL");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hysoonterminal.xml")
                    : path;
            }
        }

        public static HysoonTerminalState Load()
        {
            using (var stream = File.OpenRead(FilePath))
                return (HysoonTerminalState)new XmlSerializer(typeof(HysoonTerminalState)).Deserialize(stream);
        }

        public void Save()
        {
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(HysoonTerminalState)).Serialize(stream, this);
        }
    }
}
