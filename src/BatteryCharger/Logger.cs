using System;
using System.IO;

namespace BatteryCharger
{
    /// <summary>
    /// Appends timestamped lines to the log file in the application folder. Calls come from the UI,
    /// detection, serial and worker threads, so one line is written at a time.
    /// </summary>
    static class Logger
    {
        private static readonly object objLock = new object();

        public static void e(string format, params object[] args)
        {
            doWriteLine("E", format, args);
        }

        public static void i(string format, params object[] args)
        {
            doWriteLine("I", format, args);
        }

        private static void doWriteLine(string sLevel, string format, object[] args)
        {
            // Many messages hold braces (report html, exception text), so a message is formatted
            // only when arguments are given.
            string sMessage = args.Length == 0 ? format : string.Format(format, args);
            lock (objLock)
            {
                try
                {
                    File.AppendAllText(Functions.createApplicationFolder() + Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME,
                        DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " [" + sLevel + "] " + sMessage + Environment.NewLine);
                }
                catch (IOException ex)
                {
                    // A log line that can't be written must not break the work that logs it.
                    Console.WriteLine("BatteryTester | Logger | write failed, reason = " + ex.Message);
                }
            }
        }
    }
}
