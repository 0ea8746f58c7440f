// Stand-in for the game's Inventory: a grid of item stacks with add, remove and count by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;

    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The background sprite is ignored in this stub, unlike the game's Inventory, which keeps it
    /// for the grid display.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0)
        {
            return false;
        }
        if (!CanAddItem(drop.m_itemData, amount))
        {
            return false;
        }
        int left = amount;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (left > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            item.m_stack = Mathf.Min(left, max);
            left -= item.m_stack;
            AddItem(item);
        }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0)
        {
            return false;
        }
        if (!CanAddItem(item, item.m_stack))
        {
            return false;
        }
        int left = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (left <= 0)
            {
                break;
            }
            if (have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality && have.m_stack < max)
            {
                int put = Mathf.Min(left, max - have.m_stack);
                have.m_stack += put;
                left -= put;
            }
        }
        bool usedOriginal = false;
        while (left > 0)
        {
            if (!HaveEmptySlot())
            {
                return false;
            }
            ItemDrop.ItemData stack = usedOriginal ? item.Clone() : item;
            usedOriginal = true;
            stack.m_stack = Mathf.Min(left, max);
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null)
        {
            return false;
        }
        if (stack < 0)
        {
            stack = item.m_stack;
        }
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = 0;
        foreach (ItemDrop.ItemData have in m_inventory)
        {
            if (have.m_shared.m_name == item.m_shared.m_name && have.m_quality == item.m_quality)
            {
                room += Mathf.Max(0, max - have.m_stack);
            }
        }
        room += GetEmptySlots() * max;
        return room >= stack;
    }

    public int GetEmptySlots()
    {
        // Free slots are counted as width times height minus the stacks held, because stacks in
        // this stub have no grid position, whereas the game's Inventory places each stack in its
        // own cell.
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return GetEmptySlots() > 0;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount > item.m_stack)
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.GetWeight();
        }
        return weight;
    }

    private void Changed()
    {
        m_onChanged?.Invoke();
    }
}
