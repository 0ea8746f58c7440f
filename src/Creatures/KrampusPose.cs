using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Procedural pose offsets for Krampus, added on top of his animation:
    //   - AIM: during breath, hook and coal attacks his neck and head turn
    //     toward his target
    //   - STOMP: his right leg is raised, then brought down again
    //   - DEATH: back arching, left arm up, right arm out, the back shaking
    //     harder the longer he has been Dying
    [DefaultExecutionOrder(1000)]
    internal class KrampusPose : MonoBehaviour
    {
        private Character _c;
        private Humanoid _h;
        private MonsterAI _ai;
        private KrampusDeath _death;
        private Transform _spine, _spine2, _neck, _head;
        private Transform _lArm, _lFore, _rArm, _rFore;
        private Transform _rUp, _rMid, _rLow;
        private Vector3 _headFwdLocal;
        private bool _ok;
        private float _aimW, _dieW, _stompT;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _death = GetComponent<KrampusDeath>();
            // make sure his hip bones exist before the bones are looked up
            MobHips.Ensure(gameObject);
            var vis = transform.Find("Visual");
            var root = vis != null ? vis : transform;
            _spine = MobPose.Find(root, "Spine");
            _spine2 = MobPose.Find(root, "Spine2");
            _neck = MobPose.Find(root, "Neck");
            _head = MobPose.Find(root, "Head");
            _lArm = MobPose.Find(root, "LeftArm");
            _lFore = MobPose.Find(root, "LeftForeArm");
            _rArm = MobPose.Find(root, "RightArm");
            _rFore = MobPose.Find(root, "RightForeArm");
            // All eight upper-body bones must exist or no pose is applied at all; the leg bones
            // are optional and looked up later.
            _ok = new Transform[]
            {
                _spine, _spine2, _neck, _head, _lArm, _lFore, _rArm, _rFore
            }.All(t => t != null);
        }

        private Vector3? Target()
        {
            var t = _ai != null ? _ai.GetTargetCreature() : null;
            if (t == null)
            {
                // With no AI target, the closest player within 50 m is used instead.
                t = Player.GetClosestPlayer(transform.position, 50f);
            }
            // new Vector3?() is null, which skips the aim.
            return t != null ? t.GetCenterPoint() : new Vector3?();
        }

        // Runs late so the offsets are added to this frame's animated pose.
        private void LateUpdate()
        {
            if (!_ok || _c == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            bool dying = _death != null && _death.Dying;
            // aiming is for attacks only, never while dying
            string attack = _c.InAttack() ? MobPose.WeaponName(_h) : "";
            // Matched by substring of the current weapon's name, so any attack whose name contains
            // one of these aims.
            bool loaded = !dying && !_c.IsDead() && (attack.Contains("_breath") || attack.Contains("_hook") || attack.Contains("_coal"));

            // The aim fades in over 0.25 s and out over about 0.33 s; the death pose fades in over
            // 0.4 s.
            _aimW = Mathf.MoveTowards(_aimW, loaded ? 1f : 0f, dt * (loaded ? 4f : 3f));
            _dieW = Mathf.MoveTowards(_dieW, dying ? 1f : 0f, dt * 2.5f);

            // --- aim: neck takes 45% of the turn, head the rest -------------
            if (_aimW > 0.001f)
            {
                var t = Target();
                if (t != null)
                {
                    Vector3 dir = (t.Value - _head.position);
                    // A max magnitude change of 0 keeps the result a unit vector, so only the
                    // angle is limited.
                    Vector3 aim = Vector3.RotateTowards(
                        transform.forward,
                        dir.normalized,
                        1.2217305f, // 70°: at most this far from his body's facing
                        0f);
                    // The delta is multiplied on the left, a world-space turn added to this
                    // frame's animated rotation; at full weight the neck takes 45% of the turn.
                    _neck.rotation = Quaternion.Slerp(
                        Quaternion.identity,
                        Quaternion.FromToRotation(HeadForward(), aim),
                        0.45f * _aimW)
                        * _neck.rotation;
                    // the head is re-measured against the NECK'S NEW pose, so it
                    // only covers whatever of the aim the neck didn't take
                    _head.rotation = Quaternion.Slerp(
                        Quaternion.identity,
                        Quaternion.FromToRotation(HeadForward(), aim),
                        _aimW) * _head.rotation;
                }
            }

            // --- stomp: right leg raised, then brought down -----------------
            bool stomping = !dying && attack.Contains("_stomp");
            // The timer resets whenever he is not stomping, so each stomp starts again from 0.
            _stompT = stomping ? _stompT + dt : 0f;
            // Between 1.35 s and 1.5 s s stays 1 and the leg is held fully raised; from 1.7 s on
            // no leg offset is added.
            if (stomping && _stompT < 1.7f) // rises until 1.35s, back down by 1.6s
            {
                // The leg bones are looked up on the first stomp frame rather than in Awake.
                if (_rUp == null)
                {
                    var vis2 = transform.Find("Visual") ?? transform;
                    _rUp = MobPose.Find(vis2, "RightUpLeg");
                    _rMid = MobPose.Find(vis2, "Rightmidleg");
                    _rLow = MobPose.Find(vis2, "RightLowLeg");
                }
                float s = _stompT < 1.35f
                    ? MobPose.Smooth(0.1f, 1.35f, _stompT)
                    : 1f - MobPose.Smooth(1.5f, 1.6f, _stompT);
                // Thigh, mid-leg and lower leg all bend around his own right axis, so the leg
                // lifts straight forward.
                var k = transform.right;
                if (_rUp != null)
                {
                    _rUp.rotation = Quaternion.AngleAxis(-58f * s, k) * _rUp.rotation; // thigh up
                }
                if (_rMid != null)
                {
                    _rMid.rotation = Quaternion.AngleAxis(38f * s, k) * _rMid.rotation; // then down
                }
                if (_rLow != null)
                {
                    _rLow.rotation = Quaternion.AngleAxis(-20f * s, k) * _rLow.rotation; // foot dropped, ready to plant
                }
            }

            // --- death: back arched, left arm up, right arm out -------------
            if (_dieW > 0.001f)
            {
                float dur = _death != null ? _death.DyingFor : 0f;
                // The shake runs at 47 rad/s, about 7.5 Hz, and its amplitude grows from 1.5° at
                // the start to 4° at 3 s, staying there after.
                float wave = Mathf.Sin(Time.time * 47f) * (1.5f + 2.5f * Mathf.Clamp01(dur / 3f));
                Vector3 k = transform.right;
                Vector3 up = Vector3.up;
                Vector3 fwd = transform.forward;
                _spine.rotation = Quaternion.AngleAxis((-16f + wave) * _dieW, k) * _spine.rotation;
                _spine2.rotation = Quaternion.AngleAxis(-14f * _dieW, k) * _spine2.rotation;
                // This is added on top of any aim already applied to the head this frame.
                _head.rotation = Quaternion.AngleAxis(-28f * _dieW, k) * _head.rotation; // head back
                MobPose.Aim(_lArm, _lFore, (-k * 1.0f + up * 0.55f - fwd * 0.2f).normalized, _dieW); // left arm up
                MobPose.Aim(_rArm, _rFore, (k * 1.0f + up * 0.55f - fwd * 0.2f).normalized, _dieW);   // right arm out
            }
        }

        // the direction the head is actually pointing, from its own rotation
        private Vector3 HeadForward()
        {
            // The head direction is read from the neck-to-head bone axis.
            Vector3 tipAxis = (_head.position - _neck.position).normalized;
            Vector3 raw = Vector3.ProjectOnPlane(transform.forward, tipAxis);
            // Cached in head-local space on the first call, so later calls follow the head's own
            // rotation; when forward lies along the neck-to-head axis, his body's forward is used
            // instead.
            if (_headFwdLocal == Vector3.zero)
            {
                _headFwdLocal = Quaternion.Inverse(_head.rotation)
                    * (raw.sqrMagnitude < 1e-6f ? transform.forward : raw.normalized);
            }
            return _head.rotation * _headFwdLocal;
        }
    }
}
