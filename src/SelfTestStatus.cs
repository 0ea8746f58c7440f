/*
 * Checks that every Yuletide status effect can be applied to the player and then goes away, and
 * writes a PASS or FAIL line for each check. Each effect's start effects are checked first. Timed
 * effects with a ttl above 0 and up to ShortTtl are then applied together and waited out. All
 * other effects are applied and removed one at a time. A Unity log listener feeds the shared error
 * counter while the checks run, and the player's effects are cleared before and after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Yuletide.Creatures;

namespace Yuletide
{
    // Applies every Yuletide status effect to the player and removes it again. Meanwhile it counts
    // the errors and exceptions logged from StatusEffect or SEMan.
    internal static class SelfTestStatus
    {
        /// <summary>
        /// Upper bound in seconds for an effect to count as short; a ttl of 0 or less, or above 20,
        /// sends the effect to the apply-and-remove loop instead.
        /// </summary>
        private const float ShortTtl = 20f;
        /// <summary>
        /// Shared between OnLog and Run; it is static, so Run resets it before each pass.
        /// </summary>
        private static int _errors;
        private static string _firstError = "";

        private static void Log(bool ok, string what, string detail) => Jotunn.Logger.LogInfo($"YULE TEST {(ok ? "PASS" : "FAIL")} {what}: {detail}");

        private static void OnLog(string message, string stack, UnityEngine.LogType type)
        {
            if (type != UnityEngine.LogType.Exception && type != UnityEngine.LogType.Error)
            {
                return;
            }

            string text = message + "\n" + stack;
            // Message and stack are joined, so an error whose trace passes through these classes
            // counts even if its message does not name them.
            if (!text.Contains("StatusEffect") && !text.Contains("SEMan"))
            {
                return;
            }

            // The post-increment is 0 only on the first match, so _firstError keeps the earliest
            // message.
            if (_errors++ == 0)
            {
                _firstError = message;
            }
        }

        /// <summary>
        /// Selects effects whose name contains "Yule" in any case, plus the two hook and rage types
        /// whatever their names, skipping null entries.
        /// </summary>
        private static List<StatusEffect> Ours() => ObjectDB.instance.m_StatusEffects
            .Where(s => s != null && (s.name.IndexOf("Yule", StringComparison.OrdinalIgnoreCase) >= 0 || s is SE_KrampusHooked || s is SE_GingerRage)).ToList();

        public static IEnumerator Run(Player p)
        {
            var all = Ours();
            Log(all.Count > 0, "status count", all.Count + " Yuletide status effects found");

            foreach (var s in all)
            {
                string name;
                bool sync = MobFx.StartEffectsSafe(s, out name);
                Log(sync, "status " + s.name + " start effects", sync ? "removable" : "no ZNetView on " + name);
            }

            var seman = p.GetSEMan();
            // Clears leftovers so that later HaveStatusEffect checks only see what this run added.
            seman.RemoveAllStatusEffects(false);
            yield return new UnityEngine.WaitForSeconds(0.5f);

            // Reset here so that the count covers only the checks below and nothing from a
            // previous run.
            _errors = 0;
            _firstError = "";
            UnityEngine.Application.logMessageReceived += OnLog;

            // The finally block detaches the listener when the iterator finishes or is disposed.
            try
            {
                // Timed ones are applied together and left to run out on their own, waiting for
                // the longest of them.
                var shortOnes = all.Where(s => s.m_ttl > 0f && s.m_ttl <= ShortTtl).ToList();
                foreach (var s in shortOnes)
                {
                    seman.AddStatusEffect(s, true, 0, 0f, -1);
                }

                // Example: ttls 5 and 12 give a wait of 14 s; with no short effects the wait is
                // 0.5 s.
                float wait = shortOnes.Count > 0 ? shortOnes.Max(s => s.m_ttl) + 2f : 0.5f;
                yield return new UnityEngine.WaitForSeconds(wait);
                foreach (var s in shortOnes)
                {
                    bool gone = !seman.HaveStatusEffect(s.NameHash());
                    // Errors are cumulative, so one logged error fails this check and every check
                    // after it.
                    Log(gone && _errors == 0, "status " + s.name + " ends", $"ttl {s.m_ttl:0.0} s, {(gone ? "gone" : "STILL ON")} after {wait:0.0} s, errors so far {_errors}");
                }

                // The hook applied twice in a row must still release on its own.
                if (SE_KrampusHooked.Instance != null)
                {
                    seman.AddStatusEffect(SE_KrampusHooked.Instance, true, 0, 0f, -1);
                    seman.AddStatusEffect(SE_KrampusHooked.Instance, true, 0, 0f, -1);
                    yield return new UnityEngine.WaitForSeconds(1f);
                    Log(!seman.HaveStatusEffect(SE_KrampusHooked.Hash) && _errors == 0, "status krampus hook rehook", $"{(seman.HaveStatusEffect(SE_KrampusHooked.Hash) ? "STILL ON" : "released")}, errors so far {_errors}");
                }

                // The complement of the short set, so each effect is tested exactly once.
                foreach (var s in all.Where(s => s.m_ttl <= 0f || s.m_ttl > ShortTtl))
                {
                    seman.AddStatusEffect(s, true, 0, 0f, -1);
                    yield return new UnityEngine.WaitForSeconds(0.3f);
                    bool on = seman.HaveStatusEffect(s.NameHash());
                    seman.RemoveStatusEffect(s.NameHash(), true);
                    yield return new UnityEngine.WaitForSeconds(0.2f);
                    bool gone = !seman.HaveStatusEffect(s.NameHash());
                    Log(gone && _errors == 0, "status " + s.name + " removed", $"ttl {s.m_ttl:0.0} s, applied {on}, {(gone ? "gone" : "STILL ON")}, errors so far {_errors}");
                }
            }
            finally
            {
                UnityEngine.Application.logMessageReceived -= OnLog;
            }

            // Summary line; it fails if any matching error was logged at any point while the
            // listener was attached.
            Log(_errors == 0, "status errors", _errors == 0 ? "no exceptions in StatusEffect or SEMan" : $"{_errors} logged, first: {_firstError}");
            // Leaves the player with no status effects once the test ends.
            seman.RemoveAllStatusEffects(false);
            yield return new UnityEngine.WaitForSeconds(0.5f);
        }
    }
}
