/*
 * Dresses creature prefabs with sounds, particle bursts, footstep replacements and tactics
 * settings, one public method per creature kind. All of them except Reindeer and Goat first call
 * Hostile to widen the MonsterAI senses. They then route voices through MobFx.Voice or
 * MobFx.OwnVoice, append effects to the Humanoid's hit and death lists and to the attacks of its
 * default items, and set up MobTactics, MobFootsteps or boss components. The private helpers
 * TintedFirst, Crumbs, CrumbHit and SnowPuff turn a colour and a scale into named MobFx bursts.
 * Effects are mostly appended to the lists already on the prefab, so call order matters: for the
 * elves, ElfVoice rewrites attack effects before each role method builds on them.
 */
using UnityEngine;
using Jotunn.Managers;

namespace Yuletide.Creatures
{
    internal static class MobDressing
    {
        /// <summary>
        /// Palette used by the burst helpers; TintedFirst compares its colour argument against
        /// Frost and Sparkle by value, so passing either of those fields selects the ring-only
        /// variant.
        /// </summary>
        private static readonly Color Crumb = new Color(0.62f, 0.38f, 0.17f);
        private static readonly Color Icing = new Color(0.97f, 0.95f, 0.9f);
        private static readonly Color Gumdrop = new Color(0.35f, 0.92f, 0.40f);
        private static readonly Color Frost = new Color(0.62f, 0.86f, 1f);
        private static readonly Color Sparkle = new Color(1f, 0.92f, 0.60f);
        private static readonly Color GrinchFur = new Color(0.40f, 0.55f, 0.20f);
        private static readonly Color Bauble = new Color(0.85f, 0.10f, 0.12f);
        private static readonly Color Gold = new Color(1f, 0.78f, 0.30f);
        private static readonly Color Soot = new Color(0.12f, 0.10f, 0.09f);
        private static readonly Color Ember = new Color(1f, 0.45f, 0.12f);

        /// <summary>
        /// Builds a burst whose name joins the colour's RGB hex string with the scale in whole
        /// hundredths, and whose numeric settings grow linearly with scale. Because only rounded
        /// hundredths go into the name, scales of 0.404 and 0.4 produce the same name.
        /// </summary>
        private static GameObject TintedFirst(Color c, float scale, params string[] names)
        {
            // Frost and Sparkle ask for the ring alone.
            bool ringOnly = c == Frost || c == Sparkle;
            // Worked example at scale 0.4: count RoundToInt(10 + 5.6) = 16, second value 0.098,
            // third 1.84, last 0.12. The ring-only case swaps the seventh argument 0.5 for -0.05
            // and passes true as the final flag.
            return MobFx.Burst($"{ColorUtility.ToHtmlStringRGB(c)}_{Mathf.RoundToInt(scale * 100f)}",
                c, Mathf.RoundToInt(10f + 14f * scale), 0.07f + 0.07f * scale,
                1.2f + 1.6f * scale, 0.7f, ringOnly ? -0.05f : 0.5f,
                0.08f + 0.10f * scale, ringOnly);
        }

        /// <summary>
        /// A crumb-coloured burst named crumbs_ plus the scale in hundredths. Brute's Crumbs(2.2)
        /// gives a count of RoundToInt(12 + 35.2) = 47, and Man's Crumbs(0.5) gives 20.
        /// </summary>
        private static GameObject Crumbs(float scale) =>
            MobFx.Burst($"crumbs_{Mathf.RoundToInt(scale * 100f)}", Crumb,
                Mathf.RoundToInt(12f + 16f * scale), 0.05f + 0.05f * scale,
                1.5f + 1.5f * scale, 0.9f, 1.6f, 0.10f + 0.15f * scale);

        /// <summary>
        /// The smaller crumb burst used on hits. CrumbHit(0.3) gives RoundToInt(8.4) = 8, and
        /// CrumbHit(1.2) gives RoundToInt(15.6) = 16.
        /// </summary>
        private static GameObject CrumbHit(float scale) =>
            MobFx.Burst($"crumbhit_{Mathf.RoundToInt(scale * 100f)}", Crumb,
                Mathf.RoundToInt(6f + 8f * scale), 0.04f + 0.04f * scale,
                1.2f + scale, 0.6f, 1.6f, 0.05f + 0.05f * scale);

        /// <summary>
        /// An Icing-coloured burst whose seventh argument is 0.15, against 1.6 for the crumb
        /// bursts. SnowPuff(0.6) gives a count of 14, and the Grinch tantrum's SnowPuff(2) gives
        /// 28.
        /// </summary>
        private static GameObject SnowPuff(float scale) =>
            MobFx.Burst($"snow_{Mathf.RoundToInt(scale * 100f)}", Icing,
                Mathf.RoundToInt(8f + 10f * scale), 0.08f + 0.08f * scale,
                0.6f + 0.8f * scale, 0.8f, 0.15f, 0.08f + 0.08f * scale);

