using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StFaceTerminal;
using TorleTor;
using TorleTor.Enum;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// StFace through the native HwDevComm stand-in to the face terminal stand-in, which runs in
    /// the test on a copy of its state file.
    /// </summary>
    public class StFaceTests : IDisposable
    {
        /// <summary>
        /// The random name gives each test instance its own state file, so no test sees another's
        /// changes.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "stface-" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly StFaceTerminalServer _terminal;

        public StFaceTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stfaceterminal.xml"), _file);
            _terminal = new StFaceTerminalServer(0, _file);
            _terminal.Start();
        }

        public void Dispose()
        {
            _terminal.Stop();
            File.Delete(_file);
        }

        /// <summary>
        /// Changes are saved before Face is called, so the terminal already holds them when the
        /// test connects.
        /// </summary>
        private void Arrange(Action<FaceTerminalState> change)
        {
            var state = _terminal.Load();
            change(state);
            _terminal.Save(state);
        }

        private StFace Face(int port = 0)
        {
            port = port == 0 ? _terminal.Port : port;
            return new StFace(new TCPIPConnection("127.0.0.1", port, 3000, 3000), port);
        }

        [Fact]
        public void ReportsItselfKeepsItsTimeAndHandsOutItsRecordsOnce()
        {
            var face = Face();
            Assert.True(face.TestConnection(false, false));
            Assert.Equal("SF710-0001", face.GetSerial());
            Assert.Equal("1.007.125", face.GetFirmwareVersion());
            Assert.Equal(StFaceType.StFace710N, face.GetDeviceType());
            Assert.Equal(500, face.GetDeviceCapacity());
            Assert.Equal(1, face.GetDeviceAvailableFacePrint());
            var time = new DateTime(2026, 4, 5, 6, 7, 8);
            face.SetDateTime(time);
            // Up to five seconds may pass between setting the time and reading it back.
            Assert.InRange(face.GetDateTime(), time, time.AddSeconds(5));

            var records = new List<FaceIdRecord>();
            // This uses the same cursor pattern as the clock tests: check IsEmpty, read the
            // record, then advance with NextRecord.
            for (; !face.IsEmpty(); face.NextRecord())
                records.Add((FaceIdRecord)face.GetRecord());
            Assert.Equal(new long[] { 1, 2 }, records.Select(r => r.ID));
            Assert.Equal(new DateTime(2025, 3, 21, 17, 30, 0), records[1].DateTime);
            Assert.Equal(IOType.Enter, records[0].IOType);
            Assert.True(records[1].Card);
            // The batch used up and nothing new: the terminal's records are deleted.
            Assert.Empty(_terminal.Load().Records);
        }

        [Fact]
        public void WritesAUserInEachModelsFormatAndReadsItBackEqual()
        {
            // Each edition selects a different model format, and a new StFace is built after the
            // edition is changed.
            foreach (var edition in new[] { "1.007.125", "1.004.100", "1.002.100" })
            {
                Arrange(state => state.Edition = edition);
                var face = Face();
                var user = new StFaceUserInfo
                {
                    Id = 7, UserName = "Reza", CardNumber = "7007", Password = "77", Authority = FaceIdAuthority.AccessControlOnly,
                    CheckmethodType = FaceIdCheckmethodType.BothFaceAndCard, OpenDoorType = FaceIdCheckmethodType.Card | FaceIdCheckmethodType.Password
                };
                user.FaceData.AddRange(new[] { "FACE-1", "FACE-2" });
                Assert.True(face.SetUserInfo(user));
                var read = face.GetUserInfo(7);
                // Both sides are boxed objects, so the Id must be written as 7L: a boxed int 7 is
                // not equal to a boxed long 7.
                Assert.Equal(new object[] { 7L, "Reza", "7007", "77", FaceIdAuthority.AccessControlOnly, FaceIdCheckmethodType.BothFaceAndCard, FaceIdCheckmethodType.Card | FaceIdCheckmethodType.Password },
                    new object[] { read.Id, read.UserName, read.CardNumber, read.Password, read.Authority, read.CheckmethodType, read.OpenDoorType });
                Assert.Equal(user.FaceData, read.FaceData);
            }
            // User 7 is written once per edition but is listed only once, after users 1 and 2 from
            // the state file.
            Assert.Equal(new long[] { 1, 2, 7 }, Face().GetUserList().Select(u => u.Id));
        }

        [Fact]
        public void KeepsNamesWorkCodesDaylightAndPicturesAndDeletesUsers()
        {
            Arrange(state => state.Pictures.Add(new FacePicture
            {
                Name = "p1.png", Time = new DateTime(2025, 3, 21, 8, 0, 0),
                Data = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==")
            }));
            var face = Face();
            Assert.True(face.SetUsersName(new Dictionary<long, string> { { 1, "Ali R" }, { 2, "Sara A" } }));
            Assert.Equal(new[] { "Ali R", "Sara A" }, face.GetUserList().Select(u => u.UserName));
            // An unknown user id throws a HardwareException instead of returning false.
            Assert.Throws<HardwareException>(() => face.SetUsersName(new Dictionary<long, string> { { 99, "Nobody" } }));

            Assert.True(face.SetWorkCode(new Dictionary<int, string> { { 1, "Office" }, { 2, "A very long work code" } }));
            // The second work code is cut to its first 12 characters, so "A very long work code"
            // becomes "A very long " with its trailing space.
            Assert.Equal("A very long ", _terminal.Load().WorkCodes[1].Name);
            Assert.True(face.ClearWorkCodes());
            Assert.True(face.SetWorkStatus(new Dictionary<int, string> { { 1, "In" } }));
            // Clearing empties the work codes, and setting a work status does not add one back.
            Assert.Empty(_terminal.Load().WorkCodes);

            // Daylight saving starts off in the copied state file.
            Assert.False(face.GetDayLightSaving());
            Assert.True(face.SetDayLightSaving(true));
            Assert.True(face.GetDayLightSaving());

            // The picture added by Arrange is matched by date and by the Success type, but not by
            // Card.
            Assert.Single(face.GetSecurityPictures(new DateTime(2025, 3, 21), FaceIdSecurityPictureType.Success));
            Assert.Empty(face.GetSecurityPictures(new DateTime(2025, 3, 21), FaceIdSecurityPictureType.Card));

            Assert.True(face.DeleteUser(1));
            // A second delete of the same user throws a HardwareException.
            Assert.Throws<HardwareException>(() => face.DeleteUser(1));
            Assert.True(face.DeleteAllUsers());
            Assert.Empty(face.GetUserIds());
        }

        [Fact]
        public void APortNobodyAnswersFailsTheTest()
        {
            var face = Face(1);
            // TestConnection reports the failure as false, while a real call throws.
            Assert.False(face.TestConnection(false, false));
            Assert.ThrowsAny<Exception>(() => face.GetDateTime());
        }
    }

    /// <summary>StFile and FileClock on small made-up files of each plain layout.</summary>
    public class RecordFileTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the file, and Dispose deletes it after each test.
        /// </summary>
        private readonly string _file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_file);
        }

        /// <summary>
        /// Each case gives a layout, its lines joined by '|', and the expected IO type of each
        /// record in order.
        /// </summary>
        [Theory]
        [InlineData(FileRecordType.Face160, "11\t2025-03-21 08:00:00\t1\t0\t1\t0|12\t2025-03-21 17:30:00\t1\t3\t1\t0", "None,None")]
        [InlineData(FileRecordType.Face110, "time=\"2025-03-21 08:00:00\" id=\"11\"|time=\"2025-03-21 17:30:00\" id=\"12\"", "Exit,Exit")]
        [InlineData(FileRecordType.StPro, "000000000011X080003210250000403|000000000012X173003210250000402", "Enter,Exit")]
        [InlineData(FileRecordType.StProR2, "000000001125032108000403|000000001225032117300402", "Enter,Exit")]
        [InlineData(FileRecordType.StElite, "000000000B0134FED10138808005|000000000C0134FED102A3C8C006", "Enter,Exit")]
        [InlineData(FileRecordType.StFace122, "No\tRowNo\tId\tName\tx\tType\tState\tx\tx\tTime|1\t1\t11\tReza\tx\tface\tgoin\tx\tx\t2025-03-21 08:00:00|2\t2\t12\tNeda\tx\tfp\tgoout\tx\tx\t2025-03-21 17:30:00", "Enter,Exit")]
        [InlineData(FileRecordType.EClock_E500, "No\tRowNo\tId\tName\tIO\tMode\tTime|1\t1\t11\tNeda\t1\t1\t2025/03/21 08:00:00|2\t2\t12\tOmid\t2\t3\t2025/03/21 17:30:00", "None,Enter")]
        public void StFileReadsEachPlainLayout(FileRecordType type, string lines, string ioTypes)
        {
            // For the StFace122 and EClock_E500 layouts the first line is a header, so three lines
            // still give two records.
            File.WriteAllLines(_file, lines.Split('|'));
            List<ClockRecord> records;
            Assert.True(new StFile().GetRecordsFromFile(_file, type, out records));
            Assert.Equal(new long[] { 11, 12 }, records.Select(r => r.ID));
            Assert.Equal(new[] { new DateTime(2025, 3, 21, 8, 0, 0), new DateTime(2025, 3, 21, 17, 30, 0) }, records.Select(r => r.DateTime));
            Assert.Equal(ioTypes, string.Join(",", records.Select(r => r.IOType)));
            // A missing file returns false instead of throwing.
            Assert.False(new StFile().GetRecordsFromFile(_file + ".missing", type, out records));
        }

        [Fact]
        public void FileClockReadsClockRecordLines()
        {
            File.WriteAllLines(_file, new[] { "\u0001AB000000002125032108000403000000000;Z", "\u0001AB0000000022250321173004020000000004Z" });
            using (var clock = new FileClock(_file))
            {
                // Connect must be called before the first record call; calling IsEmpty earlier
                // throws.
                Assert.Throws<HardwareException>(() => clock.IsEmpty());
                clock.Connect();
                var records = new List<ClockRecord>();
                for (; !clock.IsEmpty(); clock.NextRecord())
                    records.Add((ClockRecord)clock.GetRecord());
                Assert.Equal(new long[] { 21, 22 }, records.Select(r => r.ID));
                Assert.Equal(new[] { IOType.Enter, IOType.Exit }, records.Select(r => r.IOType).ToArray());
                Assert.True(records[0].FingerPrint);
                // Once every record has been read, GetRecord returns null.
                Assert.Null(clock.GetRecord());
            }
        }
    }
}
