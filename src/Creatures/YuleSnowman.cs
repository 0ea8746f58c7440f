/*
 * Procedurally animates a snowman, buffs gingerbread warriors, and swaps creature bodies.
 * SnowmanRig reads speed and attack state from its Character each LateUpdate and turns them into a
 * stride phase and an attack clock. Pose shapes these with eased key tracks (Keys) and two-bone IK
 * (Solve), and LateUpdate writes the resulting local rotations to the body, head and two arm
 * chains. VisualSwap replaces a prefab's "Visual" child with a donor's copy and uses reflection to
 * re-point fields on the rest of the prefab. When a gingerbread man dies, GingerbreadManDeathCry
 * applies SE_GingerRage by hash to nearby warriors, so SE_GingerRage.Register must have added that
 * status first. GingerbreadShield hooks Character.RPC_Damage so its owner can roll a frontal block
 * before the damage is applied.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Yuletide.Creatures
{
    // A snowman that swings its arms. Each arm is posed every frame by two-bone IK toward a
    // target that sways with the walk and, during an attack, follows a keyed swing.
    // Walk: sway with the stride, a lean into the motion, a slow idle drift.
    // Attack: the swing is keyed off the weapon drawn.
    // Head tracks the target, clamped to the rig limits.
    internal class SnowmanRig : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate writes the localRotation of all three every frame; only Root is checked in
        /// Awake, so Body and Head must also be set.
        /// </summary>
        public Transform Root, Body, Head;
        /// <summary>
        /// Each arm is an upper, fore and hand bone; the hand is optional and is null-checked
        /// wherever it is used.
        /// </summary>
        public Transform ShieldUpper, ShieldFore, ShieldHand;
        public Transform SpearUpper, SpearFore, SpearHand;

        /// <summary>
        /// Yaw limit in degrees on each side of the body's forward; any look angle is wrapped to
        /// -180..180 before this clamp.
        /// </summary>
        public float MaxYaw = 90f;   // the head turns both ways
        public float MaxPitch = 15f; // it looks up and down, not far
        public Vector3 SpearAxis = new Vector3(-0.193f, 0.970f, 0.147f); // model space to the tip
        /// <summary>
        /// Degrees of outward yaw on the shield hand, scaled by sl: 0.55 at rest gives about 23.9°,
        /// and it rises to the full 43.5° during a shield swipe.
        /// </summary>
        public float ShieldOut = 43.5f; // upper-arm lean outward

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        /// <summary>
        /// Stride angle in radians that drives the sway sines; it advances at 1.2 rad/s standing
        /// still and 4 rad/s at full movement.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Eased 0..1 movement amount, where 1 means horizontal speed of 2.5 m/s or more.
        /// </summary>
        private float _move;
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Ever-growing clock for the slow idle drifts and glances; it is only ever read through
        /// sines.
        /// </summary>
        private float _idleT;
        /// <summary>
        /// Starting above the 2.1 s swing window means no swing is played before the first attack.
        /// </summary>
        private float _attackT = 10f; // time since the last attack began
        private bool _wasAttacking;
        private bool _rest;
        /// <summary>
        /// 0 is the swing, 1 the shield swipe and 2 the thrust; Pose gets -1 instead once 2.1 s
        /// have passed since the attack began.
        /// </summary>
        private int _kind;
        /// <summary>
        /// Cached bind-pose local positions: S is each shoulder's offset, U is the upper bone
        /// vector (the fore bone's position) and F is the fore bone vector (the hand's position).
        /// </summary>
        private Vector3 _spS, _spU, _spF, _shS, _shU, _shF;
        /// <summary>
        /// L is the arm's full reach (upper plus fore length), used to scale every hand target;
        /// Side is +1 or -1 by which side of the body the shoulder sits on.
        /// </summary>
        private float _spL, _shL, _spSide, _shSide;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            if (Root == null)
                enabled = false;
            // Gives each snowman its own starting point in the stride, so a group does not sway in
            // step.
            _phase = Random.value * 10f;
        }

        private void Rest()
        {
            // Read once, on the first LateUpdate and before any rotation is written; the rig only
            // changes rotations, so these positions stay valid.
            _rest = true;
            _spS = SpearUpper.localPosition;
            _spU = SpearFore.localPosition;
            // With no hand bone, the fore bone is given the same vector as the upper bone.
            _spF = SpearHand != null ? SpearHand.localPosition : _spU;
            _shS = ShieldUpper.localPosition;
            _shU = ShieldFore.localPosition;
            _shF = ShieldHand != null ? ShieldHand.localPosition : _shU;
            _spL = _spU.magnitude + _spF.magnitude;
            _shL = _shU.magnitude + _shF.magnitude;
            // Mathf.Sign returns 1 for zero, so a shoulder exactly on the centre line counts as
            // the positive side.
            _spSide = Mathf.Sign(_spS.x);
            _shSide = Mathf.Sign(_shS.x);
        }

        private static float Smooth(float e0, float e1, float x)
        {
            // Smoothstep between e0 and e1. For example, x a quarter of the way gives t = 0.25 and
            // returns 0.15625, and x halfway returns 0.5.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// kv holds (time, value) pairs in ascending time. Before the first time it returns the
        /// first value, after the last time the last value, and in between it eases with Smooth.
        /// For example, Keys(0.5, 0,0, 0.55,1) ≈ 0.977.
        /// </summary>
        private static float Keys(float t, params float[] kv)
        {
            if (t <= kv[0]) return kv[1];
            // The i + 3 bound makes sure the next pair exists before it is read.
            for (int i = 0; i + 3 < kv.Length; i += 2)
            {
                if (t <= kv[i + 2])
                    return Mathf.Lerp(kv[i + 1], kv[i + 3], Smooth(kv[i], kv[i + 2], t));
            }
            return kv[kv.Length - 1];
        }

        // Two-bone IK, model space: where the shoulder is, the rest vectors of the upper
        // and lower bone, the target and the pole. Returns the rotation for each bone.
        private static void Solve(Vector3 s, Vector3 u0, Vector3 f0, Vector3 target, Vector3 pole, out Quaternion upper, out Quaternion fore)
        {
            float a = u0.magnitude, b = f0.magnitude;
            Vector3 to = target - s;
            // Keeps the distance just inside the reachable band, so cos stays within -1..1 and d
            // is never zero. A target out of reach simply leaves the arm almost straight.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(a - b) + 1e-4f, a + b - 1e-4f);
            Vector3 t = to.normalized;
            // Law of cosines for the angle at the shoulder between the target direction and the
            // upper bone. For a = b = d = 1 it gives cos 0.5, which is 60°.
            float cos = (a * a + d * d - b * b) / (2f * a * d);
            float sin = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
            // The pole, flattened onto the plane across the target line, picks the side the elbow
            // bends to. A pole lying along that line flattens to zero and leaves the elbow on the
            // line.
            Vector3 p = Vector3.ProjectOnPlane(pole, t).normalized;
            Vector3 mid = t * (a * cos) + p * (a * sin);

            // Both rotations are in the space that the rest vectors are given in. Pose turns them
            // into per-bone local rotations.
            upper = Quaternion.FromToRotation(u0, mid);
            fore = Quaternion.FromToRotation(f0, t * d - mid);
        }

        /// <summary>
        /// Runs in LateUpdate, after Unity has applied the animation, so these rotations replace
        /// the animated ones for the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_character == null) return;
            if (!_rest) Rest();

            float dt = Time.deltaTime;
            bool alive = !_character.IsDead();
            Vector3 v = _character.GetVelocity();
            v.y = 0f;
            // Eases toward speed/2.5 at 3 units per second. For example, 1.25 m/s sets a target of
            // 0.5, reached from rest in about 0.17 s; dying eases it to 0.
            _move = Mathf.MoveTowards(_move, alive ? Mathf.Clamp01(v.magnitude / 2.5f) : 0f, dt * 3f);
            _phase += dt * Mathf.Lerp(1.2f, 4f, _move);
            _idleT += dt;

            // Restart the attack clock when InAttack goes up, and pick the swing from the weapon drawn.
            bool attacking = alive && _character.InAttack();
            // Only the rising edge restarts the clock, so an attack held over many frames plays
            // its swing once.
            if (attacking && !_wasAttacking)
            {
                _attackT = 0f;
                ItemDrop.ItemData it = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
                // A projectile-type attack gives the thrust and a drop prefab named
                // "..._shieldbash" gives the shield swipe. Anything else, including having no
                // weapon, gives the swing.
                _kind = it?.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile ? 2 :
                        it != null && it.m_dropPrefab != null && it.m_dropPrefab.name.EndsWith("_shieldbash") ? 1 : 0;
            }
            _wasAttacking = attacking;
            _attackT += dt;

            // The 2.1 s window outlasts the longest key track (1.95 s), so each swing eases back
            // to its rest pose before kind drops to -1.
            Pose(_move, _phase, _idleT, _attackT < 2.1f ? _kind : -1, _attackT,
                out Quaternion rootQ, out Quaternion bodyQ,
                out Quaternion spU, out Quaternion spF, out Quaternion spH,
                out Quaternion shU, out Quaternion shF, out Quaternion shH);
            Root.localRotation = rootQ;
            Body.localRotation = bodyQ;
            SpearUpper.localRotation = spU;
            SpearFore.localRotation = spF;
            if (SpearHand != null) SpearHand.localRotation = spH;
            ShieldUpper.localRotation = shU;
            ShieldFore.localRotation = shF;
            if (ShieldHand != null) ShieldHand.localRotation = shH;

            // Look. A slow glance left and right from idle; aim at whoever it's fighting.
            float hy = Mathf.Sin(_idleT * 0.35f) * 20f;
            float hp = Mathf.Sin(_idleT * 0.6f) * 3f;
            Vector3? eye = LookTarget();
            if (alive && eye.HasValue)
            {
                // Taking the direction in Body's space makes yaw and pitch relative to the leaning
                // body, not to the world.
                Vector3 ld = Body.InverseTransformDirection(eye.Value - Head.position);
                float flat = new Vector2(ld.x, ld.z).magnitude;
                hy = Mathf.Atan2(ld.x, ld.z) * Mathf.Rad2Deg;
                // Negated because a positive Euler x tilts the head down. The Max keeps Atan2
                // defined when the target is straight above or below.
                hp = -Mathf.Atan2(ld.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg;
            }
            hy = Mathf.Clamp(Mathf.DeltaAngle(0f, hy), -MaxYaw, MaxYaw);
            hp = Mathf.Clamp(hp, -MaxPitch, MaxPitch);
            // The head turns at most 150°/s in yaw and 50°/s in pitch, so a new target is picked
            // up smoothly.
            _yaw = Mathf.MoveTowards(_yaw, hy, dt * 150f);
            _pitch = Mathf.MoveTowards(_pitch, hp, dt * 50f);
            Head.localRotation = Quaternion.Euler(_pitch, _yaw, 0f);
        }

        // The pose for one frame: walk sway and lean, the arm targets, and during an
        // attack the keyed swing for its kind.
        private void Pose(float move, float phase, float idle, int kind, float at,
            out Quaternion root, out Quaternion body,
            out Quaternion spU, out Quaternion spF, out Quaternion spH,
            out Quaternion shU, out Quaternion shF, out Quaternion shH)
        {
            float s = Mathf.Sin(phase);
            float c = Mathf.Cos(phase);
            // Stride sway of up to 8° yaw and 6° roll at full movement, plus a 1° idle drift.
            float yaw = s * 8f * move + Mathf.Sin(idle * 0.9f) * 1f;
            float roll = c * 6f * move;
            float lean = 5f * move;
            float pitch = -lean * 0.4f + Mathf.Sin(idle * 1.6f) * 1.2f;
            // The body turns against the root's sway, which keeps the top steadier than the base.
            float bodyYaw = -roll * 0.5f;
            float bodyRoll = -yaw * 0.6f;
            float rootPitch = lean;

            float spL = _spL;
            float side = _spSide;
            // Hand target relative to the shoulder: the rest hand position plus a swing of 0.42 of
            // the reach back and forth with the stride, and a small bob.
            Vector3 spTrail = _spU + _spF
                + new Vector3(0f, 0.05f * Mathf.Sin(idle * 1.1f) + 0.1f * Mathf.Abs(s) * move, 0.42f * s * move) * spL;
            Vector3 spAxis = (SpearAxis + new Vector3(0f, 0f, 0.22f * s * move + 0.04f * Mathf.Sin(idle * 0.8f))).normalized;
            // The pole sends the elbow outward, down and back.
            Vector3 spDir = new Vector3(side * 0.6f, -0.5f, -0.6f);

            float shL = _shL;
            float shSide = _shSide;
            // The shield hand is held raised and forward of its rest point, at 0.42 and 0.45 of
            // the reach, and pulled toward the centre line.
            Vector3 shTrail = _shU + _shF + new Vector3(-shSide * 0.22f,
                0.42f + 0.05f * Mathf.Sin(idle * 1.3f) + 0.06f * s * move, 0.45f + 0.05f * c * move) * shL;
            float sl = 0.55f;
            // The shield plate held roughly upright, breathing slightly.
            float shPitch = -6f + 3f * Mathf.Sin(idle * 1.3f + 1f);
            Vector3 shDir = new Vector3(shSide * 0.7f, -0.6f, -0.3f);

            // The wind-up reaches full at 0.55 s and holds to 0.78 s; the stab takes over from
            // 0.78 s to 0.95 s.
            if (kind == 2) // a thrust: wind up high and back, then stab forward
            {
                // Settled again by 1.7 s.
                float wind = Keys(at, 0f, 0f, 0.55f, 1f, 0.78f, 1f, 0.95f, 0f);
                float rig = Keys(at, 0f, 0f, 0.78f, 0f, 0.95f, 1f, 1.25f, 1f, 1.7f, 0f);
                // The stab target is a fixed point relative to the shoulder, not an offset from
                // the walk pose, so the stride sway is fully replaced while rig is 1.
                spTrail = Vector3.Lerp(Vector3.Lerp(spTrail, new Vector3(side * 0.25f, 0.7f, -0.45f) * spL, wind),
                    new Vector3(side * 0.10f, 0.25f, 0.90f) * spL, rig);
                spAxis = Vector3.Slerp(Vector3.Slerp(spAxis, new Vector3(0f, 0.9f, -0.45f).normalized, wind),
                    new Vector3(0f, 0.75f, 0.65f).normalized, rig);
                // The body twists 14° toward the spear side on the wind-up and 12° the other way
                // on the stab.
                bodyYaw += side * Keys(at, 0f, 0f, 0.55f, 14f, 0.95f, -12f, 1.6f, 0f);
            }
            else if (kind == 0) // a swing: draw back, then strike forward
            {
                // wind draws the arm back from 0 to 0.45 s and holds until 1.45 s; cock carries
                // the strike from 0.9 s to 1.05 s and releases by 1.95 s.
                float wind = Keys(at, 0f, 0f, 0.45f, 1f, 1.45f, 1f, 1.95f, 0f);
                float cockBlend = Keys(at, 0f, 0f, 0.6f, 1f, 0.9f, 1f, 1.05f, 0f);
                float cock = Keys(at, 0f, 0f, 0.9f, 0f, 1.05f, 1f, 1.4f, 1f, 1.95f, 0f);
                Vector3 cockTrail = new Vector3(side * 0.3f, -0.05f, -0.55f) * spL;
                Vector3 cockAxis = new Vector3(side * 0.12f, -0.1f, 0.97f) * spL;
                // cockBlend leads the draw, and wind * 0.5 keeps the hand half drawn back while
                // the strike releases. Once cock reaches 1, the hand sits on cockAxis whatever the
                // inner blend.
                spTrail = Vector3.Lerp(Vector3.Lerp(spTrail, cockTrail, Mathf.Max(cockBlend, wind * 0.5f)), cockAxis, cock);
                spAxis = Vector3.Slerp(Vector3.Slerp(spAxis, new Vector3(0f, -0.06f, 1f).normalized, wind),
                    new Vector3(0f, 0.24f, 1f).normalized, cock);
                bodyYaw += side * Keys(at, 0f, 0f, 0.6f, 16f, 0.9f, 18f, 1.05f, -16f, 1.4f, -14f, 1.95f, 0f);
                // The body leans back 5–6° on the draw and forward up to 10° on the strike; the
                // root follows at about two thirds of that.
                pitch += Keys(at, 0f, 0f, 0.6f, -5f, 0.9f, -6f, 1.05f, 10f, 1.4f, 9f, 1.95f, 0f);
                rootPitch += Keys(at, 0f, 0f, 0.6f, -3f, 0.9f, -4f, 1.05f, 7f, 1.4f, 6f, 1.95f, 0f);
            }
            else if (kind == 1) // the shield swipes across, out in front, back to the guard
            {
                // The shield rises by 0.55 s, then the swipe sweeps across from 0.9 s to 1.05 s
                // and settles by 1.9 s.
                float raise = Keys(at, 0f, 0f, 0.55f, 1f, 0.9f, 1f, 1.05f, 0f);
                float swipe = Keys(at, 0f, 0f, 0.9f, 0f, 1.05f, 1f, 1.35f, 1f, 1.9f, 0f);
                shTrail = Vector3.Lerp(Vector3.Lerp(shTrail, _shU + _shF + new Vector3(-shSide * 0.35f, 0.50f, 0.05f) * shL, raise),
                    new Vector3(-shSide * 0.45f, -0.05f, 1.00f) * shL, swipe);
                // Brings the shield's outward yaw from its rest 0.55 share up to the full
                // ShieldOut while raised or swiping.
                sl = Mathf.Lerp(sl, 1f, Mathf.Max(raise, swipe));
                shPitch += 8f * swipe;
                // The twist goes against the shield side, so the swipe comes across the body.
                bodyYaw += -shSide * Keys(at, 0f, 0f, 0.55f, 14f, 0.9f, 16f, 1.05f, -14f, 1.35f, -12f, 1.9f, 0f);
                pitch += Keys(at, 0f, 0f, 0.55f, -6f, 0.9f, -7f, 1.05f, 15f, 1.35f, 13f, 1.9f, 0f);
                rootPitch += Keys(at, 0f, 0f, 0.55f, -4f, 0.9f, -5f, 1.05f, 11f, 1.35f, 10f, 1.9f, 0f);
            }

            // Unity applies Euler angles in Z, X, Y order.
            root = Quaternion.Euler(rootPitch, roll, yaw);
            body = Quaternion.Euler(pitch, bodyYaw, bodyRoll);
            // The shoulder is the origin, so the hand targets built above are all relative to the
            // shoulder.
            Solve(Vector3.zero, _spU, _spF, spTrail, spDir, out Quaternion su, out Quaternion sf);
            // Turns the spear's rest tip direction onto the wanted direction, in the same space as
            // the IK results.
            Quaternion sa = Quaternion.FromToRotation(SpearAxis, spAxis);
            spU = su;
            // Each child's local rotation is its wanted rotation with its parent's undone. This
            // treats the bind-pose local rotations as identity.
            spF = Quaternion.Inverse(su) * sf;
            spH = Quaternion.Inverse(sf) * sa;
            Solve(Vector3.zero, _shU, _shF, shTrail, shDir, out Quaternion hu, out Quaternion hf);
            Quaternion shA = Quaternion.Euler(shPitch, -shSide * ShieldOut * sl, 0f);
            shU = hu;
            shF = Quaternion.Inverse(hu) * hf;
            shH = Quaternion.Inverse(hf) * shA;
        }

        // The monster's own target, or else the nearest player within 15 m.
        private Vector3? LookTarget()
        {
            Character t = _ai != null ? _ai.GetTargetCreature() : null;
            // A 15 m search around the snowman, used only when the AI has no target creature.
            if (t == null) t = Player.GetClosestPlayer(transform.position, 15f);
            return t != null ? (Vector3?)t.GetEyePoint() : null;
        }

    }

    // Replaces a prefab's Visual with a copy of a donor's, re-pointing every serialized
    // reference into the old Visual before the old one is destroyed.
    internal static class VisualSwap
    {
        // Returns true when the body was swapped; false lets the caller fall back to a tinted donor.
        public static bool Apply(GameObject prefab, string donorName)
        {
            // Any exception in the swap is logged and returns false, as a missing Visual does.
            try
            {
                GameObject donor = PrefabManager.Cache.GetPrefab<GameObject>(donorName);
                Transform oldVis = prefab.transform.Find("Visual");
                Transform donorVis = donor == null ? null : donor.transform.Find("Visual");
                if (oldVis == null || donorVis == null)
                {
                    Jotunn.Logger.LogWarning($"{prefab.name}: no Visual to swap");
                    return false;
                }

                // Parented with local values kept, then given the old Visual's offset so the new
                // body sits where the old one did.
                GameObject nv = Object.Instantiate(donorVis.gameObject, prefab.transform, false);
                nv.name = "Visual";
                nv.transform.localPosition = oldVis.localPosition;
                nv.transform.localRotation = oldVis.localRotation;

                // Bones are matched by name; unmatched face bones go to the new head,
                // anything else to the new Visual's root.
                Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
                // Includes inactive children; on a duplicate name, the first one found keeps the
                // entry.
                foreach (Transform t in nv.GetComponentsInChildren<Transform>(true))
                    if (!byName.ContainsKey(t.name)) byName[t.name] = t;
                Transform head = byName.TryGetValue("Head", out Transform h) ? h : nv.transform;
                // Leaves anything outside the old Visual (null included) unchanged. For example,
                // an unmatched "Eye_L" under the old Visual maps to the new head, and "Tail" maps
                // to the new Visual's root.
                Transform Map(Transform x)
                {
                    if (x == null || !x.IsChildOf(oldVis)) return x;
                    if (x == oldVis) return nv.transform;
                    if (byName.TryGetValue(x.name, out Transform m)) return m;
                    string low = x.name.ToLowerInvariant();
                    return low.Contains("eye") || low.Contains("head") || low.Contains("jaw") || low.Contains("mouth")
                        ? head : nv.transform;
                }

                // Re-point every serialized Transform / Transform[] / GameObject field that
                // references the old Visual, so nothing dangles when it's destroyed.
                int repointed = 0;
                foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                {
                    // Components inside the old Visual are about to be destroyed, and Instantiate
                    // already points the new copy's internal references at its own objects.
                    if (c == null || c.transform.IsChildOf(oldVis) || c.transform.IsChildOf(nv.transform))
                        continue;
                    // Walks up the base types, because DeclaredOnly leaves out inherited private
                    // fields.
                    for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                    {
                        foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            if (f.FieldType == typeof(Transform))
                            {
                                Transform v = (Transform)f.GetValue(c);
                                Transform m = Map(v);
                                if (m != v) { f.SetValue(c, m); repointed++; }
                            }
                            else if (f.FieldType == typeof(Transform[]))
                            {
                                // The array is modified in place, so the component sees the new
                                // entries without a SetValue.
                                Transform[] arr = (Transform[])f.GetValue(c);
                                if (arr != null)
                                    for (int i = 0; i < arr.Length; i++)
                                    {
                                        Transform m = Map(arr[i]);
                                        if (m != arr[i]) { arr[i] = m; repointed++; }
                                    }
                            }
                            else if (f.FieldType == typeof(GameObject))
                            {
                                GameObject o = (GameObject)f.GetValue(c);
                                if (o != null && o.transform.IsChildOf(oldVis))
                                {
                                    f.SetValue(c, Map(o.transform).gameObject);
                                    repointed++;
                                }
                            }
                        }
                    }
                }

                oldVis.name = "Visual_old";
                // Destroyed immediately, so the prefab holds a single Visual by the time Apply
                // returns.
                Object.DestroyImmediate(oldVis.gameObject);
                Jotunn.Logger.LogInfo($"Yuletide: {prefab.name}: body swapped to {donorName}'s ({repointed} references re-pointed)");
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"Yuletide: {prefab.name}: body swap to {donorName} failed: {e}");
                return false;
            }
        }
    }

    // A short rage status: damage up, nothing else, with a cry when it lands.
    internal class SE_GingerRage : StatusEffect
    {
        public const string Name = "SE_YuleGingerRage";
        /// <summary>
        /// Stable hash of the name; the death cry uses it to apply this status.
        /// </summary>
        public static readonly int Hash = Name.GetStableHashCode();
        /// <summary>
        /// Every damage type on the bearer's attacks is scaled; for example, a 20 slash hit becomes
        /// 30.
        /// </summary>
        private const float DamageMultiplier = 1.5f;

        public EffectList m_yuleCry = new EffectList(); // played when the status lands

        // Setup() runs when the status lands; it plays the cry on the character.
        public override void Setup(Character character)
        {
            base.Setup(character);
            MobFx.PlayOnce(m_yuleCry, character);
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            hitData.m_damage.Modify(DamageMultiplier);
        }

        public static void Register()
        {
            SE_GingerRage se = CreateInstance<SE_GingerRage>();
            se.name = Name;
            se.m_name = "$se_yule_gingerrage";
            se.m_tooltip = "$se_yule_gingerrage_desc";
            // Lasts 15 s after landing.
            se.m_ttl = 15f;
            se.m_yuleCry = MobFx.List(MobFx.Sound("yule_vo_warrior_alert", "sfx_greydwarf_alerted", 0.85f, 0.95f, 1f));
            // Registered once through Jotunn's item manager under Name.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }
    }

    // When a gingerbread man dies, every living gingerbread warrior within range
    // gets the rage status.
    internal class GingerbreadManDeathCry : MonoBehaviour
    {
        private const float Range = 15f;
        private Character _character;

        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null)
                _character.m_onDeath += OnDeath;
        }

        private void OnDestroy()
        {
            if (_character != null)
                _character.m_onDeath -= OnDeath;
        }

        private void OnDeath()
        {
            Vector3 pos = transform.position;

            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips the dying man himself and any dead characters.
                if (c == null || c == _character || c.IsDead())
                    continue;
                if (Utils.GetPrefabName(c.gameObject) != "YuleGingerbreadWarrior")
                    continue;
                if (Vector3.Distance(pos, c.transform.position) > Range)
                    continue;
                SEMan seMan = c.GetSEMan();
                // resetTime restarts the 15 s timer on a warrior that is already raging.
                seMan?.AddStatusEffect(SE_GingerRage.Hash, resetTime: true, itemLevel: 0, skillLevel: 0f, (short)-1);
            }
        }
    }

    // A frontal shield: a share of the hits coming from the front is mostly blocked,
    // with less push and stagger. Rolled on the owner as the damage arrives.
    internal class GingerbreadShield : MonoBehaviour
    {
        public float BlockChance = 0.6f;
        /// <summary>
        /// For example, a 40-damage hit becomes 10 when the block roll succeeds.
        /// </summary>
        public float DamageTaken = 0.25f; // multiplier when the roll succeeds: 75% blocked
        /// <summary>
        /// Dot-product threshold: a hit counts as frontal within about 72.5° either side of the
        /// facing direction.
        /// </summary>
        public float FrontalCos = 0.3f;
        public EffectList BlockEffects = new EffectList();

        private Character _character;
        private ZNetView _nview;

        /// <summary>
        /// A Harmony prefix, so the block changes the HitData before Character's own damage
        /// handling reads it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_RPC_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit != null && __instance.TryGetComponent(out GingerbreadShield shield))
                    shield.TryBlock(hit);
            }
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        internal void TryBlock(HitData hit)
        {
            // Only the peer that owns the character rolls the block.
            if (_character == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;
            // No block while the character is dead, mid-attack or staggering.
            if (_character.IsDead() || _character.InAttack() || _character.IsStaggering())
                return;

            // m_dir points the way the hit travels; it is flattened and negated below so it points
            // back toward the source.
            Vector3 fromHit = hit.m_dir;
            fromHit.y = 0f;
            if (fromHit.sqrMagnitude < 0.0001f)
                return;
            // A hit from straight ahead gives a dot of 1 and passes; a hit from the side gives 0
            // and is not blocked.
            if (Vector3.Dot(-fromHit.normalized, transform.forward) < FrontalCos)
                return;

            // Random.value above 0.6 skips the block, so about 60% of frontal hits are blocked.
            if (UnityEngine.Random.value > BlockChance)
                return;

            hit.ApplyModifier(DamageTaken);
            // A blocked hit keeps 30% of its push and half of its stagger.
            hit.m_pushForce *= 0.3f;
            hit.m_staggerMultiplier *= 0.5f;
            BlockEffects?.Create(hit.m_point, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }
    }
}
