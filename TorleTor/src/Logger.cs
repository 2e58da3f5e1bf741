/*
 * Writes log lines in two ways. Every call appends to a text file in the application's startup
 * folder, but only if that file already exists. When Enable is true, the message also goes through
 * a TraceSource that gets a text-file listener on first use. Exceptions while writing a line are
 * caught and dropped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TorleTor
{
    public class Logger
    {
        public static bool Enable { get; set; }

        private static readonly TraceSource TraceSourceLogger = new TraceSource("TorleTorLogger");
        private static bool _isListenerInserted;

        public static SourceLevels Level
        {
            get { return TraceSourceLogger.Switch.Level; }
            set { TraceSourceLogger.Switch.Level = value; }
        }

        /// <summary>
        /// Read only when the listener is added, on the first enabled call while Level is not Off;
        /// changing it later has no effect.
        /// </summary>
        public static string Path = @"D:\log.txt";

        /// <summary>
        /// Nothing is written unless log.txt already exists, so creating or deleting that file
        /// switches this output on or off. Each entry starts on a new line and holds the event
        /// type, the local time and the message.
        /// </summary>
        public static void LogIntoFile(TraceEventType eventType, string message)
        {
            try
            {
                string path = Application.StartupPath + "\\log.txt";
                if (File.Exists(path))
                {
                    File.AppendAllText(path, Environment.NewLine + string.Format("{0}   {1}  {2}", eventType.ToString(), DateTime.Now, message));
                }

            }
            catch (Exception ex)
            {

            }
        }

        public static void Log(TraceEventType eventType, string message)
        {
            LogIntoFile(eventType, message);

            if (!Enable)
            {
                return;
            }
            // The listener is added only once; _isListenerInserted stops later calls from adding
            // another writer for the same file.
            if (Level != SourceLevels.Off && !_isListenerInserted)
            {
                TraceSourceLogger.Listeners.Add(new TextWriterTraceListener(Path));
                _isListenerInserted = true;
            }
            try
            {
                TraceSourceLogger.TraceEvent(eventType, 0, string.Format("{0} - {1}", message, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                TraceSourceLogger.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Works like Log, except the file output goes to logSpec.txt.
        /// </summary>
        public static void LogSpecific(TraceEventType eventType, string message)
        {

            try
            {
                if (File.Exists(Application.StartupPath + "\\logSpec.txt"))
                {
                    File.AppendAllText(Application.StartupPath + "\\logSpec.txt", Environment.NewLine + string.Format("{0}   {1}  {2}", eventType.ToString(), DateTime.Now, message));
                }

            }
            catch (Exception ex)
            {

            }

            if (!Enable)
            {
                return;
            }
            if (Level != SourceLevels.Off && !_isListenerInserted)
            {
                TraceSourceLogger.Listeners.Add(new TextWriterTraceListener(Path));
                _isListenerInserted = true;
            }
            try
            {
                TraceSourceLogger.TraceEvent(eventType, 0, string.Format("{0} - {1}", message, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                TraceSourceLogger.Flush();
            }
            catch (Exception)
            {

            }
        }
    }
}
