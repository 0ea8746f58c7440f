/*
 * Builds the festive building pieces and registers them on the hammer under the Festive category.
 * Register calls Add once per piece; Add clones a game piece, strips behaviours whose type name
 * contains "Seasonal", applies a model, then runs a prep callback that rebuilds colliders, lights
 * and components, then an after callback that sets comfort. Only then does Add render an icon and
 * register the piece. BindConfig must run before InYuleWindow can read the configured window.
 * BindAltarBoss fills in the altar's boss only when both the altar piece and the Krampus creature
 * prefab can be found.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide;
using Yuletide.Util;

namespace Yuletide.Pieces
{
    internal static class Decorations
    {
        /// <summary>
        /// Created by BindConfig and null until then; this class binds it but never reads it.
        /// </summary>
        internal static ConfigEntry<bool> StockingsYuleOnly;
        /// <summary>
        /// Window text parsed by InYuleWindow; while this is still null, the read throws and the
        /// fallback window of December 1 to January 6 is used.
        /// </summary>
        internal static ConfigEntry<string> YuleWindow;

        // Door layout of the advent calendar; rows: { day, x, meshCenterY }.
        private static readonly float[,] DoorMap = new float[,]
        {
            { 12, 0.36f, 1.10f }, { 18, 0.12f, 1.10f }, { 1, -0.12f, 1.10f }, { 15, -0.36f, 1.10f },
            { 20, 0.36f, 0.928f }, { 2, 0.12f, 0.928f }, { 22, -0.12f, 0.928f }, { 5, -0.36f, 0.928f },
            { 10, 0.36f, 0.756f }, { 17, 0.12f, 0.756f }, { 8, -0.12f, 0.756f }, { 23, -0.36f, 0.756f },
            { 3, 0.36f, 0.584f }, { 4, 0.12f, 0.584f }, { 9, -0.12f, 0.584f }, { 19, -0.36f, 0.584f },
            { 21, 0.36f, 0.412f }, { 6, 0.12f, 0.412f }, { 14, -0.12f, 0.412f }, { 13, -0.36f, 0.412f },
            { 24, 0.36f, 0.240f }, { 16, 0.12f, 0.240f }, { 11, -0.12f, 0.240f }, { 7, -0.36f, 0.240f }
        };
        /// <summary>
        /// Local z of the door hinge line, shared by all 24 advent doors: AdventDoors uses it as
        /// the z of each hinge pivot, together with a door's x + 0.10 and its DoorMap y.
        /// </summary>
        internal const float DoorPlaneZ = 0.182f;

        /// <summary>
        /// Local position of the swinging lantern's pivot at the end of the lamp post arm; LampPost
        /// places the pivot here and parents the swing model and light under it.
        /// </summary>
        internal static readonly Vector3 LampPostPivot = new Vector3(-0.577f, 2.194f, 0.001f);
        /// <summary>
        /// Pivot of the paint can swing; PaintTrap places the pivot here and offsets the can model
        /// by its negation, so the model keeps its modelled position at rest.
        /// </summary>
        internal static readonly Vector3 PaintPivot = new Vector3(0f, 2.10f, 0.85f);

        /// <summary>
        /// Must run before Register and before any InYuleWindow call, because both entries stay
        /// null until it does.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            StockingsYuleOnly = config.Bind("Decorations", "StockingsOnlyDuringYule", false,
                "Santa fills stockings each morning only inside the festive window (YuleWindow), instead of all year.");
            // Each side is MM-DD; a start later than the end means the window wraps across the new
            // year.
            YuleWindow = config.Bind("Decorations", "YuleWindow", "12-01..01-06",
                "The festive window by real-world date, MM-DD..MM-DD (may wrap over the new year).");
        }

        /// <summary>
        /// Each Add call is independent: a failure is logged inside Add and the remaining pieces
        /// are still registered.
        /// </summary>
        public static void Register()
        {
            // Default crafting station; the hearth, altar and lanterns name their own station
            // instead.
            string bench = CraftingStations.Workbench;
            Creatures.MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 1f, 1.1f, 0.7f);

            // ---- Decorations ----
            Add("YuleWreath", "piece_walltorch", "wreath", "wreath", bench, Wall,
                Comfort(1, (Piece.ComfortGroup)9),
                Req("FirCone", 4), Req("Raspberry", 5));

            // Every stocking clones the wall torch so it mounts on walls; Stocking then removes
            // the torch parts and turns the piece into a small container.
            Add("YuleStocking", "piece_walltorch", "stocking_valknut", "stocking", bench,
                p => Stocking(p, "stocking"), Comfort(1, (Piece.ComfortGroup)8),
                Req("LeatherScraps", 2), Req("Raspberry", 2), Req("YuleWool", 1));
            Add("YuleStockingStag", "piece_walltorch", "stocking_stag", "stocking_stag", bench,
                p => Stocking(p, "stocking_stag"), Comfort(1, (Piece.ComfortGroup)8),
                Req("LeatherScraps", 2), Req("Blueberries", 2), Req("YuleWool", 1));
            Add("YuleStockingSnowflake", "piece_walltorch", "stocking_snowflake", "stocking_snowflake", bench,
                p => Stocking(p, "stocking_snowflake"), Comfort(1, (Piece.ComfortGroup)8),
                Req("LeatherScraps", 2), Req("Dandelion", 2), Req("YuleWool", 1));
            Add("YuleStockingTree", "piece_walltorch", "stocking_tree", "stocking_tree", bench,
                p => Stocking(p, "stocking_tree"), Comfort(1, (Piece.ComfortGroup)8),
                Req("LeatherScraps", 2), Req("FirCone", 2), Req("YuleWool", 1));

            // Comfort is applied inside prep here, so after is null.
            Add("YuleSnowman", "piece_gift1", "snowman2", "snowman", bench, p =>
            {
                // Match the collider to the scaled visual: belly, torso, head.
                Boxes(p,
                    new Bounds(new Vector3(-0.02f, 0.33f, 0f), new Vector3(0.92f, 0.66f, 0.90f)),
                    new Bounds(new Vector3(0f, 0.98f, 0f), new Vector3(0.66f, 0.64f, 0.60f)),
                    new Bounds(new Vector3(0f, 1.52f, -0.02f), new Vector3(0.44f, 0.46f, 0.42f)));
                Comfort(1, (Piece.ComfortGroup)8)(p);
            }, null, Req("Stone", 10), Req("Carrot", 1), Req("Coal", 2));

            // Tight collider around the visual.
            Add("YuleNutcracker", "piece_gift1", "nutcracker", "nutcracker", bench, p =>
            {
                Boxes(p, new Bounds(new Vector3(0.03f, 0.78f, 0f), new Vector3(0.42f, 1.50f, 0.36f)));
                Comfort(1, (Piece.ComfortGroup)8)(p);
            }, null, Req("FineWood", 5), Req("Resin", 2), Req("Raspberry", 2));

            // Cloned from the wooden chest, but Advent removes the chest's Container and adds the
            // calendar behaviour and the hinged doors.
            Add("YuleAdventCalendar", "piece_chest_wood", "advent", "advent", bench,
                Advent, Comfort(1, (Piece.ComfortGroup)8),
                Req("Wood", 10), Req("Resin", 2), Req("YuleCandyCane", 2));

            // The tree uses a comfort group of None, unlike the other decorations, which cast a
            // numeric group.
            Add("YuleTree", "piece_xmastree", "tree2", "tree", bench, Tree,
                Comfort(2, Piece.ComfortGroup.None),
                Req("FineWood", 10), Req("Resin", 5), Req("Bronze", 2));

            // ---- Mistletoe / lanterns / hanging ----
            string ceilingHost = PrefabManager.Cache.GetPrefab<GameObject>("piece_mistletoe") != null
                ? "piece_mistletoe" : "piece_brazierceiling01";
            // The ceiling host was chosen just above: piece_mistletoe when the cache has it,
            // otherwise the ceiling brazier. The empty model string makes Add skip its own model
            // step, because Mistletoe applies the model under a swaying pivot.
            Add("YuleMistletoe", ceilingHost, "", "mistletoe", bench, Mistletoe,
                null, Req("Dandelion", 3), Req("Raspberry", 2), Req("LeatherScraps", 1));

            Add("YuleNutcrackerViking", "piece_gift1", "nutcracker_viking", "nutcracker_viking", bench,
                NutcrackerViking, Comfort(1, (Piece.ComfortGroup)8),
                Req("FineWood", 10), Req("Iron", 2), Req("Resin", 4));
            // after is null here, so the piece keeps the comfort values of the cloned gift.
            Add("YulePaintCanTrap", "piece_gift1", "paintcantrap", "paintcantrap", bench, PaintTrap,
                null, Req("Wood", 8), Req("IronNails", 6), Req("Resin", 3));
            Add("YuleGarland", "piece_xmasgarland", "garland", "garland", bench, null,
                Comfort(1, (Piece.ComfortGroup)9), Req("FirCone", 5), Req("YuleCandyCane", 1));
            // Add skips its model step for any model starting with "giftchest"; GiftChest applies
            // the model itself after it has read the chest's Container.
            Add("YuleGiftChest", "piece_chest_wood", "giftchest", "giftchest", bench,
                p => GiftChest(p, "giftchest", 6, 2, new Vector3(1.32f, 0.86f, 0.75f)),
                null, Req("FineWood", 8), Req("YuleWool", 2), Req("Silver", 1));
            Add("YuleGiftChestLarge", "piece_chest", "giftchestlarge", "giftchestlarge", bench,
                p => GiftChest(p, "giftchestlarge", 6, 4, new Vector3(1.66f, 1.0f, 0.96f)),
                null, Req("FineWood", 12), Req("YuleWool", 4), Req("Silver", 2));
            // KeepParticles turns the cloned hearth's particle renderers back on.
            Add("YuleLogHearth", "hearth", "hearth", "yuleloghearth", CraftingStations.Stonecutter,
                KeepParticles, Comfort(2, Piece.ComfortGroup.Fire),
                Req("Stone", 20), Req("Silver", 2), Req("FineWood", 10));
            Add("YuleLanternPost", "piece_gift1", "lanternpost", "lanternpost", CraftingStations.Forge,
                LampPost, Comfort(1, (Piece.ComfortGroup)10),
                Req("Wood", 8), Req("Stone", 6), Req("Bronze", 1), Req("Resin", 2));
            // Like the mistletoe, this uses the ceiling host and an empty model, so HangingLantern
            // places the model on a pivot.
            Add("YuleLanternHang", ceilingHost, "", "lanternhang", CraftingStations.Forge,
                HangingLantern, Comfort(1, (Piece.ComfortGroup)10),
                Req("Bronze", 1), Req("Resin", 2));
            // The boss prefab is missing at this point; BindAltarBoss sets it later.
            Add("YuleKrampusAltar", "piece_gift1", "krampusaltar", "krampusaltar", CraftingStations.Stonecutter,
                KrampusAltar, null, Req("Grausten", 20), Req("FlametalNew", 4), Req("Coal", 10), Req("Chain", 4));
            // Cloned from the garland; Aurora adds three colour-cycling point lights.
            Add("YuleAuroraLights", "piece_xmasgarland", "aurora", "auroralights", bench,
                Aurora, Comfort(1, (Piece.ComfortGroup)9), Req("Eitr", 2), Req("Crystal", 2));
        }

        // ---------------- helpers ----------------
        private static RequirementConfig Req(string item, int amount)
        {
            // Fixed amount with no per-level increase; the resources are flagged to be recovered
            // when the piece is removed.
            return new RequirementConfig(item, amount, 0, true);
        }

        /// <summary>
        /// Returns a deferred setter, so the values are written into the prefab's Piece only when
        /// Add (or a prep callback) invokes it.
        /// </summary>
        private static Action<GameObject> Comfort(int comfort, Piece.ComfortGroup group)
        {
            return p =>
            {
                Piece piece = p.GetComponent<Piece>();
                // A prefab without a Piece is left unchanged rather than failing.
                if (piece == null) return;
                piece.m_comfort = comfort;
                piece.m_comfortGroup = group;
            };
        }

        /// <summary>
        /// The order is fixed: clone, strip seasonal behaviours, apply the model, run prep, run
        /// after, render the icon, register. The icon therefore shows the final geometry. Any
        /// exception is logged with the piece name, and that piece is skipped.
        /// </summary>
        private static void Add(string name, string cloneFrom, string model, string key, string station,
            Action<GameObject> prep, Action<GameObject> after, params RequirementConfig[] reqs)
        {
            try
            {
                // Name and description are localisation tokens built from key, e.g. key "tree"
                // gives $piece_yule_tree and $piece_yule_tree_desc.
                PieceConfig cfg = new PieceConfig
                {
                    Name = "$piece_yule_" + key,
                    Description = "$piece_yule_" + key + "_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = "Festive",
                    CraftingStation = station,
                    Requirements = reqs
                };
                CustomPiece piece = new CustomPiece(name, cloneFrom, cfg);
                // A missing source prefab is logged and the piece is not registered.
                if (piece.PiecePrefab == null)
                {
                    Jotunn.Logger.LogError(name + ": vanilla piece " + cloneFrom + " not found");
                    return;
                }

                GameObject prefab = piece.PiecePrefab;
                // strip seasonal behaviours from the clone
                foreach (MonoBehaviour comp in prefab.GetComponents<MonoBehaviour>()
                             .Where(c => c != null && c.GetType().Name.Contains("Seasonal")).ToArray())
                {
                    // The list is snapshotted with ToArray before anything is destroyed; null
                    // entries are skipped.
                    UnityEngine.Object.DestroyImmediate(comp);
                }

                // An empty model means prep places the model itself, and gift chests apply theirs
                // inside GiftChest.
                if (model.Length > 0 && !model.StartsWith("giftchest"))
                    PieceBody.Apply(prefab, model, null, null, true);

                // prep runs before after, so comfort settings are applied to the finished prefab.
                // A null callback is skipped.
                if (prep != null) prep(prefab);
                if (after != null) after(prefab);

                // Rendered only after prep has reshaped the prefab, so the icon matches the final
                // look.
                GingerbreadSet.RenderIcon(piece);
                PieceManager.Instance.AddPiece(piece);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError(name + ": could not add decoration. " + e);
            }
        }

        /// <summary>
        /// Replaces the cloned collision with the given boxes, each expressed in the prefab's local
        /// space.
        /// </summary>
        private static void Boxes(GameObject prefab, params Bounds[] boxes)
        {
            // Includes inactive children. Trigger colliders are kept, so only the solid shape
            // changes.
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)
                         .Where(c => !c.isTrigger).ToArray())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // Gives the colliders unique names: yule_collider0, yule_collider1 and so on, in
            // argument order.
            int i = 0;
            foreach (Bounds b in boxes)
            {
                // Takes the prefab's layer so the new colliders collide the same way the cloned
                // ones did.
                GameObject go = new GameObject("yule_collider" + (i++)) { layer = prefab.layer };
                // Parenting without keeping world position leaves the child at the prefab origin,
                // so each box's center is relative to the piece.
                go.transform.SetParent(prefab.transform, false);
                BoxCollider bc = go.AddComponent<BoxCollider>();
                bc.center = b.center;
                bc.size = b.size;
            }
        }

        /// <summary>
        /// Reduces a cloned wall torch (or other host) to a plain mount: removes its Fireplace and
        /// every child holding a light, particles or audio, or whose name marks it as an
        /// enabled/disabled state, smoke or fire.
        /// </summary>
        private static void Wall(GameObject prefab)
        {
            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            if (fireplace != null) UnityEngine.Object.DestroyImmediate(fireplace);

            // The transforms are snapshotted first. Destroying a parent also destroys its
            // children, so later entries can already be gone; the null test skips them.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true).ToArray())
            {
                // The root itself is never destroyed.
                if (t == null || t == prefab.transform) continue;
                if (t.GetComponent<Light>() != null || t.GetComponent<ParticleSystem>() != null
                    || t.GetComponent<AudioSource>() != null || t.name.StartsWith("_enabled")
                    || t.name.StartsWith("_disabled") || t.name.Contains("Smoke") || t.name.Contains("fire"))
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }

        /// <summary>
        /// Turns a cleaned wall piece into a 2x1 storage container that also carries the
        /// StockingFill behaviour.
        /// </summary>
        private static void Stocking(GameObject prefab, string key)
        {
            // Wall runs first, so the torch's fire, light and sound children are gone before the
            // collider and container are added.
            Wall(prefab);
            Boxes(prefab, new Bounds(new Vector3(-0.095f, 0.25f, 0f), new Vector3(0.2f, 0.6f, 0.4f)));
            // copy the serialized settings of the wooden chest's Container
            GameObject chestSource = PrefabManager.Cache.GetPrefab<GameObject>("piece_chest_wood");
            // When the wooden chest is not in the cache, src is null and the new Container keeps
            // its defaults apart from the overrides below.
            Container src = chestSource == null ? null : chestSource.GetComponent<Container>();
            Container c = prefab.AddComponent<Container>();
            // Copies every instance field not marked NonSerialized, skipping compiler-generated
            // backing fields (names starting with "<"). Reference fields end up pointing at the
            // same objects the chest uses, which is why the object references are replaced below.
            if (src != null)
                foreach (System.Reflection.FieldInfo f in typeof(Container).GetFields(
                             System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                             | System.Reflection.BindingFlags.NonPublic))
                    if (!f.IsNotSerialized && !f.Name.StartsWith("<")) f.SetValue(c, f.GetValue(src));
            // These overrides run after the copy, so they win over the chest's values.
            c.m_name = "$piece_yule_" + key;
            c.m_width = 2;
            c.m_height = 1;
            // Starts empty, so a new stocking holds no default items.
            c.m_defaultItems = new DropTable();
            // Empty children under the stocking stand in as the open and closed objects, replacing
            // the chest's own.
            c.m_open = MakeDummy(prefab, "open");
            c.m_closed = MakeDummy(prefab, "closed");
            // Cleared so the container does not use references copied from the chest.
            c.m_rootObjectOverride = null;
            c.m_wagon = null;
            c.m_destroyedLootPrefab = src != null ? src.m_destroyedLootPrefab : null;
            // Added after the Container is fully set up.
            prefab.AddComponent<StockingFill>();
        }

        /// <summary>
        /// Creates an empty child named yule_&lt;name&gt; at the prefab origin.
        /// </summary>
        private static GameObject MakeDummy(GameObject prefab, string name)
        {
            GameObject go = new GameObject("yule_" + name);
            go.transform.SetParent(prefab.transform, false);
            return go;
        }

        /// <summary>
        /// The order matters: the chest's Container is removed first, so the calendar is no longer
        /// storage, then the collider, then the doors, then the calendar behaviour.
        /// </summary>
        private static void Advent(GameObject prefab)
        {
            Container c = prefab.GetComponent<Container>();
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
            // One box 1.0 wide, 1.6 tall and 0.4 deep, with its bottom at the piece origin.
            Boxes(prefab, new Bounds(new Vector3(0f, 0.8f, 0f), new Vector3(1.0f, 1.6f, 0.4f)));
            AdventDoors(prefab);
            prefab.AddComponent<AdventCalendar>();
        }

        // Re-enable all particle renderers on the prefab.
        private static void KeepParticles(GameObject prefab)
        {
            // Includes inactive children; the renderers are only enabled, never added.
            foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                r.enabled = true;
        }

        // The door model is one combined mesh, split by position into 24 child
        // objects with pivots at the hinge lines (door_x + 0.10, door center y).
        private static void AdventDoors(GameObject prefab)
        {
            // The doors model is applied without the final flag that Add passes, then split below
            // and destroyed.
            PieceBody.Apply(prefab, "advent_doors", null, null, false);
            // Looks up the child holding the doors mesh; without it the calendar is left with no
            // doors.
            Transform body = prefab.transform.Find("YulePieceBody_advent_doors");
            MeshFilter mf = body == null ? null : body.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
            {
                Jotunn.Logger.LogWarning("Yuletide: advent doors model missing");
                return;
            }

            Mesh src = mf.sharedMesh;
            // All door slices share the original material.
            Material material = body.GetComponent<MeshRenderer>().sharedMaterial;
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;
            Vector2[] uv = src.uv;
            int[] tris = src.triangles;
            // 24 rows, so 24 doors.
            int doorCount = DoorMap.GetLength(0);

            // assign each triangle to the nearest door by its face center
            System.Collections.Generic.List<int>[] doorTris = new System.Collections.Generic.List<int>[doorCount];
            for (int d = 0; d < doorCount; d++) doorTris[d] = new System.Collections.Generic.List<int>();
            // Each triangle goes to the door whose DoorMap x/y lies closest to the triangle's
            // centroid in the XY plane; z is ignored. The comparison uses squared distance, which
            // picks the same door as true distance. On a tie the earlier row wins because the test
            // is strict.
            for (int i = 0; i < tris.Length; i += 3)
            {
                // A triangle with centroid (0.30, 1.05) is nearest row 0 (day 12, x 0.36, y 1.10)
                // at 0.0036 + 0.0025 = 0.0061.
                Vector3 center = (verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) / 3f;
                int best = 0;
                float bestDist = float.MaxValue;
                for (int d = 0; d < doorCount; d++)
                {
                    float dx = center.x - DoorMap[d, 1];
                    float dy = center.y - DoorMap[d, 2];
                    float dist = dx * dx + dy * dy;
                    if (dist < bestDist) { bestDist = dist; best = d; }
                }
                doorTris[best].Add(tris[i]);
                doorTris[best].Add(tris[i + 1]);
                doorTris[best].Add(tris[i + 2]);
            }

            // Builds one mesh per door with its own compact vertex list.
            for (int d = 0; d < doorCount; d++)
            {
                // hinge pivot on the door plane
                Vector3 hinge = new Vector3(DoorMap[d, 1] + 0.1f, DoorMap[d, 2], DoorPlaneZ);
                System.Collections.Generic.Dictionary<int, int> remap = new System.Collections.Generic.Dictionary<int, int>();
                System.Collections.Generic.List<Vector3> vs = new System.Collections.Generic.List<Vector3>();
                System.Collections.Generic.List<Vector3> ns = new System.Collections.Generic.List<Vector3>();
                System.Collections.Generic.List<Vector2> us = new System.Collections.Generic.List<Vector2>();
                System.Collections.Generic.List<int> ts = new System.Collections.Generic.List<int>();
                foreach (int src0 in doorTris[d])
                {
                    // remap makes a vertex that several triangles of the same door use appear
                    // once. A vertex shared with another door is copied into each door's list.
                    if (!remap.TryGetValue(src0, out int idx))
                    {
                        idx = vs.Count;
                        remap[src0] = idx;
                        // Vertices are stored relative to the hinge, and the door object sits at
                        // the hinge, so the door shows in its modelled place at rest and rotating
                        // the door turns it about the hinge.
                        vs.Add(verts[src0] - hinge);
                        // If the source has fewer normals or UVs than vertices, forward and zero
                        // are used instead.
                        ns.Add(normals.Length > src0 ? normals[src0] : Vector3.forward);
                        us.Add(uv.Length > src0 ? uv[src0] : Vector2.zero);
                    }
                    ts.Add(idx);
                }

                // Names carry the day, not the row index: row 0 becomes YuleAdventDoor12.
                Mesh slice = new Mesh { name = "YuleAdventDoor" + (int)DoorMap[d, 0] };
                slice.SetVertices(vs);
                slice.SetNormals(ns);
                slice.SetUVs(0, us);
                slice.SetTriangles(ts, 0);
                slice.RecalculateBounds();
                slice.RecalculateTangents();

                // The hinge for row 0 (day 12) is (0.46, 1.10, 0.182): x 0.36 + 0.10, y 1.10, z
                // DoorPlaneZ.
                GameObject door = new GameObject("yule_door_" + (int)DoorMap[d, 0]) { layer = prefab.layer };
                door.transform.SetParent(prefab.transform, false);
                door.transform.localPosition = hinge;
                // The mesh sits on a separate child at zero offset under the hinge object, so
                // rotating the hinge swings it.
                GameObject visual = new GameObject("mesh") { layer = prefab.layer };
                visual.transform.SetParent(door.transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = slice;
                visual.AddComponent<MeshRenderer>().sharedMaterial = material;
            }

            // The combined doors mesh is removed once all 24 slices exist.
            UnityEngine.Object.DestroyImmediate(body.gameObject);
            Jotunn.Logger.LogInfo("Yuletide: advent calendar doors split into " + doorCount
                + " hinged doors (" + (tris.Length / 3) + " triangles)");
        }

        // The tree keeps its own renderers; each of the 6 light-group meshes gets a
        // cloned emissive material, and existing lights cycle through colours.
        private static void Tree(GameObject prefab)
        {
            // Keeps the cloned tree's particle renderers on before the colliders and lights are
            // rebuilt.
            KeepParticles(prefab);
            // trunk base, lower canopy and crown
            Boxes(prefab,
                new Bounds(new Vector3(0f, 0.17f, 0f), new Vector3(1.4f, 0.34f, 1.4f)),
                new Bounds(new Vector3(0f, 0.90f, 0f), new Vector3(1.15f, 1.10f, 1.15f)),
                new Bounds(new Vector3(0f, 1.95f, 0f), new Vector3(0.6f, 1.60f, 0.6f)));

            // Add applied the "tree2" model, which is looked up here to borrow its material.
            Transform body = prefab.transform.Find("YulePieceBody_tree2");
            Material canopyMat = body == null ? null : body.GetComponent<MeshRenderer>().sharedMaterial;
            // Without the glow mask, the emission map falls back to the canopy's main texture.
            Texture2D glowMask = EmbeddedAssets.Exists("piece_tree2_glowmask.jpg")
                ? EmbeddedAssets.LoadTexture("piece_tree2_glowmask.jpg", "YuleTree_glowmask", false) : null;
            int groups = 0;
            // Light files 0 to 5 are optional; a missing file, or a missing canopy material, skips
            // that group. groups counts only the groups built.
            for (int i = 0; i < 6; i++)
            {
                string lightFile = "piece_tree2_light" + i + ".ymsh.gz";
                if (canopyMat == null || !EmbeddedAssets.Exists(lightFile)) continue;
                // Each group gets its own copy of the canopy material, so the group's emission can
                // change without affecting the canopy or other groups.
                Material lightMat = new Material(canopyMat) { name = "YuleTree_light" + i };
                if (lightMat.HasProperty("_EmissionColor"))
                {
                    lightMat.EnableKeyword("_EMISSION");
                    if (lightMat.HasProperty("_EmissionMap"))
                        lightMat.SetTexture("_EmissionMap", (Texture)(glowMask ?? canopyMat.mainTexture));
                    lightMat.SetColor("_EmissionColor", Color.white);
                    lightMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }
                GameObject go = new GameObject("yule_tree_light" + i) { layer = prefab.layer };
                go.transform.SetParent(prefab.transform, false);
                // The group mesh is given the same name as its material.
                go.AddComponent<MeshFilter>().sharedMesh = EmbeddedAssets.LoadMesh(lightFile, "YuleTree_light" + i);
                go.AddComponent<MeshRenderer>().sharedMaterial = lightMat;
                groups++;
            }
            // Added after the light groups exist.
            prefab.AddComponent<TreeTwinkle>();
            Jotunn.Logger.LogInfo("Yuletide: Yule tree has " + groups + " twinkling light groups");

            // Only lights that came with the cloned tree are affected: each gets a warm base
            // colour and a cycle through four colours.
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = new Color(1f, 0.75f, 0.45f);
                YuleLightCycle cyc = light.gameObject.AddComponent<YuleLightCycle>();
                cyc.Colors = new[] { new Color(1f, 0.35f, 0.25f), new Color(0.4f, 1f, 0.45f),
                    new Color(1f, 0.8f, 0.35f), new Color(0.45f, 0.6f, 1f) };
            }
        }

        /// <summary>
        /// Two boxes: a base plinth and a tall body.
        /// </summary>
        private static void NutcrackerViking(GameObject prefab)
        {
            Boxes(prefab,
                new Bounds(new Vector3(0f, 0.15f, -0.05f), new Vector3(0.64f, 0.30f, 0.50f)),
                new Bounds(new Vector3(0.02f, 1.10f, 0f), new Vector3(0.46f, 1.60f, 0.40f)));
            // one flickering light per lantern
            foreach (float lx in new[] { -0.29f, 0.29f })
            {
                GameObject go = new GameObject("yule_lantern_light") { layer = prefab.layer };
                go.transform.SetParent(prefab.transform, false);
                // Lights sit at x = -0.29 and 0.29, one per lantern on the model.
                go.transform.localPosition = new Vector3(lx, 0.40f, -0.02f);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.62f, 0.28f);
                light.range = 2.6f;
                light.intensity = 0.9f;
                light.shadows = LightShadows.None;
                go.AddComponent<YuleFlicker>();
            }
        }

        /// <summary>
        /// The cloned host's visuals are hidden rather than destroyed.
        /// </summary>
        private static void Mistletoe(GameObject prefab)
        {
            // Hide the cloned visuals and stop their animation; the model hangs
            // from a pivot that sways.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Animators are disabled so the host's animation does not move anything.
            foreach (Animator a in prefab.GetComponentsInChildren<Animator>(true)) a.enabled = false;
            // Wall removes the host's lights, particles, audio and fire children.
            Wall(prefab);
            GameObject pivot = new GameObject("yule_mistletoe_pivot") { layer = prefab.layer };
            pivot.transform.SetParent(prefab.transform, false);
            // The model is placed under the pivot, so MistletoeSway can swing it by rotating the
            // pivot.
            PieceBody.Apply(prefab, "mistletoe", pivot.transform, null, false);
            // leaf bundle + the ceiling attach block
            Boxes(prefab,
                new Bounds(new Vector3(0.02f, -0.34f, 0.02f), new Vector3(0.30f, 0.42f, 0.16f)),
                new Bounds(new Vector3(0f, -0.07f, 0f), new Vector3(0.06f, 0.14f, 0.06f)));
            // Boxes runs after the model is placed, so any non-trigger collider under the prefab
            // at that point, including under the pivot, is replaced by the two boxes. Their
            // negative y hangs them below the ceiling mount.
            prefab.AddComponent<MistletoeSway>();
        }

        /// <summary>
        /// Reuses the cloned chest's Container for a gift chest of w by h slots, and attaches the
        /// lid models to the chest's open and closed objects.
        /// </summary>
        private static void GiftChest(GameObject prefab, string model, int w, int h, Vector3 size)
        {
            // Read before the model is applied; a prefab without a Container only gets the model
            // and the collider.
            Container src = prefab.GetComponent<Container>();
            PieceBody.Apply(prefab, model, null, null, true);
            if (src != null)
            {
                // Width and height set the grid size: 6x2 for the small chest and 6x4 for the
                // large one.
                src.m_width = w;
                src.m_height = h;
                // The model name doubles as the localisation key, e.g. $piece_yule_giftchest.
                src.m_name = "$piece_yule_" + model;
                // piece-space lid pivots
                if (src.m_closed != null)
                    PieceBody.Apply(prefab, model + "_lid", Unparent(src.m_closed.transform), null, false);
                // The lid models are parented under piece-space helpers, so they keep their
                // modelled placement while following the open or closed object.
                if (src.m_open != null)
                    PieceBody.Apply(prefab, model + "_lidopen", Unparent(src.m_open.transform), null, false);
            }
            // The box is centred at half its height so its bottom sits on the origin: for the
            // small chest, size y 0.86 gives center y 0.43, spanning 0 to 0.86.
            Boxes(prefab, new Bounds(new Vector3(0f, size.y / 2f, 0f), size));
        }

        // A child of t that cancels t's local transform, so models placed under it
        // sit in piece space while still following t.
        private static Transform Unparent(Transform t)
        {
            // The helper is created under t on t's layer.
            GameObject go = new GameObject("yule_piecespace") { layer = t.gameObject.layer };
            go.transform.SetParent(t, false);
            // The inverse of t's local position, rotation and scale. Its translation column
            // becomes the helper's position, so the helper's origin lands on t's parent's origin.
            Matrix4x4 inverse = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale).inverse;
            go.transform.localPosition = (Vector3)inverse.GetColumn(3);
            // Undoes t's rotation.
            go.transform.localRotation = Quaternion.Inverse(t.localRotation);
            Vector3 scale = t.localScale;
            // Reciprocal scale, e.g. a t scaled 2 gives 0.5. A zero scale axis would divide by
            // zero.
            go.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
            return go.transform;
        }

        /// <summary>
        /// A warm, shadowless point light with flicker, parented under the given pivot so it
        /// follows the pivot's swing.
        /// </summary>
        private static void LanternLight(Transform parent, Vector3 at)
        {
            GameObject go = new GameObject("yule_lantern_light") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.68f, 0.34f);
            // Range 6, wider than the nutcracker's lantern lights at 2.6.
            light.range = 6f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            go.AddComponent<YuleFlicker>();
        }

        /// <summary>
        /// Builds the lamp post: three boxes, a swinging lantern model with its light, and a tuned
        /// MistletoeSway.
        /// </summary>
        private static void LampPost(GameObject prefab)
        {
            // base, mast and arm
            Boxes(prefab,
                new Bounds(new Vector3(0f, 0.17f, 0f), new Vector3(0.9f, 0.34f, 0.8f)),
                new Bounds(new Vector3(0f, 1.47f, 0f), new Vector3(0.22f, 2.26f, 0.22f)),
                new Bounds(new Vector3(-0.36f, 2.34f, 0f), new Vector3(0.74f, 0.12f, 0.12f)));
            // the lantern swings from a pivot at the end of the arm
            GameObject pivot = new GameObject("yule_mistletoe_pivot") { layer = prefab.layer };
            pivot.transform.SetParent(prefab.transform, false);
            // The pivot sits at the end of the arm, which the third box spans from about x -0.73
            // to 0.01.
            pivot.transform.localPosition = LampPostPivot;
            PieceBody.Apply(prefab, "lanternpost_swing", pivot.transform, null, false);
            // The light's offset is relative to the pivot, so it hangs about 0.96 below it and
            // moves with the lantern.
            LanternLight(pivot.transform, new Vector3(0.006f, -0.964f, 0.005f));
            MistletoeSway sway = prefab.AddComponent<MistletoeSway>();
            // These sway values differ from the hanging lantern's (3.7, 0.35, 40).
            sway.Omega = 3.2f; sway.Drive = 0.2f; sway.MaxAngle = 15f;
        }

        /// <summary>
        /// Follows the same steps as Mistletoe but with the lantern model, plus a light and its own
        /// sway tuning.
        /// </summary>
        private static void HangingLantern(GameObject prefab)
        {
            // Hide the cloned visuals; the lantern hangs from a swaying pivot.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Animator a in prefab.GetComponentsInChildren<Animator>(true)) a.enabled = false;
            Wall(prefab);
            GameObject pivot = new GameObject("yule_mistletoe_pivot") { layer = prefab.layer };
            pivot.transform.SetParent(prefab.transform, false);
            PieceBody.Apply(prefab, "lanternhang", pivot.transform, null, false);
            // Lantern body and suspension rod, both below the ceiling mount.
            Boxes(prefab,
                new Bounds(new Vector3(0f, -0.69f, 0f), new Vector3(0.34f, 0.56f, 0.34f)),
                new Bounds(new Vector3(0f, -0.20f, 0f), new Vector3(0.07f, 0.40f, 0.07f)));
            // Under the pivot, so the light swings with the lantern.
            LanternLight(pivot.transform, new Vector3(-0.007f, -0.714f, -0.004f));
            MistletoeSway sway = prefab.AddComponent<MistletoeSway>();
            sway.Omega = 3.7f; sway.Drive = 0.35f; sway.MaxAngle = 40f;
        }

        /// <summary>
        /// Adds three point lights along z that share one colour list.
        /// </summary>
        private static void Aurora(GameObject prefab)
        {
            Color[] colors = { new Color(0.2f, 1f, 0.8f), new Color(0.35f, 1f, 0.35f),
                new Color(0.7f, 0.35f, 1f), new Color(1f, 0.4f, 0.75f) };
            // Each light's index sets its name and its phase offset.
            int i = 0;
            foreach (float z in new[] { -1f, 0f, 1f })
            {
                GameObject go = new GameObject("yule_aurora_light" + i) { layer = prefab.layer };
                go.transform.SetParent(prefab.transform, false);
                go.transform.localPosition = new Vector3(0f, 1.2f, z);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 4.5f;
                light.intensity = 0.9f;
                light.shadows = LightShadows.None;
                // No colour is set on the light here; it only gets the cycle settings.
                YuleLightCycle cyc = go.AddComponent<YuleLightCycle>();
                cyc.Colors = colors;
                // Offsets 0, 1.3 and 2.6 over a 4-second period.
                cyc.Offset = i * 1.3f;
                cyc.Period = 4f;
                i++;
            }
        }

        /// <summary>
        /// Builds the trap's fixed frame, a swinging can, and the PaintCanTrap behaviour with its
        /// sounds and paint burst.
        /// </summary>
        private static void PaintTrap(GameObject prefab)
        {
            // post, base plate and top beam
            Boxes(prefab,
                new Bounds(new Vector3(0f, 1.15f, 0f), new Vector3(0.20f, 2.30f, 0.20f)),
                new Bounds(new Vector3(0f, 0.05f, 0f), new Vector3(0.9f, 0.12f, 0.9f)),
                new Bounds(new Vector3(0f, 2.24f, 0.45f), new Vector3(0.14f, 0.14f, 1.05f)));
            // The can swings about a pivot; its model is placed back in piece space.
            GameObject pivot = new GameObject("yule_can_pivot") { layer = prefab.layer };
            pivot.transform.SetParent(prefab.transform, false);
            pivot.transform.localPosition = PaintPivot;
            GameObject canSpace = new GameObject("yule_can_space") { layer = prefab.layer };
            canSpace.transform.SetParent(pivot.transform, false);
            // Undoes the pivot offset, so the can model stays at its modelled position while it
            // rotates about the pivot.
            canSpace.transform.localPosition = -PaintPivot;
            PieceBody.Apply(prefab, "paintcantrap_can", canSpace.transform, null, false);
            // The swing and hit effect lists are handed to the trap component.
            PaintCanTrap trap = prefab.AddComponent<PaintCanTrap>();
            trap.SwingEffects = Creatures.MobFx.List(
                Creatures.MobFx.Sound("yule_sfx_sack_swing", "sfx_arrow_hit", 0.8f, 0.9f, 1.0f));
            trap.HitEffects = Creatures.MobFx.List(
                Creatures.MobFx.Sound("yule_sfx_paintcan_bonk", "sfx_arrow_hit", 0.95f, 1.05f, 1.0f),
                Creatures.MobFx.Burst("paint_splat", new Color(0.75f, 0.05f, 0.06f), 26,
                    0.07f, 2.4f, 0.9f, 1.2f, 0.2f, false));
        }

        /// <summary>
        /// Builds a summoning altar from a fresh OfferingBowl; the boss prefab is left for
        /// BindAltarBoss.
        /// </summary>
        private static void KrampusAltar(GameObject prefab)
        {
            Boxes(prefab, new Bounds(new Vector3(0f, 0.45f, 0f), new Vector3(1.4f, 0.9f, 0.9f)));
            // Added new, so every value it needs is set explicitly below.
            OfferingBowl bowl = prefab.AddComponent<OfferingBowl>();
            bowl.m_name = "$piece_yule_krampusaltar";
            bowl.m_useItemText = "$piece_yule_krampusaltar_use";
            bowl.m_usedAltarText = "$msg_yule_krampus_summoned";
            bowl.m_cantOfferText = "$msg_cantoffer";
            bowl.m_wrongOfferText = "$msg_offerwrong";
            bowl.m_incompleteOfferText = "$msg_incompleteoffering";
            // Null if the item is not registered when this runs.
            bowl.m_bossItem = ItemManager.Instance.GetItem("YuleNaughtyList")?.ItemDrop;
            bowl.m_bossItems = 1;
            bowl.m_setGlobalKey = "";
            bowl.m_alertOnSpawn = true;
            bowl.m_spawnBossDelay = 6f;
            bowl.m_spawnBossMaxDistance = 25f;
            bowl.m_spawnBossMinDistance = 8f;
            bowl.m_spawnBossMaxYDistance = 12f;
            bowl.m_getSolidHeightMargin = 1000;
            bowl.m_enableSolidHeightCheck = true;
            bowl.m_spawnPointClearingRadius = 3f;
            bowl.m_spawnYOffset = 1f;
            bowl.m_useItemStands = false;
            // make sure the spawn-point collection exists on the added component
            System.Reflection.FieldInfo spawnPointsField =
                typeof(OfferingBowl).GetField("m_spawnPoints");
            // The collection is created only when the field exists and is still null, so an
            // existing one is kept.
            if (spawnPointsField != null && spawnPointsField.GetValue(bowl) == null)
                spawnPointsField.SetValue(bowl, Activator.CreateInstance(spawnPointsField.FieldType));
            // The item spawn point sits 1.2 above the altar.
            GameObject spawnPoint = new GameObject("yule_spawnpoint");
            spawnPoint.transform.SetParent(prefab.transform, false);
            spawnPoint.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            bowl.m_itemSpawnPoint = spawnPoint.transform;
            bowl.m_fuelAddedEffects = Creatures.MobFx.List(
                Creatures.MobFx.Sound("yule_sfx_chain_whip", "sfx_arrow_hit", 0.80f, 0.90f, 1.0f));
            bowl.m_spawnBossStartEffects = Creatures.MobFx.List(
                Creatures.MobFx.Sound("yule_vo_krampus_alert", "sfx_greydwarf_alerted", 0.80f, 0.85f, 1.0f));
            // An empty list rather than null.
            bowl.m_spawnBossDoneffects = new EffectList();
            // glowing coal light on top of the altar
            GameObject coal = new GameObject("yule_coal_light") { layer = prefab.layer };
            coal.transform.SetParent(prefab.transform, false);
            coal.transform.localPosition = new Vector3(0f, 0.9f, 0.15f);
            Light light = coal.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.35f, 0.1f);
            light.range = 5f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
        }

        // Bind the boss prefab once Krampus exists.
        internal static void BindAltarBoss()
        {
            // Lookups by registered names; either one can be missing.
            GameObject piece = PieceManager.Instance.GetPiece("YuleKrampusAltar")?.PiecePrefab;
            OfferingBowl bowl = piece == null ? null : piece.GetComponent<OfferingBowl>();
            GameObject krampus = CreatureManager.Instance.GetCreaturePrefab("YuleKrampus");
            // Binds only when both are found; otherwise the bowl's boss stays as it was.
            if (bowl != null && krampus != null) bowl.m_bossPrefab = krampus;
            // Reports set whenever the bowl has a boss prefab, and MISSING when the bowl or boss
            // is absent.
            Jotunn.Logger.LogInfo("Yuletide: Krampus altar -> boss " + ((bowl != null && bowl.m_bossPrefab != null) ? "set" : "MISSING"));
        }

        // ---------------- festive window ----------------
        // Configurable span by real-world date, MM-DD..MM-DD.
        // Default covers December 1 - January 6, year after year.
        internal static bool InYuleWindow()
        {
            // Any parse failure, or a window without "..", throws and falls through to the fixed
            // fallback below.
            try
            {
                // "12-01..01-06" splits into "12-01" and "01-06".
                string[] parts = YuleWindow.Value.Split(new[] { ".." }, StringSplitOptions.None);
                // Both ends become MMDD numbers: 1201 and 106.
                int start = kl(parts[0]);
                int end = kl(parts[1]);
                // Today in the same form: December 15 is 1215 and February 1 is 201.
                int today = DateTime.Now.Month * 100 + DateTime.Now.Day;
                // With start 1201 and end 106, start is larger, so the window wraps: 1215 matches
                // (at least 1201) and 201 does not. With start 0301 and end 0331, both tests must
                // hold. Both ends are inclusive.
                return start <= end ? (today >= start && today <= end)
                    : (today >= start || today <= end);   // wraps over new year
            }
            catch
            {
                // Fallback window: December 1 to January 6 inclusive.
                return DateTime.Now.Month == 12 || (DateTime.Now.Month == 1 && DateTime.Now.Day <= 6);
            }
        }

        /// <summary>
        /// Turns "MM-DD" into month * 100 + day.
        /// </summary>
        internal static int kl(string s)
        {
            // Surrounding whitespace is trimmed before splitting on '-'.
            string[] p = s.Trim().Split('-');
            // "01-06" gives 1 * 100 + 6 = 106. A non-number or a missing day throws, which
            // InYuleWindow catches.
            return int.Parse(p[0]) * 100 + int.Parse(p[1]);
        }

    }
}
