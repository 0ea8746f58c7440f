/*
 * Builds and registers a boss creature cloned from the Goblin prefab, together with its trophy,
 * two thrown weapons, a hoard chest and a location spawner. RegisterItems adds the trophy and the
 * hoard chest. Register builds the creature and logs any exception instead of passing it to the
 * caller. RegisterGrinch edits the cloned prefab in place (scale, look, stats, gear, AI flags and
 * added behaviour components), hands it to CreatureManager, then clones Spawner_Troll to spawn it.
 * GrinchLair looks up the spawner and hoard prefabs by name and keeps the cave's originals if
 * either is missing.
 */
using System;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;
using Yuletide.Items;

namespace Yuletide.Creatures
{
    internal static class Grinch
    {
        // A rare night boss in the Mountains, built on the Fuling: a heavy sack strike,
        // thrown ornaments and present bombs, and a thief's habits.
        public const string PrefabName = "YuleGrinch";
        public const string Trophy = "YuleTrophyGrinch";
        public const string SpawnerPrefab = "YuleSpawner_Grinch";
        public const string HoardPrefab = "YuleTreasureChest_grinch";
        public const string OrnamentProjectile = "YuleGrinchOrnament_projectile";
        public const string PresentProjectile = "YuleGrinchPresentBomb_projectile";
        private const string BaseCreature = "Goblin";
        private const float Scale = 1.4f;
        private const float Health = 2000f;
        private const float SackDamage = 95f;

        // His fur tint, shared with his trophy.
        internal static readonly Color Fur = new Color(0.42f, 0.55f, 0.22f);

        public static void RegisterItems()
        {
            // Fur is passed here so the trophy matches the body tint RegisterGrinch falls back to.
            YuleItems.AddTrophy(Trophy, "TrophyGoblin", "grinch", 300, Fur);
            AddHoard();
        }

        public static void Register()
        {
            try { RegisterGrinch(); }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {e}");
            }
        }

        private static void RegisterGrinch()
        {
            var config = new CreatureConfig
            {
                Name = "$enemy_yule_grinch",
                DropConfigs = new[]
                {
                    new DropConfig { Item = Trophy, MinAmount = 1, MaxAmount = 1, Chance = 100f, LevelMultiplier = false },
                    new DropConfig { Item = "YulePresent", MinAmount = 2, MaxAmount = 4, Chance = 100f, LevelMultiplier = false },
                    new DropConfig { Item = "Coins", MinAmount = 30, MaxAmount = 80, Chance = 100f, LevelMultiplier = true },
                    new DropConfig { Item = "YuleCandyCane", MinAmount = 3, MaxAmount = 6, Chance = 100f, LevelMultiplier = true }
                },
                // Rare night wanderer around the Mountains.
                SpawnConfigs = new[]
                {
                    new SpawnConfig
                    {
                        Name = "Yuletide_Grinch_Mountain_Night",
                        Biome = Heightmap.Biome.Mountain,
                        SpawnChance = 2f,
                        SpawnInterval = 900f,
                        MaxSpawned = 1,
                        MinGroupSize = 1, MaxGroupSize = 1,
                        SpawnAtDay = false, SpawnAtNight = true,
                        MinLevel = 1, MaxLevel = 1,
                        SpawnDistance = 40f
                    }
                }
            };

            var display = config.Name;
            var grinch = new CustomCreature(PrefabName, BaseCreature, config);
            MobNames.Restore(grinch, display);
            var prefab = grinch.Prefab;
            // A null prefab means the Goblin base was not found. Returning here skips AddCreature
            // and AddSpawner, so neither the creature nor its spawner is registered.
            if (prefab == null) { Jotunn.Logger.LogError("Yuletide: YuleGrinch: base creature Goblin not found"); return; }

            // This multiplies the Goblin's own scale, so a base scale of 1 becomes 1.4 on every
            // axis. GrinchHeist and GrinchMoves read localScale.y to place the gloat effect and
            // the mouth, so they follow this size.
            prefab.transform.localScale *= Scale;
            MobParts.CleanLevelEffects(prefab);
            // His model, a mesh skinned onto his own rig, with his skin; a fur tint otherwise.
            if (!Util.EmbeddedAssets.Exists("grinch_rig.ymsh.gz") ||
                !MobSkin.Apply(prefab, "grinch_rig.ymsh.gz", "grinch_albedo.jpg"))
                Util.Tint.Apply(prefab, Fur, true);

            var humanoid = prefab.GetComponent<Humanoid>();
            // These are prefab fields, so every spawned copy starts with 2000 health, the
            // MountainMonsters faction and the boss flag.
            humanoid.m_health = Health;
            humanoid.m_faction = Character.Faction.MountainMonsters;
            humanoid.m_name = "$enemy_yule_grinch";
            humanoid.m_boss = true;

            // The sack: a massive strike, the sack itself as the weapon.
            var sack = MobParts.WeaponAttack(PrefabName, "GoblinClub", new HitData.DamageTypes { m_blunt = SackDamage });
            MobParts.UseModelLook(sack, "grinchsack");
            sack.GetComponent<ItemDrop>().m_itemData.m_shared.m_attackForce = 90f;

            // His throws: an ornament and a present bomb, built on the Fuling archer's throw.
            var ornament = OrnamentThrow("YuleGrinch_ornamentthrow", OrnamentProjectile, "ornament", 0.26f,
                new HitData.DamageTypes { m_frost = 35f, m_blunt = 30f }, aoe: 2.5f, interval: 5f);
            // Both throws search the same GoblinArcher prefab, so if no ranged item is found
            // there, both calls return null.
            var presentBomb = OrnamentThrow("YuleGrinch_presentbomb", PresentProjectile, "present", 0.45f,
                new HitData.DamageTypes { m_fire = 45f, m_blunt = 45f }, aoe: 3.5f, interval: 9f);

            // Nulls are filtered out, so when no throw was found the list holds only the sack.
            humanoid.m_defaultItems = new[] { sack, ornament, presentBomb }.Where(i => i != null).ToArray();
            // The base creature's random weapon, armour, shield and set pools are emptied, leaving
            // the list above as the only gear the prefab defines.
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            // A little slower than the base creature.
            humanoid.m_walkSpeed *= 0.9f;
            // m_runSpeed keeps its base value. GrinchFury later multiplies speed, run and walk by
            // 1.35 on a live copy, so walk ends at 0.9 × 1.35 ≈ 1.22 of the Goblin's and run at
            // 1.35.
            humanoid.m_speed *= 0.9f;

            var ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_avoidWater = true;
                ai.m_circulateWhileCharging = true;
            }

