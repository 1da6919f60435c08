/*
 * Appends timestamped lines to the file named by log_filename, doing nothing while that name is
 * null or empty and swallowing every exception, so callers never see a logging failure.
 */
using System;
using System.IO;


namespace LoggingTools
{
    public static class Logging
    {
        public static string log_filename;
        private static object LogLock = new object();

        public static void Log(string msg)
        {
            try
            {
                if (string.IsNullOrEmpty(log_filename))
                    return;

                DateTime d = DateTime.Now;
                // Fields are not zero-padded, so 9:05:03.007 is written as "9:5:3:7 - msg".
                string s = d.Hour + ":" + d.Minute + ":" + d.Second + ":" + d.Millisecond + " - " + msg + Environment.NewLine;

                // The shared lock keeps appends from threads in this process from running at the
                // same time.
                lock(LogLock)
                {
                    File.AppendAllText(log_filename, s);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
