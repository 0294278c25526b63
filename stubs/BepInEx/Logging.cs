// Stand-in for BepInEx.Logging: a named log source that prints to the console.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// Has only three of BepInEx's levels; the values match BepInEx's.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Prints straight to the console, whereas BepInEx hands the entry to registered log
            // listeners.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
