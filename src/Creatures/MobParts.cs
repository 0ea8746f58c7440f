using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using Yuletide.Util;
using UnityEngine;

namespace Yuletide.Creatures;

/// <summary>
/// Parts a special mob is built from: look-alikes of its base creature's attacks with their
/// own damage, its weapon with Yuletide's own look glued to the weapon's attach handle, a
/// death that crumbles like a rock, and projectiles with a model of their own. Pieces that
/// can't be made are skipped with a warning, and the mob keeps the vanilla look there.
/// </summary>
internal static class MobParts
{
    /// <summary>
    /// Shared by ModelProjectile and CloneProjectile and keyed only by the clone name. The first
    /// call for a name wins, and later calls get that clone whatever base, size or tweak they pass.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Projectiles = new Dictionary<string, GameObject>();

    /// <summary>ItemDrops of melee look-alikes for the given base items, all carrying the same
    /// damage. Throwables are skipped.</summary>
    public static GameObject[] MeleeOnlyAttacks(string mobName, GameObject[] baseItems, HitData.DamageTypes damage)
    {
        return MeleeOnlyAttacks(mobName, baseItems, _ => damage);
    }

    /// <summary>Melee look-alikes carrying only the damage given for their own base item
    /// (shared damagesPerLevel zeroed so leveling doesn't grow it).</summary>
    public static GameObject[] MeleeOnlyAttacks(string mobName, GameObject[] baseItems, Func<GameObject, HitData.DamageTypes> damageFor)
    {
        var items = new List<GameObject>();
        // A null array gives no items, and null entries are skipped below.
        if (baseItems is null) return items.ToArray();

        foreach (var item in baseItems.Where(i => i != null))
        {
            // The match is case-insensitive, so any base item with "throw" anywhere in its name
            // counts as a throwable.
            if (item.name.ToLowerInvariant().Contains("throw")) continue;

            // The clone is named from mob and base item, so one mob should not register the same
            // base item twice.
            var clone = new CustomItem(mobName + "_" + item.name, item.name);
            var shared = clone.ItemDrop.m_itemData.m_shared;
            shared.m_damages = damageFor(item);
            // Zeroed so the mob's level never grows the damage set just above.
            shared.m_damagesPerLevel = default;
            ItemManager.Instance.AddItem(clone);
            items.Add(clone.ItemPrefab);
        }

        return items.ToArray();
    }

    /// <summary>ItemDrops of ranged look-alikes for the given base items (throwables and
    /// projectile attacks), carrying the damage. The projectile is swapped in only when a
    /// replacement prefab actually exists; otherwise the base's own keeps flying.</summary>
    public static GameObject[] RangedOnlyAttacks(string mobName, GameObject[] baseItems, HitData.DamageTypes damage, string projectilePrefab)
    {
        var items = new List<GameObject>();

        var projectile = string.IsNullOrEmpty(projectilePrefab)
            ? null
            : PrefabManager.Cache.GetPrefab<GameObject>(projectilePrefab);

        // Only a named but missing prefab warns. A null or empty name silently keeps each base
        // item's own projectile.
        if (!string.IsNullOrEmpty(projectilePrefab) && projectile == null)
        {
            Jotunn.Logger.LogWarning($"{mobName}: projectile '{projectilePrefab}' not found, keeping the vanilla one");
        }

        foreach (var item in baseItems?.Where(i => i != null) ?? Array.Empty<GameObject>())
        {
            var attack = item.GetComponent<ItemDrop>();
            // && binds tighter than ||, so a name containing "throw" is enough on its own. The
            // attack type is checked only when an ItemDrop exists.
            var ranged = item.name.ToLowerInvariant().Contains("throw")
                         || attack != null && attack.m_itemData.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
            if (!ranged) continue;

            var clone = new CustomItem(mobName + "_" + item.name, item.name);
            var shared = clone.ItemDrop.m_itemData.m_shared;
            shared.m_damages = damage;
            shared.m_damagesPerLevel = default;
            if (projectile != null) shared.m_attack.m_attackProjectile = projectile;
            ItemManager.Instance.AddItem(clone);
            items.Add(clone.ItemPrefab);
        }

        // Also warns when baseItems is null or holds only melee items.
        if (items.Count == 0)
        {
            Jotunn.Logger.LogWarning($"{mobName}: base creature has no ranged attack");
        }

        return items.ToArray();
    }

