/*
 * Gives a creature a charge attack by taking over its MonsterAI tick. The Harmony prefix calls
 * Override each AI update, and while Override returns true the normal UpdateAI is skipped.
 * Override runs a state machine on the owner only: idle waits for a visible target in range,
 * wind-up stands and aims, move runs along a fixed direction and calls Strike for hits, then skid
 * or recover holds still before a cooldown. Each state change is written to the ZDO, so LateUpdate
 * on every peer plays the matching sound and straw burst and bends spine, neck and head.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// With order 1000 this LateUpdate runs after scripts of lower order, so the bone bends added
    /// there sit on top of their changes.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal class GoatCharge : MonoBehaviour
    {
        /// <summary>
        /// MinRange and MaxRange bound the target distance at which a charge may start; WindUp is
        /// the seconds spent aiming; Cooldown is a base scaled by 0.85 to 1.25 in End.
        /// </summary>
        public float MinRange = 6f, MaxRange = 18f, Cooldown = 9f, WindUp = 0.9f;
        /// <summary>
        /// MaxRun caps the seconds of running, Skid is the length of both the skid and recover
        /// states, and Speed multiplies the run speed while moving.
        /// </summary>
        public float MaxRun = 2.2f, Skid = 0.8f, Speed = 2f;
        public const string StateKey = "yule_goat_charge";
        /// <summary>
        /// These values are stored under StateKey and compared against _shown in LateUpdate.
        /// </summary>
        private const int ST_IDLE = 0, ST_WIND = 1, ST_MOVE = 2, ST_RECOVER = 3, ST_SKID = 4;
        /// <summary>
        /// Fetched by reflection; if a lookup returns null, the ?.Invoke calls below do nothing.
        /// </summary>
        private static readonly MethodInfo MoveTowardsM = AccessTools.Method(typeof(BaseAI), "MoveTowards");
        private static readonly MethodInfo LookAtM = AccessTools.Method(typeof(BaseAI), "LookAt");

        private Character _c; private Humanoid _h; private MonsterAI _ai; private ZNetView _nview;
        private Transform _neck, _head, _spine2;
        private int _state, _shown;
        /// <summary>
        /// _until ends the current state, _next is the earliest time a new charge may start, and
        /// _poseW blends the head-down pose from 0 to 1.
        /// </summary>
        private float _until, _next, _baseRun, _poseW;
        private Vector3 _dir;
        /// <summary>
        /// Characters already struck in the current charge, so each takes damage at most once per
        /// charge; cleared when a charge starts.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        /// <summary>
        /// Static, so the counts cover every goat together.
        /// </summary>
        internal static int Charges, Hits;

        private void Awake()
        {
            _c = GetComponent<Character>(); _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            Transform vis = transform.Find("Visual"); Transform r = vis != null ? vis : transform;
            _neck = MobPose.Find(r, "Neck"); _head = MobPose.Find(r, "Head"); _spine2 = MobPose.Find(r, "Spine2");
            // A random 1 to 3 second delay keeps a fresh goat from charging at once.
            _next = Time.time + Random.Range(1f, 3f);
            if (_c != null) _baseRun = _c.m_runSpeed;
        }

        /// <summary>
        /// With a base run speed of 5 and Speed 2, Set(ST_MOVE, 2.2f) gives run speed 10 for 2.2
        /// seconds; any other state restores 5.
        /// </summary>
        private void Set(int state, float seconds)
        {
            _state = state;
            _until = Time.time + seconds;
            if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set(StateKey, state);
            if (_c != null) _c.m_runSpeed = (state == ST_MOVE) ? _baseRun * Speed : _baseRun;
        }

        internal bool Override(float dt)
        {
            // Returning false hands the tick back to the normal AI; only the owner drives the
            // charge.
            if (_c == null || _ai == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner() || _c.IsDead()) return false;
            if (_state == ST_IDLE)
            {
                Character t = _ai.GetTargetCreature();
                if (t == null || Time.time < _next || _c.InAttack() || _c.IsStaggering()
                    || !_c.IsOnGround() || _c.IsSwimming()) return false;
                float d = Vector3.Distance(t.transform.position, transform.position);
                // A target 5 units away is under MinRange 6, so no charge starts.
                if (d < MinRange || d > MaxRange || !_ai.CanSeeTarget(t)) return false;
                _dir = t.transform.position - transform.position; _dir.y = 0; _dir.Normalize();
                // No return here: the code falls through into the wind-up branch on the same tick.
                _hit.Clear(); Charges++;
                Set(ST_WIND, WindUp);
            }
            // A stagger during any active state ends the charge and starts the cooldown; in idle a
            // staggering goat already returned above.
            if (_c.IsStaggering()) { End(); return false; }
            if (_state == ST_WIND)
            {
                _ai.StopMoving();
                Character t = _ai.GetTargetCreature();
                if (t != null)
                {
                    _dir = t.transform.position - transform.position; _dir.y = 0; _dir.Normalize();
                    LookAtM?.Invoke(_ai, new object[] { t.transform.position });
                }
                // Once wind-up ends, _dir stops updating, so the run follows the last aim and a
                // target can sidestep.
                if (Time.time >= _until) Set(ST_MOVE, MaxRun);
                return true;
            }
            if (_state == ST_MOVE)
            {
                MoveTowardsM?.Invoke(_ai, new object[] { _dir, true });
                // A hit leads to skid, running out of time leads to recover; both last Skid
                // seconds and play different effects.
                if (Strike()) Set(ST_SKID, Skid);
                else if (Time.time >= _until) Set(ST_RECOVER, Skid);
                return true;
            }
            if (_state == ST_RECOVER || _state == ST_SKID)
            {
                _ai.StopMoving();
                if (Time.time >= _until) End();
                return true;
            }
            return false;
        }

        private void End()
        {
            Set(ST_IDLE, 0f);
            // With Cooldown 9 the next charge may start 7.65 to 11.25 seconds later.
            _next = Time.time + Cooldown * Random.Range(0.85f, 1.25f);
        }

        private bool Strike()
        {
            // The hit point sits 1 unit ahead of the goat and 0.7 up.
            Vector3 tip = transform.position + transform.forward * 1.0f + Vector3.up * 0.7f;
            bool any = false;
            foreach (Character e in Character.GetAllCharacters())
            {
                if (e == null || e == _c || e.IsDead() || _hit.Contains(e) || !BaseAI.IsEnemy(_c, e)) continue;
                // Reach is 1.3 plus the target's radius from its centre; a radius of 0.5 gives
                // 1.8.
                if (((e.GetCenterPoint() - tip).magnitude) > 1.3f + e.GetRadius()) continue;
                _hit.Add(e); any = true; Hits++;
                HitData hit = new HitData();
                // Damage comes from the "YuleGoat_charge" item prefab when found, otherwise 45
                // blunt.
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("YuleGoat_charge") : null;
                ItemDrop it = go != null ? go.GetComponent<ItemDrop>() : null;
                hit.m_damage = it != null ? it.m_itemData.m_shared.m_damages.Clone() : new HitData.DamageTypes { m_blunt = 45f };
                hit.m_point = e.GetCenterPoint(); hit.m_dir = _dir; hit.m_pushForce = 0f;
                hit.m_blockable = true; hit.m_dodgeable = true; hit.m_statusEffectHash = "SE_YuleKnock_GoatToss".GetStableHashCode();
                hit.m_hitType = HitData.HitType.EnemyHit; hit.SetAttacker(_c);
                e.Damage(hit);
            }
            // True when at least one new enemy was struck on this tick.
            return any;
        }

        private void LateUpdate()
        {
            // Read from the ZDO so non-owners follow the owner's state; an invalid view counts as
            // idle.
            int st = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(StateKey, 0) : 0;
            // Effects play once per state change, not every frame.
            if (st != _shown)
            {
                Vector3 p = transform.position + Vector3.up * 0.8f;
                GameObject puff = MobFx.Burst("straw_04", new Color(0.86f, 0.66f, 0.28f), 14, 0.07f, 1.8f, 0.8f, 0.9f, 0.12f, false);
                if (st == ST_WIND) MobFx.List(MobFx.Sound("yule_sfx_goat_snort", "sfx_arrow_hit", 0.95f, 1.1f, 1f), puff).Create(p, Quaternion.identity);
                else if (st == ST_MOVE) MobFx.List(MobFx.Sound("yule_sfx_goat_charge", "sfx_arrow_hit", 0.95f, 1.05f, 1f), puff).Create(p, Quaternion.identity);
                else if (st == ST_SKID) MobFx.List(MobFx.Sound("yule_sfx_headbutt", "sfx_arrow_hit", 0.85f, 0.95f, 1f), puff).Create(p + transform.forward, Quaternion.identity);
                else if (st == ST_RECOVER) MobFx.List(MobFx.Sound("yule_sfx_skid", "sfx_arrow_hit", 0.95f, 1.1f, 0.8f), puff).Create(p, Quaternion.identity);
                _shown = st;
            }
            bool charging = (st == ST_WIND || st == ST_MOVE) && _c != null && !_c.IsDead();
            // The pose weight rises at 4 per second (full in 0.25 s) and falls at 3 per second
            // (about 0.33 s).
            _poseW = Mathf.MoveTowards(_poseW, charging ? 1f : 0f, Time.deltaTime * (charging ? 4f : 3f));
            if (_poseW <= 0.001f || _neck == null || _head == null) return;
            Vector3 axis = transform.right;
            // During wind-up the neck bobs by up to 6 degrees either way.
            float bob = st == ST_WIND ? Mathf.Sin(Time.time * 14f) * 6f : 0f;
            // Rotations about the goat's right axis are added to the current pose; at full weight
            // spine 8, neck 34, head 30 degrees.
            if (_spine2 != null) _spine2.rotation = Quaternion.AngleAxis(8f * _poseW, axis) * _spine2.rotation;
            _neck.rotation = Quaternion.AngleAxis((34f + bob) * _poseW, axis) * _neck.rotation;
            _head.rotation = Quaternion.AngleAxis(30f * _poseW, axis) * _head.rotation;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Patch_UpdateAI
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (!__instance.TryGetComponent<GoatCharge>(out GoatCharge g) || !g.Override(dt)) return true;
                // Skips the original UpdateAI and reports true as its result.
                __result = true; return false;
            }
        }
    }
}
