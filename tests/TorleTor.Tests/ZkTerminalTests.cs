/*
 * Tests the StFaceZ and StClockZ terminal classes against a simulated ZK terminal whose state
 * lives in a per-test XML file. The constructor copies that file into a fresh temp folder and
 * points ZKEMKEEPER_TERMINAL at the copy, and Dispose removes both. Tests seed the file through
 * Arrange, open the SDK link through reflection in ConnectSdk, mark the device connected in
 * BehindCheck, and then check results through the class API and by reloading ZkTerminalState. Only
 * ConnectRefusesTheStandInsSerial calls Connect itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using TorleTor;
using Xunit;
using zkemkeeper;

namespace TorleTor.Tests
{
    /// <summary>
    /// StFaceZ and StClockZ on the zkemkeeper stand-in's simulated terminal. Each test has its own
    /// copy of the terminal's settings file; the jobs start behind the serial check, in the state
    /// that a passing Connect leaves.
    /// </summary>
    public class ZkTerminalTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "zk-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// ZKEMKEEPER_TERMINAL is process-wide, so these tests depend on not running at the same
        /// time as each other, which xUnit's default per-class collection gives them.
        /// </summary>
        public ZkTerminalTests()
        {
            Directory.CreateDirectory(_folder);
            var terminal = Path.Combine(_folder, "zkterminal.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zkterminal.xml"), terminal);
            // Set before any device is built, so every later ZkTerminalState.Load and Save in the
            // test uses this copy.
            Environment.SetEnvironmentVariable("ZKEMKEEPER_TERMINAL", terminal);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZKEMKEEPER_TERMINAL", null);
            // Deleted recursively, because tests add subfolders such as photos and back.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Loads the whole state, applies the change and saves it, so the seeded records, photos or
        /// time zones are in the file before the test builds its device.
        /// </summary>
        private static void Arrange(Action<ZkTerminalState> change)
        {
            var state = ZkTerminalState.Load();
            change(state);
            state.Save();
        }

        private static TCPIPConnection Address()
        {
            return new TCPIPConnection("127.0.0.1", 4370, 3000, 3000);
        }

        /// <summary>
        /// Opens the SDK connection directly on the private _connector field, skipping the class's
        /// own Connect and its serial check. If the field is renamed, GetValue gets a null target
        /// and the cast result is null, so the test fails with an exception.
        /// </summary>
        private static void ConnectSdk(object device)
        {
            var connector = (CZKEMClass)device.GetType().GetField("_connector", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(device);
            Assert.True(connector.Connect_Net("127.0.0.1", 4370));
        }

        private static StFaceZ BehindCheck(StFaceZ face)
        {
            ConnectSdk(face);
            // GetProperty without binding flags finds only public properties, so _connected has to
            // stay a public property.
            typeof(StFaceZ).GetProperty("_connected").SetValue(face, true);
            return face;
        }

        private static StClockZ BehindCheck(StClockZ clock)
        {
            ConnectSdk(clock);
            clock.Connected = true;
            // Called after Connected is set and the SDK link is open, so the bio type is read from
            // the terminal as a passing Connect would.
            clock.GetBioType();
            return clock;
        }

        /// <summary>
        /// Encodes an 8x8 bitmap so photo tests work with real JPEG bytes.
        /// </summary>
        private static byte[] Jpeg()
        {
            using (var bitmap = new Bitmap(8, 8))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        [Fact]
        public void ConnectRefusesTheStandInsSerial()
        {
            var face = new StFaceZ(Address());
            Assert.Throws<InvalidCredentialException>(() => face.Connect());
            Assert.False(face.Connected);

            var clock = new StClockZ(Address());
            var refusal = Assert.ThrowsAny<Exception>(() => clock.Connect());
            Assert.Contains("not found in TorleTor", refusal.Message);
            Assert.False(clock.Connected);

            // Port 4371 fails differently from 4370: the face class throws InvalidRecordException
            // there instead of a credential error.
            Assert.Throws<InvalidRecordException>(() => new StFaceZ(new TCPIPConnection("127.0.0.1", 4371, 3000, 3000)).Connect());
        }

        [Fact]
        public void FaceReadsRecordsWithAndWithoutPhotosAndDeletesThem()
        {
            var time = new DateTime(2025, 3, 21, 8, 30, 15);
            Arrange(state =>
            {
                state.Records.Add(new ZkRecord { EnrollNumber = "7", VerifyMode = 1, InOutMode = 0, Time = time });
                state.Records.Add(new ZkRecord { EnrollNumber = "8", VerifyMode = 4, InOutMode = 1, Time = time.AddMinutes(1) });
                // The name is record 7's time in yyyyMMddHHmmss form plus its enroll number,
                // 2025-03-21 08:30:15 giving 20250321083015-7. Record 8 has no matching file.
                state.Photos.Add(new ZkFile { Name = "20250321083015-7.jpg", Data = Jpeg() });
            });

            var face = BehindCheck(new StFaceZ(Address()) { LoadRecordImage = true });
            Assert.False(face.IsEmpty());
            var first = (FaceIdRecord)face.GetRecord();
            Assert.Equal(7, first.ID);
            Assert.Equal(time, first.DateTime);
            // VerifyMode 1 is expected to read as a fingerprint, VerifyMode 4 as a card, and
            // InOutMode 0 as Enter.
            Assert.True(first.FingerPrint);
            Assert.Equal(IOType.Enter, first.IOType);
            Assert.NotNull(first.Photo);
            face.NextRecord();
            var second = (FaceIdRecord)face.GetRecord();
            Assert.True(second.Card);
            Assert.Null(second.Photo);
            face.NextRecord();
            Assert.True(face.IsEmpty());

            var withoutPhotos = BehindCheck(new StFaceZ(Address()));
            // Without LoadRecordImage, even record 7, which has a photo, comes back with a null
            // Photo.
            Assert.Null(withoutPhotos.ReadFirstRecordOnDevice().Photo);

            Assert.True(face.DeleteDeviceRecords());
            Assert.True(face.DeleteDeviceImageRecords());
            Assert.Empty(ZkTerminalState.Load().Records);
            Assert.Empty(ZkTerminalState.Load().Photos);
        }

        [Fact]
        public void FaceReportsItsTimeSerialModelAndCapacity()
        {
            var face = BehindCheck(new StFaceZ(Address()));
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            face.SetDateTime(time);
            // The five-second window allows for the simulated clock moving on between the set and
            // the read.
            Assert.InRange(face.GetDateTime(), time, time.AddSeconds(5));

            string serial;
            Assert.True(face.GetSerialNumber(out serial));
            Assert.Equal("1", serial);
            // GetSerialNumber reports the serial, but GetSerial refuses it with
            // AuthenticationException.
            Assert.Throws<AuthenticationException>(() => face.GetSerial());

            Assert.Equal("ZMM220_TFT", face.GetPlatform());
            Assert.Equal("ST-Face 160", face.GetModel());
            Assert.Equal("Ver 6.60 Sim", face.GetFirmwareVersion());
            Assert.Equal(1200, face.GetDeviceCapacity());
        }

        [Fact]
        public void FaceKeepsItsUsersCardsGroupsAndTimeZones()
        {
            // Time zone 2 holds seven copies of the same eight-digit entry. Only the first entry
            // is checked below.
            Arrange(state => state.TimeZones.Add(new ZkNamedValue { Name = "2", Value = string.Concat(Enumerable.Repeat("08001700", 7)) }));
            var face = BehindCheck(new StFaceZ(Address()));
            var user = new StFaceUserInfo { Id = 5, UserName = "Sara", Password = "12", Privilege = 0, CardNumber = "0" };
            user.FaceData.Add("FACE-TEMPLATE");
            Assert.True(face.SetUserInfo(user));
            Assert.True(face.SetUserGroupIndex(5, 3));
            Assert.True(face.SetUserInfo(new StFaceUserInfo { Id = 6, UserName = "Reza", CardNumber = "0" }));

            var read = face.GetUserInfo(5);
            Assert.Equal("Sara", read.UserName);
            Assert.Equal("FACE-TEMPLATE", string.Concat(read.FaceData));
            Assert.Equal(3, face.GetUserGroupIndex(5));
            Assert.Equal(new long[] { 5, 6 }, face.GetUserList().Select(u => u.Id).OrderBy(id => id));
            Assert.Equal(8, face.GetTimeZoneInfo(2)[0].HourFrom);
            Assert.Equal(17, face.GetTimeZoneInfo(2)[0].MinuteTo);

            Assert.True(face.SendValidCards(new List<string> { "6" }));
            // SendValidCards lists only user 6, so user 5 is expected to be disabled.
            Assert.False(ZkTerminalState.Load().FindUser("5").Enabled);
            Assert.True(face.SendEnableUser("5", true));
            Assert.True(face.SetEnableAllUser(false));
            // Once SetEnableAllUser(false) runs, user 5, enabled just before, is disabled too.
            Assert.All(ZkTerminalState.Load().Users, u => Assert.False(u.Enabled));

            Assert.True(face.DeleteUser(5));
            Assert.Null(ZkTerminalState.Load().FindUser("5"));
        }

        [Fact]
        public void FaceMovesPhotosUpdatesFirmwareBehindItsCheckAndRestarts()
        {
            // The trailing separator is kept because the same string is passed as the folder to
            // SendImageToDevice.
            var photos = Path.Combine(_folder, "photos") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(photos);
            File.WriteAllBytes(photos + "5.jpg", Jpeg());
            var face = BehindCheck(new StFaceZ(Address()));
            face.SendImageToDevice("5", photos);
            var back = Path.Combine(_folder, "back");
            // The back folder is never created here, so GetImageFromDevice has to write 5.jpg into
            // it on its own.
            face.GetImageFromDevice("5", back);
            Assert.Equal(File.ReadAllBytes(photos + "5.jpg"), File.ReadAllBytes(Path.Combine(back, "5.jpg")));

            var image = Path.Combine(_folder, "mtdblock.tgz");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
            // The firmware update is refused and nothing reaches the terminal state.
            Assert.Throws<AuthenticationException>(() => face.UpdateFirmware(image));
            Assert.Null(ZkTerminalState.Load().Firmware);

            Assert.True(face.RestartDevice());
            // Each restart is counted in the state file, and this is the test's only restart.
            Assert.Equal(1, ZkTerminalState.Load().Restarts);
        }

        [Fact]
        public void ClockKeepsUsersWithFingersAndReadsItsRecords()
        {
            Arrange(state => state.Records.Add(new ZkRecord { EnrollNumber = "9", VerifyMode = 1, Time = new DateTime(2025, 3, 21, 9, 0, 0) }));
            // TemplateFilterType is set to fingerprints so the finger template is written and read
            // back.
            var clock = BehindCheck(new StClockZ(Address()) { TemplateFilterType = FaceFingerDevice.MediaSupport.FingerPrint });
            var user = new StFaceFingerUserInfo { Id = 9, UserName = "Ali", CardNumber = "0", Password = "" };
            user.FingerData.Add(new StFaceFingerUserInfo.Finger { FingerIndex = 2, Template = "FINGER-TEMPLATE" });
            Assert.True(clock.SetUserInfo(user));

            var read = clock.GetUserInfo(9);
            Assert.Equal("Ali", read.UserName);
            Assert.Equal("FINGER-TEMPLATE", read.FingerData.Single().Template);
            Assert.Single(clock.GetUserList());

            Assert.False(clock.IsEmpty());
            // The seeded record with enroll number 9 is read back with ID 9.
            Assert.Equal(9, clock.GetRecord().ID);

            Assert.True(clock.DeleteUser(9));
            Assert.Empty(ZkTerminalState.Load().Users);
        }
    }
}
