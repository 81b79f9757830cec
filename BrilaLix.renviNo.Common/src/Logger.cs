using System;
using System.IO;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Writes timestamped lines to the one installer log file. Program.Main hands LogFilePath on
    /// to InstallerProperties.LogFilePath. A lock keeps lines from several threads whole.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static readonly string sLogFilePath = Path.Combine(Path.GetTempPath(), "BrilaLixInstaller.log");

        public static string LogFilePath
        {
            get { return sLogFilePath; }
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // Many messages are built with + and hold braces of their own, so the text is
            // formatted only when arguments are given, and kept as it is when that fails.
            string message = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    message = string.Format(format, args);
                }
                catch (FormatException)
                {
                    message = format + " " + string.Join(" ", args);
                }
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}",
                DateTime.Now, level, System.Threading.Thread.CurrentThread.ManagedThreadId, message);
            lock (sLock)
            {
                try
                {
                    File.AppendAllText(sLogFilePath, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }
}
