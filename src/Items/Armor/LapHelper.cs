using System;
using UnityEngine;

namespace Yuletide.Items.Armor
{
/// <summary>
/// Turns a coat joint with the wearer's thighs so the coat follows the legs
/// into a seated lap. Each thigh's turn from rest is soft-limited and scaled
/// by how far forward the thigh points, and applied about a pivot set off
/// from that thigh's hip joint. LapL/LapR follow one thigh, LapC both at
/// half; with Tent set, a joint blends both thighs by its place across the
/// gap between them. The tuning set is chosen by the mesh name.
/// </summary>
internal class LapHelper : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// A thigh with forward share 0.125 gets half the turn; one pointing backwards gets none.
    /// </summary>
    const float Fwd = 0.25f;                                // forward share of the thigh at which the full turn applies
    // Per-set tuning; Setup falls back to the first set for unknown meshes.
    //   T0..Cap : soft turn limit (degrees)
    //   forward/up: pivot offset from each hip joint, in units of the rider's size
    //   side    : share of the thigh's sideways angle the turn follows
    //   fore    : share of the thigh's forward lift the turn follows
    //   tent    : 1 = the turn blends both thighs by the joint's place across them
    float T0 = 20f, Soft = 6f, Gain = 1.3f, Max = 90f, Cap = 8f;
    float _foreSign = 1f, _sideSign = 1f;
    const float Xc = 0.1f;                                 // lap half-width, metres
    const float Kf = 0.75f;                                // sample point along the thigh, hip to knee
    const float WMin = 0.1f;                               // minimum cross-thigh span

    float Side, Fore, Tent;                                // runtime settings from Use()
    float _x;                                              // lap side: -1 L .. 1 R (from PlaceOf)

    // per-rider geometry, metres
    Vector3 _jl, _jr;     // hip joint centres
    Vector3 _up;          // unit, knees -> hips
    Vector3 _lat;         // unit, left hip -> right hip
    /// <summary>
    /// A hip span of 0.206 gives a unit of 1, so the pivot offsets scale with the rider.
    /// </summary>
    float _unit;          // rider size: hip span / 0.206
    Transform _lu, _lk, _ru, _rk;
    Vector3 _restL, _restR, _fwd;
    Vector3 _pivL, _pivR; // turn pivots for the left/right thigh

    string _which;
    bool _ok;

    internal static int SetOf(string meshName)
    {
        if (string.IsNullOrEmpty(meshName)) return -1;
        var m = meshName.ToLowerInvariant();
        if (m.Contains("santacoat")) return 0;
        if (m.Contains("wooltunic") || m.Contains("frostcoat") || m.Contains("auroracoat")) return 1;
        return -1;
    }

    internal void Use(int set)
    {
        // Does nothing before Setup succeeds; an out-of-range set keeps the current tuning.
        if (!_ok || set < 0 || set >= Sets.Length) return;
        float[] s = Sets[set];
        T0 = s[0]; Soft = s[1]; Gain = s[2]; Max = s[3]; Cap = s[4];
        Side = s[7]; Fore = s[8]; Tent = s[9];
        // Set 0 puts each pivot 0.1 units forward and 0.05 up from its hip joint.
        Vector3 span = (_fwd * s[5] + _up * s[6]) * _unit;
        _pivL = _jl + span;
        _pivR = _jr + span;
    }

    static float PlaceOf(string name)
    {
        switch (name)
        {
            case "LapL":  return -1f;
            case "LapLC": return -0.5f;
            case "LapRC": return 0.5f;
            case "LapR":  return 1f;
            // Every other name, LapC included, sits at the centre.
            default:      return 0f;
        }
    }

