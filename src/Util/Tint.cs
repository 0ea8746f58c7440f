using UnityEngine;

namespace Yuletide.Util
{
    /// <summary>
    /// Copies each material so the shared originals stay untouched; particle renderers are skipped.
    /// Baked-only tints just the mesh renderers; with a collider, a root that has none gets a box
    /// around its renderers so the tinted item can still be hit and picked up.
    /// </summary>
    internal static class Tint
    {
        public static void Apply(GameObject root, Color color, bool includeInactive = true,
                                 bool bakedOnly = false, bool withCollider = false)
        {
            Bounds? around = null;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (renderer is ParticleSystemRenderer) continue;
                if (bakedOnly && !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                if (around is Bounds b) { b.Encapsulate(renderer.bounds); around = b; }
                else around = renderer.bounds;
                Material[] originals = renderer.sharedMaterials;
                Material[] tinted = new Material[originals.Length];
                for (int i = 0; i < originals.Length; i++)
                {
                    // Null slots stay null; materials without _Color are copied unchanged.
                    if (originals[i] == null) continue;
                    Material m = new Material(originals[i]);
                    m.name = originals[i].name + "_yule";
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", color);
                    tinted[i] = m;
                }
                renderer.sharedMaterials = tinted;
            }
            if (withCollider && around is Bounds box && root.GetComponentInChildren<Collider>(true) == null)
            {
                BoxCollider collider = root.AddComponent<BoxCollider>();
                collider.center = root.transform.InverseTransformPoint(box.center);
                collider.size = box.size;
            }
        }
    }
}
