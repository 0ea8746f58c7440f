// Stand-in for BepInEx's Paths: the BepInEx folder and the folders in it, set by the chainloader.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        }

        // The game root is the folder that holds the BepInEx folder.
        internal static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            GameRootPath = Path.GetDirectoryName(BepInExRootPath);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
