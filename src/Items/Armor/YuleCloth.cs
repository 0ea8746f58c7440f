using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using MagicaCloth2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using VertexAttribute = MagicaCloth2.VertexAttribute;

namespace Yuletide.Items.Armor
{
    /// <summary>
    /// The Christmas clothing hangs like the vanilla capes: its skirts and hems are simulated cloth.
    /// The hanging part of each piece's mesh is cut out once and given its own renderer with a
    /// MagicaCloth component whose parameters are copied from a vanilla cape; the rest of the piece
    /// stays skinned. A piece that fails stays fully skinned.
    /// </summary>
    internal static class YuleCloth
    {
        /// <summary>Real cloth, or every Christmas cloth stays skinned.</summary>
        public static bool Enabled = true;
        /// <summary>How coarse the simulated cloth is, as a share of the part's size.</summary>
        public static float Detail = 0.05f;
        /// <summary>Also set up cloth on wearers that are not players.</summary>
        public static bool Stands;

        /// <summary>Meshes with a rule at the moment.</summary>
        internal static bool HasRule(Mesh m)
        {
            // The match is by name only, so any mesh carrying a registered name matches.
            return m != null && ByMesh.ContainsKey(m.name);
        }

        /// <summary>
        /// Read the settings once and note which meshes want cloth.
        /// </summary>
        internal static void Register(string meshName, string stem)
        {
            // "arm_wooltunic" looks up the rule "wooltunic".
            string item = stem.StartsWith("arm_") ? stem.Substring(4) : stem;
            // The settings are bound and the guard installed only on the first Register after the
            // plugin exists. _bound is set first, so a failing bind is not retried and the
            // defaults stay.
            if (!_bound && YuletidePlugin.Instance != null)
            {
                _bound = true;
                try
                {
                    Enabled = YuletidePlugin.Instance.Config.Bind("Armor", "ClothPhysics", true,
                        "Coat and tunic skirts and hems move as cloth (the game's own cloth simulation, as on vanilla capes). Off: they stay skinned with the simple swing.").Value;
                    // Out-of-range settings are clamped, so 0.2 becomes 0.12.
                    Detail = Mathf.Clamp(YuletidePlugin.Instance.Config.Bind("Armor", "ClothCoarseness", 0.05f,
                        "How coarse the simulated cloth is, as a share of the part's size (0.02 fine and costly, 0.08 coarse and cheap).").Value, 0.01f, 0.12f);
                }
                catch (Exception) { }
                ClothWriteGuard.Install();
            }
            Rule r;
            // The rule is keyed by mesh name. A later Register for the same mesh name replaces it,
            // and a stem without a rule adds nothing.
            if (Rules.TryGetValue(item, out r)) ByMesh[meshName] = r;
        }

        /// <summary>The settings for one garment.</summary>
        internal class Rule
        {
            /// <summary>Height of the fabric line along the thighs, in body heights; vertices below it hang.</summary>
            public float Line;
            /// <summary>Motion leash of the hanging vertices, in metres.</summary>
            public float MaxDist;
            /// <summary>Leash near the fabric line, as a share of MaxDist.</summary>
            public float Root = 0.30f;
            /// <summary>
            /// Restore is the angle restoration stiffness, Bend the triangle bending stiffness.
            /// </summary>
            public float Restore = 0.45f, Bend = 0.6f;
            /// <summary>Written only when 0 or above.</summary>
            public float Gravity = -1f;
            /// <summary>Thigh capsule radius; measured from the vertices when not set.</summary>
            public float Thigh = -1f;
            /// <summary>
            /// Hanging points within this distance along the surface (in body heights) of a fixed
            /// border point are held fixed as well; 0 holds none.
            /// </summary>
            public float Band;
        }

        static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>()
        {
            // Fitted shirt: a skirt with little swing.
            { "elftunic", new Rule() { Line = 1.06f, MaxDist = 0.09f, Root = 0.25f, Restore = 0.28f, Bend = 0.35f, Band = 0.025f } },
            { "winterelftunic", new Rule() { Line = 1.06f, MaxDist = 0.09f, Root = 0.25f, Restore = 0.28f, Bend = 0.35f, Band = 0.025f } },
            { "wooltunic", new Rule() { Line = 0.94f, MaxDist = 0.20f, Root = 0.30f, Restore = 0.35f, Thigh = 0.15f, Band = 0.06f } },
            { "frostcoat", new Rule() { Line = 0.94f, MaxDist = 0.20f, Root = 0.30f, Restore = 0.35f, Thigh = 0.15f, Band = 0.06f } },
            { "auroracoat", new Rule() { Line = 0.94f, MaxDist = 0.20f, Root = 0.30f, Restore = 0.35f, Thigh = 0.15f, Band = 0.06f } },
            { "krampuschest", new Rule() { Line = 0.99f, MaxDist = 0.11f, Root = 0.30f, Restore = 0.38f, Thigh = 0.15f, Band = 0.05f } },
            { "krampusxchest", new Rule() { Line = 0.99f, MaxDist = 0.11f, Root = 0.30f, Restore = 0.38f, Thigh = 0.15f, Band = 0.05f } },
        };

        static readonly Dictionary<string, Rule> ByMesh = new Dictionary<string, Rule>();

        // The split of each mesh into body and hanging part, both shared by every instance of the piece.
        class SplitMesh
        {
            public Mesh Main;    // body, without the hanging part: stays with the piece's renderer
            public Mesh Part;    // the hanging part
            public VertexAttribute[] Attrs;   // per vertex of the part
            public float Thigh;  // the thigh capsule radius
        }
        static readonly Dictionary<Mesh, SplitMesh> Splits = new Dictionary<Mesh, SplitMesh>();
        /// <summary>
        /// Keyed by the piece's original mesh; an entry stops every later set-up of that piece.
        /// </summary>
        static readonly Dictionary<Mesh, string> Failed = new Dictionary<Mesh, string>();     // failed pieces, why
        static readonly HashSet<string> NotPlayers = new HashSet<string>();                  // logged once each

