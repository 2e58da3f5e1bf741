// Stand-in for the device-info web service that ClockUpdater reports serials to, which can't be
// had here. It listens on 127.0.0.1 at the port given, appends each request's method, address and
// body to its log file, and answers 200, or 500 when started with --fail.
//   mono DeviceInfoService.exe <port> [--fail] [--log requests.log]
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace DeviceInfoService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: DeviceInfoService <port> [--fail] [--log file]");
                return 2;
            }
            var port = int.Parse(args[0]);
            var fail = args.Contains("--fail");
            var logIndex = Array.IndexOf(args, "--log");
            var logFile = logIndex >= 0 && logIndex + 1 < args.Length ? args[logIndex + 1] : "requests.log";

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{port}/, answering {(fail ? 500 : 200)}, log {logFile}");
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    body = reader.ReadToEnd();
                File.AppendAllText(logFile, $"{context.Request.HttpMethod} {context.Request.Url}{Environment.NewLine}{body}{Environment.NewLine}");
                context.Response.StatusCode = fail ? 500 : 200;
                context.Response.Close();
            }
        }
    }
}
