using System;
using UnityEngine;

namespace Yuletide.Items.Armor
{
    /// <summary>
    /// One loop of chain hanging on the hips: a RopeData strand of 25 nodes whose two ends are
    /// fastened to the outfit. The inner nodes are verlet points under gravity, pulled lightly back
    /// to the modelled shape, held at their rest spacing and pushed off the thighs; the end nodes ride on the outfit, skinned with the
    /// strand's anchor bones and weights. Each of the strand's 24 link cards (YuleLink&lt;strand&gt;0
    /// to 23, all under Hips) is then turned and moved so its piece of the mesh spans its two
    /// nodes. Sits on the strand's first link card.
    /// </summary>
    internal class ChainRope : MonoBehaviour
    {
        const float Gravity = 9.81f;
        const float Keep = 0.96f;               // share of the velocity kept over 1/60 s
        const float Pull = 0.05f;               // share of the way back to the modelled shape over 1/60 s
        const int Iters = 16;                   // spacing and push-off passes per frame
        const float R0 = 0.125f, R1 = 0.095f;  // thigh capsule radius, hip to knee, in metres at Unit 1
        static readonly string[] Strands = { "LA", "LB", "RA", "RB" };

        /// <summary>The strand index, in RopeData order; -1 before Setup.</summary>
        public int Loop { get; private set; } = -1;
        /// <summary>The wearer's size: its root's scale, 1 for a player of normal size.</summary>
        public float Unit { get; private set; } = 1f;
        public bool Running => _ok && enabled && _smr != null && _hips != null;

        SkinnedMeshRenderer _smr;
        Transform _hips;
        Matrix4x4 _hipsBind;
        Transform[] _links;
        Vector3[] _rest;                        // hips-local nodes at rest
        readonly Transform[][] _anchorBone = new Transform[2][];
        readonly Matrix4x4[][] _anchorBind = new Matrix4x4[2][];
        readonly float[][] _anchorW = new float[2][];
        readonly Vector3[] _anchorAt = new Vector3[2];  // mesh-space end nodes
        Transform _lu, _lk, _ru, _rk;
        float[] _tL, _distL, _tR, _distR;       // per node, place along each thigh and rest distance (mesh space)
        Vector3[] _p, _prev;                    // nodes, world space
        Vector3 _lastHips;
        bool _init, _ok;

