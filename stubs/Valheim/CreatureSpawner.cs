// Stand-in for the game's CreatureSpawner: a fixed spot that spawns one creature when a player comes near, and again after it died.
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";

    private Character m_spawned;
    private bool m_everSpawned;
    private float m_deadTime = -1f;

    private void Update()
    {
        if (m_creaturePrefab == null)
        {
            return;
        }
        if (m_spawned != null && !m_spawned.IsDead())
        {
            return;
        }
        if (m_everSpawned)
        {
            if (m_deadTime < 0f)
            {
                // The death time is kept only in memory and counts from the first Update that
                // finds the creature gone. The game keeps spawner timing in the ZDO, so its timer
                // survives reloading.
                m_deadTime = Time.time;
            }
            if (m_respawnTimeMinuts <= 0f || Time.time - m_deadTime < m_respawnTimeMinuts * 60f)
            {
                return;
            }
        }
        if ((!m_spawnAtDay && EnvMan.IsDay()) || (!m_spawnAtNight && EnvMan.IsNight()))
        {
            return;
        }
        if (ZoneSystem.instance != null)
        {
            if (!string.IsNullOrEmpty(m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(m_requiredGlobalKey))
            {
                return;
            }
            if (!string.IsNullOrEmpty(m_blockingGlobalKey) && ZoneSystem.instance.GetGlobalKey(m_blockingGlobalKey))
            {
                return;
            }
        }
        if (Player.GetClosestPlayer(transform.position, m_triggerDistance) == null)
        {
            return;
        }
        Spawn();
    }

    private void Spawn()
    {
        GameObject go = Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_everSpawned = true;
        m_deadTime = -1f;
        m_spawned = go.GetComponent<Character>();
        if (m_spawned != null)
        {
            int level = m_minLevel;
            while (level < m_maxLevel && Random.Range(0f, 100f) <= m_levelupChance)
            {
                level++;
            }
            m_spawned.SetLevel(level);
        }
    }
}
