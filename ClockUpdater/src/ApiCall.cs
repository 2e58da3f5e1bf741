/*
 * Sends clock serials to a remote device-info endpoint. SendRequest wraps each serial in a
 * DeviceInfo that carries a fixed product type, a fixed identifier and the caller's lock type. It
 * posts the whole list as one JSON array and returns whether the server answered with a success
 * status. GenerateGetUrl builds the same fields as a query string.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using ClockUpdater.Models;
using ClockUpdater.Utills;
using Newtonsoft.Json;

namespace ClockUpdater
{
    public static class ApiCall
    {
        /// <summary>
        /// One HttpClient, shared by every request this static class makes.
        /// </summary>
        static HttpClient client = new HttpClient();
        public static string baseUrl = "https://message.dorvinex.com/api/DeviceInfo";
        public static string GenerateGetUrl(string productId, string clocksSerials, int lockType, Software software)
        {
            var conStr = $"{ApiCall.baseUrl}?productType=32768&lockType={lockType}&Identify=v1009&deviceSerials={clocksSerials}";
            return conStr;
        }

        public static bool SendRequest(string productId, List<string> clocksSerials, int lockType, Software software)
        {
            try
            {
                var listDevice = new List<DeviceInfo>();
                // Whatever Utils.GetProductType returns here is not used; each DeviceInfo below
                // gets the constant product type.
                var ProductType = Utils.GetProductType(software);
                clocksSerials.ForEach(clock =>
                {
                    listDevice.Add(new DeviceInfo
                    {
                        ProductType = 32768,
                        DeviceSerial = clock,
                        Identify = "v1009",
                        LockType = (byte)lockType,
                    });
                });
                var jsonPayload = JsonConvert.SerializeObject(listDevice);
                var url = ApiCall.baseUrl;
                var httpContent = new StringContent(jsonPayload);
                httpContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // Reading Result blocks until the post completes, so the call is synchronous. Any
                // network or serialization exception lands in the catch and becomes false.
                var result = client.PostAsync(url, httpContent);
                return (result.Result.IsSuccessStatusCode);
            }
            catch (Exception exe)
            {
                return false;
            }
        }
        
    }
}
