using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // When the Grinch hits a Rested player, he takes the Rested effect off
    // that player, tells them so, and gloats, healing himself a little.
    // Each client acts on its own local player.
    internal class GrinchHeist : MonoBehaviour
    {
        private static readonly int RestedHash = "Rested".GetStableHashCode();

        /// <summary>
        /// This patch runs on every client that receives a damage RPC for a character.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_RPC_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the local player is handled, so each client strips Rested from its own
                // player and nobody else's.
                if (hit == null || !(__instance is Player player) || player != Player.m_localPlayer || player.IsDead()) return;
                var attacker = hit.GetAttacker();
                // The poison breath sets the Grinch as attacker, so breath hits steal Rested as
                // well as sack and throw hits.
                if (attacker != null && attacker.TryGetComponent<GrinchHeist>(out var thief)) thief.StealCheer(player);
            }
        }

        internal void StealCheer(Player victim)
        {
            var se = victim.GetSEMan();
            // With no Rested there is no message, no gloat and no heal.
            if (se == null || !se.HaveStatusEffect(RestedHash)) return;
            se.RemoveStatusEffect(RestedHash, true);
            victim.Message(MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate("$msg_yule_grinch_cheer"));
            // The RPC goes to everybody for the effects, but only the owner heals.
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC(ZNetView.Everybody, GloatRpc);
        }

        // His gloat as he takes it: effects for everyone, and a small heal
        // on the owner's side.
        private const string GloatRpc = "Yule_GrinchGloat";
        public EffectList GloatEffects = new EffectList();
        private ZNetView _nview;
        private Character _character;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            // The RPC is registered only if the view is valid at Awake. If it is not, gloats are
            // never received.
            if (_nview != null && _nview.IsValid())
                _nview.Register(GloatRpc, RPC_Gloat);
        }

        private void RPC_Gloat(long sender)
        {
            GloatEffects?.Create(transform.position + Vector3.up * (1.6f * transform.localScale.y),
                Quaternion.identity);
            // The heal is 5% of max health, so 100 on a 2000 health Grinch.
            if (_nview.IsOwner() && _character != null && !_character.IsDead())
                _character.Heal(_character.GetMaxHealth() * 0.05f, true);
        }
    }
}
