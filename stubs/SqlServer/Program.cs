// The SQL Server stand-in as a program: mono SqlServerStandIn.exe <port> <data folder> [log file]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> <data folder> [log file]");
                return 2;
            }
            var server = new TdsServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "sqlserver.log");
            server.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}, data {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
