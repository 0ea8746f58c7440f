// Stand-in for the game's Container: a chest-like object with its own inventory, filled once from its default drop table.
using System;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public GameObject m_destroyedLootPrefab;

    [NonSerialized]
    private Inventory m_inventory;
    [NonSerialized]
    private ZNetView m_nview;
    [NonSerialized]
    private bool m_inUse;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        // The inventory lives only in this component. The game saves and loads a container's items
        // through its ZDO, but this stub stores nothing there.
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
        SetInUse(false);
    }

    private void AddDefaultItems()
    {
        if (m_defaultItems == null)
        {
            return;
        }
        foreach (var stack in m_defaultItems.GetDropStacks())
        {
            m_inventory.AddItem(stack.Key, stack.Value);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void SetInUse(bool inUse)
    {
        if (m_inUse != inUse)
        {
            (inUse ? m_openEffects : m_closeEffects)?.Create(transform.position, transform.rotation);
        }
        m_inUse = inUse;
        if (m_open != null)
        {
            m_open.SetActive(inUse);
        }
        if (m_closed != null)
        {
            m_closed.SetActive(!inUse);
        }
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || m_inventory == null)
        {
            return false;
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void DropAllItems()
    {
        if (m_inventory == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            ItemDrop.DropItem(item, item.m_stack, pos, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}
