// Stand-in for the game's Fermenter: takes one base item, ferments it over world time and taps out several of its product.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    /// <summary>
    /// There is no Exposed state: the game stops fermenting while the barrel is not under cover,
    /// but this stub never checks cover.
    /// </summary>
    public enum Status
    {
        Empty,
        Fermenting,
        Ready
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public Status GetStatus()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetString("Content", "").Length == 0)
        {
            return Status.Empty;
        }
        DateTime start = new DateTime(m_nview.GetZDO().GetLong("StartTime", 0L));
        return (ZNet.instance.GetTime() - start).TotalSeconds > m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    private ItemConversion GetConversion(string prefabName)
    {
        return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == prefabName);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        string state = GetStatus() switch
        {
            Status.Ready => "$piece_fermenter_ready",
            Status.Fermenting => "$piece_fermenter_fermenting",
            _ => "$piece_container_empty"
        };
        return Localization.instance.Localize(m_name + " ( " + state + " )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        Status status = GetStatus();
        if (status == Status.Ready)
        {
            ItemConversion conversion = GetConversion(m_nview.GetZDO().GetString("Content", ""));
            Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
            if (conversion != null && conversion.m_to != null)
            {
                for (int i = 0; i < conversion.m_producedItems; i++)
                {
                    Instantiate(conversion.m_to.gameObject, at + Vector3.up * (0.2f * i), Quaternion.identity);
                }
            }
            m_nview.GetZDO().Set("Content", "");
            m_tapEffects.Create(at, Quaternion.identity);
            return true;
        }
        if (status == Status.Empty)
        {
            foreach (ItemConversion conversion in m_conversion)
            {
                ItemDrop.ItemData item = conversion.m_from != null ? user.GetInventory().GetItem(conversion.m_from.m_itemData.m_shared.m_name) : null;
                if (item != null)
                {
                    return UseItem(user, item);
                }
            }
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || GetStatus() != Status.Empty)
        {
            return false;
        }
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (conversion == null)
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantaddthis");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        // Here the item is stored by claiming ownership; the game instead sends it to the owner by
        // a network call.
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("Content", conversion.m_from.gameObject.name);
        m_nview.GetZDO().Set("StartTime", ZNet.instance.GetTime().Ticks);
        m_addedEffects.Create(transform.position, transform.rotation);
        return true;
    }
}
