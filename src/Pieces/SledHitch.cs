using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Yuletide.Pieces
{
    /// Grab a loose reindeer and it hitches to the sled -- one reindeer tows
    /// directly, two or more pull side by side in rows -- and unhitch them
    /// again from the same spot.
    internal class SledHitch : MonoBehaviour
    {
        /// <summary>
        /// These private Vagon fields are read by name, so the strings must match those field
        /// names.
        /// </summary>
        private static readonly AccessTools.FieldRef<Vagon, GameObject> AttachedRef = AccessTools.FieldRefAccess<Vagon, GameObject>("m_attachedObject");
        private static readonly AccessTools.FieldRef<Vagon, LineRenderer> LineRef = AccessTools.FieldRefAccess<Vagon, LineRenderer>("m_lineRenderer");
        private static readonly AccessTools.FieldRef<Vagon, float> BaseMassRef = AccessTools.FieldRefAccess<Vagon, float>("m_baseMass");

        /// Characters currently hitched, across all sleds.
        internal static readonly HashSet<Character> AllHitched = new HashSet<Character>();

        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        private static class InteractPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vagon __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Only a tap by the local player is intercepted. Holds, other humanoids and remote
                // players reach the vagon as usual.
                if (hold || !(character is Player player) || player != Player.m_localPlayer) return true;
                if (!__instance.TryGetComponent(out SledHitch hitch) || hitch.Count == 0) return true;
                // A sled with animals hitched can't also be pulled by hand.
                player.Message(MessageHud.MessageType.Center, "$msg_yule_sled_usehitch");
                __result = false;
                // Returning false skips Vagon.Interact, and __result false reports the interaction
                // as not taken.
                return false;
            }
        }

        /// Hitchable animals.
        public int Slots = 1;

        /// Trace point at the top of the pole, in the sled's local space.
        public Vector3 HitchPoint = new Vector3(0f, 0.6f, 1.15f);

        private ZNetView _nview;
        private Vagon _vagon;
        private Rigidbody _body;
        private Character[] _deer;
        private LineRenderer[] _lines;
        private Character _pending;
        private float _pendingUntil;
        private bool _unhitchPending;
        private float _stall;
        private float _nextLog;
        private Rigidbody[] _bodies;

        /// True while the sled falls behind the animal pulling it.
        internal bool Lagging { get; private set; }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _vagon = GetComponent<Vagon>();
            _body = GetComponent<Rigidbody>();
            // Slots is read here to size the arrays. Raising it after Awake would index past _deer
            // and _lines.
            Slots = Mathf.Max(1, Slots);
            _deer = new Character[Slots];
            // Two ropes per slot: slot k uses entries 2k and 2k+1.
            _lines = new LineRenderer[Slots * 2];
        }

        /// Animals actually hitched right now.
        internal int Count
        {
            get
            {
                int n = 0;
                // Unity's overloaded == makes destroyed characters compare equal to null, so they
                // aren't counted.
                foreach (Character d in _deer) if (d != null) n++;
                return n;
            }
        }

        /// The front animal, or null.
        internal Character Lead => _deer == null || _deer.Length == 0 ? null : _deer[0];

        /// The hitched animals -- the front one first.
        internal IEnumerable<Character> All()
        {
            foreach (Character c in _deer) if (c != null) yield return c;
        }

        // Half the deer's length along its heading, and its spot in the team:
        // slot k sits in row k/2, to one side or the other -- a single animal
        // on the centre line.

        private static float HalfLength(Character deer) =>
            deer == null ? 1f : Mathf.Clamp(deer.transform.lossyScale.z, 0.7f, 2f);

        /// <summary>
        /// Slots 1 gives 0. Slots 2 gives -0.75, +0.75. Slots 3 gives -0.75, +0.75, 0, with the odd
        /// last one centred.
        /// </summary>
        private float SlotX(int k)
        {
            // With an odd team the last animal walks on the centre line.
            bool last = (Slots % 2 == 1 && k == Slots - 1);
            if (Slots == 1 || last) return 0f;
            return (k % 2 != 0) ? +0.75f : -0.75f;
        }
        /// <summary>
        /// Two per row. With four slots, slots 0–1 are row 0 and 2–3 are row 1. A single slot is
        /// always row 0.
        /// </summary>
        private int SlotRow(int k) => Slots > 1 ? k / 2 : 0;

        /// Where a hitched animal belongs, as a ground point in the sled's
        /// local space: ahead of the hitch point, each later row a body
        /// length further out, the step growing with the deer's size.
        private Vector3 SlotGround(int k, Character deer)
        {
            float h = HalfLength(deer);
            // With the animal at unit scale (h = 1), row 0 sits at 1.15 + HitchClearance + 1. Each
            // later row is 2.8 m further out.
            float z = HitchPoint.z + Sleds.HitchClearance + h + SlotRow(k) * (2f * h + 0.8f);
            return new Vector3(SlotX(k), 0f, z);
        }

        /// Ask to hitch an animal; the owner of the sled does it on its next
        /// physics tick.
        internal void Request(Character deer)
        {
            // Only the latest request is kept. It lapses after 3 s if the sled hasn't acted on it.
            _pending = deer;
            _pendingUntil = Time.time + 3f;
            ClaimSled();
        }

        internal void RequestUnhitch()
        {
            _unhitchPending = true;
            ClaimSled();
        }

        /// Whoever acts on the sled takes ownership of it.
        private void ClaimSled()
        {
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) _nview.ClaimOwnership();
        }

        private void FixedUpdate()
        {
            if (_nview == null || !_nview.IsValid()) return;
            if (!_nview.IsOwner())
            {
                // Only the sled's owner tows, so just let go of the animals.
                if (Count > 0) UnhitchAll(false);
                // A peer that isn't the owner keeps no requests from one tick to the next.
                _pending = null;
                _unhitchPending = false;
                return;
            }
            // Let go first, then take on any newly requested animal.
            if (_unhitchPending) { _unhitchPending = false; UnhitchAll(true); }
            if (_pending != null)
            {
                Character d = _pending;
                _pending = null;
                // An expired request or a dead animal is dropped without a message.
                if (Time.time <= _pendingUntil && !d.IsDead()) Hitch(d);
            }
            for (int k = 0; k < Slots; k++)
            {
                if (_deer[k] != null && _deer[k].IsDead()) Release(k);
            }
            // Slot 0 must be filled before towing. Tow, HoldIdleLead, KeepPace and SteerFollowers
            // read only slot 0 and do nothing without it.
            if (_deer[0] == null && Count > 0) PromoteLead();
            // Tow can unhitch the whole team when the rope overstretches. The steps after it then
            // find slot 0 empty and return.
            Tow();
            HoldIdleLead();
            KeepPace();
            SteerFollowers();
        }

        // --- hitching -------------------------------------------------------

        private void Hitch(Character deer)
        {
            // An animal already hitched to any sled is refused.
            if (deer == null || AllHitched.Contains(deer)) return;
            // The vagon's attached object is set while a player pulls it by hand, and no animals
            // can be hitched then.
            if ((_vagon != null ? AttachedRef(_vagon) : null) != null)
            {
                (Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, "$msg_yule_sled_handpulled", 0, null);
                return;
            }
            int k = -1;
            for (int i = 0; i < Slots; i++) if (_deer[i] == null) { k = i; break; }
            if (k < 0)
            {
                (Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, "$msg_yule_sled_full", 0, null);
                return;
            }
            ZNetView nv = deer.GetComponent<ZNetView>();
            // The animal is taken too, so this peer owns the body it is about to move.
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            Place(deer, k);
            _deer[k] = deer;
            AllHitched.Add(deer);
            // Hitched animals don't collide with the sled or with each other.
            SledUtil.IgnoreBetween(deer.gameObject, gameObject, true);
            // The new animal is already in _deer here, and the != check skips pairing it with
            // itself.
            foreach (Character other in _deer)
                if (other != null && other != deer) SledUtil.IgnoreBetween(deer.gameObject, other.gameObject, true);
            (Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, "$msg_yule_sled_hitched", 0, null);
            Jotunn.Logger.LogInfo($"Yuletide: {name}: {deer.name} hitched in slot {k} ({Count}/{Slots}), sled mass {TotalMass():0.0}");
        }

        /// Put an animal on its slot in the sled's current orientation,
        /// facing the way the sled points.
        private void Place(Character deer, int slot)
        {
            // SlotGround is in sled space, so it is mapped to world before placement.
            PlaceAt(deer, transform.TransformPoint(SlotGround(slot, deer)), FlatForward(transform));
        }

        /// Put an animal at a feet point on a heading, then zero its physics
        /// body so a freshly wrangled animal doesn't keep its old motion.
        private void PlaceAt(Character deer, Vector3 pos, Vector3 fwd)
        {
            Quaternion rot = Quaternion.LookRotation(fwd); // face the way the sled goes
            // The animal is set 5 cm above the ground found under the point.
            pos.y = SledUtil.GroundAt(pos, transform, deer.transform) + 0.05f;
            deer.transform.SetPositionAndRotation(pos, rot);
            deer.SetLookDir(fwd); // and looks that way, or it turns back to where it looked
            Rigidbody body = deer.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = pos;
                body.rotation = rot;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// A transform's forward projected on the ground, or world forward
        /// when it points nearly straight up or down.
        private static Vector3 FlatForward(Transform t)
        {
            Vector3 f = Vector3.ProjectOnPlane(t.forward, Vector3.up);
            // 0.01 is a squared length, so this means a horizontal part under 0.1. That puts the
            // axis within about 6° of vertical.
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        private void PromoteLead()
        {
            for (int k = 1; k < Slots; k++)
                if (_deer[k] != null) { _deer[0] = _deer[k]; _deer[k] = null; return; }
        }

        // --- towing ---------------------------------------------------------

        /// Pull the sled toward the front animal with a spring-damper along
        /// the rope, applied level with the sled's centre of mass below the
        /// hitch point; scaling by mass keeps the pull alike for any load. The
        /// pull weakens for loads past the sled's base mass, strengthens while
        /// stalled, and grows a quarter per extra animal.
        private void Tow()
        {
            Character deer = _deer[0];
            if (deer == null || _body == null || _body.isKinematic)
            {
                Lagging = false;
                _stall = 0f;
                // A kinematic body can't be towed.
                if (deer != null && _body != null && Time.time > _nextLog)
                {
                    _nextLog = Time.time + 3f;
                    Jotunn.Logger.LogWarning($"Yuletide: {name} can't be towed: its body is kinematic (owner {_nview != null && _nview.IsOwner()})");
                }
                return;
            }
            Vector3 fwd = FlatForward(deer.transform);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Where the pole top should be right now, derived from the animal
            // and ignoring the sled's own orientation.
            Vector3 goal = deer.transform.position - right * SlotX(0) - fwd * HalfLength(deer);
            Vector3 att = transform.TransformPoint(HitchPoint);
            Vector3 d = goal - att;
            // Height differences are ignored, so slopes don't stretch the rope.
            d.y = 0f;
            float stretch = d.magnitude;
            float slack = Sleds.HitchClearance;
            // Only stretch beyond HitchClearance pulls; closer than that the rope is slack.
            float pull = stretch - slack;
            // Too far apart: the animals slip free.
            if (pull > 12f + slack) { UnhitchAll(false); (Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, "$msg_yule_sled_slipped", 0, null); return; }
            // Stalled: the rope is stretched but the sled barely moves. The
            // timer builds while stalled and winds down twice as fast.
            Vector3 lv = _body.velocity;
            lv.y = 0f;
            float spd = lv.magnitude;
            // The timer grows by physics time while the rope is stretched past 0.5 m and the sled
            // is slower than 0.4 m/s. At 1.5 s the pull boost peaks and the stalled lag test
            // applies.
            _stall = (pull > 0.5f && spd < 0.4f) ? _stall + Time.fixedDeltaTime
                                                : Mathf.Max(0f, _stall - 2f * Time.fixedDeltaTime);
            // Hysteresis keeps the flag from flickering around one threshold. Lagging starts past
            // 4 m of pull, or past 2.5 m after 1.5 s of stall. It ends only once the pull drops to
            // 1.5 m or less.
            Lagging = Lagging ? pull > 1.5f : pull > 4f || (pull > 2.5f && _stall > 1.5f);
            // Lag and stall are already updated at this point, even when no force follows.
            if (pull <= 0f || stretch < 0.01f) return;
            Vector3 dir = d / stretch;
            // No pull while the animal is closing in on the sled.
            Vector3 v = _body.GetPointVelocity(att);
            Rigidbody lb = deer.GetComponent<Rigidbody>();
            float along = Vector3.Dot((lb != null ? lb.velocity : Vector3.zero) - v, dir);
            // This cuts off only when closing faster than 1.5 m/s. Slower approaches still pull,
            // reduced by the along term.
            if (along < -1.5f) return;
            float m = TotalMass();
            float daughter = _vagon != null ? Mathf.Max(1f, BaseMassRef(_vagon)) : m;
            // Load factor: base mass 20 with 40 on board gives 0.5. With 100 on board it would be
            // 0.2, so it is held at 0.4. Anything at or under the base mass gives 1.
            float rope = Mathf.Clamp(daughter / Mathf.Max(1f, m), 0.4f, 1f);
            // Stall boost is 1 with no stall, 1.75 after 0.75 s and 2.5 from 1.5 s on.
            float stall = 1f + 1.5f * Mathf.Clamp01(_stall / 1.5f);
            // Team boost is 1 for one animal, 1.25 for two and 1.75 for four.
            float team = 1f + 0.25f * Mathf.Max(0, Count - 1);
            // Acceleration from a spring on the stretch plus damping on the closing speed, then
            // capped. One animal, load at or under base mass, no stall: cap 14 m/s². Two animals,
            // load twice the base mass (rope 0.5), fully stalled (2.5): 14 × 0.5 × 2.5 × 1.25 ≈
            // 21.9 m/s².
            float pull2 = Mathf.Clamp(8f * pull + 4f * along, 0f, 14f * rope * stall * team);
            // A level force at the height of the centre of mass turns the sled toward the rope. A
            // force at pole height would also add a pitch torque.
            Vector3 cop = new Vector3(att.x, _body.worldCenterOfMass.y, att.z);
            _body.AddForceAtPosition(dir * pull2 * m, cop, ForceMode.Force);
            // This shares _nextLog with the kinematic warning, so the two warnings together log at
            // most once every 3 s.
            if (_stall > 1.5f && Time.time > _nextLog)
            {
                _nextLog = Time.time + 3f;
                Jotunn.Logger.LogWarning($"Yuletide: {name} stalled: stretch {pull:0.00} m, speed {spd:0.00}, pull {pull2:0.0} m/s2, " +
                    $"mass {_body.mass:0.0} of {m:0.0} ({(Bodies().Length)} bodies), drag {_body.drag:0.00}, " +
                    $"kinematic {_body.isKinematic}, sleeping {_body.IsSleeping()}, touching: {Touching()}");
            }
        }

        /// Every rigidbody in the sled, cached.
        private Rigidbody[] Bodies()
        {
            // Bodies are collected on first use. Rigidbodies added under the sled later aren't
            // counted in the mass.
            return _bodies ?? (_bodies = GetComponentsInChildren<Rigidbody>());
        }

        /// Mass to pull, counting every body on the sled, at least the sled's
        /// own and never below 1.
        private float TotalMass()
        {
            float m = 0f;
            foreach (Rigidbody r in Bodies()) if (r != null) m += r.mass;
            return Mathf.Max(m, _body.mass, 1f);
        }

        /// What's overlapping the sled right now, found by overlap tests, for
        /// the stall log.
        private string Touching()
        {
            var names = new List<string>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled) continue;
                Bounds b = c.bounds;
                // Bounds are world-aligned, so an unrotated box matches them. The box is padded 5
                // cm and tested over all layers, with triggers skipped.
                foreach (Collider o in Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.05f, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (o.transform.IsChildOf(transform)) continue;
                    string s = $"{c.name}>{o.name}({LayerMask.LayerToName(o.gameObject.layer)})";
                    if (!names.Contains(s)) names.Add(s);
                    // The list stops at eight entries to keep the log line short.
                    if (names.Count >= 8) return string.Join(", ", names);
                }
            }
            return names.Count > 0 ? string.Join(", ", names) : "nothing";
        }

        // --- the lead animal's crew ----------------------------------------

        /// When nothing else is driving the front animal, hold it in place
        /// facing its own way.
        private void HoldIdleLead()
        {
            Character deer = _deer[0];
            MonsterAI ai = deer != null ? deer.GetComponent<MonsterAI>() : null;
            if (ai == null) return;
            // Another driver keeps the animal only with a non-hold order refreshed in the last
            // 0.25 s. A stale order or a hold order is overwritten here.
            if (SledRide.Drives.TryGetValue(ai, out SledRide.Drive drive) && !drive.Hold
                && Time.time - drive.Time < 0.25f) return; // someone else is driving
            // TryGetValue leaves drive null when the animal has no entry yet.
            if (drive == null) SledRide.Drives[ai] = drive = new SledRide.Drive();
            drive.Hold = true;
            drive.Go = false;
            drive.Turn = false;
            drive.Walk = true; // nothing asked to run: stand in place
            drive.Dir = FlatForward(deer.transform);
            drive.Time = Time.time;
            ZNetView nv = deer.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        }

        /// When the sled runs more than 1 m/s faster than the front animal,
        /// brake it with a drag against its own motion -- a brake, not a wall.
        private void KeepPace()
        {
            Character deer = _deer[0];
            if (deer == null || _body == null || _body.isKinematic) return;
            Rigidbody db = deer.GetComponent<Rigidbody>();
            Vector3 pace = db != null ? db.velocity : Vector3.zero;
            pace.y = 0f;
            Vector3 vel = _body.velocity;
            vel.y = 0f;
            // Animal at 3 m/s and sled at 5 m/s give an excess of 1 and 4 m/s² of braking. From an
            // excess of 2 m/s the brake stays at 8.
            float excess = vel.magnitude - (pace.magnitude + 1f);
            if (excess <= 0f) return;
            float brake = Mathf.Min(excess * 4f, 8f);
            _body.AddForceAtPosition(-vel.normalized * brake * TotalMass(), _body.worldCenterOfMass, ForceMode.Force);
        }

        // --- releasing ------------------------------------------------------

        /// Release every hitched animal past `maxDist` of the hitch point.
        internal void ReleaseFar(float maxDist)
        {
            Vector3 at = transform.TransformPoint(HitchPoint);
            for (int k = 0; k < Slots; k++)
                if (_deer[k] != null && Vector3.Distance(_deer[k].transform.position, at) > maxDist) Release(k);
            if (_deer[0] == null && Count > 0) PromoteLead();
            Lagging = false;
            _stall = 0f;
        }

        /// Steer every other animal toward its spot in the team relative to
        /// the front animal: driving while the team moves or it's off its
        /// spot, otherwise turning in place.
        private void SteerFollowers()
        {
            Character lead = _deer[0];
            if (lead == null) return;
            Vector3 fwd = FlatForward(lead.transform);
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Rigidbody lb = lead.GetComponent<Rigidbody>();
            Vector3 pace = lb != null ? Vector3.ProjectOnPlane(lb.velocity, Vector3.up) : Vector3.zero;
            float h = HalfLength(lead);
            for (int k = 1; k < Slots; k++)
            {
                Character f = _deer[k];
                if (f == null) continue;
                MonsterAI ai = f.GetComponent<MonsterAI>();
                if (ai == null) continue;
                // Push the target out by the row spacing so each follower steers
                // toward its own spot rather than piling onto the front animal.
                float ahead = (SlotRow(k) - SlotRow(0)) * (2f * h + 0.8f);
                // In two-wide rows, slot 1 sits at 0.75 − (−0.75) = 1.5 m to the lead's right.
                Vector3 goal = lead.transform.position + right * (SlotX(k) - SlotX(0)) + fwd * ahead;
                // Far off its spot: put it there directly.
                Vector3 off = goal - f.transform.position;
                off.y = 0f;
                // A follower more than 8 m off is put on its spot instead of steered.
                if (off.magnitude > 8f)
                {
                    PlaceAt(f, goal, fwd);
                    continue;
                }
                // Drive while the team runs or the follower is off its spot.
                bool moving = pace.magnitude > 0.5f;
                if (!SledRide.Drives.TryGetValue(ai, out SledRide.Drive drive)) SledRide.Drives[ai] = drive = new SledRide.Drive();
                // The aim is 0.4 s of team motion ahead of the spot, so a moving follower doesn't
                // trail it.
                Vector3 steer = goal + pace * 0.4f - f.transform.position;
                steer.y = 0f;
                drive.Go = moving || off.magnitude > 0.5f;
                drive.Dir = drive.Go && steer.sqrMagnitude > 0.01f ? steer.normalized : fwd;
                drive.Turn = !drive.Go;      // idle in place: just turn
                // It walks only when the team is under 3.5 m/s and it is within 2 m of its spot;
                // otherwise it runs.
                drive.Walk = pace.magnitude < 3.5f && off.magnitude < 2f;
                drive.Time = Time.time;
                ZNetView nv = f.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            }
        }

        /// The ropes: two per hitched animal, from either side of the pole
        /// top to either side of the animal's back, in world space.
        private void LateUpdate()
        {
            if (_deer == null) return;
            Vector3 at = transform.TransformPoint(HitchPoint);
            Vector3 right = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
            for (int k = 0; k < Slots; k++)
            {
                Character f = _deer[k];
                for (int s = 0; s < 2; s++)
                {
                    LineRenderer line = _lines[k * 2 + s];
                    // Ropes for an empty slot are hidden, not destroyed, and reused when the slot
                    // fills again.
                    if (f == null) { if (line != null && line.enabled) line.enabled = false; continue; }
                    if (line == null) line = _lines[k * 2 + s] = MakeLine();

                    float side = (s == 0) ? -1f : 1f;      // left rope, then right rope
                    Vector3 fwd = FlatForward(f.transform);
                    Vector3 r = Vector3.Cross(Vector3.up, fwd);
                    // Rope tops spread 0.3 m either side along the sled's level right axis, 10 cm
                    // above the pole top.
                    Vector3 top = at + right * side * 0.3f + Vector3.up * 0.1f;
                    // The rope end is 0.95 m up, 0.25 m to the side and 0.6 of the half-length
                    // behind the animal's position.
                    Vector3 bottom = f.transform.position - fwd * (HalfLength(f) * 0.6f) + r * side * 0.25f + Vector3.up * 0.95f;
                    if (line != null) { line.enabled = true; line.SetPosition(0, top); line.SetPosition(1, bottom); }
                }
            }
        }

        /// A rope copied from the vagon's own tether so the trace reads as the
        /// same strap.
        private LineRenderer MakeLine()
        {
            LineRenderer src = _vagon != null ? LineRef(_vagon) : null;
            var go = new GameObject("yule_trace");
            // Parenting makes the rope go when the sled is destroyed. World-space points keep the
            // parent's motion from shifting them.
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            if (src != null)
            {
                lr.sharedMaterial = src.sharedMaterial;
                lr.widthMultiplier = src.widthMultiplier;
                lr.widthCurve = src.widthCurve;
                lr.colorGradient = src.colorGradient;
                lr.textureMode = src.textureMode;
            }
            else lr.widthMultiplier = 0.04f;
            return lr;
        }

        internal void UnhitchAll(bool message)
        {
            // The unhitch message shows only if something was actually hitched.
            bool was = Count > 0;
            for (int k = 0; k < Slots; k++)
                if (_deer[k] != null) Release(k);
            Lagging = false;
            if (message && was) (Player.m_localPlayer)?.Message(MessageHud.MessageType.Center, "$msg_yule_sled_unhitched", 0, null);
        }

        private void Release(int k)
        {
            Character deer = _deer[k];
            // The slot is cleared first, so the loop below never pairs the animal with itself.
            _deer[k] = null;
            if (deer == null) return;
            // Restore the collisions cleared on hitch.
            SledUtil.IgnoreBetween(deer.gameObject, gameObject, false);
            foreach (Character other in _deer)
                if (other != null) SledUtil.IgnoreBetween(deer.gameObject, other.gameObject, false);
            AllHitched.Remove(deer);
            // Drop any drive order the team set and stop the animal.
            MonsterAI ai = deer.GetComponent<MonsterAI>();
            // Only an animal that had a drive order is told to stop.
            if (ai != null && SledRide.Drives.Remove(ai)) ai.StopMoving();
        }

        private void OnDestroy()
        {
            if (_deer == null) return;
            // Don't leave hitched animals in the global set.
            foreach (Character d in _deer)
            {
                if (d == null) continue;
                // Removing it here lets the animal be hitched to another sled after this one goes.
                AllHitched.Remove(d);
                SledUtil.IgnoreBetween(d.gameObject, gameObject, false);
            }
        }

        /// The animal an E-press would hitch: the nearest loose tamed
        /// reindeer within 20 m of the sled, preferring one that follows
        /// the player.
        internal Character Candidate(Player p)
        {
            if (p == null) return null;
            Character best = null;
            float bestD = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed()) continue;
                if (AllHitched.Contains(c)) continue; // already on a trace
                // An ordinal prefix match lets spawned copies with a name suffix still count.
                if (!c.name.StartsWith("YuleReindeer", System.StringComparison.Ordinal)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d > 20f) continue;
                // Whoever's walking it is the obvious pick: bias toward the player.
                MonsterAI ai = c.GetComponent<MonsterAI>();
                // Minus 100 outweighs any distance within 20 m, so an animal following the player
                // always beats one that isn't.
                if (ai != null && ai.GetFollowTarget() == p.gameObject) d -= 100f;
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }
    }

    /// Hover and interact zone on the sled. E hitches a loose reindeer nearby
    /// (when there's room for one); E while there's no candidate, or alt-E
    /// while there is one, unhitches.
    internal class SledHitchZone : MonoBehaviour, Hoverable, Interactable
    {
        private SledHitch _h;

        /// <summary>
        /// The hitch component sits on a parent of this zone.
        /// </summary>
        private void Awake() => _h = GetComponentInParent<SledHitch>();

        private string Title()
        {
            Piece p = GetComponentInParent<Piece>();
            return p != null ? p.m_name : "$piece_yule_sledwood";
        }

        public string GetHoverName() => Localization.instance.Localize(Title());

        public string GetHoverText()
        {
            if (_h == null) return "";
            int n = _h.Count;
            // The candidate search runs only while a slot is free.
            Character cand = n < _h.Slots ? _h.Candidate(Player.m_localPlayer) : null;
            string count = _h.Slots > 1 ? $" ({n}/{_h.Slots})" : "";
            string t = $"{Title()}{count}";
            if (cand != null) t += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_yule_sled_hitch";
            if (n > 0) t += cand != null ? "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $piece_yule_sled_unhitch"
                                         : "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_yule_sled_unhitch";
            if (n == 0 && cand == null) t += "\n$msg_yule_sled_noreindeer";
            return Localization.instance.Localize(t);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _h == null || !(user is Player p)) return false;
            int n = _h.Count;
            Character cand = n < _h.Slots ? _h.Candidate(p) : null;
            // Unhitching wins when alt is held or nothing is left to hitch. Hitch requests
            // likewise act only on the owner's next physics tick.
            if (n > 0 && (alt || cand == null)) { _h.RequestUnhitch(); return true; } // handled on the next physics tick
            if (cand != null) { _h.Request(cand); return true; }
            p.Message(MessageHud.MessageType.Center, "$msg_yule_sled_noreindeer");
            // False means there was neither an animal to unhitch nor one to hitch.
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;
    }
}
