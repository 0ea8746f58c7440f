/*
 * Registers the mod's custom items with Jotunn's ItemManager by cloning vanilla prefabs,
 * overriding their shared item data and swapping in custom models, and adds two refining recipes
 * and one cooking conversion. Register is the entry point. Each adder builds an ItemConfig whose
 * name and description are localization tokens, adjusts the clone's SharedData, dresses it and
 * adds it. Dressing first tries an embedded model through ResourceBody or SantaGear, falls back to
 * tinting the vanilla model a fixed color, and then renders an isometric icon.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items.Weapons;
using Yuletide.Items.Armor;
using static ItemDrop.ItemData;

namespace Yuletide.Items
{
    internal static class YuleItems
    {
        /// <summary>
        /// These are the prefab names registered below; the recipes and the cooking conversion
        /// refer to items by these strings.
        /// </summary>
        public const string Gingerbread = "YuleGingerbread";
        public const string Icing = "YuleIcing";
        public const string Gumdrop = "YuleGumdrop";
        public const string WarriorTrophy = "YuleTrophyGingerbreadWarrior";
        public const string BruteTrophy = "YuleTrophyGingerbreadBrute";
        public const string Present = "YulePresent";
        public const string CandyCane = "YuleCandyCane";
        public const string ElfBell = "YuleElfBell";
        public const string Snowball = "YuleSnowball";
        public const string TopHat = "YuleTopHat";
        public const string ReindeerHide = "YuleReindeerHide";
        public const string ReindeerAntler = "YuleReindeerAntler";
        public const string Wool = "YuleWool";
        public const string GoatMeat = "YuleGoatMeat";
        public const string CookedGoatMeat = "YuleCookedGoatMeat";
        public const string ElfTrophy = "YuleTrophyRogueElf";
        public const string GingerRoot = "YuleGingerRoot";
        public const string Sugar = "YuleSugar";
        public const string CoalKrampus = "YuleCoalKrampus";
        public const string KrampusChain = "YuleKrampusChain";
        public const string FrostSap = "YuleFrostSap";
        public const string EmberGingerbread = "YuleEmberGingerbread";
        public const string AuroraShard = "YuleAuroraShard";

        /// <summary>
        /// Materials are added before AddRefiningRecipes, whose recipes use Sugar and FrostSap as
        /// ingredients and outputs. The golden ticket's prefab name comes from Presents rather than
        /// from this class's constants.
        /// </summary>
        public static void Register()
        {
            AddGingerbread();
            AddIcing();
            AddGumdrop();
            AddWarriorTrophy();
            AddBruteTrophy();
            AddPresent();
            AddGoldenTicket();
            AddCandyCane();
            AddElfBell();
            AddSnowball();
            AddTopHat();
            AddReindeerHide();
            AddReindeerAntler();
            AddWool();
            AddGoatMeat();
            AddElfTrophy();
            // Each call passes the prefab name, the vanilla prefab to clone, the model name, a
            // model size, a weight and an optional glow. Only CoalKrampus, EmberGingerbread and
            // AuroraShard are given a nonzero glow.
            AddMaterial(GingerRoot, "Dandelion", "gingerroot", 0.30f, 0.2f, 0f);
            AddMaterial(Sugar, "Resin", "sugar", 0.40f, 0.3f, 0f);
            AddMaterial(CoalKrampus, "Coal", "coalkrampus", 0.25f, 0.5f, 1.2f);
            AddMaterial(KrampusChain, "Chain", "krampuschain", 0.40f, 1.0f, 0f);
            AddMaterial(FrostSap, "Sap", "frostsap", 0.30f, 0.2f, 0f);
            AddMaterial(EmberGingerbread, "Resin", "embergingerbread", 0.40f, 0.4f, 1.0f);
            AddMaterial(AuroraShard, "Crystal", "aurorashard", 0.35f, 0.5f, 0.8f);
            AddRefiningRecipes();
        }

        private static void AddRefiningRecipes()
        {
            // Frost sap is made at a cauldron of level 2 or higher and yields 2 per craft from 2
            // Sap and 1 Sugar. Each requirement is built with no per-level amount and the recover
            // flag set.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_YuleFrostSap",
                Item = FrostSap,
                Amount = 2,
                CraftingStation = CraftingStations.Cauldron,
                MinStationLevel = 2,
                Requirements = new[]
                {
                    new RequirementConfig("Sap", 2, 0, true),
                    new RequirementConfig(Sugar, 1, 0, true),
                }
            }));
            // Aurora shard consumes frost sap, so it sits one step further down the chain: 2
            // Crystal, 1 Eitr and 1 FrostSap at a level 1 galdr table give 1 shard.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_YuleAuroraShard",
                Item = AuroraShard,
                Amount = 1,
                CraftingStation = CraftingStations.GaldrTable,
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig("Crystal", 2, 0, true),
                    new RequirementConfig("Eitr", 1, 0, true),
                    new RequirementConfig(FrostSap, 1, 0, true),
                }
            }));
        }

        /// <summary>
        /// The localization token is the prefab name minus its first four characters, lowercased,
        /// so YuleFrostSap yields $item_yule_frostsap and $item_yule_frostsap_desc. A name shorter
        /// than four characters makes Substring throw.
        /// </summary>
        internal static void AddMaterial(string name, string cloneFrom, string model, float size, float weight,
            float glow = 0f)
        {
            string lower = name.Substring("Yule".Length).ToLowerInvariant();
            var config = new ItemConfig
            {
                Name = "$item_yule_" + lower,
                Description = "$item_yule_" + lower + "_desc"
            };
            var item = new CustomItem(name, cloneFrom, config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            // All three food values are zeroed and the type is forced to Material, so an edible
            // clone base carries no food over. Stacks go to 50, and the value is set to 0.
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
            shared.m_maxStackSize = 50;
            shared.m_weight = weight;
            shared.m_value = 0;
            Dress(item, model, size, Color.white, glow);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// When ResourceBody.Apply returns false the vanilla model stays and is tinted with
        /// fallback. The icon is rendered in both cases, so it shows whichever look the prefab ends
        /// up with.
        /// </summary>
        private static void Dress(CustomItem item, string model, float size, Color fallback, float glow = 0f)
        {
            if (!ResourceBody.Apply(item.ItemPrefab, model, size, glow))
            {
                Yuletide.Util.Tint.Apply(item.ItemPrefab, fallback, true);
            }
            TryRenderIcon(item);
        }

        /// <summary>
        /// Works like Dress but goes through ResourceBody.ApplyToAttach, passing 1f and 0f where
        /// Dress passes size and glow.
        /// </summary>
        private static void DressTrophy(CustomItem item, string model, Color fallback)
        {
            if (!ResourceBody.ApplyToAttach(item.ItemPrefab, model, 1f, 0f))
            {
                Yuletide.Util.Tint.Apply(item.ItemPrefab, fallback, true);
            }
            TryRenderIcon(item);
        }

        /// <summary>
        /// Unlike the fixed trophy adders, this one checks its inputs. A null prefab from a missing
        /// clone base logs an error and nothing is added. A missing res_trophy_&lt;key&gt;.ymsh.gz
        /// skips DressTrophy and goes straight to the tint and icon.
        /// </summary>
        internal static void AddTrophy(string name, string cloneFrom, string key, int value, Color fallback)
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_trophy_" + key,
                Description = "$item_yule_trophy_" + key + "_desc"
            };
            var item = new CustomItem(name, cloneFrom, config);
            if (item.ItemPrefab == null)
            {
                Jotunn.Logger.LogError("Yuletide: trophy base " + cloneFrom + " not found for " + name);
                return;
            }
            item.ItemDrop.m_itemData.m_shared.m_value = value;
            if (Yuletide.Util.EmbeddedAssets.Exists("res_trophy_" + key + ".ymsh.gz"))
            {
                DressTrophy(item, "trophy_" + key, fallback);
            }
            else
            {
                Yuletide.Util.Tint.Apply(item.ItemPrefab, fallback, true);
                TryRenderIcon(item);
            }
            ItemManager.Instance.AddItem(item);
        }

        private static void AddElfTrophy()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_trophy_rogueelf",
                Description = "$item_yule_trophy_rogueelf_desc"
            };
            // Everything but the value and the look comes from the cloned TrophyGreydwarfShaman.
            var item = new CustomItem(ElfTrophy, "TrophyGreydwarfShaman", config);
            item.ItemDrop.m_itemData.m_shared.m_value = 60;
            DressTrophy(item, "trophy_rogueelf", new Color(0.3f, 0.6f, 0.3f));
            ItemManager.Instance.AddItem(item);
        }

        private static void AddWool()
        {
            var config = new ItemConfig { Name = "$item_yule_wool", Description = "$item_yule_wool_desc" };
            var item = new CustomItem(Wool, "WolfPelt", config);
            // Only the stack size changes; type and weight stay those of WolfPelt.
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 50;
            Dress(item, "yulewool", 0.32f, WoolColor);
            ItemManager.Instance.AddItem(item);
        }

        public static readonly Color WoolColor = new Color(0.95f, 0.85f, 0.55f);

        /// <summary>
        /// The raw and cooked items are both added before the conversion that names them, and
        /// cooking takes 25 seconds.
        /// </summary>
        private static void AddGoatMeat()
        {
            var config = new ItemConfig { Name = "$item_yule_goatmeat", Description = "$item_yule_goatmeat_desc" };
            var item = new CustomItem(GoatMeat, "DeerMeat", config);
            Dress(item, "goatmeat", 0.30f, new Color(0.75f, 0.30f, 0.28f));
            ItemManager.Instance.AddItem(item);

            var cookedConfig = new ItemConfig { Name = "$item_yule_cookedgoatmeat", Description = "$item_yule_cookedgoatmeat_desc" };
            var cooked = new CustomItem(CookedGoatMeat, "CookedDeerMeat", cookedConfig);
            Dress(cooked, "cookedgoatmeat", 0.30f, new Color(0.55f, 0.32f, 0.15f));
            ItemManager.Instance.AddItem(cooked);

            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
            {
                FromItem = GoatMeat,
                ToItem = CookedGoatMeat,
                CookTime = 25f
            }));
        }

        private static void AddReindeerHide()
        {
            var config = new ItemConfig { Name = "$item_yule_reindeerhide", Description = "$item_yule_reindeerhide_desc" };
            var item = new CustomItem(ReindeerHide, "DeerHide", config);
            Dress(item, "reindeerhide", 0.65f, ReindeerColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddReindeerAntler()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_reindeerantler",
                Description = "$item_yule_reindeerantler_desc"
            };
            var item = new CustomItem(ReindeerAntler, "HardAntler", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // The type is forced to Material with stacks of 50, whatever the cloned antler had.
            shared.m_itemType = ItemType.Material;
            shared.m_maxStackSize = 50;
            Dress(item, "reindeerantler", 0.45f, ReindeerColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddSnowball()
        {
            var config = new ItemConfig { Name = "$item_yule_snowball", Description = "$item_yule_snowball_desc" };
            var item = new CustomItem(Snowball, "Stone", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.3f;
            // Stone is only the base; type, stack size and weight are overridden. The model size
            // of 0.15 is the smallest passed anywhere in this class.
            Dress(item, "snowball", 0.15f, SnowColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddTopHat()
        {
            var config = new ItemConfig { Name = "$item_yule_tophat", Description = "$item_yule_tophat_desc" };
            var item = new CustomItem(TopHat, "HelmetLeather", config);
            // FitWornHat is tried first. When it returns false, the leather helmet keeps its own
            // model tinted TopHatColor, and the icon is rendered either way.
            if (!SantaGear.FitWornHat(item.ItemPrefab, "tophat", TopHat, HatFit.Wearer.Plain, 1.75f, 0.3f))
                Yuletide.Util.Tint.Apply(item.ItemPrefab, TopHatColor, true);
            TryRenderIcon(item);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddCandyCane()
        {
            var config = new ItemConfig { Name = "$item_yule_candycane", Description = "$item_yule_candycane_desc" };
            var item = new CustomItem(CandyCane, "Wood", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.3f;
            shared.m_value = 5;
            Dress(item, "candycane", 0.45f, CandyCaneColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddElfBell()
        {
            var config = new ItemConfig { Name = "$item_yule_elfbell", Description = "$item_yule_elfbell_desc" };
            var item = new CustomItem(ElfBell, "SilverNecklace", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.2f;
            shared.m_value = 30;
            Dress(item, "elfbell", 0.30f, BellColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddBruteTrophy()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_trophy_gingerbreadbrute",
                Description = "$item_yule_trophy_gingerbreadbrute_desc"
            };
            // The brute and warrior trophies share this base and GingerColor, and differ in value
            // (150 against 80) and model.
            var item = new CustomItem(BruteTrophy, "TrophyGreydwarfBrute", config);
            item.ItemDrop.m_itemData.m_shared.m_value = 150;
            DressTrophy(item, "trophy_gingerbreadbrute", GingerColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddPresent()
        {
            var config = new ItemConfig { Name = "$item_yule_present", Description = "$item_yule_present_desc" };
            var item = new CustomItem(Present, "AmberPearl", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            // Presents stack only to 10, at a weight of 1.0 each.
            shared.m_maxStackSize = 10;
            shared.m_weight = 1.0f;
            shared.m_value = 0;
            Dress(item, "present", 0.45f, PresentColor);
            ItemManager.Instance.AddItem(item);
        }

        internal static void AddGoldenTicket()
        {
            var config = new ItemConfig { Name = "$item_yule_goldenticket", Description = "$item_yule_goldenticket_desc" };
            // This is the highest value in the class (1500) with the smallest stack (5). Its color
            // is used only if the glowing model cannot be applied.
            var item = new CustomItem(Presents.GoldenTicket, "AmberPearl", config);

            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            shared.m_maxStackSize = 5;
            shared.m_weight = 0.1f;
            shared.m_value = 1500;

            Dress(item, "goldenticket", 0.30f, new Color(1.0f, 0.82f, 0.30f), glow: 0.4f);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddGumdrop()
        {
            var config = new ItemConfig { Name = "$item_yule_gumdrop", Description = "$item_yule_gumdrop_desc" };
            var item = new CustomItem(Gumdrop, "Raspberry", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            // All four food fields, including burn time, are cleared along with setting the
            // Material type, so nothing edible carries over from Raspberry.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.1f;
            shared.m_value = 40;
            Dress(item, "gumdrop", 0.25f, GumdropColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddWarriorTrophy()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_trophy_gingerbreadwarrior",
                Description = "$item_yule_trophy_gingerbreadwarrior_desc"
            };
            var item = new CustomItem(WarriorTrophy, "TrophyGreydwarfBrute", config);
            item.ItemDrop.m_itemData.m_shared.m_value = 80;
            DressTrophy(item, "trophy_gingerbreadwarrior", GingerColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddGingerbread()
        {
            var config = new ItemConfig { Name = "$item_yule_gingerbread", Description = "$item_yule_gingerbread_desc" };
            var item = new CustomItem(Gingerbread, "Bread", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // This is the only item here explicitly set to Consumable: food 10, stamina 25, no
            // eitr, a 900-second burn time and regen 1, stacking to 20.
            shared.m_itemType = ItemType.Consumable;
            shared.m_food = 10f;
            shared.m_foodStamina = 25f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 900f;
            shared.m_foodRegen = 1f;
            shared.m_maxStackSize = 20;
            shared.m_weight = 0.3f;
            shared.m_value = 0;
            Dress(item, "gingerbread", 0.35f, GingerColor);
            ItemManager.Instance.AddItem(item);
        }

        private static void AddIcing()
        {
            var config = new ItemConfig { Name = "$item_yule_icing", Description = "$item_yule_icing_desc" };
            var item = new CustomItem(Icing, "Resin", config);
            SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Material;
            // Unlike AddMaterial, this leaves the clone's value and eitr untouched.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.2f;
            Dress(item, "icing", 0.30f, IcingColor);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Any exception while rendering is caught and logged as a warning, so one failed icon
        /// doesn't abort Register. A null sprite leaves the cloned icons in place.
        /// </summary>
        private static void TryRenderIcon(CustomItem item)
        {
            try
            {
                Sprite sprite = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (sprite != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { sprite };
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Could not render icon for " + item.ItemPrefab.name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// These are fallback tints, applied only when a custom model could not be fitted.
        /// </summary>
        public static readonly Color GingerColor = new Color(0.78f, 0.45f, 0.20f);
        public static readonly Color IcingColor = new Color(1.00f, 0.97f, 0.92f);
        public static readonly Color GumdropColor = new Color(0.20f, 0.85f, 0.30f);
        public static readonly Color PresentColor = new Color(0.85f, 0.12f, 0.12f);
        public static readonly Color CandyCaneColor = new Color(0.95f, 0.30f, 0.35f);
        public static readonly Color BellColor = new Color(1.00f, 0.82f, 0.30f);
        public static readonly Color SnowColor = new Color(0.95f, 0.97f, 1.00f);
        public static readonly Color TopHatColor = new Color(0.08f, 0.08f, 0.10f);
        public static readonly Color ReindeerColor = new Color(0.82f, 0.74f, 0.62f);
    }
}
