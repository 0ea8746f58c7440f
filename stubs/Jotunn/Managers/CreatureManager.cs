// Stand-in for Jotunn's CreatureManager: the mod's creatures, registered with ZNetScene, their drops looked up,
// and their spawn entries in one SpawnSystemList that every SpawnSystem takes in when it wakes.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        // Once, when the game's creatures first become available for cloning.
        public static event Action OnVanillaCreaturesAvailable;
        // After each ZNetScene has taken in the custom creatures, i.e. on every world load.
        public static event Action OnCreaturesRegistered;

        private readonly List<CustomCreature> _creatures = new List<CustomCreature>();
        private SpawnSystemList _spawnList;

        // Holds the spawn entries of every custom creature.
        private SpawnSystemList SpawnList
        {
            get
            {
                if (_spawnList == null)
                {
                    var holder = new GameObject("JotunnSpawnList");
                    holder.transform.SetParent(PrefabManager.Instance.Container, false);
                    _spawnList = holder.AddComponent<SpawnSystemList>();
                }
                return _spawnList;
            }
        }

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || !customCreature.IsValid())
            {
                Logger.LogWarning("Creature not added: it has no prefab");
                return false;
            }
            if (GetCreature(customCreature.Prefab.name) != null)
            {
                Logger.LogWarning($"Creature {customCreature.Prefab.name} not added: one of that name is already added");
                return false;
            }
            _creatures.Add(customCreature);
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            SpawnList.m_spawners.AddRange(customCreature.Spawns);
            return true;
        }

        public CustomCreature GetCreature(string name)
        {
            return _creatures.Find(creature => creature.Prefab != null && creature.Prefab.name == name);
        }

        // A custom creature's prefab, or null when no creature of that name was added.
        public GameObject GetCreaturePrefab(string name)
        {
            return GetCreature(name)?.Prefab;
        }

        internal static void InvokeOnVanillaCreaturesAvailable() => Main.SafeInvoke(OnVanillaCreaturesAvailable, nameof(OnVanillaCreaturesAvailable));

        // Drops whose items were missing when the creature was made are looked up again.
        internal void RegisterAll()
        {
            foreach (CustomCreature creature in _creatures)
            {
                if (creature.DropsMissing)
                {
                    creature.ApplyDrops(true);
                }
            }
            Main.SafeInvoke(OnCreaturesRegistered, nameof(OnCreaturesRegistered));
        }

        internal void AddSpawnList(SpawnSystem spawnSystem)
        {
            if (_creatures.Count > 0 && !spawnSystem.m_spawnLists.Contains(SpawnList))
            {
                spawnSystem.m_spawnLists.Add(SpawnList);
            }
        }
    }
}
