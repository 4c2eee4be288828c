using System;

namespace Shared.Debug.Interfaces
{
    public interface ILogTarget
    {
        /// <summary>
        /// The time is passed in so that every target stamps one entry alike.
        /// </summary>
        void Log(DateTime time, LogLevel level, string output);
    }
}
