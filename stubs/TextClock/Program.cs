// The text-protocol clock stand-in as a program: mono TextClock.exe <port> [state.xml]
// Without a state file it uses textclock.xml in its own folder (from stubs/TextClock). socat joins it to a
// serial port name: socat pty,raw,echo=0,link=COM7 tcp:127.0.0.1:<port>
using System;
using System.IO;
using System.Threading;

namespace TextClock
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: TextClock <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "textclock.xml");
            var server = new TextClockServer(int.Parse(args[0]), TextClockState.Load(path));
            server.Start();
            Console.WriteLine($"Text clock on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
