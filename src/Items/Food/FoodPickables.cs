/*
 * Builds two wild pickables and one plantable ginger crop, and does so only if the chestnut and
 * ginger root items are already registered with the item manager. Register fetches those item
 * prefabs and passes each to WildPickable. WildPickable clones the vanilla mushroom pickable,
 * swaps its drop and model, and the result is handed to the zone manager as meadow vegetation.
 * AddGingerCrop then clones the carrot pickable into a crop, and the carrot sapling into a
 * cultivator piece whose Plant grows into that crop. Child and Dress put the ginger model on each
 * growth stage of the sapling and skip any stage they cannot find.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Items.Food
{
    // Wild pickables: chestnuts under the meadow trees, ginger on the open meadows.
    internal static class FoodPickables
    {
        public const string ChestnutPickable = "YulePickable_Chestnut";
        public const string GingerPickable = "YulePickable_Ginger";
        public const string GingerCrop = "YulePickable_GingerCrop";
        public const string GingerSapling = "sapling_yuleginger";

        // Same visual care for every custom pickable; each prefab is cloned off the vanilla mushroom and
        // wears its own model on top.
        public static void Register()
        {
            // These are lookups by item name. The null-conditional turns a missing item into a
            // null prefab instead of an exception, and the next check catches it.
            var chestnutItem = ItemManager.Instance.GetItem("YuleChestnut")?.ItemPrefab;
            var gingerItem = ItemManager.Instance.GetItem("YuleGingerRoot")?.ItemPrefab;
            // If either item is missing, nothing below runs: no vegetation, ginger crop or sapling
            // is added.
            if (chestnutItem == null || gingerItem == null)
            {
                Jotunn.Logger.LogWarning("Yuletide food: chestnut or ginger root item missing, pickables not added");
                return;
            }

            // Sweet chestnuts under the trees of the meadows.
            var chestnuts = WildPickable(ChestnutPickable, chestnutItem, 2, "food_chestnutpatch", 1f);
            // WildPickable returns null when cloning or attaching the model fails. That pickable
            // is then left out of world generation, while the ginger one is still tried.
            if (chestnuts != null)
            {
                // The false argument turns off Jotunn's reference fixing. InForest with a
                // threshold of 0 to 1.15 keeps chestnuts to forested meadow, at 1 to 3 per zone in
                // groups of 1 or 2 within a 5 m radius.
                ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(chestnuts, false, new VegetationConfig
                {
                    Biome = Heightmap.Biome.Meadows,
                    InForest = true,
                    ForestThresholdMin = 0f,
                    ForestThresholdMax = 1.15f,
                    Min = 1f,
                    Max = 3f,
                    GroupSizeMin = 1,
                    GroupSizeMax = 2,
                    GroupRadius = 5f,
                    MinAltitude = 1f,
                    MaxTilt = 25f,
                    BlockCheck = true,
                    ScaleMin = .9f,
                    ScaleMax = 1.15f
                }));
            }

            // Ginger on the open meadows.
            var ginger = WildPickable(GingerPickable, gingerItem, 2, "food_gingerplant", 1f);
            if (ginger != null)
            {
                // Unlike the chestnuts there is no forest filter, and Min 0 lets a zone get no
                // ginger at all.
                ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(ginger, false, new VegetationConfig
                {
                    Biome = Heightmap.Biome.Meadows,
                    Min = 0f,
                    Max = 2f,
                    GroupSizeMin = 1,
                    GroupSizeMax = 3,
                    GroupRadius = 4f,
                    MinAltitude = 2f,
                    MaxTilt = 20f,
                    BlockCheck = true,
                    ScaleMin = .85f,
                    ScaleMax = 1.15f
                }));
            }

            // This is reached only after both items were found, because the crop drops the ginger
            // root item.
            AddGingerCrop(gingerItem);
        }

        /// <summary>
        /// Returns the configured prefab, or null if the mushroom clone cannot be made or the model
        /// cannot be attached. With amount 2, each pick yields two of the item.
        /// </summary>
        private static GameObject WildPickable(string name, GameObject item, int amount, string model, float scale)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, "Pickable_Mushroom");
            if (prefab == null) return null;

            var pickable = prefab.GetComponent<Pickable>();
            pickable.m_itemPrefab = item;
            pickable.m_amount = amount;
            // A picked plant regrows after 300 minutes.
            pickable.m_respawnTimeMinutes = 300f;
            pickable.m_overrideName = "";

            // The model hangs off the mushroom's hide-when-picked child if one exists, so it is
            // hidden along with that child once picked. Otherwise the model goes on the root.
            var anchor = pickable.m_hideWhenPicked != null ? pickable.m_hideWhenPicked.transform : prefab.transform;
            if (!FoodBody.SetWorldModel(prefab, anchor, model, scale, FoodBody.MaterialSource("Raspberry"), null, anchor))
                return null;

            Jotunn.Logger.LogInfo($"Yuletide food: {name} gives {item.name} x{amount}");
            return prefab;
        }

        // Cultivator piece that grows into a ginger plant before you dig the root.
        private static void AddGingerCrop(GameObject gingerItem)
        {
            // The clone keeps the carrot pickable's behaviour; only the drop and the model are
            // changed.
            var crop = PrefabManager.Instance.CreateClonedPrefab(GingerCrop, "Pickable_Carrot");
            if (crop == null) return;
            var cropPickable = crop.GetComponent<Pickable>();
            cropPickable.m_itemPrefab = gingerItem;
            cropPickable.m_amount = 2;

            if (!FoodBody.SetWorldModel(crop, crop.transform, "food_gingerplant", .8f, FoodBody.MaterialSource("Raspberry"), null, crop.transform))
                return;
            // The crop is registered only when its model was attached. On failure the method
            // returns before any sapling exists, so nothing can grow into an undressed crop.
            PrefabManager.Instance.AddPrefab(crop);

            // Takes the first icon of the ginger root item, so that item must have at least one
            // icon.
            var icon = gingerItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            // Cloned off the carrot sapling.
            var saplingConfig = new PieceConfig
            {
                Name = "$piece_sapling_yuleginger",
                Description = "$piece_sapling_yuleginger_desc",
                PieceTable = PieceTables.Cultivator,
                Icon = icon,
                Requirements = new[] { new RequirementConfig("YuleGingerRoot", 1, 0, true) }
            };
            // Cloned from the carrot sapling so it keeps the Plant growth logic. Planting costs
            // one ginger root, and the true flag marks that root as recoverable.
            var sapling = new CustomPiece(GingerSapling, "sapling_carrot", saplingConfig);
            var saplingPrefab = sapling.PiecePrefab;
            var plant = saplingPrefab.GetComponent<Plant>();
            plant.m_name = "$piece_sapling_yuleginger";
            // Replaces the carrot as the grown result, so a finished sapling turns into the ginger
            // crop registered above.
            plant.m_grownPrefabs = new[] { crop };
            // Every growth stage wears a little ginger plant; the unhealthy stages are tinted.
            var source = FoodBody.MaterialSource("Raspberry");
            var tinted = new Color(.75f, .62f, .45f);
            Dress(saplingPrefab, Child(saplingPrefab, "healthy"), .35f, source, null);
            Dress(saplingPrefab, Child(saplingPrefab, "unhealthy"), .35f, source, tinted);
            Dress(saplingPrefab, Child(saplingPrefab, "healthy_grown"), .6f, source, null);
            Dress(saplingPrefab, Child(saplingPrefab, "unhealthy_grown"), .6f, source, tinted);

            PieceManager.Instance.AddPiece(sapling);
            Jotunn.Logger.LogInfo("Yuletide food: ginger can be planted with the cultivator");
        }

        /// <summary>
        /// Searches inactive children too, because growth stages are switched on and off. Returns
        /// the first match by name, or null after logging a warning.
        /// </summary>
        private static GameObject Child(GameObject root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t.gameObject;
            Jotunn.Logger.LogWarning($"Yuletide food: {root.name} has no '{name}' stage");
            return null;
        }

        private static void Dress(GameObject sapling, GameObject stage, float scale, GameObject source, Color? tint)
        {
            // A missing stage is skipped, so a sapling without one of the four stages still
            // registers with the others dressed.
            if (stage == null) return;
            FoodBody.SetWorldModel(sapling, stage.transform, "food_gingerplant", scale, source, tint, null);
        }
    }
}
