// Stand-in for Jotunn's CustomRecipe: a game Recipe whose item, station and ingredients are looked up by name
// when it is registered.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        private readonly RecipeConfig _config;

        public Recipe Recipe { get; }

        public CustomRecipe(RecipeConfig recipeConfig)
        {
            _config = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = string.IsNullOrEmpty(recipeConfig.Name) ? "Recipe_" + recipeConfig.Item : recipeConfig.Name;
            Recipe.m_amount = recipeConfig.Amount;
            Recipe.m_enabled = recipeConfig.Enabled;
            Recipe.m_minStationLevel = recipeConfig.MinStationLevel;
        }

        // Fills in the item, the station and the ingredients; false when the item is unknown.
        internal bool ResolveReferences()
        {
            Recipe.m_item = PrefabManager.Instance.GetPrefab(_config.Item)?.GetComponent<ItemDrop>();
            if (Recipe.m_item == null)
            {
                Logger.LogWarning($"{Recipe.name}: item '{_config.Item}' not found");
                return false;
            }
            Recipe.m_craftingStation = RequirementConfig.Station(_config.CraftingStation, Recipe.name);
            Recipe.m_resources = RequirementConfig.Resolve(_config.Requirements, Recipe.name);
            return true;
        }
    }
}
