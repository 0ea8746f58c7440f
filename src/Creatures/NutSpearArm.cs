/*
 * Overlays a procedural pose on one animation clip. Each LateUpdate, Playing reads how strongly
 * and how far into that clip layer 0 is playing. Angles turns the elapsed seconds into three bone
 * angles by a planar two-link reach, and the weighted angles are written as axis rotations into
 * the MobRig's Extra array at the indices Awake found. When the result is zero, the three entries
 * are reset once and then left alone until the clip plays again.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Yuletide.Creatures;

/// <summary>
/// Poses a three-bone arm (shoulder, elbow, wrist) for the "YuleNut_Thrust" clip only, solving the
/// thrust-and-hold as a two-link reach and writing the result into the rig's extra rotations.
/// </summary>
[DefaultExecutionOrder(-50)]// after the Animator, before the host's SkinnedMeshRenderer.LateUpdate
internal class NutSpearArm : MonoBehaviour
{
    public const string Clip = "YuleNut_Thrust";

    private static readonly Vector3[] Axis = {
        new(-0.03858f, 0.03832f, 0.99852f), new(-0.99182f, 0.08759f, 0.09283f), new(-0.99116f, -0.00046f, 0.13271f),
    };
    private static readonly string[] BoneNames = { "r_arm1", "r_arm2", "r_hand" };
    private static readonly Vector2 Upper = new(-0.25362f, 0.01951f), Fore = new(-0.00974f, 0.24365f);
    private const float Reach = 0.67f;
    private const float Level = 89.3f;
    private MobRig _rig;
    private Animator _an;
    private readonly int[] _bone = { -1, -1, -1 };
    private readonly List<AnimatorClipInfo> _info = new();
    private bool _on;

    /// <summary>
    /// Smoothstep: 0 at or below e0, 1 at or above e1, and cubic easing between them; e0 must
    /// differ from e1.
    /// </summary>
    private static float Smooth(float e0, float e1, float x)
    {
        float t = Mathf.Clamp01((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Rises from 0 to 1 over [t0, t1] in `steps` stairs, each easing up over its first 45% and
    /// then holding. With t0 = 0.06, t1 = 0.40 and steps = 2, t = 0.23 gives x = 1.0 and k = 1, so
    /// the value is 0.5.
    /// </summary>
    private static float Tick(float t, float t0, float t1, int steps)
    {
        if (t <= t0) return 0f;
        if (t >= t1) return 1f;
        float x = (t - t0) / (t1 - t0) * steps;
        int k = Mathf.FloorToInt(x);
        return (k + Smooth(0f, 0.45f, x - k)) / steps;
    }

    private static float Ang(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;

    internal static Vector3 Angles(float t)
    {
        // Eases in over 0.06–0.40 s and out over 0.96–1.14 s, and is zero outside that span.
        float blend = Tick(t, 0.06f, 0.40f, 2) * (1f - Tick(t, 0.96f, 1.14f, 2));
        if (blend <= 0) return Vector3.zero;
        // reach is 0 until 0.46 s, climbs quadratically to 1 at 0.56 s, holds, and falls back to 0
        // between 0.78 and 0.92 s.
        float m = Mathf.Clamp01((t - 0.46f) / 0.10f), reach = m * m * (1f - Smooth(0.78f, 0.92f, t));
        // s and c are the two bone vectors turned +90°; D is the chain's tip in that pose, lifted
        // by up to Reach.
        Vector2 s = new(-Upper.y, Upper.x), c = new(-Fore.y, Fore.x), D = s + c + new Vector2(0f, Reach * reach);
        float l1 = Upper.magnitude, l2 = Fore.magnitude,
            d = Mathf.Min(D.magnitude, (l1 + l2) * 0.999f); // never past the arm's own reach
        Vector2 du = D.normalized, n = new(-du.y, du.x);
        // Law of cosines: p and q are the cosine and sine of the angle between the
        // shoulder-to-target line and the upper bone.
        float p = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f),
            q = Mathf.Sqrt(Mathf.Max(0f, 1f - p * p));
        Vector2 P = du * (l1 * p) + n * (l1 * q), Q = du * (l1 * p) - n * (l1 * q),
            u = (s.x + c.x) * s.y - (s.y + c.y) * s.x > 0f ? P : Q; // elbow bends the same way on every turn
        // With reach 0, u equals s and the forearm equals c, so a1 = a2 = 90 and the result is
        // (90, 0, -0.7) times blend.
        float a1 = Mathf.DeltaAngle(Ang(Upper), Ang(u)), a2 = Mathf.DeltaAngle(Ang(Fore), Ang(du * d - u));
        return new Vector3(a1, Mathf.DeltaAngle(a1, a2), (Level - a2)) * blend;
    }

    private void Awake()
    {
        _rig = GetComponentInChildren<MobRig>(true);
        _an = GetComponentInChildren<Animator>();
        // If the rig, its Bones, the Animator or any named bone is missing, the component disables
        // itself, so LateUpdate always has valid indices.
        if (_rig == null || _rig.Bones == null || _an == null) { enabled = false; return; }
        for (int i = 0; i < 3; i++)
        {
            _bone[i] = System.Array.FindIndex(_rig.Bones, b => b != null && b.name == BoneNames[i]);
            if (_bone[i] < 0) { enabled = false; return; }
        }
    }

    // Reads both sides of a cross fade by clip name and takes the bigger share.
    private float Playing(out float time)
    {
        time = 0f;
        float w = 0f;
        _an.GetCurrentAnimatorClipInfo(0, _info);
        foreach (var entry in _info)
            if (entry.clip != null && entry.clip.name == Clip)
            {
                w = entry.weight;
                // Time is in seconds, and the clamp makes a looping state hold at the clip's
                // length instead of wrapping.
                time = Mathf.Clamp01(_an.GetCurrentAnimatorStateInfo(0).normalizedTime) * entry.clip.length;
            }
        if (_an.IsInTransition(0))
        {
            _an.GetNextAnimatorClipInfo(0, _info);
            foreach (var entry in _info)
                if (entry.clip != null && entry.clip.name == Clip && entry.weight >= w)
                {
                    w = entry.weight;
                    time = Mathf.Clamp01(_an.GetNextAnimatorStateInfo(0).normalizedTime) * entry.clip.length;
                }
        }
        return Mathf.Clamp01(w);
    }

    private void LateUpdate()
    {
        float weight = Playing(out float time);
        var ang = weight > 0 ? Angles(time) * weight : Vector3.zero;                                 // weighted so the exit eases
        if (ang == Vector3.zero)
        {
            if (_on && _rig.Extra != null) for (int i = 0; i < 3; i++) _rig.Extra[_bone[i]] = default;
            _on = false;
            return;
        }
        // Reallocated when it is missing or sized differently from Bones, so every index from
        // Awake is in range; this drops any values already stored.
        if (_rig.Extra == null || _rig.Extra.Length != _rig.Bones.Length) _rig.Extra = new Quaternion[_rig.Bones.Length];
        for (int i = 0; i < 3; i++) _rig.Extra[_bone[i]] = Quaternion.AngleAxis(ang[i], Axis[i]);
        _on = true;
    }
}
