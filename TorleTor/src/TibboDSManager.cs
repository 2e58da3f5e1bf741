/*
 * Finds devices by sending the one-character echo command "X" as a UDP datagram to port 32767.
 * Each reply that TibboDS.TryPars accepts becomes a TibboDS whose IPAddress is the sender's
 * address. Replies are awaited by polling every 200 ms while pumping Windows Forms messages, and
 * waiting stops after ten empty polls, about two seconds of silence. Replies that fail to parse
 * are skipped and the wait starts over.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace TorleTor
{
    public class TibboDSManager
    {
        private const string BroadcastEchoCommand = "X";
        private const int MaxRetryCout = 10;

        public static IEnumerable<TibboDS> ActiveDevices()
        {
            // IPAddress.Broadcast targets every host on the local network.
            return ActiveDevices(IPAddress.Broadcast);
        }
        /// <summary>
        /// Returns the first parsable reply from the given address. Returns null after about two
        /// seconds without a reply or on any exception.
        /// </summary>
        public static TibboDS GetTibboDSState(IPAddress ipAddress)
        {
            var Encoder = Encoding.GetEncoding(1252);

            UdpClient UDPScaner = new UdpClient();
            UDPScaner.EnableBroadcast = true;
            IPEndPoint ServerEP = new IPEndPoint(ipAddress, 32767);
            try
            {
                byte[] Data1 = Encoder.GetBytes(BroadcastEchoCommand);
                UDPScaner.Send(Data1, Data1.Length, ServerEP);
                while (true)
                {
                    int IR = 0;
                    while (UDPScaner.Available == 0)
                    {
                        if (UDPScaner.Available == 0)
                        {
                            IR++;
                            if (IR >= MaxRetryCout)
                            {
                                return null;
                            }
                        }
                        System.Threading.Thread.Sleep(200);
                        System.Windows.Forms.Application.DoEvents();
                    }
                    // Receive overwrites ServerEP with the sender's endpoint, which is where the
                    // device's IPAddress comes from.
                    Data1 = UDPScaner.Receive(ref ServerEP);
                    TibboDS tibboDS;
                    if (TibboDS.TryPars(Encoder.GetString(Data1), out tibboDS))
                    {
                        tibboDS.IPAddress = ServerEP.Address.ToString();
                        return tibboDS;
                    }
                    Application.DoEvents();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A lazy iterator, so the echo is sent only when enumeration begins. Each parsable reply
        /// is yielded as it arrives, and the sequence ends after about two seconds without a reply.
        /// A device that answers twice is yielded twice. Socket exceptions are not caught here and
        /// reach the code that enumerates.
        /// </summary>
        public static IEnumerable<TibboDS> ActiveDevices(IPAddress broadcastAddress)
        {
            var Encoder = Encoding.GetEncoding(1252);

            UdpClient UDPScaner = new UdpClient();
            UDPScaner.EnableBroadcast = true;
            IPEndPoint ServerEP = new IPEndPoint(broadcastAddress, 32767);
            byte[] Data1 = Encoder.GetBytes(BroadcastEchoCommand);
            UDPScaner.Send(Data1, Data1.Length, ServerEP);
            while (true)
            {
                int IR = 0;
                while (UDPScaner.Available == 0)
                {
                    if (UDPScaner.Available == 0)
                    {
                        IR++;
                        if (IR >= MaxRetryCout)
                        {
                            yield break;
                        }
                    }
                    System.Threading.Thread.Sleep(200);
                    System.Windows.Forms.Application.DoEvents();
                }
                Data1 = UDPScaner.Receive(ref ServerEP);
                TibboDS tibboDS;
                if (TibboDS.TryPars(Encoder.GetString(Data1), out tibboDS))
                {
                    tibboDS.IPAddress = ServerEP.Address.ToString();
                    yield return tibboDS;
                }
                Application.DoEvents();
            }
        }
    }
}
