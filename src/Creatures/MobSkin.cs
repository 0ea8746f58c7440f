using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;
using Logger = Jotunn.Logger;

namespace Yuletide.Creatures
{
    /// Gives a vanilla mob a new skinned mesh, bones and weights loaded from an embedded rig file.
    /// The body renderer's sharedMesh is swapped (the vanilla mesh is not modified). Every vanilla
    /// bone the rig names keeps its slot. Optional "yule_dangle:" bones on the rig become extra
    /// Transform bones appended after the vanilla array, parented onto their mapped mob bone and
    /// driven by the same MobRig.
    internal static class MobSkin
    {
        /// bones with this name prefix become dangling Transform bones instead of skin bones
        internal const string DanglePrefix = "yule_dangle:";

        /// rigFile is an embedded resource whose name ends with this; albedoFile likewise.
        /// materialFrom: take the material from this prefab.
        /// Returns false, so the caller leaves the vanilla mesh alone, when the model cannot be used.
        public static bool Apply(GameObject prefab, string rigFile, string albedoFile, string materialFrom = null)
        {
            string who = prefab.name;
            try
            {
                Transform visual = prefab.transform.Find("Visual");

                // the largest mesh renderer under Visual is the body
                SkinnedMeshRenderer body = visual == null ? null :
                    visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                          .Where(r => r.sharedMesh != null).OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
                if (body == null)
                {
                    Logger.LogWarning(who + ": no body SkinnedMeshRenderer under Visual, keeping the vanilla look");
                    return false;
                }

                // Load works on a clone, so this array still holds the vanilla bindposes when it
                // is passed to Setup.
                Matrix4x4[] vanillaBind = body.sharedMesh.bindposes;
                // Captured before the bones are replaced below, so the driver gets the vanilla
                // array without the dangles.
                Transform[] baseBones = body.bones;
                // Load does all file reading before the body is touched, so a bad or missing file
                // caught below leaves the vanilla mesh in place.
                RigData rig = Load(rigFile, who, body.bones, vanillaBind);

                // material: either a clone of the body's vanilla one (left alone for every other
                // creature that shares it) or one copied from another prefab
                Material baseMat = body.sharedMaterial;
                if (!string.IsNullOrEmpty(materialFrom))
                {
                    GameObject src = PrefabManager.Cache.GetPrefab<GameObject>(materialFrom);
                    Material donor = src == null ? null :
                        src.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                    if (donor != null) baseMat = donor;
                }
                // A new material, so any other renderer sharing baseMat keeps its look.
                Material mat = new Material(baseMat) { name = who + "_mat" };
                // texture times white at full strength, no normal/emission/metal maps
                mat.mainTexture = EmbeddedAssets.LoadTexture(albedoFile, who + "_albedo", false);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                foreach (string m in new[] { "_BumpMap", "_EmissionMap", "_MetallicGlossMap" })
                    if (mat.HasProperty(m)) mat.SetTexture(m, null);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_NORMALMAP");
                mat.DisableKeyword("_EMISSION");
                // two-sided
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);

                // cloth sim would fight the driven pose
                foreach (Component c in body.GetComponents<Component>())
                    if (c != null && c.GetType().Name == "Cloth") UnityEngine.Object.DestroyImmediate(c);

                body.bones = rig.AllBones;
                body.sharedMesh = rig.Mesh;
                body.sharedMaterials = new[] { mat };
                Bounds b = rig.Mesh.bounds;
                // Bounds.Expand grows the total size, so each side gains 0.3 of the diagonal. A
                // size of (1,2,2), with diagonal 3, becomes (2.8,3.8,3.8). The margin covers
                // driven poses beyond the rest shape, since bounds are not recomputed offscreen.
                b.Expand(b.size.magnitude * 0.6f);
                body.localBounds = b;
                body.updateWhenOffscreen = false;

                // the other renderers under Visual would show the old look on top.
                // Particle renderers stay: they are the creature's own effects.
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                    if (r != body && !(r is ParticleSystemRenderer)) r.enabled = false;

                // Added to the prefab, so every instance spawned from it carries the driver.
                MobRig drv = prefab.AddComponent<MobRig>();
                drv.Setup(body, baseBones, vanillaBind, rig.Bindposes, rig.Flex, rig.RootScale, rig.RestMode);
                drv.SetStance(rig.Stance);
                if (rig.Dangles.Length > 0)
                    drv.SetupDangles(rig.Dangles, rig.ChainStart, rig.Stiff);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(who + ": could not load the skinned mob model '" + rigFile + "': " + e);
                return false;
            }
        }

