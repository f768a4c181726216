using System;
using System.IO;
using SpaceMap.Interop;

namespace SpaceMap.Models
{
    /// <summary>
    ///   The run's log, written through the native library.
    /// </summary>
    internal static class Log
    {
        /// <summary>True once the native context exists; until then the writes go nowhere.</summary>
        public static bool Ready { get; set; }

        public static void Info(string message) => Write(Sm.LogInfo, message);

        public static void Warn(string message) => Write(Sm.LogWarn, message);

        public static void Error(string message) => Write(Sm.LogError, message);

        public static void Debug(string message) => Write(Sm.LogDebug, message);

        static void Write(int level, string message)
        {
            // Writes before Ready are dropped, not queued.
            if (!Ready) return;
            try
            {
                // Newlines become spaces so each message stays on one log line.
                Native.Log(level, "winui: " + message.Replace('\n', ' '));
            }
            catch (DllNotFoundException)
            {
                // The native library is missing: there is nowhere to write to.
            }
        }

        /// <summary>%APPDATA%\SpaceMap.</summary>
        public static string SupportDir()
        {
            // The environment variable wins when set and non-empty; the known folder is the
            // fallback.
            string appData = Environment.GetEnvironmentVariable("APPDATA") is { Length: > 0 } e
                ? e : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SpaceMap");
        }

        /// <summary>%LOCALAPPDATA%\SpaceMap\logs: per-machine, where the log belongs.</summary>
        public static string LogDir()
        {
            string local = Environment.GetEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } e
                ? e : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "SpaceMap", "logs");
        }

        /// <summary>The home directory.</summary>
        public static string HomeDir()
        {
            string? home = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(home)) return home;
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }
}
