// Stand-in for the game's CookingStation: slots over a fire where raw items cook into their cooked item, then burn.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 0.25f;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_burntEffect = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            InvokeRepeating("UpdateCooking", 0f, 1f);
        }
    }

    private int SlotCount => Mathf.Max(1, m_slots.Length);

    private Vector3 SlotPosition(int slot)
    {
        return slot < m_slots.Length && m_slots[slot] != null ? m_slots[slot].position : transform.position + Vector3.up;
    }

    public ItemConversion GetConversion(string itemName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
    }

    private ItemConversion GetConversionByShared(ItemDrop.ItemData item)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }

    public bool IsFireLit()
    {
        return !m_requireFire || EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius + 1f) != null;
    }

    // Each slot holds an item name, its cook time so far and its state: 0 raw, 1 done, 2 burnt.
    private void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsFireLit())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < SlotCount; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item.Length == 0)
            {
                continue;
            }
            int state = zdo.GetInt("slotstatus" + i, 0);
            float time = zdo.GetFloat("slot" + i + "_time", 0f) + 1f;
            zdo.Set("slot" + i + "_time", time);
            ItemConversion conversion = GetConversion(item);
            if (state == 0 && conversion != null && time > conversion.m_cookTime)
            {
                zdo.Set("slot" + i, conversion.m_to.gameObject.name);
                zdo.Set("slotstatus" + i, 1);
                zdo.Set("slot" + i + "_time", 0f);
                m_doneEffect.Create(SlotPosition(i), Quaternion.identity);
            }
            else if (state == 1 && m_overCookedItem != null && time > CookTimeOfResult(item))
            {
                zdo.Set("slot" + i, m_overCookedItem.gameObject.name);
                zdo.Set("slotstatus" + i, 2);
                m_burntEffect.Create(SlotPosition(i), Quaternion.identity);
            }
        }
    }

    private float CookTimeOfResult(string cooked)
    {
        ItemConversion c = m_conversion.Find(x => x.m_to != null && x.m_to.gameObject.name == cooked);
        return c != null ? c.m_cookTime : 10f;
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>1-8</b></color>] $piece_cstand_cook");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < SlotCount; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            if (item.Length == 0 || zdo.GetInt("slotstatus" + i, 0) == 0)
            {
                continue;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab != null)
            {
                Instantiate(prefab, SlotPosition(i) + Vector3.up * 0.2f, Quaternion.identity);
            }
            zdo.Set("slot" + i, "");
            zdo.Set("slotstatus" + i, 0);
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ItemConversion conversion = item != null ? GetConversionByShared(item) : null;
        Player player = user as Player;
        if (conversion == null)
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_cantcookthis");
            return false;
        }
        if (!IsFireLit())
        {
            player?.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return true;
        }
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < SlotCount; i++)
        {
            if (zdo.GetString("slot" + i, "").Length != 0)
            {
                continue;
            }
            user.GetInventory().RemoveItem(item, 1);
            m_nview.ClaimOwnership();
            zdo.Set("slot" + i, conversion.m_from.gameObject.name);
            zdo.Set("slotstatus" + i, 0);
            zdo.Set("slot" + i + "_time", 0f);
            m_addEffect.Create(SlotPosition(i), Quaternion.identity);
            return true;
        }
        player?.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
        return true;
    }
}
