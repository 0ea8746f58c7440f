using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Creatures;
using Yuletide.Items.Weapons;
using Yuletide.Util;

namespace Yuletide.Items
{
    /// <summary>
    /// A Turkey Leg Club cloned from the vanilla Club, crafted at the workbench from RawMeat, Wood
    /// and LeatherScraps. Eating it (Y, or using it again from the hotbar) heals and yields a
    /// Turkey Bone, itself a club.
    /// </summary>
    internal static class TurkeyLegClub
    {
        public const string Club = "YuleTurkeyLegClub";
        public const string Bone = "YuleTurkeyBone";

        private const float BluntDamage = 14f;
        private const float BoneDamage = 8f;
        private const float EatHeal = 10f;

        private static readonly WeaponModel.Options ClubModel = new WeaponModel.Options
        {
            TrailBase = new Vector3(0f, 0f, 0.30f),
            TrailTip = new Vector3(0f, 0f, 0.95f),
        };

        private static readonly WeaponModel.Options BoneModel = new WeaponModel.Options
        {
            TrailBase = new Vector3(0f, 0f, 0.45f),
            TrailTip = new Vector3(0f, 0f, 0.84f),
        };

        public static void Register()
        {
            // One try covers both items, so a failure while building the club also skips
            // registering the bone.
            try
            {
                var club = new CustomItem(Club, "Club", new ItemConfig
                {
                    Name = "$item_yule_turkeyleg",
                    Description = "$item_yule_turkeyleg_desc",
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "RawMeat", Amount = 4, AmountPerLevel = 2 },
                        new RequirementConfig { Item = "Wood", Amount = 6, AmountPerLevel = 3 },
                        new RequirementConfig { Item = "LeatherScraps", Amount = 2, AmountPerLevel = 1 },
                    },
                });
                // Replaces every inherited damage type with blunt only.
                club.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = BluntDamage };
                // Fallbacks in order: the weapon model, then the embedded mesh and albedo, then a
                // plain tint. The icon is rendered here only when the first step did not succeed.
                if (!EmbeddedAssets.Exists("wpn_turkeyleg.ymsh.gz") ||
                    !WeaponModel.Apply(club, "turkeyleg", ClubModel))
                {
                    if (!WeaponBody.Apply(club.ItemPrefab, "turkey_leg_club.ymsh.gz",
                        "turkey_leg_club_albedo.jpg"))
                    {
                        Tint.Apply(club.ItemPrefab, new Color(0.75f, 0.42f, 0.18f));
                    }
                    RenderIcon(club);
                }
                ItemManager.Instance.AddItem(club);

                // It has no station or requirements set; TryEat is what hands it out.
                var bone = new CustomItem(Bone, "Club", new ItemConfig
                {
                    Name = "$item_yule_turkeybone",
                    Description = "$item_yule_turkeybone_desc",
                });
                bone.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = BoneDamage };
                if (!EmbeddedAssets.Exists("wpn_turkeybone.ymsh.gz") ||
                    !WeaponModel.Apply(bone, "turkeybone", BoneModel))
                {
                    if (!WeaponBody.Apply(bone.ItemPrefab, "res_turkeybone.ymsh.gz",
                        "res_turkeybone_albedo.jpg"))
                    {
                        Tint.Apply(bone.ItemPrefab, new Color(0.93f, 0.9f, 0.82f));
                    }
                    RenderIcon(bone);
                }
                ItemManager.Instance.AddItem(bone);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError($"Yuletide: {Club} registration failed: {e}");
            }
        }

        private static void RenderIcon(CustomItem item)
        {
            try
            {
                var icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (icon != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning($"Could not render icon for {item.ItemPrefab.name}: {e.Message}");
            }
        }

        /// <summary>
        /// The key for eating the held turkey leg club (Y by default).
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> EatKey;

        public static void BindConfig(ConfigFile config)
        {
            EatKey = config.Bind("Turkey leg club", "EatKey", new KeyboardShortcut(KeyCode.Y),
                "Key that eats the turkey leg club while you are holding it (pressing its hotbar key " +
                "again also works).");
        }

        /// <summary>
        /// True for a turkey leg club, matched by its drop prefab's name or by its item name.
        /// </summary>
        private static bool IsClub(ItemDrop.ItemData item) =>
            item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == Club)
                || item.m_shared?.m_name == "$item_yule_turkeyleg");

        /// <summary>
        /// Eats one turkey leg club: heals, consumes it and gives the Bone (drops it if the
        /// inventory is full). If <paramref name="item"/> is null the equipped club is used.
        /// </summary>
        internal static bool TryEat(Player player, ItemDrop.ItemData item)
        {
            var inventory = player.GetInventory();
            if (item == null)
            {
                // The eat key passes no item, so find the equipped club here.
                item = inventory.GetAllItems().Find(i => IsClub(i) && player.IsItemEquiped(i));
            }
            // Only an equipped club can be eaten, so a club used from the hotbar is equipped on
            // the first press and eaten on the next.
            if (item == null || !IsClub(item) || !player.IsItemEquiped(item))
            {
                return false;
            }

            // Unequipped before removal, so no item stays equipped after it has left the
            // inventory.
            player.UnequipItem(item, false);
            // If removing one from the stack fails, the whole item is removed.
            if (!inventory.RemoveItem(item, 1))
            {
                inventory.RemoveItem(item);
            }
            // Heal, play the eat sound, then say so.
            player.Heal(EatHeal, true);
            MobParts.FirstOf("sfx_eat", "sfx_consume")
                .Create(player.transform.position, Quaternion.identity, null, 1, -1, default);
            player.Message(MessageHud.MessageType.Center, "$msg_yule_ate_turkey");
            var bonePrefab = ObjectDB.instance.GetItemPrefab(Bone);
            // With no Bone prefab the club is still eaten and nothing is given. If the inventory
            // is full, the bone is spawned one metre ahead of and above the player.
            if (bonePrefab != null && !inventory.AddItem(bonePrefab, 1))
            {
                Object.Instantiate(bonePrefab,
                    player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            }
            Jotunn.Logger.LogInfo("Yuletide: turkey leg club eaten");
            return true;
        }

        /// <summary>
        /// Using the turkey leg club from the hotbar eats it, when it is the local player's
        /// equipped club; use from the inventory screen is left alone.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class EatPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                // Returning true lets vanilla UseItem run: for inventory-screen use, other items
                // and other characters.
                if (fromInventoryGui || !IsClub(item) || !(__instance is Player player) ||
                    player != Player.m_localPlayer)
                {
                    return true;
                }
                // Vanilla UseItem is skipped only when the club was eaten; otherwise it runs and
                // equips the club.
                return !TryEat(player, item);
            }
        }

        /// <summary>
        /// The eat key (ignored while chat, the console, a text input, the menu, the inventory,
        /// the map or the trader's store is open).
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class EatKeyPatch
        {
            private static void Postfix(Player __instance)
            {
                // IsDown fires once per press, so holding the key eats only one club.
                if (__instance != Player.m_localPlayer || EatKey == null || !EatKey.Value.IsDown() ||
                    (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
                    TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
                    Minimap.IsOpen() || StoreGui.IsVisible())
                {
                    return;
                }
                // The null item makes TryEat look up the equipped club itself.
                TryEat(__instance, null);
            }
        }
    }
}
