// Stand-in for the UHF reader vendor's SDK (MR6100, MR6100Api), which can't be had here: only the
// members that TorleTor calls, each doing its work on the simulated reader in UhfReader.cs.
// TcpConnectReader connects only to the address and port set there; the other calls need that
// connection. Calls answer SUCCESS_RETURN or an error code.
using System;
using System.Linq;

namespace MR6100Api
{
    public class MR6100Api
    {
        public const int SUCCESS_RETURN = 0;
        private const int NotConnected = 1;
        private const int NoReader = 2;

        public static int PortType;

        private UhfReaderState _reader;

        public bool isNetWorkConnect(string _deviceIp)
        {
            return UhfReaderState.Load().Address == _deviceIp;
        }

        public int TcpConnectReader(string _deviceIp, int _devicePort)
        {
            var reader = UhfReaderState.Load();
            if (reader.Address != _deviceIp || reader.Port != _devicePort)
                return NoReader;
            _reader = reader;
            PortType = 1;
            return SUCCESS_RETURN;
        }

        public int TcpCloseConnect()
        {
            if (_reader == null) return NotConnected;
            _reader = null;
            return SUCCESS_RETURN;
        }

        public int GetFirmwareVersion(int deviceId, ref byte versionMajor, ref byte versionMinor)
        {
            if (_reader == null) return NotConnected;
            versionMajor = _reader.FirmwareMajor;
            versionMinor = _reader.FirmwareMinor;
            return SUCCESS_RETURN;
        }

        /// <summary>Writes each tag in the field as a row of _tagData.</summary>
        public int EpcMultiTagIdentify(int deviceId, ref byte[,] _tagData, ref int tagCount, ref byte filter)
        {
            if (_reader == null) return NotConnected;
            tagCount = 0;
            foreach (var tag in _reader.Tags.Take(_tagData.GetLength(0)))
            {
                for (var i = 0; i < _tagData.GetLength(1) && 2 * i + 2 <= tag.Length; i++)
                    _tagData[tagCount, i] = Convert.ToByte(tag.Substring(2 * i, 2), 16);
                tagCount++;
            }
            return SUCCESS_RETURN;
        }
    }
}

namespace MR6100
{
    internal static class Placeholder
    {
    }
}
