// The HDLC stand-in as an access-control device (AccessControlR2), which can't be had here: with
// Kind AccessControl in its state it answers AccessControlR2's commands — date and time (03, 04),
// device information (01), records (02 emptiness, 40 and 41 by read pointer, 40 with an address
// for the dump, 16-byte records), users (10-15), time zones (20-25), holiday tables (30-35),
// events (42, 45) and its parameters, read with 50 and written with 51.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorleTor;

namespace HdlcClock
{
    /// <summary>A user, a time zone or a holiday table, kept as the bytes the device hands back.</summary>
    public class AccessControlEntry
    {
        public int Index;
        public long Code;
        public byte[] Data;
    }

    public class AccessControlEvent
    {
        public DateTime Time;
        public byte Type;
        public long Id;
        /// <summary>01 card, 04 finger, 10 pin, 40 camera.</summary>
        public byte Modules;

        public byte[] ToBytes()
        {
            var bytes = new byte[16];
            Hdlc.DateTimeToBytes(Time).Skip(1).ToArray().CopyTo(bytes, 0);
            bytes[7] = Type;
            Array.Copy(Hdlc.Int64ToBytes(Id), 0, bytes, 8, 5);
            bytes[13] = Modules;
            return bytes;
        }
    }

    public class AccessControlState
    {
        public int UserCapacity = 1000;
        public int TimeZoneCapacity = 64;
        public int HolidayTableCapacity = 16;
        public int EventCapacity = 10000;
        public int ReadPointer;
        public List<AccessControlEntry> Users = new List<AccessControlEntry>();
        public List<AccessControlEntry> TimeZones = new List<AccessControlEntry>();
        public List<AccessControlEntry> HolidayTables = new List<AccessControlEntry>();
        public List<AccessControlEvent> Events = new List<AccessControlEvent>();
        /// <summary>Daylight saving (0), address (1), baud-rate code (2) and calendar type (3), as written.</summary>
        public List<HdlcParameter> Parameters = new List<HdlcParameter>
        {
            new HdlcParameter { Id = 0, Value = new byte[] { 0 } },
            new HdlcParameter { Id = 1, Value = new byte[] { 1 } },
            new HdlcParameter { Id = 2, Value = new byte[] { 6 } },
            new HdlcParameter { Id = 3, Value = new byte[] { 0 } }
        };
    }

    public partial class HdlcClockServer
    {
        /// <summary>Entries a list page holds at most.</summary>
        private const int PageSize = 8;
        private int _lastEventBatch;

