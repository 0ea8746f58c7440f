/*
 * Turns each entry of a fixed weapon list into a new item by copying a vanilla weapon, overriding
 * its stats, applying its own model and recipe, and registering it with the item manager. Register
 * runs the translations first, then adds the entries one at a time in list order, then the
 * snowball ammo. Each weapon, and the ammo, is guarded by its own try/catch. A failure is logged
 * and the rest still load. The two upgraded weapons whose recipes consume another Yule weapon
 * (AuroraSplitter uses YuleSplitter, EmberHam uses HamClub) sit after that weapon in the list.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Items.Weapons
{
    /// <summary>
    /// The Yule weapons: each a tuned duplicate of a vanilla weapon with its own
    /// stats, model and recipe. Recoloured models are applied at load (WeaponModel).
    /// </summary>
    internal static class YuleWeapons
    {
        /// <summary>
        /// These strings are the new prefab names. They also serve as recipe item names, and Add
        /// lowercases them into translation tokens, so "YuleSplitter" becomes "$item_yulesplitter"
        /// and "$item_yulesplitter_desc". Renaming a constant changes both its recipe references
        /// and its translation keys.
        /// </summary>
        public const string YuleSplitter = "YuleSplitter";
        public const string KrampusCleaver = "YuleKrampusCleaver";
        public const string AuroraSplitter = "YuleAuroraSplitter";
        public const string MittenFists = "YuleMittenFists";
        public const string JingleKnuckles = "YuleJingleKnuckles";
        public const string HamClub = "YuleHolidayHamClub";
        public const string EmberHam = "YuleEmberHam";
        public const string CandyCaneMace = "YuleCandyCaneMace";
        public const string Nutcracker = "YuleNutcrackerHammer";
        public const string FrostStaff = "YuleFrostCandiedStaff";
        public const string GingerGreatsword = "YuleEmberGingerbreadGreatsword";
        public const string SnowballSling = "YuleSnowballSling";
        /// <summary>
        /// Unlike the other constants this is not a prefab name. It is the ammo-type token written
        /// into the sling's m_ammoType by its Stats action below.
        /// </summary>
        public const string SnowballAmmoType = "$ammo_yulesnowball";
        public const string Shears = "YuleShears";

        /// <summary>
        /// One roster entry. Add reads every field: Prefab and Base for the clone, Station,
        /// StationLevel and Recipe for the crafting config, Stats for the numbers, and Key and
        /// Model for the look.
        /// </summary>
        internal class Def
        {
            public string Prefab;           // $item_<prefab> replaces the name/description
            public string Base;             // the vanilla weapon it is a duplicate of
            public string Key;              // the model's asset key
            public string Station;
            /// <summary>
            /// Entries that leave this out, such as MittenFists or HamClub, craft at station level
            /// 1.
            /// </summary>
            public int StationLevel = 1;
            /// <summary>
            /// Each requirement gives a base amount and an amount per upgrade level, built through
            /// R below.
            /// </summary>
            public RequirementConfig[] Recipe;
            /// <summary>
            /// Stats runs once on the new item's shared data, after the copy is made. Assigning a
            /// new DamageTypes wipes every damage type the base weapon had except the ones named.
            /// Setting a single field keeps the rest, as KrampusCleaver does by setting only
            /// m_slash on AxeBlackMetal's damages.
            /// </summary>
            public Action<ItemDrop.ItemData.SharedData> Stats;
            public WeaponModel.Options Model;
        }

        /// <summary>The full roster.</summary>
        internal static readonly List<Def> All = new()
        {
            new Def
            {
                // Worked example of R: R("Iron", 20, 10) asks 20 iron to craft the Splitter and 10
                // iron for each upgrade level. R("YuleCandyCane", 10, 5) works the same way with
                // 10 and 5.
                Prefab = YuleSplitter, Base = "Battleaxe", Key = "yulesplitter",
                Station = CraftingStations.Forge, StationLevel = 2,
                Recipe = new[] { R("Iron", 20, 10), R("ElderBark", 8, 4), R("YuleCandyCane", 10, 5) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_slash = 70f, m_chop = 120f }; },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0.25f, 0f, 0.76f),
                    TrailTip = new Vector3(0.32f, 0f, 1.41f),
                },
            },
            new Def
            {
                Prefab = KrampusCleaver, Base = "AxeBlackMetal", Key = "krampuscleaver",
                Station = CraftingStations.BlackForge, StationLevel = 1,
                Recipe = new[] { R("FlametalNew", 12, 6), R("YuleKrampusChain", 5, 2), R("YuleCoalKrampus", 3, 1) },
                Stats = s => { s.m_damages.m_slash = 125f; },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0.245f, 0f, 0.43f), TrailTip = new Vector3(0.255f, 0f, 0.775f),
                    LightRange = 2.5f, LightColor = new Color(1f, 0.45f, 0.12f),
                    LightPosition = new Vector3(0.11f, 0f, 0.58f),
                    EmissionStrength = 2.5f,
                },
            },
            new Def
            {
                Prefab = AuroraSplitter, Base = "BattleaxeCrystal", Key = "aurorasplitter",
                Station = CraftingStations.BlackForge, StationLevel = 2,
                Recipe = new[] { R(YuleSplitter, 1, 0), R("YuleAuroraShard", 12, 6), R("FlametalNew", 10, 5) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_slash = 200f, m_frost = 40f, m_chop = 150f }; },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0.24f, 0f, 0.89f),
                    TrailTip = new Vector3(0.24f, 0f, 1.41f),
                    LightRange = 3f, LightColor = new Color(0.45f, 1f, 0.85f),
                    LightPosition = new Vector3(0f, 0f, 1.2f),
                    EmissionStrength = 2f,
                },
            },
            new Def
            {
                Prefab = MittenFists, Base = "FistFenrirClaw", Key = "mittenfists",
                Station = CraftingStations.Forge,
                Recipe = new[] { R("Iron", 6, 3), R("YuleWool", 4, 2), R("YuleGingerbread", 5, 2) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_blunt = 30f, m_frost = 10f }; },
                Model = new WeaponModel.Options
                {
                    MeshSuffix = "_ground",
                    Skinned = true,             // the fist's one mesh animates with each swing; it must move with it
                    EmissionStrength = 1f,
                },
            },
            new Def
            {
                Prefab = JingleKnuckles, Base = "FistFenrirClaw", Key = "jingleknuckles",
                Station = CraftingStations.Forge, StationLevel = 3,
                Recipe = new[] { R("Silver", 8, 4), R("YuleElfBell", 6, 3), R("WolfPelt", 4, 2) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_blunt = 45f }; },
                Model = new WeaponModel.Options
                {
                    MeshSuffix = "_ground", Skinned = true,
                },
            },
            new Def
            {
                Prefab = HamClub, Base = "Club", Key = "hamclub",
                Station = CraftingStations.Forge,
                Recipe = new[] { R("RawMeat", 8, 4), R("RoundLog", 4, 2), R("Bronze", 4, 2) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_blunt = 35f }; },
                Model = new WeaponModel.Options         // Club ships no _trail anchors
                    {
                        TrailBase = new Vector3(0f, 0f, 0.42f),
                        TrailTip = new Vector3(0f, 0f, 1f),
                    },
            },
            new Def
            {
                Prefab = CandyCaneMace, Base = "MaceBronze", Key = "candycanemace",
                Station = CraftingStations.Forge,
                Recipe = new[] { R("Bronze", 8, 4), R("YuleCandyCane", 5, 2), R("FineWood", 4, 2) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_blunt = 32f }; },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0f, 0f, 0.5f), TrailTip = new Vector3(0f, 0f, 0.73f),
                },
            },
            new Def
            {
                Prefab = Nutcracker, Base = "SledgeIron", Key = "nutcracker",
                Station = CraftingStations.Forge, StationLevel = 3,
                Recipe = new[] { R("Silver", 20, 10), R("YuleReindeerHide", 6, 3), R("FineWood", 10, 5) },
                Stats = s =>
                {
                    // The whole damage set is replaced, so the SledgeIron's other damage types
                    // drop to zero and only 75 blunt remains.
                    s.m_damages = new HitData.DamageTypes { m_blunt = 75f };
                    // This multiplies the base weapon's own attack force rather than setting a
                    // fixed value. It relies on Stats running only once per item.
                    s.m_attackForce *= 2f;                                      // a swing that throws things
                },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0f, 0f, 0.72f), TrailTip = new Vector3(0f, 0f, 1.04f),
                },
            },
            new Def
            {
                Prefab = SnowballSling, Base = "BowHuntsman", Key = "snowballsling",
                Station = CraftingStations.Forge, StationLevel = 4,
                Recipe = new[] { R("LinenThread", 6, 3), R("YuleWool", 8, 4), R("Needle", 10, 5) },
                Stats = s =>
                {
                    // Replacing the damage set removes the Huntsman bow's own damage types,
                    // leaving 45 frost.
                    s.m_damages = new HitData.DamageTypes { m_frost = 45f };
                    s.m_ammoType = SnowballAmmoType;        // its own ammo, not Huntsman Arrow
                },
                Model = new WeaponModel.Options
                {
                    Parent = "attach/SilentHunt",
                    LocalRotation = Quaternion.LookRotation(Vector3.up, Vector3.right),
                    LocalScale = Vector3.one / 1.2f,
                },
            },
            new Def
            {
                Prefab = FrostStaff, Base = "StaffIceShards", Key = "froststaff",
                Station = CraftingStations.GaldrTable,
                Recipe = new[] { R("YggdrasilWood", 12, 6), R("YuleFrostSap", 8, 4), R("Eitr", 16, 8) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_frost = 90f }; },
                Model = new WeaponModel.Options
                    {
                        LightRange = 1.2f, LightIntensity = 0.28f, LightColor = new Color(0.68f, 0.88f, 1f),
                        LightPosition = new Vector3(-0.066f, 0f, 1.02f),
                        EmissionStrength = 2f,
                    },
            },
            new Def
            {
                Prefab = EmberHam, Base = "Club", Key = "emberham",
                Station = CraftingStations.Forge, StationLevel = 7,
                Recipe = new[] { R("FlametalNew", 10, 5), R("AskHide", 4, 2), R(HamClub, 1, 0) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_blunt = 150f, m_fire = 30f }; },
                Model = new WeaponModel.Options         // Club ships no _trail anchors
                {
                    TrailBase = new Vector3(0f, 0f, 0.42f), TrailTip = new Vector3(0f, 0f, 1f),
                    LightRange = 2f, LightColor = new Color(1f, 0.45f, 0.12f),
                    LightPosition = new Vector3(0f, 0f, 0.75f),
                    EmissionStrength = 2.5f,
                },
            },
            new Def
            {
                Prefab = GingerGreatsword, Base = "THSwordKrom", Key = "gingergreatsword",
                Station = CraftingStations.BlackForge, StationLevel = 3,
                Recipe = new[] { R("FlametalNew", 20, 10), R("YuleEmberGingerbread", 10, 5), R("Blackwood", 8, 4) },
                Stats = s => { s.m_damages = new HitData.DamageTypes { m_slash = 160f, m_fire = 40f }; },
                Model = new WeaponModel.Options
                    {
                        TrailBase = new Vector3(0f, 0f, 0.2f), TrailTip = new Vector3(0f, 0f, 1.6f),
                        LightRange = 2.5f, LightColor = new Color(1f, 0.5f, 0.15f),
                        LightPosition = new Vector3(0f, 0f, 0.8f),
                        EmissionStrength = 2.5f,
                    },
            },
            new Def
            {
                Prefab = Shears, Base = "KnifeCopper", Key = "shears",
                Station = CraftingStations.Forge,
                Recipe = new[] { R("Iron", 2, 1), R("Wood", 2, 1) },
                Stats = s =>
                {
                    s.m_damages = new HitData.DamageTypes { m_slash = 4f };
                    // A max quality of 1 means the item has no quality levels above the one it is
                    // crafted at.
                    s.m_maxQuality = 1;                                       // no upgrades
                },
                Model = new WeaponModel.Options
                {
                    TrailBase = new Vector3(0f, 0f, 0.1f),
                    TrailTip = new Vector3(0f, 0f, 0.29f),
                },
            },
        };

        /// <summary>
        /// Shorthand for a recipe requirement: item name, amount at craft time, and extra amount
        /// per upgrade level.
        /// </summary>
        private static RequirementConfig R(string item, int amount, int perLevel)
            => new() { Item = item, Amount = amount, AmountPerLevel = perLevel };

        /// <summary>Translations, weapons and the snowball ammo.</summary>
        public static void Register()
        {
            // Translations are registered before any item, so the $item_ tokens set in Add have
            // text to resolve to.
            WeaponTranslations.Register();
            foreach (Def def in All)
            {
                // Each entry gets its own try/catch. An exception in one weapon's setup is logged
                // with the prefab name, and the loop moves on to the next entry.
                try
                {
                    Add(def);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Yuletide: weapon {def.Prefab} registration failed: {ex}");
                }
            }
            // The ammo is guarded separately, so an ammo failure leaves the weapons already added
            // in place.
            try
            {
                YuleAmmo.Register();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Yuletide: snowball ammo registration failed: {ex}");
            }
        }

        private static void Add(Def def)
        {
            // The token is the lowercased prefab name. Example: "YuleKrampusCleaver" gives
            // "$item_yulekrampuscleaver" for the name and "$item_yulekrampuscleaver_desc" for the
            // description.
            string token = def.Prefab.ToLowerInvariant();
            ItemConfig cfg = new()
            {
                Name = $"$item_{token}",
                Description = $"$item_{token}_desc",
                CraftingStation = def.Station,
                MinStationLevel = def.StationLevel,
                Requirements = def.Recipe,
            };

            // The new item is built by copying the vanilla prefab named by Base. A Base that does
            // not exist leaves ItemPrefab null.
            CustomItem ci = new(def.Prefab, def.Base, cfg);
            if (ci.ItemPrefab == null)
            {
                Logger.LogError($"Yuletide: base weapon '{def.Base}' for {def.Prefab} not found");
                // Returning here skips AddItem, so the weapon simply does not exist. The error is
                // logged, nothing is thrown, and Register carries on with the next entry.
                return;
            }

            // Stats edits the shared data of this new item, which is where damages, attack force,
            // ammo type and max quality live.
            ItemDrop.ItemData.SharedData s = ci.ItemDrop.m_itemData.m_shared;
            // A Def with no Stats action keeps the base weapon's numbers unchanged.
            def.Stats?.Invoke(s);

            // A false return here is not fatal. The item is still registered below, only with the
            // base weapon's appearance.
            if (!WeaponModel.Apply(ci, def.Key, def.Model))
            {
                Logger.LogWarning($"Yuletide: {def.Prefab} uses the vanilla {def.Base} look");
            }

            // The item is registered last, after its stats and model have been set.
            ItemManager.Instance.AddItem(ci);
        }
    }
}
