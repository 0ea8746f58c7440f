/*
 * Makes yule goats ignore players until a player hurts one. A player hit stores a deadline of
 * network time plus AngrySeconds in the ZDO, and IsAngry compares that deadline with the current
 * network time. The IsEnemy postfix turns an enemy verdict false when the first character is a
 * calm goat and the second a player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class GoatTemper : MonoBehaviour
    {
        public float AngrySeconds = 120f;
        private const string ZdoKey = "yule_goat_angry_until";
        private ZNetView m_nview;
        private Character m_character;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            // Subscribed here and removed in OnDestroy.
            if (m_character != null) m_character.m_onDamaged += OnDamaged;
        }
        private void OnDestroy()
        {
            if (m_character != null) m_character.m_onDamaged -= OnDamaged;
        }
        private void OnDamaged(float damage, Character attacker)
        {
            if (attacker == null || !attacker.IsPlayer()) return;
            // Only the owner writes; each new hit pushes the deadline to now plus AngrySeconds.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
            m_nview.GetZDO().Set(ZdoKey, (float)ZNet.instance.GetTimeSeconds() + AngrySeconds);
        }
        public bool IsAngry()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
            // With no stored key the default 0 is never in the future, so the goat is calm.
            return m_nview.GetZDO().GetFloat(ZdoKey, 0f) > ZNet.instance.GetTimeSeconds();
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        private static class IsEnemyPatch
        {
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                if (!__result) return;
                // Only the goat's side is checked, so a calm goat leaves the player alone until hit.
                if (CalmTowards(a, b)) __result = false;
            }
        }
        private static bool CalmTowards(Character goat, Character other)
        {
            // Goats are picked out by m_name, and any other pair returns false so IsEnemy's result
            // stands.
            if (goat == null || other == null || goat.m_name != "$enemy_yule_goat" || !other.IsPlayer()) return false;
            GoatTemper t = goat.GetComponent<GoatTemper>();
            return t != null && !t.IsAngry();
        }
    }
}
