using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Krampus's key: naughty lists drop from creatures of the biomes they belong to.
    //
    // Every spawn system in the scene is walked for the creatures it can put down, and a kill
    // asks if its prefab is one of them. Creatures that spawn in many biomes are left out. Each
    // biome keeps a rate of its own.
    internal static class NaughtyListDrops
    {
        /// <summary>
        /// Holds only a sign per prefab, positive for Deep North and negative for Ashlands.
        /// ChanceFor reads the percent from config on every call, so changed settings apply without
        /// a rebuild.
        /// </summary>
        private static readonly Dictionary<string, float> Chance = new Dictionary<string, float>();
        private static ConfigEntry<float> _deepNorth;
        private static ConfigEntry<float> _ashlands;
        private static ZNetScene _builtFor;

        public static void BindConfig(ConfigFile cfg)
        {
            var locked = new ConfigurationManagerAttributes {IsAdminOnly = true};
            _deepNorth = cfg.Bind("Krampus", "Naughty list drop chance, Deep North (percent)", 1.0f,
                new ConfigDescription("Chance that a creature which spawns in the Deep North drops a naughty list (Krampus' summon key).", new AcceptableValueRange<float>(0f, 100f), locked));
            _ashlands = cfg.Bind("Krampus", "Naughty list drop chance, Ashlands (percent)", 0.5f,
                new ConfigDescription("Chance that a creature which spawns in the Ashlands drops a naughty list.", new AcceptableValueRange<float>(0f, 100f), locked));
        }

        /// <summary>
        /// Counts set bits; each pass clears the lowest one, e.g. 0b1010 takes two passes and gives
        /// 2.
        /// </summary>
        private static int BiomeCount(Heightmap.Biome b)
        {
            int n = 0;
            for (uint u = (uint)b; u != 0; u &= u - 1)
                n++;
            return n;
        }

        private static void Build()
        {
            // Cached per ZNetScene instance; a new scene, such as another world, triggers a
            // rebuild.
            if (_builtFor != null && _builtFor == ZNetScene.instance) return;

            var lists = new List<SpawnSystemList>();
            foreach (SpawnSystem spawnSystem in Object.FindObjectsOfType<SpawnSystem>())
                if (spawnSystem != null && spawnSystem.m_spawnLists != null) lists.AddRange(spawnSystem.m_spawnLists);
            // No lists yet: the world is still loading, so leave it for the next kill's rebuild.
            if (lists.Count == 0) return;

            Chance.Clear();
            var deepNorth = new HashSet<string>();
            var ashlands = new HashSet<string>();
            // Distinct drops a list shared by several spawn systems, so its entries are walked
            // once.
            foreach (SpawnSystemList list in lists.Distinct())
            {
                if (list?.m_spawners == null) continue;
                // Only enabled entries set for fewer than four biomes count; four or more counts
                // as widespread and is left out.
                foreach (SpawnSystem.SpawnData sp in list.m_spawners)
                    if (sp != null && sp.m_enabled && sp.m_prefab != null && BiomeCount(sp.m_biome) < 4)
                    {
                        if ((sp.m_biome & Heightmap.Biome.DeepNorth) != 0) deepNorth.Add(sp.m_prefab.name);
                        if ((sp.m_biome & Heightmap.Biome.AshLands) != 0) ashlands.Add(sp.m_prefab.name);
                    }
            }
            // An Ashlands creature that is also a Deep North one keeps the higher rate, so Deep
            // North goes in last.
            foreach (string p in ashlands) Chance[p] = -1f;
            foreach (string p in deepNorth) Chance[p] = 1f;
            _builtFor = ZNetScene.instance;
            // Names are sorted for the log; the Ashlands line leaves out those Deep North already
            // claimed.
            Jotunn.Logger.LogInfo("Yuletide naughty list drops: Deep North (" + deepNorth.Count + "): " + string.Join(", ", deepNorth.OrderBy(x => x).ToArray()));
            Jotunn.Logger.LogInfo("Yuletide naughty list drops: Ashlands (" + ashlands.Count(x => !deepNorth.Contains(x)) + "): " + string.Join(", ", ashlands.Where(x => !deepNorth.Contains(x)).OrderBy(x => x).ToArray()));
        }

        internal static float ChanceFor(string prefabName)
        {
            Build();
            // Unknown prefabs get 0. Before BindConfig runs, the fallbacks 1 and 0.5 match the
            // bound defaults.
            return !Chance.TryGetValue(prefabName, out float chance) ? 0f : chance > 0f ? _deepNorth?.Value ?? 1f : _ashlands?.Value ?? 0.5f;
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class DropPatch
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                if (__instance == null || __result == null) return;
                try
                {
                    Character c = __instance.GetComponent<Character>();
                    // Bosses and tamed creatures never drop a list.
                    if (c == null || c.IsBoss() || c.IsTamed()) return;
                    float chance = ChanceFor(Utils.GetPrefabName(__instance.gameObject));
                    // Chance is a percent: at 1.0 a drop needs Random.value below 0.01, about one
                    // kill in a hundred.
                    if (chance <= 0f || Random.value * 100f >= chance) return;
                    GameObject key = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("YuleNaughtyList") : null;
                    // One list is added alongside the normal drops; a missing item prefab just
                    // means no list.
                    if (key != null) __result.Add(new KeyValuePair<GameObject, int>(key, 1));
                }
                catch (System.Exception e)
                {
                    // The exception is logged and swallowed, so the creature's normal drops still
                    // go out.
                    Jotunn.Logger.LogWarning("Yuletide: naughty list drop failed. " + e.Message);
                }
            }
        }
    }
}
