// Stand-in for Jotunn's VegetationConfig: where and how densely a prefab grows, as the game's ZoneVegetation holds it.
namespace Jotunn.Configs
{
    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public bool InForest { get; set; }
        public float ForestThresholdMin { get; set; }
        public float ForestThresholdMax { get; set; } = 1f;
        public float Min { get; set; }
        public float Max { get; set; } = 10f;
        public int GroupSizeMin { get; set; } = 1;
        public int GroupSizeMax { get; set; } = 1;
        public float GroupRadius { get; set; }
        public float MinAltitude { get; set; } = -1000f;
        public float MaxTilt { get; set; } = 90f;
        public bool BlockCheck { get; set; } = true;
        public float ScaleMin { get; set; } = 1f;
        public float ScaleMax { get; set; } = 1f;

        internal ZoneSystem.ZoneVegetation GetZoneVegetation(UnityEngine.GameObject prefab)
        {
            return new ZoneSystem.ZoneVegetation
            {
                m_name = prefab.name,
                m_prefab = prefab,
                m_enable = true,
                m_biome = Biome,
                m_inForest = InForest,
                m_forestTresholdMin = ForestThresholdMin,
                m_forestTresholdMax = ForestThresholdMax,
                m_min = Min,
                m_max = Max,
                m_groupSizeMin = GroupSizeMin,
                m_groupSizeMax = GroupSizeMax,
                m_groupRadius = GroupRadius,
                m_minAltitude = MinAltitude,
                m_maxTilt = MaxTilt,
                m_blockCheck = BlockCheck,
                m_scaleMin = ScaleMin,
                m_scaleMax = ScaleMax,
            };
        }
    }
}
