using System;
using System.Linq;
using UnityEngine;

namespace Yuletide.Items.Armor
{
/// <summary>
/// Pendulum for a chain hanging from the hips. The bob is pulled by gravity
/// and by a spring towards the rest direction turned with the nearer thigh,
/// kept inside a cone about rest and pushed off the thighs and shins. The
/// chain and its rungs turn about one pivot, the rungs by a growing share of
/// the turn.
/// </summary>
internal class ChainSwing : UnityEngine.MonoBehaviour
{
    const float R0 = 0.125f, R1 = 0.095f;  // thigh capsule radius, hip to knee
    const float S0 = 0.095f, S1 = 0.085f;  // shin capsule radius, knee to foot
    const float MaxAngle = 54f;
    const float Inward = 0.85f;            // keep at least 85% of the rest lean along _lat
    const float Gravity = 9.81f;
    const float Drag = 4f;                 // per second, relative to the pivot
    const float Follow = 0.7f;             // share of the thigh's turn the spring target follows
    const float Spring = 60f, Outward = 0.2f;  // spring towards the target; most extra outward lean
    const float LatDrag = 6f;              // per second, sideways part of the relative motion
    Transform _hips, _lu, _lk, _ru, _rk, _lf, _rf, _tu, _tk;
    readonly Transform[] _rungs = new Transform[3];
    Vector3 _thighRest;
    SkinnedMeshRenderer _smrA, _smrB;

    Vector3 _piv;   // hips-local swing pivot
    Vector3 _restN; // hips-local unit, pivot -> rest bob
    Vector3 _lat;   // hips-local unit, the bind pose's right axis
    float _len;     // metres
    float _latRest; // rest bob's component along _lat
    Vector3[] _pts;     // hips-local chain points
    float[] _share;     // per point, share of the turn it follows
    float[] _clearL;    // per point, push-off radius cap against the left thigh
    float[] _clearR;

    Vector3 _p;     // bob, world space
    Vector3 _v;     // metres/second, world space
    Vector3 _lastPivot;
    bool _init, _ok;

    public void Setup(SkinnedMeshRenderer smr, bool left)
    {
        // Two renderers may share this chain; the geometry is taken from the first
        if (_smrA == null || _smrA == smr) _smrA = smr; else _smrB = smr;
        enabled = true;
        // Every Setup re-seats the bob at rest next frame; the geometry is built only once.
        _init = false;
        if (_ok) return;
        _hips = transform.parent; // "Hips"
        var bones = smr.bones;
        var bp = smr.sharedMesh.bindposes;

        int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
        _lu = Find(bones, "LeftUpLeg");
        _lk = Find(bones, "LeftLeg");
        _ru = Find(bones, "RightUpLeg");
        _rk = Find(bones, "RightLeg");
        _lf = Find(bones, "LeftFoot");
        _rf = Find(bones, "RightFoot");
        if (_hips == null || hips < 0 || hips >= bp.Length ||
            _lu == null || _lk == null || _ru == null || _rk == null)
        {
            enabled = false;
            return;
        }
        for (int i = 0; i < 3; i++)
            _rungs[i] = _hips.Find("YuleChain" + (left ? "L" : "R") + (i + 1));
        Matrix4x4 h = bp[hips];
        var pts = left ? ChainSwingData.PointsL : ChainSwingData.PointsR;
        _share  = left ? ChainSwingData.ShareL  : ChainSwingData.ShareR;
        _clearL = left ? ChainSwingData.ClearLeftL : ChainSwingData.ClearLeftR;
        _clearR = left ? ChainSwingData.ClearRightL : ChainSwingData.ClearRightR;
        _piv = h.MultiplyPoint3x4(left ? ChainSwingData.PivotL : ChainSwingData.PivotR);
        Vector3 bob = h.MultiplyPoint3x4(left ? ChainSwingData.BobL : ChainSwingData.BobR) - _piv;
        _len = bob.magnitude;
        if (_len < 1e-6f) { enabled = false; return; }
        _restN = bob / _len;
        _lat = h.MultiplyVector(Vector3.right).normalized;
        // The sign of this value tells which side the chain leans at rest.
        _latRest = Vector3.Dot(_restN, _lat);

        int iLU = System.Array.IndexOf(bones, _lu), iLK = System.Array.IndexOf(bones, _lk),
            iRU = System.Array.IndexOf(bones, _ru), iRK = System.Array.IndexOf(bones, _rk);
        if (iLU >= bp.Length || iLK >= bp.Length || iRU >= bp.Length || iRK >= bp.Length)
        {
            enabled = false;
            return;
        }
        Func<int, Vector3> pos = i => h.MultiplyPoint3x4(bp[i].inverse.MultiplyPoint3x4(Vector3.zero));
        Vector3 ljc = pos(iLU), lkc = pos(iLK), rjc = pos(iRU), rkc = pos(iRK);
        // The nearer hip joint picks the thigh; a tie goes to the left.
        bool nearL = (ljc - _piv).sqrMagnitude <= (rjc - _piv).sqrMagnitude;
        _tu = nearL ? _lu : _ru;     // the thigh this pivot swings with
        _tk = nearL ? _lk : _rk;
        _thighRest = ((nearL ? lkc : rkc) - (nearL ? ljc : rjc)).normalized;
        _pts = new Vector3[pts.Length];
        for (int i = 0; i < pts.Length; i++) _pts[i] = h.MultiplyPoint3x4(pts[i]);
        _ok = true;
    }

