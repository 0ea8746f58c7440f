// Stand-in for the game's SaveSystem: where characters and worlds are saved, and the lists of them found on disk.
using System;
using System.Collections.Generic;
using System.IO;

public static class SaveSystem
{
    // The save folder; the host may point it elsewhere before the menu starts.
    public static string SaveRoot = Path.Combine(AppContext.BaseDirectory, "saves");

    public static string CharactersFolder => Path.Combine(SaveRoot, "characters");

    public static string WorldsFolder => Path.Combine(SaveRoot, "worlds");

    public static List<World> GetWorldList()
    {
        List<World> worlds = new List<World>();
        if (!Directory.Exists(WorldsFolder))
        {
            return worlds;
        }
        string[] files = Directory.GetFiles(WorldsFolder, "*.fwl");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            World world = World.LoadWorld(file);
            if (world != null)
            {
                worlds.Add(world);
            }
        }
        return worlds;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        List<PlayerProfile> profiles = new List<PlayerProfile>();
        if (!Directory.Exists(CharactersFolder))
        {
            return profiles;
        }
        string[] files = Directory.GetFiles(CharactersFolder, "*.fch");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            PlayerProfile profile = PlayerProfile.LoadPlayerFromDisk(file);
            if (profile != null)
            {
                profiles.Add(profile);
            }
        }
        return profiles;
    }
}
