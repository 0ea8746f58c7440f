using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Creatures;

/// <summary>
///     Rogue Elf Shaman — a frost caster on the Goblin base. Up close he fires a spread of seven frost shards, at range
///     he lobs a snowball, and a frost club is his last resort. He heals wounded rogue elves nearby. Loot is two elf
///     bells, three candy canes, now and then a present and a 1-in-10 rogue elf trophy. See <see cref="RogueElfScout" />
///     for the family's skin pipeline.
/// </summary>
internal static class RogueElfShaman
{
    public const string PrefabName = "YuleRogueElfShaman";
    private const string BaseCreature = "Goblin";
    private const float Health = 200f;
    private const float ConeDamage = 12f;
    private const float SnowballDamage = 55f;
    private const float PokeDamage = 35f;

    /// <summary>
    /// Order is priority: the first name found in the prefab cache is the one cloned.
    /// </summary>
    private static readonly string[] FrostProjectiles = { "staff_iceshard_projectile", "DvergerStaffIce_projectile", "bow_projectile_frost" };

    private static GameObject[] ShamanAttacks(Humanoid humanoid)
    {
        var inherited = (humanoid.m_defaultItems ?? new GameObject[0])
            .Concat(humanoid.m_randomWeapon ?? new GameObject[0])
            .Concat((humanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
            .Where(i => i != null)
            .Distinct()
            .ToList();
        Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} base items: {string.Join(", ", inherited.Select(i => i.name))}");

        var attacks = new List<GameObject>();

        // Frost shard: the first frost projectile the game has on hand, cloned; if none is present, no frost shard.
        var frostProjectile = FrostProjectiles.FirstOrDefault(p => PrefabManager.Cache.GetPrefab<GameObject>(p) != null);
        // The clone is null when none of the three projectiles exists. The frost cone then keeps
        // its bow projectile.
        var frostclone = frostProjectile == null ? null : MobParts.CloneProjectile("YuleShamanFrostShard_projectile", frostProjectile, p =>
        {
            // Short-lived and flat: a close-range wisp.
            p.m_ttl = 0.55f;
            p.m_gravity = 0f;
        });
        // The frost arrow's projectile wearing a snowball model as the thrown blob.
        var snowball = MobParts.ModelProjectile("YuleShamanSnowball_projectile", "bow_projectile_frost", "snowball", 0.42f);
        // This is a null check on the component. If the model projectile or its Projectile is
        // missing, the snowball keeps the frost arrow's flight.
        if (snowball != null && snowball.GetComponent<Projectile>() is { } snowballProjectile)
        {
            // Lob it so the shot reads as thrown.
            snowballProjectile.m_gravity = 7f;
            snowballProjectile.m_ttl = 6f;
        }

        var goblinArcher = PrefabManager.Cache.GetPrefab<GameObject>("GoblinArcher")?.GetComponent<Humanoid>();
        // The bow is the first ranged item the GoblinArcher carries. Without a GoblinArcher or a
        // ranged item, both the cone and the snowball are skipped, leaving only the club.
        var bow = goblinArcher == null ? null : (goblinArcher.m_defaultItems ?? new GameObject[0])
            .Concat(goblinArcher.m_randomWeapon ?? new GameObject[0])
            .Concat((goblinArcher.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
            .Where(i => i != null)
            .FirstOrDefault(MobParts.IsRanged);
        if (bow != null)
        {
            // Frost cone: seven shards in a 22° spread, used at close range.
            var frostCone = new CustomItem($"{PrefabName}_frostcone", bow.name);
            var shared = frostCone.ItemDrop.m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_frost = ConeDamage };
            // Empty per-level damages stop a level 2 Shaman from hitting harder with this attack.
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            // Only when the frost shard's there to clone; else inherit the bow's projectile rather than a null one.
            if (frostclone != null) shared.m_attack.m_attackProjectile = frostclone;
            shared.m_attack.m_projectiles = 7;
            // Setting the minimum equal to the maximum fixes the spread at 22° instead of a range.
            shared.m_attack.m_projectileAccuracy = 22f;
            shared.m_attack.m_projectileAccuracyMin = 22f;
            shared.m_attack.m_projectileVel = 16;
            shared.m_attack.m_projectileVelMin = 13f;
            // The cone covers 0–7 m and the snowball 7–22 m. The bands meet at 7 m, so the AI
            // picks by distance without overlap.
            shared.m_aiAttackRange = 7f;
            shared.m_aiAttackRangeMin = 0f;
            shared.m_aiAttackInterval = 4;
            MobParts.UseModelLook(frostCone.ItemPrefab, "froststaff");
            ItemManager.Instance.AddItem(frostCone);
            attacks.Add(frostCone.ItemPrefab);

            // Snowball: a single lobbed shot for targets beyond the frost cone's reach.
            var ball = new CustomItem($"{PrefabName}_snowball", bow.name);
            shared = ball.ItemDrop.m_itemData.m_shared;
            // This totals 55, split 70% frost (38.5) and 30% blunt (16.5).
            shared.m_damages = new HitData.DamageTypes { m_frost = 38.5f, m_blunt = 16.5f };
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            if (snowball != null) shared.m_attack.m_attackProjectile = snowball;
            shared.m_attack.m_projectiles = 1;
            shared.m_attack.m_projectileAccuracy = 3f;
            shared.m_attack.m_projectileVel = 19f;
            shared.m_attack.m_projectileVelMin = 19;
            shared.m_aiAttackRange = 22f;
            shared.m_aiAttackRangeMin = 7f;
            shared.m_aiAttackInterval = 3;
            MobParts.UseModelLook(ball.ItemPrefab, "froststaff");
            ItemManager.Instance.AddItem(ball);
            attacks.Add(ball.ItemPrefab);
        }

        // A frost-laden club hit as the last resort.
        var poke = MobParts.WeaponAttack(PrefabName, "GoblinClub", new HitData.DamageTypes { m_frost = PokeDamage, m_blunt = 15f });
        MobParts.UseModelLook(poke, "froststaff");
        attacks.Add(poke);

        if (attacks.Count == 0)
        {
            // Keep whatever he wields rather than leave him unarmed.
            Jotunn.Logger.LogWarning($"Yuletide: {PrefabName}: no Fuling Shaman attacks found, keeping its vanilla ones");
            return humanoid.m_defaultItems;
        }

        return attacks.ToArray();
    }

    public static void Register()
    {
        // Failures are caught and logged, so a broken Shaman setup does not throw to the caller.
        try
        {
            RegisterShaman();
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {e}");
        }
    }

    private static void RegisterShaman()
    {
        var creature = new CreatureConfig
        {
            Name = "$enemy_yule_rogueelfshaman",
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleElfBell", MinAmount = 2, MaxAmount = 2, Chance = 100f, LevelMultiplier = false },
                new DropConfig { Item = "YuleCandyCane", MinAmount = 3, MaxAmount = 3, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YulePresent", MinAmount = 1, MaxAmount = 1, Chance = 8f, LevelMultiplier = false },
                new DropConfig { Item = "YuleTrophyRogueElf", MinAmount = 1, MaxAmount = 1, Chance = 10f, LevelMultiplier = false },
            },
            // Lone, at night, on the lower mountain slopes.
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    // There is at most one Shaman at a time, spawned alone, at level 1 or 2.
                    Name = "Yuletide_RogueElfShaman_Mountain_Night", Biome = Heightmap.Biome.Mountain,
                    SpawnChance = 6, SpawnInterval = 300, MaxSpawned = 1, MinGroupSize = 1, MaxGroupSize = 1,
                    SpawnAtDay = false, SpawnAtNight = true, MinLevel = 1, MaxLevel = 2, MaxAltitude = 140f,
                },
            },
        };
        var mobName = creature.Name;
        var custom = new CustomCreature(PrefabName, BaseCreature, creature);
        MobNames.Restore(custom, mobName);
        var prefab = custom.Prefab;
        // The prefab is null when the Goblin base cannot be found, and nothing below can run
        // without it.
        if (prefab == null)
        {
            Jotunn.Logger.LogError($"Yuletide: {PrefabName}: base creature '{BaseCreature}' not found, Shaman not added");
            return;
        }

        MobParts.CleanLevelEffects(prefab);
        // Paint the skin, or fall back to a blue-grey tint, separate from the Scout's green.
        if (!MobSkin.Apply(prefab, "rogue_elf_shaman_rig.ymsh.gz", "rogue_elf_shaman_albedo.jpg"))
            Yuletide.Util.Tint.Apply(prefab, new Color(0.30f, 0.45f, 0.60f));

        var humanoid = prefab.GetComponent<Humanoid>();
        humanoid.m_health = Health;
        humanoid.m_faction = Character.Faction.MountainMonsters;
        // His own attacks replace the inherited weaponry.
        humanoid.m_defaultItems = ShamanAttacks(humanoid);
        humanoid.m_randomWeapon = new GameObject[0];
        humanoid.m_randomArmor = new GameObject[0];
        humanoid.m_randomShield = new GameObject[0];
        humanoid.m_randomSets = new Humanoid.ItemSet[0];

        humanoid.m_deathEffects = MobParts.CrumbleDeath(humanoid.m_deathEffects);
        Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} attacks: {string.Join(", ", humanoid.m_defaultItems.Select(i => i.name))}");
        // A touch slower than the base creature.
        humanoid.m_speed *= 0.9f;
        humanoid.m_runSpeed *= 0.85f;
        // Resistant to frost.
        var frostMods = humanoid.m_damageModifiers;
        frostMods.m_frost = HitData.DamageModifier.Resistant;
        humanoid.m_damageModifiers = frostMods;
        // Like the Scout, keep out of the water.
        var movement = prefab.GetComponent<MonsterAI>();
        if (movement != null) movement.m_avoidWater = true;
        prefab.AddComponent<ElfCourage>();

        // Heals wounded rogue elves nearby, with the first of these effects that exists.
        prefab.AddComponent<ElfHealer>().HealEffects = MobParts.FirstOf("vfx_Potion_health_medium", "vfx_HealthUpgrade", "vfx_Potion_stamina_medium");
        prefab.AddComponent<ShamanCastPose>();

        MobDressing.Shaman(prefab);

        var added = CreatureManager.Instance.AddCreature(custom);
        Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} AddCreature returned {added}");
    }
}
