// Stand-in for Jotunn's CreatureConfig, DropConfig and SpawnConfig: a creature's name, its drops and its spawns.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public string Name { get; set; }
        public DropConfig[] DropConfigs { get; set; } = new DropConfig[0];
        public SpawnConfig[] SpawnConfigs { get; set; } = new SpawnConfig[0];
    }

    public class DropConfig
    {
        public string Item { get; set; }
        public int MinAmount { get; set; } = 1;
        public int MaxAmount { get; set; } = 1;
        // A percentage, 0 to 100.
        public float Chance { get; set; } = 100f;
        public bool LevelMultiplier { get; set; } = true;
    }

    public class SpawnConfig
    {
        public string Name { get; set; }
        public Heightmap.Biome Biome { get; set; }
        public float SpawnChance { get; set; } = 100f;
        public float SpawnInterval { get; set; } = 90f;
        public float SpawnDistance { get; set; } = 10f;
        public int MaxSpawned { get; set; } = 1;
        public int MinGroupSize { get; set; } = 1;
        public int MaxGroupSize { get; set; } = 1;
        public float GroupRadius { get; set; } = 3f;
        public bool SpawnAtDay { get; set; } = true;
        public bool SpawnAtNight { get; set; } = true;
        public bool SpawnInForest { get; set; } = true;
        public bool SpawnOutsideForest { get; set; } = true;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MinTilt { get; set; }
        public int MinLevel { get; set; } = 1;
        public int MaxLevel { get; set; } = 1;
        public List<string> RequiredEnvironments { get; set; } = new List<string>();
    }
}
