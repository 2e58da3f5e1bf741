using System;
using System.Configuration;
using System.Windows.Forms;

namespace ClockUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // The device-info web service's address can be pointed elsewhere in the config file.
            var apiBaseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"];
            if (!string.IsNullOrEmpty(apiBaseUrl))
                ApiCall.baseUrl = apiBaseUrl;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
