using System;
using System.Diagnostics;

namespace Rendario.Logging
{
    /// <summary>
    /// Severity of a log entry.
    /// </summary>
    public enum LogSeverity
    {
        Warning
    }

    /// <summary>
    /// Writes log entries as single lines to System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        #region Write
        /// <summary>
        /// Writes a message with its severity, category and source.
        /// </summary>
        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            Trace.WriteLine(string.Format("{0} [{1}] {2}: {3}", severity, category, source, message));
        }
        #endregion

        #region WriteException
        /// <summary>
        /// Writes a message followed by the exception that caused it.
        /// </summary>
        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Trace.WriteLine(string.Format("Error [{0}] {1}: {2}: {3}", category, source, message, exception));
        }
        #endregion
    }
}
