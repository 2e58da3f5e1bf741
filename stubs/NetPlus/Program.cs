// The NetPlus stand-in as a program: mono NetPlus.exe [state.xml]
// Without a state file it uses netplus.xml in its own folder (from stubs/NetPlus).
// UDP on 127.0.0.1:64000.
using System;
using System.IO;
using System.Threading;

namespace NetPlus
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netplus.xml");
            var server = new NetPlusServer(NetPlusState.Load(path));
            server.Start();
            Console.WriteLine($"NetPlus on 127.0.0.1:64000 (UDP), state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
