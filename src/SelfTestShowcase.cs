/*
 * Runs a scripted photo session of the mod's content and saves each shot as a JPEG. Run moves the
 * player to a flat Mountain stage through GoToSnow, which sets the shared _spot, _fwd and _right
 * that every later placement depends on. It then runs each requested part in turn, each wrapped by
 * Safe. The parts spawn prefabs through Spawn, which records them in Spawned so that Clear can
 * remove them between shots. They place objects in stage coordinates through W, turn bounds into
 * camera positions through RB, CB, Fit, Frame and BoxShot, and render through Shoot, which draws
 * the main camera off-screen into a reused RenderTexture. Weather and the clock are forced through
 * EnvMan for the whole run and released at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Creatures;
using Yuletide.Items.Weapons;
using Yuletide.Pieces;

namespace Yuletide
{
    /// <summary>
    /// Stages the mod's creatures, weapons, decorations, buildings, sleds, raids and camp
    /// on a flat mountain spot and writes a JPEG of every shot.
    /// </summary>
    internal static class SelfTestShowcase
    {
        /// <summary>
        /// Every message gets the same prefix, so all the lines from one session can be picked out
        /// of the log.
        /// </summary>
        static void Info(string what) { Jotunn.Logger.LogInfo("YULE SHOW " + what); }
        /// <summary>
        /// Gives one decimal per axis: (1.234, 5, -0.06) is written as (1.2,5.0,-0.1).
        /// </summary>
        static string V(Vector3 v) { return string.Format("({0:0.0},{1:0.0},{2:0.0})", v.x, v.y, v.z); }

        /// <summary>
        /// Run is a coroutine, so the caller has to start it, and it only advances as Unity steps
        /// it. The order of steps matters: GoToSnow has to finish before any part runs, because
        /// every part places objects and cameras relative to _spot, _fwd and _right, and those
        /// fields keep their default values until it has run.
        /// </summary>
        public static IEnumerator Run(Player p)
        {
            // HidePlayer reads the player from this field rather than from a parameter, so the
            // field has to be set before any part can hide the player.
            _p = p;
            // CreateDirectory does nothing if the folder already exists, so a later run writes
            // into the same folder and replaces files that have the same shot name.
            Directory.CreateDirectory(Dir);
            // Run turns god mode on here and does not turn it off at the end, unlike ghost mode,
            // wind and the forced clock.
            p.SetGodMode(true);
            Dress(p);
            Weather("Clear", 0.42f);
            yield return GoToSnow(p);
            Weather("Clear", 0.42f);
            yield return new WaitForSeconds(3f);
            // Logs the stage that GoToSnow chose, so the shots can be matched to a place in the
            // world.
            Info(string.Format("spot {0} facing {1} biome {2}", V(_spot), V(_fwd), Heightmap.FindBiome(_spot)));
            // Every part is gated by Want. When Parts is empty, all the parts run in the order
            // written below, each one after the previous part's cleanup in Safe has finished.
            if (Want("mobs"))
            {
                yield return Safe(MobShots(p), "mobs");
            }
            if (Want("groups"))
            {
                yield return Safe(GroupShots(p), "groups");
            }
            if (Want("santa"))
            {
                yield return Safe(SantaShots(p), "santa");
            }
            if (Want("weapons"))
            {
                yield return Safe(WeaponShots(p), "weapons");
            }
            if (Want("decor"))
            {
                yield return Safe(DecorShots(p), "decor");
            }
            if (Want("build"))
            {
                yield return Safe(BuildLineup(p), "build");
            }
            if (Want("dlineup"))
            {
                // Lineup does not hide the player itself, so this part hides the player here
                // first. ShowPlayer at the end of Run brings the renderers back.
                HidePlayer();
                yield return Safe(Lineup("decor_lineup", GroundDecor, 0.9f), "dlineup");
            }
            if (Want("scene"))
            {
                yield return Safe(SceneShots(p), "scene");
            }
            if (Want("sleds"))
            {
                yield return Safe(SledShots(p), "sleds");
            }
            if (Want("raids"))
            {
                yield return Safe(RaidShots(p), "raids");
            }
            if (Want("camp"))
            {
                yield return Safe(CampShots(p), "camp");
            }
            // End-of-run cleanup: the sled's test input is switched off, the forced environment is
            // cleared by passing an empty name, and the forced wind and clock are released, so the
            // world goes back to normal weather.
            SledRide.TestInput = false;
            if (EnvMan.instance != null)
            {
                EnvMan.instance.SetForceEnvironment("");
                EnvMan.instance.ResetDebugWind();
                EnvMan.instance.m_debugTimeOfDay = false;
            }
            p.SetGhostMode(false);
            ShowPlayer();
            // Shoot keeps the render texture between shots to reuse it, so it has to be freed here
            // once the session is over.
            if (_rt != null)
            {
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
            Info("done");
        }

        // runs one part, logging and stopping it if it throws so the next part still runs
        static IEnumerator Safe(IEnumerator inner, string what)
        {
            // The part is stepped by hand because a yield return cannot sit inside a try block
            // that has a catch. MoveNext and Current run inside the try, and the yield happens
            // outside it. Only exceptions thrown while the part's own MoveNext runs are caught
            // here. A nested enumerator that the part yields, such as a Shoot call, is passed up
            // to Unity and stepped there.
            while (true)
            {
                object step;
                try
                {
                    if (!inner.MoveNext())
                    {
                        break;
                    }
                    step = inner.Current;
                }
                catch (Exception e)
                {
                    // The logged message includes the full exception, so the failing part and its
                    // stack trace can be read from the log. The session then moves on to the next
                    // part.
                    Jotunn.Logger.LogError("YULE SHOW " + what + " threw " + e);
                    break;
                }
                yield return step;
            }
            // This runs whether the part finished normally or threw. It removes whatever the part
            // left in Spawned and stops any sled input, so the next part starts on an empty stage.
            Clear();
            SledRide.TestInput = false;
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Forces a named environment, light wind and a fixed clock. The time argument is a
        /// fraction of a day: this file uses 0.42 for its day shots and values from 0.735 to 0.77
        /// for the shots it names dusk and night. Nothing happens if there is no EnvMan yet.
        /// </summary>
        static void Weather(string env, float time)
        {
            if (EnvMan.instance == null)
            {
                return;
            }
            EnvMan.instance.SetForceEnvironment(env);
            EnvMan.instance.SetDebugWind(0f, 0.15f);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = time;
        }

        /// <summary>
        /// Renders one still at twice the requested size, so the default 1600 by 1000 becomes a
        /// 3200 by 2000 image. The camera is moved to camPos and aimed at look, and its pose, field
        /// of view and target are restored afterwards. The fov argument goes straight into
        /// Camera.fieldOfView, which Unity treats as the vertical angle.
        /// </summary>
        static IEnumerator Shoot(string name, Vector3 camPos, Vector3 look, float fov = 40f, int w = 1600, int h = 1000)
        {
            // the camera is kept above the ground and raised out of any hill between it and the subject
            {
                // Keeps the camera at least 0.4 m above the ground directly under it. Without this
                // step a fitted position could end up under a slope.
                float ground = GroundY(camPos) + 0.4f;
                if (camPos.y < ground)
                {
                    camPos.y = ground;
                }
            }
            int terrainMask = LayerMask.GetMask("terrain");
            int raised = 0;
            string over = "";
            // Up to eight times, a line is cast against terrain from the camera to the subject. A
            // terrain hit in the first three quarters of that line lifts the camera by 0.3 m, so
            // the largest lift is 2.4 m. Hits in the last quarter are treated as the ground near
            // the subject and ignored. For example, with the subject 20 m away, a hit 10 m out
            // lifts the camera, but a hit 16 m out ends the loop.
            for (int i = 0; i < 8; i++)
            {
                RaycastHit hit;
                if (!Physics.Linecast(camPos, look, out hit, terrainMask, QueryTriggerInteraction.Ignore)
                    || Vector3.Distance(hit.point, camPos) > 0.75f * Vector3.Distance(camPos, look))
                {
                    break;
                }
                over = hit.collider.name;
                camPos += Vector3.up * 0.3f;
                raised++;
            }
            if (raised > 0)
            {
                Info(string.Format("{0}: camera raised {1:0.0} m over {2}", name, raised * 0.3f, over));
            }
            // The capture waits for the end of the frame. The camera is then changed, rendered and
            // restored within this one step, and the finally block puts it back before control
            // returns to Unity.
            yield return new WaitForEndOfFrame();
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
            {
                Info("no main camera");
                yield break;
            }
            // The texture is kept while its size matches the request. A different size replaces
            // it, which happens when a portrait shot follows a landscape one. The texture has a
            // 24-bit depth buffer.
            if (_rt == null || _rt.width != w * 2 || _rt.height != h * 2)
            {
                if (_rt != null)
                {
                    UnityEngine.Object.Destroy(_rt);
                }
                _rt = new RenderTexture(w * 2, h * 2, 24, RenderTextureFormat.ARGB32);
            }
            // Position, rotation, fov and target are saved and then restored in the finally block,
            // even if rendering throws. Aspect is not saved: ResetAspect hands it back to Unity's
            // automatic value.
            Vector3 savePos = cam.transform.position;
            Quaternion saveRot = cam.transform.rotation;
            float saveFov = cam.fieldOfView;
            RenderTexture saveTarget = cam.targetTexture;
            Texture2D tex = new Texture2D(w * 2, h * 2, TextureFormat.RGB24, false);
            try
            {
                cam.transform.position = camPos;
                cam.transform.rotation = Quaternion.LookRotation(look - camPos);
                cam.fieldOfView = fov;
                cam.targetTexture = _rt;
                cam.aspect = (float)(w * 2) / (h * 2);
                cam.Render();
                cam.Render();
                // ReadPixels copies from whichever render texture is active. So _rt is made active
                // for the copy, and the active texture is set back to null straight afterwards.
                RenderTexture.active = _rt;
                tex.ReadPixels(new Rect(0, 0, w * 2, h * 2), 0, 0);
                RenderTexture.active = null;
            }
            finally
            {
                cam.targetTexture = saveTarget;
                cam.ResetAspect();
                cam.transform.position = savePos;
                cam.transform.rotation = saveRot;
                cam.fieldOfView = saveFov;
            }
            tex.Apply();
            // The JPEG encoder is found by reflection, by type and assembly name, and asked for
            // quality 94. If the type or method cannot be found, j stays null: no file is written,
            // but the log line still appears with a size of 0 KB.
            object j = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToJPG", new[] { typeof(Texture2D), typeof(int) })
                ?.Invoke(null, new object[] { tex, 94 });
            byte[] jpg = j as byte[];
            if (jpg != null)
            {
                File.WriteAllBytes(Path.Combine(Dir, name + ".jpg"), jpg);
            }
            // The colour of the centre pixel goes into the log, so a frame that came out blank or
            // all sky can be noticed without opening the file.
            Color mid = tex.GetPixel((w * 2) / 2, (h * 2) / 2);
            Info(string.Format("shot {0} {1}x{2} {3} KB, cam {4} centre px {5}",
                name, w * 2, h * 2, jpg == null ? 0 : jpg.Length / 1024, V(camPos), mid));
            // The readback texture is made fresh for every shot and destroyed here. Only _rt is
            // kept between shots.
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>
        /// The folder is BepInEx's root path plus yuletide_selftest/showcase. It is worked out
        /// again on every access.
        /// </summary>
        static string Dir
        {
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "yuletide_selftest"), "showcase"); }
        }

        /// <summary>
        /// The stage origin on the ground. It is set in GoToSnow, and W measures all stage
        /// coordinates from it.
        /// </summary>
        static Vector3 _spot;
        /// <summary>
        /// A horizontal unit vector pointing from the stage towards the camera side. Creatures are
        /// turned to face along it, and Fit places cameras along it.
        /// </summary>
        static Vector3 _fwd;
        /// <summary>
        /// Equal to Cross(up, _fwd), so it points right for someone standing on the stage looking
        /// along _fwd. From the camera, which looks back along -_fwd, it therefore lies on the left
        /// of the frame.
        /// </summary>
        static Vector3 _right;
        static Player _p;
        static RenderTexture _rt;

        /// <summary>
        /// MobShots shoots these in this order. The first four characters of each name are dropped
        /// to form the file key, so YuleGoat gives mob_Goat.
        /// </summary>
        static readonly string[] Mobs = new[]
        {
            "YuleGingerbreadMan", "YuleGingerbreadWarrior", "YuleGingerbreadBrute",
            "YuleEmberGingerbreadMan", "YuleEmberGingerbreadBrute",
            "YuleRogueElfScout", "YuleRogueElfArcher", "YuleRogueElfShaman",
            "YuleLivingSnowman", "YuleReindeer", "YuleGoat",
            "YuleKrampus", "YuleKrampusDemon", "YuleGrinch", "YuleJackFrost",
            "YuleMouseKing", "YuleMouseSoldier", "YuleNutcrackerSoldier", "YuleGiftGoblin",
            "YuleSanta",
        };
        /// <summary>
        /// The layers that Blockers counts as clutter when the stage and camera side are chosen.
        /// Terrain is not among them.
        /// </summary>
        static readonly int BlockMask = LayerMask.GetMask(
            "static_solid", "Default", "Default_small", "piece", "piece_nonsolid");
        /// <summary>
        /// The player's renderers that HidePlayer switched off. ShowPlayer switches them back on
        /// and empties the list, and HidePlayer replaces the list each time it runs.
        /// </summary>
        static List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Every object made by Spawn, plus the sled reindeer. Clear destroys and empties the list,
        /// and ClearCreatures leaves these objects alone. The camp's objects are not in this list;
        /// CampShots removes them itself.
        /// </summary>
        static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// Free-standing decorations. DecorShots shoots them one at a time and then as a row, and
        /// the dlineup part uses the row as well.
        /// </summary>
        static readonly string[] GroundDecor =
        {
            "YuleTree", "YuleSnowman", "YuleNutcracker", "YuleNutcrackerViking", "YuleLanternPost",
            "YuleGiftChest", "YuleGiftChestLarge", "YuleLogHearth", "YuleAdventCalendar",
            "YuleKrampusAltar", "YuleGumdropLampPost", "YulePaintCanTrap",
        };
        /// <summary>
        /// Decorations that DecorShots hangs on a wall. The ones whose names start with
        /// YuleStocking hang a little lower than the rest.
        /// </summary>
        static readonly string[] WallDecor =
        {
            "YuleStocking", "YuleStockingStag", "YuleStockingSnowflake", "YuleStockingTree",
            "YuleWreath", "YuleGarland", "YuleAuroraLights", "YuleGumdropLampWall",
        };
        static readonly string[] HangDecor = { "YuleLanternHang", "YuleMistletoe" };
        /// <summary>
        /// Decorations that get an extra shot at dusk after their day shot. Membership is checked
        /// by exact name.
        /// </summary>
        static readonly string[] Lit =
        {
            "YuleTree", "YuleLanternPost", "YuleNutcrackerViking", "YuleLogHearth", "YuleGumdropLampPost",
            "YuleGumdropLampWall", "YuleAuroraLights", "YuleLanternHang", "YuleWreath", "YuleGarland",
        };
        /// <summary>
        /// The three rows that BuildLineup shoots one after another, each cleared before the next
        /// is laid out.
        /// </summary>
        static readonly string[] BuildA =
        {
            "YuleGingerWall", "YuleGingerWindowWall", "YuleGingerWallHalf", "YuleGingerWallSmall",
            "YuleGingerDoor", "YuleGingerShutter", "YuleGingerStair", "YuleGingerLadder",
        };
        static readonly string[] BuildB =
        {
            "YuleGingerRoof26", "YuleGingerRoof45", "YuleGingerRidge26", "YuleGingerRidge45",
            "YuleGingerBeam", "YuleGingerFloor", "YuleGingerFloorSmall",
        };
        static readonly string[] BuildC =
        {
            "YuleCandyCaneFence", "YuleCandyCaneFenceGate", "YuleCandyCaneGate", "YuleCandyCanePillar",
            "YulePeppermintTile", "YuleSugarStoneArch", "YuleSugarStonePillar", "YuleSugarStoneStair",
            "YuleGumdropLampPost",
        };
        /// <summary>
        /// The wall height used for storey heights in House. It starts at 2 and is replaced by the
        /// measured height of a probe wall whenever House runs; the new value stays for later
        /// calls.
        /// </summary>
        static float _wallH = 2f;

        // the parts to shoot, comma separated; empty shoots them all
        internal static string Parts = "";
        static bool Want(string part)
        {
            // The string is split again on every call. An empty Parts short-circuits to true
            // before any split happens.
            return Parts.Length == 0
                || Parts.Split(',').Select(s => s.Trim()).Contains(part);
        }

        // wild creatures near the stage are removed so they don't walk into the shots
        static void ClearCreatures(float radius)
        {
            int removed = 0;
            // The loop walks a copy of the character list, so characters destroyed during the loop
            // cannot change the collection being walked. The player and anything this class
            // spawned are skipped.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || Spawned.Contains(c.gameObject))
                {
                    continue;
                }
                if (Vector3.Distance(c.transform.position, _spot) > radius)
                {
                    continue;
                }
                ZNetView nview = c.GetComponent<ZNetView>();
                // Only characters with a valid network view are removed and counted. Any other
                // character inside the radius is left where it is.
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    nview.Destroy();
                    removed++;
                }
            }
            if (removed > 0)
            {
                Info(string.Format("{0} wild creatures removed", removed));
            }
        }

        /// <summary>
        /// Instantiates a prefab by name at the given pose and records it for Clear. If the name is
        /// unknown, it logs MISSING and returns null, so every caller checks for null. Pieces get
        /// the local player as their creator. SyncTransforms runs so that bounds and raycasts taken
        /// straight after the spawn see the new position.
        /// </summary>
        static GameObject Spawn(string name, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Info("MISSING prefab " + name);
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            Spawned.Add(go);
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                SetCreator(piece, Player.m_localPlayer.GetPlayerID());
            }
            Physics.SyncTransforms();
            return go;
        }

        /// <summary>
        /// Finds the first public method called SetCreator on Piece, whatever its signature. The id
        /// goes into the first parameter, and any further parameters get default values: zero or
        /// false for value types, null otherwise. A throw from the call is ignored, and the piece
        /// keeps whatever creator it had.
        /// </summary>
        static void SetCreator(Piece piece, long id)
        {
            MethodInfo setter = typeof(Piece).GetMethods()
                .FirstOrDefault(x => x.Name == "SetCreator");
            if (setter == null)
            {
                return;
            }
            ParameterInfo[] p = setter.GetParameters();
            object[] a = new object[p.Length];
            a[0] = id;
            for (int i = 1; i < p.Length; i++)
            {
                a[i] = p[i].ParameterType.IsValueType
                    ? Activator.CreateInstance(p[i].ParameterType) : null;
            }
            try
            {
                setter.Invoke(piece, a);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Objects with a valid network view are removed through ZNetScene after ownership has been
        /// claimed. Others are destroyed directly. Entries that are already destroyed compare equal
        /// to null and are skipped. The list is emptied at the end either way.
        /// </summary>
        static void Clear()
        {
            foreach (GameObject go in Spawned)
            {
                if (go == null)
                {
                    continue;
                }
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            Spawned.Clear();
        }

        /// <summary>
        /// Renderers that are enabled and active in the hierarchy. Particle and line renderers are
        /// left out, so effects do not stretch the bounds used for framing.
        /// </summary>
        static IEnumerable<Renderer> Visible(GameObject go)
        {
            return go.GetComponentsInChildren<Renderer>().Where(r =>
                r.enabled && r.gameObject.activeInHierarchy
                && !(r is ParticleSystemRenderer) && !(r is LineRenderer));
        }

        /// <summary>
        /// The combined bounds of a set of objects, used to frame them. A Character with an enabled
        /// collider on its root counts by that collider alone. Anything else counts by its visible
        /// renderers.
        /// </summary>
        static Bounds RB(IEnumerable<GameObject> gos)
        {
            Bounds b = new Bounds();
            bool any = false;
            foreach (GameObject go in gos)
            {
                if (go == null)
                {
                    continue;
                }
                // a creature is framed by its collider, widened, rather than by its renderers
                Collider col = go.GetComponent<Character>() != null
                    ? go.GetComponent<Collider>() : null;
                if (col != null && col.enabled)
                {
                    Bounds cb = col.bounds;
                    // Expand adds the amount to the total size around the same centre. A collider
                    // 1 m wide and 2 m tall therefore becomes 1.5 m wide and 2.24 m tall, which
                    // leaves room for limbs and weapons that stick out of the collider.
                    cb.Expand(new Vector3(cb.size.x * 0.5f, cb.size.y * 0.12f,
                        cb.size.z * 0.5f));
                    if (!any)
                    {
                        b = cb;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(cb);
                    }
                    continue;
                }
                foreach (Renderer r in Visible(go))
                {
                    // Renderers with a diagonal over 60 m are dropped, as are renderers whose top
                    // lies more than 0.2 m below the ground under their centre. Either kind would
                    // pull the camera far back or down towards nothing visible.
                    if (r.bounds.size.magnitude > 60f || r.bounds.max.y < GroundY(r.bounds.center) - 0.2f)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        b = r.bounds;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
            }
            if (!any)
            {
                // If nothing contributed, the fallback is a 1 m cube centred 1 m above the stage,
                // so Fit still gets a usable size.
                b = new Bounds(_spot + Vector3.up, Vector3.one);
            }
            return b;
        }

        static Bounds RB(GameObject go)
        {
            return RB(new[] { go });
        }

        // the placement collider of a prop, for bottoms when building it up by hand
        static Bounds CB(GameObject go)
        {
            Collider[] cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            if (cols.Length == 0)
            {
                return RB(go);
            }
            Bounds b = cols[0].bounds;
            foreach (Collider c in cols)
            {
                b.Encapsulate(c.bounds);
            }
            return b;
        }

        /// <summary>
        /// Disabling the AI component stops its Unity updates, so the creature stops walking and
        /// turning and keeps the facing set by Face.
        /// </summary>
        static void Freeze(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.enabled = false;
            }
        }

        /// <summary>
        /// Turns an object to a horizontal heading. Directions with a horizontal length under 0.1 m
        /// are ignored. For a Character, the private SetLookDir is also called through Harmony's
        /// Traverse, and any throw from that is ignored.
        /// </summary>
        static void Face(GameObject go, Vector3 dir)
        {
            if (go == null)
            {
                return;
            }
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            go.transform.rotation = Quaternion.LookRotation(dir.normalized);
            Character c = go.GetComponent<Character>();
            if (c != null)
            {
                try
                {
                    Traverse.Create(c).Method("SetLookDir", new[] { typeof(Vector3), typeof(float) })
                        .GetValue(dir.normalized, 0f);
                }
                catch (Exception)
                {
                }
            }
            // The rigidbody gets the same rotation as the transform, so the physics body holds the
            // new heading too.
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.rotation = go.transform.rotation;
            }
        }

        static void HidePlayer()
        {
            // ShowPlayer runs first because _hidden is about to be replaced. Renderers hidden by
            // an earlier call would otherwise drop out of the list and stay off.
            ShowPlayer();
            // Only renderers that are enabled right now are recorded, so ShowPlayer later turns
            // back on exactly what this call turned off.
            _hidden = _p.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToList();
            foreach (Renderer r in _hidden)
            {
                r.enabled = false;
            }
        }

        static void ShowPlayer()
        {
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            _hidden.Clear();
        }

        // the camera position along dir at which the bounds fill the given share of the frame
        static Vector3 Fit(Bounds b, Vector3 dir, float fov, float aspect, float fill)
        {
            dir.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, -dir).normalized;
            Vector3 upward = Vector3.Cross(-dir, across);
            float halfW = 0f;
            float halfH = 0f;
            float depth = 0f;
            foreach (Vector3 corner in Corners(b))
            {
                Vector3 off = corner - b.center;
                halfW = Mathf.Max(halfW, Mathf.Abs(Vector3.Dot(off, across)));
                halfH = Mathf.Max(halfH, Mathf.Abs(Vector3.Dot(off, upward)));
                depth = Mathf.Max(depth, Mathf.Abs(Vector3.Dot(off, dir)));
            }
            // This tan is the slope of the half field of view. Multiplying it by the aspect gives
            // the slope for the width, since Unity's fieldOfView is the vertical angle.
            float tan = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float dist = Mathf.Max(halfH / (tan * fill), halfW / (tan * aspect * fill)) + depth;
            return b.center + dir * dist;
        }

        static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bit 0 of i chooses x, bit 1 chooses y and bit 2 chooses z, with 0 meaning min and 1
            // meaning max. So i = 5, binary 101, gives (max.x, min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
            }
        }

        /// <summary>
        /// Frames a set of objects from the camera side. The view direction is _fwd plus side times
        /// _right plus elev times up; the defaults give a slightly right, slightly raised view. Fit
        /// sets the distance. The aim point can be lowered by lookDrop times the bounds height, and
        /// the camera is moved by the same offset, so the view direction that Fit chose is kept.
        /// </summary>
        static IEnumerator Frame(string name, IEnumerable<GameObject> gos, float side = 0.55f, float elev = 0.18f,
            float fill = 0.8f, float fov = 35f, int w = 1600, int h = 1000, float lookDrop = 0f)
        {
            Bounds b = RB(gos);
            Vector3 dir = (_fwd + _right * side + Vector3.up * elev).normalized;
            Vector3 cam = Fit(b, dir, fov, (float)w / h, fill);
            Vector3 look = b.center - Vector3.up * (b.size.y * lookDrop);
            yield return Shoot(name, cam + (look - b.center), look, fov, w, h);
        }

        // the ground a piece will be dropped onto
        static float GroundY(Vector3 at)
        {
            // The ground height from ZoneSystem at that horizontal position. When there is no
            // ZoneSystem, or no height comes back, the input's own y is returned unchanged.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float y) ? y : at.y;
        }

        static Vector3 AtGround(Vector3 at)
        {
            at.y = GroundY(at);
            return at;
        }

        // the sun, stripped to the horizontal as a compass bearing
        static Vector3 SunFrom()
        {
            // Returns the direction towards the sun, flattened onto the horizontal. It falls back
            // to world forward when there is no directional light, or when the light points almost
            // straight down or up and nothing horizontal is left.
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun == null)
            {
                return Vector3.forward;
            }
            Vector3 toSun = -sun.transform.forward;
            toSun.y = 0f;
            return toSun.sqrMagnitude > 0.001f ? toSun.normalized : Vector3.forward;
        }

        // solid objects in a disc around the spot, one per root transform
        static int Blockers(Vector3 c, float r)
        {
            // The sphere is centred 2.5 m above c. Colliders are grouped by their root transform,
            // so a building made of many colliders counts as one object.
            return Physics.OverlapSphere(c + Vector3.up * 2.5f, r, BlockMask,
                QueryTriggerInteraction.Ignore).Select(x => x.transform.root).Distinct().Count();
        }

        /// <summary>
        /// Chooses the stage in two passes. First, the world generator's heights are searched in
        /// widening rings from the player for a flat Mountain patch, and the player is teleported
        /// there. Once the zone has loaded, the real ground around the arrival point is searched
        /// for the flattest, least cluttered spot. Last, one of sixteen compass directions is
        /// chosen as the camera side. The player is put in ghost mode and nearby wild creatures are
        /// removed.
        /// </summary>
        static IEnumerator GoToSnow(Player p)
        {
            WorldGenerator w = WorldGenerator.instance;
            Vector3 start = p.transform.position;
            // the flattest patch of Mountain ground at least 45 m up, found by a widening ring search
            Vector3 best = Vector3.zero;
            bool found = false;
            float bestScore = float.MaxValue;
            int samples = 0;
            // Rings are 50 m apart, from 150 m out to 9 km. Each ring holds about one sample per
            // 50 m of circumference, with at least 8; a ring at 150 m gets 18 samples, and one at
            // 1000 m gets 125.
            for (float d = 150f; d < 9000f && !found; d += 50f)
            {
                int n = Mathf.Max(8, (int)(d * 2f * Mathf.PI / 50f));
                for (int i = 0; i < n && !found; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    float x = start.x + Mathf.Cos(a) * d;
                    float z = start.z + Mathf.Sin(a) * d;
                    // A sample counts only if it lies in the Mountain biome with generated height
                    // of at least 45 m. Samples that fail are not counted in the logged total.
                    if (w.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mountain || w.GetHeight(x, z) < 45f)
                    {
                        continue;
                    }
                    samples++;
                    float lo = float.MaxValue, hi = float.MinValue;
                    bool clear = true;
                    // A 5 by 5 grid spaced 4.5 m apart covers an 18 m square around the sample.
                    // Any point outside the Mountain biome rejects the whole sample. The
                    // difference between the highest and lowest point is the sample's score.
                    for (int ox = -2; ox <= 2 && clear; ox++)
                    {
                        for (int oz = -2; oz <= 2 && clear; oz++)
                        {
                            float px = x + ox * 4.5f, pz = z + oz * 4.5f;
                            if (w.GetBiome(px, pz, 0.02f, false) != Heightmap.Biome.Mountain)
                            {
                                clear = false;
                                break;
                            }
                            float h = w.GetHeight(px, pz);
                            lo = Mathf.Min(lo, h);
                            hi = Mathf.Max(hi, h);
                        }
                    }
                    if (!clear)
                    {
                        continue;
                    }
                    // The candidate uses the highest height in the grid, so the teleport lands at
                    // or above every point of the patch.
                    Vector3 at = new Vector3(x, hi, z);
                    if (hi - lo < bestScore)
                    {
                        bestScore = hi - lo;
                        best = at;
                    }
                    // The search stops at the first patch that varies by less than 2 m. Beyond 3
                    // km it also stops once the best found so far varies by less than 3.5 m.
                    if (hi - lo < 2f || (d > 3000f && bestScore < 3.5f))
                    {
                        found = true;
                    }
                }
            }
            Info(string.Format("spot search: {0} mountain samples, best spread {1:0.0} m", samples, bestScore));
            // short of a patch flat enough, the flattest one under 6 m of spread will do
            if (!found && bestScore < 6f)
            {
                found = true;
            }
            if (!found)
            {
                Info("no flat Mountain spot found; staying home");
                best = start;
            }
            Info(string.Format("snow spot {0} at {1:0} m from home", V(best), Vector3.Distance(start, best)));
            // The teleport target is 1.5 m above the patch. The loop then waits up to 60 s for the
            // teleport to end and the zone to load, and waits 8 s more before real ground heights
            // are read.
            p.TeleportTo(best + Vector3.up * 1.5f, p.transform.rotation, true);
            yield return new WaitForSeconds(1f);
            float t0 = Time.time;
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(best)) && Time.time - t0 < 60f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(8f);

            // a 120 m stage is swept for the most level, least crowded mountain ground in it
            Vector3 near = AtGround(p.transform.position);
            float bestFlat = float.MaxValue;
            _spot = near;
            // A grid of 21 by 21 candidates, 6 m apart, covering 120 m on a side around the
            // arrival point.
            for (float ox = -60f; ox <= 60f; ox += 6f)
            {
                for (float oz = -60f; oz <= 60f; oz += 6f)
                {
                    Vector3 cand = AtGround(near + new Vector3(ox, 0f, oz));
                    if (Heightmap.FindBiome(cand) != Heightmap.Biome.Mountain)
                    {
                        continue;
                    }
                    float lo = float.MaxValue, hi = float.MinValue;
                    // Each candidate's ground is sampled on a 5 by 5 grid 4 m apart, which covers
                    // a 16 m square.
                    for (int sx = -2; sx <= 2; sx++)
                    {
                        for (int sz = -2; sz <= 2; sz++)
                        {
                            float ag = GroundY(cand + new Vector3(sx * 4f, 0f, sz * 4f));
                            lo = Mathf.Min(lo, ag);
                            hi = Mathf.Max(hi, ag);
                        }
                    }
                    // the spread of the ground plus a penalty for every solid object nearby
                    float score = hi - lo + Blockers(cand, 11f) * 0.6f;
                    if (score < bestFlat)
                    {
                        bestFlat = score;
                        _spot = cand;
                    }
                }
            }
            Info(string.Format("refined spot {0} score {1:0.0} ({2:0} m from the teleport point)",
                V(_spot), bestFlat, Vector3.Distance(_spot, near)));

            // the side to be shot from: the direction with the least rising ground and clutter
            // behind the stage, and preferably lit from behind the camera
            float bestBg = float.MaxValue;
            _fwd = Vector3.forward;
            // Sixteen bearings are tried, 22.5 degrees apart.
            for (int deg = 0; deg < 16; deg++)
            {
                Vector3 dir = Quaternion.Euler(0f, deg * 22.5f, 0f) * Vector3.forward;
                float bg = 0f;
                for (float r = 3f; r <= 18f; r += 1.5f)
                {
                    // The rise of the ground above the stage is checked every 1.5 m from 3 m to 18
                    // m out. Each reading is reduced by 0.12 m per metre of distance, so distant
                    // ground may stand higher: a 1.2 m rise 10 m out scores 0. The highest reading
                    // counts.
                    bg = Mathf.Max(bg, GroundY(_spot + dir * r) - _spot.y - r * 0.12f);
                }
                int clutter = Blockers(_spot + dir * 10f, 7f);
                // The score adds the rise, one point per object within 7 m of a point 10 m out,
                // and a sun term. The sun term runs from 0, when the camera side faces the sun so
                // the sun is behind the camera, up to 2.5, when the sun is directly behind the
                // subject.
                float score = bg + clutter * 1f
                    + 2.5f * (1f - Vector3.Dot(dir, SunFrom())) * 0.5f;
                if (score < bestBg)
                {
                    bestBg = score;
                    _fwd = dir;
                }
            }
            Info(string.Format("camera side {0} score {1:0.0}, sun from {2}",
                V(_fwd), bestBg, V(SunFrom())));
            // _right is worked out only after _fwd is final, so the two stay at right angles.
            _right = Vector3.Cross(Vector3.up, _fwd);
            p.SetGhostMode(true);
            // Uses the same 120 m radius that the shooting parts clear again before each shot.
            ClearCreatures(120f);
        }

        /// <summary>
        /// Turns stage coordinates into a point on the ground: x runs along _right, and z along
        /// _fwd, with positive z towards the camera. So W(0, -2) is 2 m beyond the spot, away from
        /// the camera.
        /// </summary>
        static Vector3 W(float x, float z)
        {
            return AtGround(_spot + _right * x + _fwd * z);
        }

        /// <summary>
        /// Shoots each creature alone. Every creature gets a landscape frame, a portrait frame and
        /// three turned views, and is cleared before the next one spawns. Creatures whose prefab is
        /// missing are skipped without shots.
        /// </summary>
        static IEnumerator MobShots(Player p)
        {
            HidePlayer();
            // the player stands out of the way on the camera side
            PutPlayer(p, W(0f, 10f), -_fwd);
            foreach (string name in Mobs)
            {
                ClearCreatures(120f);
                // The creature spawns 0.3 m above the ground so it does not start inside the
                // terrain, and is left to settle.
                GameObject go = Spawn(name, W(0f, -2f) + Vector3.up * 0.3f, Quaternion.LookRotation(_fwd));
                if (go == null)
                {
                    continue;
                }
                // The short wait before freezing lets the creature land before its AI is switched
                // off.
                yield return new WaitForSeconds(0.4f);
                Freeze(go);
                // each faces towards the camera, slightly off straight-on
                Face(go, _fwd + _right * 0.45f);
                // The longer wait gives the pose time to settle after the turn before the first
                // shot.
                yield return new WaitForSeconds(2.5f);
                string key = name.Substring(4);
                Info(string.Format("{0} faces {1:0} deg off the camera side", name, Vector3.Angle(go.transform.forward, _fwd)));
                yield return Frame("mob_" + key, new[] { go }, 0.5f, 0.12f, 0.78f);
                // a portrait frame as well
                yield return Frame("mob_" + key + "_tall", new[] { go }, 0.35f, 0.08f, 0.86f, 35f, 1000, 1250);
                // the same model from either side and from behind
                foreach (float turn in new[] { 90f, -90f, 180f })
                {
                    // The bounds are taken again before each turned shot, in case the creature has
                    // moved. The camera direction is turned by 90, -90 or 180 degrees around the
                    // creature, giving both sides and the back. These shots use the portrait
                    // aspect of 1000/1250.
                    Bounds yb = RB(go);
                    yield return Shoot(string.Format("mob_{0}_yaw{1}", key, (int)turn),
                        Fit(yb, Quaternion.Euler(0f, turn, 0f) * (_fwd + _right * 0.35f + Vector3.up * 0.08f).normalized, 35f, 1000f / 1250f, 0.86f),
                        yb.center, 35f, 1000, 1250);
                }
                Clear();
                yield return new WaitForSeconds(0.3f);
            }
            ShowPlayer();
        }

        /// <summary>
        /// One member of a lineup: a prefab name, a position in stage coordinates, and an extra
        /// turn in degrees applied to its camera-facing heading.
        /// </summary>
        class M
        {
            public string P;
            public float X, Z, Turn;

            public M(string p, float x, float z, float turn = 0f)
            {
                P = p;
                X = x;
                Z = z;
                Turn = turn;
            }
        }

        /// <summary>
        /// One raid scene: a file key, the forced environment and the time of day, the weapon the
        /// player holds, and the attackers in stage coordinates.
        /// </summary>
        class RaidShot
        {
            public string Key;
            public string Env;
            public string Weapon;
            public float Time;
            public M[] Mobs;
        }

        // the group is frozen unless ai is set, so it holds its pose for the shots
        static IEnumerator Group(string name, M[] members, bool ai = false,
            float side = 0.45f, float elev = 0.2f, float fill = 0.85f)
        {
            // The wild creatures are cleared before spawning, so only the listed members appear in
            // the frame.
            ClearCreatures(120f);
            List<GameObject> gos = new List<GameObject>();
            foreach (M m in members)
            {
                GameObject go = Spawn(m.P, W(m.X, m.Z) + Vector3.up * 0.3f, Quaternion.LookRotation(_fwd));
                if (go != null)
                {
                    gos.Add(go);
                }
            }
            yield return new WaitForSeconds(0.4f);
            // The loop stops at whichever list is shorter: the member list or the objects that
            // actually spawned. Each spawned object is turned by its member's Turn around the
            // direction that faces the camera slightly from the right.
            for (int i = 0; i < members.Length && i < gos.Count; i++)
            {
                if (!ai)
                {
                    Freeze(gos[i]);
                }
                Face(gos[i], Quaternion.Euler(0f, members[i].Turn, 0f) * (_fwd + _right * 0.35f));
            }
            yield return new WaitForSeconds(2.5f);
            yield return Frame("group_" + name, gos, side, elev, fill, 38f);
            // a closer frame of the same group
            yield return Frame("group_" + name + "_close", gos, 0.3f, 0.1f, 1f, 38f);
            Clear();
        }

        static IEnumerator GroupShots(Player p)
        {
            HidePlayer();
            PutPlayer(p, W(0f, 12f), -_fwd);
            // In every group, larger creatures stand at more negative z, further from the camera,
            // and the smaller ones are spread out in front of them. Side members are given a small
            // turn.
            yield return Group("gingerbread", new[] { new M("YuleGingerbreadBrute", 0f, -3f), new M("YuleGingerbreadWarrior", -2.6f, -1f, 15f), new M("YuleGingerbreadMan", 2.4f, -0.6f, -15f), new M("YuleGingerbreadMan", -1f, 0.6f, 10f), new M("YuleGingerbreadWarrior", 1.4f, 1f, -10f) }, ai: false);
            yield return Group("ember", new[] { new M("YuleEmberGingerbreadBrute", 0f, -3f), new M("YuleEmberGingerbreadMan", -2.2f, -0.5f, 15f), new M("YuleEmberGingerbreadMan", 2.2f, -0.3f, -15f) }, ai: false);
            yield return Group("elves", new[] { new M("YuleRogueElfShaman", 0f, -1.5f), new M("YuleRogueElfScout", -1.8f, 0f, 15f), new M("YuleRogueElfArcher", 1.8f, -0.4f, -15f), new M("YuleRogueElfScout", 0.6f, 1.2f, -5f) }, ai: false);
            yield return Group("krampus", new[] { new M("YuleKrampus", 0f, -3f), new M("YuleKrampusDemon", -3.2f, -0.5f, 20f), new M("YuleKrampusDemon", 3.2f, -0.8f, -20f) }, ai: false);
            yield return Group("winter", new[] { new M("YuleLivingSnowman", -2.2f, 0f, 10f), new M("YuleReindeer", 1.2f, -1.5f, -40f), new M("YuleGoat", 2.4f, 1f, -20f) }, ai: false);
            yield return Group("nutcracker", new[] { new M("YuleMouseKing", -1.8f, -1.5f, 25f), new M("YuleMouseSoldier", -3.4f, 0.2f, 20f), new M("YuleMouseSoldier", -0.6f, 0.6f, 10f), new M("YuleNutcrackerSoldier", 2f, -0.4f, -60f), new M("YuleNutcrackerSoldier", 3.4f, 0.6f, -60f) }, ai: false);
            yield return Group("mountain_rares", new[] { new M("YuleGrinch", -1.6f, -1f, 15f), new M("YuleJackFrost", 1.6f, -1f, -15f), new M("YuleGiftGoblin", 0f, 1f) }, ai: false, side: 0.45f, elev: 0.2f, fill: 0.85f);
            ShowPlayer();
        }

        static void Dress(Player p)
        {
            // Empties the equipment and the whole inventory first, so every call begins from the
            // same outfit. WeaponShots and RaidShots rely on this to drop the previous weapon.
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            string[] kit =
            {
                "YuleSantaHat", "YuleSantaBelt",
                "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox",
            };
            foreach (string name in kit)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null || !p.GetInventory().AddItem(prefab, 1))
                {
                    Info("could not give " + name);
                    continue;
                }
                // The item just added is found as the last inventory item whose drop prefab is the
                // prefab that was given. A kit piece that cannot be made or added is logged and
                // skipped.
                ItemDrop.ItemData item = p.GetInventory().GetAllItems()
                    .LastOrDefault(i => i.m_dropPrefab == prefab);
                if (item != null)
                {
                    p.EquipItem(item, false);
                }
            }
        }

        // stands the player at a spot, looking along a direction, out of crouch and emotes
        static void PutPlayer(Player p, Vector3 at, Vector3 look)
        {
            // The private crouch and emote members are reached through Harmony's Traverse. Each
            // call sits in its own try, so a failure in one does not stop the others.
            try
            {
                Traverse.Create(p).Field("m_crouchToggled").SetValue(false);
            }
            catch (Exception)
            {
            }
            try
            {
                Traverse.Create(p).Method("SetCrouch", new[] { typeof(bool) }).GetValue(false);
            }
            catch (Exception)
            {
            }
            try
            {
                Traverse.Create(p).Method("StopEmote").GetValue();
            }
            catch (Exception)
            {
            }
            look.y = 0f;
            look.Normalize();
            Rigidbody rb = p.GetComponent<Rigidbody>();
            // The position is 5 cm above the target point. The rigidbody gets the same pose and
            // has its velocity zeroed, so leftover motion does not carry the player off the mark.
            p.transform.position = at + Vector3.up * 0.05f;
            p.transform.rotation = Quaternion.LookRotation(look);
            if (rb != null)
            {
                rb.position = p.transform.position;
                rb.rotation = p.transform.rotation;
                rb.velocity = Vector3.zero;
            }
            try
            {
                Traverse.Create(p).Method("SetLookDir", new[] { typeof(Vector3), typeof(float) }).GetValue(look, 0f);
            }
            catch (Exception)
            {
            }
            // SyncTransforms runs so that bounds measured straight after this call see the player
            // at the new place.
            Physics.SyncTransforms();
        }

        // spawns the Santa camp location, checks its contents, ground fit and protection,
        // and shoots it by day, dusk, night and snow
        static IEnumerator CampShots(Player p)
        {
            // Spawns the camp through the game's own location code and checks it: that the
            // expected objects are present, that they stand on the ground, and that the protected
            // area covers the camp but not the land 30 m out. Results are logged as PASS or FAIL.
            // The camp is then shot by day, dusk, night and in snow, and removed.
            HidePlayer();
            ClearCreatures(150f);
            Weather("Clear", 0.42f);
            ZoneSystem.ZoneLocation loc = ZoneManager.Instance.GetZoneLocation("YuleSantaCamp");
            if (loc == null)
            {
                Jotunn.Logger.LogInfo("YULE TEST FAIL camp: location not registered");
                yield break;
            }
            Info(string.Format("camp location: radius {0:0.0}, prefab valid {1}", loc.m_exteriorRadius, loc.m_prefab.IsValid));
            // The camp is anchored 2 m beyond the spot, away from the camera, and turned so its
            // local +z points along _fwd, towards the camera side.
            Vector3 at = AtGround(_spot - _fwd * 2f);
            Quaternion rot = Quaternion.LookRotation(_fwd);

            // Turns camp-local offsets into world points: x runs along _right, y up, z along _fwd.
            // All the camera and check points below are given this way.
            Vector3 CampPoint(float x, float y, float z)
            {
                return at + rot * new Vector3(x, y, z);
            }

            // SpawnLocation and its SpawnMode enum are reached by reflection, so both public and
            // non-public members are searched. The Full mode is picked by name.
            MethodInfo spawnLocation = typeof(ZoneSystem).GetMethod("SpawnLocation",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Type spawnMode = typeof(ZoneSystem).GetNestedType("SpawnMode", BindingFlags.Public | BindingFlags.NonPublic);
            GameObject root = null;
            List<GameObject> spawnedObjects = new List<GameObject>();
            try
            {
                loc.m_prefab.Load();
                // Objects created by the spawn are passed back through spawnedObjects. The checks
                // below do not read that list; they find the camp's objects by scanning for
                // network views.
                root = spawnLocation.Invoke(ZoneSystem.instance,
                    new object[] { loc, 12345, at, rot, Enum.Parse(spawnMode, "Full"), spawnedObjects, false }) as GameObject;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogInfo("YULE TEST FAIL camp: spawn threw " + e);
                yield break;
            }
            Info("camp spawned at " + V(at) + ", root " + (root != null ? root.name : "null"));
            // This only logs a failure. The shots still run at this height.
            if (at.y < 35f)
            {
                Jotunn.Logger.LogInfo(string.Format("YULE TEST FAIL camp ground: spawned at height {0:0.0}, below the sea; the shots will be wrong", at.y));
            }
            // The wait gives the spawned camp time before its objects are counted.
            yield return new WaitForSeconds(6f);

            Dictionary<string, int> counts = new Dictionary<string, int>();
            List<GameObject> camp = new List<GameObject>();
            foreach (ZNetView nview in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                // Network objects more than 17 m from the anchor are not counted.
                if (nview == null || !nview.IsValid() || Vector3.Distance(nview.transform.position, at) > 17f)
                {
                    continue;
                }
                string prefabName = Utils.GetPrefabName(nview.gameObject);
                // Only prefabs whose names start with YuleCamp_, and Santa himself, count as camp
                // objects. Each name's count goes up with every copy found.
                if (prefabName.StartsWith("YuleCamp_") || prefabName == "YuleSanta")
                {
                    int have;
                    counts[prefabName] = counts.TryGetValue(prefabName, out have) ? have + 1 : 1;
                    camp.Add(nview.gameObject);
                }
            }
            int missing = 0;
            // Every shortfall against SantaCamp.Expected adds to the missing count and is logged
            // with the counts found and expected. Extra copies beyond the expected number do not
            // cause a failure.
            foreach (KeyValuePair<string, int> kv in SantaCamp.Expected)
            {
                int have;
                int got = counts.TryGetValue(kv.Key, out have) ? have : 0;
                if (got < kv.Value)
                {
                    missing += kv.Value - got;
                    Info(string.Format("camp: {0} {1}/{2}", kv.Key, got, kv.Value));
                }
            }
            Jotunn.Logger.LogInfo(string.Format("YULE TEST {0} camp spawn: {1} objects, {2} missing; ",
                    missing == 0 ? "PASS" : "FAIL", camp.Count, missing)
                + string.Join(", ", counts.Select(c => c.Key.Replace("YuleCamp_", "") + " " + c.Value)));

            // pieces standing off the ground, bar the ones meant to hang or sit high
            foreach (GameObject go in camp)
            {
                // Each object is measured by its solid colliders. Objects without any solid
                // collider are skipped in the height check.
                Collider[] cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
                if (cols.Length == 0)
                {
                    continue;
                }
                Bounds b = cols[0].bounds;
                foreach (Collider c in cols)
                {
                    b.Encapsulate(c.bounds);
                }
                // The offset is the bottom of the colliders minus the ground under their centre. A
                // piece whose bottom is 0.3 m above the ground reads +0.30.
                float off = b.min.y - GroundY(b.center);
                string prefabName = Utils.GetPrefabName(go);
                // Pieces whose names mark them as roofs, beams, hanging pieces, wreaths, stockings
                // or garlands are not checked. Walls are only reported when they sit lower than
                // 0.5 m above the ground; anything else is reported once it is more than 0.25 m
                // off in either direction.
                if (!prefabName.Contains("Roof") && !prefabName.Contains("Beam") && !prefabName.Contains("Hang")
                    && !prefabName.Contains("Wreath") && !prefabName.Contains("Stocking") && !prefabName.Contains("Garland")
                    && Mathf.Abs(off) > 0.25f && !(prefabName.Contains("Wall") && off > 0.5f))
                {
                    Info(string.Format("camp: {0} at {1} is {2:+0.00;-0.00} m off the ground", prefabName, V(go.transform.position), off));
                }
            }

            int covered = 0;
            int points = 0;
            // Four points 1 m up are checked: at the booth, at the fire, and at two opposite sides
            // 9 m out. A point counts as covered only when it lies inside both a NoMonsters area
            // and a PlayerBase area.
            foreach (Vector3 pt in new[]
            {
                CampPoint(0f, 1f, SantaCamp.BoothCentre.z), CampPoint(0f, 1f, SantaCamp.Fire.z),
                CampPoint(9f, 1f, 4f), CampPoint(-9f, 1f, -4f),
            })
            {
                points++;
                if (EffectArea.IsPointInsideArea(pt, EffectArea.Type.NoMonsters, 0f) != null
                    && EffectArea.IsPointInsideArea(pt, EffectArea.Type.PlayerBase, 0f) != null)
                {
                    covered++;
                }
            }
            // A point 30 m out on the camera side has to be outside every NoMonsters area for the
            // guard test to pass. So the test fails both when protection is missing inside the
            // camp and when it reaches too far out.
            bool free = EffectArea.IsPointInsideArea(CampPoint(0f, 1f, 30f), EffectArea.Type.NoMonsters, 0f) == null;
            Jotunn.Logger.LogInfo(string.Format("YULE TEST {0} camp guard: {1}/{2} camp points covered, 30 m out {3}",
                covered == points && free ? "PASS" : "FAIL", covered, points, free ? "free" : "covered"));

            GameObject santa = camp.FirstOrDefault(g => Utils.GetPrefabName(g) == "YuleSanta");
            if (santa != null)
            {
                Info(string.Format("camp: Santa's transform faces {0:0} deg from away-from-the-entrance (0 = his model faces the entrance)",
                    Vector3.Angle(santa.transform.forward, -_fwd)));
            }
            // The camera and aim points in camp-local metres. Positive z is towards the entrance
            // side, which faces the camera side.
            Vector3 boothLook = CampPoint(0f, 1.8f, SantaCamp.BoothCentre.z);
            Vector3 centre = CampPoint(0f, 1.2f, -1f);
            Vector3 entrance = CampPoint(1.5f, 4.2f, 22f);
            Vector3 aerial = CampPoint(15f, 15f, 17f);
            Vector3 left = CampPoint(-15f, 3.5f, 6f);
            Vector3 right = CampPoint(15f, 3.2f, 5f);
            Vector3 booth = CampPoint(1.2f, 1.75f, SantaCamp.BoothCentre.z + 6.5f);
            Vector3 back = CampPoint(-6f, 7f, -20f);
            Vector3 fire = CampPoint(-3.5f, 2.2f, SantaCamp.Fire.z + 6f);
            yield return Shoot("camp_day_entrance", entrance, centre, 50f, 1600, 1000);
            yield return Shoot("camp_day_aerial", aerial, centre, 50f, 1600, 1000);
            yield return Shoot("camp_day_left", left, CampPoint(-4f, 1.2f, -2f), 45f, 1600, 1000);
            yield return Shoot("camp_day_right", right, CampPoint(5f, 1f, -2f), 45f, 1600, 1000);
            yield return Shoot("camp_day_booth", booth, boothLook, 45f, 1600, 1000);
            yield return Shoot("camp_day_back", back, centre, 50f, 1600, 1000);
            yield return Shoot("camp_day_fire", fire, CampPoint(0f, 1f, SantaCamp.Fire.z - 3f), 45f, 1600, 1000);
            if (santa != null)
            {
                Bounds sb = RB(santa);
                Vector3 dir = (rot * new Vector3(0.35f, 0.12f, 1f)).normalized;
                // The portrait of Santa uses Fit with aspect 0.8 to match the 1000 by 1250 frame,
                // and a fill of 0.7 so some room is left around him.
                yield return Shoot("camp_day_santa", Fit(sb, dir, 35f, 0.8f, 0.7f), sb.center, 35f, 1000, 1250);
            }
            ShowPlayer();
            // The player is shown for one shot only, standing in front of the booth and facing the
            // booth.
            p.SetGhostMode(true);
            PutPlayer(p, CampPoint(0.6f, 0f, SantaCamp.BoothCentre.z + 3.2f), -_fwd);
            yield return new WaitForSeconds(1.5f);
            yield return Shoot("camp_day_player", booth + rot * new Vector3(2.5f, 0.5f, 2f), boothLook, 50f, 1600, 1000);
            HidePlayer();
            // The same entrance, booth and aerial views are shot again at later clock values and
            // then in snow. Each change of weather is given a few seconds before the next shot.
            Weather("Clear", 0.735f);
            yield return new WaitForSeconds(3f);
            yield return Shoot("camp_dusk_entrance", entrance, centre, 50f, 1600, 1000);
            Weather("Clear", 0.77f);
            yield return new WaitForSeconds(3f);
            yield return Shoot("camp_night_entrance", entrance, centre, 50f, 1600, 1000);
            yield return Shoot("camp_night_booth", booth, boothLook, 45f, 1600, 1000);
            yield return Shoot("camp_night_aerial", aerial, centre, 50f, 1600, 1000);
            Weather("Snow", 0.45f);
            yield return new WaitForSeconds(5f);
            yield return Shoot("camp_snow_entrance", entrance, centre, 50f, 1600, 1000);
            Weather("Clear", 0.42f);
            // The camp's objects are not in Spawned, so Safe's Clear would miss them. They are
            // removed here, through ZNetScene where they have a valid network view.
            foreach (GameObject go in camp)
            {
                if (go == null)
                {
                    continue;
                }
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
            }
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            try
            {
                // Release is paired with the Load made before the spawn. A throw from it is
                // ignored.
                loc.m_prefab.Release();
            }
            catch (Exception)
            {
            }
            ShowPlayer();
        }

        /// <summary>
        /// Shoots Santa from the front, from further out and at his face, then shoots the dressed
        /// player in full and close up on the hat and belt.
        /// </summary>
        static IEnumerator SantaShots(Player p)
        {
            ClearCreatures(120f);
            HidePlayer();
            PutPlayer(p, W(1.5f, 6f), -_fwd);
            // Spawn's null check is not used here; the code below tests santa for null itself.
            GameObject santa = Spawn("YuleSanta", W(0f, -2f), Quaternion.LookRotation(_fwd + _right * 0.4f));
            yield return new WaitForSeconds(3f);
            if (santa != null)
            {
                // Santa's transform forward is turned away from the camera side, the opposite of
                // how the other creatures are turned. CampShots measures Santa's angle against the
                // same away direction.
                Face(santa, -(_fwd + _right * 0.4f));
                yield return new WaitForSeconds(1f);
                yield return Frame("santa_full", new[] { santa }, 0.4f, 0.1f, 0.85f, 35f, 1000, 1250);
                yield return Frame("santa_wide", new[] { santa }, 0.5f, 0.12f, 0.6f, 35f, 1600, 1000);
                Animator an = santa.GetComponentInChildren<Animator>();
                // The face close-up needs a humanoid rig. Without an animator, or with a non-human
                // one, the close-up is skipped.
                Transform head = an != null && an.isHuman ? an.GetBoneTransform(HumanBodyBones.Head) : null;
                if (head != null)
                {
                    Vector3 dir = (_fwd + _right * 0.3f + Vector3.up * 0.05f).normalized;
                    // The camera sits 1.9 m out from a point 0.1 m above the head bone, along a
                    // direction slightly to the right and barely raised, in a square frame.
                    yield return Shoot("santa_face", head.position + Vector3.up * 0.1f + dir * 1.9f,
                        head.position + Vector3.up * 0.1f, 35f, 1000, 1000);
                }
            }
            // Santa is removed before the player is brought back into the same place.
            Clear();
            // the player in the Santa kit, full length and close up on the hat and belt
            ShowPlayer();
            p.SetGhostMode(true);
            PutPlayer(p, W(0f, -2f), _fwd + _right * 0.4f);
            yield return new WaitForSeconds(2f);
            yield return Frame("santa_hat_belt_player", new[] { p.gameObject }, 0.4f, 0.1f, 0.85f, 35f, 1000, 1250);
            Animator pa = p.GetComponentInChildren<Animator>();
            Transform pHead = pa != null && pa.isHuman ? pa.GetBoneTransform(HumanBodyBones.Head) : null;
            Transform hips = pa != null && pa.isHuman ? pa.GetBoneTransform(HumanBodyBones.Hips) : null;
            // Both close-ups share this viewing direction. The hat is shot from 1.5 m, 0.12 m
            // above the head bone, and the belt from 1.6 m, 0.1 m above the hips.
            Vector3 tp = (_fwd + _right * 0.35f + Vector3.up * 0.08f).normalized;
            if (pHead != null)
            {
                yield return Shoot("santa_hat_closeup", pHead.position + Vector3.up * 0.12f + tp * 1.5f,
                    pHead.position + Vector3.up * 0.12f, 35f, 1000, 1000);
            }
            if (hips != null)
            {
                yield return Shoot("santa_belt_closeup", hips.position + Vector3.up * 0.1f + tp * 1.6f,
                    hips.position + Vector3.up * 0.1f, 35f, 1000, 1000);
            }
        }

        /// <summary>
        /// Shoots the player holding each weapon: a portrait shot while standing, then three shots
        /// taken during an attack. Dress runs before every weapon, so only one weapon is ever in
        /// the inventory.
        /// </summary>
        static IEnumerator WeaponShots(Player p)
        {
            ClearCreatures(120f);
            ShowPlayer();
            List<string> weapons = new List<string>();
            foreach (YuleWeapons.Def def in YuleWeapons.All)
            {
                weapons.Add(def.Prefab);
            }
            // weapons outside the weapon list
            weapons.Add("YuleTurkeyLegClub");
            weapons.Add("YuleIcicleSpear");
            weapons.Add("YuleFruitcakeBrick");
            // Every weapon is shot from this same spot, 2 m beyond the stage centre.
            Vector3 at = W(0f, -2f);
            foreach (string prefab in weapons)
            {
                ClearCreatures(120f);
                Dress(p);
                GameObject wgo = ObjectDB.instance.GetItemPrefab(prefab);
                // A weapon whose prefab is missing, or that cannot be added, is logged as MISSING
                // and gets no shots.
                if (wgo == null || !p.GetInventory().AddItem(wgo, 1))
                {
                    Info("MISSING weapon " + prefab);
                    continue;
                }
                ItemDrop.ItemData item = p.GetInventory().GetAllItems()
                    .LastOrDefault(i => i.m_dropPrefab == wgo);
                if (item == null)
                {
                    continue;
                }
                // Ammo is only added when the item's shared data names an ammo type. If no ammo
                // prefab comes back, the weapon is shot without any.
                if (!string.IsNullOrEmpty(item.m_shared.m_ammoType))
                {
                    // 20 of the weapon's ammo.
                    GameObject ammo = SelfTestWeapons.AmmoFor(wgo, item.m_shared.m_ammoType);
                    if (ammo != null)
                    {
                        p.GetInventory().AddItem(ammo, 20);
                    }
                }
                p.EquipItem(item);
                try
                {
                    // Eitr is topped up so that weapons that need it have some when the attack
                    // starts. A throw from AddEitr is ignored.
                    p.AddEitr(1000f);
                }
                catch (Exception)
                {
                }
                // The player is placed twice, 1.6 s apart, facing towards the camera from the
                // right, and then given another 0.4 s before the first shot.
                PutPlayer(p, at, _fwd + _right * 0.5f);
                yield return new WaitForSeconds(1.6f);
                PutPlayer(p, at, _fwd + _right * 0.5f);
                yield return new WaitForSeconds(0.4f);
                string key = prefab.Substring(4);
                yield return Frame("weapon_" + key, new[] { p.gameObject }, 0.45f, 0.1f, 0.8f, 35f, 1000, 1250);
                // the player's bounds, widened for the swing
                Bounds wb = RB(new[] { p.gameObject });
                // Expand adds to the full size, so the box grows by 0.7 m on each horizontal side
                // and 0.2 m up and down, leaving room for the swing.
                wb.Expand(new Vector3(1.4f, 0.4f, 1.4f));
                Vector3 dir = (_fwd + _right * 0.7f + Vector3.up * 0.12f).normalized;
                // The camera is fixed here, before the attack starts, so all three attack shots
                // share one viewpoint.
                Vector3 camP = Fit(wb, dir, 38f, 1.6f, 0.9f);
                // three shots through an attack started directly
                bool started = false;
                try
                {
                    // StartAttack is called directly, with no target. Whether it started is logged
                    // after the shots; the shots are taken either way.
                    started = p.StartAttack(null, false);
                }
                catch (Exception)
                {
                }
                // The waits before each shot: the first comes 0.4 s into the attack, and each
                // later one 0.25 s after the previous shot.
                float[] mark = { 0.4f, 0.25f, 0.25f };
                for (int f = 0; f < mark.Length; f++)
                {
                    yield return new WaitForSeconds(mark[f]);
                    yield return Shoot("weapon_" + key + "_attack" + (f + 1), camP, wb.center, 38f, 1600, 1000);
                }
                Info(string.Format("weapon {0}: attack started {1}", prefab, started));
                yield return new WaitForSeconds(1.5f);
            }
            Dress(p);
        }

        /// <summary>
        /// Shoots every decoration: free-standing pieces on the ground, wall pieces on a wall,
        /// hanging pieces under a beam, and then the free-standing set in a row. Each piece listed
        /// in Lit is shot again at dusk. Each piece is cleared before the next, so at the end
        /// Spawned holds only the row.
        /// </summary>
        static IEnumerator DecorShots(Player p)
        {
            HidePlayer();
            // the free-standing pieces, by day and, where they glow, at dusk
            foreach (string name in GroundDecor)
            {
                // Day weather is set again at the start of each piece, because the dusk shot of
                // the previous piece left the clock at dusk.
                Weather("Clear", 0.42f);
                GameObject piece = Spawn(name, W(0f, -2f), Quaternion.LookRotation(_fwd));
                if (piece == null)
                {
                    continue;
                }
                yield return new WaitForSeconds(1.5f);
                string key = name.Substring(4);
                yield return Frame("decor_" + key, new[] { piece }, 0.5f, 0.15f, 0.7f);
                if (Lit.Contains(name))
                {
                    yield return Dusk();
                    yield return Frame("decor_" + key + "_night", new[] { piece }, 0.5f, 0.15f, 0.7f);
                }
                Clear();
            }
            // the wall pieces, hung on a stretch of wall
            foreach (string name in WallDecor)
            {
                Weather("Clear", 0.42f);
                GameObject wall = Spawn("YuleGingerWall", W(0f, -2.5f), Quaternion.LookRotation(_fwd));
                if (wall == null)
                {
                    // If the wall prefab is missing, the rest of the wall decorations are skipped,
                    // since none of them could be hung.
                    break;
                }
                AlignLong(wall, _right);
                // The wall is turned to run along _right and then grounded, sunk 5 cm.
                Ground(wall, W(0f, -2.5f), -0.05f);
                // The hanging height is measured from the bottom of the wall's collider: 1.3 m for
                // stockings and 1.45 m for the other wall pieces.
                float y = CB(wall).min.y + (name.StartsWith("YuleStocking") ? 1.3f : 1.45f);
                GameObject piece = HangOn(wall, name, 0f, y);
                yield return new WaitForSeconds(1.5f);
                string key = name.Substring(4);
                if (piece != null)
                {
                    Bounds b = RB(piece);
                    // The bounds are widened to at least 1.4 m by 1 m by 0.2 m along the world
                    // axes, so a small piece is shot with some wall around it instead of filling
                    // the frame.
                    b.Encapsulate(new Bounds(b.center, new Vector3(1.4f, 1f, 0.2f)));
                    Vector3 dir = (_fwd + _right * 0.35f + Vector3.up * 0.08f).normalized;
                    yield return Shoot("decor_" + key, Fit(b, dir, 35f, 1.6f, 0.8f), b.center, 35f, 1600, 1000);
                    if (Lit.Contains(name))
                    {
                        yield return Dusk();
                        yield return Shoot("decor_" + key + "_night", Fit(b, dir, 35f, 1.6f, 0.8f), b.center, 35f, 1600, 1000);
                    }
                }
                Clear();
            }
            // the hanging pieces, under a beam on two pillars
            foreach (string name in HangDecor)
            {
                Weather("Clear", 0.42f);
                GameObject porchOut = Porch(0f, -2.5f);
                yield return new WaitForSeconds(0.5f);
                GameObject small = null;
                if (porchOut != null)
                {
                    Bounds pb = CB(porchOut);
                    // The hanging piece spawns at the bottom centre of the beam's collider, so it
                    // hangs right under the beam.
                    small = Spawn(name, new Vector3(pb.center.x, pb.min.y, pb.center.z), Quaternion.LookRotation(_fwd));
                }
                yield return new WaitForSeconds(2f);
                string key = name.Substring(4);
                if (small != null)
                {
                    yield return Frame("decor_" + key, new[] { small, porchOut }, 0.4f, 0.1f, 0.85f);
                    // The close shot frames only the piece, at a lower fill, while the first shot
                    // includes the beam as well.
                    yield return Frame("decor_" + key + "_close", new[] { small }, 0.4f, 0.05f, 0.6f);
                    if (Lit.Contains(name))
                    {
                        yield return Dusk();
                        yield return Frame("decor_" + key + "_night", new[] { small, porchOut }, 0.4f, 0.1f, 0.85f);
                    }
                }
                Clear();
            }
            // the whole roster in a row, by day and at dusk
            Weather("Clear", 0.42f);
            yield return Lineup("decor_lineup", GroundDecor, 0.9f);
            yield return Dusk();
            // After the earlier loops each ended with Clear, Spawned holds only the row, so the
            // dusk shot reuses the same row without laying it out again.
            yield return BoxShot("decor_lineup_night", Spawned.ToList());
            Clear();
            Weather("Clear", 0.42f);
            ShowPlayer();
        }

        /// <summary>
        /// Sets the dusk clock used by the decoration shots and waits for the light to change. The
        /// weather stays at dusk until the next call to Weather.
        /// </summary>
        static IEnumerator Dusk()
        {
            Weather("Clear", 0.745f);
            yield return new WaitForSeconds(2.5f);
        }

        // turns a piece a quarter round if its long side doesn't run along the axis
        static void AlignLong(GameObject go, Vector3 axis)
        {
            // The long side is judged on the collider bounds, which are aligned to the world axes.
            // For example, with the axis along world x and a size of 0.3 by 2 by 4, the size along
            // the axis is 0.3, which is less than the 4 across it, so the piece is turned 90
            // degrees.
            Bounds b = CB(go);
            Vector3 along = new Vector3(Mathf.Abs(axis.x), 0f, Mathf.Abs(axis.z));
            Vector3 across = new Vector3(along.z, 0f, along.x);
            if (Vector3.Dot(b.size, along) < Vector3.Dot(b.size, across))
            {
                go.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up) * go.transform.rotation;
                Physics.SyncTransforms();
            }
        }

        // centres a piece on a spot with its bottom on the lowest ground under its corners
        static void Ground(GameObject go, Vector3 at, float sink)
        {
            // The ground is read under each corner of the footprint once it has been moved to the
            // target, and under the target itself. The lowest reading is used, so no corner floats
            // above lower ground. For example, with corner readings of 10.2 and 10.5 and a centre
            // of 10.4, the low is 10.2, and a sink of -0.05 puts the bottom at 10.15.
            Bounds b = CB(go);
            float low = float.MaxValue;
            foreach (Vector3 c in Corners(b))
            {
                low = Mathf.Min(low, GroundY(new Vector3(c.x - b.center.x + at.x, 0f, c.z - b.center.z + at.z)));
            }
            low = Mathf.Min(low, GroundY(at));
            go.transform.position += new Vector3(at.x - b.center.x, low + sink - b.min.y, at.z - b.center.z);
            Physics.SyncTransforms();
        }

        static void PlaceBox(GameObject go, Vector3 centerXZ, float bottom)
        {
            Bounds b = CB(go);
            // Unlike Ground, no ground is read here. The collider box is centred on the given
            // point horizontally, and its bottom is put at the given height exactly.
            go.transform.position += new Vector3(centerXZ.x - b.center.x, bottom - b.min.y, centerXZ.z - b.center.z);
            Physics.SyncTransforms();
        }

        static bool HitOn(GameObject target, Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        {
            // The ray is tested against all layers, with triggers ignored. The nearest hit on a
            // collider inside the target's hierarchy is returned, so things standing in front of
            // the target do not block the result.
            RaycastHit[] hits = Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits.OrderBy(x => x.distance))
            {
                if (h.collider != null && h.collider.transform.IsChildOf(target.transform))
                {
                    hit = h;
                    return true;
                }
            }
            hit = default(RaycastHit);
            return false;
        }

        // hangs a piece on the camera-side face of a wall, turned to stand out from it
        static GameObject HangOn(GameObject wall, string name, float x, float y)
        {
            // The ray starts 3 m out on the camera side at the given world height, moved x metres
            // along _right, and runs 6 m back towards the wall. If it misses the wall, the failure
            // is logged and null is returned.
            Bounds wb = CB(wall);
            Vector3 from = new Vector3(wb.center.x, y, wb.center.z) + _right * x + _fwd * 3f;
            RaycastHit hit;
            if (!HitOn(wall, from, -_fwd, 6f, out hit))
            {
                Info("no wall face for " + name);
                return null;
            }
            Vector3 normal = hit.normal;
            normal.y = 0f;
            normal.Normalize();
            // The piece is first turned so that its forward runs along the wall face, square to
            // the flattened face normal.
            GameObject go = Spawn(name, hit.point, Quaternion.LookRotation(Vector3.Cross(normal, Vector3.up), Vector3.up));
            if (go == null)
            {
                return null;
            }
            // If the piece's visible centre then lies behind the hit point, inside the wall, it is
            // turned the other way along the wall, so it stands out on the camera side.
            if (Vector3.Dot(RB(go).center - hit.point, normal) < 0f)
            {
                go.transform.rotation = Quaternion.LookRotation(Vector3.Cross(-normal, Vector3.up), Vector3.up);
                Physics.SyncTransforms();
            }
            return go;
        }

        // a beam laid across two candy cane pillars
        static GameObject Porch(float x, float z)
        {
            // The beam spawns 3 m up, so it does not collide with the ground before being placed.
            // It is then turned to run along _right, and its length along _right is measured.
            GameObject beam = Spawn("YuleGingerBeam", W(x, z) + Vector3.up * 3f, Quaternion.LookRotation(_fwd));
            if (beam == null)
            {
                return null;
            }
            AlignLong(beam, _right);
            float len = Vector3.Dot(CB(beam).size, new Vector3(Mathf.Abs(_right.x), 0f, Mathf.Abs(_right.z)));
            float top = float.MinValue;
            foreach (float s in new[] { -1f, 1f })
            {
                // The pillars stand 0.1 m inside each end of the beam. Each is grounded with a 5
                // cm sink.
                GameObject pillar = Spawn("YuleCandyCanePillar", W(x + s * (len / 2f - 0.1f), z), Quaternion.LookRotation(_fwd));
                if (pillar == null)
                {
                    continue;
                }
                Ground(pillar, W(x + s * (len / 2f - 0.1f), z), -0.05f);
                top = Mathf.Max(top, CB(pillar).max.y);
            }
            // The beam is set 2 cm below the top of the taller pillar. If neither pillar spawned,
            // the beam stays where it was spawned.
            if (top > float.MinValue)
            {
                PlaceBox(beam, W(x, z), top - 0.02f);
            }
            return beam;
        }

        // the pieces side by side across the stage, shot as one row
        static IEnumerator Lineup(string name, string[] pieces, float gap)
        {
            List<GameObject> gos = new List<GameObject>();
            foreach (string piece in pieces)
            {
                // Pieces spawn 2 m up and out of the way, so each can be measured before being set
                // in its place in the row.
                GameObject go = Spawn(piece, W(0f, -3f) + Vector3.up * 2f, Quaternion.LookRotation(_fwd));
                if (go != null)
                {
                    gos.Add(go);
                }
            }
            Vector3 across = new Vector3(Mathf.Abs(_right.x), 0f, Mathf.Abs(_right.z));
            // The row is centred on the stage. The start is minus half of the total width plus all
            // the gaps. With widths 1, 2 and 1 and a gap of 0.9, the row is 5.8 m long, starts at
            // -2.9, and the centres fall at -2.4, 0 and 2.4.
            float x = -(gos.Sum(g => Vector3.Dot(CB(g).size, across)) + gap * (gos.Count - 1)) / 2f;
            foreach (GameObject go in gos)
            {
                float width = Vector3.Dot(CB(go).size, across);
                // Each piece is grounded with its centre half its width past the running position,
                // and the position then moves on by its width and one gap.
                Ground(go, W(x + width / 2f, -3f), -0.03f);
                x += width + gap;
            }
            yield return new WaitForSeconds(2f);
            yield return BoxShot(name, gos);
        }

        /// <summary>
        /// Frames a row of objects from straight out on the camera side, raised a little. Width is
        /// measured along _right, and height from the lowest bottom to the highest top. Nothing is
        /// shot when the list has no live objects.
        /// </summary>
        static IEnumerator BoxShot(string name, List<GameObject> gos)
        {
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (GameObject go in gos)
            {
                if (go == null)
                {
                    continue;
                }
                Bounds b = CB(go);
                // Each object's half-width is the smaller of its x and z extents. It is taken
                // around where the object's centre falls along _right.
                float half = Mathf.Min(b.extents.x, b.extents.z);
                float along = Vector3.Dot(b.center - _spot, _right);
                minX = Mathf.Min(minX, along - half);
                maxX = Mathf.Max(maxX, along + half);
                minY = Mathf.Min(minY, b.min.y);
                maxY = Mathf.Max(maxY, b.max.y);
                sum += b.center;
                count++;
            }
            if (count == 0)
            {
                yield break;
            }
            Vector3 centre = sum / count;
            centre.y = (minY + maxY) * 0.5f;
            float halfW = (maxX - minX) * 0.5f;
            float halfH = (maxY - minY) * 0.5f;
            float tan = Mathf.Tan(20f * Mathf.Deg2Rad);
            // The fov is fixed at 40 degrees. The width term uses aspect 1.6 and a 0.92 share, the
            // height term a 0.8 share, and 1.5 m is added. For a row 12 m wide and 3 m tall, tan
            // 20 is 0.364: the width needs 6/(0.364*1.6*0.92) = 11.2 and the height needs
            // 1.5/(0.364*0.8) = 5.2, so the camera stands 12.7 m back.
            float dist = Mathf.Max(halfH / (tan * 0.8f), halfW / (tan * 1.6f * 0.92f)) + 1.5f;
            Vector3 dir = (_fwd + Vector3.up * 0.22f).normalized;
            Info(string.Format("{0}: line {1:0.0} m wide, {2:0.0} m high, camera {3:0.0} m back", name, maxX - minX, maxY - minY, dist));
            yield return Shoot(name, centre + dir * dist, centre, 40f, 1600, 1000);
        }

        static IEnumerator BuildLineup(Player p)
        {
            HidePlayer();
            Weather("Clear", 0.42f);
            yield return Lineup("build_lineup_walls", BuildA, 0.5f);
            Clear();
            yield return Lineup("build_lineup_roofs", BuildB, 0.5f);
            Clear();
            yield return Lineup("build_lineup_candy", BuildC, 0.5f);
            Clear();
            ShowPlayer();
        }

        // a building piece set at a spot with its long side along a direction
        static GameObject Slot(string name, float x, float z, float bottom, Vector3 along)
        {
            // The piece is spawned facing Cross(along, up). When along is _right, that puts its
            // face towards _fwd, the camera side. It starts 2 m up, is turned to run long along
            // along, and is then set with its bottom at the given height.
            GameObject go = Spawn(name, W(x, z) + Vector3.up * 2f, Quaternion.LookRotation(Vector3.Cross(along, Vector3.up)));
            if (go == null)
            {
                return null;
            }
            AlignLong(go, along);
            PlaceBox(go, W(x, z), bottom);
            return go;
        }

        // a two-storey gingerbread house, the front pieces kept by name for decorating
        static IEnumerator House(float xc, float zc, Dictionary<string, GameObject> named)
        {
            // The ground is sampled every metre over a 7 by 5 metre area around the house centre.
            // The floor's top is put 5 cm above the highest sample, so no part of the floor sinks
            // into the ground.
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (float dx = -3f; dx <= 3f; dx++)
            {
                for (float dz = -2f; dz <= 2f; dz++)
                {
                    float y = W(xc + dx, zc + dz).y;
                    lo = Mathf.Min(lo, y);
                    hi = Mathf.Max(hi, y);
                }
            }
            float floorTop = hi + 0.05f;
            foreach (float fx in new[] { -2f, 0f, 2f })
            {
                foreach (float fz in new[] { -1f, 1f })
                {
                    GameObject floor = Spawn("YuleGingerFloor", W(xc + fx, zc + fz) + Vector3.up, Quaternion.LookRotation(_fwd));
                    if (floor == null)
                    {
                        continue;
                    }
                    // Each floor tile is lowered by its own thickness, so that its top, not its
                    // bottom, sits at floorTop.
                    PlaceBox(floor, W(xc + fx, zc + fz), floorTop - CB(floor).size.y);
                }
            }
            // a wall spawned out of the way to measure its height
            GameObject probe = Spawn("YuleGingerWall", _spot + Vector3.up * 50f, Quaternion.identity);
            if (probe != null)
            {
                _wallH = CB(probe).size.y;
                Spawned.Remove(probe);
                UnityEngine.Object.Destroy(probe);
            }
            // Storey heights with a 2 m wall: if floorTop is 100.05, the upper walls start at
            // 102.05 and the roofs sit at 104.05.
            float lower = floorTop;
            float upper = floorTop + _wallH;
            float top = floorTop + 2f * _wallH;
            Info(string.Format("house: ground {0:0.00}..{1:0.00}, floor top {2:0.00}, wall height {3:0.00}", lo, hi, floorTop, _wallH));
            float front = zc + 2f;
            float rear = zc - 2f;
            named["frontL"] = Slot("YuleGingerWall", xc - 2f, front, lower, _right);
            GameObject door = Slot("YuleGingerDoor", xc, front, lower, _right);
            named["door"] = door;
            if (door != null)
            {
                Bounds db = CB(door);
                float width = Vector3.Dot(db.size, new Vector3(Mathf.Abs(_right.x), 0f, Mathf.Abs(_right.z)));
                Info(string.Format("door {0:0.00} wide, {1:0.00} high", width, db.size.y));
                // A door narrower than 1.85 m gets a candy cane pillar on each side, 0.1 m beyond
                // its edges, to fill the space in the wall.
                if (width < 1.85f)
                {
                    foreach (float s in new[] { -1f, 1f })
                    {
                        GameObject pillar = Spawn("YuleCandyCanePillar", W(xc + s * (width / 2f + 0.1f), front), Quaternion.LookRotation(_fwd));
                        if (pillar != null)
                        {
                            PlaceBox(pillar, W(xc + s * (width / 2f + 0.1f), front), lower);
                        }
                    }
                }
                // If the door's top is more than 0.12 m below the upper storey, a beam is laid on
                // top of it to fill the gap, and the gap is logged.
                if (db.max.y < upper - 0.12f && Slot("YuleGingerBeam", xc, front, db.max.y, _right) != null)
                {
                    Info(string.Format("lintel over the door, gap was {0:0.00} m", upper - db.max.y));
                }
            }
            named["frontR"] = Slot("YuleGingerWindowWall", xc + 2f, front, lower, _right);
            named["frontL2"] = Slot("YuleGingerWall", xc - 2f, front, upper, _right);
            named["frontC2"] = Slot("YuleGingerWall", xc, front, upper, _right);
            named["frontR2"] = Slot("YuleGingerWindowWall", xc + 2f, front, upper, _right);
            foreach (float bx in new[] { -2f, 0f, 2f })
            {
                Slot("YuleGingerWall", xc + bx, rear, lower, _right);
                Slot("YuleGingerWall", xc + bx, rear, upper, _right);
            }
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    // The side walls stand 3 m out on each side, at z of minus and plus 1, and run
                    // along _fwd. Only the front half of each side gets a window on the ground
                    // floor.
                    Slot(sz > 0f ? "YuleGingerWindowWall" : "YuleGingerWall", xc + sx * 3f, zc + sz, lower, _fwd);
                    Slot("YuleGingerWall", xc + sx * 3f, zc + sz, upper, _fwd);
                }
            }
            yield return new WaitForSeconds(0.3f);
            float roofTop = top;
            foreach (float rx in new[] { -2f, 0f, 2f })
            {
                foreach (float side in new[] { 1f, -1f })
                {
                    Vector3 slope = _fwd * side;
                    GameObject roof = Spawn("YuleGingerRoof26", W(xc + rx, zc) + Vector3.up * 20f, Quaternion.LookRotation(slope));
                    if (roof == null)
                    {
                        continue;
                    }
                    AlignLong(roof, _right);
                    float depth = Vector3.Dot(CB(roof).size, new Vector3(Mathf.Abs(_fwd.x), 0f, Mathf.Abs(_fwd.z)));
                    // Each roof piece is moved towards its side, so its outer edge ends 2.25 m
                    // from the centre line, 0.25 m past the walls. Its bottom is 12 cm below the
                    // top of the walls.
                    Vector3 at = W(xc + rx, zc) + slope * (2.25f - depth / 2f);
                    PlaceBox(roof, at, top - 0.12f);
                    // a roof whose outer edge stands higher than its inner one is turned round
                    Bounds rb = CB(roof);
                    // The height under points 30 percent of the roof's depth towards the inside
                    // and towards the outside is read by raycast. A piece whose outer side stands
                    // higher is sloping the wrong way, so it is turned 180 degrees and placed
                    // again.
                    Vector3 inner = rb.center - slope * depth * 0.3f;
                    Vector3 outer = rb.center + slope * depth * 0.3f;
                    RaycastHit hit;
                    float innerY = Physics.Raycast(inner + Vector3.up * 5f, Vector3.down, out hit, 10f) ? hit.point.y : 0f;
                    float outerY = Physics.Raycast(outer + Vector3.up * 5f, Vector3.down, out hit, 10f) ? hit.point.y : 0f;
                    if (outerY > innerY)
                    {
                        roof.transform.rotation = Quaternion.AngleAxis(180f, Vector3.up) * roof.transform.rotation;
                        Physics.SyncTransforms();
                        PlaceBox(roof, at, top - 0.12f);
                    }
                    roofTop = Mathf.Max(roofTop, CB(roof).max.y);
                }
            }
            foreach (float rx in new[] { -2f, 0f, 2f })
            {
                GameObject ridge = Spawn("YuleGingerRidge26", W(xc + rx, zc) + Vector3.up * 20f, Quaternion.LookRotation(_fwd));
                if (ridge == null)
                {
                    continue;
                }
                AlignLong(ridge, _right);
                // Each ridge is set so that its bottom is three quarters of its height below the
                // highest roof top, which leaves its top a quarter of its height above it.
                PlaceBox(ridge, W(xc + rx, zc), roofTop - CB(ridge).size.y * 0.75f);
            }
            Info(string.Format("roof top {0:0.00}", roofTop));
        }

        // the decorated house and yard, by day, dusk, night and in snowfall
        static IEnumerator SceneShots(Player p)
        {
            HidePlayer();
            Weather("Clear", 0.42f);
            ClearCreatures(150f);
            Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
            float zc = -6f;
            yield return House(0f, zc, named);
            yield return new WaitForSeconds(0.5f);
            Info("house built");
            GameObject wall;
            // Each hanging step runs only when House produced that wall. The heights are measured
            // from the bottom or top of the wall's collider.
            if (named.TryGetValue("frontL", out wall) && wall != null)
            {
                float bottom = CB(wall).min.y;
                HangOn(wall, "YuleStocking", -0.6f, bottom + 1.35f);
                HangOn(wall, "YuleStockingStag", -0.2f, bottom + 1.35f);
                HangOn(wall, "YuleStockingSnowflake", 0.2f, bottom + 1.35f);
                HangOn(wall, "YuleStockingTree", 0.6f, bottom + 1.35f);
            }
            if (named.TryGetValue("frontC2", out wall) && wall != null)
            {
                HangOn(wall, "YuleWreath", 0f, CB(wall).min.y + 0.8f);
            }
            if (named.TryGetValue("frontL2", out wall) && wall != null)
            {
                HangOn(wall, "YuleGarland", 0f, CB(wall).min.y + 1.2f);
            }
            if (named.TryGetValue("frontR2", out wall) && wall != null)
            {
                HangOn(wall, "YuleAuroraLights", 0f, CB(wall).max.y - 0.25f);
            }
            if (named.TryGetValue("frontR", out wall) && wall != null)
            {
                HangOn(wall, "YuleGumdropLampWall", -0.95f, CB(wall).min.y + 1.6f);
            }
            // zf is the front wall line. The yard positions below are given as distances in front
            // of it, towards the camera.
            float zf = zc + 2f;
            Yard("YuleNutcracker", -1.5f, zf + 1.1f, _fwd);
            Yard("YuleNutcrackerViking", 1.5f, zf + 1.1f, _fwd);
            Yard("YuleTree", 6.2f, zc + 1.5f, _fwd);
            Yard("YuleGiftChest", 5f, zc + 3.6f, _fwd + _right * 0.3f);
            Yard("YuleGiftChestLarge", 7.4f, zc + 3.4f, _fwd - _right * 0.3f);
            Yard("YuleSnowman", -6f, zc + 3f, _fwd + _right * 0.4f);
            Yard("YuleLanternPost", -3.2f, zf + 4.5f, _fwd);
            Yard("YuleLanternPost", 3.2f, zf + 4.5f, _fwd);
            Yard("YuleGumdropLampPost", -1.4f, zf + 7.6f, _fwd);
            Yard("YuleGumdropLampPost", 1.4f, zf + 7.6f, _fwd);
            foreach (float dz in new[] { 1.2f, 3.2f, 5.2f })
            {
                GameObject tile = Spawn("YulePeppermintTile", W(0f, zf + dz), Quaternion.LookRotation(_fwd));
                if (tile != null)
                {
                    // Each tile is sunk by its own thickness less 4 cm, so only its top 4 cm shows
                    // above the ground, like a path.
                    Ground(tile, W(0f, zf + dz), -CB(tile).size.y + 0.04f);
                }
            }
            // The fence runs 8 m in front of the house, in three sections on each side, 2 m apart,
            // leaving the middle free for the gate.
            foreach (float fx in new[] { -7f, -5f, -3f, 3f, 5f, 7f })
            {
                GameObject fence = Spawn("YuleCandyCaneFence", W(fx, zf + 8f), Quaternion.LookRotation(_fwd));
                if (fence != null)
                {
                    AlignLong(fence, _right);
                    Ground(fence, W(fx, zf + 8f), -0.05f);
                }
            }
            GameObject gate = Spawn("YuleCandyCaneGate", W(0f, zf + 8f), Quaternion.LookRotation(_fwd));
            if (gate != null)
            {
                AlignLong(gate, _right);
                Ground(gate, W(0f, zf + 8f), -0.05f);
            }
            yield return new WaitForSeconds(3f);
            // The bounds of the whole scene are only logged. The cameras below use fixed stage
            // points.
            Bounds all = RB(Spawned.Where(g => g != null).ToList());
            Info("scene bounds " + V(all.center) + " size " + V(all.size));
            Vector3 look = W(0f, zc + 2f) + Vector3.up * 2.6f;
            // cam1 is high and to the right in front, cam2 is low on the left side, and cam3 is
            // close to the door. The first two aim 2.6 m above the middle of the front wall.
            Vector3 cam1 = W(5.5f, zf + 17f) + Vector3.up * 4.2f;
            Vector3 cam2 = W(-7f, zf + 12f) + Vector3.up * 2.4f;
            Vector3 cam3 = W(1.2f, zf + 6.2f) + Vector3.up * 1.7f;
            Vector3 look3 = W(0f, zf) + Vector3.up * 2.2f;
            yield return Shoot("scene_day", cam1, look, 45f, 1600, 1000);
            yield return Shoot("scene_day_side", cam2, look, 45f, 1600, 1000);
            yield return Shoot("scene_day_door", cam3, look3, 50f, 1600, 1000);
            ShowPlayer();
            p.SetGhostMode(true);
            PutPlayer(p, W(0.6f, zf + 2.6f), _fwd + _right * 0.4f);
            yield return new WaitForSeconds(1.5f);
            yield return Shoot("scene_day_player", cam1, look, 45f, 1600, 1000);
            HidePlayer();
            Weather("Clear", 0.735f);
            yield return new WaitForSeconds(3f);
            yield return Shoot("scene_dusk", cam1, look, 45f, 1600, 1000);
            yield return Shoot("scene_dusk_side", cam2, look, 45f, 1600, 1000);
            Weather("Clear", 0.765f);
            yield return new WaitForSeconds(3f);
            yield return Shoot("scene_night", cam1, look, 45f, 1600, 1000);
            yield return Shoot("scene_night_door", cam3, look3, 50f, 1600, 1000);
            // The snowfall shots are taken first at a dusk clock and then at a day clock, each
            // after waiting for the weather to change.
            Weather("Snow", 0.75f);
            yield return new WaitForSeconds(5f);
            yield return Shoot("scene_snowfall_dusk", cam1, look, 45f, 1600, 1000);
            yield return Shoot("scene_snowfall_side", cam2, look, 45f, 1600, 1000);
            Weather("Snow", 0.45f);
            yield return new WaitForSeconds(4f);
            yield return Shoot("scene_snowfall_day", cam1, look, 45f, 1600, 1000);
            Weather("Clear", 0.42f);
            ShowPlayer();
        }

        /// <summary>
        /// A yard piece spawns facing the given direction and is grounded with a 2 cm sink. The
        /// return value is not used by SceneShots.
        /// </summary>
        static GameObject Yard(string name, float x, float z, Vector3 face)
        {
            GameObject go = Spawn(name, W(x, z), Quaternion.LookRotation(face));
            if (go != null)
            {
                Ground(go, W(x, z), -0.02f);
            }
            return go;
        }

        // each sled hitched to tame reindeer, with the player seated and then driving
        static IEnumerator SledShots(Player p)
        {
            Weather("Clear", 0.42f);
            foreach (string name in new[] { "YuleSledWood", "YuleSledReinforced", "YuleSledRoyal" })
            {
                ClearCreatures(150f);
                // The player is detached from any seat left over from the previous sled before
                // being moved.
                if (p.IsAttached())
                {
                    p.AttachStop();
                }
                ShowPlayer();
                p.SetGhostMode(true);
                PutPlayer(p, W(-6f, 4f), _fwd);
                // The sled faces along -_right and starts 8 m to the right, so it drives across
                // the frame rather than towards the camera.
                Vector3 dir = -_right;
                Vector3 start = W(8f, -4f);
                GameObject sled = Spawn(name, start + Vector3.up * 0.4f, Quaternion.LookRotation(dir));
                if (sled == null)
                {
                    continue;
                }
                yield return new WaitForSeconds(3f);
                SledHitch hitch = sled.GetComponent<SledHitch>();
                GameObject deerPrefab = ZNetScene.instance.GetPrefab("YuleReindeer");
                List<GameObject> deer = new List<GameObject>();
                int want = hitch != null ? hitch.Slots : 0;
                for (int i = 0; i < want && deerPrefab != null; i++)
                {
                    // The reindeer stand 7 m ahead of the sled. The first one is 1.5 m away from
                    // the camera and the others 1.5 m towards it. They are instantiated directly,
                    // not through Spawn, and added to Spawned so Clear still removes them.
                    Vector3 at = AtGround(start + dir * 7f + _fwd * (i == 0 ? -1.5f : 1.5f)) + Vector3.up * 0.3f;
                    GameObject d = UnityEngine.Object.Instantiate(deerPrefab, at, Quaternion.LookRotation(dir));
                    Spawned.Add(d);
                    deer.Add(d);
                    Character c = d.GetComponent<Character>();
                    if (c != null)
                    {
                        c.SetTamed(true);
                    }
                }
                yield return new WaitForSeconds(1.5f);
                foreach (GameObject d in deer)
                {
                    Character c = d.GetComponent<Character>();
                    if (hitch != null && c != null)
                    {
                        // Each reindeer is offered to the hitch in turn, with five physics steps
                        // and a short wait before the next, so the hitch has time to take it.
                        hitch.Request(c);
                    }
                    for (int f = 0; f < 5; f++)
                    {
                        yield return new WaitForFixedUpdate();
                    }
                    yield return new WaitForSeconds(0.3f);
                }
                yield return new WaitForSeconds(1.5f);
                string key = name.Substring(4);
                HidePlayer();
                List<GameObject> both = new List<GameObject> { sled };
                both.AddRange(deer);
                yield return Frame("sled_" + key + "_hitched", both, 0.6f, 0.2f, 0.85f, 38f);
                ShowPlayer();
                // The seat marked as the driver's comes first. Any other seat is used only when
                // none is marked.
                SledSeat seat = sled.GetComponentsInChildren<SledSeat>().OrderBy(x => x.Driver ? 0 : 1).FirstOrDefault();
                if (seat != null)
                {
                    // The player is put 1.2 m to the sled's left of the seat, facing the way the
                    // sled points. The chair's Interact then runs one frame later.
                    PutPlayer(p, seat.transform.position - sled.transform.right * 1.2f, dir);
                    yield return null;
                    Chair chair = seat.GetComponent<Chair>();
                    if (chair != null)
                    {
                        chair.Interact(p, false, false);
                    }
                    yield return new WaitForSeconds(0.8f);
                }
                Info(string.Format("{0}: {1}/{2} reindeer hitched, seated {3}", name, hitch != null ? hitch.Count : 0, want, p.IsAttached()));
                yield return Frame("sled_" + key + "_seated", both.Concat(new[] { p.gameObject }), 0.6f, 0.2f, 0.85f, 38f);
                // The test input drives the sled straight ahead. It is switched off again after
                // the shots, and Safe switches it off too if this part throws.
                SledRide.TestInput = true;
                SledRide.TestFwd = 1f;
                SledRide.TestTurn = 0f;
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForSeconds(i == 0 ? 1f : 0.7f);
                    // The bounds are taken again before each drive shot, so the frame follows the
                    // moving sled. The shots come at 1 s, 1.7 s and 2.4 s into the drive, plus the
                    // time each shot takes.
                    Bounds b = RB(both.Concat(new[] { p.gameObject }));
                    Vector3 view = (_fwd + _right * 0.15f + Vector3.up * 0.18f).normalized;
                    yield return Shoot(string.Format("sled_{0}_drive{1}", key, i + 1), Fit(b, view, 40f, 1.6f, 0.75f), b.center, 40f, 1600, 1000);
                }
                SledRide.TestInput = false;
                yield return new WaitForSeconds(1.5f);
                if (p.IsAttached())
                {
                    p.AttachStop();
                }
                yield return new WaitForSeconds(0.5f);
                Clear();
            }
        }

        // the player armed in front of a raiding party, shot over the shoulder and from the side
        static IEnumerator RaidShots(Player p)
        {
            // Negative z puts the attackers 4.5 to 9 m beyond the stage, away from the camera. The
            // player stands at z 2, facing them.
            RaidShot[] raids =
            {
                new RaidShot
                {
                    Key = "elf_ambush", Env = "Clear", Time = 0.74f, Weapon = "YuleKrampusCleaver",
                    Mobs = new[] { new M("YuleRogueElfScout", -3f, -5.4f), new M("YuleRogueElfScout", -1f, -6.6f), new M("YuleRogueElfScout", 1.5f, -6f), new M("YuleRogueElfScout", 3.5f, -5.1f), new M("YuleRogueElfScout", 0f, -4.5f) },
                },
                new RaidShot
                {
                    Key = "gingerbread_uprising", Env = "Clear", Time = 0.45f, Weapon = "YuleNutcrackerHammer",
                    Mobs = new[] { new M("YuleGingerbreadBrute", 0f, -7.8f), new M("YuleGingerbreadMan", -3f, -5.4f), new M("YuleGingerbreadMan", 2.5f, -5.1f), new M("YuleGingerbreadMan", -1f, -4.8f), new M("YuleGingerbreadWarrior", -4.5f, -6.6f), new M("YuleGingerbreadWarrior", 4f, -6.6f) },
                },
                new RaidShot
                {
                    Key = "snowstorm_siege", Env = "Snow", Time = 0.5f, Weapon = "YuleSplitter",
                    Mobs = new[] { new M("YuleLivingSnowman", -2.5f, -5.4f), new M("YuleLivingSnowman", 2.5f, -6f), new M("YuleLivingSnowman", 0f, -7.2f) },
                },
                new RaidShot
                {
                    Key = "elf_warband", Env = "Clear", Time = 0.5f, Weapon = "YuleCandyCaneMace",
                    Mobs = new[] { new M("YuleRogueElfShaman", 0f, -7.8f), new M("YuleRogueElfArcher", -4f, -7.2f), new M("YuleRogueElfArcher", 4f, -7.5f), new M("YuleRogueElfScout", -2f, -5.1f), new M("YuleRogueElfScout", 2f, -5.4f), new M("YuleRogueElfScout", 0f, -6f) },
                },
                new RaidShot
                {
                    Key = "ember_uprising", Env = "Clear", Time = 0.74f, Weapon = "YuleEmberHam",
                    Mobs = new[] { new M("YuleEmberGingerbreadBrute", 0f, -7.8f), new M("YuleEmberGingerbreadMan", -3f, -5.4f), new M("YuleEmberGingerbreadMan", 3f, -5.7f), new M("YuleEmberGingerbreadMan", 0f, -4.8f) },
                },
                new RaidShot
                {
                    Key = "krampus_night", Env = "Misty", Time = 0.735f, Weapon = "YuleAuroraSplitter",
                    Mobs = new[] { new M("YuleKrampus", 0f, -9f), new M("YuleKrampusDemon", -3f, -6f), new M("YuleKrampusDemon", 3f, -6.3f), new M("YuleKrampusDemon", 0f, -5.4f), new M("YuleRogueElfScout", -5f, -7.2f), new M("YuleRogueElfScout", 5f, -7.2f) },
                },
                new RaidShot
                {
                    Key = "mouse_king", Env = "Clear", Time = 0.5f, Weapon = "YuleNutcrackerHammer",
                    Mobs = new[] { new M("YuleMouseKing", 0f, -7.8f), new M("YuleMouseSoldier", -3f, -5.4f), new M("YuleMouseSoldier", 3f, -5.4f), new M("YuleMouseSoldier", -1.5f, -6.3f), new M("YuleMouseSoldier", 1.5f, -6.6f), new M("YuleNutcrackerSoldier", -1.5f, 1.5f), new M("YuleNutcrackerSoldier", 1.5f, 1.5f) },
                },
            };
            foreach (RaidShot r in raids)
            {
                ClearCreatures(150f);
                Weather(r.Env, r.Time);
                ShowPlayer();
                // Ghost mode is off only during the raids. Every other part has it on after
                // GoToSnow.
                p.SetGhostMode(false);
                Dress(p);
                GameObject wgo = ObjectDB.instance.GetItemPrefab(r.Weapon);
                if (wgo != null && p.GetInventory().AddItem(wgo, 1))
                {
                    ItemDrop.ItemData item = p.GetInventory().GetAllItems()
                        .LastOrDefault(x => x.m_dropPrefab == wgo);
                    if (item != null)
                    {
                        // The weapon is equipped straight after Dress, so the player holds only
                        // the raid's weapon. If it cannot be made or added, the raid is shot
                        // bare-handed.
                        p.EquipItem(item, true);
                    }
                }
                PutPlayer(p, W(0f, 2f), -_fwd);
                yield return new WaitForSeconds(1.5f);
                List<GameObject> gos = new List<GameObject>();
                foreach (M m in r.Mobs)
                {
                    GameObject go = Spawn(m.P, W(m.X, m.Z) + Vector3.up * 0.3f, Quaternion.LookRotation(_fwd));
                    if (go != null)
                    {
                        gos.Add(go);
                    }
                }
                // The attackers are not frozen here, unlike in Group, so they move between the
                // shots.
                yield return new WaitForSeconds(1.2f);
                for (int i = 0; i < 4; i++)
                {
                    // The attack starts just before the third over-the-shoulder shot, so the third
                    // and fourth shots show it under way.
                    if (i == 2)
                    {
                        try
                        {
                            p.StartAttack(null, false);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    List<GameObject> inFrame = gos.Where(g => g != null).ToList();
                    inFrame.Add(p.gameObject);
                    Bounds b = RB(inFrame);
                    // The camera is 3.6 m behind the player towards the camera side, 2 m to the
                    // right and 1.9 m up. It aims 60 percent of the way from a point 1.2 m up the
                    // player towards the centre of everyone in the frame.
                    Vector3 cam = p.transform.position + _fwd * 3.6f + _right * 2f + Vector3.up * 1.9f;
                    Vector3 look = Vector3.Lerp(p.transform.position + Vector3.up * 1.2f, b.center, 0.6f);
                    yield return Shoot(string.Format("raid_{0}_{1}", r.Key, i + 1), cam, look, 55f, 1600, 1000);
                    Vector3 side = (_right + _fwd * 0.25f + Vector3.up * 0.2f).normalized;
                    // Side shots are taken after the second and fourth over-the-shoulder shots.
                    // They are numbered 1 and 2 through i/2 + 1.
                    if (i % 2 == 1)
                    {
                        yield return Shoot(string.Format("raid_{0}_side{1}", r.Key, i / 2 + 1), Fit(b, side, 42f, 1.6f, 0.85f), b.center, 42f, 1600, 1000);
                    }
                    yield return new WaitForSeconds(0.6f);
                }
                // Ghost mode goes back on and everything is cleared before the next raid is set
                // up.
                p.SetGhostMode(true);
                Clear();
                yield return new WaitForSeconds(1f);
            }
            Weather("Clear", 0.42f);
            // The raid weapon is removed by dressing the player again, ending the part in the same
            // kit it started with.
            Dress(p);
        }
    }
}
