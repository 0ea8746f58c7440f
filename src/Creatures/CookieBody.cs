/*
 * Swaps a creature prefab's "Visual" renderers for one static mesh loaded from embedded resources,
 * sized to a given world height. The material is a copy of the base creature's first material, or
 * of another prefab's skinned material when materialFrom is given, with its albedo replaced and
 * its extra maps and emission cleared. Meshes are cached by mesh resource name and materials by
 * albedo resource name, so prefabs that name the same resources share one instance, named after
 * the first prefab that loaded it. On a missing Visual, a missing material or any exception it
 * logs, returns false and leaves the skin in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // A creature whose seeded enemy variant has a model: the cookie replaces the base creature's
    // "Visual" skin in place, keeping its Animator, voice, flinch and death.
    internal static class CookieBody
    {
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        public static bool Apply(GameObject prefab, string meshResource, string albedoResource, float worldHeight, string materialFrom = null)
        {
            var name = prefab.name;
            try
            {
                var visual = prefab.transform.Find("Visual");
                if (visual == null)
                {
                    Jotunn.Logger.LogWarning(name + ": base creature has no 'Visual' child, keeping tinted body");
                    return false;
                }

                // Includes inactive children; particle renderers are left out so they are neither
                // hidden nor used as the material template.
                var originals = visual.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                // The template is the first non-null shared material among those renderers, or
                // null if there is none.
                var template = originals.Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                if (!string.IsNullOrEmpty(materialFrom))
                {
                    // A skin built entirely on another creature's rig borrows its master skin's material.
                    var source = PrefabManager.Cache.GetPrefab<GameObject>(materialFrom);
                    // If the named prefab is not in the cache, or has no skinned material,
                    // borrowed stays null and the base template is kept.
                    var borrowed = source == null ? null : source.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                    if (borrowed != null)
                    {
                        template = borrowed;
                    }
                    else
                    {
                        Jotunn.Logger.LogWarning(name + ": no material on '" + materialFrom + "', using the base creature's");
                    }
                }
                if (template == null)
                {
                    Jotunn.Logger.LogWarning(name + ": no base material found, keeping tinted body");
                    return false;
                }

                Mesh mesh;
                if (!Meshes.TryGetValue(meshResource, out mesh))
                {
                    mesh = Util.EmbeddedAssets.LoadMesh(meshResource, name + "_mesh");
                    Meshes[meshResource] = mesh;
                }

                Material material;
                // A cached material keeps the template it was first built from, so a later call
                // with the same albedo but a different materialFrom reuses that first material.
                if (!Materials.TryGetValue(albedoResource, out material))
                {
                    var albedo = Util.EmbeddedAssets.LoadTexture(albedoResource, name + "_albedo");
                    // Copying the template means the shared base material is not altered by the
                    // changes below.
                    material = new Material(template) { name = name + "_mat" };
                    material.mainTexture = albedo;
                    SetIfPresent(material, "_Color", Color.white);
                    ClearIfPresent(material, "_BumpMap");
                    ClearIfPresent(material, "_EmissionMap");
                    ClearIfPresent(material, "_MetallicGlossMap");
                    SetIfPresent(material, "_EmissionColor", Color.black);
                    if (material.HasProperty("_Cull"))
                    {
                        material.SetFloat("_Cull", 0f); // double-sided
                    }
                    Materials[albedoResource] = material;
                }

                // Originals are hidden only after the mesh and material are ready, so a failed
                // load leaves the base skin showing.
                foreach (var r in originals)
                {
                    r.enabled = false;
                }

                var go = new GameObject("CookieBody");
                go.transform.SetParent(visual, false);
                // Both divisors are clamped to 0.0001 so a zero scale or a flat mesh cannot divide
                // by zero.
                var visualScale = Mathf.Max(0.0001f, visual.lossyScale.y);
                var meshHeight = Mathf.Max(0.0001f, mesh.bounds.size.y);
                // The scale cancels the parent's world scale and the mesh's own height: a
                // worldHeight of 2, a Visual scale of 0.5 and a mesh 1 unit tall give a local
                // scale of 4, and 4 × 0.5 × 1 = 2.
                go.transform.localScale = Vector3.one * (worldHeight / (visualScale * meshHeight));
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = material;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                rend.receiveShadows = true;
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError(name + ": could not load cookie model, keeping tinted body. " + ex);
                return false;
            }
        }

        /// <summary>
        /// The HasProperty check lets the same setup run on shaders that lack any of these
        /// properties.
        /// </summary>
        private static void SetIfPresent(Material m, string property, Color value)
        {
            if (m.HasProperty(property))
            {
                m.SetColor(property, value);
            }
        }

        private static void ClearIfPresent(Material m, string property)
        {
            if (m.HasProperty(property))
            {
                m.SetTexture(property, null);
            }
        }
    }
}
