using HarmonyLib;
using UnityEngine;

namespace Yuletide.Pieces;

/// <summary>
/// A sled ignores damage that comes without a hit (wear from snow, missing support or weather);
/// what remains able to destroy it is an attack. When one is destroyed the log says what hit it,
/// where, and how far above the terrain it stood.
/// </summary>
internal static class SledSafety
{
    private static float _nextWearLog;

    internal static bool IsSled(Component c) => c != null && c.GetComponentInParent<SledHitch>() != null;

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    private static class NoSelfWear
    {
        private static bool Prefix(WearNTear __instance, float __0, HitData __1, ref bool __result)
        {
            if (__1 != null || !IsSled(__instance)) return true;

            if (Time.time > _nextWearLog)
            {
                _nextWearLog = Time.time + 10f;
                Jotunn.Logger.LogInfo($"Yuletide: {__instance.name}: ignored {__0:0.0} wear damage (snow, support or weather) at {__instance.transform.position}");
            }
            __result = false;                               // no hit: no damage taken
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    private static class LogDestroy
    {
        private static void Prefix(WearNTear __instance, HitData __0)
        {
            if (!IsSled(__instance)) return;

            string what = "no hit (wear)";
            if (__0 != null)
            {
                Character who = __0.GetAttacker();
                what = $"{(who != null ? who.name : "unknown")} ({__0.m_hitType}, {__0.GetTotalDamage():0} damage)";
            }

            Vector3 pos = __instance.transform.position;
            float ground = pos.y;
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(pos, out ground);
            Jotunn.Logger.LogWarning($"Yuletide: {__instance.name} destroyed by {what} at {pos}, {pos.y - ground:0.00} m above the terrain");
        }
    }
}
