using System.Collections.Generic;

namespace TorleTor
{
    /// <summary>
    /// One section of a ZK terminal's time zone: the day it is for and its start and end.
    /// </summary>
    public class AccessControlDayZk
    {
        public AccessControlDayType AccessControlDay { get; set; }
        public int HourFrom { get; set; }
        public int MinuteTo { get; set; }
    }

    /// <summary>
    /// The clock's alarms for one day of the week (1-7, 7 sent as 0 over HDLC): up to eight "HH:mm"
    /// times, each ringing for Duration.
    /// </summary>
    public class Alarms
    {
        public int DayOfWeek { get; set; }
        public int Duration { get; set; }
        public List<string> Times { get; set; } = new List<string>();
    }

    /// <summary>
    /// Absence types a record carries; leave and mission types count from 0.
    /// </summary>
    public static class AbsenceTypes
    {
        public const byte Hourly = 0;
    }

    public class MMC
    {
        public virtual string GetRecord()
        {
            return null;
        }
    }

    public interface IHardware
    {
    }
}

namespace TorleTor.IPC { }
namespace TorleTor.Interfaces { }
namespace TorleTor.Core { }
namespace TorleTor.Core.Security { }
namespace TorleTor.Assiciate { }
namespace TorleTor.Suprema { }
namespace TorleTor.Extensions { }
namespace TorleTor.Utilities.Entities { }
namespace TorleTor.Utilities.Extensions { }
namespace Briraria.Common { }
namespace Briraria.Utils.Settings { }
namespace BaseObjects { }
namespace Common { }
namespace ConsoleApplication1 { }
namespace StFace { }
