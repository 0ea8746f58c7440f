/*
 * Builds and registers the Rogue Elf Scout. A creature config holds the drop table and three spawn
 * rules, and Jotunn clones the Goblin base from it into a prefab. The code then skins or tints
 * that prefab and rewrites its health, faction, gear, death effects and speed. It adds behaviour
 * components and registers the creature with CreatureManager as the last step, after every prefab
 * edit.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Creatures;

/// <summary>
///     Rogue Elf Scout — a melee skirmisher on the Goblin base, armed with a candy cane mace. It drops candy canes,
///     sometimes an elf bell, beet seeds or a present (RogueElfShaman carries the trophy).
/// </summary>
internal static class RogueElfScout
{
    public const string PrefabName = "YuleRogueElfScout";
    private const string BaseCreature = "Goblin";
    private const float Health = 100f;
    /// <summary>
    /// Applied to the mace as blunt damage, not slash.
    /// </summary>
    private const float SlashDamage = 40f;

    public static void Register()
    {
        var creature = new CreatureConfig
        {
            Name = "$enemy_yule_rogueelfscout",
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleCandyCane", MinAmount = 1, MaxAmount = 3, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YuleElfBell", MinAmount = 1, MaxAmount = 1, Chance = 25f, LevelMultiplier = false },
                new DropConfig { Item = "YuleBeetSeeds", MinAmount = 1, MaxAmount = 3, Chance = 35f, LevelMultiplier = false },
                new DropConfig { Item = "YulePresent", MinAmount = 1, MaxAmount = 1, Chance = 3f, LevelMultiplier = false },
            },
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    // The swamp rule spawns level 1 scouts at night only. Both mountain rules
                    // spawn level 2 scouts below an altitude of 140.
                    Name = "Yuletide_RogueElfScout_Swamp", Biome = Heightmap.Biome.Swamp, SpawnChance = 12,
                    SpawnInterval = 200, MaxSpawned = 6, MinGroupSize = 3, MaxGroupSize = 6, GroupRadius = 6,
                    SpawnAtDay = false, SpawnAtNight = true, MinLevel = 1, MaxLevel = 1, MinAltitude = 0f,
                },
                // Day on the mountain is rare; at night they're common.
                new SpawnConfig
                {
                    Name = "Yuletide_RogueElfScout_Mountain_Night", Biome = Heightmap.Biome.Mountain, SpawnChance = 15,
                    SpawnInterval = 200, MaxSpawned = 6, MinGroupSize = 3, MaxGroupSize = 6, GroupRadius = 6,
                    SpawnAtDay = false, SpawnAtNight = true, MinLevel = 2, MaxLevel = 2, MaxAltitude = 140f,
                },
                new SpawnConfig
                {
                    Name = "Yuletide_RogueElfScout_Mountain_Day", Biome = Heightmap.Biome.Mountain, SpawnChance = 4,
                    SpawnInterval = 300, MaxSpawned = 4, MinGroupSize = 3, MaxGroupSize = 4, GroupRadius = 6,
                    SpawnAtDay = true, SpawnAtNight = false, MinLevel = 2, MaxLevel = 2, MaxAltitude = 140f,
                },
            },
        };
        // The config name is read before the CustomCreature is built, then passed with it to
        // MobNames.Restore.
        var mobName = creature.Name;
        var custom = new CustomCreature(PrefabName, BaseCreature, creature);
        MobNames.Restore(custom, mobName);

        var prefab = custom.Prefab;
        MobParts.CleanLevelEffects(prefab);
        // Paint the skin, or fall back to a plain green tint.
        if (!MobSkin.Apply(prefab, "rogue_elf_scout_rig.ymsh.gz", "rogue_elf_scout_albedo.jpg")) Yuletide.Util.Tint.Apply(prefab, new Color(0.25f, 0.55f, 0.25f));

        var humanoid = prefab.GetComponent<Humanoid>();
        // The Goblin's own health is replaced with 100.
        humanoid.m_health = Health;
        humanoid.m_faction = Character.Faction.MountainMonsters;
        // A candy-cane mace as the only weapon.
        var weapon = MobParts.WeaponAttack(PrefabName, "GoblinClub", new HitData.DamageTypes { m_blunt = SlashDamage });
        MobParts.UseModelLook(weapon, "candycanemace");
        humanoid.m_defaultItems = new[] { weapon };
        // Emptying the random weapon, armor, shield and set pools keeps the Goblin's inherited
        // gear out, so the mace in m_defaultItems is all the scout carries.
        humanoid.m_randomWeapon = new GameObject[0];
        humanoid.m_randomArmor = new GameObject[0];
        humanoid.m_randomShield = new GameObject[0];
        humanoid.m_randomSets = new Humanoid.ItemSet[0];

        humanoid.m_deathEffects = MobParts.CrumbleDeath(humanoid.m_deathEffects);
        // A touch slower than the base creature.
        humanoid.m_speed *= 0.95f;
        // Both speeds scale the base's values: a walk speed of 10 becomes 9.5, and a run speed of
        // 10 becomes 9.
        humanoid.m_runSpeed *= 0.9f;
        // Keep out of the water.
        var movement = prefab.GetComponent<MonsterAI>();
        if (movement != null) movement.m_avoidWater = true;

        // These are added to the prefab itself, so every spawned scout carries them.
        prefab.AddComponent<ElfCourage>();
        prefab.AddComponent<ElfThief>();
        MobDressing.Scout(prefab);
        NewAttacks.Scout(prefab);

        // Must stay last, so the registered prefab already has every change above.
        CreatureManager.Instance.AddCreature(custom);
    }
}
