using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// The mod's log lines, through BepInEx's log once Init has run. A line written before that
    /// goes to the console rather than being lost.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string message) { Write(LogLevel.Info, message); }

        public static void Warning(string message) { Write(LogLevel.Warning, message); }

        public static void Error(string message) { Write(LogLevel.Error, message); }

        /// <summary>Written only while debugOn says so, and never before Init.</summary>
        public static void Debug(string message)
        {
            if (_debugOn != null && _debugOn())
            {
                Write(LogLevel.Debug, message);
            }
        }

        private static void Write(LogLevel level, string message)
        {
            if (_source != null)
            {
                _source.Log(level, message);
            }
            else
            {
                Console.WriteLine("[" + level + "] " + message);
            }
        }
    }
}
