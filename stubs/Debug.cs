// Stand-in for the engine's console (UnityEngine.Debug, StackTraceUtility): each message is one line on standard output, with its level.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Log", message);
        public static void Log(object message, Object context) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);

        private static void Write(string level, object message) => Console.WriteLine($"[{level}] {message}");
    }

    public static class StackTraceUtility
    {
        /// <summary>The caller's stack, one frame a line.</summary>
        public static string ExtractStackTrace() => new System.Diagnostics.StackTrace(1, true).ToString();
    }
}
