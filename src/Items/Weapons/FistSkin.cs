/*
 * Replaces the skinned body mesh under a prefab's attach_skin child with a gzipped mesh from the
 * assembly's embedded resources, rebinding its bone indices by bone name onto the renderer's
 * existing skeleton. Apply picks the target renderer and builds a name-based index table.
 * LoadSkinned then rewrites every vertex's bone indices through that table while reading the
 * binary stream. Indices past the named bones address extra bones appended after the renderer's
 * own, and when the mesh uses them Apply appends matching bind poses and bone transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using Yuletide.Items.Armor;

namespace Yuletide.Items.Weapons
{
    internal static class FistSkin
    {
        /// <summary>
        /// Returns false and leaves the prefab untouched when attach_skin or a meshed renderer
        /// under it is missing. A missing resource or a bad header throws out of LoadSkinned
        /// instead, so callers see an exception rather than false.
        /// </summary>
        public static bool Apply(GameObject prefab, string stem, UnityEngine.Material material)
        {
            string name = prefab.name;
            Transform attach = prefab.transform.Find("attach_skin");
            // Inactive children are included and renderers without a sharedMesh are skipped. The
            // highest vertex count wins, so between meshes of 800 and 3000 vertices the
            // 3000-vertex one is replaced.
            var body = attach == null ? null
                : ((IEnumerable<SkinnedMeshRenderer>)attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    .Where(r => r.sharedMesh != null)
                    .OrderByDescending(r => r.sharedMesh.vertexCount)
                    .FirstOrDefault();
            if (body == null || body.sharedMesh == null)
            {
                Jotunn.Logger.LogWarning(name + ": no attach_skin SkinnedMeshRenderer, keeping the vanilla look");
                return false;
            }

            // remap[j] is the index in body.bones of the bone named BoneNames[j], or -1 when the
            // skeleton has no such bone. With duplicate names, the first match wins.
            int[] remap = new int[BoneNames.Length];
            for (int j = 0; j < BoneNames.Length; j++)
            {
                remap[j] = -1;
                for (int i = 0; i < body.bones.Length; i++)
                {
                    if (body.bones[i] != null && body.bones[i].name == BoneNames[j])
                    {
                        remap[j] = i;
                        break;
                    }
                }
            }
            // local extends remap: entries 0 to 52 are the named bones, and entry 53 + k addresses
            // the k-th SkirtSwing bone, placed just after the existing bones. With 60 existing
            // bones, stored index 53 becomes 60 and 54 becomes 61.
            int baseBone = body.bones.Length;
            int[] local = new int[BoneNames.Length + SkirtSwing.Names.Length];
            for (int k = 0; k < local.Length; k++)
            {
                local[k] = k < BoneNames.Length ? remap[k] : baseBone + (k - BoneNames.Length);
            }
            // The mesh name is the prefab name plus _skin, and that name becomes the key written
            // to SkirtSwing.HatPivot below.
            Mesh mesh = LoadSkinned(stem + "_skin.ymsh.gz", name + "_skin", local);

            int hips = Array.FindIndex(body.bones, b => b != null && b.name == "Hips");
            List<Matrix4x4> poses = body.sharedMesh.bindposes.ToList();

            // Only the swing entries of local produce indices at or above baseBone, so maxBone
            // shows whether the mesh is weighted to the extra bones at all. If it is not, the
            // skeleton and bind poses keep their original length.
            int maxBone = 0;
            foreach (BoneWeight w in mesh.boneWeights)
            {
                maxBone = Mathf.Max(maxBone, Mathf.Max(Mathf.Max(w.boneIndex0, w.boneIndex1), Mathf.Max(w.boneIndex2, w.boneIndex3)));
            }
            bool usingVanilla = maxBone < baseBone;

            // Each appended transform is the Hips transform, and each swing bone but HatTip copies
            // the Hips bind pose. Poses and bones therefore grow by the same count and stay
            // index-aligned.
            if (!usingVanilla && hips >= 0)
            {
                int head = Array.FindIndex(body.bones, b => b != null && b.name == "Head");
                for (int k = 0; k < SkirtSwing.Names.Length; k++)
                {
                    // HatTip binds relative to Head around a pivot: the average of vertices
                    // lightly weighted to it (weight strictly between 0.02 and 0.25), mapped
                    // through Head's bind pose into Head-local space. With no such vertex the
                    // pivot is the origin.
                    if (SkirtSwing.Names[k] == "HatTip" && head >= 0)
                    {
                        int id = baseBone + k;
                        Vector3 sum = Vector3.zero;
                        int n = 0;
                        Vector3[] verts = mesh.vertices;
                        BoneWeight[] weights = mesh.boneWeights;
                        for (int v = 0; v < verts.Length; v++)
                        {
                            float w = weights[v].boneIndex0 == id ? weights[v].weight0
                                : weights[v].boneIndex1 == id ? weights[v].weight1
                                : weights[v].boneIndex2 == id ? weights[v].weight2
                                : weights[v].boneIndex3 == id ? weights[v].weight3 : 0f;
                            if (w > 0.02f && w < 0.25f) { sum += verts[v]; n++; }
                        }
                        Matrix4x4 h = poses[head];
                        Vector3 pivot = n > 0 ? h.MultiplyPoint3x4(sum / n) : Vector3.zero;
                        SkirtSwing.HatPivot[mesh.name] = pivot;
                        // Pre-multiplying by Translate(-pivot) maps a vertex at the averaged
                        // position to the bone's local origin, since h turns it into pivot and the
                        // translation then subtracts pivot.
                        poses.Add(Matrix4x4.Translate(-pivot) * h);
                    }
                    else
                    {
                        poses.Add(poses[hips]);
                    }
                }
                List<Transform> bones = body.bones.ToList();
                for (int k = 0; k < SkirtSwing.Names.Length; k++)
                {
                    bones.Add(body.bones[hips]);
                }
                body.bones = bones.ToArray();
            }

            // When the skeleton is unchanged these are the old mesh's poses unchanged, which still
            // match because every index stays below baseBone.
            mesh.bindposes = poses.ToArray();
            mesh.RecalculateBounds();
            body.sharedMesh = mesh;
            body.sharedMaterials = new UnityEngine.Material[] { material };
            foreach (SkinnedMeshRenderer other in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (other != body)
                {
                    other.gameObject.SetActive(false);
                }
            }
            // Bounds.Expand grows the size by the amount on each axis, so a 1×1×1 box (diagonal
            // about 1.73) becomes about 1.87 per side. Deformed vertices can leave the rest-pose
            // box by that margin before culling applies.
            Bounds box = body.localBounds;
            box.Expand(box.size.magnitude * 0.5f);
            body.localBounds = box;
            return true;
        }

        /// <summary>
        /// Matching is by case-insensitive suffix, because manifest names carry a namespace prefix.
        /// The first name in manifest order ending with file wins, and FileNotFoundException is
        /// thrown when none does.
        /// </summary>
        private static Stream OpenResource(string file)
        {
            var asm = typeof(FistSkin).Assembly;
            foreach (string key in asm.GetManifestResourceNames())
            {
                if (key.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                {
                    return asm.GetManifestResourceStream(key);
                }
            }
            throw new FileNotFoundException("Embedded resource not found: " + file);
        }

        /// <summary>
        /// After the four-character header the layout is planar: vertex count, index count, all
        /// positions, all normals, all UVs, the indices, four int bone indices per vertex, then
        /// four float weights per vertex.
        /// </summary>
        private static Mesh LoadSkinned(string file, string name, int[] remap)
        {
            // Stored indices outside remap, or whose named bone the skeleton lacks, fall back to
            // bone 0. For example, index 6 (Jaw) on a skeleton without Jaw binds to body.bones[0].
            int Map(int z)
            {
                int l = z >= 0 && z < remap.Length ? remap[z] : -1;
                return l >= 0 ? l : 0;
            }
            using (var gz = new System.IO.Compression.GZipStream(
                OpenResource(file), System.IO.Compression.CompressionMode.Decompress))
            using (var br = new BinaryReader(gz))
            {
                if (new string(br.ReadChars(4)) != "YSKN")
                {
                    throw new InvalidDataException(file + " is not a YSKN mesh");
                }
                int verts = br.ReadInt32();
                // This is the length of the index array, so it equals three times the triangle
                // count.
                int tris = br.ReadInt32();
                var v = new Vector3[verts];
                var normals = new Vector3[verts];
                var uv = new Vector2[verts];
                var indices = new int[tris];
                var bones = new BoneWeight[verts];

                for (int i = 0; i < verts; i++)
                {
                    v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                }
                for (int i = 0; i < verts; i++)
                {
                    normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                }
                for (int i = 0; i < verts; i++)
                {
                    uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }
                for (int i = 0; i < tris; i++)
                {
                    indices[i] = br.ReadInt32();
                }
                // Every bone index is read before any weight because the file stores them as two
                // separate blocks.
                var source = new int[verts * 4];
                for (int i = 0; i < verts * 4; i++)
                {
                    source[i] = br.ReadInt32();
                }
                for (int i = 0; i < verts; i++)
                {
                    float w0 = br.ReadSingle();
                    float w1 = br.ReadSingle();
                    float w2 = br.ReadSingle();
                    float w3 = br.ReadSingle();
                    bones[i] = new BoneWeight
                    {
                        boneIndex0 = Map(source[i * 4]), weight0 = w0,
                        boneIndex1 = Map(source[i * 4 + 1]), weight1 = w1,
                        boneIndex2 = Map(source[i * 4 + 2]), weight2 = w2,
                        boneIndex3 = Map(source[i * 4 + 3]), weight3 = w3
                    };
                }

                var mesh = new Mesh { name = name };
                // Above 65535 vertices the mesh switches to 32-bit indices. This is set before the
                // triangles are assigned so large indices are accepted.
                if (verts > 65535)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                // Vertices go in first, because normals, UVs, triangles and weights are sized
                // against them. Tangents are derived last from the finished geometry.
                mesh.vertices = v;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.triangles = indices;
                mesh.boneWeights = bones;
                mesh.RecalculateTangents();
                return mesh;
            }
        }

        /// <summary>
        /// Order is significant: a stored bone index 0 to 52 means the bone at that position here
        /// (0 is Hips, 5 is Head). Reordering the list rebinds every imported mesh.
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "LeftHandThumb1", "LeftHandThumb2", "LeftHandThumb3",
            "LeftHandIndex1", "LeftHandIndex2", "LeftHandIndex3",
            "LeftHandMiddle1", "LeftHandMiddle2", "LeftHandMiddle3",
            "LeftHandRing1", "LeftHandRing2", "LeftHandRing3",
            "LeftHandPinky1", "LeftHandPinky2", "LeftHandPinky3",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand",
            "RightHandThumb1", "RightHandThumb2", "RightHandThumb3",
            "RightHandIndex1", "RightHandIndex2", "RightHandIndex3",
            "RightHandMiddle1", "RightHandMiddle2", "RightHandMiddle3",
            "RightHandRing1", "RightHandRing2", "RightHandRing3",
            "RightHandPinky1", "RightHandPinky2", "RightHandPinky3",
            "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
            "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase"
        };
    }
}
