using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorleTor.Tests
{
    /// <summary>
    /// socat joins COM names, in a folder of the test's own that is the working directory meanwhile,
    /// to TCP stand-ins on this machine. tests/run preloads the library that lets Mono open a pty.
    /// </summary>
    public sealed class SerialBridge : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly List<Process> _bridges = new List<Process>();

        public SerialBridge()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
        }

        /// <summary>
        /// Joins COM{number} to a TCP port on this machine, or to nothing that answers; with
        /// waitForPort the TCP connection is made only once the port is opened.
        /// </summary>
        public void Join(int number, int? port, bool waitForPort = false)
        {
            var target = port == null ? "\"exec:sleep 600\"" : "tcp:127.0.0.1:" + port;
            _bridges.Add(Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link=COM{number}{(waitForPort ? ",wait-slave" : "")} {target}") { WorkingDirectory = _folder, UseShellExecute = false }));
            for (var wait = 0; wait < 50 && !File.Exists(Path.Combine(_folder, "COM" + number)); wait++)
                Thread.Sleep(100);
            // socat links the name before it has set up the pty and its other end: what is written
            // meanwhile can be flushed.
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            _bridges.ForEach(b => { if (!b.HasExited) b.Kill(); });
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_folder, true);
        }
    }
}
