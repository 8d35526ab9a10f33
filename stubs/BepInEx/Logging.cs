// Stand-in for BepInEx.Logging: log sources, levels and listeners; the console listener prints "[Level  :Source] message".
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    // Prints each event whose level is in DisplayedLevels to Console.Out.
    public class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLevels { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        /// <summary>
        /// This stub filters by a settable DisplayedLevels and writes plain text to Console.Out,
        /// unlike the BepInEx listener, which reads its levels from the console log-level config
        /// entry and writes coloured lines through its console manager.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLevels) == 0) return;
            Console.Out.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    public static class Logger
    {
        public static readonly ConsoleLogListener ConsoleListener = new ConsoleLogListener();
        public static readonly LogSourceCollection Sources = new LogSourceCollection();
        public static readonly List<ILogListener> Listeners = new List<ILogListener> { ConsoleListener };

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var listener in listeners)
            {
                try { listener.LogEvent(sender, eventArgs); }
                catch (Exception e) { Console.Error.WriteLine("log listener failed: " + e.Message); }
            }
        }

        public class LogSourceCollection : List<ILogSource>
        {
            public new void Add(ILogSource source)
            {
                if (source == null || Contains(source)) return;
                source.LogEvent += Dispatch;
                base.Add(source);
            }

            public new bool Remove(ILogSource source)
            {
                if (source == null || !base.Remove(source)) return false;
                source.LogEvent -= Dispatch;
                return true;
            }
        }
    }
}