        static MagicaCloth2.MagicaCloth _vanilla;
        static string _vanName;
        static bool _bound;
        const string PartName = "YuleClothPart";
        const float HipsZ = 0.958f;
        const float NeckZ = 1.693f;

        static MagicaCloth2.MagicaCloth Vanilla()
        {
            // Only a found cape is cached. While ObjectDB is missing or no cape has mesh cloth,
            // every call searches again.
            if (_vanilla != null) return _vanilla;
            if (ObjectDB.instance == null) return null;
            // The first cape in this order that exists and has a mesh cloth supplies the
            // parameters.
            foreach (string cape in new[] { "CapeLinen", "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather" })
            {
                GameObject p = ObjectDB.instance.GetItemPrefab(cape);
                if (p == null) continue;
                foreach (MagicaCloth2.MagicaCloth c in p.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
                    if (c != null && c.SerializeData != null && c.SerializeData.clothType == MagicaCloth2.ClothProcess.ClothType.MeshCloth)
                    {
                        _vanilla = c;
                        _vanName = cape;
                        Jotunn.Logger.LogInfo("Yuletide cloth: parameters start from the vanilla " + cape + ".");
                        return _vanilla;
                    }
            }
            return null;
        }

        /// <summary>
        /// Set up the cloth a little later, once the equipped piece has settled.
        /// </summary>
        internal static IEnumerator Later(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            // Real time is used, so the wait still ends when the game's time scale is zero.
            float until = Time.realtimeSinceStartup + 0.40f;
            while (Time.realtimeSinceStartup < until) yield return null;
            // The piece may have been unequipped or hidden during the wait.
            if (smr == null || vis == null || !smr.gameObject.activeInHierarchy) yield break;
            try { Setup(smr, vis); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Yuletide cloth: " + e.Message); }
        }

        /// <summary>
        /// Give the wear on this renderer a cloth part. A set-up that worked leaves the renderer
        /// with a child part and the body mesh; a set-up that did not leaves it alone.
        /// </summary>
        public static bool Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            if (!Enabled || smr == null || vis == null || smr.sharedMesh == null) return false;
            // The part's own renderer is created with this name, so it is never set up as a piece.
            if (smr.name == PartName) return true;                      // the part's own renderer
            Mesh whole = smr.sharedMesh;
            Rule rule;
            if (!ByMesh.TryGetValue(whole.name, out rule)) return false;
            // Done once before (equip again): the part stays under the renderer
            if (smr.transform.Find(PartName) != null) return true;
            // A failed piece stays fully skinned; the log already says what broke
            if (Failed.ContainsKey(whole)) return false;
            Player pl = vis.GetComponent<Player>();
            if (pl == null && !Stands)
            {
                // Logged once per wearer name, not once per call.
                if (NotPlayers.Add(vis.name))
                    Jotunn.Logger.LogInfo("Yuletide cloth: " + whole.name + " on '" + ClothWriteGuard.Path(vis.transform) + "' stays skinned (not a player).");
                return false;
            }
            SplitMesh sp;
            if (!Splits.TryGetValue(whole, out sp))
            {
                try
                {
                    if (!whole.isReadable) throw new Exception("the mesh cannot be read");
                    float thigh;
                    VertexAttribute[] v = Attributes(whole, smr.bones, rule, out thigh);
                    sp = Split(whole, v);
                    if (sp != null) sp.Thigh = rule.Thigh > 0 ? rule.Thigh : thigh;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Yuletide cloth: could not cut the hanging part out of " + whole.name + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                    sp = null;
                }
                // A null is cached as well, so a mesh that could not be cut is never cut again.
                Splits[whole] = sp;
            }
            // A missing part and an oversized part are both recorded as failed for every instance.
            if (sp == null || sp.Part.vertexCount > 65000)
            {
                Failed[whole] = "no hanging part";
                Jotunn.Logger.LogWarning("Yuletide cloth: no hanging part found in " + whole.name + "; the piece stays skinned.");
                return false;
            }
            // The part: the hanging vertices on their own renderer, which gets the cloth component
            GameObject go = new GameObject(PartName);
            go.layer = smr.gameObject.layer;
            go.transform.SetParent(smr.transform, false);
            SkinnedMeshRenderer part = go.AddComponent<SkinnedMeshRenderer>();
            // Each wearer draws its own copy while sp.Part stays shared and unchanged. The copy is
            // handed to YuleClothOwn.
            Mesh uMesh = UnityEngine.Object.Instantiate(sp.Part);
            // Instantiate appends "(Clone)" to the name, and the logs and build messages use this
            // name.
            uMesh.name = sp.Part.name;
            part.sharedMesh = uMesh;
            go.AddComponent<YuleClothOwn>().Mesh = uMesh;
            part.sharedMaterials = smr.sharedMaterials;
            part.bones = smr.bones;
            part.rootBone = smr.rootBone;
            part.localBounds = smr.localBounds;   // the whole piece's bounds
            part.updateWhenOffscreen = true;      // cloth continues while the piece is off screen
            part.shadowCastingMode = smr.shadowCastingMode;
            part.receiveShadows = smr.receiveShadows;
            Mesh skinMesh = smr.sharedMesh;
            // The piece's renderer keeps only the body
            smr.sharedMesh = sp.Main;
            if (Core(part, vis, rule, sp, whole))
            {
                Jotunn.Logger.LogInfo("Yuletide cloth: " + uMesh.name + " is worn by '" + ClothWriteGuard.Path(vis.transform) + "' (" + (pl != null ? "body model " + pl.GetPlayerModel() : "not a player") + ", renderer " + part.GetInstanceID() + ").");
                return true;
            }
            // Failed: the piece gets its whole mesh back
            smr.sharedMesh = skinMesh;
            UnityEngine.Object.Destroy(go);
            return false;
        }

        // ---- The cloth part: the hanging vertices of the piece ----

        /// <summary>Index of the bone with this name, or -1.</summary>
        static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        /// <summary>The weight a set of bones has in a weight list.</summary>
        static float W(BoneWeight w, Func<int, bool> f)
        {
            float s = 0;
            // Zero weights are skipped, so their bone index is never tested.
            if (w.weight0 > 0 && f(w.boneIndex0)) s += w.weight0;
            if (w.weight1 > 0 && f(w.boneIndex1)) s += w.weight1;
            if (w.weight2 > 0 && f(w.boneIndex2)) s += w.weight2;
            if (w.weight3 > 0 && f(w.boneIndex3)) s += w.weight3;
            return s;
        }

        // A min-heap of distances for the band search along the surface.
        private struct BandNode { public float D; public int I; }
        private static void BandPush(List<BandNode> h, BandNode x)
        {
            h.Add(x);
            // Sift up until the parent is no farther than the new node.
            for (int i = h.Count - 1; i > 0; )
            {
                int p = (i - 1) / 2;
                if (h[p].D <= h[i].D) break;
                BandNode t = h[p]; h[p] = h[i]; h[i] = t; i = p;
            }
        }
        private static BandNode BandPop(List<BandNode> h)
        {
            // The heap must not be empty. The last node moves to the root and sinks to its place.
            BandNode r = h[0];
            int n = h.Count - 1;
            h[0] = h[n];
            h.RemoveAt(n);
            int i = 0;
            for (;;)
            {
                int l = 2 * i + 1, rr = l + 1, s = i;
                if (l < h.Count && h[l].D < h[s].D) s = l;
                if (rr < h.Count && h[rr].D < h[s].D) s = rr;
                if (s == i) break;
                BandNode t = h[s]; h[s] = h[i]; h[i] = t; i = s;
            }
            return r;
        }

        // ---- Cutting a hanging part out of the mesh ----

        /// <summary>
        /// Decide every vertex's fate: skinned (Invalid), fixed cloth point (Fixed) or hanging (Move).
        /// Vertices below the fabric line that are not weighted to arms or rigid bones hang; the
        /// skinned vertices next to them become the fixed border. Also measures the thigh radius.
        /// Returns null when too little would hang.
        /// </summary>
        private static VertexAttribute[] Attributes(Mesh src, Transform[] bones, Rule rule, out float thigh)
        {
            thigh = 0.115f;
            Matrix4x4[] bind = src.bindposes;
            Vector3[] vtx = src.vertices;
            BoneWeight[] wgt = src.boneWeights;
            int n = vtx.Length;
            int hips = Find(bones, "Hips"), neck = Find(bones, "Neck"), lt = Find(bones, "LeftUpLeg"), rt = Find(bones, "RightUpLeg"), lk = Find(bones, "LeftLeg"), rk = Find(bones, "RightLeg");
            // Any missing leg, hips or neck bone, or a weight count that doesn't match the vertex
            // count, means no cut. Setup then records the piece as failed.
            if (wgt.Length != n || hips < 0 || neck < 0 || lt < 0 || rt < 0 || lk < 0 || rk < 0) return null;
            // Bone origin in mesh space at bind time. Bind poses and the bones array share
            // indices, so indices from Find are used for both.
            Func<int, Vector3> P = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);   // bone rest in the body's bind pose

            Vector3 vert = P(neck) - P(hips);
            // Body height is derived from the hips-to-neck distance in the bind pose. A distance
            // of about 0.737 mesh units gives a height of 1, and every threshold in body heights
            // scales with it.
            float height = vert.magnitude / Mathf.Sqrt(0.5432499f);
            Vector3 top = P(lt), bl = P(rt), bl2 = P(lk), shin = P(rk);
            // The average of the two hip joints minus the average of the two knees, so the axis
            // points from the knees up toward the hips.
            Vector3 ax = (top + bl - (bl2 + shin)) * 0.5f;                              // up the thighs
            Vector3 out2 = ax.normalized;
            float lap = Vector3.Dot((top + bl) * 0.5f, out2);                            // height of the hip joints along that axis

            // Arm bones and rigid bones by name, without the mod's prefix
            bool[] arm = new bool[bind.Length], rigid = new bool[bind.Length];
            for (int i = 0; i < bind.Length; i++)
            {
                string nm = i < bones.Length && bones[i] != null ? bones[i].name : "";
                if (nm.StartsWith("Yule")) nm = nm.Substring(4);
                arm[i] = nm.Contains("Arm") || nm.Contains("Hand") || nm.Contains("Shoulder");
                rigid[i] = nm.StartsWith("Chain") || nm.StartsWith("Rope") || nm.StartsWith("Link") || nm.StartsWith("Thigh")
                    || nm.StartsWith("HatTip") || nm.StartsWith("Lap");
            }
            byte[] fate = new byte[n];   // 0: skinned, 1: fixed cloth point, 2: hangs
            int hang = 0;
            float llLine = rule.Line;
            for (int i = 0; i < n; i++)
            {
                if ((Vector3.Dot(vtx[i], out2) - lap) / height + 1.072f >= llLine) continue;
                if (W(wgt[i], j => j < arm.Length && arm[j]) > 0.2f) continue;
                if (W(wgt[i], j => j < rigid.Length && rigid[j]) > 0.2f) continue;
                fate[i] = 2; hang++;
            }
            if (hang < 30) return null;
            int[] trisAll = src.triangles;
            // Triangles touching a rigid-weighted vertex stay skinned
            for (int pass = 0; pass < 3; pass++)
            {
                for (int t = 0; t + 2 < trisAll.Length; t += 3)
                {
                    // A triangle with any corner weighted over 0.2 to a rigid bone turns all three
                    // corners back to skinned, including corners that had passed the hanging
                    // checks.
                    int a = trisAll[t], b = trisAll[t + 1], c = trisAll[t + 2];
                    bool ra = W(wgt[a], j => j < rigid.Length && rigid[j]) > 0.2f, rb = W(wgt[b], j => j < rigid.Length && rigid[j]) > 0.2f, rc = W(wgt[c], j => j < rigid.Length && rigid[j]) > 0.2f;
                    if (ra || rb || rc) { fate[a] = 0; fate[b] = 0; fate[c] = 0; }
                }
            }
            // Thigh radius: distance of hanging vertices from the thigh axes, in body heights
            var dists = new List<float>();
            for (int i = 0; i < n; i++)
            {
                if (fate[i] != 2) continue;
                float best = float.MaxValue;
                bool found = false;
                for (int leg = 0; leg < 2; leg++)
                {
                    Vector3 hip = leg == 0 ? top : bl;
                    Vector3 dir = (leg == 0 ? bl2 : shin) - hip;
                    float along = Vector3.Dot(vtx[i] - hip, dir) / dir.sqrMagnitude;
                    // Only points between 5% and 70% of the way from hip to knee are measured,
                    // which keeps hip and knee ends out of the radius.
                    if (along < 0.05f || along > 0.7f) continue;
                    float dd = (vtx[i] - (hip + dir * along)).magnitude / height;
                    if (dd < best) { best = dd; found = true; }
                }
                if (found) dists.Add(best);
            }
            if (dists.Count > 20)
            {
                dists.Sort();
                // The tenth-percentile distance is used, less 0.012, then clamped. With 200
                // distances the value at sorted index 20 is taken, and 0.11 gives 0.098. Twenty or
                // fewer samples keep the default of 0.115.
                thigh = Mathf.Clamp(dists[dists.Count / 10] - 0.012f, 0.085f, 0.135f);
            }
            // The skinned vertices of triangles with a cloth vertex become fixed border points
            for (int pass = 0; pass < 2; pass++)
            {
                // Skinned corners are collected first and only marked after the pass. Each pass
                // therefore grows the fixed border by exactly one ring. In the second pass, the
                // new fixed points count as cloth, so the border ends up two rings deep.
                var border = new List<int>();
                for (int t = 0; t + 2 < trisAll.Length; t += 3)
                {
                    int a = trisAll[t], b = trisAll[t + 1], c = trisAll[t + 2];
                    if (fate[a] == 0 && fate[b] == 0 && fate[c] == 0) continue;
                    if (fate[a] == 0) border.Add(a);
                    if (fate[b] == 0) border.Add(b);
                    if (fate[c] == 0) border.Add(c);
                }
                foreach (int i in border) fate[i] = 1;
            }
            if (rule.Band > 0f)
            {
                // Distance along the surface from the fixed border, over cloth edges and welded seams
                float[] nx = new float[n];
                for (int i = 0; i < n; i++) nx[i] = fate[i] == 1 ? 0f : float.MaxValue;
                var adj = new Dictionary<int, List<int>>();
                for (int t = 0; t + 2 < trisAll.Length; t += 3)
                    for (int e = 0; e < 3; e++)
                    {
                        int p = trisAll[t + e], q = trisAll[t + (e + 1) % 3];
                        // Edges with a skinned end are left out, so distances run only through
                        // fixed and hanging vertices.
                        if (fate[p] == 0 || fate[q] == 0) continue;
                        List<int> lp, lq;
                        if (!adj.TryGetValue(p, out lp)) adj[p] = lp = new List<int>();
                        if (!adj.TryGetValue(q, out lq)) adj[q] = lq = new List<int>();
                        lp.Add(q); lq.Add(p);
                    }
                // Vertices at the same position (split seams) are linked to each other
                var strong = new Dictionary<Vector3Int, List<int>>();
                // Positions are rounded to a grid of 0.0002 body heights; a height of 1.8 gives
                // cells of 0.00036. Vertices that round to the same cell count as one point.
                float invPos = 1f / Mathf.Max(1e-9f, 2e-4f * height);
                for (int i = 0; i < n; i++)
                    if (fate[i] != 0)
                    {
                        Vector3Int k = new Vector3Int(Mathf.RoundToInt(vtx[i].x * invPos), Mathf.RoundToInt(vtx[i].y * invPos), Mathf.RoundToInt(vtx[i].z * invPos));
                        List<int> l;
                        if (!strong.TryGetValue(k, out l)) strong[k] = l = new List<int>();
                        l.Add(i);
                    }
                foreach (List<int> g in strong.Values)
                    if (g.Count > 1)
                        for (int a = 0; a < g.Count; a++)
                        {
                            List<int> l;
                            if (!adj.TryGetValue(g[a], out l)) adj[g[a]] = l = new List<int>();
                            // Copies of a seam point are linked both ways at almost zero length,
                            // so the band crosses split seams as if they were welded.
                            for (int c = 0; c < g.Count; c++) if (c != a) l.Add(g[c]);
                        }
                // The band as a surface distance in mesh units: Band 0.06 at height 1.8 gives
                // 0.108.
                float rem = rule.Band * height;
                var heap = new List<BandNode>();
                for (int i = 0; i < n; i++)
                    if (nx[i] == 0f && adj.ContainsKey(i)) BandPush(heap, new BandNode { D = 0f, I = i });
                while (heap.Count > 0)
                {
                    BandNode h = BandPop(heap);
                    // Stale heap entries, whose vertex has since been reached by a shorter path,
                    // and paths already past the band are skipped rather than removed from the
                    // heap.
                    if (h.D > nx[h.I] || h.D > rem) continue;
                    foreach (int j in adj[h.I])
                    {
                        float v = h.D; Vector3 d = vtx[j] - vtx[h.I];
                        float a = v + d.magnitude;
                        if (a < nx[j] && a <= rem) { nx[j] = a; BandPush(heap, new BandNode { D = a, I = j }); }
                    }
                }
                int adm = 0;
                // Only hanging vertices are promoted; skinned ones stay out of the cloth.
                for (int i = 0; i < n; i++) if (fate[i] == 2 && nx[i] <= rem) { fate[i] = 1; adm++; }
                Jotunn.Logger.LogInfo("Yuletide cloth: " + src.name + " holds " + adm + " more points within " + rule.Band + " m of the border.");
            }
            // Vertices at the same position share the lowest fate among them
            var codes = new Dictionary<Vector3Int, byte>();
            float cell = 1f / Mathf.Max(1e-9f, 2e-4f * height);
            for (int i = 0; i < n; i++)
            {
                if (fate[i] == 0) continue;
                Vector3Int k = new Vector3Int(Mathf.RoundToInt(vtx[i].x * cell), Mathf.RoundToInt(vtx[i].y * cell), Mathf.RoundToInt(vtx[i].z * cell));
                byte code;
                // Of the non-skinned copies of one point, the lowest fate wins. If any copy is
                // fixed, all of them are fixed, so the copies cannot drift apart. Skinned copies
                // are not in the table and keep their own fate.
                if (!codes.TryGetValue(k, out code) || fate[i] < code) codes[k] = fate[i];
            }
            int mem = 0;
            VertexAttribute[] attrs = new VertexAttribute[n];
            for (int i = 0; i < n; i++)
            {
                byte f = fate[i];
                if (f != 0)
                {
                    Vector3Int k = new Vector3Int(Mathf.RoundToInt(vtx[i].x * cell), Mathf.RoundToInt(vtx[i].y * cell), Mathf.RoundToInt(vtx[i].z * cell));
                    f = codes[k];
                }
                attrs[i] = f == 2 ? VertexAttribute.Move : (f == 1 ? VertexAttribute.Fixed : VertexAttribute.Invalid);
                if (f == 2) mem++;
            }
            // The count is taken after the merge, which can turn hanging points fixed. A cut that
            // passed the first check of 30 can still fail here.
            return mem >= 30 ? attrs : null;
        }

