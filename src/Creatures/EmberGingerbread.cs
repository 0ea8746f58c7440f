/*
 * Registers two fire variants of the gingerbread creatures for the Ash Lands. It reuses the cookie
 * man and brute builders and then reworks the prefab each one returns before handing it to
 * CreatureManager. Ashen gives both the same glow, fire immunity, frost weakness and spark
 * effects. The man gets one fixed damage set for every attack. The brute passes EmberBruteDamage
 * as a delegate, so its damage is chosen per attack.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Creatures;

internal static class EmberGingerbread
{
    public const string Man = "YuleEmberGingerbreadMan";
    public const string Brute = "YuleEmberGingerbreadBrute";

    public static void Register()
    {
        // Each registration has its own try block, so if the man throws, the error is logged and
        // the brute is still registered.
        try { RegisterMan(); }
        catch (System.Exception e) { Jotunn.Logger.LogError($"Yuletide: {Man} failed: {e}"); }

        try { RegisterBrute(); }
        catch (System.Exception e) { Jotunn.Logger.LogError($"Yuletide: {Brute} failed: {e}"); }
    }

    private static void RegisterMan()
    {
        CreatureConfig config = new()
        {
            Name = "$enemy_yule_embergingerbreadman",
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleEmberGingerbread", MinAmount = 1, MaxAmount = 2, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YuleGingerbread", MinAmount = 1, MaxAmount = 2, Chance = 50f }
            },
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    Name = "Yuletide_EmberGingerbreadMan_AshLands", Biome = Heightmap.Biome.AshLands,
                    SpawnChance = 8f, SpawnInterval = 240f, MaxSpawned = 3,
                    MinGroupSize = 1, MaxGroupSize = 3, GroupRadius = 4f,
                    SpawnAtDay = true, SpawnAtNight = true, MinLevel = 1, MaxLevel = 2
                }
            }
        };

        // The man builder applies one damage set to every melee attack, here 70 blunt plus 45
        // fire, with 450 health in the Demon faction.
        CustomCreature creature = GingerbreadMan.Build(Man, config, "gingerbread_man_ember_albedo.jpg",
            450f, new HitData.DamageTypes { m_blunt = 70f, m_fire = 45f }, Character.Faction.Demon);
        // Returning here skips AddCreature, so a build without a prefab is never registered.
        if (creature?.Prefab == null) return;

        // This multiplies the builder's own 0.7 shrink, so the result is 0.7 × 1.15 ≈ 0.805 of the
        // Greydwarf's scale.
        creature.Prefab.transform.localScale *= 1.15f;
        // Ashen runs after scaling and before AddCreature, so the registered prefab already
        // carries the glow, the damage modifiers and the spark effects.
        Ashen(creature.Prefab, "gingerbread_man_ember_emit.jpg");

        CreatureManager.Instance.AddCreature(creature);
    }

    // The fire brute: thrown gumdrops burst into embers on impact, punches burn.
    // Drops 10 embers, 3-5 gumdrops, a brute trophy and 2 presents.

    private static void RegisterBrute()
    {
        CreatureConfig config = new()
        {
            Name = "$enemy_yule_embergingerbreadbrute",
            DropConfigs = new[]
            {
                new DropConfig { Item = "YuleEmberGingerbread", MinAmount = 10, MaxAmount = 10, Chance = 100f, LevelMultiplier = true },
                new DropConfig { Item = "YuleGumdrop", MinAmount = 3, MaxAmount = 5, Chance = 100f },
                new DropConfig { Item = "YuleTrophyGingerbreadBrute", MinAmount = 1, MaxAmount = 1, Chance = 100f },
                new DropConfig { Item = "YulePresent", MinAmount = 2, MaxAmount = 2, Chance = 100f }
            },
            SpawnConfigs = new[]
            {
                new SpawnConfig
                {
                    Name = "Yuletide_EmberGingerbreadBrute_AshLands", Biome = Heightmap.Biome.AshLands,
                    SpawnChance = 2f, SpawnInterval = 900f, MaxSpawned = 1,
                    MinGroupSize = 1, MaxGroupSize = 1,
                    SpawnAtDay = true, SpawnAtNight = true, MinLevel = 1, MaxLevel = 1
                }
            }
        };

        // The brute builder names the gumdrop projectile prefabName + "_gumdrop_projectile" for
        // any name but the plain brute's, and the ember impact effects below look it up by that
        // name.
        CustomCreature creature = GingerbreadBrute.Build(Brute, config, "gingerbread_brute_ember_albedo.jpg",
            3000f, EmberBruteDamage, Character.Faction.Demon);
        if (creature?.Prefab == null) return;

        Ashen(creature.Prefab, "gingerbread_brute_ember_emit.jpg");

        // Ember throws: a candy splat, then a burst of embers on impact.
        MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleEmberGingerbreadBrute_gumdrop_projectile"),
            MobFx.List(MobFx.Sound("yule_sfx_gumdrop_splat", "sfx_rock_hit", 0.8f, 0.95f, 1f),
                MobFx.Burst("ember_splat", Ember, 30, 0.08f, 3.0f, 1.0f, 0.4f, 0.3f)));
        // Registration comes last, after the projectile's impact effects are attached.
        CreatureManager.Instance.AddCreature(creature);
    }

    // Thrown gumdrops deal 70 blunt, stomps 90 and punches 110, each with 40 fire.
    private static HitData.DamageTypes EmberBruteDamage(GameObject baseAttack)
    {
        // The item is read only for melee attacks and may be null, which then leaves only the name
        // test.
        ItemDrop item = baseAttack.GetComponent<ItemDrop>();
        // Ranged is tested first, so a throw always gets 70 blunt + 40 fire, whatever its name or
        // attack type.
        if (MobParts.IsRanged(baseAttack))
            return new HitData.DamageTypes { m_blunt = 70f, m_fire = 40f };
        // Either a "slam" in the lowercased name or an Area attack type makes a stomp (90 blunt +
        // 40 fire). Any other melee attack is a punch (110 blunt + 40 fire).
        bool stomp = baseAttack.name.ToLowerInvariant().Contains("slam")
                     || (item != null && item.m_itemData.m_shared.m_attack.m_attackType == Attack.AttackType.Area);
        return new HitData.DamageTypes { m_blunt = stomp ? 90f : 110f, m_fire = 40f };
    }

    // The ashen recolour: a baked emission texture so the cookie glows at night,
    // then fire immunity and ember effects.
    private static void Ashen(GameObject prefab, string emitFile)
    {
        // Inactive children are searched too, but disabled renderers are skipped.
        foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled))
        {
            // The shared material is edited, so the change affects every renderer that uses it.
            Material m = smr.sharedMaterial;
            // A material without an emission colour is left alone, and so is every material when
            // the emit file is not embedded.
            if (m == null || !m.HasProperty("_EmissionColor") || !EmbeddedAssets.Exists(emitFile)) continue;
            // Unity's standard shaders draw emission only with this keyword on.
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionMap"))
                m.SetTexture("_EmissionMap", EmbeddedAssets.LoadTexture(emitFile, prefab.name + "_emit", false));
            // A colour above 1 brightens the emission map beyond its baked values.
            m.SetColor("_EmissionColor", Color.white * 1.6f);
        }

        // Without a Humanoid the prefab keeps the glow but gets none of the modifiers or effects.
        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid == null) return;

        // Immune to fire, weak to frost.
        humanoid.m_damageModifiers.m_fire = HitData.DamageModifier.Immune;
        humanoid.m_damageModifiers.m_frost = HitData.DamageModifier.Weak;

        // One spark burst is shared by the body's hit effects and every default item's hit effect.
        GameObject sparks = MobFx.Burst("ember_sparks", Ember, 16, 0.05f, 2.4f, 0.8f, -0.1f);
        humanoid.m_hitEffects = MobFx.Plus(humanoid.m_hitEffects, sparks);
        humanoid.m_deathEffects = MobFx.Plus(humanoid.m_deathEffects, MobFx.Burst("ember_death", Ember, 40, 0.08f, 3.2f, 1.4f, -0.2f, 0.5f));

        // Every attack's hit throws sparks too.
        foreach (GameObject item in humanoid.m_defaultItems ?? System.Array.Empty<GameObject>())
        {
            // Null entries and items without an ItemDrop are skipped.
            ItemDrop d = item == null ? null : item.GetComponent<ItemDrop>();
            if (d == null) continue;
            Attack a = d.m_itemData.m_shared.m_attack;
            a.m_hitEffect = MobFx.Plus(a.m_hitEffect, sparks);
        }
    }

    /// <summary>
    /// Orange shared by every ember burst in this class.
    /// </summary>
    private static readonly Color Ember = new Color(1f, 0.45f, 0.1f);
}
