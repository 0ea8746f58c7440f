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

        /// <summary>
        /// fixReference is ignored here; in Jotunn it makes mock references in the prefab be
        /// replaced with the game's own assets.
        /// </summary>
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Location = exteriorPrefab.GetOrAddComponent<Location>();
            Location.m_exteriorRadius = locationConfig.ExteriorRadius;
            Location.m_clearArea = locationConfig.ClearArea;
            ZoneLocation = locationConfig.GetZoneLocation(exteriorPrefab.name);
            ZoneLocation.m_prefab = new SoftReference<GameObject>(exteriorPrefab);
        }
    }
}
