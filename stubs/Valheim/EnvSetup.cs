// Stand-in for the game's environment setups: a weather (EnvSetup), and the weathers each biome draws from (BiomeEnvSetup, EnvEntry).
using System;
using System.Collections.Generic;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
    public float m_windMin;
    public float m_windMax = 1f;

    public EnvSetup Clone()
    {
        return (EnvSetup)MemberwiseClone();
    }
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    [NonSerialized]
    public EnvSetup m_env;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
