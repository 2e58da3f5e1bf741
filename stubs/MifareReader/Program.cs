// The Mifare reader stand-in as a program: mono MifareReader.exe <port> [state.xml]
// Without a state file it uses mifarereader.xml in its own folder (from stubs/MifareReader). socat joins it to a
// serial port name: socat pty,raw,echo=0,link=COM6 tcp:127.0.0.1:<port>
using System;
using System.IO;
using System.Threading;

namespace MifareReader
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: MifareReader <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mifarereader.xml");
            var server = new MifareReaderServer(int.Parse(args[0]), MifareReaderState.Load(path));
            server.Start();
            Console.WriteLine($"Mifare reader on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
