/*
 * Turns a crotch piece by a quarter of the thighs' average turn from their bind pose. Setup reads
 * the bind poses once to get each thigh's rest rotation relative to the hips, and each LateUpdate
 * measures the thighs' current turn in the parent's frame. If Setup fails, the thigh fields stay
 * null and LateUpdate does nothing.
 */
using System;
using UnityEngine;

namespace Yuletide.Items.Armor
{
internal class CrotchHelper : UnityEngine.MonoBehaviour
{
    Transform _l, _r;
    Quaternion _restL, _restR;

    public void Setup(SkinnedMeshRenderer smr)
    {
        var bones = smr.bones;
        var bind = smr.sharedMesh.bindposes;

        int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
        int l = Array.FindIndex(bones, b => b != null && b.name == "LeftUpLeg");
        int r = Array.FindIndex(bones, b => b != null && b.name == "RightUpLeg");
        if (hips < 0 || l < 0 || r < 0
            || hips >= bind.Length || l >= bind.Length || r >= bind.Length)
        {
            enabled = false;
            return;
        }

        _l = bones[l];
        _r = bones[r];
        // Inverted bind poses hold each bone's bind orientation in mesh space, so the rest value
        // is the thigh's orientation relative to the hips.
        var ibH = bind[hips].inverse.rotation;
        var ibL = bind[l].inverse.rotation;
        var ibR = bind[r].inverse.rotation;
        _restL = Quaternion.Inverse(ibH) * ibL;
        _restR = Quaternion.Inverse(ibH) * ibR;
    }

    void LateUpdate()
    {
        var hips = transform.parent;
        if (hips == null || _l == null || _r == null) return;

        var iH = Quaternion.Inverse(hips.rotation);
        Quaternion t = iH * _l.rotation * Quaternion.Inverse(_restL);
        Quaternion u = iH * _r.rotation * Quaternion.Inverse(_restR);
        // The turns are averaged and then halved: both thighs at 40° give 20°, and one at 40° with
        // the other at rest gives about 10°.
        Quaternion q = Quaternion.Slerp(Quaternion.identity, Quaternion.Slerp(t, u, 0.5f), 0.5f);

        // parent-space offset: the crotch pivot sits on the hips origin, in
        // whatever frame the hips lives in (scaled or not)
        transform.localPosition = Vector3.zero;
        transform.localRotation = q;
    }
}
}
