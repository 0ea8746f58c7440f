using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Krampus holds his death for roughly 3 seconds before the body is actually
    // destroyed, so the kill has a beat: smoke lingering, a sizzle, then his
    // fires releasing as the body finally drops.
    // The Dying flag travels on the synced ZDO so remote copies see it too.
    internal class KrampusDeath : MonoBehaviour
    {
        public const float Delay = 3f;
        public const string DyingKey = "yule_krampus_dying";

        private ZNetView _nview;
        private Character _c;
        /// <summary>
        /// -1 means the clock has not started, and DyingFor reads 0 until then.
        /// </summary>
        private float _start = -1f;
        private float _nextPuff;
        private bool _done;

        public bool Dying { get; private set; }
        public float DyingFor
        {
            get { return _start < 0f ? 0f : Time.time - _start; }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _c = GetComponent<Character>();
            if (_nview != null && _nview.IsValid())
            {
                // Registered only if the view is already valid in Awake; otherwise no copy can
                // play the death effects.
                _nview.Register<int>("YuleKrampusShow", RPC_Show);
            }
        }

        // owner only — remote copies see the ZDO flag / RPC, never gate
        internal bool Allow()
        {
            // Returning true lets CheckDeath run as normal, so non-owners and a finished gate
            // never delay death.
            if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return true;
            }
            if (_start < 0f)
            {
                // First call: start the clock, mark Dying and block death for now.
                _start = Time.time;
                Dying = true;
                // The flag is written before the RPC, so copies that miss the RPC still pick up
                // Dying in Update.
                _nview.GetZDO().Set(DyingKey, true);
                _nview.InvokeRPC(ZNetView.Everybody, "YuleKrampusShow", 0); // smoke+sizzle
                return false;
            }
            if (Time.time - _start < Delay)
            {
                return false;
            }
            // Set before the fire spawns, so the fire and stage 1 run at most once even if
            // CheckDeath keeps being called.
            _done = true;
            try // his fires release as he finally drops
            {
                var fire = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("YuleKrampusDeathFire_aoe") : null;
                if (fire != null)
                {
                    // He is passed to Setup as the owner; the ?. skips Setup when the prefab has
                    // no IProjectile.
                    Object.Instantiate(fire, transform.position, Quaternion.identity)
                          .GetComponent<IProjectile>()?
                          .Setup(_c, Vector3.forward, -1f, null, null, null);
                }
                _nview.InvokeRPC(ZNetView.Everybody, "YuleKrampusShow", 1); // boom + burst
            }
            catch (System.Exception ex)
            {
                // A failure is only logged; the method still returns true and the death goes
                // ahead.
                Jotunn.Logger.LogWarning("Yuletide: Krampus death fire failed: " + ex.Message);
            }
            return true;
        }

        private void RPC_Show(long sender, int stage)
        {
            if (stage == 0)
            {
                // The owner gets this RPC too, so an already running clock is left alone.
                Dying = true; // remote copies start their own clock here
                if (_start < 0f)
                {
                    _start = Time.time;
                }
                MobFx.List(new GameObject[]
                    {
                        MobFx.Sound("yule_vo_krampus_death", "sfx_greydwarf_alerted", 0.75f, 0.8f, 1f),
                        MobFx.Sound("yule_sfx_stomp_charge", "sfx_arrow_hit", 0.7f, 0.75f, 1f)
                    })
                    .Create(transform.position + Vector3.up * 2f, Quaternion.identity);
            }
            else
            {
                var boom = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_fireskeleton_nova") : null;
                var boomSilent = boom != null ? MobFx.Silent(boom) : null;
                MobFx.List(new GameObject[]
                    {
                        boomSilent,
                        MobFx.Sound("yule_sfx_explosion", "sfx_rock_hit", 0.9f, 1.0f, 1f),
                        MobFx.Burst("krampus_burst", new Color(1f, 0.45f, 0.12f), 90, 0.16f, 9f, 1f, -0.05f, 1.2f, true)
                    })
                    .Create(transform.position + Vector3.up, Quaternion.identity);
            }
        }

        private void Update()
        {
            if (!Dying && _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(DyingKey, false))
            {
                Dying = true; // remote copy: the synced ZDO outlives the one-off RPC
                // A remote clock starts when the flag is first seen, so its DyingFor may trail the
                // owner's.
                _start = Time.time;
            }
            if (!Dying || Time.time < _nextPuff)
            {
                return;
            }
            // One ember puff every 0.25 s, four a second, for as long as Dying holds.
            _nextPuff = Time.time + 0.25f;
            MobFx.List(new GameObject[]
                {
                    MobFx.Burst("krampus_dying", new Color(1f, 0.5f, 0.12f), 16, 0.12f, 3.5f, 1.2f, -0.6f, 0.9f, true)
                })
                .Create(transform.position + Vector3.up * 1.6f, Quaternion.identity);
        }

        // the death check is held back while the gate runs, and his AI
        // stands still while Dying
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class Patch_CheckDeath
        {
            private static bool Prefix(Character __instance)
            {
                // Only a living character at zero or less health is gated; everything else runs
                // the original check.
                if (__instance.IsDead() || __instance.GetHealth() > 0f)
                {
                    return true; // nothing to finish
                }
                // Characters without this component are never held back.
                var kd = __instance.GetComponent<KrampusDeath>();
                if (kd == null)
                {
                    return true;
                }
                // hold the body for the full delay
                return kd.Allow();
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class Patch_UpdateAI
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (!__instance.TryGetComponent<KrampusDeath>(out var kd) || !kd.Dying)
                {
                    return true;
                }
                // While Dying, the original UpdateAI is skipped every frame and he just stops
                // moving.
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }
    }
}