    public void Setup(SkinnedMeshRenderer smr, string which)
    {
        _which = which;
        _x = PlaceOf(which);
        var bones = smr.bones;
        var bp = smr.sharedMesh.bindposes;

        Func<string, int> find = nm =>
        {
            int i = Array.FindIndex(bones, b => b != null && b.name == nm);
            // A bone found past the bind poses counts as missing.
            return i >= bp.Length ? -1 : i;
        };
        int hips = find("Hips"), lu = find("LeftUpLeg"), lk = find("LeftLeg"),
            ru = find("RightUpLeg"), rk = find("RightLeg"),
            lf = find("LeftFoot"), lt = find("LeftToeBase"),
            rf = find("RightFoot"), rt = find("RightToeBase");
        if (hips < 0 || lu < 0 || lk < 0 || ru < 0 || rk < 0
            || lf < 0 || lt < 0 || rf < 0 || rt < 0)
        {
            enabled = false;
            return;
        }

        _lu = bones[lu]; _lk = bones[lk]; _ru = bones[ru]; _rk = bones[rk];
        Matrix4x4 h = bp[hips];
        // Bone origin in the bind pose, in the hips' bind space.
        Func<int, Vector3> pos = i => h.MultiplyPoint3x4(bp[i].inverse.MultiplyPoint3x4(Vector3.zero));
        Vector3 ljc = pos(lu), lkc = pos(lk), rjc = pos(ru), rkc = pos(rk);
        float len = (rjc - ljc).magnitude / 0.206f;
        if (len < 1e-6f) { enabled = false; return; }
        Vector3 lat = (rjc - ljc).normalized;
        Vector3 up = ((ljc + rjc) * 0.5f - (lkc + rkc) * 0.5f);
        // Made perpendicular to lat, so up, lat and fwd form a right-angled frame.
        up = (up - lat * Vector3.Dot(up, lat)).normalized;
        // Forward comes from both feet's foot-to-toe lines, with their lat and up parts removed.
        Vector3 fwd = (pos(rt) - pos(rf)) + (pos(lt) - pos(lf));
        fwd = fwd - lat * Vector3.Dot(fwd, lat) - up * Vector3.Dot(fwd, up);
        if (fwd.sqrMagnitude < 1e-12f) { enabled = false; return; }
        _fwd = fwd.normalized;
        _restL = (lkc - ljc).normalized;
        _restR = (rkc - rjc).normalized;
        _jl = ljc; _jr = rjc; _up = up; _unit = len; _lat = lat;
        // signs that make a positive turn about fwd / lat move -up towards +lat / +fwd
        _sideSign = Vector3.Dot(Quaternion.AngleAxis(1f, _fwd) * -up, lat) > 0f ? 1f : -1f;
        _foreSign = Vector3.Dot(Quaternion.AngleAxis(1f, lat) * -up, _fwd) > 0f ? 1f : -1f;

        _ok = true;
        // Unknown meshes use set 0.
        int set = SetOf(smr.sharedMesh.name);
        Use(set < 0 ? 0 : set);
    }

    // Turn of one thigh from its rest direction, in hips space
    Quaternion Turn(Transform hips, Transform j, Transform k, Vector3 rest)
    {
        Vector3 line = hips.InverseTransformDirection(k.position - j.position).normalized;
        float off = Vector3.Angle(rest, line);
        // soft ramp past T0, softly capped at Max, scaled by how far forward
        // the thigh points
        float soft = Gain * 0.5f * (off - T0 + Mathf.Sqrt((off - T0) * (off - T0) + Soft * Soft))
            - Gain * 0.5f * (Mathf.Sqrt(T0 * T0 + Soft * Soft) - T0);
        float hard = soft - Max;
        // A soft ceiling near Max; the added constant keeps a zero turn at zero. With set 0, 52°
        // drops to about 51°.
        soft = soft - 0.5f * (hard + Mathf.Sqrt(hard * hard + Cap * Cap))
            + 0.5f * (Mathf.Sqrt(Max * Max + Cap * Cap) - Max);
        // The soft curves can dip just below zero, so the turn is clamped before the forward
        // scaling.
        soft = Mathf.Max(soft, 0f) * Mathf.Clamp01(Vector3.Dot(line, _fwd) / Fwd);
        Vector3 axis = Vector3.Cross(rest, line);
        // Identity when the thigh is at rest or parallel to it, where the cross product gives no
        // axis.
        Quaternion qq = off < 0.001f || soft <= 0f || axis.sqrMagnitude < 1e-12f
            ? Quaternion.identity : Quaternion.AngleAxis(soft, axis.normalized);
        // Side: turn about fwd so the result follows that share of the
        // thigh's sideways angle
        if (Side > 0f)
        {
            Vector3 slice = qq * rest;
            // The gap in degrees between the thigh's sideways angle and the turned rest's, taken
            // at the Side share.
            float gap = Side * (Mathf.Asin(Mathf.Clamp(Vector3.Dot(line, _lat), -1f, 1f))
                - Mathf.Asin(Mathf.Clamp(Vector3.Dot(slice, _lat), -1f, 1f))) * Mathf.Rad2Deg;
            if (Mathf.Abs(gap) > 1e-4f)
                qq = Quaternion.AngleAxis(_sideSign * gap, _fwd) * qq;
        }
        // Fore: lift about lat so the result follows that share of the
        // thigh's forward angle, never lowering it
        if (Fore > 0f)
        {
            Vector3 slice = qq * rest;
            // Only a missing lift is added; a thigh below the turned rest never lowers the joint.
            float lift = Fore * Mathf.Max(0f,
                Mathf.Asin(Mathf.Clamp(Vector3.Dot(line, _fwd), -1f, 1f))
                - Mathf.Asin(Mathf.Clamp(Vector3.Dot(slice, _fwd), -1f, 1f))) * Mathf.Rad2Deg;
            if (lift > 1e-4f)
                qq = Quaternion.AngleAxis(_foreSign * lift, _lat) * qq;
        }
        return qq;
    }

