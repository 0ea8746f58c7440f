// Stand-in for the game's EffectArea: a trigger volume that marks its space as heat, fire, a player base, monster-free and so on.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    [NonSerialized]
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private bool Contains(Vector3 point, float radius)
    {
        Collider c = m_collider != null ? m_collider : GetComponent<Collider>();
        if (c == null || !c.enabled)
        {
            return false;
        }
        if (c is SphereCollider sphere)
        {
            Vector3 s = transform.lossyScale;
            float r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            return Vector3.Distance(transform.TransformPoint(sphere.center), point) <= r + radius;
        }
        Bounds bounds = c.bounds;
        bounds.Expand(radius * 2f);
        return bounds.Contains(point);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area != null && (area.m_type & type) != 0 && area.gameObject.activeInHierarchy && area.Contains(p, radius))
            {
                return area;
            }
        }
        return null;
    }
}
