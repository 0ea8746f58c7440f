// Stand-in for Jotunn's CustomItem: a clone of a vanilla item with its config applied, and its recipe if it has one.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // Null when the base item was not found.
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, null)
        {
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
            {
                Logger.LogError($"CustomItem {name}: base item '{basePrefabName}' not found");
                return;
            }
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Logger.LogError($"CustomItem {name}: '{basePrefabName}' has no ItemDrop");
                return;
            }
            if (itemConfig != null)
            {
                itemConfig.Apply(ItemPrefab);
                RecipeConfig recipe = itemConfig.GetRecipeConfig(name);
                if (recipe != null)
                {
                    Recipe = new CustomRecipe(recipe);
                }
            }
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;
    }
}
