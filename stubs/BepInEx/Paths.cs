// Stand-in for BepInEx's Paths: the BepInEx folder and the folders in it, set by the chainloader.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }

        static Paths()
        {
            SetRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        }

        internal static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRoot);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
