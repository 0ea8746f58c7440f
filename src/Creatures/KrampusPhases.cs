using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // === Boss phases ===
    //
    // 1) Below 25% health he summons a ring of demons. The flag lives in the ZDO so it happens
    //    once per encounter.
    // 2) Also below 25% he goes berserk: permanently faster. Synced the same way, so every client
    //    picks up the phase from the ZDO.
    internal class KrampusPhases : MonoBehaviour
    {
        public EffectList SummonEffects = new EffectList();
        public EffectList BerserkEffects = new EffectList();

        // Prefab name of the summoned demon, looked up in the scene at summon time.
        public string DemonPrefab;

        private Humanoid _h;
        private ZNetView _nview;
        private bool _berserk;

        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_h == null || _nview == null || !_nview.IsValid() || _h.IsDead()) return;
            ZDO zdo = _nview.GetZDO();
            float hp = _h.GetHealthPercentage();

            // Only the owner summons, and hp > 0 keeps a zero reading from firing the phase.
            if (_nview.IsOwner() && hp < 0.25f && hp > 0f && !zdo.GetBool("yule_krampus_summoned"))
            {
                // The flag is written before anything spawns, so later frames find it set and
                // never summon a second ring.
                zdo.Set("yule_krampus_summoned", true);

                GameObject demon = ZNetScene.instance?.GetPrefab(DemonPrefab);
                if (demon != null)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        // Angles 30, 90 … 330 degrees from his facing place six demons 60 degrees
                        // apart on a 6m circle, each facing outward along its own spoke.
                        Vector3 at = transform.position + Quaternion.Euler(0, 30 + 60 * i, 0) * transform.forward * 6f;
                        // Snap to the ground when a height is found, otherwise keep his own
                        // height.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float gh)) at.y = gh;
                        Object.Instantiate(demon, at, Quaternion.LookRotation(Quaternion.Euler(0, 30 + 60 * i, 0) * transform.forward));
                    }
                }

                SummonEffects?.Create(transform.position, Quaternion.identity);
            }

            bool berserkRemote = zdo.GetBool("yule_krampus_berserk");

            // Non-owners enter this phase only through the ZDO flag; _berserk keeps the 1.4x
            // speed-up to once per component, e.g. a run speed of 10 becomes 14 and stays there.
            if (!_berserk && (berserkRemote || (_nview.IsOwner() && hp < 0.25f)))
            {
                _berserk = true;

                if (_nview.IsOwner() && !berserkRemote) zdo.Set("yule_krampus_berserk", true);

                _h.m_speed *= 1.4f;
                _h.m_runSpeed *= 1.4f;
                _h.m_walkSpeed *= 1.4f;

                BerserkEffects?.Create(transform.position, Quaternion.identity);
            }
        }
    }
}
