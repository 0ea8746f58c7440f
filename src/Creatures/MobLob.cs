/*
 * Re-aims a creature's projectile at spawn so that its arc leads the creature's target, then adds
 * a small random spread. The launch angle is solved three times. Each pass aims where the target
 * will be after the previous pass's flight time. The result is written into the projectile's
 * velocity through reflection. Each counted shot then tracks its nearest approach and what it
 * struck, and adds these to static totals shared by all instances.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class MobLob : MonoBehaviour
    {
        public float Lead = 0.9f;
        public float Spread = 1.5f;

        private const float Window = 0.3f;
        private const float Fastest = 10f;

        private static readonly FieldInfo VelF = AccessTools.Field(typeof(Projectile), "m_vel");
        private static readonly FieldInfo OwnerF = AccessTools.Field(typeof(Projectile), "m_owner");

        /// <summary>
        /// These are shared tallies over all counted shots: shots fired, target hits, summed miss
        /// distances, and capped text on what stopped shots and how each was aimed.
        /// </summary>
        internal static int Fired, Hits;
        internal static string Stopped = "";
        internal static string Notes = "";
        internal static float NearSum;

        private string _note = "";
        private float _near = 999f;
        private Character _target;
        private bool _counted, _hit;

        private void Start()
        {
            Projectile p = GetComponent<Projectile>();
            ZNetView z = GetComponent<ZNetView>();
            if (p == null || VelF == null || OwnerF == null)
                return;
            // Only the network owner re-aims, or any instance when the projectile has no valid
            // network view.
            if (z != null && z.IsValid() && !z.IsOwner())
                return;

            Character owner = OwnerF.GetValue(p) as Character;
            if (owner == null || owner.IsPlayer())
                return;                            // the player's own arrows don't count

            BaseAI ai = owner.GetComponent<BaseAI>();
            _target = ai != null ? ai.GetTargetCreature() : null;
            if (_target == null)
                return;                            // testing with no target: not aimed, not counted
            Vector3 vel = (Vector3)VelF.GetValue(p);
            float speed = vel.magnitude;
            if (speed < 1f)
                return;                            // some fires start at rest
            _counted = true;
            Fired++;
            p.m_onHit += OnHit;

            Vector3 origin = transform.position;
            Vector3 body = _target.GetVelocity();
            body.y = 0f;

            MobClips clips = owner.GetComponent<MobClips>();
            Vector3 move = body;
            bool watched = false;
            // A velocity from MobClips over the 0.3 s window replaces the target's flattened body
            // velocity when it is available; either way the velocity is capped at 10 m/s.
            if (clips != null && clips.TargetVelocity(_target, Window, out Vector3 watch))
            {
                move = watch;
                watched = true;
            }
            if (move.magnitude > Fastest)
                move = move.normalized * Fastest;

            Vector3 aim = vel / speed;
            float flight = 0f;
            // The first pass has flight 0 and aims at the target's current centre. Later passes
            // lead the target by move × last flight time × Lead. Solve may raise speed, and the
            // raised speed is the one written back.
            for (int i = 0; i < 3; i++)
                Solve(origin, _target.GetCenterPoint() + move * (flight * Lead), ref speed, p.m_gravity, out aim, out flight);

            _note = $"target {move.magnitude:0.0} m/s {(watched ? "watched" : "body only")} " +
                    $"(body {body.magnitude:0.0}), flight {flight:0.00} s, aimed {move.magnitude * flight * Lead:0.0} m ahead";

            // The direction moves, not the speed.
            Vector3 side = Vector3.Cross(Vector3.up, aim);
            if (side.sqrMagnitude > 1e-6f)
                aim = Quaternion.AngleAxis(UnityEngine.Random.Range(-Spread, Spread), Vector3.up)
                    * Quaternion.AngleAxis(UnityEngine.Random.Range(-Spread, Spread), side.normalized)
                    * aim;

            VelF.SetValue(p, aim * speed);
            transform.rotation = Quaternion.LookRotation(aim);
        }

        private static void Solve(Vector3 a, Vector3 b, ref float v, float g,
            out Vector3 dir, out float t)
        {
            Vector3 d = b - a;
            float h = d.y;
            d.y = 0f;
            float x = d.magnitude;
            // With almost no horizontal distance or no gravity, the shot goes straight at the
            // point.
            if (x < 0.05f || g < 0.01f)
            {
                dir = (b - a).sqrMagnitude > 1e-6f ? (b - a).normalized : Vector3.forward;
                t = (b - a).magnitude / Mathf.Max(v, 0.1f);
                return;
            }
            Vector3 horizontal = d / x;

            // sqrt(g (h + sqrt(h² + x²))) is the least speed that reaches a point x away and h up.
            // Slower speeds are raised to it plus 3 %.
            float minimum = Mathf.Sqrt(g * (h + Mathf.Sqrt(h * h + x * x))) * 1.03f;
            if (v < minimum)
                v = minimum;
            float disc = v * v * v * v - g * (g * x * x + 2f * h * v * v);
            // The minus root picks the lower of the two arcs. For x = 20, h = 0, g = 9.81 and v =
            // 30: the minimum speed is 14.4, theta is about 0.110 rad (6.3°), and the flight time
            // is about 0.67 s.
            float theta = Mathf.Atan((v * v - Mathf.Sqrt(Mathf.Max(disc, 0f))) / (g * x));
            dir = horizontal * Mathf.Cos(theta) + Vector3.up * Mathf.Sin(theta);
            t = x / Mathf.Max(v * Mathf.Cos(theta), 0.1f);
        }

        private void OnHit(Collider collider, Vector3 point, bool water)
        {
            if (_hit || collider == null || _target == null)
                return;
            Character c = collider.GetComponentInParent<Character>();
            if (c == _target)
            {
                _hit = true;
                Hits++;
            }
            else if (Stopped.Length < 200)
                Stopped += (Stopped.Length > 0 ? ", " : "") + (c != null ? c.name : collider.name)
                    + $" {Vector3.Distance(point, _target.GetCenterPoint()):0.0} m from it";
        }

        private void Update()
        {
            if (_counted && _target != null)
                _near = Mathf.Min(_near,
                    Vector3.Distance(transform.position, _target.GetCenterPoint()));
        }
        private void OnDestroy()
        {
            // _near stays at 999 when Update never measured, so such a shot adds nothing, and a
            // hit adds 0.
            if (_counted && _near < 900f)
                NearSum += _hit ? 0f : _near;
            if (_counted && Notes.Length < 1500)
                Notes += (Notes.Length > 0 ? " | " : "") + _note
                    + (_hit ? ", hit" : $", passed {_near:0.0} m off");
        }
    }
}
