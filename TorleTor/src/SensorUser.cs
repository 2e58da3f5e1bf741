/*
 * Two plain value types that carry a sensor user's id, access levels, sub ids and template count;
 * the second widens the id to 64 bits and adds a face flag. Copying either struct shares its
 * SubIds list, since only the reference is copied.
 */
using System.Collections.Generic;

namespace TorleTor
{
    public struct SensorUser
    {
        public int UserId;
        public byte SecurityLevel;
        public byte Duress;
        public byte AuthenticationMode;
        public byte AdministrationLevel;
        public byte SubID;
        public List<int> SubIds;
        public int TemplateCount;
        public ProtocolType SensorType;
        public override string ToString()
        {
            return $"Code:{UserId} - SubId:{SubID}";
        }
    };

    public struct ElitSensorUser
    {
        public long UserId;
        public byte SecurityLevel;
        public byte Duress;
        public byte AuthenticationMode;
        public byte AdministrationLevel;
        public byte SubID;
        public List<int> SubIds;
        public int TemplateCount;
        public ProtocolType SensorType;
        public bool IsFace;
        public override string ToString()
        {
            return $"Code:{UserId} - SubId:{SubID}";
        }
    };
}
