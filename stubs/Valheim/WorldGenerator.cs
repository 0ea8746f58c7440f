// Stand-in for the game's WorldGenerator: a plain deterministic terrain from the world seed, with biomes by distance and height.
using UnityEngine;

public class WorldGenerator
{
    public const float worldSize = 10000f;
    public const float waterEdge = 10500f;
    public const float waterLevel = 30f;

    private static WorldGenerator m_instance;

    private readonly int m_seed;

    public static WorldGenerator instance => m_instance;

    private WorldGenerator(World world)
    {
        m_seed = world.m_seed;
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public int GetSeed()
    {
        return m_seed;
    }

    // Value noise in [0, 1] on a unit lattice, smoothly interpolated.
    private float Noise(float x, float y, int channel)
    {
        int ix = Mathf.FloorToInt(x);
        int iy = Mathf.FloorToInt(y);
        float fx = x - ix;
        float fy = y - iy;
        float a = Lattice(ix, iy, channel);
        float b = Lattice(ix + 1, iy, channel);
        float c = Lattice(ix, iy + 1, channel);
        float d = Lattice(ix + 1, iy + 1, channel);
        float sx = fx * fx * (3f - 2f * fx);
        float sy = fy * fy * (3f - 2f * fy);
        return Mathf.Lerp(Mathf.Lerp(a, b, sx), Mathf.Lerp(c, d, sx), sy);
    }

    private float Lattice(int x, int y, int channel)
    {
        unchecked
        {
            uint h = (uint)m_seed * 0x9E3779B1u;
            h ^= (uint)x * 0x85EBCA77u;
            h = (h << 13) | (h >> 19);
            h ^= (uint)y * 0xC2B2AE3Du;
            h ^= (uint)channel * 0x27D4EB2Fu;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / (float)0xFFFFFF;
        }
    }

    private float Fbm(float x, float y, int channel)
    {
        return Noise(x, y, channel) * 0.5f + Noise(x * 2.03f, y * 2.03f, channel + 17) * 0.3f + Noise(x * 4.01f, y * 4.01f, channel + 31) * 0.2f;
    }

    public float GetHeight(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        // Heights and biomes come from this stub's own hash noise, so a seed gives different
        // terrain here than it does in the game.
        float land = 38f + 28f * (Fbm(wx / 1000f, wy / 1000f, 1) - 0.5f);
        if (r < 400f)
        {
            // The spawn around the world centre is always dry land.
            land = Mathf.Lerp(Mathf.Max(land, 36f), land, Mathf.Clamp01((r - 200f) / 200f));
        }
        float detail = 6f * (Noise(wx / 120f, wy / 120f, 2) - 0.5f) + 1.5f * (Noise(wx / 30f, wy / 30f, 3) - 0.5f);
        float m = Fbm(wx / 1600f, wy / 1600f, 4);
        float mountain = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.68f, m)) * 60f
            + Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.72f, 0.95f, m)) * 70f;
        float height = land + detail + mountain;
        if (r > worldSize)
        {
            height = Mathf.Lerp(height, -100f, Mathf.Clamp01((r - worldSize) / (waterEdge - worldSize)));
        }
        return height;
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        return GetBiome(point.x, point.z);
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r > worldSize)
        {
            return Heightmap.Biome.Ocean;
        }
        float height = GetHeight(wx, wy);
        if (height < waterLevel - oceanLevel * 100f || (waterAlwaysOcean && height <= waterLevel))
        {
            return Heightmap.Biome.Ocean;
        }
        float wobble = 600f * (Noise(wx / 2000f, wy / 2000f, 5) - 0.5f);
        if (wy > 4000f + wobble)
        {
            return Heightmap.Biome.DeepNorth;
        }
        if (wy < -4000f + wobble)
        {
            return Heightmap.Biome.AshLands;
        }
        if (height > 80f)
        {
            return Heightmap.Biome.Mountain;
        }
        float ring = r + wobble * 0.5f;
        float kind = Noise(wx / 700f, wy / 700f, 6);
        if (ring < 1000f)
        {
            return Heightmap.Biome.Meadows;
        }
        if (ring < 3000f)
        {
            if (kind > 0.7f)
            {
                return Heightmap.Biome.Meadows;
            }
            return height < 34f && kind < 0.35f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        }
        if (ring < 5000f)
        {
            return kind < 0.35f ? Heightmap.Biome.Swamp : kind < 0.7f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        }
        if (ring < 8000f)
        {
            return kind > 0.5f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        }
        return Heightmap.Biome.Mistlands;
    }

    public Heightmap.BiomeArea GetBiomeArea(Vector3 point)
    {
        Heightmap.Biome biome = GetBiome(point);
        const float edge = 32f;
        bool same = GetBiome(point.x + edge, point.z) == biome && GetBiome(point.x - edge, point.z) == biome
            && GetBiome(point.x, point.z + edge) == biome && GetBiome(point.x, point.z - edge) == biome;
        return same ? Heightmap.BiomeArea.Median : Heightmap.BiomeArea.Edge;
    }

    // How wooded a point is, in [0, 1]; forests lie where it is high.
    public float GetForestFactor(Vector3 pos)
    {
        return Fbm(pos.x / 250f, pos.z / 250f, 7);
    }
}
