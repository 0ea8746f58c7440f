/*
 * Runs an unattended test session of the mod's creatures, started from the main menu whenever a
 * marker file sits in the BepInEx config folder. A Harmony postfix on the menu's Awake adds one
 * persistent component. Its Start reads the marker (character substring, world name, stage list)
 * and launches the Run coroutine. Run picks the character and world by reflection on the menu's
 * private fields, waits for the player to arrive, fixes a home point, then runs each chosen stage
 * in turn inside Guard, so one stage's exception ends only that stage. Stages spawn mobs along the
 * home heading, force placement, movement and attacks, log measurements under a "YULE MOB" prefix
 * and save JPEG filmstrips, sharing the home point, camera, view choice and filmed-attack set
 * across stages before the game quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Lives on a DontDestroyOnLoad object made by the menu patch; Unity calls Start once, and from
    /// then on all the work happens in coroutines this component starts, so destroying the object
    /// stops the test.
    /// </summary>
    internal class MobSelfTest : MonoBehaviour
    {
        // Runs from the main menu with a character and world waiting in
        //   BepInEx/config/yuletide_mobtest.txt  - character substring, world name
        private static bool _installed;

        /// <summary>
        /// Awake can run again each time the main menu scene loads, which is why the static
        /// _installed flag guards the body below; without the marker file nothing is added at all.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        private static class Patch_Menu
        {
            private static void Postfix()
            {
                // _installed is static, so going back to the menu later in the same process never
                // creates a second tester running a second session.
                if (_installed || !File.Exists(Marker)) return;
                _installed = true;
                var go = new GameObject("YuleMobSelfTest");
                // DontDestroyOnLoad keeps this object and its coroutines alive across the scene
                // change into the world; without it, loading the world would destroy the tester
                // partway through Run.
                DontDestroyOnLoad(go);
                go.AddComponent<MobSelfTest>();
            }
        }

        /// <summary>
        /// Output folder for the JPEG strips, under the BepInEx root; Start creates it before any
        /// filming happens.
        /// </summary>
        private static string Dir => Path.Combine(Paths.BepInExRootPath, "yuletide_mobtest");
        /// <summary>
        /// The marker lives in the config folder; its presence switches the test on, and its lines
        /// configure it.
        /// </summary>
        private static string Marker => Path.Combine(Paths.ConfigPath, "yuletide_mobtest.txt");

        // True when line 4 of the marker reads "resampled".
        private static int _resampled = -1;
        /// <summary>
        /// Read lazily and cached for the process: _resampled is -1 until first asked, then 0 or 1,
        /// so later edits to the marker are not seen. Any exception while reading leaves it at 0,
        /// so a missing or unreadable marker means false.
        /// </summary>
        internal static bool TryResampled
        {
            get
            {
                if (_resampled < 0)
                {
                    _resampled = 0;
                    try
                    {
                        if (File.Exists(Marker))
                        {
                            var l = File.ReadAllLines(Marker);
                            // The Length check tolerates markers with three or fewer lines;
                            // trimming and lowercasing mean " Resampled " also counts as true.
                            if (l.Length > 3 && l[3].Trim().ToLowerInvariant() == "resampled") _resampled = 1;
                        }
                    }
                    catch { }
                }
                return _resampled == 1;
            }
        }

        /// <summary>
        /// Left empty when the marker has no first line; with an empty string the profile search in
        /// Run matches nothing and falls back to the first profile.
        /// </summary>
        private string _character = "";
        private string _world = "";

        // Stages this session is run for, taken from line 3 of the marker as a
        // comma-separated list. Empty means all.
        private readonly HashSet<string> _stages = new HashSet<string>();
        /// <summary>
        /// An empty set lets every stage in Run's fixed list run, from baseline through death. The
        /// later lists in Run test _stages.Contains directly, so those stages run only when named.
        /// Example: a third line "Krampus, hook" gives {"krampus","hook"} and runs just those two
        /// stages.
        /// </summary>
        private bool Stage(string s) => _stages.Count == 0 || _stages.Contains(s);

        /// <summary>
        /// Every line goes through Jotunn's logger as "YULE MOB what: detail", so a session's
        /// output can be pulled from the log by that prefix.
        /// </summary>
        private static void Log(string what, string detail) => Jotunn.Logger.LogInfo($"YULE MOB {what}: {detail}");

        private void Start()
        {
            // No try here: the menu patch only creates this component after seeing the marker
            // exist. Lines that are absent leave the defaults in place.
            var l = File.ReadAllLines(Marker);
            if (l.Length > 0) _character = l[0].Trim();
            if (l.Length > 1) _world = l[1].Trim();
            // The third line is split on commas, each piece trimmed and lowercased; empty pieces
            // are skipped and duplicates collapse in the set, so "goat,,Goat" yields just
            // {"goat"}.
            if (l.Length > 2)
                foreach (var s in l[2].Split(','))
                    if (s.Trim().Length > 0) _stages.Add(s.Trim().ToLowerInvariant());
            Directory.CreateDirectory(Dir);
            // Run is driven by this MonoBehaviour; it needs many frames to pass, which is why it
            // is a coroutine rather than a plain call.
            StartCoroutine(Run());
        }

        // Rendered camera frames.
        private UnityEngine.Camera _cam;
        /// <summary>
        /// Camera and render target are created by the first Film call and reused by every later
        /// strip; each tile is TileW by TileH pixels.
        /// </summary>
        private RenderTexture _rt;
        private const int TileW = 400;
        private const int TileH = 340;
        /// <summary>
        /// Keys of attacks already filmed, shared across all stages of the session, so a given
        /// prefab's attack is filmed at most once even if it recurs in a later stage.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();

        // 0 films from the side, 1 from the front.
        private int _view;

        /// <summary>
        /// attacks.Count at the moment Natural last filmed; it is never reset, so it carries over
        /// from one Natural run to the next.
        /// </summary>
        private int _lastFilmedSeq = -1;

        /// <summary>
        /// Clears the test area: every non-player character within radius of _home is destroyed
        /// through ZNetScene after this client claims ownership, and every Aoe whose name starts
        /// with "Yule" is removed anywhere in the scene. The character list is copied with ToList
        /// so removals during the loop cannot disturb enumeration.
        /// </summary>
        private void Sweep(float radius)
        {
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, _home) < radius)
                {
                    var z = c.GetComponent<ZNetView>();
                    if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
                }
            // An Aoe without a valid ZNetView is not a networked object here, so it is removed
            // with plain Unity Destroy instead.
            foreach (var a in UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None))
                if (a != null && a.name.StartsWith("Yule"))
                {
                    var z = a.GetComponent<ZNetView>();
                    if (z != null && z.IsValid()) ZNetScene.instance.Destroy(a.gameObject);
                    else UnityEngine.Object.Destroy(a.gameObject);
                }
        }

        /// <summary>
        /// Fixed order: wait for the menu, choose character, choose world, wait for the player, set
        /// up, then the stages, then quit. Any failure in the first three steps logs an error and
        /// quits the game instead of running stages.
        /// </summary>
        private IEnumerator Run()
        {
            // m_instance is a private static field read through Traverse. The loop waits until
            // both the menu instance and its profile list exist, polling once a second in real
            // time so time scale has no effect, and gives up after 180 s.
            var fs = Traverse.Create(typeof(FejdStartup)).Field("m_instance");
            float t0 = Time.realtimeSinceStartup;
            while (fs.GetValue<FejdStartup>() == null ||
                   Traverse.Create(fs.GetValue<FejdStartup>()).Field("m_profiles").GetValue<List<PlayerProfile>>() == null)
            {
                if (Time.realtimeSinceStartup - t0 > 180) { Jotunn.Logger.LogError("YULE MOB: main menu never came up"); Application.Quit(); yield break; }
                yield return new WaitForSecondsRealtime(1f);
            }
            // A further four real seconds let the menu settle before it is driven.
            yield return new WaitForSecondsRealtime(4f);

            var fs0 = fs.GetValue<FejdStartup>();
            var ft = Traverse.Create(fs0);
            var profiles = ft.Field("m_profiles").GetValue<List<PlayerProfile>>();
            // FindIndex returns -1 when nothing matches or _character is empty, and Math.Max turns
            // that into 0, the first profile. Example: "bob" picks the first profile whose name
            // contains "Bob" in any case.
            int pi = Math.Max(0, profiles.FindIndex(p => p.GetName().IndexOf(_character, StringComparison.OrdinalIgnoreCase) >= 0 && _character.Length > 0));
            // The profile index is set first, then the menu's private OnCharacterStart is called;
            // with Traverse, GetValue() on a method is what invokes it.
            ft.Field("m_profileIndex").SetValue(pi);
            Log("start", $"character '{profiles[pi].GetName()}'");
            ft.Method("OnCharacterStart").GetValue();
            yield return new WaitForSecondsRealtime(2f);

            // World names must match exactly, ignoring case; no match logs and quits.
            var world = SaveSystem.GetWorldList().FirstOrDefault(w => w.m_name.Equals(_world, StringComparison.OrdinalIgnoreCase));
            if (world == null) { Jotunn.Logger.LogError($"YULE MOB: world not found: {_world}"); Application.Quit(); yield break; }
            ft.Field("m_world").SetValue(world);
            ft.Method("OnWorldStart").GetValue();

            t0 = Time.realtimeSinceStartup;
            // Entering the world waits for a local player that is not teleporting and a live
            // ZNetScene, for at most 240 s; the following eight seconds are scaled game time.
            while (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - t0 > 240) { Jotunn.Logger.LogError("YULE MOB: never got into the world"); Application.Quit(); yield break; }
                yield return new WaitForSecondsRealtime(1f);
            }
            yield return new WaitForSeconds(8f);

            var pl = Player.m_localPlayer;
            // God mode keeps the player alive through every strike. The player is stripped of
            // gear, and the day fraction is pinned at 0.5 so every strip is filmed under the same
            // light.
            pl.SetGodMode(true);
            pl.UnequipAllItems();
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            // _home and _fwd anchor every stage: the player is put back at _home facing _fwd, and
            // mobs are spawned along _fwd. _fwd is flattened and normalized, so a distance along
            // it is a ground distance.
            _home = pl.transform.position;
            _fwd = pl.transform.forward; _fwd.y = 0; _fwd.Normalize();
            Log("start", $"in game at {_home}");
            yield return new WaitForSeconds(2f);

            // The baseline stage runs a non-Yule prefab through the same moves and strikes, giving
            // a reference to compare the mod's mobs against.
            if (Stage("baseline")) yield return Guard(Moves(pl, "Fenring_Cultist", true), "baseline");

            if (Stage("krampus")) yield return Guard(Moves(pl, "YuleKrampus", true), "krampus");
            if (Stage("demon")) yield return Guard(Moves(pl, "YuleKrampusDemon", true), "demon");
            if (Stage("snowman")) yield return Guard(Moves(pl, "YuleLivingSnowman", true), "snowman");
            if (Stage("goat")) yield return Guard(Moves(pl, "YuleGoat", true), "goat");
            if (Stage("reindeer")) yield return Guard(Moves(pl, "YuleReindeer", true), "reindeer");
            if (Stage("grinch")) yield return Guard(Moves(pl, "YuleGrinch", true), "grinch");
            if (Stage("hook")) yield return Guard(Hook(pl), "hook");
            // Natural's arguments are spawn distance, seconds watched, health fraction and the
            // goat flag; krampuslow is the same Krampus watch started at 45% health.
            if (Stage("goatai")) yield return Guard(Natural(pl, "YuleGoat", 12f, 28f, 1f, true), "goatai");
            if (Stage("demonai")) yield return Guard(Natural(pl, "YuleKrampusDemon", 12f, 24f, 1f, false), "demonai");
            if (Stage("snowmanai")) yield return Guard(Natural(pl, "YuleLivingSnowman", 8f, 20f, 1f, false), "snowmanai");
            if (Stage("krampusai")) yield return Guard(Natural(pl, "YuleKrampus", 14f, 40f, 1f, false), "krampusai");
            if (Stage("krampuslow")) yield return Guard(Natural(pl, "YuleKrampus", 14f, 30f, 0.45f, false), "krampuslow");
            if (Stage("death")) yield return Guard(Death(pl), "death");

            // Further mobs, only when named.
            var more = new[]
            {
                new[] { "grinchai", "YuleGrinch" }, new[] { "jackai", "YuleJackFrost" },
                new[] { "shamanai", "YuleRogueElfShaman" }, new[] { "archerai", "YuleRogueElfArcher" },
                new[] { "scoutai", "YuleRogueElfScout" }, new[] { "bruteai", "YuleGingerbreadBrute" },
                new[] { "warriorai", "YuleGingerbreadWarrior" }, new[] { "manai", "YuleGingerbreadMan" },
                new[] { "mousekingai", "YuleMouseKing" },
            };
            // Each pair is a stage name and a prefab; these run only when named, at 12 m for 30 s
            // on full health.
            foreach (var m in more) if (_stages.Contains(m[0])) yield return Guard(Natural(pl, m[1], 12f, 30f, 1f, false), m[0]);

            // Each name runs Moves for its prefab; the name plus "ai" runs Natural at 10 m for 40
            // s, unless that name is already in the list above. Example: "mousekingai" is handled
            // by the loop above and skipped here, while "giftgoblinai" runs here.
            var nine = new[]
            {
                new[] { "man", "YuleGingerbreadMan" }, new[] { "warrior", "YuleGingerbreadWarrior" },
                new[] { "scout", "YuleRogueElfScout" }, new[] { "archer", "YuleRogueElfArcher" },
                new[] { "giftgoblin", "YuleGiftGoblin" }, new[] { "mousesoldier", "YuleMouseSoldier" },
                new[] { "mouseking", "YuleMouseKing" }, new[] { "nutcracker", "YuleNutcrackerSoldier" },
                new[] { "jackfrost", "YuleJackFrost" }, new[] { "emberman", "YuleEmberGingerbreadMan" },
            };
            foreach (var m in nine) if (_stages.Contains(m[0])) yield return Guard(Moves(pl, m[1], true), m[0]);
            // The same mobs watched on their own, unless already covered by the list above.
            foreach (var m in nine)
                if (_stages.Contains(m[0] + "ai") && !more.Any(x => x[0] == m[0] + "ai"))
                    yield return Guard(Natural(pl, m[1], 10f, 40f, 1f, false), m[0] + "ai");

            // Both gingerbread prefabs are checked under the one stage name, and both log lines
            // carry their prefab names.
            if (_stages.Contains("tosshit"))
            {
                yield return Guard(Throws(pl, "YuleGingerbreadMan", "_buttontoss", null), "tosshit");
                yield return Guard(Throws(pl, "YuleEmberGingerbreadMan", "_buttontoss", null), "tosshit");
            }

            if (_stages.Contains("nuthit")) yield return Guard(NutFight(pl), "nuthit");
            if (_stages.Contains("nutlook")) yield return Guard(NutLook(pl), "nutlook");
            if (_stages.Contains("chain")) yield return Guard(Chain(pl), "chain");
            if (_stages.Contains("chainclear")) yield return Guard(ChainClear(pl), "chainclear");
            // The reach stage runs three prefabs one after another, each in its own Guard.
            if (_stages.Contains("reach")) foreach (var m in new[] { "YuleMouseSoldier", "YuleGingerbreadWarrior", "YuleRogueElfScout" })
                yield return Guard(Reach(pl, m), "reach");

            Log("done", "all stages finished");
            yield return new WaitForSeconds(1f);
            // Quitting is the session's end; nothing is cleaned up first.
            Application.Quit();
        }

        // One stage erroring must not cost the rest.
        private IEnumerator Guard(IEnumerator inner, string what)
        {
            // Guard steps nested enumerators itself: when the inner code yields an IEnumerator,
            // that enumerator is pushed and stepped here instead of being handed to Unity, so
            // MoveNext at every depth runs inside this try. C# does not allow yield return inside
            // a try block that has a catch, so stepping happens in the try and the yield happens
            // outside it.
            var stack = new Stack<IEnumerator>();
            stack.Push(inner);
            while (stack.Count > 0)
            {
                object c;
                // A finished enumerator is popped, and the loop resumes its parent on the next
                // pass without yielding a frame.
                try { if (!stack.Peek().MoveNext()) { stack.Pop(); continue; } c = stack.Peek().Current; }
                catch (System.Exception e) { Log(what, "EXCEPTION " + e); yield break; }
                // Example: Moves yields Jitter's enumerator, which is pushed; Jitter then yields
                // WaitForEndOfFrame, which goes out to Unity unchanged.
                if (c is IEnumerator n) stack.Push(n); else yield return c;
            }
        }

        // ------------------------------------------------------------- helpers

        private Vector3 _home, _fwd;

        /// <summary>
        /// Replaces y with the terrain height when ZoneSystem has one for that spot; otherwise the
        /// point is returned as given.
        /// </summary>
        private Vector3 Ground(Vector3 at)
        {
            if (ZoneSystem.instance.GetGroundHeight(at, out var h)) at.y = h;
            return at;
        }

        /// <summary>
        /// Sets the transform and the Rigidbody to the same pose, 5 cm above ground, and zeroes
        /// velocity so no earlier momentum carries into the next step. A facing with no horizontal
        /// part (for example straight up) leaves rotation and look direction unchanged, since
        /// LookRotation needs a non-zero direction.
        /// </summary>
        private void Place(Character c, Vector3 at, Vector3 face)
        {
            at = Ground(at) + Vector3.up * 0.05f;
            c.transform.position = at;
            face.y = 0;
            if (face.sqrMagnitude > 1e-6f)
            {
                c.transform.rotation = Quaternion.LookRotation(face);
                c.SetLookDir(face, 0f);
            }
            var rb = c.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.rotation = c.transform.rotation; rb.velocity = Vector3.zero; }
        }

        /// <summary>
        /// Instantiates the registered prefab 0.3 m above the ground at dist along _fwd, turned to
        /// face _home. Returns null for an unknown prefab name. With ai false the BaseAI component
        /// is disabled so the test drives the mob directly.
        /// </summary>
        private GameObject Spawn(string name, float dist, bool ai)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) return null;
            var at = Ground(_home + _fwd * dist) + Vector3.up * 0.3f;
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-_fwd));
            var ai0 = go.GetComponent<BaseAI>();
            if (ai0 != null && !ai) ai0.enabled = false;
            return go;
        }

        /// <summary>
        /// Only MonsterAI is affected; its private target field is set through Traverse, and
        /// SetAlerted is tried with any exception swallowed.
        /// </summary>
        private static void Target(GameObject m, Character target)
        {
            var ai = m.GetComponent<MonsterAI>();
            if (ai == null) return;
            Traverse.Create(ai).Field("m_targetCreature").SetValue(target);
            try { Traverse.Create(ai).Method("SetAlerted", true).GetValue(); } catch { }
        }

        // How much the head shakes relative to the body, in mm per frame.
        private IEnumerator Jitter(GameObject m, float seconds, Action<float> result)
        {
            // Head points are sampled in the mob's own space, so walking or turning as a whole
            // cancels out. The head is the bone MobPose finds as "Head" under Visual, or else the
            // last transform found beneath it.
            var visual = m.transform.Find("Visual") ?? m.transform;
            var head = MobPose.Find(visual, "Head") ?? visual.GetComponentsInChildren<Transform>().LastOrDefault();
            var pts = new List<Vector3>();
            // The loop advances by each frame's deltaTime and ends early once the mob is
            // destroyed.
            for (float t = 0; t < seconds && m != null; t += Time.deltaTime)
            {
                yield return new WaitForEndOfFrame();
                if (m == null) break;
                pts.Add(m.transform.InverseTransformPoint(head.position));
            }
            float sum = 0;
            int n = 0;
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                // The second difference is zero for steady motion and grows with frame-to-frame
                // shake. Example: head z at 0, 1, 0 mm gives |0 - 2 + 0| = 2 mm for that frame.
                sum += (pts[i + 1] - 2f * pts[i] + pts[i - 1]).magnitude;
                n++;
            }
            // Iterators cannot return a value or take out parameters, so the mean goes to a
            // callback, scaled from metres to millimetres; fewer than three samples report -1.
            result(n > 0 ? sum / n * 1000f : -1f);
        }

        // One frame sequence of one clip, for a tile or a strip.
        private IEnumerator Film(string name, GameObject m, Player pl, float[] times,
            bool includePlayer, Action perFrame = null, float tallOverride = 0f)
        {
            // The camera is disabled so it draws only when Render is called below; it survives
            // scene loads alongside the tester.
            if (_cam == null)
            {
                var cg = new GameObject("YuleMobTestCam");
                UnityEngine.Object.DontDestroyOnLoad(cg);
                _cam = cg.AddComponent<UnityEngine.Camera>();
                _cam.enabled = false;
                _cam.fieldOfView = 38f;
                _cam.nearClipPlane = 0.05f;
                _cam.farClipPlane = 500f;
                _rt = new RenderTexture(TileW, TileH, 24);
                _cam.targetTexture = _rt;
            }
            // One strip holds every requested time side by side. Example: Times(0, 1.2, 4) gives a
            // 1600 by 340 image.
            var tex = new Texture2D(TileW * times.Length, TileH, TextureFormat.RGB24, false);
            float start = Time.time;
            for (int i = 0; i < times.Length; i++)
            {
                // Each frame until the next requested time (measured from Film's start), perFrame
                // runs, so trackers passed in keep sampling while filming. WaitForEndOfFrame then
                // lets the scene finish updating before the render and readback.
                while (Time.time - start < times[i]) { perFrame?.Invoke(); yield return null; }
                yield return new WaitForEndOfFrame();
                // If the subject is destroyed, filming stops; the remaining tiles stay unfilled
                // but the strip is still encoded and saved.
                if (m == null) break;
                var cc = m.GetComponent<CapsuleCollider>();
                // Example: a capsule 1.8 m tall, radius 0.4, scale 1 gives tall 1.8, focus 0.9 m
                // up, dist 2.25, and a camera 2.25 × 1.25 + 1.2 ≈ 4.0 m from the focus.
                float tall = cc != null
                    ? Mathf.Max(cc.height, cc.radius * 2f) * m.transform.lossyScale.y
                    : 2f;
                // An override replaces the measured height, so every tile of a stage keeps the
                // same framing whatever the collider says.
                tall = tallOverride > 0f ? tallOverride : Mathf.Clamp(tall, 1.2f, 6f);
                var focus = m.transform.position + Vector3.up * tall * 0.5f;
                float dist = tall * 1.25f;
                // With the player close by, aim between the two and pull back to fit both.
                if (includePlayer && pl != null)
                {
                    // Only within 6.5 m: the focus moves halfway to the player's chest and the
                    // distance grows to at least the gap plus 2 m. Example: a gap of 4 m raises
                    // dist from 2.25 to 6.
                    float abs = Vector3.Distance(pl.transform.position, m.transform.position);
                    if (abs < 6.5f)
                    {
                        focus = Vector3.Lerp(focus, pl.transform.position + Vector3.up, 0.5f);
                        dist = Mathf.Max(dist, abs + 2f);
                    }
                }
                // Offsets are built from the mob's flattened facing. View 0 sits mostly to its
                // side with a little front, and view 1 mostly in front with a little side, both
                // slightly raised.
                Vector3 toward = m.transform.forward; toward.y = 0; toward.Normalize();
                Vector3 across = Vector3.Cross(Vector3.up, toward);
                Vector3 r = _view == 1 ? toward + across * 0.45f + Vector3.up * 0.2f
                                       : across + toward * 0.35f + Vector3.up * 0.25f;
                _cam.transform.position = focus + r.normalized * (dist * 1.25f + 1.2f);
                _cam.transform.LookAt(focus);
                // The RenderTexture is made active only for ReadPixels, which copies it into tile
                // slot i at x = i × TileW; active is reset afterward.
                _cam.Render();
                RenderTexture.active = _rt;
                tex.ReadPixels(new Rect(0, 0, TileW, TileH), i * TileW, 0);
                RenderTexture.active = null;
            }
            // Apply uploads every tile at once. JPEG encoding is looked up by reflection; if the
            // type or method is not found, no file is written. Quality is 80.
            tex.Apply();
            // EncodeToJPG on ImageConversionModule - via reflection, because this project does
            // not reference it.
            var bytes = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToJPG", new[] { typeof(Texture2D), typeof(int) })
                ?.Invoke(null, new object[] { tex, 80 }) as byte[];
            // A strip with the same name as an earlier one replaces that earlier file.
            if (bytes != null) File.WriteAllBytes(Path.Combine(Dir, name + ".jpg"), bytes);
            // The strip texture is destroyed here once saved; otherwise each Film call would leave
            // one behind.
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>
        /// n evenly spaced times from from to to, ends included. Example: Times(0, 1.25, 6) gives
        /// 0, 0.25, 0.5, 0.75, 1, 1.25; n of 1 gives just from, and n of 0 gives an empty array.
        /// </summary>
        private static float[] Times(float from, float to, int n)
        {
            var t = new float[n];
            for (int i = 0; i < n; i++) t[i] = Mathf.Lerp(from, to, n == 1 ? 0 : i / (float)(n - 1));
            return t;
        }

        /// <summary>
        /// Every "Yule" is removed, so "YuleKrampus" becomes "Krampus" in strip names.
        /// </summary>
        private static string Short(string prefab) => prefab.Replace("Yule", "");

        // ------------------------------------------------------------ idle, walk, run

        private IEnumerator Moves(Player pl, string prefab, bool attacks)
        {
            // With AI disabled, the mob only does what this stage tells it. The 2.5 s wait lets it
            // land and settle before the idle jitter and film.
            Sweep(60f);
            Place(pl, _home, _fwd);
            GameObject m = Spawn(prefab, 6f, false);
            if (m == null) { Log(prefab, "FAIL prefab missing"); yield break; }
            var c = m.GetComponent<Character>();
            var h = m.GetComponent<Humanoid>();
            yield return new WaitForSeconds(2.5f);
            if (m == null) { Log(prefab, "FAIL gone after spawn"); yield break; }
            string tag = Short(prefab);
            float jIdle = 0, jWalk = 0, jRun = 0;
            // Idle is measured for 1.5 s, then filmed as four tiles over 1.2 s.
            yield return Jitter(m, 1.5f, v => jIdle = v);
            yield return Film(tag + "_0idle", m, pl, Times(0f, 1.2f, 4), false);

            // Cross(up, fwd) points to the right of _fwd, so the mob starts 8 m ahead and 6 m to
            // the left and walks rightward across the view.
            var across = Vector3.Cross(Vector3.up, _fwd);
            Place(c, _home + _fwd * 8f - across * 6f, across);
            c.SetWalk(true);
            c.SetRun(false);
            var p0 = m.transform.position;
            // Every is started beside this coroutine rather than yielded, so it keeps setting the
            // move and look direction each frame for 4.2 s while filming and jitter sampling go
            // on; its null check covers the mob being destroyed meanwhile.
            StartCoroutine(Every(() =>
            {
                if (c != null) { c.SetMoveDir(across); c.SetLookDir(across, 0f); }
            }, 4.2f));
            yield return new WaitForSeconds(0.8f);
            yield return Film(tag + "_1walk", m, pl, Times(0f, 1.25f, 6), false);
            yield return Jitter(m, 1.2f, v => jWalk = v);
            // Distance from where the walk began; -1 means the mob disappeared.
            float walked = m != null ? Vector3.Distance(p0, m.transform.position) : -1f;
            yield return new WaitForSeconds(0.6f);
            if (m == null) { Log(prefab, "FAIL gone while walking"); yield break; }

            // Running starts 9 m to the left, further back than the walk, and run is set again
            // every frame for 3.2 s.
            Place(c, _home + _fwd * 8f - across * 9f, across);
            c.SetWalk(false);
            c.SetRun(true);
            p0 = m.transform.position;
            float tRun = Time.time;
            StartCoroutine(Every(() =>
            {
                if (c != null) { c.SetRun(true); c.SetMoveDir(across); c.SetLookDir(across, 0f); }
            }, 3.2f));
            yield return new WaitForSeconds(0.8f);
            yield return Film(tag + "_2run", m, pl, Times(0f, 0.75f, 6), false);
            yield return Jitter(m, 1f, v => jRun = v);
            float ran = m != null ? Vector3.Distance(p0, m.transform.position) : -1f;
            // Run time covers the settle, film and jitter spans since the run began.
            float ranFor = Time.time - tRun;
            yield return new WaitForSeconds(0.8f);
            if (m == null) { Log(prefab, "FAIL gone while running"); yield break; }

            c.SetRun(false);
            c.SetMoveDir(Vector3.zero);
            // Feet height is the root's y minus the terrain height under it.
            ZoneSystem.instance.GetGroundHeight(m.transform.position, out var ground);
            Log(prefab, $"move: restlessness idle {jIdle:0.00} walk {jWalk:0.00} run {jRun:0.00} mm/frame; walked {walked:0.0} m in ~2.8 s, ran {ran:0.0} m in {ranFor:0.0} s; feet {m.transform.position.y - ground:0.00} m above ground");
            var an = m.GetComponentInChildren<Animator>();
            // Animator parameter names are listed so triggers can be checked against the strikes
            // that follow.
            if (an != null) Log(prefab, "animator parameters: " + string.Join(" ", an.parameters.Select(x => x.name)));
            // Only items with a drop prefab that count as weapons are struck, in inventory order;
            // each summary shows AI range, interval and total damage, and the loop stops if the
            // mob is lost.
            if (attacks && h != null)
            {
                var weapons = h.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.IsWeapon()).ToList();
                Log(prefab, "attacks: " + string.Join(", ", weapons.Select(i => i.m_dropPrefab.name +
                    $"[range {i.m_shared.m_aiAttackRangeMin:0.#}-{i.m_shared.m_aiAttackRange:0.#} every {i.m_shared.m_aiAttackInterval:0.#}s dmg {i.m_shared.m_damages.GetTotalDamage():0}]")));
                foreach (var w in weapons)
                {
                    if (m == null) break;
                    yield return Strike(pl, m, h, w, tag);
                }
            }
            // Removed through ZNetScene, as the other stages do.
            if (m != null) ZNetScene.instance.Destroy(m);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Calls the action once per frame, the first time before any time passes, until the summed
        /// deltaTime reaches seconds.
        /// </summary>
        private IEnumerator Every(Action a, float seconds)
        {
            float t = 0;
            while (t < seconds)
            {
                a();
                t += Time.deltaTime;
                yield return null;
            }
        }

        // ------------------------------------------------------------------ one strike

        private IEnumerator Strike(Player pl, GameObject m, Humanoid h, ItemDrop.ItemData item, string tag)
        {
            var s = item.m_shared;
            // Distance for the strike. Example: minimum 4, range 10 gives min(7, 10) = 7 m;
            // minimum 0, range 3 gives clamp(2.25, 1.6, 4) = 2.25 m.
            float dist = s.m_aiAttackRangeMin > 1f
                ? Mathf.Min(s.m_aiAttackRangeMin + 3f, s.m_aiAttackRange)
                : Mathf.Clamp(s.m_aiAttackRange * 0.75f, 1.6f, 4f);
            // A projectile attack without a real minimum range is thrown from 70% of its range,
            // capped at 8 m; range 20 gives 8 m.
            if (s.m_attack.m_attackType == Attack.AttackType.Projectile && s.m_aiAttackRangeMin <= 1f)
                dist = Mathf.Min(s.m_aiAttackRange * 0.7f, 8f);
            float w = 0;
            // Waits up to 5 s for the previous attack to finish so this one can start.
            while (w < 5f && h.InAttack())
            {
                yield return new WaitForSeconds(0.25f);
                w += 0.25f;
            }
            // Each strike starts from the same state: player at home, effects cleared, full
            // health, mob at dist facing the player.
            Place(pl, _home, _fwd);
            pl.GetSEMan().RemoveAllStatusEffects(false);
            pl.SetHealth(pl.GetMaxHealth());
            Place(h, _home + _fwd * dist, -_fwd);
            Target(m, pl);
            yield return new WaitForSeconds(0.6f);
            // Both are placed again after the 0.6 s wait so each strike begins from exactly these
            // spots.
            Place(pl, _home, _fwd);
            Place(h, _home + _fwd * dist, -_fwd);
            // The item is made the only one equipped, and a frame passes before StartAttack.
            h.UnequipAllItems();
            bool equipped = h.EquipItem(item, false);
            yield return null;
            // Both static strings are cleared so anything set afterward came from this strike.
            MobKnock.LastThrow = "";
            MobClips.LastEffect = "";
            var start = pl.transform.position;
            var mobStart = m.transform.position;
            float hp0 = pl.GetHealth();
            // The second argument false asks for the primary attack.
            bool started = h.StartAttack(pl, false);
            float maxUp = 0, maxOut = 0;
            bool burning = false;
            float hpMin = hp0;
            bool hookedSeen = false;
            // Per-frame tracker: highest rise, furthest horizontal shift from the start, whether
            // burning or the hook effect was ever seen, and lowest health.
            Action track = () =>
            {
                var off = pl.transform.position - start;
                maxUp = Mathf.Max(maxUp, off.y);
                off.y = 0;
                maxOut = Mathf.Max(maxOut, off.magnitude);
                burning |= pl.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
                hookedSeen |= pl.GetSEMan().HaveStatusEffect("SE_YuleKrampusHooked".GetStableHashCode());
                hpMin = Mathf.Min(hpMin, pl.GetHealth());
            };
            // Default film length when no animator is found; otherwise replaced by the clip
            // length.
            float len = 2.6f;
            var an = m.GetComponentInChildren<Animator>();
            // ReindeerButt.Butts is a running count; any change during the strike means the antler
            // blow reached its hit check.
            int butts0 = ReindeerButt.Butts;
            string trig = s.m_attack.m_attackAnimation;
            // Records whether the attack's animation name exists as an animator parameter, which
            // the log reports as known or missing.
            bool hasTrig = an != null && an.parameters.Any(x => x.name == trig);
            Vector3 pFirst = Vector3.zero, pLast = Vector3.zero;
            float pNear = 999f;
            int pSeen = 0;
            string pName = "";
            var old = track;
            // The wrapper keeps the first tracker in old and calls it first, so both sets of
            // measures run each frame.
            track = () =>
            {
                old();
                // Sightings are counted per projectile per frame, so two "Yule" projectiles in one
                // frame add 2; the first sighting fixes the start point and name.
                foreach (var p in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                {
                    if (p == null || !p.name.StartsWith("Yule")) continue;
                    if (pSeen == 0)
                    {
                        pFirst = p.transform.position;
                        pName = p.name.Replace("(Clone)", "");
                    }
                    pSeen++;
                    pLast = p.transform.position;
                    pNear = Mathf.Min(pNear, Vector3.Distance(pLast, pl.GetCenterPoint()));
                }
            };
            // Two frames pass so the animator is already in or entering the attack before clip
            // info is read.
            yield return null;
            yield return null;
            if (an != null)
            {
                var cur = an.GetCurrentAnimatorClipInfo(0);
                var next = an.GetNextAnimatorClipInfo(0);
                // The next clip wins when a transition is under way, since that is the attack;
                // with neither, the clip is "?" and the length 2 s.
                string clip = next.Length != 0 ? next[0].clip.name : cur.Length != 0 ? cur[0].clip.name : "?";
                float clipLen = next.Length != 0 ? next[0].clip.length : cur.Length != 0 ? cur[0].clip.length : 2f;
                // Clip length, clamped to 1.2–4 s, sets how long the strike is filmed.
                len = Mathf.Clamp(clipLen, 1.2f, 4f);
                Log(m.name.Replace("(Clone)", ""), $"  {item.m_dropPrefab.name}: equipped {equipped}, started {started}, trigger '{trig}' {(hasTrig ? "known to" : "MISSING from")} the animator, clip '{clip}' {clipLen:0.00} s, from {dist:0.0} m");
            }
            // Strip name is the tag, "_3", and the weapon name with the mob's name removed.
            // Example: YuleKrampus with YuleKrampus_whip gives "Krampus_3_whip".
            yield return Film(tag + "_3" + item.m_dropPrefab.name.Replace(m.name.Replace("(Clone)", ""), ""),
                m, pl, Times(0.15f, len, 7), true, () => track());
            // Tracking continues 3.5 s after filming, to catch landings and late effects.
            w = 0;
            while (w < 3.5f)
            {
                track();
                yield return null;
                w += Time.deltaTime;
            }
            var moved = pl.transform.position - start;
            moved.y = 0;
            // The mob stands along +_fwd, so a positive dot product means the player ended up
            // moved toward it.
            float towards = Vector3.Dot(moved, _fwd);
            Log(m.name.Replace("(Clone)", ""),
                $"  {item.m_dropPrefab.name} result: player moved {moved.magnitude:0.0} m ({(towards > 0f ? "towards" : "away from")} the mob), peak height {maxUp:0.0} m, furthest {maxOut:0.0} m, health {hp0:0}->{hpMin:0}, burning {burning}, throw '{MobKnock.LastThrow}'"
                + (pSeen > 0 ? $"; projectile {pName} seen {pSeen} frames, from {pFirst - m.transform.position} (relative to the mob) to {Vector3.Distance(pFirst, pLast):0.0} m away, nearest to the player {pNear:0.0} m" : "")
                + (ReindeerButt.Butts != butts0 ? "; antler blow landed its hit check" : "")
                + (hookedSeen ? "; HOOKED" : "")
                + (MobClips.LastEffect != "" ? "; move in code: " + MobClips.LastEffect : "")
                + (m != null ? $"; the mob ended {Vector3.Distance(mobStart, m.transform.position):0.0} m from where it began" : ""));
            // Mouse soldiers summoned by the strike are cleared, unless they are what is tested.
            if (m != null && Utils.GetPrefabName(m) != "YuleMouseSoldier")
            {
                // After each strike, every YuleMouseSoldier other than the mob itself is
                // destroyed, but only when the mob under test is not a mouse soldier.
                foreach (var c in Character.GetAllCharacters().ToList())
                {
                    if (c == null || c.gameObject == m || Utils.GetPrefabName(c.gameObject) != "YuleMouseSoldier") continue;
                    var z = c.GetComponent<ZNetView>();
                    if (z != null && z.IsValid()) { z.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
                }
            }
        }

        // ---------------------------------------------------------------- the hook

        private IEnumerator Hook(Player pl)
        {
            // The hook is tested from 26 m with AI off; the item is found by a drop-prefab name
            // containing "_hook".
            Sweep(80f);
            Place(pl, _home, _fwd);
            GameObject m = Spawn("YuleKrampus", 26f, false);
            if (m == null) yield break;
            var h = m.GetComponent<Humanoid>();
            yield return new WaitForSeconds(2.5f);
            var hook = h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Contains("_hook"));
            if (hook == null)
            {
                Log("hook", "FAIL no hook item");
                // With no hook the mob is removed and the stage ends without filming.
                ZNetScene.instance.Destroy(m);
                yield break;
            }
            Place(pl, _home, _fwd);
            Place(h, _home + _fwd * 26f, -_fwd);
            Target(m, pl);
            yield return new WaitForSeconds(0.5f);
            h.UnequipAllItems();
            h.EquipItem(hook, false);
            yield return null;
            // Starting distance is taken before StartAttack, so the log shows how far the pull
            // brought the player in.
            float d0 = Vector3.Distance(pl.transform.position, m.transform.position);
            bool started = h.StartAttack(pl, false);
            float dMin = d0;
            bool hooked = false;
            float tHook = -1f;
            float t0 = Time.time;
            Vector3 pFirst = Vector3.zero, pLast = Vector3.zero;
            float pNear = 999f;
            int pSeen = 0;
            // Samples "Yule" projectiles, the closest the two came, and the first time after
            // StartAttack the hooked status effect appeared.
            Action track = () =>
            {
                if (m == null) return;
                foreach (var p in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                {
                    if (p == null || !p.name.StartsWith("Yule")) continue;
                    if (pSeen == 0) pFirst = p.transform.position;
                    pSeen++;
                    pLast = p.transform.position;
                    pNear = Mathf.Min(pNear, Vector3.Distance(pLast, pl.GetCenterPoint()));
                }
                dMin = Mathf.Min(dMin, Vector3.Distance(pl.transform.position, m.transform.position));
                if (!hooked && pl.GetSEMan().HaveStatusEffect("SE_YuleKrampusHooked".GetStableHashCode()))
                {
                    hooked = true;
                    tHook = Time.time - t0;
                }
            };
            // Seven tiles over 4.2 s film the throw and pull, and tracking carries on for 2 s
            // afterward.
            yield return Film("Krampus_4hook_far", m, pl, Times(0.3f, 4.2f, 7), true, track);
            for (float w = 0; w < 2f; w += Time.deltaTime)
            {
                track();
                yield return null;
            }
            // -1 means the mob was gone before the end; a LineRenderer is searched for including
            // inactive ones.
            float dEnd = m != null ? Vector3.Distance(pl.transform.position, m.transform.position) : -1f;
            var line = m != null ? m.GetComponentInChildren<LineRenderer>(true) : null;
            Log("hook", $"started {started}; distance {d0:0.0} -> {dEnd:0.0} m (closest {dMin:0.0}); hooked {hooked} after {tHook:0.0} s; chain line {(line != null ? "present" : "none")}; hook seen {pSeen} frames, from {pFirst - (m != null ? m.transform.position : Vector3.zero)} (relative to him), flew {Vector3.Distance(pFirst, pLast):0.0} m, nearest to the player {pNear:0.0} m");
            if (m != null) ZNetScene.instance.Destroy(m);
            // The hooked effect is cleared so the next stage starts with a free player.
            pl.GetSEMan().RemoveAllStatusEffects(false);
            yield return new WaitForSeconds(0.5f);
        }

        // --------------------------------------------------------------- as the wild finds them

        private IEnumerator Natural(Player pl, string prefab, float dist, float seconds, float health, bool goat)
        {
            // Unlike Moves, the mob keeps its AI; the stage watches what it does on its own.
            Sweep(80f);
            Place(pl, _home, _fwd);
            pl.GetSEMan().RemoveAllStatusEffects(false);
            GameObject m = Spawn(prefab, dist, true);
            if (m == null) yield break;
            var h = m.GetComponent<Humanoid>();
            var c = m.GetComponent<Character>();
            yield return new WaitForSeconds(1.5f);
            // Health is lowered only for fractions under 1; krampuslow uses 0.45.
            if (health < 1f) c.SetHealth(c.GetMaxHealth() * health);
            if (goat)
            {
                // Struck once, without hurting him: that alerts him.
                var hit = new HitData();
                // A one-damage hit with the player as attacker is given to the goat before
                // targeting.
                hit.m_damage.m_damage = 1f;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = _fwd;
                hit.SetAttacker(pl);
                c.Damage(hit);
                yield return new WaitForSeconds(0.3f);
            }
            Target(m, pl);
            // MobAi.ResetUsed clears the usage record that UsedBy reports at the end; GiftGoblin's
            // StealChance is zeroed so it cannot steal during the watch.
            MobAi.ResetUsed();
            var elf = m.GetComponent<ElfThief>();
            if (elf != null && prefab == "YuleGiftGoblin") elf.StealChance = 0f;
            // Static counters are snapshotted so the log reports only what happened during this
            // watch.
            int flights0 = MobTactics.Flights, retreats0 = MobTactics.Retreats;
            float min = 999, max = 0, turned = 0; float lastBearing = float.NaN;
            int charges0 = GoatCharge.Charges, hits0 = GoatCharge.Hits;
            var attacks = new List<string>();
            string was = ""; bool wasInAttack = false;
            string knownThrow = MobKnock.LastThrow = "";
            var throws = new List<string>();
            float t = 0;
            int filmed = 0;
            var zv = m.GetComponent<ZNetView>();
            Vector3 throwAt = pl.transform.position;
            float thrownUp = 0, maxOut = 0;
            bool throwing = false;
            float throwT = 0;
            // Highest point reached above _home, used while goat charges are filmed.
            Action trackUp = () => thrownUp = Mathf.Max(thrownUp, (pl.transform.position - _home).y);
            // Ends after seconds of counted time, or when the mob is destroyed or dies. t counts
            // frame time plus time spent filming and waiting.
            while (t < seconds && m != null && !c.IsDead())
            {
                bool inAttack = h != null && h.InAttack();
                // Horizontal offset from player to mob. turned sums absolute bearing changes using
                // DeltaAngle, so a move from 170 to -170 degrees adds 20, not 340.
                var off = m.transform.position - pl.transform.position; off.y = 0;
                min = Mathf.Min(min, off.magnitude); max = Mathf.Max(max, off.magnitude);
                float bearing = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
                if (!float.IsNaN(lastBearing)) turned += Mathf.Abs(Mathf.DeltaAngle(lastBearing, bearing));
                lastBearing = bearing;
                // The rising edge of InAttack records time and weapon. Example: t 7.4 with
                // YuleGoat_ram gives "7s_ram".
                if (inAttack && !wasInAttack)
                {
                    was = MobPose.WeaponName(h).Replace(prefab, "");
                    attacks.Add($"{t:0}s{was}");
                }
                wasInAttack = inAttack;
                // A non-empty LastThrow marks a new throw; it is cleared so the next throw sets it
                // again, and the player is then followed for 4 s from where they stood.
                if (MobKnock.LastThrow != knownThrow && MobKnock.LastThrow != "")
                {
                    knownThrow = MobKnock.LastThrow; MobKnock.LastThrow = "";
                    // A second throw sets the same text, so forget it to see the next one.
                    knownThrow = "";
                    throwing = true; throwT = 0;
                    throwAt = pl.transform.position; thrownUp = 0; maxOut = 0;
                }
                if (throwing)
                {
                    throwT += Time.deltaTime;
                    var off2 = pl.transform.position - throwAt;
                    thrownUp = Mathf.Max(thrownUp, off2.y);
                    off2.y = 0; maxOut = off2.magnitude;
                    // After 4 s the flight is logged as peak rise and landing distance, and the
                    // player is put back home for whatever comes next.
                    if (throwT > 4f)
                    {
                        throwing = false;
                        throws.Add($"up {thrownUp:0.0} m, landed {maxOut:0.0} m away");
                        Place(pl, _home, _fwd);
                    }
                }
                // The first two charges, filmed while they happen.
                int charge = goat && zv != null && zv.IsValid() ? zv.GetZDO().GetInt("yule_goat_charge", 0) : 0;
                // The charge flag is read from the goat's ZDO; when it is 1, up to two charges are
                // filmed, eight tiles over 3.4 s each.
                if (goat && charge == 1 && filmed < 2)
                {
                    filmed++;
                    float tf0 = Time.time;
                    yield return Film("Goat_4charge" + filmed, m, pl, Times(0f, 3.4f, 8), true, trackUp);
                    // Time spent filming and the 2.5 s landing wait count toward the watch, and
                    // continue skips the frame step at the bottom so it is not added twice.
                    t += Time.time - tf0;
                    float peak = thrownUp;
                    yield return new WaitForSeconds(2.5f);
                    t += 2.5f;
                    var landed = pl.transform.position - _home; landed.y = 0;
                    throws.Add($"charge {filmed}: peak {peak:0.0} m, landed {landed.magnitude:0.0} m from where the player stood, throw '{MobKnock.LastThrow}'");
                    MobKnock.LastThrow = "";
                    thrownUp = 0;
                    throwing = false;
                    Place(pl, _home, _fwd);
                    continue;
                }
                // Filmed once per distinct attack.
                if (!goat && filmed < 3 && inAttack && attacks.Count > 0 && attacks.Count != _lastFilmedSeq && !_seen.Contains(prefab + was))
                {
                    // Films up to three attacks per watch: the mob must be attacking, the attack
                    // count must differ from the last filmed count, and prefab plus weapon suffix
                    // must not be in _seen. "low" marks watches started below full health.
                    _seen.Add(prefab + was);
                    filmed++;
                    _lastFilmedSeq = attacks.Count;
                    float tf0 = Time.time;
                    yield return Film(Short(prefab) + "_5ai" + (health < 1 ? "low" : "") + was,
                        m, pl, Times(0, 2.4f, 6), true);
                    t += Time.time - tf0;
                    continue;
                }
                t += Time.deltaTime;
                yield return null;
            }
            float fromH = m != null ? Vector3.Distance(m.transform.position, pl.transform.position) : -1;
            // The summary covers attacks, throws, goat charges and hits, moves used, distance
            // range, degrees circled, retreat and flight counts, final distance, and whether the
            // AI is alerted.
            Log(prefab + " on its own" + (health < 1 ? $" at {health:P0} health" : ""),
                $"{seconds:0} s: attacks {(attacks.Count == 0 ? "NONE" : string.Join(" ", attacks))}; throws: {(throws.Count == 0 ? "none" : string.Join(" | ", throws))}" +
                (goat ? $"; charges {GoatCharge.Charges - charges0}, charge hits {GoatCharge.Hits - hits0}" : "") +
                $"; used: {MobAi.UsedBy(prefab)}; kept {min:0.0}-{max:0.0} m, walked {turned:0} deg round the player; short retreats {MobTactics.Retreats - retreats0}, flights after a theft {MobTactics.Flights - flights0}; ended {fromH:0.0} m from the player, alerted {m != null && m.GetComponent<BaseAI>() != null && m.GetComponent<BaseAI>().IsAlerted()}");
            if (m != null) ZNetScene.instance.Destroy(m);
            Place(pl, _home, _fwd);
            // The half-second gap lets the destroyed mob clear before the next stage sweeps and
            // spawns.
            yield return new WaitForSeconds(.5f);
        }

        // ------------------------------------------------------ a hand that cooperates

        private static void Hold(Character c)
        {
            // Zeroes every speed field on this one character; nothing here restores them, so the
            // mob keeps them until destroyed.
            c.m_speed = 0;
            c.m_walkSpeed = 0;
            c.m_runSpeed = 0;
            c.m_crouchSpeed = 0;
        }

        // --------------------------------------------------------------- thrown

        private IEnumerator Throws(Player pl, string prefab, string suffix, Character other)
        {
            // Two modes. With no other, a fresh mob is spawned at 8 m and aims at the player. With
            // other (from NutFight), the existing mob is found by prefab name, the last match
            // winning, and aims at other while the player stands aside.
            if (other == null) Sweep(80f);
            Place(pl, _home, _fwd);
            pl.GetSEMan().RemoveAllStatusEffects(false);
            GameObject m = other == null ? Spawn(prefab, 8f, true) : null;
            if (other != null)
                foreach (var c in Character.GetAllCharacters())
                    if (c != null && Utils.GetPrefabName(c.gameObject) == prefab) m = c.gameObject;
            if (m == null) { Log(prefab + " throws", "no mob"); yield break; }
            var h = m.GetComponent<Humanoid>();
            // Hold keeps the mob at its mark, so every throw comes from the 8 m spot.
            Hold(h);
            // Aimed at a greydwarf as well as the player.
            var target = other != null ? other : pl;
            var east = _home + _fwd * 8f;
            var g0 = Ground(east);
            var dir = _home;
            var warrior = Vector3.Cross(Vector3.up, _fwd).normalized;
            // With another target, the player is set 4 m behind home and 7 m to the right, out of
            // the line of fire, while the target takes the home spot facing the mob.
            if (other != null) Place(pl, _home - _fwd * 4 + warrior * 7, _fwd);
            Place(h, g0, dir - g0);
            if (other != null) Place(other, dir, g0 - dir);
            yield return new WaitForSeconds(1f);
            Target(m, target);
            // The thrown item is the first inventory item whose drop prefab name ends exactly with
            // the suffix.
            var item = h.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name.EndsWith(suffix, StringComparison.Ordinal));
            if (item == null) { Log(prefab + " throws", "no item " + suffix); yield break; }
            var ctrl = UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None).FirstOrDefault();
            var moveDir = Traverse.Create(pl).Field("m_moveDir");
            // Two rounds: the target standing, then strafing. Each round runs up to 60 s and up to
            // eight throws; after the eighth it continues until a second past the next due time.
            foreach (bool strafing in new[] { false, true })
            {
            // Counters and notes are snapshotted per round, so each round's log shows only its own
            // throws.
            int fired0 = MobLob.Fired, hit0 = MobLob.Hits; float near0 = MobLob.NearSum;
            MobLob.Stopped = ""; MobLob.Notes = "";
            float hp0 = target.GetHealth(), hpAt = hp0;
            int sent = 0; bool filmed = false; float t = 0, next = 0.5f;
            // How far the mob was facing away from the target shortly after each release.
            float aimErr = 0; int aimN = 0;
            // While strafing the player, the PlayerController is disabled so real input cannot
            // override the move direction set here; both are restored after the round.
            if (strafing && other == null && ctrl != null) ctrl.enabled = false;
            while (t < 60 && (sent < 8 || t < next + 1f) && m != null && !h.IsDead())
            {
                if (strafing)
                {
                    // Two seconds one way, then two seconds the other.
                    float s = Mathf.Sin(t * 2f * Mathf.PI / 4f) >= 0 ? 1f : -1f;
                    // The sign flips every two seconds. Example: t 1 gives sin(π/2) = 1, moving
                    // right; t 3 gives sin(1.5π) = -1, moving left. A non-player target is moved
                    // directly at 3 m/s.
                    if (other == null) moveDir.SetValue(warrior * s);
                    else
                    {
                        var rb = other.GetComponent<Rigidbody>();
                        var p = other.transform.position + warrior * s * 3f * Time.deltaTime;
                        other.transform.position = p;
                        if (rb != null) { rb.position = p; rb.velocity = warrior * s * 3f; }
                    }
                }
                // The target is set again every frame.
                Target(m, target);
                // A throw is tried only when the mob is idle and due. Success sets the next one
                // 3.2 s later, while a refused start retries after 0.3 s.
                if (!h.InAttack() && t >= next && sent < 8)
                {
                    h.UnequipAllItems(); h.EquipItem(item, false);
                    if (h.StartAttack(target, false))
                    {
                        sent++; next = t + 3.2f;
                        // The first throw of the standing round is filmed, with the player in
                        // frame only when the player is the target; filming time counts toward t.
                        if (!filmed && !strafing)
                        {
                            filmed = true;
                            float tf0 = Time.time;
                            yield return Film(Short(prefab) + "_6toss" + (other != null ? "_vs_enemy" : ""), m, (target as Player) ?? pl, Times(0.1f, 1.5f, 6), other == null);
                            t += Time.time - tf0;
                            continue;
                        }
                    }
                    else next = t + 0.3f;
                }
                // next − 3.2 is when the latest throw began, so facing is sampled from 0.7 to 0.85
                // s after release. Example: a throw at t 4 samples from 4.7 to 4.85. Every frame
                // in that window is counted.
                if (h.InAttack() && t > (next - 3.2f) + 0.7f && t < (next - 3.2f) + 0.85f)
                {
                    var want = target.transform.position - m.transform.position; want.y = 0;
                    aimErr += Vector3.Angle(m.transform.forward, want); aimN++;
                }
                hpAt = Mathf.Min(hpAt, target.GetHealth());
                t += Time.deltaTime;
                yield return null;
            }
            if (other == null) { moveDir.SetValue(Vector3.zero); if (ctrl != null) ctrl.enabled = true; }
            // The 2.5 s wait lets the last throws land before the MobLob counters are read.
            yield return new WaitForSeconds(2.5f);
            int fired = MobLob.Fired - fired0, hit = MobLob.Hits - hit0;
            // Hit rate and average miss distance come from counter deltas. Example: 8 in flight
            // and 6 hits give 75%, and the near-sum change is split over 2 misses.
            Log(prefab + " throws", $"{suffix} at a {(strafing ? "strafing" : "standing")} {(other != null ? Utils.GetPrefabName(other.gameObject) : "player")} from 8 m: thrown {sent}, in flight {fired}, hit {hit} ({(fired > 0 ? 100f * hit / fired : 0f):0}%), the misses passed {(fired - hit > 0 ? (MobLob.NearSum - near0) / (fired - hit) : 0f):0.0} m off on average; faced the target to within {(aimN > 0 ? aimErr / aimN : -1f):0} deg at release; target health {hp0:0}->{hpAt:0}{(MobLob.Stopped != "" ? "; the misses struck: " + MobLob.Stopped : "")}");
            Log(prefab + " throws", $"{(strafing ? "strafing" : "standing")}, each throw: {(MobLob.Notes != "" ? MobLob.Notes : "none")}");
            if (other == null) Place(pl, _home, _fwd); else Place(other, dir, g0 - dir);
            yield return new WaitForSeconds(0.5f);
            }
            // Only a mob this method spawned is destroyed; in the NutFight mode it is left to the
            // caller's sweep.
            if (other == null && m != null) ZNetScene.instance.Destroy(m);
        }

        /// <summary>
        /// "gone" when either side is missing; otherwise horizontal distance and how far the mob's
        /// facing is off the target.
        /// </summary>
        private static string Stood(GameObject m, Character target)
        {
            if (m == null || target == null) return "gone";
            var off = target.transform.position - m.transform.position;
            off.y = 0;
            return $"{off.magnitude:0.00} m facing {Vector3.Angle(m.transform.forward, off):0} deg off";
        }

        // ------------------------------------------------------- against a greydwarf

        private IEnumerator NutFight(Player pl)
        {
            // Ghost mode is on for the whole stage and turned off both on the early exit and at
            // the end.
            Sweep(80f);
            Place(pl, _home, _fwd);
            pl.SetGhostMode(true);
            GameObject m = Spawn("YuleNutcrackerSoldier", 8f, true);
            var enemyPrefab = ZNetScene.instance.GetPrefab("Greydwarf");
            if (m == null || enemyPrefab == null)
            {
                Log("nutcracker fight", "no mob or no Greydwarf");
                pl.SetGhostMode(false);
                yield break;
            }
            // The Greydwarf is placed 12 m ahead, facing home; after a second its AI is disabled
            // and its health raised to 20000 so it stands still and soaks hits for the whole 45 s.
            var e = UnityEngine.Object.Instantiate(enemyPrefab, Ground(_home + _fwd * 12f) + Vector3.up * 0.3f, Quaternion.LookRotation(-_fwd));
            var ec = e.GetComponent<Character>();
            var h = m.GetComponent<Humanoid>();
            yield return new WaitForSeconds(1f);
            var eai = e.GetComponent<BaseAI>();
            if (eai != null) eai.enabled = false;
            ec.SetMaxHealth(20000f);
            ec.SetHealth(20000f);
            Place(ec, _home + _fwd * 12f, -_fwd);
            Target(m, ec);
            MobAi.ResetUsed();
            var seq = new List<string>();
            bool was = false;
            string cur = "";
            float hpAt = ec.GetHealth();
            float t = 0;
            int filmed = 0;
            float aimErr = 0;
            int aimN = 0;
            string began = "";
            // Up to 45 s; ends early if either fighter dies or is destroyed.
            while (t < 45f && m != null && !h.IsDead() && ec != null && !ec.IsDead())
            {
                bool inAttack = h.InAttack();
                // At each attack's start, the weapon suffix, the target's health and the aim angle
                // are recorded.
                if (inAttack && !was)
                {
                    cur = MobPose.WeaponName(h).Replace("YuleNutcrackerSoldier", "");
                    hpAt = ec.GetHealth();
                    var off = ec.transform.position - m.transform.position;
                    off.y = 0;
                    aimErr += Vector3.Angle(m.transform.forward, off);
                    aimN++;
                    began = $"from {off.magnitude:0.00} m facing {Vector3.Angle(m.transform.forward, off):0} deg off";
                    // The first three distinct attacks are filmed, keyed "nutfight" plus suffix in
                    // _seen.
                    if (filmed < 3 && !_seen.Contains("nutfight" + cur))
                    {
                        _seen.Add("nutfight" + cur);
                        filmed++;
                        float tf0 = Time.time;
                        yield return Film("Nutcracker_7fight" + cur, m, pl, Times(0.05f, 1.6f, 6), false);
                        t += Time.time - tf0;
                        yield return new WaitForSeconds(0.4f);
                        t += 0.4f;
                        // The filmed attack is logged right away because its end may pass during
                        // filming; was takes the current state so the same attack is not logged
                        // again at the falling edge.
                        seq.Add($"{cur} {hpAt - ec.GetHealth():0} ({began}, {Stood(m, ec)} after)");
                        was = h.InAttack();
                        continue;
                    }
                }
                // On an attack's falling edge, the health lost since its start is logged with
                // where the mob stood when it began and ends.
                if (!inAttack && was)
                    seq.Add($"{cur} {hpAt - ec.GetHealth():0} ({began}, {Stood(m, ec)} after)");
                was = inAttack;
                t += Time.deltaTime;
                yield return null;
            }
            float end = m != null && ec != null ? Vector3.Distance(m.transform.position, ec.transform.position) : -1f;
            Log("nutcracker fight", $"45 s against a Greydwarf that stands still: attack and health taken: {(seq.Count == 0 ? "NONE" : string.Join(", ", seq))}; used: {MobAi.UsedBy("YuleNutcrackerSoldier")}; faced it to within {(aimN > 0 ? aimErr / aimN : -1f):0} deg as each attack began; ended {end:0.0} m from it; Greydwarf health {ec.GetHealth():0} of 20000");
            // If both survive, the nut toss is tested against this same Greydwarf through Throws'
            // second mode.
            if (m != null && ec != null) yield return Throws(pl, "YuleNutcrackerSoldier", "_nuttoss", ec);
            pl.SetGhostMode(false);
            Sweep(80f);
            Place(pl, _home, _fwd);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Same setup as NutFight, but for 30 s against a target whose faction is set to Players,
        /// retargeted each frame, with only the first attack filmed.
        /// </summary>
        private IEnumerator Reach(Player pl, string prefab)
        {
            Sweep(80f);
            Place(pl, _home, _fwd);
            pl.SetGhostMode(true);
            GameObject m = Spawn(prefab, 8f, true);
            var enemyPrefab = ZNetScene.instance.GetPrefab("Greydwarf");
            if (m == null || enemyPrefab == null)
            {
                Log(prefab + " reach", "no mob or no Greydwarf");
                pl.SetGhostMode(false);
                yield break;
            }
            var e = UnityEngine.Object.Instantiate(enemyPrefab, Ground(_home + _fwd * 12f) + Vector3.up * 0.3f, Quaternion.LookRotation(-_fwd));
            var ec = e.GetComponent<Character>();
            var h = m.GetComponent<Humanoid>();
            yield return new WaitForSeconds(1f);
            var eai = e.GetComponent<BaseAI>();
            if (eai != null) eai.enabled = false;
            ec.SetMaxHealth(20000f);
            ec.SetHealth(20000f);
            ec.m_faction = Character.Faction.Players;
            Place(ec, _home + _fwd * 12f, -_fwd);
            var seq = new List<string>();
            bool was = false;
            string cur = "";
            float hpAt = ec.GetHealth();
            float t = 0;
            bool filmed = false;
            int thrown = 0;
            int landed = 0;
            string began = "";
            while (t < 30f && m != null && !h.IsDead() && ec != null && !ec.IsDead())
            {
                Target(m, ec);
                bool inAttack = h.InAttack();
                // thrown counts every attack begun; landed counts finished blows that took more
                // than 0.5 health.
                if (inAttack && !was)
                {
                    cur = MobPose.WeaponName(h).Replace(prefab, "");
                    hpAt = ec.GetHealth();
                    thrown++;
                    began = Stood(m, ec);
                    if (!filmed)
                    {
                        filmed = true;
                        float tf0 = Time.time;
                        yield return Film(Short(prefab) + "_8reach", m, pl, Times(0.05f, 1.4f, 6), false);
                        t += Time.time - tf0;
                        yield return new WaitForSeconds(0.4f);
                        t += 0.4f;
                        // The target may have been destroyed during filming, which ends the loop
                        // before its health is read.
                        if (ec == null) break;
                        if (hpAt - ec.GetHealth() > 0.5f) landed++;
                        seq.Add($"{cur} {hpAt - ec.GetHealth():0} (from {began})");
                        was = h != null && h.InAttack();
                        continue;
                    }
                }
                if (!inAttack && was)
                {
                    if (hpAt - ec.GetHealth() > 0.5f) landed++;
                    seq.Add($"{cur} {hpAt - ec.GetHealth():0} (from {began})");
                }
                was = inAttack;
                t += Time.deltaTime;
                yield return null;
            }
            Log(prefab + " reach", $"30 s against a Greydwarf that stands still: {landed} of {seq.Count} finished blows landed ({thrown} begun); attack, health taken and how it stood as the blow began: {(seq.Count == 0 ? "NONE" : string.Join(", ", seq))}; ended {Stood(m, ec)}");
            pl.SetGhostMode(false);
            Sweep(80f);
            Place(pl, _home, _fwd);
            yield return new WaitForSeconds(0.5f);
        }

        // --------------------------------------------------------------- chain tangle

        private IEnumerator ChainClear(Player pl)
        {
            // The Krampus's chain is filmed standing, throwing the hook and after, from the side
            // and then from the front, with a fixed 4.6 m framing height.
            Sweep(80f);
            Place(pl, _home, _fwd);
            pl.SetGhostMode(true);
            GameObject m = Spawn("YuleKrampus", 9f, false);
            if (m == null)
            {
                Log("chainclear", "FAIL prefab missing");
                pl.SetGhostMode(false);
                yield break;
            }
            var c = m.GetComponent<Character>();
            var h = m.GetComponent<Humanoid>();
            var across = Vector3.Cross(Vector3.up, _fwd);
            var spot = _home + _fwd * 9f - across * 7f;
            yield return new WaitForSeconds(1f);
            var hook = h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Contains("_hook"));
            for (int view = 0; view < 2 && m != null; view++)
            {
                _view = view;
                string v = view == 0 ? "side" : "front";
                Place(c, spot, across);
                yield return new WaitForSeconds(3f);
                // Hang is read before and after each film, so the log shows the chain at both ends
                // of the clip.
                string s0 = Hang(m);
                yield return Film("ChainClear_" + v + "_0stand", m, pl, Times(0f, 1.4f, 6), false, null, 4.6f);
                Log("chainclear", v + ", standing: " + s0 + "; then " + Hang(m));
                // Without a hook only the standing part runs for each view.
                if (hook == null)
                {
                    Log("chainclear", "no hook item");
                    continue;
                }
                h.UnequipAllItems();
                h.EquipItem(hook, false);
                yield return null;
                bool started = h.StartAttack(pl, false);
                yield return Film("ChainClear_" + v + "_1hook", m, pl, Times(0.05f, 1.8f, 10), false, null, 4.6f);
                Log("chainclear", $"{v}, hook throw: started {started}; as it ends {Hang(m)}");
                yield return Film("ChainClear_" + v + "_2after_hook", m, pl, Times(0f, 2f, 8), false, null, 4.6f);
                Log("chainclear", v + ", 2 s after the hook throw: " + Hang(m));
                yield return new WaitForSeconds(1.5f);
            }
            // _view goes back to side so later stages film as usual.
            _view = 0;
            if (m != null) ZNetScene.instance.Destroy(m);
            pl.SetGhostMode(false);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Each weapon is filmed from both views with a fixed 2.6 m framing, the mob placed again
        /// at 6 m before every attack.
        /// </summary>
        private IEnumerator NutLook(Player pl)
        {
            Sweep(80f);
            Place(pl, _home, _fwd);
            GameObject m = Spawn("YuleNutcrackerSoldier", 6f, false);
            if (m == null) { Log("nutlook", "FAIL prefab missing"); yield break; }
            var h = m.GetComponent<Humanoid>();
            yield return new WaitForSeconds(2.5f);
            var items = h.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.IsWeapon()).ToList();
            for (int view = 0; view < 2 && m != null; view++)
            {
                _view = view;
                string v = view == 0 ? "side" : "front";
                Place(h, _home + _fwd * 6f, -_fwd);
                yield return new WaitForSeconds(0.5f);
                yield return Film("NutLook_" + v + "_0stand", m, pl, Times(0f, 0.5f, 2), false, null, 2.6f);
                foreach (var item in items)
                {
                    if (m == null) break;
                    // Waits up to 5 s for the previous attack to end before the next item is
                    // equipped.
                    for (float w = 0; w < 5f && h.InAttack(); w += 0.25f)
                        yield return new WaitForSeconds(0.25f);
                    yield return new WaitForSeconds(0.6f);
                    Place(h, _home + _fwd * 6f, -_fwd);
                    Target(m, pl);
                    h.UnequipAllItems();
                    h.EquipItem(item, false);
                    yield return null;
                    bool started = h.StartAttack(pl, false);
                    string what = item.m_dropPrefab.name.Replace("YuleNutcrackerSoldier", "");
                    Log("nutlook", $"{v} {what}: started {started}");
                    yield return Film("NutLook_" + v + what, m, pl, Times(0.06f, 1.2f, 10), false, null, 2.6f);
                    yield return new WaitForSeconds(1.2f);
                }
            }
            _view = 0;
            if (m != null) ZNetScene.instance.Destroy(m);
            yield return new WaitForSeconds(0.5f);
        }

        // How the longest dangling chain hangs.
        private static string Hang(GameObject m)
        {
            // DangleBones holds every chain back to back; DangleChainStart[k] is where chain k
            // begins, and it ends at the next start or the array's end. Example: starts {0, 4}
            // over 10 bones give chains 0–3 and 4–9.
            var rig = m != null ? m.GetComponentInChildren<MobRig>() : null;
            if (rig == null || rig.DangleBones == null || rig.DangleChainStart == null) return "no chain";
            int best = -1;
            float bestLen = 0;
            int count = rig.DangleBones.Length;
            for (int k = 0; k < rig.DangleChainStart.Length; k++)
            {
                int from = rig.DangleChainStart[k];
                int to = k + 1 < rig.DangleChainStart.Length ? rig.DangleChainStart[k + 1] : count;
                float len = 0;
                // A chain's length is the sum of its link distances; a one-bone chain measures 0
                // and is never picked.
                for (int o = from + 1; o < to; o++)
                    len += Vector3.Distance(rig.DangleBones[o].position, rig.DangleBones[o - 1].position);
                // Strictly greater, so the first of equal-length chains wins; if none is longer
                // than 0, "no chain" is returned.
                if (len > bestLen) { bestLen = len; best = k; }
            }
            if (best < 0) return "no chain";
            int first = rig.DangleChainStart[best];
            int end = best + 1 < rig.DangleChainStart.Length ? rig.DangleChainStart[best + 1] : count;
            var hand = rig.DangleBones[first].position;
            var tip = rig.DangleBones[end - 1].position;
            ZoneSystem.instance.GetGroundHeight(tip, out var ground);
            // Reports the angle from straight down between the first bone and the tip, the length
            // along the links, the straight hand-to-tip distance, and tip height above ground.
            return $"{Vector3.Angle(tip - hand, Vector3.down):0} deg off plumb, {bestLen:0.00} m along its links, {Vector3.Distance(hand, tip):0.00} m hand to tip, tip {tip.y - ground:0.00} m up";
        }

        /// <summary>
        /// Films the chain through standing, walking, running, turning back, stopping, a whip and a
        /// hook throw, logging Hang after each.
        /// </summary>
        private IEnumerator Chain(Player pl)
        {
            Sweep(80f);
            Place(pl, _home, _fwd);
            pl.SetGhostMode(true);
            GameObject m = Spawn("YuleKrampus", 9f, false);
            if (m == null)
            {
                Log("chain", "FAIL prefab missing");
                pl.SetGhostMode(false);
                yield break;
            }
            var c = m.GetComponent<Character>();
            var h = m.GetComponent<Humanoid>();
            var across = Vector3.Cross(Vector3.up, _fwd);
            yield return new WaitForSeconds(3f);
            string stand0 = Hang(m);
            yield return Film("Chain_0stand", m, pl, Times(0f, 2.1f, 8), false, null, 4.6f);
            Log("chain", "standing: " + stand0 + "; 2 s later " + Hang(m));

            Place(c, _home + _fwd * 9f - across * 7f, across);
            c.SetWalk(true);
            c.SetRun(false);
            // The walk is refreshed every frame for 4 s, beside the filming.
            StartCoroutine(Every(() =>
            {
                if (c != null) { c.SetMoveDir(across); c.SetLookDir(across, 0f); }
            }, 4f));
            yield return new WaitForSeconds(1f);
            yield return Film("Chain_1walk", m, pl, Times(0f, 1.75f, 8), false, null, 4.6f);
            Log("chain", "walking: " + Hang(m));
            yield return new WaitForSeconds(1.4f);

            Place(c, _home + _fwd * 9f - across * 12f, across);
            c.SetWalk(false);
            c.SetRun(true);
            var dir = across;
            StartCoroutine(Every(() =>
            {
                if (c != null) { c.SetRun(true); c.SetMoveDir(dir); c.SetLookDir(dir, 0f); }
            }, 5.2f));
            yield return new WaitForSeconds(1f);
            yield return Film("Chain_2run", m, pl, Times(0f, 1.05f, 8), false, null, 4.6f);
            Log("chain", "running: " + Hang(m));
            // The run's lambda captures the variable dir rather than its value, so this assignment
            // reverses the running mob mid-stride without a new coroutine.
            dir = -across;
            yield return Film("Chain_3turn", m, pl, Times(0f, 1.4f, 8), false, null, 4.6f);
            Log("chain", "after turning back: " + Hang(m));
            yield return new WaitForSeconds(1.2f);
            c.SetRun(false);
            c.SetMoveDir(Vector3.zero);
            yield return new WaitForSeconds(0.3f);
            yield return Film("Chain_4stop", m, pl, Times(0f, 2.1f, 8), false, null, 4.6f);
            Log("chain", "2 s after stopping: " + Hang(m));

            // Before the attacks the mob is moved back in front of home, facing across, and given
            // 1.5 s to settle.
            Place(c, _home + _fwd * 9f, across);
            yield return new WaitForSeconds(1.5f);
            var whip = h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Contains("_whip"));
            bool started;
            if (whip != null)
            {
                h.UnequipAllItems();
                h.EquipItem(whip, false);
                yield return null;
                started = h.StartAttack(pl, false);
                yield return Film("Chain_5whip", m, pl, Times(0.05f, 1.5f, 10), false, null, 4.6f);
                Log("chain", $"whip: started {started}; as it ends {Hang(m)}");
                yield return new WaitForSeconds(2f);
                yield return Film("Chain_6after_whip", m, pl, Times(0f, 1.4f, 6), false, null, 4.6f);
                Log("chain", "3.5 s after the whip: " + Hang(m));
            }
            else
            {
                // With no whip, the inventory names are logged, with "?" for items without a drop
                // prefab.
                Log("chain", "no whip item among: " + string.Join(", ", h.GetInventory().GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "?")));
            }
            // The hook lookup is skipped if the mob has been lost.
            var hook = m != null ? h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name.Contains("_hook")) : null;
            if (hook != null)
            {
                h.UnequipAllItems();
                h.EquipItem(hook, false);
                yield return null;
                started = h.StartAttack(pl, false);
                yield return Film("Chain_7hook", m, pl, Times(0.05f, 1.8f, 10), false, null, 4.6f);
                Log("chain", $"hook throw: started {started}; as it ends {Hang(m)}");
                yield return new WaitForSeconds(1.5f);
                Log("chain", "1.5 s after the hook throw: " + Hang(m));
            }
            else
            {
                Log("chain", "no hook item");
            }
            if (m != null) ZNetScene.instance.Destroy(m);
            pl.SetGhostMode(false);
            yield return new WaitForSeconds(0.5f);
        }

        // --------------------------------------------------------------- summon and death

        private IEnumerator Death(Player pl)
        {
            // Death is checked in two parts: summons at low health, then the death itself.
            Sweep(80f);
            Place(pl, _home, _fwd);
            GameObject m = Spawn("YuleKrampus", 9f, false);
            if (m == null) yield break;
            var c = m.GetComponent<Character>();
            yield return new WaitForSeconds(2.5f);
            // Health is set to 20% of its maximum, and two seconds later the demons present are
            // counted and removed.
            c.SetHealth(c.GetMaxHealth() * 0.2f);
            yield return new WaitForSeconds(2f);
            int demons = Character.GetAllCharacters().Count(x => x != null && x.name.StartsWith("YuleKrampusDemon"));
            Log("krampus summon", $"{demons} demons after dropping to 20% health");
            foreach (var x in Character.GetAllCharacters().ToList())
                if (x != null && x.name.StartsWith("YuleKrampusDemon"))
                    ZNetScene.instance.Destroy(x.gameObject);
            yield return new WaitForSeconds(0.5f);
            Place(pl, _home, _fwd);
            // Drops within 15 m are counted before the kill so the log can show what the death
            // added.
            int drops0 = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(i => Vector3.Distance(i.transform.position, m.transform.position) < 15f);
            var at = m.transform.position;
            var hit = new HitData();
            // A 1e7 hit with no attacker set kills outright.
            hit.m_damage.m_damage = 1e7f;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = _fwd;
            c.Damage(hit);
            float t0 = Time.time;
            float gone = -1f;
            bool fire = false;
            float fireAt = -1f;
            // Records when the body vanished and when the first YuleKrampusDeathFire_aoe appeared,
            // both measured from the killing blow.
            Action track = () =>
            {
                if (m == null && gone < 0f) gone = Time.time - t0;
                if (!fire && UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None)
                        .Any(a => a != null && a.name.StartsWith("YuleKrampusDeathFire_aoe")))
                {
                    fire = true;
                    fireAt = Time.time - t0;
                }
            };
            // The body goes away, so the camera keeps to where it fell.
            var mark = new GameObject("YuleMobDeathMark");
            // The marker stands where the body was, facing home, so the camera framing stays the
            // same after the body is gone.
            mark.transform.position = at;
            mark.transform.rotation = Quaternion.LookRotation(-_fwd);
            // Fixed film times spread over 5.6 s, with a 5.5 m framing height; tracking then
            // continues three more seconds.
            yield return Film("Krampus_6death", mark, pl, new[] { 0.3f, 1.4f, 2.6f, 3.1f, 3.4f, 3.9f, 4.6f, 5.6f }, false, track, 5.5f);
            for (float w = 0; w < 3f; w += Time.deltaTime)
            {
                track();
                yield return null;
            }
            // Drops within 15 m of where it fell are grouped by name. Example: Coins, Coins, Horn
            // gives "Coinsx2, Hornx1".
            var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(i => Vector3.Distance(i.transform.position, at) < 15f)
                .Select(i => i.name.Replace("(Clone)", "")).ToList();
            Log("krampus death", $"body gone after {gone:0.0} s (wanted about 3); death fire {(fire ? $"appeared at {fireAt:0.0} s" : "NOT seen")}; items on the ground {drops0} -> {drops.Count}: {string.Join(", ", drops.GroupBy(x => x).Select(x => x.Key + "x" + x.Count()))}; player health {pl.GetHealth():0}/{pl.GetMaxHealth():0}");
            UnityEngine.Object.Destroy(mark);
            // The marker is destroyed and the area swept, clearing the death fire and anything
            // else left near home.
            Sweep(80f);
            yield return new WaitForSeconds(0.5f);
        }
    }
}
