/*
 * Replaces an armour item's look with embedded models. Apply chooses a path: a helmet with an
 * embedded skinned mesh first tries SkinnedHelmet, which copies the vanilla iron chest's
 * attach_skin rig into the prefab and then runs ApplySkinned. If that fails, or there is no
 * skinned mesh, the helmet falls back to WeaponModel's rigid model. Body pieces go straight to
 * ApplySkinned, which builds the material, skins it through FistSkin, and may add a body paint
 * from MakePaint and a ground mesh. Failures return false rather than throw, so the item keeps its
 * vanilla look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items.Weapons;
using Yuletide.Util;
using Object = UnityEngine.Object;

namespace Yuletide.Items.Armor;

// Armour looks. Helmets with a skinned mesh wear the vanilla iron chest's
// attach_skin rig; otherwise they are worn rigid on the attach point. Body
// pieces are skinned meshes, with an optional body paint and ground mesh.
internal static class ArmorModel
{
    /// <summary>
    /// Shared 4x4 textures, created together by the first MakePaint call that passes its checks and
    /// then reused by every later paint material. _noMetal is only ever set alongside _flat, so
    /// testing _flat alone is enough.
    /// </summary>
    private static Texture2D _flat, _noMetal;

    /// <summary>
    /// Returns true when some model was applied. The skinned path is tried only when
    /// "arm_&lt;key&gt;_skin.ymsh.gz" exists. A false from SkinnedHelmet falls through to the rigid
    /// path rather than ending the call. emission is passed unchanged to whichever path runs.
    /// </summary>
    public static bool Apply(CustomItem item, string key, bool helmet, float emission = 1.5f)
    {
        if (helmet && EmbeddedAssets.Exists("arm_" + key + "_skin.ymsh.gz")
            && SkinnedHelmet(item, key, emission)) return true;
        if (helmet)
        {
            // Rigid wear over the head, when there is no skinned helmet.
            var applied = WeaponModel.Apply(item, key,
                new WeaponModel.Options { Prefix = "arm_", EmissionStrength = emission });
            if (applied)
            {
                // Matte and sway run only when a child exists at attach/YuleWeaponModel; otherwise
                // both are skipped with no warning.
                var attach = item.ItemPrefab.transform.Find("attach/YuleWeaponModel");
                var mr = attach != null ? attach.GetComponent<MeshRenderer>() : null;
                if (mr != null) Matte(mr.sharedMaterial);
                // This is a substring match, so any key containing santahat or elfhat, such as
                // "santahat_red", also gets HatSway.
                if (attach != null)
                    // The santa and elf hats sway.
                    if (key.Contains("santahat") || key.Contains("elfhat"))
                        attach.gameObject.AddComponent<HatSway>();
            }
            return applied;
        }
        // Body pieces skin onto the prefab's own attach_skin and no rig is copied in, so a prefab
        // without one keeps its vanilla look.
        return ApplySkinned(item.ItemPrefab, item, "arm_" + key, emission);
    }

    // The helmet takes a copy of the iron chest's rig. Its drop colliders move
    // from the rigid attach to the prefab root, and give way to a box around
    // the ground mesh when there is one.
    private static bool SkinnedHelmet(CustomItem item, string key, float emission)
    {
        var prefab = item.ItemPrefab;
        // Declared outside the try so the catch can destroy a half-built rig copy.
        GameObject skin = null;
        try
        {
            var chest = PrefabManager.Cache.GetPrefab<GameObject>("ArmorIronChest");
            var rig = chest == null ? null : chest.transform.Find("attach_skin");
            if (rig == null) return false;

            // Any existing attach_skin is removed first, so only one rig remains and the Find
            // inside ApplySkinned gets the fresh copy.
            var old = prefab.transform.Find("attach_skin");
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // With worldPositionStays false, the copy keeps the local transform it had under the
            // chest. It is left inactive on the prefab.
            skin = Object.Instantiate(rig.gameObject, prefab.transform, false);
            skin.name = "attach_skin";
            skin.SetActive(false);

            // When skinning fails, the copied rig is destroyed so the rigid fallback in Apply
            // finds no leftover attach_skin. Any earlier attach_skin removed above is not
            // restored.
            if (!ApplySkinned(prefab, item, "arm_" + key, emission))
            {
                Object.DestroyImmediate(skin);
                return false;
            }

            // The rigid attach is destroyed, but first its child colliders are reparented to the
            // root with their world position kept, so the dropped helmet still has something to
            // land on. A collider on attach's own transform is destroyed with it.
            var attach = prefab.transform.Find("attach");
            var dropColliders = new List<GameObject>();
            if (attach != null)
            {
                foreach (var col in attach.GetComponentsInChildren<Collider>(true))
                {
                    if (col.transform == attach) continue;
                    col.transform.SetParent(prefab.transform, true);
                    col.gameObject.name = "YuleDropCollider";
                    dropColliders.Add(col.gameObject);
                }
                Object.DestroyImmediate(attach.gameObject);
            }

            // YuleArmorGround is the object ApplySkinned creates from a ground mesh. A box fitted
            // to that mesh replaces the moved colliders, with each side at least 0.08. For
            // example, a mesh of size (0.3, 0.01, 0.2) gets a box of (0.3, 0.08, 0.2).
            var ground = prefab.transform.Find("YuleArmorGround");
            var filter = ground == null ? null : ground.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                var bounds = filter.sharedMesh.bounds;
                var box = ground.gameObject.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = Vector3.Max(bounds.size, new Vector3(0.08f, 0.08f, 0.08f));
                foreach (var go in dropColliders) Object.DestroyImmediate(go);
                dropColliders.Clear();
            }

            // Only non-trigger colliders count as solid. This check only logs; the method still
            // returns true.
            if (!prefab.GetComponentsInChildren<Collider>(true).Any(c => !c.isTrigger))
                Jotunn.Logger.LogWarning($"Yuletide: {prefab.name}: dropped helmet has no collider, it will fall through the ground");
            Jotunn.Logger.LogInfo($"Yuletide: {prefab.name}: skinned to the head");
            return true;
        }
        catch (Exception e)
        {
            // Any exception removes the copied rig and returns false, so Apply uses the rigid
            // model. Changes already made, such as the destroyed attach, stay in place.
            if (skin != null) Object.DestroyImmediate(skin);
            Jotunn.Logger.LogWarning($"Yuletide: {prefab.name}: skinned helmet failed, using the rigid one: {e.Message}");
            return false;
        }
    }

    // Tones down the gloss of a material.
    internal static void Matte(Material m)
    {
        // Unity's bool conversion treats a destroyed material like null. Each property is set only
        // when the shader has it.
        if (!m) return;
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0.35f);
        if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 0.25f);
    }

    // A 4x4 texture of one colour.
    private static Texture2D Solid(string name, Color32 c)
    {
        // The texture is linear (last argument true) and has no mipmaps. Apply's second argument,
        // true, drops the CPU copy, so the pixels cannot be read back afterwards.
        Texture2D t = new(4, 4, TextureFormat.RGBA32, false, true) { name = name };
        Color32[] px = new Color32[16];
        for (int i = 0; i < 16; i++) px[i] = c;
        t.SetPixels32(px);
        t.Apply(false, true);
        return t;
    }

    // Body paint for chest and leg pieces: a copy of the item's armour material,
    // or the vanilla iron piece's, with the mod's paint, a flat normal map and no metal.
    private static Material MakePaint(ItemDrop drop, string stem, string who)
    {
        try
        {
            // Only Chest and Legs items get paint; any other item type returns null without a
            // warning.
            var shared = drop.m_itemData.m_shared;
            var legs = shared.m_itemType == ItemDrop.ItemData.ItemType.Legs;
            if (!legs && shared.m_itemType != ItemDrop.ItemData.ItemType.Chest) return null;

            // The item's own armour material is preferred, and the vanilla iron piece supplies one
            // only when it is null. The slot picks the property names: legs use _LegsTex,
            // _LegsBumpMap and _LegsMetal.
            var source = shared.m_armorMaterial;
            if (source == null)
            {
                var iron = PrefabManager.Cache.GetPrefab<GameObject>(legs ? "ArmorIronLegs" : "ArmorIronChest");
                var ironDrop = iron == null ? null : iron.GetComponent<ItemDrop>();
                source = ironDrop == null ? null : ironDrop.m_itemData.m_shared.m_armorMaterial;
            }
            var slot = legs ? "_Legs" : "_Chest";
            if (source == null || !source.HasProperty(slot + "Tex"))
            {
                Jotunn.Logger.LogWarning($"{who}: no body paint material to copy");
                return null;
            }

            if (_flat == null)
            {
                // (128,128,255) encodes a flat tangent-space normal. _noMetal is zero in every
                // channel, which gives no metalness.
                _flat = Solid("yule_flat", new Color32(128, 128, 255, 255));
                _noMetal = Solid("yule_nometal", new Color32(0, 0, 0, 0));
            }
            // Copying into a new Material leaves the shared source material unchanged for other
            // items.
            var paint = new Material(source) { name = who + "_paint" };
            paint.SetTexture(slot + "Tex", EmbeddedAssets.LoadTexture(stem + "_paint.png", who + "_paint", false));
            if (paint.HasProperty(slot + "BumpMap")) paint.SetTexture(slot + "BumpMap", _flat);
            if (paint.HasProperty(slot + "Metal")) paint.SetTexture(slot + "Metal", _noMetal);
            return paint;
        }
        catch (Exception e)
        {
            // Any exception yields null, which ApplySkinned stores as the armour material, the
            // same as the no-paint case.
            Jotunn.Logger.LogWarning($"{who}: body paint failed: {e.Message}");
            return null;
        }
    }

    // Skins the model to the prefab's attach_skin. Painted pieces are
    // two-sided, the santa coat excepted; a ground mesh replaces the dropped look.
    internal static bool ApplySkinned(GameObject prefab, CustomItem item, string stem, float emission = 1.5f)
    {
        // The name is captured before the try so the catch can log it.
        var name = prefab.name;
        try
        {
            // The rig must already exist: SkinnedHelmet copies one in for helmets, and body pieces
            // rely on the prefab's own.
            var skin = prefab.transform.Find("attach_skin");
            if (skin == null)
            {
                Jotunn.Logger.LogWarning($"{name}: no attach_skin, keeping the vanilla look");
                return false;
            }
            // A null material ends the call with false before the prefab is changed.
            var material = WeaponModel.MakeMaterial(skin, stem, name, emission);
            if (material == null) return false;

            // A paint texture makes the piece two-sided. _Cull 0 draws both faces and 2 culls back
            // faces, Unity's Off and Back. For example, a painted arm_santacoat still gets _Cull
            // 2.
            var painted = EmbeddedAssets.Exists(stem + "_paint.png");
            var twoSided = painted && !stem.EndsWith("santacoat");
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", twoSided ? 0f : 2f);
            if (twoSided && material.HasProperty("_TwoSidedNormals")) material.SetFloat("_TwoSidedNormals", 1f);
            Matte(material);
            // When FistSkin fails the call returns false, and YuleCloth and the drop settings are
            // left untouched.
            if (!FistSkin.Apply(prefab, stem, material)) return false;
            YuleCloth.Register(name + "_skin", stem);

            // Without paint, m_armorMaterial is set to null and the cloned item's material is
            // dropped. BodyHide is registered only when paint was made and a _hide.png exists.
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                var paint = painted ? MakePaint(drop, stem, name) : null;
                drop.m_itemData.m_shared.m_armorMaterial = paint;
                if (paint != null && EmbeddedAssets.Exists(stem + "_hide.png"))
                    BodyHide.Register(prefab.name, stem);
            }

            // Every MeshRenderer outside attach_skin is disabled, so only the new ground object
            // draws the dropped item, using the same material as the worn skin.
            var groundMesh = stem + "_ground.ymsh.gz";
            if (EmbeddedAssets.Exists(groundMesh))
            {
                foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    if (!mr.transform.IsChildOf(skin)) mr.enabled = false;
                var ground = new GameObject("YuleArmorGround") { layer = prefab.layer };
                ground.transform.SetParent(prefab.transform, false);
                var mesh = EmbeddedAssets.LoadMesh(groundMesh, name + "_ground");
                ground.AddComponent<MeshFilter>().sharedMesh = mesh;
                ground.AddComponent<MeshRenderer>().sharedMaterial = material;
                // Centres the mesh bounds on x and z and puts their lowest point at the prefab
                // origin. For example, bounds centre (0.1, 0.3, -0.2) with min y 0.05 gives
                // localPosition (-0.1, -0.05, 0.2).
                ground.transform.localPosition = new Vector3(
                    -mesh.bounds.center.x, -mesh.bounds.min.y, -mesh.bounds.center.z);
            }

            // A null item, as with a bare prefab, skips only the icon.
            if (item != null) WeaponModel.SetIcon(item, stem);
            return true;
        }
        catch (Exception e)
        {
            // The full exception is logged. Work done before the throw, such as disabled renderers
            // or the cleared armour material, stays.
            Jotunn.Logger.LogError($"{name}: could not load armor model '{stem}', keeping the vanilla look. {e}");
            return false;
        }
    }
}
