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
        // Whether the prefab still holds placeholder references to vanilla assets; this stand-in keeps none.
        public bool FixReference { get; }

        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig vegetationConfig)
        {
            Prefab = prefab;
            FixReference = fixReference;
            Vegetation = vegetationConfig.GetZoneVegetation(prefab);
        }
    }
}
