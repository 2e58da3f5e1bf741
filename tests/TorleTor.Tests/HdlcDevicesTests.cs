/*
 * Runs AccessControlR2, PosDevice and three clock subclasses against one in-process HDLC server.
 * What the server simulates depends on the Kind and Model in its shared state, so each test sets
 * them before creating its device. A test seeds events, users or records in that state, drives the
 * device, and asserts on both the results and the state. ReadAll consumes a device's records
 * through IsEmpty, GetRecord and NextRecord. xUnit gives each test a new server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HdlcClock;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// AccessControlR2, PosDevice and the GPS, restaurant and Tehran clocks against the HDLC
    /// stand-in, which the state's Kind and Model make each device.
    /// </summary>
    public class HdlcDevicesTests : IDisposable
    {
        /// <summary>
        /// AccessControl is the starting kind. Tests for a POS or a clock change Kind, and Model
        /// where needed, first.
        /// </summary>
        private readonly HdlcClockState _state = new HdlcClockState { Model = "ST_AccessR2", FirmwareVersion = "1.20", SerialNumber = 800456, Kind = "AccessControl" };
        private readonly HdlcClockServer _server;

        public HdlcDevicesTests()
        {
            _server = new HdlcClockServer(0, _state);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private TCPIPConnection Connection()
        {
            return new TCPIPConnection("127.0.0.1", _server.Port, 3000, 3000);
        }

        /// <summary>
        /// Builds a server-side clock record at 8:minute on a fixed day, with optional GPS text.
        /// </summary>
        private static HdlcRecord Record(long id, int minute, string gps = "")
        {
            return new HdlcRecord { Id = id, Time = new DateTime(2025, 3, 21, 8, minute, 0), SourceFlags = 0x01, GpsData = gps };
        }

        /// <summary>
        /// Reads until IsEmpty reports true, casting each record to T. The cast throws if the
        /// device returns another record type. Reading advances the device's read position, so the
        /// records are consumed.
        /// </summary>
        private static List<T> ReadAll<T>(Hardware device) where T : Record
        {
            var records = new List<T>();
            for (; !device.IsEmpty(); device.NextRecord())
                records.Add((T)device.GetRecord());
            return records;
        }

        [Fact]
        public void AccessControlReportsItselfAndHandsOutItsEvents()
        {
            _state.AccessControl.Events.AddRange(new[]
            {
                new AccessControlEvent { Time = new DateTime(2025, 3, 21, 8, 0, 0), Type = 1, Id = 101, Modules = 0x01 },
                new AccessControlEvent { Time = new DateTime(2025, 3, 21, 8, 5, 0), Type = 2, Id = 102, Modules = 0x04 }
            });
            var device = new AccessControlR2(Connection());
            Assert.Equal("ST_AccessR2", device.GetModel());
            // The server stores "1.20", and the device reports it with a "VER " prefix.
            Assert.Equal("VER 1.20", device.GetFirmwareVersion());
            var time = new DateTime(2026, 7, 8, 9, 10, 11);
            device.SetDateTime(time);
            Assert.InRange(device.GetDateTime(), time, time.AddSeconds(5));

            List<byte[]> bad;
            // Dump reads by index range without consuming anything: ReadAll below still gets both
            // events.
            Assert.Equal(new long[] { 101, 102 }, device.Dump(0, 10, out bad).Select(r => r.ID));
            var events = ReadAll<AccessControl2Record>(device);
            Assert.Equal(new long[] { 101, 102 }, events.Select(r => r.ID));
            Assert.Equal(AccessControl2RecordActiveModules.Finger, events[1].ActiveModules);
            Assert.Equal(new DateTime(2025, 3, 21, 8, 5, 0), events[1].DateTime);

            int capacity, used, read, write;
            device.GetEventsMemoryStatus(out capacity, out used, out read, out write);
            // After both events are read: capacity 10000, two events used, and both the read and
            // write counters at 2.
            Assert.Equal(new[] { 10000, 2, 2, 2 }, new[] { capacity, used, read, write });
            Assert.True(device.DeleteAllEvents());
            Assert.True(device.IsEmpty());
        }

        [Fact]
        public void AccessControlKeepsItsUsers()
        {
            var device = new AccessControlR2(Connection());
            // Both users are created with the same first argument, yet the list gives them indexes
            // 0 and 1 in creation order.
            Assert.True(device.CreateUser(new AccessControlUser(0, 101, 1111, new DateTime(2025, 1, 1), new DateTime(2025, 12, 30), 1)));
            Assert.True(device.CreateUser(new AccessControlUser(0, 102, 2222, new DateTime(2025, 1, 1), new DateTime(2026, 6, 30), 2)));
            Assert.Equal(new[] { "0:101", "1:102" }, device.GetUsersList().Select(u => u.Index + ":" + u.Code));
            var user = device.GetUserDataByIndex(1);
            Assert.Equal(new object[] { 102L, 2222, new DateTime(2026, 6, 30), 2 }, new object[] { user.Code, user.Password, user.ValidUntil, user.TimeZoneId });
            Assert.True(device.DeleteUserByCode(101));
            Assert.Null(device.GetUserDataByCode(101));
            // Deleting a code that is no longer there throws HardwareException instead of
            // returning false.
            Assert.Throws<HardwareException>(() => device.DeleteUserByCode(101));
            int capacity, usedMemory;
            device.GetUsersMemoryStatus(out capacity, out usedMemory);
            Assert.Equal(1, usedMemory);
        }

        [Fact]
        public void AccessControlListsTimeZonesPastAPageAndKeepsHolidayTables()
        {
            var device = new AccessControlR2(Connection());
            // Zones 1 to 10 get holiday table index%3, so zone 7 gets 1. Each also gets a Monday
            // section-2 start of 13:index, so zone 7 starts at 13:07.
            for (byte index = 1; index <= 10; index++)
            {
                var zone = new AccessControlTimeZone(index, (byte)(index % 3));
                zone[AccessControlDayType.Monday][AccessControlDaySection.Section2].Start = new DateTime(2025, 1, 1, 13, index, 0);
                Assert.True(device.CreateTimeZone(zone));
            }
            // The list comes in pages of eight, each starting past the page before.
            Assert.Equal(Enumerable.Range(1, 10).Select(i => (byte)i), device.GetTimeZonesList());
            var read = device.GetTimeZone(7);
            Assert.Equal(1, read.HolidayTableIndex);
            Assert.Equal(new TimeSpan(13, 7, 0), read[AccessControlDayType.Monday][AccessControlDaySection.Section2].Start.TimeOfDay);
            Assert.True(device.DeleteTimeZone(7));
            // A deleted zone reads back as null, not as an exception.
            Assert.Null(device.GetTimeZone(7));

            var table = new AccessControlHolidayTable { Index = 2 };
            // Marks day 1 of Farvardin as Holiday2 in table 2.
            table[AccessControlMonthType.Farvardin][(byte)1] = AccessControlHolidayType.Holiday2;
            Assert.True(device.CreateHolidayTable(table));
            // An empty table is still created and listed.
            Assert.True(device.CreateHolidayTable(new AccessControlHolidayTable { Index = 3 }));
            Assert.Equal(new byte[] { 2, 3 }, device.GetHolidayTablesList());
            Assert.Equal(AccessControlHolidayType.Holiday2, device.GetHolidayTable(2)[AccessControlMonthType.Farvardin][(byte)1]);
            Assert.True(device.DeleteAllHolidayTables());
            Assert.Empty(device.GetHolidayTablesList());
        }

        [Fact]
        public void AccessControlReadsAndWritesItsParameters()
        {
            var device = new AccessControlR2(Connection());
            // Server defaults: no daylight saving, address 1, 57600 baud, Christian calendar.
            Assert.Equal(new object[] { false, 1, 57600, DateType.Christian }, new object[] { device.GetDayLightSaving(), device.GetAddress(), device.GetBaudRate(), device.GetCalendarType() });
            Assert.True(device.SetDayLightSaving(true));
            Assert.True(device.SetAddress(5));
            // 10000 is accepted, and the rate read back afterwards is 19200.
            Assert.True(device.SetBaudRate(10000));
            Assert.True(device.SetCalendarType(DateType.Solar));
            Assert.Equal(new object[] { true, 5, 19200, DateType.Solar }, new object[] { device.GetDayLightSaving(), device.GetAddress(), device.GetBaudRate(), device.GetCalendarType() });
        }

        [Fact]
        public void PosTerminalSellsFromTheCardInItsField()
        {
            // Kind must be Pos before the PosDevice is created.
            _state.Kind = "Pos";
            _state.Pos = new PosState { GroupId = 12, TerminalId = 34, Firmware = "POS 1.3", CardInField = true, CardUid = 0x12345678, CardCredit = 200, Records = { "0001;1234;150", "0002;5678;250" } };
            var pos = new PosDevice(Connection());
            var time = new DateTime(2026, 7, 8, 9, 10, 11);
            pos.SetDateTime(time);
            Assert.InRange(pos.GetDateTime(), time, time.AddSeconds(5));
            int group, terminal;
            Assert.True(pos.GetTerminalInfo(out group, out terminal));
            Assert.Equal(new[] { 12, 34 }, new[] { group, terminal });
            Assert.Equal("POS 1.3", pos.GetFirmwareVersion());
            Assert.Equal(new[] { "0001;1234;150", "0002;5678;250" }, ReadAll<PosDeviceRecord>(pos).Select(r => r.RawData));

            long uid, credit, total;
            int count;
            Assert.Equal(PosDeviceResult.Successful, pos.GetCardUId(out uid));
            Assert.Equal(0x12345678, uid);
            // 200 minus 150 leaves 50, so the second 150 fails and the credit stays at 50.
            Assert.Equal(PosDeviceResult.Successful, pos.DecrementCredit(150));
            Assert.NotEqual(PosDeviceResult.Successful, pos.DecrementCredit(150));
            Assert.Equal(PosDeviceResult.Successful, pos.GetCardCredit(out credit));
            Assert.Equal(50, credit);
            Assert.Equal(PosDeviceResult.Successful, pos.GetSaleInfo(out total, out count));
            // Only the sale that succeeded counts: total 150, count 1.
            Assert.Equal(new long[] { 150, 1 }, new[] { total, count });

            Assert.True(pos.SetSectorKey(3, MifareKeyType.KeyA, "A0A1A2A3A4A5"));
            // The server keeps the key as the sector as two digits, the key type letter, then the
            // key's twelve hex digits.
            Assert.Equal(new[] { "03AA0A1A2A3A4A5" }, _state.Pos.SectorKeys);
            // A key shorter than twelve hex digits throws HardwareException.
            Assert.Throws<HardwareException>(() => pos.SetSectorKey(3, MifareKeyType.KeyA, "A0A1"));
            Assert.True(pos.ResetDeviceSaleLimit());
            _state.Pos.ServiceOpen = true;
            // While the service is open, IsEmpty throws PosDeviceServiceIsOpenException.
            Assert.Throws<PosDeviceServiceIsOpenException>(() => pos.IsEmpty());
        }

        [Fact]
        public void GpsRestaurantAndTehranClocksReadWhatTheirOverridesRead()
        {
            _state.Kind = "Clock";
            _state.Model = "ST_GPS";
            // GetConfiguration reads this value back as the card-reader address.
            _state.GpsMifareAddress = 5;
            _state.Records.AddRange(new[] { Record(17, 0, "N3541E05124"), Record(18, 2, "N3542E05125") });
            var gps = new GpsCollectorClock(Connection(), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            int mifareAddress;
            Assert.True(gps.GetConfiguration(out mifareAddress));
            Assert.Equal(5, mifareAddress);
            var fixes = ReadAll<GpsClockRecord>(gps);
            Assert.Equal(new long[] { 17, 18 }, fixes.Select(r => r.ID));
            // RawData carries the GPS text from character 11 on, with padding after it that Trim
            // removes.
            Assert.Equal("N3542E05125", fixes[1].RawData.Substring(11).Trim());
            gps.Disconnect();

            _state.Model = "ST_Restaurant";
            // The GPS clock moved the shared read pointer, so it is reset before another device
            // reads the same records.
            _state.ReadPointer = 0;
            var restaurant = new RestaurantClock(Connection(), ProtocolType.Hdlc, 2, ProtocolType.Hdlc);
            Assert.True(restaurant.SendDayMealsData(new RestaurantDayMealsData
            {
                CompanyName = "Co",
                DayOfWeek = DayOfWeek.Monday,
                MealsData = new[]
                {
                    new RestaurantMealData { MealName = "Lunch", Food1Name = "Rice", Food2Name = "Kebab", Food3Name = "Soup", Dessert1Name = "Salad", Dessert2Name = "Yogurt", StartTime = "12:00", EndTime = "14:00" },
                    new RestaurantMealData { MealName = "Dinner", Food1Name = "Pasta", Food2Name = "Fish", Food3Name = "Stew", Dessert1Name = "Fruit", Dessert2Name = "Tea", StartTime = "19:00", EndTime = "21:00" }
                }
            }));
            // Two meals give 14 menu entries, seven steps each. The last one is day 2, meal 2,
            // step 7, and its text is the dinner hours with the colons removed.
            Assert.Equal(14, _state.RestaurantMenu.Count);
            Assert.Equal(new[] { 2, 2, 7 }, new[] { _state.RestaurantMenu.Last().Day, _state.RestaurantMenu.Last().Meal, _state.RestaurantMenu.Last().Step });
            Assert.Equal("1900-2100", _state.RestaurantMenu.Last().Text);
            Assert.True(restaurant.SendValidCards(new List<RestaurantValidList> { new RestaurantValidList("1234"), new RestaurantValidList("5678") { HasMeal2Access = false } }));
            // The list ends with a byte the clock does not answer: it is kept as soon as it arrives.
            for (var wait = 0; wait < 20 && _state.ValidCards.Count == 0; wait++)
                System.Threading.Thread.Sleep(100);
            // Both entries carry the card number padded to eight digits. They differ only in the
            // last hex pair, and the second card has HasMeal2Access false.
            Assert.Equal(new[] { "000012341F", "000056781D" }, _state.ValidCards);
            restaurant.Disconnect();

            _state.Model = "ST_Tehran";
            _state.ReadPointer = 0;
            var tehran = new TehranCardCollectorClock(Connection(), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            // The Tehran clock reads the same records 17 and 18 as plain ClockRecords.
            Assert.Equal(new long[] { 17, 18 }, ReadAll<ClockRecord>(tehran).Select(r => r.ID));
            tehran.Disconnect();
        }

        [Fact]
        public void AShortFrameGetsAnErrorAndTheStandInGoesOn()
        {
            _state.Kind = "Clock";
            _state.Model = "ST_Elite";
            // PosDevice's one-byte IsEmpty is the clock's set-time code without its time.
            Assert.True(new PosDevice(Connection()).IsEmpty());
            // A new connection afterwards still gets the model, so the server kept running after
            // the short frame.
            Assert.Equal("ST_Elite", new Clock(Connection(), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc).GetModel());
        }
    }
}
