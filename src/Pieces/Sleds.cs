/*
 * Registers three sleighs as hammer pieces under Festive, each built from a copy of the vanilla
 * Cart. Add hides the cart's look and puts on either a model file or a placeholder body. It then
 * adjusts the cart's container, wagon physics, impact and wear settings, builds new colliders and
 * trigger zones, and adds the glide, hitch, stability and ride components. The static config
 * entries hold the tuning values; when BindConfig has not run yet, every getter and SeatOffset
 * falls back to the same defaults the config would bind. Register clears Defs and refills it, then
 * sends each definition through Add.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Yuletide.Pieces
{
    /// <summary>
    /// Sledges are built with the hammer (under Festive): a copy of the
    /// vanilla Cart, with the cart look hidden and a sled look put on (a
    /// model, or the placeholder from PieceBody), plus our own colliders,
    /// seats, hitch, stability and ride logic.
    /// </summary>
    internal static class Sleds
    {
        /// <summary>
        /// These stay null until BindConfig runs; the properties below then return their hard-coded
        /// fallback instead of a config value.
        /// </summary>
        internal static ConfigEntry<float> HitchClearanceCfg;
        internal static ConfigEntry<float> UprightAssistCfg;
        internal static ConfigEntry<float> AutoRightTiltCfg;
        internal static ConfigEntry<float> AutoRightDelayCfg;
        internal static ConfigEntry<float> DismountTiltCfg;
        internal static readonly Dictionary<string, ConfigEntry<float>> SeatOffsetCfg =
            new Dictionary<string, ConfigEntry<float>>();

        /// <summary>
        /// Used both as the bound default of every SeatHeightOffset entry and as SeatOffset's
        /// fallback, so an unbound and an untouched setting give the same seat height.
        /// </summary>
        internal const float DefaultSeatOffset = -0.47f;

        internal static float HitchClearance
        {
            // Config values are clamped into range, for example 10 becomes 8 and 0.1 becomes 0.5;
            // without a binding the result is 2.5.
            get { return HitchClearanceCfg == null ? 2.5f : Mathf.Clamp(HitchClearanceCfg.Value, 0.5f, 8.0f); }
        }

        internal static float UprightAssist
        {
            // 0 switches the assist off; anything above 5 is cut down to 5.
            get { return UprightAssistCfg == null ? 1.0f : Mathf.Clamp(UprightAssistCfg.Value, 0.0f, 5.0f); }
        }

        internal static float AutoRightTilt
        {
            // Degrees, clamped to 30..170, so a sled can never be made to right itself at small
            // leans or never at all.
            get { return AutoRightTiltCfg == null ? 70.0f : Mathf.Clamp(AutoRightTiltCfg.Value, 30.0f, 170.0f); }
        }

        internal static float AutoRightDelay
        {
            // Seconds, clamped to 0.2..30.
            get { return AutoRightDelayCfg == null ? 1.5f : Mathf.Clamp(AutoRightDelayCfg.Value, 0.2f, 30.0f); }
        }

        internal static float DismountTilt
        {
            // Degrees, clamped to 20..170.
            get { return DismountTiltCfg == null ? 70.0f : Mathf.Clamp(DismountTiltCfg.Value, 20.0f, 170.0f); }
        }

        /// <summary>
        /// Height of a sled's driver/passenger seats, in metres, set with
        /// SeatHeightOffset_small/_medium/_large (SledSeat places a seated
        /// player by it); clamped to -1.5..1, the default when unset
        /// </summary>
        internal static float SeatOffset(string id)
        {
            ConfigEntry<float> cfg;
            // A null id, an id with no bound entry, or a null entry all give DefaultSeatOffset;
            // for example SeatOffset("huge") returns -0.47.
            if (id == null || !SeatOffsetCfg.TryGetValue(id, out cfg) || cfg == null) { return DefaultSeatOffset; }
            // For example, a configured -2.0 becomes -1.5 and 1.4 becomes 1.0.
            return Mathf.Clamp(cfg.Value, -1.5f, 1.0f);
        }

        private static string SledLabel(string id)
        {
            // Any id other than small or medium, including null, gets the large sleigh's label;
            // the labels appear only in config descriptions.
            if (id == "small") { return "Mountain sled"; }
            if (id == "medium") { return "Mistlands sleigh"; }
            return "Santa's sleigh";
        }

        public static void BindConfig(ConfigFile cfg)
        {
            HitchClearanceCfg = cfg.Bind("Sleds", "HitchClearance", 2.5f,
                "Gap in metres between the sleigh's hitch point (its front edge) and " +
                "the rear of the first reindeer.");
            UprightAssistCfg = cfg.Bind("Sleds", "UprightAssist", 1.0f,
                "How hard a sled pulls itself back upright when it leans (0 = off, 1 = normal).");
            AutoRightTiltCfg = cfg.Bind("Sleds", "AutoRightTilt", 70.0f,
                "A sled leaning more than this many degrees for AutoRightDelay seconds rights itself.");
            AutoRightDelayCfg = cfg.Bind("Sleds", "AutoRightDelay", 1.5f,
                "Seconds a sled lies tipped before it rights itself.");
            DismountTiltCfg = cfg.Bind("Sleds", "DismountTilt", 70.0f,
                "Riders are put off (beside the sled, on the ground) when it leans more than this many degrees.");

            // The keys are the same strings as SleighDef.Id, which is what lets SeatOffset(d.Id)
            // find each sled's own entry.
            foreach (string size in new[] { "small", "medium", "large" })
            {
                SeatOffsetCfg[size] = cfg.Bind("Sleds", "SeatHeightOffset_" + size, DefaultSeatOffset,
                    "Height in metres of a seated rider's feet-level root below (negative) or " +
                    "above the seat cushion, on the " + SledLabel(size) + ". Vanilla chairs, benches " +
                    "and ships sit the root about 0.45-0.5 m below the seat top. More negative = " +
                    "sits lower. Applies to sleds loaded after the change (re-enter the world).");
            }
        }

        /// <summary>
        /// Filled by Register; the same definitions are also passed to Add, which replaces each
        /// Recipe with its filtered copy.
        /// </summary>
        internal static readonly List<SleighDef> Defs = new List<SleighDef>();

        public static void Register()
        {
            // Clearing first keeps a repeated Register from leaving duplicate definitions in the
            // list.
            Defs.Clear();

            // model file "sleigh_small": one seat, one reindeer
            Defs.Add(new SleighDef
            {
                Id = "small", Prefab = "YuleSledWood", Key = "sledwood", Model = "sleigh_small",
                Placeholder = "sled1", Seats = 1, StorageW = 5, StorageH = 2,
                ReindeerSlots = 1, MassFactor = 1.0f,
                Station = CraftingStations.Workbench,
                Recipe = new[] { Req("Wood", 20), Req("LeatherScraps", 6), Req("YuleReindeerHide", 2) },

                PlaceholderAnchors = PlaceholderAnchors(0.48f, -0.30f)
            });

            // model file "sleigh_medium": two seats, one reindeer
            Defs.Add(new SleighDef
            {
                Id = "medium", Prefab = "YuleSledReinforced", Key = "sledreinforced", Model = "sleigh_medium",
                Placeholder = "sled2", Seats = 2, StorageW = 6, StorageH = 3,
                ReindeerSlots = 1, MassFactor = 0.8f,
                Station = CraftingStations.BlackForge,
                Recipe = new[] { Req("YggdrasilWood", 20), Req("Carapace", 8), Req("Iron", 4),
                    Req("YuleReindeerHide", 4), Req("BlackCore", 1) },

                PlaceholderAnchors = PlaceholderAnchors(0.48f, -0.30f)
            });

            // model file "sleigh_large": three seats, two reindeer, the
            // placeholder's seat about 1 m above its floor
            Defs.Add(new SleighDef
            {
                Id = "large", Prefab = "YuleSledRoyal", Key = "sledroyal", Model = "sleigh_large",
                Placeholder = "sled3", Seats = 3, StorageW = 8, StorageH = 3,
                ReindeerSlots = 2, MassFactor = 0.6f,
                Station = CraftingStations.Forge,
                Recipe = new[] { Req("Frostwood", 20), Req("Gold", 8), Req("MooseHide", 4),
                    Req("YuleWool", 6), Req("FrostCore", 2) },
                PlaceholderAnchors = PlaceholderAnchors(1.0f, -0.8f)
            });

            // Add catches its own exceptions, so a sled that fails to build is logged and skipped
            // while the others are still added.
            foreach (SleighDef d in Defs) { Add(d); }
        }

        private static Dictionary<string, Vector3> PlaceholderAnchors(float seatY, float seatZ)
        {
            // The keys match the point names that Add, Colliders and Zones ask the model for:
            // seat, chest, hitch and both runners.
            return new Dictionary<string, Vector3>
            {
                { "seat_driver", new Vector3(0.0f, seatY, seatZ) },
                { "chest_area", new Vector3(0.0f, 0.62f, 0.45f) },
                { "hitch_point", new Vector3(0.0f, 0.6f, 1.15f) },
                { "runner_l", new Vector3(-0.62f, 0.0f, -0.1f) },
                { "runner_r", new Vector3(0.62f, 0.0f, -0.1f) }
            };
        }

        private static RequirementConfig Req(string item, int amount)
        {
            // Amount per upgrade level is 0, and the last argument sets the resources to be
            // recovered when the piece is removed.
            return new RequirementConfig(item, amount, 0, true);
        }

        // A missing resource must not leave the sled with no recipe at all,
        // so only names that resolve are asked for; the rest are logged
        private static RequirementConfig[] KnownOnly(SleighDef d)
        {
            // Any one of the three lookups finding the name is enough to keep the requirement; if
            // none resolve, the result is an empty array.
            List<RequirementConfig> known = new List<RequirementConfig>();
            foreach (RequirementConfig r in d.Recipe)
            {
                if (PrefabManager.Cache.GetPrefab<GameObject>(r.Item) != null
                    || ItemManager.Instance.GetItem(r.Item) != null
                    || PrefabManager.Instance.GetPrefab(r.Item) != null)
                    { known.Add(r); }
                else
                    { Logger.LogWarning("Yuletide: " + d.Prefab + " recipe: no item '" + r.Item + "' in this game; left out of the recipe"); }
            }
            // The order of the kept requirements follows the definition's order.
            return known.ToArray();
        }

        private static void Add(SleighDef d)
        {
            try
            {
                // The definition's own Recipe is overwritten with the filtered list before it goes
                // into the PieceConfig.
                d.Recipe = KnownOnly(d);
                PieceConfig pc = new PieceConfig
                {
                    Name = "$piece_yule_" + d.Key,
                    Description = "$piece_yule_" + d.Key + "_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = "Festive",
                    CraftingStation = d.Station,
                    Requirements = d.Recipe
                };

                // Clones the vanilla "Cart" prefab under the sled's prefab name, so it inherits
                // the Vagon, container, wear and impact components changed below.
                CustomPiece piece = new CustomPiece(d.Prefab, "Cart", pc);
                // With no Cart to copy, the sled is not registered at all.
                if (piece.PiecePrefab == null)
                {
                    Logger.LogError(d.Prefab + ": vanilla Cart not found");
                    return;
                }
                GameObject prefab = piece.PiecePrefab;

                // Hide the vanilla cart look
                foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Renderers are disabled rather than removed. This runs before the new body is
                    // attached, so the sled's own renderers stay on.
                    r.enabled = false;
                }
                foreach (LODGroup g in prefab.GetComponentsInChildren<LODGroup>(true))
                {
                    // LOD groups are switched off as well.
                    g.enabled = false;
                }

                // The look comes from the model file, or from the placeholder
                // when none is installed
                SleighModel model = SleighModels.Load(d);
                // A loaded model file is attached; otherwise the placeholder named in the
                // definition is built.
                if (model.IsUser) { SleighModels.AttachBody(prefab, model); }
                else { PieceBody.Apply(prefab, d.Placeholder, null, null, false); }

                // The loot box: only its name and inventory size change
                Container loot = prefab.GetComponentInChildren<Container>(true);
                if (loot != null)
                {
                    loot.m_name = "$piece_yule_sled_storage";
                    // For example, the small sled gets a 5 x 2 grid (10 slots) and the large one
                    // an 8 x 3 grid (24 slots).
                    loot.m_width = d.StorageW;
                    loot.m_height = d.StorageH;
                }

                // Vagon: hitch detach distance, load weight and a stiffer sink
                Vagon v = prefab.GetComponent<Vagon>();
                if (v != null)
                {
                    Traverse vt = Traverse.Create(v);
                    // The detach distance is raised to at least 3.2 but never lowered below the
                    // cart's own value.
                    vt.Field("m_detachDistance").SetValue(Mathf.Max(3.2f, vt.Field("m_detachDistance").GetValue<float>()));
                    // Scales how much carried items add to mass; the large sled's 0.6 means its
                    // load counts at 60% of what the cart's factor gives.
                    vt.Field("m_itemWeightMassFactor").SetValue(vt.Field("m_itemWeightMassFactor").GetValue<float>() * d.MassFactor);
                    // With a break force this high, the hitch joint in practice never snaps.
                    vt.Field("m_breakForce").SetValue(1.0E+09f); // no breaking joints
                    // heavier, stiffer spring than the vanilla Cart
                    vt.Field("m_spring").SetValue(vt.Field("m_spring").GetValue<float>() * 4f);
                    vt.Field("m_springDamping").SetValue(vt.Field("m_springDamping").GetValue<float>() * 2f);
                }

                foreach (ImpactEffect impact in prefab.GetComponentsInChildren<ImpactEffect>(true))
                {
                    // Impacts no longer damage the sled or players and never destroy what was hit.
                    impact.m_damageToSelf = false;
                    impact.m_damagePlayers = false;
                    impact.m_hitDestroyChance = 0.0f;
                }
                // no support or roof wear, and immune to snow damage
                foreach (WearNTear wnt in prefab.GetComponentsInChildren<WearNTear>(true))
                {
                    wnt.m_noSupportWear = false;
                    wnt.m_noRoofWear = false;
                    // Set through reflection by field name; if the field does not exist on
                    // WearNTear, this line fails and the catch below drops the sled.
                    Traverse.Create(wnt).Field("m_snowDamageImmune").SetValue(true);
                }

                prefab.AddComponent<SledGuard>();

                Piece pw = prefab.GetComponent<Piece>();
                if (pw != null)
                {
                    // Keeps the sled out of the primary-target and random-target choices that the
                    // Piece flags control.
                    pw.m_primaryTarget = false;
                    pw.m_randomTarget = false;
                }

                // Colliders runs first so that the new solid skin exists before the glide, hitch
                // and stability components are added.
                Colliders(prefab, model);
                prefab.AddComponent<SledGlide>();
                SledHitch hitch = prefab.AddComponent<SledHitch>();
                // A definition with zero reindeer slots still gets one.
                hitch.Slots = Mathf.Max(1, d.ReindeerSlots);
                hitch.HitchPoint = model.Point("hitch_point");
                SledStability st = prefab.AddComponent<SledStability>();
                Vector3 la = model.Point("runner_l");
                Vector3 ra = model.Point("runner_r");
                // Runners at x = ±0.62 give 0.72; runners closer than 0.4 m to the centre are
                // lifted to the 0.5 floor.
                st.HalfWidth = Mathf.Max(0.5f, Mathf.Max(Mathf.Abs(la.x), Mathf.Abs(ra.x)) + 0.1f);
                // Half the model's length, with a 0.8 floor; for example, bounds 2.3 m long give
                // 1.15.
                st.HalfLength = Mathf.Max(0.8f, model.Bounds.size.z * 0.5f);
                // The centre of mass sits 0.25 m below the sled's origin, midway between the
                // runners' z positions, to keep it low.
                st.CenterOfMass = new Vector3(0.0f, -0.25f, (la.z + ra.z) * 0.5f);
                // Zones needs the stability component because it hands it the righting zone.
                Zones(prefab, d, model, st);
                prefab.AddComponent<SledRide>();

                // The icon is rendered before the piece is handed to the PieceManager.
                GingerbreadSet.RenderIcon(piece);
                PieceManager.Instance.AddPiece(piece);
            }
            catch (Exception ex)
            {
                // Any failure in the steps above leaves this sled out of the game and is logged
                // together with its exception.
                Logger.LogError(d.Prefab + ": could not add sled. " + ex);
            }
        }


    // Solid skin: one box per model box (or a single bed box), a runner
    // capsule on each side and a roller across their front ends; all with
    // the glide material
        private static void Colliders(GameObject prefab, SleighModel m)
        {
            // The root rigidbody is the sled's physics body; any other rigidbody found below is
            // made weightless and gravity-free.
            Rigidbody body = prefab.GetComponent<Rigidbody>();
            Transform vagonChild = prefab.transform.Find("Vagon");
            // The new colliders use the layer of the cart's Vagon child when there is one, so they
            // collide like the cart did.
            int layer = vagonChild != null ? vagonChild.gameObject.layer : prefab.layer;

            // Every box is a child of the root with the glide material. Its y extent is rebuilt
            // from a floor and a minimum height, while x and z are kept as given.
            void Box(string name, Vector3 center, Vector3 size)
            {
                // nothing reaches below 0.3 m, and every box is at least
                // 0.1 m high
                float lo = Mathf.Max(0.3f, center.y - size.y * 0.5f);
                // For example, centre 0.42 and height 0.14 give lo 0.35 and hi 0.49, unchanged;
                // centre 0.2 and height 0.2 give lo 0.3 and hi 0.4.
                float hi = Mathf.Max(lo + 0.1f, center.y + size.y * 0.5f);
                GameObject g = new GameObject(name); g.layer = layer;
                g.transform.SetParent(prefab.transform, false);
                BoxCollider set = g.AddComponent<BoxCollider>();
                // keep the box's own footprint: centred on its width and
                // length, only what hangs beneath the deck is cut off
                set.center = new Vector3(center.x, (lo + hi) * 0.5f, center.z);
                set.size = new Vector3(size.x, hi - lo, size.z);
                set.sharedMaterial = SledGlide.Slippery;
            }

            // the vanilla cart's solid colliders go; our boxes replace them.
            // Its other bodies no longer fall and weigh at most 1
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Solid colliders are disabled, not removed; triggers stay on for the container
                // and other interactions.
                if (!col.isTrigger) { col.enabled = false; }
            }
            foreach (Rigidbody other in prefab.GetComponentsInChildren<Rigidbody>(true))
            {
                // Only rigidbodies other than the root body are changed.
                if (other != body)
                {
                    other.useGravity = false;
                    other.mass = Mathf.Min(other.mass, 1.0f);
                }
            }

            // Three cases follow: the model's own boxes; for the placeholder, a fixed bed; for a
            // model without boxes, a bed sized from its bounds.
            Bounds full = m.Bounds;
            if (m.Boxes.Count > 0)
            {
                foreach (SleighBox b in m.Boxes) { Box("yule_" + b.Name, b.Center, b.Size); }
            }
            else if (!m.IsUser)
            {
                Box("yule_bed", new Vector3(0.0f, 0.42f, -0.05f), new Vector3(1.45f, 0.14f, 2.3f));
            }
            else
            {
                // The deck top is 5 cm under the driver seat, clamped to 0.45..1.2; a seat at y
                // 1.0 gives a 0.95 top and a 0.75..0.95 bed.
                float deckTop = Mathf.Clamp(m.Point("seat_driver").y - 0.05f, 0.45f, 1.2f);
                Box("yule_bed", new Vector3(full.center.x, deckTop - 0.1f, full.center.z),
                    new Vector3(full.size.x * 0.85f, 0.2f, full.size.z * 0.75f));
            }

            // the runners are capsules along the sled; under a model they
            // take 80% of its length
            float runnerLen = m.IsUser ? full.size.z * 0.8f : 2.3f;
            // One capsule per runner point, along z, with the runner length computed above.
            foreach (Vector3 r in new[] { m.Point("runner_l"), m.Point("runner_r") })
            {
                // Keeps the runner's side but pushes it at least 0.45 m out; x -0.3 becomes -0.45,
                // and x 0 is put on the positive side.
                float rx = Mathf.Sign(r.x == 0.0f ? 1.0f : r.x) * Mathf.Max(0.45f, Mathf.Abs(r.x));
                GameObject go = new GameObject("yule_runner"); go.layer = layer;
                go.transform.SetParent(prefab.transform, false);
                CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                cc.direction = 2; // Z
                // With a radius of 0.1 and the centre 0.1 above the runner point, the capsule's
                // bottom rests at the runner point's height.
                cc.radius = 0.1f;
                cc.height = runnerLen;
                cc.center = new Vector3(rx, r.y + 0.1f, r.z);
                cc.sharedMaterial = SledGlide.Slippery;
            }

            // one roller across both runners at their front ends, so a
            // tipped sled meets the ground on a curve rather than a tip
            Vector3 ra = m.Point("runner_l");
            Vector3 rb = m.Point("runner_r");
            // The half width covers the wider runner and is at least 0.45; runners at ±0.62 give a
            // roller 1.44 m long.
            float rx2 = Mathf.Max(0.45f, Mathf.Max(Mathf.Abs(ra.x), Mathf.Abs(rb.x)));
            // The roller's bottom rests at the lower runner's height, because its centre is one
            // radius (0.28) above it.
            float minY = Mathf.Min(ra.y, rb.y);
            float rz = (ra.z + rb.z) * 0.5f;
            GameObject roll = new GameObject("yule_roller"); roll.layer = layer;
            roll.transform.SetParent(prefab.transform, false);
            CapsuleCollider roller = roll.AddComponent<CapsuleCollider>();
            roller.direction = 0; // X
            roller.radius = 0.28f;
            roller.height = 2.0f * rx2 + 0.2f;
            // Its z is the runners' mean plus half the runner length minus its radius, so its
            // forward face reaches the runners' front tips; for the placeholder, that is -0.1 +
            // 1.15 - 0.28 = 0.77.
            roller.center = new Vector3((ra.x + rb.x) * 0.5f, minY + 0.28f,
                rz + runnerLen * 0.5f - 0.28f);
            roller.sharedMaterial = SledGlide.Slippery;
        }

        // Trigger zones for the seats, the chest and the hitch, cut back so
        // none of them overlap (see Separate), plus the righting zone
        private static void Zones(GameObject prefab, SleighDef d, SleighModel m, SledStability st)
        {
            // Holds only the seat, chest and hitch triggers that Separate trims; the righting zone
            // is built afterwards and left out.
            List<BoxCollider> zones = new List<BoxCollider>();
            Transform root = prefab.transform;
            // Each zone is an empty child placed at the given point, with a trigger box offset
            // from it by center.
            GameObject Zone(string name, Vector3 at, Vector3 center, Vector3 size)
            {
                GameObject go = new GameObject(name); go.layer = prefab.layer;
                go.transform.SetParent(root, false);
                go.transform.localPosition = at;
                BoxCollider c = go.AddComponent<BoxCollider>();
                c.isTrigger = true;
                c.center = center;
                c.size = size;
                zones.Add(c);
                return go;
            }

            // The placeholder gets only the driver seat. With a model, the extra seats seat_1 to
            // seat_(Seats-1) are used where the model defines them, so the large sled asks for
            // seat_1 and seat_2.
            List<string> seatPoints = new List<string> { "seat_driver" };
            if (m.IsUser)
            {
                for (int s = 1; s < d.Seats; s++)
                {
                    if (m.Points.ContainsKey("seat_" + s)) { seatPoints.Add("seat_" + s); }
                }
            }
            foreach (string key in seatPoints)
            {
                Vector3 sp = m.Point(key);
                GameObject go = Zone("yule_" + key, sp,
                    new Vector3(0.0f, 0.25f, 0.0f), new Vector3(0.8f, 0.5f, 0.6f));
                // the chair's attach point sits at the sled's seat offset
                // from the seat point
                GameObject attach = new GameObject("attach");
                attach.transform.SetParent(go.transform, false);
                // The attach height comes from the config at build time; SledSeat.Awake sets it
                // again from the same SeatOffset when the sled is loaded.
                attach.transform.localPosition = new Vector3(0.0f, SeatOffset(d.Id), 0.0f);
                Chair c = go.AddComponent<Chair>();
                Traverse ct = Traverse.Create(c);
                ct.Field("m_name").SetValue("$piece_yule_" + d.Key);
                ct.Field("m_attachPoint").SetValue(attach.transform);
                ct.Field("m_useDistance").SetValue(2.5f);
                // Getting up puts the rider 1.2 m to the left of the seat and 0.3 m up.
                ct.Field("m_detachOffset").SetValue(new Vector3(-1.2f, 0.3f, 0.0f));
                // Seats at 0.75 m or higher use the chair pose; for example, the large
                // placeholder's 1.0 m seat sits on a chair and the small one's 0.48 m seat sits as
                // on a ship.
                ct.Field("m_attachAnimation").SetValue(sp.y >= 0.75f ? "attach_chair" : "attach_sitship");
                ct.Field("m_inShip").SetValue(true);
                SledSeat seat = go.AddComponent<SledSeat>();
                // Only the driver seat steers; every other seat is a passenger seat.
                seat.Driver = key == "seat_driver";
                seat.Attach = attach.transform;
                seat.SledId = d.Id;
            }

            Container loot = prefab.GetComponentInChildren<Container>(true);
            // A container on the root itself is skipped, since removing its colliders would strip
            // the sled's own.
            if (loot != null && loot.transform != root)
            {
                // the container's own colliders go; a trigger box at the
                // chest area takes their place
                foreach (Collider c in loot.GetComponents<Collider>())
                {
                    // DestroyImmediate removes them at once, so the added trigger is the
                    // container's only collider.
                    UnityEngine.Object.DestroyImmediate(c);
                }
                BoxCollider box = loot.gameObject.AddComponent<BoxCollider>();
                box.isTrigger = true;
                // The chest point is in root space; it is turned into world space and then into
                // the container's local space.
                box.center = loot.transform.InverseTransformPoint(
                    root.TransformPoint(m.Point("chest_area")));
                box.size = new Vector3(1.1f, 0.45f, 0.8f);
                zones.Add(box);
            }
            else
            {
                Logger.LogWarning(d.Prefab + ": no Container child on the cart; storage zone not set up");
            }

            // The hitch trigger sits 0.3 m ahead of the hitch point and carries the component that
            // reacts to it.
            Zone("yule_hitch", m.Point("hitch_point"),
                new Vector3(0.0f, 0.1f, 0.3f), new Vector3(1.0f, 0.8f, 0.7f))
                .AddComponent<SledHitchZone>();

            // Trimming happens before the righting zone is built, so that zone is free to cover
            // all the others.
            Separate(root, zones);

            // Righting zone around the whole sled, disabled until needed
            Bounds fullB = m.Bounds;
            GameObject right = new GameObject("yule_right"); right.layer = prefab.layer;
            right.transform.SetParent(root, false);
            BoxCollider rb = right.AddComponent<BoxCollider>();
            rb.isTrigger = true;
            rb.center = fullB.center;
            // The box is 5% larger than the model bounds on each axis, and at least 1 m.
            rb.size = new Vector3(
                Mathf.Max(1.0f, fullB.size.x * 1.05f),
                Mathf.Max(1.0f, fullB.size.y * 1.05f),
                Mathf.Max(1.0f, fullB.size.z * 1.05f));
            // Disabled here; the stability component holds a reference to it.
            rb.enabled = false;
            right.AddComponent<SledRightZone>();
            st.RightZone = rb;
        }

        // Every pair of zones that overlaps is cut along the axis of least
        // overlap, so the two meet at the middle between their centres
        private static void Separate(Transform root, List<BoxCollider> zones)
        {
            // Each pair is checked once. Trims change the boxes in place, so later pairs see the
            // already trimmed sizes.
            for (int i = 0; i < zones.Count; i++)
            {
                for (int j = i + 1; j < zones.Count; j++)
                {
                    BoxCollider a = zones[i], b = zones[j];
                    // Centres are compared in root space, while half sizes are taken straight from
                    // each box's size.
                    Vector3 ca = root.InverseTransformPoint(a.transform.TransformPoint(a.center));
                    Vector3 cb = root.InverseTransformPoint(b.transform.TransformPoint(b.center));
                    Vector3 ha = a.size * 0.5f, hb = b.size * 0.5f;
                    int bestAxis = -1;
                    float overlap = float.MaxValue;
                    for (int axis = 0; axis < 3; axis++)
                    {
                        // Overlap on one axis equals the sum of half sizes minus the distance
                        // between centres; half sizes 0.3 and 0.35 with centres 0.5 apart give
                        // 0.15.
                        float over = ha[axis] + hb[axis] - Mathf.Abs(ca[axis] - cb[axis]);
                        // An axis with no overlap means the boxes do not meet, so the pair is
                        // skipped.
                        if (over <= 0.0f) { bestAxis = -1; overlap = -1.0f; break; }
                        if (over < overlap) { overlap = over; bestAxis = axis; }
                    }
                    if (bestAxis < 0) { continue; }
                    // Both boxes are cut back to the midpoint between their centres on that axis.
                    float mid = (ca[bestAxis] + cb[bestAxis]) * 0.5f;
                    Shrink(a, ca, bestAxis, mid, ca[bestAxis] <= cb[bestAxis]);
                    // When the centres are equal, a keeps the low side and b the high side.
                    Shrink(b, cb, bestAxis, mid, cb[bestAxis] < ca[bestAxis]);
                    Logger.LogInfo($"Yuletide: sled zones {a.name} and {b.name} overlapped; trimmed to meet at {mid:0.00} on axis {bestAxis}");
                }
            }
        }

        private static void Shrink(BoxCollider b, Vector3 c, int axis, float mid, bool lowSide)
        {
            // The box's extent on this axis, in the space of the centre c.
            float lo = c[axis] - b.size[axis] * 0.5f;
            float hi = c[axis] + b.size[axis] * 0.5f;
            // A 1 cm gap is left on each side of the midpoint; for a centred at 0 with a half size
            // of 0.3 and mid 0.25, hi becomes 0.24.
            if (lowSide) { hi = Mathf.Min(hi, mid - 0.01f); }
            else { lo = Mathf.Max(lo, mid + 0.01f); }
            // A zone is never trimmed thinner than 0.1; when the cut would go past that, it
            // becomes 0.1 around the middle of what remains.
            if (hi - lo < 0.1f) { float m = (lo + hi) * 0.5f; lo = m - 0.05f; hi = m + 0.05f; }
            Vector3 size = b.size, ctr = b.center;
            size[axis] = hi - lo;
            // The centre moves by how far the extent's middle shifted; in the example above, (-0.3
            // + 0.24) / 2 = -0.03.
            ctr[axis] += (lo + hi) * 0.5f - c[axis];
            b.size = size;
            b.center = ctr;
        }
    }
}
