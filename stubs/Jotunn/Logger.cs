// Stand-in for Jotunn's static Logger: messages written through the "Jotunn" BepInEx log source.
using Jotunn.Logging;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogInfo(object data) => LogSources.Jotunn.LogInfo(data);
        public static void LogWarning(object data) => LogSources.Jotunn.LogWarning(data);
        public static void LogError(object data) => LogSources.Jotunn.LogError(data);
    }
}
