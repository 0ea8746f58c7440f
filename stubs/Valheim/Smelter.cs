// Stand-in for the game's Smelter: takes ore and fuel, and after a while per piece puts out the smelted item (kilns, ovens too).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            InvokeRepeating("UpdateSmelter", 1f, 1f);
        }
    }

    private List<string> GetQueue()
    {
        string queue = m_nview.GetZDO().GetString("queued", "");
        return queue.Length == 0 ? new List<string>() : new List<string>(queue.Split(','));
    }

    private void SetQueue(List<string> queue)
    {
        m_nview.GetZDO().Set("queued", string.Join(",", queue));
    }

    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? GetQueue().Count : 0;
    }

    public float GetFuel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", 0f) : 0f;
    }

    private ItemConversion GetConversion(string shared)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == shared);
    }

    private void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        List<string> queue = GetQueue();
        if (queue.Count == 0 || (m_fuelItem != null && GetFuel() < m_fuelPerProduct))
        {
            return;
        }
        // Each one-second tick adds exactly one second of progress, so nothing bakes while the
        // owner is not running this object. The game's Smelter instead adds the time elapsed since
        // its last update, so it catches up after being unloaded.
        float progress = zdo.GetFloat("bakeTimer", 0f) + 1f;
        if (progress < m_secPerProduct)
        {
            zdo.Set("bakeTimer", progress);
            return;
        }
        zdo.Set("bakeTimer", 0f);
        string ore = queue[0];
        queue.RemoveAt(0);
        SetQueue(queue);
        if (m_fuelItem != null)
        {
            zdo.Set("fuel", Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
        }
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);
        if (conversion != null && conversion.m_to != null)
        {
            Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + transform.forward;
            Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
            m_produceEffects.Create(at, Quaternion.identity);
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( " + GetQueueSize() + "/" + m_maxOre + ", $piece_smelter_fuel " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            ItemDrop.ItemData ore = conversion.m_from != null ? user.GetInventory().GetItem(conversion.m_from.m_itemData.m_shared.m_name) : null;
            if (ore != null)
            {
                return UseItem(user, ore);
            }
        }
        ItemDrop.ItemData fuel = m_fuelItem != null ? user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name) : null;
        return fuel != null && UseItem(user, fuel);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        Player player = user as Player;
        ZDO zdo = m_nview.GetZDO();
        if (m_fuelItem != null && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name)
        {
            if (GetFuel() > m_maxFuel - 1f)
            {
                player?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                return true;
            }
            user.GetInventory().RemoveItem(item, 1);
            zdo.Set("fuel", GetFuel() + 1f);
            m_fuelAddedEffects.Create(transform.position, transform.rotation);
            return true;
        }
        ItemConversion conversion = GetConversion(item.m_shared.m_name);
        if (conversion == null)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        List<string> queue = GetQueue();
        if (queue.Count >= m_maxOre)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return true;
        }
        user.GetInventory().RemoveItem(item, 1);
        queue.Add(conversion.m_from.gameObject.name);
        SetQueue(queue);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
        return true;
    }
}
