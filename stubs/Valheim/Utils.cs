// Stand-in for the game's Utils: small static helpers (prefab names, the main camera, XZ distance, child search, ids).
using System;
using UnityEngine;

public static class Utils
{
    private static readonly System.Random s_uidRandom = new System.Random();

    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        if (cut >= 0)
        {
            name = name.Substring(0, cut);
        }
        return name.TrimEnd();
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public static long GenerateUID()
    {
        lock (s_uidRandom)
        {
            return s_uidRandom.NextInt64(1L, long.MaxValue);
        }
    }
}
