// The plain simulated BioStation behind the BSSDK stand-in (the terminal BioDevice drives, which
// can't be had here), kept in an XML settings file so that a second run sees what the first wrote.
// The file is named by the environment variable BSSDK_TERMINAL; without it, bioterminal.xml in the
// program's folder (copied from stubs/BSSDK) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

public class BioLogEntry
{
    /// <summary>The event code BioDevice filters on (55, 58, 59 or 39 are punches).</summary>
    public byte EventType;
    /// <summary>0 in, 1 out, 2 mission, 3 leave.</summary>
    public byte TnaEvent;
    public DateTime Time;
    public uint UserId;
}

public class BioIpConfig
{
    public string IpAddress = "127.0.0.1";
    public bool UseServer;
    public uint Port;
    public uint ServerPort;
}

public class BioStationState
{
    public string Address = "127.0.0.1";
    public int Port = 1470;
    public uint DeviceId;
    public string ProductName = "";
    public string FirmwareVersion = "";
    /// <summary>Device time less PC time, in seconds.</summary>
    public long ClockOffsetSeconds;
    public BioIpConfig IpConfig = new BioIpConfig();
    public List<BioLogEntry> Log = new List<BioLogEntry>();

    public static string FilePath
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("BSSDK_TERMINAL");
            return string.IsNullOrEmpty(path)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bioterminal.xml")
                : path;
        }
    }

    public static BioStationState Load()
    {
        using (var stream = File.OpenRead(FilePath))
            return (BioStationState)new XmlSerializer(typeof(BioStationState)).Deserialize(stream);
    }

    public void Save()
    {
        using (var stream = File.Create(FilePath))
            new XmlSerializer(typeof(BioStationState)).Serialize(stream, this);
    }
}
