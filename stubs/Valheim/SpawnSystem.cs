// Stand-in for the game's SpawnSystem: every few seconds spawns creatures around the player from its spawn lists and the running raid.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
        public float m_overrideLevelupChance = -1f;

        public SpawnData Clone()
        {
            SpawnData copy = (SpawnData)MemberwiseClone();
            copy.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return copy;
        }
    }

    private const float SpawnRadiusMin = 40f;
    private const float SpawnRadiusMax = 80f;
    private const float LevelupChance = 10f;

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    /// <summary>
    /// Spawn timers live only in memory and use Time.time, so they reset whenever this component is
    /// recreated. The game's SpawnSystem keeps them in its networked object data instead.
    /// </summary>
    private readonly Dictionary<SpawnData, float> m_lastSpawn = new Dictionary<SpawnData, float>();
    private RandomEvent m_trackedEvent;

    private void Awake()
    {
        foreach (SpawnSystemList list in FindObjectsOfType<SpawnSystemList>())
        {
            if (!m_spawnLists.Contains(list))
            {
                m_spawnLists.Add(list);
            }
        }
        InvokeRepeating("UpdateSpawning", 4f, 4f);
    }

    private void UpdateSpawning()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || WorldGenerator.instance == null)
        {
            return;
        }
        Vector3 center = player.transform.position;
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list == null)
            {
                continue;
            }
            foreach (SpawnData data in list.m_spawners)
            {
                UpdateSpawnList(data, center, false, 0f);
            }
        }
        RandEventSystem events = RandEventSystem.instance;
        RandomEvent ev = events != null ? events.GetCurrentRandomEvent() : null;
        if (ev != m_trackedEvent)
        {
            // The timers of an event that has ended go with it.
            if (m_trackedEvent != null)
            {
                foreach (SpawnData data in m_trackedEvent.m_spawn)
                {
                    m_lastSpawn.Remove(data);
                }
            }
            m_trackedEvent = ev;
        }
        if (ev != null && events.IsInsideRandomEventArea(ev, center) && ev.m_time >= ev.m_spawnerDelay)
        {
            foreach (SpawnData data in ev.m_spawn)
            {
                UpdateSpawnList(data, ev.m_pos, true, ev.m_eventRange * 0.5f);
            }
        }
    }

    private void UpdateSpawnList(SpawnData data, Vector3 center, bool eventSpawn, float eventRadius)
    {
        if (data == null || !data.m_enabled || data.m_prefab == null)
        {
            return;
        }
        float now = Time.time;
        if (m_lastSpawn.TryGetValue(data, out float last) && now - last < data.m_spawnInterval)
        {
            return;
        }
        m_lastSpawn[data] = now;
        if (UnityEngine.Random.Range(0f, 100f) > data.m_spawnChance)
        {
            return;
        }
        if ((!data.m_spawnAtDay && EnvMan.IsDay()) || (!data.m_spawnAtNight && EnvMan.IsNight()))
        {
            return;
        }
        if (!string.IsNullOrEmpty(data.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(data.m_requiredGlobalKey)))
        {
            return;
        }
        if (data.m_requiredEnvironments.Count > 0)
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env == null || !data.m_requiredEnvironments.Contains(env.m_name))
            {
                return;
            }
        }
        int alive = CountNear(data.m_prefab.name, center, SpawnRadiusMax + 20f);
        if (alive >= data.m_maxSpawned)
        {
            return;
        }
        if (!FindSpawnPoint(data, center, eventSpawn, eventRadius, out Vector3 point))
        {
            return;
        }
        int groupSize = UnityEngine.Random.Range(data.m_groupSizeMin, Mathf.Max(data.m_groupSizeMin, data.m_groupSizeMax) + 1);
        groupSize = Mathf.Min(groupSize, data.m_maxSpawned - alive);
        for (int i = 0; i < groupSize; i++)
        {
            Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * data.m_groupRadius;
            Vector3 p = point + new Vector3(offset.x, 0f, offset.y);
            p.y = ZoneSystem.instance.GetGroundHeight(p);
            Spawn(data, p);
        }
    }

    private static int CountNear(string prefabName, Vector3 center, float range)
    {
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && Utils.GetPrefabName(c.gameObject) == prefabName && Vector3.Distance(c.transform.position, center) < range)
            {
                count++;
            }
        }
        return count;
    }

    private bool FindSpawnPoint(SpawnData data, Vector3 center, bool eventSpawn, float eventRadius, out Vector3 point)
    {
        WorldGenerator wg = WorldGenerator.instance;
        ZoneSystem zones = ZoneSystem.instance;
        float rmin = eventSpawn ? 0f : data.m_spawnRadiusMin > 0f ? data.m_spawnRadiusMin : SpawnRadiusMin;
        float rmax = eventSpawn ? Mathf.Max(10f, eventRadius) : data.m_spawnRadiusMax > 0f ? data.m_spawnRadiusMax : SpawnRadiusMax;
        for (int i = 0; i < 20; i++)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 p = center + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(rmin, rmax);
            p.y = zones.GetGroundHeight(p);
            if ((wg.GetBiome(p) & data.m_biome) == 0 || (wg.GetBiomeArea(p) & data.m_biomeArea) == 0)
            {
                continue;
            }
            float altitude = p.y - zones.m_waterLevel;
            if (altitude < data.m_minAltitude || altitude > data.m_maxAltitude)
            {
                continue;
            }
            float forest = wg.GetForestFactor(p);
            bool inForest = forest > 0.6f;
            if ((inForest && !data.m_inForest) || (!inForest && !data.m_outsideForest))
            {
                continue;
            }
            if (EffectArea.IsPointInsideArea(p, EffectArea.Type.NoMonsters, 0f) != null)
            {
                continue;
            }
            if (CountNear(data.m_prefab.name, p, data.m_spawnDistance) > 0)
            {
                continue;
            }
            point = p;
            return true;
        }
        point = Vector3.zero;
        return false;
    }

    private static void Spawn(SpawnData data, Vector3 p)
    {
        GameObject go = Instantiate(data.m_prefab, p + Vector3.up * data.m_groundOffset, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = go.GetComponent<Character>();
        if (character != null)
        {
            float chance = data.m_overrideLevelupChance >= 0f ? data.m_overrideLevelupChance : LevelupChance;
            int level = Mathf.Max(1, data.m_minLevel);
            while (level < data.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance)
            {
                level++;
            }
            if (level > 1)
            {
                character.SetLevel(level);
            }
        }
        if (data.m_huntPlayer)
        {
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
            }
        }
    }
}