        /// <summary>
        /// The common first step of the hostile creature kinds. It can be called on a prefab
        /// without MonsterAI, in which case only the hooks run.
        /// </summary>
        public static void Hostile(GameObject prefab)
        {
            // The three hooks run before the MonsterAI check, so they are invoked for every prefab
            // passed in, including ones that then return early.
            MobAudit.Hook(); MobBalance.Hook(); MobAi.Hook();
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai == null) return;
            // Wide sight and hearing, and none of the passive, aggravatable or
            // hunt-player rules.
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 30f);
            // Mathf.Max only ever raises these ranges. A view range of 40 stays 40 and one of 10
            // becomes 30; hearing and alert are raised to at least 20 the same way.
            ai.m_hearRange = Mathf.Max(ai.m_hearRange, 20f);
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 20f);
            ai.m_passiveAggresive = false;
            ai.m_aggravatable = false;
            ai.m_enableHuntPlayer = false;
            // The logged values are the ranges after raising.
            Jotunn.Logger.LogInfo($"Yuletide: {prefab.name} hostile on sight " +
                $"(view {ai.m_viewRange}, hear {ai.m_hearRange}, alert {ai.m_alertRange})");
        }

        /// <summary>
        /// Returns the item's shared data, or null when the item is null or has no ItemDrop. The
        /// loops below treat null as a signal to skip that default item.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(GameObject item) =>
            item?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

        /// <summary>
        /// Gives elves a voice set of alert, idle, hurt and death lines. It also strips vanilla
        /// sounds from their weapons, adds an attack line to each start effect, and replaces every
        /// footstep with a snow step.
        /// </summary>
        private static void ElfVoice(GameObject prefab, string voiceBase, float pitch)
        {
            // Only the exact, case-sensitive string "goblin" selects the elf lines. Shaman passes
            // "GoblinShaman" and so gets the shaman lines.
            string own = voiceBase == "goblin" ? "elf" : "shaman";
            // The pitch is divided by 1.5 and clamped to 0.9–1.1. Scout's 1.5 gives 1.0, Archer's
            // 1.55 gives about 1.033, and Shaman's 1.4 gives about 0.933.
            float p = Mathf.Clamp(pitch / 1.5f, 0.9f, 1.1f);
            // Builds a clip name such as yule_vo_elf_alert with sfx_greydwarf_alerted as the
            // second argument, and scales the pitch band by p. At p ≈ 1.033 the band runs from
            // about 0.98 to 1.12.
            GameObject Line(string what, float vol = 1f) =>
                MobFx.Sound("yule_vo_" + own + "_" + what, "sfx_greydwarf_alerted", 0.95f * p, 1.08f * p, vol);
            // a high chime over the alert
            GameObject chime = MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.9f, 1.1f, 0.35f);
            // The four lists go in the order alert, idle, hurt, death. Hurt adds a 0.6 snow puff,
            // and death adds a second sound, a Sparkle ring and another puff.
            MobFx.Voice(prefab,
                MobFx.List(Line("alert", 0.7f), chime),
                MobFx.List(Line("idle", 0.6f)),
                MobFx.List(Line("hurt", 0.7f), SnowPuff(0.6f)),
                MobFx.List(Line("death", 0.8f), MobFx.Sound("yule_sfx_elf_death", "sfx_arrow_hit"),
                    TintedFirst(Sparkle, 0.7f, "vfx_ColdBall_Hit", "vfx_blob_frost_death"),
                    SnowPuff(0.6f)));
            // The ?? yields an empty array when m_defaultItems is null. Null entries and items
            // without ItemDrop are skipped.
            foreach (GameObject item in prefab.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            {
                ItemDrop d = item == null ? null : item.GetComponent<ItemDrop>();
                if (d == null) continue;
                // The attack comes from the item prefab's own shared data, so these edits land on
                // that item. The role methods that run after ElfVoice read these rewritten effects
                // when they append their own.
                Attack a = d.m_itemData.m_shared.m_attack;
                // Vanilla sounds are stripped from the start, trigger and hit effects, and only
                // start gets the elf attack line back. Trigger and hit stay silent until a role
                // method adds to them.
                a.m_startEffect = MobFx.Plus(MobFx.WithoutVanillaSounds(a.m_startEffect),
                    Line("attack", 0.6f));
                a.m_triggerEffect = MobFx.WithoutVanillaSounds(a.m_triggerEffect);
                a.m_hitEffect = MobFx.WithoutVanillaSounds(a.m_hitEffect);
            }
            // Install is called before the component is fetched or added, and an existing
            // MobOwnVoice is reused. Its AttackVoice is set to a new empty EffectList, while the
            // attack line travels on the start effects set above.
            MobOwnVoice.Install();
            (prefab.GetComponent<MobOwnVoice>() ?? prefab.AddComponent<MobOwnVoice>()).AttackVoice = new EffectList();
            // winter in the feet
            GameObject snow = MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 1.1f, 1.3f, 0.3f);
            // The true argument includes inactive children. Every step effect of every FootStep
            // gets the same one-element array holding the snow sound, which replaces whatever
            // prefabs it listed.
            FootStep[] feet = prefab.GetComponentsInChildren<FootStep>(true);
            for (int i = 0; i < feet.Length; i++) foreach (FootStep.StepEffect e in feet[i].m_effects)
                e.m_effectPrefabs = new[] { snow };
        }

        /// <summary>
        /// The elf with the bauble mace: elf voice at pitch 1.5, extra swing, jingle and hit
        /// effects on each weapon, and flee effects.
        /// </summary>
        public static void Scout(GameObject prefab)
        {
            // ElfVoice must run before the loop below, because the loop appends to the start and
            // hit effects that ElfVoice has just stripped and extended.
            Hostile(prefab);
            ElfVoice(prefab, "goblin", 1.5f);
            foreach (GameObject item in prefab.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // a high chime from the bauble mace as the attack triggers
                MobFx.AttackFx(item,
                    MobFx.Plus(s.m_attack.m_startEffect,
                        MobFx.Sound("yule_sfx_mace_swing", "sfx_arrow_hit", 0.95f, 1.1f, 0.8f)),
                    MobFx.List(MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 1.1f, 1.25f, 0.35f)),
                    MobFx.Plus(s.m_attack.m_hitEffect,
                        MobFx.Sound("yule_sfx_cookie_hit", "sfx_arrow_hit", 1.3f, 1.5f, 0.8f),
                        TintedFirst(Icing, 0.4f, "vfx_ColdBall_Hit", "vfx_firetreecut_snow")));
            }
            // A new MobTactics is added with only FleeEffects set; every other tactics value keeps
            // the component's default.
            prefab.AddComponent<MobTactics>().FleeEffects = MobFx.List(
                MobFx.Sound("yule_vo_elf_giggle", "sfx_greydwarf_alerted", 0.97f, 1.06f, 0.8f),
                MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.92f, 1.08f, 1f));
        }

        /// <summary>
        /// The elf archer: elf voice, bow draw and twang effects, a cloned frost projectile for
        /// every weapon, and keep-away tactics.
        /// </summary>
        public static void Archer(GameObject prefab)
        {
            Hostile(prefab);
            ElfVoice(prefab, "goblin", 1.55f);
            Humanoid h = prefab.GetComponent<Humanoid>();
            // This first pass sets the start list (draw sound and voice) and the trigger list
            // (twang and a 0.4 Frost ring) for every default item, without first checking for
            // ItemDrop.
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
                MobFx.AttackFx(item,
                    MobFx.List(MobFx.Sound("yule_sfx_bow_draw", "sfx_bow_draw", 0.95f, 1.05f, 0.9f),
                        MobFx.Sound("yule_vo_elf_attack", "sfx_greydwarf_alerted", 0.95f, 1.08f, 0.6f)),
                    MobFx.List(MobFx.Sound("yule_sfx_bow_twang", "sfx_bow_fire", 0.95f, 1.08f, 1f),
                        TintedFirst(Frost, 0.4f, "vfx_bow_fire", "vfx_ColdBall_launch")));
            // the elves shoot a frost arrow of their own
            GameObject iceArrow = MobParts.CloneProjectile("YuleElfIceArrow_projectile",
                "bow_projectile_frost");
            // The cloned arrow gets an impact sound and a small Frost ring as its hit effects.
            // This ring has the same name as the launch ring above, because both use Frost at 0.4.
            MobFx.ProjectileHit(iceArrow,
                MobFx.List(MobFx.Sound("yule_sfx_snow_impact", "sfx_arrow_hit", 1.2f, 1.4f, 0.7f),
                    TintedFirst(Frost, 0.4f)));
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                // The projectile is only swapped in when the clone exists and the item has shared
                // data; otherwise the item keeps its original projectile.
                if (s != null && iceArrow != null) s.m_attack.m_attackProjectile = iceArrow;
            }
            // Keep-away at 8 for 2.6 s, at most every 4 s, with retreat capped at 14. Shaman uses
            // a tighter 3.5, 1.4 s and 6 s.
            MobTactics tactics = prefab.AddComponent<MobTactics>();
            tactics.KeepAwayRange = 8f;
            tactics.KeepAwayDuration = 2.6f;
            tactics.KeepAwayCooldown = 4f;
            tactics.RetreatMax = 14f;
        }

        /// <summary>
        /// The elf shaman: shaman voice lines, cast effects chosen by weapon name, dressed
        /// frost-shard and snowball projectiles, and short keep-away tactics.
        /// </summary>
        public static void Shaman(GameObject prefab)
        {
            Hostile(prefab);
            ElfVoice(prefab, "GoblinShaman", 1.4f);
            Humanoid h = prefab.GetComponent<Humanoid>();
            // The cast sound and the 0.6 Frost ring are built once and placed in the start list of
            // both weapon kinds.
            GameObject cast = MobFx.Sound("yule_sfx_frost_cast", "sfx_stafffrostorbs_cast", 0.95f, 1.05f, 1f);
            GameObject ring = TintedFirst(Frost, 0.6f, "vfx_ColdBall_launch", "vfx_ColdBall_Hit");
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                // Matching uses the lowercase item name, and frostcone is tested first. Frostcone
                // weapons get a cone sound and a 0.9 Frost ring with count RoundToInt(22.6) = 23;
                // snowball weapons get a throw sound. Any other item is left as it is.
                string n = item.name.ToLowerInvariant();
                if (n.Contains("frostcone"))
                    MobFx.AttackFx(item,
                        MobFx.List(cast, ring, MobFx.Sound("yule_vo_shaman_attack", "sfx_greydwarf_alerted", 0.95f, 1.08f, 0.6f)),
                        MobFx.List(MobFx.Sound("yule_sfx_frost_cone", "sfx_icestaff_start", 0.95f, 1.05f, 1f),
                            TintedFirst(Frost, 0.9f, "vfx_dragon_ice_hit", "vfx_ColdBall_Hit")));
                else if (n.Contains("snowball"))
                    MobFx.AttackFx(item,
                        MobFx.List(cast, ring, MobFx.Sound("yule_vo_shaman_attack", "sfx_greydwarf_alerted", 0.95f, 1.08f, 0.6f)),
                        MobFx.List(MobFx.Sound("yule_sfx_snowball_throw", "sfx_arrow_hit", 0.9f, 1.1f, 0.9f)));
            }
            // Both projectiles are looked up by name in PrefabManager. The shard gets a
            // high-pitched quiet impact and a 0.3 ring; the snowball gets a 0.7 snow puff and a
            // 0.6 ring.
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleShamanFrostShard_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_snow_impact", "sfx_arrow_hit", 1.4f, 1.6f, 0.45f),
                    TintedFirst(Frost, 0.3f)));
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleShamanSnowball_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_snow_impact", "sfx_snow_hit_transient", 0.9f, 1.1f),
                    SnowPuff(0.7f), TintedFirst(Frost, 0.6f, "vfx_ColdBall_Hit")));
            // Keep-away at 3.5 for 1.4 s with a 6 s cooldown; RetreatMax keeps the component's
            // default, unlike Archer.
            MobTactics tactics = prefab.AddComponent<MobTactics>();
            tactics.KeepAwayRange = 3.5f;
            tactics.KeepAwayDuration = 1.4f;
            tactics.KeepAwayCooldown = 6f;
        }

        // Enchanted cookies: their own voice, crumbs when hit or killed,
        // and footsteps at every stride.
        private static void CookieVoice(GameObject prefab, string voice, float crumbScale)
        {
            // The hit burst is CrumbHit at 60% of crumbScale and the death burst is full Crumbs.
            // For Man's 0.5 that means CrumbHit(0.3) with count 8 and Crumbs(0.5) with count 20.
            MobFx.OwnVoice(prefab, voice, CrumbHit(crumbScale * 0.6f), Crumbs(crumbScale));
            Humanoid h = prefab.GetComponent<Humanoid>();
            // These sounds are appended to the Humanoid's existing hit and death effects rather
            // than replacing them.
            h.m_hitEffects = MobFx.Plus(h.m_hitEffects,
                MobFx.Sound("yule_sfx_cookie_hit", "sfx_arrow_hit", 0.9f, 1.15f));
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects,
                MobFx.Sound("yule_sfx_cookie_crumble", "sfx_arrow_hit", 0.95f, 1.05f));
            // Each call adds a new MobFootsteps with a 0.7 stride, which both cookie kinds share.
            MobFootsteps steps = prefab.AddComponent<MobFootsteps>();
            steps.StrideMeters = 0.7f;
            steps.Step = MobFx.List(MobFx.Sound("yule_sfx_cookie_step", "sfx_arrow_hit", 0.85f, 1.2f, 0.45f));
        }

        /// <summary>
        /// Dresses only the hit effect; start and trigger are passed as null. Its crumbScale is
        /// separate from CookieVoice's: Man passes 0.35 (CrumbHit count RoundToInt(8.8) = 9) and
        /// Warrior 0.5 (count 10).
        /// </summary>
        private static void CookieAttacks(GameObject prefab, float crumbScale)
        {
            foreach (GameObject item in prefab.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                MobFx.AttackFx(item, null, null,
                    MobFx.Plus(s.m_attack.m_hitEffect,
                        MobFx.Sound("yule_sfx_cookie_hit", "sfx_arrow_hit", 1f, 1.2f, 0.8f), CrumbHit(crumbScale)));
            }
        }

        /// <summary>
        /// The small cookie: cookie voice and attacks, short frequent pounces, and circling while
        /// charging.
        /// </summary>
        public static void Man(GameObject prefab)
        {
            Hostile(prefab);
            CookieVoice(prefab, "cookie", 0.5f);
            CookieAttacks(prefab, 0.35f);
            MobTactics t = prefab.AddComponent<MobTactics>();
            // Pounces from 2.5 to 5.5 at speed 5.5, at most every 4.5 s. Warrior's 3–6 at 6.5
            // every 7 s lunges further and faster but less often.
            t.PounceMin = 2.5f; t.PounceMax = 5.5f;
            t.PounceSpeed = 5.5f; t.PounceCooldown = 4.5f;
            t.PounceEffects = MobFx.List(MobFx.Sound("yule_vo_cookie_attack", "sfx_arrow_hit", 1f, 1.15f, 1f),
                MobFx.Sound("yule_sfx_cookie_step", "sfx_arrow_hit", 0.92f, 1.08f));
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            // Set only when a MonsterAI is present; Warrior leaves this flag untouched.
            if (ai != null) ai.m_circulateWhileCharging = true;
        }

        public static void Warrior(GameObject prefab)
        {
            Hostile(prefab);
            CookieVoice(prefab, "warrior", 0.7f);
            CookieAttacks(prefab, 0.5f);
            MobTactics t = prefab.AddComponent<MobTactics>();
            t.PounceMin = 3f; t.PounceMax = 6f;
            t.PounceSpeed = 6.5f; t.PounceCooldown = 7f;
            t.PounceEffects = MobFx.List(MobFx.Sound("yule_vo_warrior_attack", "sfx_arrow_hit", 0.95f, 1.05f));
        }

        /// <summary>
        /// The large cookie: its own heavy voice and crumbs, cracking death and alert sounds, wide
        /// crumbling footsteps, and attacks split into ranged, slam and melee.
        /// </summary>
        public static void Brute(GameObject prefab)
        {
            Hostile(prefab);
            // the thickest crumbs in the game for the thickest cookie in the game
            MobFx.OwnVoice(prefab, "brute", CrumbHit(1.2f), Crumbs(2.2f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            h.m_hitEffects = MobFx.Plus(h.m_hitEffects, MobFx.Sound("yule_sfx_cookie_hit", "sfx_arrow_hit", 0.7f, 0.85f));
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects,
                MobFx.Sound("yule_sfx_brute_crack", "sfx_arrow_hit", 0.95f, 1.0f),
                MobFx.Sound("yule_sfx_cookie_crumble", "sfx_arrow_hit", 0.7f, 0.8f));
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            // A half-volume crack is appended to the alert effects, only when MonsterAI exists.
            if (ai != null) ai.m_alertedEffects = MobFx.Plus(ai.m_alertedEffects, MobFx.Sound("yule_sfx_brute_crack", "sfx_arrow_hit", 1f, 1f, 0.5f));
            // A 2.2 stride, and every step also throws Crumbs(0.5) with count 20.
            MobFootsteps steps = prefab.AddComponent<MobFootsteps>();
            steps.StrideMeters = 2.2f;
            steps.Step = MobFx.List(MobFx.Sound("yule_sfx_brute_step", "sfx_arrow_hit", 0.9f, 1.05f), Crumbs(0.5f));
            foreach (GameObject item in prefab.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            {
                // The first matching rule wins. Ranged items get only a throw trigger. Items named
                // with slam, or with an area attack, get a crack and Crumbs(1.6) (count
                // RoundToInt(37.6) = 38) appended to their trigger. Everything else gets a low
                // cookie hit appended to its hit effect.
                string n = item.name.ToLowerInvariant();
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                if (MobParts.IsRanged(item))
                    MobFx.AttackFx(item, null,
                        MobFx.List(MobFx.Sound("yule_sfx_gumdrop_throw", "sfx_arrow_hit", 0.85f, 1.0f)));
                else if (n.Contains("slam") || s.m_attack.m_attackType == Attack.AttackType.Area)
                    MobFx.AttackFx(item, null,
                        MobFx.Plus(s.m_attack.m_triggerEffect,
                            MobFx.Sound("yule_sfx_brute_crack", "sfx_arrow_hit", 0.9f, 1.0f),
                            Crumbs(1.6f)));
                else
                    MobFx.AttackFx(item, null, null,
                        MobFx.Plus(s.m_attack.m_hitEffect,
                            MobFx.Sound("yule_sfx_cookie_hit", "sfx_arrow_hit", 0.7f, 0.85f)));
            }
            // Gumdrop is not a ring colour, so this is the full burst at scale 1, with count 24.
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleBruteGumdrop_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_gumdrop_splat", "sfx_rock_hit", 0.85f, 1.1f),
                    TintedFirst(Gumdrop, 1f, "vfx_blob_frost_hit", "vfx_BombBlob_explode_frost", "vfx_ColdBall_Hit")));
        }

        /// <summary>
        /// The Grinch: fur and glitter bursts, its own voice, dressed sack and ornament attacks and
        /// projectiles, and effects for whichever Grinch components the prefab carries.
        /// </summary>
        public static void Grinch(GameObject prefab)
        {
            Hostile(prefab);
            // green fur flying, red and gold bauble glitter, onion breath
            GameObject furLight = MobFx.Burst("grinchfur_05", GrinchFur, 14, 0.06f, 1.6f, 0.8f, 0.6f, 0.15f);
            GameObject furDeep = MobFx.Burst("grinchfur_14", GrinchFur, 36, 0.09f, 2.4f, 1.2f, 0.6f, 0.35f);
            GameObject redGlitter = MobFx.Burst("glitter_red", Bauble, 22, 0.05f, 3.2f, 0.9f, 0.4f, 0.12f, true);
            GameObject goldGlitter = MobFx.Burst("glitter_gold", Gold, 18, 0.045f, 2.8f, 1f, 0.3f, 0.12f, true);
            GameObject slime = MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 0.75f, 0.9f, 0.5f);
            // furLight and furDeep go to OwnVoice together with the snow-step sound at a low
            // 0.75–0.9 band.
            MobFx.OwnVoice(prefab, "grinch", furLight, furDeep, slime);
            Humanoid h = prefab.GetComponent<Humanoid>();
            // Both glitters and a low jingle are appended to the existing death effects.
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects, redGlitter, goldGlitter,
                MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.8f, 0.9f, 0.8f));
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // Ranged items get only an ornament-throw trigger. All other items get a swing
                // appended to start and a sack hit plus a 0.5 snow puff appended to hit, with the
                // trigger passed as null.
                if (MobParts.IsRanged(item))
                    MobFx.AttackFx(item, null,
                        MobFx.List(MobFx.Sound("yule_sfx_ornament_throw", "sfx_arrow_hit", 0.95f, 1.08f, 0.9f)));
                else
                    MobFx.AttackFx(item,
                        MobFx.Plus(s.m_attack.m_startEffect, MobFx.Sound("yule_sfx_sack_swing", "sfx_arrow_hit", 0.9f, 1.05f)),
                        null,
                        MobFx.Plus(s.m_attack.m_hitEffect,
                            MobFx.Sound("yule_sfx_sack_hit", "sfx_arrow_hit", 0.9f, 1.05f), SnowPuff(0.5f)));
            }
            // the thrown ornament shatters in sprayed glitter
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleGrinchOrnament_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_glass_shatter", "sfx_arrow_hit", 0.9f, 1.1f),
                    redGlitter, goldGlitter, TintedFirst(Frost, 0.7f, "vfx_ColdBall_Hit")));
            // Besides the glitter, the present bomb has two inline-coloured bursts: a flash with a
            // -0.2 seventh argument and the true flag, and 20 scraps with 1.2.
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleGrinchPresentBomb_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_present_pop", "sfx_arrow_hit", 0.9f, 1.05f),
                    redGlitter, goldGlitter,
                    MobFx.Burst("present_flash", new Color(1f, 0.55f, 0.15f), 30, 0.12f, 4f, 0.7f, -0.2f, 0.4f, true),
                    MobFx.Burst("wrapping_scraps", new Color(0.15f, 0.55f, 0.2f), 20, 0.08f, 3f, 1.2f, 1.2f, 0.3f)));
            // GrinchMoves, GrinchHeist and GrinchFury are each dressed only if they are already on
            // the prefab; none of them is added here.
            GrinchMoves gm = prefab.GetComponent<GrinchMoves>();
            if (gm != null)
            {
                gm.BreathStart = MobFx.List(MobFx.Sound("yule_sfx_onion_breath", "sfx_greydwarf_alerted", 0.95f, 1.05f));
                gm.BreathPuff = MobFx.List(MobFx.Burst("onion_cloud", new Color(0.55f, 0.75f, 0.25f), 6, 0.9f, 0.6f, 1.6f, -0.03f, 0.4f));
                // The tantrum combines a SnowPuff(2) with count 28 and the furDeep burst.
                gm.Tantrum = MobFx.List(MobFx.Sound("yule_vo_grinch_tantrum", "sfx_greydwarf_alerted"), SnowPuff(2f), furDeep);
            }
            // One laugh object is shared by the heist gloat and the flee list.
            GameObject laugh = MobFx.Sound("yule_vo_grinch_laugh", "sfx_greydwarf_alerted", 0.95f, 1.05f);
            GrinchHeist heist = prefab.GetComponent<GrinchHeist>();
            if (heist != null) heist.GloatEffects = MobFx.List(laugh, goldGlitter);
            GrinchFury fury = prefab.GetComponent<GrinchFury>();
            if (fury != null) fury.FuryEffects = MobFx.List(MobFx.Sound("yule_vo_grinch_fury", "sfx_greydwarf_alerted"), furDeep);
            // he laughs as he flees
            MobTactics t = prefab.GetComponent<MobTactics>() ?? prefab.AddComponent<MobTactics>();
            t.FleeEffects = MobFx.List(laugh);
            t.KeepAwayRange = 3f; t.KeepAwayDuration = 1.2f; t.KeepAwayCooldown = 9f;
        }

        // Soot and embers under every swing, and the summon/berserk voices
        // hooked on its phase triggers.
        public static void Demonic(GameObject prefab, string voice, float scale, bool dressAttacks = true)
        {
            Hostile(prefab);
            // Names and sizes follow scale. At 1.5 the bursts are soot_150 with count 21 and
            // embers_150 with count 27; at 1.0 the counts are 14 and 18. Counts round down to zero
            // for scales below about 0.04.
            GameObject ash = MobFx.Burst($"soot_{Mathf.RoundToInt(scale * 100f)}", Soot,
                Mathf.RoundToInt(14f * scale), 0.08f * scale, 1.8f * scale, 1f, 0.3f, 0.20f * scale);
            GameObject fire = MobFx.Burst($"embers_{Mathf.RoundToInt(scale * 100f)}", Ember,
                Mathf.RoundToInt(18f * scale), 0.05f * scale, 2.5f * scale, 1.1f, -0.1f, 0.25f * scale, true);
            // Soot and embers go to OwnVoice with a hoof step pitched low at 0.6–0.75.
            MobFx.OwnVoice(prefab, voice, ash, fire,
                MobFx.Sound("yule_sfx_hoof_step", "sfx_arrow_hit", 0.6f, 0.75f, 0.9f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            GameObject chain = MobFx.Sound("yule_sfx_chain_whip", "sfx_arrow_hit", 0.85f, 1.05f);
            // With dressAttacks false only the item loop is skipped; the voice and phase effects
            // are still set.
            if (dressAttacks) foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // Ranged items come first. Area attacks take the eruption branch only when scale
                // is strictly above 1.2, so at exactly 1.2 they fall to the plain branch. The
                // eruption bursts keep fixed names and counts of 90 and 50 whatever the scale.
                if (MobParts.IsRanged(item))
                    MobFx.AttackFx(item, null,
                        MobFx.List(MobFx.Sound("yule_sfx_gumdrop_throw", "sfx_arrow_hit", 0.6f, 0.7f), fire));
                else if (s.m_attack.m_attackType == Attack.AttackType.Area && scale > 1.2f)
                    // on the biggest ones the area attack erupts in embers and soot
                    MobFx.AttackFx(item,
                        MobFx.Plus(s.m_attack.m_startEffect, chain),
                        MobFx.Plus(s.m_attack.m_triggerEffect,
                            MobFx.Burst("krampus_burst", Ember, 90, 0.16f, 9f, 1f, -0.05f, 1.2f, true),
                            MobFx.Burst("krampus_burst_soot", Soot, 50, 0.22f, 6f, 1.4f, 0.2f, 1.2f),
                            MobFx.Sound("yule_sfx_brute_crack", "sfx_rock_hit", 0.6f, 0.7f)),
                        MobFx.Plus(s.m_attack.m_hitEffect, fire));
                else
                    MobFx.AttackFx(item,
                        MobFx.Plus(s.m_attack.m_startEffect, chain), null,
                        MobFx.Plus(s.m_attack.m_hitEffect, ash));
            }
            // Phase effects are set only when KrampusPhases is already present; both lists reuse
            // the scaled fire burst.
            KrampusPhases phases = prefab.GetComponent<KrampusPhases>();
            if (phases != null)
            {
                phases.SummonEffects = MobFx.List(MobFx.Sound("yule_vo_krampus_alert", "sfx_greydwarf_alerted", 0.8f, 0.85f), fire, ash);
                phases.BerserkEffects = MobFx.List(MobFx.Sound("yule_vo_krampus_attack", "sfx_greydwarf_alerted", 0.7f, 0.75f), fire);
            }
        }

        /// <summary>
        /// The gift goblins: tinsel bursts and their own voice, cheering flee effects and
        /// hit-and-run tactics, and higher-pitched sack sounds on every weapon.
        /// </summary>
        public static void Goblinish(GameObject prefab, string voice)
        {
            Hostile(prefab);
            // Sparkle tinsel with fixed names, counts 18 and 36, both passing the true flag.
            GameObject tinsel = MobFx.Burst("tinsel", Sparkle, 18, 0.05f, 2.2f, 0.9f, 0.4f, 0.15f, true);
            MobFx.OwnVoice(prefab, voice, tinsel,
                MobFx.Burst("tinsel_big", Sparkle, 36, 0.06f, 2.8f, 1.1f, 0.4f, 0.3f, true),
                MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 1.1f, 1.3f, 0.3f));
            // they flee cheering
            MobTactics t = prefab.GetComponent<MobTactics>() ?? prefab.AddComponent<MobTactics>();
            t.FleeEffects = MobFx.List(
                MobFx.Sound("yule_vo_giftgoblin_alert", "sfx_greydwarf_alerted", 1f, 1.1f),
                MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.92f, 1.08f));
            // After an attack there is a 0.5 chance to retreat, using a 2.5 setting, with retreat
            // capped at 10 and a keep-away cooldown of 6. These values also overwrite a MobTactics
            // that was already on the prefab.
            t.AfterAttack = 2.5f; t.AfterAttackChance = 0.5f; t.RetreatMax = 10f;
            t.KeepAwayCooldown = 6f;
            // Every item with shared data gets a high sack swing appended to start and a sack hit
            // appended to hit, with the trigger passed as null.
            foreach (GameObject item in prefab.GetComponent<Humanoid>().m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                MobFx.AttackFx(item,
                    MobFx.Plus(s.m_attack.m_startEffect,
                        MobFx.Sound("yule_sfx_sack_swing", "sfx_arrow_hit", 1.1f, 1.25f, 0.8f)),
                    null,
                    MobFx.Plus(s.m_attack.m_hitEffect,
                        MobFx.Sound("yule_sfx_sack_hit", "sfx_arrow_hit", 1.1f, 1.2f, 0.8f)));
            }
        }

        /// <summary>
        /// The frost creature: Frost-ring voice bursts, a shattering snowy death, and a frost cast
        /// on each weapon's start.
        /// </summary>
        public static void Frosty(GameObject prefab)
        {
            Hostile(prefab);
            // Frost takes the ring-only path in TintedFirst, so both bursts are rings: count 17 at
            // scale 0.5 and RoundToInt(29.6) = 30 at 1.4.
            MobFx.OwnVoice(prefab, "jackfrost", TintedFirst(Frost, 0.5f),
                TintedFirst(Frost, 1.4f), MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 1f, 1.2f, 0.25f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            // A SnowPuff(1.4) with count 19 and a low shatter are appended to the death effects.
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects, SnowPuff(1.4f),
                MobFx.Sound("yule_sfx_glass_shatter", "sfx_arrow_hit", 0.8f, 0.9f));
            // Only a start list is given (cast sound and small ring); the trigger is passed as
            // null and no hit list is supplied.
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
                MobFx.AttackFx(item,
                    MobFx.List(MobFx.Sound("yule_sfx_frost_cast", "sfx_stafffrostorbs_cast", 1.05f, 1.15f),
                        TintedFirst(Frost, 0.5f)),
                    null);
        }

        /// <summary>
        /// The toy: wood-chip voice bursts, wooden footsteps, and red paint appended to its hit
        /// effects. Its weapons are not dressed.
        /// </summary>
        public static void Toy(GameObject prefab)
        {
            Hostile(prefab);
            GameObject chips = MobFx.Burst("woodchips", new Color(0.75f, 0.6f, 0.4f), 14, 0.05f, 1.8f, 0.8f, 1.4f, 0.12f);
            GameObject paint = MobFx.Burst("redpaint", new Color(0.75f, 0.1f, 0.1f), 14, 0.04f, 1.6f, 0.8f, 1.4f, 0.12f);
            MobFx.OwnVoice(prefab, "nutcracker", chips,
                MobFx.Burst("woodchips_big", new Color(0.75f, 0.6f, 0.4f), 34, 0.07f, 2.4f, 1f, 1.4f, 0.3f),
                MobFx.Sound("yule_sfx_wood_step", "sfx_arrow_hit", 0.9f, 1.1f, 0.45f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            h.m_hitEffects = MobFx.Plus(h.m_hitEffects, paint);
        }

        /// <summary>
        /// pitch scales the step's pitch band and divides its volume; pitch 2 gives 1.4–1.7 at
        /// volume 0.25. pitch is expected to be non-zero, since 0 makes the volume infinite. pitch
        /// is also passed to OwnVoice.
        /// </summary>
        public static void Rat(GameObject prefab, float pitch = 1f)
        {
            Hostile(prefab);
            GameObject fur = MobFx.Burst("ratfur", new Color(0.45f, 0.4f, 0.36f), 16, 0.06f, 1.8f, 0.9f, 0.6f, 0.18f);
            MobFx.OwnVoice(prefab, "mouseking", fur,
                MobFx.Burst("ratfur_big", new Color(0.45f, 0.4f, 0.36f), 40, 0.08f, 2.6f, 1.2f, 0.6f, 0.4f),
                MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 0.7f * pitch, 0.85f * pitch, 0.5f / pitch), pitch);
            Humanoid h = prefab.GetComponent<Humanoid>();
            // Gold is not a ring colour, so the death burst is the full TintedFirst at scale 1
            // with count 24.
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects,
                TintedFirst(Gold, 1f), MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.7f, 0.8f));
        }

        /// <summary>
        /// The snowman: snow-puff voice bursts, a frosty death, throws for ranged weapons, swipes
        /// and puffs for melee, and a dressed snowball projectile.
        /// </summary>
        public static void Snowman(GameObject prefab)
        {
            Hostile(prefab);
            GameObject crunch = MobFx.Sound("yule_sfx_snow_step", "sfx_arrow_hit", 0.8f, 1f, 0.6f);
            MobFx.OwnVoice(prefab, "snowman", SnowPuff(0.6f), SnowPuff(1.2f), crunch);
            Humanoid h = prefab.GetComponent<Humanoid>();
            h.m_deathEffects = MobFx.Plus(h.m_deathEffects,
                TintedFirst(Frost, 0.8f), MobFx.Sound("yule_sfx_snow_impact", "sfx_arrow_hit", 0.7f, 0.8f));
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // Ranged items get only a throw trigger; melee items get a swipe on start and an
                // impact plus a 0.6 puff on hit, with the trigger passed as null.
                if (MobParts.IsRanged(item))
                    MobFx.AttackFx(item, null,
                        MobFx.List(MobFx.Sound("yule_sfx_snowball_throw", "sfx_arrow_hit", 0.8f, 0.95f)));
                else
                    MobFx.AttackFx(item,
                        MobFx.Plus(s.m_attack.m_startEffect, MobFx.Sound("yule_sfx_snow_swipe", "sfx_arrow_hit", 0.8f, 0.95f, 0.9f)),
                        null,
                        MobFx.Plus(s.m_attack.m_hitEffect,
                            MobFx.Sound("yule_sfx_snow_impact", "sfx_arrow_hit", 0.75f, 0.9f), SnowPuff(0.6f)));
            }
            // The shared snowball projectile is looked up by name and gets an impact sound and a
            // 0.6 puff.
            MobFx.ProjectileHit(PrefabManager.Instance.GetPrefab("YuleSnowball_projectile"),
                MobFx.List(MobFx.Sound("yule_sfx_snow_impact", "sfx_arrow_hit", 0.85f, 1f), SnowPuff(0.6f)));
        }

        /// <summary>
        /// Reindeer and Goat skip Hostile, so their MonsterAI ranges and passive or hunt flags keep
        /// their prefab values, and the three hooks are not called for them.
        /// </summary>
        public static void Reindeer(GameObject prefab)
        {
            MobFx.OwnVoice(prefab, "reindeer", SnowPuff(0.4f), SnowPuff(0.9f),
                MobFx.Sound("yule_sfx_hoof_step", "sfx_arrow_hit", 0.85f, 1.1f, 0.6f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            // A quiet low jingle is appended to the hit effects.
            h.m_hitEffects = MobFx.Plus(h.m_hitEffects,
                MobFx.Sound("yule_sfx_jingle_step", "sfx_arrow_hit", 0.8f, 0.9f, 0.4f));
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // Only hit effects are dressed, with a hoof kick and a 0.4 snow puff.
                MobFx.AttackFx(item, null, null,
                    MobFx.Plus(s.m_attack.m_hitEffect,
                        MobFx.Sound("yule_sfx_hoof_kick", "sfx_arrow_hit", 0.9f, 1.05f), SnowPuff(0.4f)));
            }
        }

        /// <summary>
        /// The goat: straw bursts and its own voice, a hoof step, a jingle when hit, and straw with
        /// a headbutt or bite on each attack's hit.
        /// </summary>
        public static void Goat(GameObject prefab)
        {
            // Two fixed-name straw bursts, with counts 14 and 34.
            GameObject straw = MobFx.Burst("straw_04", new Color(0.86f, 0.66f, 0.28f), 14, 0.07f, 1.8f, 0.8f, 0.9f, 0.12f);
            GameObject straw2 = MobFx.Burst("straw_12", new Color(0.86f, 0.66f, 0.28f), 34, 0.1f, 2.6f, 1.1f, 0.9f, 0.3f);
            MobFx.OwnVoice(prefab, "goat", straw, straw2,
                MobFx.Sound("yule_sfx_hoof_step", "sfx_arrow_hit", 1f, 1.25f, 0.5f));
            Humanoid h = prefab.GetComponent<Humanoid>();
            h.m_hitEffects = MobFx.Plus(h.m_hitEffects,
                MobFx.Sound("yule_sfx_jingle_step", "sfx_arrow_hit", 1f, 1.1f, 0.4f));
            foreach (GameObject item in h.m_defaultItems ?? new GameObject[0])
            {
                ItemDrop.ItemData.SharedData s = Shared(item);
                if (s == null) continue;
                // The same straw object goes on every attack's hit. Only an item named exactly
                // YuleGoat_charge gets the headbutt sound; every other item gets the bite.
                MobFx.AttackFx(item, null, null,
                    MobFx.Plus(s.m_attack.m_hitEffect,
                        straw,
                        MobFx.Sound(item.name == "YuleGoat_charge" ? "yule_sfx_headbutt" : "yule_sfx_bite",
                            "sfx_arrow_hit", 0.95f, 1.1f)));
            }
        }
    }
}
