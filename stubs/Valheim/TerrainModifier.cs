// Stand-in for the game's TerrainModifier: levels, smooths and paints the ground around it while it is active.
using System.Collections.Generic;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset
    }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_playerModifiction;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;

    private void OnEnable()
    {
        s_instances.Add(this);
        s_instances.Sort((a, b) => a.m_sortOrder.CompareTo(b.m_sortOrder));
    }

    private void OnDisable()
    {
        s_instances.Remove(this);
    }

    private float Distance(Vector3 point)
    {
        Vector3 local = Quaternion.Inverse(transform.rotation) * (point - transform.position);
        return m_square ? Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.z)) : new Vector2(local.x, local.z).magnitude;
    }

    // The ground height at a point once every active modifier has levelled or smoothed it, in sort order.
    public static float ApplyToHeight(Vector3 point, float height)
    {
        foreach (TerrainModifier mod in s_instances)
        {
            if (!mod.m_level && !mod.m_smooth)
            {
                continue;
            }
            float target = mod.transform.position.y + mod.m_levelOffset;
            float d = mod.Distance(point);
            float levelRadius = mod.m_level ? mod.m_levelRadius : 0f;
            if (mod.m_level && d <= levelRadius)
            {
                height = target;
            }
            else if (mod.m_smooth && d < mod.m_smoothRadius && mod.m_smoothRadius > levelRadius)
            {
                // Heights are worked out per query from the active list here; the game instead
                // applies each modifier to a heightmap's height samples when it regenerates.
                // Example: level radius 2, smooth radius 4, power 3, point at distance 3: t is 0.5
                // and keep is 0.875, so seven eighths of the old height stays.
                float t = (d - levelRadius) / (mod.m_smoothRadius - levelRadius);
                float keep = 1f - Mathf.Pow(1f - t, Mathf.Max(0.01f, mod.m_smoothPower));
                height = Mathf.Lerp(target, height, keep);
            }
        }
        return height;
    }

    // The paint on the ground at a point: the last active modifier that paints there, or null for natural ground.
    public static PaintType? GetPaint(Vector3 point)
    {
        PaintType? paint = null;
        foreach (TerrainModifier mod in s_instances)
        {
            if (!mod.m_paintCleared || mod.Distance(point) > mod.m_paintRadius)
            {
                continue;
            }
            if (mod.m_paintHeightCheck && Mathf.Abs(point.y - mod.transform.position.y) > 1f)
            {
                continue;
            }
            paint = mod.m_paintType == PaintType.Reset ? (PaintType?)null : mod.m_paintType;
        }
        return paint;
    }
}
