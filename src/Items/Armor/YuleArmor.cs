/*
 * Defines the Yuletide armor pieces as a static table of plain records, with each record holding a
 * piece's stats, recipe, slot, set name and look settings. Add turns one record into a Jotunn
 * CustomItem cloned from a vanilla prefab and overwrites that prefab's shared stats with the
 * record's own. It then joins the item to its set through ArmorSets, applies a look through
 * ArmorModel, and registers the item with ItemManager. BaseFor picks the prefab to clone, and the
 * small builders R, Frost and Fire keep the table entries short. Register writes one info log line
 * and does not walk the table.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Items.Armor
{
    // Yuletide armor sets. Each piece carries a set bonus that routes through ArmorSets.
    internal static class YuleArmor
    {
        /// <summary>
        /// These names serve as item prefab names and also as ingredients in the Ember Santa
        /// recipes, so changing one changes both.
        /// </summary>
        public const string SantaCoat = "YuleSantaCoat";
        public const string SantaTrousers = "YuleSantaTrousers";

        /// <summary>
        /// The slot picks the default clone source in BaseFor, and Add passes whether it is Helmet
        /// to ArmorModel.Apply. No entry in All uses Cape, so a cape piece would reach BaseFor's
        /// default case.
        /// </summary>
        internal enum Slot { Helmet, Chest, Legs, Cape }

        /// <summary>
        /// A mutable data record, read only by Add and BaseFor. Fields left unset keep the C#
        /// defaults (null or 0) or the initializers below.
        /// </summary>
        internal class Piece
        {
            /// <summary>
            /// Add lowercases this to build the localization tokens, e.g. "YuleElfHat" becomes
            /// "$item_yuleelfhat" and "$item_yuleelfhat_desc".
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Add passes this to ArmorModel.Apply and tests it for the substring "elfhat", which
            /// matches both "elfhat" and "winterelfhat".
            /// </summary>
            public string Key;
            /// <summary>
            /// Add reads this only when Recipe is non-null, which is why the Santa pieces leave it
            /// unset.
            /// </summary>
            public string Station;
            /// <summary>
            /// Add passes this name to ArmorSets.Join. Pieces with equal strings form one set.
            /// </summary>
            public string Set;
            public Slot Slot;
            /// <summary>
            /// These are copied as-is into m_armor, m_movementModifier and m_eitrRegenModifier.
            /// When left unset they are 0, which clears any value the base prefab had.
            /// </summary>
            public float Armor, Move, Eitr;
            /// <summary>
            /// A null recipe makes Add disable crafting and zero the item's value.
            /// </summary>
            public RequirementConfig[] Recipe;
            /// <summary>
            /// A null value gives the item an empty damage-modifier list, so the base prefab's
            /// resistances are cleared rather than kept.
            /// </summary>
            public HitData.DamageModPair[] Mods;
            /// <summary>
            /// When this is null, BaseFor falls back to the iron piece of the slot.
            /// </summary>
            public string Base;
            /// <summary>
            /// Becomes MinStationLevel. It is used only when Recipe is set.
            /// </summary>
            public int StationLevel = 1;
            /// <summary>
            /// No table entry overrides this, so every piece gains 2 armor per item level.
            /// </summary>
            public float ArmorPerLevel = 2f;
            public float Weight = 5f;
            /// <summary>
            /// This is passed to ArmorModel.Apply. Only the Ember Santa and Aurora pieces change
            /// it.
            /// </summary>
            public float Emission = 1.5f;
        }

        /// <summary>
        /// Within each set, the upgrade tier takes the previous piece as an ingredient through
        /// R(prefab, 1) with no per-level amount. For example, YuleEmberSantaCoat consumes one
        /// SantaCoat, while its BlackMetal costs 10 to craft and 5 per upgrade level. Renaming a
        /// prefab therefore also means updating the recipe that consumes it.
        /// </summary>
        internal static readonly List<Piece> All = new()
        {
            // Santa: the introductory set, coat and trousers. No recipe.
            new Piece { Prefab = SantaCoat, Key = "santacoat", Slot = Slot.Chest, Set = "YuleSetSanta",
                Armor = 24f, Weight = 12f, Move = -0.05f, Mods = new[] { Frost(HitData.DamageModifier.Resistant) } },
            new Piece { Prefab = SantaTrousers, Key = "santatrousers", Slot = Slot.Legs,
                                 Set = "YuleSetSanta",
                Armor = 24f, Weight = 12f, Move = -0.05f },

            // Ember Santa: built from the Santa gear at the forge.
            new Piece { Prefab = "YuleEmberSantaHat", Key = "embersantahat", Slot = Slot.Helmet,
                Set = "YuleSetEmberSanta",
                Armor = 30f, Weight = 4f, Move = -0.02f,
                Station = CraftingStations.Forge, StationLevel = 4, Emission = 1.6f,
                Recipe = new[] { R("YuleSantaHat", 1), R("YuleEmberGingerbread", 4, 2), R("BlackMetal", 6, 3) },
                Mods = new[] { Fire(HitData.DamageModifier.Resistant) } },
            new Piece { Prefab = "YuleEmberSantaCoat", Key = "embersantacoat", Slot = Slot.Chest,
                Set = "YuleSetEmberSanta",
                Armor = 34f, Weight = 15f, Move = -0.05f,
                Station = CraftingStations.Forge, StationLevel = 4, Emission = 1.6f,
                Recipe = new[] { R(SantaCoat, 1), R("YuleEmberGingerbread", 6, 3), R("BlackMetal", 10, 5), R("LinenThread", 6, 3) },
                Mods = new[] { Frost(HitData.DamageModifier.Resistant) } },
            new Piece { Prefab = "YuleEmberSantaTrousers", Key = "embersantatrousers", Slot = Slot.Legs,
                                 Set = "YuleSetEmberSanta",
                Armor = 34f, Weight = 15f, Move = -0.05f,
                Station = CraftingStations.Forge, StationLevel = 4, Emission = 1.6f,
                Recipe = new[] { R(SantaTrousers, 1), R("YuleEmberGingerbread", 6, 3), R("BlackMetal", 10, 5), R("LinenThread", 6, 3) } },

            // The Elf set. Soft, lightly-armored pieces from the workbench.
            new Piece { Prefab = "YuleElfHat", Key = "elfhat", Slot = Slot.Helmet, Set = "YuleSetElf",
                Armor = 12f, Weight = 1f, Base = "HelmetLeather",
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleReindeerHide", 3, 2), R("YuleCandyCane", 2, 1), R("Silver", 2, 1) } },
            new Piece { Prefab = "YuleElfTunic", Key = "elftunic", Slot = Slot.Chest, Set = "YuleSetElf",
                Armor = 16f, Weight = 4f,
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleReindeerHide", 6, 3), R("YuleWool", 4, 2), R("Silver", 3, 1) } },
            new Piece { Prefab = "YuleElfLeggings", Key = "elfleggings", Slot = Slot.Legs, Set = "YuleSetElf",
                Armor = 16f, Weight = 4f,
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleReindeerHide", 6, 3), R("YuleWool", 4, 2), R("Silver", 3, 1) } },

            // Winter Elf: the Elf set upgraded.
            new Piece { Prefab = "YuleWinterElfHat", Key = "winterelfhat", Slot = Slot.Helmet, Set = "YuleSetWinterElf",
                Armor = 18f, Weight = 1f, Base = "HelmetLeather",
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleElfHat", 1), R("LinenThread", 6, 3), R("BlackMetal", 2, 1) } },
            new Piece { Prefab = "YuleWinterElfTunic", Key = "winterelftunic", Slot = Slot.Chest, Set = "YuleSetWinterElf",
                Armor = 22f, Weight = 4f,
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleElfTunic", 1), R("LinenThread", 12, 6), R("BlackMetal", 4, 2) } },
            new Piece { Prefab = "YuleWinterElfLeggings", Key = "winterelfleggings", Slot = Slot.Legs,
                                         Set = "YuleSetWinterElf",
                Armor = 22f, Weight = 4f,
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleElfLeggings", 1), R("LinenThread", 12, 6), R("BlackMetal", 4, 2) } },

            // Krampus: chain, coal and flametal at the black forge.
            new Piece { Prefab = "YuleKrampusHelm", Key = "krampushelm", Slot = Slot.Helmet, Set = "YuleSetKrampus",
                Armor = 34f, Weight = 3f,
                Station = CraftingStations.BlackForge,
                Recipe = new[] { R("YuleKrampusChain", 2, 1), R("YuleCoalKrampus", 2, 1), R("FlametalNew", 10, 5), R("AskHide", 2, 1) },
                Mods = new[] { Fire(HitData.DamageModifier.Resistant) } },
            new Piece { Prefab = "YuleKrampusChest", Key = "krampuschest", Slot = Slot.Chest, Set = "YuleSetKrampus",
                Armor = 38f, Weight = 10f, Move = -0.02f,
                Station = CraftingStations.BlackForge,
                Recipe = new[] { R("YuleKrampusChain", 3, 1), R("YuleCoalKrampus", 3, 1), R("FlametalNew", 14, 7),
                                 R("AskHide", 3, 1), R("CharredBone", 4) } },
            new Piece { Prefab = "YuleKrampusLegs", Key = "krampuslegs", Slot = Slot.Legs, Set = "YuleSetKrampus",
                Armor = 38f, Weight = 10f, Move = -0.02f,
                Station = CraftingStations.BlackForge,
                Recipe = new[] { R("YuleKrampusChain", 3, 1), R("YuleCoalKrampus", 3, 1), R("FlametalNew", 14, 7),
                                 R("AskHide", 3, 1), R("CharredBone", 4) } },

            // Battleworn Krampus: the Krampus set upgraded with gold, moose hide and frost cores.
            new Piece { Prefab = "YuleKrampusXHelm", Key = "krampusxhelm", Slot = Slot.Helmet, Set = "YuleSetKrampusX",
                Armor = 40f, Weight = 3f,
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Recipe = new[] { R("YuleKrampusHelm", 1), R("Gold", 10, 5), R("MooseHide", 4, 2), R("FrostCore", 1) },
                Mods = new[] { Fire(HitData.DamageModifier.Resistant) } },
            new Piece { Prefab = "YuleKrampusXChest", Key = "krampusxchest", Slot = Slot.Chest, Set = "YuleSetKrampusX",
                Armor = 44f, Weight = 10f, Move = -0.02f,
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Recipe = new[] { R("YuleKrampusChest", 1), R("Gold", 14, 7), R("MooseHide", 6, 3), R("FrostCore", 2) } },
            new Piece { Prefab = "YuleKrampusXLegs", Key = "krampusxlegs", Slot = Slot.Legs, Set = "YuleSetKrampusX",
                Armor = 44f, Weight = 10f, Move = -0.02f,
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Recipe = new[] { R("YuleKrampusLegs", 1), R("Gold", 14, 7), R("MooseHide", 6, 3), R("FrostCore", 2) } },

            // Wool: light pieces with a small eitr regen bonus.
            new Piece { Prefab = "YuleWoolHood", Key = "woolhood", Slot = Slot.Helmet, Set = "YuleSetWool",
                Armor = 6f, Weight = 1f, Eitr = 0.05f, Base = "HelmetLeather",
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleWool", 6, 3), R("Silver", 1, 1) } },
            new Piece { Prefab = "YuleWoolTunic", Key = "wooltunic", Slot = Slot.Chest, Set = "YuleSetWool",
                Armor = 10f, Weight = 3f, Eitr = 0.05f,
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleWool", 10, 5), R("Silver", 2, 1) } },
            new Piece { Prefab = "YuleWoolTrousers", Key = "wooltrousers", Slot = Slot.Legs, Set = "YuleSetWool",
                Armor = 10f, Weight = 3f, Eitr = 0.05f,
                Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[] { R("YuleWool", 10, 5), R("Silver", 2, 1) } },

            // Frost: the Wool set upgraded.
            new Piece { Prefab = "YuleFrostHood", Key = "frosthood", Slot = Slot.Helmet, Set = "YuleSetFrost",
                Armor = 10f, Weight = 1f, Eitr = 0.1f, Base = "HelmetLeather",
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleWoolHood", 1), R("YuleFrostSap", 4, 2), R("FreezeGland", 2, 1), R("LinenThread", 4, 2) } },
            new Piece { Prefab = "YuleFrostCoat", Key = "frostcoat", Slot = Slot.Chest, Set = "YuleSetFrost",
                Armor = 16f, Weight = 3f, Eitr = 0.1f,
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleWoolTunic", 1), R("YuleFrostSap", 6, 3), R("FreezeGland", 4, 2), R("LinenThread", 8, 4) } },
            new Piece { Prefab = "YuleFrostTrousers", Key = "frosttrousers", Slot = Slot.Legs, Set = "YuleSetFrost",
                Armor = 16f, Weight = 3f, Eitr = 0.1f,
                Station = CraftingStations.Workbench, StationLevel = 4,
                Recipe = new[] { R("YuleWoolTrousers", 1), R("YuleFrostSap", 6, 3), R("FreezeGland", 4, 2), R("LinenThread", 8, 4) } },

            // Aurora: the Frost set upgraded at the galdr table.
            new Piece { Prefab = "YuleAuroraHood", Key = "aurorahood", Slot = Slot.Helmet, Set = "YuleSetAurora",
                Armor = 14f, Weight = 1f, Eitr = 0.15f, Base = "HelmetLeather", Emission = 2f,
                Station = CraftingStations.GaldrTable,
                Recipe = new[] { R("YuleFrostHood", 1), R("YuleAuroraShard", 3, 2), R("Eitr", 6, 3), R("ScaleHide", 2, 1) } },
            new Piece { Prefab = "YuleAuroraCoat", Key = "auroracoat", Slot = Slot.Chest, Set = "YuleSetAurora",
                Armor = 22f, Weight = 3f, Eitr = 0.15f, Emission = 2f,
                Station = CraftingStations.GaldrTable,
                Recipe = new[] { R("YuleFrostCoat", 1), R("YuleAuroraShard", 5, 2), R("Eitr", 10, 5), R("ScaleHide", 4, 2) } },
            new Piece { Prefab = "YuleAuroraTrousers", Key = "auroratrousers", Slot = Slot.Legs, Set = "YuleSetAurora",
                Armor = 22f, Weight = 3f, Eitr = 0.15f, Emission = 2f,
                Station = CraftingStations.GaldrTable,
                Recipe = new[] { R("YuleFrostTrousers", 1), R("YuleAuroraShard", 5, 2), R("Eitr", 10, 5), R("ScaleHide", 4, 2) } }
        };

        // false for the release: no armor piece registers.
        public const bool Enabled = false;

        /// <summary>
        /// perLevel defaults to 0, so a requirement such as R("FrostCore", 1) is charged only when
        /// the piece is crafted, not on each upgrade.
        /// </summary>
        private static RequirementConfig R(string item, int amount, int perLevel = 0)
        {
            // Amount is the crafting cost and AmountPerLevel is the cost of each upgrade level,
            // following Jotunn's RequirementConfig.
            return new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = perLevel };
        }
        /// <summary>
        /// Builds a frost entry with the given modifier. In the table it is always Resistant.
        /// </summary>
        private static HitData.DamageModPair Frost(HitData.DamageModifier m)
        {
            // Field names follow Valheim's HitData.DamageModPair, which Add copies into
            // m_damageModifiers.
            return new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = m };
        }
        /// <summary>
        /// Builds the fire counterpart to Frost.
        /// </summary>
        private static HitData.DamageModPair Fire(HitData.DamageModifier m)
        {
            return new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = m };
        }

        // The vanilla prefab a piece is cloned from: explicit when Base is set, otherwise
        // the iron piece of its slot.
        private static string BaseFor(Piece p)
        {
            // An explicit Base wins, so the hood and hat pieces with Base = "HelmetLeather" clone
            // the leather helmet instead of HelmetIron.
            if (p.Base != null)
                return p.Base;
            // The switch covers Helmet, Chest and Legs. Any other slot, which here can only be
            // Cape, falls to the default and clones CapeWolf.
            switch (p.Slot)
            {
                case Slot.Helmet: return "HelmetIron";
                case Slot.Chest: return "ArmorIronChest";
                case Slot.Legs: return "ArmorIronLegs";
                default: return "CapeWolf";
            }
        }

        /// <summary>
        /// Writes one informational line and returns. It does not call Add or read All or Enabled.
        /// </summary>
        public static void Register()
        {
            Jotunn.Logger.LogInfo("Yuletide: armor sets are not in this build");
        }

        /// <summary>
        /// The steps run in a fixed order: build the config, clone the base, check the clone,
        /// overwrite stats, join the set, apply the look, and register last. Because of this, a
        /// missing base returns before anything reaches ItemManager or ArmorSets.
        /// </summary>
        private static void Add(Piece p)
        {
            // The name and description are token keys, not display text, and they are derived only
            // from Prefab.
            var config = new ItemConfig
            {
                Name = "$item_" + p.Prefab.ToLowerInvariant(),
                Description = "$item_" + p.Prefab.ToLowerInvariant() + "_desc"
            };
            // Whether a recipe exists decides both craftability here and, further down, the zeroed
            // value.
            if (p.Recipe != null)
            {
                // Station and StationLevel come only from the record. For the BlackForge and
                // GaldrTable pieces, which leave StationLevel unset, the minimum level is the
                // default of 1.
                config.CraftingStation = p.Station;
                config.MinStationLevel = p.StationLevel;
                config.Requirements = p.Recipe;
            }
            else
            {
                // No recipe: not craftable at any bench.
                config.Enabled = false;
            }
            // This clones the prefab named by BaseFor(p) under the new name p.Prefab. The same
            // BaseFor call appears again in the warning message below.
            var item = new CustomItem(p.Prefab, BaseFor(p), config);
            // ItemPrefab is null when the base prefab could not be found. The check must come
            // before the m_shared access below, which would otherwise fail.
            if (item.ItemPrefab == null)
            {
                // The log names the new prefab, not the base that was looked up.
                Jotunn.Logger.LogError("Yuletide: base armor for " + p.Prefab + " not found");
                return;
            }
            // m_shared holds the item type's shared data, so every write below applies to all
            // instances of this piece.
            var data = item.ItemDrop.m_itemData.m_shared;
            // Our own stats, base's own look.
            data.m_armor = p.Armor;
            // Every piece gets the record's value here, which is 2 for every entry in All.
            data.m_armorPerLevel = p.ArmorPerLevel;
            data.m_weight = p.Weight;
            data.m_movementModifier = p.Move;
            data.m_eitrRegenModifier = p.Eitr;
            // Wraps the static Mods array in a new List, so runtime edits to the item's modifiers
            // do not change the table.
            data.m_damageModifiers = p.Mods != null
                ? new List<HitData.DamageModPair>(p.Mods)
                : new List<HitData.DamageModPair>();
            // Equipped buffs now flow through ArmorSets only - the named effect the
            // base carried is dropped so pieces don't double-apply it.
            data.m_equipStatusEffect = null;
            // The elf hats keep the hair at the sides.
            if (p.Key.Contains("elfhat"))
                data.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.HiddenHat;
            // Set membership for the set bonus.
            ArmorSets.Join(data, p.Set);
            // Only the two Santa pieces have no recipe, so only they end up with an m_value of 0.
            if (p.Recipe == null)
                data.m_value = 0;
            // Custom look from ArmorModel, otherwise the base's vanilla look.
            if (!ArmorModel.Apply(item, p.Key, p.Slot == Slot.Helmet, p.Emission))
                Jotunn.Logger.LogWarning("Yuletide: " + p.Prefab + " uses the vanilla " + BaseFor(p) + " look");
            // The item is registered only after its stats, set membership and look are in place.
            ItemManager.Instance.AddItem(item);
        }
    }
}
