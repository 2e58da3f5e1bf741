// The guard stand-in as a program: mono Guard.exe <port> [state.xml]
// Without a state file it uses guard.xml in its own folder (from stubs/Guard). socat joins it to a
// serial port name: socat pty,raw,echo=0,link=COM5 tcp:127.0.0.1:<port>
using System;
using System.IO;
using System.Threading;

namespace Guard
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Guard <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guard.xml");
            var server = new GuardServer(int.Parse(args[0]), GuardState.Load(path));
            server.Start();
            Console.WriteLine($"Guard on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
