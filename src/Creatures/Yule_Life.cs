/*
 * Adds winter items and behaviours through Jotunn and Harmony. SantaExtras registers three
 * materials and sets their stack sizes. Its Harmony prefixes act only for the local player: using
 * the harness tames the nearest untamed reindeer within 5 m, ringing the bell makes tamed reindeer
 * within 120 m follow, and hitting a goat with the shears takes wool at most once per in-game day.
 * Each prefix returns false to skip the game's own method once it has handled the case.
 * ShamanCastPose blends a forward casting pose over the animated skeleton while a frostcone or
 * snowball attack runs.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Yuletide.Items;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Reindeer harness and sleigh bell items, and shearing wool from goats.
    /// </summary>
    internal static class SantaExtras
    {
        public const string Harness = "YuleReindeerHarness";
        public const string SleighBell = "YuleSleighBell";
        public const string NaughtyList = "YuleNaughtyList";
        /// <summary>
        /// This key is stored in the goat's ZDO, so the last shearing day is kept per goat.
        /// </summary>
        private const string ShearDayKey = "yule_sheared_day";

        public static void RegisterItems()
        {
            YuleItems.AddMaterial(Harness, "AmberPearl", "harness", 0.45f, 1.0f, 0f);
            YuleItems.AddMaterial(SleighBell, "AmberPearl", "sleighbell", 0.32f, 0.5f, 0f);
            YuleItems.AddMaterial(NaughtyList, "AmberPearl", "naughtylist", 0.42f, 0.3f, 0f);
            // The naughty list stacks to 5 and the other two items to 1; an item that cannot be
            // found is left unchanged.
            foreach (var id in new[] { Harness, SleighBell, NaughtyList })
                if (ItemManager.Instance.GetItem(id)?.ItemDrop.m_itemData.m_shared is { } shared)
                    shared.m_maxStackSize = id == NaughtyList ? 5 : 1;
        }

        /// <summary>
        /// A null item or one with no drop prefab yields an empty string, so the later name
        /// comparisons simply fail.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";

        private static void UseHarness(Player p, Inventory inv, ItemDrop.ItemData item)
        {
            // The candidates are sorted by distance and then limited to 5 m, which gives the
            // nearest reindeer in range, or null.
            var deer = Character.GetAllCharacters().Where(c =>
                    c != null && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == "YuleReindeer")
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).Where(c => Vector3.Distance(c.transform.position, p.transform.position) < 5f).FirstOrDefault();
            if (deer == null) { p.Message(MessageHud.MessageType.Center, "$msg_yule_harness_none"); return; }

            var tame = deer.GetComponent<Tameable>();
            var nview = deer.GetComponent<ZNetView>();
            if (tame == null || nview == null || !nview.IsValid()) return;
            // Ownership is claimed before taming so that this client is the one changing the
            // creature's networked state.
            nview.ClaimOwnership();
            AccessTools.Method(typeof(Tameable), "Tame")?.Invoke(tame, null);
            inv.RemoveItem(item, 1);
            Bell(deer.transform.position);
            p.Message(MessageHud.MessageType.Center, "$msg_yule_harness_tamed");
        }

        private static void RingBell(Player p)
        {
            // The count of reindeer that were told to follow goes into the message, so three deer
            // produce "$msg_yule_bell_called 3".
            int rung = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed() || Utils.GetPrefabName(c.gameObject) != "YuleReindeer") continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 120f) continue;
                var nview = c.GetComponent<ZNetView>();
                var ai = c.GetComponent<MonsterAI>();
                if (nview == null || !nview.IsValid() || ai == null) continue;
                nview.ClaimOwnership();
                ai.SetFollowTarget(p.gameObject);
                rung++;
            }
            Bell(p.transform.position + Vector3.up);
            p.Message(MessageHud.MessageType.Center, rung > 0 ? $"$msg_yule_bell_called {rung}" : "$msg_yule_bell_none");
        }

        private static void Bell(Vector3 pos)
        {
            var fx = MobFx.Sound("yule_sfx_jingle", "sfx_arrow_hit", 0.9f, 1.0f, 1.00f);
            if (fx != null) UnityEngine.Object.Instantiate(fx, pos, Quaternion.identity);
        }

        private static void Shear(Player p, Character goat)
        {
            var nview = goat.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || EnvMan.instance == null) return;
            int day = EnvMan.instance.GetDay();
            // A stored day that is equal to or later than today refuses the shearing, and -1 means
            // the goat was never shorn. A goat shorn on day 12 refuses again on day 12 and allows
            // it on day 13.
            if (nview.GetZDO().GetInt(ShearDayKey, -1) >= day) { p.Message(MessageHud.MessageType.Center, "$msg_yule_goat_shorn"); return; }
            nview.ClaimOwnership();
            nview.GetZDO().Set(ShearDayKey, day);

            var wool = ObjectDB.instance?.GetItemPrefab("YuleWool");
            if (wool != null)
            {
                // When the inventory cannot take the wool, a stack of 2 is dropped just above the
                // goat.
                if (!p.GetInventory().AddItem(wool, 2))
                    UnityEngine.Object.Instantiate(wool, goat.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>()?.SetStack(2);
            }
            var fx = MobFx.Burst("straw_04", new Color(0.86f, 0.66f, 0.28f), 14, 0.07f, 1.8f, 0.8f, 0.9f, 0.12f, false);
            if (fx != null) UnityEngine.Object.Instantiate(fx, goat.transform.position + Vector3.up * 0.8f, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center, "$msg_yule_goat_sheared");
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UsePatch
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                var name = NameOf(item);
                if (name != Harness && name != SleighBell) return true;
                // Other items and other players' use go on to the game's own UseItem.
                if (__instance is not Player p || p != Player.m_localPlayer) return true;
                try
                {
                    if (name == Harness) UseHarness(p, inventory ?? p.GetInventory(), item);
                    else RingBell(p);
                }
                catch (Exception e) { Jotunn.Logger.LogError("Yuletide: " + name + " failed. " + e); }
                // The game's UseItem is skipped even when the handler threw.
                return false;
            }
        }

        /// <summary>
        /// A hit on the goat by the local player wielding the shears takes the wool instead
        /// of dealing damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ShearPatch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || Utils.GetPrefabName(__instance.gameObject) != "YuleGoat") return true;
                if (hit.GetAttacker() is not Player p || p != Player.m_localPlayer) return true;
                // Both the goat check and the shears check must pass before shearing happens.
                if (NameOf(p.GetCurrentWeapon()) != "YuleShears") return true;
                try { Shear(p, __instance); }
                catch (Exception e) { Jotunn.Logger.LogError("Yuletide: shearing failed. " + e); }
                // Every shears hit by the local player on a goat deals no damage, including hits
                // on a goat that is already shorn.
                return false;
            }
        }
    }

    /// <summary>
    /// While the Fuling Shaman casts a frostcone or snowball attack, his arms are turned
    /// toward the front and the staff in his left hand is pointed forward and up.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal class ShamanCastPose : MonoBehaviour
    {
        private Character _character;
        private Humanoid _humanoid;
        /// <summary>
        /// Bones of the Fuling Shaman skeleton, looked up by name in Awake.
        /// </summary>
        private Transform _spine3, _head, _lUp, _lLo, _lHand, _rUp, _rLo, _rHand, _rMid;
        // The staff points along the hand's own -Z.
        private static readonly Vector3 StaffHeadLocal = Vector3.back;
        /// <summary>
        /// _ok means every bone was found, _was holds the previous frame's attack state, and _spell
        /// holds whether the current attack uses a frostcone or snowball weapon.
        /// </summary>
        private bool _ok, _was, _spell;
        /// <summary>
        /// _t0 is the time the attack started and _w is the current blend weight, from 0 to 1.
        /// </summary>
        private float _t0, _w;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            var vis = transform.Find("Visual");
            // The search covers inactive children and looks under Visual when that child exists.
            var all = (vis != null ? vis : transform).GetComponentsInChildren<Transform>(true);
            Transform F(string n) => all.FirstOrDefault(t => t.name == n);
            _spine3 = F("Spine3"); _head = F("Head");
            _lUp = F("L.Uarm"); _lLo = F("L.Larm"); _lHand = F("L_Hand");
            _rUp = F("R.Uarm"); _rLo = F("R.Larm"); _rHand = F("R_Hand"); _rMid = F("R.Middle1");
            // If any bone is missing, LateUpdate does nothing for the creature's whole lifetime.
            _ok = new[] { _spine3, _head, _lUp, _lLo, _lHand, _rUp, _rLo, _rHand, _rMid }.All(t => t != null);
            if (!_ok) Jotunn.Logger.LogWarning("Yuletide: ShamanCastPose: Fuling Shaman bones not found");
        }

        /// <summary>
        /// This is a smoothstep: with edges 0 and 0.3, an input of 0.15 gives t = 0.5 and returns
        /// 0.5.
        /// </summary>
        private static float Smooth(float e0, float e1, float x) { float t = Mathf.Clamp01((x - e0) / (e1 - e0)); return t * t * (3f - 2f * t); }

        /// <summary>
        /// The bone is turned so that its direction to the child swings toward dir, blended by w.
        /// It does nothing when the child sits on the bone.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            var cur = child.position - bone.position;
            if (cur.sqrMagnitude < 1e-10f) return;
            bone.rotation = Quaternion.Slerp(bone.rotation, Quaternion.FromToRotation(cur, dir) * bone.rotation, w);
        }

        /// <summary>
        /// Runs after the animator each frame and overwrites its pose, and the execution order of
        /// 1000 places it after default-order scripts.
        /// </summary>
        private void LateUpdate()
        {
            if (!_ok || _character == null) return;
            var cast = _character.InAttack() && !_character.IsDead();
            // The weapon is checked only on the frame the attack begins, not on every frame of the
            // attack.
            if (cast && !_was) { _t0 = Time.time; _spell = _humanoid?.GetCurrentWeapon()?.m_dropPrefab != null &&
                _humanoid.GetCurrentWeapon().m_dropPrefab.name.ToLowerInvariant() is var n && (n.Contains("frostcone") || n.Contains("snowball")); }
            _was = cast;

            float e = Time.time - _t0;
            // The target weight rises from 0 to 1 over the first 0.3 seconds of a spell attack.
            float target = cast && _spell ? Smooth(0f, 0.30f, e) : 0f;
            // The weight rises at 6 per second and falls at 3 per second, so a full release takes
            // about a third of a second.
            _w = Mathf.MoveTowards(_w, target, Time.deltaTime * (target > _w ? 6f : 3f));
            // At a near-zero weight the animated pose is left untouched.
            if (_w <= 0.001f) return;
            float k = _w;
            var up = Vector3.up;
            var fwd = transform.forward;
            // This axis is horizontal and to the creature's side; the spine tilts about it and the
            // arms are spread along it.
            var right = Vector3.Cross(up, fwd).normalized;
            var torso = (fwd + up * 0.05f).normalized;

            // The upper spine is pitched up to 10 degrees about the side axis, scaled by the
            // weight.
            _spine3.rotation = Quaternion.Slerp(_spine3.rotation, Quaternion.AngleAxis(10f, right) * _spine3.rotation, k);
            // Each arm is aimed parent first, because Aim reads the child's world position after
            // the parent has been turned.
            Aim(_lUp, _lLo, (torso - right * 0.25f - up * 0.15f).normalized, k);
            Aim(_lLo, _lHand, (torso - right * 0.05f).normalized, k);
            var staff = (torso + up * 0.2f).normalized;
            var head = _lHand.rotation * StaffHeadLocal;
            // The hand is rotated so that its staff axis points along the staff direction,
            // slightly above the torso direction.
            _lHand.rotation = Quaternion.Slerp(_lHand.rotation, Quaternion.FromToRotation(head, staff) * _lHand.rotation, k);
            Aim(_rUp, _rLo, (torso + right * 0.3f - up * 0.1f).normalized, k);
            Aim(_rLo, _rHand, (torso + right * 0.1f).normalized, k);
            // The right hand is aimed along the direction to its middle finger bone.
            Aim(_rHand, _rMid, (torso + up * 0.3f).normalized, k);
        }
    }
}
