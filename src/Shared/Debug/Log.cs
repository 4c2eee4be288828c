using System;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// The members are in order of severity. Write compares levels by number, so a new level must
    /// go in at its rank.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    public interface ILog : ILogTarget
    {
    }

    /// <summary>
    /// Process-wide logging entry point. Messages below Level are dropped; with no Logger set
    /// nothing is written.
    /// </summary>
    public static class Log
    {
        public static ILog Logger { get; set; }

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            if (level >= Level)
            {
                // Local time is read once here, so all targets of a composite logger write the
                // same stamp.
                Logger?.Log(DateTime.Now, level, message);
            }
        }
    }
}
