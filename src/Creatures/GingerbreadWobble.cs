using UnityEngine;

namespace Yuletide.Creatures;

// Cookies have no legs: the Gingerbread Man and Warrior shuffle along, rocking
// as they move. Faster movement means a fuller rock and a low hop on every step;
// attacks tip the body forward into a headbutt, and a cookie under the swell
// status effect grows. The motion goes on the "Visual" child, or on the
// animator's transform when there is none.
internal class GingerbreadWobble : MonoBehaviour
{
    public float StepsPerSecond = 3.2f;
    public float HopHeight = 0.12f;
    public float RollDegrees = 9f;
    /// <summary>
    /// The horizontal speed, in m/s, at which rock and hop reach full strength; 1 m/s gives half.
    /// </summary>
    public float FullEffectSpeed = 2f;

    // Forward tilt at the peak of an attack, in degrees.
    public float HeadbuttDegrees = 28f;

    // Status effect hash that makes the cookie swell; 0 = no swell.
    public int SwellStatusHash;
    // Scale at full swell.
    public float SwellScale = 1.15f;

    private Character _character;
    private MobClips _clips;
    private Transform _visual;
    /// <summary>
    /// The base pose is captured once in Awake. Every frame offsets from it, so motion never
    /// accumulates.
    /// </summary>
    private Vector3 _baseLocalPos;
    private Quaternion _baseLocalRot;
    private Vector3 _baseLocalScale;
    private float _phase;
    private float _blend;
    private float _attackBlend;
    private float _swellBlend;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _clips = GetComponent<MobClips>();
        _visual = transform.Find("Visual");
        if (_visual == null)
        {
            // No Visual child: move whatever the animator sits on.
            Animator animator = GetComponentInChildren<Animator>();
            _visual = animator != null ? animator.transform : null;
        }
        if (_visual != null)
        {
            _baseLocalPos = _visual.localPosition;
            _baseLocalRot = _visual.localRotation;
            _baseLocalScale = _visual.localScale;
        }
        // A random starting phase keeps a group from rocking in step.
        _phase = Random.value * Mathf.PI * 2f;
    }

    private void LateUpdate()
    {
        if (_visual == null || _character == null) return;

        bool alive = !_character.IsDead();
        // Wobble stays on while the config entry isn't bound.
        bool enabledCfg = YuletidePlugin.GingerbreadWobble == null || YuletidePlugin.GingerbreadWobble.Value;
        Vector3 vel = _character.GetVelocity();
        // Only horizontal speed counts, so falling alone doesn't start the rock.
        vel.y = 0f;

        float target = enabledCfg && alive ? Mathf.Clamp01(vel.magnitude / FullEffectSpeed) : 0f;
        // At 4/s the rock takes 0.25 s to fade fully in or out. Death or disabling eases it back
        // to rest instead of snapping.
        _blend = Mathf.MoveTowards(_blend, target, Time.deltaTime * 4f);

        // The phase gains π per step. At 3.2 steps/s that is 1.6 sine cycles/s: |sin| peaks once
        // per step for the hop, and the roll swings side to side over two steps.
        _phase += Time.deltaTime * StepsPerSecond * Mathf.PI;
        float lift = Mathf.Abs(Mathf.Sin(_phase));
        float rock = Mathf.Sin(_phase);
        _visual.localPosition = _baseLocalPos + Vector3.up * (lift * HopHeight * _blend);

        // The headbutt: tip forward while attacking, unless the mob is playing
        // one of its own clips (MobClips).
        float attackTarget = alive && _character.InAttack() && (_clips == null || !_clips.OwnClipPlaying) ? 1f : 0f;
        // At 6/s the tilt reaches full in about 0.17 s, and SmoothStep eases both ends.
        _attackBlend = Mathf.MoveTowards(_attackBlend, attackTarget, Time.deltaTime * 6f);
        float headbutt = Mathf.SmoothStep(0f, 1f, _attackBlend) * HeadbuttDegrees;

        // Pitch carries the headbutt and roll carries the rock, both applied on top of the base
        // rotation.
        _visual.localRotation = _baseLocalRot * Quaternion.Euler(headbutt, 0f, rock * RollDegrees * _blend);

        // Swell while the status effect is active, shrink back once it ends.
        if (SwellStatusHash != 0)
        {
            // Scale is only touched when a swell hash is set, so other cookies keep their own
            // scale. At 3/s the swell takes about 0.33 s to reach the full 1.15×.
            SEMan seMan = _character.GetSEMan();
            bool swollen = alive && seMan != null && seMan.HaveStatusEffect(SwellStatusHash);
            _swellBlend = Mathf.MoveTowards(_swellBlend, swollen ? 1f : 0f, Time.deltaTime * 3f);
            _visual.localScale = _baseLocalScale * Mathf.Lerp(1f, SwellScale, _swellBlend);
        }
    }
}