        private byte[] AnswerAccessControl(byte[] command)
        {
            var device = _state.AccessControl;
            var code = command[0];
            try
            {
                switch (code)
                {
                    case 0x01:
                        return Encoding.ASCII.GetBytes(_state.Model + ";VER " + _state.FirmwareVersion + ";Rec " + device.Events.Count);
                    case 0x02:
                        return new[] { (byte)(device.ReadPointer >= device.Events.Count ? 0x00 : 0x01), _lastCommand };
                    case 0x03:
                        return Hdlc.DateTimeToBytes(_state.Now).Skip(1).ToArray();
                    case 0x04:
                        _state.SetTime(Hdlc.BytesToDateTime(command, 2, 7));
                        return Result(HdlcResults.Success);
                    case 0x40:
                    case 0x41:
                        return Events(command);
                    case 0x42:
                        device.Events.Clear();
                        device.ReadPointer = 0;
                        return Result(HdlcResults.Success);
                    case 0x45:
                        return new[] { device.EventCapacity, device.Events.Count, device.ReadPointer, device.Events.Count }.SelectMany(Hdlc.Int32ToBytes).ToArray();
                    case 0x10:
                        var userCode = Hdlc.BytesToInt64(command, 1, 5);
                        var existing = device.Users.Find(u => u.Code == userCode);
                        if (existing == null && device.Users.Count >= device.UserCapacity)
                            return Result(HdlcResults.Error);
                        var index = existing?.Index ?? Enumerable.Range(0, device.UserCapacity).First(i => device.Users.All(u => u.Index != i));
                        device.Users.Remove(existing);
                        device.Users.Add(new AccessControlEntry { Index = index, Code = userCode, Data = command.Skip(1).Take(22).ToArray() });
                        return Result(HdlcResults.Success);
                    case 0x11:
                        return Result(device.Users.Remove(FindUser(device, command)) ? HdlcResults.Success : HdlcResults.NoData);
                    case 0x12:
                        device.Users.Clear();
                        return Result(HdlcResults.Success);
                    case 0x13:
                        var user = FindUser(device, command);
                        return user == null ? Result(HdlcResults.NoData) : Hdlc.Int16ToBytes((short)user.Index).Concat(user.Data).ToArray();
                    case 0x14:
                        var page = device.Users.Where(u => u.Index >= Hdlc.BytesToInt16(command, 1, 2)).OrderBy(u => u.Index).Take(PageSize).ToList();
                        return page.Count == 0 ? new byte[] { 0x01 }
                            : page.SelectMany(u => Hdlc.Int16ToBytes((short)u.Index).Concat(Hdlc.Int64ToBytes(u.Code).Take(5))).ToArray();
                    case 0x15:
                        return Hdlc.Int16ToBytes((short)device.UserCapacity).Concat(Hdlc.Int16ToBytes((short)device.Users.Count)).ToArray();
                    case 0x20:
                        return Keep(device.TimeZones, command, 162);
                    case 0x30:
                        return Keep(device.HolidayTables, command, 97);
                    case 0x21:
                    case 0x31:
                        return Result(Table(device, code).RemoveAll(t => t.Index == command[1]) > 0 ? HdlcResults.Success : HdlcResults.NoData);
                    case 0x22:
                    case 0x32:
                        Table(device, code).Clear();
                        return Result(HdlcResults.Success);
                    case 0x23:
                    case 0x33:
                        return Table(device, code).Find(t => t.Index == command[1])?.Data ?? Result(HdlcResults.NoData);
                    case 0x24:
                    case 0x34:
                        var indexes = Table(device, code).Select(t => (byte)t.Index).Where(i => i >= command[1]).OrderBy(i => i).Take(PageSize).ToArray();
                        return indexes.Length == 0 ? Result(HdlcResults.NoData) : indexes;
                    case 0x25:
                        return new[] { (byte)device.TimeZoneCapacity, (byte)device.TimeZones.Count };
                    case 0x35:
                        return new[] { (byte)device.HolidayTableCapacity, (byte)device.HolidayTables.Count };
                    case 0x50:
                        return device.Parameters.Find(p => p.Id == command[1])?.Value ?? Result(HdlcResults.NoData);
                    case 0x51:
                        device.Parameters.RemoveAll(p => p.Id == command[1]);
                        device.Parameters.Add(new HdlcParameter { Id = command[1], Value = command.Skip(2).ToArray() });
                        return Result(HdlcResults.Success);
                    default:
                        return Result(HdlcResults.Error);
                }
            }
            finally
            {
                _lastCommand = code;
                _state.Save();
            }
        }

        /// <summary>A user by its 5-byte code (a 6-byte command) or its 2-byte index (3 bytes).</summary>
        private static AccessControlEntry FindUser(AccessControlState device, byte[] command)
        {
            return command.Length == 6
                ? device.Users.Find(u => u.Code == Hdlc.BytesToInt64(command, 1, 5))
                : device.Users.Find(u => u.Index == Hdlc.BytesToInt16(command, 1, 2));
        }

        private static List<AccessControlEntry> Table(AccessControlState device, byte code)
        {
            return code < 0x30 ? device.TimeZones : device.HolidayTables;
        }

        /// <summary>A time zone or holiday table: its index and the rest of the command, kept as the device hands it back.</summary>
        private byte[] Keep(List<AccessControlEntry> table, byte[] command, int length)
        {
            table.RemoveAll(t => t.Index == command[1]);
            table.Add(new AccessControlEntry { Index = command[1], Data = command.Skip(1).Take(length).ToArray() });
            return Result(HdlcResults.Success);
        }

        /// <summary>
        /// 40 hands out the records from the read pointer on, 41 first moves the pointer past those
        /// handed out last, and 40 with a 4-byte address dumps from there; 16 bytes a record.
        /// </summary>
        private byte[] Events(byte[] command)
        {
            var device = _state.AccessControl;
            var dump = command.Length >= 5;
            if (command[0] == 0x41)
                device.ReadPointer = Math.Min(device.Events.Count, device.ReadPointer + _lastEventBatch);
            var from = dump ? Hdlc.BytesToInt32(command, 1, 4) : device.ReadPointer;
            var batch = device.Events.Skip(from).Take(RecordsPerPacket / 2).ToList();
            if (!dump)
                _lastEventBatch = batch.Count;
            return batch.Count == 0 ? Result(HdlcResults.NoData) : batch.SelectMany(e => e.ToBytes()).ToArray();
        }
    }
}
