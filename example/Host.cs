// Example host: does the host's part and no more. BepInEx's chainloader loads Jotunn and the plugin,
// the game opens its menu, the player picks a character and a world, and the game loop runs.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Example
{
    public static class Host
    {
        // The BepInEx folder given, or one under the working directory. Saves go beside it.
        public static void Start(string bepInExRoot)
        {
            Chainloader.Initialize(bepInExRoot);
            SaveSystem.SaveRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(bepInExRoot)), "saves");
            if (SaveSystem.GetAllPlayerProfiles().Count == 0) new PlayerProfile("Viking").SavePlayerToDisk();
            if (SaveSystem.GetWorldList().Count == 0) new World("Yule", "yuletide").SaveWorldMetaData();
            Chainloader.Start(typeof(Jotunn.Main).Assembly, Assembly.Load("Yuletide"));
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            EngineLoop.Run(10);
        }

        // What the player's clicks on the menu do: start the first character, then the first world,
        // and wait until the player stands in it.
        public static void EnterWorld(int maxFrames = 3000)
        {
            Traverse menu = Traverse.Create(FejdStartup.instance);
            menu.Method("OnCharacterStart").GetValue();
            EngineLoop.Run(10);
            menu.Method("OnWorldStart").GetValue();
            for (int i = 0; i < maxFrames && !EngineLoop.QuitRequested
                 && (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()); i++)
                EngineLoop.Step();
        }
    }

    public static class Program
    {
        // dotnet run --project example -- [BepInEx folder] [seconds to play]
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            float seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 10f;
            Host.Start(root);
            // The self tests drive the menu themselves when their marker file is there.
            bool selfTest = File.Exists(Path.Combine(root, "config", "yuletide_selftest.txt"))
                || File.Exists(Path.Combine(root, "config", "yuletide_mobtest.txt"));
            if (!selfTest) Host.EnterWorld();
            for (int frames = (int)(seconds / 0.02f); (selfTest || frames > 0) && !EngineLoop.QuitRequested; frames--)
                EngineLoop.Step();
            Debug.Log("Example host: stopped at game time " + Time.time.ToString("0.0") + " s");
            return EngineLoop.ExitCode;
        }
    }
}
