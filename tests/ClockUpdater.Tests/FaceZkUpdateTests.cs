/*
 * Checks that Clock.Update on a FaceZk terminal writes its firmware image to mtdblock.tgz in the
 * temp folder and then stops with a serial-not-found error before any firmware reaches the
 * simulated terminal. Each test copies the terminal's XML state and names the copy through
 * ZKEMKEEPER_TERMINAL. After the real Connect fails, the test opens the connector and sets the
 * non-public _connected property through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using TorleTor;
using Xunit;
using zkemkeeper;

namespace ClockUpdater.Tests
{
    public class FaceZkUpdateTests : IDisposable
    {
        private readonly string _terminal = Path.Combine(Path.GetTempPath(), "zk-" + Guid.NewGuid().ToString("N") + ".xml");

        public FaceZkUpdateTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zkterminal.xml"), _terminal);
            Environment.SetEnvironmentVariable("ZKEMKEEPER_TERMINAL", _terminal);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZKEMKEEPER_TERMINAL", null);
            File.Delete(_terminal);
        }

        [Fact]
        public void UpdateWritesThePlatformsImageAndStopsAtTheSerialCheck()
        {
            var clock = new Clock("127.0.0.1 ", 4370, Models.ClockType.FaceZk);
            Assert.False(clock.Connect());

            // Behind the connect-time check, as a passing Connect leaves the terminal.
            var face = (StFaceZ)typeof(Clock).GetField("_clockFaceZk", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(clock);
            var connector = (CZKEMClass)typeof(StFaceZ).GetField("_connector", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(face);
            Assert.True(connector.Connect_Net("127.0.0.1", 4370));
            typeof(StFaceZ).GetProperty("_connected").SetValue(face, true);
            // Deleting the image first means the later File.Exists check can only pass if Update
            // wrote it.
            File.Delete(Path.GetTempPath() + "mtdblock.tgz");

            string error;
            Assert.False(clock.Update(out error));
            Assert.Contains("not found in TorleTor", error);
            Assert.True(File.Exists(Path.GetTempPath() + "mtdblock.tgz"));
            // Null firmware in the reloaded state shows that nothing was sent to the terminal.
            Assert.Null(ZkTerminalState.Load().Firmware);
        }
    }
}
