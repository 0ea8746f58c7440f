/*
 * Adds random events to the game's event system. A Harmony postfix on RandEventSystem.Awake calls
 * AddRaids, which builds one RandomEvent per entry of the Raids table and appends it to m_events.
 * BindConfig has to run before that Awake, because each event reads its enabled flag from its
 * config entry when it is built; a raid with no bound entry is enabled. A second postfix on
 * HaveGlobalKeys blocks two of the raids while EnvMan reports day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide;

namespace Yuletide.Events
{
    // Winter raids: one mob event per themed enemy group, near bases only, each gated by a
    // boss key. Each copies its timing from a vanilla raid (army_theelder if present) and
    // clones that raid's first spawn entry for each of its mobs.
    internal static class YuleRaids
    {
        /// <summary>
        /// One mob line of a raid. min and max set the group size of each spawn, maxSpawned goes
        /// into the spawn entry's m_maxSpawned, and minLevel and maxLevel set its level range.
        /// </summary>
        private class Spawn
        {
            public readonly string prefab;
            public readonly int min;
            public readonly int max;
            public readonly int maxSpawned;
            public readonly bool nightOnly;
            public readonly int minLevel;
            public readonly int maxLevel;

            public Spawn(string prefab, int min, int max, int maxSpawned, bool nightOnly, int minLevel = 1, int maxLevel = 2)
            {
                this.prefab = prefab;
                this.min = min;
                this.max = max;
                this.maxSpawned = maxSpawned;
                this.nightOnly = nightOnly;
                this.minLevel = minLevel;
                this.maxLevel = maxLevel;
            }
        }

        /// <summary>
        /// Key is the global key the event requires. Env, when set, is forced as the environment
        /// during the raid. Enabled is filled in by BindConfig.
        /// </summary>
        private class Raid
        {
            public string Name;
            public string Key;
            public string Env;
            public float Duration;
            public Spawn[] Spawns;
            public ConfigEntry<bool> Enabled;
        }

        /// <summary>
        /// Names also build the localization tokens and the spawn entry names, and a name already
        /// in the event list is not added again. One key can gate several raids, as defeated_dragon
        /// does here.
        /// </summary>
        private static readonly Raid[] Raids =
        {
            new Raid
            {
                Name = "YuleElfAmbush", Key = "defeated_bonemass", Duration = 180f,
                Spawns = new[]
                {
                    new Spawn("YuleRogueElfScout", 3, 5, 6, true),
                }
            },
            new Raid
            {
                Name = "YuleGingerbreadUprising", Key = "defeated_gdking", Duration = 240f,
                Spawns = new[]
                {
                    new Spawn("YuleGingerbreadMan", 2, 4, 6, false),
                    new Spawn("YuleGingerbreadWarrior", 1, 2, 3, false),
                    new Spawn("YuleGingerbreadBrute", 1, 1, 1, false),
                }
            },
            new Raid
            {
                Name = "YuleSnowstormSiege", Key = "defeated_dragon", Duration = 240f, Env = "SnowStorm",
                Spawns = new[]
                {
                    new Spawn("YuleLivingSnowman", 2, 2, 4, false),
                }
            },
            new Raid
            {
                Name = "YuleElfWarband", Key = "defeated_dragon", Duration = 240f,
                Spawns = new[]
                {
                    new Spawn("YuleRogueElfScout", 2, 4, 5, false, 2),
                    new Spawn("YuleRogueElfArcher", 1, 3, 4, false),
                    new Spawn("YuleRogueElfShaman", 1, 2, 2, false),
                }
            },
            new Raid
            {
                Name = "YuleEmberUprising", Key = "defeated_fader", Duration = 300f,
                Spawns = new[]
                {
                    new Spawn("YuleEmberGingerbreadMan", 2, 4, 6, false),
                    new Spawn("YuleEmberGingerbreadBrute", 1, 1, 1, false),
                }
            },
            new Raid
            {
                Name = "YuleKrampusNight", Key = "defeated_yulekrampus", Duration = 300f, Env = "Misty",
                Spawns = new[]
                {
                    new Spawn("YuleKrampusDemon", 2, 3, 4, true),
                    new Spawn("YuleRogueElfScout", 2, 3, 4, true, 3, 3),
                }
            },
            new Raid
            {
                Name = "YuleMouseKing", Key = "defeated_goblinking", Duration = 300f,
                Spawns = new[]
                {
                    new Spawn("YuleMouseSoldier", 3, 5, 8, false),
                    new Spawn("YuleMouseKing", 1, 1, 1, false),
                    new Spawn("YuleNutcrackerSoldier", 2, 2, 3, false),
                }
            },
        };

        // Every biome but the ocean.
        private const Heightmap.Biome AllLand =
            Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains |
            Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mountain | Heightmap.Biome.Mistlands;

        /// <summary>
        /// Binds one bool per raid under the Raids section, default on. AddRaids copies the value
        /// once, so a later change does not reach an event that is already built.
        /// </summary>
        public static void BindConfig(BepInEx.Configuration.ConfigFile config)
        {
            foreach (var r in Raids)
            {
                r.Enabled = config.Bind("Raids", r.Name, true,
                    $"Enable the {r.Name} raid (needs the {r.Key} boss key, near bases only).");
            }
        }

        private static void AddRaids(RandEventSystem system)
        {
            // The system's own list is changed in place, so the new raids sit beside the game's
            // events.
            var events = system.m_events;
            // The fallback only accepts a near-base event with at least one spawn entry, because
            // the template's first entry is read next.
            RandomEvent template = events.FirstOrDefault(e => e.m_name == "army_theelder")
                ?? events.FirstOrDefault(e => e.m_spawn != null && e.m_spawn.Count > 0 && e.m_nearBaseOnly);
            if (template == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: no vanilla raid found to copy, raids not added");
                return;
            }
            // Each mob's spawn entry starts as a clone of this entry, so any field not set below
            // keeps the template's value.
            var baseSpawn = template.m_spawn[0];
            foreach (var raid in Raids)
            {
                // An event with this name already in the list is left as it is.
                if (events.Any(e => e.m_name == raid.Name))
                {
                    continue;
                }
                // Timing, range, music and camera shake come from the template. The biome, the
                // required key and every alternate requirement list are set here, so none of the
                // template's conditions carry over. Messages are localization tokens:
                // YuleMouseKing gives $event_yulemouseking_start and $event_yulemouseking_end.
                var ev = new RandomEvent
                {
                    m_name = raid.Name,
                    m_enabled = raid.Enabled == null || raid.Enabled.Value,
                    m_random = true,
                    m_duration = raid.Duration,
                    m_nearBaseOnly = true,
                    m_pauseIfNoPlayerInArea = template.m_pauseIfNoPlayerInArea,
                    m_eventRange = template.m_eventRange,
                    m_standaloneInterval = template.m_standaloneInterval,
                    m_standaloneChance = template.m_standaloneChance,
                    m_spawnerDelay = template.m_spawnerDelay,
                    m_cameraShakeCurve = template.m_cameraShakeCurve,
                    m_biome = AllLand,
                    m_requiredGlobalKeys = new List<string> { raid.Key },
                    m_notRequiredGlobalKeys = new List<string>(),
                    m_altRequiredKnownItems = new List<ItemDrop>(),
                    m_altRequiredNotKnownItems = new List<ItemDrop>(),
                    m_altRequiredPlayerKeysAny = new List<string>(),
                    m_altRequiredPlayerKeysAll = new List<string>(),
                    m_altNotRequiredPlayerKeys = new List<string>(),
                    m_startMessage = "$event_" + raid.Name.ToLowerInvariant() + "_start",
                    m_endMessage = "$event_" + raid.Name.ToLowerInvariant() + "_end",
                    m_forceMusic = template.m_forceMusic,
                    m_forceEnvironment = raid.Env ?? "",
                    m_spawn = new List<SpawnSystem.SpawnData>()
                };
                foreach (var mob in raid.Spawns)
                {
                    // A missing prefab is logged and skipped, and the rest of the raid is still
                    // built.
                    GameObject prefab = PrefabManager.Instance.GetPrefab(mob.prefab);
                    if (prefab == null)
                    {
                        Jotunn.Logger.LogWarning($"Yuletide: raid {raid.Name}: mob {mob.prefab} not found, skipped");
                        continue;
                    }
                    // Entry names join raid and mob, e.g.
                    // YuleGingerbreadUprising_YuleGingerbreadBrute. The cloned key and environment
                    // requirements are cleared, so the template's own conditions do not gate these
                    // mobs.
                    var sp = baseSpawn.Clone();
                    sp.m_name = raid.Name + "_" + mob.prefab;
                    sp.m_enabled = true;
                    sp.m_prefab = prefab;
                    sp.m_biome = AllLand;
                    sp.m_groupSizeMin = mob.min;
                    sp.m_groupSizeMax = mob.max;
                    sp.m_maxSpawned = mob.maxSpawned;
                    // Night spawning is always on, and nightOnly only turns day spawning off: the
                    // ambush scouts get m_spawnAtDay false.
                    sp.m_spawnAtNight = true;
                    sp.m_spawnAtDay = !mob.nightOnly;
                    sp.m_requiredGlobalKey = "";
                    sp.m_requiredEnvironments = new List<string>();
                    sp.m_huntPlayer = true;
                    // Levels default to 1..2. The warband scouts pass minLevel 2, so they are
                    // always level 2, and the krampus night scouts are fixed at 3.
                    sp.m_minLevel = mob.minLevel;
                    sp.m_maxLevel = mob.maxLevel;
                    ev.m_spawn.Add(sp);
                }
                // A raid whose mob prefabs are all missing is dropped, not added with no spawns.
                if (ev.m_spawn.Count == 0)
                {
                    continue;
                }
                events.Add(ev);
                Jotunn.Logger.LogInfo($"Yuletide: raid {raid.Name} added (needs {raid.Key}, {ev.m_spawn.Count} spawn entries, enabled {ev.m_enabled})");
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "Awake")]
        private static class AddRaidsPatch
        {
            /// <summary>
            /// Runs after the system's own Awake, so its event list is already filled. An exception
            /// is logged, and raids added before it stay in the list.
            /// </summary>
            private static void Postfix(RandEventSystem __instance)
            {
                try
                {
                    AddRaids(__instance);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError($"Yuletide: could not add the raids. {e}");
                }
            }
        }

        // The elf ambush and the krampus night cannot start during the day.
        [HarmonyPatch(typeof(RandEventSystem), "HaveGlobalKeys")]
        private static class NightOnlyPatch
        {
            /// <summary>
            /// Can only turn a passing key check into a failure; every other event and every false
            /// result pass unchanged. With no EnvMan instance the day check is skipped. The names
            /// must match the Name values in Raids.
            /// </summary>
            private static void Postfix(RandomEvent ev, ref bool __result)
            {
                if (!__result || ev == null)
                {
                    return;
                }
                if (ev.m_name != "YuleElfAmbush" && ev.m_name != "YuleKrampusNight")
                {
                    return;
                }
                if (EnvMan.instance != null && EnvMan.IsDay())
                {
                    __result = false;
                }
            }
        }
    }
}
