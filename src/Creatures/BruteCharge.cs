/*
 * Gives a creature a timed sprint at its target. Update runs only on the network owner and starts
 * a charge once the cooldown has passed and the AI's target is between MinRange and MaxRange.
 * Starting a charge raises the Character's run speed and cuts its run turn speed. The charge ends
 * after Duration, on death or on stagger; StopCharge then restores the base speeds captured in
 * Awake and rolls the next cooldown.
 */
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class BruteCharge : MonoBehaviour
    {
        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private float _baseRunSpeed;
        private float _baseRunTurnSpeed;
        private float _nextChargeTime;
        private float _chargeEndTime;
        private bool _charging;

        public float MinRange = 8f;
        public float MaxRange = 22f;
        public float Cooldown = 12f;
        public float Duration = 2.5f;
        public float SpeedMultiplier = 2.2f;
        public float TurnMultiplier = 0.2f;
        public EffectList StartEffects = new EffectList();

        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            if (_character != null)
            {
                _baseRunSpeed = _character.m_runSpeed;
                _baseRunTurnSpeed = _character.m_runTurnSpeed;
            }
            // The first charge can come half a cooldown after spawn: 6 s with the default 12 s.
            _nextChargeTime = Time.time + Cooldown * 0.5f;
        }

        private void Update()
        {
            if (_character == null || _ai == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            if (_charging)
            {
                if (Time.time >= _chargeEndTime || _character.IsDead() || _character.IsStaggering())
                {
                    StopCharge();
                }
                return;
            }
            if (Time.time < _nextChargeTime || _character.IsDead() || _character.InAttack())
            {
                return;
            }
            Character target = _ai.GetTargetCreature();
            if (target == null)
            {
                return;
            }
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance < MinRange || distance > MaxRange)
            {
                return;
            }
            _charging = true;
            _chargeEndTime = Time.time + Duration;
            _character.m_runSpeed = _baseRunSpeed * SpeedMultiplier;
            _character.m_runTurnSpeed = _baseRunTurnSpeed * TurnMultiplier;
            StartEffects?.Create(transform.position, transform.rotation);
        }

        public void Enrage(float runMultiplier)
        {
            // Only the stored base changes, so the live speed takes it up when a charge starts or
            // stops. Repeated calls compound, e.g. two calls with 1.5 give 2.25 times the speed
            // and a quarter of the cooldown.
            _baseRunSpeed *= runMultiplier;
            Cooldown *= 0.5f;
        }

        private void StopCharge()
        {
            _charging = false;
            // A ±20% roll: with a 12 s cooldown the next charge comes 9.6 to 14.4 s later.
            _nextChargeTime = Time.time + Cooldown * Random.Range(0.8f, 1.2f);
            _character.m_runSpeed = _baseRunSpeed;
            _character.m_runTurnSpeed = _baseRunTurnSpeed;
        }
    }
}
