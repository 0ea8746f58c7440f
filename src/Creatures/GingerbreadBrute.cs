using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;
using Yuletide.Util;

namespace Yuletide.Creatures;

/// <summary>
/// The Troll-based brute. Build is shared with the ember brute, which supplies its own damage,
/// health and faction.
/// </summary>
internal static class GingerbreadBrute
{
    public const string PrefabName = "YuleGingerbreadBrute";

    private const string BaseCreature = "Troll";
    /// <summary>
    /// The brute is 0.62 of a Troll's size.
    /// </summary>
    private const float Scale = 0.62f;
    private const float Health = 600f;
    private const float PunchDamage = 60f;
    private const float StompDamage = 40f;
    private const float GumdropDamage = 45f;
    private const float CookieHeight = 3.6f;

    public static void Register()
    {
        // A failed registration is logged instead of thrown.
        try { RegisterBrute(); }
        catch (System.Exception e) { Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {e}"); }
    }

    // A Troll remodelled as a cookie brute: its log attacks dropped, its throws
    // turned into gumdrops.

    private static void RegisterBrute()
    {
        CreatureConfig config = new()
        {
            Name = "$enemy_yule_gingerbreadbrute",
            // Ten cookies (more per level), three gumdrops, a brute trophy and a present.
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleGingerbread", MinAmount = 10, MaxAmount = 10, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YuleGumdrop", MinAmount = 3, MaxAmount = 3, Chance = 100f },
                new DropConfig { Item = "YuleTrophyGingerbreadBrute", MinAmount = 1, MaxAmount = 1, Chance = 100f },
                new DropConfig { Item = "YulePresent", MinAmount = 1, MaxAmount = 1, Chance = 100f }
            },
            // Alone, outside the forest, day and night.
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    Name = "Yuletide_GingerbreadBrute_BlackForest", Biome = Heightmap.Biome.BlackForest,
                    SpawnChance = 3f, SpawnInterval = 600f, MaxSpawned = 1,
                    MinGroupSize = 1, MaxGroupSize = 1,
                    SpawnAtDay = true, SpawnAtNight = true, SpawnInForest = false, SpawnOutsideForest = true,
                    MinLevel = 1, MaxLevel = 1, MinAltitude = 0f
                }
            }
        };

        CustomCreature creature = Build(PrefabName, config, "gingerbread_brute_albedo.jpg",
            Health, BruteDamage, Character.Faction.ForestMonsters);
        // Build returns null when the Troll base is missing; nothing is registered then.
        if (creature == null) return;

        bool added = CreatureManager.Instance.AddCreature(creature);
        Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} AddCreature returned {added}");
    }

    // The cookie brute build, reused by the fire variant: the Troll remodel,
    // its attacks, sounds and props. The caller registers it.
    internal static CustomCreature Build(string prefabName, CreatureConfig config, string albedo,
        float health, System.Func<GameObject, HitData.DamageTypes> damage, Character.Faction faction)
    {
        // Cloning rewrites the config names for its own prefabs; restore the
        // localized brute name before it is read back into the creature.
        string brand = config.Name;
        CustomCreature creature = new(prefabName, BaseCreature, config);
        MobNames.Restore(creature, brand);
        GameObject prefab = creature.Prefab;
        if (prefab == null)
        {
            Jotunn.Logger.LogError($"Yuletide: {prefabName}: base creature '{BaseCreature}' not found, Brute not added");
            return null;
        }
        // This comes after the null check, because every step from here on needs the prefab.
        prefab.transform.localScale *= Scale;
        MobParts.CleanLevelEffects(prefab);

        // When the cookie mesh can't be applied, the Troll model is kept and tinted ginger.
        if (!MobSkin.Apply(prefab, "gingerbread_brute_rig.ymsh.gz", albedo))
            Tint.Apply(prefab, YuleItems.GingerColor, bakedOnly: true);

        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        humanoid.m_health = health;
        humanoid.m_faction = faction;

        // The default brute keeps a fixed projectile name. Other prefab names derive one, e.g.
        // "YuleEmberGingerbreadBrute_gumdrop_projectile", which the ember brute looks up by that
        // name.
        GameObject gumdrop = MobParts.ModelProjectile(
            prefabName == PrefabName ? "YuleBruteGumdrop_projectile" : prefabName + "_gumdrop_projectile",
            "troll_throw_projectile", "gumdrop", 0.9f);
        // Attack items are gathered from default items, random weapons and random sets. Nulls are
        // dropped and duplicates removed, so each attack is converted once.
        List<GameObject> items = (humanoid.m_defaultItems ?? System.Array.Empty<GameObject>())
            .Concat(humanoid.m_randomWeapon ?? System.Array.Empty<GameObject>())
            .Concat((humanoid.m_randomSets ?? System.Array.Empty<Humanoid.ItemSet>()).SelectMany(s => s.m_items ?? System.Array.Empty<GameObject>()))
            .Where(i => i != null).Distinct().ToList();
        Jotunn.Logger.LogInfo($"Yuletide: {prefabName} troll items: {string.Join(", ", items.Select(i => i.name))}");
        // The log attacks are dropped.
        GameObject[] melee = items.Where(i => !i.name.ToLowerInvariant().Contains("log")).ToArray();
        // The damage function is called once per attack to set its values.
        humanoid.m_defaultItems = MobParts.AllAttacks(prefabName, melee, damage, gumdrop);
        // The random slots are emptied, so only the rebuilt attack list is ever equipped.
        humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
        humanoid.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
        humanoid.m_randomArmor = System.Array.Empty<GameObject>();
        humanoid.m_randomShield = System.Array.Empty<GameObject>();
        humanoid.m_deathEffects = MobParts.CrumbleDeath(humanoid.m_deathEffects);
        Jotunn.Logger.LogInfo($"Yuletide: {prefabName} attacks: {string.Join(", ", humanoid.m_defaultItems.Select(i => i.name))}");

        // A slow lumber anyone can walk away from.
        humanoid.m_walkSpeed *= 0.6f;
        // The brute moves at 0.55 of the Troll's speed; walking is 0.6 and running 0.5.
        humanoid.m_speed *= 0.55f;
        humanoid.m_runSpeed *= 0.5f;

        // An alert growl when it charges.
        BruteCharge charge = prefab.AddComponent<BruteCharge>();
        charge.StartEffects = MobFx.List(MobFx.Sound("yule_vo_brute_alert", "sfx_arrow_hit", 1.05f, 1.15f));
        // A crack and a grunt of pain when the icing cracks.
        prefab.AddComponent<BruteIcingCrack>().CrackEffects = MobFx.List(
            MobFx.Sound("yule_sfx_brute_crack", "sfx_rock_destroyed", 0.95f, 1.0f),
            MobFx.Sound("yule_vo_brute_hurt", "sfx_arrow_hit", 0.8f, 0.85f));

        // Props are added last, onto the finished remodel.
        MobDressing.Brute(prefab);
        return creature;
    }

    // Thrown gumdrops deal their own damage; melee splits into stomps (by name
    // or area attack) and punches.
    private static HitData.DamageTypes BruteDamage(GameObject baseAttack)
    {
        ItemDrop item = baseAttack.GetComponent<ItemDrop>();
        // Ranged is tested first, so a thrown gumdrop never counts as a stomp.
        if (MobParts.IsRanged(baseAttack))
            return new HitData.DamageTypes { m_blunt = GumdropDamage };
        bool stomp = baseAttack.name.ToLowerInvariant().Contains("slam")
                     || (item != null && item.m_itemData.m_shared.m_attack.m_attackType == Attack.AttackType.Area);
        return new HitData.DamageTypes { m_blunt = stomp ? StompDamage : PunchDamage };
    }
}
