using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Creatures;

internal static class SantaCamp
{
    public const string LocationName = "YuleSantaCamp";
    private const string Prefix = "YuleCamp_";

    internal static readonly Dictionary<string, int> Expected = new();
    private static readonly Dictionary<string, GameObject> Props = new();

    // the Yule pieces the camp is built from
    private static readonly string[] PieceSources =
    {
        "YuleGingerWall", "YuleGingerBeam", "YuleGingerRoof26",
        "YuleCandyCanePillar", "YuleCandyCaneFence", "YulePeppermintTile",
        "YuleWreath", "YuleGarland", "YuleStocking", "YuleStockingStag",
        "YuleStockingSnowflake", "YuleStockingTree", "YuleLanternPost", "YuleLanternHang",
        "YuleTree", "YuleSnowman", "YuleNutcracker", "YuleNutcrackerViking",
    };
    private static readonly string[] VanillaSources = { "fire_pit", "piece_gift1", "piece_gift2", "piece_gift3" };
    // the first of these that exists sits by the fire; there is no Yule bench, so a vanilla one sits there instead
    private static readonly string[] BenchCandidates = { "piece_logbench01", "piece_bench01", "piece_chair02", "piece_chair" };

    // the radius of the sanctuary and of the smoothing round the pad
    internal const float SanctuaryRadius = 16f;

    // points of the camp, set while it is built
    internal static Vector3 BoothCentre;
    internal static Vector3 Fire;
    internal static Vector3 Tree;
    internal static Vector3 Sleigh;

    private static bool _hooked;
    private static string _bench;
    private static GameObject _camp;

    /// <summary>
    /// Prop clones of the buildable Yule pieces and a few vanilla ones, which cannot be removed,
    /// give nothing back and hold nothing, so nobody can take them to their own base. Hooks the
    /// camp onto the vanilla locations becoming available.
    /// </summary>
    public static void RegisterPieceProps()
    {
        foreach (var source in PieceSources)
            PieceProp(source);
        foreach (var source in VanillaSources)
            PieceProp(source);

        // With no bench found, _bench stays null and Build puts no benches by the fire.
        _bench = BenchCandidates.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
        if (_bench is not null) PieceProp(_bench);
        else Logger.LogWarning("Santa camp: no bench prefab found (" + string.Join(", ", BenchCandidates) + ")");

        SleighProp();

        if (!_hooked)
        {
            _hooked = true;
            ZoneManager.OnVanillaLocationsAvailable += AddCamp;
        }
    }

    /// <summary>A prop clone of the reindeer: model kept, behaviours and rigidbodies stripped off.</summary>
    public static void RegisterCreatureProps()
    {
        ReindeerProp();
    }

    /// <summary>
    /// YuleGingerWall becomes YuleCamp_GingerWall; fire_pit becomes YuleCamp_fire_pit.
    /// </summary>
    private static string PropName(string source) =>
        Prefix + (source.StartsWith("Yule") ? source.Substring(4) : source);

    private static GameObject PieceProp(string source)
    {
        var name = PropName(source);
        // Each source is cloned once; later calls get the same prop.
        if (Props.TryGetValue(name, out var kept)) return kept;

        try
        {
            // A piece first, then a plain prefab for the vanilla sources.
            var original = PieceManager.Instance.GetPiece(source)?.PiecePrefab
                ?? PrefabManager.Instance.GetPrefab(source);
            if (original == null)
            {
                Logger.LogWarning("Santa camp: " + source + " not found, no " + name);
                return null;
            }

            var prop = PrefabManager.Instance.CreateClonedPrefab(name, original);

            // Yule's own seasonal components, found by name so that nothing here leans on the
            // namespace they are in
            foreach (var c in prop.GetComponentsInChildren<MonoBehaviour>(true)
                         .Where(c => c != null && c.GetType().Name.Contains("Seasonal"))
                         .ToArray())
                UnityEngine.Object.DestroyImmediate(c);
            // Containers are removed, so the props hold nothing.
            foreach (var c in prop.GetComponentsInChildren<Container>(true)) UnityEngine.Object.DestroyImmediate(c);

            var piece = prop.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_canBeRemoved = false;
                // No requirements, so nothing comes back from the piece.
                piece.m_resources = new Piece.Requirement[0];
            }

            // the props do not wear and cannot be broken
            var wear = prop.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
                wear.m_health = 100000f;
                wear.m_burnable = false;
                wear.m_ashDamageImmune = true;
                // immune to everything, so that a stray torch or an explosion cannot burn it away
                object damages = wear.m_damages;
                foreach (var f in typeof(HitData.DamageModifiers).GetFields()
                             .Where(f => f.FieldType == typeof(HitData.DamageModifier)))
                    f.SetValue(damages, HitData.DamageModifier.Immune);
                wear.m_damages = (HitData.DamageModifiers)damages;
            }

