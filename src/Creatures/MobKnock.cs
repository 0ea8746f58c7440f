/*
 * Creates knockback marker status effects and launches creatures hit by them. Markers are keyed by
 * the stable hash of their names. After Character.ApplyPushback runs, a hit whose status-effect
 * hash matches a marker gets a ballistic jump away from the attacker, sized by the marker's Up
 * height and Back distance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal class SE_YuleKnock : StatusEffect
    {
        public float Up, Back;
    }

    internal static class MobKnock
    {
        public const string GoatToss = "SE_YuleKnock_GoatToss";
        public const string Stomp = "SE_YuleKnock_Stomp";
        public const string Shield = "SE_YuleKnock_Shield";

        private static readonly Dictionary<int, SE_YuleKnock> ByHash = new Dictionary<int, SE_YuleKnock>();
        private static readonly AccessTools.FieldRef<Character, Vector3> PushForce =
            AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");

        internal static string LastThrow = "";
        internal static float Boost = 1.1f;

        public static void Register()
        {
            // Any existing entry means registration has already run, so the three fixed markers
            // are made only once.
            if (ByHash.Count > 0)
                return;
            Make(GoatToss, 10f, 5f);
            Make(Stomp, 0.6f, 5f);
            Make(Shield, 0.3f, 3f);
        }
        private static void Make(string name, float up, float back)
        {
            SE_YuleKnock se = ScriptableObject.CreateInstance<SE_YuleKnock>();
            se.name = name;
            se.m_name = "";
            // Markers have no display name and last 0.2 s; the patch below uses only their hash,
            // which a hit carries.
            se.m_ttl = 0.2f;
            se.Up = up;
            se.Back = back;
            ByHash[name.GetStableHashCode()] = se;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public static StatusEffect Marker(string name, float up, float back)
        {
            Register();
            int hash = name.GetStableHashCode();
            // An unknown name is registered with the given values; a known name keeps its first
            // values and ignores these.
            if (!ByHash.ContainsKey(hash))
                Make(name, up, back);
            return ByHash[hash];
        }
        public static StatusEffect Marker(string name)
        {
            Register();
            return ByHash.TryGetValue(name.GetStableHashCode(), out SE_YuleKnock se) ? se : null;
        }

        public static void Throw(Character victim, Vector3 dir, float up, float back)
        {
            if (victim == null || victim.IsDead())
                return;
            dir.y = 0f;
            // A vertical or zero direction falls back to pushing the victim backwards from the way
            // it faces.
            if (dir.sqrMagnitude < 1e-6f)
                dir = -victim.transform.forward;
            dir.Normalize();

            LastThrow = $"{victim.name} up {up:0.#} back {back:0.#}";

            // Peaks at `up`.
            float g = Mathf.Abs(Physics.gravity.y);
            // A launch speed of sqrt(2 g up) reaches height up, and up is floored at 0.3 m. The
            // time covers the whole rise and fall, and back / time spreads the distance over it.
            // For Stomp at g 9.81: jump is 3.43 m/s, time is 0.70 s, and the horizontal speed is
            // 7.15 m/s, or 7.86 m/s after Boost 1.1.
            float jump = Mathf.Sqrt(2f * g * Mathf.Max(up, 0.3f));
            float time = 2f * jump / g;

            // The private m_pushForce is zeroed through a Harmony field reference before the jump
            // is forced.
            PushForce(victim) = Vector3.zero;
            victim.ForceJump(dir * (back / time) * Boost + Vector3.up * jump, up >= 1f);
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback",
            new Type[] { typeof(HitData) })]
        private static class Patch_ApplyPushback
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                if (hit == null || hit.m_statusEffectHash == 0 ||
                    !ByHash.TryGetValue(hit.m_statusEffectHash, out SE_YuleKnock se))
                    return;
                Character attacker = hit.GetAttacker();
                // The direction runs from the attacker to the victim; with no attacker, the hit's
                // own direction is used.
                Vector3 dir = attacker != null ? __instance.transform.position - attacker.transform.position
                                               : hit.m_dir;
                Throw(__instance, dir, se.Up, se.Back);
            }
        }
    }
}
