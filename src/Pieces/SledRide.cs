using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Pieces;

/// <summary>
/// Riding a sled: sit on a plank seat and the reindeer hitched to it pull you along.
///
/// The driver's keys steer the lead animal: its MonsterAI is driven straight along the chosen
/// heading (DrivePatch), which stays within 80° of where the animal faces, and the sled follows
/// on the hitch. Without a team the sled pushes itself. Jump gets you off.
/// </summary>
internal class SledRide : MonoBehaviour
{
    internal class Drive
    {
        public Vector3 Dir;
        public bool Go, Turn, Walk;
        public bool Hold;
        public float Time;
    }
    internal static readonly Dictionary<MonsterAI, Drive> Drives = new();

    // BaseAI.MoveTowards/LookTowards are protected; called through reflection.
    private static readonly MethodInfo MoveTowardsM = AccessTools.Method(typeof(BaseAI), "MoveTowards");
    private static readonly MethodInfo LookTowardsM = AccessTools.Method(typeof(BaseAI), "LookTowards");
    internal static readonly FieldInfo AttachPointF = AccessTools.Field(typeof(Player), "m_attachPoint");

    // Dismounting sets it to where the player landed.
    private static readonly FieldInfo MaxAirAltitudeF = AccessTools.Field(typeof(Player), "m_maxAirAltitude");

    internal static bool TestInput;
    internal static float TestFwd, TestTurn;

