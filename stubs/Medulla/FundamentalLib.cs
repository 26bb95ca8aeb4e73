/*
 * Stand-in of the framework's logging helpers: DLog writes timestamped lines to
 * dlog/{category}.log under the base directory, and FormatEx renders an exception in full.
 */
using System;
using System.IO;

namespace FundamentalLib
{
    public static class DLog
    {
        static readonly object fileLock = new object();

        public static void Log(string msg, string category = "default")
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "dlog");
            lock (fileLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, category + ".log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
        }
    }
}

namespace FundamentalLib.Utilities
{
    public static class ExceptionExtension
    {
        public static string FormatEx(this Exception ex) => ex.ToString();
    }
}
