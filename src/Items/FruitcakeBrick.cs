/*
 * Registers a throwable blunt item cloned from SpearFlint. Register wraps RegisterFruitcake so any
 * exception is logged instead of escaping. RegisterFruitcake sets the shared damage, durability,
 * knockback and stagger. It swaps the two attacks so the throw becomes primary, and clones the
 * throw's projectile into its own prefab with m_respawnItemOnHit set. Visuals go on both the
 * projectile clone and the item prefab, falling back from the weapon model to a plain body, then a
 * tint. The item is added to ItemManager only after all of this is done.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items.Weapons;
using Yuletide.Util;

namespace Yuletide.Items
{
    /// <summary>
    /// Fruitcake, the usual joke present: built on the flint spear.
    /// Heavy blunt damage, staggers on hit, throwable (comes back after
    /// the throw).
    /// </summary>
    internal static class FruitcakeBrick
    {
        public const string Item = "YuleFruitcakeBrick";
        public const string Projectile = "YuleFruitcakeBrick_projectile";
        private const string BaseItem = "SpearFlint"; // the flint spear
        private const float BluntDamage = 18f;
        private const float Stagger = 3f;
        private const float Knockback = 60f;
        private const float SizeMetres = 0.35f;        // a cake is a slab, ~35 cm

        public static void Register()
        {
            try
            {
                RegisterFruitcake();
            }
            catch (Exception e)
            {
                // The whole exception is logged, stack trace included; AddItem at the end of
                // RegisterFruitcake is then never reached, so the item does not exist.
                Jotunn.Logger.LogError(string.Format("Yuletide: {0} registration failed: {1}", Item, e));
            }
        }

        private static void RegisterFruitcake()
        {
            var cfg = new ItemConfig
            {
                Name = "$item_yule_fruitcake",
                Description = "$item_yule_fruitcake_desc",
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Raspberry", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "Honey", Amount = 2, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Stone", Amount = 4, AmountPerLevel = 2 },
                },
            };
            var item = new CustomItem(Item, BaseItem, cfg);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Replaces the spear's whole damage struct, so only blunt remains: 18 at quality 1,
            // rising 4 per level, so 26 at quality 3.
            shared.m_damages = new HitData.DamageTypes { m_blunt = BluntDamage };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 4f };
            shared.m_useDurability = false;
            shared.m_attackForce = Knockback;
            // Swap the spear's attacks: the throw becomes the primary attack.
            Attack oldPrimary = shared.m_secondaryAttack;
            shared.m_secondaryAttack = shared.m_attack;
            shared.m_attack = oldPrimary;
            // Set after the swap, so both attacks end up with a stagger multiplier of 3.
            shared.m_attack.m_staggerMultiplier = Stagger;
            shared.m_secondaryAttack.m_staggerMultiplier = Stagger;
            // Read after the swap, so this is the throw's projectile; without one nothing is
            // cloned and the warning below is logged.
            GameObject proj = shared.m_attack.m_attackProjectile;
            if (proj != null)
            {
                // The clone under its own name takes the model and respawn flag, leaving the
                // source projectile prefab as it was.
                GameObject cake = PrefabManager.Instance.CreateClonedPrefab(Projectile, proj);
                // && short-circuits, so ApplyAttachSpace runs only when the embedded mesh exists;
                // a false from either check falls through to the plain body.
                bool cake_attached = EmbeddedAssets.Exists("wpn_fruitcake.ymsh.gz")
                    && WeaponBody.ApplyAttachSpace(cake, "wpn_fruitcake", SizeMetres, 1.5f);
                // without the weapon model, the plain fruitcake body
                if (!cake_attached) WeaponBody.Apply(cake, "fruitcake_brick.ymsh.gz",
                    "fruitcake_brick_albedo.jpg", SizeMetres);
                var p = cake.GetComponent<Projectile>();
                if (p != null) p.m_respawnItemOnHit = true; // yeeted fruitcake comes back
                PrefabManager.Instance.AddPrefab(new CustomPrefab(cake, fixReference: false));
                shared.m_attack.m_attackProjectile = cake;
            }
            else
            {
                Jotunn.Logger.LogWarning("Yuletide: YuleFruitcakeBrick: the SpearFlint throw has no projectile, the cake cannot be thrown");
            }
            // The fruitcake weapon model; where it doesn't load, the plain
            // fruitcake body (or a tint) and a rendered icon.
            if (!EmbeddedAssets.Exists("wpn_fruitcake.ymsh.gz")
                || !WeaponModel.Apply(item, "fruitcake"))
            {
                // Reached when the model file is absent or WeaponModel.Apply returns false; only a
                // failed WeaponBody.Apply leads to the brown tint with a collider.
                if (!WeaponBody.Apply(item.ItemPrefab, "fruitcake_brick.ymsh.gz", "fruitcake_brick_albedo.jpg", SizeMetres))
                    Tint.Apply(item.ItemPrefab, new Color(0.45f, 0.22f, 0.1f), withCollider: true);
                try
                {
                    // The icon is rendered only on this fallback path; a failed render is logged
                    // and m_icons is left as the base item had it.
                    Sprite icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                    if (icon != null) shared.m_icons = new[] { icon };
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Could not render icon for YuleFruitcakeBrick: " + e.Message);
                }
            }
            ItemManager.Instance.AddItem(item);
        }
    }
}
