// Stand-in for Jotunn's CustomCreature: a clone of a vanilla creature with its name, drops (CharacterDrop)
// and spawn entries (SpawnSystem.SpawnData) from its config.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        // Null when the base creature was not found.
        public GameObject Prefab { get; }
        internal List<SpawnSystem.SpawnData> Spawns { get; } = new List<SpawnSystem.SpawnData>();
        internal CreatureConfig Config { get; }
        // Set while a drop's item could not be found; registration tries those again.
        internal bool DropsMissing { get; private set; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Config = creatureConfig;
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (Prefab == null)
            {
                Logger.LogError($"CustomCreature {name}: base creature '{basePrefabName}' not found");
                return;
            }
            Character character = Prefab.GetComponent<Character>();
            if (character != null && !string.IsNullOrEmpty(creatureConfig.Name))
            {
                character.m_name = creatureConfig.Name;
            }
            if (creatureConfig.DropConfigs != null && creatureConfig.DropConfigs.Length > 0)
            {
                ApplyDrops(false);
            }
            foreach (SpawnConfig spawn in creatureConfig.SpawnConfigs ?? new SpawnConfig[0])
            {
                Spawns.Add(SpawnData(spawn));
            }
        }

        public bool IsValid() => Prefab != null;

        // The config's drops replace the base creature's; drops whose item is not known yet are left out.
        internal void ApplyDrops(bool warnMissing)
        {
            var drops = new List<CharacterDrop.Drop>();
            DropsMissing = false;
            foreach (DropConfig config in Config.DropConfigs)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(config.Item);
                if (item == null)
                {
                    DropsMissing = true;
                    if (warnMissing)
                    {
                        Logger.LogWarning($"{Prefab.name}: drop item '{config.Item}' not found, left out");
                    }
                    continue;
                }
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = config.MinAmount,
                    m_amountMax = config.MaxAmount,
                    m_chance = config.Chance / 100f,
                    m_levelMultiplier = config.LevelMultiplier,
                });
            }
            Prefab.GetOrAddComponent<CharacterDrop>().m_drops = drops;
        }

        private SpawnSystem.SpawnData SpawnData(SpawnConfig config)
        {
            return new SpawnSystem.SpawnData
            {
                m_name = string.IsNullOrEmpty(config.Name) ? Prefab.name : config.Name,
                m_enabled = true,
                m_prefab = Prefab,
                m_biome = config.Biome,
                m_spawnChance = config.SpawnChance,
                m_spawnInterval = config.SpawnInterval,
                m_spawnDistance = config.SpawnDistance,
                m_maxSpawned = config.MaxSpawned,
                m_groupSizeMin = config.MinGroupSize,
                m_groupSizeMax = config.MaxGroupSize,
                m_groupRadius = config.GroupRadius,
                m_spawnAtDay = config.SpawnAtDay,
                m_spawnAtNight = config.SpawnAtNight,
                m_inForest = config.SpawnInForest,
                m_outsideForest = config.SpawnOutsideForest,
                m_minAltitude = config.MinAltitude,
                m_maxAltitude = config.MaxAltitude,
                m_minTilt = config.MinTilt,
                m_minLevel = config.MinLevel,
                m_maxLevel = config.MaxLevel,
                m_requiredEnvironments = new List<string>(config.RequiredEnvironments ?? new List<string>()),
            };
        }
    }
}
