using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    public class NetPlus
    {
        #region Constants

        private const int MaxRetryCout = 10;

        #endregion

        #region Property
        public string IpAddress { get; set; }
        #endregion

        #region Field
        private UdpClient _udpClient; 
        #endregion
        #region Constructor
        public NetPlus(string ipAddress)
        {
            IpAddress = ipAddress;
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Connect To Device
        /// </summary>
        /// <returns>True if Connected to Device</returns>
        public bool Connect()
        {
            try
            {
                // A UdpClient that already exists is reused. Connecting UDP only fixes the remote
                // endpoint and sends nothing, so true here does not prove the device is reachable.
                if (_udpClient != null && _udpClient.Client.Connected) return true;
                _udpClient = new UdpClient();
                // The device is always reached on UDP port 64000.
                _udpClient.Connect(IpAddress, 64000);
                return true;
            }
            catch
            {
                _udpClient = null;
                return false;
            }
        }

        /// <summary>
        /// Disconnect from Device
        /// </summary>
        public void Disconnect()
        {
            if (_udpClient != null)
            {
                _udpClient.Close();
                _udpClient = null;
            }
        }
        
        /// <summary>
        /// Send Command to Device
        /// </summary>
        /// <param name="command">Command</param>
        /// <returns>Is Send success</returns>
        private bool SendCommand(byte[] command)
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    _udpClient.Send(command, command.Length);
                    return true;
                }
                catch
                {
                    return false;
                }
            } 
            return false;
        }

        /// <summary>
        /// Receive and Get Result from Device
        /// </summary>
        /// <returns></returns>
        private byte[] GetResult()
        {
            if (_udpClient != null && _udpClient.Client.Connected)
            {
                try
                {
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    var isError = false;
                    byte[] receive = null;
                    // The outer loop ends only when a wait times out. It keeps receiving and
                    // returns the last datagram that arrived before about 10 × 50 ms of silence.
                    // When nothing arrives at all, the result is null.
                    while (!isError)
                    {
                        var reTry = 0;
                        while (_udpClient.Available == 0)
                        {
                            if (_udpClient.Available == 0)
                            {
                                reTry++;
                                if (reTry >= MaxRetryCout) { isError = true; break; }
                            }
                            Thread.Sleep(50);
                            // DoEvents keeps the Windows Forms UI responsive during the wait, but
                            // it allows re-entrant UI events while this call is in progress.
                            Application.DoEvents();
                        }
                        if(!isError)
                            receive = _udpClient.Receive(ref ep);
                    }
                    return receive;
                }
                catch
                {
                    return null;
                }
            } 
            return null;
        }

        /// <summary>
        /// Create byte[] from parameter
        /// </summary>
        /// <param name="commandCode">Code of Command</param>
        /// <param name="data">Data of Command</param>
        /// <returns>byte[] of given values</returns>
        private static byte[] CreateCommandPacket(ushort commandCode, byte[] data)
        {
            const int packetSize = 16;

            var command = new byte[packetSize];
            // Layout of the 16 bytes: big-endian command code in bytes 0 and 1, zeros in bytes 2
            // and 3, data from byte 4, and the checksum in bytes 14 and 15. Data longer than 10
            // bytes would overwrite the checksum slots or throw.
            command[0] = (byte)(commandCode >> 8);
            command[1] = (byte)commandCode;
            command[2] = 0;
            command[3] = 0;
            
            if (data != null)
            {
                Array.Copy(data, 0, command, 4, data.Length);
            }

            // Calculate checkSum of first 14 byte
            ushort checkSum = 0;
            // The XOR covers bytes 0 to 13 and fits in one byte, so byte 14 is always 0.
            for (int i = 0; i < (packetSize - 2); i++)
            {
                checkSum ^= command[i];
            }

            command[14] = (byte)(checkSum >> 8);
            command[15] = (byte)(checkSum);

            return command;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Return Ip Of Device
        /// </summary>
        /// <returns>Current Ip Address</returns>
        public string GetIpAddress()
        {
            
            if (!SendCommand(CreateCommandPacket(0x1FE, null)))
                throw new HardwareException("Error in Device connection");

            // The reply is a command packet whose data, from byte 4, is the module's address.
            var result = GetResult();
            return result == null ? string.Empty : new IPAddress(new[] { result[4], result[5], result[6], result[7] }).ToString();

        }

        /// <summary>
        /// Checks Weather Given Result is According to Data
        /// </summary>
        /// <param name="data">Data to Compare Result</param>
        /// <param name="result">Result Have Got From Device</param>
        /// <returns>True if Result is According to Data</returns>
        private static bool IsResultOk(byte[] data, byte[] result)
        {
            // Only the first data.Length bytes are compared. A shorter result throws.
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != result[i])
                    return false;
            }
            return true;
        }
        
        /// <summary>
        /// Sets the Address of Device
        /// </summary>
        /// <param name="newIpAddress">Ip Address</param>
        /// <returns>True if Command was Successful</returns>
        public bool SetIpAddress(string newIpAddress)
        {
            var ipValue = new byte[10];
            var tmpValues = newIpAddress.Split(new[] { '.' });
            // The address must have at least four dot-separated parts in the range 0 to 255, or
            // parsing throws. Bytes 4 to 9 stay zero, so the comparison also expects zeros there.
            for (int i = 0; i < 4; ++i)
            {
                ipValue[i] = byte.Parse(tmpValues[i]);
            }

            if (!SendCommand(CreateCommandPacket(0x1FE, ipValue)))
                throw new HardwareException("Error in Device connection");
            
            var result = GetResult();
            
            return result != null && IsResultOk(ipValue, result);
        }

        #endregion
    }
}
