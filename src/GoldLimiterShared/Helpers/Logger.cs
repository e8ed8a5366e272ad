using System;
using System.IO;

namespace GoldLimiterShared.Helpers
{
    /// <summary>
    /// Appends one line a call (time, level, text) to the log file given to Initialize.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncRoot = new object();
        private static string logFile;

        public static void Initialize(string file, string name)
        {
            logFile = file;
        }

        public static void LogNotice(string text, params object[] args)
        {
            Write("NOTICE", text, args);
        }

        public static void LogError(string text, params object[] args)
        {
            Write("ERROR", text, args);
        }

        public static void LogException(Exception ex)
        {
            Write("EXCEPTION", ex.ToString(), null);
        }

        private static void Write(string level, string text, object[] args)
        {
            // Text is formatted only when arguments are given, as it may hold braces.
            if (args != null && args.Length > 0)
            {
                text = string.Format(text, args);
            }

            lock (syncRoot)
            {
                if (logFile != null)
                {
                    File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
                }
            }
        }
    }
}
