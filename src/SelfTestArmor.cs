using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Yuletide.Items.Armor;
using Jotunn.Managers;

namespace Yuletide
{
    /// <summary>
    /// Yule armor test.
    /// 
    /// Puts every armor set on the character, male and female, walks, runs, crouches and
    /// jumps it, and writes into BepInEx/yuletide_selftest/:
    ///   armor_&lt;set&gt;_&lt;male|female&gt;_&lt;pose&gt;.png    standing, crouching, sneaking and running, several angles
    ///   armor_tp_&lt;set&gt;_&lt;male|female&gt;_&lt;pose&gt;.png perspective views from around the head
    ///   armor_chain_*.png, armor_armpit_*.png        the Krampus chains walking, running, crouching and attacking
    ///   chains_ends_&lt;set&gt;_&lt;male|female&gt;.jpg       close views of the hip loop ends, standing and crouching
    ///   armor_clothseq_*.png, armor_chainseq_*.png   eight frames each of run, turn, stop, jump and crouch
    ///   armor_*_sneak_a/_b.png, armor_*_run_a/_b.png two moments of a stride: feet wide apart, then together
    /// and
    ///   BepInEx/LogOutput.log   the checks as PASS or FAIL lines, the chain states and the frame times
    /// </summary>
    internal static class SelfTestArmor
    {
        private static bool _drive;
        private static bool _run;
        private static bool _jump;
        private static Vector3 _move;

        /// <summary>Where the crouch has put the hips, this far above the feet at the worst.</summary>
        private const float CrouchHips = 0.65f;

        private static string Dir => Path.Combine(Paths.BepInExRootPath, "yuletide_selftest");

        private static void Log(string what, bool ok, string detail)
        {
            Jotunn.Logger.LogInfo($"YULE TEST {(ok ? "PASS" : "FAIL")} {what}: {detail}");
        }

        private static ItemDrop.ItemData Give(Player p, string prefab)
        {
            // Returns null when the prefab is unknown or the inventory refuses the item.
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return null;
            if (!p.GetInventory().AddItem(go, 1)) return null;
            return p.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
        }

        private static Transform Bone(Player p, string name)
        {
            // The first transform with that name anywhere under the character, inactive ones
            // included. Returns null when there is none, and every caller falls back.
            foreach (var t in p.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }

        private static void Crouch(Player p, bool on)
        {
            // SetCrouch is reached by name through Traverse.
            Traverse.Create(p).Method("SetCrouch", on).GetValue();
        }

        private static readonly Vector3 Front       = new Vector3(0f, 0.06f, 1f);
        private static readonly Vector3 Back        = new Vector3(0f, 0.06f, -1f);
        private static readonly Vector3 Side        = new Vector3(1f, 0.05f, 0.02f);
        private static readonly Vector3 Quarter     = new Vector3(0.6f, 0.12f, 1f);
        private static readonly Vector3 FrontLow    = new Vector3(0f, -0.6f, 1f);
        private static readonly Vector3 BackLow     = new Vector3(0f, -0.6f, -1f);
        private static readonly Vector3 Below       = new Vector3(0f, -1f, 0.12f);

        /// <summary>Which checks to take: "fit" the crouch and the strides, "chains" on the waist,
        /// "cloth" on the skirt and tails. Everything when none is named.</summary>
        private static readonly string[] Groups = { "fit", "chains", "cloth" };
        private static bool _gFit = true;
        private static bool _gChains = true;
        private static bool _gCloth = true;

        /// <summary>The set names in their order, and the items each one wears.</summary>
        private static readonly string[] SetNames = { "elf", "winterelf", "santa", "embersanta", "krampus", "krampusx", "wool", "frost", "aurora" };
        private static readonly string[][] SetItems = {
            new[] { "YuleElfHat", "YuleElfTunic", "YuleElfLeggings" },
            new[] { "YuleWinterElfHat", "YuleWinterElfTunic", "YuleWinterElfLeggings" },
            new[] { "YuleSantaHat", "YuleSantaCoat", "YuleSantaTrousers", "YuleSantaBelt" },
            new[] { "YuleEmberSantaHat", "YuleEmberSantaCoat", "YuleEmberSantaTrousers" },
            new[] { "YuleKrampusHelm", "YuleKrampusChest", "YuleKrampusLegs" },
            new[] { "YuleKrampusXHelm", "YuleKrampusXChest", "YuleKrampusXLegs" },
            new[] { "YuleWoolHood", "YuleWoolTunic", "YuleWoolTrousers" },
            new[] { "YuleFrostHood", "YuleFrostCoat", "YuleFrostTrousers" },
            new[] { "YuleAuroraHood", "YuleAuroraCoat", "YuleAuroraTrousers" },
        };

        /// <summary>The four hip loops, in the order of their loop index.</summary>
        private static readonly string[] LoopNames = { "left upper", "left lower", "right upper", "right lower" };

        /// <summary>A player script sets these every frame. Overriding them between updates
        /// makes the player move exactly like these numbers, and nothing else.</summary>
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class ControlsPatch
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool run,
                ref bool autoRun, ref bool jump, ref bool attack, ref bool crouch)
            {
                // Acts only on the local player and only while _drive is on; otherwise the game's
                // own input goes through.
                if (!_drive || __instance != Player.m_localPlayer) return;
                movedir = _move;
                run = _run;
                autoRun = false;
                jump = _jump;
                // Attack and crouch input are held off while driving. Crouching goes through
                // Crouch and hits through StartAttack instead.
                attack = false;
                crouch = false;
            }
        }

        /// <summary>Holds the crouch until the hips are down and the character has stood still
        /// for half a second, ordering it again when it did not take.</summary>
        private static IEnumerator HoldCrouch(Player p, string what)
        {
            var hips = Bone(p, "Hips");
            p.AddStamina(p.GetMaxStamina());
            Crouch(p, true);
            float t = 0f;
            float still = 0f;
            // Heights are hips minus the character's root. Hips 0.58 m above the root pass; 0.70 m
            // fails.
            float last = hips != null ? hips.position.y - p.transform.position.y : 0f;
            float y0 = last;
            float tOrder = 0f;
            int again = 0;
            // Ends after 9 s of counted time or 0.5 s of unbroken rest. Rest means crouching, hips
            // under CrouchHips, flat speed under 0.1 m/s, and hips moving less than 1.5 mm since
            // the last frame. Any frame that misses one of these sets the rest back to 0.
            while (t < 9f && still < 0.5f)
            {
                yield return null;
                float dt = Time.deltaTime;
                t += dt;
                tOrder += dt;
                float h = hips != null ? hips.position.y - p.transform.position.y : 0f;
                // Without a Hips bone the height reads 0 and always counts as low, so only the
                // crouch and the rest are checked.
                bool low = hips == null || h < CrouchHips;
                bool onIt = p.IsCrouching() && low && Flat(p.GetVelocity()) < 0.1f;
                still = onIt && Mathf.Abs(h - last) < 0.0015f ? still + dt : 0f;
                last = h;

                // Ordered again, at most four times, while the hips have not come down:
                // stamina is topped up first, and a crouch that is on but too high is
                // released and given again.
                if (tOrder > 1.5f && again < 4 && (!p.IsCrouching() || !low))
                {
                    again++;
                    tOrder = 0f;
                    p.AddStamina(p.GetMaxStamina());
                    if (p.IsCrouching())
                    {
                        Crouch(p, false);
                        yield return new WaitForSeconds(0.35f);
                        // The wait is added by hand, since t otherwise grows only by the frame
                        // times of this loop.
                        t += 0.35f;
                    }
                    Crouch(p, true);
                }
            }

            var all = p.GetComponentInChildren<Animator>();
            // Passes only when rest was reached, the crouch is still on, and, with a Hips bone,
            // the last height is under CrouchHips. y0 serves only to show in the log how far the
            // hips came down.
            bool ok = still >= 0.5f && p.IsCrouching() && (hips == null || last < CrouchHips);
            Log("crouch held " + what, ok,
                $"after {t:0.0} s: crouching {p.IsCrouching()}, hips {y0:0.00} -> {last:0.00} m above the feet (must be under {CrouchHips:0.00}), at rest {still:0.0} s, ordered again {again} times, stamina {p.GetStamina():0}, animator culling {(all != null ? all.cullingMode.ToString() : "none")}");
            yield return new WaitForSeconds(0.4f);
        }

