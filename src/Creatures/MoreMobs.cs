/*
 * Registers the seven festive creatures with Jotunn. Register runs each per-creature routine in
 * its own try/catch, and the Demon goes first. Each routine calls Make to clone a vanilla
 * creature, skin or tint it, set health and faction and clear its random gear. It then swaps in
 * cloned attack items, adjusts speed and damage modifiers, and adds behaviour components.
 * CreatureManager.AddCreature is the last call in every routine, so a routine that returns early
 * or throws leaves its creature unregistered. Drop configs name the trophies from RegisterItems
 * and other items by prefab name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;

namespace Yuletide.Creatures
{
    /// <summary>
    /// The festive mobs: Krampus and his demon form, the Gift Goblin, Jack Frost, the Mouse King with his
    /// mouse soldiers, and the Nutcracker soldier.
    /// </summary>
    internal static class MoreMobs
    {
        /// <summary>
        /// Prefab names for the cloned creatures; Register also uses them as the labels in its
        /// error log.
        /// </summary>
        public const string Krampus = "YuleKrampus";
        public const string Demon = "YuleKrampusDemon";
        public const string GiftGoblin = "YuleGiftGoblin";
        public const string JackFrost = "YuleJackFrost";
        public const string MouseKing = "YuleMouseKing";
        public const string Nutcracker = "YuleNutcrackerSoldier";
        public const string MouseSoldier = "YuleMouseSoldier";

        /// <summary>
        /// Seven names, the same set Register handles, though listed in a different order from the
        /// calls there.
        /// </summary>
        public static readonly string[] All =
            { Krampus, Demon, GiftGoblin, JackFrost, MouseKing, Nutcracker, MouseSoldier };

        /// <summary>
        /// Prefab names of the trophies, used by drop configs in RegisterKrampus, RegisterJackFrost
        /// and RegisterMouseKing.
        /// </summary>
        public const string KrampusTrophy = "YuleTrophyKrampus";
        public const string JackFrostTrophy = "YuleTrophyJackFrost";
        public const string MouseKingTrophy = "YuleTrophyMouseKing";

        // global key set when Krampus is defeated
        public const string KrampusKey = "defeated_yulekrampus";

        /// <summary>Their trophies must exist before the creatures so the drops can reference them.</summary>
        public static void RegisterItems()
        {
            YuleItems.AddTrophy(KrampusTrophy, "TrophyFrostTroll", "krampus", 600, new Color(0.25f, 0.17f, 0.13f));
            YuleItems.AddTrophy(JackFrostTrophy, "TrophyGoblinShaman", "jackfrost", 250, new Color(0.7f, 0.85f, 1f));
            YuleItems.AddTrophy(MouseKingTrophy, "TrophyGreydwarfBrute", "mouseking", 400, new Color(0.45f, 0.4f, 0.38f));
        }

        /// <summary>
        /// The Demon is registered before Krampus, whose KrampusPhases component only stores the
        /// Demon's prefab name as a string.
        /// </summary>
        public static void Register()
        {
            // each is isolated, so one throwing does not take down the others
            void Try(string n, System.Action a) { try { a(); } catch (System.Exception ex) { Jotunn.Logger.LogError($"Yuletide: {n} failed: {ex}"); } }
            // Try catches and logs any exception, then moves on to the next creature. Because
            // AddCreature comes last, a throw partway through leaves that creature out.
            Try(Demon, RegisterDemon);
            Try(Krampus, RegisterKrampus);
            Try(GiftGoblin, RegisterGiftGoblin);
            Try(JackFrost, RegisterJackFrost);
            Try(Nutcracker, RegisterNutcracker);
            Try(MouseKing, RegisterMouseKing);
            Try(MouseSoldier, RegisterMouseSoldier);
        }

        /// <summary>
        /// Shorthand for a drop entry. Chance defaults to 100 and level scaling to off; for
        /// example, D("Coins", 10, 30, 100f, true) drops 10 to 30 coins that scale with the
        /// creature's level.
        /// </summary>
        private static DropConfig D(string item, int min, int max, float chance = 100f, bool lvl = false)
            => new DropConfig { Item = item, MinAmount = min, MaxAmount = max, Chance = chance, LevelMultiplier = lvl };

        /// <summary>
        /// Shared setup: clone the base creature, name it, scale it, skin it (or tint it when no rig is
        /// baked), and set its health and faction without the base creature's random gear.
        /// </summary>
        private static CustomCreature Make(string prefabName, string baseCreature, string token, float scale,
            float health, Character.Faction faction, Color standIn, string rigKey, DropConfig[] drops, SpawnConfig[] spawns)
        {
            // The display name is a localisation token, so token "krampus" gives
            // "$enemy_yule_krampus". A null spawn list becomes an empty array, so creatures passed
            // null have no natural spawns.
            var creatureConfig = new CreatureConfig
            {
                Name = "$enemy_yule_" + token,
                DropConfigs = drops,
                SpawnConfigs = spawns ?? System.Array.Empty<SpawnConfig>()
            };
            string sharedName = creatureConfig.Name;
            var mob = new CustomCreature(prefabName, baseCreature, creatureConfig);
            MobNames.Restore(mob, sharedName);

            GameObject prefab = mob.Prefab;
            // All callers check for null and stop, so a missing base creature only skips that
            // creature.
            if (prefab == null) { Jotunn.Logger.LogError($"Yuletide: {prefabName}: base {baseCreature} not found"); return null; }

            // The multiplication scales the base prefab's existing scale rather than replacing it,
            // so a base at 1 with scale 1.2 ends at 1.2.
            prefab.transform.localScale *= scale;

            MobParts.CleanLevelEffects(prefab);

            // use the baked rig and texture when there is one, otherwise tint the base creature
            if (!Yuletide.Util.EmbeddedAssets.Exists(rigKey + "_rig.ymsh.gz") || !MobSkin.Apply(prefab, rigKey + "_rig.ymsh.gz", rigKey + "_albedo.jpg", null))
                Yuletide.Util.Tint.Apply(prefab, standIn, true);

            var humanoid = prefab.GetComponent<Humanoid>();
            // Health and faction from the arguments replace the base creature's values.
            humanoid.m_health = health;
            humanoid.m_faction = faction;
            // no random gear from the base creature
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];

            return mob;
        }

        /// <summary>Hide the held item visually but keep it usable: the stats come off its ItemData.</summary>
        private static void HideHeld(GameObject item)
        {
            // Renderers are found with includeInactive true, so inactive children are hidden as
            // well. A null item, or one with no attach point, is left alone.
            Transform attach = item == null ? null : MobParts.FindAttach(item);
            if (attach == null) return;
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        }

        /// <summary>
        /// A held ranged weapon cloned from the goblin archer's own ranged item, firing the given projectile,
        /// so the creature does not need a base item's ammo.
        /// </summary>
        private static GameObject FulingThrow(string name, GameObject projectile, HitData.DamageTypes damage, float range)
        {
            // Looks for the GoblinArcher prefab in Jotunn's prefab cache. If the archer, its
            // Humanoid or any ranged item is missing, the method returns null and the caller falls
            // back to melee only.
            GameObject archer = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("GoblinArcher");
            Humanoid archerHumanoid = archer == null ? null : archer.GetComponent<Humanoid>();
            // Takes the first ranged item in BaseItems order: default items, then random weapons,
            // then random sets.
            GameObject ranged = archerHumanoid == null ? null : BaseItems(archerHumanoid).FirstOrDefault(MobParts.IsRanged);
            if (ranged == null) return null;

            // A new item is cloned from the archer's ranged item by name. Only its shared data is
            // edited, so the original stays untouched.
            var item = new CustomItem(name, ranged.name);
            var d = item.ItemDrop.m_itemData.m_shared;
            d.m_damages = damage;
            d.m_damagesPerLevel = default; // no per-level scaling
            if (projectile != null) d.m_attack.m_attackProjectile = projectile;
            // With these values the AI uses the throw between 5 m and the given range, for example
            // 5 to 22 m for Jack Frost, and at most once every 4 seconds.
            d.m_aiAttackRange = range;
            d.m_aiAttackRangeMin = 5f;
            d.m_aiAttackInterval = 4f;
            HideHeld(item.ItemPrefab);

            // The item must be added to ItemManager so its prefab exists when the creature equips
            // it.
            ItemManager.Instance.AddItem(item);
            return item.ItemPrefab;
        }

        /// <summary>Every item the humanoid can carry, without nulls or duplicates.</summary>
        private static GameObject[] BaseItems(Humanoid h)
            => (h.m_defaultItems ?? System.Array.Empty<GameObject>())
                .Concat(h.m_randomWeapon ?? System.Array.Empty<GameObject>())
                .Concat((h.m_randomSets ?? System.Array.Empty<Humanoid.ItemSet>()).SelectMany(s => s.m_items ?? System.Array.Empty<GameObject>()))
                .Where(i => i != null).Distinct().ToArray();

        /// <summary>
        /// True when the item name contains "slam" in any letter case, or when its ItemDrop attack
        /// type is Area.
        /// </summary>
        private static bool IsArea(GameObject item)
        {
            var d = item.GetComponent<ItemDrop>();
            return item.name.ToLowerInvariant().Contains("slam") || (d != null && d.m_itemData.m_shared.m_attack.m_attackType == Attack.AttackType.Area);
        }

        /// <summary>
        /// Checks that the base prefab exists and carries an ItemDrop before cloning it, and wraps
        /// the clone in a try. Any failure logs a warning and returns null instead of throwing.
        /// </summary>
        private static GameObject SafeAttack(string name, string baseItem, HitData.DamageTypes damage, string look)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseItem);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                Jotunn.Logger.LogWarning($"Yuletide: {name}: '{baseItem}' is not an attack item, skipping that attack");
                return null;
            }
            try { return MobParts.WeaponAttack(name, baseItem, damage, look); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning($"Yuletide: {name}: could not clone '{baseItem}': {ex.Message}");
                return null;
            }
        }

        private static void RegisterKrampus()
        {
            // Krampus has 9000 health, uses the Boss faction and is scaled by 1.2. All four drops
            // have fixed amounts at 100 chance, and there are no spawn configs.
            Jotunn.Entities.CustomCreature krampus = Make(Krampus, "Fenring_Cultist", "krampus", 1.2f, 9000f, Character.Faction.Boss,
                new Color(0.22f, 0.15f, 0.12f), "krampus",
                new[] { D("YuleCoalKrampus", 10, 10), D("YuleKrampusChain", 6, 6), D(KrampusTrophy, 1, 1), D("YulePresent", 5, 5) }, null);
            if (krampus == null) return;
            GameObject kprefab = krampus.Prefab;

            var h = kprefab.GetComponent<Humanoid>();
            h.m_boss = true;
            // When he dies the game sets the global key KrampusKey.
            h.m_defeatSetGlobalKey = KrampusKey;

            // his own attack kit, with a plain club slam as fallback
            System.Collections.Generic.List<GameObject> kit = KrampusKit.Items(kprefab);
            // The fallback club is only added when KrampusKit returns no items.
            if (kit.Count == 0)
                kit.Add(SafeAttack("YuleKrampus_fallback", "GoblinClub", new HitData.DamageTypes { m_blunt = 90f }, null));

            h.m_defaultItems = kit.ToArray();
            // Clearing the random sets leaves the kit as his only weapons.
            h.m_randomSets = new Humanoid.ItemSet[0];

            // he is the slow one, all bulk
            h.m_walkSpeed *= 0.85f;
            // Both values take the same 0.85 factor, so a base speed of 10 becomes 8.5.
            h.m_speed *= 0.85f;
            h.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
            h.m_damageModifiers.m_spirit = HitData.DamageModifier.Weak;

            kprefab.AddComponent<KrampusPhases>().DemonPrefab = Demon;

            MobAnims.Override(kprefab, "RunCultist", "YuleRun_Krampus");

            KrampusKit.DeathFireAoe();

            kprefab.AddComponent<KrampusDeath>();
            kprefab.AddComponent<KrampusChain>();

            MobRig krprig = kprefab.GetComponentInChildren<MobRig>(true);
            // The furs are only tuned when the rig exists (searched including inactive children)
            // and has at least one dangle bone.
            if (krprig != null && krprig.DangleBones != null && krprig.DangleBones.Length > 0)
            {
                // tune the dangling furs and their leg and body colliders so they do not clip through his legs
                krprig.DangleKeep = 0.96f;
                krprig.DangleInert = 0.85f;
                krprig.DangleMaxSpeed = 6f;
                krprig.DangleIters = 6;
                krprig.DangleShared = true;
                krprig.DangleAttackStiff = 0.1f;
                krprig.DangleThick = 0.04f;
                // The three arrays line up by index, eight entries each; the first entry pairs
                // RightUpLeg with Rightmidleg at 0.2, and the last pairs Spine1 with Spine2 at
                // 0.39.
                krprig.DangleCapsules(
                    new[] { "RightUpLeg", "Rightmidleg", "RightLowLeg", "LeftUpLeg", "Leftmidleg", "LeftLowLeg", "Hips", "Spine1" },
                    new[] { "Rightmidleg", "RightLowLeg", "RightFoot", "Leftmidleg", "LeftLowLeg", "LeftFoot", "Spine1", "Spine2" },
                    new[] { 0.2f, 0.17f, 0.15f, 0.19f, 0.17f, 0.15f, 0.43f, 0.39f });
            }

            kprefab.AddComponent<KrampusPose>();

            MobDressing.Demonic(kprefab, "krampus", 1.6f, false);

            CreatureManager.Instance.AddCreature(krampus);
        }

        private static void RegisterDemon()
        {
            // The Demon is scaled by 1.45, larger than Krampus, with 600 health in the
            // PlainsMonsters faction. Chains drop 1 to 2 and scale with level; coal drops at
            // chance 40.
            Jotunn.Entities.CustomCreature demon = Make(Demon, "Fenring_Cultist", "krampusdemon", 1.45f, 600f, Character.Faction.PlainsMonsters,
                new Color(0.3f, 0.2f, 0.18f), "krampus_demon",
                new[] { D("YuleKrampusChain", 1, 2, 100f, true), D("YuleCoalKrampus", 1, 1, 40f, false) }, null);
            if (demon == null) return;
            GameObject dprefab = demon.Prefab;

            var dmelee = dprefab.GetComponent<Humanoid>();
            dmelee.m_defaultItems = DemonKit.Items(dprefab).ToArray();
            // This fallback calls WeaponAttack directly without SafeAttack, so an exception here
            // goes up to Register's Try and the Demon is not added.
            if (dmelee.m_defaultItems.Length == 0)
            {
                // fall back to a clone of the goblin club
                var attack = MobParts.WeaponAttack(Demon, "GoblinClub",
                    new HitData.DamageTypes { m_slash = 95f });
                HideHeld(attack);
                dmelee.m_defaultItems = new[] { attack };
            }
            dmelee.m_randomSets = new Humanoid.ItemSet[0];

            dprefab.AddComponent<DemonPose>();

            MobAnims.Override(dprefab, "RunCultist", "YuleDemon_Run");

            MobDressing.Demonic(dprefab, "demon", 1f, false);

            CreatureManager.Instance.AddCreature(demon);
        }

        private static void RegisterGiftGoblin()
        {
            // The Gift Goblin is the only creature here that spawns in the Plains, by day and by
            // night, with at most 2 alive, in groups of 1 to 2 at levels 1 to 2.
            Jotunn.Entities.CustomCreature giftGoblin = Make(GiftGoblin, "Goblin", "giftgoblin", 0.95f, 200f, Character.Faction.PlainsMonsters,
                new Color(0.45f, 0.55f, 0.35f), "gift_goblin",
                new[] { D("YulePresent", 1, 1), D("Coins", 10, 30, 100f, true) },
                new[] { new SpawnConfig { Name = "Yuletide_GiftGoblin_Plains", Biome = Heightmap.Biome.Plains, SpawnChance = 4f,
                    SpawnInterval = 600f, MaxSpawned = 2, MinGroupSize = 1, MaxGroupSize = 2, SpawnAtDay = true,
                    SpawnAtNight = true, MinLevel = 1, MaxLevel = 2 } });
            if (giftGoblin == null) return;
            GameObject goblin = giftGoblin.Prefab;

            var hg = goblin.GetComponent<Humanoid>();
            var gclub = MobParts.WeaponAttack(GiftGoblin, "GoblinClub", new HitData.DamageTypes { m_slash = 70f });
            HideHeld(gclub);
            hg.m_defaultItems = new[] { gclub };
            hg.m_randomSets = new Humanoid.ItemSet[0];

            // Run speed is multiplied by 1.1, so a base of 10 becomes 11.
            hg.m_runSpeed *= 1.1f; // small, quick getaway goblin

            // steals from you, then runs for it
            var thief = goblin.AddComponent<ElfThief>();
            // These ElfThief settings are the steal chance, whether it takes festive items, how
            // long it flees and the localised message token.
            thief.StealChance = 0.5f;
            thief.StealFestive = true;
            thief.FleeSeconds = 14f;
            thief.StoleMessage = "$msg_yule_giftgoblin_stole";
            goblin.AddComponent<GiftGoblinEscape>();

            MobDressing.Goblinish(goblin, "giftgoblin");

            NewAttacks.GiftGoblin(goblin);

            CreatureManager.Instance.AddCreature(giftGoblin);
        }

        private static void RegisterJackFrost()
        {
            // Jack Frost only spawns at night in the Mountain biome while the SnowStorm
            // environment is active, one at a time at level 1. His trophy drops at chance 50.
            Jotunn.Entities.CustomCreature jackFrost = Make(JackFrost, "Goblin", "jackfrost", 1.3f, 700f, Character.Faction.MountainMonsters,
                new Color(0.65f, 0.82f, 1f), "jack_frost",
                new[] { D(JackFrostTrophy, 1, 1, 50f), D("FreezeGland", 3, 5, 100f, true), D("Crystal", 2, 3), D("YulePresent", 1, 1) },
                new[] { new SpawnConfig { Name = "Yuletide_JackFrost_Mountain_Blizzard", Biome = Heightmap.Biome.Mountain, SpawnChance = 4f,
                    SpawnInterval = 900f, MaxSpawned = 1, MinGroupSize = 1, MaxGroupSize = 1, SpawnAtDay = false,
                    SpawnAtNight = true, MinLevel = 1, MaxLevel = 1, RequiredEnvironments = new System.Collections.Generic.List<string> { "SnowStorm" } } });
            if (jackFrost == null) return;
            GameObject frost = jackFrost.Prefab;

            var hj = frost.GetComponent<Humanoid>();
            var jclub = MobParts.WeaponAttack(JackFrost, "GoblinClub", new HitData.DamageTypes { m_blunt = 35f, m_frost = 50f });
            HideHeld(jclub);

            // an ice shard throw alongside his club
            var shard = Jotunn.Managers.PrefabManager.Instance.GetPrefab("YuleShamanFrostShard_projectile");
            // FulingThrow may return null, so he only gets the throw when a ranged base item is
            // found.
            GameObject throwWep = FulingThrow("YuleJackFrost_iceshards", shard,
                new HitData.DamageTypes { m_frost = 55f, m_pierce = 15f }, 22f);
            hj.m_defaultItems = throwWep != null ? new[] { jclub, throwWep } : new[] { jclub };
            hj.m_randomSets = new Humanoid.ItemSet[0];

            // Frost immunity fits his frost damage; fire does very high damage against him.
            hj.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
            hj.m_damageModifiers.m_fire = HitData.DamageModifier.VeryWeak;

            frost.AddComponent<FrostAura>();

            // Only keep-away is used here. He has no pounce or after-attack settings, since
            // PounceMax and AfterAttack stay 0. When a target is under 6 m and he is not swinging,
            // he backs off for 1.6 s, and the next keep-away can start 1.6 + 4 × 0.8..1.2, which
            // is 4.8 to 6.4 s later.
            MobTactics tactics = frost.AddComponent<MobTactics>();
            tactics.KeepAwayRange = 6f;
            tactics.KeepAwayDuration = 1.6f;
            tactics.KeepAwayCooldown = 4f;

            MobDressing.Frosty(frost);

            NewAttacks.JackFrost(frost);

            CreatureManager.Instance.AddCreature(jackFrost);
        }

        // a Greydwarf-based toy soldier on the players' side. Drops lean seasonal: wood and presents.
        private static void RegisterNutcracker()
        {
            // The Nutcracker is in the Players faction, with a 250 health Greydwarf base scaled by
            // 1.1.
            Jotunn.Entities.CustomCreature nutty = Make(Nutcracker, "Greydwarf", "nutcracker", 1.1f, 250f, Character.Faction.Players,
                new Color(0.75f, 0.12f, 0.12f), "nutcracker_soldier",
                new[] { D("Wood", 3, 5), D("FineWood", 1, 2, 60f), D("YulePresent", 1, 1, 10f) }, null);
            if (nutty == null) return;
            GameObject prefab = nutty.Prefab;

            var h = prefab.GetComponent<Humanoid>();
            // MeleeOnlyAttacks gets the Greydwarf's own default items and returns the replacement
            // array.
            h.m_defaultItems = MobParts.MeleeOnlyAttacks(Nutcracker, h.m_defaultItems, new HitData.DamageTypes { m_slash = 45f });
            h.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            h.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant; // padded
            // An empty group means he is not grouped with the base Greydwarfs.
            h.m_group = ""; // not kin to the greydwarfs he was carved from

            MobDressing.Toy(prefab);

            NewAttacks.Nutcracker(prefab);

            // The AI flags are only set when the base prefab has a MonsterAI.
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // he never goes after players or their buildings
                ai.m_attackPlayerObjects = false;
                ai.m_enableHuntPlayer = false;
            }

            CreatureManager.Instance.AddCreature(nutty);
        }

        private static void RegisterMouseKing()
        {
            // The Mouse King is scaled by 1.65, with 1500 health in ForestMonsters. The ruby drops
            // at chance 50.
            Jotunn.Entities.CustomCreature mouse = Make(MouseKing, "Goblin", "mouseking", 1.65f, 1500f, Character.Faction.ForestMonsters,
                new Color(0.45f, 0.4f, 0.38f), "mouse_king",
                new[] { D(MouseKingTrophy, 1, 1), D("YulePresent", 3, 3), D("Coins", 50, 100), D("Ruby", 1, 2, 50f) }, null);
            if (mouse == null) return;
            GameObject rat = mouse.Prefab;

            var h = rat.GetComponent<Humanoid>();
            var sword = MobParts.WeaponAttack(MouseKing, "GoblinClub", new HitData.DamageTypes { m_slash = 85f, m_poison = 25f });
            HideHeld(sword);
            h.m_defaultItems = new[] { sword };
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;

            // Run speed is multiplied by 1.1, so a base of 10 becomes 11.
            h.m_runSpeed *= 1.1f; // quicker to close than a goblin

            // When the target is between 4 and 9 m away and he is grounded and not attacking, he
            // pounces with velocity 7 m/s level plus 4.2 m/s up. The next pounce waits 6 ×
            // 0.8..1.3, which is 4.8 to 7.8 s. Within 2.2 m he backs off for 0.9 s, with the next
            // back-off 6.5 to 9.3 s later.
            var tactics = rat.AddComponent<MobTactics>();
            tactics.PounceMin = 4f;
            tactics.PounceMax = 9f;
            tactics.PounceCooldown = 6f;
            tactics.PounceSpeed = 7f;
            tactics.KeepAwayRange = 2.2f;
            tactics.KeepAwayDuration = 0.9f;
            tactics.KeepAwayCooldown = 7f;

            MobDressing.Rat(rat, 1f);

            NewAttacks.MouseKing(rat);

            CreatureManager.Instance.AddCreature(mouse);
        }

        private static void RegisterMouseSoldier()
        {
            // their own rig when it is baked, otherwise the Mouse King's
            string rigKey = Yuletide.Util.EmbeddedAssets.Exists("mouse_soldier_rig.ymsh.gz") ? "mouse_soldier" : "mouse_king";
            Jotunn.Entities.CustomCreature rank = Make(MouseSoldier, "Goblin", "mousesoldier", 0.85f, 160f, Character.Faction.ForestMonsters,
                new Color(0.4f, 0.36f, 0.34f), rigKey,
                new[] { D("Coins", 3, 8, 100f, true), D("YulePresent", 1, 1, 5f) }, null);
            if (rank == null) return;
            GameObject prefab = rank.Prefab;

            var hs = prefab.GetComponent<Humanoid>();
            var sword = MobParts.WeaponAttack(MouseSoldier, "GoblinClub", new HitData.DamageTypes { m_slash = 55f, m_poison = 15f });
            // their own saber look when it can be applied, otherwise hidden but usable
            if (!MobParts.UseModelLook(sword, "mousesaber", Vector3.zero, Quaternion.identity))
                HideHeld(sword);
            hs.m_defaultItems = new[] { sword };
            hs.m_randomSets = new Humanoid.ItemSet[0];
            // Run speed is multiplied by 1.15, so a base of 10 becomes 11.5.
            hs.m_runSpeed *= 1.15f; // quick little soldier charging as part of a company

            MobDressing.Rat(prefab, 1.35f);

            NewAttacks.MouseSoldier(prefab);

            CreatureManager.Instance.AddCreature(rank);
        }
    }
}
