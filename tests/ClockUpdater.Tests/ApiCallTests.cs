/*
 * Tests the HTTP side of ApiCall. The static baseUrl is pointed at a one-shot HttpListener on the
 * loopback address, and SendRequest posts to it. The tests then check the JSON body the listener
 * received and the bool SendRequest returns for a 200 and a 500 status. A second test checks the
 * GET URL built from the same static base URL, with no server at all.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ClockUpdater.Tests
{
    public class ApiCallTests
    {
        /// <summary>
        /// Answers one request on 127.0.0.1 with the given status and hands back its body.
        /// </summary>
        private static bool PostTo(int status, List<string> serials, out string body)
        {
            // Port 0 lets the OS pick a free port; the probe is stopped at once so that
            // HttpListener can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            try
            {
                // SendRequest runs synchronously on the test thread, so the one request is
                // answered from a pool thread; served.Result then waits for the body it read.
                var served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var received = reader.ReadToEnd();
                        context.Response.StatusCode = status;
                        context.Response.Close();
                        return received;
                    }
                });
                ApiCall.baseUrl = $"http://127.0.0.1:{port}/api/DeviceInfo";
                var result = ApiCall.SendRequest("product", serials, 3, Software.Winkart);
                body = served.Result;
                return result;
            }
            finally
            {
                // Stopping in finally frees the port and the prefix even when SendRequest throws.
                listener.Stop();
            }
        }

        [Fact]
        public void SendRequestPostsEachSerialAndReportsTheStatus()
        {
            string body;
            Assert.True(PostTo(200, new List<string> { "2308000001", "2308000002" }, out body));
            var devices = JArray.Parse(body);
            Assert.Equal(2, devices.Count);
            Assert.Equal("2308000002", (string)devices[1]["DeviceSerial"]);
            foreach (var device in devices)
            {
                // Lock type 3 is the argument PostTo passes; the product type and identify come
                // out the same for every serial.
                Assert.Equal(32768, (int)device["ProductType"]);
                Assert.Equal("v1009", (string)device["Identify"]);
                Assert.Equal(3, (int)device["LockType"]);
            }

            // A 500 answer makes SendRequest return false, so the result follows the HTTP status
            // and not just a completed exchange.
            Assert.False(PostTo(500, new List<string> { "2308000001" }, out body));
        }

        [Fact]
        public void GenerateGetUrlBuildsTheQuery()
        {
            // Port 1 is never contacted; GenerateGetUrl only formats the query, here with lock
            // type 2 and the serials passed as one comma-joined string.
            ApiCall.baseUrl = "http://127.0.0.1:1/api/DeviceInfo";
            Assert.Equal("http://127.0.0.1:1/api/DeviceInfo?productType=32768&lockType=2&Identify=v1009&deviceSerials=11,22",
                ApiCall.GenerateGetUrl("product", "11,22", 2, Software.Wintas));
        }
    }
}
