// Stand-in for the game's ItemDrop: an item lying in the world, with its ItemData and the shared data of its kind.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        public enum HelmetHairType
        {
            Default,
            Hidden,
            HiddenHat,
            HiddenHood,
            HiddenNeck,
            HiddenScarf
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_questItem;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_eitrRegenModifier;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_useDurability;
            public bool m_dodgeable;
            public bool m_blockable;
            public float m_armor;
            public float m_armorPerLevel;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public float m_lastAttackTime;
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest
                || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Utility || t == ItemType.Tool
                || t == ItemType.Ammo || t == ItemType.Hands || t == ItemType.Customization;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            if (m_quality > 1)
            {
                damage.Add(m_shared.m_damagesPerLevel, m_quality - 1);
            }
            return damage;
        }

    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null && prefab != gameObject)
        {
            ItemDrop kind = prefab.GetComponent<ItemDrop>();
            if (kind != null)
            {
                m_itemData.m_shared = kind.m_itemData.m_shared;
            }
        }
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<ItemDrop> GetAllInstances()
    {
        return s_instances;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    public bool CanPickup()
    {
        return m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    }

    public void RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            return;
        }
        DestroyDrop();
    }

    private void DestroyDrop()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public bool Pickup(Humanoid character)
    {
        if (character == null || !CanPickup())
        {
            return false;
        }
        ItemData copy = m_itemData.Clone();
        if (!character.GetInventory().AddItem(copy))
        {
            return false;
        }
        DestroyDrop();
        return true;
    }

    /// <summary>
    /// The game localizes this text and adds the pickup key hint, whereas this stub gives the raw
    /// shared name and the stack count.
    /// </summary>
    public string GetHoverText()
    {
        return GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        return Pickup(character);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return drop;
    }
}
