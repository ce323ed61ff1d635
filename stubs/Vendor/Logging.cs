// Stand-in for the vendor's logging libraries (Logging and Evritra.VantageService.Utilities.LogUtil):
// each line is appended to a log file in %TEMP%\CALTETIX\Logs.
using System;
using System.IO;

namespace Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Debug,
            Info,
            Information,
            Informational,
            Warn,
            Warning,
            Error,
        }

        public static void Log(LogSeverity severity, string message)
        {
            Evritra.VantageService.Utilities.LogUtil.Writers.FileWriter.Append(
                AppDomain.CurrentDomain.FriendlyName, severity.ToString(), message);
        }
    }
}

namespace Evritra.VantageService.Utilities.LogUtil
{
    using Evritra.VantageService.Utilities.LogUtil.Writers;

    /// <summary>
    /// Writes nothing until <see cref="Setup"/> names its writer.
    /// </summary>
    public static class Logger
    {
        public enum Level
        {
            Debug,
            Info,
            Warn,
            Error,
        }

        private static FileWriter _writer;

        public static void Setup(FileWriter writer) => _writer = writer;

        public static void Log(Level level, string message) => _writer?.Write(level.ToString(), message);

        public static void Debug(string message) => Log(Level.Debug, message);

        public static void Info(string message) => Log(Level.Info, message);

        public static void Warn(string message) => Log(Level.Warn, message);

        public static void Error(string message) => Log(Level.Error, message);
    }
}

namespace Evritra.VantageService.Utilities.LogUtil.Writers
{
    public class FileWriter
    {
        private static readonly object Sync = new object();
        private readonly string _name;

        public FileWriter(string name)
        {
            _name = name;
        }

        public void Write(string level, string message) => Append(_name, level, message);

        internal static void Append(string name, string level, string message)
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "CALTETIX", "Logs");
                Directory.CreateDirectory(folder);
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(folder, name + ".log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{System.Diagnostics.Process.GetCurrentProcess().Id}] {level}: {message}{Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
