// Stand-in for the game's CraftingStation: a named station whose range lets pieces be built and items crafted nearby.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;

    private readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public int GetLevel()
    {
        m_attachedExtensions.RemoveAll(e => e == null);
        return 1 + m_attachedExtensions.Count;
    }

    internal void AddExtension(StationExtension extension)
    {
        if (!m_attachedExtensions.Contains(extension))
        {
            m_attachedExtensions.Add(extension);
        }
    }

    internal void RemoveExtension(StationExtension extension)
    {
        m_attachedExtensions.Remove(extension);
    }

    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }

    public static CraftingStation GetCraftingStation(Vector3 point)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || !station.gameObject.activeInHierarchy)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance < station.m_rangeBuild && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station != null && station.gameObject.activeInHierarchy && station.m_name == name
                && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = range;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || !station.gameObject.activeInHierarchy || station.m_name != name)
            {
                continue;
            }
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }
}
