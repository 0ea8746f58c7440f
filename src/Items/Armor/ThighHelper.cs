/*
 * Turns a piece about one thigh's hip joint by a set share of that thigh's turn from its bind
 * pose, measured in the parent's frame. Setup must succeed first, since it picks the left or right
 * thigh and stores the share and rest rotation.
 */
using System;
using UnityEngine;

namespace Yuletide.Items.Armor
{
internal class ThighHelper : UnityEngine.MonoBehaviour
{
    Transform _leg;
    Quaternion _rest;
    float _share;

    public void Setup(SkinnedMeshRenderer smr, bool left, float share)
    {
        _share = share;
        var bones = smr.bones;
        var bind = smr.sharedMesh.bindposes;
        string name = left ? "LeftUpLeg" : "RightUpLeg";
        int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
        int leg = Array.FindIndex(bones, b => b != null && b.name == name);
        if (hips < 0 || leg < 0 || hips >= bind.Length || leg >= bind.Length)
        {
            enabled = false;
            return;
        }
        _leg = bones[leg];
        _rest = Quaternion.Inverse(bind[hips].inverse.rotation) * bind[leg].inverse.rotation;
    }

    void LateUpdate()
    {
        var p = transform.parent;
        if (p == null || _leg == null) return;
        Quaternion turned = Quaternion.Inverse(p.rotation) * _leg.rotation * Quaternion.Inverse(_rest);
        // With share 0.5, a thigh swung 60° from rest turns the piece 30°, and share 0 leaves it
        // at rest.
        Quaternion w = Quaternion.Slerp(Quaternion.identity, turned, _share);
        Vector3 pivot = p.InverseTransformPoint(_leg.position);
        transform.localRotation = w;
        // pivot invariant: q*p + t = p  =>  t = p - q*p
        transform.localPosition = pivot - w * pivot;
    }
}
}
