/*
 * Turns wrapped presents and golden tickets into usable items by adding two prefixes to
 * Humanoid.UseItem, one per item kind; each lets every other item fall through to the rest of the
 * call. Both paths build the same candidate pool from the local player's known-material set and
 * the ObjectDB. When FavourNewest is on, later-ranked names weigh up to four times more. Opening
 * removes one present, then hands out either a ticket on a percent roll or a weighted random pick.
 * Redeeming a ticket draws three doubled stacks from the heaviest third of the pool, plus 100
 * coins. BindConfig must run first, because the patches treat null config entries as off or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Items
{
    /// <summary>
    /// Wrapped presents. Using one opens it and gives back a random item the
    /// player has already discovered, optionally weighted towards recent finds.
    /// Small chance to hold a golden ticket instead.
    /// </summary>
    internal static class Presents
    {
        /// <summary>
        /// Read only by the opening patch; ticket redemption does not check it.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Checked in BuildPool. When it is off, or when fewer than two names are known, every pool
        /// entry weighs 1.
        /// </summary>
        internal static ConfigEntry<bool> FavourNewest;
        /// <summary>
        /// Parsed again on every pool build as comma-separated names. Each part is trimmed, blank
        /// parts are dropped, and names are compared against prefab names ignoring case.
        /// </summary>
        internal static ConfigEntry<string> Excluded;

        // The ticket is a real item (not a different kind of present): it
        // stores and moves like one, and is redeemed by using it.
        public const string GoldenTicket = "YuleGoldenTicket";

        /// <summary>
        /// A percent, not a fraction: 1.5 means a Random.value * 100 roll below 1.5, about one
        /// present in 67.
        /// </summary>
        internal static ConfigEntry<float> GoldenTicketChance;

        /// <summary>
        /// Binds all four entries under the Presents section; until this runs the patches see null
        /// entries and act as if presents were disabled.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            Enabled      = config.Bind("Presents", "Openable", true,
                "Using a Wrapped present opens it and gives a random item you have already discovered.");
            FavourNewest = config.Bind("Presents", "FavourNewestItems", true,
                "Make recently discovered items (your newest progression) more likely than early ones.");
            GoldenTicketChance = config.Bind("Presents", "GoldenTicketChancePercent", 1.5f,
                "Chance (percent) that a present holds a golden ticket instead. Use the ticket for three presents' worth of your best finds and 100 coins, or sell it to Santa.");
            // The default list also names the mod's own present and ticket, though BuildPool skips
            // those by name anyway.
            Excluded     = config.Bind("Presents", "ExcludedItems",
                string.Join(",", new[]
                {
                    "YulePresent", "YuleGoldenTicket", "Coins", "Wishbone", "Demister", "BeltStrength",
                    "CryptKey", "DvergrKeyFragment", "BellFragment", "TrophyDeer",
                    "AncientSeed", "WitheredBone", "DragonEgg", "GoblinTotem",
                    "YagluthDrop", "QueenDrop", "FaderDrop", "DragonTear",
                    "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress",
                    "chest_hildir1", "chest_hildir2", "chest_hildir3", "MechanicalSpring",
                }),
                "Comma-separated prefab names that presents never give (boss summons, keys, quest items...). Trophies, coins and quest items are always excluded.");
        }

        // ------------------------------------------------------------------
        // Opening
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class OpenPatch
        {
            /// <summary>
            /// Returning false skips the game's UseItem for this present. Returning true leaves
            /// every other item, and any non-local humanoid, to other prefixes and the game.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (Enabled == null || !Enabled.Value || !IsPresent(item))
                {
                    return true;
                }
                // Only the local player opens presents, so the roll happens once, on the client
                // using the item.
                if (!(__instance is Player player) || player != Player.m_localPlayer)
                {
                    return true;
                }

                // A failure is only logged and the prefix still returns false, so the game's
                // UseItem does not run for the present even when opening threw.
                try
                {
                    // Falls back to the player's own inventory when the caller passed none.
                    Open(player, inventory ?? player.GetInventory(), item);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError("Yuletide: could not open the present. " + e);
                }
                return false;
            }
        }

        /// <summary>
        /// Matches either the drop prefab's name or the shared name token, so an item whose
        /// m_dropPrefab is unset is still recognised.
        /// </summary>
        private static bool IsPresent(ItemDrop.ItemData item)
        {
            return item != null &&
                   ((item.m_dropPrefab != null && item.m_dropPrefab.name == "YulePresent") ||
                    item.m_shared?.m_name == "$item_yule_present");
        }

        private static void Open(Player player, Inventory inventory, ItemDrop.ItemData present)
        {
            // The pool is built fresh on each open, so config changes and new discoveries apply at
            // once.
            var pool = BuildPool(player);
            // With nothing in the pool the present is kept, because this return comes before
            // RemoveItem.
            if (pool.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_yule_present_empty");
                return;
            }

            // The present is consumed before the roll, so the ticket path and the item path each
            // cost one present.
            inventory.RemoveItem(present, 1);
            Creatures.MobParts.FirstOf("sfx_gui_craftitem", "sfx_coins_placed", "sfx_pickable_pick")
                .Create(player.transform.position, Quaternion.identity);

            // Example with the default 1.5: Random.value 0.012 gives 1.2, which is below 1.5, so a
            // ticket is rolled.
            bool ticket = GoldenTicketChance != null && UnityEngine.Random.value * 100f < GoldenTicketChance.Value;
            // If the ticket prefab cannot be found, Give returns false and the present falls
            // through to a normal item instead of giving nothing.
            if (ticket && Give(player, inventory, GoldenTicket, 1))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_yule_goldenticket_found");
                Jotunn.Logger.LogInfo("Yuletide: present opened -> golden ticket");
                return;
            }

            var chosen = Pick(pool);
            // The stack size is rolled from the item's type and max stack; see StackFor.
            int amount = StackFor(chosen.shared);
            Give(player, inventory, chosen.prefab, amount);

            player.Message(MessageHud.MessageType.Center,
                string.Format("$msg_yule_present_open {0} x{1}", chosen.shared.m_name, amount));
            Jotunn.Logger.LogInfo(string.Format("Yuletide: present opened -> {0} x{1} (pool {2})",
                chosen.prefab.name, amount, pool.Count));
        }

        /// <summary>
        /// Immutable pairing of a spawnable prefab, its shared data (used for name, type and stack
        /// size) and the draw weight set in BuildPool.
        /// </summary>
        private sealed class PoolEntry
        {
            public readonly GameObject prefab;
            public readonly ItemDrop.ItemData.SharedData shared;
            public readonly float weight;
            public PoolEntry(GameObject prefab, ItemDrop.ItemData.SharedData shared, float weight)
            {
                this.prefab = prefab;
                this.shared = shared;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Weighted draw: rolls a point in [0, total] and walks the list subtracting weights until
        /// the roll reaches zero or below. Example: weights 1, 2.5 and 4 give a total of 7.5;
        /// Random.value 0.5 gives 3.75, then 2.75, 0.25 and -3.75, so the third entry wins. Callers
        /// pass a non-empty list.
        /// </summary>
        private static PoolEntry Pick(List<PoolEntry> pool)
        {
            float total = pool.Sum(p => p.weight);
            float roll = UnityEngine.Random.value * total;
            foreach (var entry in pool)
            {
                roll -= entry.weight;
                if (roll <= 0f)
                {
                    return entry;
                }
            }
            // Reached only when float rounding leaves the roll just above zero after the last
            // subtraction.
            return pool[pool.Count - 1];
        }

        /// <summary>Spawn items by prefab name; false when the prefab doesn't exist (missing mod dependency).</summary>
        private static bool Give(Player player, Inventory inventory, string prefabName, int amount)
        {
            // A missing ObjectDB instance counts as a missing prefab through the null-conditional.
            var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                return false;
            }
            Give(player, inventory, prefab, amount);
            return true;
        }

        /// <summary>
        /// When AddItem does not accept the stack, the items are spawned one unit ahead of and one
        /// unit above the player rather than lost.
        /// </summary>
        private static void Give(Player player, Inventory inventory, GameObject prefab, int amount)
        {
            if (!inventory.AddItem(prefab, amount))
            {
                var drop = UnityEngine.Object.Instantiate(prefab,
                    player.transform.position + player.transform.forward + Vector3.up,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Overwrites the spawned drop's stack with the amount given; a prefab without
                    // an ItemDrop spawns as it is.
                    drop.m_itemData.m_stack = amount;
                }
            }
        }

        // ------------------------------------------------------------------
        // Golden tickets
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class RedeemPatch
        {
            /// <summary>
            /// Checks IsTicket first and is not gated by the Openable setting. Otherwise it uses
            /// the same local-player check and the same skip-on-failure return as the opening
            /// patch.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                if (!IsTicket(item) || !(__instance is Player player) || player != Player.m_localPlayer)
                {
                    return true;
                }

                try
                {
                    Redeem(player, inventory ?? player.GetInventory(), item);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError("Yuletide: could not redeem the golden ticket. " + e);
                }
                return false;
            }
        }

        /// <summary>
        /// Same dual match as IsPresent, against the ticket prefab name and the ticket's own name
        /// token.
        /// </summary>
        private static bool IsTicket(ItemDrop.ItemData item)
        {
            return item != null &&
                   ((item.m_dropPrefab != null && item.m_dropPrefab.name == GoldenTicket) ||
                    item.m_shared?.m_name == "$item_yule_goldenticket");
        }

        /// <summary>
        /// Three presents' worth of the player's best finds (the heaviest third
        /// of their discovered pool, twice the stack) plus 100 coins.
        /// </summary>
        private static void Redeem(Player player, Inventory inventory, ItemDrop.ItemData ticket)
        {
            // An empty pool keeps the ticket, as with presents.
            var pool = BuildPool(player);
            if (pool.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_yule_present_empty");
                return;
            }

            // Keeps the top entries by weight, at least three. A 30-entry pool keeps 10; a 5-entry
            // pool keeps all 5, since Take stops at the count. With equal weights the ordering is
            // stable, so the first entries in pool order are kept.
            var best = pool.OrderByDescending(p => p.weight)
                           .Take(Math.Max(3, pool.Count / 3))
                           .ToList();

            inventory.RemoveItem(ticket, 1);
            var lines = new List<string>();
            // Three weighted draws with replacement, so the same item can come up more than once.
            for (int i = 0; i < 3; i++)
            {
                var chosen = Pick(best);
                // StackFor gives 1 to a stackable type whose max stack is 1, which would double to
                // 2. The check below forces a single copy for those items.
                int amount = StackFor(chosen.shared) * 2;
                if (chosen.shared.m_maxStackSize <= 1)
                {
                    amount = 1;
                }
                Give(player, inventory, chosen.prefab, amount);
                lines.Add($"{chosen.shared.m_name} x{amount}");
            }
            // Uses the name-based overload; if no Coins prefab exists, nothing is given and no
            // error is raised.
            Give(player, inventory, "Coins", 100);

            Creatures.MobParts.FirstOf("sfx_coins_placed", "sfx_gui_craftitem")
                .Create(player.transform.position, Quaternion.identity);
            player.Message(MessageHud.MessageType.Center,
                "$msg_yule_goldenticket_redeemed " + string.Join(", ", lines));
            Jotunn.Logger.LogInfo("Yuletide: golden ticket redeemed -> " + string.Join(", ", lines));
        }

        /// <summary>How many copies to give: a random part of a stack for stackable kinds, otherwise one.</summary>
        private static int StackFor(ItemDrop.ItemData.SharedData s)
        {
            // Only these six item types roll a count; every other type gets one copy.
            if (s.m_itemType != ItemDrop.ItemData.ItemType.Material &&
                s.m_itemType != ItemDrop.ItemData.ItemType.Consumable &&
                s.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
                s.m_itemType != ItemDrop.ItemData.ItemType.Misc &&
                s.m_itemType != ItemDrop.ItemData.ItemType.Fish &&
                s.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            {
                return 1;
            }
            // Up to a third of a full stack, capped at 10 and never below 1. The int Random.Range
            // excludes its upper bound, hence cap + 1. Example: max stack 50 gives 16, clamped to
            // 10, so 1 to 10; max stack 20 gives 6, so 1 to 6; max stack 1 gives 0, raised to 1,
            // so exactly 1.
            int cap = Mathf.Clamp(s.m_maxStackSize / 3, 1, 10);
            return UnityEngine.Random.Range(1, cap + 1);
        }

        /// <summary>Every discoverable item the player has actually seen, with weights.</summary>
        private static List<PoolEntry> BuildPool(Player player)
        {
            // A case-insensitive set, so a lowercase name in the config still excludes the
            // matching prefab.
            var excluded = new HashSet<string>((Excluded?.Value ?? "")
                .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);

            // Known materials; later entries rank higher.
            var knownNames = KnownMaterial(player);
            // A null known-material set yields an empty rank table, so every item fails the rank
            // lookup and the pool comes back empty.
            var known = knownNames != null ? knownNames.ToList() : new List<string>();
            var rank = new Dictionary<string, int>();
            // Rank is the position in the set's enumeration. A HashSet holds no duplicates, so
            // each name gets exactly one rank.
            for (int i = 0; i < known.Count; i++)
            {
                rank[known[i]] = i;
            }

            var pool = new List<PoolEntry>();
            var added = new HashSet<string>();
            var items = ObjectDB.instance.m_items;
            for (int i = 0; i < items.Count; i++)
            {
                var prefab = items[i];
                // The mod's own present, ticket and naughty-list items are skipped by name
                // whatever the config says, so the pool never holds them.
                if (prefab == null || excluded.Contains(prefab.name) ||
                    prefab.name == GoldenTicket || prefab.name == "YulePresent" || prefab.name == "YuleNaughtyList")
                {
                    continue;
                }
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    continue;
                }
                var shared = drop.m_itemData.m_shared;
                // Known names are matched against the shared name token, not the prefab name.
                // Items with no first icon are skipped.
                if (shared == null || string.IsNullOrEmpty(shared.m_name) ||
                    !rank.TryGetValue(shared.m_name, out int r) ||
                    shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null)
                {
                    continue; // never discovered, or not a proper item
                }
                // Drops quest items, trophies, untyped and customization items, prefabs without a
                // ZNetView, and any later prefab sharing an added name token. added.Add runs last
                // in the chain, so a prefab rejected earlier does not claim the name.
                if (shared.m_questItem ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.None ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Customization ||
                    prefab.GetComponent<ZNetView>() == null ||
                    !added.Add(shared.m_name))  // one prefab per item name
                {
                    continue;
                }
                float weight = 1f;
                if (FavourNewest != null && FavourNewest.Value && known.Count > 1)
                {
                    // Linear from 1 at rank 0 to 4 at the last rank. Example: with 5 known names,
                    // rank 2 gives 1 + 3 * 2 / 4 = 2.5. The known.Count > 1 guard keeps the
                    // divisor from being zero.
                    weight = 1f + 3f * r / (known.Count - 1);
                }
                pool.Add(new PoolEntry(prefab, shared, weight));
            }
            return pool;
        }

        /// <summary>
        /// Harmony field reference to Player's m_knownMaterial set, created once and reused on
        /// every pool build.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
    }
}
