using System;
using System.Linq;
using UnityEngine;
using Yuletide.Items.Weapons;
using Yuletide.Util;

namespace Yuletide.Items
{
    /// <summary>
    /// Puts embedded weapon models into a cloned weapon prefab: each of its meshes is hidden and
    /// the model is added beside it, its +Y turned onto the original mesh's longest axis, with a
    /// copy of the prefab's material carrying the model's textures.
    /// </summary>
    internal static class WeaponBody
    {
        /// <summary>
        /// Loads an embedded model, turns it handle-down along +Y and places it on the prefab
        /// with a material built by <see cref="WeaponModel.MakeMaterial"/>.
        /// </summary>
        public static bool ApplyAttachSpace(GameObject prefab, string stem, float fixedSize = 0f,
            float emission = 1.5f)
        {
            var who = prefab.name;
            try
            {
                // HandleUp changes the loaded mesh in place before it is placed.
                var mesh = HandleUp(EmbeddedAssets.LoadMesh(stem + ".ymsh.gz", who + "_mesh"));
                var mat = WeaponModel.MakeMaterial(prefab.transform, stem, who, emission);
                // A null material leaves the prefab untouched and reports failure.
                return mat != null && Place(prefab, mesh, mat, fixedSize);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"{who}: could not load weapon model '{stem}', keeping the vanilla look. {e}");
                return false;
            }
        }

        /// <summary>
        /// Turns the mesh's +Z onto +Y (vertices and normals) and shifts it so its lowest point
        /// sits at y = 0.
        /// </summary>
        private static Mesh HandleUp(Mesh m)
        {
            var v = m.vertices;
            var n = m.normals;
            float min = float.MaxValue;
            foreach (var p in v) min = Mathf.Min(min, p.z);
            for (int i = 0; i < v.Length; i++)
            {
                // (x, y, z) becomes (x, z - min, -y). This is a proper rotation, so triangle
                // winding is kept. Example: with min -0.2, (0, 0.1, -0.2) becomes (0, 0, -0.1).
                v[i] = new Vector3(v[i].x, v[i].z - min, -v[i].y);
                // Normals are rotated but not shifted.
                if (n != null && i < n.Length) n[i] = new Vector3(n[i].x, n[i].z, -n[i].y);
            }
            m.vertices = v;
            // Normals are written back only when there is one per vertex.
            if (n != null && n.Length == v.Length) m.normals = n;
            m.RecalculateBounds();
            // Tangents are rebuilt from the rotated normals, or normal maps would shade along the
            // old axes.
            m.RecalculateTangents();
            return m;
        }

