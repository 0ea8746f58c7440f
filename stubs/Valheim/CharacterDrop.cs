// Stand-in for the game's CharacterDrop: rolls a creature's drop list when it dies and spawns the items.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    private void OnDestroy()
    {
        if (m_character != null)
        {
            m_character.m_onDeath -= OnDeath;
        }
    }

    private void OnDeath()
    {
        Vector3 center = m_character != null ? m_character.GetCenterPoint() : transform.position;
        DropItems(GenerateDropList(), center + m_spawnOffset, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        int players = Mathf.Max(1, Player.GetAllPlayers().Count);
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null)
            {
                continue;
            }
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier)
            {
                chance *= level;
            }
            if (UnityEngine.Random.value > chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (drop.m_onePerPlayer)
            {
                amount = players;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> pair in drops)
        {
            GameObject prefab = pair.Key;
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            int left = pair.Value;
            int max = itemDrop != null ? Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize) : 1;
            while (left > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 pos = centerPos + new Vector3(offset.x, 0f, offset.y);
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop made = go.GetComponent<ItemDrop>();
                int stack = made != null ? Mathf.Min(left, max) : 1;
                if (made != null)
                {
                    made.SetStack(stack);
                }
                left -= stack;
            }
        }
    }
}
