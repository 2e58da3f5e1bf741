// The modem stand-in as a program: mono Modem.exe <port> [state.xml]
// Without a state file it uses modem.xml in its own folder (from stubs/Modem). socat joins it to a
// serial port name: socat pty,raw,echo=0,link=COM7 tcp:127.0.0.1:<port>
using System;
using System.IO;
using System.Threading;

namespace Modem
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Modem <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modem.xml");
            var server = new ModemServer(int.Parse(args[0]), ModemState.Load(path));
            server.Start();
            Console.WriteLine($"Modem on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
