// Stand-in for Jotunn's ItemManager: the mod's items, recipes, status effects and item conversions, put into the
// game's ObjectDB (and the stations' conversion lists) each time an ObjectDB wakes.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // After each ObjectDB has taken in the custom items.
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();
        private readonly List<CustomItemConversion> _conversions = new List<CustomItemConversion>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Logger.LogWarning("Item not added: it has no prefab or no ItemDrop");
                return false;
            }
            if (GetItem(customItem.ItemPrefab.name) != null)
            {
                Logger.LogWarning($"Item {customItem.ItemPrefab.name} not added: one of that name is already added");
                return false;
            }
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (customItem.Recipe != null)
            {
                AddRecipe(customItem.Recipe);
            }
            return true;
        }

        public CustomItem GetItem(string itemName)
        {
            return _items.Find(item => item.ItemPrefab != null && item.ItemPrefab.name == itemName);
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || _recipes.Contains(customRecipe))
            {
                return false;
            }
            _recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect?.StatusEffect;
            if (effect == null || _statusEffects.Exists(e => e.StatusEffect.name == effect.name))
            {
                Logger.LogWarning($"Status effect {effect?.name} not added: it is null or one of that name is already added");
                return false;
            }
            _statusEffects.Add(customStatusEffect);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion customItemConversion)
        {
            if (customItemConversion?.Config == null)
            {
                return false;
            }
            _conversions.Add(customItemConversion);
            return true;
        }

        // Items, recipes (with their references looked up now) and status effects go into this ObjectDB once each;
        // conversions go onto their station prefabs.
        internal void RegisterAll(ObjectDB db)
        {
            foreach (CustomItem item in _items)
            {
                if (!db.m_items.Contains(item.ItemPrefab))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
            }
            db.UpdateRegisters();
            foreach (CustomRecipe recipe in _recipes)
            {
                if (recipe.ResolveReferences() && !db.m_recipes.Contains(recipe.Recipe))
                {
                    db.m_recipes.Add(recipe.Recipe);
                }
            }
            foreach (CustomStatusEffect effect in _statusEffects)
            {
                if (!db.m_StatusEffects.Contains(effect.StatusEffect))
                {
                    db.m_StatusEffects.Add(effect.StatusEffect);
                }
            }
            foreach (CustomItemConversion conversion in _conversions)
            {
                conversion.Apply();
            }
            Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
        }
    }
}
