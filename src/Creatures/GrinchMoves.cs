using UnityEngine;

namespace Yuletide.Creatures
{
    // The Grinch's extra moves:
    // - Poison breath: a cone in front of him that hurts players and their allies.
    // - At two-thirds health, once: a tantrum and a ring of three scouts.
    //
    // Every client plays the breath visuals; the owner picks the moment,
    // deals the damage and summons the scouts.
    internal class GrinchMoves : MonoBehaviour
    {
        private const string TantrumKey = "yule_grinch_tantrum";
        private Humanoid _h;
        private MonsterAI _ai;
        private ZNetView _nview;
        public EffectList BreathStart = new EffectList();
        public EffectList BreathPuff = new EffectList();
        public EffectList Tantrum = new EffectList();
        public string MinionPrefab = "YuleRogueElfScout";
        /// <summary>
        /// These timers use local Time.time and are never synced. The breath RPC sets them on each
        /// client.
        /// </summary>
        private float _nextBreath, _breathUntil, _nextTick, _nextPuff;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            // The first breath can come no earlier than 6 s after the Grinch appears.
            _nextBreath = Time.time + 6f;    // a grace on arrival
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register("Yule_GrinchBreath", RPC_Breath);
                _nview.Register("Yule_GrinchTantrum", RPC_Tantrum);
            }
        }

        /// <summary>
        /// The mouth offset scales with size: at 1.4, it sits 2.17 m up and 0.56 m forward.
        /// </summary>
        private Vector3 Mouth => transform.position + Vector3.up * (1.55f * transform.localScale.y)
            + transform.forward * (0.4f * transform.localScale.y);

        private void Update()
        {
            if (_h == null || _nview == null || !_nview.IsValid() || _h.IsDead()) return;

            // The breath cone: every client shows its own puffs while he breathes.
            if (Time.time < _breathUntil && Time.time >= _nextPuff)
            {
                _nextPuff = Time.time + 0.12f;
                // Puffs land 1.6, 3.2 and 4.8 m ahead, with jitter growing from 0.4 to 1.2 m.
                for (int k = 1; k <= 3; k++)
                    BreathPuff?.Create(Mouth + transform.forward * (1.6f * k)
                        + Random.insideUnitSphere * (0.4f * k), Quaternion.identity);
            }

            // Everything below is owner-only: the tantrum, the damage and the choice of when to
            // breathe.
            if (!_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();

            // Two-thirds: a tantrum and a ring of scouts (once).
            if (!zdo.GetBool(TantrumKey, false) && _h.GetHealthPercentage() < 0.66f)
            {
                // The flag is set before the scouts spawn, so a failure later on cannot repeat the
                // tantrum.
                zdo.Set(TantrumKey, true);
                _nview.InvokeRPC(ZNetView.Everybody, "Yule_GrinchTantrum");
                var minion = ZNetScene.instance?.GetPrefab(MinionPrefab);
                if (minion != null)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Scouts are placed 120° apart on a 4 m ring, starting straight ahead.
                        var pos = transform.position + Quaternion.Euler(0f, 120f * k, 0f) * transform.forward * 4f;
                        // When no solid height is found, the scout keeps the Grinch's height.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out var gh))
                            pos.y = gh;
                        UnityEngine.Object.Instantiate(minion, pos, Quaternion.identity);
                    }
                }
            }

            // The breath itself: poison where he's facing.
            if (Time.time < _breathUntil && Time.time >= _nextTick)
            {
                // Ticks come at about 0.3, 0.7, 1.1, 1.5, 1.9 and 2.3 s into the 2.5 s breath.
                // That is six ticks, at most 84 poison before resistances.
                _nextTick = Time.time + 0.4f;
                BreathHits();
            }

            // Pick a moment to breathe: a close, targeted, facing victim.
            var target = _ai == null ? null : _ai.GetTargetCreature();
            if (target == null || Time.time < _nextBreath || _h.InAttack()) return;
            var to = target.transform.position - transform.position;
            // The trigger uses a 35° flat cone out to 7 m. Damage uses a narrower 25° flat cone,
            // with its 7 m measured from the mouth, so a victim at the trigger's edge can be missed.
            if (to.magnitude > 7f || Vector3.Angle(transform.forward, new Vector3(to.x, 0f, to.z)) > 35f) return;
            // This must match GrinchFury's FuryKey.
            bool furious = zdo.GetBool("yule_grinch_fury", false);
            // The gap between breaths is 4.8 to 7.2 s when furious and 8.8 to 13.2 s otherwise.
            _nextBreath = Time.time + (furious ? 6f : 11f) * Random.Range(0.8f, 1.2f);
            _nview.InvokeRPC(ZNetView.Everybody, "Yule_GrinchBreath");
        }

        private void RPC_Breath(long sender)
        {
            _breathUntil = Time.time + 2.5f;
            _nextTick = Time.time + 0.3f;
            BreathStart?.Create(Mouth, transform.rotation);    // the cone gesture, for all
        }

        private void RPC_Tantrum(long sender)
        {
            Tantrum?.Create(transform.position, Quaternion.identity);
        }

        private void BreathHits()
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == _h || c.IsDead()) continue;
                // Only players, player-faction creatures and tamed creatures are hit.
                if (!c.IsPlayer() && c.m_faction != Character.Faction.Players && !c.IsTamed()) continue;
                // The aim point is 1 m above the victim's feet, not its position.
                var to = (c.transform.position + Vector3.up) - Mouth;
                if (to.magnitude > 7f) continue;
                if (Vector3.Angle(transform.forward, new Vector3(to.x, 0f, to.z)) > 25f) continue;
                var hit = new HitData();
                hit.m_point = c.transform.position + Vector3.up;
                hit.m_dir = to.normalized;
                hit.m_pushForce = 5f;
                hit.m_damage.m_poison = 14f;
                hit.SetAttacker(_h);
                c.Damage(hit);
            }
        }
    }
}
