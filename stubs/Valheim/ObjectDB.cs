// Stand-in for the game's ObjectDB: the item prefabs by name and hash, the recipes and the status effects.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        VanillaPrefabs.Load();
        if (m_items.Count == 0)
        {
            m_items.AddRange(MainScene.Items);
        }
        if (m_recipes.Count == 0)
        {
            m_recipes.AddRange(MainScene.Recipes);
        }
        if (m_StatusEffects.Count == 0)
        {
            m_StatusEffects.AddRange(MainScene.StatusEffects);
        }
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        // A hash missing from the register falls back to a scan of m_items in this stub. The
        // game's lookup reads only the register and returns null for such a hash.
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        // Items added to m_items since the last UpdateRegisters are found too.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }
}
