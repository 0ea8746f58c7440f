// Stand-in for the game's Game: the session in a world; finds the spawn point, waits for its zone and spawns the local player.
using UnityEngine;

public class Game : MonoBehaviour
{
    private static Game s_instance;
    private static PlayerProfile m_profile;

    public GameObject m_playerPrefab;
    public bool m_firstSpawn = true;

    private bool m_haveSpawnPoint;
    private Vector3 m_spawnPoint;

    private void Awake()
    {
        s_instance = this;
        if (m_playerPrefab == null && ZNetScene.instance != null)
        {
            m_playerPrefab = ZNetScene.instance.GetPrefab("Player");
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static void SetProfile(PlayerProfile profile)
    {
        m_profile = profile;
    }

    private void Update()
    {
        if (!m_firstSpawn || Player.m_localPlayer != null || ZoneSystem.instance == null || WorldGenerator.instance == null)
        {
            return;
        }
        if (!m_haveSpawnPoint)
        {
            m_spawnPoint = FindSpawnPoint();
            m_haveSpawnPoint = true;
            ZNet.instance.SetReferencePosition(m_spawnPoint);
        }
        if (ZoneSystem.instance.IsZoneLoaded(m_spawnPoint))
        {
            SpawnPlayer(m_spawnPoint);
        }
    }

    // Dry meadow ground nearest the world centre.
    private Vector3 FindSpawnPoint()
    {
        WorldGenerator wg = WorldGenerator.instance;
        float water = ZoneSystem.instance.m_waterLevel;
        // The game spawns at the start location it places in the world; this stub instead walks
        // rings 8 apart out to 2000, with 16 points on each ring.
        for (float r = 0f; r < 2000f; r += 8f)
        {
            int steps = r == 0f ? 1 : 16;
            for (int i = 0; i < steps; i++)
            {
                float a = i * Mathf.PI * 2f / steps;
                Vector3 p = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (wg.GetBiome(p) == Heightmap.Biome.Meadows && wg.GetHeight(p.x, p.z) > water + 1f)
                {
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    return p;
                }
            }
        }
        return new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null)
        {
            Debug.LogError("Game: no Player prefab to spawn");
            m_firstSpawn = false;
            return null;
        }
        GameObject go = Instantiate(m_playerPrefab, spawnPoint + Vector3.up * 0.5f, Quaternion.identity);
        go.name = m_playerPrefab.name;
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        if (m_profile != null)
        {
            m_profile.LoadPlayerData(player);
        }
        m_firstSpawn = false;
        return player;
    }
}
