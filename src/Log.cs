using BepInEx.Logging;

namespace LuffyMod
{
    /// <summary>
    /// Small static wrapper around the BepInEx logger so any class can log without
    /// threading an instance through everything.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _log;

        internal static void Init(ManualLogSource log)
        {
            _log = log;
        }

        internal static void Debug(object data) { if (_log != null) _log.LogDebug(data); }
        internal static void Info(object data) { if (_log != null) _log.LogInfo(data); }
        internal static void Message(object data) { if (_log != null) _log.LogMessage(data); }
        internal static void Warning(object data) { if (_log != null) _log.LogWarning(data); }
        internal static void Error(object data) { if (_log != null) _log.LogError(data); }
    }
}
