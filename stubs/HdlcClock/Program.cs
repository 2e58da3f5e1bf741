// The HDLC clock stand-in as a program: mono HdlcClock.exe <port> [state.xml]
// Without a state file it uses hdlcclock.xml in its own folder (from stubs/HdlcClock).
using System;
using System.IO;
using System.Threading;

namespace HdlcClock
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: HdlcClock <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hdlcclock.xml");
            var server = new HdlcClockServer(int.Parse(args[0]), HdlcClockState.Load(path));
            server.Start();
            Console.WriteLine($"HDLC clock on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
