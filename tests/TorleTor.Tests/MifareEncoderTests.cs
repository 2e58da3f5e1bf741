/*
 * Drives MifareEncoder through a serial port that SerialBridge joins to an in-process card reader
 * server. The reader's field holds two cards. Only the first card has sector 2 configured, with
 * its own keys. The reader is created once per test and shared with the SelectCard helper. Dispose
 * disconnects it before stopping the server and then the bridge.
 */
using System;
using System.IO.Ports;
using System.Linq;
using MifareReader;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>MifareEncoder on a serial port that socat joins to the reader stand-in, two cards in its field.</summary>
    public class MifareEncoderTests : IDisposable
    {
        private readonly SerialBridge _bridge = new SerialBridge();
        private readonly MifareReaderState _state = new MifareReaderState();
        private readonly MifareReaderServer _server;
        private readonly MifareEncoder _reader;

        public MifareEncoderTests()
        {
            var first = new MifareCard { Uid = "1A2B3C4D" };
            first.Sectors.Add(new MifareSector { Number = 2, KeyA = "A0A1A2A3A4A5", KeyB = "B0B1B2B3B4B5" });
            _state.Cards.Add(first);
            _state.Cards.Add(new MifareCard { Uid = "5E6F7081" });
            _server = new MifareReaderServer(0, _state);
            _server.Start();
            _bridge.Join(6, _server.Port);
            // Port 6 is the port joined to the server above, opened at 9600 baud with no parity.
            _reader = new MifareEncoder(new SerialConnection(6, 9600, Parity.None, 3000, 3000));
        }

        public void Dispose()
        {
            _reader.Disconnect();
            _server.Stop();
            _bridge.Dispose();
        }

        /// <summary>
        /// Request, AntiColision and Select have to run in that order to pick a card. The helper
        /// returns 0 if Request or Select fails.
        /// </summary>
        private long SelectCard()
        {
            MifareClass type;
            short size;
            if (!_reader.Request(out type)) return 0;
            var uid = _reader.AntiColision();
            return _reader.Select(uid, out size) ? uid : 0;
        }

        [Fact]
        public void EachCardIsSelectedUntilAllAreHaltedAndAResetBringsThemBack()
        {
            // The first card's hex UID 1A2B3C4D comes back as the number 0x1A2B3C4D.
            Assert.Equal(0x1A2B3C4D, SelectCard());
            Assert.True(_reader.Halt());
            Assert.Equal(0x5E6F7081, SelectCard());
            Assert.True(_reader.Halt());
            MifareClass type;
            // Once both cards are halted, Request finds none until Reset.
            Assert.False(_reader.Request(out type));
            Assert.True(_reader.Reset());
            Assert.Equal(0x1A2B3C4D, SelectCard());
            Assert.Equal("GNetPlus Mifare Sim 1.00", _reader.Version);
        }

        [Fact]
        public void ABlockIsReadAndWrittenOnlyInASectorOpenedWithItsKey()
        {
            SelectCard();
            // Sector 2 is configured with other keys, so this key fails and block 8 in sector 2
            // reads as null.
            Assert.False(_reader.AuthenticatePlusKey(MifareDeviceKeyType.KeyA, 2, "FFFFFFFFFFFF"));
            Assert.Null(_reader.ReadBlock(8));
            // SaveKey stores the key in the reader, and Authenticate then uses the stored key
            // without being given it.
            Assert.True(_reader.SaveKey(MifareDeviceKeyType.KeyB, 2, "B0B1B2B3B4B5"));
            Assert.True(_reader.Authenticate(MifareDeviceKeyType.KeyB, 2));
            var data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            Assert.True(_reader.WriteBlock(9, data));
            Assert.Equal(data, _reader.ReadBlock(9));
            // Block 4 belongs to sector 1, which was not opened, and block 64 is past the last
            // block of a 64-block card.
            Assert.Null(_reader.ReadBlock(4));
            Assert.Null(_reader.ReadBlock(64));
        }

        [Fact]
        public void AValueBlockIsIncrementedAndDecremented()
        {
            SelectCard();
            // Sector 1 has no keys set in the state, and this key opens it, while sector 2
            // rejected the same key.
            Assert.True(_reader.AuthenticatePlusKey(MifareDeviceKeyType.KeyA, 1, "FFFFFFFFFFFF"));
            int value;
            // Block 5 is not a value block until CreateValueBlock runs.
            Assert.False(_reader.ReadValue(5, out value));
            Assert.True(_reader.CreateValueBlock(5));
            Assert.True(_reader.SetValue(5, MifareOperation.Increment, 300));
            Assert.True(_reader.SetValue(5, MifareOperation.Decrement, 420));
            Assert.True(_reader.ReadValue(5, out value));
            // Starting from 0: plus 300, then minus 420, gives -120.
            Assert.Equal(-120, value);
        }

        [Fact]
        public void TheFactoryKeyIsBlankUntilWritten()
        {
            byte[] key;
            Assert.True(_reader.ReadFactory(out key));
            Assert.Equal(new byte[4], key);
            Assert.Equal(MifareStatus.SUCCESS, _reader.WriteFactory(new byte[] { 0x11, 0x22, 0x33, 0x44 }));
            Assert.True(_reader.ReadFactory(out key));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, key);
            // A one-byte factory key is refused with CMD_ERR.
            Assert.Equal(MifareStatus.CMD_ERR, _reader.WriteFactory(new byte[] { 0x11 }));
        }
    }
}
