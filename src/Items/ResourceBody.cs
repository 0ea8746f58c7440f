/*
 * Replaces an item prefab's look with an embedded mesh and textures while keeping its existing
 * components, apart from colliders. Apply works on the whole prefab. It measures the enabled,
 * active vanilla meshes, disables the other renderers and removes the colliders, leaving worn
 * armour pieces under attach and attach_skin alone. It then adds a scaled child body centred on
 * the root and a box collider sized to that body. ApplyToAttach works only inside the attach
 * child, fitting the body to the vanilla bounds found there. Both take their mesh from LoadMesh
 * and their material from MakeMaterial, and both log any failure and return false.
 */
using System;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Items
{
    /// <summary>
    /// Replaces an item's vanilla model with a custom mesh and material.
    ///
    /// The prefab root and its components stay as they are. The vanilla
    /// renderers are disabled and one child mesh carrying the loaded material
    /// is added, centred on the root.
    /// </summary>
    internal static class ResourceBody
    {
        /// <param name="itemPrefab">The drop prefab (its own scale stays untouched).</param>
        /// <param name="key">Resource name: loads res_&lt;key&gt;.ymsh.gz / _albedo / _normal.</param>
        /// <param name="size">
        /// Target size of the body's largest axis in local-scale metres. Grown towards
        /// the vanilla model's size where that is larger, by at most half again.
        /// </param>
        public static bool Apply(GameObject itemPrefab, string key, float size, float glow = 0f)
        {
            // Names the prefab in every log line and in the names of the loaded assets.
            string who = itemPrefab.name;
            try
            {
                // Both assets load before anything on the prefab changes, so a load failure jumps
                // to the catch with the vanilla model intact.
                var mesh = LoadMesh(key, who);
                var mat = MakeMaterial(itemPrefab, key, who, glow);

                // Worn equipment keeps its visible pieces under "attach" and
                // "attach_skin"; they are left out of the replacement.
                bool equip = IsEquipment(itemPrefab);
                // Only armour and utility types look up these children; for any other item every
                // part is replaceable.
                Transform attach     = equip ? itemPrefab.transform.Find("attach") : null;
                Transform attachSkin = equip ? itemPrefab.transform.Find("attach_skin") : null;
                // IsChildOf is also true for the transform itself, so components sitting directly
                // on attach or attach_skin count as worn.
                bool IsWorn(Component c) => (attach != null && c.transform.IsChildOf(attach)) ||
                                            (attachSkin != null && c.transform.IsChildOf(attachSkin));

                // Bounds of the vanilla model in the prefab root's space, taken
                // from the 8 corners of each enabled, active mesh's bounds box.
                var vmodel = new Bounds();
                bool hasVert = false;
                // Inactive objects are included in the search and then filtered by ActiveUnder, so
                // a mesh on an inactive branch does not widen the bounds.
                foreach (var mf in itemPrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var pmr = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || pmr == null || !pmr.enabled)
                    {
                        continue;
                    }
                    if (IsWorn(mf)) continue;
                    if (!ActiveUnder(mf.transform, itemPrefab.transform)) continue;
                    Bounds vb = mf.sharedMesh.bounds;
                    // Each bit of ix picks the sign on one axis: ix = 5 (binary 101) gives the
                    // corner (+x, -y, +z). The corner goes from mesh space to world and back into
                    // root space, so nested rotations, scales and offsets are folded in.
                    for (int ix = 0; ix < 8; ix++)
                    {
                        Vector3 corner = vb.center + Vector3.Scale(vb.extents, new Vector3(
                            (ix & 1) == 0 ? -1 : 1, (ix & 2) == 0 ? -1 : 1, (ix & 4) == 0 ? -1 : 1));
                        Vector3 p = itemPrefab.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        // The first corner seeds the box; growing a default Bounds would always
                        // pull in the origin.
                        if (!hasVert)
                        {
                            vmodel = new Bounds(p, Vector3.zero);
                            hasVert = true;
                        }
                        else
                        {
                            vmodel.Encapsulate(p);
                        }
                    }
                }

                // Everything vanilla is hidden and its colliders removed; worn
                // equipment keeps its visible pieces and their colliders.
                foreach (var r in itemPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle renderers stay on so effects keep showing. All other renderers
                    // outside the worn pieces are disabled, including ones the measuring step
                    // skipped.
                    if (!(r is ParticleSystemRenderer) && !IsWorn(r))
                    {
                        r.enabled = false;
                    }
                }
                // Colliders are removed, not disabled; the BoxCollider added below replaces them
                // for the drop.
                foreach (var c in itemPrefab.GetComponentsInChildren<Collider>(true).ToArray())
                {
                    if (!IsWorn(c))
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                }

                Vector3 raw = mesh.bounds.size;
                // Only the y axis of the root's world scale is used, floored, as maxRaw is, to
                // keep the division finite.
                float parentScale = Mathf.Max(0.0001f, itemPrefab.transform.lossyScale.y);
                float maxRaw = Mathf.Max(0.0001f, Mathf.Max(raw.x, Mathf.Max(raw.y, raw.z)));
                // Example: size 0.3, root scale 1 and a largest mesh axis of 2 give a factor of
                // 0.15, so the body's largest axis is 0.3.
                float factor = size / (parentScale * maxRaw);

                // Grow towards the vanilla model where it is larger, by at most half again.
                if (hasVert)
                {
                    Vector3 v = vmodel.size;
                    float vMax = Mathf.Max(v.x, Mathf.Max(v.y, v.z));
                    float vGeo = GeoMean(v);
                    float rawGeo = GeoMean(raw);
                    // fit is the smaller of two scales matching the vanilla model, one by
                    // geometric mean and one by largest axis, then capped at 1.5 times factor.
                    // Example: a 0.6 cube vanilla model with a 2 x 1 x 1 mesh gives 0.6 / 1.26 =
                    // 0.48 and 0.6 / 2 = 0.3. So fit is 0.3, capped to 0.225, which beats 0.15. A
                    // smaller vanilla model never shrinks the body.
                    float fit = Mathf.Min(vGeo / Mathf.Max(0.0001f, rawGeo), vMax / maxRaw);
                    fit = Mathf.Min(fit, factor * 1.5f);
                    if (fit > factor)
                    {
                        Jotunn.Logger.LogInfo(string.Format(
                            "{0}: drop size {1:0} cm -> {2:0} cm (vanilla model {3:0.00} x {4:0.00} x {5:0.00} m)",
                            who, size * 100f, fit * maxRaw * parentScale * 100f, v.x * parentScale, v.y * parentScale, v.z * parentScale));
                        factor = fit;
                    }
                }

                // The body child: the mesh scaled and centred on the root.
                var body = new GameObject("YuleResourceBody") { layer = itemPrefab.layer };
                // worldPositionStays is false, so the body lives in root-local units, the units
                // factor is applied in.
                body.transform.SetParent(itemPrefab.transform, false);
                body.transform.localScale = Vector3.one * factor;
                // Shifts the mesh so its bounds centre lands on the root origin: centre (0, 1, 0)
                // at factor 0.2 gives a position of (0, -0.2, 0).
                body.transform.localPosition = -(mesh.bounds.center * factor);
                body.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = body.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = mat;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

                // Sized from the same scaled mesh bounds and centred at the origin to match the
                // body. Each side is at least 0.06, so flat meshes still get a box with depth.
                var collider = itemPrefab.AddComponent<BoxCollider>();
                Vector3 scaled = raw * factor;
                collider.size = new Vector3(Mathf.Max(0.06f, scaled.x), Mathf.Max(0.06f, scaled.y), Mathf.Max(0.06f, scaled.z));
                collider.center = Vector3.zero;
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError(who + ": could not load resource model '" + key +
                    "', keeping the vanilla look. " + e);
                return false;
            }
        }

        /// <summary>Geometric mean of a size vector's axes, each at least 2 cm.</summary>
        private static float GeoMean(Vector3 v)
        {
            // Example: a flat 1 x 1 x 0 size gives (1 * 1 * 0.02) to the power 1/3, about 0.27,
            // instead of zero.
            return Mathf.Pow(Mathf.Max(0.02f, v.x) * Mathf.Max(0.02f, v.y) * Mathf.Max(0.02f, v.z), 1f / 3f);
        }

        /// <summary>
        /// Checks activeSelf on t and on each parent up to, but not including, root, so the root's
        /// own active state does not matter.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Helmet, chest, legs, shoulder and utility count as equipment. Every other type returns
        /// false, as does a prefab without an ItemDrop.
        /// </summary>
        private static bool IsEquipment(GameObject itemPrefab)
        {
            var drop = itemPrefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return false;
            }
            return drop.m_itemData.m_shared.m_itemType switch
            {
                ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or
                ItemDrop.ItemData.ItemType.Legs or
                ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility => true,
                _ => false,
            };
        }

        /// <summary>
        /// Replaces the visible model under the item's "attach" child with a resource body,
        /// sized to the vanilla model found there and centred on it.
        /// </summary>
        public static bool ApplyToAttach(GameObject itemPrefab, string key, float sizeFactor = 1f, float glow = 0f)
        {
            string who = itemPrefab.name;
            try
            {
                // Only renderers under attach are changed; the prefab's other renderers and all
                // colliders stay as they are.
                var attach = itemPrefab.transform.Find("attach");
                if (attach == null)
                {
                    Jotunn.Logger.LogWarning(who + ": no 'attach' child, keeping the vanilla look");
                    return false;
                }

                bool hasVert = false;
                var vmodel = new Bounds();
                // Bounds are taken in attach's local space from every enabled mesh renderer below
                // it, whether active or not, using the same corner walk as Apply.
                foreach (var mf in attach.GetComponentsInChildren<MeshFilter>(true))
                {
                    var r = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || r == null || !r.enabled)
                    {
                        continue;
                    }
                    Bounds vb = mf.sharedMesh.bounds;
                    for (int ix = 0; ix < 8; ix++)
                    {
                        Vector3 corner = vb.center + Vector3.Scale(vb.extents, new Vector3(
                            (ix & 1) == 0 ? -1 : 1, (ix & 2) == 0 ? -1 : 1, (ix & 4) == 0 ? -1 : 1));
                        Vector3 p = attach.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        if (!hasVert)
                        {
                            vmodel = new Bounds(p, Vector3.zero);
                            hasVert = true;
                        }
                        else
                        {
                            vmodel.Encapsulate(p);
                        }
                    }
                }

                // Checked before loading assets, so a prefab with nothing to measure keeps its
                // look without loading anything.
                if (!hasVert)
                {
                    Jotunn.Logger.LogWarning(who + ": no readable mesh under 'attach', keeping the vanilla look");
                    return false;
                }

                // Loaded before any renderer is disabled, so a load failure reaches the catch with
                // the vanilla look intact.
                var mesh = LoadMesh(key, who);
                var mat = MakeMaterial(itemPrefab, key, who, glow);

                foreach (var r in attach.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is ParticleSystemRenderer))
                    {
                        r.enabled = false;
                    }
                }

                float raw = Mathf.Max(mesh.bounds.size.x, Mathf.Max(mesh.bounds.size.y, mesh.bounds.size.z));
                float vertH = Mathf.Max(vmodel.size.x, Mathf.Max(vmodel.size.y, vmodel.size.z));
                // Matches largest axis to largest axis: a vanilla largest axis of 0.5 with raw 2
                // and sizeFactor 1 gives factor 0.25. Unlike Apply, there is no minimum size and
                // no 1.5 cap.
                float factor = (sizeFactor * vertH) / Mathf.Max(0.0001f, raw);

                var body = new GameObject("YuleResourceBody") { layer = attach.gameObject.layer };
                body.transform.SetParent(attach, false);
                body.transform.localScale = Vector3.one * factor;
                // Puts the scaled mesh centre on the vanilla centre: vanilla centre (0, 0.5, 0)
                // and mesh centre (0, 1, 0) at factor 0.3 give (0, 0.2, 0).
                body.transform.localPosition = vmodel.center - mesh.bounds.center * factor;
                body.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r2 = body.AddComponent<MeshRenderer>();
                r2.sharedMaterial = mat;
                r2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError(who + ": could not load resource model '" + key +
                    "' onto 'attach', keeping the vanilla look. " + e);
                return false;
            }
        }

        /// <summary>
        /// Asset names follow res_&lt;key&gt;; the created mesh is named after the prefab.
        /// </summary>
        public static Mesh LoadMesh(string key, string who) =>
            Yuletide.Util.EmbeddedAssets.LoadMesh("res_" + key + ".ymsh.gz", who + "_mesh");

        /// <summary>
        /// Clones the first non-particle renderer material found under the prefab, inactive ones
        /// included, so the game's shader is kept; the Standard shader is used when none is found.
        /// Each property is set only after HasProperty confirms it, so a shader lacking one simply
        /// skips that step.
        /// </summary>
        public static Material MakeMaterial(GameObject itemPrefab, string key, string who, float glow = 0f)
        {
            var albedo = Yuletide.Util.EmbeddedAssets.LoadTexture("res_" + key + "_albedo.jpg", who + "_albedo");

            var src = itemPrefab.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(r => !(r is ParticleSystemRenderer) && r.sharedMaterial != null);
            var mat = src != null ? new Material(src.sharedMaterial) : new Material(Shader.Find("Standard"));
            mat.name = who + "_mat";
            mat.mainTexture = albedo;
            // Resetting tiling and offset keeps the cloned material's UV settings from distorting
            // the new textures.
            foreach (var tex in new[] { "_MainTex", "_BumpMap" })
            {
                if (mat.HasProperty(tex))
                {
                    mat.SetTextureScale(tex, Vector2.one);
                    mat.SetTextureOffset(tex, Vector2.zero);
                }
            }
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }
            var normalData = "res_" + key + "_normal.jpg";
            // The normal map is optional. It is loaded as linear data when the embedded file
            // exists; otherwise the cloned normal map is cleared so it cannot mismatch the new
            // albedo.
            if (mat.HasProperty("_BumpMap") && Yuletide.Util.EmbeddedAssets.Exists(normalData))
            {
                mat.SetTexture("_BumpMap", Yuletide.Util.EmbeddedAssets.LoadTexture(normalData, who + "_normal", linear: true));
                if (mat.HasProperty("_BumpScale"))
                {
                    mat.SetFloat("_BumpScale", 1f);
                }
                mat.EnableKeyword("_NORMALMAP");
            }
            else if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", null);
            }
            // Clearing the metallic map and value stops the cloned material's metal look carrying
            // over.
            if (mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", null);
            }
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }

            // Optional self-glow, using the albedo as emission map.
            if (glow > 0f && mat.HasProperty("_EmissionColor"))
            {
                // Emission uses the albedo as its map, with the colour scaled by glow, so glow 2
                // doubles white. When glow is 0 or less, any emission inherited from the clone is
                // cleared.
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", albedo);
                }
                mat.SetColor("_EmissionColor", Color.white * glow);
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                if (mat.HasProperty("_EmissionMap"))
                {
                    mat.SetTexture("_EmissionMap", null);
                }
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.SetColor("_EmissionColor", Color.black);
                }
                mat.DisableKeyword("_EMISSION");
            }

            return mat;
        }
    }
}
