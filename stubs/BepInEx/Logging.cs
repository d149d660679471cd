// Stand-in for the BepInEx loader: a log source that writes BepInEx-style lines to stdout.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// This writes straight to stdout, while BepInEx passes logs to its registered listeners.
        /// </summary>
        private void Write(string level, object data)
        {
            lock (Gate) Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
