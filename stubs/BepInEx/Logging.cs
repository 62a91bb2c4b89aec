// Stand-in for the BepInEx plugin loader's logging (BepInEx.Logging): named log sources whose lines
// go to standard output and to BepInEx/LogOutput.log under the loader's root folder.
using System;
using System.IO;
using System.Text;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    /// <summary>One logged line: its level, its source and its payload.</summary>
    public sealed class LogEventArgs : EventArgs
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

        public override string ToString() => string.Format("[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data);
    }

    /// <summary>A named log source; every line it logs reaches <see cref="Logger"/>'s outputs.</summary>
    public class ManualLogSource : IDisposable
    {
        public string SourceName { get; }

        /// <summary>Raised for each line this source logs.</summary>
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, args);
            Logger.Write(args);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    /// <summary>The loader's log: the known sources and the two outputs (console and LogOutput.log).</summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static StreamWriter _file;
        private static bool _fileFailed;

        /// <summary>Sources created through <see cref="CreateLogSource"/>.</summary>
        public static readonly System.Collections.Generic.List<ManualLogSource> Sources = new System.Collections.Generic.List<ManualLogSource>();

        /// <summary>Levels written to standard output (the log file receives every level).</summary>
        public static LogLevel ConsoleLevels { get; set; } = LogLevel.All;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sync) Sources.Add(source);
            return source;
        }

        /// <summary>Path of the log file: LogOutput.log in the loader's root folder.</summary>
        public static string LogFilePath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        internal static void Write(LogEventArgs e)
        {
            string line = e.ToString();
            lock (Sync)
            {
                if ((ConsoleLevels & e.Level) != 0) Console.Out.WriteLine(line);
                if (_file == null && !_fileFailed)
                {
                    try
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        // A new session starts a new log, as the loader does at each start.
                        var stream = new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                        _file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    }
                    catch (Exception ex)
                    {
                        _fileFailed = true;
                        Console.Error.WriteLine("LogOutput.log indisponível: " + ex.Message);
                    }
                }
                _file?.WriteLine(line);
            }
        }
    }
}
