/*
 * Registers a forge-crafted spear cloned from SpearWolfFang with pierce and frost damage; Register
 * wraps RegisterSpear so any exception is logged and the item is skipped. Unlike the fruitcake,
 * the attacks keep their order. The secondary attack's projectile is cloned, given the icicle
 * model, and set to spawn three frost arrow projectiles on hit. The item prefab then gets the
 * icicle weapon model with the shared SpearModel options, or else a plain body, tint and rendered
 * icon, and AddItem runs last.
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
    /// Icicle Spear: a forge-made spear with pierce and frost damage.
    /// Its thrown icicle bursts into frost shards on hit.
    /// </summary>
    internal static class IcicleSpear
    {
        public const string Item = "YuleIcicleSpear";
        public const string Projectile = "YuleIcicleSpear_projectile";
        private const string BaseItem = "SpearWolfFang"; // the fang spear
        private const string ShardProjectile = "bow_projectile_frost"; // the frost arrow's projectile
        private const float Pierce = 55f;
        private const float Frost = 20f;

        public static void Register()
        {
            try
            {
                RegisterSpear();
            }
            catch (Exception e)
            {
                // AddItem is never reached after an exception, so a failed registration leaves no
                // partial item behind in ItemManager.
                Jotunn.Logger.LogError(string.Format("Yuletide: {0} registration failed: {1}", Item, e));
            }
        }

        private static void RegisterSpear()
        {
            var cfg = new ItemConfig
            {
                Name = "$item_yule_iciclespear",
                Description = "$item_yule_iciclespear_desc",
                CraftingStation = CraftingStations.Forge,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Silver", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "FreezeGland", Amount = 6, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "Crystal", Amount = 4, AmountPerLevel = 2 },
                },
            };
            var item = new CustomItem(Item, BaseItem, cfg);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Both damage structs are replaced wholesale, dropping any other damage types of the
            // fang spear; quality 2 gives 55 + 6 = 61 pierce and 20 + 3 = 23 frost.
            shared.m_damages = new HitData.DamageTypes { m_pierce = Pierce, m_frost = Frost };
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_pierce = 6f, m_frost = 3f };
            // The throw's projectile gets the icicle model and bursts into
            // frost shards through its own spawn-on-hit fields.
            GameObject proj = shared.m_secondaryAttack.m_attackProjectile;
            // Without a throw projectile on the base spear this whole block is skipped with no
            // warning, unlike the fruitcake.
            if (proj != null)
            {
                GameObject iciclespear = PrefabManager.Instance.CreateClonedPrefab(Projectile, proj);
                // Both model paths get a size of 0, unlike the fruitcake's fixed size; the
                // attach-space one uses the same EmissionStrength as the held model's options.
                bool spear_attached = EmbeddedAssets.Exists("wpn_iciclespear.ymsh.gz")
                    && WeaponBody.ApplyAttachSpace(iciclespear, "wpn_iciclespear", 0f, SpearModel.EmissionStrength);
                if (!spear_attached) WeaponBody.Apply(iciclespear, "icicle_spear.ymsh.gz",
                    "icicle_spear_albedo.jpg", 0f);
                var iciclespear_proj = iciclespear.GetComponent<Projectile>();
                // Looked up by name among cached game prefabs; if it or the Projectile component
                // is missing, the clone is still registered and thrown, only without shards.
                GameObject shards = PrefabManager.Cache.GetPrefab<GameObject>(ShardProjectile);
                if (iciclespear_proj != null && shards != null)
                {
                    iciclespear_proj.m_spawnOnHit = shards;
                    iciclespear_proj.m_spawnOnHitChance = 1f;
                    // With a spawn chance of 1, every hit spawns exactly three shards, and
                    // m_divideDamageBetweenProjectiles is set so the damage is divided between
                    // them.
                    iciclespear_proj.m_spawnCount = 3;
                    iciclespear_proj.m_spawnProjectileNewVelocity = true;
                    iciclespear_proj.m_spawnProjectileRandomDir = 1f;
                    iciclespear_proj.m_divideDamageBetweenProjectiles = true;
                    // Each shard gets a new velocity between 8 and 14, in a direction randomised
                    // by m_spawnProjectileRandomDir of 1.
                    iciclespear_proj.m_spawnProjectileMinVel = 8f;
                    iciclespear_proj.m_spawnProjectileMaxVel = 14f;
                }
                else
                {
                    Jotunn.Logger.LogWarning("Yuletide: YuleIcicleSpear: no shards ('bow_projectile_frost' missing)");
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(iciclespear, fixReference: false));
                // Only the secondary attack is redirected to the clone; the primary stays the fang
                // spear's own.
                shared.m_secondaryAttack.m_attackProjectile = iciclespear;
            }
            // The icicle weapon model; where it doesn't load, the plain
            // icicle spear body (or a tint) and a rendered icon.
            if (!EmbeddedAssets.Exists("wpn_iciclespear.ymsh.gz")
                || !WeaponModel.Apply(item, "iciclespear", SpearModel))
            {
                // Only a failed WeaponBody.Apply leads to the pale blue tint with a collider.
                if (!WeaponBody.Apply(item.ItemPrefab, "icicle_spear.ymsh.gz", "icicle_spear_albedo.jpg", 0f))
                    Tint.Apply(item.ItemPrefab, new Color(0.7f, 0.85f, 1f), withCollider: true);
                try
                {
                    // The icon is rendered only on this fallback path; a failed render is logged
                    // and the base icons stay.
                    Sprite icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                    if (icon != null) shared.m_icons = new[] { icon };
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Could not render icon for YuleIcicleSpear: " + e.Message);
                }
            }
            ItemManager.Instance.AddItem(item);
        }
        /// <summary>
        /// Declared last but initialised no later than its first read in RegisterSpear; the one
        /// instance is shared by the held model and the projectile's attach space.
        /// </summary>
        private static readonly WeaponModel.Options SpearModel = new WeaponModel.Options { EmissionStrength = 1f };
    }
}
