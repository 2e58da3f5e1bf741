/*
 * Each test starts a loopback server from the TibboDS, NetPlus, OnlineEncoder or TextClock
 * library, drives the matching TorleTor module against it, and stops the server in finally so a
 * failed assertion does not leave a listener running. The TibboDS tests cover three things:
 * discovery, settings that are accepted only after login, and a protected Clock whose traffic
 * passes through the module to a text clock. The NetPlus test reads the module's address and
 * checks what setting it returns, with and without a server. The OnlineEncoder tests collect
 * pushed cards through the record event, first over TCP and then over a serial bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using NetPlus;
using OnlineEncoder;
using TextClock;
using TibboDS;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>TibboDS, TibboDSManager, NetPlus and OnlineEncoder against their stand-ins on 127.0.0.1.</summary>
    public class NetworkModuleTests
    {
        /// <summary>
        /// Builds a server on the given state and starts it; stopping it is left to the caller, as
        /// the tests do in finally.
        /// </summary>
        private static TibboDSServer Tibbo(TibboDSState state)
        {
            var server = new TibboDSServer(state);
            server.Start();
            return server;
        }

        [Fact]
        public void ATibboDSIsFoundAndKeepsEachSettingOnlyAfterItsLogin()
        {
            // The password has six characters, so the later login with "1234567" can only succeed
            // if the seventh is dropped.
            var state = new TibboDSState { DataPort = 0, Password = "123456" };
            var server = Tibbo(state);
            try
            {
                // Single() also asserts that exactly one device answers discovery on the loopback
                // address.
                var found = TibboDSManager.ActiveDevices(IPAddress.Loopback).Single();
                Assert.Equal(new object[] { "0.36.119.87.1.39", "127.0.0.1", "site", "clock", DSProgrammingMode.OutOfBandUDP },
                    new object[] { found.MACAddress, found.IPAddress, found.OwnerName, found.DeviceName, found.ProgrammingMode });
                // A lookup at an address where nothing answers yields null rather than throwing.
                Assert.Null(TibboDSManager.GetTibboDSState(IPAddress.Parse("127.0.0.2")));

                var module = new TibboDS("");
                Assert.True(module.Connect("127.0.0.1"));
                // Before any login, a setting is refused, and a login with the wrong password
                // fails too.
                Assert.False(module.SetConnectionTimeout(45));
                Assert.False(module.Login("9999"));
                // Only the first six characters of a password are sent.
                Assert.True(module.Login("1234567"));
                // After login, each setting is kept by the server in order, and the test expects
                // them as name plus value: timeout 120 as SCT99, packet length 0 as SML1 and 19200
                // baud as SBR3.
                Assert.True(module.SetConnectionTimeout(120));
                Assert.True(module.SetMaximumPacketLength(0));
                Assert.True(module.SetBaudrate(BaudrateMode.B19200));
                Assert.Equal(BaudrateMode.B19200, module.GetBaudrate());
                Assert.Equal(new[] { "SCT99", "SML1", "SBR3" }, state.Settings.Select(s => s.Name + s.Value));
                Assert.True(module.Reset());
                // The test expects a setting sent after Reset to be refused.
                Assert.False(module.SetFlowControl(true));
                module.Disconnect();
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AProtectedConnectionLogsInThroughTheModuleToTheClockBehindIt()
        {
            // The text clock listens on a port of its own, and that port becomes the TibboDS
            // target, so data sent to the module's data port reaches the clock.
            var clock = new TextClockServer(0, new TextClockState());
            clock.Start();
            var state = new TibboDSState { DataPort = 0, Password = "1234", Target = "127.0.0.1:" + clock.Port };
            var server = Tibbo(state);
            try
            {
                // Builds a Clock over a protected TibboDS connection with the given password. The
                // login is checked only at the first command: the good password returns the
                // clock's model and serial, and the wrong one throws TibboDSLoginException from
                // GetModel.
                Func<string, Clock> behind = password => new Clock(new TCPIPConnection("127.0.0.1", server.DataPort, 3000, 3000)
                    { IsProtected = true, NetworkModuleType = NetworkModuleType.TibboDS, Password = password }, ProtocolType.RS232, 1, ProtocolType.Hdlc);
                var good = behind("1234");
                Assert.Equal("ST-232", good.GetModel());
                Assert.Equal("40012345", good.GetSerial());
                good.Disconnect();
                var wrong = behind("9999");
                Assert.Throws<TibboDSLoginException>(() => wrong.GetModel());
            }
            finally
            {
                server.Stop();
                clock.Stop();
            }
        }

        [Fact]
        public void NetPlusReadsTheModulesAddressAndSetIpAddressOnlyComparesTheReply()
        {
            var server = new NetPlusServer(new NetPlusState { IpAddress = "192.168.1.120" });
            server.Start();
            try
            {
                var module = new TorleTor.NetPlus("127.0.0.1");
                Assert.True(module.Connect());
                Assert.Equal("192.168.1.120", module.GetIpAddress());
                // It sends the read command and compares the reply's first ten bytes, the command
                // code among them, so it never matches.
                Assert.False(module.SetIpAddress("192.168.1.120"));
                module.Disconnect();
            }
            finally
            {
                server.Stop();
            }
            // With the server stopped nothing answers, so Connect's result is ignored,
            // GetIpAddress yields an empty string and SetIpAddress returns false.
            var none = new TorleTor.NetPlus("127.0.0.1");
            none.Connect();
            Assert.Equal(string.Empty, none.GetIpAddress());
            var unanswered = new TorleTor.NetPlus("127.0.0.1");
            unanswered.Connect();
            Assert.False(unanswered.SetIpAddress("192.168.1.120"));
        }

        /// <summary>
        /// Subscribes before Connect and Start so no pushed record is missed. The list is locked
        /// both when the handler adds to it and when it is copied, because the handler may run off
        /// the test thread. 2.5 seconds covers two cards at the 200 ms interval with room to spare.
        /// </summary>
        private static List<string> Cards(TorleTor.OnlineEncoder encoder)
        {
            var cards = new List<string>();
            encoder.GetRecordRaised += (sender, e) => { lock (cards) cards.Add(e.RecordData.Data); };
            Assert.True(encoder.Connect());
            encoder.Start();
            Thread.Sleep(2500);
            encoder.Disconnect();
            lock (cards)
                return cards.ToList();
        }

        [Fact]
        public void TheOnlineEncoderReportsEachCardItPushes()
        {
            var state = new OnlineEncoderState { Cards = { "123456789", "98765432101" }, Interval = 200 };
            var server = new OnlineEncoderServer(0, state);
            server.Start();
            try
            {
                Assert.Equal(new[] { "123456789", "98765432101" }, Cards(new TorleTor.OnlineEncoder("127.0.0.1", server.Port)));
                // Nothing listens on port 1, so Connect returns false instead of throwing.
                Assert.False(new TorleTor.OnlineEncoder("127.0.0.1", 1).Connect());

                // Packets pushed back to back reach the network read together, and each is reported.
                state.Interval = 0;
                // The second encoder is expected to report only these three newly added cards, in
                // order.
                state.Cards.AddRange(new[] { "111222333", "44455566677", "777888999" });
                Assert.Equal(new[] { "111222333", "44455566677", "777888999" }, Cards(new TorleTor.OnlineEncoder("127.0.0.1", server.Port)));
                // The interval goes back to 200 before the serial part runs.
                state.Interval = 200;

                // On a serial line it takes only the 15-byte packets.
                state.Cards.AddRange(new[] { "555000111", "98765432101" });
                using (var bridge = new SerialBridge())
                {
                    // Joins COM11 to the server's port so the encoder can reach it by port name.
                    bridge.Join(11, server.Port, true);
                    // Of the two cards added, only the nine-digit one comes through the serial
                    // line.
                    Assert.Equal(new[] { "555000111" }, Cards(new TorleTor.OnlineEncoder("COM11", false)));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
