// Stand-in for Jotunn's RequirementConfig: one ingredient by item name, turned into the game's Piece.Requirement.
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig()
        {
        }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        // Null when no item of that name is known yet.
        public Piece.Requirement GetRequirement()
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            // This stub gives null for an item name it cannot find; Jotunn instead fills in a
            // placeholder item that it resolves by name later, so its requirement is never null.
            if (item == null)
            {
                return null;
            }
            return new Piece.Requirement
            {
                m_resItem = item,
                m_amount = Amount,
                m_amountPerLevel = AmountPerLevel,
                m_recover = Recover,
            };
        }

        // The requirements whose items resolve; the others are logged and left out.
        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs, string owner)
        {
            var result = new System.Collections.Generic.List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                Piece.Requirement requirement = config?.GetRequirement();
                if (requirement == null)
                {
                    Logger.LogWarning($"{owner}: requirement item '{config?.Item}' not found, left out");
                    continue;
                }
                result.Add(requirement);
            }
            return result.ToArray();
        }

        // The station's CraftingStation, or null for none or an unknown name.
        internal static CraftingStation Station(string name, string owner)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                Logger.LogWarning($"{owner}: crafting station '{name}' not found");
            }
            return station;
        }
    }
}
