using System;
using System.Diagnostics;
using BepInEx.Logging;

namespace SailwindCoop.Runtime
{
    /// <summary>
    /// The plug-in's log over the BepInEx log source, with a rate limit for failures that can
    /// repeat every frame.
    /// </summary>
    public sealed class CoopLog
    {
        /// <summary>A repeated failure is logged again at most this often.</summary>
        private const double RepeatSeconds = 10.0;

        /// <summary>
        /// One failure site's state. The default value is a site that has not failed yet;
        /// assigning <c>new Repeat()</c> starts it over.
        /// </summary>
        public struct Repeat
        {
            internal long LastLogged;
            internal int Suppressed;
        }

        private readonly ManualLogSource _source;

        public CoopLog(ManualLogSource source)
        {
            _source = source;
        }

        public void LogInfo(string message) => _source.LogInfo(message);
        public void LogWarning(string message) => _source.LogWarning(message);
        public void LogError(string message) => _source.LogError(message);

        public void ReportError(string context, Exception error, ref Repeat repeat) =>
            ReportError(context, error?.ToString(), ref repeat);

        /// <summary>
        /// Logs the first failure of a site, then at most one line per <see cref="RepeatSeconds"/>
        /// that counts the failures held back since.
        /// </summary>
        public void ReportError(string context, string detail, ref Repeat repeat)
        {
            long now = Stopwatch.GetTimestamp();
            if (repeat.LastLogged != 0 && now - repeat.LastLogged < RepeatSeconds * Stopwatch.Frequency)
            {
                repeat.Suppressed++;
                return;
            }
            string held = repeat.Suppressed > 0 ? " (" + repeat.Suppressed + " more since the last report)" : "";
            repeat.LastLogged = now;
            repeat.Suppressed = 0;
            _source.LogError(context + ": " + detail + held);
        }
    }
}