        /// <summary>Keeps stamina topped up while the test runs.</summary>
        private static bool _testing;
        private static IEnumerator KeepStamina(Player p)
        {
            while (_testing && p != null)
            {
                if (p.GetStamina() < p.GetMaxStamina() * 0.6f) p.AddStamina(p.GetMaxStamina());
                yield return null;
            }
        }

        /// <summary>Set names and check groups to run; null or empty runs everything.</summary>
        public static string[] Only;
        private static bool Short => Only != null && Only.Length > 0;

        public static IEnumerator Run(Player p)
        {
            // The time of day is held at 0.5 for every shot; the night shots below set it to 0 and
            // back.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }

            p.SetGhostMode(true);

            // Other characters and creatures near the character: they would hide parts.
            // Ownership of their ZNetView is claimed first so they can be destroyed.
            int near = 0;
            // Iterates a copy, since destroying characters may change the list they come from.
            // Only non-player characters within 80 m are removed, and those without a valid
            // ZNetView are left.
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c == p || c.IsPlayer()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 80f) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); near++; }
            }
            Jotunn.Logger.LogInfo($"YULE TEST: {near} creatures near the character removed");

            yield return new WaitForSeconds(2f);

            // A null Only runs everything. A non-null Only is rewritten to its set names, so Short
            // stays true after a run that named only groups. For example, { "krampus", "chains" }
            // runs krampus with the chain checks alone; { "cloth" } runs every set with the cloth
            // checks alone; an empty array runs everything.
            _gFit = true;
            _gChains = true;
            _gCloth = true;
            _skipped0 = ClothWriteGuard.Skipped; _unity0 = ClothWriteGuard.UnityErrors;
            if (Only != null)
            {
                // "fit" "chains" "cloth" pick what to check; everything else is a set name.
                var sets = Only.Where(o => Array.IndexOf(Groups, o) < 0).ToArray();
                var groups = Only.Where(o => Array.IndexOf(Groups, o) >= 0).ToArray();
                // When no group is named, the three flags stay on.
                if (groups.Length > 0)
                {
                    _gFit = groups.Contains("fit");
                    _gChains = groups.Contains("chains");
                    _gCloth = groups.Contains("cloth");
                }
                // Groups without a set run on every set.
                if (sets.Length == 0 && groups.Length > 0) sets = SetNames;
                Only = sets;
                Jotunn.Logger.LogInfo($"YULE TEST: short armor run: sets {string.Join(",", sets)}; groups fit {_gFit}, chains {_gChains}, cloth {_gCloth}");
            }

            // The model and hair are put back at the end of the run.
            int model0 = p.GetPlayerModel();
            string hair0 = p.GetHair();

            Vector3 home = p.transform.position;
            Vector3 fwd0 = p.transform.forward; fwd0.y = 0f; fwd0.Normalize();
            // Stride and the skirt checks return to this point when the character has walked too
            // far.
            _home = home;

            _testing = true;
            // Runs alongside the test and ends once _testing is false.
            p.StartCoroutine(KeepStamina(p));

            // Counts sets over both bodies, not per body, for the alternating direction below.
            int seg = 0;
            for (int sex = 0; sex < 2; sex++)
            {
                string sx = sex == 0 ? "male" : "female";
                p.SetPlayerModel(sex);
                yield return new WaitForSeconds(2f);

                for (int si = 0; si < SetNames.Length; si++)
                {
                    string set = SetNames[si];
                    // A set is skipped only when Only has entries and does not name it.
                    if (Only != null && Only.Length > 0 && Array.IndexOf(Only, set) < 0) continue;

                    yield return Wear(p, SetItems[si]);

                    var ve = p.GetComponent<VisEquipment>();
                    var body = ve != null ? ve.m_bodyModel : null;
                    // Logged only when the body mesh is present; the triangle count is the index
                    // count over three.
                    if (body != null && body.sharedMesh != null)
                        Log("armor " + set + " " + sx, true,
                            $"body mesh {body.sharedMesh.name}, {body.sharedMesh.triangles.Length / 3} triangles drawn, model {p.GetPlayerModel()}");

                    string tag = set + "_" + sx;
                    yield return Shot(p, tag + "_stand", "Hips", 0f, 2.2f, Front, Back);
                    yield return Third(p, "tp_" + tag + "_stand");

                    if (set == "krampus" || set == "krampusx")
                    {
                        // The state of each chain right after equipping.
                        var chains = p.GetComponentsInChildren<ChainRope>(true);
                        for (int ch = 0; ch < chains.Length; ch++)
                        {
                            var cr = chains[ch];
                            Log("chain equip " + tag, true, cr.Diag());
                        }
                    }

                    // Alternate the direction from set to set.
                    Vector3 dir = seg % 2 == 0 ? fwd0 : -fwd0;
                    seg++;

                    // Crouched, sneaking, then running.
                    if (_gFit)
                    {
                    // The sneak stride starts crouched, so Stride keeps it crouched.
                    yield return HoldCrouch(p, tag); yield return Shot(p, tag + "_crouch", "Hips", 0f, 1.15f, FrontLow, Back, BackLow, Below);
                    yield return Stride(p, tag + "_sneak", dir, false,
                        "Hips", 0f, 1.15f, FrontLow, BackLow, Below, Side);

                    // Sneaks the other way for the third-person views, then stands up before the
                    // run stride.
                    _move = -dir; _run = false; _drive = true;
                    yield return new WaitForSeconds(1.4f);
                    yield return Third(p, "tp_" + tag + "_sneak");
                    _drive = false;
                    _move = Vector3.zero;
                    Crouch(p, false);
                    yield return new WaitForSeconds(1.2f);
                    yield return Stride(p, tag + "_run", -dir, true,
                        "Hips", 0.15f, 2.1f, Front, Back, Side, Quarter);
                    _move = dir; _run = true; _drive = true;
                    yield return new WaitForSeconds(1.4f);
                    yield return Third(p, "tp_" + tag + "_run");
                    _drive = false;
                    _move = Vector3.zero;
                    _run = false;
                    yield return new WaitForSeconds(0.8f);
                    }

                    // Chains on the waist: standing still, walking, running, crouching,
                    // while attacking, and at night and in the rain.
                    if ((set == "krampus" || set == "krampusx") && _gChains)
                    {
                        var oto = new[] { Front, Side, Back, Quarter };
                        {
                            {
                                var cs = p.GetComponentsInChildren<ChainRope>(true);
                                for (int i = 0; i < cs.Length; i++) { var cr = cs[i]; Log("chain stand " + tag, true, cr.Diag()); }
                            }
                            yield return Moving(p, "chain_" + tag + "_walk", dir, false, 1.6f, "Hips", 0.2f, 1.5f, oto);
                            yield return Moving(p, "chain_" + tag + "_run", -dir, true, 1.6f, "Hips", 0.2f, 1.5f, oto);
                            // 2.2 s at rest after the run before the third chain reading.
                            yield return new WaitForSeconds(2.2f);
                            {
                                var cs = p.GetComponentsInChildren<ChainRope>(true);
                                for (int i = 0; i < cs.Length; i++) { var cr = cs[i]; Log("chain stand3 " + tag, true, cr.Diag()); }
                            }
                            yield return ChainEnds(p, tag, 0, "standing");
                            yield return HoldCrouch(p, "chain " + tag);
                            yield return new WaitForEndOfFrame();
                            {
                                var cs = p.GetComponentsInChildren<ChainRope>(true);
                                for (int i = 0; i < cs.Length; i++) { var cr = cs[i]; Log("chain crouch " + tag, true, cr.Diag()); }
                            }
                            yield return Shot(p, "chain_" + tag + "_crouch", "Hips", 0.2f, 1.5f, oto);
                            yield return ChainEnds(p, tag, 1, "crouching");
                            Crouch(p, false);
                            yield return new WaitForSeconds(1.5f);
                            // A hit, shot while it swings.
                            p.StartAttack(null, false);
                            yield return new WaitForSeconds(0.28f);
                            yield return Shot(p, "chain_" + tag + "_attack", "Hips", 0.2f, 1.5f, oto);

                            // Night, then rain.
                            yield return new WaitForSeconds(1.5f);
                            // Night and rain are left out of a short run.
                            if (EnvMan.instance != null && !Short)
                            {
                                EnvMan.instance.m_debugTime = 0f;
                                yield return new WaitForSeconds(2.5f);
                                yield return Third(p, "tp_" + tag + "_night");

                                EnvMan.instance.m_debugTime = 0.5f;
                                Traverse.Create(EnvMan.instance).Field("m_debugEnv").SetValue("Rain");
                                yield return new WaitForSeconds(6f);
                                yield return Third(p, "tp_" + tag + "_rain");
                                // The weather name is cleared after the rain shot.
                                Traverse.Create(EnvMan.instance).Field("m_debugEnv").SetValue("");
                                yield return new WaitForSeconds(4f);
                            }
                        }
                    }

                    if (_gCloth) {
                    string seq = (set == "krampus" || set == "krampusx") ? "chainseq" : "clothseq";

                    // The cloth parts of ours on the character, and whether they run.
                    var parts = p.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true);
                    int own = 0, up = 0; string has = "";
                    foreach (var mc in parts)
                    {
                        // Only components whose names start with YuleCloth count as ours. The
                        // check passes when none of ours is on; otherwise every one of them must
                        // be valid.
                        if (mc == null || !mc.name.StartsWith("YuleCloth")) continue;
                        own++;
                        if (mc.IsValid()) up++;
                        has += (has.Length > 0 ? ", " : "") + (mc.transform.parent != null ? mc.transform.parent.name : mc.name);
                    }
                    Log("cloth " + tag, own == 0 || up == own, $"{own} cloth parts of ours, {up} running ({has}); cloth components on the character in all: {parts.Length}");

                    int skip = ClothWriteGuard.Skipped, unity = ClothWriteGuard.UnityErrors;
                    // The guard counters only grow, so this compares against the count after the
                    // previous set, or at the start of the run for the first set.
                    Log("cloth writes " + tag, skip == _skipped0 && unity == _unity0,
                        $"since the last set: {skip - _skipped0} cloth writes skipped by the guard, {unity - _unity0} refused by Unity (in all {skip} and {unity})");
                    _skipped0 = skip; _unity0 = unity;

                    // Cross(up, dir) is dir turned a quarter to its right: for dir along +z it is
                    // +x.
                    Vector3 turn = Vector3.Cross(Vector3.up, dir);
                    yield return FrameTime(p, tag + " cloth " + (own > 0 ? "on" : "none"), dir);

                    // For the male model only, the same run with the cloth turned off,
                    // to compare the frame times.
                    if (sex == 0 && own > 0 && !Short)
                    {
                        // The set is worn again after each switch of YuleCloth.Enabled, and the
                        // cloth-off run goes the other way.
                        YuleCloth.Enabled = false;
                        yield return Wear(p, SetItems[si]);
                        yield return FrameTime(p, tag + " cloth off", -dir);
                        YuleCloth.Enabled = true;
                        yield return Wear(p, SetItems[si]);
                    }

                    // Run, turn, stop, jump, crouch: eight frames of each.
                    _move = dir;
                    _run = true;
                    _drive = true;
                    yield return new WaitForSeconds(0.2f);
                    yield return Sequence(p, seq + "_" + tag + "_1_run");
                    _move = turn;
                    yield return Sequence(p, seq + "_" + tag + "_2_turn");
                    _move = Vector3.zero;
                    _run = false;
                    yield return Sequence(p, seq + "_" + tag + "_3_stop");

                    p.AddStamina(p.GetMaxStamina());
                    yield return new WaitForSeconds(0.3f);
                    _jump = true;
                    bool up_ = false;
                    // Jump is held for up to 30 frames until the character leaves the ground, then
                    // released either way.
                    for (int j = 0; j < 30 && !up_; j++)
                    {
                        yield return null;
                        up_ = !p.IsOnGround();
                    }
                    _jump = false;
                    Log("jump " + tag, up_, up_ ? "left the ground" : "never left the ground in 30 frames");
                    yield return Sequence(p, seq + "_" + tag + "_4_jump");

                    _drive = false;
                    yield return new WaitForSeconds(0.6f);
                    Crouch(p, true);
                    yield return Sequence(p, seq + "_" + tag + "_5_crouch");
                    Crouch(p, false);
                    p.AddStamina(p.GetMaxStamina());
                    yield return new WaitForSeconds(1f);
                    }

                    // The Krampus armpits, standing and mid-attack.
                    if (set == "krampus" || set == "krampusx")
                    {
                        yield return new WaitForSeconds(0.5f);
                        // Side, front quarter, back quarter, and from the right and below, under
                        // the arm.
                        var ch = new[] { Side, Quarter, new Vector3(0.6f, 0.12f, -1f), new Vector3(1f, -0.5f, 0.3f) };
                        yield return Shot(p, "armpit_" + tag, "Spine1", 0f, 0.6f, ch);
                        p.StartAttack(null, false);
                        yield return new WaitForSeconds(0.28f);
                        yield return Shot(p, "armpit_" + tag + "_attack", "Spine1", 0f, 0.6f, ch);
                        yield return new WaitForSeconds(1.5f);
                    }

                    // The skirt: jumped standing and at a run, then sneaked in.
                    if (set == "wool" || set == "frost" || set == "aurora")
                    {
                        // A jump from standing, then one at a run, each shot close in.
                        for (int j = 0; j < 2; j++)
                        {
                            p.AddStamina(p.GetMaxStamina());
                            if (j == 1)
                            {
                                _move = dir; _run = true; _drive = true;
                                yield return new WaitForSeconds(0.7f);
                            }
                            else
                            {
                                _move = Vector3.zero; _run = false; _drive = true;
                                yield return new WaitForSeconds(0.3f);
                            }
                            _jump = true;
                            bool t = false;
                            for (int i = 0; i < 30 && !t; i++) { yield return null; t = !p.IsOnGround(); }
                            _jump = false;
                            yield return JumpClose(p, "skirtjump_" + tag + "_" + (j == 0 ? "stand" : "run"),
                                "Hips", 0.6f, 0.07f);
                            _drive = false; _move = Vector3.zero; _run = false;
                            yield return new WaitForSeconds(1f);
                        }

                        yield return HoldCrouch(p, "skirtsneak " + tag);
                        // Back to the start if the jumps carried it more than 6 m, then crouched
                        // again there.
                        if (Vector3.Distance(p.transform.position, _home) > 6f)
                        {
                            p.transform.position = _home;
                            yield return new WaitForSeconds(0.8f);
                            yield return HoldCrouch(p, "skirtsneak " + tag + " (back home)");
                        }
                        _move = dir; _run = false; _drive = true;
                        yield return new WaitForSeconds(1.2f);
                        if (Flat(p.GetVelocity()) < 0.3f)
                        {
                            _move = -dir;       // walked somewhere it could not; the other way is as good
                            yield return new WaitForSeconds(1.2f);
                        }
                        // Passes only while still crouched and moving faster than 0.3 m/s.
                        Log("skirtsneak " + tag, p.IsCrouching() && Flat(p.GetVelocity()) > 0.3f,
                            $"crouching {p.IsCrouching()}, speed {Flat(p.GetVelocity()):0.0} m/s");

                        yield return JumpClose(p, "skirtsneak_" + tag, "Hips", 0.6f, 0.15f);
                        _drive = false; _move = Vector3.zero;
                        Crouch(p, false);
                        yield return new WaitForSeconds(1.2f);
                    }

                    // Cuffs on the fists, then the lining in a jump.
                    if (set == "embersanta")
                    {
                        yield return new WaitForSeconds(0.5f);
                        var fist = new[] { Front, new Vector3(0f, -1f, 0.3f), new Vector3(0.5f, -0.8f, 0.5f), new Vector3(-0.5f, -0.8f, 0.5f) };
                        yield return Shot(p, "cuff_" + tag + "_left", "LeftHand", 0.05f, 0.4f, fist);
                        yield return Shot(p, "cuff_" + tag + "_right", "RightHand", 0.05f, 0.4f, fist);
                        p.AddStamina(p.GetMaxStamina());
                        _move = Vector3.zero; _run = false; _drive = true;
                        yield return new WaitForSeconds(0.3f);
                        _jump = true;
                        bool up_ = false;
                        for (int i = 0; i < 30 && !up_; i++) { yield return null; up_ = !p.IsOnGround(); }
                        _jump = false;
                        yield return JumpClose(p, "liner_" + tag + "_jump", "Spine2", 0.5f, 0.07f);
                        _drive = false;
                        yield return new WaitForSeconds(1f);
                    }

                    // Close views of the pieces of each set: collars, wrists, necks, straps,
                    // shoes, masks, backs and waists, standing and then crouching.
                        Vector3 frontDown = new Vector3(0f, -0.5f, 1f);
                        Vector3 below = new Vector3(0f, -1f, 0.15f);
                        Vector3 backQ = new Vector3(-0.6f, 0.12f, -1f);
                        Vector3 backLow = new Vector3(0f, -0.45f, -1f);
                        bool santa = set == "santa" || set == "embersanta";
                        bool elf = set == "elf" || set == "winterelf";
                        bool kr = set == "krampus" || set == "krampusx";
                        bool wl = set == "wool" || set == "frost" || set == "aurora";
                        if (santa || elf || kr || wl)
                        {
                            yield return new WaitForSeconds(0.5f);
                            if (santa)
                            {
                                yield return Shot(p, "r22_collar_" + tag, "Neck", 0f, 0.45f, Front, Quarter, Side);
                                yield return Shot(p, "r22_wrists_" + tag, "LeftHand", 0f, 0.35f, Front, Side, Back);
                                yield return Shot(p, "r22_wrists_" + tag + "_r", "RightHand", 0f, 0.35f, Front, Side, Back);
                            }
                            if (elf)
                            {
                                yield return Shot(p, "r22_neck_" + tag, "Neck", 0f, 0.45f, Front, Quarter, Side);
                                // The strap along the back, at chest height.
                                yield return Shot(p, "r22_strap_" + tag, "Spine1", 0f, 0.6f, Back, backQ, Side);
                                yield return Shot(p, "r22_shoes_" + tag, "Hips", -0.85f, 0.5f, Front, Quarter, Side, below);
                            }
                            if (kr)
                            {
                                yield return Shot(p, "r22_skull_" + tag, "Head", 0.08f, 0.4f, Front, Quarter, Side);
                                yield return Shot(p, "r22_midback_" + tag, "Spine1", 0f, 0.6f, Back, backQ);
                            }
                            if (wl)
                            {
                                yield return Shot(p, "r22_waist_" + tag, "Hips", 0.15f, 0.6f, Back, backQ, Side);
                                yield return Shot(p, "r22_soles_" + tag, "Hips", -0.85f, 0.5f, below, frontDown, Side);
                            }

                            // The same pieces with the character crouching.
                            yield return HoldCrouch(p, "r22 " + tag);
                            if (santa)
                                yield return Shot(p, "r22_crouch_" + tag, "Hips", 0.15f, 0.8f, Front, Quarter, backLow, Back);
                            if (elf)
                                yield return Shot(p, "r22_crouch_" + tag, "Hips", 0.2f, 0.7f, Front, Quarter, backQ, Side);
                            if (kr)
                                yield return Shot(p, "r22_crouch_" + tag, "Hips", 0.05f, 0.8f, Front, frontDown, backQ, Back);
                            // Along the back, crouched and sneaking.
                            if (kr)
                            {
                                yield return Shot(p, "r24_midback_" + tag + "_crouch", "Spine1", 0f, 0.6f, Back, backQ);
                                yield return Stride(p, "r24_midback_" + tag + "_sneak", dir, false, "Spine1", 0f, 0.6f, Back, backQ);
                                _drive = false; _move = Vector3.zero;
                            }
                            if (wl)
                                yield return Shot(p, "r22_crouch_" + tag, "Hips", 0.1f, 0.7f, Back, backQ, Side, new Vector3(-1f, 0.05f, 0.02f));
                            Crouch(p, false);
                            yield return new WaitForSeconds(1f);
                        }

                        // The elf hats over two hair styles.
                        if (elf)
                        {
                            string[] hats = { "Hair3", "Hair18" };
                            for (int h = 0; h < hats.Length; h++)
                            {
                                p.SetHair(hats[h]);
                                yield return new WaitForSeconds(1.5f);
                                yield return Shot(p, "hat_" + tag + "_" + hats[h], "Head", 0.1f, 0.72f, Front, Side, Back);
                            }
                            p.SetHair(hair0);
                            yield return new WaitForSeconds(0.5f);
                        }
                    // A character more than 12 m from the start is put back before the next set.
                    if (Vector3.Distance(p.transform.position, home) > 12f)
                    {
                        p.transform.position = home;
                        yield return new WaitForSeconds(1f);
                    }
                }
            }

            _drive = false;
            _jump = false;
            _testing = false;
            if (EnvMan.instance != null)
                Traverse.Create(EnvMan.instance).Field("m_debugEnv").SetValue("");

            // The stand trial runs after the movement flags are off, and only in a full run. The
            // character is undressed and restored after it.
            if (!Short) yield return StandTrial(p);

            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            p.SetPlayerModel(model0);
            p.SetHair(hair0);
            yield return new WaitForSeconds(1f);
        }

        private static int _skipped0, _unity0;

        /// <summary>Sets up cloth on the armor stands near the character that wear a piece
        /// with cloth, and checks after four seconds that it runs without failed writes.</summary>
        private static IEnumerator StandTrial(Player p)
        {
            // found counts pieces with a cloth rule on stands within 80 m, and made counts those
            // whose Setup returned true. A Setup that throws is logged as a warning and counts as
            // not made.
            int made = 0, found = 0;
            var parts = new List<MagicaCloth2.MagicaCloth>();
            int sk0 = ClothWriteGuard.Skipped, ue0 = ClothWriteGuard.UnityErrors;
            // Stands is on only while the stands are set up.
            YuleCloth.Stands = true;
            foreach (var ve in UnityEngine.Object.FindObjectsOfType<VisEquipment>())
            {
                if (ve == null || ve.GetComponent<Player>() != null) continue;
                if (Vector3.Distance(ve.transform.position, p.transform.position) > 80f) continue;
                foreach (var sk in ve.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sk == null || !YuleCloth.HasRule(sk.sharedMesh)) continue;
                    found++;
                    bool ok = false;
                    try { ok = YuleCloth.Setup(sk, ve); }
                    catch (Exception e) { Jotunn.Logger.LogWarning("YULE TEST: stand cloth: " + e.Message); }
                    if (!ok) continue;
                    made++;
                    parts.AddRange(sk.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true));
                }
            }
            YuleCloth.Stands = false;
            // With no such piece nothing is logged as a check.
            if (found == 0)
            {
                Jotunn.Logger.LogInfo("YULE TEST: stand cloth trial: no stand near the character wears a piece with cloth");
                yield break;
            }
            yield return new WaitForSeconds(4f);
            int up = 0;
            foreach (var c in parts) if (c != null && c.IsValid()) up++;
            int skip = ClothWriteGuard.Skipped - sk0, unity = ClothWriteGuard.UnityErrors - ue0;
            // Passes only when at least one was set up, every collected cloth is valid after 4 s,
            // and neither counter grew.
            Log("stand cloth trial", made > 0 && up == parts.Count && skip == 0 && unity == 0,
                $"{found} pieces on stands, {made} set up, {up} of {parts.Count} cloths running after 4 s, {skip} writes skipped by the guard, {unity} refused by Unity");
        }

        /// <summary>Average and worst time of a frame over 2.5 seconds of running in the
        /// given direction.</summary>
        private static IEnumerator FrameTime(Player p, string what, Vector3 dir)
        {
            p.AddStamina(p.GetMaxStamina());
            _move = dir; _run = true; _drive = true;
            yield return new WaitForSeconds(0.5f);

            float sum = 0f, worst = 0f;
            int n = 0;
            // Real time and unscaled frame times, so a changed time scale does not stretch the 2.5
            // s. The 0.5 s spent getting up to speed is not counted. For example, 150 frames
            // summing to 2.5 s give an average of 16.67 ms.
            float end = Time.realtimeSinceStartup + 2.5f;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
                float dt = Time.unscaledDeltaTime;
                sum += dt;
                n++;
                if (dt > worst) worst = dt;
            }
            _drive = false; _move = Vector3.zero; _run = false;
            Jotunn.Logger.LogInfo($"YULE TEST: frame time {what}: average {(n > 0 ? sum / n * 1000f : 0f):0.00} ms, worst {worst * 1000f:0.0} ms over {n} frames");
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>Takes off what the character carries, puts on one set, and equips again
        /// any item that is left unequipped.</summary>
        private static IEnumerator Wear(Player p, string[] items)
        {
            // The inventory is emptied first so that Give finds the new item as the last one made
            // from its prefab.
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            yield return new WaitForSeconds(0.5f);

            foreach (var prefab in items)
            {
                var item = Give(p, prefab);
                if (item == null)
                {
                    Log("armor " + prefab, false, "no such item");
                    continue;
                }
                p.EquipItem(item, true);
            }
            yield return new WaitForSeconds(2.5f);

            // Items still unequipped after 2.5 s are equipped again and named in the log.
            foreach (var item in p.GetInventory().GetAllItems().ToList())
            {
                if (!p.IsItemEquiped(item))
                {
                    p.EquipItem(item, true);
                    Jotunn.Logger.LogInfo("YULE TEST: equipped again " + item.m_shared.m_name);
                }
            }
            yield return new WaitForSeconds(1.5f);
        }

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        private static Vector3 _home;

        /// <summary>How far apart the feet are along the character's facing.</summary>
        private static float FootGap(Player p, Transform l, Transform r)
        {
            if (l == null || r == null) return 0f;
            // Whichever foot is ahead. With a foot missing it is 0, so the spread stays 0 and the
            // stride check fails.
            return Mathf.Abs(Vector3.Dot(r.position - l.position, p.transform.forward));
        }

        /// <summary>Walks or runs, measures how far the feet open along the facing, and shoots
        /// the stride twice: feet at their widest, and feet at their narrowest. A character that
        /// stops is turned back, and the measurement is taken again while it moves.</summary>
        private static IEnumerator Stride(Player p, string name, Vector3 dir, bool run,
            string bone, float up, float height, params Vector3[] views)
        {
            var lf = Bone(p, "LeftFoot");
            var rf = Bone(p, "RightFoot");

            // Back to the start first, crouched again if it was.
            bool wasDown = p.IsCrouching();
            // Only when the character is more than 3 m from the start.
            if (Vector3.Distance(p.transform.position, _home) > 3f)
            {
                p.transform.position = _home;
                yield return new WaitForSeconds(0.8f);
                if (wasDown && !run) yield return HoldCrouch(p, name + " (back home)");
            }

            p.AddStamina(p.GetMaxStamina());

            float max = float.MinValue, min = float.MaxValue, top = 0f;
            // Up to three tries, the direction turned each time the character did not move;
            // after the second, back to the start.
            int tries = 0;
            // Each try gives 1.3 s to get going, then 1.6 s of measuring on frames faster than 0.5
            // m/s. A try succeeds when the top speed passed 0.5 m/s and the feet spread more than
            // 0.2 m. tries stops at the index of the successful try, so the logged count is the
            // number of failed tries, or 3.
            for (; tries < 3; tries++)
            {
                // A walk that was crouched stays crouched.
                if (!run && wasDown && !p.IsCrouching()) Crouch(p, true);

                _move = dir; _run = run; _drive = true;
                yield return new WaitForSeconds(1.3f);

            max = float.MinValue; min = float.MaxValue; top = 0f;
            for (float t = 0f; t < 1.6f; t += Time.deltaTime)
            {
                float v = Flat(p.GetVelocity());
                top = Mathf.Max(top, v);
                if (v > 0.5f)
                {
                    float g = FootGap(p, lf, rf);
                    if (g > max) max = g;
                    if (g < min) min = g;
                }
                yield return null;
            }
                if (top > 0.5f && max - min > 0.2f) break;

                Jotunn.Logger.LogInfo($"YULE TEST: {name}: did not move along {dir:F1} (top {top:0.0} m/s), try {tries + 1}");
                if (tries == 1)
                {
                    _drive = false;
                    p.transform.position = _home;
                    yield return new WaitForSeconds(0.8f);
                }
                dir = -dir;
            }
            // max below min means no frame was fast enough to measure.
            if (max < min) { max = 0f; min = 0f; }          // the character did not move at all

            if (run)
            {
                // Running the other way, after which the stride is shot.
                p.AddStamina(p.GetMaxStamina());
                // The run turns round once more and gets 1 s before the shots.
                dir = -dir;
                _move = dir;
                yield return new WaitForSeconds(1f);
            }

            // Two shots of the stride, each taken within 8 % of the measured opening from its
            // end, while the character moves at more than 60 % of its top speed. Without a valid
            // measurement, one is taken here over 1.3 s of movement first.
            bool a = false, b = false;
            float ga = 0f, gb = 0f, sa = 0f, sb = 0f;
            float slow = 0f;
            int turns = 0;
            bool valid = top > 0.5f && max - min > 0.2f;
            float moved = 0f;
            float lmax = float.MinValue, lmin = float.MaxValue, ltop = 0f;
            // t grows only by the frame time of each pass. The 1 s wait after a turn is added by
            // t++, while time spent inside Shot is not counted. The cap is 9 s.
            for (float t = 0f; t < 9f && !(a && b); t += Time.deltaTime)
            {
                float g = FootGap(p, lf, rf);
                float v = Flat(p.GetVelocity());
                // With a valid measurement, the speed must exceed both 60 % of the measured top
                // and 0.5 m/s; for a top of 4 m/s that is 2.4 m/s.
                bool walking = valid ? (v > 0.6f * top && v > 0.5f) : v > 0.5f;

                if (!valid && walking)
                {
                    slow = 0f;
                    moved += Time.deltaTime;
                    ltop = Mathf.Max(ltop, v);
                    if (g > lmax) lmax = g;
                    if (g < lmin) lmin = g;
                    // Without a valid measurement, one is made here from 1.3 s of movement, and
                    // the shots wait for it.
                    if (moved > 1.3f && lmax - lmin > 0.2f) { max = lmax; min = lmin; top = ltop; valid = true; }
                    yield return null;
                }
                else if (!walking)
                {
                    slow += Time.deltaTime;
                    // Stopped for half a second: turned back, at most three times.
                    if (slow > 0.5f && turns < 3) { turns++; slow = 0; dir = -dir; _move = dir; p.AddStamina(p.GetMaxStamina()); yield return new WaitForSeconds(1f); t++; }
                    yield return null;
                }
                else
                {
                    slow = 0;
                    // Shots are taken within 8 % of the spread from each end. Feet 0.02..0.30 m
                    // apart give a spread of 0.28, so shot a is taken at 0.278 m or more and shot b
                    // at 0.042 m or less.
                    if (!a && g >= max - 0.08f * (max - min))
                    {
                        a = true; ga = g; sa = v;
                        yield return Shot(p, name + "_a", bone, up, height, views);
                    }
                    else if (!b && g <= min + 0.08f * (max - min))
                    {
                        b = true; gb = g; sb = v;
                        yield return Shot(p, name + "_b", bone, up, height, views);
                    }
                    else yield return null;
                }
            }

            // A shot not caught within 9 s is taken at once, wherever the stride is, and the check
            // fails.
            bool late = !a || !b;
            if (!a) yield return Shot(p, name + "_a", bone, up, height, views);
            if (!b) yield return Shot(p, name + "_b", bone, up, height, views);
            _drive = false;
            _move = Vector3.zero;
            _run = false;

            Log("armor stride " + name, !late && max - min > 0.2f, $"feet {min:0.00}..{max:0.00} m apart along the facing, shot at {ga:0.00} and {gb:0.00} at {sa:0.0} and {sb:0.0} m/s (top {top:0.0}), turned back {turns} times, measured again {tries} times, crouching {p.IsCrouching()}");
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>Walks one way at no particular point in the stride, and shoots it while it
        /// moves.</summary>
        private static IEnumerator Moving(Player p, string name, Vector3 dir, bool run, float after,
            string bone, float up, float height, params Vector3[] views)
        {
            _move = dir; _run = run; _drive = true;
            yield return new WaitForSeconds(after);
            yield return Shot(p, name, bone, up, height, views);
            _drive = false;
            _move = Vector3.zero;
            _run = false;
            yield return new WaitForSeconds(0.6f);
        }

        /// <summary>Shoots the character from several angles with an orthographic camera,
        /// side by side into one PNG. Renderers near it other than its own are hidden while
        /// the views are taken.</summary>
        private static IEnumerator Shot(Player p, string name, string bone, float up, float height, params Vector3[] views)
        {
            // Rendered after the end of the frame, so the pose is that of the finished frame.
            yield return new WaitForEndOfFrame();

            var go = new GameObject("YuleTestCam");
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            // orthographicSize is half the view height, so height is the visible height in metres:
            // 2.2 shows 2.2 m.
            cam.orthographicSize = height / 2f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.55f, 0.6f, 0.68f);

            var rt = new RenderTexture(640, 640, 24);
            cam.targetTexture = rt;
            var tex = new Texture2D(640 * views.Length, 640, TextureFormat.RGB24, false);

            // Everything in the player's layers: equipment may sit in its own child object.
            int mask = 0;
            foreach (var r in p.GetComponentsInChildren<Renderer>()) mask |= 1 << r.gameObject.layer;
            // With no renderer the mask stays 0 and the camera keeps its default mask.
            if (mask != 0) cam.cullingMask = mask;

            var t = p.transform;
            var b = Bone(p, bone);
            // Without the bone, the centre falls back to 1 m above the root.
            Vector3 centre = (b != null ? b.position : t.position + Vector3.up) + Vector3.up * up;
            HideOthers(p, mask, centre);

            for (int v = 0; v < views.Length; v++)
            {
                // Views are in the character's frame: x its right, y world up, z its forward.
                // Front (0, 0.06, 1) looks from ahead and slightly above, and Below looks up from
                // under the centre. The camera stands 4 m off.
                Vector3 dir = (t.right * views[v].x + Vector3.up * views[v].y + t.forward * views[v].z).normalized;
                cam.transform.position = centre + dir * 4f;
                // Looking nearly straight up or down, world up is almost parallel to the view, so
                // the character's forward serves as up instead.
                cam.transform.rotation = Quaternion.LookRotation(-dir, Mathf.Abs(dir.y) > 0.9f ? t.forward : Vector3.up);
                cam.Render();
                RenderTexture.active = rt;
                // Each view fills its own 640-pixel column.
                tex.ReadPixels(new Rect(0, 0, 640, 640), v * 640, 0);
                RenderTexture.active = null;
            }

            ShowOthers();
            Save(tex, name);
            // targetTexture is cleared before the render texture is destroyed.
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(go);
            yield return null;
        }

        /// <summary>The sheet of close views of the hip loop ends: eight ends across, two views
        /// each standing and two crouching down, written as one JPEG after the crouching row.</summary>
        private static Texture2D _endsTex;
        private const int EW = 400;                           // one view, in pixels
        private const float ESpan = 0.2f;                    // the height of the view from the side of the hip
        private const float EClip = 0.15f;                   // how far in front of an end the near plane cuts

        /// <summary>Every renderer of the outfit, its triangles skinned with the current bone
        /// matrices and those on chain bones left out; returns each point's distance to the
        /// nearest of them, and the number of triangles measured.</summary>
        private static float[] ToOutfit(Player p, Vector3[] pts, out int tris)
        {
            // Each entry stays float.MaxValue when no kept triangle lies near its point. tris
            // counts every kept triangle, near or not.
            var min = new float[pts.Length];
            tris = 0;
            for (int i = 0; i < min.Length; i++) min[i] = float.MaxValue;
            foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Only renderers that ChainRope.Wears accepts, and only meshes with readable data,
                // since vertices, weights and triangles are read on the CPU.
                if (!ChainRope.Wears(sk)) continue;
                if (!sk.sharedMesh.isReadable) continue;
                var mesh = sk.sharedMesh;
                var bones = sk.bones;
                var binds = mesh.bindposes;
                int n = Mathf.Min(bones.Length, binds.Length);
                var m = new Matrix4x4[n];
                var loop = new bool[n];
                for (int i = 0; i < n; i++)
                    if (bones[i] != null)
                    {
                        // A skinned vertex's world position is the bone's localToWorld times its
                        // bind pose, blended by the four weights.
                        m[i] = bones[i].localToWorldMatrix * binds[i];
                        string t = bones[i].name;
                        // Bones with these name starts belong to the chain. Any vertex weighted to
                        // one of them, however slightly, is dropped together with its triangles,
                        // so the chain is not measured against itself.
                        loop[i] = t.StartsWith("YuleLink") || t.StartsWith("YuleRope") || t.StartsWith("YuleChain");
                    }
                var v = mesh.vertices;
                var bw = mesh.boneWeights;
                var tri = mesh.triangles;
                // A mesh without one weight entry per vertex cannot be skinned here and is left
                // out.
                if (bw.Length != v.Length) continue;
                var wv = new Vector3[v.Length];
                var skip = new bool[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    var be = bw[i];
                    var w = Vector3.zero;
                    // A bone index past the shorter of bones and bind poses marks the vertex as
                    // skipped instead of reading out of range.
                    if (be.boneIndex0 >= n || be.boneIndex1 >= n || be.boneIndex2 >= n || be.boneIndex3 >= n) { skip[i] = true; continue; }
                    if (be.weight0 > 0f) { w += m[be.boneIndex0].MultiplyPoint3x4(v[i]) * be.weight0; skip[i] |= loop[be.boneIndex0]; }
                    if (be.weight1 > 0f) { w += m[be.boneIndex1].MultiplyPoint3x4(v[i]) * be.weight1; skip[i] |= loop[be.boneIndex1]; }
                    if (be.weight2 > 0f) { w += m[be.boneIndex2].MultiplyPoint3x4(v[i]) * be.weight2; skip[i] |= loop[be.boneIndex2]; }
                    if (be.weight3 > 0f) { w += m[be.boneIndex3].MultiplyPoint3x4(v[i]) * be.weight3; skip[i] |= loop[be.boneIndex3]; }
                    wv[i] = w;
                }
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    if (skip[a] || skip[b] || skip[c]) continue;
                    tris++;
                    for (int j = 0; j < pts.Length; j++)
                    {
                        // 0.04 is 0.2 m squared. A triangle is measured only when its first corner
                        // lies within 0.2 m of the point, so a large triangle whose first corner
                        // is farther away is not seen, even if its face passes close.
                        if ((wv[a] - pts[j]).sqrMagnitude > 0.04f) continue;
                        var x = PointTri(pts[j], wv[a], wv[b], wv[c]);
                        if (x < min[j]) min[j] = x;
                    }
                }
            }
            return min;
        }

        /// <summary>Distance from a point to the nearest point of a triangle.</summary>
        private static float PointTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Tests the regions in turn: corner a, corner b, edge ab, corner c, edge ac, edge bc,
            // and last the face, where the nearest point comes from the weights vb·f and vc·f. For
            // example, p (0.2, 1, 0.2) over (0,0,0), (1,0,0), (0,0,1) falls on the face at (0.2,
            // 0, 0.2), at a distance of 1.
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return ap.magnitude;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return bp.magnitude;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return (p - (a + ab * (d1 / (d1 - d3)))).magnitude;
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return cp.magnitude;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return (p - (a + ac * (d2 / (d2 - d6)))).magnitude;
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return (p - (b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6))))).magnitude;
            float f = 1f / (va + vb + vc);
            return (p - (a + ab * (vb * f) + ac * (vc * f))).magnitude;
        }

        private static IEnumerator ChainEnds(Player p, string tag, int row, string pose)
        {
            yield return new WaitForEndOfFrame();

            // The two ends of each of the four running hip loops, as placed this frame.
            var cs = new ChainRope[4];
            foreach (var c in p.GetComponentsInChildren<ChainRope>(true))
                if (c != null && c.Running && c.Loop >= 0 && c.Loop < 4) cs[c.Loop] = c;
            var pts = new Vector3[8];
            var has = new bool[8];
            int have = 0;
            float root = 1f;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 2; j++)
                {
                    if (cs[i] == null) continue;
                    pts[i * 2 + j] = cs[i].EndAnchor(j);
                    has[i * 2 + j] = true;
                    // root takes the Unit of the last loop found, and every distance in this call
                    // is scaled by it.
                    root = cs[i].Unit;
                    have++;
                }
            // Returns before any picture of this row is taken.
            if (have == 0) { Log("chain ends " + tag + " " + pose, false, "no hip loop is running"); yield break; }

            // Each anchor's distance to the outfit, and each end link's distance to its
            // anchor, in millimetres of the chain's unit.
            var per = new string[8];
            float worst = 0f;
            int over = 0;
            float[] dst;
            int tri;
            try { dst = ToOutfit(p, pts, out tri); }
            catch (Exception e) { Log("chain ends " + tag + " " + pose, false, "could not measure: " + e.Message); dst = null; tri = 0; }
            if (dst != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    if (!has[i]) { per[i] = $" | {LoopNames[i / 2]} {(i % 2 == 0 ? "front" : "back")}: no loop"; continue; }
                    // Dividing by Unit and multiplying by 1000 gives millimetres when Unit is 1;
                    // with Unit 0.5, a 6 mm distance reads as 12. An anchor with no outfit
                    // triangle near it keeps float.MaxValue and always counts as over.
                    float d = dst[i] / root * 1000f;
                    float gap = (cs[i / 2].EndNode(i % 2) - pts[i]).magnitude / root * 1000f;
                    // The back ends of the upper loops get a wider limit.
                    float limit = i == 1 || i == 5 ? 14f : 10f;
                    if (d >= limit || gap >= 10f) over++;
                    worst = Mathf.Max(worst, Mathf.Max(d, gap));
                    per[i] = $" | {LoopNames[i / 2]} {(i % 2 == 0 ? "front" : "back")}: anchor {d:0.0} mm from the outfit, end link {gap:0.0} mm from the anchor";
                }
                // Passes only with all eight ends present and none over its limit. When the
                // measurement threw, this line is not written and the failure is logged above
                // instead.
                Log("chain ends " + tag + " " + pose, have == 8 && over == 0,
                    $"{have} of 8 ends, {over} over their limit (10 mm, upper back ends 14 mm), worst {worst:0.0} mm, against {tri} outfit triangles{string.Concat(per)}");
            }
            // The sheet lives across two calls. It is created by whichever call comes first, and
            // written and released only by the crouching call (row 1). So the standing call for a
            // tag must come before its crouching one.
            if (_endsTex == null)
            {
                _endsTex = new Texture2D(EW * 8, EW * 4, TextureFormat.RGB24, false);
                var bg = new Color32[EW * EW * 8 * 4];
                for (int i = 0; i < bg.Length; i++) bg[i] = new Color32(40, 40, 40, 255);
                _endsTex.SetPixels32(bg);
            }

            // Orthographic size 0.1, so each close view is 0.2 m tall on 400 pixels.
            var ccam = TestCam(true, 0.1f, EW, EW, out var crt);
            int mask = PlayerMask(p);
            if (mask != 0) ccam.cullingMask = mask;
            // Two close views per end: one from its own side, front or back, and one from the
            // side of its hip. The camera stands 2 m off; the near plane cuts away what lies
            // more than EClip in front of the end.
            ccam.nearClipPlane = 2f - EClip * root;
            ccam.farClipPlane = 4f;

            var t = p.transform;
            var hips = Bone(p, "Hips");
            HideOthers(p, mask, t.position + Vector3.up);
            for (int m = 0; m < 8; m++)
            {
                if (!has[m]) continue;
                var c = pts[m];
                // side is −1 when the end lies on the character's left of the hips, so the second
                // view looks from the outer side of that hip. behind puts the camera for front
                // ends ahead of the character, and for back ends behind it.
                float side = hips != null && Vector3.Dot(c - hips.position, t.right) < 0f ? -1f : 1f;
                float behind = m % 2 == 0 ? 1f : -1f;
                for (int a = 0; a < 2; a++)
                {
                    var dir = a == 0 ? new Vector3(0f, 0.12f, behind) : new Vector3(side, ESpan, behind * 0.55f);
                    // Crouching, the front ends of the lower loops are seen from the side.
                    if (row == 1 && a == 0 && (m == 2 || m == 6))
                        dir = new Vector3(side, 0.35f, -0.15f);
                    // The near plane sits EClip times Unit in front of each end. With Unit 1 that
                    // is 1.85 m from a camera 2 m off. The front ends of the lower loops, seen
                    // from the side while crouching, are cut at 0.09 instead, which puts the plane
                    // at 1.91 m.
                    ccam.nearClipPlane = 2f - ((row == 1 && a == 0 && (m == 2 || m == 6)) ? 0.09f : EClip) * root;
                    var pos = (t.right * dir.x + Vector3.up * dir.y + t.forward * dir.z).normalized;
                    ccam.transform.position = c + pos * 2f;
                    ccam.transform.rotation = Quaternion.LookRotation(-pos, Vector3.up);
                    ccam.Render();
                    RenderTexture.active = crt;
                    // Texture rows count from the bottom, so the two standing views fill the top
                    // two rows and the two crouching views the bottom two. Row 0, view 0 lands at
                    // y = 3 × EW, and row 1, view 1 lands at y = 0. Each end keeps its own column,
                    // m × EW.
                    _endsTex.ReadPixels(new Rect(0, 0, EW, EW), m * EW, (3 - (row * 2 + a)) * EW);
                    RenderTexture.active = null;
                }
            }
            ShowOthers();
            ccam.targetTexture = null;
            UnityEngine.Object.Destroy(crt);
            UnityEngine.Object.Destroy(ccam.gameObject);
            if (row == 1)
            {
                // Both rows done: the sheet as one JPEG.
                _endsTex.Apply();
                var enc = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                    ?.GetMethod("EncodeToJPG", new[] { typeof(Texture2D), typeof(int) });
                // JPEG at quality 90, reached through reflection as in Save.
                var jpg = enc?.Invoke(null, new object[] { _endsTex, 90 }) as byte[];
                if (jpg != null) File.WriteAllBytes(Path.Combine(Dir, "chains_ends_" + tag + ".jpg"), jpg);
                Jotunn.Logger.LogInfo($"YULE TEST: picture chains_ends_{tag}.jpg {_endsTex.width}x{_endsTex.height}, {(jpg != null ? jpg.Length / 1024 : 0)} KB");
                UnityEngine.Object.Destroy(_endsTex);
                _endsTex = null;
            }
            yield return null;
        }

        private static void Save(Texture2D tex, string name)
        {
            tex.Apply();
            // Loaded through reflection: the image code lives in its own module, which
            // this assembly does not reference.
            var enc = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            var png = enc?.Invoke(null, new object[] { tex }) as byte[];
            if (png != null) File.WriteAllBytes(Path.Combine(Dir, "armor_" + name + ".png"), png);
        }

        /// <summary>Renderers on the character's layers within 60 m of the focus, other than
        /// the character's own, are switched off for the shots and switched back at once.</summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();

        private static void HideOthers(Player p, int mask, Vector3 centre)
        {
            // Clears the list, so every call must be followed by ShowOthers before the next one,
            // or the renderers hidden earlier stay off. Renderers already forced off are not
            // taken, so ShowOthers does not switch on one that was off before.
            _hidden.Clear();
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || r.forceRenderingOff) continue;
                if ((mask & (1 << r.gameObject.layer)) == 0) continue;
                // The character's own renderers stay.
                if (r.transform.IsChildOf(p.transform)) continue;
                // Within 60 m, measured to the nearest point of the bounds and compared squared.
                if ((r.bounds.ClosestPoint(centre) - centre).sqrMagnitude > 60f * 60f) continue;
                r.forceRenderingOff = true;
                _hidden.Add(r);
            }
        }

        private static void ShowOthers()
        {
            foreach (var r in _hidden) if (r != null) r.forceRenderingOff = false;
            _hidden.Clear();
        }

        private static Camera TestCam(bool ortho, float size, int w, int h, out RenderTexture rt)
        {
            var go = new GameObject("YuleTestCam");
            var cam = go.AddComponent<Camera>();
            cam.orthographic = ortho;
            // size is the half height when orthographic, and the field of view in degrees
            // otherwise.
            if (ortho) cam.orthographicSize = size; else cam.fieldOfView = size;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.55f, 0.6f, 0.68f);
            rt = new RenderTexture(w, h, 24);
            cam.targetTexture = rt;
            return cam;
        }

        private static int PlayerMask(Player p)
        {
            int mask = 0;
            foreach (var r in p.GetComponentsInChildren<Renderer>()) mask |= 1 << r.gameObject.layer;
            return mask;
        }

        private static IEnumerator Third(Player p, string name)
        {
            yield return new WaitForEndOfFrame();
            var small = TestCam(false, 65f, 800, 800, out var smallTarget);
            var sheet = new Texture2D(800 * 3, 800, TextureFormat.RGB24, false);

            int mask = PlayerMask(p);
            if (mask != 0) small.cullingMask = mask;

            var t = p.transform;
            var head = Bone(p, "Head");
            // The camera stands 4 m from the head and aims 0.45 m below it: from behind and above,
            // from a front quarter on the right, and from the right side. Without a Head bone the
            // focus is 1.6 m above the root.
            Vector3 focus = head != null ? head.position : t.transform.position + Vector3.up * 1.6f;
            Vector3 target = focus - Vector3.up * 0.45f;
            Vector3[] views = { new Vector3(0f, 0.36f, -1f), new Vector3(0.7f, 0.25f, 1f), new Vector3(1f, 0.2f, 0.05f) };
            HideOthers(p, mask, focus);
            for (int v = 0; v < views.Length; v++)
            {
                Vector3 dir = (t.right * views[v].x + Vector3.up * views[v].y + t.forward * views[v].z).normalized;
                small.transform.position = focus + dir * 4f;
                small.transform.rotation = Quaternion.LookRotation(target - small.transform.position, Vector3.up);
                small.Render();
                RenderTexture.active = smallTarget;
                sheet.ReadPixels(new Rect(0, 0, 800, 800), v * 800, 0);
                RenderTexture.active = null;
            }
            ShowOthers();

            Save(sheet, name);
            small.targetTexture = null;
            UnityEngine.Object.Destroy(smallTarget);
            UnityEngine.Object.Destroy(sheet);
            UnityEngine.Object.Destroy(small.gameObject);
            yield return null;
        }

        /// <summary>Eight moments of a jump, <paramref name="gap"/> seconds apart, each shot
        /// close in from the front and from a front quarter, into one PNG.</summary>
        private static IEnumerator JumpClose(Player p, string name, string bone = "Hips",
            float size = 0.6f, float gap = 0.07f)
        {
            var cam = TestCam(true, size, EW, EW, out var rt);
            var sheet = new Texture2D(EW * 8, EW * 2, TextureFormat.RGB24, false);
            int mask = PlayerMask(p);
            if (mask != 0) cam.cullingMask = mask;

            var t = p.transform;
            var hips = Bone(p, bone);
            // Each moment waits for a frame's end and then gap, so moments are at least gap apart:
            // 0.07 gives eight over at least 0.49 s.
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForEndOfFrame();
                // The focus is 0.1 m below the bone; size 0.6 shows 1.2 m.
                Vector3 focus = (hips != null ? hips.position : t.position + Vector3.up) - Vector3.up * 0.1f;
                // Straight ahead, and from a front quarter to the character's right.
                HideOthers(p, mask, focus);
                for (int v = 0; v < 2; v++)
                {
                    Vector3 dir = v == 0
                        ? (Vector3.up * 0.06f + t.forward).normalized
                        : (t.right * 0.6f + Vector3.up * 0.12f + t.forward).normalized;
                    cam.transform.position = focus + dir * 4f;
                    cam.transform.rotation = Quaternion.LookRotation(-dir, Vector3.up);
                    cam.Render();
                    RenderTexture.active = rt;
                    // The front view goes in the top row and the quarter view in the bottom.
                    sheet.ReadPixels(new Rect(0, 0, EW, EW), i * EW, (1 - v) * EW);
                    RenderTexture.active = null;
                }
                ShowOthers();
                yield return new WaitForSeconds(gap);
            }

            Save(sheet, name);
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(sheet);
            UnityEngine.Object.Destroy(cam.gameObject);
            yield return null;
        }

        /// <summary>Eight frames, 0.1 s apart, from a front quarter at the hips, into one PNG.</summary>
        private static IEnumerator Sequence(Player p, string name)
        {
            // Size 0.75 shows 1.5 m on 400 pixels; eight frames span at least 0.7 s.
            var cam = TestCam(true, 0.75f, 400, 400, out var rt);
            var sheet = new Texture2D(400 * 8, 400, TextureFormat.RGB24, false);
            int mask = PlayerMask(p);
            if (mask != 0) cam.cullingMask = mask;

            var t = p.transform;
            var hips = Bone(p, "Hips");
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForEndOfFrame();
                Vector3 focus = (hips != null ? hips.position : t.position + Vector3.up) + Vector3.up * 0.05f;
                Vector3 dir = (t.right * 0.8f + Vector3.up * 0.15f + t.forward * 1f).normalized;
                HideOthers(p, mask, focus);
                cam.transform.position = focus + dir * 4f;
                cam.transform.rotation = Quaternion.LookRotation(-dir, Vector3.up);
                cam.Render();
                RenderTexture.active = rt;
                sheet.ReadPixels(new Rect(0, 0, 400, 400), i * 400, 0);
                RenderTexture.active = null;
                ShowOthers();
                yield return new WaitForSeconds(0.1f);
            }

            Save(sheet, name);
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(sheet);
            UnityEngine.Object.Destroy(cam.gameObject);
            yield return null;
        }
    }
}
