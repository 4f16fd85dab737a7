using System;
using System.IO;

namespace Garrotix
{
    // Diagnostic file log.
    internal static class Diagnostics
    {
        /// <summary>
        /// Falls back to the app directory when TEMP is unset, so a log path always exists.
        /// </summary>
        public static readonly string LogPath = Path.Combine(
            Environment.GetEnvironmentVariable("TEMP") ?? AppContext.BaseDirectory, "garrotix-diagnostic.log");

        /// <summary>
        /// Appends one timestamped line per call, e.g. "14:03:07.512  message".
        /// </summary>
        public static void Log(string message)
        {
            // Every failure is swallowed so that logging can never throw into the caller.
            try
            {
                string line = $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}";
                File.AppendAllText(LogPath, line);
            }
            catch { }
        }
    }
}
