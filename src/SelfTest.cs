/*
 * Drives an unattended in-game test run that only starts when a marker file exists. Install
 * attaches the component, Start reads the marker's lines (character, world, mode, and for showcase
 * a fourth line of parts), and Run steps through the main menu by reflection into a world. From
 * there it either hands off to the one SelfTest* runner named by the mode, or runs the built-in
 * food, present, turkey, sled, mob and goat checks followed by the status and weapons runners.
 * Each check is wrapped by Guard, so an exception logs a FAIL for that check and the run moves on.
 * Results are PASS/FAIL log lines plus PNG images in a folder under the BepInEx root, and the game
 * quits at the end or after a timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;

namespace Yuletide
{
    /// <summary>
    /// Automated in-game test, enabled by a marker file in the BepInEx config folder: picks a character, enters a world and
    /// exercises the Yuletide consumables, presents, sleds and creatures, reporting through the log.
    /// </summary>
    internal class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Case-insensitive substring matched against profile names; when empty or unmatched, the
        /// first profile is used.
        /// </summary>
        private string _character = "";
        /// <summary>
        /// Exact, case-insensitive world name; when empty or unmatched, the first world in the save
        /// list is used.
        /// </summary>
        private string _world = "";
        /// <summary>
        /// Third marker line, trimmed and lower-cased; any value that matches no branch in Run
        /// (including empty) selects the full default sequence.
        /// </summary>
        private string _mode = "";
        /// <summary>
        /// All marker lines are kept so Run can read the fourth line for the showcase mode after
        /// Start has finished parsing.
        /// </summary>
        private string[] _lines = new string[0];

        /// <summary>
        /// Output folder for the PNG captures; Start creates it before any test runs.
        /// </summary>
        private static string Dir { get { return Path.Combine(Paths.BepInExRootPath, "yuletide_selftest"); } }
        /// <summary>
        /// Its presence turns the test on, and its lines configure it.
        /// </summary>
        private static string Marker { get { return Path.Combine(Paths.ConfigPath, "yuletide_selftest.txt"); } }

        /// <summary>
        /// Does nothing when the marker is absent, so ordinary play never gets the component.
        /// </summary>
        public static void Install(GameObject host)
        {
            if (!File.Exists(Marker)) return;
            host.AddComponent<SelfTest>();
        }

        /// <summary>
        /// Every result line shares the "YULE TEST PASS"/"YULE TEST FAIL" prefix so a run can be
        /// scanned from the log alone.
        /// </summary>
        private static void Log(string what, bool ok, string detail)
        {
            Jotunn.Logger.LogInfo("YULE TEST " + (ok ? "PASS" : "FAIL") + " " + what + ": " + detail);
        }

        private void Start()
        {
            // Start runs after Install has confirmed the marker exists, so the file is read only
            // in that case.
            string[] lines = _lines = File.ReadAllLines(Marker);
            if (lines.Length > 0) _character = lines[0].Trim();
            if (lines.Length > 1) _world = lines[1].Trim();
            if (lines.Length > 2) _mode = lines[2].Trim().ToLowerInvariant();
            // The trailing space matters: a mode of exactly "armor" leaves SelfTestArmor.Only
            // untouched. Example: "Armor Helmet, Cape" becomes "armor helmet, cape", Only becomes
            // ["helmet", "cape"] and the mode becomes "armor".
            if (_mode.StartsWith("armor "))
            {
                SelfTestArmor.Only = _mode.Substring(6).Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                _mode = "armor";
            }
            Directory.CreateDirectory(Dir);
            StartCoroutine(Run());
        }

        /// <summary>
        /// Runs as one coroutine: wait for menu, pick character, pick world, wait for the player,
        /// then run the tests and quit.
        /// </summary>
        private IEnumerator Run()
        {
            // The menu singleton is read through a private static field, so it is polled by
            // reflection rather than referenced directly.
            var fejd = Traverse.Create(typeof(FejdStartup)).Field("m_instance");
            float t0 = Time.realtimeSinceStartup;
            // Waits until both the menu and its loaded profile list exist. Real time is used, so
            // the 180 s limit holds regardless of time scale.
            while (fejd.GetValue<FejdStartup>() == null || Traverse.Create(fejd.GetValue<FejdStartup>()).Field("m_profiles").GetValue<List<PlayerProfile>>() == null)
            {
                if (Time.realtimeSinceStartup - t0 > 180f)
                {
                    Jotunn.Logger.LogError("YULE TEST: main menu never came up");
                    Application.Quit();
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
            }
            // Extra settling time after the menu reports ready, before its handlers are invoked.
            yield return new WaitForSecondsRealtime(4f);

            FejdStartup fejdStartup = fejd.GetValue<FejdStartup>();
            var tf = Traverse.Create(fejdStartup);
            List<PlayerProfile> profiles = tf.Field("m_profiles").GetValue<List<PlayerProfile>>();
            // FindIndex returns -1 on no match, and Math.Max turns that into 0. Example: with
            // profiles "Hunter" and "Builder", "build" gives 1 and "zz" gives 0.
            int idx = Math.Max(0, profiles.FindIndex(g => g.GetName().IndexOf(_character, StringComparison.OrdinalIgnoreCase) >= 0 && _character.Length > 0));
            tf.Field("m_profileIndex").SetValue(idx);
            Jotunn.Logger.LogInfo("YULE TEST: character '" + profiles[idx].GetName() + "'");
            // Invokes the menu's own start handler as if the button were pressed, then gives the
            // world list screen two seconds.
            tf.Method("OnCharacterStart").GetValue();
            yield return new WaitForSecondsRealtime(2f);

            var worlds = SaveSystem.GetWorldList();
            // world is null only when the save list is empty, which ends the run.
            World world = worlds.FirstOrDefault(x => x.m_name.Equals(_world, StringComparison.OrdinalIgnoreCase)) ?? worlds.FirstOrDefault();
            if (world == null) { Jotunn.Logger.LogError("YULE TEST: no world"); Application.Quit(); yield break; }
            Jotunn.Logger.LogInfo("YULE TEST: world '" + world.m_name + "'");
            // m_world must be set before OnWorldStart, because the handler starts loading whatever
            // world is stored there.
            tf.Field("m_world").SetValue(world);
            tf.Method("OnWorldStart").GetValue();

            t0 = Time.realtimeSinceStartup;
            // Ready means a local player exists, is not still in the initial spawn teleport, and
            // the network scene is up; otherwise the run quits after 240 s.
            while (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - t0 > 240f) { Jotunn.Logger.LogError("YULE TEST: never got into the world"); Application.Quit(); yield break; }
                yield return new WaitForSecondsRealtime(1f);
            }
            // Scaled time this time, letting the world settle around the spawned player before
            // anything is measured.
            yield return new WaitForSeconds(8f);

            Player p = Player.m_localPlayer;
            // God mode and free placement stay on for the whole run, and the emptied bag makes
            // later item counts and inventory diffs start from nothing.
            p.SetGodMode(true);
            Traverse.Create(p).Field("m_noPlacementCost").SetValue(true);
            Jotunn.Logger.LogInfo("YULE TEST: in game at " + p.transform.position);
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();

            // Each single-mode branch runs one runner under Guard, logs "done" and quits, so none
            // of the later branches or the default sequence run.
            if (_mode == "armor")
            {
                yield return Guard(SelfTestArmor.Run(p), "armor");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            if (_mode == "drops")
            {
                yield return Guard(SelfTestDrops.Run(p), "drops");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            if (_mode == "status")
            {
                yield return Guard(SelfTestStatus.Run(p), "status");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            if (_mode == "sleds")
            {
                yield return Guard(SelfTestSleds.Run(p), "sleds");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            if (_mode == "decor")
            {
                yield return Guard(SelfTestDecor.Run(p), "decor");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            // Prefix match, unlike the exact comparisons of the other modes.
            if (_mode.StartsWith("showcase"))
            {
                // Parts is empty when the marker has no fourth line.
                SelfTestShowcase.Parts = _lines.Length > 3 ? _lines[3].Trim().ToLowerInvariant() : "";
                yield return Guard(SelfTestShowcase.Run(p), "showcase");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            if (_mode == "weapons")
            {
                yield return Guard(SelfTestWeapons.Run(p), "weapons");
                Jotunn.Logger.LogInfo("YULE TEST: done");
                yield return new WaitForSeconds(1f);
                Application.Quit();
                yield break;
            }
            // Order matters: TestMobs ends by destroying every non-player character, so nothing it
            // spawned is still around when TestGoat checks whether the goat is calm.
            yield return Guard(TestFood(p), "food");
            yield return Guard(TestPresents(p), "presents");
            yield return Guard(TestTurkey(p), "turkey");
            yield return Guard(TestSleds(p), "sleds");
            yield return Guard(TestMobs(p), "mobs");
            yield return Guard(TestGoat(p), "goat");
            yield return Guard(SelfTestStatus.Run(p), "status");
            yield return Guard(SelfTestWeapons.Run(p), "weapons");
            Jotunn.Logger.LogInfo("YULE TEST: done");
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        /// <summary>
        /// Steps the inner coroutine by hand because C# forbids yield return inside a try that has
        /// a catch. An exception from MoveNext is logged as a FAIL and ends only this guard, so the
        /// caller continues with its next check. Each value the inner coroutine yields is passed
        /// straight on to Unity.
        /// </summary>
        private IEnumerator Guard(IEnumerator inner, string what)
        {
            while (true)
            {
                object cur;
                try
                {
                    if (!inner.MoveNext()) break;
                    cur = inner.Current;
                }
                catch (Exception e)
                {
                    Log(what, false, "exception " + e);
                    yield break;
                }
                yield return cur;
            }
        }

        /// <summary>
        /// Returns null if the prefab is unknown or the inventory refuses it; otherwise returns the
        /// last item whose drop prefab matches, which is the stack that received the new items.
        /// </summary>
        private static ItemDrop.ItemData Give(Player p, string prefab, int n = 1)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return null;
            if (!p.GetInventory().AddItem(go, n)) return null;
            return p.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
        }

        private IEnumerator TestFood(Player p)
        {
            // Candidates are ObjectDB items with an ItemDrop whose object name starts with "Yule"
            // and whose item type is Consumable.
            var foods = ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(d => d != null && d.name.StartsWith("Yule") && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable).ToList();
            Log("food", foods.Count > 0, foods.Count + " Yuletide consumables found");
            foreach (var drop in foods)
            {
                // Food slots and status effects are cleared before each item, so an earlier item
                // can neither block eating this one nor be mistaken for its result.
                Traverse.Create(p).Field("m_foods").GetValue<List<Player.Food>>().Clear();
                p.GetSEMan().RemoveAllStatusEffects(false);
                ItemDrop.ItemData item = Give(p, drop.name, 1);
                if (item == null) { Log("food " + drop.name, false, "could not add to inventory"); continue; }
                // Counts go by the shared display name, so every stack of that item is included.
                int before = p.GetInventory().CountItems(item.m_shared.m_name);
                p.UseItem(p.GetInventory(), item, true);
                yield return new WaitForSeconds(0.3f);
                int after = p.GetInventory().CountItems(item.m_shared.m_name);
                bool inFoodSlot = p.GetFoods().Any(f => f.m_name == drop.name || f.m_item?.m_shared.m_name == item.m_shared.m_name);
                bool effect = item.m_shared.m_consumeStatusEffect != null && p.GetSEMan().HaveStatusEffect(item.m_shared.m_consumeStatusEffect.NameHash());
                // Pass requires the count to drop. Items with any health, stamina or eitr value
                // must also show up in a food slot, while items with none pass on being consumed
                // alone. The status-effect flag is only reported.
                bool drinkOnly = item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0;
                Log("food " + drop.name, after < before && (!drinkOnly || inFoodSlot), "used " + before + "->" + after + ", in food slots " + inFoodSlot + ", effect " + effect +
                    ", hp " + item.m_shared.m_food + " st " + item.m_shared.m_foodStamina + " eitr " + item.m_shared.m_foodEitr);
                // Clears whatever is left of this item so it cannot affect the next item's counts.
                p.GetInventory().RemoveItem(item.m_shared.m_name, 99);
            }
        }

        /// <summary>
        /// Opens three presents in turn. The inventory is snapshotted as "name x stack" strings, so
        /// a stack that grows from 3 to 5 shows up as a gained "...x5" entry.
        /// </summary>
        private IEnumerator TestPresents(Player p)
        {
            for (int n = 0; n < 3; n++)
            {
                ItemDrop.ItemData present = Give(p, "YulePresent", 1);
                if (present == null) { Log("present", false, "no YulePresent item"); yield break; }
                List<string> before = p.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack).ToList();
                p.UseItem(p.GetInventory(), present, true);
                yield return new WaitForSeconds(0.5f);
                List<string> gained = p.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack).ToList().Except(before).ToList();
                // Consumed means no present remains anywhere in the inventory after use.
                bool consumed = p.GetInventory().CountItems(present.m_shared.m_name) == 0;
                Log("present " + (n + 1), consumed && gained.Count > 0, "gained " + string.Join(", ", gained));
                // Removes every item whose name and stack string was not in the snapshot, so the
                // next round diffs against the same bag.
                foreach (var item in p.GetInventory().GetAllItems().ToList()) if (!before.Contains(item.m_shared.m_name + "x" + item.m_stack)) p.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>
        /// Equips the club, halves the player's health and calls TurkeyLegClub.TryEat. Pass needs
        /// TryEat to succeed, a turkey bone to appear, no turkey leg to remain, and health to end
        /// above the halved value. Example: max 100 sets 50, and anything above 50 afterwards
        /// counts.
        /// </summary>
        private IEnumerator TestTurkey(Player p)
        {
            ItemDrop.ItemData club = Give(p, "YuleTurkeyLegClub", 1);
            if (club == null) { Log("turkey", false, "no club item"); yield break; }
            p.EquipItem(club, true);
            yield return new WaitForSeconds(0.5f);
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            float hp = p.GetHealth();
            bool ok = TurkeyLegClub.TryEat(p, club);
            yield return new WaitForSeconds(0.5f);
            bool boned = p.GetInventory().CountItems("$item_yule_turkeybone") > 0;
            bool clubGone = p.GetInventory().CountItems("$item_yule_turkeyleg") == 0;
            Log("turkey leg club eaten", ok && boned && clubGone && p.GetHealth() > hp,
                "ate " + ok + ", hp " + hp.ToString("0") + "->" + p.GetHealth().ToString("0") + ", bone " + boned + ", club gone " + clubGone);
            p.GetInventory().RemoveItem("$item_yule_turkeybone", 9);
        }

        /// <summary>
        /// Point d metres along the player's facing, dropped to ground height when ZoneSystem
        /// reports one; otherwise it keeps the player's height.
        /// </summary>
        private Vector3 Ahead(Player p, float d)
        {
            Vector3 pos = p.transform.position + p.transform.forward * d;
            if (ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
            return pos;
        }

        // renders two angles of the target side by side into one PNG
        private IEnumerator Shot(string name, GameObject target = null)
        {
            // Waits for the end of the frame before rendering. A null target yields nothing and
            // writes no file.
            yield return new WaitForEndOfFrame();
            if (target == null) yield break;
            // Bounds start as a 0.5 m cube at the pivot and grow with every enabled renderer
            // except particles, so effects do not inflate the framing.
            Bounds b = new Bounds(target.transform.position, Vector3.one * 0.5f);
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>()) if (r.enabled && !(r is ParticleSystemRenderer)) b.Encapsulate(r.bounds);
            float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
            GameObject co = new GameObject("YuleTestCam");
            Camera cam = co.AddComponent<Camera>();
            cam.fieldOfView = 35f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 500f;
            // Each view is 960x720 with a 24-bit depth buffer, and the two views are pasted side
            // by side into the 1920x720 texture.
            var rt = new RenderTexture(960, 720, 24);
            cam.targetTexture = rt;
            var tex = new Texture2D(1920, 720, TextureFormat.RGB24, false);
            Vector3 f = target.transform.forward;
            // The first view looks from front-right and above, the second from the target's right
            // side and slightly above.
            Vector3[] dirs = { (f + target.transform.right * 0.6f + Vector3.up * 0.35f).normalized, (target.transform.right + Vector3.up * 0.15f).normalized };
            for (int i = 0; i < 2; i++)
            {
                // Distance grows with object size. Example: a 2 m object puts the camera 2*1.9+1 =
                // 4.8 m from its centre.
                co.transform.position = b.center + dirs[i] * (size * 1.9f + 1f);
                co.transform.LookAt(b.center);
                cam.Render();
                RenderTexture.active = rt;
                // View i lands at x = i*960, left or right half of the combined image.
                tex.ReadPixels(new Rect(0, 0, 960, 720), i * 960, 0);
                RenderTexture.active = null;
            }
            tex.Apply();
            // The encoder is looked up by assembly-qualified name at run time; if the type or
            // method is not found, png stays null and no file is written.
            var ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            byte[] png = ic?.GetMethod("EncodeToPNG", new Type[] { typeof(Texture2D) })?.Invoke(null, new object[] { tex }) as byte[];
            if (png != null) File.WriteAllBytes(Path.Combine(Dir, name + ".png"), png);
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(co);
            yield return null;
        }

        /// <summary>
        /// Spawns each sled 5 m ahead and 0.3 m up, facing the player's direction, then waits 4 s
        /// before measuring how far it sank, its tilt and its health.
        /// </summary>
        private IEnumerator TestSleds(Player p)
        {
            foreach (var name in new string[] { "YuleSledWood", "YuleSledReinforced", "YuleSledRoyal" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { Log("sled " + name, false, "prefab missing"); continue; }
                Vector3 pos = Ahead(p, 5f) + Vector3.up * 0.3f;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(p.transform.forward));
                yield return new WaitForSeconds(4f);
                WearNTear wnt = go.GetComponent<WearNTear>();
                float hp0 = wnt != null ? wnt.GetHealthPercentage() : 1f;
                ZoneSystem.instance.GetGroundHeight(go.transform.position, out float ground);
                // Positive means the sled's origin sits below the ground.
                float sink = ground - go.transform.position.y;
                Vector3 p0 = go.transform.position;
                float tilt = Vector3.Angle(go.transform.up, Vector3.up);
                yield return Shot("sled_" + name, go);

                // a short push should start it gliding
                Rigidbody rb = go.GetComponentsInChildren<Rigidbody>().OrderByDescending(x => x.mass).FirstOrDefault();
                Jotunn.Logger.LogInfo("YULE TEST: " + name + " body " + (rb ? rb.name + " mass " + rb.mass + " kinematic " + rb.isKinematic + " sleeping " + rb.IsSleeping() : "none"));
                if (rb != null) rb.WakeUp();
                for (float t = 0; t < 0.5f; t += Time.fixedDeltaTime)
                {
                    if (rb != null) { rb.WakeUp(); rb.AddForce(go.transform.forward * 0.25f, ForceMode.VelocityChange); }
                    yield return new WaitForFixedUpdate();
                }
                yield return new WaitForSeconds(1f);
                float slid = Vector3.Distance(p0, go.transform.position);
                float hp1 = wnt != null ? wnt.GetHealthPercentage() : 1f;
                Container storage = go.GetComponentInChildren<Container>();
                // Pass needs less than 0.25 m below ground, under 25 degrees of tilt, more than 1
                // m moved, and a health fraction no more than 0.01 below its value before the
                // push.
                Log("sled " + name, sink < 0.25f && tilt < 25f && slid > 1f && hp1 >= hp0 - 0.01f,
                    "below ground " + sink.ToString("0.00") + " m, tilt " + tilt.ToString("0") + "°, towed " + slid.ToString("0.0") + " m, health " + hp0.ToString("P0") + "->" + hp1.ToString("P0") +
                    ", storage " + (storage != null ? storage.m_width + "x" + storage.m_height : "none"));
                ZNetScene.instance.Destroy(go);
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Tests every network-registered prefab whose name starts with "Yule" and carries a
        /// Character, spawning each 7 m ahead and turned to face the player.
        /// </summary>
        private IEnumerator TestMobs(Player p)
        {
            List<string> prefabs = ZNetScene.instance.m_prefabs.Where(g => g != null && g.name.StartsWith("Yule") && g.GetComponent<Character>() != null).Select(g => g.name).ToList();
            Log("mobs", prefabs.Count > 0, prefabs.Count + " Yuletide creatures: " + string.Join(", ", prefabs));
            foreach (var name in prefabs)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Vector3 pos = Ahead(p, 7f) + Vector3.up * 0.5f;
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward));
                Character ch = go.GetComponent<Character>();
                yield return new WaitForSeconds(3f);
                // A destroyed GameObject compares equal to null in Unity, so this catches
                // creatures that were removed during the wait.
                if (go == null || ch == null) { Log("mob " + name, false, "gone after spawn"); continue; }
                ZoneSystem.instance.GetGroundHeight(go.transform.position, out float ground);
                float below = ground - go.transform.position.y;
                Animator an = go.GetComponentInChildren<Animator>();
                bool animOk = an != null && an.enabled && an.runtimeAnimatorController != null;
                string shown = Localization.instance.Localize(ch.GetHoverName());
                // The localized hover name must be non-empty and contain no "Yule", "$" or "[".
                bool named = !string.IsNullOrEmpty(shown) && shown.IndexOf("Yule", StringComparison.OrdinalIgnoreCase) < 0 && !shown.Contains("$") && !shown.Contains("[");
                Log("name " + name, named, "m_name '" + ch.m_name + "', shown '" + shown + "'");
                // A whole-screen capture taken through reflection, with the nameplate in view; the
                // 0.3 s wait lets it write before the close-up Shot runs.
                Type sc = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                sc?.GetMethod("CaptureScreenshot", new Type[] { typeof(string) })?.Invoke(null, new object[] { Path.Combine(Dir, "plate_" + name + ".png") });
                yield return new WaitForSeconds(0.3f);
                yield return Shot("mob_" + name, go);
                // Pass needs the creature alive, less than 0.3 m below ground, and an enabled
                // animator with a controller.
                Log("mob " + name, !ch.IsDead() && below < 0.3f && animOk, "alive " + !ch.IsDead() + ", below ground " + below.ToString("0.00") + " m, animator " + animOk + ", hp " + ch.GetHealth().ToString("0") + "/" + ch.GetMaxHealth().ToString("0"));
                ZNetScene.instance.Destroy(go);
                yield return new WaitForSeconds(0.5f);
            }
            // What the mobs summoned (the Mouse King's soldiers) goes too, so it can't set on the goat.
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer()) ZNetScene.instance.Destroy(c.gameObject);
        }

        /// <summary>
        /// Spawns the goat 6 m ahead, facing the player. After 5 s it must neither count the player
        /// as an enemy nor target them. After a 1-point blunt hit from the player it must do both
        /// within 4 s.
        /// </summary>
        private IEnumerator TestGoat(Player p)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("YuleGoat");
            if (prefab == null) { Log("goat", false, "prefab missing"); yield break; }
            GameObject go = UnityEngine.Object.Instantiate(prefab, Ahead(p, 6f) + Vector3.up * 0.5f, Quaternion.LookRotation(-p.transform.forward));
            Character goat = go.GetComponent<Character>();
            MonsterAI ai = go.GetComponent<MonsterAI>();
            yield return new WaitForSeconds(5f);
            bool enemy = BaseAI.IsEnemy(goat, p);
            Character target = ai != null ? ai.GetTargetCreature() : null;
            Log("goat calm", !enemy && target != p, "name '" + goat.m_name + "', enemy " + enemy + ", target " + (target ? target.name : "none") + ", distance " + Vector3.Distance(go.transform.position, p.transform.position).ToString("0.0") + " m");

            HitData hit = new HitData();
            hit.m_damage.m_blunt = 1f;
            hit.m_point = goat.GetCenterPoint();
            // The hit points from the player toward the goat, and SetAttacker ties it to the
            // player, which is what the provoked check expects the goat to react to.
            hit.m_dir = (go.transform.position - p.transform.position).normalized;
            hit.SetAttacker(p);
            goat.Damage(hit);
            yield return new WaitForSeconds(4f);
            bool provoked = BaseAI.IsEnemy(goat, p);
            Character target2 = ai != null ? ai.GetTargetCreature() : null;
            Log("goat provoked", provoked && target2 == p, "enemy " + provoked + ", target " + (target2 ? target2.name : "none") + ", hp " + goat.GetHealth().ToString("0") + "/" + goat.GetMaxHealth().ToString("0"));
            ZNetScene.instance.Destroy(go);
            yield return new WaitForSeconds(0.5f);
        }
    }
}
