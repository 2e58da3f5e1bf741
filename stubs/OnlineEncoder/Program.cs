// The online encoder stand-in as a program: mono OnlineEncoder.exe <port> [state.xml]
// Without a state file it uses onlineencoder.xml in its own folder (from stubs/OnlineEncoder). socat joins it to a
// serial port name: socat pty,raw,echo=0,link=COM10 tcp:127.0.0.1:<port>
using System;
using System.IO;
using System.Threading;

namespace OnlineEncoder
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: OnlineEncoder <port> [state.xml]");
                return 2;
            }
            var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onlineencoder.xml");
            var server = new OnlineEncoderServer(int.Parse(args[0]), OnlineEncoderState.Load(path));
            server.Start();
            Console.WriteLine($"Online encoder on 127.0.0.1:{server.Port}, state {path}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
