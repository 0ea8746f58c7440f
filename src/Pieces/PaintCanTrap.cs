using UnityEngine;

namespace Yuletide.Pieces
{
    // A trap that hurts. When a hostile creature comes within reach of the
    // rope's end, the can tips over and strikes whatever stands below it.
    // Every client animates the swing; only the owner deals the hit.
    internal class PaintCanTrap : MonoBehaviour
    {
        public EffectList SwingEffects = new EffectList();
        public EffectList HitEffects = new EffectList();

        // World-time of the release; the swing is a pure function of time since
        // it, so every client replays it the same way.
        private const string SwingKey = "yule_paint_swing";

        // Timeline (seconds since the release), animated on the can's pivot:
        //   0.00–0.42  accelerating tip forward
        //   0.42–3.20  damped swing settling flat
        //   3.20–6.50  eased rewind back to rest
        //   then       armed again for the next pull
        private const float Rest = -115f;
        private const float Drop = 0.42f;
        private const float Settle = 3.2f;
        private const float Rewind = 6.5f;
        private const float RopeLength = 1.38f;
        /// <summary>
        /// The status effect applied on a hit is referenced by the stable hash of its name.
        /// </summary>
        private static readonly int Tared = "Tared".GetStableHashCode();

        private ZNetView _nview;
        private Piece _piece;
        private Transform _pivot;
        /// <summary>
        /// -1 matches the "never released" default read below, so a trap that has never sprung
        /// plays no effect on its first frame.
        /// </summary>
        private double _shownSwing = -1d;
        private bool _hitDone;
        private float _nextScan;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            _pivot = transform.Find("yule_can_pivot");
            if (_pivot != null)
                _pivot.localRotation = Quaternion.Euler(Rest, 0f, 0f);
        }

        private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || _pivot == null) return;

            double swing = _nview.GetZDO().GetFloat(SwingKey, -1f);
            if (_piece != null && !_piece.IsPlacedByPlayer()) return;

            // A trap that was never released maps to t = 999. Its pose stays at Rest and it counts
            // as rewound, so it can arm.
            float t = swing < 0 ? 999f : (float)(Now - swing);

            // Every client reacts to the value ARRIVING — the owner set it, but
            // partners must see the trap spring too.
            if (swing != _shownSwing)
            {
                _shownSwing = swing;
                _hitDone = false;
                // Only a release younger than one second plays the swing effect. A trap loaded
                // during or after its swing just takes the matching pose.
                if (t < 1f) SwingEffects?.Create(transform.position + Vector3.up * 2f, Quaternion.identity);
            }

            _pivot.localRotation = Quaternion.Euler(Angle(t), 0f, 0f);

            if (!_nview.IsOwner()) return;

            // The can reaches the mark near the end of its fall — that is when
            // it strikes.
            if (!_hitDone && t >= 0.357f && t < 0.672f)
            {
                // The strike window runs from 0.85 to 1.6 times Drop (0.357–0.672 s). A frame that
                // lands just after the can bottoms out still strikes. This flag limits each
                // release to one strike.
                _hitDone = true;
                Bonk();
            }

            // Re-arm only once hung back, with someone actually in reach.
            if (t >= Rewind && Time.time >= _nextScan)
            {
                // The trap scans for intruders at most four times a second.
                _nextScan = Time.time + 0.25f;
                // Writing the current time restarts the timeline on every client.
                if (Intruder() != null) _nview.GetZDO().Set(SwingKey, (float)Now);
            }
        }

        private static float Angle(float t)
        {
            // A release stamped ahead of this client's clock gives a negative t, which shows the
            // resting pose, as does any t past Rewind.
            if (t < 0f || t >= Rewind) return Rest;
            if (t < Drop)
            {
                float a = t / Drop;
                // The quadratic ease starts slow and is fastest at t = Drop. There it reaches 35°,
                // which is also the first value of the settle stage.
                return Mathf.Lerp(Rest, 35f, a * a);
            }
            if (t < Settle)
            {
                float u = t - Drop;
                // The swing decays by a factor of e^-1.3 per second, with a period of about 1.5 s
                // (2π/4.2). At t = Settle it is already under 1°, so the rewind, which starts from
                // 0, barely jumps.
                return 35f * Mathf.Exp(-u * 1.3f) * Mathf.Cos(u * 4.2f);
            }
            return Mathf.Lerp(0f, Rest, Mathf.SmoothStep(0f, 1f, (t - Settle) / (Rewind - Settle)));
        }

        // The strike zone: down the rope's length in world space, so it follows
        // the trap's placement.
        private Vector3 HitPoint =>
            transform.TransformPoint(Decorations.PaintPivot + Vector3.down * RopeLength);

        private Character Intruder()
        {
            Vector3 mark = HitPoint;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed() ||
                    c.m_faction == Character.Faction.Players) continue;
                // Distance is measured from 0.8 above the feet. Bonk reaches 1.8, which is 0.2
                // beyond this trigger radius, so a creature that set the trap off and keeps moving
                // can still be hit.
                if (Vector3.Distance(c.transform.position + Vector3.up * 0.8f, mark) < 1.6f) return c;
            }
            return null;
        }

        private void Bonk()
        {
            Vector3 mark = HitPoint;
            bool hit = false;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (Vector3.Distance(c.transform.position + Vector3.up * 0.8f, mark) > 1.8f) continue;

                HitData hd = new HitData();
                hd.m_damage.m_blunt = 25f;
                hd.m_point = c.transform.position + Vector3.up;
                hd.m_dir = transform.forward;
                hd.m_pushForce = 70f;
                hd.m_staggerMultiplier = 3f;
                hd.m_statusEffectHash = Tared;
                c.Damage(hd);
                hit = true;
            }
            if (hit) HitEffects?.Create(mark, Quaternion.identity);
        }
    }
}
