using System;
using System.Diagnostics;
using System.Linq;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// The library's log: timestamped lines through System.Diagnostics.Trace.
    /// </summary>
    public static class APILogger
    {
        /// <summary>
        /// Logs the arguments on one line, separated by spaces.
        /// </summary>
        public static void Log(params object[] args)
        {
            LogString(string.Join(" ", (args ?? new object[0]).Select(a => Convert.ToString(a))));
        }

        public static void LogString(string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }

        public static void LogException(Exception ex)
        {
            LogString(ex.ToString());
        }
    }
}
