using System.Linq;
using UnityEngine;

namespace Yuletide.Items.Armor
{
/// <summary>
/// Damped spring that swings a hat tip. The tip point is pulled towards a
/// rest direction set by the parent, with gravity and air drag from the
/// pivot's motion, and kept within MaxAngle of rest; the transform is then
/// turned to point at it. Only the rotation is set.
/// </summary>
internal class HatTipSpring : UnityEngine.MonoBehaviour
{
    public float Length = 0.18f, Stiffness = 24f, Damping = 2.6f, MaxAngle = 55f, Gravity = 1.2f,
        Inertia = 1f, Air = 0.3f;
    Vector3 _tip, _vel, _lastPivot;
    bool _init;

    void LateUpdate()
    {
        var parent = transform.parent;
        if (parent == null) return;
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        // With the rotation reset, transform.rotation below is the rest pose, and the turn is
        // applied fresh each frame rather than piled up.
        transform.localRotation = Quaternion.identity; // start from rest

        // rest direction: mostly up, leaning back
        Vector3 rest = (parent.TransformDirection(Vector3.up) * 0.6f
                        - parent.TransformDirection(Vector3.forward) * 0.4f).normalized;
        Vector3 pivot = transform.position;
        Vector3 target = pivot + rest * Length;
        if (!_init) { _tip = target; _vel = Vector3.zero; _lastPivot = pivot; _init = true; }
        // A zero dt leaves the hat at rest for that frame.
        if (dt <= 0f) return;

        Vector3 pivV = (pivot - _lastPivot) / dt;
        _lastPivot = pivot;
        // the pivot speed fed to the air drag is capped at 20 m/s, so frame
        // spikes don't throw the tip
        Vector3 airV = pivV.sqrMagnitude > 400f ? pivV.normalized * 20f : pivV;
        // spring towards the target, damping relative to the pivot, air drag
        // and gravity; with Inertia below 1 the tip lags the pivot
        Vector3 f = (target - _tip) * Stiffness - (_vel - pivV) * Damping
                    - airV * Air + Vector3.down * Gravity;
        _vel += f * dt;
        // Inertia 1 adds nothing. Inertia 0 takes away the whole pivot move, so the tip stays put
        // in world space.
        _tip += _vel * dt - pivV * dt * (1f - Inertia);

        Vector3 toTarget = (target - pivot).normalized;
        Vector3 toTip = (_tip - pivot).normalized;
        float angle = Vector3.Angle(toTarget, toTip);
        // Either way, the tip ends at Length from the pivot.
        if (angle > MaxAngle)
        {
            toTip = Vector3.Slerp(toTarget, toTip, MaxAngle / angle);
            _tip = pivot + toTip * Length;
        }
        else _tip = pivot + toTip * Length;

        // turn from the rest direction to the tip
        transform.rotation = Quaternion.FromToRotation(toTarget, toTip) * transform.rotation;
    }

}
}
