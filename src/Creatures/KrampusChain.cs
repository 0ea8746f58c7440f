/*
 * Draws a dark, sagging chain from the creature's right hand to a target. The target is the
 * nearest live hook projectile within 70 units, or, if there is none, a nearby player whose synced
 * hooked-until time has not yet passed. Awake builds one child LineRenderer and finds the hand
 * bone once. LateUpdate picks the target and rebuilds the points each frame. It hides the line
 * when there is no target or the creature is dead. The execution order of 1100 puts it after
 * components with lower order values, such as the pose offsets at 1000, so it reads the hand
 * position after they have run.
 */
using UnityEngine;

namespace Yuletide.Creatures
{
    // A chain tether from Krampus's hand to anything he currently has his hook in.
    [DefaultExecutionOrder(1100)]
    internal class KrampusChain : MonoBehaviour
    {
        /// <summary>
        /// Key of a synced float holding a network time in seconds. A player counts as hooked while
        /// that value is at or above the current time, so the default of 0 means not hooked.
        /// </summary>
        public const string HookedKey = "yule_hooked_until";

        // A short, visibly saggy chain: the midpoint drops under the weight of it.
        private const int Points = 14;
        /// <summary>
        /// A reused point buffer. LateUpdate overwrites every entry each frame.
        /// </summary>
        private readonly Vector3[] _pts = new Vector3[Points];
        private LineRenderer _line;
        private Transform _hand;
        private Character _c;

        private void Awake()
        {
            _c = GetComponent<Character>();
            var vis = transform.Find("Visual");
            // The bone is searched under the "Visual" child if there is one, else under the root.
            // If it is not found, LateUpdate returns at once and the chain never shows.
            _hand = MobPose.Find(vis != null ? vis : transform, "RightHand");
            var go = new GameObject("YuleKrampusChainLine");
            go.transform.SetParent(transform, false);
            _line = go.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.startWidth = 0.09f;
            _line.endWidth = 0.09f;
            _line.textureMode = LineTextureMode.Tile;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // the harpoon line's material if there is one, else a plain sprite one
            Material mat = null;
            // The harpoon line's material is copied with new Material, so the tint below changes
            // only the copy and not the prefab's shared material.
            var hook = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Harpooned") : null;
            var src = hook != null ? hook.GetComponentInChildren<LineRenderer>(true) : null;
            if (src != null && src.sharedMaterial != null)
            {
                mat = new Material(src.sharedMaterial);
            }
            if (mat == null)
            {
                // If neither source gives a material, the line keeps whatever default it has and
                // only the vertex colours below apply.
                var sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    mat = new Material(sh);
                }
            }
            if (mat != null)
            {
                if (mat.HasProperty("_Color"))
                {
                    mat.SetColor("_Color", new Color(0.16f, 0.15f, 0.15f));
                }
                _line.sharedMaterial = mat;
            }
            _line.startColor = _line.endColor = new Color(0.2f, 0.19f, 0.19f);
            // The line starts hidden and is switched on only once LateUpdate finds a target.
            _line.enabled = false;
        }

        private void LateUpdate()
        {
            if (_line == null || _hand == null)
            {
                return;
            }
            Vector3? target = null;
            if (_c != null && !_c.IsDead())
            {
                // a hook in flight wins over an already hooked player
                float best = 70f;
                foreach (var f in KrampusHookFlight.Live)
                {
                    if (f == null) continue;
                    float d = Vector3.Distance(f.transform.position, transform.position);
                    if (d < best)
                    {
                        best = d;
                        target = f.transform.position;
                    }
                }
                if (target == null && ZNet.instance != null)
                {
                    double now = ZNet.instance.GetTimeSeconds();
                    foreach (var p in Player.GetAllPlayers())
                    {
                        var nv = p != null ? p.GetComponent<ZNetView>() : null;
                        // A value of 105 with now at 100 keeps the player; at 106 the player is
                        // skipped.
                        if (nv == null || !nv.IsValid() || nv.GetZDO().GetFloat(HookedKey, 0f) < now) continue;
                        // The first hooked player found in range is taken, not the nearest one.
                        if (Vector3.Distance(p.transform.position, transform.position) < 70f)
                        {
                            target = p.GetCenterPoint();
                            break;
                        }
                    }
                }
            }
            if (target == null)
            {
                _line.enabled = false;
                return;
            }
            // drawn from his right hand, sagging toward the target
            Vector3 a = _hand.position;
            Vector3 b = target.Value;
            // At a distance of 20 the sag is 0.6; at 40 or more it is capped at 1.2.
            float sag = Mathf.Min(1.2f, Vector3.Distance(a, b) * 0.03f); // longer chains sag more, up to a limit
            for (int i = 0; i < Points; i++)
            {
                float t = (float)i / (Points - 1);
                // The factor 4t(1−t) is 0 at both ends and 1 at t = 0.5. With 14 points, t = i/13,
                // so the lowest points at i = 6 and 7 drop by sag × 168/169 ≈ 0.994 × sag.
                _pts[i] = Vector3.Lerp(a, b, t) + Vector3.down * (sag * 4f * t * (1f - t));
            }
            _line.SetPositions(_pts);
            _line.enabled = true;
        }
    }
}
