namespace ClockUpdater.Models
{
    public enum ClockType
    {
        FaceZk,
        Face122,
        Elite,
        Shine,
    }

    /// <summary>
    /// One device as ApiCall reports it to the device-info web service.
    /// </summary>
    public class DeviceInfo
    {
        public int ProductType { get; set; }
        public string DeviceSerial { get; set; }
        public string Identify { get; set; }
        public byte LockType { get; set; }
    }
}

namespace ClockUpdater
{
    public enum Software
    {
        Winkart,
        Wintas,
        Restuarant,
        DumpService,
        ClockTools,
        UnKnown,
    }

    /// <summary>
    /// A site database: its server, database and login, or a whole connection string that takes
    /// their place.
    /// </summary>
    public class ConnectionProperties
    {
        public string ServerName { get; set; }
        public string DbName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ConnectionString { get; set; }
    }
}
