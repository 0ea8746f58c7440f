/*
 * Runs an in-game check of three sled prefabs and logs a PASS or FAIL line per check, with PNG
 * pictures saved as it goes. Run first measures hip height on a vanilla chair and keeps it in
 * _refHip. It then runs OneSled for each sled where the player stands, searches the world
 * generator for flat snow land, teleports there, repeats the runs and brings the player back.
 * OneSled picks a lane, spawns the sled and reindeer, hitches them, seats the player, drives
 * through SledRide's static test inputs, scores the run and destroys what it spawned.
 * SitAndMeasure passes its result back through the static _lastHip field.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Yuletide.Pieces;

namespace Yuletide
{
    /// <summary>
    /// One-shot check of the three sleds: set each down on a flat lane near
    /// the player and again on snow, hitch reindeer through the real Request
    /// path, seat the player on it, drive a few seconds, and photograph it,
    /// writing pictures into BepInEx/yuletide_selftest/sleds/. It uses the
    /// real prefabs and the real pieces, so the pass is the same code path a
    /// player's sled takes.
    /// </summary>
    internal static class SelfTestSleds
    {
        /// <summary>
        /// Each name is looked up in ZNetScene, and the array order is the order of the runs. A
        /// name with no prefab logs a FAIL and is skipped.
        /// </summary>
        private static readonly string[] SledNames =
        {
            "YuleSledWood",
            "YuleSledReinforced",
            "YuleSledRoyal",
        };

        /// <summary>
        /// Resolves to BepInEx root/yuletide_selftest/sleds on every read. Run creates the folder
        /// before any picture is written.
        /// </summary>
        private static string Dir
        {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(Paths.BepInExRootPath, "yuletide_selftest"), "sleds"); }
        }

        /// <summary>
        /// One line per check in the form "YULE TEST PASS|FAIL what: detail", so a log search for
        /// PASS and FAIL gives the full result.
        /// </summary>
        private static void Log(string what, bool ok, string detail)
        {
            Jotunn.Logger.LogInfo("YULE TEST " + (ok ? "PASS" : "FAIL") + " " + what + ": " + detail);
        }

        private static void Info(string what)
        {
            Jotunn.Logger.LogInfo("YULE SLED " + what);
        }

        /// <summary>
        /// Falls back to the point's own y when there is no ZoneSystem or GetGroundHeight reports
        /// no height, so callers always get a usable number.
        /// </summary>
        private static float GroundY(Vector3 at)
        {
            float y;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y) ? y : at.y;
        }

        private static Vector3 AtGround(Vector3 at)
        {
            at.y = GroundY(at);
            return at;
        }

        /// <summary>
        /// Coroutine: each nested IEnumerator yielded here runs to its end before the next step
        /// starts. The reference sit must come first, because the seat checks in OneSled compare
        /// against _refHip.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            System.IO.Directory.CreateDirectory(Dir);
            Vector3 home = p.transform.position;
            Info("start at " + home + ", biome " + Heightmap.FindBiome(home));

            // If piece_chair02 is missing, _refHip stays NaN and the seat checks use the plain 0
            // to 0.3 m cushion range instead.
            yield return SitReference(p);
            foreach (string name in SledNames)
            {
                yield return OneSled(p, name, "here");
            }

            // Then up north for the snow runs: flat Deep North land if there
            // is any, else a flat Mountain lane.
            Vector3 snow;
            // Deep North is searched over the whole world. The Mountain fallback is searched in
            // rings around where the player stood.
            if (FindSnow(home, out snow))
            {
                Info("snow spot " + snow + ", biome " + WorldGenerator.instance.GetBiome(snow));
                // The arrival point is 1 m above the found spot, so the player drops onto the
                // ground rather than into it.
                p.TeleportTo(snow + Vector3.up * 1f, p.transform.rotation, true);
                float t0 = Time.time;
                yield return new WaitForSeconds(1f);
                // The 60 s limit counts from t0, so it includes the first second. A timeout does
                // not fail the test; the runs go ahead anyway, and a further 6 s are given for the
                // area to settle.
                while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(snow)) && Time.time - t0 < 60f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(6f);
                Heightmap.Biome here = Heightmap.FindBiome(p.transform.position);
                Info("on snow at " + p.transform.position + ", biome " + here);
                // Deep North or the Mountain fallback passes: the sleds treat both as snow.
                Log("sled snow spot", here == Heightmap.Biome.Mountain || here == Heightmap.Biome.DeepNorth,
                    "standing in " + here);
                foreach (string name in SledNames)
                {
                    yield return OneSled(p, name, "snow");
                }
                // The way back waits only for the teleport to finish, not for the zone to load.
                p.TeleportTo(home + Vector3.up * 0.5f, p.transform.rotation, true);
                yield return new WaitForSeconds(1f);
                t0 = Time.time;
                while (p.IsTeleporting() && Time.time - t0 < 60f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
            }
            else
            {
                // The 8 m and 9 km in the text match FindMountain's starting spread limit and
                // outer ring.
                Log("sled snow spot", false, "no flat Deep North land and no Mountain spot under 8 m spread within 9 km");
            }
        }

        /// <summary>
        /// Deep North wins whenever it finds a lane; the Mountain search runs only when it does
        /// not.
        /// </summary>
        private static bool FindSnow(Vector3 from, out Vector3 at)
        {
            if (FindDeepNorth(out at))
            {
                return true;
            }
            Info("no flat Deep North land found; trying the Mountains");
            return FindMountain(from, out at);
        }

        /// <summary>
        /// Takes world-generator heights at 13 steps along the lane (-30 to 30 m, every 5 m) and 3
        /// across it (-4, 0 and 4 m), 39 points in all. It returns the highest minus the lowest;
        /// for example, heights from 49.5 to 52 give 2.5.
        /// </summary>
        private static float LaneSpread(WorldGenerator wg, Vector3 c, Vector3 dir)
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            for (float d = -30f; d <= 30f; d += 5f)
            {
                for (float s = -4f; s <= 4f; s += 4f)
                {
                    Vector3 p = c + dir * d + Vector3.Cross(Vector3.up, dir) * s;
                    float g = wg.GetHeight(p.x, p.z);
                    min = Mathf.Min(min, g);
                    max = Mathf.Max(max, g);
                }
            }
            return max - min;
        }

        /// <summary>
        /// Walks a 150 m grid over the northern part of the world, z 4000 to 9900. A cell counts as
        /// a candidate when its centre is Deep North at least 2 m above water and all eight points
        /// on a 60 m ring are Deep North and over 1.5 m above water. The candidate and heading with
        /// the lowest LaneSpread is kept, with its height from the world generator.
        /// </summary>
        private static bool FindDeepNorth(out Vector3 at)
        {
            at = Vector3.zero;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null)
            {
                return false;
            }
            // 30 m is used as the water level only when there is no ZoneSystem to ask.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float best = float.MaxValue;
            int candidates = 0;
            for (float z = 4000f; z <= 9900f; z += 150f)
            {
                for (float x = -9900f; x <= 9900f; x += 150f)
                {
                    // 9.801e7 is 9900², so cells farther than 9900 m from the world centre are
                    // skipped.
                    if (x * x + z * z > 9.801e7f)
                    {
                        continue;
                    }
                    Vector3 c = new Vector3(x, 0f, z);
                    if (wg.GetBiome(c) != Heightmap.Biome.DeepNorth)
                    {
                        continue;
                    }
                    float g = wg.GetHeight(x, z);
                    if (g < water + 2f)
                    {
                        continue;
                    }
                    bool everywhere = true;
                    for (int ring = 0; ring < 8 && everywhere; ring++)
                    {
                        Vector3 a = c + Quaternion.Euler(0f, ring * 45f, 0f) * Vector3.forward * 60f;
                        everywhere = wg.GetBiome(a) == Heightmap.Biome.DeepNorth && wg.GetHeight(a.x, a.z) > water + 1.5f;
                    }
                    if (!everywhere)
                    {
                        continue;
                    }
                    candidates++;
                    // Four headings, 0 to 135°, are enough because LaneSpread samples
                    // symmetrically around the centre, so each heading also covers its opposite.
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                        float spread = LaneSpread(wg, c, dir);
                        if (spread < best)
                        {
                            best = spread;
                            at = new Vector3(x, g, z);
                        }
                    }
                }
            }
            // A lane spread over 10 m counts as no find. The counts are logged either way, so a
            // failed search shows how close it came.
            if (candidates == 0 || best > 10f)
            {
                Info("Deep North: " + candidates + " land spots, flattest lane " + best.ToString("0.0") + " m");
                return false;
            }
            Info("Deep North spot " + at + ", flattest of " + candidates + " land spots, lane spread " + best.ToString("0.0") + " m");
            return true;
        }

        /// <summary>
        /// Scans rings 200 to 9000 m around 'from', every 150 m, with about 150 m between points on
        /// a ring. For example, the 200 m ring gets ceil(2π·200/150) = ceil(8.38) = 9 points.
        /// Nearer rings are scanned first, so the first lane under 3 m is the nearest such lane.
        /// Otherwise the flattest lane under 8 m is kept.
        /// </summary>
        private static bool FindMountain(Vector3 from, out Vector3 at)
        {
            at = Vector3.zero;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null)
            {
                return false;
            }
            float best = 8f;
            bool any = false;
            for (float ring = 200f; ring <= 9000f; ring += 150f)
            {
                int n = Mathf.CeilToInt(2f * Mathf.PI * ring / 150f);
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    Vector3 c = from + new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring);
                    Heightmap.Biome b = wg.GetBiome(c);
                    if (b != Heightmap.Biome.Mountain)
                    {
                        continue;
                    }
                    float h = wg.GetHeight(c.x, c.z);
                    // Mountain points below 32 m of ground height are skipped.
                    if (h < 32f)
                    {
                        continue;
                    }
                    // A lane the character can walk: the ground stays Mountain
                    // at both ends of a 50 m line. Score the four lanes; the
                    // first under 3 m of spread wins, else the flattest.
                    for (int lane = 0; lane < 4; lane++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, lane * 45f, 0f) * Vector3.forward;
                        float min = h;
                        float max = h;
                        // 11 steps along the 50 m lane and 3 across it, at -3, 0 and 3 m, with the
                        // centre height as the starting min and max.
                        for (float d = -25f; d <= 25f; d += 5f)
                        {
                            for (float s = -3f; s <= 3f; s += 3f)
                            {
                                Vector3 p = c + dir * d + Vector3.Cross(Vector3.up, dir) * s;
                                float g = wg.GetHeight(p.x, p.z);
                                min = Mathf.Min(min, g);
                                max = Mathf.Max(max, g);
                            }
                        }
                        // A lane must beat the best spread so far (8 m at the start), and both of
                        // its ends, 25 m out, must still be Mountain.
                        if (max - min >= best || wg.GetBiome(c + dir * 25f) != b || wg.GetBiome(c - dir * 25f) != b)
                        {
                            continue;
                        }
                        // The point is 20 m back along the lane from its centre, still inside the
                        // 25 m that was checked. Its height is the centre's height.
                        at = new Vector3(c.x, h, c.z) - dir * 20f;
                        if (max - min < 3f)
                        {
                            Info("snow lane spread " + (max - min).ToString("0.0") + " m");
                            return true;
                        }
                        // Each later lane must now be flatter than this one, so 'at' always holds
                        // the flattest accepted lane.
                        best = max - min;
                        any = true;
                    }
                }
            }
            if (any)
            {
                Info("snow lane spread " + best.ToString("0.0") + " m (no spot under 3 m; flattest used)");
            }
            return any;
        }

        /// <summary>
        /// Scores 136 lanes: 8 headings from each of 17 centres (the player's spot, plus 8 spots at
        /// 12 m and 8 at 24 m, turned 22.5° off the headings). Each lane starts 4 m out from its
        /// centre and runs 45 m. The lowest score wins, and the ground point 4 m out from the
        /// winning centre is returned as the sled's start. Example: spread 1.2 m, roughness 2.0 m
        /// and one blocker give 1.2 + 2.0 + 5 = 8.2; a wet lane adds 100.
        /// </summary>
        private static Vector3 Lane(Vector3 home, out Vector3 dir)
        {
            dir = Vector3.forward;
            float best = float.MaxValue;
            Vector3 spot = home;
            // The overlap tests below see every layer except these, so the ground itself and
            // characters are not counted as blockers.
            int mask = ~LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "item", "Water", "water", "viewblock", "pathblocker", "UI", "effect", "smoke", "hitbox", "weapon", "terrain", "Default_small");
            // All eight directions, from the spot itself and from sixteen
            // spots 12 and 24 m around it; the lowest score wins.
            List<Vector3> centers = new List<Vector3> { home };
            for (int i = 0; i < 8; i++)
            {
                foreach (float dist in new[] { 12f, 24f })
                {
                    centers.Add(home + Quaternion.Euler(0f, i * 45f + 22.5f, 0f) * Vector3.forward * dist);
                }
            }
            foreach (Vector3 center in centers)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                    // The score is the height spread along the lane plus the
                    // total up-and-down walked over it (a sled can slide on a
                    // slope, but not climb rocks or walk into a riverbank),
                    // and a per-blocker penalty so a slot between a shelter
                    // and a wall is not picked. A lane that reaches the water
                    // gets a heavy penalty.
                    Vector3 centerAt = AtGround(center + d * 4f);
                    float min = centerAt.y, max = centerAt.y, roughness = 0f;
                    float prev = centerAt.y;
                    // Ground under the water level plus 0.5 m counts as water, at the lane start
                    // or at any of the 22 sample points every 2 m after it.
                    bool wet = centerAt.y < ZoneSystem.instance.m_waterLevel + 0.5f;
                    for (float s = 2f; s <= 45f; s += 2f)
                    {
                        float g = GroundY(center + d * (4f + s));
                        if (g < ZoneSystem.instance.m_waterLevel + 0.5f)
                        {
                            wet = true;
                        }
                        min = Mathf.Min(min, g);
                        max = Mathf.Max(max, g);
                        roughness += Mathf.Abs(g - prev);
                        prev = g;
                    }
                    int blockers = 0;
                    // Ten boxes, every 5 m along the lane, each 6 m wide, 2.4 m tall and 5 m long,
                    // raised 1.5 m and turned along the lane. Only solid colliders not on a
                    // Character, over 0.8 m tall and over 0.6 m across, are counted. One collider
                    // inside several boxes counts once per box.
                    for (float s = 0f; s <= 45f; s += 5f)
                    {
                        blockers += Physics.OverlapBox(AtGround(center + d * (4f + s)) + Vector3.up * 1.5f, new Vector3(3f, 1.2f, 2.5f), Quaternion.LookRotation(d), mask)
                            .Count(x => x != null && !x.isTrigger && x.GetComponentInParent<Character>() == null && x.bounds.size.y > 0.8f && Mathf.Max(x.bounds.size.x, x.bounds.size.z) > 0.6f);
                    }
                    float score = max - min + roughness + blockers * 5f + (wet ? 100f : 0f);
                    if (score < best)
                    {
                        best = score;
                        dir = d;
                        spot = center;
                    }
                }
            }
            Info("lane score " + best.ToString("0.0") + " (height spread + roughness in m over 45 m, +5 per blocker), "
                + Vector3.Distance(home, spot).ToString("0") + " m from the character");
            return AtGround(spot + dir * 4f);
        }

        /// <summary>
        /// One full run for a single sled at one site. Spawn and settle, then hitch reindeer, then
        /// seat checks on the "here" pass only, then a 9 s drive with a picture, a logged verdict,
        /// and cleanup. The player is put back where he stood.
        /// </summary>
        private static IEnumerator OneSled(Player p, string name, string where)
        {
            string tag = "sled " + name + " (" + where + ")";
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Log(tag, false, "prefab missing");
                yield break;
            }
            // He is detached first, so the position taken as home is his standing spot and not a
            // seat.
            if (p.IsAttached())
            {
                p.AttachStop();
            }
            // Pick the flattest dry lane near the player and set the sled
            // down at its start, facing along it.
            Vector3 home = p.transform.position;
            Vector3 dir;
            Vector3 start = Lane(home, out dir);
            // Spawned 0.4 m above the ground and facing along the lane. The 3 s wait lets it
            // settle before it is measured.
            GameObject go = GameObject.Instantiate(prefab, start + Vector3.up * 0.4f, Quaternion.LookRotation(dir));
            List<Character> deer = new List<Character>();
            yield return new WaitForSeconds(3f);

            Rigidbody body = go.GetComponent<Rigidbody>();
            SledHitch hitch = go.GetComponent<SledHitch>();
            SledRide ride = go.GetComponent<SledRide>();
            ZNetView zn = go.GetComponent<ZNetView>();
            // Positive values mean the sled's origin sits below the ground height at its position.
            float below = GroundY(go.transform.position) - go.transform.position.y;
            Info(tag + ": settled, below ground " + below.ToString("0.00") + " m, tilt "
                + Vector3.Angle(go.transform.up, Vector3.up).ToString("0") + "°, owner " + (zn != null && zn.IsOwner())
                + ", kinematic " + (body != null && body.isKinematic)
                + ", bodies " + go.GetComponentsInChildren<Rigidbody>().Length
                + ", mass " + go.GetComponentsInChildren<Rigidbody>().Sum(b => b.mass).ToString("0.0")
                + ", biome " + Heightmap.FindBiome(go.transform.position));

            // Reindeer ahead of the ski nose, one per hitch slot, tamed,
            // then hitched through the real Request path.
            GameObject deerPrefab = ZNetScene.instance.GetPrefab("YuleReindeer");
            // One reindeer per hitch slot, 7 m ahead of the start. Slot 0 stands 1.5 m to the
            // left, and every later slot 1.5 m to the right. With no SledHitch, 'want' is 0 and no
            // deer are spawned.
            int want = hitch != null ? hitch.Slots : 0;
            for (int i = 0; i < want && deerPrefab != null; i++)
            {
                Vector3 at = AtGround(start + dir * 7f + Vector3.Cross(Vector3.up, dir) * (i == 0 ? -1.5f : 1.5f)) + Vector3.up * 0.3f;
                GameObject d = GameObject.Instantiate(deerPrefab, at, Quaternion.LookRotation(dir));
                Character ch = d.GetComponent<Character>();
                if (ch != null)
                {
                    ch.SetTamed(true);
                    deer.Add(ch);
                }
            }
            // Each Request gets five physics steps and 0.3 s before the next deer is asked, so the
            // hitches are made one at a time.
            yield return new WaitForSeconds(1.5f);
            foreach (Character d in deer)
            {
                hitch.Request(d);
                for (int s = 0; s < 5; s++)
                {
                    yield return new WaitForFixedUpdate();
                }
                yield return new WaitForSeconds(0.3f);
            }
            int n = hitch != null ? hitch.Count : 0;
            // Passes only when every slot got a deer. With no deer prefab, 'want' is still the
            // slot count and 'n' is 0, so this fails.
            Log(tag + " hitch", n == want && want > 0, n + "/" + want + " reindeer hitched");

            // Sit on every seat once on the first lane: the hips have to land
            // on the cushion as high as on a vanilla chair, not on the attach
            // socket.
            if (where == "here")
            {
                // Each seat is sat on once, and its hip height is compared with the vanilla
                // chair's.
                SledSeat[] passes = go.GetComponentsInChildren<SledSeat>();
                for (int i = 0; i < passes.Length; i++)
                {
                    SledSeat each = passes[i];
                    yield return SitAndMeasure(p, each.GetComponent<Chair>(), each.transform, 0f, go.transform.right);
                    // Within 8 cm of the vanilla chair's hip height, or 0 to
                    // 0.3 m above the cushion when there is no reference.
                    float hip = _lastHip;
                    // Example: reference 0.42 m, hips 0.47 m, difference 0.05 < 0.08, so it
                    // passes. If either value is NaN, the 0 to 0.3 m range is used instead. A NaN
                    // hip fails both tests.
                    bool seated = !float.IsNaN(hip) && !float.IsNaN(_refHip)
                        ? Mathf.Abs(hip - _refHip) < 0.08f
                        : hip > 0f && hip < 0.3f;
                    Log(tag + " sit height " + each.name, seated,
                        "hips " + hip.ToString("0.00") + " m above the cushion (vanilla chair: "
                        + _refHip.ToString("0.00") + "), attach " + each.Attach.localPosition.y.ToString("0.00")
                        + " m, pose " + HarmonyLib.Traverse.Create(each.GetComponent<Chair>()).Field("m_attachAnimation").GetValue<string>());
                    // Look from the sled's side at where he sat: whether he
                    // is on the seat and how far above it.
                    yield return Snap("sit_" + name + "_" + each.name, each.transform.position + go.transform.right * 2.6f + Vector3.up * 0.3f, each.transform.position + Vector3.up * 0.3f);
                    p.AttachStop();
                    yield return new WaitForSeconds(0.4f);
                }
            }

            // Seat, drive a few seconds, shoot. The driver's seat is taken
            // before any other.
            SledSeat seat = go.GetComponentsInChildren<SledSeat>().OrderBy(x => x.Driver ? 0 : 1).FirstOrDefault();
            bool sat = false;
            bool driving = false;
            if (seat != null)
            {
                // The rigidbody is moved as well as the transform, and the transforms are synced,
                // so physics does not pull him back before Interact.
                p.transform.position = seat.transform.position - go.transform.right * 1.2f;
                Rigidbody pb = p.GetComponent<Rigidbody>();
                if (pb != null)
                {
                    pb.position = seat.transform.position - go.transform.right * 1.2f;
                    pb.velocity = Vector3.zero;
                }
                Physics.SyncTransforms();
                // Let the physics settle a frame before the request.
                yield return null;
                Chair ch = seat.GetComponent<Chair>();
                // The real path a player takes: Interact on the seat's chair.
                if (ch != null)
                {
                    ch.Interact(p, false, false);
                }
                yield return new WaitForSeconds(0.6f);
                sat = p.IsAttached();
                // Reads the private _driver field through Harmony's Traverse. The seat check
                // passes only when he is attached and that field is true.
                driving = ride != null && HarmonyLib.Traverse.Create(ride).Field("_driver").GetValue<bool>();
                Log(tag + " seat", sat && driving, (seat.Driver ? "driver's" : "passenger") + " seat: seated " + sat + ", has the reins " + driving);
            }

            // The start position for the horizontal distance moved.
            Vector3 p0 = go.transform.position;
            List<float> speeds = new List<float>();
            int samples = 0, held = 0;
            float maxSpeed = 0f, maxStretch = 0f;
            // The test driver's go pedal, released after seven seconds so the
            // sled coasts for the last two.
            SledRide.TestInput = true;
            SledRide.TestFwd = 1f;
            SledRide.TestTurn = 0f;
            bool shot = false;
            // 36 steps of 0.25 s make 9 s. 't' is the start of a step, so the logged time is t +
            // 0.25.
            for (float t = 0f; t < 9f; t += 0.25f)
            {
                if (t >= 7f)
                {
                    SledRide.TestFwd = 0f;
                }
                yield return new WaitForSeconds(0.25f);
                // Stops sampling if the sled has been destroyed during the drive.
                if (go == null)
                {
                    break;
                }
                Vector3 v = body != null ? body.velocity : Vector3.zero;
                v.y = 0f;
                float h = v.magnitude;
                // Only the first seven seconds, with the pedal held, count
                // toward the held share and the jerk check.
                if (t < 7f)
                {
                    samples++;
                    if (hitch != null && hitch.Lagging)
                    {
                        held++;
                    }
                    speeds.Add(h);
                }
                maxSpeed = Mathf.Max(maxSpeed, h);
                Character lead = hitch != null ? hitch.Lead : null;
                // The horizontal distance from the lead deer to the hitch point in world space. It
                // is 0 when there is no lead.
                float dist = lead != null
                    ? Vector3.Distance(Flat(lead.transform.position), Flat(go.transform.TransformPoint(hitch.HitchPoint)))
                    : 0f;
                maxStretch = Mathf.Max(maxStretch, dist);
                Info(tag + " t=" + (t + 0.25f).ToString("0.00") + " moved " + Vector3.Distance(Flat(p0), Flat(go.transform.position)).ToString("0.0")
                    + " m, speed " + h.ToString("0.00") + ", lead gap " + dist.ToString("0.0") + " m, held "
                    + (hitch != null && hitch.Lagging) + ", lead speed "
                    + (lead != null && lead.GetComponent<Rigidbody>() != null ? Flat(lead.GetComponent<Rigidbody>().velocity).magnitude.ToString("0.0") : "0.0")
                    + ", attached " + p.IsAttached());
                // Taken once, in the step where t reaches 3.5. The frames the picture takes are
                // added to that step's interval.
                if (!shot && t >= 3.5f)
                {
                    shot = true;
                    yield return Shot(name + "_" + where, go, dir);
                }
            }
            SledRide.TestInput = false;
            SledRide.TestFwd = 0f;
            // Horizontal distance only, and 0 if the sled is gone.
            float moved = go != null ? Vector3.Distance(Flat(p0), Flat(go.transform.position)) : 0f;
            // A jerk: after the first ten samples, the speed drops by more
            // than 1 m/s over two samples; each counts once.
            int jerks = 0;
            // Compares each sample with the one two samples back, from index 10 on. After a hit
            // the index jumps 2 more, so the next check is three samples later. Example: 4.1, 3.8,
            // 2.9 at indexes 10 to 12 gives 4.1 - 2.9 = 1.2 at index 12, one jerk, and the next
            // check is index 15.
            for (int i = 10; i < speeds.Count; i++)
            {
                if (speeds[i - 2] - speeds[i] > 1f)
                {
                    jerks++;
                    i += 2;
                }
            }
            // With no samples the share is 1, which fails the 35 % limit below.
            float held01 = samples > 0 ? (float)held / samples : 1f;
            float tilt = go != null ? Vector3.Angle(go.transform.up, Vector3.up) : 0f;
            // The drive passes only with more than 8 m moved, the deer held back under 35 % of the
            // time, at most 2 jerks and a tilt under 30°.
            Log(tag + " drive", moved > 8f && held01 < 0.35f && jerks <= 2 && tilt < 30f,
                "moved " + moved.ToString("0.0") + " m in 9 s, top speed " + maxSpeed.ToString("0.0") + " m/s, reindeer held "
                + held01.ToString("P0") + " of the time, speed jerks " + jerks + ", max lead gap " + maxStretch.ToString("0.0")
                + " m, tilt " + tilt.ToString("0") + "°, rider still seated " + p.IsAttached());

            if (p.IsAttached())
            {
                p.AttachStop();
            }
            yield return new WaitForSeconds(0.3f);
            // Unhitched before the deer and the sled are destroyed through ZNetScene.
            if (hitch != null)
            {
                hitch.UnhitchAll(false);
            }
            foreach (Character d in deer)
            {
                if (d != null)
                {
                    ZNetScene.instance.Destroy(d.gameObject);
                }
            }
            if (go != null)
            {
                ZNetScene.instance.Destroy(go);
            }
            // Back to where he stood, on the ground.
            p.transform.position = AtGround(home) + Vector3.up * 0.3f;
            yield return new WaitForSeconds(1f);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Depth first, parent before children, and the first match wins.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            foreach (Transform c in t)
            {
                Transform f = FindDeep(c, name);
                if (f != null)
                {
                    return f;
                }
            }
            return null;
        }

        // Sits on a chair and measures the hips against the cushion top.
        // The reference is a vanilla chair02, so the pass threshold is set
        // from that.
        private static float _lastHip = float.NaN;
        /// <summary>
        /// Set only by SitReference and read by the seat checks. It is NaN until the reference sit
        /// succeeds.
        /// </summary>
        private static float _refHip = float.NaN;

        /// <summary>
        /// Clears _lastHip to NaN, so a failed sit leaves NaN behind. He is stood 1.2 m from the
        /// chair against 'side' and made to Interact, then given 1.6 s to sit down. The "Hips" bone
        /// height minus (cushion y + cushionUp) is stored, but only if he is attached and the bone
        /// is found.
        /// </summary>
        private static IEnumerator SitAndMeasure(Player p, Chair ch, Transform cushion, float cushionUp, Vector3 side)
        {
            _lastHip = float.NaN;
            if (ch == null)
            {
                yield break;
            }
            if (p.IsAttached())
            {
                p.AttachStop();
                yield return new WaitForSeconds(0.3f);
            }
            p.transform.position = ch.transform.position - side * 1.2f;
            Rigidbody pb = p.GetComponent<Rigidbody>();
            if (pb != null)
            {
                pb.position = p.transform.position;
                pb.velocity = Vector3.zero;
            }
            Physics.SyncTransforms();
            yield return null;
            ch.Interact(p, false, false);
            yield return new WaitForSeconds(1.6f);
            Transform hips = FindDeep(p.transform, "Hips");
            float seatTop = cushion != null ? cushion.position.y + cushionUp : float.NaN;
            if (p.IsAttached() && hips != null)
            {
                _lastHip = hips.position.y - seatTop;
            }
            Info("sat on " + ch.name + ": attached " + p.IsAttached()
                + ", root " + (p.transform.position.y - seatTop).ToString("0.00") + " m and hips "
                + _lastHip.ToString("0.00") + " m above the cushion");
        }

        /// <summary>
        /// Spawns piece_chair02 3 m in front of the player, turned to face him, and gives it 1 s to
        /// settle. It measures the sit with a fixed cushion offset, copies the result into _refHip,
        /// takes a side picture, then detaches him and destroys the chair.
        /// </summary>
        internal static IEnumerator SitReference(Player p)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_chair02");
            if (prefab == null)
            {
                Info("no piece_chair02");
                yield break;
            }
            Vector3 at = AtGround(p.transform.position + p.transform.forward * 3f);
            GameObject go = GameObject.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            yield return new WaitForSeconds(1f);
            Chair ch = go.GetComponentInChildren<Chair>();
            yield return SitAndMeasure(p, ch, go.transform, 0.498f, go.transform.right);
            _refHip = _lastHip;
            Info("vanilla chair02: hips " + _refHip.ToString("0.00") + " m above its seat top, pose "
                + (ch != null ? HarmonyLib.Traverse.Create(ch).Field("m_attachAnimation").GetValue<string>() : "?"));
            yield return Snap("sit_vanilla_chair02", go.transform.position + go.transform.right * 2.6f + Vector3.up * 0.8f, go.transform.position + Vector3.up * 0.8f);
            p.AttachStop();
            yield return new WaitForSeconds(0.4f);
            ZNetScene.instance.Destroy(go);
        }

        // One shot of where he sat, from the given eye point.
        private static IEnumerator Snap(string name, Vector3 eye, Vector3 look)
        {
            // Waits for the end of the frame, renders a 960×720 view into a render texture and
            // reads it back. EncodeToPNG is found by reflection; if the type or method is not
            // found, the PNG is null and nothing is written. The camera, texture and render
            // texture are destroyed afterwards.
            yield return new WaitForEndOfFrame();
            GameObject go = new GameObject("YuleSitCam");
            Camera cam = go.AddComponent<Camera>();
            cam.fieldOfView = 40f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 300f;
            RenderTexture rt = new RenderTexture(960, 720, 24);
            cam.targetTexture = rt;
            Texture2D tex = new Texture2D(960, 720, TextureFormat.RGB24, false);
            cam.transform.position = eye;
            cam.transform.LookAt(look);
            cam.Render();
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, 960, 720), 0, 0);
            RenderTexture.active = null;
            tex.Apply();
            byte[] png = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
                .GetMethod("EncodeToPNG", new System.Type[] { typeof(Texture2D) })?
                .Invoke(null, new object[] { tex }) as byte[];
            if (png != null)
            {
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(Dir, name + ".png"), png);
            }
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Object.Destroy(go);
            yield return null;
        }

        // One shot: from behind and above, and from the side a little
        // forward. Two renders into one texture, so one photograph shows
        // both angles.
        private static IEnumerator Shot(string name, GameObject target, Vector3 dir)
        {
            // Renders two 1280×720 views side by side into a 2560-wide texture, with ReadPixels
            // offset by i·1280. The first view is 7 m behind and 3.5 m up, looking 4 m ahead of
            // the sled. The second is 8 m to the right, 3 m ahead and 2.5 m up, looking 2.5 m
            // ahead. It does nothing if the sled is already gone.
            yield return new WaitForEndOfFrame();
            if (target == null)
            {
                yield break;
            }
            GameObject go = new GameObject("YuleSledCam");
            Camera cam = go.AddComponent<Camera>();
            cam.fieldOfView = 50f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 600f;
            RenderTexture rt = new RenderTexture(1280, 720, 24);
            cam.targetTexture = rt;
            Texture2D tex = new Texture2D(2560, 720, TextureFormat.RGB24, false);
            Vector3 center = target.transform.position + Vector3.up * 1f;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3[] eyes =
            {
                center - dir * 7f + Vector3.up * 3.5f,
                center + side * 8f + dir * 3f + Vector3.up * 2.5f,
            };
            for (int i = 0; i < 2; i++)
            {
                cam.transform.position = eyes[i];
                cam.transform.LookAt(center + dir * (i == 0 ? 4f : 2.5f));
                cam.Render();
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, 1280, 720), i * 1280, 0);
                RenderTexture.active = null;
            }
            tex.Apply();
            byte[] png = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
                .GetMethod("EncodeToPNG", new System.Type[] { typeof(Texture2D) })?
                .Invoke(null, new object[] { tex }) as byte[];
            if (png != null)
            {
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(Dir, name + ".png"), png);
            }
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Object.Destroy(go);
            yield return null;
        }
    }
}
