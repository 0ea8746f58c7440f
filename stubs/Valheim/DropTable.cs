// Stand-in for the game's DropTable: weighted item entries rolled into a list of drops (chests, pickables, trees).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Each entry drawn, with its stack size.
    public List<KeyValuePair<GameObject, int>> GetDropStacks()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool)
            {
                total += d.m_weight;
            }
            float roll = UnityEngine.Random.Range(0f, total);
            int pick = pool.Count - 1;
            for (int k = 0; k < pool.Count; k++)
            {
                roll -= pool[k].m_weight;
                if (roll <= 0f)
                {
                    pick = k;
                    break;
                }
            }
            DropData data = pool[pick];
            if (m_oneOfEach)
            {
                pool.RemoveAt(pick);
            }
            if (data.m_item == null)
            {
                continue;
            }
            int stack = UnityEngine.Random.Range(Mathf.Max(1, data.m_stackMin), Mathf.Max(data.m_stackMin, data.m_stackMax) + 1);
            result.Add(new KeyValuePair<GameObject, int>(data.m_item, stack));
        }
        return result;
    }
}
