// Stand-in for the game's EnvMan: the time of day from world time, the weather per biome (or forced), the wind and the sun.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;

    public Light m_dirLight;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public bool m_debugWind;
    public float m_debugWindAngle;
    public float m_debugWindIntensity = 1f;
    public long m_dayLengthSec = 1200L;
    public float m_environmentDuration = 20f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    private string m_debugEnv = "";
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    private float m_windAngle;
    private float m_windIntensity;

    public static EnvMan instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        if (m_environments.Count == 0)
        {
            foreach (EnvSetup env in MainScene.Environments)
            {
                m_environments.Add(env.Clone());
            }
        }
        if (m_biomes.Count == 0)
        {
            m_biomes.AddRange(MainScene.Biomes);
        }
        foreach (BiomeEnvSetup biome in m_biomes)
        {
            foreach (EnvEntry entry in biome.m_environments)
            {
                entry.m_env = GetEnv(entry.m_environment);
            }
        }
        if (m_dirLight == null)
        {
            GameObject sun = new GameObject("Directional Light");
            sun.transform.SetParent(transform, false);
            m_dirLight = sun.AddComponent<Light>();
            m_dirLight.type = LightType.Directional;
        }
        UpdateEnvironment();
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private void Update()
    {
        UpdateEnvironment();
    }

    private double GetTime()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return m_debugTime;
        }
        double time = GetTime();
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public int GetDay()
    {
        return GetDay(GetTime());
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (s_instance == null)
        {
            return false;
        }
        float fraction = s_instance.GetDayFraction();
        return fraction <= 0.25f || fraction >= 0.75f;
    }

    public static bool IsDay()
    {
        return !IsNight();
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => e.m_name == name);
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        UpdateEnvironment();
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
        UpdateEnvironment();
    }

    public void ResetDebugWind()
    {
        m_debugWind = false;
        UpdateEnvironment();
    }

    public Vector3 GetWindDir()
    {
        return Quaternion.Euler(0f, m_windAngle, 0f) * Vector3.forward;
    }

    public float GetWindIntensity()
    {
        return m_windIntensity;
    }

    private void UpdateEnvironment()
    {
        m_currentEnv = PickEnvironment();
        double time = GetTime();
        if (m_debugWind)
        {
            m_windAngle = m_debugWindAngle;
            m_windIntensity = m_debugWindIntensity;
        }
        else
        {
            // The wind veers slowly and rises and falls within the weather's range.
            m_windAngle = (float)(time / 10.0 % 360.0);
            float gust = 0.5f + 0.5f * Mathf.Sin((float)(time / 47.0));
            m_windIntensity = m_currentEnv != null ? Mathf.Lerp(m_currentEnv.m_windMin, m_currentEnv.m_windMax, gust) : gust;
        }
        if (m_dirLight != null)
        {
            float fraction = GetDayFraction();
            float elevation = (fraction - 0.25f) * 360f;
            m_dirLight.transform.rotation = Quaternion.Euler(elevation, 30f, 0f);
            float sun = Mathf.Max(0f, Mathf.Sin(elevation * Mathf.Deg2Rad));
            bool dark = m_currentEnv != null && m_currentEnv.m_alwaysDark;
            m_dirLight.intensity = dark ? 0.05f : 0.1f + 1.1f * sun;
        }
    }

    private EnvSetup PickEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv) && GetEnv(m_debugEnv) != null)
        {
            return GetEnv(m_debugEnv);
        }
        if (!string.IsNullOrEmpty(m_forceEnv) && GetEnv(m_forceEnv) != null)
        {
            return GetEnv(m_forceEnv);
        }
        Vector3 pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
            : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        if (ev != null && !string.IsNullOrEmpty(ev.m_forceEnvironment) && RandEventSystem.instance.IsInsideRandomEventArea(ev, pos)
            && GetEnv(ev.m_forceEnvironment) != null)
        {
            return GetEnv(ev.m_forceEnvironment);
        }
        Heightmap.Biome biome = Heightmap.FindBiome(pos);
        BiomeEnvSetup setup = m_biomes.Find(b => (b.m_biome & biome) != 0);
        if (setup != null && setup.m_environments.Count > 0)
        {
            // The same weather holds for each stretch of m_environmentDuration seconds.
            long slot = (long)(GetTime() / Mathf.Max(1f, m_environmentDuration));
            System.Random rng = new System.Random((int)(slot ^ (long)biome * 7919L));
            float total = 0f;
            foreach (EnvEntry entry in setup.m_environments)
            {
                total += entry.m_weight;
            }
            float roll = (float)rng.NextDouble() * total;
            foreach (EnvEntry entry in setup.m_environments)
            {
                roll -= entry.m_weight;
                if (roll <= 0f && entry.m_env != null)
                {
                    return entry.m_env;
                }
            }
        }
        EnvSetup fallback = m_environments.Find(e => e.m_default);
        return fallback ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }
}
