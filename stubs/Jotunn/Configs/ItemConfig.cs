// Stand-in for Jotunn's ItemConfig: an item's display texts and, when it has requirements, its recipe.
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name))
            {
                shared.m_name = Name;
            }
            if (!string.IsNullOrEmpty(Description))
            {
                shared.m_description = Description;
            }
        }

        // A recipe for the item, or null when the config names no requirements.
        internal RecipeConfig GetRecipeConfig(string itemName)
        {
            if (Requirements == null || Requirements.Length == 0)
            {
                return null;
            }
            return new RecipeConfig
            {
                Name = "Recipe_" + itemName,
                Item = itemName,
                Amount = Amount,
                Enabled = Enabled,
                CraftingStation = CraftingStation,
                MinStationLevel = MinStationLevel,
                Requirements = Requirements,
            };
        }
    }
}
