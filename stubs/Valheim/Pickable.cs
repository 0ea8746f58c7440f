// Stand-in for the game's Pickable: a plant or object that drops its item when picked and grows back after its respawn time.
using System;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();

    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            ShowPicked(m_nview.GetZDO().GetBool("picked"));
            InvokeRepeating("UpdateRespawn", UnityEngine.Random.Range(1f, 5f), 10f);
        }
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
    {
        return m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || m_picked)
        {
            return false;
        }
        // This stub spawns the drops and marks the ZDO at once on whichever client interacts. The
        // game sends the pick to the ZDO owner over an RPC, so only that owner spawns the drops.
        m_pickEffector.Create(transform.position, Quaternion.identity);
        int offset = 0;
        for (int i = 0; i < m_amount && m_itemPrefab != null; i++)
        {
            Drop(m_itemPrefab, offset++, 1);
        }
        if (m_extraDrops != null)
        {
            foreach (var stack in m_extraDrops.GetDropStacks())
            {
                Drop(stack.Key, offset++, stack.Value);
            }
        }
        SetPicked(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    private void Drop(GameObject prefab, int offset, int stack)
    {
        Vector2 spread = UnityEngine.Random.insideUnitCircle * 0.2f;
        Vector3 pos = transform.position + Vector3.up * m_spawnOffset + new Vector3(spread.x, 0.5f * offset, spread.y);
        GameObject go = Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.SetStack(stack);
        }
    }

    public void SetPicked(bool picked)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("picked", picked);
        if (picked)
        {
            zdo.Set("picked_time", ZNet.instance.GetTime().Ticks);
        }
        ShowPicked(picked);
        if (picked && m_respawnTimeMinutes <= 0f && m_hideWhenPicked == null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    private void ShowPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!picked);
        }
    }

    private void UpdateRespawn()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f)
        {
            return;
        }
        long pickedTicks = m_nview.GetZDO().GetLong("picked_time", 0L);
        TimeSpan since = ZNet.instance.GetTime() - new DateTime(pickedTicks);
        if (since.TotalMinutes > m_respawnTimeMinutes)
        {
            SetPicked(false);
        }
    }
}
