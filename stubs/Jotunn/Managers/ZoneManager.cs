// Stand-in for Jotunn's ZoneManager: location containers, and the mod's locations and vegetation added to the
// game's ZoneSystem lists each time a ZoneSystem has set up its vanilla locations.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        // Once for each ZoneSystem, when it holds its vanilla locations and before the custom ones join them.
        public static event Action OnVanillaLocationsAvailable;

        private readonly List<CustomLocation> _locations = new List<CustomLocation>();
        private readonly List<CustomVegetation> _vegetation = new List<CustomVegetation>();
        private ZoneSystem _notified;

        // An empty location root, kept asleep in the hidden container.
        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(PrefabManager.Instance.Container, false);
            return container;
        }

        // A sleeping copy of a location prefab, to change without touching the original.
        public GameObject CreateLocationContainer(GameObject gameObject)
        {
            GameObject copy = Object.Instantiate(gameObject, PrefabManager.Instance.Container, false);
            copy.name = gameObject.name;
            return copy;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation?.Prefab == null || GetCustomLocation(customLocation.Name) != null)
            {
                Logger.LogWarning($"Location {customLocation?.Prefab?.name} not added: it is null or one of that name is already added");
                return false;
            }
            _locations.Add(customLocation);
            return true;
        }

        public bool AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation?.Prefab == null || _vegetation.Exists(v => v.Name == customVegetation.Name))
            {
                Logger.LogWarning($"Vegetation {customVegetation?.Prefab?.name} not added: it is null or one of that name is already added");
                return false;
            }
            _vegetation.Add(customVegetation);
            PrefabManager.Instance.AddPrefab(customVegetation.Prefab);
            return true;
        }

        // A custom location's entry, or the ZoneSystem's entry of that prefab name.
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            CustomLocation custom = GetCustomLocation(name);
            if (custom != null)
            {
                return custom.ZoneLocation;
            }
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_locations.Find(l => l.m_prefabName == name) : null;
        }

        private CustomLocation GetCustomLocation(string name) => _locations.Find(l => l.Name == name);

        // Runs each time the ZoneSystem sets up its locations; the custom entries join its lists once.
        internal void RegisterAll(ZoneSystem zoneSystem)
        {
            if (_notified != zoneSystem)
            {
                _notified = zoneSystem;
                Main.SafeInvoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
            }
            foreach (CustomLocation location in _locations)
            {
                if (!zoneSystem.m_locations.Contains(location.ZoneLocation))
                {
                    zoneSystem.m_locations.Add(location.ZoneLocation);
                }
            }
            foreach (CustomVegetation vegetation in _vegetation)
            {
                if (!zoneSystem.m_vegetation.Contains(vegetation.Vegetation))
                {
                    zoneSystem.m_vegetation.Add(vegetation.Vegetation);
                }
            }
        }
    }
}
