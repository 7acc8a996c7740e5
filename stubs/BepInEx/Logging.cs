// Replacement for the BepInEx loader's logging API (BepInEx.Logging): log sources, listeners and levels. Every
// entry goes to the listeners in Logger.Listeners; the one present from the start writes it to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Message = 4,
        Info = 8,
        Debug = 16,
        All = Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>One log line: "[Level  : Source] data".</summary>
        public override string ToString()
        {
            return string.Format("[{0,-7}:{1,10}] {2}", Level, Source != null ? Source.SourceName : "", Data);
        }
    }

    /// <summary>Receives every log entry of every source.</summary>
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>A named source the plug-in writes its log through.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        private void Log(LogLevel level, object data)
        {
            Logger.Dispatch(this, new LogEventArgs(data, level, this));
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    /// <summary>The loader's central log: makes sources and hands their entries to the listeners.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new StandardOutputListener() };

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            // A copy, so a listener may add or remove listeners while an entry is handed out.
            foreach (ILogListener listener in new List<ILogListener>(Listeners))
                listener.LogEvent(sender, args);
        }

        private sealed class StandardOutputListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                System.Console.Out.WriteLine(eventArgs.ToString());
            }

            public void Dispose()
            {
            }
        }
    }
}
