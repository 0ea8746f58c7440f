// Stand-in for the game's Humanoid: a character with an inventory, equipment slots, item use and weapon attacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;

    protected Attack m_currentAttack;
    protected Attack m_previousAttack;
    protected float m_lastAttackTime = -1000f;
    private readonly Dictionary<string, int> m_activeSets = new Dictionary<string, int>();
    private bool m_gaveDefaultItems;

    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    protected virtual void Start()
    {
        if (!m_gaveDefaultItems && !IsPlayer() && IsOwner())
        {
            GiveDefaultItems();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public void GiveDefaultItems()
    {
        m_gaveDefaultItems = true;
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
        {
            GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        }
        if (m_randomShield != null && m_randomShield.Length > 0)
        {
            GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        }
        if (m_randomArmor != null && m_randomArmor.Length > 0)
        {
            GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        }
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)];
            foreach (GameObject prefab in set?.m_items ?? new GameObject[0])
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        if (!m_inventory.AddItem(item))
        {
            return;
        }
        if (!item.IsWeapon() && item.IsEquipable())
        {
            EquipItem(item, false);
        }
        else if (item.IsWeapon() && GetCurrentWeapon() == null)
        {
            EquipItem(item, false);
        }
    }

    protected virtual void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            if (!m_inventory.ContainsItem(item))
            {
                UnequipItem(item, false);
            }
        }
    }

    private List<ItemDrop.ItemData> AllEquipped()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_ammoItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null && !list.Contains(item))
            {
                list.Add(item);
            }
        }
        return list;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem || item == m_helmetItem
            || item == m_chestItem || item == m_legItem || item == m_shoulderItem || item == m_utilityItem);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable())
        {
            return false;
        }
        if (!m_inventory.ContainsItem(item) && (m_unarmedWeapon == null || item != m_unarmedWeapon.m_itemData))
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null)
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                if (m_leftItem != null && IsTwoHanded(m_leftItem))
                {
                    UnequipItem(m_leftItem, triggerEquipEffects);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item))
        {
            return;
        }
        if (item == m_rightItem)
        {
            m_rightItem = null;
        }
        if (item == m_leftItem)
        {
            m_leftItem = null;
        }
        if (item == m_ammoItem)
        {
            m_ammoItem = null;
        }
        if (item == m_helmetItem)
        {
            m_helmetItem = null;
        }
        if (item == m_chestItem)
        {
            m_chestItem = null;
        }
        if (item == m_legItem)
        {
            m_legItem = null;
        }
        if (item == m_shoulderItem)
        {
            m_shoulderItem = null;
        }
        if (item == m_utilityItem)
        {
            m_utilityItem = null;
        }
        item.m_equipped = false;
        if (item.m_shared.m_equipStatusEffect != null)
        {
            m_seman.RemoveStatusEffect(item.m_shared.m_equipStatusEffect.NameHash(), true);
        }
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            UnequipItem(item, false);
        }
    }

    protected virtual void SetupEquipment()
    {
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            if (item.m_shared.m_equipStatusEffect != null)
            {
                m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
            }
        }
        UpdateSetEffects();
        SetupVisEquipment(m_visEquipment);
    }

    private void UpdateSetEffects()
    {
        Dictionary<string, int> counts = new Dictionary<string, int>();
        Dictionary<string, StatusEffect> effects = new Dictionary<string, StatusEffect>();
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            string set = item.m_shared.m_setName;
            if (string.IsNullOrEmpty(set) || item.m_shared.m_setStatusEffect == null || item.m_shared.m_setSize <= 0)
            {
                continue;
            }
            counts.TryGetValue(set, out int n);
            counts[set] = n + 1;
            if (counts[set] >= item.m_shared.m_setSize)
            {
                effects[set] = item.m_shared.m_setStatusEffect;
            }
        }
        foreach (KeyValuePair<string, int> active in new List<KeyValuePair<string, int>>(m_activeSets))
        {
            if (!effects.ContainsKey(active.Key))
            {
                m_seman.RemoveStatusEffect(active.Value, true);
                m_activeSets.Remove(active.Key);
            }
        }
        foreach (KeyValuePair<string, StatusEffect> complete in effects)
        {
            m_seman.AddStatusEffect(complete.Value);
            m_activeSets[complete.Key] = complete.Value.NameHash();
        }
    }

    protected void SetupVisEquipment(VisEquipment visEq)
    {
        if (visEq == null)
        {
            return;
        }
        visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetHelmetItem(m_helmetItem != null && m_helmetItem.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
        visEq.SetChestItem(m_chestItem != null && m_chestItem.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        visEq.SetLegItem(m_legItem != null && m_legItem.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        visEq.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(m_utilityItem != null && m_utilityItem.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    public float GetEquipmentMovementModifier()
    {
        float modifier = 0f;
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            modifier += item.m_shared.m_movementModifier;
        }
        return modifier;
    }

    public override HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = base.GetDamageModifiers();
        foreach (ItemDrop.ItemData item in AllEquipped())
        {
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
            {
                // The stub merges damage modifiers from every equipped item except ammo, including
                // weapons and shields. The game takes them only from the worn armor pieces.
                mods.Apply(item.m_shared.m_damageModifiers);
            }
        }
        return mods;
    }

    protected override void ApplyArmorTo(HitData hit)
    {
        hit.ApplyArmor(GetBodyArmor());
    }

    public virtual GameObject GetHoverObject()
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        // The item goes first to what the character looks at, unless used from the inventory screen.
        GameObject hover = GetHoverObject();
        Interactable interactable = hover != null && !fromInventoryGui ? hover.GetComponentInParent<Interactable>() : null;
        if (interactable != null && interactable.UseItem(this, item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item, true);
            }
            else
            {
                EquipItem(item, true);
            }
        }
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveOneItem(item);
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("eat");
        }
        return true;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public float GetTimeSinceLastAttack()
    {
        return Time.time - m_lastAttackTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // The stub blocks an attack only in these four states. The game also refuses while dodging
        // or unable to move, and can queue a chained follow-up during a running attack.
        if (InAttack() || IsDead() || IsStaggering() || IsAttached())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        Attack attack = template.Clone();
        // The stub always passes a draw amount of 1. The game passes the current bow draw
        // percentage, so a partly drawn bow shoots weaker there.
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack,
            GetTimeSinceLastAttack(), 1f))
        {
            return false;
        }
        attack.SetTarget(target);
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        weapon.m_lastAttackTime = Time.time;
        return true;
    }

    protected override void CustomFixedUpdate(float dt)
    {
        if (m_currentAttack == null)
        {
            return;
        }
        if (IsDead() || IsStaggering())
        {
            m_currentAttack.Stop();
        }
        else
        {
            m_currentAttack.Update(dt);
        }
        if (m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    protected override float GetMoveSpeed()
    {
        float speed = base.GetMoveSpeed();
        if (m_currentAttack != null)
        {
            speed *= m_currentAttack.m_speedFactor;
        }
        return speed;
    }
}
