using BepInEx.Logging;

namespace DotaHero
{
    /// <summary>
    /// Writes through the plug-in's logger. Nothing is written before Init.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource logger;

        internal static void Init(ManualLogSource source) => logger = source;

        internal static void Info(object data) => logger?.LogInfo(data);
        internal static void Warning(object data) => logger?.LogWarning(data);
        internal static void Error(object data) => logger?.LogError(data);
    }
}
