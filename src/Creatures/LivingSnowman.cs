/*
 * Registers a snowman creature built from a clone of the base creature through Jötunn, then
 * reshapes the cloned prefab. It changes the scale, body, health, faction, attacks, speed, damage
 * modifiers and death effects, and adds a melting component. Register wraps the whole build, so
 * any exception is logged instead of breaking the caller. Melee attacks are turned into frost
 * spear thrusts, and each one is followed by a cloned shield-bash item. The thrown attack gets a
 * tinted clone of the base projectile. SnowmanMelt then runs on the owning client and damages the
 * creature once a second while it stands in a heat area.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal static class LivingSnowman
    {
        public const string PrefabName = "YuleLivingSnowman";
        public const string SnowballProjectile = "YuleSnowball_projectile";
        private const string BaseCreature = "Greydwarf";

        private const float Scale = 1.1f; // a little larger than a Greydwarf
        private const float Health = 300f;
        private const float PunchDamage = 75f;
        private const float SnowballDamage = 55f;
        private const float CookieHeight = 2.4f;

        private const float SpearDamage = 50f;
        private const float SpearFrost = 30f;
        private const float BashDamage = 60f;
        public const string BashSuffix = "_shieldbash";

        public static void Register()
        {
            try
            {
                RegisterSnowman();
            }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogError($"Yuletide: {PrefabName} registration failed: {ex}");
            }
        }

        private static void RegisterSnowman()
        {
            var cfg = new CreatureConfig
            {
                Name = "$enemy_yule_livingsnowman",
                DropConfigs = new DropConfig[]
                {
                    new DropConfig { Item = "YuleSnowball", MinAmount = 2, MaxAmount = 4, Chance = 100f, LevelMultiplier = true },
                    new DropConfig { Item = "Carrot", MinAmount = 1, MaxAmount = 1, Chance = 100f, LevelMultiplier = false },
                    new DropConfig { Item = "Coal", MinAmount = 2, MaxAmount = 2, Chance = 100f, LevelMultiplier = false },
                    new DropConfig { Item = "YuleTopHat", MinAmount = 1, MaxAmount = 1, Chance = 5f, LevelMultiplier = false }
                },
                // mountains, during snow storms only
                SpawnConfigs = new SpawnConfig[]
                {
                    new SpawnConfig
                    {
                        Name = "Yuletide_LivingSnowman_Mountain_SnowStorm",
                        Biome = Heightmap.Biome.Mountain,
                        RequiredEnvironments = new List<string> { "SnowStorm" },
                        SpawnChance = 25f,
                        SpawnInterval = 120f,
                        MaxSpawned = 2,
                        MinGroupSize = 1,
                        MaxGroupSize = 2,
                        GroupRadius = 5f,
                        SpawnAtDay = true,
                        SpawnAtNight = true,
                        MinLevel = 1,
                        MaxLevel = 2
                    }
                },
            };
            string display = cfg.Name;
            var creature = new CustomCreature(PrefabName, BaseCreature, cfg);
            MobNames.Restore(creature, display); // Jötunn strips the $ marker

            // If the base creature could not be found, the prefab is null and nothing further is
            // changed or added.
            var prefab = creature.Prefab;
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Yuletide: YuleLivingSnowman: base creature 'Greydwarf' not found, Snowman not added");
                return;
            }

            // The scale is multiplied rather than set, so it keeps any scale the base prefab
            // already has.
            prefab.transform.localScale *= Scale;
            // Short-circuit order: SnowmanBody is tried first. CookieBody is tried only if that
            // fails and no CookieBody child exists yet. The white tint is used only when both give
            // nothing.
            if (!SnowmanBody.Apply(prefab, CookieHeight)
                && prefab.transform.Find("Visual/CookieBody") == null
                && !CookieBody.Apply(prefab, "living_snowman.ymsh.gz", "living_snowman_albedo.jpg", CookieHeight, null))
            {
                // mesh failed to load: fall back to a painted clone
                Yuletide.Util.Tint.Apply(prefab, Color.white, true);
            }

            var humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_health = Health;
            humanoid.m_faction = Character.Faction.MountainMonsters; // sides with the mountain creatures
            // PunchOrSnowball is handed each base attack to choose its damage. The snowball clone
            // may be null when no projectile was found.
            humanoid.m_defaultItems = MobParts.AllAttacks(PrefabName, humanoid.m_defaultItems, PunchOrSnowball, MakeSnowball(MobParts.FindProjectile(humanoid.m_defaultItems)));

            // his melee attacks become a frosty spear thrust with more reach,
            // and each gets a shield bash beside it
            var defaults = new List<GameObject>();
            // The list is rebuilt in order: every item is kept, null ones included. Each melee
            // item is edited in place and followed by its bash, so [punch, throw] becomes [punch,
            // punch bash, throw].
            foreach (var item in humanoid.m_defaultItems)
            {
                defaults.Add(item);
                if (item == null || MobParts.IsRanged(item))
                    continue;
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                // This replaces the whole damage set, including any set earlier for this item, so
                // melee ends up as 50 pierce plus 30 frost.
                shared.m_damages = new HitData.DamageTypes { m_pierce = SpearDamage, m_frost = SpearFrost };
                // For example, a range of 2 becomes 3.
                shared.m_attack.m_attackRange *= 1.5f;
                shared.m_attack.m_attackAngle = 40f;
                // so the AI uses the longer reach
                shared.m_aiAttackRange = Mathf.Max(shared.m_aiAttackRange, 2.6f);
                shared.m_attackForce = 15f;

                // SHIELD BASH: a blunt blow cloned from the same attack, with
                // the knock status effect
                var bash = new CustomItem(PrefabName + BashSuffix, item.name.Replace("(Clone)", ""));
                var bs = bash.ItemDrop.m_itemData.m_shared;
                bs.m_damages = new HitData.DamageTypes { m_blunt = BashDamage };
                // Per-level damage is cleared, so the bash stays at 60 blunt at every creature
                // level.
                bs.m_damagesPerLevel = new HitData.DamageTypes();
                bs.m_attackForce = 0f;
                bs.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_Shield");
                bs.m_attackStatusEffectChance = 1f;
                bs.m_blockable = true;
                bs.m_aiAttackInterval = 7f;
                // For example, an AI range of 2.6 gives 2.08, while a range of 1.5 would give 1.2
                // and is raised to 1.5.
                bs.m_aiAttackRange = Mathf.Max(1.5f, shared.m_aiAttackRange * 0.8f);
                ItemManager.Instance.AddItem(bash);
                defaults.Add(bash.ItemPrefab);
            }
            humanoid.m_defaultItems = defaults.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];

            // ice shatter on death instead of a ragdoll
            humanoid.m_deathEffects = MeltDeath(humanoid.m_deathEffects);

            // slower than regular greydwarfs
            const float moveMul = 0.75f;
            // All three speeds are scaled the same way, so a speed of 4 becomes 3.
            humanoid.m_speed *= moveMul;
            humanoid.m_walkSpeed *= moveMul;
            humanoid.m_runSpeed *= moveMul;
            // immune to frost, weak to fire — a snowman melts
            var dmg = humanoid.m_damageModifiers;
            dmg.m_frost = HitData.DamageModifier.Immune;
            dmg.m_fire = HitData.DamageModifier.Weak;
            humanoid.m_damageModifiers = dmg;

            var melt = prefab.AddComponent<SnowmanMelt>();
            melt.MeltEffects = MobParts.FirstOf("vfx_Steam", "vfx_steam", "vfx_FireAddFuel");

            MobDressing.Snowman(prefab);

            // The result is only logged; registration goes on either way.
            var added = CreatureManager.Instance.AddCreature(creature);
            Jotunn.Logger.LogInfo($"Yuletide: {PrefabName} AddCreature returned {added}");
        }

        // melee attacks hit blunt, thrown ones with frost
        private static HitData.DamageTypes PunchOrSnowball(GameObject baseAttack)
        {
            // A ranged base attack gets 55 frost; any other gets 75 blunt.
            return MobParts.IsRanged(baseAttack)
                ? new HitData.DamageTypes { m_frost = SnowballDamage }
                : new HitData.DamageTypes { m_blunt = PunchDamage };
        }

        // his snowball: a COPY of the rock throw, tinted snow-white; the
        // original projectile is left untouched.
        private static GameObject MakeSnowball(GameObject rock)
        {
            // With no projectile to copy, null is returned after the warning and nothing is
            // cloned.
            if (rock == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: YuleLivingSnowman: no throw projectile found, keeping the vanilla one");
                return null;
            }
            var ball = PrefabManager.Instance.CreateClonedPrefab(SnowballProjectile, rock);
            Yuletide.Util.Tint.Apply(ball, new Color(0.95f, 0.97f, 1f), true);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ball, false));
            return ball;
        }

        // the base death effects without the ragdoll, plus the ice shatter
        // (or the rock one if the ice effects are missing)
        private static EffectList MeltDeath(EffectList baseEffects)
        {
            // A new list is built, so the base EffectList itself is not changed.
            var list = new List<EffectList.EffectData>();
            if (baseEffects?.m_effectPrefabs != null)
            {
                // Entries whose prefab carries a Ragdoll component are dropped, along with null
                // entries.
                list.AddRange(baseEffects.m_effectPrefabs
                    .Where(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() == null));
            }
            var melt = MobParts.Effects("vfx_ice_destroyed", "sfx_ice_destroyed");
            // The rock effects are used only when the ice lookup returns an empty array.
            list.AddRange(melt.m_effectPrefabs.Length != 0
                ? melt.m_effectPrefabs
                : MobParts.Effects("vfx_RockDestroyed", "sfx_rock_destroyed").m_effectPrefabs);
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }
    }

    // Melts: inside a heat area (near a fire) it takes damage every second
    // and shows its melt effects.
    internal class SnowmanMelt : MonoBehaviour
    {
        /// <summary>
        /// Passed as the radius to the heat-area check, which is made at the creature's position.
        /// </summary>
        public float HeatRadius = 3f;
        public float DamagePerSecond = 6f;
        public EffectList MeltEffects = new EffectList();

        private ZNetView m_nview;
        private Character m_character;
        private float m_timer;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
        }

        private void Update()
        {
            // Only the owning client applies damage, and a dead snowman stops melting.
            if (m_nview == null || m_character == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead())
            {
                return;
            }
            // The timer is reset to 0 rather than reduced by 1, so any overshoot is dropped. For
            // example, 1.02 seconds becomes 0, not 0.02.
            m_timer += Time.deltaTime;
            if (m_timer < 1f)
            {
                return;
            }
            m_timer = 0f;

            // The heat check runs once per tick; outside heat the tick passes with no damage and
            // no effects.
            if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, HeatRadius) == null)
            {
                return;
            }

            var hit = new HitData();
            // This fills the generic damage field rather than fire. At the base 300 health, it
            // takes 50 one-second ticks of 6.
            hit.m_damage.m_damage = DamagePerSecond;
            hit.m_point = transform.position + Vector3.up;
            hit.m_hitType = HitData.HitType.Burning;
            m_character.Damage(hit);

            if (MeltEffects != null)
            {
                // The melt effects appear 1.5 units above the feet, once for each tick that dealt
                // damage.
                MeltEffects.Create(transform.position + Vector3.up * 1.5f, Quaternion.identity);
            }
        }
    }
}