            // Components added to the prefab, along with the field values set here, are copied
            // into each instance Unity spawns from it.
            var thief = prefab.AddComponent<ElfThief>();
            thief.StealChance = 0.2f;
            thief.StealFestive = true;
            thief.StoleMessage = "$msg_yule_grinch_stole";
            thief.FleeSeconds = 3f;
            prefab.AddComponent<GrinchHeist>();   // takes Rested off a struck player
            prefab.AddComponent<GrinchFury>();    // below about a third of his health: faster
            prefab.AddComponent<GrinchMoves>();   // poison breath, plus a tantrum and scouts at two-thirds
            MobDressing.Grinch(prefab);

            // This runs only after all the edits above. The spawner built next references this
            // same prefab object.
            CreatureManager.Instance.AddCreature(grinch);
            AddSpawner(prefab);
        }

        /// <summary>Model the Grinch's throw: flip the matching vanilla archer throw to a coloured Yule prop and register it as his weapon.</summary>
        private static GameObject OrnamentThrow(string itemName, string projName, string resKey,
            float size, HitData.DamageTypes damage, float aoe, float interval)
        {
            // Collects what the GoblinArcher can carry: default items, then random weapons, then
            // the items of its random sets, with nulls and duplicates removed. It keeps the first
            // item MobParts.IsRanged accepts, so a ranged default item wins over one from a set.
            var archerHumanoid = PrefabManager.Cache.GetPrefab<GameObject>("GoblinArcher")?.GetComponent<Humanoid>();
            var archer = archerHumanoid == null ? null : (archerHumanoid.m_defaultItems ?? new GameObject[0])
                .Concat(archerHumanoid.m_randomWeapon ?? new GameObject[0])
                .Concat((archerHumanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? Array.Empty<GameObject>()))
                .Where(i => i != null).Distinct().ToList()
                .FirstOrDefault(MobParts.IsRanged);
            // Returning null drops this throw from m_defaultItems in RegisterGrinch.
            if (archer == null) { Jotunn.Logger.LogWarning("Yuletide: YuleGrinch: no Fuling throw found, sack only"); return null; }

            var throwProj = archer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;
            // An archer item with no attack projectile also yields null, but without a log entry.
            if (throwProj == null) return null;

            // If ModelProjectile returns null, proj stays null and the settings below are skipped.
            // Because the m_attackProjectile assignment is guarded, the weapon then keeps the
            // archer's projectile.
            var themed = MobParts.ModelProjectile(projName, throwProj.name, resKey, size);
            var proj = themed != null ? themed.GetComponent<Projectile>() : null;
            // The themed projectile hits over a radius of 2.5 for ornaments or 3.5 for presents.
            // It spawns and hides nothing on impact, does not stay on what it hits, and expires
            // after 6 seconds.
            if (proj != null) { proj.m_aoe = aoe; proj.m_spawnOnHit = null; proj.m_hideOnHit = null;
                proj.m_stayAfterHitStatic = false; proj.m_stayAfterHitDynamic = false; proj.m_ttl = 6f; }

            // Cloning the archer item keeps its attack setup; only the fields set below differ.
            var weapon = new CustomItem(itemName, archer.name); // clone for its projectile/attack config
            var wshared = weapon.ItemDrop.m_itemData.m_shared;
            wshared.m_damages = damage;
            // default zeroes the per-level damage, so the item adds no extra damage on a level-2
            // spawn.
            wshared.m_damagesPerLevel = default;
            if (themed != null) wshared.m_attack.m_attackProjectile = themed;
            // Throws leave at a speed between 18 and 22 with an accuracy value of 6. The AI uses
            // them only between 5 and 18 m, spaced by the interval: 5 s for ornaments and 9 s for
            // presents.
            wshared.m_attack.m_projectileVel = 22f;
            wshared.m_attack.m_projectileVelMin = 18f;
            wshared.m_attack.m_projectileAccuracy = 6f;
            wshared.m_aiAttackRange = 18f;
            wshared.m_aiAttackRangeMin = 5f;
            wshared.m_aiAttackInterval = interval;
            // Show the Grinch's own sack in his hand.
            MobParts.UseModelLook(weapon.ItemPrefab, "grinchsack");
            ItemManager.Instance.AddItem(weapon);
            // The prefab itself, not the CustomItem wrapper, goes into the Grinch's default item
            // list.
            return weapon.ItemPrefab;
        }

        private static void AddSpawner(GameObject grinch)
        {
            // Without Spawner_Troll no spawner prefab is registered, and GrinchLair then warns and
            // keeps the cave's own spawner.
            if (PrefabManager.Cache.GetPrefab<GameObject>("Spawner_Troll") == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: Spawner_Troll not found"); return;
            }
            var spawner = PrefabManager.Instance.CreateClonedPrefab(SpawnerPrefab, "Spawner_Troll");
            var cs = spawner.GetComponent<CreatureSpawner>();
            if (cs != null)
            {
                cs.m_creaturePrefab = grinch;
                // Spawns are level 1, with a 10% level-up chance capped at level 2 by m_maxLevel.
                cs.m_minLevel = 1; cs.m_maxLevel = 2;
                cs.m_levelupChance = 10f;
                cs.m_respawnTimeMinuts = 0f;
                cs.m_spawnAtDay = true;            // location-only: a lair to find, not a passer-by
                cs.m_spawnAtNight = true;
                cs.m_requiredGlobalKey = "";
                cs.m_blockingGlobalKey = "";
            }
            PrefabManager.Instance.AddPrefab(spawner);
        }

        private static void AddHoard()
        {
            // Without the Black Forest chest no hoard prefab exists, so GrinchLair keeps the
            // cave's chests and places no gifts beside them.
            if (PrefabManager.Cache.GetPrefab<GameObject>("TreasureChest_blackforest") == null) return;
            var chest = PrefabManager.Instance.CreateClonedPrefab(HoardPrefab, "TreasureChest_blackforest");
            var container = chest.GetComponent<Container>();
            if (container != null)
            {
                // Each fill drops 3 to 5 stacks. If all eight prefabs resolve, the weights sum to
                // 9.9, so a single weighted pick lands on YulePresent or Coins about 2/9.9 ≈ 20%
                // of the time each, and on SilverOre about 6%.
                var t = new DropTable { m_dropMin = 3, m_dropMax = 5, m_oneOfEach = true, m_dropChance = 1f };
                Add("YulePresent", 1, 2, 2f);
                Add("Coins", 25, 60, 2f);
                Add("YuleCandyCane", 3, 6, 1.5f);
                Add("YuleSugar", 2, 4, 1f);
                Add("YuleElfBell", 1, 2, 1f);
                Add("Ruby", 1, 2, 0.8f);
                Add("Amber", 1, 3, 1f);
                Add("SilverOre", 2, 5, 0.6f);
                container.m_defaultItems = t;
                container.m_name = "$piece_yule_grinchhoard";
                // Entries whose prefab is not found are skipped, so the table can hold fewer than
                // eight items.
                void Add(string item, int min, int max, float weight)
                {
                    var prefab = PrefabManager.Cache.GetPrefab<GameObject>(item);
                    if (prefab != null)
                        t.m_drops.Add(new DropTable.DropData { m_item = prefab, m_stackMin = min, m_stackMax = max, m_weight = weight });
                }
            }
            // The chest is added even when the clone has no Container; it is then an unedited copy
            // of the chest.
            PrefabManager.Instance.AddPrefab(chest);
        }
    }
}
