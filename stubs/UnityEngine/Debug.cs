// Stand-in for the Unity engine: the player log, written to stdout.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity:Exception] " + exception);
    }
}
