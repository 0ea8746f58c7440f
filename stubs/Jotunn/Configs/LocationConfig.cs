// Stand-in for Jotunn's LocationConfig: where and how often a location is placed, as the game's ZoneLocation holds it.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public int Quantity { get; set; } = 1;
        public bool Priotized { get; set; }
        public bool Unique { get; set; }
        public string Group { get; set; } = "";
        public float MinDistanceFromSimilar { get; set; }
        public bool InForest { get; set; }
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float ExteriorRadius { get; set; } = 10f;
        public bool ClearArea { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public bool SlopeRotation { get; set; }
        public bool RandomRotation { get; set; } = true;

        public LocationConfig()
        {
        }

        // Starts from a vanilla location's placement.
        public LocationConfig(ZoneSystem.ZoneLocation zoneLocation)
        {
            Biome = zoneLocation.m_biome;
            BiomeArea = zoneLocation.m_biomeArea;
            Quantity = zoneLocation.m_quantity;
            Priotized = zoneLocation.m_prioritized;
            Unique = zoneLocation.m_unique;
            Group = zoneLocation.m_group;
            MinDistanceFromSimilar = zoneLocation.m_minDistanceFromSimilar;
            InForest = zoneLocation.m_inForest;
            MinAltitude = zoneLocation.m_minAltitude;
            MaxAltitude = zoneLocation.m_maxAltitude;
            ExteriorRadius = zoneLocation.m_exteriorRadius;
            ClearArea = zoneLocation.m_clearArea;
            MaxTerrainDelta = zoneLocation.m_maxTerrainDelta;
            SlopeRotation = zoneLocation.m_slopeRotation;
            RandomRotation = zoneLocation.m_randomRotation;
        }

        internal ZoneSystem.ZoneLocation GetZoneLocation(string prefabName)
        {
            // Unlike Jotunn's config, min and max distance and the other ZoneLocation fields that
            // config also carries are not set here.
            return new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = prefabName,
                m_biome = Biome,
                m_biomeArea = BiomeArea,
                m_quantity = Quantity,
                m_prioritized = Priotized,
                m_unique = Unique,
                m_group = Group,
                m_minDistanceFromSimilar = MinDistanceFromSimilar,
                m_inForest = InForest,
                m_minAltitude = MinAltitude,
                m_maxAltitude = MaxAltitude,
                m_exteriorRadius = ExteriorRadius,
                m_clearArea = ClearArea,
                m_maxTerrainDelta = MaxTerrainDelta,
                m_slopeRotation = SlopeRotation,
                m_randomRotation = RandomRotation,
            };
        }
    }
}
