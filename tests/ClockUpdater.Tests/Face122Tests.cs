/*
 * Drives the Face122 update path of Clock against a simulated terminal whose state sits in an XML
 * file named by the STESEYE_TERMINAL environment variable. The constructor gives each test a fresh
 * copy of that file and an emptied backup folder. BehindCheck seeds a serial, one user and one
 * record, lets Connect fail, then marks the inner device connected through reflection so that
 * Update runs as if the serial check had passed. Dispose closes connection 1 and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorleTor;
using Xunit;

namespace ClockUpdater.Tests
{
    /// <summary>
    /// The program's Face122 jobs on the StESeyeDLL stand-in, behind the serial check.
    /// </summary>
    public class Face122Tests : IDisposable
    {
        /// <summary>
        /// A GUID-named copy for each test instance keeps repeated runs from sharing terminal
        /// state.
        /// </summary>
        private readonly string _terminal = Path.Combine(Path.GetTempPath(), "eseye-" + Guid.NewGuid().ToString("N") + ".xml");
        /// <summary>
        /// Fixed backup folder under the temp path; it is deleted in the constructor because
        /// Backups() counts whatever files are in it.
        /// </summary>
        private readonly string _backups = Path.Combine(Path.GetTempPath(), "Dorvinex");

        public Face122Tests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eseyeterminal.xml"), _terminal);
            Environment.SetEnvironmentVariable("STESEYE_TERMINAL", _terminal);
            if (Directory.Exists(_backups))
                Directory.Delete(_backups, true);
        }

        public void Dispose()
        {
            StESeyeDLL.Disconnect(1);
            Environment.SetEnvironmentVariable("STESEYE_TERMINAL", null);
            File.Delete(_terminal);
        }

        private static Clock BehindCheck(string serial)
        {
            var state = EsEyeTerminalState.Load();
            state.SerialNumber = serial;
            state.GetOrAddUser("41").Name = "Hadi";
            state.Records.Add(new EsEyeRecord { EnrollNumber = "41", VerifyMode = 1 | 16, Time = new DateTime(2025, 3, 21, 8, 0, 0) });
            state.Save();

            var clock = new Clock("127.0.0.1", 5005, Models.ClockType.Face122);
            // Connect is expected to fail at the serial check, so the following lines rebuild the
            // connected state by hand.
            Assert.False(clock.Connect());
            // Reflection reaches the non-public _clock122 device so its flags can be set directly.
            var device = (StESeye)typeof(Clock).GetField("_clock122", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clock);
            device.IsClientMode = true;
            Assert.True(StESeyeDLL.ConnectTcpip(1, "127.0.0.1", 5005, 0));
            device.Connected = true;
            return clock;
        }

        private string[] Backups()
        {
            // The pattern expects the address with its dots turned into underscores; a missing
            // folder counts as no backups.
            return Directory.Exists(_backups) ? Directory.GetFiles(_backups, "Tmp127_0_0_1_*.bin") : new string[0];
        }

        [Fact]
        public void RedBoardUpdateDumpsRecordsBacksUpUsersAndRestoresThem()
        {
            var records = Path.Combine(Application.StartupPath, "Records");
            // Existing dumps are counted first because the Records folder under the start-up path
            // is not cleaned between tests, and Update must add exactly one.
            var dumpsBefore = Directory.Exists(records) ? Directory.GetFiles(records).Length : 0;
            var clock = BehindCheck("1200000001");

            string error;
            Assert.False(clock.Update(out error));
            Assert.NotEmpty(error);
            Assert.Equal(dumpsBefore + 1, Directory.GetFiles(records).Length);
            Assert.Single(Backups());

            // Clearing the users from the terminal file shows that the restore below rebuilds the
            // user from the backup rather than finding it still there.
            var state = EsEyeTerminalState.Load();
            state.Users.Clear();
            state.Save();
            var device = (StESeye)typeof(Clock).GetField("_clock122", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clock);
            // The connection is reopened and marked live again before the restore, the same way
            // BehindCheck does it.
            Assert.True(StESeyeDLL.ConnectTcpip(1, "127.0.0.1", 5005, 0));
            device.Connected = true;
            clock.RestoreTemplateFromFileToDevice();
            Assert.Equal("Hadi", EsEyeTerminalState.Load().FindUser("41").Name);
        }

        [Fact]
        public void BlueBoardUpdateKeepsNoBackup()
        {
            var clock = BehindCheck("2308000123");
            string error;
            Assert.False(clock.Update(out error));
            Assert.NotEmpty(error);
            // This Update fails in the same way as the one above, but with this serial no backup
            // file may be written.
            Assert.Empty(Backups());
        }
    }
}
