using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ClockUpdater.Utills
{
    public static class Utils
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// The main window shows each message as it is logged.
        /// </summary>
        public static event Action<string> MessageLogged;

        public static string LogFile => Path.Combine(Application.StartupPath, "ClockUpdater.log");

        /// <summary>
        /// Writes the message, with the time, to the log file and hands it to the main window.
        /// </summary>
        public static void Log(string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            lock (LogLock)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            MessageLogged?.Invoke(line);
        }

        /// <summary>
        /// The firmware images sit in the Firmware folder beside the program, each named by the
        /// serial prefix it is for ("shin" for Shine clocks). The file whose name is the longest
        /// prefix of the key is the one; null when none fits.
        /// </summary>
        public static string GetEliteFile(string serial)
        {
            var folder = Path.Combine(Application.StartupPath, "Firmware");
            if (string.IsNullOrEmpty(serial) || !Directory.Exists(folder))
                return null;
            return Directory.GetFiles(folder)
                .Where(file => serial.StartsWith(Path.GetFileNameWithoutExtension(file), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(file => Path.GetFileNameWithoutExtension(file).Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// The product type of a site's software is its number in Software.
        /// </summary>
        public static int GetProductType(Software software)
        {
            return (int)software;
        }
    }
}
