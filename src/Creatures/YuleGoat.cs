using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Creatures
{
    // The Yule goat: a wolf-based creature with its own size, health, drops, bite and charge,
    // dressed as a goat and animated with the deer's clips. It never hunts players.
    internal static class YuleGoat
    {
        public const string PrefabName = "YuleGoat";
        public const string DisplayName = "$enemy_yule_goat";
        private const string BaseCreature = "Wolf";

        private const float Scale = 0.9f;
        private const float Health = 100f;
        private const float BiteDamage = 35f;    // pierce
        private const float ChargeDamage = 45f;  // blunt, on its own charge item
        public const string ChargeItem = "YuleGoat_charge";
        private const float CookieHeight = 1.4f;

        // Registers the goat with Jotunn; a failure is logged instead of thrown.
        public static void Register()
        {
            try { RegisterGoat(); }
            catch (System.Exception e) { Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {e}"); }
        }

        private static void RegisterGoat()
        {
            CreatureConfig goatCfg = new CreatureConfig
            {
                Name = DisplayName,
                DropConfigs = new DropConfig[]
                {
                    new DropConfig { Item = "YuleWool",     MinAmount = 2, MaxAmount = 2, Chance = Health, LevelMultiplier = true },
                    new DropConfig { Item = "YuleGoatMeat", MinAmount = 2, MaxAmount = 2, Chance = Health, LevelMultiplier = true },
                    new DropConfig { Item = "YuleGoatMilk", MinAmount = 1, MaxAmount = 1, Chance = 50f,   LevelMultiplier = false },
                },
                SpawnConfigs = new SpawnConfig[]
                {
                    new SpawnConfig
                    {
                        // Daytime mountain spawns on slopes of 15° or more, at levels 1 to 2. Each
                        // 300 s check has a 12% chance.
                        Name = "Yuletide_YuleGoat_Mountain_Cliffs", Biome = Heightmap.Biome.Mountain,
                        SpawnChance = 12f, SpawnInterval = 300f, MaxSpawned = 3, MinGroupSize = 1, MaxGroupSize = 3, GroupRadius = 8f,
                        SpawnAtDay = true, SpawnAtNight = false,
                        MinTilt = 15f,
                        MinLevel = 1, MaxLevel = 2,
                    },
                }
            };

            string goatName = goatCfg.Name;
            CustomCreature goat = new CustomCreature(PrefabName, BaseCreature, goatCfg);
            MobNames.Restore(goat, goatName);
            GameObject prefab = goat.Prefab;
            if (prefab == null) { Jotunn.Logger.LogError($"Yuletide: {PrefabName}: base creature '{BaseCreature}' not found, Goat not added"); return; }

            // Scales the wolf's own scale: 0.9 of it.
            prefab.transform.localScale *= Scale;
            MobParts.CleanLevelEffects(prefab);

            if (!MobSkin.Apply(prefab, "yule_goat_rig.ymsh.gz", "yule_goat_albedo.jpg", "Deer")) Tint.Apply(prefab, new Color(0.9f, 0.65f, 0.2f), true);

            // No breeding or taming; its own health and faction.
            Object.DestroyImmediate(prefab.GetComponent<Procreation>());
            Object.DestroyImmediate(prefab.GetComponent<Tameable>());
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            // A base without Humanoid throws here, and Register logs it.
            humanoid.m_health = Health;
            humanoid.m_faction = Character.Faction.AnimalsVeg;

            // Its bite (pierce) and charge (blunt) are items on its attacks.
            GameObject defaultWeapon = (humanoid.m_defaultItems ?? new GameObject[0]).FirstOrDefault(i => i != null);
            List<GameObject> goatItems = MobParts.MeleeOnlyAttacks(PrefabName, humanoid.m_defaultItems,
                new HitData.DamageTypes { m_pierce = BiteDamage }).ToList();
            if (defaultWeapon != null)
            {
                CustomItem chargeItem = new CustomItem(ChargeItem, defaultWeapon.name);
                ItemDrop.ItemData.SharedData s = chargeItem.ItemDrop.m_itemData.m_shared;
                s.m_damages = new HitData.DamageTypes { m_blunt = ChargeDamage };
                // Without per-level damage, the charge hits for 45 at every level.
                s.m_damagesPerLevel = new HitData.DamageTypes();
                s.m_aiWhenWalking = false; // a charge-only item: the AI never picks it on its own
                s.m_aiWhenSwiming = false;
                s.m_aiWhenFlying = false;
                ItemManager.Instance.AddItem(chargeItem);
                goatItems.Add(chargeItem.ItemPrefab);
            }
            humanoid.m_defaultItems = goatItems.ToArray();
            // Cleared so the goat only ever uses its default items.
            humanoid.m_randomWeapon = new GameObject[0];
            Character deerChar = PrefabManager.Cache.GetPrefab<GameObject>("Deer")?.GetComponent<Character>();
            if (deerChar != null)
            {
                // If the deer is missing, the wolf's hit effects stay.
                humanoid.m_hitEffects = deerChar.m_hitEffects;
            }
            // The deer's death effects where available, without the ragdoll.
            humanoid.m_deathEffects = Reindeer.WithoutRagdoll(deerChar != null ? deerChar.m_deathEffects : humanoid.m_deathEffects);

            // Never hunts players and never eats.
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_enableHuntPlayer = false;
                ai.m_attackPlayerObjects = false; // leaves player buildings alone
                ai.m_idleSound = new EffectList(); // no stock wolf growls
                ai.m_alertedEffects = new EffectList(); // no alert sound
                ai.m_consumeItems = new List<ItemDrop>(); // never eats
            }

            // The goat's own behaviours.
            prefab.AddComponent<GoatTemper>();
            prefab.AddComponent<GoatCharge>();

            // Its own look, and the deer's clips.
            MobDressing.Goat(prefab);
            foreach (string a in new[] { "C_Idle01", "C_Idle02", "C_Idle03", "C_Idle04", "C_Walk", "C_Walk Left", "C_Walk Right",
                "C_Run", "C_Run_Left", "C_Run_Right", "Jump", "C_Swim_Idle", "C_Swim", "C_Stun", "C_Eat" })
                MobAnims.Override(prefab, a, "YuleDeer_" + a.Replace(' ', '_'));
            MobAnims.Override(prefab, "C_Hawl", "YuleDeer_C_Idle01");
            MobAnims.Override(prefab, "DIdle Scratch", "YuleDeer_C_Idle03");

            // Added last, once the prefab is fully built.
            bool added = CreatureManager.Instance.AddCreature(goat);
            Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} AddCreature returned {added}");
        }
    }
}
