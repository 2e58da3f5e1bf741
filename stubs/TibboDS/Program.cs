// The Tibbo DS stand-in as a program: mono TibboDS.exe [state.xml]
// Without a state file it uses tibbods.xml in its own folder (from stubs/TibboDS). UDP programming
// on 127.0.0.1:32767, the data port as the state gives it.
using System;
using System.IO;
using System.Threading;

namespace TibboDS
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tibbods.xml");
            var server = new TibboDSServer(TibboDSState.Load(path));
            server.Start();
            Console.WriteLine($"Tibbo DS on 127.0.0.1:32767 (UDP) and 127.0.0.1:{server.DataPort}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
