/*
 * Represents one HDLC-style frame in two forms. A built packet holds data, addresses and flag bits
 * and is serialised by GetHdlcBytes. A received packet wraps unescaped bytes, and its properties
 * read straight from them. The unescaped layout is source, destination, status flags, data length
 * (low byte, then high), the data, and a CRC over everything before it, low byte first. That makes
 * it seven bytes longer than the data. On the wire it sits between 0x7E flags with 0x7D and 0x7E
 * escaped, so Parse unescapes before checking length and CRC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorleTor
{
    public class HdlcPacket
    {
        public const int Int40ByteLength = 5;

        private readonly List<byte> _data = new List<byte>();
        /// <summary>
        /// Non-null only for received packets. When it is set, the address, flag and length
        /// properties come from it instead of from the fields below.
        /// </summary>
        private byte[] _rawBytes;
        private byte _sourceAddress;
        private byte _destAddress;
        private readonly bool _ack;
        private readonly bool _nack;
        private readonly bool _busy;
        private readonly bool _session;


        public HdlcPacket(byte[] rawBytes)
        {
            _rawBytes = rawBytes;
        }
        public HdlcPacket(IEnumerable<byte> data, byte sourceAddress, byte destinationAddress, bool ack, bool nack, bool busy, bool session)
        {
            _data.AddRange(data);
            _sourceAddress = sourceAddress;
            _destAddress = destinationAddress;
            _ack = ack;
            _nack = nack;
            _busy = busy;
            _session = session;
        }
        public HdlcPacket(IEnumerable<byte> data, byte sourceAddress, byte destAddress)
            : this(data, sourceAddress, destAddress, false, false, false, false)
        {
        }
        public HdlcPacket(string data, byte sourceAddress, byte destAddress)
            : this(Encoding.GetEncoding(1252).GetBytes(data), sourceAddress, destAddress)
        {
        }


        /// <summary>
        /// A reflected CRC-16 with initial value 0xFFFF and polynomial 0xA001. count is an end
        /// index; it equals a length only because callers pass offset 0.
        /// </summary>
        private static UInt16 CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            UInt16 wCRCin = 0xffff;

            int c = offset;
            while (c < count)
            {
                wCRCin ^= buffer[c];
                for (int i = 0; i < 8; i++)
                {
                    ushort temp = wCRCin;
                    wCRCin >>= 1;
                    if ((temp & 0x01) != 0)
                    {
                        wCRCin ^= 0xa001;
                    }
                }
                c++;
            }

            return (wCRCin);
        }
        /// <summary>
        /// Empty input returns false. Otherwise the last two bytes must hold the CRC of the rest,
        /// low byte first.
        /// </summary>
        private static bool PacketCrcIsValid(IList<byte> buffer)
        {
            if (buffer.Count == 0)
            {
                return false;
            }
            UInt16 crc = CreateCrc16(buffer, 0, buffer.Count - 2);
            byte crcHigh = (byte)((crc >> 8) & 0xFF);
            byte crcLow = (byte)(crc & 0xFF);
            int index = buffer.Count - 2;
            return buffer[index] == crcLow && buffer[index + 1] == crcHigh;
        }
        public static bool GetPacketCrcIsValid(IList<byte> buffer)
        {
            return PacketCrcIsValid(buffer);
        }

        /// <summary>
        /// offset and count describe the whole frame, and its first and last bytes, the 0x7E flags,
        /// are skipped. An escape byte consumes the byte after it, so 7E 01 7D 5E 02 7E gives 01 7E
        /// 02. A 0x7D followed by anything other than 0x5D or 0x5E drops both bytes.
        /// </summary>
        public static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
        {
            var packet = new List<byte>();
            for (int i = 1; i < count - 1; i++)
            {
                if (buffer[i + offset] == 0x7D)
                {
                    i++;
                    byte tmpByte = buffer[i + offset];
                    switch (tmpByte)
                    {
                        case 0x5D:
                            packet.Add(0x7D);
                            break;
                        case 0x5E:
                            packet.Add(0x7E);
                            break;
                    }
                }
                else
                {
                    packet.Add(buffer[i + offset]);
                }
            }
            return packet.ToArray();
        }
        /// <summary>
        /// Example: {0x01, 0x7E, 0x7D} becomes 7E 01 7D 5E 7D 5D 7E.
        /// </summary>
        public static byte[] BytesToHdlc(IEnumerable<byte> buffer)
        {
            var packet = new List<byte> { 0x7E };
            
            foreach (var c in buffer)
                switch (c)
                {
                    case 0x7D:
                        packet.Add(0x7D);
                        packet.Add(0x5D);
                        break;

                    case 0x7E:
                        packet.Add(0x7D);
                        packet.Add(0x5E);
                        break;

                    default:
                        packet.Add(c);
                        break;
                }

            packet.Add(0x7E);
            return packet.ToArray();
        }

        /// <summary>
        /// Each flag getter reads its own bit of the received status byte. For a built packet all
        /// four return false even when the constructor set the flag; those flags only reach the
        /// wire through GetHdlcBytes.
        /// </summary>
        public bool Ack
        {
            get
            {
                if (_rawBytes == null) return false;
                return ((_rawBytes[2] & 0x01) == 0x01);
            }
        }
        public bool Nack
        {
            get
            {
                if (_rawBytes == null) return false;
                return ((_rawBytes[2] & 0x02) == 0x02);
            }
        }
        public bool Busy
        {
            get
            {
                if (_rawBytes == null) return false;
                return ((_rawBytes[2] & 0x04) == 0x04);
            }
        }
        public bool Session
        {
            get
            {
                if (_rawBytes == null) return false;
                return ((_rawBytes[2] & 0x08) == 0x08);
            }
        }

        /// <summary>
        /// For a received packet the getter ignores any value set and returns byte 0.
        /// </summary>
        public byte SourceAddress
        {
            get
            {
                if (_rawBytes == null) return _sourceAddress;
                return _rawBytes[0];
            }
            set
            {
                _sourceAddress = value;
            }
        }
        public byte DestinationAddress
        {
            get
            {
                if (_rawBytes == null) return _destAddress;
                // The received form reads byte 1, the byte after the source address.
                return _rawBytes[1];
            }
            set
            {
                _destAddress = value;
            }
        }



        public int DataLength
        {
            get
            {
                if (_rawBytes == null) return _data.Count;
                // Little-endian: the bytes 0x05 0x00 give 5.
                return (_rawBytes[4] << 8) | (_rawBytes[3]);
            }
        }

        public void AddData(byte data)
        {
            _data.Add(data);
        }
        public void AddRangeData(byte[] data)
        {
            _data.AddRange(data);
        }

        /// <summary>
        /// Status bits are ack 0x01, nack 0x02, busy 0x04 and session 0x08. The length field holds
        /// only the low 16 bits of the data count. The CRC covers the five header bytes and the
        /// data and is appended low byte first; the whole run is then escaped and framed.
        /// </summary>
        public byte[] GetHdlcBytes()
        {
            byte statusRequestByte = 0x00;
            if (_ack) { statusRequestByte |= 0x01; }
            if (_nack) { statusRequestByte |= 0x02; }
            if (_busy) { statusRequestByte |= 0x04; }
            if (_session) { statusRequestByte |= 0x08; }

            var hdlc = new List<byte>
                       {
                           SourceAddress,
                           DestinationAddress,
                           statusRequestByte,
                           (byte) (_data.Count & 0xFF),
                           (byte) ((_data.Count >> 8) & 0xFF)
                       };
            hdlc.AddRange(_data);
            UInt16 crc = CreateCrc16(hdlc, 0, hdlc.Count);
            hdlc.Add((byte)(crc & 0xFF));
            hdlc.Add((byte)((crc >> 8) & 0xFF));
            return BytesToHdlc(hdlc);
        }

        public byte[] GetData()
        {
            if (_rawBytes != null)
            {
                // Received data is copied from index 5, after the five header bytes, for
                // DataLength bytes.
                byte[] data = new byte[DataLength];
                Array.Copy(_rawBytes, 5, data, 0, DataLength); //5 = 3 + 2 

                // A reply whose data starts with 08 25 FE A9 raises DeviceLoginExeption instead of
                // being returned.
                if (data.Length >= 4)
                    if (data[0] == 0x08 && data[1] == 0x25 && data[2] == 0xFE && data[3] == 0xA9)
                    {
                        throw new TorleTor.Exceptions.DeviceLoginExeption("Device needed login  ...");
                    }
                return data;
            }
            // For a built packet the collected data is returned as a new array.
            return _data.ToArray();
        }


        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            byte[] rawBytes = HdlcToBytes(buffer, offset, count);
            var packet = new HdlcPacket(rawBytes);

            // Five header bytes plus two CRC bytes mean the unescaped length must be exactly
            // DataLength + 7. A frame too short to hold the header fails inside DataLength with an
            // index error instead.
            if (rawBytes.Length - 7 != packet.DataLength)
            {
                // The message is the whole buffer as code page 1252 text, not only the
                // offset..count slice.
                throw new InvalidDataInRecordException(Encoding.GetEncoding(1252).GetString(buffer));
            }
            if (!PacketCrcIsValid(rawBytes))
            {
                throw new InvalidDataInRecordException(Encoding.GetEncoding(1252).GetString(buffer));
            }
            return packet;
        }

        /// <summary>
        /// Any exception from Parse, index errors on short input included, becomes false with
        /// result null.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception)
            {
                result = null;
            }
            return false;
        }

    }
}