        /// <summary>True when the renderer's bones carry the link cards of the hip loops.</summary>
        public static bool Wears(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return false;
            foreach (Transform b in smr.bones)
                if (b != null && b.name.StartsWith("YuleLink", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Builds the strand from <paramref name="smr"/>'s skeleton and bind poses. Every call
        /// re-seats the nodes at rest on the next frame.
        /// </summary>
        public void Setup(SkinnedMeshRenderer smr, int strand)
        {
            _smr = smr;
            Loop = strand;
            _init = false;
            _ok = false;
            enabled = true;
            _hips = transform.parent; // "Hips"
            Transform[] bones = smr.bones;
            Matrix4x4[] bp = smr.sharedMesh.bindposes;
            int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
            if (_hips == null || strand < 0 || strand >= Strands.Length || hips < 0 || hips >= bp.Length)
            {
                Fail("no Hips bone");
                return;
            }
            _hipsBind = bp[hips];
            Vector3[] nodes = RopeData.Nodes[strand];
            int n = nodes.Length;
            _rest = new Vector3[n];
            for (int i = 0; i < n; i++) _rest[i] = _hipsBind.MultiplyPoint3x4(nodes[i]);
            _links = new Transform[n - 1];
            for (int i = 0; i < n - 1; i++) _links[i] = _hips.Find("YuleLink" + Strands[strand] + i);

            // End 0 is the strand's first node (the front), end 1 its last (the back). The anchor
            // set is the side's pair of sets, one per end; the inner list is A or B.
            for (int e = 0; e < 2; e++)
            {
                int set = strand / 2 * 2 + e;
                string[] names = RopeData.AnchorBones[set][strand & 1];
                _anchorBone[e] = new Transform[names.Length];
                _anchorBind[e] = new Matrix4x4[names.Length];
                _anchorW[e] = RopeData.AnchorWeights[set][strand & 1];
                for (int j = 0; j < names.Length; j++)
                {
                    int k = Array.FindIndex(bones, b => b != null && b.name == names[j]);
                    if (k < 0 || k >= bp.Length)
                    {
                        Fail("anchor bone " + names[j] + " missing");
                        return;
                    }
                    _anchorBone[e][j] = bones[k];
                    _anchorBind[e][j] = bp[k];
                }
                _anchorAt[e] = nodes[e == 0 ? 0 : n - 1];
            }

            // Thigh capsules, each node's push-off capped below its rest distance to the thigh so
            // the loop at rest is left where it was made.
            int iLU = Array.FindIndex(bones, b => b != null && b.name == "LeftUpLeg");
            int iLK = Array.FindIndex(bones, b => b != null && b.name == "LeftLeg");
            int iRU = Array.FindIndex(bones, b => b != null && b.name == "RightUpLeg");
            int iRK = Array.FindIndex(bones, b => b != null && b.name == "RightLeg");
            bool legs = iLU >= 0 && iLK >= 0 && iRU >= 0 && iRK >= 0 &&
                Mathf.Max(Mathf.Max(iLU, iLK), Mathf.Max(iRU, iRK)) < bp.Length;
            _lu = legs ? bones[iLU] : null;
            _lk = legs ? bones[iLK] : null;
            _ru = legs ? bones[iRU] : null;
            _rk = legs ? bones[iRK] : null;
            _tL = new float[n];
            _distL = new float[n];
            _tR = new float[n];
            _distR = new float[n];
            if (legs)
            {
                Vector3 Joint(int i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
                for (int i = 0; i < n; i++)
                {
                    Along(nodes[i], Joint(iLU), Joint(iLK), out _tL[i], out _distL[i]);
                    Along(nodes[i], Joint(iRU), Joint(iRK), out _tR[i], out _distR[i]);
                }
            }
            _p = new Vector3[n];
            _prev = new Vector3[n];
            _ok = true;
        }

        void Fail(string why)
        {
            Jotunn.Logger.LogWarning($"Yuletide: chain loop {Loop} on {(_smr != null ? _smr.name : "?")}: {why}, it stays still");
            enabled = false;
        }

        // A point's place along the segment from a to b (0 to 1) and its distance from it.
        static void Along(Vector3 x, Vector3 a, Vector3 b, out float t, out float dist)
        {
            Vector3 d = b - a;
            t = Mathf.Clamp01(Vector3.Dot(x - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
            dist = (x - (a + d * t)).magnitude;
        }

        // The thigh's radius at place t, kept at least 3 mm inside the node's rest distance, so the
        // loop at rest is left where it was made. meshScale turns mesh lengths into world ones.
        float Clearance(float t, float dist, float meshScale) =>
            Mathf.Max(0f, Mathf.Min((R0 + (R1 - R0) * t) * Unit, dist * meshScale - 0.003f * Unit));

        // Moves a point out of the capsule from a to b, of radius need (world).
        static Vector3 PushOff(Vector3 x, Transform a, Transform b, float need)
        {
            if (need <= 0f) return Vector3.zero;
            Vector3 a0 = a.position, d = b.position - a0;
            float t = Mathf.Clamp01(Vector3.Dot(x - a0, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
            Vector3 e = x - (a0 + d * t);
            float el = e.magnitude;
            if (el >= need || el < 1e-6f) return Vector3.zero;
            return e / el * (need - el);
        }

        /// <summary>Where end 0 (front) or 1 (back) is fastened to the outfit this frame.</summary>
        public Vector3 EndAnchor(int end)
        {
            if (!_ok) return transform.position;
            Vector3 sum = Vector3.zero;
            Transform[] bones = _anchorBone[end];
            for (int j = 0; j < bones.Length; j++)
                sum += (bones[j].localToWorldMatrix * _anchorBind[end][j]).MultiplyPoint3x4(_anchorAt[end]) * _anchorW[end][j];
            return sum;
        }

        /// <summary>The simulated end node 0 (front) or 1 (back).</summary>
        public Vector3 EndNode(int end)
        {
            if (!_ok || !_init) return EndAnchor(end);
            return _p[end == 0 ? 0 : _p.Length - 1];
        }

        /// <summary>One line on the loop's state, for the self test's log.</summary>
        public string Diag()
        {
            string name = Loop >= 0 && Loop < Strands.Length ? Strands[Loop] : "?";
            if (!Running || !_init) return $"chain {name}: not running";
            int n = _p.Length;
            float len = 0f, rest = 0f, off = 0f, low = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (i + 1 < n)
                {
                    len += (_p[i + 1] - _p[i]).magnitude;
                    rest += _hips.TransformVector(_rest[i + 1] - _rest[i]).magnitude;
                }
                off = Mathf.Max(off, (_p[i] - _hips.TransformPoint(_rest[i])).magnitude);
                low = Mathf.Min(low, _p[i].y);
            }
            float top = Mathf.Max(_p[0].y, _p[n - 1].y);
            float gap0 = (EndAnchor(0) - _p[0]).magnitude * 1000f, gap1 = (EndAnchor(1) - _p[n - 1]).magnitude * 1000f;
            return $"chain {name}: {n} nodes, {len:0.000} m along the links ({rest:0.000} at rest), " +
                $"lowest node {top - low:0.000} m below the higher end, at most {off:0.000} m off rest, " +
                $"ends {gap0:0.0} and {gap1:0.0} mm from their anchors, unit {Unit:0.000}";
        }

        void LateUpdate()
        {
            if (!Running) return;
            int n = _p.Length;
            // dt is capped so a long frame cannot fling the nodes.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            Unit = Mathf.Max(1e-4f, Mathf.Abs(_hips.root.lossyScale.y));
            float meshScale = (_hips.localToWorldMatrix * _hipsBind).MultiplyVector(Vector3.right).magnitude;

            // The first frame and jumps of more than 2 m re-seat the loop at rest.
            Vector3 hipsNow = _hips.position;
            if (!_init || (hipsNow - _lastHips).sqrMagnitude > 4f)
            {
                for (int i = 0; i < n; i++) _p[i] = _prev[i] = _hips.TransformPoint(_rest[i]);
                _init = true;
            }
            _lastHips = hipsNow;

            if (dt > 1e-5f)
            {
                float keep = Mathf.Pow(Keep, dt * 60f);
                float pull = 1f - Mathf.Pow(1f - Pull, dt * 60f);
                Vector3 fall = Vector3.down * (Gravity * dt * dt);
                for (int i = 1; i < n - 1; i++)
                {
                    Vector3 v = (_p[i] - _prev[i]) * keep;
                    _prev[i] = _p[i];
                    _p[i] += v + fall;
                    // A light pull back to the modelled shape, which already hangs.
                    _p[i] = Vector3.Lerp(_p[i], _hips.TransformPoint(_rest[i]), pull);
                }
            }
            // Both ends ride on the outfit.
            _p[0] = _prev[0] = EndAnchor(0);
            _p[n - 1] = _prev[n - 1] = EndAnchor(1);

            for (int it = 0; it < Iters; it++)
            {
                // Each link keeps its rest length; a pinned end does not move. The sweeps go
                // back and forth, so both ends pull equally.
                for (int s = 0; s < n - 1; s++)
                {
                    int i = (it & 1) == 0 ? s : n - 2 - s;
                    float len = _hips.TransformVector(_rest[i + 1] - _rest[i]).magnitude;
                    Vector3 d = _p[i + 1] - _p[i];
                    float dl = d.magnitude;
                    if (dl < 1e-6f) continue;
                    Vector3 fix = d * ((dl - len) / dl);
                    bool pinA = i == 0, pinB = i + 1 == n - 1;
                    if (pinA && pinB) continue;
                    if (pinA) _p[i + 1] -= fix;
                    else if (pinB) _p[i] += fix;
                    else
                    {
                        _p[i] += fix * 0.5f;
                        _p[i + 1] -= fix * 0.5f;
                    }
                }
                if (_lu == null) continue;
                for (int i = 1; i < n - 1; i++)
                    _p[i] += PushOff(_p[i], _lu, _lk, Clearance(_tL[i], _distL[i], meshScale)) +
                        PushOff(_p[i], _ru, _rk, Clearance(_tR[i], _distR[i], meshScale));
            }

            // Each card turns its rest segment onto the simulated one, about the segment's start.
            for (int i = 0; i < _links.Length; i++)
            {
                Transform card = _links[i];
                if (card == null) continue;
                Vector3 a = _hips.InverseTransformPoint(_p[i]), b = _hips.InverseTransformPoint(_p[i + 1]);
                Quaternion q = Quaternion.FromToRotation(_rest[i + 1] - _rest[i], b - a);
                card.localRotation = q;
                card.localPosition = a - q * _rest[i];
            }
        }
    }
}