            // only the fireplace has one, so this is a no-op on the rest
            var fireplace = prop.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                fireplace.m_infiniteFuel = true;
                fireplace.m_canRefill = false;
                fireplace.m_canTurnOff = false;
            }
            var znv = prop.GetComponent<ZNetView>();
            if (znv != null) znv.m_persistent = true;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prop, false));
            Props[name] = prop;
            return prop;
        }
        catch (Exception e)
        {
            Logger.LogError("Santa camp: could not make " + name + ". " + e);
            return null;
        }
    }

    private static void SleighProp()
    {
        try
        {
            // Santa's sleigh, taken from the royal sled piece: its model only
            var sled = PieceManager.Instance.GetPiece("YuleSledRoyal")?.PiecePrefab;
            var model = sled == null ? null
                : sled.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "YuleSleighModel");
            var mesh = model == null ? null : model.GetComponent<MeshFilter>();
            if (mesh == null || mesh.sharedMesh == null)
            {
                Logger.LogWarning("Santa camp: Santa's sleigh model not found, no sleigh in the camp");
                return;
            }

            // the model only, in a bare prop: an empty one keeps the place in the world and its
            // net identity, and nothing of Yule's sledding came along with it
            var prop = PrefabManager.Instance.CreateEmptyPrefab(Prefix + "Sleigh");
            // Whatever collider and mesh the empty prefab comes with are removed, so only the
            // copied model below is drawn.
            foreach (var c in prop.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in prop.GetComponents<MeshRenderer>()) UnityEngine.Object.DestroyImmediate(r);
            foreach (var f in prop.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(f);

            // the model copied in, placed, turned and scaled as it was on the sled
            prop.layer = sled.layer;
            var body = UnityEngine.Object.Instantiate(model.gameObject, prop.transform);
            body.name = model.name;
            // lossyScale carries any scale the sled's parents gave the model into the one local
            // scale.
            body.transform.localPosition = sled.transform.InverseTransformPoint(model.position);
            body.transform.localRotation = Quaternion.Inverse(sled.transform.rotation) * model.rotation;
            body.transform.localScale = model.lossyScale;

            // a box collider a little smaller than the model, set lower down
            var mb = mesh.sharedMesh.bounds;
            var s = body.transform.localScale;
            var wc = new Vector3(mb.center.x * s.x, mb.center.y * s.y, mb.center.z * s.z)
                + body.transform.localPosition;
            var size = new Vector3(mb.size.x * s.x, mb.size.y * s.y, mb.size.z * s.z);
            var box = prop.AddComponent<BoxCollider>();
            // Lowered by 15% of the height and shrunk to 90%, 70% and 92%. A 3 × 2 × 5 m model
            // gets a 2.7 × 1.4 × 4.6 m box centred 0.3 m lower.
            box.center = new Vector3(wc.x, wc.y - size.y * 0.15f, wc.z);
            box.size = new Vector3(size.x * 0.9f, size.y * 0.7f, size.z * 0.92f);

            prop.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prop, false));
            Props[Prefix + "Sleigh"] = prop;
            Logger.LogInfo(string.Format("Santa camp: sleigh prop {0:0.0} x {1:0.0} x {2:0.0} m",
                size.x, size.y, size.z));
        }
        catch (Exception e)
        {
            Logger.LogError("Santa camp: could not make the sleigh prop. " + e);
        }
    }

    private static void ReindeerProp()
    {
        // The order things are destroyed in: the AI first, then the plain behaviours, then
        // Character, and the net sync components last.
        int Rank(MonoBehaviour m) =>
            m is BaseAI ? 0
            : m is Character ? 2
            : m is ZSyncTransform or ZSyncAnimation ? 3
            : 1;
        try
        {
            var original = PrefabManager.Instance.GetPrefab("YuleReindeer");
            if (original == null)
            {
                Logger.LogWarning("Santa camp: no reindeer prefab, the camp has no reindeer");
                return;
            }

            var prop = PrefabManager.Instance.CreateClonedPrefab(Prefix + "Reindeer", original);
            // the model and the animator stay; every behaviour but the net view goes, the AI
            // first, in up to three passes, and then the rigidbodies
            for (var pass = 0; pass < 3; pass++)
            {
                var stripped = prop.GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(m => m != null && m is not ZNetView).OrderBy(Rank).ToList();
                if (stripped.Count is 0) break;
                foreach (var c in stripped)
                    try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
            }
            foreach (var rb in prop.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (var a in prop.GetComponentsInChildren<Animator>(true))
            {
                // Root motion is off, so the animation cannot walk the reindeer out of its place.
                a.applyRootMotion = false;
                a.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            var znv = prop.GetComponent<ZNetView>();
            if (znv != null) znv.m_persistent = true;

            // Whatever survived the three passes is counted for the log only; the prop is
            // registered either way.
            int left = prop.GetComponentsInChildren<MonoBehaviour>(true).Count(m => m != null && m is not ZNetView);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prop, false));
            Props[Prefix + "Reindeer"] = prop;
            Logger.LogInfo($"Santa camp: reindeer prop made ({left} behaviours left)");
        }
        catch (Exception e)
        {
            Logger.LogError("Santa camp: could not make the reindeer prop. " + e);
        }
    }

    private static void AddCamp()
    {
        // Unhooked first, so the camp is built once even if the event fires again.
        // RegisterPieceProps guards the hook with _hooked for the same reason.
        ZoneManager.OnVanillaLocationsAvailable -= AddCamp;
        try
        {
            // the custom prefabs need to be on the ZNetScene before the location is created
            if (ZNetScene.instance != null)
                foreach (var p in Props.Values)
                    if (ZNetScene.instance.GetPrefab(p.name) == null)
                        PrefabManager.Instance.RegisterToZNetScene(p);

            _camp = ZoneManager.Instance.CreateLocationContainer(LocationName);
            // Place counts into Expected, so without this a second build would add to the old
            // counts.
            Expected.Clear();

            // the camp itself, then the ground under it, then the sanctuary
            Build();
            Terrain();
            Sanctuary();

            var location = new CustomLocation(_camp, false, new LocationConfig
            {
                Biome = Heightmap.Biome.Mountain,
                Quantity = 6,
                Priotized = true,
                ExteriorRadius = 15f,
                ClearArea = true,
                MinDistanceFromSimilar = 1500f,
                MinAltitude = 40f,
                MaxTerrainDelta = 3f,
                SlopeRotation = false,
                RandomRotation = true,
                Unique = false,
            });

            // no-build and the radii go onto the location component by hand as well
            var comp = location.Location ?? _camp.GetComponent<Location>();
            if (comp != null)
            {
                comp.m_noBuild = true;
                comp.m_noBuildRadiusOverride = 15f;
                comp.m_clearArea = true;
                comp.m_exteriorRadius = 15f;
            }

            ZoneManager.Instance.AddCustomLocation(location);
            Logger.LogInfo($"Santa camp: location {LocationName} added (Mountains x6, {Expected.Values.Sum()} props: "
                + string.Join(", ", Expected.Select(kv => kv.Key.Replace(Prefix, "") + " " + kv.Value)) + ")");
        }
        catch (Exception e)
        {
            Logger.LogError("Santa camp: could not add the camp. " + e);
        }
    }

    /// <summary>
    /// A trigger sphere over the camp that carries an effect area keeping monsters out and
    /// counting as a base. The effect area sits on the <c>character_trigger</c> layer, where
    /// that layer exists.
    /// </summary>
    private static void Sanctuary()
    {
        var go = new GameObject("yule_camp_sanctuary");
        go.transform.SetParent(_camp.transform, false);
        // The trigger sphere is raised a metre off the pad.
        go.transform.localPosition = new Vector3(0f, 1f, 0f);

        var layer = LayerMask.NameToLayer("character_trigger");
        // Without that layer the object stays on its default layer.
        if (layer >= 0) go.layer = layer;

        var sphere = go.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        sphere.radius = SanctuaryRadius;

        var effect = go.AddComponent<EffectArea>();
        effect.m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
    }

    /// <summary>
    /// The ground under the camp: a levelled pad, smoothed out into the mountainside, and the
    /// trodden ground round the fire painted as dirt. Both are TerrainModifier children of the
    /// location itself.
    /// </summary>
    private static void Terrain()
    {
        // the pad, levelled so that everything stands on the same floor, smoothed out past it
        // so that the mountainside meets the pad without a terrace
        var pad = new GameObject("terrain_level");
        pad.transform.SetParent(_camp.transform, false);
        var level = pad.AddComponent<TerrainModifier>();
        // The levelling runs first and the paint after it, by sort order.
        level.m_sortOrder = 0;
        level.m_level = true;
        // Level to 12.5 m, then smoothed out to 16 m, where the mountainside takes over.
        level.m_levelRadius = 12.5f;
        level.m_levelOffset = 0f;
        level.m_smooth = true;
        level.m_smoothRadius = SanctuaryRadius;
        level.m_smoothPower = 3f;
        level.m_square = false;
        level.m_paintCleared = false;
        level.m_playerModifiction = false;

        // the trodden ground, painted where the feet go
        var trodden = new GameObject("terrain_trodden");
        trodden.transform.SetParent(_camp.transform, false);
        trodden.transform.localPosition = Fire;
        var paint = trodden.AddComponent<TerrainModifier>();
        paint.m_sortOrder = 1;
        paint.m_level = false;
        paint.m_smooth = false;
        paint.m_square = false;
        paint.m_paintCleared = true;
        paint.m_paintHeightCheck = false;
        paint.m_paintType = TerrainModifier.PaintType.Dirt;
        paint.m_paintRadius = 3.2f;
        paint.m_playerModifiction = false;
    }

    /// <summary>
    /// Builds the camp: the booth measured off its own pieces, so that walls, pillars, beams
    /// and roof rest on one another, then Santa, the decorations, the fire, the tree, the
    /// sleigh with its reindeer and the fence round it all.
    /// </summary>
    private static void Build()
    {
        // measured off the pieces themselves, in world metres, for the placement arithmetic
        var wall = Size("YuleGingerWall");
        // The thinner of the two level sides, whichever axis the prefab was authored along.
        float depth = Mathf.Min(wall.x, wall.z);
        RoofShape(out float run, out float rise);
        // the front of the booth lies two roof runs in front of the back wall
        float frontZ = -7f + depth / 2f + 2f * run;
        BoothCentre = new Vector3(0f, 0f, (-7f + frontZ) / 2f);

        // the peppermint tiles under the booth
        for (int p = -1; p <= 1; p += 2)
            for (int k = 0; k < 2; k++)
            {
                var z = -7f + depth / 2f + run * (k + 0.5f);
                var pad = Put("YulePeppermintTile", new Vector3(p, 0f, z), 0f);
                // The bottom goes at minus the tile's height plus 0.03, so its top stands 3 cm
                // above the ground.
                if (pad != null) PlaceBox(pad, p, z, -Box(pad).size.y + 0.03f);
            }

        // the back wall, two panels wide and two high
        var walls = new List<GameObject>();
        for (int tier = 0; tier < 2; tier++)
            foreach (var side in new[] { -1, 1 })
            {
                var w = Put("YuleGingerWall", new Vector3(side, 0, -7), 0);
                if (w == null) continue;
                AlignAlongX(w);
                // Each tier starts one wall height up, so the upper panels sit on the lower ones.
                PlaceBox(w, side, -7, tier * wall.y);
                walls.Add(w);
            }
        float wallTop = walls.Count > 0 ? walls.Max(w => Box(w).max.y) : 2 * wall.y;

        // the pillars at the front, then a beam on top of them and one on top of the back wall
        float pillarTop = 0f;
        foreach (var side in new[] { -1f, 1f })
        {
            var pillar = Put("YuleCandyCanePillar", new Vector3(side * 1.9f, 0, frontZ), 0);
            if (pillar == null) continue;
            PlaceBox(pillar, side * 1.9f, frontZ, -0.04f);
            pillarTop = Mathf.Max(pillarTop, Box(pillar).max.y);
        }
        // With no pillar placed, pillarTop stays 0; 2 m stands in so the beams and roof still get
        // a height.
        if (pillarTop <= 0f) pillarTop = 2f;

        var sideBeams = new List<GameObject>();
        foreach (var side in new[] { -1f, 1f })
        {
            var beam = Put("YuleGingerBeam", new Vector3(side, 0, frontZ), 0);
            if (beam == null) continue;
            AlignAlongX(beam);
            // 3 cm lower than the pillar tops, so the beam overlaps them and leaves no gap.
            PlaceBox(beam, side, frontZ, pillarTop - 0.03f);
            sideBeams.Add(beam);

            var rear = Put("YuleGingerBeam", new Vector3(side, 0, -7), 0);
            if (rear != null)
            {
                AlignAlongX(rear);
                PlaceBox(rear, side, -7, wallTop - 0.02f);
            }
        }
        float beamTop = sideBeams.Count > 0 ? sideBeams.Max(b => Box(b).max.y) : pillarTop + 0.2f;
        float beamBottom = sideBeams.Count > 0 ? sideBeams.Min(b => Box(b).min.y) : pillarTop;
        float beamFront = sideBeams.Count > 0 ? sideBeams.Max(b => Box(b).max.z) : frontZ + 0.1f;

        // the roof: two rows of two pieces, each rising toward the back, the front row on the
        // front beam and the row behind it one rise higher
        float roofTop = wallTop + 0.2f;
        var roofs = new List<GameObject>();
        for (int hy = 0; hy < 2; hy++)
            foreach (var xside in new[] { -1, 1 })
            {
                var r = Put("YuleGingerRoof26", new Vector3(xside, 0f, frontZ - run * (hy + 0.5f)), 0f);
                if (r == null) continue;
                RiseTowardBack(r);
                // Row hy is centred (hy + 0.5) runs behind the front, plus 8 cm forward. With
                // frontZ -2.9 and run 2, the rows sit at z -3.82 and -5.82, the second one rise
                // higher.
                var z = frontZ + 0.08f - run * (hy + 0.5f);
                PlaceBox(r, xside, z, beamTop - 0.12f + hy * rise);
                roofTop = Mathf.Max(roofTop, Box(r).max.y);
                // Only the front row counts for the eaves the garlands hang from.
                if (hy == 0) roofs.Add(r);
            }

        Logger.LogInfo(string.Format("Santa camp: booth wall {0:0.00} x2 (top {1:0.00}), pillars to {2:0.00}, "
            + "front beam {3:0.00}..{4:0.00}, ", wall.y, wallTop, pillarTop, beamBottom, beamTop)
            + string.Format("roof run {0:0.00} rise {1:0.00}, top {2:0.00}, front at z {3:0.00}",
                run, rise, roofTop, frontZ));

        // the wreath and the stockings, hung on the front of the back wall
        var faceZ = walls.Count > 0 ? walls.Max(w => Box(w).max.z) : -7 + depth / 2;
        OnWall("YuleWreath", 0, wall.y + 0.95f, faceZ);
        OnWall("YuleStocking", -1.65f, 1.35f, faceZ);
        OnWall("YuleStockingStag", -1.05f, 1.35f, faceZ);
        OnWall("YuleStockingSnowflake", 1.05f, 1.35f, faceZ);
        OnWall("YuleStockingTree", 1.65f, 1.35f, faceZ);

        // the garlands, hung under the front edge of the roof
        var roofRear = roofs.Count > 0 ? roofs.Max(r => RenderBox(r).max.z) : beamFront;
        var eaveY = roofs.Count > 0 ? roofs.Min(r => RenderBox(r).min.y) : beamTop;
        foreach (var side in new[] { -1f, 1f })
        {
            var g = OnWall("YuleGarland", side, eaveY, roofRear);
            if (g == null) continue;
            // its top just above the eaves and its back just behind the roof's front edge
            var b = RenderBox(g);
            // Centred on its x, its top 6 cm above eaveY, and its back 3 cm inside the edge.
            // Measured off the renderers, as the eye sees it.
            g.transform.localPosition += new Vector3(side - b.center.x, eaveY + 0.06f - b.max.y,
                roofRear - 0.03f - b.min.z);
            var bb = RenderBox(g);
            Logger.LogInfo(string.Format("Santa camp: garland at x {0:0} hangs {1:0.00}..{2:0.00}, "
                + "z {3:0.00}..{4:0.00} (rim y {5:0.00}, z {6:0.00})",
                side, bb.min.y, bb.max.y, bb.min.z, bb.max.z, eaveY, roofRear));
        }
        // the lanterns, hung under the front beams
        foreach (var side in new[] { -1.45f, 1.45f })
            Put("YuleLanternHang", new Vector3(side, beamBottom, frontZ), 0f);

        // Santa himself, in the booth, facing out
        Place("YuleSanta", new Vector3(0f, 0f, BoothCentre.z - 0.3f), 180f);

        // the stalls behind him
        Gifts(new Vector3(-1.35f, 0, BoothCentre.z - 0.4f), 0);
        Gifts(new Vector3(1.35f, 0, BoothCentre.z - 0.5f), 1);

        // nutcrackers by the entrance
        Ground("YuleNutcracker", new Vector3(-2.75f, 0, frontZ + 0.6f), 8f);
        Ground("YuleNutcrackerViking", new Vector3(2.75f, 0, frontZ + 0.6f), -8f);

        // the fire, with a bench either side of it
        Fire = new Vector3(0, 0, frontZ + 6f);
        Ground("fire_pit", Fire, 0);
        if (_bench is not null)
        {
            Ground(_bench, Fire + new Vector3(-2.6f, 0, 0.3f), 90f);
            Ground(_bench, Fire + new Vector3(2.6f, 0, 0.3f), -90f);
        }

        // the tree with its presents about it
        Tree = new Vector3(-6.3f, 0, frontZ - 0.5f);
        Ground("YuleTree", Tree, 15f);
        Ground("piece_gift1", Tree + new Vector3(1.1f, 0, 0.6f), 20f);
        Ground("piece_gift2", Tree + new Vector3(0.2f, 0, 1.25f), -30f);
        Ground("piece_gift3", Tree + new Vector3(-1.0f, 0, 0.8f), 55f);
        Ground("piece_gift1", Tree + new Vector3(1.3f, 0, -0.5f), 80f);
        Ground("piece_gift3", Tree + new Vector3(-1.2f, 0, -0.6f), -15f);

        // the sleigh on the far side, and the reindeer about it
        Sleigh = new Vector3(6.6f, 0, frontZ - 1.2f);
        if (Props.ContainsKey(Prefix + "Sleigh"))
            Place(Prefix + "Sleigh", Sleigh, -12f);
        if (Props.ContainsKey(Prefix + "Reindeer"))
        {
            Place(Prefix + "Reindeer", Sleigh + new Vector3(-0.4f, 0, 4.4f), -75f);
            Place(Prefix + "Reindeer", Sleigh + new Vector3(2.6f, 0, 3f), -50f);
        }

        // the snowman past the fire
        Ground("YuleSnowman", new Vector3(-5.2f, 0, Fire.z + 2.2f), 25f);

        // a lantern post either side of the opening at the front, 11 m out, and the candy cane
        // fence round the ring from just past them on both sides
        float ri = 11f, arc = 20f, a0 = arc + 2f;
        var nx = -Mathf.Sin(arc * Mathf.Deg2Rad);
        var nz = Mathf.Cos(arc * Mathf.Deg2Rad);
        var perp = new Vector3(nx, 0, nz) * ri;
        Ground("YuleLanternPost", perp + new Vector3(0.2f, 0, 0), 180f);
        Ground("YuleLanternPost", new Vector3(-perp.x - 0.2f, 0, perp.z), 0f);
        Fence(r: ri, a0: a0, a1: 96f);
    }

    private static void Gifts(Vector3 at, int variant)
    {
        var order = variant == 0
            ? new[] { "piece_gift3", "piece_gift1", "piece_gift2" }
            : new[] { "piece_gift2", "piece_gift3", "piece_gift1" };
        Ground(order[0], at, 15f);
        Ground(order[1], at + new Vector3(0.1f, 0, .75f), -25f);
        Ground(order[2], at + new Vector3(variant == 0 ? -.45f : .45f, 0, .35f), 50f);
    }

    private static void Fence(float r, float a0, float a1)
    {
        // Without the fence prop there is no fence at all.
        if (!Props.TryGetValue(PropName("YuleCandyCaneFence"), out var f) || f == null) return;
        // each piece spans two metres of chord on the ring
        float span = 2f;
        // The angle one 2 m chord takes on the ring. With r 11 that is 2·asin(1/11) ≈ 10.42°, so
        // 22° to 96° holds floor(7.1) = 7 pieces a side.
        float arc = 2f * Mathf.Asin(span / 2f / r) * Mathf.Rad2Deg;
        // Rounded down, so the last piece never runs past a1.
        int n = Mathf.FloorToInt((a1 - a0) / arc);
        foreach (var side in new[] { -1f, 1f })
            for (int i = 0; i < n; i++)
            {
                var deg = a0 + arc * (i + 0.5f);
                var rad = deg * Mathf.Deg2Rad;
                // the centre of each piece sits on its chord, just inside the ring
                var rr = r * Mathf.Cos(arc * 0.5f * Mathf.Deg2Rad);
                var at = new Vector3(side * Mathf.Sin(rad) * rr, 0, Mathf.Cos(rad) * rr);
                // Turned by its own angle so a piece whose long side lies along x follows the
                // ring; mirrored on the left.
                var yaw = side * deg;
                var go = Put("YuleCandyCaneFence", at, yaw);
                if (go == null) continue;
                // turned a quarter if its long side does not lie along its own x
                var lb = LocalBox(go);
                // The quarter turn replaces the yaw rather than adding to it, and it is done
                // before PlaceBox so the box is measured as turned.
                if (lb.size.z > lb.size.x) go.transform.localRotation = Quaternion.Euler(0, yaw + 90f, 0);
                PlaceBox(go, at.x, at.z, -0.05f);
            }
    }

    // the prefab that goes into the scene: the clone of a piece when the decoration asks for
    // a piece, since the clone is what has had the pieces stripped off it
    private static GameObject Put(string source, Vector3 pos, float yaw) =>
        Place(Props.ContainsKey(PropName(source)) ? PropName(source) : source, pos, yaw);

    private static GameObject Place(string prefabName, Vector3 pos, float yaw)
    {
        var prefab = prefabName == "YuleSanta"
            ? PrefabManager.Instance.GetPrefab("YuleSanta")
            : Props.TryGetValue(prefabName, out var p) ? p
            : PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Logger.LogWarning("Santa camp: prefab " + prefabName + " not found, skipped");
            return null;
        }

        var go = UnityEngine.Object.Instantiate(prefab, _camp.transform);
        // The name is set to the prefab name, without Unity's "(Clone)" suffix.
        go.name = prefabName;
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(0, yaw, 0);

        // Counts per prefab name, for the summary logged when the location is added.
        Expected[prefabName] = Expected.TryGetValue(prefabName, out var n) ? n + 1 : 1;
        return go;
    }

    /// <summary>Puts the prop down with its bottom just under the given height.</summary>
    private static GameObject Ground(string source, Vector3 pos, float yaw)
    {
        var go = Put(source, pos, yaw);
        if (go != null) PlaceBox(go, pos.x, pos.z, pos.y - 0.03f);
        return go;
    }

    /// <summary>
    /// Hangs a decoration at the given face of the wall, turned so that it faces out of it.
    /// </summary>
    private static GameObject OnWall(string source, float x, float y, float face)
    {
        // put at yaw 90; if what is drawn then lies behind the face, it is turned the other way
        var go = Put(source, new Vector3(x, y, face), 90);
        if (go == null) return null;
        // The drawn part lies behind the wall's front face, so the piece is turned to face out
        // instead.
        if (RenderBox(go).center.z < face)
        {
            go.transform.localRotation = Quaternion.Euler(0, -90f, 0);
            Logger.LogInfo("Santa camp: " + source + " turned round to face out of the wall");
        }
        return go;
    }

    /// <summary>Turns a piece a quarter so that its long side lies along the x run.</summary>
    private static void AlignAlongX(GameObject go)
    {
        var b = Box(go);
        // Added on top of the current rotation, so a piece already turned stays turned.
        if (b.size.z > b.size.x)
            go.transform.localRotation = Quaternion.Euler(0, 90, 0) * go.transform.localRotation;
    }

    /// <summary>
    /// Turns the roof piece, a quarter or a half at a time, until the middle of its two lowest
    /// snap points lies in front of the middle of its two highest, so that it rises toward the
    /// back of the booth.
    /// </summary>
    private static void RiseTowardBack(GameObject roof)
    {
        // One quarter turn if it slopes sideways, one half turn if it rises toward the front. The
        // third pass only confirms it now rises toward -z.
        for (int pass = 0; pass < 3; pass++)
        {
            var snaps = Snaps(roof);
            if (snaps.Count < 4)
            {
                Logger.LogWarning("Santa camp: the roof has no snap points; its slope direction is a guess");
                return;
            }
            // The two lowest and two highest snap points by height, whatever their count.
            var by = snaps.OrderBy(s => s.y).ToList();
            var low = (by[0] + by[1]) / 2;
            var high = (by[by.Count - 1] + by[by.Count - 2]) / 2;
            var dir = high - low;

            if (Mathf.Abs(dir.x) > Mathf.Abs(dir.z))
                roof.transform.localRotation = Quaternion.Euler(0, 90, 0) * roof.transform.localRotation;
            else if (dir.z > 0f)
                roof.transform.localRotation = Quaternion.Euler(0, 180, 0) * roof.transform.localRotation;
            else
                return;
        }
    }

    /// <summary>
    /// The roof piece measured off its snap points: how far it reaches back for the height it
    /// lifts.
    /// </summary>
    private static void RoofShape(out float run, out float rise)
    {
        run = 2f;
        rise = 1f;
        var src = Props.TryGetValue(PropName("YuleGingerRoof26"), out var r) ? r : null;
        if (src == null) return;
        var snaps = src.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.Contains("snappoint"))
            .Select(t => src.transform.InverseTransformPoint(t.position)).ToList();
        if (snaps.Count < 4) return;
        float y0 = snaps.Min(s => s.y), y1 = snaps.Max(s => s.y);
        // Snap points within 5 cm of the lowest or highest height count as one edge.
        var lows = snaps.Where(s => s.y < y0 + 0.05f).ToList();
        var highs = snaps.Where(s => s.y > y1 - 0.05f).ToList();
        var lo = lows.Aggregate(Vector3.zero, (a, b) => a + b) / lows.Count;
        var hi = highs.Aggregate(Vector3.zero, (a, b) => a + b) / highs.Count;
        // the run is the level distance from the eaves to the ridge; out of sane limits the
        // defaults stay
        run = new Vector2(hi.x - lo.x, hi.z - lo.z).magnitude;
        rise = y1 - y0;
        if (run < 0.5f || run > 4f) run = 2f;
        if (rise < 0.2f || rise > 3f) rise = 1f;
    }

    /// <summary>The prop's own bounds, in metres, read off its colliders or renderers.</summary>
    private static Vector3 Size(string source)
    {
        var go = Props.TryGetValue(PropName(source), out var p) ? p : null;
        // Measured in the prop's own axes, so it ignores where a copy is later turned. With no
        // prop, 2 × 2 × 0.2 stands in.
        return go == null ? new Vector3(2, 2, 0.2f) : Collect(go, go.transform.worldToLocalMatrix, true).size;
    }

    /// <summary>
    /// Moves the prop so that its bounds are centred on <c>x</c> and <c>z</c> and their bottom
    /// is at <c>bottom</c>, whatever point the prefab was authored around.
    /// </summary>
    private static void PlaceBox(GameObject go, float x, float z, float bottom)
    {
        var b = Box(go);
        // It moves by the gap between the current box and the target, so calling it again changes
        // nothing.
        go.transform.localPosition += new Vector3(x - b.center.x, bottom - b.min.y, z - b.center.z);
    }

    /// <summary>Bounds in the camp's own metres, read off the colliders.</summary>
    private static Bounds Box(GameObject go) => Collect(go, _camp.transform.worldToLocalMatrix, true);

    /// <summary>Bounds in the camp's own metres, as the eye sees them: read off the renderers.</summary>
    private static Bounds RenderBox(GameObject go) => Collect(go, _camp.transform.worldToLocalMatrix, false);

    private static Bounds LocalBox(GameObject go) => Collect(go, go.transform.worldToLocalMatrix, true);

    private static List<Vector3> Snaps(GameObject go) =>
        go.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.Contains("snappoint"))
            .Select(t => _camp.transform.InverseTransformPoint(t.position)).ToList();

    private static Bounds Collect(GameObject go, Matrix4x4 to, bool colliders)
    {
        Bounds b = default;
        bool any = false;

        void Add(Matrix4x4 m, Bounds local)
        {
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick the sign on each axis, giving all eight corners.
                // Transforming the corners, not the box, keeps rotated parts inside the result.
                var corner = local.center
                    + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = m.MultiplyPoint3x4(corner);
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                else b.Encapsulate(p);
            }
        }

        if (colliders)
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, disabled colliders and inactive parts do not count toward a prop's
                // size.
                if (c.isTrigger || !c.enabled || !ActiveUnder(c.transform, go.transform)) continue;
                var m = to * c.transform.localToWorldMatrix;
                switch (c)
                {
                    case BoxCollider bc: Add(m, new Bounds(bc.center, bc.size)); break;
                    case SphereCollider sc: Add(m, new Bounds(sc.center, Vector3.one * sc.radius * 2f)); break;
                    case CapsuleCollider cc:
                        // Along its own axis a capsule is as long as its height, but never shorter
                        // than its diameter.
                        var s = Vector3.one * cc.radius * 2f; s[cc.direction] = Mathf.Max(cc.height, cc.radius * 2f);
                        Add(m, new Bounds(cc.center, s)); break;
                    case MeshCollider mc: if (mc.sharedMesh != null) Add(m, mc.sharedMesh.bounds); break;
                }
            }

        // Renderers are used only when no collider counted. Particle renderers are skipped, since
        // their mesh is not the prop's shape.
        if (!any)
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.enabled || !ActiveUnder(r.transform, go.transform) || r is ParticleSystemRenderer) continue;
                var mesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Add(to * r.transform.localToWorldMatrix, mesh.bounds);
            }

        // With nothing to measure, a half-metre box round the pivot.
        if (!any) b = new Bounds(to.MultiplyPoint3x4(go.transform.position), Vector3.one * 0.5f);
        return b;
    }

    /// <summary>A part counts only if it and every parent up to the root are active.</summary>
    private static bool ActiveUnder(Transform t, Transform root)
    {
        // The root's own active flag is not checked; the walk stops below it.
        for (var x = t; x != null && x != root; x = x.parent)
            if (!x.gameObject.activeSelf) return false;
        return true;
    }

}
