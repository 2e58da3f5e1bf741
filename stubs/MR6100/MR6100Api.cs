// Stand-in for the UHF reader vendor's SDK (MR6100, MR6100Api), which can't be had here: only the
// members that TorleTor calls. A member not yet filled throws NotImplementedException.
using System;

namespace MR6100Api
{
    public class MR6100Api
    {
        public const int SUCCESS_RETURN = 0;

        public static int PortType;

        public int GetFirmwareVersion(int deviceId, ref byte versionMajor, ref byte versionMinor)
        {
            throw new NotImplementedException();
        }

        public int TcpCloseConnect()
        {
            throw new NotImplementedException();
        }

        public bool isNetWorkConnect(string _deviceIp)
        {
            throw new NotImplementedException();
        }

        public int EpcMultiTagIdentify(int deviceId, ref byte[,] _tagData, ref int tagCount, ref byte filter)
        {
            throw new NotImplementedException();
        }

        public int TcpConnectReader(string _deviceIp, int _devicePort)
        {
            throw new NotImplementedException();
        }
    }
}

namespace MR6100
{
    internal static class Placeholder
    {
    }
}
