/*
 * Tests TCPIPConnection against a small HDLC server run on a background thread in the test, and
 * against a socket taken from a listener. ServeOneClient collects bytes into frames delimited by
 * 0x7E and answers each one. The commands it receives go into a shared list that the test checks
 * afterwards.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    public class TcpipConnectionTests
    {
        /// <summary>
        /// Reads whole HDLC frames from the client: a session request is granted, a command is
        /// answered with Success followed by the command's bytes reversed.
        /// </summary>
        private static void ServeOneClient(TcpListener listener, List<byte[]> commands)
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var frame = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    // Bytes that arrive before a frame's opening flag are skipped.
                    if (frame.Count == 0 && b != 0x7E) continue;
                    frame.Add((byte)b);
                    // A 0x7E closes the frame only once at least three bytes are held, so the
                    // opening flag itself does not end it.
                    if (b != 0x7E || frame.Count < 3) continue;
                    var packet = HdlcPacket.Parse(frame.ToArray(), 0, frame.Count);
                    frame.Clear();
                    byte[] answer;
                    if (packet.Session)
                    {
                        // A session request gets a session packet in reply.
                        answer = new HdlcPacket(new byte[] { 0x00 }, 2, 1, true, false, false, true).GetHdlcBytes();
                    }
                    else
                    {
                        var data = packet.GetData();
                        commands.Add(data);
                        var reply = new List<byte> { 0x00 };
                        // A command {0x51, 0x20} is answered with {0x00, 0x20, 0x51}.
                        for (var i = data.Length - 1; i >= 0; i--) reply.Add(data[i]);
                        answer = new HdlcPacket(reply, 2, 1).GetHdlcBytes();
                    }
                    // The loop ends when the client closes and ReadByte returns -1; the using
                    // block then disposes the client.
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        [Fact]
        public void SendsACommandAndReadsTheAnswer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Listening on port 0 and reading LocalEndpoint gives the port that was actually
            // bound.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var commands = new List<byte[]>();
            var server = new Thread(() => ServeOneClient(listener, commands)) { IsBackground = true };
            server.Start();

            var connection = new TCPIPConnection("127.0.0.1", port, 3000, 3000);
            var clock = new Clock(connection, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            var other = new TcpListener(IPAddress.Loopback, 0);
            other.Start();
            new Thread(() => ServeOneClient(other, new List<byte[]>())) { IsBackground = true }.Start();
            var second = new TCPIPConnection("127.0.0.1", ((IPEndPoint)other.LocalEndpoint).Port, 3000, 3000);
            // The Clock object is not kept; building it on the second connection is all this line
            // is for.
            new Clock(second, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            try
            {
                var answer = connection.SendCommandAndGetHdlcResult(new byte[] { 0x51, 0x20 });
                Assert.Equal(new byte[] { 0x00, 0x20, 0x51 }, answer);
                // The server recorded exactly one command, with its bytes as sent.
                Assert.Equal(new byte[] { 0x51, 0x20 }, Assert.Single(commands));

                // A connection to another port of the same host leaves the first one's socket open.
                Assert.Equal(new byte[] { 0x00, 0x21 }, second.SendCommandAndGetHdlcResult(new byte[] { 0x21 }));
                // The first connection still answers after the second one's exchange, which shows
                // its socket stayed open.
                Assert.Equal(new byte[] { 0x00, 0x22 }, connection.SendCommandAndGetHdlcResult(new byte[] { 0x22 }));
            }
            finally
            {
                connection.Disconnect();
                second.Disconnect();
                listener.Stop();
                other.Stop();
            }
        }

        [Fact]
        public void AnAcceptedSocketConnectedAgainStaysOpen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                // Wraps a socket that the listener accepted and is already connected; calling
                // Connect on it must leave it connected.
                var accepted = new TCPIPConnection(listener.AcceptSocket());
                accepted.Connect();
                Assert.True(accepted.Connected);
                accepted.Disconnect(false);
            }
            listener.Stop();
        }
    }
}
