/*
 * Abstract base for the framing used to send commands to devices and read their replies.
 * Subclasses override EncodePacket to frame outgoing commands, FilterNoises to trim stray leading
 * bytes, GetPacketData to strip reply framing and DecodePacket to check or rewrite a packet. The
 * defaults here either pass data through or throw NotImplementedException. Shared helpers compute
 * an XOR checksum, search for byte patterns and run a noise filter that realigns a receive buffer
 * on 0x01 start bytes or a known text reply.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TorleTor
{
    public abstract class Protocol
    {
        /// <summary>
        /// Runs of 0x01 used to find where a reply starts.
        /// </summary>
        private readonly byte[] BRIRARIAPattern3 = {1, 1, 1},
            BRIRARIAPattern2 = {1, 1};

        /// <summary>
        /// Text replies used when the buffer holds no 0x01 at all. They are tried in list order and
        /// the first one found wins.
        /// </summary>
        private readonly string[] BRIRARIAValidResponses = new[]
        {
            "PERSIAN", "ENGLISH", "ARABIC", "SOLAR", "CHRIST", "ENABLE", "DISABLE", "BAUD OK", "INF OK",
            "ADR OK", "LNG OK", "CALENDAR OK", "DLS OK", "RPT OK", "YES", "NO", "VAL OK", "PASS OK", "IDN OK",
            "VER OK", "STB OK", "PFS OK", "NORMAL", "RESERVE", "RESERVE OK", "PR1FISH OK", "FREES OK", "PCFAIL OK",
            "MF OK", "INHIBIT", "ONLINE", "ANYWAY", "PXRID OK", "ID35", "ID6H", "ID8", "OK", "!", "G", "B", "Y", "N",
            "R", "E", "F", "I"
        };

        private Hardware _owner;

        public Hardware Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public virtual byte[] EncodePacket(string command)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] EncodePacket(byte[] command)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// XORs bytes into a seed of 1 and stops at the byte just before the first 0x0D, so neither
        /// that byte nor the CR is included. The last byte is never included. For example, {0x41,
        /// 0x42, 0x0D} gives 1 ^ 0x41 = 0x40.
        /// </summary>
        public byte CalculateCheckSum(byte[] buf)
        {
            byte checksum = 1;
            for (int i = 0; i < buf.Length - 1; i++)
            {
                if (buf[i + 1] == 0x0d)
                    return checksum;
                checksum ^= buf[i];
            }
            return checksum;
        }

        public virtual bool DecodePacket(ref byte[] Buf)
        {
            return true;
        }

        /// <summary>
        /// Scans from Offset for the first complete match that fits before length, returning its
        /// index or -1. After a mismatch at pattern offset j, the scan moves j + 1 positions, which
        /// cannot skip a match for the all-0x01 patterns.
        /// </summary>
        protected int FindPatternIndex(byte[] buffer, int Offset, int length, byte[] searchPattern)
        {
            int count = Offset;
            bool isMatch = false;

            while (count <= length - searchPattern.Length)
            {
                isMatch = true;

                int j;
                for (j = 0; j < searchPattern.Length; j++)
                {
                    if (buffer[count + j] != searchPattern[j])
                    {
                        isMatch = false;
                        break;
                    }
                }
                if (isMatch) break;

                count += j + 1;
            }

            return isMatch ? count : -1;
        }

        /// <summary>
        /// Shifts the buffer left in place so it starts at a likely packet start, reducing
        /// dataLength by the amount removed. The searches run in order, and the first one that
        /// moves data returns.
        /// </summary>
        protected virtual void BRIRARIAFilterNoises(byte[] Buf, ref int dataLength, bool Is485)
        {
            // A lone leading 0x01, or a leading pair of 0x01 followed by something else, is
            // removed first.
            if (dataLength > 1 && Buf[0] == 0x01 && Buf[1] != 0x01)
            {
                dataLength--;
                Array.Copy(Buf, 1, Buf, 0, dataLength);
            }
            else if (dataLength > 2 && Buf[0] == 0x01 && Buf[1] == 0x01 && Buf[2] != 0x01)
            {
                dataLength = dataLength - 2;
                Array.Copy(Buf, 2, Buf, 0, dataLength);
            }

            // For example, {7, 1, 1, 1, ...} becomes {1, 1, 1, ...} with dataLength reduced by 1.
            // A run already at index 0 leaves the buffer unchanged here.
            int searchResult = FindPatternIndex(Buf, 0, dataLength, BRIRARIAPattern3);
            if (searchResult > 0)
            {
                dataLength -= searchResult;
                Array.Copy(Buf, searchResult, Buf, 0, dataLength);
                return;
            }

            //پاک کردن نویز های بین کاراکترهای0x01 0x01 
            searchResult = FindPatternIndex(Buf, 0, dataLength, BRIRARIAPattern2);
            if (searchResult > 0)
            {
                dataLength -= searchResult;
                Array.Copy(Buf, searchResult, Buf, 0, dataLength);
                return;
            }

            //پاک کردن نویز های بین کاراکتر شروع پیام0x01
            searchResult = Array.IndexOf(Buf, (byte)0x01, 0, dataLength);
            if (searchResult > 0)
            {
                dataLength -= searchResult;
                Array.Copy(Buf, searchResult, Buf, 0, dataLength);
                return;
            }


            searchResult = FindPatternIndex(Buf, 1, dataLength, BRIRARIAPattern3);
            if (searchResult > 0)
            {
                dataLength -= searchResult;
                Array.Copy(Buf, searchResult, Buf, 0, dataLength);
                return;
            }

            //پاک کردن نویز های بین کاراکتر شروع پیام0x01
            searchResult = Array.IndexOf(Buf, (byte)0x01, 0, dataLength);
            // With no 0x01 anywhere, the buffer is aligned on the first known text reply found. If
            // none is found and Is485 is set, dataLength becomes 0 and the data is discarded.
            if (searchResult < 0)
            {
                bool isFound = false;
                for (int i = 0; i < BRIRARIAValidResponses.Length; i++)
                {
                    searchResult = FindPatternIndex(Buf, 0, dataLength,
                                                    System.Text.Encoding.GetEncoding(1252).GetBytes(BRIRARIAValidResponses[i]));
                    if (searchResult >= 0)
                    {
                        isFound = true;
                        if (searchResult > 0)
                        {
                            //جهت پاک نمودن البته در صورتی که قبل از پاسخ معتبر اطلاعات اضافی وجود داشته باشد
                            dataLength -= searchResult;
                            Array.Copy(Buf, searchResult, Buf, 0, dataLength);
                        }
                        break;
                    }
                }

                if (!isFound && Is485)
                    dataLength = 0;
            }
        }

        /// <summary>
        /// By default the buffer and dataLength are left as they are.
        /// </summary>
        public virtual void FilterNoises(byte[] Buf, ref int dataLength)
        {
        }

        public virtual string GetPacketData(string packet)
        {
            return packet;
        }

        public virtual List<List<int>> ProcessRecievedData(byte[] recievedBytesRepository,
                                                                          bool packetRecieveMode,
                                                                          out List<int> startBytes,
                                                                          out List<int> endBytes, out int standardLength)
        {
            throw new NotImplementedException();
        }
    }
}
