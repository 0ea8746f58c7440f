/*
 * Registers the Gingerbread Warrior, a Greydwarf_Elite clone built inline with the same steps as
 * GingerbreadMan.Build. Those steps are the name restore, shrink, reskin or tint fallback, health
 * and faction, and melee-only attacks, here slashing. It adds a tuned wobble that swells under
 * SE_GingerRage, a blocking component with wood-blocked effects, props and extra attacks, and
 * registers the creature last.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;
using Yuletide.Util;

namespace Yuletide.Creatures;

internal static class GingerbreadWarrior
{
    public const string PrefabName = "YuleGingerbreadWarrior";

    private const string BaseCreature = "Greydwarf_Elite";
    private const float Scale = 0.8f;
    private const float Health = 120f;
    private const float SlashDamage = 25f;
    private const float CookieHeight = 1.5f;

    public static void Register()
    {
        CreatureConfig config = new()
        {
            Name = "$enemy_yule_gingerbreadwarrior",
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleGingerbread", MinAmount = 2, MaxAmount = 3, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YuleIcing", MinAmount = 1, MaxAmount = 1, Chance = 100f },
                new DropConfig { Item = "YuleGumdrop", MinAmount = 1, MaxAmount = 1, Chance = 10f },
                new DropConfig { Item = "YuleTrophyGingerbreadWarrior", MinAmount = 1, MaxAmount = 1, Chance = 10f }
            },
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    // Spawns in packs of 2 to 4 within a radius of 5, with at most 4 alive, at
                    // levels 1 to 3.
                    Name = "Yuletide_GingerbreadWarrior_BlackForest", Biome = Heightmap.Biome.BlackForest,
                    SpawnChance = 20f, SpawnInterval = 200f, MaxSpawned = 4,
                    MinGroupSize = 2, MaxGroupSize = 4, GroupRadius = 5f,
                    SpawnAtDay = true, SpawnAtNight = true,
                    MinLevel = 1, MaxLevel = 3, MinAltitude = 0f
                }
            }
        };

        // The name is kept before cloning so that Restore can put it back afterwards.
        string brand = config.Name;
        CustomCreature creature = new(PrefabName, BaseCreature, config);
        MobNames.Restore(creature, brand);
        GameObject prefab = creature.Prefab;
        prefab.transform.localScale *= Scale;
        MobParts.CleanLevelEffects(prefab);

        // If the warrior model does not load, the clone keeps its own mesh with a baked ginger
        // tint.
        if (!MobSkin.Apply(prefab, "gingerbread_warrior_rig.ymsh.gz", "gingerbread_warrior_albedo.jpg"))
            Tint.Apply(prefab, YuleItems.GingerColor, bakedOnly: true);

        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        // 120 health, against 40 for the basic man.
        humanoid.m_health = Health;
        humanoid.m_faction = Character.Faction.ForestMonsters;

        // Melee only, slashing.
        humanoid.m_defaultItems = MobParts.MeleeOnlyAttacks(PrefabName, humanoid.m_defaultItems,
            new HitData.DamageTypes { m_slash = SlashDamage });
        humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
        humanoid.m_deathEffects = MobParts.CrumbleDeath(humanoid.m_deathEffects);

        GingerbreadWobble wobble = prefab.AddComponent<GingerbreadWobble>();
        // These values are smaller than the wobble's defaults of 3.2 steps per second, a 0.12 hop,
        // a 9° roll and a 28° headbutt, so the warrior moves more steadily.
        wobble.StepsPerSecond = 2.4f;
        wobble.HopHeight = 0.06f;
        wobble.RollDegrees = 5f;
        wobble.HeadbuttDegrees = 22f;
        // Swells while enraged.
        wobble.SwellStatusHash = SE_GingerRage.Hash;

        // Blocks with a wooden thud and a blocked spark.
        prefab.AddComponent<GingerbreadShield>().BlockEffects =
            MobParts.Effects("sfx_wood_blocked", "vfx_blocked");

        MobDressing.Warrior(prefab);
        NewAttacks.Warrior(prefab);

        // Registered only after every component and attack is attached.
        CreatureManager.Instance.AddCreature(creature);
    }
}
