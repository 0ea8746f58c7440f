// Stand-in for the game's World: a world's name and seed, saved as a small meta file.
using System.IO;

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = Utils.GenerateUID();
    }

    public string GetMetaPath()
    {
        return Path.Combine(SaveSystem.WorldsFolder, m_name + ".fwl");
    }

    public void SaveWorldMetaData()
    {
        Directory.CreateDirectory(SaveSystem.WorldsFolder);
        // Writes the meta file as plain text lines, unlike the game, whose .fwl meta file is
        // binary.
        File.WriteAllLines(GetMetaPath(), new[] { m_name, m_seedName, m_uid.ToString() });
    }

    public static World LoadWorld(string path)
    {
        string[] lines = File.ReadAllLines(path);
        if (lines.Length < 2)
        {
            return null;
        }
        World world = new World(lines[0].Trim(), lines[1].Trim());
        if (lines.Length > 2 && long.TryParse(lines[2].Trim(), out long uid))
        {
            world.m_uid = uid;
        }
        return world;
    }
}
