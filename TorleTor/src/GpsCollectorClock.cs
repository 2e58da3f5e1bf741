using System;
using System.Linq;
using System.Text;

namespace TorleTor
{
    public class GpsCollectorClock : Clock
    {
        public GpsCollectorClock()
        {
        }
        public GpsCollectorClock(Connection connection) : base(connection)
        {
        }
        public GpsCollectorClock(Connection connection, ProtocolType protocol, int sourceAddress, int destAddress, EncryptionMode encryptionMode, ProtocolType sensorProtocolType) : base(connection, protocol, sourceAddress, destAddress, encryptionMode, sensorProtocolType)
        {
        }
        public GpsCollectorClock(Connection connection, ProtocolType protocol, int trtNumber, ProtocolType sensorProtocolType) : base(connection, protocol, trtNumber, sensorProtocolType)
        {
        }

        /// <summary>
        /// Each record this clock reads is exactly 23 bytes; the byte layout described above
        /// ProccessRecordData assumes this length.
        /// </summary>
        protected override int HdlcRecordLen
        {
            get { return 23; }
        }

        // from the doc:
        //      byte0 DB
        //      byte1 is 1 or 0 very 2 sec
        //      byte2-4 is the counting dase in 2 secs steps;: the auto number (24bit).
        //      be5-10 is the distance since last record. byte1 is the highest Byte 
        //      rec11-22= is the GPS data – here you should ignore the messages that are not entire of
        //
        protected override Record ProccessRecordData(byte[] data)
        {
			GpsClockRecord lineHandlerRecord;
            if (!GpsClockRecord.TryParse( data, out lineHandlerRecord ))
            {
				// A record that fails to parse is rejected by throwing, with its raw bytes shown
				// as Windows-1252 text in the message.
				throw new InvalidRecordException( Encoding.GetEncoding( 1252 ).GetString( data ) );
			}
			return lineHandlerRecord;
        }

        public bool GetConfiguration(out int mifareAddress)
        {
            mifareAddress = 0;

            // The configuration request is the single ASCII byte '1'.
            byte[] buf = _connection.SendCommandAndGetHdlcResult(new byte[] { (byte)'1' });

            // A null or empty reply means the device did not answer, so this throws rather than
            // returning false.
            if (buf == null || buf.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }

			// The reply's first byte is the address of the clock's Mifare reader.
			mifareAddress = buf[0];
			return true;
        }
    }
}
