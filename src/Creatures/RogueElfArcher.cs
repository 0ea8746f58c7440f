/*
 * Registers YuleRogueElfArcher by cloning the GoblinArcher into a frost archer. It gets night and
 * day Mountain spawns, a skin or green tint, a bow-shoot clip in place of SpearThrow, and a new
 * frost bow as its only default item. BowAttack builds that bow from the first ranged item the
 * base creature carries. One BowInHand rotation is passed to the pose component, the bow model and
 * the attack setup. The creature is added after all edits.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Logging;
using Jotunn.Managers;
using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures;

/// <summary>
/// YuleRogueElfArcher — a hostile mountain archer built on the GoblinArcher, shooting frost arrows
/// from a bow of its own.
/// </summary>
internal static class RogueElfArcher
{
    public const string PrefabName = "YuleRogueElfArcher";
    private const string BaseCreature = "GoblinArcher";
    private const float Scale = 0.7f;
    private const float Health = 140f;
    private const float FrostDamage = 40f;
    private const float PierceDamage = 25f;
    private const string ArrowProjectile = "bow_projectile_frost";
    private const float CookieHeight = 1.6f;

    public static void Register()
    {
        var creature = new CreatureConfig
        {
            Name = "$enemy_yule_rogueelfarcher",
            DropConfigs =
            [
                new DropConfig { Item = "YuleCandyCane", MinAmount = 1, MaxAmount = 2 },
            new DropConfig { Item = "YuleElfBell", MinAmount = 1, MaxAmount = 1, Chance = 30f, LevelMultiplier = false },
        ],
            SpawnConfigs =
            [
                new SpawnConfig {
                // At night up to 2 spawn in groups of 1–2 at levels 1–2; by day at most one
                // level-1 archer spawns, at a lower chance and a longer interval.
                Name = "Yuletide_RogueElfArcher_Mountain_Night", Biome = Heightmap.Biome.Mountain, SpawnChance = 12f,
                SpawnInterval = 200f, MaxSpawned = 2, MinGroupSize = 1, MaxGroupSize = 2, GroupRadius = 6f,
                SpawnAtDay = false, SpawnAtNight = true, MinLevel = 1, MaxLevel = 2,
                MaxAltitude = 140f,
            },
            new SpawnConfig {
                Name = "Yuletide_RogueElfArcher_Mountain_Day", Biome = Heightmap.Biome.Mountain, SpawnChance = 3f,
                SpawnInterval = 300f, MaxSpawned = 1, MinGroupSize = 1, MaxGroupSize = 1,
                SpawnAtDay = true, SpawnAtNight = false, MinLevel = 1, MaxLevel = 1,
                MaxAltitude = 140f,
            },
        ],
        };

        string name = creature.Name;
        CustomCreature custom = new(PrefabName, BaseCreature, creature);
        MobNames.Restore(custom, name);
        GameObject prefab = custom.Prefab;
        MobParts.CleanLevelEffects(prefab);
        // No base is passed for the skin; the green tint is applied only when MobSkin.Apply
        // returns false.
        if (!MobSkin.Apply(prefab, "rogue_elf_archer_rig.ymsh.gz", "rogue_elf_archer_albedo.jpg", null))
            Util.Tint.Apply(prefab, new Color(0.25f, 0.55f, 0.25f), true);

        MobAnims.Override(prefab, "SpearThrow", "YuleElfBowShoot");

        prefab.AddComponent<ArcherBowPose>().BowInHand = BowInHand;

        Humanoid human = prefab.GetComponent<Humanoid>();
        human.m_health = Health;
        human.m_faction = Character.Faction.MountainMonsters;
        // BowAttack reads the random weapon and set pools, so it must run before they are emptied
        // below.
        human.m_defaultItems = BowAttack(human);
        human.m_randomWeapon = [];
        human.m_randomArmor = [];
        human.m_randomShield = [];
        human.m_randomSets = [];
        // Crumble, not vanilla ragdoll.
        human.m_deathEffects = MobParts.CrumbleDeath(human.m_deathEffects);
        // Walking is 10% slower and running 15% slower than the inherited values.
        human.m_speed *= 0.9f;
        human.m_runSpeed *= 0.85f;

        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (ai != null) ai.m_avoidWater = true;

        prefab.AddComponent<ElfCourage>();

        MobDressing.Archer(prefab);
        NewAttacks.Archer(prefab, BowInHand);

        CreatureManager.Instance.AddCreature(custom);
    }

    /// <summary>
    /// Clones the first ranged item among the base creature's items into a frost bow; keeps the
    /// vanilla items when none is found.
    /// </summary>
    private static GameObject[] BowAttack(Humanoid humanoid)
    {
        // Default items come first, then random weapons, then every item of every random set;
        // nulls and repeats are removed, so the first ranged match favours default items.
        var pool = (humanoid.m_defaultItems ?? []).Concat(humanoid.m_randomWeapon ?? [])
            .Concat((humanoid.m_randomSets ?? []).SelectMany(s => s.m_items ?? []))
            .Where(i => i != null).Distinct().ToList();
        Jotunn.Logger.LogInfo("Yuletide: YuleRogueElfArcher base items: " + string.Join(", ", pool.Select(i => i.name)));
        GameObject source = pool.FirstOrDefault(MobParts.IsRanged);
        if (source == null)
        {
            Jotunn.Logger.LogWarning("Yuletide: YuleRogueElfArcher: no ranged Fuling attack found, keeping vanilla");
            return humanoid.m_defaultItems;
        }
        // Clones the found ranged item's prefab under a new name, then rewrites its shared data
        // into a bow.
        CustomItem bow = new("YuleRogueElfArcher_peppermintbow", source.name);
        ItemDrop.ItemData.SharedData weapon = bow.ItemDrop.m_itemData.m_shared;
        weapon.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        weapon.m_damages = new HitData.DamageTypes { m_frost = FrostDamage, m_pierce = PierceDamage };
        weapon.m_damagesPerLevel = default;
        // The projectile is replaced only when the frost arrow prefab is found; otherwise the
        // cloned item's projectile stays.
        if (PrefabManager.Cache.GetPrefab<GameObject>(ArrowProjectile) is GameObject bolt)
            weapon.m_attack.m_attackProjectile = bolt;
        // Arrows leave at a speed between 30 and 38 with accuracy 3, and the AI shoots from 6 to
        // 26 units away.
        weapon.m_attack.m_projectileVel = 38f;
        weapon.m_attack.m_projectileVelMin = 30f;
        weapon.m_attack.m_projectileAccuracy = 3f;
        weapon.m_aiAttackRange = 26f;
        weapon.m_aiAttackRangeMin = 6f;
        MobParts.UseModelLook(bow.ItemPrefab, "peppermintbow", Vector3.zero, BowInHand);
        ItemManager.Instance.AddItem(bow);
        // A one-element array, so the bow replaces every inherited default item.
        return [bow.ItemPrefab];
    }

    /// <summary>
    /// The single rotation passed to ArcherBowPose, MobParts.UseModelLook and NewAttacks.Archer.
    /// </summary>
    internal static readonly Quaternion BowInHand = new(0.15374f, -0.01262f, 0.76896f, 0.6204f);
}