    /// <summary>ItemDrops of look-alikes for all the given base items, each carrying
    /// damageFor(base); the ranged ones get the shared projectile instead of their own, when
    /// one was given.</summary>
    public static GameObject[] AllAttacks(string mobName, GameObject[] baseItems,
                                          Func<GameObject, HitData.DamageTypes> damageFor, GameObject rangedProjectile)
    {
        var items = new List<GameObject>();
        foreach (var item in baseItems?.Where(i => i != null) ?? Array.Empty<GameObject>())
        {
            var clone = new CustomItem(mobName + "_" + item.name, item.name);
            var shared = clone.ItemDrop.m_itemData.m_shared;
            shared.m_damages = damageFor(item);
            shared.m_damagesPerLevel = default;
            // Melee items keep their attack untouched, and so do ranged ones when no projectile
            // was given.
            if (rangedProjectile != null && IsRanged(item))
            {
                shared.m_attack.m_attackProjectile = rangedProjectile;
            }
            ItemManager.Instance.AddItem(clone);
            items.Add(clone.ItemPrefab);
        }
        return items.ToArray();
    }

    /// <summary>True when the base attack item is ranged (a throwable or a projectile attack).</summary>
    public static bool IsRanged(GameObject baseItem)
    {
        var attack = baseItem.GetComponent<ItemDrop>();
        return baseItem.name.ToLowerInvariant().Contains("throw")
               || attack != null && attack.m_itemData.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
    }

    /// <summary>The first non-null projectile any ranged base item fires.</summary>
    public static GameObject FindProjectile(GameObject[] baseItems)
    {
        // Array order decides which projectile is returned.
        foreach (var item in baseItems?.Where(i => i != null && IsRanged(i)) ?? Array.Empty<GameObject>())
        {
            var fired = item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;
            if (fired != null) return fired;
        }
        return null;
    }

    /// <summary>The base death effects without their ragdolls, plus the rock destruction
    /// effect and sound.</summary>
    public static EffectList CrumbleDeath(EffectList baseEffects)
    {
        var keep = new List<EffectList.EffectData>();
        if (baseEffects?.m_effectPrefabs != null)
        {
            // Ragdoll effects are dropped so the body doesn't fall like flesh. Null entries and
            // entries without a prefab go too.
            keep.AddRange(baseEffects.m_effectPrefabs.Where(e => e != null
                                                                  && e.m_prefab != null
                                                                  && e.m_prefab.GetComponent<Ragdoll>() == null));
        }
        // Effects skips, with a warning, any of the two that the game lacks.
        keep.AddRange(Effects("vfx_RockDestroyed", "sfx_rock_destroyed").m_effectPrefabs);
        return new EffectList { m_effectPrefabs = keep.ToArray() };
    }

    /// <summary>A look-alike of the base item carrying the damage, with the look of the given
    /// Yuletide weapon when one is named.</summary>
    public static GameObject WeaponAttack(string mobName, string baseItem, HitData.DamageTypes damage,
                                          string yuleWeaponPrefab = null)
    {
        var clone = new CustomItem(mobName + "_" + baseItem, baseItem);
        var shared = clone.ItemDrop.m_itemData.m_shared;
        shared.m_damages = damage;
        shared.m_damagesPerLevel = default;
        // The look is applied before AddItem so the registered prefab carries it. A false result
        // is ignored and the item is still added with the vanilla look.
        if (!string.IsNullOrEmpty(yuleWeaponPrefab)) UseWeaponLook(clone.ItemPrefab, yuleWeaponPrefab);
        ItemManager.Instance.AddItem(clone);
        return clone.ItemPrefab;
    }

    /// <summary>Gives the item the look of a Yuletide weapon: the meshes under its attach
    /// handle are hidden and a copy of the weapon's "attach/YuleWeaponModel" is placed there,
    /// without colliders. False, with a warning, when the handle, the weapon or its model is
    /// missing — the look stays vanilla.</summary>
    public static bool UseWeaponLook(GameObject item, string yuleWeaponPrefab,
                                     Vector3? localPos = null, Quaternion? localRot = null)
    {
        var attach = FindAttach(item);
        var prefab = PrefabManager.Instance.GetPrefab(yuleWeaponPrefab);
        var model = prefab == null ? null : prefab.transform.Find("attach/YuleWeaponModel");
        if (attach == null || model == null)
        {
            Jotunn.Logger.LogWarning($"Yuletide: {item.name}: can't use the look of {yuleWeaponPrefab}, keeping vanilla");
            return false;
        }

        // Only mesh renderers are hidden. Particle, trail and line renderers under the handle keep
        // showing.
        foreach (var renderer in attach.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is MeshRenderer or SkinnedMeshRenderer) renderer.enabled = false;
        }

