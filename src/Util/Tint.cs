using UnityEngine;

namespace Yuletide.Util
{
    /// <summary>
    /// Copies each material so the shared originals stay untouched; particle renderers are skipped.
    /// </summary>
    internal static class Tint
    {
        public static void Apply(GameObject root, Color color, bool includeInactive = true)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(includeInactive))
            {
                if (renderer is ParticleSystemRenderer) continue;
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
        }
    }
}
