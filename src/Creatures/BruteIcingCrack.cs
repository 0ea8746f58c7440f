/*
 * Watches the creature's health each frame and, the first time it drops under Threshold while
 * alive, makes a one-off change: it spawns CrackEffects and tints the body on every client. On the
 * owning client it also raises walk and run speed and enrages a BruteCharge if one is attached. A
 * Harmony prefix on Character.RPC_Damage finds the attacking brute and scales the hit while it
 * stays below Threshold.
 */
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    // The brute cracks when drained below Threshold: icing spills out of it (a burst of
    // effects), it moves faster and it strikes harder. A tint telegraphs the change.
    internal class BruteIcingCrack : MonoBehaviour
    {
        public float Threshold = 0.5f;
        public float DamageMultiplier = 2f;
        public Color CrackedTint = new Color(1f, 0.72f, 0.65f);
        public EffectList CrackEffects = new EffectList();

        private Character _character;
        private ZNetView _nview;
        private bool _cracked;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private bool IsCracked
        {
            // With the default 0.5, this turns true once the reported health percentage falls
            // under 0.5, and false again if the character dies or heals back over it.
            get { return _character != null && !_character.IsDead() && _character.GetHealthPercentage() < Threshold; }
        }

        private void Update()
        {
            if (_cracked || !IsCracked)
            {
                return;
            }
            // The latch is never reset, so the speed boost and tint stay for the rest of this
            // component's life even if health recovers.
            _cracked = true;

            CrackEffects?.Create(transform.position + Vector3.up * 2f, Quaternion.identity);

            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                // Multiplying is safe only because the latch lets this run once: a base speed of 2
                // becomes 2.4 and a run speed of 8 becomes 10.
                _character.m_speed *= 1.2f;
                _character.m_runSpeed *= 1.25f;

                BruteCharge charge;
                if (TryGetComponent(out charge))
                {
                    charge.Enrage(1.25f);
                }
            }

            var block = new MaterialPropertyBlock();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // && binds tighter than ||, so this picks enabled skinned renderers, or the
                // "CookieBody" object that CookieBody.Apply adds while disabling the original
                // skin.
                if (r is SkinnedMeshRenderer && r.enabled || r.gameObject.name == "CookieBody")
                {
                    r.GetPropertyBlock(block);
                    block.SetColor("_Color", CrackedTint);
                    r.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// Checks IsCracked at hit time, not the latch, so scaling stops if health climbs back over
        /// Threshold.
        /// </summary>
        internal void ModifyHit(HitData hit)
        {
            if (_nview != null && _nview.IsValid() && IsCracked)
            {
                hit.ApplyModifier(DamageMultiplier);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_RPC_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                BruteIcingCrack behaviour;
                // The attacker, not the victim, carries the component, so only hits dealt by a
                // brute are scaled.
                if (hit != null && hit.GetAttacker() != null && hit.GetAttacker().TryGetComponent(out behaviour))
                {
                    behaviour.ModifyHit(hit);
                }
            }
        }
    }
}
