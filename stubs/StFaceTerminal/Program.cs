// The face terminal stand-in as a program: mono StFaceTerminal.exe <port> [state.xml]
// Without a state file it uses stfaceterminal.xml in its own folder (from stubs/StFaceTerminal).
using System;
using System.IO;
using System.Threading;

namespace StFaceTerminal
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: StFaceTerminal <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stfaceterminal.xml");
            var server = new StFaceTerminalServer(int.Parse(args[0]), path);
            server.Start();
            Console.WriteLine($"Face terminal on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
