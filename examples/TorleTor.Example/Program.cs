/*
 * Runs one command-line request against one device and prints the outcome. The first argument
 * picks a factory in Kinds, which builds a Hardware from the address, or a handler in OwnBranches,
 * which takes the address and job text and does all its own work. For a Kinds device the third
 * argument picks a Jobs entry, run on the built device, whose returned object is printed through
 * Console.WriteLine. Line, Tcp, Ip and Port parse the address text; the other private methods are
 * helpers for the jobs. Main gives exit code 2 for a bad request and 1 for any exception, and
 * disconnects the device whatever the job did.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorleTor;

namespace TorleTor.Example
{
    /// <summary>
    /// Makes a device from a kind and an address, runs one job on it and prints what came back:
    ///   TorleTor.Example.exe clock 127.0.0.1:5005 serial
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main calls each factory with the second argument as typed. Parsing failures surface
        /// here, before any job: a Tcp kind given COM3 throws FormatException from Ip, since the
        /// text has no single colon, and mifare casts Line's result to SerialConnection, so an
        /// ip:port address gives InvalidCastException; Main prints either as an error with exit
        /// code 1. The factories make no Connect call of their own.
        /// </summary>
        private static readonly Dictionary<string, Func<string, Hardware>> Kinds =
            new Dictionary<string, Func<string, Hardware>>
            {
                // An HDLC clock at address 1 talking to the PC at address 2, without a sensor; this and
                // the next kinds take any line: ip:port, a serial port COM<n>, or modem:COM<n>:<number>.
                { "clock", a => new Clock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc) },
                // HDLC clocks with their fingerprint module; the Elite one carries a Fuge module.
                { "clock-suprema", a => new Clock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Suprema) },
                { "clock-zk", a => new Clock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Zk) },
                { "clock-silkid", a => new Clock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.SilkId) },
                { "elite-fuge", a => new StEliteClock(Line(a), ProtocolType.Hdlc, 2, ProtocolType.Fuge, string.Empty) },
                // Devices that speak HDLC with their own commands, and clocks with their own records.
                { "accesscontrol", a => new AccessControlR2(Line(a)) },
                { "pos", a => new PosDevice(Line(a)) },
                { "gps", a => new GpsCollectorClock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc) },
                { "restaurant", a => new RestaurantClock(Line(a), ProtocolType.Hdlc, 2, ProtocolType.Hdlc) },
                { "tehran", a => new TehranCardCollectorClock(Line(a), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc) },
                // ZK terminals, reached through the zkemkeeper SDK.
                { "stfacez", a => new StFaceZ(Tcp(a)) },
                { "stclockz", a => new StClockZ(Tcp(a)) },
                // The Face122 terminal, reached through StESeyeDLL.
                { "steseye", a => new StESeye(Tcp(a)) },
                // E500 and E512 clocks, reached through FP_CLOCKLib, with password 0.
                { "eclock500", a => new EClock_E500(Tcp(a), 0) },
                { "eclock512", a => new EClock_E512(Tcp(a), 0) },
                // The Hysoon terminal, reached through FKAttendDLL; this constructor takes port 5005.
                { "stclockh", a => new StClockH(Tcp(a)) },
                // A BioStation, reached through BSSDK.
                { "bio", a => new BioDevice(Tcp(a)) },
                // The ST-Face 110/710 terminal, reached through HwDevComm.
                { "stface", a => new StFace(Tcp(a), Port(a)) },
                // Clocks on the text protocol at bus address 1 (the GPS one at 16-bit address 1), a
                // bus ticket charger and a SydeRa parking clock on RS232, on any line.
                { "clock232", a => new Clock(Line(a), ProtocolType.RS232, 1, ProtocolType.Hdlc) },
                { "clock485", a => new Clock(Line(a), ProtocolType.RS485, 1, ProtocolType.Hdlc) },
                { "clock485ac", a => new Clock(Line(a), ProtocolType.RS485_AccessControl, 1, ProtocolType.Hdlc) },
                { "gps485", a => new Clock(Line(a), ProtocolType.RS485_GPS, 1, ProtocolType.Hdlc) { Adress16 = 1 } },
                { "restaurant485", a => new RestaurantClock(Line(a), ProtocolType.RS485, 1, ProtocolType.Hdlc) },
                { "busticket", a => new BusTicketCharger(Line(a)) },
                { "sydera", a => new SydeRaParkingClock(Line(a), ProtocolType.RS232, 1, 1, EncryptionMode.None) },
                // An RS232 text clock behind a Tibbo DS whose data port asks for a login, password 1234
                // (over HDLC, Connection reads only HDLC packets, so the in-band reply is not heard).
                { "clock-tibbo", a => new Clock(new TCPIPConnection(Ip(a), Port(a), 5000, 5000) { IsProtected = true, NetworkModuleType = NetworkModuleType.TibboDS, Password = "1234" },
                    ProtocolType.RS232, 1, ProtocolType.Hdlc) },
                // A Mifare card reader on a serial port, COM<n>.
                { "mifare", a => new MifareEncoder((SerialConnection)Line(a)) },
            };

        /// <summary>
        /// Main passes each job the device its kind built and prints what comes back. Casts to
        /// Device, Clock or another class throw InvalidCastException for a kind of another class,
        /// and calls through dynamic bind only when the job runs, so a kind without that member
        /// fails then with a binder exception; Main reports both as errors. Only connect,
        /// setdatetime, hits and deleterecords call Connect themselves; the other jobs call the
        /// device's methods directly.
        /// </summary>
        private static readonly Dictionary<string, Func<Hardware, object>> Jobs =
            new Dictionary<string, Func<Hardware, object>>
            {
                { "connect", device => { device.Connect(); return ((dynamic)device).Connected; } },
                { "test", device => device.TestConnection() },
                { "serial", device => device.GetSerial() },
                { "datetime", device => ((Device)device).GetDateTime() },
                { "setdatetime", device => { device.Connect(); ((Device)device).SetDateTime(DateTime.Now); return ((Device)device).GetDateTime(); } },
                { "enable", device => { ((dynamic)device).ChangeDeviceAbility(true); return "enabled"; } },
                { "model", device => ((Device)device).GetModel() },
                { "firmware", device => ((Device)device).GetFirmwareVersion() },
                { "platform", device => ((dynamic)device).GetPlatform() },
                { "capacity", device => ((dynamic)device).GetDeviceCapacity() },
                { "users", device => ((dynamic)device).GetUserList().Count },
                // Writes a made-up user 9 and reads it back.
                { "setuser", device =>
                    {
                        ((dynamic)device).SetUserInfo(new StFaceUserInfo { Id = 9, UserName = "Example", CardNumber = "909", CheckmethodType = FaceIdCheckmethodType.Card });
                        // Passing 9L through dynamic makes the runtime pick the GetUserInfo
                        // overload for a long, and the user returned is dynamic too, so the next
                        // line reads Id, UserName, CardNumber and CheckmethodType by name on
                        // whatever type comes back.
                        var user = ((dynamic)device).GetUserInfo(9L);
                        return user.Id + " " + user.UserName + " " + user.CardNumber + " " + user.CheckmethodType;
                    } },
                { "deleteuser", device => ((dynamic)device).DeleteUser(9L) },
                { "devicetype", device => ((dynamic)device).GetDeviceType() },
                { "daylight", device => ((dynamic)device).SetDayLightSaving(true) && ((dynamic)device).GetDayLightSaving() },
                { "workcodes", device => ((dynamic)device).SetWorkCode(new Dictionary<int, string> { { 1, "Office" }, { 2, "Mission" } })
                                         && ((dynamic)device).SetWorkStatus(new Dictionary<int, string> { { 1, "In" }, { 2, "Out" } }) },
                { "pictures", device => ((dynamic)device).GetSecurityPictures(DateTime.Today, FaceIdSecurityPictureType.Success).Count },
                { "records", device => device.IsEmpty() ? 0 : CountRecords(device) },
                // Access control: made-up users 101 and 102, time zones and holiday tables 1 and 2.
                { "ac-dump", device => { List<byte[]> bad; return string.Join(" ", ((AccessControlR2)device).Dump(0, 100, out bad).Select(r => r.ID + "@" + r.DateTime.ToString("HH:mm"))); } },
                { "ac-users", device =>
                    {
                        // The users are created first and the list read after, so the printed
                        // Index:Code pairs show whether 101 and 102 were stored, next to any users
                        // already there.
                        var ac = (AccessControlR2)device;
                        ac.CreateUser(new AccessControlUser(0, 101, 1111, new DateTime(2025, 1, 1), new DateTime(2025, 12, 30), 1));
                        ac.CreateUser(new AccessControlUser(0, 102, 2222, new DateTime(2025, 1, 1), new DateTime(2026, 6, 30), 2));
                        return string.Join(" ", ac.GetUsersList().Select(u => u.Index + ":" + u.Code));
                    } },
                { "ac-user", device => { var user = ((AccessControlR2)device).GetUserDataByCode(101); return user == null ? "no user 101" : user.Code + " " + user.Password + " " + user.ValidUntil.ToString("yyyy-MM-dd") + " tz" + user.TimeZoneId; } },
                { "ac-deleteuser", device => ((AccessControlR2)device).DeleteUserByCode(101) },
                { "ac-timezones", device =>
                    {
                        var ac = (AccessControlR2)device;
                        // The CreateTimeZone results are not checked; the listing and the holiday
                        // table index read from time zone 2 show what the device kept.
                        ac.CreateTimeZone(new AccessControlTimeZone(1, 1));
                        ac.CreateTimeZone(new AccessControlTimeZone(2, 2));
                        // Each element of GetTimeZonesList prints through its own ToString, joined
                        // by spaces.
                        return string.Join(" ", ac.GetTimeZonesList()) + " / holiday table of 2: " + ac.GetTimeZone(2).HolidayTableIndex;
                    } },
                { "ac-holidays", device =>
                    {
                        var ac = (AccessControlR2)device;
                        // Each table is created with only its Index set in the initializer; its
                        // other members keep what the constructor gives them.
                        ac.CreateHolidayTable(new AccessControlHolidayTable { Index = 1 });
                        ac.CreateHolidayTable(new AccessControlHolidayTable { Index = 2 });
                        return string.Join(" ", ac.GetHolidayTablesList());
                    } },
                { "ac-events", device => { int capacity, used, read, write; ((AccessControlR2)device).GetEventsMemoryStatus(out capacity, out used, out read, out write); return capacity + " " + used + " " + read + " " + write; } },
                { "ac-deleteevents", device => ((AccessControlR2)device).DeleteAllEvents() },
                { "ac-parameters", device =>
                    {
                        var ac = (AccessControlR2)device;
                        // The four setters' results are dropped; only the values read back reach
                        // the printed line, in the same order: daylight saving, address, baud
                        // rate, calendar type.
                        ac.SetDayLightSaving(true);
                        ac.SetAddress(5);
                        ac.SetBaudRate(19200);
                        ac.SetCalendarType(DateType.Solar);
                        return ac.GetDayLightSaving() + " " + ac.GetAddress() + " " + ac.GetBaudRate() + " " + ac.GetCalendarType();
                    } },
                // POS terminal.
                { "pos-terminal", device => { int group, terminal; ((PosDevice)device).GetTerminalInfo(out group, out terminal); return group + " " + terminal; } },
                { "pos-card", device => { long uid, credit; var pos = (PosDevice)device; return pos.GetCardUId(out uid) + " " + uid + " " + pos.GetCardCredit(out credit) + " " + credit; } },
                { "pos-decrement", device => ((PosDevice)device).DecrementCredit(150) },
                { "pos-sale", device => { long total; int count; return ((PosDevice)device).GetSaleInfo(out total, out count) + " " + total + " " + count; } },
                { "pos-sectorkey", device => ((PosDevice)device).SetSectorKey(3, MifareKeyType.KeyA, "A0A1A2A3A4A5") },
                { "pos-resetlimit", device => ((PosDevice)device).ResetDeviceSaleLimit() },
                // GPS collector and restaurant clocks.
                { "gps-config", device => { int address; return ((GpsCollectorClock)device).GetConfiguration(out address) + " " + address; } },
                { "restaurant-menu", device => ((RestaurantClock)device).SendDayMealsData(new RestaurantDayMealsData
                    {
                        CompanyName = "Example Co",
                        DayOfWeek = DayOfWeek.Saturday,
                        MealsData = new[]
                        {
                            new RestaurantMealData { MealName = "Lunch", Food1Name = "Rice", Food2Name = "Kebab", Food3Name = "Soup", Dessert1Name = "Salad", Dessert2Name = "Yogurt", StartTime = "12:00", EndTime = "14:00" },
                            new RestaurantMealData { MealName = "Dinner", Food1Name = "Pasta", Food2Name = "Fish", Food3Name = "Stew", Dessert1Name = "Fruit", Dessert2Name = "Tea", StartTime = "19:00", EndTime = "21:00" }
                        }
                    }) },
                { "restaurant-cards", device => ((RestaurantClock)device).SendValidCards(new List<RestaurantValidList> { new RestaurantValidList("1234"), new RestaurantValidList("5678") { HasMeal2Access = false } }) },
                // The fingerprint module: each job connects to it, runs and hands it back to the clock.
                { "sensor-connect", device => OnSensor(device, sensor => sensor.GetType().Name) },
                { "sensor-users", device => OnSensor(device, sensor => string.Join(" ", sensor.GetUserIDList().Select(u => u.UserId + ":" + sensor.GetUserTemplatesCount(u.UserId)))) },
                { "sensor-enroll", device => OnSensor(device, sensor => sensor.EnrollByTemplate(21, MadeUpTemplate(21), EnrollOptions.Add_New).ScanState) },
                { "sensor-scan", device => OnSensor(device, sensor => sensor.EnrollByScan(22, EnrollOptions.Add_New).ScanState) },
                { "sensor-template", device => OnSensor(device, sensor => { var template = sensor.GetUserTemplate(21, 0); return template == null ? "no template" : BitConverter.ToString(template.Take(8).ToArray()); }) },
                { "sensor-identify", device => OnSensor(device, sensor => { var result = sensor.Identify(); return result.ScanState + " " + result.ID + " " + result.Param; }) },
                { "sensor-verify", device => OnSensor(device, sensor => sensor.Verify(21).ScanState) },
                { "sensor-delete", device => OnSensor(device, sensor => sensor.DeleteByID(21).ScanState) },
                { "sensor-deleteall", device => OnSensor(device, sensor => sensor.DeleteAllTemplates().ScanState) },
                { "sensor-baudrate", device => OnSensor(device, sensor => sensor.SetBaudRate(115200) + " " + (sensor is SensorSuprema ? sensor.FindBaudRate() : ((dynamic)sensor).GetBaudRate())) },
                // The Mifare reader: the cards in its field, each selected, then halted, then the
                // reader reset; a block written and read on each card, with the key saved in the
                // reader; a value block on the first card, with its key given; a wrong key and a
                // block past the card's 64; the factory key.
                { "mifare-version", device => ((MifareEncoder)device).Version },
                { "mifare-cards", device =>
                    {
                        var reader = (MifareEncoder)device;
                        var cards = new List<string>();
                        // Halt is the loop's step, run after each selected card; the loop stops
                        // only when SelectCard gives 0, so it ends once nothing in the field
                        // answers Request and selection.
                        for (long uid; (uid = SelectCard(reader)) != 0; reader.Halt())
                            cards.Add(uid.ToString("X8"));
                        // Reset runs once, after the last card, and its result ends the line.
                        return string.Join(" ", cards) + ", reset " + reader.Reset();
                    } },
                { "mifare-blocks", device =>
                    {
                        var reader = (MifareEncoder)device;
                        var lines = new List<string>();
                        for (long uid; (uid = SelectCard(reader)) != 0; reader.Halt())
                        {
                            // BitConverter.GetBytes on the long serial gives its 8 bytes in the
                            // machine's byte order, low byte first on a little-endian machine,
                            // followed by the bytes 1 to 12, so 20 bytes go to WriteBlock.
                            var written = BitConverter.GetBytes(uid).Concat(Enumerable.Range(1, 12).Select(i => (byte)i)).ToArray();
                            // The && chain runs SaveKey, then Authenticate with the same 1 given
                            // to SaveKey, then WriteBlock, and stops at the first false, printing
                            // not written; only after a write does ReadBlock read block 4 back,
                            // shown as dash-separated hex.
                            lines.Add(uid.ToString("X8") + " " + (reader.SaveKey(MifareDeviceKeyType.KeyA, 1, "FFFFFFFFFFFF") && reader.Authenticate(MifareDeviceKeyType.KeyA, 1)
                                && reader.WriteBlock(4, written) ? BitConverter.ToString(reader.ReadBlock(4)) : "not written"));
                        }
                        // Unlike mifare-cards, the Reset result is not shown.
                        reader.Reset();
                        return string.Join(Environment.NewLine, lines);
                    } },
                { "mifare-value", device =>
                    {
                        var reader = (MifareEncoder)device;
                        // value starts at 0 because the compiler cannot tell from done that
                        // ReadValue has assigned it; when done is false it is not printed.
                        var value = 0;
                        // Each step runs only if the one before returned true: select,
                        // authenticate with the given key, make block 8 a value block, add 300,
                        // take 120, read. From a value block that starts at 0 this reads 300 - 120
                        // = 180.
                        var done = SelectCard(reader) != 0 && reader.AuthenticatePlusKey(MifareDeviceKeyType.KeyA, 2, "A0A1A2A3A4A5") && reader.CreateValueBlock(8)
                                   && reader.SetValue(8, MifareOperation.Increment, 300) && reader.SetValue(8, MifareOperation.Decrement, 120) && reader.ReadValue(8, out value);
                        return done ? "value " + value : "failed";
                    } },
                { "mifare-mistakes", device =>
                    {
                        var reader = (MifareEncoder)device;
                        // The SelectCard result is not checked, so the steps below run even when
                        // no card answered.
                        SelectCard(reader);
                        // Evaluated left to right: the wrong key is tried, then block 8 is read;
                        // then key B is given and block 64 is asked for, one past the last block
                        // of a 64-block card whose blocks run 0 to 63. A null ReadBlock result
                        // prints as unread.
                        return "wrong key " + reader.AuthenticatePlusKey(MifareDeviceKeyType.KeyA, 2, "FFFFFFFFFFFF") + ", block 8 " + (reader.ReadBlock(8) == null ? "unread" : "read")
                               + ", right key " + reader.AuthenticatePlusKey(MifareDeviceKeyType.KeyB, 2, "B0B1B2B3B4B5") + ", block 64 " + (reader.ReadBlock(64) == null ? "unread" : "read");
                    } },
                { "mifare-factory", device =>
                    {
                        var reader = (MifareEncoder)device;
                        byte[] key;
                        // WriteFactory runs before ReadFactory; when the key read back matches
                        // what was written, BitConverter.ToString prints it as 11-22-33-44.
                        var written = reader.WriteFactory(new byte[] { 0x11, 0x22, 0x33, 0x44 });
                        return written + " " + reader.ReadFactory(out key) + " " + BitConverter.ToString(key);
                    } },
                // Text-protocol clocks: valid cards, and the PC check (turned on, the punches
                // waiting read, the first answered OK and the second denied, or on a restaurant
                // clock the first given food 2 and dessert 1).
                { "validcards", device => ((Clock)device).SendValidCards(new List<string> { "00001234", "00005678" }) },
                { "pccheck", device =>
                    {
                        var clock = (Clock)device;
                        var restaurant = clock as RestaurantClock;
                        // A false from SetPCCheckState returns early, before any punch is read or
                        // answered.
                        if (!clock.SetPCCheckState(true))
                            return "the PC check did not turn on";
                        // Half a second passes between turning the check on and asking for
                        // punches.
                        System.Threading.Thread.Sleep(500);
                        var punches = clock.GetPCCheck();
                        // Select is deferred, so no SetReservePcCheck or SetPCCheck call happens
                        // on this line. The answers are sent when string.Concat enumerates them on
                        // the return line, after punches.Length has been turned into text, one per
                        // punch in order; enumerating answers again would send them again. Index 0
                        // gets the accepting answer and every later index the refusal.
                        var answers = punches.Select((p, i) => p.ID + "@" + p.DateTime.ToString("HH:mm") + " " + (restaurant != null
                            ? restaurant.SetReservePcCheck(i == 0, i == 0 ? "Enjoy" : "No reserve", "Lunch", new ReserveData { ReservedFood = ReservedFood.Food2, Dessert1Reserved = true })
                            : clock.SetPCCheck(i == 0, i == 0 ? "Welcome" : "Denied", "Have a nice day")));
                        return punches.Length + " waiting" + string.Concat(answers.Select(a => ", " + a));
                    } },
                // An HDLC clock in PC check mode: the punch it hands out on a keep-alive, refused with a message.
                { "pcrecord", device =>
                    {
                        var clock = (Clock)device;
                        // Both settings are made before GetPcCheckRecord is called.
                        clock.InPcCheckMode = true;
                        clock.PcCheckRecordWaitForRefresh = 3;
                        var punch = clock.GetPcCheckRecord();
                        // A null punch ends the ternary early, so SendPcCheckAnswer is called only
                        // when a punch came back.
                        return punch == null ? "no punch waiting" : punch.ID + "@" + punch.DateTime.ToString("HH:mm") + " " + clock.SendPcCheckAnswer(TorleTor.Enum.PcCheckResopnse.NotAuthorized, "No entry");
                    } },
                { "charges", device =>
                    {
                        var lines = new List<string>();
                        // GetRecord reads the current record and NextRecord moves on; each record
                        // is cast to BusChargeRecord, so a kind whose records are of another class
                        // throws InvalidCastException.
                        for (; !device.IsEmpty(); device.NextRecord())
                            lines.Add(((BusChargeRecord)device.GetRecord()).ToString());
                        // The count comes first and each charge follows on its own line.
                        return lines.Count + " charges" + string.Concat(lines.Select(l => Environment.NewLine + l));
                    } },
                // A SydeRa clock: 150 taken off the card on its reader, and then 1000, more than is left.
                { "decrement", device =>
                    {
                        SydeRaRecord first, second;
                        var clock = (SydeRaParkingClock)device;
                        // The two decrements run left to right, the 150 first. first?.ID prints
                        // nothing when the first record is null, and for the second only the
                        // call's result is printed, not its record. X16 pads the ID to 16 hex
                        // digits, e.g. 255 becomes 00000000000000FF.
                        return clock.SetCreditDecrement(150, out first) + " " + first?.ID.ToString("X16") + ", " + clock.SetCreditDecrement(1000, out second);
                    } },
                // A SydeRa clock: the cards it reports hit in 4 seconds.
                { "hits", device =>
                    {
                        var hits = new List<string>();
                        var clock = (SydeRaParkingClock)device;
                        // The handler is attached before Connect, so hits reported from the moment
                        // of connecting are caught; the lock lets it add from whatever thread
                        // raises the event while this method later reads the list.
                        clock.CardHited += (sender, e) => { lock (hits) hits.Add(e.CardSpecification.ID.ToString("X16") + " " + e.CardSpecification.CardType + " " + e.CardSpecification.Credit + " " + e.CardSpecification.HitDate.ToString("yyyy-MM-dd HH:mm")); };
                        clock.Connect();
                        // Hits are collected for 4000 ms; the count and lines are then built
                        // inside the lock, so no hit is added midway.
                        System.Threading.Thread.Sleep(4000);
                        lock (hits)
                            return hits.Count + " hits" + string.Concat(hits.Select(h => Environment.NewLine + h));
                    } },
                { "deleterecords", device => { device.Connect(); return ((dynamic)device).DeleteAllRecords(); } },
                // Reads the device's IP configuration and writes it back in server mode, server port
                // 5100; the model read first gives the device id the configuration is addressed to.
                { "config", device => { ((Device)device).GetModel(); return ((dynamic)device).WriteConfig(true, 5100); } },
            };

        /// <summary>
        /// Connects to the clock's fingerprint module, runs the job on it and hands it back. A Fuge
        /// module has no Restart or Prepare, so it is switched over directly.
        /// </summary>
        private static object OnSensor(Hardware device, Func<Sensor, object> job)
        {
            // The cast throws InvalidCastException for a kind that is not a Clock.
            var clock = (Clock)device;
            // Decided once, so the same path that switched the module over hands it back in the
            // finally block.
            var fuge = clock.Sensor is FugeSensor;
            // A failed switch throws before the try, so no hand-back is attempted for a module
            // that never came over.
            if (!(fuge ? clock.SwitchFPMBetweenMainboardAndPC(true) : clock.ConnectToSensor()))
                throw new Exception("the fingerprint module did not connect");
            try
            {
                return job(clock.Sensor);
            }
            finally
            {
                // The hand-back runs even when the job throws, and its result is ignored, so only
                // the job's result or exception reaches Main.
                if (fuge)
                    clock.SwitchFPMBetweenMainboardAndPC(false);
                else
                    clock.DisconnectFromSensor();
            }
        }

        /// <summary>Requests a card in the reader's field and selects it: its serial, or 0 when none answers.</summary>
        private static long SelectCard(MifareEncoder reader)
        {
            MifareClass type;
            short size;
            // Request, AntiColision and Select run in that order, each only after the one before
            // succeeded; the card type and size they report are dropped.
            if (!reader.Request(out type))
                return 0;
            var uid = reader.AntiColision();
            // 0 stands for no card, both when AntiColision gives 0 and when Select fails.
            return uid != 0 && reader.Select(uid, out size) ? uid : 0;
        }

        private static byte[] MadeUpTemplate(int user)
        {
            // Each byte is i * 7 + user, wrapped to a byte: for user 21, byte 0 is 21, byte 1 is
            // 28 and byte 40 is 301 - 256 = 45. The length follows Sensor.TemplateSize.
            return Enumerable.Range(0, Sensor.TemplateSize).Select(i => (byte)(i * 7 + user)).ToArray();
        }

        private static int CountRecords(Hardware device)
        {
            var count = 0;
            // Null records are not counted but are still stepped past, so the count is of non-null
            // records read until IsEmpty is true.
            for (; !device.IsEmpty(); device.NextRecord())
                if (device.GetRecord() != null) count++;
            return count;
        }

        /// <summary>
        /// Classes that are not a Hardware, each with its own branch: (address, job) to what came back.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string, object>> OwnBranches =
            new Dictionary<string, Func<string, string, object>>
            {
                { "uhf", (address, job) => Uhf(Ip(address), Port(address), job) },
                { "file", File },
                { "newclock", (address, job) => NewClockJob(address, job, ProtocolType.Hdlc) },
                { "newclock-zk", (address, job) => NewClockJob(address, job, ProtocolType.Zk) },
                { "tibbo", Tibbo },
                { "netplus", (address, job) => { var module = new NetPlus(address); module.Connect(); try { return module.GetIpAddress(); } finally { module.Disconnect(); } } },
                { "onlineencoder", OnlineEncoderCards },
                { "guard", (address, job) => Guard(address, job, false) },
                { "guarde3", (address, job) => Guard(address, job, true) },
            };

        private static TCPIPConnection Tcp(string address)
        {
            // Ip and Port both demand exactly one colon, so a bare host or a COM name throws
            // FormatException here.
            return new TCPIPConnection(Ip(address), Port(address), 5000, 5000);
        }

        /// <summary>The line to a device: TCP/IP for ip:port, the serial port COM<n>, or a modem on COM<n> dialling a number.</summary>
        private static Connection Line(string address)
        {
            var parts = address.Split(':');
            // A modem address needs exactly three parts with a COM second part:
            // modem:COM3:<number> dials that number from COM3 at 9600. int.Parse on what follows
            // COM throws FormatException for a name like COMA.
            if (parts[0] == "modem" && parts.Length == 3 && parts[1].StartsWith("COM"))
                return new ModemConnection(int.Parse(parts[1].Substring(3)), 9600, System.IO.Ports.Parity.None, 10000, 5000) { TelephoneNumber = parts[2] };
            // A single part starting with COM is a serial port at 57600, e.g. COM4 gives port 4.
            // Anything else, modem:COM3 with no number included, falls through to Tcp and fails
            // there unless it has the host:port form.
            if (parts.Length == 1 && address.StartsWith("COM"))
                return new SerialConnection(int.Parse(address.Substring(3)), 57600, System.IO.Ports.Parity.None, 5000, 5000);
            return Tcp(address);
        }

        private static string Ip(string address)
        {
            var parts = address.Split(':');
            // Exactly two parts are required, so an IPv6 address with its colons, or a host with
            // no port, is refused.
            if (parts.Length != 2)
                throw new FormatException("the address is ip:port");
            return parts[0];
        }

        private static int Port(string address)
        {
            // Called only for its format check; Port("host:5005") gives 5005.
            Ip(address);
            return int.Parse(address.Split(':')[1]);
        }

        /// <summary>
        /// A record file: "records" reads it through FileClock, a FileRecordType name through StFile.
        /// </summary>
        private static object File(string path, string job)
        {
            if (job != "records")
            {
                List<ClockRecord> records;
                // Any job but records must be a FileRecordType name; Enum.Parse throws
                // ArgumentException for another, which Main prints as an error.
                if (!new StFile().GetRecordsFromFile(path, (TorleTor.Enum.FileRecordType)System.Enum.Parse(typeof(TorleTor.Enum.FileRecordType), job), out records))
                    throw new System.IO.FileNotFoundException("Could not find file \"" + path + "\"");
                return string.Join(Environment.NewLine, records.Select(r => r.ID + " " + r.DateTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + r.IOType));
            }
            // using disposes the FileClock even when reading or casting a record fails.
            using (var clock = new FileClock(path))
            {
                clock.Connect();
                var lines = new List<string>();
                for (; !clock.IsEmpty(); clock.NextRecord())
                {
                    // Each record is cast to ClockRecord for its ID, DateTime and IOType.
                    var record = (ClockRecord)clock.GetRecord();
                    lines.Add(record.ID + " " + record.DateTime.ToString("yyyy-MM-dd HH:mm:ss") + " " + record.IOType);
                }
                return string.Join(Environment.NewLine, lines);
            }
        }

        /// <summary>
        /// The UHF reader is not a Hardware: connect, its firmware, or the tags it reports for a
        /// few seconds after Start, each the first time it is seen.
        /// </summary>
        private static object Uhf(string ip, int port, string job)
        {
            // The using block disposes the reader on every return, connect and firmware included.
            using (var reader = new UHFControler(ip, port))
            {
                // A failed Connect becomes an exception that carries the reader's ErrorMessage.
                if (!reader.Connect())
                    throw new Exception(reader.ErrorMessage);
                if (job == "connect")
                    return true;
                if (job == "firmware")
                    return reader.GetDeviceInfo();
                // Tags are printed by the handler as they arrive; the HashSet keeps only each
                // first sighting, and the lock guards it against the count read below.
                var seen = new HashSet<string>();
                reader.GetRecordRaised += (sender, e) =>
                {
                    lock (seen)
                        if (seen.Add(e.RecordData.Data))
                            Console.WriteLine(e.RecordData.Data + " " + e.RecordData.DateTime);
                };
                // The handler is attached before Start; reading then runs for 3000 ms until
                // Disconnect.
                reader.Start();
                System.Threading.Thread.Sleep(3000);
                reader.Disconnect();
                // The count is read after Disconnect, under the same lock as the handler.
                lock (seen)
                    return seen.Count + " tags";
            }
        }

        /// <summary>
        /// A Tibbo DS at an address, on its UDP programming port: search (the echo sent to that
        /// address), state, or with a password (job:password) login, settings (each written, the
        /// baud rate read back) or reset.
        /// </summary>
        private static object Tibbo(string address, string job)
        {
            // search and state need neither a connection nor a login and read the address as an IP
            // address.
            if (job == "search")
                return string.Join(Environment.NewLine, TibboDSManager.ActiveDevices(System.Net.IPAddress.Parse(address)).Select(d => d.MACAddress + " " + d.IPAddress + ":" + d.DataPortNumber + " " + d.DataConnectionStatus + " " + d.OwnerName + "/" + d.DeviceName));
            if (job == "state")
            {
                var state = TibboDSManager.GetTibboDSState(System.Net.IPAddress.Parse(address));
                return state == null ? "no module" : state.MACAddress + " " + state.ProgrammingMode + " " + state.IPAddressStatus;
            }
            // Other jobs take an optional password after a colon: settings:1234 logs in with 1234,
            // settings alone with an empty password.
            var parts = job.Split(':');
            var module = new TibboDS(string.Empty);
            // A failed Connect throws before the try, so Disconnect runs only after a connection
            // was made.
            if (!module.Connect(address))
                throw new Exception("no route to " + address);
            try
            {
                // A refused login returns without reaching the job, and the finally block still
                // disconnects.
                if (!module.Login(parts.Length > 1 ? parts[1] : string.Empty))
                    return "login refused";
                switch (parts[0])
                {
                    // login only tries the password and returns Logout's result.
                    case "login": return module.Logout();
                    case "reset": return module.Reset();
                    case "settings":
                        // All fifteen setters run, in array order, whatever each returns; the
                        // message counts the true results, e.g. 14 of 15 written when one fails.
                        var written = new[]
                        {
                            module.SetConnectionTimeout(45), module.SetTransportProtocol((TransportProtocolMode)1), module.SetRoutingMode((RoutingMode)2), module.SetSourceIPFiltering(true),
                            module.SetDataLogin(true), module.SetSerialInterface((SerialInterfaceMode)0), module.SetFlowControl(false), module.SetDTRMode((DTRMode)1),
                            module.SetBaudrate(BaudrateMode.B19200), module.SetParity((ParityMode)0), module.SetBitsPerByte((BitsPerByteMode)1), module.SetMaximumPacketLength(300),
                            module.SetMaximumIntercharacterDelay(10), module.SetIpAddress(System.Net.IPAddress.Parse("127.0.0.1")), module.SetPassword("1234")
                        };
                        // GetBaudrate is read after every setting was sent, and Logout's result
                        // comes last in the message.
                        return written.Count(w => w) + " of " + written.Length + " written, baud rate " + module.GetBaudrate() + ", logout " + module.Logout();
                    default: throw new ArgumentException("no Tibbo DS job " + job);
                }
            }
            finally
            {
                module.Disconnect();
            }
        }

        /// <summary>
        /// The online encoder at ip:port or on COM<n>: connects, starts, prints each card it reports
        /// in 3 seconds, disconnects.
        /// </summary>
        private static object OnlineEncoderCards(string address, string job)
        {
            // A COM prefix picks the constructor that takes the whole port name, e.g. COM3;
            // anything else must be host:port.
            var encoder = address.StartsWith("COM") ? new OnlineEncoder(address, false) : new OnlineEncoder(Ip(address), Port(address));
            if (!encoder.Connect())
                throw new Exception("the encoder did not connect");
            var cards = new List<string>();
            // Attached before Start; the lock lets the handler add from the thread that raises it
            // while the result is built afterwards.
            encoder.GetRecordRaised += (sender, e) => { lock (cards) cards.Add(e.RecordData.Data); };
            encoder.Start();
            System.Threading.Thread.Sleep(3000);
            // Cards are collected for 3000 ms, and Disconnect comes before the list is read.
            encoder.Disconnect();
            lock (cards)
                return cards.Count + " cards" + string.Concat(cards.Select(c => Environment.NewLine + c));
        }

        /// <summary>
        /// NewClock over NewTcpipConnection (ip:port) or NewSerialConnection2 (COM<n>), connected
        /// first and disconnected after. NewTcpipConnection receives on a Windows Forms timer, so the
        /// connection is made on a thread that runs a message loop, which ends after the job and is
        /// waited for.
        /// </summary>
        private static object NewClockJob(string address, string job, ProtocolType sensorProtocol)
        {
            // Assigned on the loop thread; made signals that it is set.
            NewClock clock = null;
            var made = new System.Threading.ManualResetEvent(false);
            var loop = new System.Threading.Thread(() =>
            {
                // COM<n> gives NewSerialConnection2 on port n at 57600; any other address must be
                // host:port.
                var line = address.StartsWith("COM") ? (NewConnection)new NewSerialConnection2(int.Parse(address.Substring(3)), 57600, System.IO.Ports.Parity.None, 5000, 5000)
                    : new NewTcpipConnection(Ip(address), Port(address), 5000, 5000);
                clock = new NewClock(line, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, sensorProtocol);
                // Set before Application.Run, which does not return until the loop ends.
                made.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            loop.Start();
            // Without this wait the main thread could read clock before the loop thread has set
            // it.
            made.WaitOne();
            try
            {
                return NewClockJob(clock, job);
            }
            finally
            {
                // Application.Exit asks every message loop to end, so Run returns on the loop
                // thread and Join can finish; it runs whether the job returned or threw.
                System.Windows.Forms.Application.Exit();
                loop.Join();
            }
        }

        private static object NewClockJob(NewClock clock, string job)
        {
            // test runs without Connect and returns TestConnection's result; every other job
            // connects first and disconnects in the finally block.
            if (job == "test")
                return clock.TestConnection(true, true);
            clock.Connect();
            try
            {
                switch (job)
                {
                    case "serial": return clock.GetSerial();
                    case "datetime": return clock.GetDateTime();
                    case "setdatetime": clock.SetDateTime(DateTime.Now); return clock.GetDateTime();
                    case "model": return clock.GetModel();
                    case "firmware": return clock.GetFirmwareVersion();
                    case "records":
                        var lines = new List<string>();
                        for (; !clock.IsEmpty(); clock.NextRecord())
                        {
                            var record = clock.GetRecord();
                            lines.Add(record.ID + " " + record.DateTime.ToString("yyyy-MM-dd HH:mm"));
                        }
                        return lines.Count + " records" + string.Concat(lines.Select(l => Environment.NewLine + l));
                    case "dump":
                        List<string> bad;
                        // bad is filled by Dump, and only its count is shown after the records'
                        // IDs and times.
                        return string.Join(" ", clock.Dump(0, 10, out bad).Select(r => r.ID + "@" + r.DateTime.ToString("HH:mm"))) + ", bad " + bad.Count;
                    case "users": return string.Join(" ", clock.GetUserList());
                    case "validcards": return clock.SendValidCards(new List<string> { "00001234", "00005678" });
                    case "parameters": return clock.SetDayLightSaving(true) + " " + clock.GetDayLightSaving() + ", " + clock.SetTRT(3) + " " + clock.GetTRT();
                    default:
                        // sensor- jobs go to the OnSensor overload that takes a NewClock and a job
                        // name, while the connection to the clock stays open around them.
                        if (job.StartsWith("sensor-"))
                            return OnSensor(clock, job);
                        if (!job.StartsWith("program:"))
                            throw new ArgumentException("no NewClock job " + job);
                        int packets;
                        // program: is 8 characters, so Substring(8) leaves the path, e.g.
                        // program:fw.bin gives fw.bin; packets receives the count ProgramDevice
                        // reports.
                        return clock.ProgramDevice(job.Substring(8), out packets) + " " + packets;
                }
            }
            finally
            {
                clock.Disconnect();
            }
        }

        /// <summary>
        /// A NewClock's ZK module: switched to the PC through ConnectToSensor, the job run on it,
        /// then handed back to the clock through DisconnectFromSensor.
        /// </summary>
        private static object OnSensor(NewClock clock, string job)
        {
            // A failed switch throws before the try, so no hand-back is attempted.
            if (!clock.ConnectToSensor())
                throw new Exception("the fingerprint module did not connect");
            // Used as a NewSensorZk for GetBaudRate, which the NewSensor base does not declare.
            var sensor = (NewSensorZk)clock.Sensor;
            try
            {
                switch (job)
                {
                    case "sensor-connect": return sensor.GetType().Name;
                    case "sensor-enroll": return sensor.EnrollByTemplate(21, MadeUpTemplate(21), EnrollOptions.Add_New).ScanState;
                    case "sensor-users": return string.Join(" ", sensor.GetUserIDList().Select(u => u.UserId + ":" + sensor.GetUserTemplatesCount(u.UserId)));
                    case "sensor-template": var template = sensor.GetUserTemplate(21, 0); return template == null ? "no template" : BitConverter.ToString(template.Take(8).ToArray());
                    case "sensor-verify": return sensor.Verify(21).ScanState;
                    case "sensor-delete": return sensor.DeleteByID(21).ScanState;
                    case "sensor-baudrate": return sensor.SetBaudRate(115200) + " " + sensor.GetBaudRate();
                    // sensor-scan, sensor-identify and sensor-deleteall exist for Clock devices
                    // but not here, and end in ArgumentException.
                    default: throw new ArgumentException("no NewClock sensor job " + job);
                }
            }
            finally
            {
                // A failed hand-back is only written to standard error, so the job's result still
                // returns.
                if (!clock.DisconnectFromSensor())
                    Console.Error.WriteLine("the fingerprint module did not go back to the clock");
            }
        }

        /// <summary>
        /// A guard on a serial port (COM<n> or a port name), through GuardE2's own Connect, Connected
        /// and Disconnect, which hide Hardware's; guarde3 is the same class set for an E3 guard. Each
        /// job connects first, except program:<image file>, which connects and disconnects by itself.
        /// </summary>
        private static object Guard(string address, string job, bool e3)
        {
            int number;
            // TryParse runs only after a COM prefix: COM3 gives port number 3, while COMA or any
            // other name goes to the constructor that takes the port name.
            var guard = address.StartsWith("COM") && int.TryParse(address.Substring(3), out number) ? new GuardE2(number) : new GuardE2(address);
            // Set before any call on the guard, program and Connect included.
            guard.IsGuardE3 = e3;
            if (job.StartsWith("program:"))
                return guard.InstallApplication(job.Substring(8));
            if (!guard.Connect())
                throw new Exception("the guard did not answer");
            try
            {
                int id;
                List<byte[]> bad;
                List<Record> records;
                // One fixed day: count covers 09:00 to the next midnight and dump 00:00 to 10:00.
                var day = new DateTime(2025, 3, 21);
                switch (job)
                {
                    case "connect": return guard.Connected;
                    case "datetime": return guard.GetDateTime();
                    case "setdatetime": guard.SetDateTime(DateTime.Now); return guard.GetDateTime();
                    case "serial": return guard.GetSerialNumber();
                    case "address": return guard.GetDeviceAddress();
                    case "model": return guard.GetModel() + ", " + guard.GetFirmwareVersion();
                    case "records":
                        var lines = new List<string>();
                        // Reads until GetRecord gives null, stepping with NextRecord after each
                        // record.
                        for (Record record; (record = guard.GetRecord()) != null; guard.NextRecord())
                            lines.Add(record.ID + " " + record.DateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        return lines.Count + " records" + string.Concat(lines.Select(l => Environment.NewLine + l));
                    case "log": return "unread " + guard.GetUnReadEventCount() + ", read " + guard.ReadIndex + ", write " + guard.WriteIndex + ", connected " + guard.ConnectToPcCount + " times";
                    case "count": return guard.GetEventCount(day.AddHours(9), day.AddDays(1)) + " events from 09:00, the first at index " + guard.SearchEvent(day.AddHours(9));
                    case "dump": return guard.Dump(day, day.AddHours(10), out bad, out records) + " " + string.Join(" ", records.Select(r => r.ID + "@" + r.DateTime.ToString("HH:mm"))) + ", other events " + bad.Count;
                    case "resetlogs": return guard.ResetLogs();
                    case "erase": return guard.EraseEventsAndReset();
                    case "battery": return guard.GetBatteryPercentage();
                    case "guardid": return guard.SetGuardID(2) + " " + guard.GetGuardID();
                    case "status": return guard.SetRecordTagStatus(0) + " tag " + guard.GetRecordTagStatus() + ", " + guard.SetLongRangeStatus(true) + " long range " + guard.GetLongRangeStatus()
                                          + ", " + guard.SetSensorType(2) + " sensor " + guard.GetSensorType();
                    case "enroll": return guard.EnrollByScan(false, out id) + " " + id;
                    // Only the first four bytes of the duress map are shown.
                    case "enroll-duress": return guard.EnrollByScan(true, out id) + " " + id + ", duress map " + BitConverter.ToString(guard.GetUnderDuressFingerMap().Take(4).ToArray());
                    case "identify": return guard.GetFingerPrintId(out id) + " " + id;
                    case "delete-scan": return guard.DeleteFingerPrintByScan(out id) + " " + id;
                    case "delete": return guard.DeleteFingerPrintById(1);
                    case "deleteall": return guard.DeleteAllFingerPrints();
                    default: throw new ArgumentException("no guard job " + job);
                }
            }
            finally
            {
                guard.Disconnect();
            }
        }

        private static int Main(string[] args)
        {
            // && binds tighter than ||, so the usage is printed when there are not three
            // arguments, or when the first is not an OwnBranches name and either the kind or the
            // job is unknown; an OwnBranches handler gets its job text unchecked here.
            if (args.Length != 3 || !OwnBranches.ContainsKey(args[0]) && (!Kinds.ContainsKey(args[0]) || !Jobs.ContainsKey(args[2])))
            {
                Console.Error.WriteLine("usage: TorleTor.Example <{0}> <ip:port, or a file path for file> <{1}, or a FileRecordType for file>",
                    string.Join("|", Kinds.Keys.Concat(OwnBranches.Keys)), string.Join("|", Jobs.Keys));
                // 2 marks a malformed request, apart from 1 for one that failed.
                return 2;
            }
            // Declared outside the try so the finally block can disconnect it.
            Hardware device = null;
            try
            {
                if (OwnBranches.ContainsKey(args[0]))
                {
                    // OwnBranches handlers make and release their own objects; device stays null,
                    // so the finally block does nothing for them.
                    Console.WriteLine(OwnBranches[args[0]](args[1], args[2]));
                    return 0;
                }
                // Assigned before the job runs, so a job that throws still has its device
                // disconnected; if the factory throws, device stays null.
                device = Kinds[args[0]](args[1]);
                Console.WriteLine(Jobs[args[2]](device));
                return 0;
            }
            catch (Exception ex)
            {
                // Errors go to standard output with the error: prefix, while the usage text goes
                // to standard error.
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
            finally
            {
                device?.Disconnect();
            }
        }
    }
}
