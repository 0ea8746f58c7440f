// Stand-in for Jotunn's Main: the library's own BepInEx plugin, which hooks the game (Harmony postfixes on the
// game's ObjectDB, ZNetScene, ZoneSystem, SpawnSystem and Localization) so the managers' registrations reach it.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private static bool _vanillaAvailable;

        private void Awake()
        {
            var harmony = new Harmony(ModGuid);
            Hook(harmony, typeof(ObjectDB), "Awake", postfix: nameof(ObjectDBAwake));
            Hook(harmony, typeof(ZNetScene), "Awake", postfix: nameof(ZNetSceneAwake));
            // Before the ZoneSystem indexes its locations, so the custom ones are indexed with the vanilla ones.
            Hook(harmony, typeof(ZoneSystem), "SetupLocations", prefix: nameof(ZoneSystemSetupLocations));
            Hook(harmony, typeof(SpawnSystem), "Awake", postfix: nameof(SpawnSystemAwake));
            Hook(harmony, typeof(Localization), "SetupLanguage", postfix: nameof(LocalizationSetupLanguage));
        }

        private void Hook(Harmony harmony, Type type, string method, string prefix = null, string postfix = null)
        {
            var original = AccessTools.Method(type, method);
            if (original == null)
            {
                Logger.LogError($"Cannot hook {type.Name}.{method}: no such method");
                return;
            }
            harmony.Patch(original,
                prefix: prefix != null ? new HarmonyMethod(typeof(Main), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(Main), postfix) : null);
        }

        // Every handler runs even when an earlier one throws; each exception is logged.
        internal static void SafeInvoke(Action action, string eventName)
        {
            if (action == null)
            {
                return;
            }
            foreach (Action handler in action.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError($"Exception in {eventName} handler {handler.Method.DeclaringType}.{handler.Method.Name}: {e}");
                }
            }
        }

        // The game's prefabs are loaded by the time its ObjectDB or ZNetScene first wakes.
        private static void VanillaAvailable()
        {
            if (_vanillaAvailable)
            {
                return;
            }
            _vanillaAvailable = true;
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            CreatureManager.InvokeOnVanillaCreaturesAvailable();
        }

        private static void ObjectDBAwake(ObjectDB __instance)
        {
            VanillaAvailable();
            ItemManager.Instance.RegisterAll(__instance);
            PieceManager.Instance.RegisterAll(__instance);
        }

        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            VanillaAvailable();
            PrefabManager.Instance.RegisterAll();
            CreatureManager.Instance.RegisterAll();
        }

        private static void ZoneSystemSetupLocations(ZoneSystem __instance)
        {
            ZoneManager.Instance.RegisterAll(__instance);
        }

        private static void SpawnSystemAwake(SpawnSystem __instance)
        {
            CreatureManager.Instance.AddSpawnList(__instance);
        }

        private static void LocalizationSetupLanguage(Localization __instance)
        {
            LocalizationManager.Instance.AddWords(__instance, __instance.GetSelectedLanguage());
        }
    }
}