        /// <returns>True if <paramref name="itemPrefab"/>'s meshes were replaced.</returns>
        public static bool Apply(GameObject itemPrefab, string meshResource, string albedoResource,
            float fixedSize = 0f)
        {
            var who = itemPrefab.name;
            try
            {
                var mesh = EmbeddedAssets.LoadMesh(meshResource, who + "_mesh");
                var tex = EmbeddedAssets.LoadTexture(albedoResource, who + "_albedo");
                // One material, copied from the first rendered mesh, serves every mesh.
                Material mat = null;
                foreach (var mf in itemPrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Same filter as Place, so a material is found exactly when Place has meshes
                    // to replace.
                    if (mf.sharedMesh == null || mr == null) continue;
                    // Copy first, so the original shared material is left untouched.
                    mat = new Material(mr.sharedMaterial) { name = who + "_mat" };
                    mat.mainTexture = tex;
                    // No tint over the model's own colours.
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                    // Use the model's normal map when there is one beside the albedo; otherwise
                    // clear the inherited one.
                    string normalRes = albedoResource.EndsWith("_albedo.jpg")
                        ? albedoResource.Substring(0, albedoResource.Length - "_albedo.jpg".Length) + "_normal.jpg"
                        : null;
                    if (mat.HasProperty("_BumpMap") && normalRes != null && EmbeddedAssets.Exists(normalRes))
                    {
                        mat.SetTexture("_BumpMap",
                            EmbeddedAssets.LoadTexture(normalRes, who + "_normal", linear: true));
                        // Without this keyword the Standard shader ignores _BumpMap.
                        mat.EnableKeyword("_NORMALMAP");
                    }
                    else if (mat.HasProperty("_BumpMap"))
                    {
                        mat.SetTexture("_BumpMap", null);
                    }
                    // Clear the inherited metallic and emission maps.
                    if (mat.HasProperty("_MetallicGlossMap"))
                    {
                        mat.SetTexture("_MetallicGlossMap", null);
                    }
                    if (mat.HasProperty("_EmissionMap"))
                    {
                        mat.SetTexture("_EmissionMap", null);
                    }
                    break;
                }
                if (mat == null)
                {
                    Jotunn.Logger.LogWarning($"{who}: no meshes to replace, keeping the vanilla look");
                    return false;
                }
                return Place(itemPrefab, mesh, mat, fixedSize);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"{who}: could not load weapon model, keeping the vanilla look. {e}");
                return false;
            }
        }

        private static bool Place(GameObject itemPrefab, Mesh mesh, Material material, float fixedSize)
        {
            var who = itemPrefab.name;
            var meshFilters = itemPrefab.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
                .ToArray();
            if (meshFilters.Length == 0)
            {
                Jotunn.Logger.LogWarning($"{who}: no meshes to replace, keeping the vanilla look");
                return false;
            }

            foreach (var mf in meshFilters)
            {
                var mr = mf.GetComponent<MeshRenderer>();
                var bounds = mf.sharedMesh.bounds;
                var size = bounds.size;
                // Longest axis of the original mesh; ties go to x, then y.
                int axis = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
                // The blade points along the longest axis, away from the end nearer the origin.
                var handleDir = Vector3.zero;
                handleDir[axis] = 1f;
                // The end farther from the pivot counts as the blade. Example: y from -0.1 to 0.8
                // gives +Y.
                float side = Mathf.Abs(bounds.min[axis]) <= Mathf.Abs(bounds.max[axis]) ? 1f : -1f;
                var bladeDir = handleDir * side;
                var body = new GameObject("YuleWeaponBody");
                body.transform.SetParent(mf.transform, false);
                // The model's +Y onto the blade direction.
                body.transform.localRotation = Quaternion.FromToRotation(Vector3.up, bladeDir);
                if (fixedSize > 0f)
                {
                    // Scaled so its largest side spans fixedSize in world units, centred on the pivot.
                    var meshSize = mesh.bounds.size;
                    float parentScale = Mathf.Max(0.0001f, mf.transform.lossyScale.y);
                    // Example: fixedSize 1, parent scale 0.5 and a largest model side of 0.8 give
                    // s = 2.5.
                    float s = fixedSize / (parentScale * Mathf.Max(0.0001f,
                        Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z))));
                    body.transform.localScale = Vector3.one * s;
                    // Offsets the rotated, scaled model centre so it lands on the original mesh's
                    // pivot.
                    body.transform.localPosition = -(body.transform.localRotation
                        * (mesh.bounds.center * s));
                }
                else
                {
                    // Scaled so the model's height matches the original mesh's length, starting
                    // at its handle end.
                    body.transform.localScale = Vector3.one *
                        (bounds.size[axis] / Mathf.Max(0.0001f, mesh.bounds.size.y));
                    // The handle end of the original mesh, where the model's y = 0 base goes.
                    body.transform.localPosition = bounds.center - bladeDir * bounds.extents[axis];
                }
                var bodyMeshFilter = body.AddComponent<MeshFilter>();
                bodyMeshFilter.sharedMesh = mesh;
                var bodyRenderer = body.AddComponent<MeshRenderer>();
                bodyRenderer.sharedMaterial = material;
                bodyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                // Only the original renderer is disabled, so the original object and its other
                // components stay.
                mr.enabled = false;
            }
            return true;
        }
    }
}
