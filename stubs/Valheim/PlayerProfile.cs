// Stand-in for the game's PlayerProfile: a character's name and player id, saved as a small file.
using System.IO;

public class PlayerProfile
{
    private string m_playerName = "";
    private long m_playerID;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = Utils.GenerateUID();
    }

    public string GetName()
    {
        return m_playerName;
    }

    public string GetPath()
    {
        return Path.Combine(SaveSystem.CharactersFolder, m_playerName + ".fch");
    }

    public void SavePlayerToDisk()
    {
        Directory.CreateDirectory(SaveSystem.CharactersFolder);
        File.WriteAllLines(GetPath(), new[] { m_playerName, m_playerID.ToString() });
    }

    public static PlayerProfile LoadPlayerFromDisk(string path)
    {
        string[] lines = File.ReadAllLines(path);
        if (lines.Length < 1 || lines[0].Trim().Length == 0)
        {
            return null;
        }
        PlayerProfile profile = new PlayerProfile(lines[0].Trim());
        if (lines.Length > 1 && long.TryParse(lines[1].Trim(), out long id))
        {
            profile.m_playerID = id;
        }
        return profile;
    }

    // Gives the character in the world this profile's name and id.
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
    }
}
