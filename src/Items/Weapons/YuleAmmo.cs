using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Creatures;
using Logger = Jotunn.Logger;

namespace Yuletide.Items.Weapons
{
    /// <summary>
    /// The snowball sling's ammunition: a frost arrow duplicate whose ammo type is
    /// <see cref="YuleWeapons.SnowballAmmoType"/>, so the sling takes it and no bow does. It flies
    /// as a tumbling snowball and is packed at the workbench from the living snowman's snowballs.
    /// </summary>
    internal static class YuleAmmo
    {
        /// <summary>The prefab name; lowercased it is the translation token, as for the weapons.</summary>
        public const string SnowballAmmo = "YuleSnowballAmmo";
        private const string Projectile = "YuleSnowballAmmo_projectile";
        private const float FrostDamage = 20f;

        public static void Register()
        {
            string token = SnowballAmmo.ToLowerInvariant();
            CustomItem item = new(SnowballAmmo, "ArrowFrost", new ItemConfig
            {
                Name = $"$item_{token}",
                Description = $"$item_{token}_desc",
                CraftingStation = CraftingStations.Workbench,
                // One snowball packs five shots.
                Amount = 5,
                Requirements = new[] { new RequirementConfig { Item = YuleItems.Snowball, Amount = 1 } },
            });
            if (item.ItemPrefab == null)
            {
                Logger.LogError($"Yuletide: base ammo 'ArrowFrost' for {SnowballAmmo} not found");
                return;
            }

            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            s.m_ammoType = YuleWeapons.SnowballAmmoType;
            // Frost only, like the sling itself: the arrow's pierce is not carried over.
            s.m_damages = new HitData.DamageTypes { m_frost = FrostDamage };
            s.m_weight = 0.1f;
            // The sling fires the ammo's projectile, so it flies as a snowball, not an arrow.
            GameObject ball = MobParts.ModelProjectile(Projectile, "bow_projectile_frost", "snowball", 0.15f);
            if (ball != null) s.m_attack.m_attackProjectile = ball;

            // The snowball's own model when embedded, else a snow-white tint.
            if (!Yuletide.Util.EmbeddedAssets.Exists("res_snowball.ymsh.gz")
                || !ResourceBody.Apply(item.ItemPrefab, "snowball", 0.15f))
                Yuletide.Util.Tint.Apply(item.ItemPrefab, YuleItems.SnowColor, true);
            try
            {
                Sprite icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (icon != null) s.m_icons = new[] { icon };
            }
            catch (System.Exception e)
            {
                Logger.LogWarning($"Could not render icon for {SnowballAmmo}: {e.Message}");
            }
            ItemManager.Instance.AddItem(item);
        }
    }
}
