/*
 * Static helpers for posing bones by hand: a smoothstep curve, a weighted aim of one bone along a
 * direction, a two-bone limb solver built on that aim, a name search over a hierarchy, and a
 * humanoid's weapon prefab name.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal static class MobPose
    {
        public static float Smooth(float e0, float e1, float x)
        {
            // Smoothstep gives 0 at or below e0 and 1 at or above e1; for example, x = 0.25
            // between 0 and 1 gives 0.15625.
            float u = Mathf.Clamp01((x - e0) / (e1 - e0));
            return u * u * (3f - 2f * u);
        }
        public static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            Vector3 cur = child.position - bone.position;
            if (cur.sqrMagnitude < 1e-10f || dir.sqrMagnitude < 1e-10f)
                return;
            // The bone turns so that its line to child follows dir, blended by w from no change at
            // 0 to the full turn at 1.
            bone.rotation = Quaternion.Slerp(bone.rotation,
                Quaternion.FromToRotation(cur, dir) * bone.rotation, w);
        }
        public static void TwoBone(Transform upper, Transform mid, Transform end, Vector3 target,
            Vector3 pole, float w = 1f)
        {
            float l1 = Vector3.Distance(upper.position, mid.position);
            float l2 = Vector3.Distance(mid.position, end.position);
            Vector3 p = upper.position;
            Vector3 delta = target - p;
            // Clamping the reach keeps a, the law-of-cosines cosine at upper, within −1 to 1. An
            // unreachable target leaves the limb straight toward it.
            float dist = Mathf.Clamp(delta.magnitude,
                Mathf.Abs(l1 - l2) + 0.0001f, l1 + l2 - 0.0001f);
            Vector3 forward = delta.sqrMagnitude < 1e-10f ? Vector3.forward : delta.normalized;
            float a = (l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist);
            float h = Mathf.Sqrt(Mathf.Max(0f, 1f - a * a));
            Vector3 side = Vector3.ProjectOnPlane(pole, forward);
            // The middle joint bends toward pole, projected square to the reach line; a pole along
            // that line makes it bend toward world up.
            side = side.sqrMagnitude < 1e-10f ? Vector3.up : side.normalized;
            Vector3 j = p + forward * (l1 * a) + side * (l1 * h);
            Aim(upper, mid, j - p, w);
            Aim(mid, end, (p + forward * dist) - mid.position, w);
        }
        public static Transform Find(Transform root, string name)
        {
            // The search includes root and inactive children, and returns the first match or null.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name)
                    return t;
            return null;
        }
        public static string WeaponName(Humanoid h)
        {
            ItemDrop.ItemData item = h != null ? h.GetCurrentWeapon() : null;
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }
    }
}
