using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace TorleTor.Utilities
{
    /// <summary>
    /// Mono's SerialPort never raises DataReceived. Under Mono, Watch gives a port a background
    /// thread that raises it, as the port does on Windows, whenever bytes wait to be read, so the
    /// classes that read only in their DataReceived handlers hear the device; the handlers stay as
    /// they are. Elsewhere Watch does nothing.
    /// </summary>
    internal static class SerialPortEvents
    {
        private static readonly MethodInfo RaiseDataReceived = Type.GetType("Mono.Runtime") == null ? null
            : typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);

        public static SerialPort Watch(SerialPort port)
        {
            if (RaiseDataReceived == null)
                return port;
            var args = new object[] { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };
            // The thread holds the port weakly and ends with it.
            var watched = new WeakReference(port);
            new Thread(() =>
            {
                for (var alive = true; alive; Thread.Sleep(10))
                {
                    var current = watched.Target as SerialPort;
                    alive = current != null;
                    try
                    {
                        if (alive && current.IsOpen && current.BytesToRead > 0)
                            RaiseDataReceived.Invoke(current, args);
                    }
                    catch (Exception)
                    {
                        // The port closed under the check; the next round looks again.
                    }
                }
            }) { IsBackground = true, Name = "SerialPort DataReceived" }.Start();
            return port;
        }
    }
}
