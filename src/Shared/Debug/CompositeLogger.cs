using System;
using System.IO;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Hands every line to each target; a failing target does not stop the others.
    /// </summary>
    public class CompositeLogger : ILog
    {
        private readonly ILogTarget[] _targets;

        public CompositeLogger(params ILogTarget[] targets)
        {
            _targets = targets;
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            foreach (var target in _targets)
            {
                try
                {
                    target.Log(time, level, output);
                }
                catch (Exception e)
                {
                    // The failure goes to standard error rather than to any target, so a broken
                    // target cannot log into itself. Only the message is kept, not the stack.
                    Console.Error.WriteLine($"Log target {target.GetType().Name} failed: {e.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Within one instance the lock keeps the colour, the line and the reset together, so lines
    /// written at the same time do not take each other's colour. Two instances do not share the
    /// lock.
    /// </summary>
    public class ConsoleLog : ILogTarget
    {
        private readonly bool _colored;
        private readonly object _lock = new object();

        public ConsoleLog(bool colored)
        {
            _colored = colored;
        }

        /// <summary>
        /// One log line: "time [LEVEL] text".
        /// </summary>
        internal static string Line(DateTime time, LogLevel level, string output)
        {
            // The level name is upper-cased with the invariant culture, so Warn always prints as
            // [WARN]. The time is on a 24-hour clock with milliseconds.
            return $"{time:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {output}";
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            var line = Line(time, level, output);
            lock (_lock)
            {
                if (_colored)
                {
                    // Error and Fatal both fall to the last arm and show in red.
                    Console.ForegroundColor = level switch
                    {
                        LogLevel.Debug => ConsoleColor.Gray,
                        LogLevel.Info => ConsoleColor.White,
                        LogLevel.Warn => ConsoleColor.Yellow,
                        _ => ConsoleColor.Red
                    };
                }
                Console.Out.WriteLine(line);
                if (_colored)
                {
                    Console.ResetColor();
                }
            }
        }
    }

    /// <summary>
    /// Appends to directory/prefix-yyyyMMdd.log, one file a day.
    /// </summary>
    public class FileLog : ILogTarget
    {
        private readonly string _directory;
        private readonly string _prefix;
        private readonly object _lock = new object();

        public FileLog(string directory, string prefix)
        {
            _directory = directory;
            _prefix = prefix;
            // The folder is made here, so the constructor throws if it cannot be created.
            Directory.CreateDirectory(directory);
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            // The day comes from the entry's own time, not the clock at writing, so an entry
            // stamped before midnight goes to that day's file.
            var path = Path.Combine(_directory, $"{_prefix}-{time:yyyyMMdd}.log");
            // This lock orders writes only within this instance. Another FileLog on the same
            // folder and prefix does not share it.
            lock (_lock)
            {
                File.AppendAllText(path, ConsoleLog.Line(time, level, output) + Environment.NewLine);
            }
        }
    }
}
