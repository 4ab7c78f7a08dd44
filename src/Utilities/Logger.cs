/*
 * Writes the service log as lines appended to a single file under the configuration root. The
 * level is read once from the registry, on first use, and messages below it are dropped. A lock
 * serializes writes, and failures are swallowed so that logging never throws.
 */
using System;
using System.IO;
using System.Threading;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// The order matters, because Write and the Debug()/Info() accessors filter by comparing these
    /// values with &lt; and &lt;=.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// The service's log: one file under the configuration root. The level is the service key's
    /// LogLevel value (Trace, Debug, Info, Warn or Error); Info when it is absent.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The path already names WOW6432Node and is read with the 64-bit view.
        /// </summary>
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";
        private static readonly object Locker = new object();
        /// <summary>
        /// Lazy reads the level on the first log call only, so a changed registry value takes
        /// effect after a restart.
        /// </summary>
        private static readonly Lazy<LogLevel> Level = new Lazy<LogLevel>(ReadLevel);

        public static string LogFilePath { get; } = VantageConfigUtil.ConfigurationRoot + "\\Logs\\EvritraVantageService.log";

        private static LogLevel ReadLevel()
        {
            try
            {
                var value = new RegistryHelper().QueryValue(ServiceKey, "LogLevel", true);
                // Parsing ignores case, so "warn" gives Warn; Enum.TryParse also accepts numeric
                // text, so "3" gives Warn too.
                if (Enum.TryParse(value, true, out LogLevel level))
                {
                    return level;
                }
            }
            catch (Exception)
            {
                // the default level stays
            }
            return LogLevel.Info;
        }

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        /// <summary>
        /// Returns null when Debug is filtered out, so a caller using Logger.Debug()?.Invoke(...)
        /// skips building the message. At level Info, Debug() is null and Info() is not.
        /// </summary>
        public static Action<string> Debug() => Level.Value <= LogLevel.Debug ? Debug : (Action<string>)null;

        public static Action<string> Info() => Level.Value <= LogLevel.Info ? Info : (Action<string>)null;

        private static void Write(LogLevel level, string message)
        {
            // For example, at level Warn (3), an Info (2) message is dropped.
            if (level < Level.Value)
            {
                return;
            }

            try
            {
                lock (Locker)
                {
                    // The backslashes of LogFilePath are swapped for the platform separator so the
                    // folder is created on any OS.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath.Replace('\\', Path.DirectorySeparatorChar)));
                    File.AppendAllText(LogFilePath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Thread.CurrentThread.ManagedThreadId}] {level.ToString().ToUpperInvariant()} {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // logging never breaks the caller
            }
        }
    }
}
