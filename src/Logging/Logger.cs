/*
 * Writes messages with one of three severities to standard error, so they stay apart from standard
 * output.
 */
using System;

namespace Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Information,
            Warning,
            Error
        }

        public static void Log(LogSeverity severity, string message)
        {
            // Local time to the millisecond, then the severity name in brackets, then the message.
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{severity}] {message}");
        }
    }
}
