/*
 * Swaps a player's body mesh for a trimmed copy when the equipped legs or chest have a hide map,
 * and puts the original back when neither does. Register fills Maps once per armor prefab. After
 * that, each player equipment update runs the Harmony postfix, which calls Refresh. Refresh gets a
 * cached or new variant from Variant, which gets a readable copy of the body from MakeReadable.
 * The caches are static and shared by all players, and a copy that fails is cached as null so it
 * is not retried.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Yuletide.Util;

namespace Yuletide.Items.Armor
{
    /// <summary>Stops the body from showing through armor.
    /// Whenever a player's equipment visuals update, the current leg and chest
    /// items are looked up; if either has a hide map, the body mesh is swapped
    /// for a variant built for that pair, cached. In the variant, vertices under
    /// the map's blue channel are pulled in along their normals, and triangles
    /// under its red channel are removed. The female body uses the female map
    /// where one exists.</summary>
    internal static class BodyHide
    {
        /// <summary>
        /// Blue 255 gives a shift of 0.06, moved as 0.0006 along the normal in mesh space and
        /// logged as 60 mm; blue 128 gives about 0.030, logged as 30 mm.
        /// </summary>
        const float ShrinkFull = 0.06f;
        const float MeshUnit = 0.01f;

        class Map { public Color32[] Px; public int W, H; }
        class Maps2 { public Map Male, Female; }

        /// <summary>Prefab name hash -> its hide maps: <stem>_hide.png and
        /// optionally <stem>_hidef.png for the female body. With only the first
        /// file, both bodies use it.</summary>
        static readonly Dictionary<int, Maps2> Maps = new Dictionary<int, Maps2>();
        /// <summary>
        /// Base mesh ID to its readable copy, or null when copying failed, so each mesh is copied
        /// at most once.
        /// </summary>
        static readonly Dictionary<int, Mesh> Readable = new Dictionary<int, Mesh>();
        /// <summary>
        /// Keyed by base mesh ID, leg hash and chest hash; a null value makes Refresh keep the base
        /// mesh.
        /// </summary>
        static readonly Dictionary<string, Mesh> Variants = new Dictionary<string, Mesh>();
        /// <summary>
        /// Variant mesh ID to the base mesh it was built from.
        /// </summary>
        static readonly Dictionary<int, Mesh> BaseOf = new Dictionary<int, Mesh>();

        static Map Load(string file, string name)
        {
            Texture2D t = EmbeddedAssets.LoadTexture(file, name, true);
            Map m = new Map { Px = t.GetPixels32(), W = t.width, H = t.height };
            // Only the pixel array is kept; the texture is destroyed right away.
            UnityEngine.Object.Destroy(t);
            return m;
        }

        /// <summary>
        /// Keyed by the stable hash of prefabName, the value Refresh compares with the equipped
        /// item hashes. A failed load logs a warning and registers nothing; registering again
        /// replaces the entry.
        /// </summary>
        internal static void Register(string prefabName, string stem)
        {
            try
            {
                Maps2 m = new Maps2 { Male = Load(stem + "_hide.png", prefabName + "_hide") };
                m.Female = EmbeddedAssets.Exists(stem + "_hidef.png")
                    ? Load(stem + "_hidef.png", prefabName + "_hidef")
                    : m.Male;
                Maps[prefabName.GetStableHashCode()] = m;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Yuletide: " + prefabName + ": no body hide map (" + e.Message + ")");
            }
        }

        static Color32 At(Map m, Vector2 uv)
        {
            // UV is scaled to pixels and clamped, so u = 1.0 on a 256-wide map gives x = 256,
            // clamped to 255. UVs out of range read the edge pixel.
            int x = Mathf.Clamp((int)(uv.x * m.W), 0, m.W - 1);
            int y = Mathf.Clamp((int)(uv.y * m.H), 0, m.H - 1);
            return m.Px[y * m.W + x];
        }

        /// <summary>A readable copy of a mesh, copied buffer by buffer with its
        /// layout. If any count comes out short the check below throws, and the
        /// caller leaves the body whole.</summary>
        static Mesh MakeReadable(Mesh src)
        {
            // An already readable mesh is returned unchanged; Variant instantiates it before
            // editing, so the original is never written.
            if (src.isReadable)
            {
                return src;
            }
            Mesh m = new Mesh { name = src.name + "_yule", indexFormat = src.indexFormat };
            // Same vertex count and attribute layout, so each stream's raw bytes can be copied
            // unchanged.
            m.SetVertexBufferParams(src.vertexCount, src.GetVertexAttributes());
            for (int s = 0; s < src.vertexBufferCount; s++)
            {
                GraphicsBuffer b = src.GetVertexBuffer(s); // null where a stream is unused
                if (b != null)
                {
                    byte[] data = new byte[b.stride * b.count];
                    b.GetData(data);
                    m.SetVertexBufferData(data, 0, 0, data.Length, s);
                    b.Dispose();
                }
            }
            GraphicsBuffer ib = src.GetIndexBuffer();
            byte[] idx = new byte[ib.stride * ib.count];
            ib.GetData(idx);
            m.SetIndexBufferParams(ib.count, src.indexFormat);
            m.SetIndexBufferData(idx, 0, 0, idx.Length);
            ib.Dispose();
            // Submesh ranges, bind poses and bounds follow the buffers, so the copy skins and
            // splits like the source.
            m.subMeshCount = src.subMeshCount;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                m.SetSubMesh(sm, src.GetSubMesh(sm));
            }
            m.bindposes = src.bindposes;
            m.bounds = src.bounds;
            if (m.vertexCount != src.vertexCount || m.uv.Length != src.vertexCount || m.boneWeights.Length != src.vertexCount)
            {
                throw new InvalidOperationException($"copy has {m.vertexCount} vertices, {m.uv.Length} uvs, {m.boneWeights.Length} weights for {src.vertexCount}");
            }
            return m;
        }

        static Mesh Variant(Mesh baseMesh, int leg, int chest, bool female)
        {
            // female is not in the key. Refresh sets it by comparing the base mesh with the second
            // model's mesh, so for players sharing those models, a base mesh maps to one value.
            string key = baseMesh.GetInstanceID() + "_" + leg + "_" + chest;
            if (Variants.TryGetValue(key, out Mesh cached))
            {
                return cached;
            }
            if (!Readable.TryGetValue(baseMesh.GetInstanceID(), out Mesh src))
            {
                try
                {
                    src = MakeReadable(baseMesh);
                    Jotunn.Logger.LogInfo($"Yuletide: body mesh '{baseMesh.name}' copied for hiding under armor ({src.vertexCount} vertices, {src.subMeshCount} parts)");
                }
                catch (Exception e)
                {
                    src = null;
                    Jotunn.Logger.LogWarning($"Yuletide: body mesh '{baseMesh.name}' can't be copied, the body stays whole under armor: {e.Message}");
                }
                Readable[baseMesh.GetInstanceID()] = src;
            }
            if (src == null)
            {
                Variants[key] = null;
                return null;
            }
            Maps.TryGetValue(leg, out Maps2 legM);
            Maps.TryGetValue(chest, out Maps2 chestM);
            // A hash of 0, or one without maps, gives a null map, which the loops below treat as
            // all zero.
            Map legMap = legM == null ? null : (female ? legM.Female : legM.Male);
            Map chestMap = chestM == null ? null : (female ? chestM.Female : chestM.Male);
            Vector2[] uv = src.uv;
            // Edits go to this instance, so src stays reusable for other piece pairs.
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = baseMesh.name + "_yulehide";

            Vector3[] v = src.vertices;
            Vector3[] n = src.normals;
            int mapped = 0;
            float maxShift = 0f;
            // Without one normal per vertex, vertices are not pulled in, but triangles are still
            // cut.
            if (n != null && n.Length == v.Length)
            {
                for (int i = 0; i < v.Length; i++)
                {
                    // The stronger blue of the two maps at the vertex UV decides the pull: blue 0
                    // on the legs and 200 on the chest gives 200.
                    int s = Mathf.Max(legMap == null ? 0 : At(legMap, uv[i]).b, chestMap == null ? 0 : At(chestMap, uv[i]).b);
                    if (s == 0)
                    {
                        continue;
                    }
                    float shift = s / 255f * ShrinkFull;
                    v[i] -= n[i].normalized * (shift * MeshUnit);
                    mapped++;
                    if (shift > maxShift)
                    {
                        maxShift = shift;
                    }
                }
                if (mapped > 0)
                {
                    m.vertices = v;
                }
            }

            int cut = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                int[] tris = src.GetTriangles(sm);
                List<int> keep = new List<int>(tris.Length);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // Each triangle is judged at its centroid UV, and it is dropped when either
                    // map's red there is 128 or more.
                    Vector2 c = (uv[tris[i]] + uv[tris[i + 1]] + uv[tris[i + 2]]) / 3f;
                    if ((legMap != null && At(legMap, c).r > 127) || (chestMap != null && At(chestMap, c).r > 127))
                    {
                        cut++;
                        continue;
                    }
                    keep.Add(tris[i]);
                    keep.Add(tris[i + 1]);
                    keep.Add(tris[i + 2]);
                }
                // false skips recomputing bounds, which are taken from the base mesh next.
                m.SetTriangles(keep, sm, false);
            }
            // Bounds stay the original mesh's.
            m.bounds = baseMesh.bounds;
            m.UploadMeshData(false);
            Variants[key] = m;
            // Lets Refresh find the base mesh again while this variant is shown.
            BaseOf[m.GetInstanceID()] = baseMesh;
            Jotunn.Logger.LogInfo($"Yuletide: body under armor ({(female ? "female" : "male")} '{baseMesh.name}'): {cut} triangles hidden, {mapped} vertices pulled in up to {maxShift * 1000f:0} mm");
            return m;
        }

        /// <summary>
        /// Private VisEquipment fields holding the equipped leg and chest item hashes, compared
        /// with the Maps keys.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> Leg = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, int> Chest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");

        static void Refresh(VisEquipment vis)
        {
            SkinnedMeshRenderer smr = vis.m_bodyModel;
            if (smr == null || smr.sharedMesh == null)
            {
                return;
            }
            Mesh shown = smr.sharedMesh;
            // The shown mesh may already be one of our variants: rebase to the original.
            Mesh baseMesh = BaseOf.TryGetValue(shown.GetInstanceID(), out Mesh b) && b != null ? b : shown;
            // A piece without a hide map counts as 0, so mapless legs under a mapped chest use the
            // key base_0_chest.
            int leg = Maps.ContainsKey(Leg(vis)) ? Leg(vis) : 0;
            int chest = Maps.ContainsKey(Chest(vis)) ? Chest(vis) : 0;
            // The second model is the female body.
            bool female = vis.m_models != null && vis.m_models.Length > 1 && vis.m_models[1] != null && vis.m_models[1].m_mesh == baseMesh;
            // With no mapped piece, or no variant possible, the base mesh is shown, which also
            // undoes an earlier variant.
            Mesh m = (leg != 0 || chest != 0) ? (Variant(baseMesh, leg, chest, female) ?? baseMesh) : baseMesh;
            if (shown != m)
            {
                smr.sharedMesh = m;
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class VisualsPatch
        {
            static void Postfix(VisEquipment __instance)
            {
                if (Maps.Count == 0 || !__instance.m_isPlayer) // NPCs wear no hide pieces
                {
                    return;
                }
                try
                {
                    Refresh(__instance);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Yuletide: body hide failed: " + e.Message);
                    // Clearing Maps makes later calls return at the check above, so one failure
                    // stops the feature instead of repeating on each update. Meshes already
                    // assigned stay as they are.
                    Maps.Clear();
                }
            }
        }
    }
}
