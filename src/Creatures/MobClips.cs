using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// A creature attacks with its own clips when you give it a move set: which item triggers which clip, and which
    /// animator slot the clip is played from. The chosen clip is sent to every client, and a move's effect runs on the
    /// owner a set time after the attack starts.
    /// </summary>
    internal class MobClips : MonoBehaviour
    {
        private static readonly Dictionary<string, List<MobMove>> ByMob = new Dictionary<string, List<MobMove>>();
        private static readonly Dictionary<string, AnimationClip> ClipCache = new Dictionary<string, AnimationClip>();
        internal static string LastEffect = "";

        private const int Seen = 24;

        private List<MobMove> _moves;
        private Animator _an;
        private AnimatorOverrideController _ctrl;
        private ZNetView _nview;
        private MobMove _armed;
        private float _t0;
        private Vector3 _glide;
        private float _glideUntil;
        private float _faceUntil;
        private int _seenN;
        private Character _seenWho;
        private readonly Dictionary<string, AnimationClip> _usual = new Dictionary<string, AnimationClip>();
        private readonly Vector3[] _seenAt = new Vector3[Seen];
        private readonly float[] _seenTime = new float[Seen];

        /// <summary>Gives a mob's prefab a move, replacing any move it had for the same item.</summary>
        public static void Add(GameObject prefab, MobMove move)
        {
            if (prefab == null || move == null || string.IsNullOrEmpty(move.Item))
            {
                return;
            }
            if (!ByMob.TryGetValue(prefab.name, out List<MobMove> list))
            {
                ByMob[prefab.name] = list = new List<MobMove>();
            }
            // One move per item: a later Add for the same item replaces the earlier one.
            list.RemoveAll(m => m.Item == move.Item);
            list.Add(move);
            // the component is added to the prefab and so spawns with it, whoever spawns it
            if (prefab.GetComponent<MobClips>() == null)
            {
                prefab.AddComponent<MobClips>();
            }
        }

        /// <summary>Gives every default item of the mob that has no move yet the ranged or the melee slot.
        /// Call once per mob, after its own moves.</summary>
        public static void Rest(GameObject prefab, string meleeSlot, string rangedSlot)
        {
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            ByMob.TryGetValue(prefab.name, out List<MobMove> moves);
            foreach (GameObject item in humanoid?.m_defaultItems ?? new GameObject[0])
            {
                // Items that already have a move are skipped, which is why this must come after
                // the mob's own moves.
                if (item == null || (moves != null && moves.Any(m => m.Item == item.name)))
                {
                    continue;
                }
                string slot = MobParts.IsRanged(item) ? rangedSlot : meleeSlot;
                // A null slot leaves that kind of item on the game's defaults.
                if (slot != null)
                {
                    Add(prefab, new MobMove { Item = item.name, Slot = slot });
                }
            }
        }

        /// <summary>The moves a mob's prefab plays with its own clips, or null where the game's defaults are kept.</summary>
        public static List<MobMove> Moves(string prefab) => ByMob!.TryGetValue(prefab, out List<MobMove> list) ? list : null;
        private static AnimationClip Clip(string name)
        {
            if (!ClipCache.TryGetValue(name, out AnimationClip clip))
            {
                // A missing clip is cached as null too, so it is looked up only once.
                ClipCache[name] = clip = MobAnims.Clip(name);
            }
            return clip;
        }

        public Character Character { get; private set; }
        public Rigidbody Body { get; private set; }
        public MonsterAI Ai { get; private set; }
        public MobMove Current { get; private set; }
        /// <summary>When the current clip was chosen, to the second.</summary>
        public float StartedAt { get; private set; }

        /// <summary>True while the creature is attacking with a clip of its own, so the game must not play its own for it.</summary>
        public bool OwnClipPlaying => Current?.Clip != null && Character != null && Character.InAttack();

        private void Awake()
        {
            Character = GetComponent<Character>();
            Body = GetComponent<Rigidbody>();
            Ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            // Moves are keyed by prefab name, so the instance looks up under its prefab's name,
            // not its own.
            _moves = Moves(Utils.GetPrefabName(gameObject));
            _an = GetComponentInChildren<Animator>();
            if (_moves == null || _an == null || _an.runtimeAnimatorController == null)
            {
                // Without moves or an animator there is nothing to swap, so the component stays
                // off for this creature.
                enabled = false;
                return;
            }
            try
            {
                AnimatorOverrideController overrides = _an.runtimeAnimatorController as AnimatorOverrideController;
                // Each creature gets its own override controller so that swapping a slot never
                // changes the clips of other creatures sharing the prefab's controller. An
                // existing override is unwrapped to its base and its pairs are copied, so earlier
                // overrides survive.
                _ctrl = new AnimatorOverrideController(overrides != null ? overrides.runtimeAnimatorController : _an.runtimeAnimatorController)
                {
                    name = name + "_animator"
                };
                if (overrides != null)
                {
                    List<KeyValuePair<AnimationClip, AnimationClip>> pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                    overrides.GetOverrides(pairs);
                    _ctrl.ApplyOverrides(pairs);
                }
                foreach (MobMove move in _moves)
                {
                    if (!_usual.ContainsKey(move.Slot))
                    {
                        // Taken before any move swaps the slot, so this is the clip Apply falls
                        // back to.
                        AnimationClip usual = _ctrl[move.Slot];
                        if (usual == null)
                        {
                            Jotunn.Logger.LogWarning($"Yuletide: {name}: the animator has no clip '{move.Slot}', {move.Item} keeps the base move");
                            continue;
                        }
                        _usual[move.Slot] = usual;
                    }
                }
                _an.runtimeAnimatorController = _ctrl;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Yuletide: {name}: own attack clips off ({e.Message})");
                // With _ctrl null, Apply never swaps clips, but Current and the timed effects
                // still work.
                _ctrl = null;
            }
            if (_nview != null && _nview.IsValid())
            {
                // Registered only with a valid view; without it, clip choices are neither sent nor
                // received.
                _nview.Register<int>("YuleClip", RPC_Clip);
            }
        }

        private void OnDestroy()
        {
            if (_ctrl != null)
            {
                // The controller was created per instance in Awake, so it is destroyed with the
                // creature.
                Destroy(_ctrl);
            }
        }

        private void RPC_Clip(long sender, int index) => Apply(index);

        private void Apply(int index)
        {
            if (_moves == null || index < 0 || index >= _moves.Count)
            {
                return;
            }
            MobMove move = _moves[index];
            // Starting applies the index here and then broadcasts it, so the same move arriving
            // again within 0.05 s is ignored and StartedAt keeps the first time.
            if (Current == move && Time.time - StartedAt < 0.05f)
            {
                return;
            }
            Current = move;
            StartedAt = Time.time;
            // the move's own clip for the slot, else the clip the slot had before
            if (_ctrl == null || !_usual.TryGetValue(move.Slot, out AnimationClip usual))
            {
                return;
            }
            AnimationClip clip = move.Clip != null ? Clip(move.Clip) : null;
            if (clip == null)
            {
                clip = usual;
            }
            if (_ctrl[move.Slot] != clip)
            {
                _ctrl[move.Slot] = clip;
            }
        }

        internal void Starting(string item)
        {
            int index = _moves == null ? -1 : _moves.FindIndex(m => m.Item == item);
            if (index < 0)
            {
                return;
            }
            Apply(index);
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(ZNetView.Everybody, "YuleClip", index);
            }
        }

        internal void Started(string item)
        {
            MobMove move = _moves?.FirstOrDefault(x => x.Item == item);
            _armed = move?.Effect != null ? move : null;
            // A new attack always restarts the timer and replaces any effect still waiting from
            // the last one.
            _t0 = Time.time;
        }

        private void Update()
        {
            if (_armed == null || Time.time - _t0 < _armed.At)
            {
                return;
            }
            MobMove move = _armed;
            // Cleared before the checks, so each started attack fires its effect at most once, and
            // not at all if the attack was cut short.
            _armed = null;
            if (Character == null || Character.IsDead() || Character.IsStaggering() || !Character.InAttack())
            {
                return;
            }
            // a mob's attack is of its owner; only the owner runs the effect, as the game runs the attack
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            try
            {
                move.Effect(this);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Yuletide: {name}: {move.Item}: {e.Message}");
            }
        }

        /// <summary>Carries the creature along a flat direction at the given speed for the given seconds while it attacks.</summary>
        public void Glide(Vector3 dir, float speed, float seconds)
        {
            dir.y = 0f;
            // A zero or purely vertical direction gives no glide instead of a NaN from
            // normalizing.
            _glide = dir.sqrMagnitude < 1E-06f ? Vector3.zero : dir.normalized * speed;
            _glideUntil = Time.time + seconds;
        }

        /// <summary>Turns the creature toward its target for the given seconds while it attacks.</summary>
        public void Face(float seconds) => _faceUntil = Time.time + seconds;

        /// <summary>The target's flat velocity, measured from the sightings taken while the creature attacks: the newest,
        /// and the oldest one no more than a window older. None when the target is new or was only just seen.</summary>
        public bool TargetVelocity(Character who, float window, out Vector3 vel)
        {
            vel = Vector3.zero;
            // Sightings belong to one target only, so asking about another gives nothing rather
            // than a wrong speed.
            if (who == null || who != _seenWho || _seenN < 2)
            {
                return false;
            }
            int n = Mathf.Min(_seenN, Seen);
            // Sightings sit in a ring: _seenN counts every sighting and slot N % 24 holds it. With
            // 30 taken, the newest is in slot 5 and the walk back goes 4..0, then 23..6, stopping
            // at the first sighting older than the window.
            int last = (_seenN - 1) % Seen;
            int first = last;
            for (int i = 1; i < n; i++)
            {
                int j = (_seenN - 1 - i) % Seen;
                if (_seenTime[last] - _seenTime[j] > window)
                {
                    break;
                }
                first = j;
            }
            float dt = _seenTime[last] - _seenTime[first];
            // A span under 0.12 s is too short to measure from, and a newest sighting over 0.2 s
            // old means sightings stopped, because the attack ended or the target changed.
            if (dt < 0.12f || Time.time - _seenTime[last] > 0.2f)
            {
                return false;
            }
            vel = (_seenAt[last] - _seenAt[first]) / dt;
            vel.y = 0f;
            return true;
        }

        private void FixedUpdate()
        {
            // sightings are kept only while the creature's attack is playing
            Character seen = Character != null && Character.InAttack() ? Target() : null;
            // A new target, or the end of an attack (seen becomes null), drops the old history so
            // speeds never span two targets or two attacks.
            if (seen != _seenWho)
            {
                _seenWho = seen;
                _seenN = 0;
            }
            if (seen != null)
            {
                _seenAt[_seenN % Seen] = seen.transform.position;
                _seenTime[_seenN % Seen] = Time.time;
                _seenN++;
            }
            if (Character != null && Time.time < _faceUntil && Character.InAttack() && !Character.IsStaggering() && Target() != null)
            {
                Quaternion from = transform.rotation;
                Quaternion aim = Quaternion.LookRotation(Ahead());
                // 540 degrees a second
                Quaternion to = Quaternion.RotateTowards(from, aim, 540f * Time.fixedDeltaTime);
                if (Body != null)
                {
                    Body.MoveRotation(to);
                }
                else
                {
                    transform.rotation = to;
                }
                Character.SetLookDir(Ahead(), 0f);
            }
            if (Time.time >= _glideUntil || Character == null)
            {
                return;
            }
            if (Character.IsDead() || Character.IsStaggering() || !Character.InAttack())
            {
                // An interrupted glide ends for good rather than resuming if a new attack starts
                // before its time runs out.
                _glideUntil = 0f;
                return;
            }
            Character.AddRootMotion(_glide / 55f);
        }

        public Character Target() => Ai != null ? Ai.GetTargetCreature() : null;

        /// <summary>The way the creature is aimed at its target, or the way it is facing when it has none.</summary>
        public Vector3 Ahead()
        {
            Character target = Target();
            Vector3 dir = target != null ? target.transform.position - transform.position : transform.forward;
            dir.y = 0f;
            // Below 0.01 units apart the target is practically on top of the creature, so its own
            // facing is used instead of an unstable direction.
            return dir.sqrMagnitude < 1E-04f ? transform.forward : dir.normalized;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Patch_AttackStart
        {
            /// <summary>The attacking creature's clips, and the item it attacks with; null for players.</summary>
            private static MobClips Find(object[] args, out string item)
            {
                item = null;
                Humanoid humanoid = null;
                ItemDrop.ItemData weapon = null;
                // The item and attacker are found by type among the arguments, not by position.
                foreach (object a in args ?? new object[0])
                {
                    if (humanoid == null && a is Humanoid h)
                    {
                        humanoid = h;
                    }
                    if (weapon == null && a is ItemDrop.ItemData w)
                    {
                        weapon = w;
                    }
                }
                if (humanoid == null || weapon == null || weapon.m_dropPrefab == null || humanoid.IsPlayer())
                {
                    return null;
                }
                item = weapon.m_dropPrefab.name;
                return humanoid.GetComponent<MobClips>();
            }

            private static void Prefix(object[] __args)
            {
                // Runs before Attack.Start so the swapped clip is in place when the attack
                // animation is triggered.
                try
                {
                    MobClips clips = Find(__args, out string item);
                    if (clips != null)
                    {
                        clips.Starting(item);
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"Yuletide: attack clip choice failed: {e.Message}");
                }
            }

            private static void Postfix(object[] __args, bool __result)
            {
                // The effect is armed only for attacks that actually started.
                if (!__result)
                {
                    return;
                }
                try
                {
                    MobClips clips = Find(__args, out string item);
                    if (clips != null)
                    {
                        clips.Started(item);
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"Yuletide: attack move failed: {e.Message}");
                }
            }
        }
    }
}
