// Stand-in for the Unity engine's Debug (console output), Application (a focused Windows player).
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2 }

    public static partial class Debug
    {
        static void Write(LogType t, object m)
        {
            string s = m?.ToString() ?? "Null";
            if (t == LogType.Log) Console.WriteLine(s); else Console.WriteLine("[" + t + "] " + s);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
    }

    public static partial class Application
    {
        /// <summary>
        /// Settable here and WindowsPlayer by default; Unity's platform is read-only and reports
        /// the platform actually running.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
    }

}
