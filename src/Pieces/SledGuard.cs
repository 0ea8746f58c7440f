using UnityEngine;

namespace Yuletide.Pieces;

/// <summary>
/// Keeps an owned sled on the ground it stands on, and says when it disappears.
///
/// A sled more than a metre below the terrain under it (or at a position that is not a number)
/// is lifted back onto it, together with every body under it. When the sled object is removed,
/// other than on quitting, the log says where and whether its ZDO was still there.
/// </summary>
internal class SledGuard : MonoBehaviour
{
    private Rigidbody _body;
    private ZNetView _nview;
    private float _next;
    private static bool _quitting;

    private void Awake()
    {
        _body = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();
        Application.quitting -= OnQuit;   // subscribed once, however many sleds there are
        Application.quitting += OnQuit;
    }
    private static void OnQuit() => _quitting = true;

    private void FixedUpdate()
    {
        if (_body == null || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;

        if (ZoneSystem.instance == null) return;
        Vector3 p = _body.position;
        if (!ZoneSystem.instance.GetGroundHeight(p, out float ground)) return;
        if (!(float.IsNaN(p.y) || p.y < ground - 1f)) return;

        // Back on the ground under it.
        Vector3 target = new(p.x, SledUtil.GroundAt(new Vector3(p.x, ground, p.z), transform) + 0.5f, p.z);
        Jotunn.Logger.LogWarning($"Yuletide: {name} was {ground - p.y:0.00} m under the terrain: lifted back onto it");

        // Every body under the sled comes back with it.
        Vector3 offset = target - p;
        if (float.IsNaN(offset.y)) offset.y = 0f;
        foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
        {
            Vector3 q = rb.position + offset;
            if (float.IsNaN(q.y)) q.y = target.y;
            rb.position = q;
            if (!rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }
        transform.position = target;
        Physics.SyncTransforms();
    }

    private void OnDestroy()
    {
        // no silent removal
        if (_quitting) return;
        bool owned = _nview != null && _nview.GetZDO() != null;
        Jotunn.Logger.LogInfo($"Yuletide: {name} object removed at {transform.position} (zdo still there: {owned})");
    }
}