    static Transform Find(Transform[] bones, string name)
    {
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] != null && bones[i].name == name) return bones[i];
        return null;
    }

    // d: hips-local direction, clamped into a cone about rest; returns the turn from rest
    Quaternion Aim(ref Vector3 d)
    {
        d.Normalize();
        // s flips the comparisons, so inward and outward are measured on the rest lean's side.
        float s = _latRest >= 0f ? 1f : -1f;
        // never lean further inward than Inward times the rest lean
        float along = Vector3.Dot(d, _lat);
        // With a rest lean of 0.4, a lean below 0.34 is raised to 0.34, keeping the rest of the
        // direction.
        if (along * s < _latRest * s * Inward)
        {
            float cl = _latRest * Inward;
            Vector3 r = d - _lat * along;
            float rl = r.magnitude;   // ~0 only when d lies along _lat
            float rs = Mathf.Sqrt(Mathf.Max(1e-6f, 1f - cl * cl));
            // When d lies along _lat, the rest direction's perpendicular part takes its place.
            d = _lat * cl + (rl > 1e-5f ? r / rl * rs : (_restN - _lat * _latRest).normalized * rs);
        }
        // nor more than Outward further outward than at rest
        along = Vector3.Dot(d, _lat);
        if (along * s > _latRest * s + Outward)
        {
            // Capping at 0.999 keeps the perpendicular part from vanishing.
            float cl = Mathf.Min(0.999f, _latRest * s + Outward) * s;
            Vector3 r = d - _lat * along;
            float rl = r.magnitude;
            float rs = Mathf.Sqrt(Mathf.Max(1e-6f, 1f - cl * cl));
            d = _lat * cl + (rl > 1e-5f ? r / rl * rs : (_restN - _lat * _latRest).normalized * rs);
        }
        float ang = Vector3.Angle(_restN, d);
        Quaternion qf = Quaternion.FromToRotation(_restN, d);
        if (ang > MaxAngle)
        {
            // The turn is cut back to MaxAngle, and d is set to match it.
            qf = Quaternion.Slerp(Quaternion.identity, qf, MaxAngle / ang);
            d = qf * _restN;
        }
        return qf;
    }

    // Push a point out of a tapered capsule from a to b (radius r0 to r1, never
    // more than clear less 3 mm), divided by the point's share of the turn;
    // a point on the axis gets no push
    Vector3 PushOff(Vector3 x, Transform a, Transform b, float clear, float share,
        float r0 = R0, float r1 = R1)
    {
        Vector3 a0 = a.position, d = b.position - a0;
        // The point's place along the segment, clamped to its ends.
        float t = Mathf.Clamp01(Vector3.Dot(x - a0, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
        // Halfway along a thigh the radius is 0.11 m. The shins pass a clear of 9 m, so they have
        // no cap.
        float need = Mathf.Min(r0 + (r1 - r0) * t, clear - 0.003f);
        Vector3 e = x - (a0 + d * t);
        float el = e.magnitude;
        if (el >= need || el < 1e-6f) return Vector3.zero;
        // Dividing by the share, floored at 0.3, makes points that follow little of the turn push
        // the bob harder.
        return e / el * ((need - el) / Mathf.Max(share, 0.3f));
    }

    void LateUpdate()
    {
        if (!_ok || _hips == null) return;
        if (_smrA == null && _smrB == null) { enabled = false; return; }
        // dt is capped at 0.033 s, so a long frame cannot overshoot the spring.
        float dt = Mathf.Min(Time.deltaTime, 0.033f);

        // the first frame and jumps of more than 2 m re-seat the bob at rest
        Vector3 pivNow = _hips.TransformPoint(_piv);
        if (!_init || (pivNow - _lastPivot).sqrMagnitude > 4f)
        {
            _p = _hips.TransformPoint(_piv + _restN * _len);
            _v = Vector3.zero;
            _lastPivot = pivNow;
            _init = true;
        }
        Quaternion q = Quaternion.identity;
        // With zero dt nothing moves, but the cone is still applied.
        if (dt > 1e-5f)
        {
            // pivV must be taken before _lastPivot is updated.
            Vector3 pivV = (pivNow - _lastPivot) / dt;
            Vector3 prev = _p;
            _lastPivot = pivNow;
            // spring to where the straight thigh would put the bob, scaled by how
            // much the geometry follows (Follow), with damping
            Vector3 thigh = _hips.InverseTransformDirection(_tk.position - _tu.position);
            Quaternion tiltF = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(_thighRest, thigh), Follow);
            Vector3 targetW = _hips.TransformPoint(_piv + tiltF * _restN * _len);
            // gravity, spring and drag relative to the moving pivot
            _v += (Vector3.down * Gravity + Spring * (targetW - _p) - Drag * (_v - pivV)) * dt;
            // extra drag on the sideways part of the relative motion
            Vector3 latW = _hips.TransformDirection(_lat);
            // Capped at 1, so this drag never reverses the sideways motion.
            _v -= latW * (Vector3.Dot(_v - pivV, latW) * Mathf.Min(1f, LatDrag * dt));
            _p += _v * dt;

            // aim at the bob and re-seat it on the arc, pushing the chain off
            // the legs in between; up to four passes, and the net shift goes
            // into the velocity
            for (int iter = 0; iter < 4; iter++)
            {
                Vector3 dn = _hips.InverseTransformPoint(_p) - _piv;
                q = Aim(ref dn);
                _p = _hips.TransformPoint(_piv + dn * _len);
                // The last pass only aims, so the bob ends on the arc, inside the cone.
                if (iter == 3) break;
                // push chain points off both thighs and shins
                Vector3 push = Vector3.zero;
                for (int i = 0; i < _pts.Length; i++)
                {
                    // Each point turns by its own share of the swing.
                    Vector3 x = _hips.TransformPoint(_piv + Quaternion.Slerp(Quaternion.identity, q, _share[i]) * (_pts[i] - _piv));
                    push += PushOff(x, _lu, _lk, _clearL[i], _share[i]) + PushOff(x, _ru, _rk, _clearR[i], _share[i]);
                    if (_lf != null) push += PushOff(x, _lk, _lf, 9f, _share[i], S0, S1);
                    if (_rf != null) push += PushOff(x, _rk, _rf, 9f, _share[i], S0, S1);
                }
                if (push.sqrMagnitude < 1e-12f) break;
                // Taking only 60% of the push keeps the passes from overshooting.
                _p += push * 0.6f;
            }
            // Velocity comes from the net shift, so clamps and pushes also remove motion into the
            // legs.
            _v = (_p - prev) / dt;
        }
        else
        {
            Vector3 dn = _hips.InverseTransformPoint(_p) - _piv;
            q = Aim(ref dn);
        }
        Place(transform, q);
        // Rungs 1 to 3 follow 1/4, 1/2 and 3/4 of the turn.
        for (int i = 0; i < 3; i++)
            if (_rungs[i] != null)
                Place(_rungs[i], Quaternion.Slerp(Quaternion.identity, q, (i + 1) / 4f));
    }

    // turn a chain part about the swing pivot
    void Place(Transform t, Quaternion q)
    {
        t.localRotation = q;
        t.localPosition = _piv - q * _piv;
    }
}
}
