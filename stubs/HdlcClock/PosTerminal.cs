// The HDLC stand-in as a POS terminal (PosDevice), which can't be had here: with Kind Pos in its
// state it answers PosDevice's commands, numbered as TorleTor's PosDeviceCommand, with a first byte
// of TorleTor's PosDeviceResult (Successful, Dump while its service is open; 2 for nothing there or
// too little credit): date and time, terminal information, firmware, the sale records, sector keys,
// the sale limit, and the card in its field with its UID and credit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TorleTor;

namespace HdlcClock
{
    public class PosState
    {
        public int GroupId;
        public int TerminalId;
        public string Firmware = "";
        /// <summary>While the terminal's service menu is open it answers Dump.</summary>
        public bool ServiceOpen;
        public List<string> Records = new List<string>();
        public int ReadIndex;
        /// <summary>Each sector key as set: the 2-digit sector, A or B, and the 12-character key.</summary>
        public List<string> SectorKeys = new List<string>();
        public int SaleLimitResets;
        public bool CardInField;
        public uint CardUid;
        public int CardCredit;
        public long TotalSale;
        public int SaleCount;
    }

    public partial class HdlcClockServer
    {
        private const byte PosNothing = 2;

        private byte[] AnswerPos(byte[] command)
        {
            var pos = _state.Pos;
            var ok = new[] { (byte)PosDeviceResult.Successful };
            var text = Encoding.GetEncoding(1252).GetString(command, 1, command.Length - 1);
            try
            {
                if (pos.ServiceOpen && (command[0] == (byte)PosDeviceCommand.GetDumpModeStatus || command[0] == (byte)PosDeviceCommand.Read || command[0] == (byte)PosDeviceCommand.NextRecord))
                    return new[] { (byte)PosDeviceResult.Dump };
                switch ((PosDeviceCommand)command[0])
                {
                    case PosDeviceCommand.GetDateTime:
                        return Encoding.ASCII.GetBytes(_state.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                    case PosDeviceCommand.SetDateTime:
                        _state.SetTime(DateTime.ParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                        return ok;
                    case PosDeviceCommand.GetTerminalInfo:
                        return Encoding.ASCII.GetBytes(pos.GroupId.ToString("D4") + pos.TerminalId.ToString("D4"));
                    case PosDeviceCommand.GetFirmwareVersion:
                        return Encoding.ASCII.GetBytes(pos.Firmware);
                    case PosDeviceCommand.GetDumpModeStatus:
                        return new[] { pos.ReadIndex < pos.Records.Count ? (byte)PosDeviceResult.Successful : PosNothing };
                    case PosDeviceCommand.Read:
                        return pos.ReadIndex < pos.Records.Count ? Encoding.GetEncoding(1252).GetBytes(pos.Records[pos.ReadIndex]) : new[] { PosNothing };
                    case PosDeviceCommand.NextRecord:
                        if (pos.ReadIndex >= pos.Records.Count)
                            return new[] { PosNothing };
                        pos.ReadIndex++;
                        return ok;
                    case PosDeviceCommand.SetSectorKey:
                        pos.SectorKeys.RemoveAll(key => key.StartsWith(text.Substring(0, 3)));
                        pos.SectorKeys.Add(text);
                        return ok;
                    case PosDeviceCommand.ResetDeviceSaleLimit:
                        pos.SaleLimitResets++;
                        return ok;
                    case PosDeviceCommand.GetCardUId:
                        return pos.CardInField ? ok.Concat(BitConverter.GetBytes(pos.CardUid).Reverse()).ToArray() : new[] { PosNothing };
                    case PosDeviceCommand.GetCardCredit:
                        return pos.CardInField ? ok.Concat(BitConverter.GetBytes(pos.CardCredit).Reverse()).ToArray() : new[] { PosNothing };
                    case PosDeviceCommand.DecCardCredit:
                        var value = int.Parse(text);
                        if (!pos.CardInField || value > pos.CardCredit)
                            return new[] { PosNothing };
                        pos.CardCredit -= value;
                        pos.TotalSale += value;
                        pos.SaleCount++;
                        return ok;
                    case PosDeviceCommand.GetSaleInfo:
                        return ok.Concat(Encoding.ASCII.GetBytes(pos.TotalSale.ToString("D8") + pos.SaleCount.ToString("D5"))).ToArray();
                    default:
                        return Result(HdlcResults.Error);
                }
            }
            finally
            {
                _state.Save();
            }
        }
    }
}