        // worldPositionStays false keeps the model's local pose under its own attach, unless it is
        // overridden below.
        var look = UnityEngine.Object.Instantiate(model.gameObject, attach, false);
        look.name = "YuleWeaponModel";
        if (localPos is { } p) look.transform.localPosition = p;
        if (localRot is { } r) look.transform.localRotation = r;
        foreach (var collider in look.GetComponentsInChildren<Collider>(true))
        {
            // DestroyImmediate removes them now rather than at the end of the frame, so the item
            // registered next already lacks them.
            UnityEngine.Object.DestroyImmediate(collider);
        }
        return true;
    }

    /// <summary>The attack item's attach handle: "attach", or else the first child whose name
    /// starts with "attach".</summary>
    public static Transform FindAttach(GameObject item)
    {
        // An exact "attach" is preferred. The prefix search below is case-sensitive and looks only
        // at direct children.
        var plain = item.transform.Find("attach");
        if (plain != null) return plain;
        foreach (Transform child in item.transform)
        {
            if (child.name.StartsWith("attach")) return child;
        }
        return null;
    }

    /// <summary>The weapon's own embedded model glued to the item's attach handle: the vanilla
    /// meshes are hidden, the handle's transform is reset and the model is placed at the given
    /// pose. False — the look stays vanilla — when the handle or the material can't be made,
    /// or the model fails to load (warned).</summary>
    public static bool UseModelLook(GameObject item, string key, Vector3 localPos = default, Quaternion? localRot = null)
    {
        var attach = FindAttach(item);
        if (attach == null) return false;

        try
        {
            var prefab = "wpn_" + key;
            var mesh = EmbeddedAssets.LoadMesh(prefab + ".ymsh.gz", item.name + "_mesh");

            var material = Items.Weapons.WeaponModel.MakeMaterial(attach, prefab, item.name, 1.5f);
            // Returns before any renderer is hidden, so this failure leaves the item untouched and
            // logs no warning.
            if (material == null) return false;

            foreach (var renderer in attach.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer or SkinnedMeshRenderer) renderer.enabled = false;
            }

            // Resetting the handle drops its vanilla offset, so localPos and localRot are taken
            // from the item's own frame. Everything else under the handle moves with it.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;

            var look = new GameObject("YuleWeaponModel")
                { layer = attach.gameObject.layer };
            look.transform.SetParent(attach, false);
            look.transform.localPosition = localPos;
            look.transform.localRotation = localRot ?? Quaternion.identity;
            look.AddComponent<MeshFilter>().sharedMesh = mesh;
            look.AddComponent<MeshRenderer>().sharedMaterial = material;
            return true;
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning($"Yuletide: {item.name}: model '{key}' not loaded ({ex.Message})");
            return false;
        }
    }

    /// <summary>A cached clone of a projectile whose visible meshes are replaced with a
    /// spinning resource model of the given size; the vanilla look stays when the model
    /// can't be made.</summary>
    public static GameObject ModelProjectile(string name, string baseProjectile, string resKey, float size)
    {
        if (Projectiles.TryGetValue(name, out var made)) return made;

        // Nothing is cached on this failure, so a later call tries again.
        var clone = PrefabManager.Instance.CreateClonedPrefab(name, baseProjectile);
        if (clone == null)
        {
            Jotunn.Logger.LogWarning($"Yuletide: projectile '{baseProjectile}' not found for {name}");
            return null;
        }

        try
        {
            var mesh = Items.ResourceBody.LoadMesh(resKey, name);
            var material = Items.ResourceBody.MakeMaterial(clone, resKey, name, 0f);

            // Keep the flight effects; only the visible meshes are swapped.
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer or SkinnedMeshRenderer) renderer.enabled = false;
            }

            // Slow tumble so the mesh reads as a mesh, not a sprite, in flight.
            var holder = new GameObject("YuleProjectileModel");
            holder.transform.SetParent(clone.transform, false);
            // The spin sits on the holder rather than on the mesh, so it turns about the recentred
            // pivot.
            holder.AddComponent<Spin>();

            var visual = new GameObject("mesh");
            visual.transform.SetParent(holder.transform, false);
            // Scales the mesh so its bounds diagonal divided by √3 equals size. A 2×2×2 mesh has
            // diagonal 3.464, which gives 2, so size 0.5 makes k 0.25. The floor keeps a zero-size
            // mesh from dividing by zero.
            var k = size / Mathf.Max(0.0001f, mesh.bounds.size.magnitude / 1.7320508f);
            visual.transform.localScale = Vector3.one * k;
            // Moves the mesh's bounds centre onto the holder's pivot, so the spin turns it about
            // its middle. The centre is multiplied by k because the offset lives in the holder's
            // space, not the mesh's.
            visual.transform.localPosition = -mesh.bounds.center * k;
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning($"Yuletide: {name}: keeping the vanilla projectile look ({ex.Message})");
        }

        // Registered and cached even when the catch ran, so a failed model swap is not retried for
        // this name.
        PrefabManager.Instance.AddPrefab(clone);
        Projectiles[name] = clone;
        return clone;
    }

    /// <summary>A cached clone of a projectile, tweaked once with <paramref name="tweak"/>.</summary>
    public static GameObject CloneProjectile(string name, string baseProjectile, Action<Projectile> tweak = null)
    {
        if (Projectiles.TryGetValue(name, out var made)) return made;

        var clone = PrefabManager.Instance.CreateClonedPrefab(name, baseProjectile);
        // Not cached on failure, and no warning is logged.
        if (clone == null) return null;

        var projectile = clone.GetComponentInChildren<Projectile>(true);
        // Without a Projectile component the tweak is skipped and the clone is still cached
        // untweaked.
        if (projectile != null)
        {
            tweak?.Invoke(projectile);
        }
        PrefabManager.Instance.AddPrefab(clone);
        Projectiles[name] = clone;

        return clone;
    }

    /// <summary>
    /// Clears the prefab's LevelEffects setups (hue, saturation, value, emissive color and
    /// enabled object) so leveling doesn't change its look.
    /// </summary>
    public static void CleanLevelEffects(GameObject prefab)
    {
        foreach (var levelEffects in prefab.GetComponentsInChildren<LevelEffects>(true))
        {
            if (levelEffects.m_levelSetups == null) continue;
            foreach (var setup in levelEffects.m_levelSetups)
            {
                setup.m_hue = 0f;
                setup.m_saturation = 0f;
                setup.m_value = 0f;
                setup.m_setEmissiveColor = false;
                // Cleared so no level switches on an extra object.
                setup.m_enableObject = null;
            }
        }
    }

    /// <summary>An EffectList of the first prefab among the candidates that the game actually
    /// ships — empty (with a warning) when none do.</summary>
    public static EffectList FirstOf(params string[] prefabNames)
    {
        // Candidates are tried in order, so list the preferred effect first.
        foreach (var name in prefabNames)
        {
            var fx = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (fx != null)
            {
                var list = new EffectList();
                list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } };
                return list;
            }
        }
        Jotunn.Logger.LogWarning($"Yuletide: none of the effects {string.Join(", ", prefabNames)} exist, skipping");
        return new EffectList();
    }

    /// <summary>An EffectList of the named effect prefabs the game ships, skipping missing ones.</summary>
    public static EffectList Effects(params string[] prefabNames)
    {
        var list = new List<EffectList.EffectData>();
        foreach (var name in prefabNames)
        {
            var fx = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (fx != null)
            {
                list.Add(new EffectList.EffectData { m_prefab = fx, m_enabled = true });
            }
            else
            {
                Jotunn.Logger.LogWarning($"Yuletide: effect prefab '{name}' not found, skipping");
            }
        }
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    /// <summary>
    /// Scales the effect: every particle system follows the hierarchy's scale, the lights'
    /// range is multiplied and the root's transform is scaled by <paramref name="k"/>.
    /// </summary>
    public static void ScaleParticles(GameObject root, float k)
    {
        foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            // Hierarchy mode lets the root scale set below reach the particles. Lights ignore
            // transform scale, so their range is multiplied separately.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            light.range *= k;
        }
        // Multiplies the current scale, so two calls compound: k = 2 twice gives 4×.
        root.transform.localScale *= k;
    }

    /// <summary>A copy of a base effect prefab with <see cref="ScaleParticles"/> applied once,
    /// registered under the given name and reused after, or null when the base isn't
    /// loaded.</summary>
    public static GameObject ScaledEffect(string name, GameObject baseFx, float k)
    {
        if (baseFx == null) return null;

        // An effect already registered under this name is returned as is, whatever baseFx and k
        // are.
        var existing = PrefabManager.Instance.GetPrefab(name);
        if (existing != null) return existing;

        var made = PrefabManager.Instance.CreateClonedPrefab(name, baseFx);
        if (made == null) return null;

        ScaleParticles(made, k);
        PrefabManager.Instance.AddPrefab(made);

        return made;
    }

    /// <summary>Gently turns its own models.</summary>
    internal class Spin : MonoBehaviour
    {
        /// <summary>Degrees per second around each axis.</summary>
        public Vector3 DegreesPerSecond = new(260f, 90f, 40f);

        private void Update()
        {
            // Scaled by deltaTime so the turn rate doesn't depend on frame rate, for example 260°
            // per second about the local x axis.
            transform.Rotate(DegreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
