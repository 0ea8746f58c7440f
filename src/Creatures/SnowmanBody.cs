/*
 * Builds a skinned snowman body on a creature prefab. Apply first runs CookieBody.Apply, then
 * expects a child at Visual/CookieBody whose MeshRenderer and MeshFilter it replaces with a
 * SkinnedMeshRenderer on a generated bone chain. It then attaches a SnowmanRig that holds the
 * first nine bones. Load reads the skin from a gzip-compressed embedded resource in a small binary
 * format: a tag, three counts, vertex arrays, triangle indices, four bone influences per vertex,
 * then each bone's parent index and rest position.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Yuletide.Creatures
{
    /// <summary>
    /// The Living Snowman as a skinned mesh on a small bone chain, loaded from an embedded
    /// resource and driven by a <see cref="SnowmanRig"/>.
    /// </summary>
    internal static class SnowmanBody
    {
        /// <summary>Replaces CookieBody with the bound snowman, keeping the rigid body on failure.</summary>
        public static bool Apply(GameObject prefab, float worldHeight)
        {
            if (!CookieBody.Apply(prefab, "living_snowman.ymsh.gz", "living_snowman_albedo.jpg",
                                  worldHeight))
                return false;

            var visual = prefab.transform.Find("Visual/CookieBody");
            if (visual == null) return false;
            try
            {
                // The skin is loaded before the rigid renderer is removed, so a load failure keeps
                // the rigid body.
                Load("living_snowman_skin.ymsh.gz", prefab.name, out var mesh, out var parents, out var positions);

                var material = visual.GetComponent<MeshRenderer>().sharedMaterial;
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(visual.GetComponent<MeshFilter>());
                visual.name = "SnowmanBody";

                var bones = new Transform[parents.Length];
                var bindPoses = new Matrix4x4[parents.Length];
                // The first nine bones get fixed names in this order, which is also the order the
                // rig fields are filled from below.
                var names = new[] { "root", "body", "head", "shield_upper", "shield_fore", "shield_hand",
                                    "spear_upper", "spear_fore", "spear_hand" };
                for (int i = 0; i < parents.Length; i++)
                {
                    // Bones past the ninth are named by index, so bone 9 becomes "snowman_9".
                    var bone = new GameObject("snowman_" + (i < names.Length ? names[i] : i.ToString())).transform;
                    // A parent index must be lower than the child's, because the parent Transform
                    // is taken from bones already built in this loop; a negative index hangs the
                    // bone directly on the visual.
                    bone.SetParent(parents[i] < 0 ? visual : bones[parents[i]], false);
                    // Positions in the file are in mesh space, so the local offset is the
                    // difference from the parent: a parent at (0,1,0) and a child at (0,1.5,0)
                    // give a local position of (0,0.5,0). This holds because no bone carries a
                    // rotation.
                    bone.localPosition = positions[i] - (parents[i] < 0 ? Vector3.zero : positions[parents[i]]);
                    bones[i] = bone;
                    // With unrotated bones, a bind pose that is a pure inverse translation is
                    // enough to bring each vertex into its bone's space, so the rest pose matches
                    // the loaded mesh.
                    bindPoses[i] = Matrix4x4.Translate(-positions[i]);
                }
                mesh.bindposes = bindPoses;

                var skin = new GameObject("snowman_skin");
                skin.transform.SetParent(visual, false);
                var rend = skin.AddComponent<SkinnedMeshRenderer>();
                rend.sharedMesh = mesh;
                rend.bones = bones;
                rend.rootBone = bones[0];
                rend.sharedMaterials = new[] { material };
                var bounds = mesh.bounds;
                // Bounds.Expand grows the size on every axis by the amount, so each face moves out
                // by a quarter of the diagonal. This leaves room for posed limbs that reach
                // outside the rest-shape bounds.
                bounds.Expand(bounds.size.magnitude * 0.5f);
                rend.localBounds = bounds;
                rend.shadowCastingMode = ShadowCastingMode.On;

                var rig = prefab.AddComponent<SnowmanRig>();
                rig.Root = bones[0];
                rig.Body = bones[1];
                rig.Head = bones[2];
                rig.ShieldUpper = bones[3];
                rig.ShieldFore = bones[4];
                rig.ShieldHand = bones[5];
                rig.SpearUpper = bones[6];
                rig.SpearFore = bones[7];
                rig.SpearHand = bones[8];
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"{prefab.name}: skinned snowman failed, keeping the rigid body: {e}");
                return false;
            }
        }

        private static void Load(string file, string who,
            out Mesh mesh, out int[] parents, out Vector3[] positions)
        {
            var asm = typeof(SnowmanBody).Assembly;
            // The resource is matched by a case-insensitive name suffix, and the first match wins.
            string res = Array.Find(asm.GetManifestResourceNames(),
                n => n.EndsWith(file, StringComparison.OrdinalIgnoreCase));
            if (res == null) throw new FileNotFoundException(file);
            using var gz = new GZipStream(asm.GetManifestResourceStream(res), CompressionMode.Decompress);
            using var r = new BinaryReader(gz);
            // A stream without the four-character tag throws, and Apply catches the exception and
            // returns false.
            if (new string(r.ReadChars(4)) != "YSNM") throw new InvalidDataException(file);
            // t counts triangle indices, not triangles, and bc counts bones.
            int v = r.ReadInt32(), t = r.ReadInt32(), bc = r.ReadInt32();
            var verts = new Vector3[v]; var normals = new Vector3[v]; var uvs = new Vector2[v];
            var tris = new int[t];
            for (int i = 0; i < v; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < v; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < v; i++) uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < t; i++) tris[i] = r.ReadInt32();
            // Each vertex has exactly four influences; the file stores all indices first and then
            // all weights.
            var inds = new int[v * 4]; var wts = new float[v * 4];
            for (int i = 0; i < v * 4; i++) inds[i] = r.ReadInt32();
            for (int i = 0; i < v * 4; i++) wts[i] = r.ReadSingle();
            parents = new int[bc]; positions = new Vector3[bc];
            for (int i = 0; i < bc; i++)
            {
                parents[i] = r.ReadInt32();
                positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            var bw = new BoneWeight[v];
            for (int i = 0; i < v; i++)
                bw[i] = new BoneWeight { boneIndex0 = inds[i * 4], weight0 = wts[i * 4],
                    boneIndex1 = inds[i * 4 + 1], weight1 = wts[i * 4 + 1],
                    boneIndex2 = inds[i * 4 + 2], weight2 = wts[i * 4 + 2],
                    boneIndex3 = inds[i * 4 + 3], weight3 = wts[i * 4 + 3] };
            mesh = new Mesh { name = who + "_skin" };
            // The 32-bit index format has to be set before the triangles are assigned, or indices
            // above 65535 would not fit.
            if (v > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.boneWeights = bw;
            mesh.RecalculateBounds();
            // Tangents are computed from the normals and UVs, so they must be assigned first.
            mesh.RecalculateTangents();
        }
    }
}
