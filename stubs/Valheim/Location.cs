// Stand-in for the game's Location: the root of a placed location, with its radius, no-build area and cleared ground.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_clearArea = true;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public float GetMaxRadius()
    {
        return Mathf.Max(m_exteriorRadius, m_interiorRadius);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null || !location.m_noBuild || !location.gameObject.activeInHierarchy)
            {
                continue;
            }
            float radius = location.m_noBuildRadiusOverride > 0f ? location.m_noBuildRadiusOverride : location.m_exteriorRadius;
            if (Utils.DistanceXZ(point, location.transform.position) < radius)
            {
                return true;
            }
        }
        return false;
    }

    public static Location GetLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location != null && location.gameObject.activeInHierarchy
                && Utils.DistanceXZ(point, location.transform.position) < location.GetMaxRadius())
            {
                return location;
            }
        }
        return null;
    }
}
