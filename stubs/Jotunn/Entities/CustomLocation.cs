// Stand-in for Jotunn's CustomLocation: a location prefab with its Location component and the ZoneLocation
// entry that places it.
using Jotunn.Configs;
using Jotunn.Extensions;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
        public string Name => Prefab.name;
        // Whether the prefab still holds placeholder references to vanilla assets; this stand-in keeps none.
        public bool FixReference { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            FixReference = fixReference;
            Location = exteriorPrefab.GetOrAddComponent<Location>();
            Location.m_exteriorRadius = locationConfig.ExteriorRadius;
            Location.m_clearArea = locationConfig.ClearArea;
            ZoneLocation = locationConfig.GetZoneLocation(exteriorPrefab.name);
            ZoneLocation.m_prefab = new SoftReference<GameObject>(exteriorPrefab);
        }
    }
}
