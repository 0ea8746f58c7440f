/*
 * Two independent behaviours, each run per frame. GiftGoblinEscape keeps a timer that grows only
 * while the ZDO's "yule_stolen" value is non-empty and no player is near. FrostAura runs on every
 * client, each applying Frost only to its own local player.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // === The goblin gives up after 15s with no-one within 40m (owner only) ===
    internal class GiftGoblinEscape : MonoBehaviour
    {
        private ZNetView _nview;
        private float _alone;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // An empty stolen value resets the timer, so the countdown only runs while something
            // is recorded there.
            if (_nview.GetZDO().GetString("yule_stolen", "").Length == 0)
            {
                _alone = 0f;
                return;
            }

            bool playerNear = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && Vector3.Distance(p.transform.position, transform.position) < 40f)
                {
                    playerNear = true;
                    break;
                }
            }

            // Any player in range restarts the countdown: alone 10s, a player passes, and a
            // further 15s alone is needed.
            _alone = playerNear ? 0f : _alone + Time.deltaTime;

            if (_alone > 15f)
            {
                // Drops nothing: the present doesn't follow the goblin home.
                _nview.GetZDO().Set("yule_stolen", "");
                _nview.Destroy();
            }
        }
    }

    // === Frost aura ===
    //
    // Every 2 seconds the local player within 7m gets the Frost status effect for 3 seconds.
    internal class FrostAura : MonoBehaviour
    {
        private static readonly int FrostHash = "Frost".GetStableHashCode();
        private Character _c;
        private float _next;

        private void Awake() { _c = GetComponent<Character>(); }

        private void Update()
        {
            if (Time.time < _next || _c == null || _c.IsDead()) return;
            // The next tick is scheduled before the player checks, so an out-of-range player is
            // retried only every 2 seconds.
            _next = Time.time + 2.0f;

            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > 7f) return;

            StatusEffect se = p.GetSEMan()?.AddStatusEffect(FrostHash, true);
            // A 3s lifetime outlasts the 2s interval, so Frost stays on without gaps while the
            // player remains within range.
            if (se != null) se.m_ttl = 3f;
        }
    }
}
