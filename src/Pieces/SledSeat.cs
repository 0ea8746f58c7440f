using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Pieces
{
    /// <summary>
    /// Tags a Chair built by Sleds.Zones as a sled seat. Awake reads the seat height again on each
    /// instance, so a changed offset reaches sleds loaded after the change.
    /// </summary>
    internal class SledSeat : MonoBehaviour
    {
        // true = the spot that steers and pulls; false = a passenger's seat
        public bool Driver;

        // the attach point of this seat's Chair; its height comes from the
        // sled's seat offset
        public Transform Attach;

        // which sleigh this seat belongs to (small, medium, large), so that
        // sled's own seat height applies on every sled (see SeatOffset)
        public string SledId;

        private void Awake()
        {
            // put the attach point at the sled's configured seat height
            if (Attach == null) { return; }
            Attach.localPosition = new Vector3(0.0f, Sleds.SeatOffset(SledId), 0.0f);
        }

        // A sled seat's hover text: the sled's name and a ride or sit prompt
        [HarmonyPatch(typeof(Chair), "GetHoverText")]
        private static class HoverPatch
        {
            /// <summary>
            /// Runs after every Chair's hover text. Chairs without a SledSeat keep their own text,
            /// and sled seats get the whole text replaced.
            /// </summary>
            private static void Postfix(Chair __instance, ref string __result)
            {
                SledSeat ss = __instance.GetComponent<SledSeat>();
                if (ss == null) { return; }
                string name = __instance.m_name;
                __result = Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (ss.Driver ? "$piece_yule_sled_ride" : "$piece_yule_sled_sit"));
            }
        }
    }

    internal static class SledUtil
    {
        private static int _solidMask;

        private static int SolidMask
        {
            get
            {
                // 0 stands for "not yet computed", so the mask is built on first use.
                if (_solidMask == 0)
                {
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "terrain", "vehicle");
                }
                return _solidMask;
            }
        }

        // Ground y at point p: the zone-system height and anything solid,
        // ignoring the colliders under ignoreA and ignoreB
        internal static float GroundAt(Vector3 p, Transform ignoreA, Transform ignoreB = null)
        {
            float height = p.y;
            // With no zone system, height keeps p.y, because only the call assigns the out
            // argument.
            bool zoneOk = ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(p, out height);

            // start from the terrain height (or p if there is none):
            // never hunt for the ground from a point that is under the earth
            float start = zoneOk ? height : p.y;
            float best = start;
            // The ray covers 3 m above the start down to 3 m below it. Terrain at 10 gives a ray
            // from 13 down to 7, so a roof at 14 is not seen.
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(p.x, start + 3.0f, p.z), Vector3.down,
                6.0f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                if (ignoreA != null && hit.collider.transform.IsChildOf(ignoreA)) { continue; }
                if (ignoreB != null && hit.collider.transform.IsChildOf(ignoreB)) { continue; }
                // The highest hit wins, so a floor or bridge above the terrain counts as the
                // ground.
                if (hit.point.y > best) { best = hit.point.y; }
            }
            // The result is never below the terrain height. Without a zone system it is never
            // below p.y either, since best starts there.
            return zoneOk ? Mathf.Max(best, height) : best;
        }

        // true when a standing capsule at point p touches nothing solid
        // other than the ignored objects
        internal static bool Free(Vector3 p, Transform ignoreA, Transform ignoreB)
        {
            // the capsule starts 0.5 m above p, which keeps steps from
            // counting as obstacles
            Collider[] hits = Physics.OverlapCapsule(p + Vector3.up * 0.5f,
                p + Vector3.up * 1.5f, 0.35f, SolidMask, QueryTriggerInteraction.Ignore);
            // With the 0.35 m radius, the capsule spans 0.15 m to 1.85 m above p. A single hit
            // outside the ignored objects makes the spot blocked.
            foreach (Collider c in hits)
            {
                if (ignoreA != null && c.transform.IsChildOf(ignoreA)) { continue; }
                if (ignoreB != null && c.transform.IsChildOf(ignoreB)) { continue; }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns collision on or off for every pair of solid, enabled colliders of a and b.
        /// Triggers and disabled colliders are left as they are, and a null side does nothing.
        /// </summary>
        internal static void IgnoreBetween(GameObject a, GameObject b, bool ignore)
        {
            if (a == null || b == null) { return; }
            Collider[] bolliders = b.GetComponentsInChildren<Collider>();
            foreach (Collider ac in a.GetComponentsInChildren<Collider>())
            {
                if (ac == null || ac.isTrigger || !ac.enabled) { continue; }
                foreach (Collider bc in bolliders)
                {
                    if (bc != null && !bc.isTrigger && bc.enabled)
                        Physics.IgnoreCollision(ac, bc, ignore);
                }
            }
        }
    }

    // Sets the sled's drag and the runner material's friction by the ground:
    // slippery on snow (snowy biomes or snowy weather), grippier elsewhere
    internal class SledGlide : MonoBehaviour
    {
        /// <summary>
        /// One material serves every sled, so the friction written in FixedUpdate applies to every
        /// collider that uses it.
        /// </summary>
        private static PhysicsMaterial _slippery;
        private ZNetView _nview;
        private Rigidbody[] _bodies;
        private float _check;
        private bool _snow;

        internal static PhysicsMaterial Slippery
        {
            get
            {
                if (_slippery == null)
                {
                    _slippery = new PhysicsMaterial("YuleSledRunner");
                    _slippery.dynamicFriction = 0.02f;
                    _slippery.staticFriction = 0.04f;
                    _slippery.bounciness = 0.0f;
                    // Minimum combine makes the runner's low friction and zero bounce win against
                    // any ground material.
                    _slippery.frictionCombine = PhysicsMaterialCombine.Minimum;
                    _slippery.bounceCombine = PhysicsMaterialCombine.Minimum;
                }
                return _slippery;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Taken once, inactive children included; bodies added later get no drag.
            _bodies = GetComponentsInChildren<Rigidbody>(true);
        }

        private void FixedUpdate()
        {
            // Only the owning client sets drag; other clients' copies of the body are left alone.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) { return; }
            // every half second: is this snow?
            _check -= Time.fixedDeltaTime;
            if (_check <= 0.0f)
            {
                _check = 0.5f;
                Heightmap.Biome here = Heightmap.FindBiome(transform.position);
                // Any weather whose name contains "Snow", in any case, counts as snow.
                _snow = here == Heightmap.Biome.Mountain || here == Heightmap.Biome.DeepNorth
                    || (EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
                        && EnvMan.instance.GetCurrentEnvironment().m_name.IndexOf("Snow",
                            System.StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // low drag and friction on snow, more elsewhere
            float drag = _snow ? 0.02f : 0.3f;
            float angular = _snow ? 1.0f : 2.0f;
            Slippery.dynamicFriction = _snow ? 0.02f : 0.25f;
            Slippery.staticFriction = _snow ? 0.04f : 0.35f;
            foreach (Rigidbody body in _bodies)
            {
                if (body == null) { continue; }
                body.drag = drag;
                body.angularDrag = angular;
            }
        }
    }
}
