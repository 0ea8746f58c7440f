/*
 * Registers YuleReindeer by cloning the Wolf through Jotunn and reworking the copy. The changes
 * are daytime Mountain herd spawns, hide, meat and antler drops, a blunt-only kick, and AI that
 * flees and eats carrots. Deer visuals, effects and animations are used where available. Register
 * logs any exception instead of passing it on, so a failure only leaves the creature unadded. The
 * CustomCreature goes to CreatureManager last, after every prefab edit.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Logging;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures;

/// <summary>
/// YuleReindeer — a mountain herd animal built on the Wolf. Tameable with carrots; flees rather than
/// hunts. Takes the Deer's hit effects and its death effects without the ragdoll.
/// </summary>
internal static class Reindeer
{
    public const string PrefabName = "YuleReindeer";
    private const string BaseCreature = "Wolf";
    private const float Scale = 1.15f;
    private const float Health = 120f;
    private const float KickDamage = 30f;
    private const float CookieHeight = 1.9f;

    public static void Register()
    {
        try
        {
            RegisterReindeer();
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {e}");
        }
    }

    private static void RegisterReindeer()
    {
        var creature = new CreatureConfig
        {
            Name = "$enemy_yule_reindeer",
            DropConfigs =
            [
                new DropConfig { Item = "YuleReindeerHide", MinAmount = 2, MaxAmount = 2, Chance = 100f, LevelMultiplier = true },
            new DropConfig { Item = "DeerMeat", MinAmount = 2, MaxAmount = 2, Chance = 100f, LevelMultiplier = true },
            new DropConfig { Item = "YuleReindeerAntler", MinAmount = 1, MaxAmount = 1, Chance = KickDamage, LevelMultiplier = false },
        ],
            SpawnConfigs =
            [
                new SpawnConfig {
                // Groups of 3 to 5 spawn within 10 m, up to 5 alive, at levels 1–2, only by day
                // and below altitude 110.
                Name = "Yuletide_Reindeer_Mountain_Herd", Biome = Heightmap.Biome.Mountain, SpawnChance = 15f,
                SpawnInterval = 300f, MaxSpawned = 5, MinGroupSize = 3, MaxGroupSize = 5, GroupRadius = 10f,
                SpawnAtDay = true, SpawnAtNight = false, MinLevel = 1, MaxLevel = 2,
                MaxAltitude = 110f,
            },
        ],
        };

        string name = creature.Name; // MobNames.Restore re-binds it after the copy
        CustomCreature custom = new(PrefabName, BaseCreature, creature);
        MobNames.Restore(custom, name);
        GameObject prefab = custom.Prefab;
        if (prefab == null)
        {
            Jotunn.Logger.LogError($"Yuletide: {PrefabName}: base creature '{BaseCreature}' not found, Reindeer not added");
            return;
        }
        // Multiplies the inherited scale, so the Wolf's own scale is kept and enlarged by 15%.
        prefab.transform.localScale *= Scale;
        MobParts.CleanLevelEffects(prefab);
        // Swap to the Deer's visual when possible and skin to match; tint brown when no skin applies.
        bool deer = VisualSwap.Apply(prefab, "Deer");
        // The mesh file depends on whether the Deer visual was swapped in; the brown tint is
        // applied only when MobSkin.Apply returns false.
        if (!MobSkin.Apply(prefab, deer ? "reindeer_deer_rig.ymsh.gz" : "reindeer_rig.ymsh.gz", "reindeer_albedo.jpg", "Deer"))
            Util.Tint.Apply(prefab, new Color(0.55f, 0.42f, 0.30f), true);
        Humanoid human = prefab.GetComponent<Humanoid>();
        human.m_health = Health;
        human.m_faction = Character.Faction.AnimalsVeg;
        // Attacks are rebuilt as melee-only, with KickDamage dealt as blunt damage.
        human.m_defaultItems = MobParts.MeleeOnlyAttacks(PrefabName, human.m_defaultItems,
            new HitData.DamageTypes { m_blunt = KickDamage });
        human.m_randomWeapon = []; // strip any inherited random pool

        Character deerCharacter = PrefabManager.Cache.GetPrefab<GameObject>("Deer")?.GetComponent<Character>();
        if (deerCharacter != null)
            human.m_hitEffects = deerCharacter.m_hitEffects;
        // Hit effects come from the Deer only when it is found; death effects always pass through
        // WithoutRagdoll, falling back to the Wolf's own list.
        human.m_deathEffects = WithoutRagdoll(deerCharacter != null ? deerCharacter.m_deathEffects : human.m_deathEffects);

        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // No hunt-player, no player-attack-objects -- the herd never approaches a player first.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_fleeIfNotAlerted = true;
            ai.m_fleeIfLowHealth = 1f; // flees as soon as it is hurt
            ai.m_alertRange = 4f;
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            // The consumable list is replaced, so the carrot is its only food; without the Carrot
            // prefab the list stays empty.
            ai.m_consumeItems = [];
            ItemDrop carrot = PrefabManager.Cache.GetPrefab<GameObject>("Carrot")?.GetComponent<ItemDrop>();
            if (carrot != null)
                ai.m_consumeItems.Add(carrot);
            else
                Jotunn.Logger.LogWarning("Yuletide: YuleReindeer: Carrot not found, it cannot be tamed");
        }

        Procreation breeding = prefab.GetComponent<Procreation>();
        if (breeding != null) breeding.m_offspring = prefab; // clone of itself

        MobDressing.Reindeer(prefab);
        // ReindeerButt looks for Neck, Head and Spine2 bones and fires the kick's hit 0.42 s after
        // an attack starts, so it is added only with the Deer visual.
        if (deer) prefab.AddComponent<ReindeerButt>();
        Tameable tame = prefab.GetComponent<Tameable>();
        if (tame != null)
        {
            var idle = MobFx.Sound("yule_vo_reindeer_idle", "sfx_greydwarf_alerted", 0.95f, 1.05f, 0.8f);
            var alert = MobFx.Sound("yule_vo_reindeer_alert", "sfx_greydwarf_alerted", 0.95f, 1.05f, 0.9f);
            tame.m_petEffect = MobFx.List(idle);
            tame.m_sootheEffect = MobFx.List(idle);
            // Petting and soothing play only the idle call; taming keeps the inherited effects
            // without vanilla sounds and adds the alert call.
            tame.m_tamedEffect = MobFx.Plus(MobFx.WithoutVanillaSounds(tame.m_tamedEffect), alert);
        }

        if (prefab.TryGetComponent(out Procreation procreation))
        {
            procreation.m_loveEffects = MobFx.WithoutVanillaSounds(procreation.m_loveEffects);
            procreation.m_birthEffects = MobFx.WithoutVanillaSounds(procreation.m_birthEffects);
        }

        // Deer clips for the locomotion and idle states.
        foreach (string state in new[]
        {
        "C_Idle01", "C_Idle02", "C_Idle03", "C_Idle04",
        "C_Walk", "C_Walk Left", "C_Walk Right",
        "C_Run", "C_Run_Left", "C_Run_Right",
        "Jump", "C_Swim_Idle", "C_Swim", "C_Stun", "C_Eat",
    })
            MobAnims.Override(prefab, state, "YuleDeer_" + state.Replace(' ', '_'));
        // Each state above maps to a YuleDeer_ clip, with spaces turned into underscores, for
        // example "C_Walk Left" becomes "YuleDeer_C_Walk_Left"; these two states reuse Deer idle
        // clips.
        MobAnims.Override(prefab, "C_Hawl", "YuleDeer_C_Idle01");
        MobAnims.Override(prefab, "DIdle Scratch", "YuleDeer_C_Idle03");
        foreach (string attack in new[] { "C_Attack_Bite_Left", "C_Attack_Bite_Right", "C_Attack_Claws" })
            MobAnims.Override(prefab, attack, "YuleDeer_Kick"); // see ReindeerButt

        // The result is only logged; a false return is not handled further.
        bool success = CreatureManager.Instance.AddCreature(custom);
        Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} AddCreature returned {success}");
    }

    /// <summary>Effects with `m_prefab.GetComponent&lt;Ragdoll&gt;()` removed; tolerant of null/empty input.</summary>
    internal static EffectList WithoutRagdoll(EffectList baseEffects)
    {
        // A null list or null m_effectPrefabs yields an empty EffectList. Null entries and entries
        // without a prefab are dropped along with ragdolls, and a new list is returned rather than
        // the input being edited.
        IEnumerable<EffectList.EffectData> effects = baseEffects?.m_effectPrefabs ?? [];
        IEnumerable<EffectList.EffectData> filtered = effects.Where(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() == null);
        return new EffectList { m_effectPrefabs = filtered.ToArray() };
    }
}
