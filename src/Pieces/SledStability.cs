using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Pieces;

/// <summary>
/// Uprighting: a sled that has tipped too far (a reindeer cartwheeling it down a hill) rolls
/// itself back onto its runners. Righting turns the wreck back upright and lifts it
/// so it comes down again the right way up - it isn't teleported.
/// </summary>
internal class SledStability : MonoBehaviour
{
    public UnityEngine.BoxCollider RightZone;   // the seat-side beam: press E to stand it up

    public float HalfWidth = 0.7f;
    public float HalfLength = 1.6f;

    public Vector3 CenterOfMass = new(0f, -0.25f, 0f);       // low under the belly boards

    private Rigidbody _body;
    private ZNetView _nview;
    private float _tipped;               // seconds spent off true
    private float _comCheck;

    private float _rightT;
    private bool _righting;
    private bool _wasKinematic;

    private bool _rightRequested;        // the player pressed E on the seat-side beam

    private Vector3 _fromPos, _toPos;
    private Quaternion _fromRot, _toRot;

    private static int _terrainMask;

    internal float Tilt
    {
        get => Vector3.Angle(transform.up, Vector3.up);
    }   // ignores spin and sliding: How far the up-axis points away from world up

    // A sled lies up to 35° off true before it's called tipped.
    internal bool Tipped
    {
        get => Tilt > 35f;
    }
    internal bool Righting
    {
        get => _righting;
    }

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();

        if (_terrainMask == 0)
            _terrainMask = LayerMask.GetMask("terrain");
    }

    private void Start() => ApplyCom();
    private void ApplyCom()
    {
        if (_body == null) return;
        if ((_body.centerOfMass - CenterOfMass).sqrMagnitude > 0.0004f)
            _body.centerOfMass = CenterOfMass;
    }

    private void Update()
    {
        if (RightZone != null)
        {
            bool tipped = Tipped && !_righting;
            if (RightZone.enabled != tipped) RightZone.enabled = tipped;   // not while it's being righted
        }
    }

    /// <summary>Somebody pressed E on the seat-side beam of the (owned) sled.</summary>
    internal void RequestRight()
    {
        if (_nview == null || !_nview.IsValid()) return;
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        _rightRequested = true;
    }

    private void FixedUpdate()
    {
        if (_body == null || _nview == null || !_nview.IsValid()) return;
        if (!_nview.IsOwner())
        {
            if (_righting) { _righting = false; _body.isKinematic = _wasKinematic; }   // handed over mid-way
            return;
        }

        _comCheck -= Time.fixedDeltaTime;
        if (_comCheck <= 0f)
        {
            _comCheck = 1f;
            ApplyCom();
        }

        if (_righting)
        {
            StepRighting();
            return;
        }

        float tilt = Tilt;
        bool upsideDown = transform.up.y < 0f;
        _tipped = tilt > Sleds.AutoRightTilt ? _tipped + Time.fixedDeltaTime : 0f;
        if (_rightRequested || _tipped > (upsideDown ? 0.5f : Sleds.AutoRightDelay))
        {
            StartRighting();
            return;
        }

        Assist(tilt);
    }

    /// <summary>
    /// Leans the sled back toward the ground under it (a slope steeper than 35° counts as 35°),
    /// harder the further it is off, and damps the tumbling while leaving the turning about its
    /// own up-axis alone. Pitch about the sled's cross axis is not corrected under 5° and only
    /// partly beyond it.
    /// </summary>
    private void Assist(float tilt)
    {
        float k = Sleds.UprightAssist;
        if (k <= 0f || _body.isKinematic) return;

        Vector3 target = Vector3.up;
        if (Physics.Raycast(transform.position + Vector3.up * 1.5f, Vector3.down,
                out RaycastHit hit, 4f, _terrainMask, QueryTriggerInteraction.Ignore))
        {
            target = hit.normal;
            if (Vector3.Angle(target, Vector3.up) > 35f)
                target = Vector3.RotateTowards(Vector3.up, target, 0.6108652f, 0f);
        }

        Vector3 up = transform.up;
        float leanRad = Vector3.Angle(up, target) * Mathf.Deg2Rad;

        Vector3 av = _body.angularVelocity;
        Vector3 torque = -(av - Vector3.Project(av, up)) * 3f * k;    // damp the tumbling, leave the turning

        if (leanRad > 0.01f)
        {
            Vector3 axis = Vector3.Cross(up, target);
            if (axis.sqrMagnitude < 1e-6f) axis = transform.right;
            float gain = (10f + 30f * Mathf.Clamp01(leanRad / 1.2f)) * k;
            Vector3 lean = axis.normalized * Mathf.Min(leanRad * gain, 40f * k);
            Vector3 side = transform.right;
            float rolled = Vector3.Dot(lean, side);                    // the pitch part of it...
            float damped = Mathf.Abs(Vector3.Dot(axis.normalized * leanRad, side)) < 5f * Mathf.Deg2Rad ? 0f : 0.3f;
            torque += lean - side * rolled * (1f - damped);            // ...dropped under 5°, mostly dropped beyond
        }

        _body.AddTorque(torque, ForceMode.Acceleration);
    }

    private void StartRighting()
    {
        _rightRequested = false;
        _tipped = 0f;
        _righting = true;
        _rightT = 0f;
        GetComponent<SledHitch>()?.ReleaseFar(Sleds.HitchClearance + 8f);   // a reindeer still on the hitch would tear it back over
        Jotunn.Logger.LogInfo($"Yuletide: {name}: righting itself (tilt {Tilt:0}°)");

        _fromPos = _body.position;
        _fromRot = _body.rotation;

        Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);       // back onto its runners, same way round
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(-transform.up, Vector3.up);
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        _toRot = Quaternion.LookRotation(fwd.normalized, Vector3.up);

        _toPos = _fromPos;                                                          // stood up on the ground it's on
        _toPos.y = SledUtil.GroundAt(_fromPos, transform) + 0.15f;

        _wasKinematic = _body.isKinematic;
        _body.isKinematic = true;
    }

    private void StepRighting()
    {
        _rightT = Mathf.Min(1f, _rightT + Time.fixedDeltaTime);
        float a = Mathf.SmoothStep(0f, 1f, _rightT);

        // a small hop while it stands up
        Vector3 pos = Vector3.Lerp(_fromPos, _toPos, a) + Vector3.up * (0.6f * Mathf.Sin(a * Mathf.PI));
        _body.MovePosition(pos);
        _body.MoveRotation(Quaternion.Slerp(_fromRot, _toRot, a));

        if (_rightT < 1f) return;

        _righting = false;
        _body.isKinematic = _wasKinematic;
        if (!_body.isKinematic)
        {
            _body.velocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }
    }
}
