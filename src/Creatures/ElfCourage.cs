using System.Linq;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Elves fight together: while three elves stand within Range, the group is spoiling for a
    // fight and nobody runs; alone (or in a thin knot), low health sends an elf hobbling away.
    internal class ElfCourage : MonoBehaviour
    {
        public float Range = 12f;
        public int BravePackSize = 3;
        public float FleeBelowHealth = 0.6f;

        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private float _nextCheck;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (Time.time < _nextCheck || _ai == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            // Owner-only and at most once a second, since it scans every character.
            _nextCheck = Time.time + 1f;
            var here = transform.position;
            // This elf counts itself too if its own prefab name matches, so three means itself
            // plus two others.
            var nearby = Character.GetAllCharacters().Count(c => c != null && !c.IsDead()
                && Utils.GetPrefabName(c.gameObject).StartsWith("YuleRogueElf") && Vector3.Distance(here, c.transform.position) <= Range);
            // Zero turns fleeing off; otherwise the elf flees below 60% health.
            _ai.m_fleeIfLowHealth = nearby >= BravePackSize ? 0f : FleeBelowHealth;
        }
    }
}
