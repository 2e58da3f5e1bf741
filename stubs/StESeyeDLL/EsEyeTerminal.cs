// The plain simulated Face122 terminal behind the StESeyeDLL stand-in, kept in an XML settings file
// so that a second run sees what the first wrote. The file is named by the environment variable
// STESEYE_TERMINAL; without it, eseyeterminal.xml in the program's folder (copied from
// stubs/StESeyeDLL) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

public class EsEyeEntry
{
    public int Backup;
    /// <summary>The card number, coded password or department; 0 for a template.</summary>
    public int Value;
    /// <summary>A finger or face template, or a long-info table.</summary>
    public int[] Data;
}

public class EsEyeUser
{
    public string EnrollNumber;
    public string Name = "";
    public int Privilege;
    public byte[] Photo;
    public List<EsEyeEntry> Entries = new List<EsEyeEntry>();
}

public class EsEyeRecord
{
    public string EnrollNumber;
    /// <summary>Bits as StESeyeGLogInfo reads them.</summary>
    public int VerifyMode;
    public DateTime Time;
}

public class EsEyeNamedValue
{
    public string Name;
    public string Value;
}

public class EsEyeTerminalState
{
    /// <summary>Ints in a long-info table: 50 time zones of 8 sections of 5 values.</summary>
    public const int LongInfoSize = 2000;

    public string Address = "127.0.0.1";
    public int Port = 5005;
    public int Password;
    public string SerialNumber = "";
    public string ProductCode = "";
    /// <summary>Device time less PC time, in seconds.</summary>
    public long ClockOffsetSeconds;
    public bool Enabled = true;
    public List<EsEyeNamedValue> DeviceInfo = new List<EsEyeNamedValue>();
    public List<EsEyeNamedValue> Departments = new List<EsEyeNamedValue>();
    public List<EsEyeEntry> LongInfo = new List<EsEyeEntry>();
    public List<EsEyeUser> Users = new List<EsEyeUser>();
    public List<EsEyeRecord> Records = new List<EsEyeRecord>();

    public static string FilePath
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("STESEYE_TERMINAL");
            return string.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eseyeterminal.xml") : path;
        }
    }

    public static EsEyeTerminalState Load()
    {
        using (var stream = File.OpenRead(FilePath))
            return (EsEyeTerminalState)new XmlSerializer(typeof(EsEyeTerminalState)).Deserialize(stream);
    }

    public void Save()
    {
        using (var stream = File.Create(FilePath))
            new XmlSerializer(typeof(EsEyeTerminalState)).Serialize(stream, this);
    }

    public EsEyeUser FindUser(string enrollNumber)
    {
        return Users.Find(u => u.EnrollNumber == (enrollNumber ?? "").Trim());
    }

    public EsEyeUser GetOrAddUser(string enrollNumber)
    {
        var user = FindUser(enrollNumber);
        if (user == null)
        {
            user = new EsEyeUser { EnrollNumber = enrollNumber.Trim() };
            Users.Add(user);
        }
        return user;
    }
}
