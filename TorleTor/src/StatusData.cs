/*
 * Holds a key number, a record count and four flags, filled by the six-argument constructor or by
 * the setters. SetStatusData decodes only the three low bits of an integer into the relay, sensor
 * and acknowledge flags, leaving LastKeyNo, RecordCount and IsOpen untouched.
 */
namespace TorleTor
{
    public class StatusData
    {
        private bool _hasAcknowledge;
        private bool _hasDoorSensor;
        private bool _hasRelayBoard;
        private bool _isOpen;
        private int _lastKeyNo;
        private int _recordCount;

        public StatusData(int lastKeyNo, int recordCount, bool isOpen, bool hasRelayBoard, bool hasDoorSensor, bool hasAcknowledge)
        {
            _lastKeyNo = lastKeyNo;
            _recordCount = recordCount;
            _isOpen = isOpen;
            _hasRelayBoard = hasRelayBoard;
            _hasDoorSensor = hasDoorSensor;
            _hasAcknowledge = hasAcknowledge;
        }

        /// <summary>
        /// Leaves every number at zero and every flag false until they are set.
        /// </summary>
        public StatusData() { }

        public int LastKeyNo
        {
            get { return _lastKeyNo; }
            set { _lastKeyNo = value; }
        }

        public int RecordCount
        {
            get { return _recordCount; }
            set { _recordCount = value; }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set { _isOpen = value; }
        }

        public bool HasRelayBoard
        {
            get { return _hasRelayBoard; }
            set { _hasRelayBoard = value; }
        }

        public bool HasDoorSensor
        {
            get { return _hasDoorSensor; }
            set { _hasDoorSensor = value; }
        }

        public bool HasAcknowledge
        {
            get { return _hasAcknowledge; }
            set { _hasAcknowledge = value; }
        }

        /// <summary>
        /// A cleared bit means present. For input 0x05, bits 0 and 2 are set, so HasRelayBoard and
        /// HasAcknowledge become false while HasDoorSensor becomes true; higher bits are ignored.
        /// </summary>
        public void SetStatusData(int strStatusData)
        {
            HasRelayBoard = ((strStatusData & 0x01) == 0);
            HasDoorSensor = ((strStatusData & 0x02) == 0);
            HasAcknowledge = ((strStatusData & 0x04) == 0);
        }
    }
}
