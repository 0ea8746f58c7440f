/*
 * Builds a SleighModel for a SleighDef. Load tries a loose .ymsh.gz in the Sleighs folder, then an
 * embedded one, and otherwise falls back to fixed placeholder bounds and the def's placeholder
 * anchors. A loaded mesh brings its textures and an optional anchors file, which ParseAnchors
 * reads with regular expressions, not a JSON parser, into a scale, named points and collider
 * boxes. Load multiplies that scale by the def's, scales bounds, points and boxes by the result,
 * and FillDefaults then adds missing seat, chest, hitch and runner points from the scaled bounds.
 * AttachBody later hangs the mesh under a piece prefab as a collider-less child scaled by the same
 * factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Logger = Jotunn.Logger;
using UnityEngine;
using UnityEngine.Rendering;
using Yuletide.Util;

namespace Yuletide.Pieces
{
    /// <summary>
    /// Loads a sleigh's model: a .ymsh (mesh), its _albedo/_normal
    /// textures, and an anchors.json of points and collider boxes, all
    /// in the piece's local space, pivot at the ground under the runners.
    ///
    /// Looks in two places. The model's .ymsh.gz, its textures (.png, .jpg
    /// or .jpeg) and its .anchors.json in the Sleighs folder beside the DLL
    /// win over the copy embedded in the DLL. Without either, the placeholder
    /// piece is used. Missing textures only cost colour, never a seat.
    /// </summary>
    internal static class SleighModels
    {
        /// <summary>The optional Sleighs folder beside the DLL.</summary>
        internal static string LooseDir
        {
            get
            {
                try
                {
                    // GetDirectoryName may return null, hence the "" fallback; any exception also
                    // yields "", which Load treats as having no loose folder.
                    return Path.Combine(
                        Path.GetDirectoryName(typeof(SleighModels).Assembly.Location) ?? "",
                        "Sleighs");
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Optional minus, digits, optional fraction and exponent; "+1" or ".5" do not match, so
        /// such a value drops its whole point or box entry without an error.
        /// </summary>
        private const string Num = @"(-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)";
        private static readonly string Vec = @"\[\s*" + Num + @"\s*,\s*" + Num + @"\s*,\s*" + Num + @"\s*\]";
        /// <summary>
        /// Matches any quoted key followed by a three-number array anywhere in the text, ignoring
        /// nesting, so the center and size fields inside boxes match too and are skipped in
        /// ParseAnchors.
        /// </summary>
        private static readonly Regex PointRx = new Regex("\"([A-Za-z0-9_]+)\"\\s*:\\s*" + Vec);
        /// <summary>
        /// A box needs a key starting with collider_ (any case, through IgnoreCase) and an object
        /// holding exactly center then size; any other layout is silently not a box.
        /// </summary>
        private static readonly Regex BoxRx = new Regex("\"(collider_[A-Za-z0-9_]*)\"\\s*:\\s*\\{\\s*\"center\"\\s*:\\s*" + Vec
            + "\\s*,\\s*\"size\"\\s*:\\s*" + Vec + "\\s*\\}", RegexOptions.IgnoreCase);
        private static readonly Regex ScaleRx = new Regex("\"scale\"\\s*:\\s*" + Num);

        public static SleighModel Load(SleighDef d)
        {
            var m = new SleighModel();
            try
            {
                string dir = LooseDir;
                // With no loose folder the file checks are skipped and the embedded branch is
                // tried directly.
                string looseMesh = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, d.Model + ".ymsh.gz");
                if (looseMesh != null && File.Exists(looseMesh))
                {
                    using (FileStream fs = File.OpenRead(looseMesh))
                        m.Mesh = EmbeddedAssets.LoadMesh(fs, looseMesh, d.Prefab + "_sleighmesh");
                    m.Albedo = LooseTexture(dir, d.Model + "_albedo", false);
                    m.Normal = LooseTexture(dir, d.Model + "_normal", true);
                    string anchors = Path.Combine(dir, d.Model + ".anchors.json");
                    // Without an anchors file, scale, points and boxes stay as the new SleighModel
                    // had them; FillDefaults later supplies the points.
                    if (File.Exists(anchors)) ParseAnchors(File.ReadAllText(anchors), m, anchors);
                    m.IsUser = true;
                    m.Source = looseMesh;
                }
                else if (EmbeddedAssets.Exists(d.Model + ".ymsh.gz"))
                {
                    m.Mesh = EmbeddedAssets.LoadMesh(d.Model + ".ymsh.gz", d.Prefab + "_sleighmesh");
                    m.Albedo = EmbeddedTexture(d.Model + "_albedo", false);
                    m.Normal = EmbeddedTexture(d.Model + "_normal", true);
                    if (EmbeddedAssets.Exists(d.Model + ".anchors.json"))
                        ParseAnchors(EmbeddedAssets.ReadText(d.Model + ".anchors.json"), m, d.Model + ".anchors.json");
                    // IsUser marks a real mesh for the embedded copy as well; only the placeholder
                    // path below sets it false.
                    m.IsUser = true;
                    m.Source = "embedded " + d.Model + ".ymsh.gz";
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Yuletide: sleigh model " + d.Model + " could not be loaded, using the placeholder. " + e.Message);
                // Any failure in loading or parsing discards partly filled data by starting over
                // with a fresh model, so the placeholder path below runs.
                m = new SleighModel();
            }

            // Both the flag and a mesh are needed; a null mesh with IsUser set still falls through
            // to the placeholder.
            if (m.IsUser && m.Mesh != null)
            {
                if (m.Albedo == null)
                    Logger.LogWarning("Yuletide: " + d.Model + " has no " + d.Model + "_albedo.png/jpg; it will look untextured");
                // triangles holds three indices per triangle, so a 30000-entry array is 10000
                // triangles; above 20000 only a warning is logged.
                int tris = m.Mesh.triangles.Length / 3;
                if (tris > 20000)
                    Logger.LogWarning(string.Format("Yuletide: {0} has {1} triangles (aim for 20000 or fewer)", d.Model, tris));

                // per-sleigh scale, applied to the bounds and the anchors
                m.Scale *= d.Scale;
                // m.Scale now combines the anchors' scale with the def's: 2 and 0.5 give 1. Bounds
                // are rebuilt from the raw mesh bounds, so a mesh 2 long at scale 1.5 spans 3.
                Bounds raw = m.Mesh.bounds;
                m.Bounds = new Bounds(raw.center * m.Scale, raw.size * m.Scale);
                // Keys are copied with ToList so the dictionary can be written while looping over
                // them.
                foreach (string k in m.Points.Keys.ToList()) m.Points[k] = m.Points[k] * m.Scale;
                foreach (var box in m.Boxes)
                {
                    // Box centres and sizes are scaled in place on the stored box objects.
                    box.Center = box.Center * m.Scale;
                    box.Size = box.Size * m.Scale;
                }

                // Warns when the scaled bottom lies outside -0.05 to 0.1, e.g. a lowest point at y
                // 0.3 after scaling.
                if (m.Bounds.min.y < -0.05f || m.Bounds.min.y > 0.1f)
                    Logger.LogWarning(string.Format(
                        "Yuletide: {0} bottom is at y {1:0.00}; the pivot should be on the ground under the runners",
                        d.Model, m.Bounds.min.y));

                // Defaults are derived from the already scaled bounds, so they need no scaling of
                // their own; warn true reports what was filled in.
                FillDefaults(d, m, true);
                Logger.LogInfo(string.Format("Yuletide: {0} uses the sleigh model {1} ({2} tris, size {3})",
                    d.Prefab, m.Source, tris, m.Bounds.size));
                return m;
            }

            m.IsUser = false;
            m.Source = "placeholder piece_" + d.Placeholder;
            // Placeholder box 1.5 wide, 1.1 high and 3.4 long: y runs 0 to 1.1 and z runs -1.3 to
            // 2.1.
            m.Bounds = new Bounds(new Vector3(0f, 0.55f, 0.4f), new Vector3(1.5f, 1.1f, 3.4f));
            // Placeholder anchors are copied as given, without scaling; FillDefaults then fills
            // gaps silently and adds no extra seats, since IsUser is false.
            foreach (var kv in d.PlaceholderAnchors) m.Points[kv.Key] = kv.Value;
            FillDefaults(d, m, false);
            return m;
        }

        private static Texture2D LooseTexture(string dir, string baseName, bool linear)
        {
            // Tried in this order, so a .png wins over a .jpg of the same name; linear is true
            // only for the normal map.
            foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
            {
                string p = Path.Combine(dir, baseName + ext);
                if (File.Exists(p))
                    return EmbeddedAssets.TextureFromBytes(File.ReadAllBytes(p), Path.GetFileName(p), linear);
            }
            return null;
        }

        private static Texture2D EmbeddedTexture(string baseName, bool linear)
        {
            // The embedded lookup tries only .png and .jpg, not .jpeg.
            foreach (string ext in new[] { ".png", ".jpg" })
                if (EmbeddedAssets.Exists(baseName + ext))
                    return EmbeddedAssets.LoadTexture(baseName + ext, baseName, linear);
            return null;
        }

        private static float F(Group g)
        {
            // Invariant culture keeps "1.5" from being read with a comma as decimal separator on
            // other locales.
            return float.Parse(g.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the anchors json into scale, points and collider boxes.
        /// Anchors look like {"name": [x, y, z]}; one object per collider
        /// ({collider_driver_seat: {"center":[x,y,z], "size":[x,y,z]}}).
        /// Point names are stored in lower case.
        /// </summary>
        internal static void ParseAnchors(string text, SleighModel m, string where)
        {
            // Only the first "scale" counts and is floored at 0.01, so 0 or -3 become 0.01;
            // without one, Scale keeps its current value.
            Match ms = ScaleRx.Match(text);
            if (ms.Success) m.Scale = Mathf.Max(0.01f, F(ms.Groups[1]));
            foreach (Match mb in BoxRx.Matches(text))
            {
                // Sizes are made positive, so [-1, 2, -3] becomes [1, 2, 3]; centres keep their
                // signs, and box names keep their case.
                m.Boxes.Add(new SleighBox
                {
                    Name = mb.Groups[1].Value,
                    Center = new Vector3(F(mb.Groups[2]), F(mb.Groups[3]), F(mb.Groups[4])),
                    Size = new Vector3(Mathf.Abs(F(mb.Groups[5])), Mathf.Abs(F(mb.Groups[6])), Mathf.Abs(F(mb.Groups[7])))
                });
            }
            foreach (Match mp in PointRx.Matches(text))
            {
                // Lower-casing merges keys across case, so "Seat_Driver" and "seat_driver" share
                // one entry and the later match wins.
                string key = mp.Groups[1].Value.ToLowerInvariant();
                if (key == "center" || key == "size") continue; // box internals, not points
                m.Points[key] = new Vector3(F(mp.Groups[2]), F(mp.Groups[3]), F(mp.Groups[4]));
            }
            Logger.LogInfo(string.Format("Yuletide: {0}: {1} anchors, {2} colliders", where, m.Points.Count, m.Boxes.Count));
        }

        /// <summary>Missing seat/runner/hitch points get sane defaults from the mesh bounds.</summary>
        private static void FillDefaults(SleighDef d, SleighModel m, bool warn)
        {
            Bounds b = m.Bounds;
            float span = b.size.z;
            float width = b.size.x;
            // 35% up the bounds, clamped to 0.3–0.7: bounds from y 0 to 1.1 give 0.385, while a
            // 3-high mesh gives 0.7.
            float topY = Mathf.Clamp(b.min.y + b.size.y * 0.35f, 0.3f, 0.7f);
            var missing = new List<string>();
            // Writes only absent points, so authored anchors always win, and records each filled
            // key for the single warning at the end.
            void Need(string key, Vector3 def)
            {
                if (m.Points.ContainsKey(key)) return;
                m.Points[key] = def;
                missing.Add(key);
            }
            Need("seat_driver", new Vector3(0f, topY, b.center.z + span * 0.1f));
            // Read back after Need, so an authored driver seat, not the default, positions the
            // extra seats.
            Vector3 drv = m.Points["seat_driver"];
            // A user model with Seats 4 gets seat_1 to seat_3; Seats 0 or 1, or a placeholder,
            // gets none.
            int rows = m.IsUser ? Mathf.Max(0, d.Seats - 1) : 0;
            for (int i = 1; i <= rows; i++)
            {
                float side = i % 2 == 1 ? -1f : 1f;
                // Odd seats go left, even right, at most 0.35 off centre; (i + 1) / 2 is integer
                // division, so seats 1 and 2 share a row 0.65 behind the driver and seat 3 sits
                // 1.3 behind.
                Need("seat_" + i, new Vector3(side * Mathf.Min(0.35f, width * 0.25f), drv.y, drv.z - 0.65f * ((i + 1) / 2)));
            }
            Need("chest_area", new Vector3(0f, topY + 0.15f, b.min.z + span * 0.2f));
            // Hitch at the max-z end of the bounds at a fixed height of 0.6; runners at 42% of the
            // width each side, at y 0.
            Need("hitch_point", new Vector3(0f, 0.6f, b.max.z));
            Need("runner_l", new Vector3(-0.42f * width, 0f, b.center.z));
            Need("runner_r", new Vector3(0.42f * width, 0f, b.center.z));
            if (warn && missing.Count > 0)
                Logger.LogWarning("Yuletide: " + d.Model + ": no " + string.Join(", ", missing)
                    + " in the model; using defaults from its bounds");
        }

        /// <summary>
        /// One mesh with the body material. A child with no collider, so clicks
        /// still reach the piece's own box.
        /// </summary>
        public static void AttachBody(GameObject prefab, SleighModel m)
        {
            // Prefers a material whose shader name contains "Piece", then any non-null one, then
            // Standard; copying it with new Material leaves the prefab's own material unchanged.
            Material src = prefab.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null && x.shader != null && x.shader.name.Contains("Piece"))
                ?? prefab.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(x => x != null);
            Material mat = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
            mat.name = prefab.name + "_sleigh_mat";
            PieceBody.SetUpPieceMaterial(mat);
            // _Cull 0 turns back-face culling off on shaders that expose it, so both faces of the
            // mesh render.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f); // authored two-sided
            if (m.Albedo != null) mat.mainTexture = m.Albedo;
            if (mat.HasProperty("_BumpMap"))
            {
                // Set even when Normal is null, which clears any normal map copied from the source
                // material; the keyword is enabled only for a real one.
                mat.SetTexture("_BumpMap", m.Normal);
                if (m.Normal != null) mat.EnableKeyword("_NORMALMAP");
            }
            // Black emission removes any glow carried over from the copied material.
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);

            // Same layer as the prefab and no collider, so clicks reach the piece's own box.
            var visual = new GameObject("YuleSleighModel") { layer = prefab.layer };
            visual.transform.SetParent(prefab.transform, false);
            // The mesh keeps its raw units, so the child is scaled by m.Scale to match the bounds
            // and anchors already scaled in Load.
            visual.transform.localScale = Vector3.one * m.Scale;
            var mf = visual.AddComponent<MeshFilter>();
            mf.sharedMesh = m.Mesh;
            var mr = visual.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
        }
    }
}
