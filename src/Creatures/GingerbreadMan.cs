/*
 * Registers the basic gingerbread man for the Meadows and Black Forest and provides Build, the
 * cookie remodel that the fire variant shares. Build clones a Greydwarf, puts back the localized
 * name, and shrinks and reskins the clone. It then sets health and faction and swaps its items for
 * melee-only attacks with the given damage. Last, it adds the wobble, the death cry, the props and
 * the extra attacks. It returns the creature unregistered, so each caller adds it after its own
 * changes.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;
using Yuletide.Util;

namespace Yuletide.Creatures;

internal static class GingerbreadMan
{
    public const string PrefabName = "YuleGingerbreadMan";

    private const string BaseCreature = "Greydwarf";
    private const float Scale = 0.7f;
    private const float Health = 40f;
    private const float BluntDamage = 8f;
    private const float CookieHeight = 1.1f;

    public static void Register()
    {
        CreatureConfig config = new()
        {
            Name = "$enemy_yule_gingerbreadman",
            DropConfigs = new[]
            {
                new DropConfig
                {
                    Item = "YuleGingerbread", MinAmount = 1, MaxAmount = 2,
                    Chance = 100f, LevelMultiplier = true
                },
                new DropConfig { Item = "YuleIcing", MinAmount = 1, MaxAmount = 1, Chance = 30f }
            },
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    Name = "Yuletide_GingerbreadMan_Meadows", Biome = Heightmap.Biome.Meadows,
                    SpawnChance = 25f, SpawnInterval = 150f, MaxSpawned = 3,
                    MinGroupSize = 1, MaxGroupSize = 3, GroupRadius = 4f,
                    SpawnAtDay = true, SpawnAtNight = true,
                    SpawnInForest = true, SpawnOutsideForest = true,
                    MinLevel = 1, MaxLevel = 2, MinAltitude = 0f
                },
                new SpawnConfig
                {
                    Name = "Yuletide_GingerbreadMan_BlackForest", Biome = Heightmap.Biome.BlackForest,
                    SpawnChance = 15f, SpawnInterval = 200f, MaxSpawned = 2,
                    MinGroupSize = 1, MaxGroupSize = 2, GroupRadius = 4f,
                    SpawnAtDay = true, SpawnAtNight = true,
                    MinLevel = 1, MaxLevel = 2, MinAltitude = 0f
                }
            }
        };

        // 40 health and 8 blunt per attack.
        CustomCreature creature = Build(PrefabName, config, "gingerbread_man_albedo.jpg",
            Health, new HitData.DamageTypes { m_blunt = 8f }, Character.Faction.ForestMonsters);
        CreatureManager.Instance.AddCreature(creature);
    }

    // The cookie remodel with melee-only attacks, shared with the fire variant.
    // The caller registers it.
    internal static CustomCreature Build(string prefabName, CreatureConfig config, string albedo,
        float health, HitData.DamageTypes damage, Character.Faction faction)
    {
        // The name is read before cloning so that MobNames.Restore can put it back on the creature
        // afterwards.
        string brand = config.Name;
        CustomCreature creature = new(prefabName, BaseCreature, config);
        MobNames.Restore(creature, brand);
        GameObject prefab = creature.Prefab;
        // This multiplies the clone's existing scale, so a Greydwarf at 1 becomes 0.7.
        prefab.transform.localScale *= Scale;
        MobParts.CleanLevelEffects(prefab);

        // The cookie remodel; a plain tint when the model won't load.
        if (!MobSkin.Apply(prefab, "gingerbread_man_rig.ymsh.gz", albedo))
            Tint.Apply(prefab, YuleItems.GingerColor, bakedOnly: true);

        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        humanoid.m_health = health;
        humanoid.m_faction = faction;

        // Every default item becomes a melee attack with the given damage. Random weapons are
        // emptied so none is picked on top.
        humanoid.m_defaultItems = MobParts.MeleeOnlyAttacks(prefabName, humanoid.m_defaultItems, damage);
        humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
        humanoid.m_deathEffects = MobParts.CrumbleDeath(humanoid.m_deathEffects);

        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // With this off, the AI does not go after player-built objects.
            ai.m_attackPlayerObjects = false;
        }

        prefab.AddComponent<GingerbreadWobble>();
        prefab.AddComponent<GingerbreadManDeathCry>();
        // Props, then the extra attacks.
        MobDressing.Man(prefab);
        // The extra attacks get the same damage set as the melee attacks.
        NewAttacks.Man(prefab, damage);
        return creature;
    }
}
