/*
 * Subclass of Clock that changes only how a raw record string becomes a ClockRecord. Every
 * constructor passes its arguments unchanged to the matching Clock constructor.
 */
namespace TorleTor
{
    public class TehranCardCollectorClock : Clock
    {
        public TehranCardCollectorClock()
        {
        }

        public TehranCardCollectorClock(Connection connection)
            : base(connection)
        {
        }

        public TehranCardCollectorClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress,
                                        EncryptionMode encryptionMode, ProtocolType sensorProtocolType)
            : base(connection, protocol, sourceAddress, destAddress, encryptionMode, sensorProtocolType)
        {
        }
        
        public TehranCardCollectorClock(Connection connection, ProtocolType protocol, int trtNumber,
                                       ProtocolType sensorProtocolType)
            : base(connection, protocol, trtNumber, sensorProtocolType)
        {
        }

        protected override ClockRecord ProccessRecordData(string result)
        {
            // Parses with the last read time and this clock's DateType. The literal false, true
            // and zero byte are fixed arguments, and their meaning is defined by
            // ClockRecord.Parse.
            return ClockRecord.Parse(result, _lastReadDateTime, DateType, false, true, (byte)0);
        }
    }
}
