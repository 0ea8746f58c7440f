// Stand-in for Jotunn's logging setup: the BepInEx log source that Jotunn.Logger writes through.
using BepInEx.Logging;

namespace Jotunn.Logging
{
    public static class LogSources
    {
        public static ManualLogSource Jotunn { get; } = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    }
}
