using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Items.Food
{
    /// <summary>Food status effects with a melee damage multiplier and a comfort point.</summary>
    internal class SE_YuleFood : SE_Stats
    {
        /// <summary>
        /// Only zero versus non-zero matters here. ComfortPatch adds exactly one level per active
        /// buff, so a value of 3 still counts as 1.
        /// </summary>
        public int m_yuleComfort;                   // each matching buff is one comfort level

        public float m_yuleMeleeDamage = 1f;        // melee damage multiplier

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            // Modify scales every damage type in the hit. For example, 1.1 turns 50 blunt into 55.
            if (m_yuleMeleeDamage != 1f && IsMelee(skill))
            {
                hitData.m_damage.Modify(m_yuleMeleeDamage);
            }
        }

        /// <summary>The skills the melee damage multiplier applies to.</summary>
        private static bool IsMelee(Skills.SkillType s)
        {
            return s == Skills.SkillType.Swords || s == Skills.SkillType.Knives ||
                s == Skills.SkillType.Clubs || s == Skills.SkillType.Polearms ||
                s == Skills.SkillType.Axes || s == Skills.SkillType.Spears ||
                s == Skills.SkillType.Unarmed;
        }
    }

    /// <summary>
    /// The food buffs: each lasts as long as the food that carries it, and a buff
    /// with a comfort value adds to the rested comfort level while active.
    /// </summary>
    internal static class FoodBuffs
    {
        private class Buff
        {
            public readonly string FoodPrefab;
            /// <summary>
            /// Stable hash of the status effect's name, which is the key SEMan uses to look effects
            /// up.
            /// </summary>
            public readonly int Hash;

            public Buff(string foodPrefab, int hash)
            {
                FoodPrefab = foodPrefab;
                Hash = hash;
            }
        }

        private static readonly List<Buff> Buffs = new();
        private static readonly HashSet<int> ComfortBuffs = new();

        public static SE_YuleFood Create(string name, string displayName, string tooltip,
            float seconds, Sprite icon)
        {
            SE_YuleFood se = ScriptableObject.CreateInstance<SE_YuleFood>();
            se.name = name;
            se.m_name = displayName;
            se.m_tooltip = tooltip;
            se.m_ttl = seconds;
            se.m_icon = icon;
            return se;
        }

        /// <summary>
        /// Register a status effect. One with a comfort value counts toward the
        /// comfort level while it is active.
        /// </summary>
        public static void AddStatusEffect(SE_YuleFood se)
        {
            if (se.m_yuleComfort != 0)
            {
                ComfortBuffs.Add(se.name.GetStableHashCode());
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>Register a food buff whose length follows the food being eaten.</summary>
        public static void AddFoodBuff(string foodPrefab, SE_YuleFood se)
        {
            AddStatusEffect(se);
            Buffs.Add(new Buff(foodPrefab, se.name.GetStableHashCode()));
        }

        /// <summary>
        /// Mirror each buff food's remaining time onto its status effect: the effect
        /// is added while the food lasts, its length follows the food's timer, and
        /// it is removed once the food is gone.
        /// </summary>
        private static void Sync(Player player)
        {
            // Only the local player's effects are mirrored.
            if (player == null || player != Player.m_localPlayer || Buffs.Count == 0)
            {
                return;
            }
            SEMan sem = player.GetSEMan();
            List<Player.Food> foods = player.GetFoods();
            if (sem == null || foods == null)
            {
                return;
            }
            foreach (Buff buff in Buffs)
            {
                Player.Food found = null;
                foreach (Player.Food food in foods)
                {
                    // Matched by the food's name against the prefab name, and the first match
                    // wins.
                    if (food != null && food.m_name == buff.FoodPrefab)
                    {
                        found = food;
                        break;
                    }
                }
                StatusEffect se = sem.GetStatusEffect(buff.Hash);
                if (found != null && found.m_time > 0f)
                {
                    if (se == null)
                    {
                        se = sem.AddStatusEffect(buff.Hash, true);
                    }
                    if (se != null)
                    {
                        // Stretches the length so the remaining time equals the food's. For
                        // example, a length of 600 with 450 left means 150 elapsed. Food with 300
                        // left then makes the length 450, leaving 300.
                        float elapsed = se.m_ttl - se.GetRemaningTime();
                        se.m_ttl = elapsed + found.m_time;
                    }
                }
                else if (se != null)
                {
                    // Also covers food that is still listed but has no time left.
                    sem.RemoveStatusEffect(buff.Hash, true);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class UpdateFoodPatch
        {
            private static void Postfix(Player __instance)
            {
                // A failure here is logged and swallowed so the game's own food update still
                // completes.
                try
                {
                    Sync(__instance);
                }
                catch (System.Exception ex)
                {
                    Logger.LogWarning($"Yuletide: food buff sync failed: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new[] { typeof(Player) })]
        private static class ComfortPatch
        {
            private static void Postfix(Player player, ref int __result)
            {
                if (player == null || ComfortBuffs.Count == 0)
                {
                    return;
                }
                SEMan sem = player.GetSEMan();
                if (sem == null)
                {
                    return;
                }
                // Adds one level per active comfort buff on top of the game's result.
                foreach (int hash in ComfortBuffs)
                {
                    if (sem.HaveStatusEffect(hash))
                    {
                        __result += 1;
                    }
                }
            }
        }
    }
}
