using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// StESeye on the StESeyeDLL stand-in's simulated Face122 terminal, each test with its own copy
    /// of the terminal's settings file; the jobs start behind the serial check.
    /// </summary>
    public class EsEyeTerminalTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "eseye-" + Guid.NewGuid().ToString("N"));

        public EsEyeTerminalTests()
        {
            Directory.CreateDirectory(_folder);
            var terminal = Path.Combine(_folder, "eseyeterminal.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eseyeterminal.xml"), terminal);
            Environment.SetEnvironmentVariable("STESEYE_TERMINAL", terminal);
        }

        public void Dispose()
        {
            StESeyeDLL.Disconnect(1);
            Environment.SetEnvironmentVariable("STESEYE_TERMINAL", null);
            Directory.Delete(_folder, true);
        }

        internal static StESeye BehindCheck()
        {
            var device = new StESeye(new TCPIPConnection("127.0.0.1", 5005, 3000, 3000)) { IsClientMode = true };
            // This opens connection number 1, the same number Dispose closes.
            Assert.True(StESeyeDLL.ConnectTcpip(1, "127.0.0.1", 5005, 0));
            device.Connected = true;
            return device;
        }

        internal static string Template(int seed)
        {
            // TemplateSize numbers, each (i * seed) % 1000 followed by a semicolon; with seed 7,
            // index 200 gives 1400 % 1000 = 400.
            return string.Concat(Enumerable.Range(0, StESeyeDLL.TemplateSize).Select(i => (i * seed % 1000) + ";"));
        }

        [Fact]
        public void ConnectRefusesTheStandInsSerial()
        {
            var device = new StESeye(new TCPIPConnection("127.0.0.1", 5005, 3000, 3000)) { IsClientMode = true };
            // Connect reaches the terminal, rejects its serial with InvalidCredentialException and
            // leaves Connected false.
            Assert.Throws<InvalidCredentialException>(() => device.Connect());
            Assert.False(device.Connected);

            // Nothing answers on port 5006, so Connect throws HardwareException instead.
            var elsewhere = new StESeye(new TCPIPConnection("127.0.0.1", 5006, 3000, 3000)) { IsClientMode = true };
            Assert.Throws<HardwareException>(() => elsewhere.Connect());
        }

        [Fact]
        public void ReadsAndDeletesRecords()
        {
            var time = new DateTime(2025, 3, 21, 8, 30, 0);
            var state = EsEyeTerminalState.Load();
            state.Records.Add(new EsEyeRecord { EnrollNumber = "12", VerifyMode = 1 | 16, Time = time });
            // The 11-digit enroll number is larger than int.MaxValue, so the record ID must come
            // through as a long.
            state.Records.Add(new EsEyeRecord { EnrollNumber = "98765432101", VerifyMode = 4 | 32, Time = time.AddHours(9) });
            state.Save();

            var device = BehindCheck();
            var records = device.GetAllRecord().Cast<FaceIdRecord>().ToList();
            Assert.Equal(2, records.Count);
            Assert.Equal(12, records[0].ID);
            Assert.True(records[0].FingerPrint);
            Assert.Equal(IOType.Enter, records[0].IOType);
            Assert.Equal(98765432101, records[1].ID);
            Assert.True(records[1].Card);
            Assert.Equal(IOType.Exit, records[1].IOType);

            Assert.True(device.DeleteDeviceRecords());
            Assert.Empty(EsEyeTerminalState.Load().Records);
        }

        [Fact]
        public void ReportsItsTimeSerialModelAndCapacityAndIsDisabled()
        {
            var state = EsEyeTerminalState.Load();
            // An offset of 3600 seconds puts the terminal one hour ahead, hence the 59 to 61
            // minute window.
            state.ClockOffsetSeconds = 3600;
            state.Save();
            var device = BehindCheck();
            Assert.InRange(device.GetDateTime(), DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
            device.SetDateTime(DateTime.Now);
            Assert.InRange(device.GetDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            string serial;
            Assert.True(device.GetSerialNumber(out serial));
            // The serial "2" reported by the terminal is expected to fail
            // IsValidEsEyeSerialNumber.
            Assert.Equal("2", serial);
            Assert.False(device.IsValidEsEyeSerialNumber(serial));
            Assert.Equal("Face122-Sim", device.GetModel());
            Assert.Equal(0, device.GetDeviceCapacity());

            device.ChangeDeviceAbility(false);
            Assert.False(EsEyeTerminalState.Load().Enabled);
            device.ChangeDeviceAbility(true);
            Assert.True(EsEyeTerminalState.Load().Enabled);
        }

        [Fact]
        public void KeepsUsersWithTemplatesNamesDepartmentsAndTimeZones()
        {
            var device = BehindCheck();
            var user = new StFaceFingerUserInfo
            {
                Id = 21, PersonalNumber = "21", UserName = "Mina", CardNumber = "4455", Password = "1234", GroupIndex = 3,
                FingerData = new List<StFaceFingerUserInfo.Finger> { new StFaceFingerUserInfo.Finger { FingerIndex = 0, Template = Template(7) } }
            };
            Assert.True(device.SetUserInfo(user));

            var read = device.GetUserInfo(21);
            Assert.Equal("Mina", read.UserName);
            Assert.Equal("4455", read.CardNumber);
            Assert.Equal("1234", read.Password);
            Assert.Equal(3, read.GroupIndex);
            Assert.Equal(0, read.FingerData.Single().FingerIndex);
            Assert.Equal(Template(7), read.FingerData.Single().Template);
            Assert.Equal(new long[] { 21 }, device.GetUserList().Select(u => u.Id));

            Assert.True(device.SetUserName(21, "Mina R"));
            Assert.Equal("Mina R", device.GetUserName(21));
            Assert.True(device.SetUserGroupIndex(21, 5));
            Assert.Equal(5, device.GetUserGroupIndex(21));
            Assert.True(device.SetDepartments(new[] { "Sales", "Office" }));
            // Take(2) compares only the first two entries of the returned list.
            Assert.Equal(new[] { "Sales", "Office" }, device.GetDepartments().Take(2));

            // The zone list is read, edited and written back whole, and the change to the first
            // zone's StartHour must survive a fresh read.
            var zones = device.GetTimeZoneList();
            zones[0].StartHour = 7;
            zones[0].EndHour = 16;
            Assert.True(device.SetTimeZoneList(zones));
            Assert.Equal(7, device.GetTimeZoneList()[0].StartHour);

            Assert.True(device.DeleteUserFingerTemplate(21, 0));
            Assert.Empty(device.GetUserInfo(21).FingerData);
            Assert.True(device.DeleteUser(21));
            Assert.Empty(EsEyeTerminalState.Load().Users);
        }

        [Fact]
        public void SendsGetsAndRemovesUserPhotos()
        {
            var device = BehindCheck();
            var photo = Path.Combine(_folder, "in.jpg");
            // A five-byte file opening with the JPEG start marker; only a byte-for-byte round trip
            // is checked.
            File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 1, 2, 3 });
            // User 30 is given a name before its photo is sent.
            device.SetUserName(30, "Nima");
            device.SendImageToDevice("30", photo);

            var back = Path.Combine(_folder, "back.jpg");
            device.GetImageFromDevice("30", back);
            Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(back));

            Assert.True(device.RemoveImageFromDevice("30"));
            // After removal the user is still found, but its Photo is null.
            Assert.Null(EsEyeTerminalState.Load().FindUser("30").Photo);
        }
    }
}
