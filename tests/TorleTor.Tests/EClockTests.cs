/*
 * Tests EClocks_E500 and EClocks_E512 against FP_CLOCKLib's simulated terminal, whose XML state
 * sits in a per-test folder named through FP_CLOCK_TERMINAL. The constructor starts a loopback
 * listener on a free port and writes that port into the terminal state, so the address and the
 * probe agree. Arrange is how tests change the terminal: load, edit, save. BehindCheck opens the
 * SDK port through reflection and sets Connected, and most tests then reload FpTerminalState to
 * see what the clock wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using FP_CLOCKLib;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// EClocks_E500 and EClocks_E512 on the FP_CLOCKLib stand-in's simulated terminal. Each test has
    /// its own copy of the terminal's file and a listener on its port for EClock's TCP probe; the
    /// jobs start behind the serial check, in the state that a passing Connect leaves.
    /// </summary>
    public class EClockTests : IDisposable
    {
        /// <summary>
        /// Per-test folder that holds the terminal copy; Dispose deletes it whole.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// With port 0 the OS picks a free port, which is read from LocalEndpoint once the listener
        /// has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int _port;

        public EClockTests()
        {
            Directory.CreateDirectory(_folder);
            var terminal = Path.Combine(_folder, "fpterminal.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fpterminal.xml"), terminal);
            Environment.SetEnvironmentVariable("FP_CLOCK_TERMINAL", terminal);
            _listener.Start();
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The terminal file must carry the listener's port, because Address() and SetIPAddress
            // both target _port.
            Arrange(state => state.Port = _port);
        }

        public void Dispose()
        {
            _listener.Stop();
            Environment.SetEnvironmentVariable("FP_CLOCK_TERMINAL", null);
            Directory.Delete(_folder, true);
        }

        private static void Arrange(Action<FpTerminalState> change)
        {
            var state = FpTerminalState.Load();
            change(state);
            state.Save();
        }

        private T BehindCheck<T>(T clock) where T : EClock
        {
            // The SDK object sits behind a non-public Clock property of EClock.
            var sdk = (FP_CLOCKClass)typeof(EClock).GetProperty("Clock", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clock);
            var ip = "127.0.0.1";
            // SetIPAddress takes the address by ref, hence the local variable.
            sdk.SetIPAddress(ref ip, _port, clock.Password);
            // Opening the port with the clock's DeviceId and then setting Connected gives the
            // state a passing Connect would leave.
            Assert.True(sdk.OpenCommPort(clock.DeviceId));
            clock.Connected = true;
            return clock;
        }

        private TCPIPConnection Address(int port = 0)
        {
            // A port of 0 means the listener's port; any other value targets that port directly.
            return new TCPIPConnection("127.0.0.1", port == 0 ? _port : port, 3000, 3000);
        }

        [Fact]
        public void ConnectRefusesTheTerminalsSerialAWrongPasswordAndAnAddressWithNoTerminal()
        {
            // Connect throws AuthenticationException with the terminal's serial in the message;
            // GetSerial on an E512 meets the same refusal.
            var refusal = Assert.Throws<AuthenticationException>(() => new EClocks_E500(Address(), 0).Connect());
            Assert.Equal("Serial 3 not found in TorleTor", refusal.Message);
            Assert.Throws<AuthenticationException>(() => new EClocks_E512(Address(), 0).GetSerial());

            // A wrong second constructor argument does not throw; Connect just leaves Connected
            // false.
            var wrongPassword = new EClocks_E512(Address(), 99);
            wrongPassword.Connect();
            Assert.False(wrongPassword.Connected);

            // Once the listener has stopped, nothing answers on the port and Connect throws
            // HardwareException instead.
            _listener.Stop();
            Assert.Throws<HardwareException>(() => new EClocks_E500(Address(), 0).Connect());
        }

        [Fact]
        public void ReportsTimeFirmwareModelAbilityAndCounts()
        {
            // An offset of -3600 seconds puts the terminal one hour behind, so the time read back
            // falls between 62 and 58 minutes ago.
            Arrange(state => state.ClockOffsetSeconds = -3600);
            var clock = BehindCheck(new EClocks_E512(Address(), 0));
            Assert.InRange(clock.GetDateTime(), DateTime.Now.AddMinutes(-62), DateTime.Now.AddMinutes(-58));
            clock.SetDateTime(DateTime.Now);
            // SetDateTime replaces the offset, so the time read back must be within two minutes of
            // now.
            Assert.InRange(clock.GetDateTime(), DateTime.Now.AddMinutes(-2), DateTime.Now);
            Assert.Equal("E-Sim 1.0", clock.GetFirmwareVersion());
            Assert.Equal("EClock_E512", clock.GetModel());
            Assert.Equal(StFaceType.EClock_E512, clock.GetDeviceType());

            clock.ChangeDeviceAbility(false);
            Assert.False(FpTerminalState.Load().Enabled);
            clock.ChangeDeviceAbility(true);
            Assert.True(FpTerminalState.Load().Enabled);

            Assert.Equal(3500, clock.GetDeviceCapacity());
            Assert.Equal(1, clock.EnrolledFingerPrintCount);
            Assert.Equal(0, clock.GetDeviceAvailableFacePrint());
            // GetDeviceRecordCount is read as a property, not called; the two records come from
            // the copied file.
            Assert.Equal(2, clock.GetDeviceRecordCount);
        }

        [Fact]
        public void E500ReadsItsRecordsInTimeOrderAndDeletesThem()
        {
            // Inserting at index 0 puts the 22 March record first in the file, yet the read must
            // return it last, giving IDs 1, 2 and 9 in time order.
            Arrange(state => state.Records.Insert(0, new FpRecord { Id = 9, VerifyMode = 3, Event = 3, Time = new DateTime(2025, 3, 22, 9, 0, 0) }));
            var clock = BehindCheck(new EClocks_E500(Address(), 0) { ForceDeleteReadRecord = true });
            var records = new List<FaceIdRecord>();
            for (; !clock.IsEmpty(); clock.NextRecord())
                records.Add((FaceIdRecord)clock.GetRecord());
            Assert.Equal(new long[] { 1, 2, 9 }, records.Select(r => r.ID));
            Assert.Equal(new DateTime(2025, 3, 21, 8, 0, 5), records[0].DateTime);
            Assert.True(records[0].FingerPrint);
            Assert.True(records[2].Card);
            Assert.Equal(IOType.Exit, records[2].IOType);
            // The batch used up and nothing new: the read records are deleted from the terminal.
            Assert.Empty(FpTerminalState.Load().Records);
        }

        [Fact]
        public void E512ReadsItsRecordsAndDeletesThem()
        {
            // With the second record's Event set to 6, the test expects that record to read back
            // as an Exit.
            Arrange(state => state.Records[1].Event = 6);
            var clock = BehindCheck(new EClocks_E512(Address(), 0));
            Assert.False(clock.IsEmpty());
            var first = (FaceIdRecord)clock.GetRecord();
            clock.NextRecord();
            var second = (FaceIdRecord)clock.GetRecord();
            Assert.Equal(1, first.ID);
            Assert.Equal(IOType.Exit, second.IOType);
            clock.NextRecord();
            Assert.True(clock.IsEmpty());
            Assert.True(clock.DeleteDeviceRecords());
            Assert.Empty(FpTerminalState.Load().Records);
            // A second delete, with no records left, returns false.
            Assert.False(clock.DeleteDeviceRecords());
        }

        [Fact]
        public void E500ListsReadsAndDeletesUsersAndTheirTemplates()
        {
            // The second user is given a photo so that FaceDataBytes can be checked.
            Arrange(state => state.Users[1].Photo = new byte[] { 7, 8, 9 });
            var clock = BehindCheck(new EClocks_E500(Address(), 0));
            var users = clock.GetUserList();
            Assert.Equal(new[] { "Ali", "Sara" }, users.Select(u => u.UserName));
            Assert.Equal("5501", users[0].CardNumber);
            Assert.Equal("1,2,3", users[0].FingerData[0].Template);
            Assert.Equal(new byte[] { 7, 8, 9 }, users[1].FaceDataBytes);
            List<StFaceFingerUserInfo> only;
            // GetOnlyUserListAsync fills its out list with IDs only, so user names stay null.
            Assert.True(clock.GetOnlyUserListAsync(out only));
            Assert.Equal(new long[] { 1, 2 }, only.Select(u => u.Id));
            Assert.Null(only[0].UserName);

            var ali = clock.GetUserInfo(1);
            Assert.Equal("Ali", ali.UserName);
            Assert.Equal("1,2,3", ali.FingerData.Single().Template);

            Assert.True(clock.DeleteUserFingerTemplate(1, 0));
            Assert.Empty(FpTerminalState.Load().FindUser(1).Templates);
            Assert.True(clock.DeleteUserFaceTemplate(2, 0));
            Assert.Null(FpTerminalState.Load().FindUser(2).Photo);
            // Deleting a face template that is already gone throws HardwareException rather than
            // returning false.
            Assert.Throws<HardwareException>(() => clock.DeleteUserFaceTemplate(2, 0));
            Assert.True(clock.DeleteUser(1));
            Assert.Equal(new long[] { 2 }, FpTerminalState.Load().Users.Select(u => u.Id));
            Assert.True(clock.DeleteAllUsers());
            Assert.Empty(FpTerminalState.Load().Users);
        }

        [Fact]
        public void E512WritesAUserAndReadsItBackThenEnrollsAFinger()
        {
            var clock = BehindCheck(new EClocks_E512(Address(), 0));
            // 1888 bytes valued i % 251 + 1, so each lies between 1 and 251; index 251, for
            // example, gives 1.
            var face = Enumerable.Range(0, 1888).Select(i => (byte)(i % 251 + 1)).ToArray();
            var user = new StFaceFingerUserInfo { Id = 7, UserName = "Reza", CardNumber = "880", Password = "42", Privilege = 1 };
            user.FingerData.Add(new StFaceFingerUserInfo.Finger { FingerIndex = 3, Template = "5,6,7,8" });
            // Face data goes in as Base64 text in FaceData and comes back as raw bytes in
            // FaceDataBytes.
            user.FaceData.Add(Convert.ToBase64String(face));
            Assert.True(clock.SetUserInfo(user));

            var read = clock.GetUserInfo(7);
            Assert.Equal("Reza", read.UserName);
            Assert.Equal("880", read.CardNumber);
            Assert.Equal("42", read.Password);
            Assert.Equal(3, read.FingerData.Single().FingerIndex);
            Assert.Equal("5,6,7,8", read.FingerData.Single().Template);
            Assert.Equal(face, read.FaceDataBytes);
            Assert.Equal(new long[] { 1, 2, 7 }, clock.GetUserList().Select(u => u.Id));
            Assert.Equal(1, FpTerminalState.Load().FindUser(7).Privilege);
            // Writing back the user object just read must leave the face bytes unchanged.
            Assert.True(clock.SetUserInfo(read));
            Assert.Equal(face, clock.GetUserInfo(7).FaceDataBytes);

            // The enrolled template is produced by the simulated terminal, not by the test, and is
            // checked in the reloaded state.
            Assert.True(clock.EnrollFinger(2L, 0));
            Assert.Equal(new[] { 11, 22, 33, 44 }, FpTerminalState.Load().FindUser(2).Templates.Single().Data);
            Assert.True(clock.DeleteUserFaceTemplate(7, 0));
            Assert.True(clock.DeleteUser(7));
            // Deleting the same user a second time throws HardwareException.
            Assert.Throws<HardwareException>(() => clock.DeleteUser(7));
        }

        [Fact]
        public void OpensTheGateAndKeepsEachUsersAccess()
        {
            var clock = BehindCheck(new EClocks_E500(Address(), 0));
            Assert.True(clock.OpenGate(0));
            Assert.Equal(2, FpTerminalState.Load().DoorStatus);

            // A user with no access settings yields null.
            Assert.Null(clock.GetUserAccessInfo(1));
            var access = new EClock.UserAccessInfo { StartDate = new DateTime(2025, 1, 2), EndDate = new DateTime(2025, 12, 30), GroupId = 3, WeeklyScheduleId = 4 };
            Assert.True(clock.SetUserAccessInfo(1, access));
            // The access info read back must equal the one written.
            Assert.Equal(access, clock.GetUserAccessInfo(1));
            Assert.True(clock.DeleteUserAccessInfo(1));
            // The second delete returns false, and so does setting access for user 99, who is not
            // on the terminal.
            Assert.False(clock.DeleteUserAccessInfo(1));
            Assert.False(clock.SetUserAccessInfo(99, access));
        }
    }
}