        // ---------- bin reader ----------

        private class RigData
        {
            public Mesh Mesh;
            public Matrix4x4[] Bindposes;
            public float[] Flex;
            public Quaternion[] Stance;
            public float RootScale;
            public bool RestMode;
            public Transform[] AllBones;
            public Transform[] Dangles;
            public int[] ChainStart;
            public float[] Stiff;
        }

        private static Stream Open(string file)
        {
            Assembly asm = typeof(MobSkin).Assembly;
            // The first resource whose name ends with file wins, so the suffix has to be unique
            // among the embedded resources.
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith(file, StringComparison.OrdinalIgnoreCase))
                    return asm.GetManifestResourceStream(n);
            throw new FileNotFoundException("Embedded resource not found: " + file);
        }

        private static RigData Load(string file, string who, Transform[] bones, Matrix4x4[] vanillaBind)
        {
            // Disposing the GZip stream also closes the resource stream.
            using (GZipStream gz = new GZipStream(Open(file), CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(gz))
            {
                // Besides the checks below, a truncated file throws at the first read past the
                // end, and Apply reports it as a load failure.
                if (new string(br.ReadChars(4)) != "YMOB") throw new InvalidDataException(file + " is not a YMOB rig");
                int version = br.ReadInt32();
                if (version != 2) throw new InvalidDataException(file + ": YMOB version " + version);
                int vertexCount = br.ReadInt32(), indexCount = br.ReadInt32();
                int boneCount = br.ReadInt32();
                float rootScale = br.ReadSingle();
                int bake = br.ReadInt32();

                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                int[] tris = new int[indexCount];
                for (int i = 0; i < indexCount; i++) tris[i] = br.ReadInt32();
                // Each vertex has four influences. Vertex i uses entries 4i to 4i+3 in both the
                // index and weight arrays.
                int[] idx = new int[vertexCount * 4];
                float[] weights = new float[vertexCount * 4];
                for (int i = 0; i < vertexCount * 4; i++) idx[i] = br.ReadInt32();
                for (int i = 0; i < vertexCount * 4; i++) weights[i] = br.ReadSingle();

                // remap[b] = index into Transform[] (bones then appended dangles), -1 = dangling child
                int[] remap = new int[boneCount];

                // ---- dangling children are not skin bones, each rig bone stands in for its
                // vanilla slot's rest pose, and the dangling ones are collected separately.
                Matrix4x4[] bindposes = (Matrix4x4[])vanillaBind.Clone();
                // Vanilla bones the rig does not name keep flex 1 and their cloned vanilla
                // bindpose.
                float[] flex = Enumerable.Repeat(1f, bones.Length).ToArray();
                // Bit 1 of bake means each bone record carries a stance quaternion, and bit 0 sets
                // RestMode. A bake of 3 sets both.
                bool wantStance = (bake & 2) != 0;
                // Vanilla slots the rig does not name keep the default all-zero quaternion.
                Quaternion[] stance = wantStance ? new Quaternion[bones.Length] : null;
                List<int> dIdx = new List<int>();
                List<string> dName = new List<string>();
                List<Matrix4x4> dBind = new List<Matrix4x4>();
                List<float> dStiff = new List<float>();
                for (int i = 0; i < boneCount; i++)
                {
                    // The length prefix counts characters as decoded by the reader, not bytes.
                    string name = new string(br.ReadChars(br.ReadInt32()));
                    Matrix4x4 bind = new Matrix4x4();
                    // The file stores the matrix row by row.
                    for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) bind[r, c] = br.ReadSingle();
                    float fl = br.ReadSingle();
                    // This is only a placeholder, since it is stored only when stance exists.
                    Quaternion sq = new Quaternion(0, 0, 0, 0);
                    if (wantStance) sq = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    if (name.StartsWith(DanglePrefix, StringComparison.Ordinal))
                    {
                        remap[i] = -1;
                        dIdx.Add(i); dName.Add(name); dBind.Add(bind); dStiff.Add(fl);
                        continue;
                    }
                    // Matches the first vanilla bone with this exact name and skips null slots.
                    int vi = Array.FindIndex(bones, t => t != null && t.name == name);
                    remap[i] = vi; // -1 = no such vanilla bone: its vertices follow the root
                    if (vi < 0)
                    {
                        Logger.LogWarning(who + ": rig bone '" + name + "' not on the body, its vertices follow the root");
                        continue;
                    }
                    bindposes[vi] = bind;
                    flex[vi] = fl;
                    if (wantStance) stance[vi] = sq;
                }

                // ---- dangling chains: children of the mapped mob bone, file order is parent-first
                List<Transform> all = bones.ToList();
                List<Matrix4x4> bindL = bindposes.ToList();
                List<int> chainStart = new List<int>();
                List<float> chainStiff = new List<float>();
                Transform pTr = null;
                Matrix4x4 pBind = Matrix4x4.identity;
                string pChain = null;
                for (int k = 0; k < dName.Count; k++)
                {
                    // name format yule_dangle:<chain>:<parent mob bone>:<piece>
                    string[] part = dName[k].Split(':');
                    // Names without all four parts are skipped and keep remap -1.
                    if (part.Length < 4) continue;
                    string chain = part[1];
                    // Chains are grouped by consecutive names. A chain name that returns after
                    // another chain starts a new chain, and each piece is parented to the piece
                    // before it (see the end of this loop).
                    if (chain != pChain)
                    {
                        int par = Array.FindIndex(bones, t => t != null && t.name == part[2]);
                        if (par < 0)
                        {
                            Logger.LogWarning(who + ": dangle parent bone '" + part[2] + "' not on the body");
                            // Clearing pChain makes every later piece of the failed chain repeat
                            // the lookup and the warning. Those pieces stay at remap -1, so their
                            // vertices go to slot 0.
                            pChain = null;
                            continue;
                        }
                        pTr = bones[par];
                        pBind = bindposes[par];
                        pChain = chain;
                        // Chain starts index into the dangles array, not the full bone array. With
                        // 40 vanilla bones and a first chain of 3 pieces, the starts are 0 and
                        // then 3.
                        chainStart.Add(all.Count - bones.Length);
                    }
                    chainStiff.Add(dStiff[k]);

                    // one Transform per piece under its parent at the piece's own offset
                    GameObject tg = new GameObject(dName[k]);
                    tg.transform.SetParent(pTr, false);
                    // A bindpose maps mesh space into bone space, so the parent bind times the
                    // inverse of the piece's bind gives the piece relative to its parent. This
                    // only holds because pBind is always the previous piece or the chain's mob
                    // bone.
                    Matrix4x4 local = pBind * dBind[k].inverse;
                    // Column 3 holds the translation.
                    tg.transform.localPosition = local.GetColumn(3);
                    tg.transform.localRotation = MobRig.RotationOfPublic(local);
                    // Swaps the -1 placeholder for the appended slot so Map sends this piece's
                    // vertices to its new Transform.
                    remap[dIdx[k]] = all.Count;
                    all.Add(tg.transform); bindL.Add(dBind[k]);
                    pTr = tg.transform; pBind = dBind[k];
                }

                // Rig bones that are out of range, unmatched, malformed or under a missing dangle
                // parent all fall back to slot 0 of the bone array. For example, idx = 7 with
                // remap[7] = -1 weights that vertex to bones[0].
                int Map(int b) { int mb = b >= 0 && b < remap.Length ? remap[b] : -1; return mb >= 0 ? mb : 0; }
                Transform[] dangles = all.Skip(bones.Length).ToArray();
                bindposes = bindL.ToArray();
                BoneWeight[] weight = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                    weight[i] = new BoneWeight
                    {
                        boneIndex0 = Map(idx[i * 4]), weight0 = weights[i * 4],
                        boneIndex1 = Map(idx[i * 4 + 1]), weight1 = weights[i * 4 + 1],
                        boneIndex2 = Map(idx[i * 4 + 2]), weight2 = weights[i * 4 + 2],
                        boneIndex3 = Map(idx[i * 4 + 3]), weight3 = weights[i * 4 + 3],
                    };

                Mesh mesh = new Mesh { name = who + "_body" };
                // Past 65535 vertices the 16-bit index format cannot address every vertex.
                if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.triangles = tris;
                mesh.boneWeights = weight;
                mesh.bindposes = bindposes;
                mesh.RecalculateBounds();
                mesh.RecalculateTangents(); // the material has no normal map; keep it defined
                return new RigData
                {
                    Mesh = mesh, Bindposes = bindposes, Flex = flex, RootScale = rootScale,
                    RestMode = (bake & 1) != 0, Stance = stance,
                    AllBones = all.ToArray(), Dangles = dangles, ChainStart = chainStart.ToArray(), Stiff = chainStiff.ToArray(),
                };
            }
        }
    }
}
