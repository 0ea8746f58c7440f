using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Holds the claws out while the demon is roused: the arms hang forward, away from the body,
    // and swing loosely with the strides as it moves. Attacks, staggers and death stay the
    // animation's; blending fades both ways.
    [DefaultExecutionOrder(1000)]
    internal class DemonPose : MonoBehaviour
    {
        private Character _c;
        private BaseAI _ai;
        private Transform _lArm, _lFore, _lHand, _rArm, _rFore, _rHand;
        private bool _ok;
        private float _w;
        private float _phase;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            MobHips.Ensure(gameObject);
            var visual = transform.Find("Visual");
            var root = visual != null ? visual : transform;
            _lArm = MobPose.Find(root, "LeftArm"); _lFore = MobPose.Find(root, "LeftForeArm");
            _lHand = MobPose.Find(root, "LeftHand"); _rArm = MobPose.Find(root, "RightArm");
            _rFore = MobPose.Find(root, "RightForeArm"); _rHand = MobPose.Find(root, "RightHand");
            // All six bones must exist; a rig missing any keeps the plain animation.
            _ok = new[] { _lArm, _lFore, _lHand, _rArm, _rFore, _rHand }.All(t => t != null);
            // Random.value * 6 covers close to one full sine cycle (about 6.28), so demons spawned
            // together don't swing in step.
            _phase = Random.value * 6f;
        }

        /// <summary>
        /// DefaultExecutionOrder(1000) runs this after default-order scripts' LateUpdate, after the
        /// Animator has posed the bones, so the aims layer on top each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_ok || _c == null)
            {
                return;
            }
            var dt = Time.deltaTime;
            // Claws go up once the AI is alerted or has a target; clients that don't own the
            // creature keep them up.
            var target = !_c.IsDead() && !_c.InAttack() && !_c.IsStaggering()
                && (_ai == null || _ai.IsAlerted() || _ai.GetTargetCreature() != null
                    || !_ai.GetComponent<ZNetView>().IsOwner());
            // Fades in at 2.5 per second (0.4 s) and out at 6 per second (about 0.17 s), so
            // attacks take over quickly.
            _w = Mathf.MoveTowards(_w, target ? 1f : 0f, dt * (target ? 2.5f : 6f));
            // Fully faded out, the bones are left as the animation set them.
            if (_w <= 0.001f)
            {
                return;
            }
            var v = _c.GetVelocity();
            v.y = 0f;
            // Ground speed of 4 or more counts as full speed; stride rate then rises from 1.6 to 9
            // radians per second.
            var speed = Mathf.Clamp01(v.magnitude / 4f);
            _phase += dt * Mathf.Lerp(1.6f, 9f, speed);
            var stride = Mathf.Sin(_phase);
            // A standing-still breath on top: held poses read as posed, not paused.
            var breath = Mathf.Sin(Time.time * 1.7f) * 0.05f;
            var up = Vector3.up;
            var fwd = transform.forward;
            var right = transform.right;
            // Capped at 0.85 so some of the animation always shows through.
            var blend = _w * 0.85f;
            // Arms hang slightly forward and swing opposite each other with the stride.
            var sway = 0.22f * speed * stride;
            MobPose.Aim(_lArm, _lFore, (-right * 0.75f - up * (0.55f + breath) + fwd * (0.25f + sway)).normalized, blend);
            MobPose.Aim(_rArm, _rFore, (right * 0.75f - up * (0.55f + breath) + fwd * (0.25f - sway)).normalized, blend);
            MobPose.Aim(_lFore, _lHand, (fwd * 0.85f + up * (0.45f + breath) + right * 0.2f + up * sway).normalized, blend);
            MobPose.Aim(_rFore, _rHand, (fwd * 0.85f + up * (0.45f + breath) - right * 0.2f - up * sway).normalized, blend);
        }
    }
}
