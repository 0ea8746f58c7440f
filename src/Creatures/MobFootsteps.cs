/*
 * Plays the Step effect each time a living, grounded character has covered one stride of
 * horizontal ground.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class MobFootsteps : MonoBehaviour
    {
        public float StrideMeters = 0.9f;
        public EffectList Step = new EffectList();

        private Character _character;
        private float _travelled;

        private void Awake()
        {
            _character = GetComponent<Character>();
        }
        private void Update()
        {
            if (_character == null || _character.IsDead() || !_character.IsOnGround())
                return;

            Vector3 v = _character.GetVelocity();
            v.y = 0f;
            _travelled += v.magnitude * Time.deltaTime;
            // The stride scales with the object's vertical scale, so 0.9 m at scale 2 gives a step
            // every 1.8 m. The counter resets to zero, which drops any overshoot.
            if (_travelled < StrideMeters * transform.localScale.y)
                return;
            _travelled = 0f;

            Step?.Create(transform.position, Quaternion.identity, null, 1f);
        }
    }
}
