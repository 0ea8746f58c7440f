// Stand-in for the game's main scene asset: what its singletons hold when the scene loads (filled from the vanilla table).
using System.Collections.Generic;
using UnityEngine;

public static class MainScene
{
    // ZNetScene.m_prefabs and m_nonNetViewPrefabs
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<GameObject> NonNetViewPrefabs = new List<GameObject>();

    // ObjectDB.m_items, m_recipes and m_StatusEffects
    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();

    // RandEventSystem.m_events
    public static readonly List<RandomEvent> Events = new List<RandomEvent>();

    // ZoneSystem.m_locations and m_vegetation
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();
    public static readonly List<ZoneSystem.ZoneVegetation> Vegetation = new List<ZoneSystem.ZoneVegetation>();

    // EnvMan.m_environments and m_biomes
    public static readonly List<EnvSetup> Environments = new List<EnvSetup>();
    public static readonly List<BiomeEnvSetup> Biomes = new List<BiomeEnvSetup>();

    // the world's spawn list (SpawnSystemList.m_spawners)
    public static readonly List<SpawnSystem.SpawnData> Spawners = new List<SpawnSystem.SpawnData>();
}