    void LateUpdate()
    {
        var hips = transform.parent;
        if (!_ok || hips == null || _lu == null || _lk == null || _ru == null || _rk == null) return;

        Quaternion q;
        Vector3 pivot;
        if (Tent > 0f)
        {
            // blend the two thighs' turns by where this joint sits across the
            // gap between them; the pivot lies between the two hip pivots at
            // this joint's place
            Vector3 mid = (_lu.position + _ru.position) * 0.5f;
            // Sample points three quarters of the way to each knee, measured from between the hip
            // joints.
            Vector3 ul = hips.InverseTransformDirection(_lu.position + Kf * (_lk.position - _lu.position) - mid);
            Vector3 ur = hips.InverseTransformDirection(_ru.position + Kf * (_rk.position - _ru.position) - mid);
            // The inner edges are held within ±Xc, which gives the centre and half-width of the
            // span between the thighs.
            float innerL = Mathf.Max(Vector3.Dot(ul, _lat), -Xc);
            float innerR = Mathf.Min(Vector3.Dot(ur, _lat), Xc);
            float axis = (innerL + innerR) * 0.5f;
            // the span between the thighs, never narrower than WMin
            float half = Mathf.Max(innerR - innerL, WMin) * 0.5f;
            // Maps this joint's place across the span to 0..1. With the thighs at ±0.1, LapLC at
            // -0.05 gives a bias of 0.25.
            float bias = Mathf.Clamp01((_x * Xc - (axis - half)) / (half * 2f));
            q = Quaternion.Slerp(Turn(hips, _lu, _lk, _restL), Turn(hips, _ru, _rk, _restR), bias);
            // The pivot moves from the left to the right pivot as _x runs from -1 to 1; LapLC
            // lands a quarter of the way.
            pivot = Vector3.Lerp(_pivL, _pivR, (_x + 1f) * 0.5f);
        }
        else if (_which == "LapL") { q = Turn(hips, _lu, _lk, _restL); pivot = _pivL; }
        else if (_which == "LapR") { q = Turn(hips, _ru, _rk, _restR); pivot = _pivR; }
        else if (_which == "LapC") { q = Quaternion.Slerp(Turn(hips, _lu, _lk, _restL), Turn(hips, _ru, _rk, _restR), 0.5f); pivot = (_pivL + _pivR) * 0.5f; }
        else { q = Quaternion.identity; pivot = Vector3.zero; }

        // pivot invariant: q*pivot + t = pivot  =>  t = pivot - q*pivot
        transform.localRotation = q;
        transform.localPosition = pivot - q * pivot;

        // Only the LapL joint logs, at most once every 2 s of unscaled time; _nextLog is shared by
        // all instances.
        if (_which == "LapL" && Time.unscaledTime > _nextLog)
        {
            _nextLog = Time.unscaledTime + 2f;
            Vector3 li = hips.InverseTransformDirection(_lk.position - _lu.position).normalized;
            Jotunn.Logger.LogInfo(string.Format(
                "Yuletide lap: thigh {0:0} deg from rest, forward {1:0.00}, lap turn {2:0} deg, pivot {3:0.000} (hips scale {4:0.000})",
                Vector3.Angle(_restL, li), Vector3.Dot(li, _fwd),
                Quaternion.Angle(Quaternion.identity, q), pivot.magnitude, hips.lossyScale.x));
        }
    }

    static float _nextLog;

    // T0, Soft, Gain, Max, Cap, forward, up, side, fore, tent
    static readonly float[][] Sets =
    {
        new float[] { 20f, 6f, 1.3f, 90f, 8f, 0.1f, 0.05f, 0f, 0f, 0f },
        new float[] { 8f, 6f, 1.1f, 100f, 8f, 0f, 0.02f, 1f, 1f, 1f },
    };
}
}
