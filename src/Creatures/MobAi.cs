/*
 * Retunes how the mod's creature prefabs move and pace their attacks once creatures are
 * registered, then changes two game AI methods for those same creatures at runtime. Hook
 * subscribes Apply to the registration event. Apply walks the table and records each prefab that
 * has both a Humanoid and a MonsterAI in Ours. It then writes style-based movement fields and
 * per-mob overrides, and puts per-attack values onto the matched default items. The Harmony
 * prefixes act only on prefabs in Ours, and the DoAttack postfix jitters cooldowns and tallies
 * uses into Used, which UsedBy reports and ResetUsed clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // how each of the mod's mobs moves and paces its attacks: a movement style
    // per mob, and an interval, range and aim for each of its attacks.
    internal static class MobAi
    {
        /// <summary>
        /// One attack's settings. Match is a substring of the item's name, and any number left at
        /// -1 keeps the item's existing value, because Apply writes a field only when its value is
        /// zero or more. Interval, Min, Max and Angle go to the item's AI interval, minimum range,
        /// range and maximum angle. Move and Turn go to its attack's movement and rotation speed
        /// factors.
        /// </summary>
        private class A
        {
            public string Match;
            public float Interval = -1f, Min = -1f, Max = -1f, Angle = -1f, Move = -1f, Turn = -1f;
            /// <summary>
            /// The order is positional, so A("_attack", 4, -1, -1, 15) sets only the interval (4 s)
            /// and the angle (15 deg) and leaves both ranges alone.
            /// </summary>
            public A(string match, float interval, float min = -1f, float max = -1f, float angle = -1f, float move = -1f, float turn = -1f)
            {
                Match = match; Interval = interval; Min = min; Max = max; Angle = angle; Move = move; Turn = turn;
            }
        }
        // per mob: how it moves, and a cycle for each of its attacks
        private class M
        {
            public string Prefab;
            public Style Style;
            /// <summary>
            /// -1 means the mob's own value stays. Circle sets the three circle fields together,
            /// and Apply checks only CircleEvery before writing all three.
            /// </summary>
            public float CircleEvery = -1f, CircleFor = -1f, CircleAt = -1f, Roam = -1f;
            public A[] Attacks;
            public M(string prefab, Style style, params A[] attacks) { Prefab = prefab; Style = style; Attacks = attacks; }
            /// <summary>
            /// Circle and Sidle return the same instance, so Table can chain them after the
            /// constructor.
            /// </summary>
            public M Circle(float every, float duration, float distance) { CircleEvery = every; CircleFor = duration; CircleAt = distance; return this; }
            public M Sidle(float range) { Roam = range; return this; }
        }
        /// <summary>
        /// Keep leaves the movement fields and the minimum attack gap untouched. Melee and Caster
        /// each overwrite a fixed set of them in Apply.
        /// </summary>
        private enum Style { Keep, Melee, Caster }

        /// <summary>
        /// Guards against subscribing Apply to the event more than once.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// The before/after descriptions are logged only on the first Apply run. Later runs still
        /// write every value but log only the summary line.
        /// </summary>
        private static bool _logged;
        /// <summary>
        /// Prefab names that Apply found with both components. The prefixes and the postfix use it
        /// to tell the mod's mobs from all others.
        /// </summary>
        private static readonly HashSet<string> Ours = new HashSet<string>();

        // how often each mob uses each of its attacks
        private static readonly Dictionary<string, Dictionary<string, int>> Used =
            new Dictionary<string, Dictionary<string, int>>();

        public static void ResetUsed() { Used.Clear(); }

        /// <summary>
        /// Lists the attacks sorted by count, most used first, with the prefab name cut out of each
        /// item name. For example, for YuleGrinch with {YuleGrinch_GoblinClub: 5,
        /// YuleGrinch_ornamentthrow: 3} it returns "_GoblinClub x5, _ornamentthrow x3". An unknown
        /// prefab, or one with no uses, gives "none".
        /// </summary>
        public static string UsedBy(string prefab)
        {
            if (!Used.TryGetValue(prefab, out Dictionary<string, int> n) || n.Count == 0)
            {
                return "none";
            }
            return string.Join(", ", n.OrderByDescending(k => k.Value).Select(k => $"{k.Key.Replace(prefab, "")} x{k.Value}"));
        }

        /// <summary>
        /// Builds a fresh array on each call. Within a mob the attack order matters, because each
        /// entry claims the first unclaimed item that matches it.
        /// </summary>
        private static M[] Table() => new[]
        {
            new M("YuleKrampus", Style.Caster,
                new A("_whip", 4, 0, 3.2f, 20, 0.8f, 0.15f),
                new A("_breath", 10, 3, 9, 15),
                new A("_stomp", 14, 0, 4.2f, 60),
                new A("_hook", 20, 20, 45, 12),
                new A("_coal", 9, 8, 35, 10))
                .Sidle(6).Circle(8, 2, 6),
            new M("YuleKrampusDemon", Style.Caster,
                new A("_claws", 4, 0, 2f, 15, 0.8f, 0.15f),
                new A("_rake", 9, 0, 2.4f, 20, 0.8f, 0.15f),
                new A("_fireball", 14, 6, 16, 8))
                .Sidle(8),
            new M("YuleGrinch", Style.Caster,
                new A("_GoblinClub", 4, 0, 2.2f, 15),
                new A("_ornamentthrow", 8, 5, 14),
                new A("_presentbomb", 14, 8, 20))
                .Sidle(6).Circle(6, 2, 5),
            new M("YuleJackFrost", Style.Caster,
                new A("_GoblinClub", 4, 0, 2, 15),
                new A("_iceshards", 7, 6, 18),
                new A("_frostbreath", 12, 1.5f, 6, 12),
                new A("_froststep", 13, 0, 4.5f, 90))
                .Sidle(9),
            new M("YuleRogueElfShaman", Style.Caster,
                new A("_GoblinClub", 4, 0, 1.8f, 15),
                new A("_frostcone", 9, 2, 7),
                new A("_snowball", 6, 7, 22))
                .Sidle(9),
            new M("YuleRogueElfArcher", Style.Caster,
                new A("_peppermintbow", 5, 6, 26),
                new A("_aimedshot", 11, 9, 32, 6),
                new A("_bowsmack", 6, 0, 2, 25))
                .Sidle(9),
            new M("YuleGingerbreadBrute", Style.Melee,
                new A("_punch", 5),
                new A("_groundslam", 14),
                new A("_throw", 11, 8, 22))
                .Circle(6, 2, 6),
            new M("YuleEmberGingerbreadBrute", Style.Melee,
                new A("_punch", 5),
                new A("_groundslam", 14),
                new A("_throw", 11, 8, 22))
                .Circle(6, 2, 6),
            new M("YuleLivingSnowman", Style.Melee,
                new A("_shieldbash", 9),
                new A("_throw", 12, 5, 15),
                new A("_attack", 4)),
            new M("YuleGingerbreadMan", Style.Melee,
                new A("_attack", 4),
                new A("_slap", 3, 0, 1.4f, 30),
                new A("_flop", 9, 0, 1.8f, 20),
                new A("_buttontoss", 10, 4, 12, 10)),
            new M("YuleEmberGingerbreadMan", Style.Melee,
                new A("_attack", 4),
                new A("_slap", 3, 0, 1.4f, 30),
                new A("_flop", 9, 0, 1.8f, 20),
                new A("_buttontoss", 10, 4, 12, 10)),
            new M("YuleGingerbreadWarrior", Style.Melee,
                new A("_attack", 4, -1, -1, 15),
                new A("_shieldbash", 8, 0, 1.8f, 20),
                new A("_lunge", 7, 2.2f, 4.2f, 10)),
            new M("YuleRogueElfScout", Style.Melee,
                new A("_GoblinClub", 4, -1, -1, 15),
                new A("_doublejab", 6, 0, 1.8f, 12),
                new A("_kick", 8, 0, 1.5f, 15),
                new A("_bellthrow", 9, 5, 14, 8)),
            new M("YuleGiftGoblin", Style.Melee,
                new A("_GoblinClub", 4, -1, -1, 15),
                new A("_sackslam", 8, 0, 2.2f, 12),
                new A("_presentthrow", 10, 5, 14, 8),
                new A("_jackbox", 14, 0, 2.6f, 25)),
            new M("YuleMouseKing", Style.Melee,
                new A("_GoblinClub", 3.5f, -1, -1, 15),
                new A("_combo", 9, 0, 2.4f, 15),
                new A("_royalcommand", 30, 0, 20, 90)),
            new M("YuleMouseSoldier", Style.Melee,
                new A("_GoblinClub", 3.5f, -1, -1, 15),
                new A("_lunge", 6, 2, 4.5f, 10),
                new A("_tailwhip", 8, 0, 2, 60)),
            new M("YuleNutcrackerSoldier", Style.Keep,
                new A("_attack", 3),
                new A("_thrust", 5, 0, 1.1f, 10),
                new A("_jawsnap", 8, 0, 0.7f, 15),
                new A("_nuttoss", 9, 5, 14, 8)),
            new M("YuleGoat", Style.Keep,
                new A("Attack1", 5),
                new A("Attack2", 8),
                new A("Attack3", 11)),
        };

        public static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            // Apply runs again on every later firing of the event, with the same table.
            CreatureManager.OnCreaturesRegistered += Apply;
        }

        private static void Apply()
        {
            StringBuilder before = new StringBuilder(), after = new StringBuilder();
            // count is mobs configured, paced is attacks matched to an item, and missing is
            // attacks with no matching item.
            int count = 0, paced = 0, missing = 0;
            foreach (M entry in Table())
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(entry.Prefab);
                Humanoid character = prefab != null ? prefab.GetComponent<Humanoid>() : null;
                MonsterAI ai = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
                // A prefab that is absent or lacks either component is skipped silently. It is not
                // counted, not added to Ours, and so never affected by the patches.
                if (character == null || ai == null)
                {
                    continue;
                }
                Ours.Add(entry.Prefab);
                if (!_logged)
                {
                    Describe(before, "before", entry.Prefab, character, ai);
                }

                // Melee mobs circle every 4 s for 2 s at 4 m and do not sidle while recharging.
                if (entry.Style == Style.Melee)
                {
                    ai.m_circulateWhileCharging = false;
                    ai.m_circleTargetInterval = 4;
                    ai.m_circleTargetDuration = 2;
                    ai.m_circleTargetDistance = 4;
                    ai.m_interceptTimeMax = 2;
                    ai.m_randomMoveInterval = 20;
                    ai.m_randomMoveRange = 10;
                }
                else if (entry.Style == Style.Caster)
                {
                    // Casters sidle while recharging and get a circle interval of 0. Unless Circle
                    // raises it, the UpdateAI prefix then ignores them, because it returns early
                    // at zero or below.
                    ai.m_circulateWhileCharging = true;
                    ai.m_circleTargetInterval = 0;
                    ai.m_circleTargetDuration = 5;
                    ai.m_circleTargetDistance = 10;
                    ai.m_interceptTimeMax = 2;
                    ai.m_randomMoveInterval = 20;
                    ai.m_randomMoveRange = 10;
                }
                // With the shared minimum gap at 0, pacing for Melee and Caster mobs comes only
                // from each item's own interval.
                if (entry.Style != Style.Keep)
                {
                    ai.m_minAttackInterval = 0;
                }
                // This runs after the style defaults so that it wins. For example, a Melee brute
                // first gets 4/2/4 and then Circle(6, 2, 6) makes it circle every 6 s for 2 s at 6
                // m.
                if (entry.CircleEvery >= 0)
                {
                    ai.m_circleTargetInterval = entry.CircleEvery;
                    ai.m_circleTargetDuration = entry.CircleFor;
                    ai.m_circleTargetDistance = entry.CircleAt;
                }
                // For example, a Caster's roam range of 10 m becomes 6 m with Sidle(6).
                if (entry.Roam >= 0)
                {
                    ai.m_randomMoveRange = entry.Roam;
                }

                // each attack, matched by its item's name
                HashSet<int> done = new HashSet<int>();
                foreach (A a in entry.Attacks)
                {
                    // Takes the first default item not yet claimed whose name starts with "Yule"
                    // and contains Match, ignoring case. A null item list counts as empty.
                    GameObject item = (character.m_defaultItems ?? new GameObject[0])
                        .FirstOrDefault(o => o != null && !done.Contains(o.GetInstanceID())
                            && o.name.StartsWith("Yule", StringComparison.Ordinal)
                            && o.name.IndexOf(a.Match, StringComparison.OrdinalIgnoreCase) >= 0);
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    // An unmatched attack is counted and warned about, and the mob's other attacks
                    // still go ahead.
                    if (drop == null)
                    {
                        missing++;
                        Jotunn.Logger.LogWarning($"Yuletide AI: {entry.Prefab} has no attack '{a.Match}'");
                        continue;
                    }
                    // Claiming the item stops a later entry whose Match also occurs in this item's
                    // name from landing on it again, so that entry moves on to the next candidate.
                    done.Add(item.GetInstanceID());
                    // Values are written onto the shared data of the prefab's default item.
                    ItemDrop.ItemData.SharedData d = drop.m_itemData.m_shared;
                    if (a.Interval >= 0) { d.m_aiAttackInterval = a.Interval; }
                    if (a.Min >= 0) { d.m_aiAttackRangeMin = a.Min; }
                    if (a.Max >= 0) { d.m_aiAttackRange = a.Max; }
                    if (a.Angle >= 0) { d.m_aiAttackMaxAngle = a.Angle; }
                    if (a.Move >= 0) { d.m_attack.m_speedFactor = a.Move; }
                    if (a.Turn >= 0) { d.m_attack.m_speedFactorRotation = a.Turn; }
                    paced++;
                }
                if (!_logged)
                {
                    Describe(after, "after", entry.Prefab, character, ai);
                }
                count++;
            }
            // All "before" lines are logged first, then all "after" lines, with one log entry per
            // line.
            if (!_logged)
            {
                foreach (string line in before.ToString().Split('\n'))
                {
                    if (line.Length > 0) { Jotunn.Logger.LogInfo(line); }
                }
                foreach (string line in after.ToString().Split('\n'))
                {
                    if (line.Length > 0) { Jotunn.Logger.LogInfo(line); }
                }
            }
            _logged = true;
            Jotunn.Logger.LogInfo($"Yuletide AI: {count} mobs, {paced} attacks paced, {missing} not found");
        }

        // what the numbers will do, written out as sentences, once, for the log
        private static void Describe(StringBuilder sb, string when, string name, Humanoid h, MonsterAI ai)
        {
            // One header line per mob, listing the circle timing and distance, whether it sidles
            // while recharging and within what range, the lead time and the minimum gap.
            sb.Append($"YULE AI {when} | {name} | circle every {ai.m_circleTargetInterval:0.#} s for {ai.m_circleTargetDuration:0.#} s at {ai.m_circleTargetDistance:0.#} m | sidle while recharging {(ai.m_circulateWhileCharging ? "yes" : "no")} within {ai.m_randomMoveRange:0.#} m | lead {ai.m_interceptTimeMax:0.#} s | min gap {ai.m_minAttackInterval:0.#} s\n");
            // Items with no ItemDrop are skipped, so only real attack items get a line.
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData d = drop.m_itemData.m_shared;
                // The health clause appears only when the window is narrower than 0–100%. For
                // example, a minimum of 0.5 and a maximum of 1 gives " | health 50-100%".
                string hp = d.m_aiMaxHealthPercentage < 1f || d.m_aiMinHealthPercentage > 0f
                    ? $" | health {d.m_aiMinHealthPercentage * 100f:0}-{d.m_aiMaxHealthPercentage * 100f:0}%" : "";
                string note = d.m_aiWhenWalking ? "" : " | never picked by the AI (code-driven)";
                // The item name is shown with the mob's prefab name removed, matching how UsedBy
                // prints it.
                sb.Append($"YULE AI {when} |    {item.name.Replace(name, "")} | every {d.m_aiAttackInterval:0.#} s | {d.m_aiAttackRangeMin:0.#}-{d.m_aiAttackRange:0.#} m | aim {d.m_aiAttackMaxAngle:0} deg | move {d.m_attack.m_speedFactor:0.##} turn {d.m_attack.m_speedFactorRotation:0.##} | '{d.m_attack.m_attackAnimation}'{(d.m_aiPrioritized ? " | first when ready" : "")}{hp}{note} | damage {d.m_damages.GetTotalDamage():0}\n");
            }
        }

        /// <summary>
        /// Reflection handle to BaseAI.MoveTo(float, Vector3, float, bool). If it is null, the
        /// DoAttack prefix still holds the swing back but does not walk.
        /// </summary>
        private static readonly System.Reflection.MethodInfo MoveToM =
            AccessTools.Method(typeof(BaseAI), "MoveTo",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        // distance from the mob to the target's surface rather than its centre
        internal static float Gap(Component mob, Character target)
        {
            // The result can go negative when the mob stands inside the target's radius.
            float dist = Vector3.Distance(target.transform.position, mob.transform.position);
            CapsuleCollider col = target.GetComponent<CapsuleCollider>();
            if (col == null)
            {
                return dist - target.GetRadius();
            }
            Vector3 ls = target.transform.lossyScale;
            // For example, a distance of 3 m, a capsule radius of 0.5 and a lossyScale of (2, 1,
            // 1.5) give 3 − 0.5 × 2 = 2 m. Only the horizontal axes count, and the larger one is
            // used.
            return dist - col.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.z));
        }
        /// <summary>
        /// Accessors for the private m_character and m_pauseTimer fields. The pause accessor
        /// returns a reference, so the UpdateAI prefix can change the timer in place.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharOf =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, float> PauseOf =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_pauseTimer");

        // whether this mob is one of ours, cached per instance
        private static readonly Dictionary<int, bool> OursById = new Dictionary<int, bool>();
        /// <summary>
        /// Keyed by instance ID. The cache is cleared all at once when it passes 4000 entries, and
        /// every answer is then recomputed from the prefab name.
        /// </summary>
        private static bool IsOurs(MonsterAI ai)
        {
            int id = ai.GetInstanceID();
            if (OursById.TryGetValue(id, out bool ours))
            {
                return ours;
            }
            if (OursById.Count > 4000)
            {
                OursById.Clear();
            }
            ours = Ours.Contains(Utils.GetPrefabName(ai.gameObject));
            OursById[id] = ours;
            return ours;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Patch_UpdateAI
        {
            /// <summary>
            /// Acts only on the mod's mobs that have a positive circle interval and are in the
            /// middle of an attack.
            /// </summary>
            private static void Prefix(MonsterAI __instance)
            {
                if (__instance == null || __instance.m_circleTargetInterval <= 0f
                    || !IsOurs(__instance))
                {
                    return;
                }
                Character ch = CharOf(__instance);
                if (ch == null || !ch.InAttack())
                {
                    return;
                }
                // while a swing is out, a timer standing in the last tenth
                // below the circling interval is held there
                ref float pause = ref PauseOf(__instance);
                // For example, with an interval of 6 the band is (5.9, 6]. A timer of 6 or 5.95
                // becomes 5.9, while 5.0 or 6.5 is left alone.
                float high = __instance.m_circleTargetInterval - 0.1f;
                if (pause <= __instance.m_circleTargetInterval && pause > high)
                {
                    pause = high;
                }
            }
        }

        // a melee swing at a non-player target that is still out of reach
        // is held back, and the mob walks toward the target instead
        [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
        private static class Patch_DoAttack
        {
            /// <summary>
            /// Returning true lets the original method run. Returning false skips it and reports no
            /// attack through __result. Player targets always pass through.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, Character target, ref bool __result)
            {
                if (__instance == null || target == null || target.IsPlayer()
                    || !IsOurs(__instance))
                {
                    return true;
                }
                Humanoid h = CharOf(__instance) as Humanoid;
                ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
                if (weapon == null || weapon.m_shared == null || weapon.m_shared.m_attack == null)
                {
                    return true;
                }
                ItemDrop.ItemData.SharedData s = weapon.m_shared;
                // only melee swings without a minimum range
                Attack.AttackType mt = s.m_attack.m_attackType;
                if (mt != Attack.AttackType.Horizontal && mt != Attack.AttackType.Vertical)
                {
                    return true;
                }
                // Weapons with a minimum range are left to the game's own handling.
                if (s.m_aiAttackRangeMin > 0f)
                {
                    return true;
                }
                float reach = Gap(__instance, target);
                // The threshold is the smaller of the AI range and the attack's real range less
                // ReachMargin. For example, ranges of 2.2 and 2.0 give 1.85, so a gap of 2.0 is
                // held back and a gap of 1.8 swings.
                if (reach <= Mathf.Min(s.m_aiAttackRange, s.m_attack.m_attackRange - ReachMargin))
                {
                    return true;
                }
                if (MoveToM != null)
                {
                    // Moves toward the target's centre with a distance of 0. The last flag is true
                    // only when the gap exceeds 2.5 m.
                    MoveToM.Invoke(__instance, new object[]
                        { Time.fixedDeltaTime, target.transform.position, 0f, reach > 2.5f });
                }
                __result = false;
                return false;
            }

            /// <summary>
            /// Runs after every DoAttack, including the ones the prefix held back. Those report
            /// false, so they are neither jittered nor tallied.
            /// </summary>
            private static void Postfix(MonsterAI __instance, bool __result)
            {
                if (!__result || __instance == null)
                {
                    return;
                }
                string name = Utils.GetPrefabName(__instance.gameObject);
                if (!Ours.Contains(name))
                {
                    return;
                }
                Humanoid h = __instance.GetComponent<Humanoid>();
                ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
                if (weapon == null || weapon.m_shared == null)
                {
                    return;
                }
                // the swing went out: its next use is shifted by up to a fifth of its interval
                weapon.m_lastAttackTime = Time.time
                    + weapon.m_shared.m_aiAttackInterval * UnityEngine.Random.Range(-0.2f, 0.2f);
                // tally which attack this was
                string item = weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name;
                if (!Used.TryGetValue(name, out Dictionary<string, int> n))
                {
                    Used[name] = n = new Dictionary<string, int>();
                }
                n.TryGetValue(item, out int c);
                n[item] = c + 1;
            }
        }

        /// <summary>
        /// Subtracted from the attack's own range in the DoAttack reach check, so a swing is let
        /// through only when the target is this much inside that range.
        /// </summary>
        private const float ReachMargin = 0.15f;
    }
}
