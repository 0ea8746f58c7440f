/*
 * Builds the demon's attack items by cloning existing weapon attacks and then rewriting their
 * shared data: a slash claw, a slash-and-fire double rake and a thrown fire projectile. Items
 * first overrides the cast animation and creates bursts and sounds that several attacks share. It
 * then builds the claws and rake in one try block and the fireball in another, so a failure drops
 * only that group and logs a warning. Item returns null when the base prefab is not cached or has
 * no ItemDrop, and every caller skips a null result, so the returned list can hold zero to three
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // The demon's moves, built on existing attacks: claws, a fiery double rake and a thrown
    // fireball cast from the right hand.
    internal static class DemonKit
    {
        /// <summary>
        /// Name given to the cloned projectile prefab.
        /// </summary>
        public const string Fireball = "YuleDemonFireball_projectile";
        /// <summary>
        /// Each tag is appended to "YuleKrampusDemon" to name an item, for example
        /// "YuleKrampusDemon_claws".
        /// </summary>
        public const string ClawTag = "_claws";
        public const string DoubleTag = "_rake";
        public const string FireballTag = "_fireball";
        private static readonly Color Soot = new Color(0.12f, 0.1f, 0.09f);
        private static readonly Color Ember = new Color(1f, 0.45f, 0.12f);

        private static ItemDrop.ItemData.SharedData Shared(GameObject item)
        {
            // Throws if the object has no ItemDrop; every call runs inside one of the try blocks
            // in Items.
            return item.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        private static GameObject Item(string tag, string baseItem, HitData.DamageTypes damage)
        {
            var host = PrefabManager.Cache.GetPrefab<GameObject>(baseItem);
            return host != null && host.GetComponent<ItemDrop>() != null
                ? MobParts.WeaponAttack("YuleKrampusDemon" + tag, baseItem, damage)
                : null;
        }

        public static List<GameObject> Items(GameObject prefab)
        {
            var castClip = MobAnims.Override(prefab, "Flame Spell Attack", "YuleDemon_Cast");
            var items = new List<GameObject>();
            // These bursts and sounds are created once and reused: hitSfx goes on both melee
            // attacks, and embers goes on the rake, the projectile hit and the fireball throw.
            var soot = MobFx.Burst("soot_100", Soot, 14, 0.08f, 1.8f, 1f, 0.3f);
            var embers = MobFx.Burst("embers_100", Ember, 18, 0.05f, 2.5f, 1.1f, -0.1f, 0.25f, true);
            var swingSfx = MobFx.Sound("yule_sfx_claw_swing", "sfx_arrow_hit", 0.95f, 1.15f, 0.9f);
            var hitSfx = MobFx.Sound("yule_sfx_claw_hit", "sfx_arrow_hit", 0.9f, 1.1f, 1f);
            try
            {
                var claws = Item(ClawTag, KrampusKit.Claw(), new HitData.DamageTypes { m_slash = 95f });
                if (claws != null)
                {
                    var s = Shared(claws);
                    s.m_attackForce = 40f;
                    // Inherited trail, trigger and start effects and the status effect are cleared
                    // before AttackFx is given the swing and hit sounds.
                    s.m_attack.m_trailStartEffect = new EffectList();
                    s.m_trailStartEffect = new EffectList();
                    s.m_attack.m_triggerEffect = new EffectList();
                    s.m_triggerEffect = new EffectList();
                    s.m_startEffect = new EffectList();
                    s.m_attackStatusEffect = null;
                    // Seconds between AI uses: claws 2.2, fireball 5 and rake 7, so the claws are
                    // the most frequent attack.
                    s.m_aiAttackInterval = 2.2f;
                    MobFx.AttackFx(claws, MobFx.List(swingSfx), null, MobFx.List(hitSfx, soot));
                    items.Add(claws);
                }
                var rake = Item(DoubleTag, "Fenring_attack_fireclaw_double",
                    new HitData.DamageTypes { m_slash = 60f, m_fire = 25f });
                if (rake != null)
                {
                    var s = Shared(rake);
                    s.m_attackForce = 30f;
                    s.m_aiAttackInterval = 7f;
                    // Unlike the claws, the rake keeps its inherited start effect and adds the
                    // swing sound to it.
                    MobFx.AttackFx(rake, MobFx.Plus(s.m_attack.m_startEffect, swingSfx), null, MobFx.List(hitSfx, embers));
                    items.Add(rake);
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Yuletide: demon claws: " + ex.Message);
            }

            // A separate try block, so missing claws or a missing rake do not stop the fireball.
            try
            {
                var fireball = Throw(castClip, embers);
                if (fireball != null)
                {
                    items.Add(fireball);
                }
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("Yuletide: demon fireball skipped: " + ex);
            }
            Jotunn.Logger.LogInfo(string.Format("Yuletide: demon kit: {0} (cast clip {1})",
                string.Join(", ", items.Select(i => i.name)), castClip));
            return items;
        }

        private static GameObject Throw(bool castClip, GameObject embers)
        {
            // The clone's lifetime is set to 5 seconds, and its ray radius is raised to at least
            // 0.25: 0.1 becomes 0.25, while 0.4 stays. Its hit effects are rebuilt from only the
            // entries that MobFx.Silent returns a prefab for, each keeping its attach and variant
            // flags.
            var projectile = MobParts.CloneProjectile(Fireball, "Imp_fireball_projectile", p =>
            {
                p.m_ttl = 5f;
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, 0.25f);
                var hits = new List<EffectList.EffectData>();
                // A null effect list is treated as empty, which leaves the projectile with no hit
                // effects.
                foreach (var e in p.m_hitEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                {
                    var silent = e?.m_prefab == null ? null : MobFx.Silent(e.m_prefab);
                    if (silent != null)
                    {
                        hits.Add(new EffectList.EffectData
                        {
                            m_prefab = silent, m_enabled = true, m_attach = e.m_attach, m_variant = e.m_variant,
                        });
                    }
                }
                p.m_hitEffects = new EffectList { m_effectPrefabs = hits.ToArray() };
            });
            if (projectile == null)
            {
                return null;
            }
            MobFire.StripAudio(projectile);
            // If the clone has no Projectile, the next line throws and the catch in Items logs it
            // and skips the fireball.
            var shipped = projectile.GetComponentInChildren<Projectile>(true);
            // The projectile's final hit effects are the silenced originals plus a fire burst
            // sound and embers.
            MobFx.ProjectileHit(projectile, MobFx.Plus(shipped.m_hitEffects ?? new EffectList(),
                MobFx.Sound("yule_sfx_fire_burst", "sfx_rock_hit", 1f, 1.15f, 0.9f), embers));

            var item = Item(FireballTag, "Fenring_attack_flames", new HitData.DamageTypes { m_fire = 65f });
            if (item == null)
            {
                return null;
            }
            var s = Shared(item);
            var a = s.m_attack;
            // A flame attack is turned into a projectile attack that throws one fireball in one
            // burst from the RightHand joint at a flat launch angle.
            a.m_attackType = Attack.AttackType.Projectile;
            a.m_attackProjectile = projectile;
            a.m_attackOriginJoint = "RightHand";
            a.m_attackHeight = 0f;
            a.m_attackRange = 0.25f;
            a.m_attackOffset = 0f;
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            a.m_projectileVel = 22f;
            a.m_projectileVelMin = 20f;
            a.m_projectileAccuracy = 2f;
            a.m_projectileAccuracyMin = 5f;
            a.m_launchAngle = 0f;
            // Only the cast and throw sounds play: trigger and hit effects are cleared.
            a.m_triggerEffect = new EffectList();
            s.m_triggerEffect = new EffectList();
            a.m_hitEffect = new EffectList();
            s.m_hitEffect = new EffectList();
            s.m_attackForce = 20f;
            // The AI uses the fireball only on targets 5 to 20 units away, and within 12 degrees
            // of where it is facing.
            s.m_aiAttackRange = 20f;
            s.m_aiAttackRangeMin = 5f;
            s.m_aiAttackInterval = 5f;
            s.m_aiAttackMaxAngle = 12f;
            // The inherited start effect is kept and the cast sound added to it; the throw sound
            // and embers go in the second list, and no hit list is passed.
            MobFx.AttackFx(item, MobFx.Plus(a.m_startEffect, MobFx.Sound("yule_sfx_fireball_cast", "sfx_arrow_hit", 1f, 1.15f, 0.9f)),
                MobFx.List(MobFx.Sound("yule_sfx_fireball_throw", "sfx_arrow_hit", 0.95f, 1.1f, 1f), embers), null);
            return item;
        }
    }
}
