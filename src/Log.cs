/*
 * Keeps one BepInEx log source; Info and Error write through it, so Init must be called first.
 */
using BepInEx.Logging;

namespace AlriFen {
  internal static class Log {
    static ManualLogSource logger;
    internal static void Init(ManualLogSource logSource) => logger = logSource;
    internal static void Info(object data) => logger.LogInfo(data);
    internal static void Error(object data) => logger.LogError(data);
  }
}
