/*
 * Builds each yule creature's attacks by cloning vanilla attack items, retuning their damage,
 * reach and projectiles, and attaching them to the creature prefab. Each public setup method
 * follows the same order. Item creates and registers the clone, or returns null, in which case
 * that attack is skipped. Fx swaps in sounds and bursts, Move ties the item to an animation slot
 * and clip with an optional callback, Give appends the surviving items to the default inventory,
 * and MobClips.Rest records the melee and throw slots. Thrown attacks get their shot from Lobbed.
 * Two callbacks, RoyalCommand and FrostStep, act in the world and play effect lists kept in static
 * fields that MouseKing and JackFrost fill, so those setups must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures;

/// <summary>
/// Gives the rebuilt yule creatures their own attacks, each built as a vanilla
/// attack or projectile with its moves, sounds and hit effects. Cookie men slap,
/// flop on top of you and lob gumdrops. Cookie warriors bash and lunge. Elf scouts
/// jab and kick with a candy cane mace and throw bells. Archers shoot a freezing
/// arrow from a peppermint bow and smack with it. Gift goblins slam, throw presents
/// and pop jack-in-the-boxes. Nutcrackers thrust, snap and throw nuts. Jack Frost
/// breathes frost shards and steps aside. Mouse soldiers lunge and whip their
/// tails, and the Mouse King strikes in combos and commands reinforcements.
/// </summary>
internal static class NewAttacks
{
    /// <summary>
    /// Animation slot names taken from the vanilla rigs these creatures reuse. Move registers each
    /// attack's clip in one of them, and MobClips.Rest receives a melee and a throw slot for each
    /// creature. The fuling pair serves the scouts, archers, goblins, mice and Jack Frost. The
    /// dwarf pair serves the cookie men and nutcrackers, and the elite slot serves only the
    /// warriors.
    /// </summary>
    private const string FulingMelee = "Sword And Shield Slash";
    private const string FulingThrow = "SpearThrow";
    private const string DwarfMelee = "Zombie Attack";
    private const string DwarfThrow = "Throw";
    private const string EliteMelee = "Standing Melee Attack Downward";

    /// <summary>
    /// Name of the status effect that RoyalCommand applies to nearby soldiers. RallyHash below is
    /// derived from this name, so renaming it changes the hash as well.
    /// </summary>
    public const string RallyEffect = "SE_YuleMouseRally";

    /// <summary>
    /// Set on the first MouseKing call, so the rally effect is created and registered with
    /// ItemManager once, however many king prefabs are set up.
    /// </summary>
    private static bool _rallyMade;

    /// <summary>
    /// The soldier count near the king that RoyalCommand tops up towards. It counts live soldiers
    /// within 30 m and spawns at most two per command.
    /// </summary>
    public const int SoldierCap = 4;

    /// <summary>
    /// Tints handed to MobFx.Burst for the creatures' hit and impact particles.
    /// </summary>
    private static readonly Color Crumb = new(0.62f, 0.38f, 0.17f);
    private static readonly Color Icing = new(0.97f, 0.95f, 0.9f);
    private static readonly Color Frost = new(0.62f, 0.86f, 1f);
    private static readonly Color Gold = new(1f, 0.78f, 0.3f);
    private static readonly Color Red = new(0.85f, 0.1f, 0.12f);
    private static readonly Color Green = new(0.2f, 0.7f, 0.25f);
    private static readonly Color Wood = new(0.75f, 0.6f, 0.4f);

    /// <summary>Combat settings of an item's attack, or null if it has no attack.</summary>
    private static ItemDrop.ItemData.SharedData S(GameObject item) =>
        item == null ? null : item.GetComponent<ItemDrop>()?.m_itemData.m_shared;

    /// <summary>
    /// Clones a vanilla attack item as its base, then gives it the new damage
    /// and its own name.
    /// </summary>
    private static GameObject Item(string name, string baseItem, HitData.DamageTypes damage)
    {
        // When the base lookup fails, null is returned. Every caller tests for that and skips the
        // whole attack, and Give later drops the missing item.
        var basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(baseItem);
        if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
        {
            Jotunn.Logger.LogWarning($"Yuletide: {name}: '{baseItem}' is not an attack item, attack skipped");
            return null;
        }
        // CustomItem starts from the base item, so its attack animation, reach and effects come
        // along, and only the fields set below differ.
        var item = new CustomItem(name, baseItem);
        var d = item.ItemDrop.m_itemData.m_shared;
        d.m_damages = damage;
        // Per-level damage is zeroed, so only the damage passed in applies.
        d.m_damagesPerLevel = default;
        d.m_name = name;
        d.m_maxStackSize = 1;
        // Registered with Jotunn's item manager. The returned ItemPrefab is what Give adds to the
        // inventory, and its name is what Move records.
        ItemManager.Instance.AddItem(item);
        return item.ItemPrefab;
    }

    /// <summary>A copy of the damage scaled by a factor.</summary>
    private static HitData.DamageTypes Times(HitData.DamageTypes d, float k)
    {
        // HitData.DamageTypes is a struct, so d is a copy and scaling it leaves the caller's value
        // untouched. This lets Man derive several attacks from one first damage. For example, 20
        // blunt becomes 15 for the slap at 0.75 and 30 for the flop at 1.5.
        d.Modify(k);
        return d;
    }

    /// <summary>
    /// A modelled copy of an existing throw shot that does nothing extra when it
    /// lands: nothing spawned, nothing hidden, and it does not stay after a hit.
    /// </summary>
    private static GameObject Lobbed(string projName, string baseItem, string resKey, float size, float aoe)
    {
        // Only the base item's attack projectile is taken. A missing base item, or one that throws
        // nothing, yields null, and callers then keep the base item's own projectile.
        var basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(baseItem);
        var baseShot = basePrefab == null ? null : basePrefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;
        if (baseShot == null)
        {
            Jotunn.Logger.LogWarning($"Yuletide: {projName}: '{baseItem}' throws nothing");
            return null;
        }
        // The new shot is built from the base shot's prefab name plus the model key and size. If
        // it comes back without a Projectile component, it is returned without the tuning below.
        var shot = MobParts.ModelProjectile(projName, baseShot.name, resKey, size);
        var p = shot == null ? null : shot.GetComponent<Projectile>();
        if (p != null)
        {
            // Area radius of the impact. Every caller passes 0 except the gift goblin's present,
            // which passes 2.5.
            p.m_aoe = aoe;
            p.m_spawnOnHit = null;
            p.m_hideOnHit = null;
            p.m_stayAfterHitStatic = false;
            p.m_stayAfterHitDynamic = false;
            // The shot lives at most six seconds when it meets nothing.
            p.m_ttl = 6f;
            // The check stops a second MobLob from being added when the shot already carries one.
            if (shot.GetComponent<MobLob>() == null)
            {
                shot.AddComponent<MobLob>();
            }
        }
        return shot;
    }

    /// <summary>A hit sound: one of our clips over a vanilla attack clip.</summary>
    private static GameObject Snd(string wav, float pitchMin = 0.92f, float pitchMax = 1.08f, float volume = 1f)
    {
        // Every hit sound rides on the vanilla "sfx_arrow_hit" prefab. The default pitch range of
        // 0.92 to 1.08 varies each play slightly.
        return MobFx.Sound(wav, "sfx_arrow_hit", pitchMin, pitchMax, volume);
    }

    /// <summary>A voice that speaks over a little creature growl.</summary>
    private static GameObject Voice(string who, float volume = 0.7f, float pitch = 1f)
    {
        // The clip name is built as "yule_vo_" + who + "_attack", and both pitch bounds scale by
        // pitch. A pitch of 1.1 gives a range of about 1.045 to 1.188, and a pitch of 0.9 gives
        // about 0.855 to 0.972.
        return MobFx.Sound("yule_vo_" + who + "_attack", "sfx_greydwarf_alerted", 0.95f * pitch, 1.08f * pitch, volume);
    }

    /// <summary>
    /// A null array, which the setups pass for unused effect slots, becomes an empty array before
    /// it reaches MobFx.List.
    /// </summary>
    private static EffectList L(params GameObject[] fx) => MobFx.List(fx ?? Array.Empty<GameObject>());

    /// <summary>
    /// Start and trigger effects are replaced outright by the given lists, so none of the base
    /// item's own start or trigger effects survive. Hit effects instead keep whatever the base list
    /// has after WithoutVanillaSounds and add the given ones. The method returns without change
    /// when the item was not built.
    /// </summary>
    private static void Fx(
        GameObject item,
        GameObject[] start,
        GameObject[] trigger,
        GameObject[] hit)
    {
        var sh = S(item);
        if (sh == null) return;
        var a = sh.m_attack;
        a.m_startEffect = L(start);
        a.m_triggerEffect = L(trigger);
        // The hit plays our sound, not the borrowed item's own.
        a.m_hitEffect = MobFx.Plus(MobFx.WithoutVanillaSounds(a.m_hitEffect), hit ?? Array.Empty<GameObject>());
        // Trail and burst effects pass through the same sound filter as the hit, so borrowed
        // sounds do not play from them either.
        a.m_trailStartEffect = MobFx.WithoutVanillaSounds(a.m_trailStartEffect);
        a.m_burstEffect = MobFx.WithoutVanillaSounds(a.m_burstEffect);
    }

    /// <summary>Adds items to a humanoid's default inventory (no duplicates).</summary>
    private static void Give(GameObject prefab, params GameObject[] items)
    {
        // Existing defaults come first, then the new items. Nulls from skipped attacks are
        // filtered out, and Distinct drops anything already present, so calling it twice with the
        // same items adds nothing.
        var h = prefab.GetComponent<Humanoid>();
        h.m_defaultItems = (h.m_defaultItems ?? Array.Empty<GameObject>())
            .Concat(items)
            .Where(i => i != null)
            .Distinct()
            .ToArray();
    }

    /// <summary>Plays a clip in an animation slot when the item's attack swings.</summary>
    private static void Move(
        GameObject prefab,
        GameObject item,
        string slot,
        string clip,
        float at = 0f,
        Action<MobClips> effect = null)
    {
        // An item that Item skipped arrives as null and registers no move. Otherwise the move is
        // keyed by the item's prefab name, and the optional callback receives the creature's
        // MobClips.
        if (item != null)
        {
            MobClips.Add(prefab, new MobMove
            {
                Item = item.name,
                Slot = slot,
                Clip = clip,
                At = at,
                Effect = effect,
            });
        }
    }

    /// <summary>
    /// Hides the weapon model an item attaches, for attacks that show no weapon.
    /// </summary>
    private static void Hide(GameObject item)
    {
        // Renderers under the attach point, inactive ones included, are disabled rather than
        // removed. The item still attacks but shows no weapon.
        var look = item == null ? null : MobParts.FindAttach(item);
        if (look == null)
        {
            return;
        }
        foreach (var r in look.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = false;
        }
    }

    /// <summary>Points a model at its whole-body clips.</summary>
    private static void WholeBody(GameObject prefab, string clipPrefix)
    {
        // Set only when the prefab has a MobRig somewhere below it, active or not. Man and Warrior
        // are the only callers.
        var rig = prefab.GetComponentInChildren<MobRig>(true);
        if (rig != null)
        {
            rig.WholeBodyClips = clipPrefix;
        }
    }

    /// <summary>A forward lunge or hop.</summary>
    private static void Dash(MobClips mc, float speed, float up, string what)
    {
        // Glides the creature along mc.Ahead() at the given speed and records the label in the
        // static MobClips.LastEffect, where RoyalCommand and FrostStep also write their results.
        mc.Glide(mc.Ahead(), speed, 0.35f);
        MobClips.LastEffect = what;
    }

    /// <summary>
    /// Cookie man setup. All three attacks scale from first: the slap and toss at 0.75 and the flop
    /// at 1.5. One crumb burst is shared by the slap and flop hits, and the clips play through the
    /// dwarf melee and throw slots.
    /// </summary>
    public static void Man(GameObject prefab, HitData.DamageTypes first)
    {
        var name = prefab.name;
        var crumb = MobFx.Burst(
            "crumbhit_new",
            Crumb,
            10,
            0.05f,
            1.6f,
            0.6f,
            1.6f,
            0.08f,
            false);

        var slap = Item(name + "_slap", "Greydwarf_attack", Times(first, 0.75f));
        if (slap != null)
        {
            S(slap).m_attack.m_attackAngle = 110f; // wide hand sweep
            Fx(
                slap,
                new[] { Voice("cookie", 0.6f, 1.1f) },
                null,
                new[] { Snd("yule_sfx_slap", 1.05f, 1.25f, 0.9f), crumb });
            Move(prefab, slap, DwarfMelee, "YuleMan_Slap");
        }

        var flop = Item(name + "_flop", "Greydwarf_attack", Times(first, 1.5f));
        if (flop != null)
        {
            var sh = S(flop);
            // Mathf.Max only lengthens the reach. A base range above 1.9 is kept, and anything
            // shorter becomes 1.9.
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 1.9f);
            sh.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_Flop", 0.3f, 2f);
            Fx(
                flop,
                new[] { Voice("cookie", 0.8f, 0.95f) },
                new[]
                {
                    Snd("yule_sfx_thud", 1.1f, 1.25f, 0.9f),
                    MobFx.Burst("flop_crumbs", Crumb, 22, 0.06f, 2.2f, 0.8f, 1.6f, 0.3f, false),
                },
                new[] { Snd("yule_sfx_cookie_hit", 0.85f, 1f), crumb });
            // The Dash callback glides the cookie man forward at speed 2.2, much slower than the
            // warrior's lunge at 6, and logs "flop hop".
            Move(
                prefab,
                flop,
                DwarfMelee,
                "YuleMan_Flop",
                0.3f,
                mc => Dash(mc, 2.2f, 0f, "flop hop"));
        }

        // The gumdrop shot is built before the item. If it fails, the toss still works with
        // Greydwarf_throw's own projectile, because the assignment below is skipped.
        var lob = Lobbed("YuleGingerButton_projectile", "Greydwarf_throw", "gumdrop", 0.16f, 0f);
        var toss = Item(name + "_buttontoss", "Greydwarf_throw", Times(first, 0.75f));
        if (toss != null)
        {
            var sh = S(toss);
            if (lob != null)
            {
                sh.m_attack.m_attackProjectile = lob;
            }
            // Spread is set whichever projectile ends up in use.
            sh.m_attack.m_projectileAccuracy = 5f;
            MobFx.ProjectileHit(
                lob,
                L(
                    Snd("yule_sfx_gumdrop_splat", 1.4f, 1.6f, 0.6f),
                    MobFx.Burst("button_splat", Red, 10, 0.04f, 1.6f, 0.6f, 1.2f, 0.06f, false)));
            Fx(
                toss,
                new[] { Voice("cookie", 0.6f, 1f) },
                new[] { Snd("yule_sfx_pop", 1f, 1.15f, 0.9f) },
                null);
            Move(
                prefab,
                toss,
                DwarfThrow,
                "YuleMan_Toss",
                0.05f,
                mc =>
                {
                    // The callback turns the creature with Face(0.8) and logs that it faced its
                    // target.
                    mc.Face(0.8f);
                    MobClips.LastEffect = "faces the target";
                });
        }

        // Attacks that were skipped arrive as null and are dropped by Give. Rest then gets this
        // creature's dwarf melee and throw slots.
        Give(prefab, slap, flop, toss);
        MobClips.Rest(prefab, DwarfMelee, DwarfThrow);
        WholeBody(prefab, "YuleMan_");
    }

    /// <summary>
    /// Warrior setup with fixed damages rather than a scaled first. It has no thrown attack, so
    /// Rest gets the elite melee slot and null for the throw slot.
    /// </summary>
    public static void Warrior(GameObject prefab)
    {
        var name = prefab.name;
        var crumb = MobFx.Burst(
            "crumbhit_new",
            Crumb,
            10,
            0.05f,
            1.6f,
            0.6f,
            1.6f,
            0.08f,
            false);

        // A 15 blunt shield bash whose knock marker is built with MobKnock's default arguments.
        var bash = Item(
            name + "_shieldbash",
            "Greydwarf_elite_attack",
            new HitData.DamageTypes { m_blunt = 15f });
        if (bash != null)
        {
            S(bash).m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_Shield");
            Fx(
                bash,
                new[] { Voice("warrior", 0.7f, 1f) },
                null,
                new[]
                {
                    Snd("yule_sfx_thud", 0.95f, 1.1f, 1f),
                    Snd("yule_sfx_cookie_hit", 0.8f, 0.9f, 0.7f),
                    crumb,
                });
            Move(prefab, bash, EliteMelee, "YuleWar_Bash");
        }

        var lunge = Item(
            name + "_lunge",
            "Greydwarf_elite_attack",
            new HitData.DamageTypes { m_pierce = 30f });
        if (lunge != null)
        {
            var sh = S(lunge);
            sh.m_attack.m_attackAngle = 40f; // narrow forward thrust
            // The lunge reaches at least 2.4, further than the bash, which keeps its base range.
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 2.4f);
            Fx(
                lunge,
                new[] { Voice("warrior", 0.9f, 1.08f), Snd("yule_sfx_mace_swing", 0.8f, 0.9f, 0.8f) },
                null,
                new[] { Snd("yule_sfx_cookie_hit", 1.1f, 1.25f, 0.9f), crumb });
            // The callback dashes forward at speed 6 and logs "lunge".
            Move(
                prefab,
                lunge,
                EliteMelee,
                "YuleWar_Lunge",
                0.18f,
                mc => Dash(mc, 6f, 2.2f, "lunge"));
        }

        Give(prefab, bash, lunge);
        MobClips.Rest(prefab, EliteMelee, null);
        WholeBody(prefab, "YuleWar_");
    }

    /// <summary>
    /// Elf scout setup. All three items, the bell throw included, show the candy cane mace model at
    /// zero offset and identity rotation.
    /// </summary>
    public static void Scout(GameObject prefab)
    {
        var name = prefab.name;
        var sparkle = MobFx.Burst(
            "sugar_hit",
            Icing,
            10,
            0.05f,
            1.6f,
            0.6f,
            0.8f,
            0.08f,
            false);

        var stab = Item(
            name + "_doublejab",
            "GoblinClub",
            new HitData.DamageTypes { m_pierce = 22f });
        if (stab != null)
        {
            MobParts.UseModelLook(stab, "candycanemace", Vector3.zero, Quaternion.identity);
            S(stab).m_attack.m_attackAngle = 40f;
            Fx(
                stab,
                new[] { Voice("elf", 0.6f, 1.05f), Snd("yule_sfx_mace_swing", 1.15f, 1.3f, 0.7f) },
                new[] { Snd("yule_sfx_jingle", 1.2f, 1.35f, 0.3f) },
                new[] { Snd("yule_sfx_cookie_hit", 1.4f, 1.6f, 0.8f), sparkle });
            Move(prefab, stab, FulingMelee, "YuleElf_Stab");
        }

        // The kick carries the weaker blunt damage but adds a knock marker, which the jab does
        // not.
        var kick = Item(
            name + "_kick",
            "GoblinClub",
            new HitData.DamageTypes { m_blunt = 20f });
        if (kick != null)
        {
            MobParts.UseModelLook(kick, "candycanemace", Vector3.zero, Quaternion.identity);
            S(kick).m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_Kick", 0.3f, 2.5f);
            Fx(
                kick,
                new[] { Voice("elf", 0.7f, 0.95f) },
                new[] { Snd("yule_sfx_jingle", 0.9f, 1f, 0.3f) },
                new[]
                {
                    Snd("yule_sfx_thud", 1.25f, 1.4f, 0.9f),
                    MobFx.Burst("kick_snow", Icing, 12, 0.08f, 1.4f, 0.7f, 0.2f, 0.1f, false),
                });
            Move(prefab, kick, FulingMelee, "YuleElf_Kick");
        }

        // The bell shot is built from the goblin spear's projectile at size 0.22 with no area.
        var lob = Lobbed("YuleElfBell_projectile", "GoblinSpear", "elfbell", 0.22f, 0f);
        var toss = Item(
            name + "_bellthrow",
            "GoblinSpear",
            new HitData.DamageTypes { m_blunt = 30f });
        if (toss != null)
        {
            MobParts.UseModelLook(toss, "candycanemace", Vector3.zero, Quaternion.identity);
            var sh = S(toss);
            if (lob != null)
            {
                sh.m_attack.m_attackProjectile = lob;
            }
            // The bell flies at 19 to 22, slower and less exact than the archer's arrow at 50 to
            // 55 with accuracy 0.6.
            sh.m_attack.m_projectileVel = 22f;
            sh.m_attack.m_projectileVelMin = 19f;
            sh.m_attack.m_projectileAccuracy = 5f;
            MobFx.ProjectileHit(
                lob,
                L(
                    Snd("yule_sfx_jingle", 0.9f, 1.2f, 0.9f),
                    MobFx.Burst("bell_sparks", Gold, 14, 0.045f, 2.4f, 0.7f, 0.4f, 0.08f, true)));
            Fx(
                toss,
                new[] { Voice("elf", 0.6f, 1f) },
                new[] { Snd("yule_sfx_ornament_throw", 1.15f, 1.3f, 0.8f), Snd("yule_sfx_jingle", 1.1f, 1.2f, 0.4f) },
                null);
            // The throw is registered in the fuling throw slot with a null clip, unlike the melee
            // moves, which name their own clips.
            Move(prefab, toss, FulingThrow, null);
        }

        Give(prefab, stab, kick, toss);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// The archer: a freezing aimed shot from the peppermint bow, held in the
    /// hand at the given rotation, and a bow smack up close that hops back.
    /// </summary>
    public static void Archer(GameObject prefab, Quaternion bowInHand)
    {
        var name = prefab.name;
        // The bow itself shows in hand through the throw slot.
        var bowItem =
            prefab.GetComponent<Humanoid>().m_defaultItems
            ?.FirstOrDefault(i => i != null && i.name.EndsWith("_peppermintbow"));
        // The bow must already be among the default items when Archer runs, and the first one
        // whose name ends in "_peppermintbow" is registered as a bow move in the throw slot. If
        // none is found, this step is skipped. Archer searches before its own Give call, so the
        // two items built below are never matched.
        if (bowItem != null)
        {
            MobClips.Add(prefab, new MobMove { Item = bowItem.name, Slot = FulingThrow, Bow = true });
        }
        var freeze = MobFx.Burst(
            "frost_hit_new",
            Frost,
            14,
            0.07f,
            1.8f,
            0.7f,
            -0.05f,
            0.1f,
            true);

        // The aimed shot deals 60 frost plus 35 pierce and is typed as a bow, with m_aiPrioritized
        // set.
        var shoot = Item(
            name + "_aimedshot",
            "GoblinSpear",
            new HitData.DamageTypes { m_frost = 60f, m_pierce = 35f });
        if (shoot != null)
        {
            var sh = S(shoot);
            sh.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            // The custom ice arrow is preferred. If it is not registered, the vanilla frost arrow
            // from the cache is used, and if neither exists, the goblin spear's own projectile
            // stays.
            var shot = PrefabManager.Instance.GetPrefab("YuleElfIceArrow_projectile")
                       ?? PrefabManager.Cache.GetPrefab<GameObject>("bow_projectile_frost");
            if (shot != null)
            {
                sh.m_attack.m_attackProjectile = shot;
            }
            // Fast and nearly exact: velocity 50 to 55, with accuracy pinned at 0.6 at both ends,
            // against 4 to 6 for the thrown shots.
            sh.m_attack.m_projectileVel = 55f;
            sh.m_attack.m_projectileVelMin = 50f;
            sh.m_attack.m_projectileAccuracy = 0.6f;
            sh.m_attack.m_projectileAccuracyMin = 0.6f;
            sh.m_aiPrioritized = true;
            MobParts.UseModelLook(shoot, "peppermintbow", Vector3.zero, bowInHand);
            Fx(
                shoot,
                new[]
                {
                    Snd("yule_sfx_bow_draw", 0.75f, 0.82f),
                    Voice("elf", 0.5f, 0.9f),
                },
                new[]
                {
                    MobFx.Sound("yule_sfx_bow_twang", "sfx_bow_fire", 0.82f, 0.9f, 1f),
                    Snd("yule_sfx_frost_cast", 1.2f, 1.3f, 0.5f),
                    freeze,
                },
                null);
            // The shot gets its own bow move in the throw slot with the kneeling clip. Its three
            // bow timings rise in order: draw end 1, release 1.25 and hold 1.65.
            MobClips.Add(prefab, new MobMove
            {
                Item = shoot.name,
                Slot = FulingThrow,
                Clip = "YuleElf_Kneel",
                Bow = true,
                BowDrawEnd = 1f,
                BowRelease = 1.25f,
                BowHold = 1.65f,
            });
        }

        var smack = Item(
            name + "_bowsmack",
            "GoblinClub",
            new HitData.DamageTypes { m_blunt = 25f });
        if (smack != null)
        {
            var sh = S(smack);
            // The smack is typed as a bow too, so both archer items share one item type even
            // though the smack uses the melee slot.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            sh.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_BowSmack", 0.3f, 4f);
            sh.m_attack.m_attackAngle = 120f;
            MobParts.UseModelLook(smack, "peppermintbow", Vector3.zero, bowInHand);
            Fx(
                smack,
                new[] { Voice("elf", 0.7f, 1.1f), Snd("yule_sfx_mace_swing", 1.2f, 1.35f, 0.7f) },
                null,
                new[] { Snd("yule_sfx_slap", 0.8f, 0.9f), Snd("yule_sfx_bow_twang", 1.3f, 1.4f, 0.4f) });
            // The callback glides backwards, opposite mc.Ahead(), at speed 6. When a MobTactics
            // component is present it also asks it to back off 2.4; without one, only the glide
            // happens.
            Move(
                prefab,
                smack,
                FulingMelee,
                "YuleElf_Smack",
                0.72f,
                mc =>
                {
                    // Steps back from the blow.
                    mc.Glide(-mc.Ahead(), 6f, 0.4f);
                    if (mc.TryGetComponent<MobTactics>(out var tact))
                    {
                        tact.BackOff(2.4f);
                    }
                    MobClips.LastEffect = "hop back";
                });
        }

        Give(prefab, shoot, smack);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// Gift goblin setup. Every weapon model is hidden, and the confetti and wrapping bursts are
    /// shared between the present's impact and the jack-in-the-box trigger.
    /// </summary>
    public static void GiftGoblin(GameObject prefab)
    {
        var name = prefab.name;
        var confetti = MobFx.Burst(
            "glitter_gold",
            Gold,
            18,
            0.045f,
            2.8f,
            1f,
            0.3f,
            0.12f,
            true);
        var wrap = MobFx.Burst("wrapping_scraps", Green, 20, 0.08f, 3f, 1.2f, 1.2f, 0.3f, false);

        // The heaviest blow here at 90 blunt, with a reach of at least 2.4 over a 60 degree arc.
        var slam = Item(
            name + "_sackslam",
            "GoblinClub",
            new HitData.DamageTypes { m_blunt = 90.0f });
        if (slam != null)
        {
            Hide(slam);
            var sh = S(slam);
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 2.4f);
            sh.m_attack.m_attackAngle = 60f;
            Fx(
                slam,
                new[] { Voice("giftgoblin", 0.9f, 0.92f), Snd("yule_sfx_sack_swing", 0.8f, 0.9f, 1f) },
                new[] { Snd("yule_sfx_thud", 0.8f, 0.9f), MobFx.Burst("slam_snow", Icing, 20, 0.1f, 2.2f, 0.8f, 0.3f, 0.3f, false) },
                new[] { Snd("yule_sfx_sack_hit", 0.85f, 0.95f, 1f), confetti });
            Move(prefab, slam, FulingMelee, "YuleGob_Slam");
        }

        // The present is the only lobbed shot with an area, 2.5, and it is the largest at size
        // 0.4.
        var pres = Lobbed("YuleGiftGoblinPresent_projectile", "GoblinSpear", "present", 0.4f, 2.5f);
        var thrown = Item(
            name + "_presentthrow",
            "GoblinSpear",
            new HitData.DamageTypes { m_blunt = 55f });
        if (thrown != null)
        {
            Hide(thrown);
            var sh = S(thrown);
            if (pres != null)
            {
                sh.m_attack.m_attackProjectile = pres;
            }
            sh.m_attack.m_projectileVel = 20f;
            sh.m_attack.m_projectileVelMin = 17f;
            sh.m_attack.m_projectileAccuracy = 6f;
            MobFx.ProjectileHit(
                pres,
                L(
                    Snd("yule_sfx_present_pop", 1f, 1.15f),
                    confetti,
                    wrap,
                    MobFx.Burst("present_ribbon", Red, 16, 0.06f, 3f, 1f, 1f, 0.2f, false)));
            Fx(
                thrown,
                new[] { Voice("giftgoblin", 0.7f, 1.08f) },
                new[] { Snd("yule_sfx_ornament_throw", 0.85f, 0.95f, 0.9f) },
                null);
            Move(prefab, thrown, FulingThrow, null);
        }

        // The jack-in-the-box has the widest reach of the goblin's attacks, at least 3 over a 120
        // degree arc, and carries a knock marker.
        var box = Item(
            name + "_jackbox",
            "GoblinClub",
            new HitData.DamageTypes { m_blunt = 80f });
        if (box != null)
        {
            Hide(box);
            var sh = S(box);
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 3f);
            sh.m_attack.m_attackAngle = 120f;
            sh.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_JackBox", 2.5f, 3f);
            Fx(
                box,
                new[]
                {
                    Voice("giftgoblin", 0.8f, 1.15f),
                    Snd("yule_sfx_ratchet", 1.1f, 1.2f, 0.8f),
                },
                new[]
                {
                    Snd("yule_sfx_boing", 0.95f, 1.05f, 1f),
                    Snd("yule_sfx_present_pop", 0.85f, 0.95f, 0.8f),
                    wrap,
                    confetti,
                    MobFx.Burst("jackbox_confetti", Red, 34, 0.07f, 5f, 1.2f, 1.4f, 0.25f, false),
                },
                new[] { Snd("yule_sfx_sack_hit", 1.1f, 1.2f, 0.9f) });
            Move(prefab, box, FulingMelee, "YuleGob_Box");
        }

        Give(prefab, slam, thrown, box);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// Mouse soldier setup. Both attacks try the mouse saber model and hide the club only when
    /// UseModelLook reports that it failed.
    /// </summary>
    public static void MouseSoldier(GameObject prefab)
    {
        var name = prefab.name;
        var fur = MobFx.Burst(
            "ratfur",
            new Color(0.45f, 0.4f, 0.36f),
            16,
            0.06f,
            1.8f,
            0.9f,
            0.6f,
            0.18f,
            false);

        // The lunge mixes 50 pierce with 15 poison. Its dash, at speed 8, is the fastest of the
        // Dash callbacks.
        var lunge = Item(
            name + "_lunge",
            "GoblinClub",
            new HitData.DamageTypes { m_pierce = 50f, m_poison = 15f });
        if (lunge != null)
        {
            if (!MobParts.UseModelLook(lunge, "mousesaber", Vector3.zero, Quaternion.identity))
            {
                Hide(lunge);
            }
            var sh = S(lunge);
            sh.m_attack.m_attackAngle = 40f;
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 2.7f);
            Fx(
                lunge,
                new[] { Voice("mouseking", 0.7f, 1.35f), Snd("yule_sfx_claw_swing", 1.1f, 1.25f, 0.7f) },
                null,
                new[] { Snd("yule_sfx_claw_hit", 1.2f, 1.35f, 0.8f) });
            Move(
                prefab,
                lunge,
                FulingMelee,
                "YuleMouse_Lunge",
                0.2f,
                mc => Dash(mc, 8f, 2.2f, "lunge"));
        }

        var whip = Item(
            name + "_tailwhip",
            "GoblinClub",
            new HitData.DamageTypes { m_blunt = 35f });
        if (whip != null)
        {
            if (!MobParts.UseModelLook(whip, "mousesaber", Vector3.zero, Quaternion.identity))
            {
                Hide(whip);
            }
            var sh = S(whip);
            // A horizontal swing over a 300 degree arc leaves only 60 degrees uncovered.
            sh.m_attack.m_attackType = Attack.AttackType.Horizontal;
            sh.m_attack.m_attackAngle = 300f;
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 2.4f);
            sh.m_attackStatusEffect = MobKnock.Marker("SE_YuleKnock_TailWhip", 0.3f, 2.5f);
            Fx(
                whip,
                new[] { Voice("mouseking", 0.6f, 1.25f) },
                new[] { Snd("yule_sfx_tail_whip", 1.05f, 1.2f, 1f) },
                new[] { Snd("yule_sfx_slap", 0.95f, 1.1f, 1f), fur });
            Move(prefab, whip, FulingMelee, "YuleMouse_Whip");
        }

        Give(prefab, lunge, whip);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// Mouse king setup. It creates the rally effect once, then builds a claw combo and a royal
    /// command that swings nothing, whose callback spawns and rallies soldiers.
    /// </summary>
    public static void MouseKing(GameObject prefab)
    {
        var name = prefab.name;

        if (!_rallyMade)
        {
            _rallyMade = true;
            // The rally is built as a plain SE_Stats at runtime with a 12 second duration, then
            // registered with Jotunn. RoyalCommand applies it through the stable hash of
            // RallyEffect.
            var rally = ScriptableObject.CreateInstance<SE_Stats>();
            rally.name = RallyEffect;
            rally.m_name = string.Empty;
            rally.m_ttl = 12f;
            rally.m_speedModifier = 0.2f;
            rally.m_damageModifier = 1.25f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(rally, false));
        }

        var combo = Item(
            name + "_combo",
            "GoblinClub",
            new HitData.DamageTypes { m_slash = 50f, m_poison = 15f });
        if (combo != null)
        {
            Hide(combo);
            var sh = S(combo);
            sh.m_attack.m_attackRange = Mathf.Max(sh.m_attack.m_attackRange, 2.6f);
            Fx(
                combo,
                new[] { Voice("mouseking", 0.9f, 1.05f), Snd("yule_sfx_claw_swing", 0.8f, 0.9f, 0.9f) },
                new[] { Snd("yule_sfx_claw_swing", 0.85f, 1f, 0.8f) },
                new[] { Snd("yule_sfx_claw_hit", 0.9f, 1f) });
            Move(prefab, combo, FulingMelee, "YuleKing_Combo");
        }

        var summon = Item(
            name + "_royalcommand",
            "GoblinClub",
            new HitData.DamageTypes());
        if (summon != null)
        {
            Hide(summon);
            var sh = S(summon);
            sh.m_attack.m_attackType = Attack.AttackType.None; // no weapon swing
            // Zero force, so the command pushes nothing it might touch.
            sh.m_attackForce = 0f;
            var crown = MobFx.Burst("royal_gold", Gold, 40, 0.07f, 4f, 1.3f, 0.2f, 0.5f, true);
            Fx(
                summon,
                new[] { Snd("yule_sfx_claw_swing", 0.6f, 0.65f, 0.6f) },
                new[]
                {
                    MobFx.Sound(
                        "yule_vo_mouseking_command",
                        "sfx_greydwarf_alerted",
                        0.97f,
                        1.03f,
                        1f),
                    crown,
                },
                null);
            // Overwritten on every MouseKing call. RoyalCommand plays whatever list was assigned
            // last at each soldier it spawns.
            _summonFx = L(
                MobFx.Burst("summon_fur", new Color(0.45f, 0.4f, 0.36f), 26, 0.09f, 2.4f, 1f, 0.4f, 0.4f, false),
                MobFx.Burst("summon_gold", Gold, 16, 0.05f, 2.6f, 0.9f, 0.2f, 0.3f, true),
                MobFx.Sound(
                    "yule_vo_mouseking_alert",
                    "sfx_greydwarf_alerted",
                    1.3f,
                    1.45f,
                    0.6f));
            // RoyalCommand is handed over as the callback, with 1.1 as At.
            Move(prefab, summon, FulingMelee, "YuleKing_Command", 1.1f, RoyalCommand);
        }

        Give(prefab, combo, summon);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// Starts as an empty list, so RoyalCommand has something to play even before MouseKing fills
    /// it.
    /// </summary>
    private static EffectList _summonFx = new();
    /// <summary>
    /// Computed once when the class initializes, from the constant name, and used for every
    /// AddStatusEffect call in RoyalCommand.
    /// </summary>
    private static readonly int RallyHash = RallyEffect.GetStableHashCode();

    /// <summary>
    /// Calls up to two soldiers towards the cap near the king and rallies every
    /// soldier close to him.
    /// </summary>
    private static void RoyalCommand(MobClips mc)
    {
        // Soldiers are matched by prefab name "YuleMouseSoldier" and must be alive and within 30 m
        // of the king.
        var pos = mc.transform.position;
        var mice = Character.GetAllCharacters()
            .Where(c => c != null && !c.IsDead()
                        && Utils.GetPrefabName(c.gameObject) == "YuleMouseSoldier"
                        && Vector3.Distance(c.transform.position, pos) < 30f)
            .ToList();

        // The number to spawn is the shortfall below the cap, clamped to 0 to 2. For example, 1
        // soldier nearby gives 3, clamped to 2. Three soldiers give 1, and five give -1, clamped
        // to 0.
        int missing = Mathf.Clamp(SoldierCap - mice.Count, 0, 2);
        // Without the ZNetScene prefab no soldier is spawned, but the rally below still runs.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("YuleMouseSoldier") : null;
        int spawned = 0;
        // missing is at most 2, so i is only 0 or 1, and the soldiers appear 3 m out at 75 degrees
        // to either side of the king's facing.
        for (int i = 0; i < missing && prefab != null; i++)
        {
            // Beside the king, on the ground (not sunk into it).
            var spot = pos + Quaternion.Euler(0f, i == 0 ? 75f : -75f, 0f) * mc.transform.forward * 3f;
            // The ground height is used only when it is found and lies within 4 m of the king's
            // height. Otherwise the king's own height is used, so a soldier is not placed on a
            // distant ledge or far below.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out var h, 1000)
                && Mathf.Abs(h - pos.y) < 4f)
            {
                spot.y = h;
            }
            else
            {
                spot.y = pos.y;
            }
            // Raised 0.2 m above the chosen height and given the king's rotation. The effect plays
            // 0.5 m up at the same spot.
            var made = UnityEngine.Object.Instantiate(prefab, spot + Vector3.up * 0.2f, mc.transform.rotation);
            _summonFx.Create(spot + Vector3.up * 0.5f, Quaternion.identity);
            var ch = made.GetComponent<Character>();
            if (ch != null)
            {
                // The new soldier joins the list so it is rallied below. spawned still counts a
                // spawn whose prefab has no Character.
                mice.Add(ch);
            }
            spawned++;
        }

        int rallied = 0;
        foreach (var c in mice)
        {
            // The rally radius of 15 m is half the 30 m counting radius. Soldiers between 15 and
            // 30 m away count against the cap but get no rally.
            if (c == null || Vector3.Distance(c.transform.position, pos) > 15f)
            {
                continue;
            }
            c.GetSEMan()?.AddStatusEffect(RallyHash, true);
            rallied++;
        }
        // The summary of the command goes to the static MobClips.LastEffect, for example "royal
        // command: called 2, rallied 3".
        MobClips.LastEffect = $"royal command: called {spawned}, rallied {rallied}";
    }

    /// <summary>
    /// Nutcracker setup. The thrust and the snap set exact reaches instead of using Mathf.Max, so
    /// the base item's range does not matter for them.
    /// </summary>
    public static void Nutcracker(GameObject prefab)
    {
        var name = prefab.name;
        var chips = MobFx.Burst(
            "woodchips",
            Wood,
            14,
            0.05f,
            1.8f,
            0.8f,
            1.4f,
            0.12f,
            false);

        var thrust = Item(
            name + "_thrust",
            "Greydwarf_attack",
            new HitData.DamageTypes { m_pierce = 40f });
        if (thrust != null)
        {
            var sh = S(thrust);
            sh.m_attack.m_attackAngle = 24f; // narrow forward thrust
            sh.m_attack.m_attackRange = 1.45f; // longer reach than the bite
            sh.m_attack.m_attackHeight = 0.93f;
            sh.m_attack.m_attackOffset = 0.12f;
            sh.m_attack.m_attackRayWidth = 0.3f;
            Fx(
                thrust,
                new[] { Snd("yule_sfx_ratchet", 0.95f, 1.05f, 0.8f) },
                null,
                new[] { Snd("yule_sfx_blow", 1.1f, 1.25f, 0.9f), chips });
            // The thrust clip name is read from NutSpearArm.Clip. That component is added to the
            // prefab at the end of this method.
            Move(prefab, thrust, DwarfMelee, NutSpearArm.Clip);
        }

        var snap = Item(
            name + "_jawsnap",
            "Greydwarf_attack",
            new HitData.DamageTypes { m_slash = 60f });
        if (snap != null)
        {
            S(snap).m_attack.m_attackRange = 1.1f; // a close bite
            Fx(
                snap,
                new[]
                {
                    Voice("nutcracker", 0.8f, 0.9f),
                    Snd("yule_sfx_ratchet", 0.8f, 0.85f, 0.7f),
                },
                new[] { Snd("yule_sfx_nutcrack", 0.95f, 1.05f, 1f) },
                new[] { Snd("yule_sfx_nutcrack", 1.2f, 1.3f, 0.7f), chips });
            Move(prefab, snap, DwarfMelee, "YuleNut_Snap");
        }

        // The nut shot is built from Greydwarf_throw's projectile with the "food_chestnut" model
        // at size 0.2.
        var lob = Lobbed("YuleNutcrackerNut_projectile", "Greydwarf_throw", "food_chestnut", 0.2f, 0f);
        var toss = Item(
            name + "_nuttoss",
            "Greydwarf_throw",
            new HitData.DamageTypes { m_blunt = 30f });
        if (toss != null)
        {
            var sh = S(toss);
            if (lob != null)
            {
                sh.m_attack.m_attackProjectile = lob;
            }
            sh.m_attack.m_projectileAccuracy = 4f;
            MobFx.ProjectileHit(
                lob,
                L(
                    Snd("yule_sfx_nutcrack", 1.3f, 1.45f, 0.8f),
                    MobFx.Burst("nut_shell", new Color(0.45f, 0.3f, 0.18f), 12, 0.05f, 2f, 0.7f, 1.4f, 0.06f, false)));
            Fx(
                toss,
                new[] { Snd("yule_sfx_ratchet", 1.1f, 1.2f, 0.8f) },
                new[] { Snd("yule_sfx_pop", 0.8f, 0.9f, 0.9f) },
                null);
            Move(
                prefab,
                toss,
                DwarfThrow,
                "YuleNut_Toss",
                0.05f,
                mc =>
                {
                    mc.Face(0.85f);
                    MobClips.LastEffect = "faces the target";
                });
        }

        Give(prefab, thrust, snap, toss);
        MobClips.Rest(prefab, DwarfMelee, DwarfThrow);
        // The spear arm flexes while running and walking.
        var nutRig = prefab.GetComponentInChildren<MobRig>(true);
        // Both rules flex the same three right-arm bones by 0.12, one in the "Running" state and
        // one in "Dwarf Walk". NutSpearArm is added only when the rig exists and the prefab lacks
        // one.
        if (nutRig != null)
        {
            var arms = new[] { "r_arm1", "r_arm2", "r_hand" };
            nutRig.FlexRule("Running", 0.12f, arms);
            nutRig.FlexRule("Dwarf Walk", 0.12f, arms);
            if (prefab.GetComponent<NutSpearArm>() == null)
            {
                prefab.AddComponent<NutSpearArm>();
            }
        }
    }

    /// <summary>
    /// Jack Frost setup. A shard breath runs through the throw slot and a blink step through the
    /// melee slot, and neither shows a weapon.
    /// </summary>
    public static void JackFrost(GameObject prefab)
    {
        var name = prefab.name;
        var flurry = MobFx.Burst(
            "frost_breath_cloud",
            Frost,
            10,
            0.5f,
            3.5f,
            0.9f,
            -0.02f,
            0.2f,
            true);

        var breath = Item(
            name + "_frostbreath",
            "GoblinSpear",
            new HitData.DamageTypes { m_frost = 12f });
        if (breath != null)
        {
            Hide(breath);
            var sh = S(breath);
            // The frost shard is looked up through PrefabManager.Instance. If it is not
            // registered, the goblin spear's projectile stays, with the volley settings below
            // still applied.
            var barrage = PrefabManager.Instance.GetPrefab("YuleShamanFrostShard_projectile");
            if (barrage != null)
            {
                sh.m_attack.m_attackProjectile = barrage;
            }
            sh.m_attack.m_projectiles = 3; // triple volley
            sh.m_attack.m_projectileBursts = 5; // a longer burst of shots
            // Five bursts of three give 15 shards. At 0.2 s apart, the last burst leaves 0.8 s
            // after the first.
            sh.m_attack.m_burstInterval = 0.2f;
            // A burst of shards spread over an arc.
            sh.m_attack.m_projectileAccuracy = 16f;
            sh.m_attack.m_projectileAccuracyMin = 16f;
            sh.m_attack.m_projectileVel = 12f;
            sh.m_attack.m_projectileVelMin = 10f;
            Fx(
                breath,
                new[] { Snd("yule_sfx_breath_in", 1.25f, 1.35f, 0.8f), Voice("jackfrost", 0.6f, 1f) },
                new[]
                {
                    Snd("yule_sfx_frost_breath", 0.97f, 1.03f),
                    flurry,
                },
                null);
            // Set after Fx, which rewrites m_burstEffect, so this flurry is the burst effect that
            // remains.
            sh.m_attack.m_burstEffect = L(flurry);
            Move(prefab, breath, FulingThrow, "YuleJack_Breath");
        }

        var step = Item(
            name + "_froststep",
            "GoblinClub",
            new HitData.DamageTypes());
        if (step != null)
        {
            Hide(step);
            var sh = S(step);
            // The step swings nothing and uses zero force. Everything it does comes from the
            // FrostStep callback.
            sh.m_attack.m_attackType = Attack.AttackType.None;
            sh.m_attackForce = 0f;
            // Overwritten on every JackFrost call. FrostStep plays it at both the old and the new
            // position.
            _stepFx = L(
                Snd("yule_sfx_frost_step", 0.95f, 1.05f),
                MobFx.Burst("frost_step_flurry", Frost, 60, 0.09f, 4f, 1.1f, -0.05f, 0.7f, true),
                MobFx.Burst("frost_step_snow", Icing, 30, 0.14f, 2f, 1.2f, 0.15f, 0.6f, false));
            Fx(
                step,
                new[] { Voice("jackfrost", 0.6f, 1.1f), Snd("yule_sfx_snow_swipe", 1.2f, 1.3f, 0.8f) },
                null,
                null);
            // FrostStep is handed over as the callback, with 0.5 as At.
            Move(prefab, step, FulingMelee, "YuleJack_Step", 0.5f, FrostStep);
        }

        Give(prefab, breath, step);
        MobClips.Rest(prefab, FulingMelee, FulingThrow);
    }

    /// <summary>
    /// An empty list until JackFrost fills it, so FrostStep always has one to play.
    /// </summary>
    private static EffectList _stepFx = new();

    /// <summary>Blinks to a clear spot off to one side of the target.</summary>
    private static void FrostStep(MobClips mc)
    {
        // With no target, for_ is the creature's own position and away is zero. The fallback below
        // then uses the creature's back, so it blinks 7 m around itself.
        var target = mc.Target();
        var from = mc.transform.position;
        var for_ = target != null ? target.transform.position : from;
        var away = (from - for_);
        away.y = 0;
        // A squared length under 0.01 means the two are closer than 0.1 m on the ground plane.
        if (away.sqrMagnitude < 0.01f)
        {
            away = -mc.transform.forward;
        }
        away.Normalize();

        // Off to a flank rather than straight away.
        float[] bearings = { 120f, -120f, 180f, 150f, -150f, 80f, -80f };
        // Integer Random.Range excludes its upper bound, so the search starts at 120, -120 or 180
        // and wraps through the rest. Start 1 tries -120, 180, 150, -150, 80, -80 and then 120.
        int start = UnityEngine.Random.Range(0, 3);
        for (int i = 0; i < bearings.Length; i++)
        {
            // Each candidate lies 7 m from the target, rotated from the away direction. A bearing
            // of 180 puts it on the side of the target facing away from Jack Frost's start.
            var spot = for_ + Quaternion.Euler(0f, bearings[(i + start) % bearings.Length], 0f) * away * 7f;
            // A candidate is rejected when no ground is found, when the ground is more than 4 m
            // above or below the creature, or when it lies less than 0.3 m above water level.
            if (ZoneSystem.instance == null
                || !ZoneSystem.instance.GetSolidHeight(spot, out var h, 1000)
                || Mathf.Abs(h - from.y) > 4f
                || h < ZoneSystem.instance.m_waterLevel + 0.3f)
            {
                continue;
            }
            // Placed 0.1 m above the found ground.
            spot.y = h + 0.1f;
            // The step effect plays at the old position here and at the new one after the move.
            _stepFx.Create(from + Vector3.up, Quaternion.identity);
            // Faces the target from its new spot.
            var look = (for_ - spot);
            look.y = 0;
            var rot = look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look) : mc.transform.rotation;
            // Both the transform and the Rigidbody are moved, and the velocity is zeroed, so the
            // body does not carry its old motion to the new spot.
            mc.transform.position = spot;
            mc.transform.rotation = rot;
            if (mc.Body != null)
            {
                mc.Body.position = spot;
                mc.Body.rotation = rot;
                mc.Body.velocity = Vector3.zero;
            }
            // The look direction is set only for a non-zero flat vector, the same guard the
            // rotation uses.
            if (look.sqrMagnitude > 0.0001f)
            {
                mc.Character.SetLookDir(look);
            }
            _stepFx.Create(spot + Vector3.up, Quaternion.identity);
            MobClips.LastEffect = $"frost-step {Vector3.Distance(from, spot):0.0} m, now {Vector3.Distance(spot, for_):0.0} m from the target";
            return;
        }
        // Reached only when all seven bearings fail. The creature does not move and no effect
        // plays.
        MobClips.LastEffect = "frost-step: no free spot";
    }
}
