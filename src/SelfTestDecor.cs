/*
 * Runs an in-game self-test of the Yuletide decorations: it clears nearby creatures, fixes the
 * weather and time of day, finds a flat open spot, audits the hammer entries and makes an icon
 * sheet. It then places each floor, wall and hanging piece in turn, on the ground, against a
 * spawned wall or under a spawned beam. Per-piece coroutines log PASS/FAIL lines and save JPG
 * pictures taken by a hidden camera. Everything spawned goes into a shared list that is cleared
 * between pieces. The static move fields let a Harmony prefix on SetControls walk the character
 * during the mistletoe test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Yuletide
{
    // Places every decoration in the world, checks it, and photographs it.
    internal static class SelfTestDecor
    {
        /// <summary>
        /// Floor pieces, placed straight on the ground at the test spot; also the start of the
        /// audit and icon-sheet order.
        /// </summary>
        private static readonly string[] Ground =
        {
            "YuleSnowman", "YuleTree", "YuleNutcracker", "YuleNutcrackerViking", "YuleLanternPost"
        };
        // floor pieces whose bottom is checked against the ground
        private static readonly string[] Feet =
        {
            "YuleSnowman", "YuleNutcracker", "YuleNutcrackerViking"
        };
        /// <summary>
        /// Wall decorations, each hung on a freshly spawned woodwall.
        /// </summary>
        private static readonly string[] Walls =
        {
            "YuleStocking", "YuleStockingStag", "YuleStockingSnowflake", "YuleStockingTree", "YuleWreath"
        };
        /// <summary>
        /// Pieces hung under a beam; Run tells them apart by comparing against Mistletoe, which
        /// gets the sway test while the other gets the lantern swing test.
        /// </summary>
        private static readonly string[] Hanging = { Mistletoe, "YuleLanternHang" };
        private const string Mistletoe = "YuleMistletoe";
        /// <summary>
        /// Property id for the emission colour, read from each tree light's MaterialPropertyBlock
        /// in Twinkle.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Shared with ControlsPatch: while _drive is true, the local player's movement input is
        /// replaced by _move and _run. Only Sway sets these, and it resets _drive and _move after
        /// each walk.
        /// </summary>
        private static bool _drive;
        private static bool _run;
        private static Vector3 _move;

        /// <summary>
        /// Output folder for pictures, BepInEx root/yuletide_selftest/decor; Run creates it before
        /// anything is saved.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "yuletide_selftest"), "decor");

        /// <summary>
        /// Every pass/fail result goes through here, so a log search for "YULE TEST FAIL" lists all
        /// failures.
        /// </summary>
        private static void Log(string what, bool ok, string detail)
        {
            Jotunn.Logger.LogInfo($"YULE TEST {(ok ? "PASS" : "FAIL")} {what}: {detail}");
        }

        // diagnostics that are not pass or fail go under a name of their own, so the audit's FAIL lines stay the whole truth
        private static void Info(string what)
        {
            Jotunn.Logger.LogInfo("YULE DECOR " + what);
        }

        /// <summary>
        /// Vector as text with two decimals, e.g. (1.00,0.50,-2.25).
        /// </summary>
        private static string V(Vector3 v) => $"({v.x:0.00},{v.y:0.00},{v.z:0.00})";
        /// <summary>
        /// Strips a leading "Yule" for picture file names, so "YuleTree" becomes "Tree"; other
        /// names stay as they are.
        /// </summary>
        private static string Key(string prefab) => prefab.StartsWith("Yule") ? prefab.Substring(4) : prefab;

        /// <summary>
        /// Coroutine that drives the whole test; each piece's checks run one after another through
        /// nested yields, so only one piece is in the world at a time.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            // Created first because IconSheet and every check save into it.
            Directory.CreateDirectory(Dir);
            // Ghost mode is switched on here and off again at the end of the coroutine.
            p.SetGhostMode(true);

            // remove creatures near the character
            var cleared = 0;
            // ToList copies the character list, so destroying characters inside the loop does not
            // alter the collection being walked.
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                // Skips the player and other players, and anything more than 80 m away.
                if (c == null || c == p || c.IsPlayer() || Vector3.Distance(c.transform.position, p.transform.position) > 80f) continue;
                var nview = c.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    // The ZNetView is claimed before Destroy so the destroy is done as owner;
                    // characters with no valid view are left in place.
                    nview.ClaimOwnership();
                    nview.Destroy();
                    cleared++;
                }
            }
            Info($"{cleared} creatures near the character removed");

            // lock the weather for pictures: clear, no wind, noon
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("Clear");
                EnvMan.instance.SetDebugWind(0f, 0f);
            }
            SetTime(0.5f);

            // Three seconds for the removals and forced weather to settle before positions are
            // read.
            yield return new WaitForSeconds(3f);

            var home = p.transform.position;
            var fwd = p.transform.forward;
            // The facing is flattened to the horizontal plane, so a player looking up or down
            // still gives a level direction for FindSpot.
            fwd.y = 0f;
            fwd.Normalize();

            // choose the flattest open spot for testing
            var spot = FindSpot(home, fwd, out var sfwd);
            // Horizontal direction to the side of the chosen facing; Beam uses it to lay the beam
            // across the view.
            var right = Vector3.Cross(Vector3.up, sfwd);
            Info($"home {V(home)}, test spot {V(spot)}, facing {V(sfwd)}");

            // The audit only logs; it runs before any spawning, and the icon sheet is waited on
            // before the first piece is placed.
            AuditHammer();
            yield return IconSheet();

            // ---- floor pieces, on the ground ----

            foreach (var name in Ground)
            {
                // Each floor piece faces back toward home (−sfwd), so the cameras placed on that
                // side see its front.
                var piece = Spawn(name, AtGround(spot), Quaternion.LookRotation(-sfwd));
                yield return Check(p, name, piece, -sfwd);

                // The extra tests only run when the spawn worked; Check may yield break early, but
                // the piece variable is still checked here.
                if (Feet.Contains(name) && piece != null)
                    yield return OnGround(p, name, piece, -sfwd);

                if (name == "YuleTree" && piece != null) yield return Twinkle(p, piece, -sfwd);
                if (name == "YuleNutcrackerViking" && piece != null) yield return Lanterns(p, piece, -sfwd);
                if (name == "YuleLanternPost" && piece != null) yield return LanternSwing(name, piece);

                // Removes the piece, and any scaffold, before the next one so pieces never
                // overlap.
                Clear();
                yield return new WaitForSeconds(0.5f);
            }

            // ---- wall decorations, placed against a wall ----

            foreach (var name in Walls)
            {
                // A new wall for every decoration, because Clear at the end of each pass destroys
                // it with the piece.
                var wall = Scaffold("woodwall", spot, Quaternion.LookRotation(-sfwd));
                yield return new WaitForSeconds(0.5f);
                GameObject piece = null;
                var outward = -sfwd;
                // Ray starts 1.2 m up and 2.5 m in front of the wall (toward home) and runs 4 m
                // toward it, so it meets the wall face that looks at the player.
                if (wall != null && HitOn(wall, spot + Vector3.up * 1.2f - sfwd * 2.5f, sfwd, 4f, out var wallHit))
                {
                    // The hit normal, flattened and normalised, is the real outward direction of
                    // the face; −sfwd is only used when no wall is hit.
                    outward = wallHit.normal;
                    outward.y = 0f;
                    outward.Normalize();
                    // OnWall may turn the piece round; the wall point and the outward normal are
                    // what it needs to do so.
                    piece = OnWall(name, wallHit.point, outward);
                }
                else Log("decor " + name, false, "no wall to hang it on");
                if (piece != null)
                {
                    yield return Check(p, name, piece, outward);
                }
                Clear();
                yield return new WaitForSeconds(0.5f);
            }

            // ---- things that hang, from a beam ----

            foreach (var name in Hanging)
            {
                // Beam lays a wood beam across the spot on two poles; it returns the beam even
                // when the poles fail.
                var beam = Beam(spot, sfwd, right);
                yield return new WaitForSeconds(0.5f);
                GameObject piece = null;
                // Ray goes straight up from 0.4 m above the spot, so the hit is the beam's
                // underside and the piece hangs from that point.
                if (beam != null && HitOn(beam, spot + Vector3.up * 0.4f, Vector3.up, 4f, out var beamHit))
                {
                    // The hang height printed next is the hit point minus the ground height under
                    // it.
                    piece = Spawn(name, beamHit.point, Quaternion.LookRotation(-sfwd));
                    Info($"{name}: hung at {V(beamHit.point)} ({beamHit.point.y - GroundY(beamHit.point):0.00} m above the ground)");
                }
                else Log("decor " + name, false, "no beam to hang it under");
                if (piece != null)
                {
                    yield return Check(p, name, piece, -sfwd);
                    if (name == Mistletoe) yield return Sway(p, piece, sfwd, right);
                    else yield return LanternSwing(name, piece);
                }
                Clear();
                yield return new WaitForSeconds(0.5f);
            }

            // Undoes the forced environment, debug wind and fixed time set at the start.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("");
                EnvMan.instance.ResetDebugWind();
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            p.SetGhostMode(false);

            // The picture camera and its render texture exist only if Grab ran; they are torn down
            // here so the next run makes new ones.
            if (_cam != null)
            {
                _cam.targetTexture = null;
                UnityEngine.Object.Destroy(_rt);
                UnityEngine.Object.Destroy(_cam.gameObject);
                _cam = null;
            }
        }

        private static void SetTime(float frac)
        {
            // Does nothing without an EnvMan; otherwise the debug time stays on until Run clears
            // it. 0.5 is noon and 0 is midnight in the calls in this file.
            if (EnvMan.instance == null) return;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = frac;
        }

        // ------------------------------------------------------------------
        // Spawning and inspection
        // ------------------------------------------------------------------

        private static float GroundY(Vector3 at)
        {
            // Falls back to the point's own height when there is no ZoneSystem or the lookup
            // fails, so callers always get a number.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var h) ? h : at.y;
        }

        private static Vector3 AtGround(Vector3 at)
        {
            at.y = GroundY(at);
            return at;
        }

        // Scan the terrain around the character for the flattest spot with nothing in it.
        private static Vector3 FindSpot(Vector3 home, Vector3 fwd, out Vector3 facing)
        {
            // Default is 5 m ahead on the ground; it is replaced because every candidate scores
            // below float.MaxValue.
            var best = AtGround(home + fwd * 5f);
            var bestScore = float.MaxValue;
            facing = fwd;

            // Eight directions 45° apart times three distances gives 24 candidates, all within 8.5
            // m of home.
            for (var a = 0; a < 8; a++)
            {
                var dir = Quaternion.Euler(0f, a * 45f, 0f) * fwd;
                foreach (var dist in new[] { 4.5f, 6.5f, 8.5f })
                {
                    var at = home + dir * dist;
                    var lo = float.MaxValue;
                    var hi = float.MinValue;
                    // Samples a 5 × 5 grid at 1 m spacing around the candidate; the height spread
                    // hi − lo measures how sloped the 4 × 4 m patch is.
                    for (var x = -2; x <= 2; x++)
                        for (var z = -2; z <= 2; z++)
                        {
                            var h = GroundY(at + new Vector3(x, 0f, z));
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                        }
                    at.y = GroundY(at);

                    // The box is 4 m wide, 4 m deep and 3.8 m tall, from 0.3 m to 4.1 m above the
                    // ground, roughly the room a wall or beam-and-poles needs; triggers are not
                    // counted.
                    var blocked = Physics.OverlapBox(at + Vector3.up * 2.2f, new Vector3(2f, 1.9f, 2f),
                        Quaternion.identity, BuildMask).Count(x => x != null && !x.isTrigger);
                    // One blocking collider costs as much as 10 m of slope, so clear ground almost
                    // always wins. The a × 0.01 term breaks ties toward the player's own facing.
                    // Example: spread 0.3 m, nothing blocking, a = 2 gives 0.32.
                    var score = hi - lo + blocked * 10f + a * 0.01f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = at;
                        facing = dir;
                    }
                }
            }
            Info($"spot score {bestScore:0.00} (height spread in m; +10 per blocking collider)");
            return best;
        }

        private static GameObject Spawn(string name, Vector3 pos, Quaternion rot)
        {
            // Needs ZNetScene.instance; a missing prefab is logged as a failure and null is
            // returned, which callers check before testing.
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Log("decor " + name, false, "not in ZNetScene");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            // Recorded in Spawned so Clear removes it, scaffolds included.
            Spawned.Add(go);
            // Makes the piece count as player-built; Check's pass needs IsPlacedByPlayer to be
            // true.
            SetCreator(go.GetComponent<Piece>(), Player.m_localPlayer.GetPlayerID());
            // Updates physics to the new transform at once, so rays and overlaps in the same frame
            // see the piece.
            Physics.SyncTransforms();
            return go;
        }

        // Marks the piece as placed by the player, whatever the parameter list of the game's SetCreator is.
        private static void SetCreator(Piece piece, long id)
        {
            if (piece == null) return;
            // Takes the first public method with this name and fills the arguments by position.
            var method = typeof(Piece).GetMethods().FirstOrDefault(x => x.Name == "SetCreator");
            if (method == null) return;
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            // The player id goes into the first parameter; every further parameter gets a default,
            // zero-like for value types and null otherwise.
            args[0] = id;
            for (var i = 1; i < parameters.Length; i++)
                args[i] = parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
            try { method.Invoke(piece, args); }
            catch (Exception ex) { Info("SetCreator failed: " + ex.Message); }
        }

        private static Bounds ColliderBounds(GameObject go)
        {
            // Only solid colliders count; triggers are left out of the footprint.
            var cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
            // With no solid collider the bounds are zero-sized at the pivot, which Check reads as
            // a failure through its size test.
            if (cols.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            // Starts from the first collider's bounds rather than an empty Bounds, so the world
            // origin is never pulled into the box.
            var b = cols[0].bounds;
            foreach (var c in cols) b.Encapsulate(c.bounds);
            return b;
        }

        // A vanilla piece to build on, set down so its footprint reaches just into the ground at its lowest point.
        private static GameObject Scaffold(string name, Vector3 at, Quaternion rot)
        {
            var go = Spawn(name, AtGround(at), rot);
            if (go == null) return null;

            // sit the footprint on the ground rather than the pivot, since pivots differ between prefabs
            var b = ColliderBounds(go);
            var need = float.MaxValue;
            // Probes the ground under the two footprint corners given by min/max, the other two
            // corners and the centre; y is ignored because GroundY is called at at.y.
            foreach (var c in new[] { b.min, b.max, new Vector3(b.min.x, 0f, b.max.z), new Vector3(b.max.x, 0f, b.min.z), b.center })
                need = Mathf.Min(need, GroundY(new Vector3(c.x, at.y, c.z)));
            // Moves the piece so its collider bottom sits 5 cm below the lowest probe. Example:
            // bottom at 10.30, lowest ground 10.00, so it moves by −0.35 and the bottom ends at
            // 9.95.
            go.transform.position += Vector3.up * (need - 0.05f - b.min.y);
            Physics.SyncTransforms();
            return go;
        }

        private static GameObject Beam(Vector3 spot, Vector3 fwd, Vector3 right)
        {
            // First placed 3 m above the spot as a starting point; it is moved down onto the poles
            // below.
            var beam = Spawn("wood_beam", spot + Vector3.up * 3f, Quaternion.LookRotation(-fwd));
            if (beam == null) return null;

            // turn it so its long side runs sideways
            var b = ColliderBounds(beam);
            // Compares the size along the sideways axis with the size along the facing; if the
            // beam is longer front to back, it is turned to lie along right.
            if (Mathf.Abs(Vector3.Dot(b.size, Abs(right))) < Mathf.Abs(Vector3.Dot(b.size, Abs(fwd))))
            {
                beam.transform.rotation = Quaternion.LookRotation(right);
                Physics.SyncTransforms();
                b = ColliderBounds(beam);
            }
            // Length across the view, used to set the poles apart.
            var length = Mathf.Abs(Vector3.Dot(b.size, Abs(right)));

            // A post near each end, and the beam laid on top of the taller one.
            var deepest = float.MinValue;
            foreach (var x in new[] { -1f, 1f })
            {
                // Each pole stands 0.12 m in from a beam end, on the ground through Scaffold, so
                // its height follows the terrain.
                var pole = Scaffold("wood_pole2", spot + right * x * (length / 2f - 0.12f), Quaternion.LookRotation(-fwd));
                // Despite the name, this keeps the highest pole top.
                if (pole != null) deepest = Mathf.Max(deepest, ColliderBounds(pole).max.y);
            }
            // With neither pole spawned the beam stays 3 m up with nothing under it.
            if (deepest == float.MinValue) return beam;

            // Drops the beam so its underside is 2 cm below the taller pole's top, resting on it.
            beam.transform.position += Vector3.up * (deepest - 0.02f - b.min.y);
            Physics.SyncTransforms();
            Info($"beam {length:0.00} m long, underside {ColliderBounds(beam).min.y - GroundY(spot):0.00} m above the ground");
            return beam;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        // The ray may pass through other pieces first. Walk the hits and take the nearest one on the target.
        private static bool HitOn(GameObject target, Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        {
            // All triggers are ignored and hits are taken in order of distance.
            foreach (var h in Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Accepts a hit on the target or any of its children; pieces nearer along the ray
                // are skipped.
                if (h.collider != null && h.collider.transform.IsChildOf(target.transform))
                {
                    hit = h;
                    return true;
                }
            }
            hit = default;
            return false;
        }

        // A wall decoration at a point on the wall, turned round if its model would otherwise sit behind the face.
        private static GameObject OnWall(string name, Vector3 at, Vector3 n)
        {
            // Forward is set along the wall (n × up), which makes the piece's local +X point along
            // n, out of the face.
            var go = Spawn(name, at, Quaternion.LookRotation(Vector3.Cross(n, Vector3.up), Vector3.up));
            if (go == null) return null;

            var bounds = RenderBounds(go);
            // If the rendered centre is behind the face point, the model faces the other way; the
            // piece is turned so +X points into the wall.
            var outward = Vector3.Dot(bounds.center - at, n);
            var face = "+X out of the wall";
            if (outward < 0f)
            {
                go.transform.rotation = Quaternion.LookRotation(Vector3.Cross(-n, Vector3.up), Vector3.up);
                Physics.SyncTransforms();
                bounds = RenderBounds(go);
                face = "+X into the wall";
            }

            // Where every visible vertex sits against the wall plane. A positive minimum is a vertex set off the
            // face, which is a picture of a gap.
            var minOff = float.MaxValue;
            var maxOff = float.MinValue;
            foreach (var r in VisibleRenderers(go))
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    // Signed distance of each vertex from the wall plane along n; negative is
                    // inside the wall, positive stands off it.
                    var off = Vector3.Dot(r.transform.TransformPoint(v) - at, n);
                    minOff = Mathf.Min(minOff, off);
                    maxOff = Mathf.Max(maxOff, off);
                }
            }
            // If no renderer has a mesh, the offsets stay at their float.MaxValue / float.MinValue
            // starting values.
            Info($"{name}: hung with {face}; model from {minOff:0.000} to {maxOff:0.000} m off the wall face (gap if the first is > 0)");
            return go;
        }

        private static void Clear()
        {
            // Skips entries already destroyed, such as pieces that broke.
            foreach (var go in Spawned)
            {
                if (go == null) continue;
                var nview = go.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    // Networked objects are claimed and destroyed through ZNetScene so their
                    // network entry goes too; others are destroyed directly.
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else UnityEngine.Object.Destroy(go);
            }
            // Emptied after each pass so the next pass only removes its own objects.
            Spawned.Clear();
        }

        private static readonly List<GameObject> Spawned = new List<GameObject>();
        /// <summary>
        /// Layers used by FindSpot's overlap test; anything with a collider on them counts as
        /// blocking.
        /// </summary>
        private static readonly int BuildMask = LayerMask.GetMask(
            "piece", "piece_nonsolid", "static_solid", "Default_small", "Default", "vehicle");

        // Renderers that are drawn: enabled, active and not particle systems.
        private static IEnumerable<Renderer> VisibleRenderers(GameObject go)
        {
            return go.GetComponentsInChildren<Renderer>().Where(r =>
                r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer));
        }

        private static Bounds RenderBounds(GameObject go)
        {
            // With no visible renderer the result is a zero-sized box at the pivot, which Check
            // reads as zero renderers.
            var b = new Bounds(go.transform.position, Vector3.zero);
            var any = false;
            foreach (var r in VisibleRenderers(go))
            {
                // The first renderer starts the box, for the same reason as in ColliderBounds.
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        private static string Local(GameObject go, Bounds b)
        {
            // Centre in the piece's local space but size in world units, so both can be compared
            // with the prefab.
            return $"centre {V(go.transform.InverseTransformPoint(b.center))} size {V(b.size)}";
        }

        private static void AuditHammer()
        {
            // The hammer's build table is read from the item prefab; if either is missing,
            // inHammer is false for every piece.
            var hammerItem = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
            var table = hammerItem?.m_itemData.m_shared.m_buildPieces;
            var problems = 0;
            // The extra names are not placed in the world; Distinct drops the second YuleWreath.
            foreach (var name in Ground.Concat(Walls).Concat(Hanging).Concat(new[] { "YuleWreath", "YuleAdventCalendar", "YuleGarland" }).Distinct())
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                var piece = prefab?.GetComponent<Piece>();
                var inHammer = table != null && prefab != null && table.m_pieces.Contains(prefab);
                var hasIcon = piece != null && piece.m_icon != null && piece.m_icon.texture != null;
                var label = piece == null ? "" : Localization.instance.Localize(piece.m_name);
                var req = piece == null ? "" : string.Join(", ", piece.m_resources
                    .Select(r => (r.m_resItem != null ? r.m_resItem.name : "NULL") + " x" + r.m_amount));
                // A piece passes only if it is registered, in the hammer, has an icon, has a label
                // that does not start with "[", and every resource names an item. prefab != null
                // comes first so piece is never null when m_resources is read.
                var ok = prefab != null && inHammer && hasIcon
                         && !label.StartsWith("[")
                         && piece.m_resources.All(r => r.m_resItem != null);
                if (!ok) problems++;
                Log("decor hammer " + name, ok,
                    $"in ZNetScene {prefab != null}, in hammer {inHammer}, icon {(hasIcon ? piece.m_icon.rect.width + "px" : "MISSING")}, " +
                    $"name '{label}', category {piece?.m_category}, station {(piece != null && piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "none")}, " +
                    $"comfort {piece?.m_comfort} {piece?.m_comfortGroup}, needs {req}");
            }
            // Summary count of failed pieces for the audit.
            Jotunn.Logger.LogInfo($"Yuletide audit decor: {problems} problems");
        }

        private static IEnumerator Check(Player p, string name, GameObject piece, Vector3 front)
        {
            // Returns at once for a missing piece; Spawn has already logged that failure.
            if (piece == null) yield break;

            // Gives physics and support checks time to break or drop an unsupported piece before
            // it is looked at.
            yield return new WaitForSeconds(2.5f);
            // Unity's null test is true once the object has been destroyed, so this catches pieces
            // that broke.
            if (piece == null)
            {
                Log("decor " + name, false, "fell or broke within 2.5 s of placing");
                yield break;
            }

            // Includes inactive colliders, and prints whether each one is really enabled.
            foreach (var c in piece.GetComponentsInChildren<Collider>(true))
                Info($"{name} collider {c.name} {c.GetType().Name} layer {LayerMask.LayerToName(c.gameObject.layer)} trigger {c.isTrigger} enabled {c.enabled && c.gameObject.activeInHierarchy}: {Local(piece, c.bounds)}");

            var cb = ColliderBounds(piece);
            var rb = RenderBounds(piece);
            Info($"{name} colliders {Local(piece, cb)}; model {Local(piece, rb)}");

            // All renderers, inactive ones too, so the count of hidden ones is total minus
            // visible.
            var renderers = piece.GetComponentsInChildren<Renderer>(true);
            var vis = VisibleRenderers(piece).ToArray();
            Info($"{name}: {vis.Length} visible renderers, {renderers.Length - vis.Length} hidden (the vanilla look)");
            foreach (var r in vis)
            {
                var mf = r.GetComponent<MeshFilter>();
                var mat = r.sharedMaterial;

                // Texture name and size for a material slot, or "none" when the material lacks it.
                string Tex(string prop) => mat != null && mat.HasProperty(prop) && mat.GetTexture(prop) != null
                    ? $"{mat.GetTexture(prop).name} {mat.GetTexture(prop).width}x{mat.GetTexture(prop).height}"
                    : "none";

                // Reports whether the _EMISSION keyword is on together with the stored colour.
                var em = mat != null && mat.HasProperty("_EmissionColor")
                    ? $"{(mat.IsKeywordEnabled("_EMISSION") ? "on" : "off")} {mat.GetColor("_EmissionColor")}"
                    : "n/a";
                Info($"{name} renderer {r.name}: mesh {(mf?.sharedMesh != null ? mf.sharedMesh.name + " " + mf.sharedMesh.vertexCount + " verts" : "none")}, " +
                     $"material {mat?.name} shader {mat?.shader?.name}, albedo {Tex("_MainTex")}, " +
                     $"normal {Tex("_BumpMap")}, emission {em}, emission map {Tex("_EmissionMap")}, " +
                     $"layer {LayerMask.LayerToName(r.gameObject.layer)}, shadows {r.shadowCastingMode}");
            }

            foreach (var l in piece.GetComponentsInChildren<Light>(true))
                Info($"{name} light {l.name}: enabled {l.enabled && l.gameObject.activeInHierarchy}, {l.type} range {l.range:0.0} intensity {l.intensity:0.00} colour {l.color}");

            var wnt = piece.GetComponent<WearNTear>();
            var support = -1f;
            // GetSupport is called by reflection; on failure support stays −1 in the log and does
            // not affect the verdict.
            try { support = Traverse.Create(wnt).Method("GetSupport").GetValue<float>(); }
            catch (Exception) { }

            var cp = piece.GetComponent<Piece>();
            var placed = cp != null && cp.IsPlacedByPlayer();

            SetTime(0.5f);
            yield return new WaitForSeconds(2.5f);

            // Seen from in front and to the side, in daylight.
            var tex = new Texture2D(1200, 1200, TextureFormat.RGB24, false);
            var side = Vector3.Cross(Vector3.up, front);
            // Front-quarter view from the front, slightly to the side and above, then a mainly
            // side view.
            var dirs = new[] { (front + side * 0.6f + Vector3.up * 0.3f).normalized, (side + front * 0.25f + Vector3.up * 0.15f).normalized };
            // The character is hidden only for the synchronous Grab calls and shown again before
            // the next yield.
            var hidden = HidePlayer(p);
            for (var i = 0; i < 2; i++)
                Grab(rb.center, rb, dirs[i], 1.25f, tex, i * Tile, Tile);
            ShowPlayer(hidden);

            // And at night.
            SetTime(0f);
            // Three seconds at midnight so lights and emission have switched for night.
            yield return new WaitForSeconds(3f);
            hidden = HidePlayer(p);
            for (var i = 0; i < 2; i++)
                Grab(rb.center, rb, dirs[i], 1.25f, tex, i * Tile, 0);
            ShowPlayer(hidden);

            // Puts the time back to noon for whatever comes next.
            SetTime(0.5f);
            Save(tex, "decor_" + Key(name));

            var alive = piece != null;
            // Passes only if the piece still exists, has at least one visible renderer, a
            // non-trivial collider (squared size over 0.0001) and counts as player-placed.
            var pass = alive && vis.Length > 0 && cb.size.sqrMagnitude > 0.0001f && placed;
            Log("decor " + name, pass,
                $"still standing {alive}, support {support:0.0}, placed by player {placed}, {vis.Length} renderers, " +
                $"collider size {V(cb.size)} vs model {V(rb.size)}");
        }

        // How far the model's bottom sits from the ground under its origin, with a close picture of its feet.
        private static IEnumerator OnGround(Player p, string name, GameObject piece, Vector3 front)
        {
            SetTime(0.5f);
            yield return new WaitForSeconds(1f);
            if (piece == null) yield break;

            var rb = RenderBounds(piece);
            var at = piece.transform.position;
            // The verdict uses the ground under the origin; the footprint corners below only feed
            // the log line.
            var under = GroundY(at); // the ground under the origin
            var lo = under;
            var hi = under;
            foreach (var c in new[]
            {
                new Vector3(rb.min.x, 0f, rb.min.z), new Vector3(rb.min.x, 0f, rb.max.z),
                new Vector3(rb.max.x, 0f, rb.min.z), new Vector3(rb.max.x, 0f, rb.max.z)
            })
            {
                var h = GroundY(new Vector3(c.x, at.y, c.z));
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            // Positive means the model floats above the ground, negative that it sinks into it.
            var gap = rb.min.y - under;

            // Frame the lowest 0.3 m of the model.
            var span = Mathf.Min(Mathf.Max(rb.size.x, rb.size.z), 1.4f);
            // The box is centred 0.15 m above the ground and 0.3 m tall, so it spans the ground to
            // 0.3 m up.
            var focus = new Bounds(new Vector3(rb.center.x, under + 0.15f, rb.center.z), new Vector3(span, 0.3f, span));
            var side = Vector3.Cross(Vector3.up, front);
            // Two tiles side by side: front-quarter and side, both nearly at ground level.
            var tex = new Texture2D(1200, Tile, TextureFormat.RGB24, false);
            yield return new WaitForEndOfFrame();
            // keep the character out of the pictures
            var hidden = HidePlayer(p);
            Grab(focus.center, focus, (front + side * 0.35f + Vector3.up * 0.04f).normalized, 1.15f, tex, 0, 0);
            Grab(focus.center, focus, (side + front * 0.15f + Vector3.up * 0.04f).normalized, 1.15f, tex, Tile, 0);
            ShowPlayer(hidden);
            Save(tex, "decor_" + Key(name) + "_feet");

            // Passes when the model bottom is within 6 cm of the ground under the origin, either
            // way.
            Log("decor " + name + " on ground", Mathf.Abs(gap) < 0.06f,
                $"model bottom {rb.min.y:0.000}, ground under centre {under:0.000} (gap {gap:+0.000;-0.000;0.000} m), " +
                $"ground under the footprint {lo:0.000}..{hi:0.000}, piece origin {at.y:0.000}");
        }

        private static IEnumerator Twinkle(Player p, GameObject tree, Vector3 front)
        {
            var lights = new List<Renderer>();
            // Looks for direct children yule_tree_light0 to yule_tree_light5; missing names are
            // skipped, so fewer groups are allowed.
            for (var i = 0; i < 6; i++)
            {
                var t = tree.transform.Find("yule_tree_light" + i);
                if (t != null && t.GetComponent<Renderer>() != null) lights.Add(t.GetComponent<Renderer>());
            }
            if (lights.Count == 0)
            {
                Log("decor tree twinkle", false, "no yule_tree_light children");
                yield break;
            }

            SetTime(0f);
            yield return new WaitForSeconds(3f);

            // Capture three moments 0.9 s apart and read each light group's emission at each.
            var bounds = RenderBounds(tree);
            // Frame is 60% of the tree's size, moved up by a tenth of its height.
            var close = new Bounds(bounds.center + Vector3.up * bounds.size.y * 0.1f, bounds.size * 0.6f);
            var tex = new Texture2D(1800, Tile, TextureFormat.RGB24, false);
            var block = new MaterialPropertyBlock();
            // One emission reading per light group at each of the three moments.
            var seen = new float[lights.Count, 3];
            var dir = (front + Vector3.up * 0.15f).normalized;

            var start = Time.time;
            var phases = new[] { 0f, 0.9f, 1.8f };
            for (var k = 0; k < 3; k++)
            {
                while (Time.time - start < phases[k]) yield return null;
                yield return new WaitForEndOfFrame();
                var hidden = HidePlayer(p);
                Grab(close.center, close, dir, 1.1f, tex, k * Tile, 0);
                ShowPlayer(hidden);
                for (var i = 0; i < lights.Count; i++)
                {
                    // Reads the renderer's own property block, where per-renderer emission is
                    // stored, not the shared material.
                    lights[i].GetPropertyBlock(block);
                    var c = block.GetColor(EmissionColor);
                    // Brightness is the largest of the red, green and blue channels.
                    seen[i, k] = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                }
            }
            Save(tex, "decor_Tree_twinkle");

            var maxSwing = 0f;
            for (var i = 0; i < lights.Count; i++)
            {
                var lo = Mathf.Min(seen[i, 0], Mathf.Min(seen[i, 1], seen[i, 2]));
                var hi = Mathf.Max(seen[i, 0], Mathf.Max(seen[i, 1], seen[i, 2]));
                // The largest change of any single group across the three readings is what is
                // judged.
                maxSwing = Mathf.Max(maxSwing, hi - lo);
                Info($"tree light group {i}: emission {seen[i, 0]:0.00} / {seen[i, 1]:0.00} / {seen[i, 2]:0.00} at 0 / 0.9 / 1.8 s, renderer enabled {lights[i].enabled}");
            }
            // Passes when some group's brightness changes by more than 0.05.
            Log("decor tree twinkle", maxSwing > 0.05f,
                $"{lights.Count} light groups, largest change {maxSwing:0.00} over 1.8 s at night");

            SetTime(0.5f);
        }

        // At night the two lantern lights must change in intensity by themselves, and the glow part must be on.
        private static IEnumerator Lanterns(Player p, GameObject nut, Vector3 front)
        {
            // Only lights named yule_lantern_light count; the pass needs exactly two.
            var ls = nut.GetComponentsInChildren<Light>().Where(l => l.name == "yule_lantern_light").ToArray();

            SetTime(0f);
            yield return new WaitForSeconds(3f);
            var lo = float.MaxValue;
            var hi = float.MinValue;
            var t0 = Time.time;
            // Samples every frame for 1.2 s; lo and hi are pooled over both lights, so either one
            // flickering widens the range.
            while (Time.time - t0 < 1.2f)
            {
                foreach (var l in ls)
                {
                    lo = Mathf.Min(lo, l.intensity);
                    hi = Mathf.Max(hi, l.intensity);
                }
                yield return null;
            }

            yield return new WaitForEndOfFrame();
            // Frame around the lanterns: 1.1 m wide and deep, 0.9 m tall, centred 0.45 m above the
            // piece origin.
            var b = new Bounds(nut.transform.position + Vector3.up * 0.45f, new Vector3(1.1f, 0.9f, 1.1f));
            var tex = new Texture2D(1200, Tile, TextureFormat.RGB24, false);
            var side = Vector3.Cross(Vector3.up, front);
            var hidden = HidePlayer(p);
            Grab(b.center, b, (front + Vector3.up * 0.2f).normalized, 1.2f, tex, 0, 0);
            Grab(b.center, b, (front + side * 0.8f + Vector3.up * 0.3f).normalized, 1.2f, tex, Tile, 0);
            ShowPlayer(hidden);
            Save(tex, "decor_NutcrackerViking_lanterns");

            var glow = nut.transform.Find("YulePieceBody_nutcracker_viking_glow");
            var glowOn = glow != null && glow.GetComponent<Renderer>() != null && glow.GetComponent<Renderer>().enabled;
            // Passes with two lights, an intensity range above 0.02 and the glow child's renderer
            // enabled. With no lights, lo and hi keep their start values and the range test fails.
            Log("decor nutcracker lanterns", ls.Length == 2 && hi - lo > 0.02f && glowOn,
                $"{ls.Length} lantern lights, intensity {lo:0.00}..{hi:0.00} over 1.2 s, glow part {(glow == null ? "MISSING" : glowOn ? "on" : "off")}");

            SetTime(0.5f);
        }

        // A lantern must swing in the wind and further when knocked, and its light must sit on the swinging part.
        private static IEnumerator LanternSwing(string name, GameObject piece)
        {
            // The swinging part is looked up under this name for the lantern pieces too.
            var pivot = piece.transform.Find("yule_mistletoe_pivot");
            if (pivot == null) { Log("decor " + name + " swing", false, "no yule_mistletoe_pivot"); yield break; }
            // Tilt is the angle in degrees between the pivot's local rotation and its rest pose.
            float Tilt() => Quaternion.Angle(Quaternion.identity, pivot.localRotation);
            yield return new WaitForSeconds(1f);

            var calm = Tilt();
            // Full wind for 8 s; only the second 4 s are counted, so the swing has time to build.
            EnvMan.instance.SetDebugWind(90f, 1f);
            var wind = 0f;
            var start = Time.time;
            while (Time.time - start < 8f)
            {
                if (Time.time - start > 4f) wind = Mathf.Max(wind, Tilt());
                yield return null;
            }
            EnvMan.instance.SetDebugWind(0f, 0f);
            // Four seconds of still air so the swing dies down before the knock.
            yield return new WaitForSeconds(4f);

            var rest = Tilt();
            var knock = 0f;
            var wnt = piece.GetComponent<WearNTear>();
            // Invokes the damage callback directly, so the piece is knocked without taking real
            // damage.
            if (wnt != null) wnt.m_onDamaged?.Invoke();
            start = Time.time;
            // Peak tilt during the 1.2 s after the knock.
            while (Time.time - start < 1.2f) { knock = Mathf.Max(knock, Tilt()); yield return null; }

            // Searched only under the pivot, so a light that is found moves with the swinging
            // part.
            var light = pivot.GetComponentsInChildren<Light>().FirstOrDefault(x => x.name == "yule_lantern_light");
            // Passes when the knock exceeds 2°, the full wind exceeds 1°, and the light is on the
            // pivot.
            Log("decor " + name + " swing", knock > 2f && wind > 1f && light != null,
                $"calm {calm:0.0} deg, full wind up to {wind:0.0}, knock {rest:0.0} -> up to {knock:0.0} deg, light on the swinging part {light != null}");
        }

        // The mistletoe must rock in full and light wind, swing when knocked, and swing when a character walks under it.
        private static IEnumerator Sway(Player p, GameObject mist, Vector3 fwd, Vector3 right)
        {
            var pivot = mist.transform.Find("yule_mistletoe_pivot");
            if (pivot == null) { Log("decor mistletoe sway", false, "no yule_mistletoe_pivot"); yield break; }
            float Tilt() => Quaternion.Angle(Quaternion.identity, pivot.localRotation);
            yield return new WaitForSeconds(1.5f);

            var home = Tilt();
            EnvMan.instance.SetDebugWind(90f, 1f);
            float calm = 0f;
            float min = 999f;
            float peak = 0f;
            var start = Time.time;
            // Peak wind intensity is kept over all 8 s; tilt range only over the last 4 s once the
            // rocking has built up.
            while (Time.time - start < 8f)
            {
                peak = Mathf.Max(peak, EnvMan.instance.GetWindIntensity());
                if (Time.time - start > 4f)
                {
                    calm = Mathf.Max(calm, Tilt());
                    min = Mathf.Min(min, Tilt());
                }
                yield return null;
            }

            // Light wind at 0.3 intensity, also read only in the last 4 s; lightPeak is the last
            // sample, not a maximum.
            EnvMan.instance.SetDebugWind(90f, 0.3f);
            float light = 0f;
            float lightPeak = 0f;
            start = Time.time;
            while (Time.time - start < 8f)
            {
                if (Time.time - start > 4f)
                {
                    light = Mathf.Max(light, Tilt());
                    lightPeak = EnvMan.instance.GetWindIntensity();
                }
                yield return null;
            }
            EnvMan.instance.SetDebugWind(0f, 0f);
            Info($"mistletoe: {home:0.0} deg in calm air; full wind (intensity up to {peak:0.00}) rocks it {min:0.0}..{calm:0.0} deg; light wind (intensity {lightPeak:0.00}) up to {light:0.0} deg");

            // And a knock, which sets it swinging with no wind at all.
            yield return new WaitForSeconds(4f);
            var wnt = mist.GetComponent<WearNTear>();
            var rest = Tilt();
            float knock = 0f;
            // Same knock as in LanternSwing, but timed over 1 s.
            if (wnt != null) wnt.m_onDamaged?.Invoke();
            start = Time.time;
            while (Time.time - start < 1f) { knock = Mathf.Max(knock, Tilt()); yield return null; }
            Info($"mistletoe: knock {rest:0.0} -> up to {knock:0.0} deg");
            // Lets the knock swing settle before the walk.
            yield return new WaitForSeconds(3.5f);

            // Walk the character under it for two seconds.
            var ospot = mist.transform.position;
            // Start point is 2 m behind the mistletoe on the viewer's side, 5 cm above the ground,
            // so walking along fwd passes under it.
            var walk = AtGround(ospot - fwd * 2f) + Vector3.up * 0.05f;
            var body = p.GetComponent<Rigidbody>();
            // Puts the character at the start point facing fwd, and also sets the rigidbody and
            // clears its velocity so physics keeps the new pose. SetLookDir is called by
            // reflection and skipped if that fails.
            void Stand()
            {
                p.transform.position = walk;
                p.transform.rotation = Quaternion.LookRotation(fwd);
                if (body != null)
                {
                    body.position = walk;
                    body.rotation = p.transform.rotation;
                    body.velocity = Vector3.zero;
                }
                try { Traverse.Create(p).Method("SetLookDir", new[] { typeof(Vector3), typeof(float) }).GetValue(fwd, 0f); }
                catch (Exception) { }
            }
            Stand();
            yield return new WaitForSeconds(0.8f);
            var before = p.transform.position;
            // A 0.35 s trial push along fwd, used to learn how SetControls reads movedir.
            _move = fwd; _run = false; _drive = true;
            yield return new WaitForSeconds(0.35f);
            _drive = false; _move = Vector3.zero;
            var moved = p.transform.position - before;
            moved.y = 0f;
            // If the character went along fwd, or barely moved, movedir is taken as world space
            // and fwd is used; otherwise it is taken as relative to the look direction and
            // Vector3.forward is used, which means straight ahead because Stand faces fwd.
            var absolute = moved.magnitude < 0.05f || Vector3.Dot(moved.normalized, fwd) > 0.7f;
            var path = absolute ? fwd : Vector3.forward;
            Info($"mistletoe walk: trial moved {V(moved)} for world {V(fwd)}: movedir taken as {(absolute ? "world" : "look-relative")}");
            // Back to the start point after the trial step.
            Stand();
            yield return new WaitForSeconds(2.5f); // settle before the clock starts

            rest = Tilt();
            var tex = new Texture2D(1800, Tile, TextureFormat.RGB24, false);
            // Frame centred halfway between the mistletoe origin and the ground, 2.5 m wide and
            // deep, and 0.3 m taller than that height.
            var under = new Bounds(new Vector3(ospot.x, (ospot.y + GroundY(ospot)) * 0.5f, ospot.z),
                new Vector3(2.5f, ospot.y - GroundY(ospot) + 0.3f, 2.5f));
            // Camera mostly to the side, a little up and slightly behind, so the character's path
            // crosses the picture.
            var side = (right + Vector3.up * 0.1f - fwd * 0.2f).normalized;
            var f = 0;
            var max = 0f;
            float closest = float.MaxValue;
            // Three pictures at 0.35, 0.7 and 1.05 s into the walk, laid side by side in the 1800
            // px sheet.
            var cuts = new[] { 0.35f, 0.7f, 1.05f };
            _move = path; _run = false; _drive = true;
            start = Time.time;
            while (Time.time - start < 2f)
            {
                var across = p.transform.position - ospot;
                across.y = 0f;
                // Closest horizontal distance from the character to the mistletoe origin over the
                // walk.
                closest = Mathf.Min(closest, across.magnitude);
                max = Mathf.Max(max, Tilt());
                if (f < 3 && Time.time - start >= cuts[f])
                {
                    // Waits for the end of the frame before rendering; the walk clock keeps
                    // running meanwhile.
                    yield return new WaitForEndOfFrame();
                    Grab(under.center, under, side, 1.1f, tex, f * Tile, 0);
                    Info($"mistletoe walk frame {f} at {Time.time - start:0.00} s: swing {Tilt():0.0} deg, character {Vector3.Dot(p.transform.position - ospot, fwd):0.00} m along, speed {p.GetVelocity().magnitude:0.00} m/s");
                    f++;
                }
                yield return null;
            }
            var hang = Time.time;
            // Keeps tracking the peak tilt for another 1.5 s, so a swing that comes late still
            // counts; the character is still being driven.
            while (Time.time - hang < 1.5f) { max = Mathf.Max(max, Tilt()); yield return null; }
            _drive = false; _move = Vector3.zero;
            // Distance covered along fwd from the start point; less than 2.5 m means the character
            // stopped short of 0.5 m past the mistletoe.
            var walked = Vector3.Dot(p.transform.position - walk, fwd);
            Save(tex, "decor_Mistletoe_walk");
            // Passes when full wind rocks it above 5°, the knock and the walk each swing it above
            // 2°, and the character passes within 0.6 m of it.
            Log("decor mistletoe sway", calm > 5f && knock > 2f && max > 2f && closest < 0.6f,
                $"rest {rest:0.0} deg, full wind {min:0.0}..{calm:0.0}, light wind up to {light:0.0}, knock up to {knock:0.0}, walk-under up to {max:0.0} deg; " +
                $"character walked {walked:0.00} m in 2 s, passed {closest:0.00} m from the string ({f} frames)" + (walked < 2.5f ? " - did not get past it" : ""));
        }

        // Switches off the character's renderers for a picture; ShowPlayer turns back on the ones it switched off.
        private static List<Renderer> HidePlayer(Player p)
        {
            // Only renderers that are on are collected, so ShowPlayer never turns on one that was
            // already off.
            var list = p.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            foreach (var r in list) r.enabled = false;
            return list;
        }

        private static void ShowPlayer(List<Renderer> list)
        {
            // Skips renderers destroyed in the meantime.
            foreach (var r in list) if (r != null) r.enabled = true;
        }

        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// Tile size in pixels; the render texture is this square and every sheet is laid out in
        /// multiples of it.
        /// </summary>
        private const int Tile = 600;

        /// <summary>
        /// Renders one square view of the bounds b, looking at the point at from direction dir, and
        /// copies it into tex with its lower-left corner at (x, y).
        /// </summary>
        private static void Grab(Vector3 at, Bounds b, Vector3 dir, float margin, Texture2D tex, int x, int y)
        {
            // The camera is made once and reused; it copies the main camera's settings and stays
            // disabled, so it only draws when Render is called.
            if (_cam == null)
            {
                var camGo = new GameObject("YuleDecorTestCam");
                UnityEngine.Object.DontDestroyOnLoad(camGo);
                _cam = camGo.AddComponent<Camera>();
                var main = Utils.GetMainCamera();
                if (main != null) _cam.CopyFrom(main);
                _cam.enabled = false;
                _rt = new RenderTexture(Tile, Tile, 24);
            }
            _cam.targetTexture = _rt;
            // A 40° square view; the distance below uses the half-angle of 20°.
            _cam.fieldOfView = 40f;
            _cam.aspect = 1f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 800f;

            // Back off far enough that the whole bounds fit at that field of view.
            var extent = Mathf.Max(b.size.x, b.size.y, b.size.z, 0.3f) * 0.5f * margin;
            var dist = extent / Mathf.Tan(20f * Mathf.Deg2Rad) + 0.2f;
            _cam.transform.position = at + dir * dist;
            _cam.transform.LookAt(at);
            _cam.Render();
            // ReadPixels reads from the active render texture, so it is set for the copy and reset
            // afterward.
            RenderTexture.active = _rt;
            tex.ReadPixels(new Rect(0f, 0f, Tile, Tile), x, y);
            RenderTexture.active = null;
        }

        private static IEnumerator IconSheet()
        {
            // Waits for the end of the frame before doing its own rendering.
            yield return new WaitForEndOfFrame();
            var items = Ground.Concat(Walls).Concat(Hanging).ToArray();
            // One 128 px cell per piece with an 8 px gap and 8 px border: 12 pieces give a 1640 ×
            // 144 sheet.
            var tex = new Texture2D(items.Length * 136 + 8, 144, TextureFormat.RGB24, false);
            var bg = new Color(0.24f, 0.21f, 0.18f);
            var clear = new Color[tex.width * tex.height];
            for (var i = 0; i < clear.Length; i++) clear[i] = bg;
            tex.SetPixels(clear);

            var x = 8;
            foreach (var name in items)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                var sprite = prefab?.GetComponent<Piece>()?.m_icon;
                if (sprite != null && sprite.texture != null)
                {
                    // Each icon is drawn into its own temporary 128 px texture and released after
                    // reading.
                    var rt = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32);
                    var r = sprite.textureRect;
                    // Scale and offset select the sprite's rectangle within its texture, so icons
                    // packed in an atlas come out cropped to themselves.
                    var scale = new Vector2(r.width / sprite.texture.width, r.height / sprite.texture.height);
                    var offset = new Vector2(r.x / sprite.texture.width, r.y / sprite.texture.height);
                    // The previous active render texture is restored after reading, so other
                    // rendering is left as it was.
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    GL.Clear(true, true, Color.clear);
                    Graphics.Blit(sprite.texture, rt, scale, offset);
                    var one = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                    one.ReadPixels(new Rect(0f, 0f, 128f, 128f), 0, 0);
                    one.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);

                    // Sprites carry alpha; flatten onto the sheet's background.
                    var px = one.GetPixels();
                    for (var i = 0; i < px.Length; i++)
                        px[i] = Color.Lerp(bg, new Color(px[i].r, px[i].g, px[i].b), px[i].a);
                    tex.SetPixels(x, 8, 128, 128, px);
                    UnityEngine.Object.Destroy(one);
                }
                // Moves to the next cell even when an icon is missing, leaving a blank cell in
                // that piece's place.
                x += 136;
            }
            Save(tex, "decor_icons");
        }

        private static void Save(Texture2D tex, string name)
        {
            // Applies pixel changes before encoding; Save owns the texture and destroys it at the
            // end, so callers must not reuse it.
            tex.Apply();

            // Encode as JPG, lowering the quality until the file is under 600 KB.
            var enc = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToJPG", new[] { typeof(Texture2D), typeof(int) });
            byte[] bytes = null;
            foreach (var quality in new[] { 85, 75, 62, 50 })
            {
                bytes = enc?.Invoke(null, new object[] { tex, quality }) as byte[];
                // Stops at the first quality that comes in under 600 KB; if even quality 50 is
                // over, that last encoding is still written.
                if (bytes == null || bytes.Length < 600 * 1024) break;
            }
            if (bytes != null) File.WriteAllBytes(Path.Combine(Dir, name + ".jpg"), bytes);
            Info($"picture {name}.jpg {tex.width}x{tex.height} {(bytes == null ? 0 : bytes.Length / 1024)} KB");
            UnityEngine.Object.Destroy(tex);
        }

        // While the test drives the character, its movement input is replaced with the test's own.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class ControlsPatch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool run, ref bool autoRun, ref bool jump, ref bool attack, ref bool crouch)
            {
                // Acts only while Sway is driving and only on the local player; other calls pass
                // through unchanged.
                if (!_drive || __instance != Player.m_localPlayer) return;
                movedir = _move;
                run = _run;
                // Forces the other inputs off so the character only walks, at the speed set by
                // _run.
                autoRun = false;
                jump = false;
                attack = false;
                crouch = false;
            }
        }
    }
}