        /// <summary>
        /// Cut the triangles with a moving vertex (and no skinned one) out of the mesh into a part mesh
        /// of their own vertices; the main mesh keeps every other triangle.
        /// </summary>
        private static SplitMesh Split(Mesh src, VertexAttribute[] attrs)
        {
            if (attrs == null) return null;
            int n = src.vertexCount;
            int[] map = new int[n];
            for (int i = 0; i < n; i++) map[i] = -1;
            int subs = src.subMeshCount;
            var mainTris = new List<int>[subs];
            var partTris = new List<int>[subs];
            var keep = new List<int>();
            for (int s = 0; s < subs; s++)
            {
                int[] tris = src.GetTriangles(s);
                mainTris[s] = new List<int>(tris.Length);
                partTris[s] = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    // A triangle goes to the part only when none of its corners is skinned and at
                    // least one hangs. Fixed-only and mixed triangles stay in the main mesh.
                    if (!(!attrs[a].IsInvalid() && !attrs[b].IsInvalid() && !attrs[c].IsInvalid()
                        && (attrs[a].IsMove() || attrs[b].IsMove() || attrs[c].IsMove())))
                    {
                        mainTris[s].Add(a); mainTris[s].Add(b); mainTris[s].Add(c);
                    }
                    else
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            int v = tris[t + k];
                            // Part vertices are numbered in first-seen order, and pAttr follows
                            // the same order, so the attributes match the part's vertices one to
                            // one.
                            if (map[v] < 0) { map[v] = keep.Count; keep.Add(v); }
                            partTris[s].Add(map[v]);
                        }
                    }
                }
            }
            int pn = keep.Count;
            if (pn == 0) return null;

            Mesh part = new Mesh();
            part.name = src.name + "_cloth";
            // The 16-bit index format is used up to 65535 vertices; Setup refuses parts above
            // 65000 anyway.
            part.indexFormat = pn > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            Vector3[] vtx = src.vertices;
            Vector3[] nrm = src.normals;
            Vector4[] tan = src.tangents;
            Vector2[] uv = src.uv;
            BoneWeight[] wgt = src.boneWeights;
            Vector3[] pv = new Vector3[pn];
            VertexAttribute[] pAttr = new VertexAttribute[pn];
            for (int i = 0; i < pn; i++) { pv[i] = vtx[keep[i]]; pAttr[i] = attrs[keep[i]]; }
            part.vertices = pv;
            if (nrm != null && nrm.Length == n)
            {
                Vector3[] pn2 = new Vector3[pn];
                for (int i = 0; i < pn; i++) pn2[i] = nrm[keep[i]];
                part.normals = pn2;
            }
            if (tan != null && tan.Length == n)
            {
                Vector4[] pt = new Vector4[pn];
                for (int i = 0; i < pn; i++) pt[i] = tan[keep[i]];
                part.tangents = pt;
            }
            if (uv != null && uv.Length == n)
            {
                Vector2[] pu = new Vector2[pn];
                for (int i = 0; i < pn; i++) pu[i] = uv[keep[i]];
                part.uv = pu;
            }
            if (wgt != null && wgt.Length == n)
            {
                BoneWeight[] pw = new BoneWeight[pn];
                for (int i = 0; i < pn; i++) pw[i] = wgt[keep[i]];
                part.boneWeights = pw;
            }
            part.bindposes = src.bindposes;       // bone indices stay valid for the cloth part
            part.subMeshCount = subs;
            for (int s = 0; s < subs; s++) part.SetTriangles(partTris[s], s);
            part.RecalculateBounds();

            // The main mesh is a full copy with only its triangles replaced. Its vertex arrays
            // keep every vertex, including those now drawn only by the part.
            Mesh main = UnityEngine.Object.Instantiate(src);
            main.name = src.name + "_nocloth";
            for (int s = 0; s < subs; s++) main.SetTriangles(mainTris[s], s);

            return new SplitMesh { Main = main, Part = part, Attrs = pAttr };
        }

        /// <summary>Each vertex in the current pose, in 'space'; null when any vertex has no weight.</summary>
        static Unity.Mathematics.float3[] Positions(Mesh mesh, Transform[] bones, Transform space)
        {
            Matrix4x4[] bindposes = mesh.bindposes;
            Vector3[] vtx = mesh.vertices;
            BoneWeight[] wgt = mesh.boneWeights;
            if (wgt.Length != vtx.Length || bindposes.Length == 0) return null;
            Matrix4x4 toLocal = space.worldToLocalMatrix;
            Matrix4x4[] bm = new Matrix4x4[bindposes.Length];
            for (int i = 0; i < bindposes.Length; i++)
            {
                Transform b = i < bones.Length ? bones[i] : null;
                // A bone missing from the renderer gets a zero matrix. Its share of the weight is
                // still counted in the sum.
                bm[i] = b != null ? toLocal * b.localToWorldMatrix * bindposes[i] : Matrix4x4.zero;
            }
            var result = new Unity.Mathematics.float3[vtx.Length];
            for (int i = 0; i < vtx.Length; i++)
            {
                BoneWeight w = wgt[i];
                Vector3 p = Vector3.zero;
                float s = 0;
                if (w.weight0 > 0 && w.boneIndex0 < bm.Length) { p += bm[w.boneIndex0].MultiplyPoint3x4(vtx[i]) * w.weight0; s += w.weight0; }
                if (w.weight1 > 0 && w.boneIndex1 < bm.Length) { p += bm[w.boneIndex1].MultiplyPoint3x4(vtx[i]) * w.weight1; s += w.weight1; }
                if (w.weight2 > 0 && w.boneIndex2 < bm.Length) { p += bm[w.boneIndex2].MultiplyPoint3x4(vtx[i]) * w.weight2; s += w.weight2; }
                if (w.weight3 > 0 && w.boneIndex3 < bm.Length) { p += bm[w.boneIndex3].MultiplyPoint3x4(vtx[i]) * w.weight3; s += w.weight3; }
                // One vertex without weight makes the whole result null, and Core then fails at
                // the vertex step.
                if (s <= 1e-5f) return null;
                p /= s;
                result[i] = new Unity.Mathematics.float3(p.x, p.y, p.z);
            }
            return result;
        }

        /// <summary>
        /// Adds a MagicaCloth component to the part renderer with the vanilla cape's parameters, the rule's
        /// settings and selection data from the part's vertices, then builds and runs it. On failure
        /// everything added is removed again.
        /// </summary>
        private static bool Core(SkinnedMeshRenderer smr, VisEquipment vis, Rule rule, SplitMesh sp, Mesh whole)
        {
            Mesh mesh = smr.sharedMesh;                       // the hanging vertices only
            GameObject go = smr.gameObject;
            bool wasActive = go.activeSelf;
            MagicaCloth2.MagicaCloth def = null;
            string step = "start";
            try
            {
                step = "vanilla cape";
                MagicaCloth2.MagicaCloth vanilla = Vanilla();
                if (vanilla == null) throw new Exception("no vanilla cape with MagicaCloth found");
                Transform[] bones = smr.bones;
                step = "vertex places";
                Unity.Mathematics.float3[] pos = Positions(mesh, bones, smr.transform);
                if (pos == null) throw new Exception("could not place the vertices");

                step = "add MagicaCloth";
                // The object is inactive while the component is added and filled, so it is fully
                // configured before it becomes active again.
                go.SetActive(false);
                def = go.AddComponent<MagicaCloth2.MagicaCloth>();
                ClothSerializeData ser = def.SerializeData;
                step = "import vanilla parameters";
                // A direct import is tried first; the JSON copy runs only when that throws.
                try { ser.Import(vanilla.SerializeData, true); }
                catch (Exception)
                {
                    // Fallback: the JSON route copies the settings
                    step = "import vanilla parameters (json)";
                    if (!ser.ImportJson(vanilla.SerializeData.ExportJson()))
                        throw new Exception("could not copy the vanilla cape's parameters");
                }
                // The collider settings are needed later, when the leg capsules are written into
                // them.
                if (ser.colliderCollisionConstraint == null) throw new Exception("no collider settings after import");

                // The part's own settings on top
                step = "cloth settings";
                ser.clothType = MagicaCloth2.ClothProcess.ClothType.MeshCloth;
                ser.sourceRenderers = new List<Renderer> { smr };
                ser.paintMode = ClothSerializeData.PaintMode.Manual;
                ser.paintMaps = new List<Texture2D>();
                ser.rootBones = new List<Transform>();
                if (ser.reductionSetting == null) ser.reductionSetting = new ReductionSettings();
                ser.reductionSetting.simpleDistance = 0;
                ser.reductionSetting.shapeDistance = Detail;
                if (ser.distanceConstraint != null && ser.distanceConstraint.stiffness != null)
                {
                    ser.distanceConstraint.stiffness.value = 1;
                    ser.distanceConstraint.stiffness.useCurve = false;
                }
                if (ser.triangleBendingConstraint != null) ser.triangleBendingConstraint.stiffness = rule.Bend;
                if (ser.angleRestorationConstraint != null)
                {
                    ser.angleRestorationConstraint.useAngleRestoration = true;
                    if (ser.angleRestorationConstraint.stiffness != null)
                    {
                        ser.angleRestorationConstraint.stiffness.value = rule.Restore;
                        ser.angleRestorationConstraint.stiffness.useCurve = false;
                    }
                    ser.angleRestorationConstraint.velocityAttenuation = 0.7f;
                }
                if (ser.tetherConstraint != null) ser.tetherConstraint.distanceCompression = 0.3f;
                ser.colliderCollisionConstraint.friction = 0.05f;
                if (ser.motionConstraint != null && rule.MaxDist > 0)
                {
                    // The leash is short at the fabric line and full length at the hem
                    ser.motionConstraint.useMaxDistance = true;
                    ser.motionConstraint.maxDistance.value = rule.MaxDist;
                    ser.motionConstraint.maxDistance.useCurve = true;
                    // Curve values are shares of MaxDist, from the start of the cloth (0) to the
                    // hem (1). For MaxDist 0.20 and Root 0.30 the leash is 0.015 m at 0, 0.06 m
                    // from 0.15 to 0.3, and 0.20 m at the hem.
                    ser.motionConstraint.maxDistance.curve = new AnimationCurve(
                        new Keyframe(0f, rule.Root * 0.25f), new Keyframe(0.15f, rule.Root), new Keyframe(0.3f, rule.Root),
                        new Keyframe(1f, 1f));
                    ser.motionConstraint.stiffness = 1;
                }
                if (rule.Gravity >= 0) ser.gravity = rule.Gravity;
                if (ser.radius != null) { ser.radius.value = 0.008f; ser.radius.useCurve = false; }
                if (ser.normalAlignmentSetting != null) ser.normalAlignmentSetting.adjustmentTransform = null;
                if (ser.cullingSettings != null)
                {
                    ser.cullingSettings.cameraCullingRenderers = new List<Renderer> { smr };
                    ser.cullingSettings.distanceCullingReferenceObject = null;
                }
                // Remaining references of the borrowed settings point into the cape's prefab
                ser.colliderCollisionConstraint.colliderList = new List<ColliderComponent>();
                ser.colliderCollisionConstraint.collisionBones = new List<Transform>();
                if (ser.customSkinningSetting != null)
                {
                    ser.customSkinningSetting.enable = false;
                    ser.customSkinningSetting.skinningBones = new List<Transform>();
                }
                if (ser.selfCollisionConstraint != null)
                {
                    ser.selfCollisionConstraint.selfMode = SelfCollisionConstraint.SelfCollisionMode.None;
                    ser.selfCollisionConstraint.syncMode = SelfCollisionConstraint.SelfCollisionMode.None;
                    ser.selfCollisionConstraint.syncPartner = null;
                }
                if (ser.inertiaConstraint != null) ser.inertiaConstraint.anchor = null;

                // selection: the part's attributes, pose in renderer-local space
                step = "selection data";
                float lods = Mathf.Max(1e-6f, Mathf.Abs(smr.transform.lossyScale.x));
                SelectionData sel = new SelectionData
                {
                    positions = pos,
                    attributes = sp.Attrs,
                    maxConnectionDistance = 0.012f / lods,
                    userEdit = true,
                };
                ClothSerializeData2 ser2 = def.GetSerializeData2();
                ser2.selectionData = sel;
                if (ser2.preBuildData == null) ser2.preBuildData = new PreBuildSerializeData();
                if (ser2.initData == null) ser2.initData = new ClothInitSerializeData();

                // A build that fails later hands the part over to the fallback
                SkinnedMeshRenderer self = smr;
                // This runs only when the build completes, after the call below has returned true.
                def.OnBuildComplete += (c, ok) =>
                {
                    if (ok) { Jotunn.Logger.LogInfo("Yuletide cloth: " + mesh.name + " is a game cloth now."); return; }
                    string err = ""; bool failed = false;
                    // If the result cannot be read, failed stays false and nothing is done.
                    try { var r = c.Process.Result; failed = r.IsFaild(); err = r.GetResultString(); } catch (Exception) { }
                    if (!failed) return;
                    Jotunn.Logger.LogWarning("Yuletide cloth: the game cloth could not be built for " + mesh.name + " (" + err + "); the piece stays skinned.");
                    // Keyed by the whole mesh, so every later Setup of this piece returns false at
                    // once.
                    Failed[whole] = err;                      // every instance of the piece
                    if (self != null) self.gameObject.AddComponent<YuleClothFallback>().Begin(c, self, whole);
                };

                step = "wind shelter";
                if (go.GetComponent<PlayerClothWindShelter>() == null) go.AddComponent<PlayerClothWindShelter>();

                Traverse vt = Traverse.Create(vis);

                // The previous active state is restored before Initialize, not forced on.
                go.SetActive(wasActive);
                step = "initialise";
                def.Initialize();
                // The build starts only from the explicit BuildAndRun call below.
                def.DisableAutoBuild();
                step = "leg colliders";
                // The leg capsules replace the empty list only after Initialize and before the
                // build.
                ser.colliderCollisionConstraint.colliderList = LegColliders(bones, sp.Thigh);
                step = "build";
                if (!def.BuildAndRun()) throw new Exception("BuildAndRun refused");
                step = "wind player";
                PlayerClothWindShelter ws = go.GetComponent<PlayerClothWindShelter>();
                // Read by reflection; null when the wearer has no player component, and then the
                // shelter is left unbound.
                Player vPl = vt.Field("m_playerComponent").GetValue<Player>();
                if (ws != null && vPl != null) ws.SetPlayer(vPl);
                int gfx = 0;
                for (int i = 0; i < sp.Attrs.Length; i++) if (sp.Attrs[i].IsMove()) gfx++;
                Jotunn.Logger.LogInfo("Yuletide cloth: " + mesh.name + ": set up, " + gfx + " of " + sp.Attrs.Length + " vertices hang free (" + whole.vertexCount + " in the whole piece), leash " + (rule.MaxDist * 100f).ToString("0.0") + " cm, thigh capsules " + (sp.Thigh * 100f).ToString("0.0") + " cm, " + ser.colliderCollisionConstraint.colliderList.Count + " colliders, renderer scale " + lods.ToString("0.###") + ".");
                return true;
            }
            catch (Exception ex0)
            {
                // The inner exception, when there is one, gives the message and type in the log.
                Exception ex = ex0.InnerException ?? ex0;
                Jotunn.Logger.LogWarning("Yuletide cloth: failed for " + mesh.name + " at step '" + step + "' (" + ex.GetType().Name + ": " + ex.Message + "); the piece stays skinned.\n" + ex.StackTrace);
                Failed[whole] = ex.Message;
                // Removed at once, so the object is bare again when Setup destroys it after the
                // mesh swap back.
                if (def != null) UnityEngine.Object.DestroyImmediate(def);
                var ws = go.GetComponent<PlayerClothWindShelter>(); if (ws != null) UnityEngine.Object.DestroyImmediate(ws);
                if (go.activeSelf != wasActive) go.SetActive(wasActive);
                return false;
            }
        }

        // A capsule collider on a child of bone 'a', reaching from 'a' to 'b'.
        private static void AddCap(List<ColliderComponent> o, Transform a, Transform b, float r, string name)
        {
            if (a == null || b == null) return;
            Vector3 d = b.position - a.position;
            float len = d.magnitude;
            if (len < 1e-4f) return;
            // A host with this name under the bone is reused, so an equal capsule is set up again
            // rather than added twice.
            Transform host = a.Find(name);
            if (host == null)
            {
                GameObject h = new GameObject(name);
                h.transform.SetParent(a, false);
                host = h.transform;
            }
            // The host is placed between the two bones at the current pose with its Y axis along a
            // to b, then follows bone a as a child.
            host.position = a.position + d * 0.5f;
            host.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
            MagicaCapsuleCollider c = host.GetComponent<MagicaCapsuleCollider>();
            if (c == null) c = host.gameObject.AddComponent<MagicaCapsuleCollider>();
            float sc = Mathf.Max(1e-6f, Mathf.Abs(host.lossyScale.x));
            c.direction = MagicaCapsuleCollider.Direction.Y;
            c.radiusSeparation = false;
            c.alignedOnCenter = true;
            c.center = Vector3.zero;
            // The length covers the segment plus one radius. With len 0.40 and r 0.12 it is 0.52,
            // all divided by the host's scale.
            c.SetSize(r / sc, r / sc, (len + r) / sc);         // sizes in the host's local scale
            c.UpdateParameters();
            o.Add(c);
        }

        static List<ColliderComponent> LegColliders(Transform[] bones, float thigh)
        {
            var list = new List<ColliderComponent>();
            Func<string, Transform> bone = nm => { int i = Find(bones, nm); return i >= 0 ? bones[i] : null; };
            // Thighs, calves, one across the hips and two bars between the thighs
            string th = "YuleClothLeg" + Mathf.RoundToInt(thigh * 1000f);
            AddCap(list, bone("LeftUpLeg"), bone("LeftLeg"), thigh, th);
            AddCap(list, bone("RightUpLeg"), bone("RightLeg"), thigh, th);
            AddCap(list, bone("LeftLeg"), bone("LeftFoot"), 0.095f, "YuleClothCalf");
            AddCap(list, bone("RightLeg"), bone("RightFoot"), 0.095f, "YuleClothCalf");
            // For thigh 0.15 the pelvis capsule is 0.12 and the lap bars 0.115 and 0.105; none
            // goes below 0.07.
            AddCap(list, bone("LeftUpLeg"), bone("RightUpLeg"), Mathf.Max(0.07f, thigh - 0.03f), th + "Pelvis");
            AddBar(list, bone("LeftUpLeg"), bone("LeftLeg"), bone("RightUpLeg"), bone("RightLeg"), 0.25f, Mathf.Max(0.07f, thigh - 0.035f), th + "LapA");
            AddBar(list, bone("LeftUpLeg"), bone("LeftLeg"), bone("RightUpLeg"), bone("RightLeg"), 0.50f, Mathf.Max(0.07f, thigh - 0.045f), th + "LapB");
            return list;
        }

        /// <summary>
        /// A capsule between the two thighs at a share of the way from hips to knees, parented to the
        /// left thigh and kept in place by a lap bar component.
        /// </summary>
        private static void AddBar(List<ColliderComponent> o, Transform lu, Transform lk, Transform ru, Transform rk, float frac, float r, string name)
        {
            // The bar needs all four leg bones; a failure only drops this bar.
            if (lu == null || lk == null || ru == null || rk == null) return;
            try
            {
                Transform host = lu.Find(name);
                if (host == null)
                {
                    GameObject h = new GameObject(name);
                    h.transform.SetParent(lu, false);
                    host = h.transform;
                }
                MagicaCapsuleCollider c = host.GetComponent<MagicaCapsuleCollider>();
                if (c == null) c = host.gameObject.AddComponent<MagicaCapsuleCollider>();
                c.direction = MagicaCapsuleCollider.Direction.Y;
                c.radiusSeparation = false;
                c.alignedOnCenter = true;
                c.center = Vector3.zero;
                YuleLapBar bar = host.GetComponent<YuleLapBar>();
                if (bar == null) bar = host.gameObject.AddComponent<YuleLapBar>();
                bar.Set(c, lu, lk, ru, rk, frac, r);
                o.Add(c);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Yuletide cloth: no lap bar (" + e.Message + ")."); }
        }
    }
}
