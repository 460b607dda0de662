using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Benning
{
    /// <summary>
    /// The program's shared state: the environment in use, the logger, the settings and the
    /// translator.
    /// </summary>
    public static class Globals
    {
        private static readonly object SettingsLock = new object();

        /// <summary>
        /// True when not running on Windows CE; the start may set it.
        /// </summary>
        public static bool SimulateCe { get; set; } = Environment.OSVersion.Platform != PlatformID.WinCE;

        /// <summary>
        /// The environment in use, set by the start.
        /// </summary>
        public static SystemEnvironment SystemEnvironment { get; set; }

        public static EventLogger Logger { get; } = new EventLogger();

        /// <summary>
        /// The settings file, kept in the working folder so the settings outlive the process.
        /// </summary>
        private static string SettingsFile
        {
            get { return Path.Combine(Directory.GetCurrentDirectory(), "Settings.txt"); }
        }

        /// <summary>
        /// Logs the exception and, when rethrow is set, throws it again to the caller.
        /// </summary>
        public static void HandleException(Exception e, bool rethrow)
        {
            Logger.LogException(e);
            if (rethrow)
            {
                ExceptionDispatchInfo.Capture(e).Throw();
            }
        }

        /// <summary>
        /// Stores the value under the key; a null value removes the key.
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            lock (SettingsLock)
            {
                List<string> lines = ReadSettings().Where(l => !l.StartsWith(key + "=")).ToList();
                if (value != null)
                {
                    lines.Add(key + "=" + value);
                }
                File.WriteAllLines(SettingsFile, lines);
            }
        }

        /// <summary>
        /// Returns the value stored under the key, or null when there is none.
        /// </summary>
        public static string GetSettingsValue(string key)
        {
            lock (SettingsLock)
            {
                string line = ReadSettings().FirstOrDefault(l => l.StartsWith(key + "="));
                return line == null ? null : line.Substring(key.Length + 1);
            }
        }

        private static string[] ReadSettings()
        {
            return File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile) : new string[0];
        }

        public static class Translator
        {
            /// <summary>
            /// The texts are German and no other language ships, so the text is returned as it is.
            /// </summary>
            public static string _(string text)
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Writes one timestamped line per entry on standard error.
    /// </summary>
    public class EventLogger
    {
        public void Info(string text)
        {
            Write("INFO", text);
        }

        public void Warn(string text)
        {
            Write("WARN", text);
        }

        public void Error(string text)
        {
            Write("ERROR", text);
        }

        public void LogException(Exception e)
        {
            Write("ERROR", e.GetType().FullName + ": " + e.Message);
        }

        private void Write(string level, string text)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + text);
        }
    }
}
