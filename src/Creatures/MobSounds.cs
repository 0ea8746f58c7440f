using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Gives a mob its own voice while keeping vanilla triggers working. Attack animation events still call
    /// AnimationEffect.Effect; when that clip is tagged as vanilla AI audio we silence the sound object and
    /// emit a configured EffectList from the mob root at a throttled cadence.
    /// </summary>
    internal class MobOwnVoice : MonoBehaviour
    {
        public EffectList AttackVoice = new EffectList();

        private float _nextVoice;
        /// <summary>
        /// Static, so the patch goes in once per process however many mobs call Install.
        /// </summary>
        private static bool _installed;

        internal void OnVanillaSoundSkipped(Vector3 pos)
        {
            // Throttle: after a voice at t=10.0 the next may play from 10.6, so a trigger at 10.3
            // is dropped but still silences the vanilla sound.
            if (Time.time < _nextVoice) return;
            _nextVoice = Time.time + 0.6f;
            AttackVoice?.Create(pos, Quaternion.identity, null, 1f, -1);
        }

        /// <summary>
        /// Install a global, once-only patch that silences vanilla trigger clips. Safe for all mobs in one
        /// deployment assembly; a per-mob Harmony id would duplicate an identical patch on each piece.
        /// </summary>
        public static void Install()
        {
            // The flag is set before the lookup, so a missing method or a failed patch is never
            // retried.
            if (_installed) return;
            _installed = true;

            MethodInfo effect = AccessTools.Method(typeof(AnimationEffect), "Effect");
            if (effect == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: AnimationEffect.Effect not found, mobs may still play some vanilla animation sounds");
                return;
            }

            try
            {
                new Harmony("elridor.yuletide.mobsounds").Patch(effect,
                    prefix: new HarmonyMethod(typeof(MobOwnVoice), nameof(Prefix)));
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"Yuletide: could not patch AnimationEffect.Effect: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false skips the original AnimationEffect.Effect. Only the first argument is
        /// read, through __args.
        /// </summary>
        private static bool Prefix(AnimationEffect __instance, object[] __args)
        {
            AnimationEvent evt = __args != null && __args.Length > 0 ? __args[0] as AnimationEvent : null;
            GameObject sound;
            if (evt == null || !((sound = evt.objectReferenceParameter as GameObject) is not null) || !MobFx.IsVanillaAudio(sound))
                return true;

            // Creatures without a MobOwnVoice on this object or a parent keep their vanilla
            // sounds.
            MobOwnVoice voice = __instance.GetComponentInParent<MobOwnVoice>();
            if (voice == null) return true;

            // sfx_* objects are skipped outright and replaced by our own voice; for other clips, swap in a
            // silenced clone so the animation event stays intact.
            if (sound.name.StartsWith("sfx_"))
            {
                voice.OnVanillaSoundSkipped(__instance.transform.position);
                return false;
            }

            GameObject silent = MobFx.Silent(sound);
            // With no silent clone, the whole effect is skipped rather than letting the audible
            // one play.
            if (silent == null) return false;
            // AnimationEvent is a reference type, so the original Effect reads the swapped object
            // from this same event.
            evt.objectReferenceParameter = silent;
            return true;
        }
    }

    /// <summary>
    /// Opt-in melee tactics for mobs: back-off, keep-away, post-attack and pounce behaviours. Components stay
    /// generic so a mob declares only the tactic data it wants.
    /// </summary>
    internal class MobTactics : MonoBehaviour
    {
        // tuning, set on the component after adding it. KeepAwayRange 0 disables that behaviour.
        public float KeepAwayRange;                 // duck away whenever anything gets this close (0 off)
        public float KeepAwayDuration = 1.6f;       // how long each keep-away is
        public float KeepAwayCooldown = 5f;         // minimum pause between keep-away chains
        public float AfterAttackChance = 0.5f;      // chance we break off right after landing a swing
        public float RetreatMax;                    // end an after-attack retreat once this far from what was struck (0 = run it out)
        public float AfterAttack;                   // seconds to break off for after a swing lands (0 off)
        /// <summary>
        /// Both ends of the window are exclusive. PounceMax 0 turns pouncing off.
        /// </summary>
        public float PounceMin;                     // distance window for charging in (0 off)
        public float PounceMax;
        public float PounceCooldown = 5f;
        public float PounceSpeed = 6f;
        public EffectList PounceEffects = new EffectList();
        public EffectList FleeEffects = new EffectList();

        // counters so the feature can be verified from the log
        internal static int Flights;
        internal static int Retreats;

        /// <summary>
        /// If Flee is missing, Run returns false and back-offs and flees fall back to vanilla AI
        /// while their timers keep running.
        /// </summary>
        private static readonly MethodInfo FleeMethod =
            AccessTools.Method(typeof(BaseAI), "Flee", new[] { typeof(float), typeof(Vector3) });

        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private Rigidbody _body;
        private float _backOffUntil;
        private float _nextBackOff;
        private float _fleeUntil;
        private float _nextPounce;
        private bool _wasAttacking;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            // Staggers the first pounce between 1 s and PounceCooldown after spawn.
            _nextPounce = Time.time + Random.Range(1f, PounceCooldown);
        }

        /// <summary>Run away for a spell, overriding attack and back-off behaviour.</summary>
        public void FleeFor(float seconds)
        {
            _fleeUntil = Time.time + seconds;
            Flights++;
            FleeEffects?.Create(transform.position, Quaternion.identity, null, 1f, -1);
        }

        /// <summary>Break off for a spell.</summary>
        public void BackOff(float seconds)
        {
            _backOffUntil = Time.time + seconds;
            Retreats++;
            // The cooldown counts from the end of the back-off: BackOff(1.6) at t=20 with
            // KeepAwayCooldown 5 allows the next one from 25.6 to 27.6. After-attack and keep-away
            // share this gate.
            _nextBackOff = _backOffUntil + KeepAwayCooldown * Random.Range(0.8f, 1.2f);
        }

        // called from the patch below; returns true if it drove the bot and the vanilla MonsterAI.UpdateAI
        // should be skipped this frame
        internal bool Override(float dt)
        {
            // Only the owner drives the AI. Elsewhere, with no target, or once dead, vanilla
            // UpdateAI runs.
            if (_character == null || _ai == null || _nview == null || !_nview.IsOwner() || _character.IsDead())
                return false;

            Character target = _ai.GetTargetCreature();
            if (target == null) return false;

            Vector3 tpos = target.transform.position;
            float dist = Vector3.Distance(transform.position, tpos);

            // a forced flee takes precedence over everything, including attacking
            if (Time.time < _fleeUntil) return Run(dt, tpos);

            bool attacking = _character.InAttack();

            // after-attack: break off briefly once a swing that was landing stops, then close in again. We
            // only break off while successfully engaged (close) so a miss does not trigger a pointless retreat.
            if (AfterAttack > 0f && _wasAttacking && !attacking && dist < 5f
                && Time.time >= _nextBackOff && Random.value < AfterAttackChance)
                BackOff(AfterAttack);
            _wasAttacking = attacking;

            // keep running a back-off, but never interrupt our own swing; stop once far enough away
            if (!attacking && Time.time < _backOffUntil)
            {
                // Past RetreatMax the back-off ends at once, and keep-away or pounce may act in
                // this same frame.
                if (RetreatMax > 0f && dist >= RetreatMax)
                    _backOffUntil = 0f;
                else
                    return Run(dt, tpos);
            }
            if (KeepAwayRange > 0f && !attacking && dist < KeepAwayRange && Time.time >= _nextBackOff)
            {
                BackOff(KeepAwayDuration);
                return Run(dt, tpos);
            }

            // pounce: close the gap in bursts so they drop in instead of crawling
            if (PounceMax > 0f && Time.time >= _nextPounce && dist > PounceMin && dist < PounceMax
                && _character.IsOnGround() && !_character.InAttack() && _body != null)
            {
                // PounceCooldown 6 gives 4.8 to 7.8 s until the next pounce.
                _nextPounce = Time.time + PounceCooldown * Random.Range(0.8f, 1.3f);
                Vector3 flat = tpos - transform.position;
                flat.y = 0f;
                // With the target straight overhead, Normalize yields zero and only the lift
                // remains.
                flat.Normalize();
                // PounceSpeed 7 gives 7 m/s toward the target plus 4.2 m/s up.
                _body.velocity = flat * PounceSpeed + Vector3.up * PounceSpeed * 0.6f; // lift a little so ground friction does not eat it
                PounceEffects?.Create(transform.position, Quaternion.identity, null, 1f, -1);
            }

            // A pounce still returns false, so vanilla UpdateAI steers and attacks in the same
            // frame.
            return false;
        }

        private bool Run(float dt, Vector3 from)
        {
            if (FleeMethod == null) return false;
            FleeMethod.Invoke(_ai, new object[] { dt, from });
            return true;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Patch_UpdateAI
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (!__instance.TryGetComponent<MobTactics>(out var tactics) || !tactics.Override(dt)) return true;
                __result = true; // UpdateAI returns true while performing an action
                return false;
            }
        }
    }
}
