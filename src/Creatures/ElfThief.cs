using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // The sticky-fingered street elf thieves by TOUCH: when it hits a player it may palm one
    // edible the player is carrying (or a festive item, presents first), stores the prefab name
    // on its own ZDO, runs off for a while, and drops the real items when killed. Only this
    // client's own player is stolen from, so several clients never roll several steals for one hit.
    internal class ElfThief : MonoBehaviour
    {
        public float StealChance = 0.1f;

        public bool StealFestive;
        public string StoleMessage = "$msg_yule_elf_stole";
        public float FleeSeconds = 6f;
        /// <summary>
        /// Stolen prefab names are stored as one comma-separated string, which is why names
        /// containing a comma are refused.
        /// </summary>
        private const string StolenKey = "yule_stolen";
        private const string StoreRpc = "Yule_StoreLoot";

        private Character _character;
        private ZNetView _nview;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid())
            {
                // The RPC is registered only if the view is valid at Awake.
                _nview.Register<string>(StoreRpc, RPC_StoreLoot);
            }
            if (_character != null)
            {
                // Unsubscribed in OnDestroy so the character does not keep calling back into a
                // destroyed component.
                _character.m_onDeath += DropLoot;
            }
        }

        private void OnDestroy()
        {
            if (_character != null)
            {
                _character.m_onDeath -= DropLoot;
            }
        }

        // Called on the victim's own client from the damage prefix.
        internal void TrySteal(Player victim)
        {
            // Rolls once per hit: with StealChance 0.1, about one hit in ten tries to steal.
            if (_nview == null || !_nview.IsValid() || Random.value > StealChance)
            {
                return;
            }
            var inventory = victim.GetInventory();
            // Equipped items and items without a drop prefab are never taken, since the drop
            // prefab's name is what gets stored and dropped later.
            var candidates = inventory.GetAllItems().Where(i => i.m_dropPrefab != null
                && !i.m_equipped && (i.m_shared.m_food > 0f || i.m_shared.m_foodStamina > 0f
                || (StealFestive && i.m_dropPrefab.name.StartsWith("Yule")))).ToList();
            // If the player carries a present, only presents can be taken.
            if (StealFestive && candidates.Any(i => i.m_dropPrefab.name == "YulePresent"))
            {
                candidates = candidates.Where(i => i.m_dropPrefab.name == "YulePresent").ToList();
            }
            if (candidates.Count == 0)
            {
                return;
            }
            var item = candidates[Random.Range(0, candidates.Count)];
            var name = item.m_dropPrefab.name;
            var display = item.m_shared.m_name;
            // Takes one from the stack, not the whole stack.
            inventory.RemoveItem(item, 1);
            _nview.InvokeRPC(StoreRpc, name);
            victim.Message(MessageHud.MessageType.Center,
                LocalizationManager.Instance.TryTranslate(StoleMessage) + " " + LocalizationManager.Instance.TryTranslate(display));
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_RPC_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only the local player's client acts, so one hit gives one roll.
                if (hit == null || !(__instance is Player victim) || victim != Player.m_localPlayer)
                {
                    return;
                }

                var attacker = hit.GetAttacker();
                if (attacker != null && attacker.TryGetComponent(out ElfThief thief))
                {
                    thief.TrySteal(victim);
                }
            }
        }

        private void RPC_StoreLoot(long sender, string prefabName)
        {
            if (!_nview.IsOwner())
            {
                return; // the list persists on the thief's own ZDO
            }
            // Any client can send this RPC, so the name is checked again before it is stored.
            if (!CanStealPrefab(prefabName))
            {
                return;
            }
            var zdo = _nview.GetZDO();
            var current = zdo.GetString(StolenKey, "");
            // Appends: "A" then "A,B".
            zdo.Set(StolenKey, current.Length == 0 ? prefabName : current + "," + prefabName);
            if (FleeSeconds > 0f && TryGetComponent(out MobTactics tactics))
            {
                // FleeFor(FleeSeconds) makes the thief run off after each stored steal.
                tactics.FleeFor(FleeSeconds);
            }
        }

        // Only what TrySteal could have palmed is kept: a known edible (or festive) item prefab.
        private bool CanStealPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || prefabName.IndexOf(',') >= 0 || ObjectDB.instance == null)
            {
                return false;
            }
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return false;
            }
            var shared = drop.m_itemData.m_shared;
            return shared.m_food > 0f || shared.m_foodStamina > 0f
                || (StealFestive && prefabName.StartsWith("Yule"));
        }

        private void DropLoot()
        {
            if (_nview == null || !_nview.IsValid() || ObjectDB.instance == null)
            {
                return;
            }
            var zdo = _nview.GetZDO();
            var saved = zdo.GetString(StolenKey, "");
            if (saved.Length == 0)
            {
                return;
            }
            // Cleared before spawning, so a repeated death callback drops nothing twice.
            zdo.Set(StolenKey, "");
            foreach (var prefabName in saved.Split(','))
            {
                // Names no longer in ObjectDB are skipped.
                var item = ObjectDB.instance.GetItemPrefab(prefabName);
                if (item == null)
                {
                    continue;
                }
                // knee height, not thorax: the drop is meant to be found on the ground
                var spot = transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.4f;
                Object.Instantiate(item, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            }
        }
    }
}
