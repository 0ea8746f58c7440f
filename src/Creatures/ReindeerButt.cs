using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures;

/// <summary>
/// Plays a head-and-neck buck over the kick and fires the attack's hit at a fixed time. The start is
/// counted in the ZDO int "yule_deer_butt" so every peer plays the buck; only the owner fires the hit.
/// </summary>
[DefaultExecutionOrder(1000)]
internal class ReindeerButt : MonoBehaviour
{
    private const string Key = "yule_deer_butt";
    private const float HitAt = 0.42f;
    private const float Length = 1f;
    /// <summary>
    /// A cached field accessor for the private current attack, read every frame the hit may fire.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, Attack> Current = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private float _t = -1f;
    private Humanoid _h;

    private ZNetView _nview;
    private Transform _neck, _neck1, _head, _spine2;
    private int _seen;
    private bool _fired;

    private void Awake()
    {
        _h = GetComponent<Humanoid>();
        _nview = GetComponent<ZNetView>();
        // The skeleton sits under the Visual child when there is one.
        var root = transform.Find("Visual");
        Transform b = root != null ? root : transform;
        _neck = MobPose.Find(b, "Neck");
        _neck1 = MobPose.Find(b, "Neck1");
        _head = MobPose.Find(b, "Head");
        _spine2 = MobPose.Find(b, "Spine2");
        // Seeded from the ZDO so that loading or joining late does not replay a buck that already
        // happened.
        if (_nview != null && _nview.IsValid()) _seen = _nview.GetZDO().GetInt(Key, 0);
    }

    internal static int Butts; // hits fired this way

    internal void Begin()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        // A counter, not a flag, so attacks back to back each change the value and restart the
        // buck on every peer.
        _nview.GetZDO().Set(Key, _nview.GetZDO().GetInt(Key, 0) + 1);
    }

    // Smooth ramp through (time, value) pairs.
    private static float Ramp(float t, params float[] kv)
    {
        // kv holds (time, value) pairs in rising time. Before the first time the first value
        // holds, after the last the last. Between pairs it eases.
        if (t <= kv[0]) return kv[1];
        for (int i = 0; i + 3 < kv.Length; i += 2)
            if (t <= kv[i + 2])
                return Mathf.Lerp(kv[i + 1], kv[i + 3], MobPose.Smooth(kv[i], kv[i + 2], t));
        return kv[^1];
    }

    private void LateUpdate()
    {
        if (_nview == null || !_nview.IsValid() || _h == null) return;
        int seen = _nview.GetZDO().GetInt(Key, 0);
        // A new count restarts the buck even mid-swing.
        if (seen != _seen) { _seen = seen; _t = 0; _fired = false; }
        if (_t < 0) return;
        _t += Time.deltaTime;

        // Only the owner triggers the hit.
        if (!_fired && _t >= HitAt)
        {
            // Set before the checks, so a buck fires at most one hit even when the owner cannot
            // strike.
            _fired = true;
            if (_nview.IsOwner() && !_h.IsDead() && !_h.IsStaggering())
            {
                var attack = Current(_h);
                if (attack != null && _h.GetCurrentWeapon() != null) { Butts++; attack.OnAttackTrigger(); }
            }
        }

        // Wind rises to 1 by 0.28s, holds, swings to -0.55 by 0.50s, then settles to 0 at 1s.
        // Follow dips to -0.4 at 0.30s and peaks at 1 by 0.48s.
        float wind = Ramp(_t, 0f, 0f, 0.28f, 1f, 0.36f, 1f, 0.50f, -0.55f, 0.62f, -0.55f, 1f, 0f);
        float follow = Ramp(_t, 0f, 0f, 0.30f, -0.4f, 0.48f, 1f, 0.6f, 1f, 1f, 0f);
        // Turns are applied in world space about the body's right axis, on top of the pose already
        // set this frame.
        Vector3 back = base.transform.right;
        // At full wind the turns are spine 7, neck 30 (plus 8 of follow), neck1 18 and head 26
        // degrees.
        if (_spine2 != null) _spine2.rotation = Quaternion.AngleAxis(7 * wind, back) * _spine2.rotation;
        if (_neck != null) _neck.rotation = Quaternion.AngleAxis(30 * wind + 8 * follow, back) * _neck.rotation;
        if (_neck1 != null) _neck1.rotation = Quaternion.AngleAxis(18 * wind, back) * _neck1.rotation;
        if (_head != null) _head.rotation = Quaternion.AngleAxis(26 * wind, back) * _head.rotation;

        if (_t >= Length)
        {
            _t = -1f;
            // Only the owner stops the attack, at the end of the buck.
            if (_nview.IsOwner()) { var attack = Current(_h); attack?.Stop(); }
        }
    }

    // Arms the buck whenever an attack starts.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class Patch_StartAttack
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only a successful StartAttack arms it, and only on creatures carrying ReindeerButt.
            if (__result && __instance.TryGetComponent(out ReindeerButt butt)) butt.Begin();
        }
    }
}
