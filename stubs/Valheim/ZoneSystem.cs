// Stand-in for the game's ZoneSystem: 64 m zones loaded around the player with their vegetation and locations, ground height and global keys.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>
/// Update loads the zones within m_activeArea of the local player, or of ZNet's reference point,
/// into a set that is only ever added to. Each new zone gets its one pre-chosen location instance,
/// if GenerateLocations picked one, plus seeded vegetation. Nothing here builds terrain, which the
/// game's ZoneSystem does for every zone it loads.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public int m_hash;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_unique;
        public string m_group = "";
        public float m_minDistanceFromSimilar;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_interiorRadius = 10f;
        public float m_exteriorRadius = 10f;
        public bool m_clearArea = true;
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_terrainDeltaRadius;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public bool m_snapToWater;
        public float m_groundOffset;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
        public bool m_inForest;
        public float m_forestTresholdMin;
        public float m_forestTresholdMax = 1f;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private static ZoneSystem s_instance;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public int m_activeArea = 1;

    private readonly Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
    private readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();
    private readonly List<GameObject> m_spawnedVegetation = new List<GameObject>();
    private readonly List<string> m_globalKeys = new List<string>();
    private bool m_locationsGenerated;

    public static ZoneSystem instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        if (m_locations.Count == 0)
        {
            m_locations.AddRange(MainScene.Locations);
        }
        if (m_vegetation.Count == 0)
        {
            m_vegetation.AddRange(MainScene.Vegetation);
        }
        SetupLocations();
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
            Physics.GroundHeight = null;
        }
    }

    // Makes the location list ready for placement: every location is found by its prefab name hash.
    public void SetupLocations()
    {
        UpdateLocationHashes();
    }

    private void UpdateLocationHashes()
    {
        m_locationsByHash.Clear();
        foreach (ZoneLocation location in m_locations)
        {
            if (string.IsNullOrEmpty(location.m_prefabName) && location.m_prefab.IsValid)
            {
                location.m_prefabName = location.m_prefab.ToString();
            }
            location.m_hash = location.m_prefabName.GetStableHashCode();
            m_locationsByHash[location.m_hash] = location;
        }
    }

    private void Update()
    {
        if (WorldGenerator.instance == null)
        {
            return;
        }
        if (!m_locationsGenerated)
        {
            // This runs on the first Update that finds a WorldGenerator, once per session. The
            // game instead saves its location instances with the world and generates them only
            // when the world has none.
            GenerateLocations();
            m_locationsGenerated = true;
        }
        Vector3 reference = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
            : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
        Vector2i center = GetZone(reference);
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
        {
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                Vector2i zone = new Vector2i(x, y);
                if (!m_loadedZones.Contains(zone))
                {
                    LoadZone(zone);
                }
            }
        }
    }

    public Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize);
        int y = Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize);
        return new Vector2i(x, y);
    }

    public Vector3 GetZonePos(Vector2i id)
    {
        return new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return IsZoneLoaded(GetZone(point));
    }

    public bool IsZoneLoaded(Vector2i zone)
    {
        return m_loadedZones.Contains(zone);
    }

    private void LoadZone(Vector2i zone)
    {
        m_loadedZones.Add(zone);
        System.Random rng = new System.Random(WorldGenerator.instance.GetSeed() ^ zone.GetHashCode());
        if (m_locationInstances.TryGetValue(zone, out LocationInstance li) && !li.m_placed)
        {
            li.m_placed = true;
            Vector3 pos = li.m_position;
            pos.y = GetGroundHeight(pos);
            Quaternion rot = li.m_location.m_randomRotation ? Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) : Quaternion.identity;
            SpawnLocation(li.m_location, rng.Next(), pos, rot, SpawnMode.Full, null, false);
        }
        PlaceVegetation(zone, rng);
    }

    private void PlaceVegetation(Vector2i zone, System.Random rng)
    {
        Vector3 zoneCenter = GetZonePos(zone);
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null)
            {
                continue;
            }
            float count = Mathf.Lerp(veg.m_min, veg.m_max, (float)rng.NextDouble());
            int whole = Mathf.FloorToInt(count);
            if (rng.NextDouble() < count - whole)
            {
                whole++;
            }
            for (int i = 0; i < whole; i++)
            {
                Vector3 groupCenter = zoneCenter + new Vector3(((float)rng.NextDouble() - 0.5f) * m_zoneSize, 0f, ((float)rng.NextDouble() - 0.5f) * m_zoneSize);
                int groupSize = rng.Next(veg.m_groupSizeMin, Mathf.Max(veg.m_groupSizeMin, veg.m_groupSizeMax) + 1);
                for (int g = 0; g < groupSize; g++)
                {
                    float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                    float dist = (float)rng.NextDouble() * veg.m_groupRadius;
                    Vector3 p = groupCenter + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                    TryPlaceVegetation(veg, p, rng);
                }
            }
        }
    }

    private void TryPlaceVegetation(ZoneVegetation veg, Vector3 p, System.Random rng)
    {
        WorldGenerator wg = WorldGenerator.instance;
        if ((wg.GetBiome(p) & veg.m_biome) == 0 || (wg.GetBiomeArea(p) & veg.m_biomeArea) == 0)
        {
            return;
        }
        p.y = GetGroundHeight(p);
        float altitude = p.y - m_waterLevel;
        if (altitude < veg.m_minAltitude || altitude > veg.m_maxAltitude)
        {
            return;
        }
        Vector3 normal = GroundNormal(p);
        float tilt = Vector3.Angle(normal, Vector3.up);
        if (tilt < veg.m_minTilt || tilt > veg.m_maxTilt)
        {
            return;
        }
        if (veg.m_terrainDeltaRadius > 0f)
        {
            float delta = TerrainDelta(p, veg.m_terrainDeltaRadius);
            if (delta < veg.m_minTerrainDelta || delta > veg.m_maxTerrainDelta)
            {
                return;
            }
        }
        if (veg.m_inForest)
        {
            float forest = wg.GetForestFactor(p);
            if (forest < veg.m_forestTresholdMin || forest > veg.m_forestTresholdMax)
            {
                return;
            }
        }
        if (veg.m_blockCheck && Physics.OverlapSphere(p + Vector3.up, 0.8f, Physics.AllLayers, QueryTriggerInteraction.Ignore).Length > 0)
        {
            return;
        }
        if (veg.m_snapToWater)
        {
            p.y = m_waterLevel;
        }
        p.y += veg.m_groundOffset;
        Quaternion rot = Quaternion.Euler(((float)rng.NextDouble() - 0.5f) * 2f * veg.m_randTilt, (float)rng.NextDouble() * 360f,
            ((float)rng.NextDouble() - 0.5f) * 2f * veg.m_randTilt);
        if (rng.NextDouble() < veg.m_chanceToUseGroundTilt)
        {
            rot = Quaternion.FromToRotation(Vector3.up, normal) * rot;
        }
        GameObject go = Instantiate(veg.m_prefab, p, rot);
        go.name = veg.m_prefab.name;
        float scale = Mathf.Lerp(veg.m_scaleMin, veg.m_scaleMax, (float)rng.NextDouble());
        go.transform.localScale = veg.m_prefab.transform.localScale * scale;
        m_spawnedVegetation.Add(go);
    }

    private Vector3 GroundNormal(Vector3 p)
    {
        const float e = 0.5f;
        float hx = GetGroundHeight(p + new Vector3(e, 0f, 0f)) - GetGroundHeight(p - new Vector3(e, 0f, 0f));
        float hz = GetGroundHeight(p + new Vector3(0f, 0f, e)) - GetGroundHeight(p - new Vector3(0f, 0f, e));
        return new Vector3(-hx, 2f * e, -hz).normalized;
    }

    private float TerrainDelta(Vector3 center, float radius)
    {
        float min = float.MaxValue;
        float max = float.MinValue;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            float h = GetGroundHeight(center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            min = Mathf.Min(min, h);
            max = Mathf.Max(max, h);
        }
        return max - min;
    }

    // Picks the zones of each location's instances across the world, prioritized locations first.
    public void GenerateLocations()
    {
        UpdateLocationHashes();
        m_locationInstances.Clear();
        WorldGenerator wg = WorldGenerator.instance;
        List<ZoneLocation> order = new List<ZoneLocation>(m_locations);
        order.Sort((a, b) => b.m_prioritized.CompareTo(a.m_prioritized));
        foreach (ZoneLocation location in order)
        {
            if (!location.m_enable || location.m_quantity <= 0 || !location.m_prefab.IsValid)
            {
                continue;
            }
            System.Random rng = new System.Random(wg.GetSeed() ^ location.m_hash);
            int placed = 0;
            int attempts = location.m_quantity * 40 + 200;
            float maxRange = location.m_maxDistance > 0f ? location.m_maxDistance : WorldGenerator.worldSize;
            for (int i = 0; i < attempts && placed < location.m_quantity; i++)
            {
                float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                float range = Mathf.Lerp(location.m_minDistance, maxRange, Mathf.Sqrt((float)rng.NextDouble()));
                Vector2i zone = GetZone(new Vector3(Mathf.Cos(angle) * range, 0f, Mathf.Sin(angle) * range));
                if (m_locationInstances.ContainsKey(zone))
                {
                    continue;
                }
                Vector3 p = GetZonePos(zone) + new Vector3(((float)rng.NextDouble() - 0.5f) * m_zoneSize * 0.5f, 0f, ((float)rng.NextDouble() - 0.5f) * m_zoneSize * 0.5f);
                if ((wg.GetBiome(p) & location.m_biome) == 0 || (wg.GetBiomeArea(p) & location.m_biomeArea) == 0)
                {
                    continue;
                }
                float height = wg.GetHeight(p.x, p.z);
                float altitude = height - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)
                {
                    continue;
                }
                p.y = height;
                float delta = TerrainDelta(p, location.m_exteriorRadius);
                if (delta < location.m_minTerrainDelta || delta > location.m_maxTerrainDelta)
                {
                    continue;
                }
                if (location.m_inForest)
                {
                    float forest = wg.GetForestFactor(p);
                    if (forest < location.m_forestTresholdMin || forest > location.m_forestTresholdMax)
                    {
                        continue;
                    }
                }
                if (HaveSimilarNear(location, p))
                {
                    continue;
                }
                m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = p };
                placed++;
                if (location.m_unique)
                {
                    break;
                }
            }
        }
    }

    private bool HaveSimilarNear(ZoneLocation location, Vector3 p)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            bool similar = li.m_location == location || (!string.IsNullOrEmpty(location.m_group) && li.m_location.m_group == location.m_group);
            if (similar && Utils.DistanceXZ(li.m_position, p) < location.m_minDistanceFromSimilar)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Here seed and mode are ignored and the prefab is instantiated whole. The game's
    /// SpawnLocation uses the seed for the location's random parts and the mode to decide how the
    /// spawned objects are created.
    /// </summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool skipClearArea)
    {
        location.m_prefab.Load();
        try
        {
            GameObject prefab = location.m_prefab.Asset;
            if (prefab == null)
            {
                return null;
            }
            Location component = prefab.GetComponent<Location>();
            if (!skipClearArea && (location.m_clearArea || (component != null && component.m_clearArea)))
            {
                ClearArea(pos, component != null ? component.m_exteriorRadius : location.m_exteriorRadius);
            }
            GameObject root = Instantiate(prefab, pos, rot);
            root.name = prefab.name;
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }
            if (spawnedGhostObjects != null)
            {
                foreach (ZNetView nview in root.GetComponentsInChildren<ZNetView>())
                {
                    spawnedGhostObjects.Add(nview.gameObject);
                }
            }
            return root;
        }
        finally
        {
            location.m_prefab.Release();
        }
    }

    private void ClearArea(Vector3 center, float radius)
    {
        foreach (GameObject veg in m_spawnedVegetation)
        {
            if (veg != null && Utils.DistanceXZ(veg.transform.position, center) < radius)
            {
                ZNetScene.instance.Destroy(veg);
            }
        }
        m_spawnedVegetation.RemoveAll(v => v == null);
    }

    public float GetGroundHeight(Vector3 p)
    {
        float height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        // The height is the generator height passed through terrain modifiers, with no raycast,
        // whereas the game's ZoneSystem raycasts down onto the terrain of loaded zones.
        return TerrainModifier.ApplyToHeight(p, height);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        // This returns true whenever a WorldGenerator exists, even for zones that are not loaded.
        // The game's version reports false when its ray finds no terrain.
        return WorldGenerator.instance != null;
    }

    // The top of whatever is solid under a point: ground, rocks, pieces; characters and triggers are not solid.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        Vector3 origin = new Vector3(p.x, p.y + heightMargin, p.z);
        float best = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, heightMargin + 1000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider != null && hit.collider.GetComponentInParent<Character>() != null)
            {
                continue;
            }
            if (hit.distance < best)
            {
                best = hit.distance;
                height = hit.point.y;
            }
        }
        // This always returns true, keeping the ground height when nothing is hit, whereas the
        // game's GetSolidHeight returns false when its ray hits nothing.
        return true;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        if (!m_globalKeys.Contains(key))
        {
            // Keys are only kept in this local list, whereas the game's SetGlobalKey goes through
            // the server and reaches every peer.
            m_globalKeys.Add(key);
        }
    }
}
