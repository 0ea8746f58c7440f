// Stand-in for the game's Heightmap: the terrain object, its biome flags and areas, and the cultivated-ground test.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = Meadows | Swamp | Mountain | BlackForest | Plains | AshLands | DeepNorth | Ocean | Mistlands
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = Edge | Median
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static Biome FindBiome(Vector3 point)
    {
        // The stub asks the world generator directly. The game instead asks the heightmap found at
        // the point, and gives None where no heightmap is found.
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    // The one terrain covers the whole world.
    public static Heightmap FindHeightmap(Vector3 point)
    {
        return s_heightmaps.Count > 0 ? s_heightmaps[0] : null;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        return TerrainModifier.GetPaint(worldPos) == TerrainModifier.PaintType.Cultivate;
    }
}
