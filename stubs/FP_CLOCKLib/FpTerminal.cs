// The plain simulated FP_CLOCK terminal behind the FP_CLOCKLib stand-in (the E500/E512 clocks that
// can't be had here), kept in an XML settings file so that a second run sees what the first wrote.
// The file is named by the environment variable FP_CLOCK_TERMINAL; without it, fpterminal.xml in
// the program's folder (copied from stubs/FP_CLOCKLib) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FP_CLOCKLib
{
    public class FpTemplate
    {
        /// <summary>The backup number: 0-9 a finger, 20-23 the face template slots.</summary>
        public int Backup;
        public int[] Data;
    }

    public class FpAccess
    {
        public int WeeklyScheduleId;
        public int GroupId;
        public DateTime Start;
        public DateTime End;
    }

    public class FpUser
    {
        public long Id;
        public string Name = "";
        public int Privilege;
        public int Password;
        public int Card;
        public byte[] Photo;
        public List<FpTemplate> Templates = new List<FpTemplate>();
        public FpAccess Access;
    }

    public class FpRecord
    {
        public long Id;
        public int VerifyMode;
        public int InOut;
        public int Event;
        public DateTime Time;
    }

    public class FpTerminalState
    {
        public string Address = "127.0.0.1";
        public int Port = 5010;
        public int Password;
        public string SerialNumber = "";
        public string ProductCode = "";
        /// <summary>Device time less PC time, in seconds.</summary>
        public long ClockOffsetSeconds;
        public bool Enabled = true;
        public int FingerCapacity;
        public int FaceCapacity;
        /// <summary>The door status last set (1 forced open, 2 forced closed).</summary>
        public int DoorStatus;
        /// <summary>The finger on the sensor, as comma-separated template ints; an enrolment takes it.</summary>
        public string PresentedFinger = "";
        public List<FpUser> Users = new List<FpUser>();
        public List<FpRecord> Records = new List<FpRecord>();

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("FP_CLOCK_TERMINAL");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fpterminal.xml")
                    : path;
            }
        }

        public static FpTerminalState Load()
        {
            using (var stream = File.OpenRead(FilePath))
                return (FpTerminalState)new XmlSerializer(typeof(FpTerminalState)).Deserialize(stream);
        }

        public void Save()
        {
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(FpTerminalState)).Serialize(stream, this);
        }

        public FpUser FindUser(long id)
        {
            return Users.Find(u => u.Id == id);
        }

        public FpUser GetOrAddUser(long id)
        {
            var user = FindUser(id);
            if (user == null)
                Users.Add(user = new FpUser { Id = id });
            return user;
        }
    }
}
