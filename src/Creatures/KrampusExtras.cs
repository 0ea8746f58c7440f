/*
 * Builds krampus's extra combat pieces: a status effect that drags a struck character toward the
 * nearest living krampus, a Harmony postfix that applies that effect on pushback, and a kit that
 * assembles his extra attack items by cloning existing game attacks, projectiles and area effects,
 * then overriding their fields. SE_KrampusHooked.Register needs to run before KrampusKit.Items,
 * because the hook item takes SE_KrampusHooked.Instance as its status effect and the patch returns
 * early while Instance is null. Items first swaps animation clips and passes whether that worked
 * into Hook, Stomp and Coal, which choose their base items from it. Each builder returns null when
 * it cannot finish, and Try turns exceptions into null, so the returned list holds only the
 * attacks that were built. DeathFireAoe is built separately and is not part of that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// What krampus's hook does to whatever it strikes: it is pulled toward krampus until it is
    /// within a few metres of him, or until krampus dies.
    /// </summary>
    internal class SE_KrampusHooked : StatusEffect
    {
        /// <summary>
        /// Name is both the ScriptableObject's name and the source of Hash; the patch compares Hash
        /// with hit.m_statusEffectHash and uses it for the HaveStatusEffect lookups.
        /// </summary>
        public const string Name = "SE_YuleKrampusHooked";
        public static readonly int Hash = Name.GetStableHashCode();

        /// <summary>
        /// Reference to Character's private m_pushForce field; UpdateStatusEffect writes zero
        /// through it on each pull, which clears any pending pushback on the held character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> PushForce =
            AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");

        /// <summary>Speed the target is pulled at.</summary>
        private const float PullSpeed = 15f;
        /// <summary>Within this distance of krampus the hook lets go.</summary>
        private const float StopAt = 3.5f;
        /// <summary>How far the krampus is looked for.</summary>
        private const float Search = 60f;
        /// <summary>
        /// Played once on the target in Setup, when the hold begins.
        /// </summary>
        public EffectList m_yuleHitSound = new EffectList();
        /// <summary>
        /// Chosen once in Setup; it stays null when no living krampus is closer than Search, and
        /// the first update then ends the effect.
        /// </summary>
        private Character _krampus;

        /// <summary>
        /// The one registered instance; the hook item and the patch both point to it, and it stays
        /// null until Register has run.
        /// </summary>
        internal static SE_KrampusHooked Instance;

        /// <summary>
        /// Creates the effect, stores it in Instance and registers it with Jotunn so the game can
        /// find it by name.
        /// </summary>
        public static void Register()
        {
            SE_KrampusHooked se = ScriptableObject.CreateInstance<SE_KrampusHooked>();
            se.name = Name;
            se.m_name = "$se_yule_krampushooked";
            se.m_tooltip = "$se_yule_krampushooked_desc";
            // The hold lasts at most three seconds; UpdateStatusEffect can end it sooner.
            se.m_ttl = 3f;
            se.m_yuleHitSound = MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_chain_hit", "sfx_arrow_hit", 0.9f, 1.05f, 1f) });
            Instance = se;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Finds the nearest living character whose prefab name equals MoreMobs.Krampus. For
        /// example, with krampuses at 20 m and 45 m the 20 m one is kept, and a lone krampus at 61
        /// m is ignored, leaving _krampus null.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            // The chain whipping tight around the target.
            MobFx.PlayOnce(m_yuleHitSound, character);
            _krampus = null;
            // Starting best at Search means only characters strictly closer than 60 m qualify; on
            // an exact tie the strict < keeps the one found first.
            float best = Search;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != MoreMobs.Krampus) continue;
                float d = Vector3.Distance(c.transform.position, character.transform.position);
                if (d < best) { best = d; _krampus = c; }
            }
            Jotunn.Logger.LogInfo(
                $"Yuletide: Krampus hook holds {character.name}; Krampus {(_krampus != null ? best.ToString("0.0") + " m away" : "not found")}");
        }

        /// <summary>
        /// Runs each frame while the effect is active and moves the holder toward the krampus
        /// chosen in Setup.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Moving m_time past m_ttl marks the effect as used up. That ends the hold when the
            // holder or krampus is gone or krampus has died.
            if (m_character == null || _krampus == null || _krampus.IsDead())
            {
                m_time = m_ttl + 1f;
                return;
            }

            // Pull the holder along until it is within reach, then let go.
            Vector3 delta = _krampus.transform.position - m_character.transform.position;
            // The release test uses horizontal distance only. A target 3 m away across the ground
            // but 5 m below krampus is still released, because height is ignored.
            delta.y = 0f;
            if (delta.magnitude <= StopAt)
            {
                m_time = m_ttl + 1f;
                return;
            }

            // The pull uses the full 3D direction scaled to 15, so it includes a vertical part. On
            // the ground a forced jump with 3 extra units of upward push lifts the target off. In
            // the air the horizontal speed is overwritten, and the larger of the current upward
            // speed and pull.y is kept. With pull.y = -2, a body rising at 4 keeps 4, and one
            // falling at -6 is held to -2.
            Rigidbody rb = m_character.GetComponent<Rigidbody>();
            Vector3 pull = (_krampus.transform.position - m_character.transform.position).normalized * PullSpeed;
            if (m_character.IsOnGround())
                m_character.ForceJump(pull + Vector3.up * 3f, false);
            else if (rb != null)
                rb.linearVelocity = new Vector3(pull.x, Mathf.Max(rb.linearVelocity.y, pull.y), pull.z);

            // Clears pushback each update so it does not add to the velocity set above.
            PushForce(m_character) = Vector3.zero;

            // Only the owning client writes the key, stamping the network time plus 0.3 s on every
            // update. The value therefore runs out 0.3 s after the last pull.
            ZNetView zn = m_character.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid() && zn.IsOwner() && ZNet.instance != null)
                zn.GetZDO().Set("yule_hooked_until", (float)ZNet.instance.GetTimeSeconds() + 0.3f);
        }

        /// <summary>
        /// Applies the hooked effect when a hit carries it, or when it comes from krampus's ranged
        /// hook attack.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(HitData) })]
        private static class Patch_HookHit
        {
            // Runs after Character.ApplyPushback. It applies the hold when the hit carries this
            // effect's hash, or when a Humanoid whose name starts with "YuleKrampus" lands a
            // ranged hit with a weapon whose name contains "_hook".
            private static void Postfix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || SE_KrampusHooked.Instance == null) return;
                // The as-cast yields null for attackers that are not Humanoid, and byWeapon is
                // then false.
                Humanoid attacker = hit.GetAttacker() as Humanoid;
                bool byHash = hit.m_statusEffectHash == SE_KrampusHooked.Hash;
                bool byWeapon = attacker != null && attacker.name.StartsWith("YuleKrampus") && hit.m_ranged &&
                                MobPose.WeaponName(attacker).Contains("_hook");
                if (!byHash && !byWeapon) return;

                SEMan seman = __instance.GetSEMan();
                // A second hit while the target is already held adds nothing and does not restart
                // the three-second hold.
                bool had = seman.HaveStatusEffect(SE_KrampusHooked.Hash);
                if (!had) seman.AddStatusEffect(SE_KrampusHooked.Instance, true, 0, 0f, -1);
                Jotunn.Logger.LogInfo(
                    $"Yuletide: Krampus hook hit {__instance.name} (hash {byHash}, weapon {byWeapon}, had {had}, has {seman.HaveStatusEffect(SE_KrampusHooked.Hash)})");
            }
        }
    }

    /// <summary>
    /// Builds krampus's extra attack items and the fire areas they use. The constants name the
    /// cloned prefabs.
    /// </summary>
    internal static class KrampusKit
    {
        public const string CoalProjectile = "YuleKrampusCoal_projectile";
        public const string BreathAoe = "YuleKrampusBreath_aoe";
        public const string FireCircle = "YuleKrampusFireCircle_aoe";
        public const string DeathFire = "YuleKrampusDeathFire_aoe";

        /// <summary>
        /// Each tag is appended to "YuleKrampus" to name an item, for example "YuleKrampus_hook".
        /// </summary>
        public const string SwipeTag = "_whip";
        public const string HookTag = "_hook";
        public const string BreathTag = "_breath";
        public const string StompTag = "_stomp";
        public const string CoalTag = "_coal";

        /// <summary>
        /// Builds the five extra attacks, by copying vanilla attack items and overriding only what is
        /// new. An attack that cannot be built is skipped.
        /// </summary>
        public static List<GameObject> Items(GameObject prefab)
        {
            // Override returns whether the clip swap worked. The stomp and throw results decide
            // which base items Stomp, Hook and Coal copy. The breath result is not used.
            bool stompClip = MobAnims.Override(prefab, "TauntCultist", "YuleKrampus_Stomp");
            bool throwClip = MobAnims.Override(prefab, "DoubleClawAttackCultist", "YuleKrampus_Throw");
            MobAnims.Override(prefab, "Flame Spell Attack", "YuleKrampus_Breath");

            List<GameObject> items = new List<GameObject>();
            // Drops attacks whose builder returned null, so a failed attack leaves no gap in the
            // list.
            void Add(GameObject g) { if (g != null) items.Add(g); }
            Add(Try("swipe", Swipe));
            Add(Try("hook", () => Hook(throwClip)));
            Add(Try("breath", Breath));
            Add(Try("stomp", () => Stomp(stompClip)));
            Add(Try("coal", () => Coal(throwClip)));
            // Logs the names that were built, plus the two clip flags, to show which base items
            // were used.
            Jotunn.Logger.LogInfo($"Yuletide: Krampus kit: {string.Join(", ", items.Select(i => i.name))} (stomp clip {stompClip}, throw clip {throwClip})");
            return items;
        }

        /// <summary>
        /// Catches any exception from one builder, logs it and returns null, so the other attacks
        /// are still built.
        /// </summary>
        private static GameObject Try(string what, Func<GameObject> make)
        {
            try
            {
                return make();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Yuletide: Krampus {what} skipped: {e}");
                return null;
            }
        }

        /// <summary>
        /// Confirms the base prefab exists and has an ItemDrop before cloning it under
        /// "YuleKrampus" + tag; otherwise it logs a warning and returns null.
        /// </summary>
        private static GameObject Item(string tag, string baseItem, HitData.DamageTypes damage)
        {
            GameObject template = PrefabManager.Cache.GetPrefab<GameObject>(baseItem);
            if (template == null || template.GetComponent<ItemDrop>() == null)
            {
                Jotunn.Logger.LogWarning($"Yuletide: Krampus{tag}: '{baseItem}' is not an attack item, skipping that attack");
                return null;
            }
            return MobParts.WeaponAttack("YuleKrampus" + tag, baseItem, damage, null);
        }

        private static GameObject ChainSound(float pitch) =>
            MobFx.Sound("yule_sfx_chain_whip", "sfx_arrow_hit", pitch, pitch + 0.15f);
        /// <summary>
        /// Embers reads the Ember field when it is called, so Ember being declared below it does
        /// not matter.
        /// </summary>
        private static GameObject Embers() =>
            MobFx.Burst("embers_160", Ember, 28, 0.08f, 4f, 1.1f, -0.1f, 0.4f, true);
        private static readonly Color Soot = new Color(0.12f, 0.10f, 0.09f);
        private static readonly Color Ember = new Color(1f, 0.45f, 0.12f);

        private static GameObject SootPuff() =>
            MobFx.Burst("soot_160", Soot, 22, 0.13f, 2.9f, 1.0f, 0.3f, 0.32f, false);

        /// <summary>
        /// Throws if the item has no ItemDrop; inside the builders, Try catches that.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Prefers the fire claw only when its prefab exists and carries an ItemDrop, and falls
        /// back to the plain claw otherwise.
        /// </summary>
        internal static string Claw() =>
            Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("Fenring_attack_fireclaw") != null &&
            Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("Fenring_attack_fireclaw").GetComponent<ItemDrop>() != null
                ? "Fenring_attack_fireclaw"
                : "Fenring_attack_claw";

        /// <summary>
        /// A close chain swipe built on the claw. It keeps the claw's own attack but replaces the
        /// damage with 100 blunt and the effects with chain sounds and soot.
        /// </summary>
        private static GameObject Swipe()
        {
            GameObject item = Item(SwipeTag, Claw(), new HitData.DamageTypes() { m_blunt = 100f });
            if (item == null) return null;

            ItemDrop.ItemData.SharedData shared = Shared(item);
            // Strong knockback, unlike the hook and stomp, which use no attack force.
            shared.m_attackForce = 55f;
            shared.m_attack.m_trailStartEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            shared.m_attack.m_triggerEffect = new EffectList();
            shared.m_triggerEffect = new EffectList();
            shared.m_startEffect = new EffectList();
            // Removes whatever status effect the copied claw applied.
            shared.m_attackStatusEffect = null;
            // Scales whatever range the copied claw had; a 2 m reach becomes 2.6 m.
            shared.m_attack.m_attackRange *= 1.3f;
            shared.m_aiAttackRange = 3.2f;
            shared.m_aiAttackInterval = 2.5f;
            MobFx.AttackFx(item, MobFx.List(new GameObject[] { ChainSound(0.85f) }),
                null,
                MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_chain_hit", "sfx_arrow_hit", 0.85f, 1.0f), SootPuff() }));
            return item;
        }

        /// <summary>
        /// The grapple: a projectile copied from the chitin spear (or the bow's arrow), carrying a
        /// KrampusHookFlight, that applies the hooked effect to what it strikes.
        /// </summary>
        private static GameObject Hook(bool throwClip)
        {
            // The projectile template is the chitin spear's primary projectile, then its secondary
            // one, then bow_projectile. The null-conditional chain lets any missing link fall
            // through to the next choice.
            ItemDrop.ItemData.SharedData chitin = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("SpearChitin")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            GameObject template = chitin?.m_attack.m_attackProjectile ?? chitin?.m_secondaryAttack?.m_attackProjectile;
            if (template == null)
                template = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("bow_projectile");
            if (template == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: Krampus hook: no projectile to copy");
                return null;
            }

            // The callback lowers gravity and gives a 2.5 s flight, widens the hit ray to at least
            // 0.45, and tags the clone with KrampusHookFlight so it is listed while enabled.
            GameObject flight = MobParts.CloneProjectile("YuleKrampusHook_projectile", template.name, p =>
            {
                p.m_gravity = 1.5f;
                p.m_ttl = 2.5f;
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, 0.45f);
                p.gameObject.AddComponent<KrampusHookFlight>();
            });
            if (flight == null) return null;
            // Makes sure the clone carries a KrampusHookFlight even if none was left anywhere in
            // its hierarchy by the callback.
            if (flight.GetComponentInChildren<KrampusHookFlight>(true) == null) flight.AddComponent<KrampusHookFlight>();

            // Uses the double fire-claw as a base when the throw clip was applied, and the plain
            // claw otherwise.
            GameObject item = Item(HookTag, throwClip ? "Fenring_attack_fireclaw_double" : "Fenring_attack_claw", new HitData.DamageTypes() { m_pierce = 40f });
            if (item == null) return null;

            ItemDrop.ItemData.SharedData shared = Shared(item);
            Attack attack = shared.m_attack;
            // One projectile per attack at 40 to 42 speed and a slight launch angle, fired from
            // the right arm.
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = flight;
            attack.m_attackOriginJoint = "RightArm";
            attack.m_attackHeight = 0.2f;
            attack.m_attackRange = 1.4f;
            attack.m_attackOffset = 0f;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_projectileVel = 42f;
            attack.m_projectileVelMin = 40f;
            attack.m_projectileAccuracy = 0.5f;
            attack.m_projectileAccuracyMin = 1.5f;
            attack.m_launchAngle = -1.5f;
            // Both the attack's and the shared effect lists are cleared so the claw's own visuals
            // and sounds do not play; the chain sounds are attached afterwards.
            attack.m_startEffect = new EffectList();
            attack.m_trailStartEffect = new EffectList();
            attack.m_triggerEffect = new EffectList();
            attack.m_hitEffect = new EffectList();
            shared.m_startEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            shared.m_triggerEffect = new EffectList();
            shared.m_hitEffect = new EffectList();
            // No knockback; the hold does the moving.
            shared.m_attackForce = 0f;
            // A hit from this item carries SE_KrampusHooked's hash, which the patch's byHash test
            // matches. Chance 1 means every hit applies it.
            shared.m_attackStatusEffect = SE_KrampusHooked.Instance;
            shared.m_attackStatusEffectChance = 1f;
            // The AI uses the hook only on targets 20 to 45 m away and nearly in front (12
            // degrees), at most every 20 s, and prefers it when available.
            shared.m_aiAttackRange = 45f;
            shared.m_aiAttackRangeMin = 20f;
            shared.m_aiAttackInterval = 20f;
            shared.m_aiAttackMaxAngle = 12f;
            shared.m_aiPrioritized = true;

            MobFx.AttackFx(item, MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_chain_throw", "sfx_arrow_hit", 0.9f, 1.0f) }),
                MobFx.List(new GameObject[] { ChainSound(1.05f) }), null);
            MobFx.ProjectileHit(flight, MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_chain_hit", "sfx_arrow_hit", 1.0f, 1.15f), SootPuff() }));
            return item;
        }

        /// <summary>
        /// Fenring_attack_flames with its cone resized, breathed from the head.
        /// </summary>
        private static GameObject Breath()
        {
            // The copied flame cone is reshaped. Each box is centred 4.7 m ahead and 8.6 m deep,
            // so it reaches from 0.4 m to 9.0 m in front, 3.2 m wide and 4.2 m tall. It hits every
            // 0.5 s for 2.2 s.
            GameObject aoe = MobFire.CloneAoe(BreathAoe, "Fenring_attack_flames_aoe", (go, a) =>
            {
                a.m_ttl = 2.2f;
                a.m_hitInterval = 0.5f;
                a.m_hitFriendly = false;
                a.m_hitOwner = false;
                foreach (BoxCollider box in go.GetComponents<BoxCollider>())
                {
                    box.center = new Vector3(0f, 0f, 4.7f);
                    box.size = new Vector3(3.2f, 4.2f, 8.6f);
                }
            });
            if (aoe == null) return null;

            GameObject item = Item(BreathTag, "Fenring_attack_flames", new HitData.DamageTypes() { m_fire = 45f });
            if (item == null) return null;

            ItemDrop.ItemData.SharedData shared = Shared(item);
            Attack attack = shared.m_attack;
            // The attack spawns the resized cone from the head instead of the base flames' own
            // area.
            attack.m_attackProjectile = aoe;
            attack.m_attackOriginJoint = "Head";
            attack.m_attackHeight = -0.05f;
            attack.m_attackRange = 0.45f;
            attack.m_attackOffset = 0f;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_projectileAccuracy = 0f;
            attack.m_projectileAccuracyMin = 0f;
            // Used by the AI at 2 to 8 m, every 11 s at most, within 15 degrees.
            shared.m_aiAttackRange = 8f;
            shared.m_aiAttackRangeMin = 2f;
            shared.m_aiAttackInterval = 11f;
            shared.m_aiAttackMaxAngle = 15f;

            // The scaled copies have to be made from the original trigger lists before the
            // assignments below replace them.
            EffectList aoeEffects = Bigger(attack.m_triggerEffect, "YuleKrampusBreath_", 1.5f);
            EffectList muzzleEffects = Bigger(shared.m_triggerEffect, "YuleKrampusBreath_", 1.5f);
            attack.m_startEffect = new EffectList();
            attack.m_trailStartEffect = new EffectList();
            shared.m_startEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            attack.m_triggerEffect = aoeEffects;
            shared.m_triggerEffect = muzzleEffects;

            // Because attack is shared.m_attack, the trigger list here is the scaled one just
            // assigned, with the fire breath sound appended.
            MobFx.AttackFx(item, MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_breath_in", "sfx_arrow_hit", 0.95f, 1.05f) }),
                MobFx.Plus(shared.m_attack.m_triggerEffect, new GameObject[] { MobFx.Sound("yule_sfx_fire_breath", "sfx_arrow_hit", 0.95f, 1.05f) }), null);
            return item;
        }

        /// <summary>
        /// An EffectList with every effect re-cloned silent, and those with particle systems scaled
        /// by k under a prefixed name. Only the cloned lists are touched.
        /// </summary>
        private static EffectList Bigger(EffectList list, string prefix, float k)
        {
            List<EffectList.EffectData> data = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData e in list?.m_effectPrefabs ?? new EffectList.EffectData[0])
            {
                GameObject go = e?.m_prefab == null ? null : MobFx.Silent(e.m_prefab);
                if (go == null) continue;
                GameObject eff = go.GetComponentInChildren<ParticleSystem>(true) != null ? MobParts.ScaledEffect(prefix + e.m_prefab.name, go, k) : go;
                // Falls back to the silent copy when ScaledEffect returns null, and carries over
                // attach, variant, follow, rotation and child-transform settings.
                data.Add(new EffectList.EffectData() { m_prefab = eff ?? go, m_enabled = true, m_attach = e.m_attach, m_variant = e.m_variant, m_follow = e.m_follow, m_inheritParentRotation = e.m_inheritParentRotation, m_childTransform = e.m_childTransform });
            }
            return new EffectList() { m_effectPrefabs = data.ToArray() };
        }

        /// <summary>
        /// An area stomp that knocks down what it hits and leaves a ring of fire on the ground.
        /// </summary>
        private static GameObject Stomp(bool stompClip)
        {
            // A 5 m ground fire that deals 25 fire every 0.5 s for 3 s, hitting enemies only. Its
            // sphere colliders are set to the same 5 m and its child particles grow 1.5 times.
            GameObject aoe = MobFire.CloneAoe(FireCircle, "DvergerStaffFire_fire_aoe", (go, a) =>
            {
                a.m_useAttackSettings = false;
                a.m_damage = new HitData.DamageTypes() { m_fire = 25f };
                a.m_radius = 5f;
                a.m_ttl = 3f;
                a.m_hitInterval = 0.5f;
                a.m_hitOwner = false;
                a.m_hitFriendly = false;
                a.m_hitEnemy = true;
                a.m_hitSame = false;
                a.m_placeOnGround = true;
                a.m_attachToCaster = false;
                foreach (SphereCollider sphere in go.GetComponents<SphereCollider>()) sphere.radius = 5f;
                MobFire.Lifetime(go, 3f);
                foreach (Transform child in go.transform) MobParts.ScaleParticles(child.gameObject, 1.5f);
            });

            GameObject item = Item(StompTag, stompClip ? "Fenring_taunt" : "Fenring_attack_claw", new HitData.DamageTypes() { m_blunt = 110f, m_fire = 30f });
            if (item == null) return null;

            ItemDrop.ItemData.SharedData shared = Shared(item);
            Attack attack = shared.m_attack;
            // An area attack centred on krampus with range 0 and ray width 5, so its reach matches
            // the fire circle spawned on trigger.
            attack.m_attackType = Attack.AttackType.Area;
            attack.m_attackProjectile = null;
            attack.m_attackOriginJoint = "";
            attack.m_attackRange = 0f;
            attack.m_attackRayWidth = 5f;
            attack.m_attackHeight = 0.6f;
            attack.m_attackOffset = 0f;
            attack.m_spawnOnTrigger = aoe;
            attack.m_startEffect = new EffectList();
            attack.m_trailStartEffect = new EffectList();
            attack.m_triggerEffect = new EffectList();
            attack.m_hitEffect = new EffectList();
            shared.m_startEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            shared.m_triggerEffect = new EffectList();
            shared.m_hitEffect = new EffectList();
            shared.m_attackForce = 0f;
            // Every hit applies the knock marker effect; the copied attack's own force is set to
            // zero.
            shared.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_Stomp");
            shared.m_attackStatusEffectChance = 1f;
            shared.m_blockable = true;
            shared.m_dodgeable = true;
            // Used by the AI only on targets within 4.2 m, every 13 s at most, over a wide 60
            // degree arc.
            shared.m_aiAttackRange = 4.2f;
            shared.m_aiAttackRangeMin = 0f;
            shared.m_aiAttackInterval = 13f;
            shared.m_aiAttackMaxAngle = 60f;

            MobFx.AttackFx(item,
                MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_stomp_charge", "sfx_arrow_hit", 0.95f, 1.05f), Embers() }),
                MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_stomp_impact", "sfx_rock_hit", 0.95f, 1.05f), MobFx.Burst("krampus_burst", Ember, 90, 0.16f, 9f, 1f, -0.05f, 1.2f, true), MobFx.Burst("krampus_burst_soot", Soot, 50, 0.22f, 6f, 1.4f, 0.2f, 1.2f, false) }),
                MobFx.List(new GameObject[] { Embers() }));
            return item;
        }

        /// <summary>
        /// A lobbed burning coal, copied from the imp's fireball with a darker, larger ball and
        /// bigger hit effects.
        /// </summary>
        private static GameObject Coal(bool throwClip)
        {
            // The copied fireball gets a 4.5 m blast, heavier drop and an 8 s life. Its hit
            // effects are rebuilt as silent copies, and those with particles are scaled 2.6 times
            // under "YuleKrampusCoal_" names.
            GameObject proj = MobParts.CloneProjectile(CoalProjectile, "Imp_fireball_projectile", p =>
            {
                p.m_aoe = 4.5f;
                p.m_gravity = 4f;
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, 0.45f);
                p.m_ttl = 8f;
                List<EffectList.EffectData> hit = new List<EffectList.EffectData>();
                foreach (EffectList.EffectData h in p.m_hitEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                {
                    GameObject tpl = h?.m_prefab == null ? null : MobFx.Silent(h.m_prefab);
                    if (tpl == null) continue;
                    GameObject eff = tpl.GetComponentInChildren<ParticleSystem>(true) != null ? MobParts.ScaledEffect("YuleKrampusCoal_" + h.m_prefab.name, tpl, 2.6f) : tpl;
                    hit.Add(new EffectList.EffectData() { m_prefab = eff ?? tpl, m_enabled = true, m_attach = h.m_attach, m_variant = h.m_variant });
                }
                p.m_hitEffects = new EffectList() { m_effectPrefabs = hit.ToArray() };
            });
            if (proj == null) return null;
            MobFire.StripAudio(proj);
            // Each mesh is enlarged 3.2 times and given its own copied material, so the imp's
            // shared material keeps its colours. Colours are set only when the shader has those
            // properties.
            foreach (MeshRenderer gd in proj.GetComponentsInChildren<MeshRenderer>(true))
            {
                gd.transform.localScale *= 3.2f;
                Material m = new Material(gd.sharedMaterial) { name = "YuleKrampusCoal_mat" };
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.06f, 0.05f, 0.05f));
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(1.2f, 0.35f, 0.05f));
                gd.sharedMaterial = m;
            }
            foreach (ParticleSystem ps in proj.GetComponentsInChildren<ParticleSystem>(true)) MobParts.ScaleParticles(ps.gameObject, 1.8f);
            // If the clone has no Projectile, the next line throws and Try skips the coal attack.
            Projectile projectile = proj.GetComponentInChildren<Projectile>(true);
            MobFx.ProjectileHit(proj, MobFx.Plus(projectile.m_hitEffects ?? new EffectList(), new GameObject[] { MobFx.Sound("yule_sfx_fire_burst", "sfx_rock_hit", 0.7f, 0.8f), Embers(), SootPuff() }));

            // Chop and pickaxe damage with tool tier 3 let the coal harm trees, rocks and
            // buildings as well as characters.
            GameObject item = Item(CoalTag, throwClip ? "Fenring_attack_fireclaw_double" : "Fenring_attack_flames", new HitData.DamageTypes() { m_blunt = 60f, m_fire = 70f, m_chop = 60f, m_pickaxe = 60f });
            if (item == null) return null;

            ItemDrop.ItemData.SharedData shared = Shared(item);
            Attack attack = shared.m_attack;
            attack.m_attackType = Attack.AttackType.Projectile;
            attack.m_attackProjectile = proj;
            attack.m_attackOriginJoint = "RightArm";
            attack.m_attackHeight = 0.2f;
            attack.m_attackRange = 1.4f;
            attack.m_attackOffset = 0f;
            attack.m_projectiles = 1;
            attack.m_projectileBursts = 1;
            attack.m_projectileVel = 30f;
            attack.m_projectileVelMin = 28f;
            attack.m_projectileAccuracy = 1f;
            attack.m_projectileAccuracyMin = 3f;
            attack.m_launchAngle = -4f;
            attack.m_triggerEffect = new EffectList();
            attack.m_hitEffect = new EffectList();
            shared.m_triggerEffect = new EffectList();
            shared.m_hitEffect = new EffectList();
            shared.m_toolTier = 3;
            shared.m_attackForce = 40f;
            // The AI uses the coal on targets 8 to 35 m away, every 6 s at most, with its
            // health-percentage limit set to 0.5.
            shared.m_aiAttackRange = 35f;
            shared.m_aiAttackRangeMin = 8f;
            shared.m_aiAttackInterval = 6f;
            shared.m_aiAttackMaxAngle = 12f;
            shared.m_aiMaxHealthPercentage = 0.5f;
            attack.m_trailStartEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            shared.m_startEffect = new EffectList();
            shared.m_attackStatusEffect = null;

            MobFx.AttackFx(item,
                MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_fireball_cast", "sfx_arrow_hit", 0.7f, 0.8f) }),
                MobFx.List(new GameObject[] { MobFx.Sound("yule_sfx_gumdrop_throw", "sfx_arrow_hit", 0.6f, 0.7f), Embers() }), null);
            return item;
        }

        /// <summary>
        /// The fire left where krampus dies.
        /// </summary>
        public static GameObject DeathFireAoe()
        {
            // The fire left where krampus dies: 6 m across, hitting enemies for 90 fire and 40
            // blunt every 0.5 s over 2 s. The object lasts 2.5 s, and its particles are scaled 3.2
            // times.
            return MobFire.CloneAoe(DeathFire, "DvergerStaffFire_fire_aoe", (go, a) =>
            {
                a.m_useAttackSettings = false;
                a.m_damage = new HitData.DamageTypes() { m_fire = 90f, m_blunt = 40f };
                a.m_radius = 6f;
                a.m_ttl = 2f;
                a.m_hitInterval = 0.5f;
                a.m_hitOwner = false;
                a.m_hitFriendly = false;
                a.m_hitEnemy = true;
                a.m_attachToCaster = false;
                a.m_hitSame = false;
                a.m_placeOnGround = true;
                foreach (SphereCollider sphere in go.GetComponents<SphereCollider>()) sphere.radius = 6f;
                MobFire.Lifetime(go, 2.5f);
                foreach (Transform child in go.transform) MobParts.ScaleParticles(child.gameObject, 3.2f);
            });
        }
    }
}
