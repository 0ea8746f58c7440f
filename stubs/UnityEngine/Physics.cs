// Stand-in for UnityEngine's Physics queries: rays and overlaps against active colliders' world bounds and the ground height.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        // Unity's built-in layers first, then the game's own layers.
        private static readonly string[] Names = new string[32]
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "water", "smoke", ""
        };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames ?? new string[0])
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Unity's default: queries see transform changes only after SyncTransforms or a simulation step.
        public static bool autoSyncTransforms;

        public static bool queriesHitTriggers = true;

        // Ground height at a world point (the game's terrain); null means flat ground at y 0.
        public static Func<Vector3, float> GroundHeight;

        private static Collider s_groundCollider;

        // The collider that hits on the ground report: the game's terrain collider when it sets one, else one made here.
        public static Collider GroundCollider
        {
            get
            {
                if (s_groundCollider == null)
                {
                    var go = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
                    Object.DontDestroyOnLoad(go);
                    s_groundCollider = go.AddComponent<GroundSurface>();
                }
                return s_groundCollider;
            }
            set { s_groundCollider = value; }
        }

        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        internal static int SyncGeneration;

        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        // The simulation runs after the FixedUpdate scripts of each fixed step.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.FixedStep += () => Simulate(Time.fixedDeltaTime);
        }

        internal static float Ground(Vector3 at) => GroundHeight != null ? GroundHeight(at) : 0f;

        public static void SyncTransforms()
        {
            SyncGeneration++;
        }

        // One fixed step of the simulation: the bodies move, then every collider takes its transform.
        public static void Simulate(float step)
        {
            SyncGeneration++;
            Bodies.RemoveAll(b => b == null);
            foreach (Rigidbody body in Bodies.ToArray())
            {
                if (body != null && body.gameObject.activeInHierarchy)
                {
                    body.Step(step);
                }
            }
            SyncGeneration++;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            var key = Pair(collider1, collider2);
            if (ignore)
            {
                Ignored.Add(key);
            }
            else
            {
                Ignored.Remove(key);
            }
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // ---- Rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layermask, queryTriggerInteraction).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in Candidates(layerMask, qti))
            {
                // Each collider is hit as its axis-aligned world bounds, so a sphere, capsule,
                // rotated box or mesh reports the point, distance and face normal of that bounding
                // box; Unity tests the collider's real shape.
                if (RayBox(origin, dir, c.bounds, maxDistance, out float t, out Vector3 normal))
                {
                    hits.Add(new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = c });
                }
            }
            if ((layerMask & (1 << TerrainLayer())) != 0 && RayGround(origin, dir, maxDistance, out float g))
            {
                Vector3 p = origin + dir * g;
                hits.Add(new RaycastHit { point = p, normal = GroundNormal(p), distance = g, collider = GroundCollider });
            }
            return hits;
        }

        private static int TerrainLayer()
        {
            return GroundCollider.gameObject.layer;
        }

        // Slab test; a ray that starts inside the box does not hit it, as in Unity.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, float max, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            Vector3 min = b.min, max3 = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max3[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max3[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float s = t1; t1 = t2; t2 = s;
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Mathf.Min(far, t2);
                if (near > far)
                {
                    return false;
                }
            }
            if (axis < 0 || near < 0f || near > max)
            {
                return false;
            }
            t = near;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }

        // Marches the ray over the ground height (steps of half the height above it) and refines the crossing by halving.
        private static bool RayGround(Vector3 o, Vector3 d, float max, out float t)
        {
            t = 0f;
            if (o.y < Ground(o))
            {
                return false;
            }
            if (GroundHeight == null)
            {
                if (d.y >= 0f)
                {
                    return false;
                }
                t = -o.y / d.y;
                return t <= max;
            }
            float reach = Mathf.Min(max, 10000f), s = 0f, prev = 0f;
            while (true)
            {
                Vector3 p = o + d * s;
                float gap = p.y - Ground(p);
                if (gap <= 0f)
                {
                    float lo = prev, hi = s;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 m = o + d * mid;
                        if (m.y <= Ground(m)) hi = mid; else lo = mid;
                    }
                    t = hi;
                    return true;
                }
                if (s >= reach)
                {
                    return false;
                }
                prev = s;
                s = Mathf.Min(reach, s + Mathf.Clamp(gap * 0.5f, 0.05f, 50f));
            }
        }

        private static Vector3 GroundNormal(Vector3 p)
        {
            const float e = 0.1f;
            float hx = Ground(p + new Vector3(e, 0f, 0f)) - Ground(p - new Vector3(e, 0f, 0f));
            float hz = Ground(p + new Vector3(0f, 0f, e)) - Ground(p - new Vector3(0f, 0f, e));
            return new Vector3(-hx, 2f * e, -hz).normalized;
        }

        // ---- Overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            AddGround(found, position.y - radius, position, layerMask);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // The sphere is measured against each collider's axis-aligned bounds, so in this
                // stub a sphere that clears a round or rotated collider but reaches a corner of
                // its bounding box still finds it; Unity tests the real shape.
                if (SqrDistance(c.bounds, position) <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
            {
                orientation = Quaternion.identity;
            }
            Vector3[] axes = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            var found = new List<Collider>();
            float drop = 0f;
            for (int i = 0; i < 3; i++)
            {
                drop += Mathf.Abs(axes[i].y) * halfExtents[i];
            }
            AddGround(found, center.y - drop, center, layerMask);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // The oriented box is tested against the collider's axis-aligned world bounds
                // rather than its shape, unlike Unity.
                if (BoxTouches(c.bounds, center, axes, halfExtents))
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            Vector3 low = point0.y <= point1.y ? point0 : point1;
            AddGround(found, low.y - radius, low, layerMask);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                // The distance from the box along the segment is convex, so a ternary search finds its least.
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (SqrDistance(b, Vector3.Lerp(point0, point1, m1)) <= SqrDistance(b, Vector3.Lerp(point0, point1, m2))) hi = m2; else lo = m1;
                }
                // The capsule's nearest approach is taken to the collider's axis-aligned bounds,
                // not to its real shape as in Unity, so colliders that fill little of their box
                // can be reported when the capsule only reaches the box.
                if (SqrDistance(b, Vector3.Lerp(point0, point1, (lo + hi) * 0.5f)) <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        // The ground counts when the lowest point of the volume is at or under the ground beneath it.
        private static void AddGround(List<Collider> found, float lowest, Vector3 at, int layerMask)
        {
            if ((layerMask & (1 << TerrainLayer())) != 0 && lowest <= Ground(at))
            {
                found.Add(GroundCollider);
            }
        }

        internal static float SqrDistance(Bounds b, Vector3 p)
        {
            Vector3 min = b.min, max = b.max;
            Vector3 q = new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
            return (q - p).sqrMagnitude;
        }

        // Separating-axis test between a world box and an oriented box.
        private static bool BoxTouches(Bounds b, Vector3 center, Vector3[] axes, Vector3 half)
        {
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            Vector3 d = center - b.center;
            Vector3 e = b.extents;
            var test = new List<Vector3>(world);
            test.AddRange(axes);
            foreach (Vector3 a in world)
            {
                foreach (Vector3 c in axes)
                {
                    Vector3 x = Vector3.Cross(a, c);
                    if (x.sqrMagnitude > 1e-8f)
                    {
                        test.Add(x.normalized);
                    }
                }
            }
            foreach (Vector3 l in test)
            {
                float ra = e.x * Mathf.Abs(l.x) + e.y * Mathf.Abs(l.y) + e.z * Mathf.Abs(l.z);
                float rb = half.x * Mathf.Abs(Vector3.Dot(axes[0], l)) + half.y * Mathf.Abs(Vector3.Dot(axes[1], l)) + half.z * Mathf.Abs(Vector3.Dot(axes[2], l));
                if (Mathf.Abs(Vector3.Dot(d, l)) > ra + rb)
                {
                    return false;
                }
            }
            return true;
        }

        // Active, enabled colliders on a layer of the mask, triggers as asked.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            if (autoSyncTransforms)
            {
                SyncGeneration++;
            }
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            Colliders.RemoveAll(c => c == null);
            var list = new List<Collider>();
            foreach (Collider c in Colliders)
            {
                if (c == s_groundCollider || !c.enabled || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if ((layerMask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers))
                {
                    continue;
                }
                list.Add(c);
            }
            return list;
        }
    }

    // The ground's own collider, when the game gives none: Physics answers for it from the ground height.
    internal sealed class GroundSurface : Collider
    {
    }
}
