// Stand-in for Jotunn's CustomVegetation: a prefab with the ZoneVegetation entry that scatters it over the world.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomVegetation
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneVegetation Vegetation { get; }
        public string Name => Prefab.name;

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig vegetationConfig)
        {
            Prefab = prefab;
            Vegetation = vegetationConfig.GetZoneVegetation(prefab);
        }
    }
}