    private Rigidbody _body;
    private ZNetView _nview;
    private SledHitch _hitch;
    private SledStability _st;
    private SledSeat[] _seats;
    private Character _drivenDeer;   // last animal we took the reins of
    private Player _rider;
    private float _heading;
    private float _turn;       // smoothed steering lean
    private float _stuckMsg;
    private float _overTilt;
    private bool _riding, _driver;

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();
        _hitch = GetComponent<SledHitch>();
        _st = GetComponent<SledStability>();
        _seats = GetComponentsInChildren<SledSeat>(true);
    }

    internal static Transform AttachPointOf(Player p) =>
        p != null && AttachPointF != null ? AttachPointF.GetValue(p) as Transform : null;

    private SledSeat LocalSeat()
    {
        Player p = Player.m_localPlayer;
        if (p == null || !p.IsAttached()) return null;
        Transform a = AttachPointOf(p);
        if (a == null) return null;
        foreach (SledSeat s in _seats)
            if (s != null && s.Attach == a) return s;
        return null;
    }

    private bool DriverSeatTaken()
    {
        foreach (SledSeat s in _seats)
        {
            if (s == null || !s.Driver) continue;
            Chair ch = s.GetComponent<Chair>();
            if (ch != null && ch.IsInUse()) return true;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && AttachPointOf(p) == s.Attach) return true;
        }
        return false;
    }

    private static float Axis(string plus, string minus) =>
        (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);

    private void Update()
    {
        SledSeat seat = LocalSeat();
        bool ridden = seat != null;
        Player me = Player.m_localPlayer;

        // While seated the rider and the sled don't collide.
        if (ridden && !_riding)
        {
            _rider = me;
            SledUtil.IgnoreBetween(me.gameObject, gameObject, true);
        }
        if (!ridden && _riding) EndRide();
        _riding = ridden;

        bool driving = ridden && (seat.Driver || !DriverSeatTaken());
        if (driving && !_driver)
        {
            _heading = transform.eulerAngles.y;
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
                _nview.ClaimOwnership();                    // we are steering: simulate and move the sled here
            me.Message(MessageHud.MessageType.Center, "$msg_yule_sled_ride");
        }
        if (!driving && _driver) StopDriving();
        _driver = driving;

        if (!ridden) return;

        // Falling off: tilted too far for a moment, or far over at once, puts the rider off.
        _overTilt = _st != null && _st.Tilt > Sleds.DismountTilt ? _overTilt + Time.deltaTime : 0f;
        if (_st != null && (_overTilt > 0.4f || _st.Tilt > 85f))
        {
            Jotunn.Logger.LogInfo($"Yuletide: {name}: rider put off, tilt {_st.Tilt:0}° for {_overTilt:0.00} s");
            _overTilt = 0f;
            me.Message(MessageHud.MessageType.Center, "$msg_yule_sled_tipped");
            me.AttachStop();                                // -> DismountPatch -> PlaceSafely puts the player on the ground, clear of it
            EndRide();
            _riding = false;
            return;
        }

        // Jump gets you off the sled.
        if (ZInput.GetButtonDown("Jump"))
        {
            me.AttachStop();                                // -> DismountPatch -> PlaceSafely puts the player on the ground, clear of it
            EndRide();
            _riding = false;
            return;
        }

        if (!_driver) return;

        float fwd = TestInput ? TestFwd : Axis("Forward", "Backward");
        float turn = TestInput ? TestTurn : Axis("Right", "Left");

        Character deer = _hitch != null ? _hitch.Lead : null;
        if (deer == null) { StopDriving(); return; }

        // Re-heading when the driving animal changes.
        if (_drivenDeer != deer) _heading = deer.transform.eulerAngles.y;
        _turn = Mathf.MoveTowards(_turn, turn, Time.deltaTime * 4f);   // the stick leans the team over instead of shearing it
        _heading += _turn * (fwd > 0.1f ? 75f : 110f) * Time.deltaTime;
        _heading = deer.transform.eulerAngles.y + Mathf.Clamp(Mathf.DeltaAngle(deer.transform.eulerAngles.y, _heading), -80f, 80f);   // within 80° of where the animal faces

        // drive the animal, not the sled: the sled follows.
        Vector3 dir = Quaternion.Euler(0f, _heading, 0f) * Vector3.forward;

        // Claim the driven animal and drive its MonsterAI.
        MonsterAI ai = deer.GetComponent<MonsterAI>();
        if (ai != null)
        {
            ZNetView nv = deer.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
            if (!Drives.TryGetValue(ai, out Drive d)) Drives[ai] = d = new Drive();
            bool holding = _hitch.Lagging;                                               // rope is under tension: pace the team
            if (holding && fwd > 0.1f && Time.time > _stuckMsg)
            {
                _stuckMsg = Time.time + 4f;
                me.Message(MessageHud.MessageType.Center, "$msg_yule_sled_stuck");
            }
            d.Dir = dir;
            d.Go = fwd > 0.1f && !holding;
            d.Turn = Mathf.Abs(_turn) > 0.05f || holding;
            d.Walk = !ZInput.GetButton("Run");
            d.Time = Time.time;
            d.Hold = false;
        }
        _drivenDeer = deer;
    }

    private void FixedUpdate()
    {
        if (!_driver || _body == null) return;

        // With a team hitched the animals pull; the sled pushes itself only without one.
        if (_hitch != null && _hitch.Count > 0) return;
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

        Heightmap.Biome here = Heightmap.FindBiome(transform.position);
        bool snow = here == Heightmap.Biome.Mountain || here == Heightmap.Biome.DeepNorth;

        float fwd = TestInput ? TestFwd : Axis("Forward", "Backward");
        float turn = TestInput ? TestTurn : Axis("Right", "Left");

        Vector3 flat = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        if (Mathf.Abs(fwd) > 0.1f)
        {
            if (Vector3.Dot(_body.velocity, flat * Mathf.Sign(fwd)) < (snow ? 7f : 2f))       // faster on snow
                _body.AddForce(flat * fwd * (snow ? 4f : 1.2f), ForceMode.Acceleration);
        }
        if (Mathf.Abs(turn) > 0.1f)
            _body.AddTorque(Vector3.up * turn * (snow ? 2.5f : 1.2f), ForceMode.Acceleration);
    }

    private void EndRide()
    {
        StopDriving();
        if (_rider != null) SledUtil.IgnoreBetween(_rider.gameObject, gameObject, false);
        _rider = null;
        _driver = false;
    }

    private void StopDriving()
    {
        if (_drivenDeer != null && _hitch != null)
            foreach (Character ch in _hitch.All())
            {
                MonsterAI ai = ch.GetComponent<MonsterAI>();
                if (ai != null && Drives.Remove(ai)) ai.StopMoving();
            }
        _drivenDeer = null;
        _turn = 0f;
    }
    private void OnDestroy()
    {
        StopDriving();
        if (_rider != null) SledUtil.IgnoreBetween(_rider.gameObject, gameObject, false);
    }

    // ---- dismounting ----

    // Somewhere clear of the piece and of the ground itself, nearby, for the rider.
    internal void PlaceSafely(Player p)
    {
        if (p == null) return;

        SledStability st = _st;
        float hw = (st != null ? st.HalfWidth : 0.7f) + 0.8f;    // clear of the deck
        float hl = (st != null ? st.HalfLength : 1.6f) + 0.8f;

        // Horizontal footprint, so the check works for any heading.
        Vector3 pos = transform.position;
        Vector3 deckRight = Vector3.ProjectOnPlane(transform.right, Vector3.up);
        if (deckRight.sqrMagnitude < 0.01f) deckRight = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(transform.forward, Vector3.up));
        if (deckRight.sqrMagnitude < 0.01f) deckRight = Vector3.right;
        deckRight.Normalize();
        Vector3 deckFwd = Vector3.Cross(deckRight, Vector3.up).normalized;

        Vector3[] probes =
        {
            pos - deckRight * hw,     // off one side
            pos + deckRight * hw,     // and off the other side
            pos + deckFwd * hl,       // then off one end
            pos - deckFwd * hl,
        };

        Vector3 spot = Vector3.zero;
        bool found = false;
        foreach (Vector3 c in probes)
        {
            Vector3 q = c;
            q.y = SledUtil.GroundAt(c, transform, p.transform) + 0.1f;
            if (!found) { spot = q; found = true; }
            if (SledUtil.Free(q, transform, p.transform)) { spot = q; break; }
        }

        p.transform.position = spot;
        Rigidbody r = p.GetComponent<Rigidbody>();
        if (r != null)
        {
            r.position = spot;
            r.velocity = Vector3.zero;   // no leftover velocity
        }

        // m_maxAirAltitude starts again at the ground they are being landed on.
        if (MaxAirAltitudeF != null) MaxAirAltitudeF.SetValue(p, spot.y);
    }

    // ---- patches ----

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class DrivePatch
    {
        // An animal in Drives is steered by the sled's driver while its drive is fresh and we own it;
        // a drive older than half a second is dropped and the animal's own AI takes over again.
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (Drives.Count == 0 || !Drives.TryGetValue(__instance, out Drive d)) return true;

            if (Time.time - d.Time > 0.5f || MoveTowardsM == null) { Drives.Remove(__instance); return true; }
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;

            if (d.Go) MoveTowardsM.Invoke(__instance, new object[] { d.Dir, !d.Walk });
            else
            {
                __instance.StopMoving();
                if (d.Turn && LookTowardsM != null) LookTowardsM.Invoke(__instance, new object[] { d.Dir });
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "AttachStop")]
    private static class DismountPatch
    {
        private static void Prefix(Player __instance, out SledRide __state)
        {
            __state = null;
            if (!__instance.IsAttached()) return;
            Transform a = AttachPointOf(__instance);
            if (a != null && a.GetComponentInParent<SledSeat>() != null)
                __state = a.GetComponentInParent<SledRide>();   // any other seat keeps the vanilla landing
        }

        private static void Postfix(Player __instance, SledRide __state)
        {
            if (__state == null || __instance.IsAttached()) return;
            try { __state.PlaceSafely(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning($"Yuletide: sled dismount: {e.Message}"); }
        }
    }

    // While seated on a sled the player's own movement, crouch, block and autorun input are dropped.
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class ControlsPatch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool crouch, ref bool block, ref bool blockHold, ref bool autoRun)
        {
            if (__instance != Player.m_localPlayer || !LocalSeated()) return;
            movedir = Vector3.zero;
            crouch = false;
            block = blockHold = autoRun = false;
        }
    }

    internal static bool LocalSeated()
    {
        Player p = Player.m_localPlayer;
        if (p == null || !p.IsAttached()) return false;
        Transform a = AttachPointOf(p);
        return a != null && a.GetComponentInParent<SledSeat>() != null;
    }
}
