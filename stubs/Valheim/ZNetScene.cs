// Stand-in for the game's ZNetScene: the networked prefabs by name and hash, and the live instances of the ZDOs.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        VanillaPrefabs.Load();
        if (m_prefabs.Count == 0)
        {
            m_prefabs.AddRange(MainScene.Prefabs);
        }
        if (m_nonNetViewPrefabs.Count == 0)
        {
            m_nonNetViewPrefabs.AddRange(MainScene.NonNetViewPrefabs);
        }
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) && nview != null ? nview : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView nview = FindInstance(zdo);
        return nview != null ? nview.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            m_instances.Remove(zdo);
            // The ZDO is destroyed whoever owns it, unlike the game, which destroys it only on its
            // owner.
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point)
    {
        return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point);
    }
}
