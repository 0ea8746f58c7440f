using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace Yuletide.Items.Food
{
    /// <summary>Bodies for the food pieces: a cooking-station model and a ground model.</summary>
    internal static class FoodBody
    {
        /// <summary>
        /// Builds the cooking-station model under the item's attach_cook anchor,
        /// scaled to the given size with its origin at the model's base: centred on
        /// X and Z, resting on the bottom.
        /// </summary>
        public static void SetCookVisual(GameObject itemPrefab, string key, float size)
        {
            string name = itemPrefab.name;
            try
            {
                // Reuses the prefab's own anchor when it has one, otherwise creates one at the
                // item's origin.
                Transform anchor = itemPrefab.transform.Find("attach_cook");
                if (anchor == null)
                {
                    GameObject created = new("attach_cook");
                    created.transform.SetParent(itemPrefab.transform, false);
                    anchor = created.transform;
                }
                // Hide whatever the anchor already shows and drop its colliders.
                foreach (Renderer copy in anchor.GetComponentsInChildren<Renderer>(true))
                {
                    copy.enabled = false;
                }
                foreach (Collider collider in anchor.GetComponentsInChildren<Collider>(true).ToArray())
                {
                    Object.DestroyImmediate(collider);
                }
                anchor.gameObject.layer = itemPrefab.layer;

                Mesh mesh = ResourceBody.LoadMesh(key, name + "_cook");
                Material material = ResourceBody.MakeMaterial(itemPrefab, key, name + "_cook");
                Vector3 b = mesh.bounds.size;
                // Both clamps keep a zero scale or a flat mesh from causing a divide by zero.
                float parentScale = Mathf.Max(0.0001f, itemPrefab.transform.lossyScale.y);
                // The longest side of the bounds maps to size, using only the prefab's Y scale.
                // For example, size 0.3 with a longest side of 1.5 and a prefab scale of 1 gives
                // 0.2.
                float scale = size / (parentScale * Mathf.Max(0.0001f, Mathf.Max(b.x, Mathf.Max(b.y, b.z))));

                GameObject piece = new("YuleCookBody") { layer = itemPrefab.layer };
                piece.transform.SetParent(anchor, false);
                piece.transform.localScale = Vector3.one * scale;
                // Bounds are in mesh units, so the offset is scaled as well. For example, centre
                // (0.1, 0.5, 0), min.y 0 and scale 2 give (-0.2, 0, 0), which puts the base centre
                // on the anchor.
                piece.transform.localPosition = -new Vector3(mesh.bounds.center.x, mesh.bounds.min.y, mesh.bounds.center.z) * scale;
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = material;
                // Guarded so repeat calls on one prefab add the component only once.
                if (itemPrefab.GetComponent<HideCookVisual>() == null)
                {
                    itemPrefab.AddComponent<HideCookVisual>();
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning($"{name}: no cooking-station model ({key}): {ex.Message}");
            }
        }

        /// <summary>
        /// The ground model, under the visual root with the root's scale divided out
        /// so the body keeps its intended size. The original renderers are hidden,
        /// particle effects excepted. Returns false when any part of the load fails.
        /// </summary>
        public static bool SetWorldModel(GameObject prefab, Transform visualRoot, string key, float scale,
            GameObject materialFrom, Color? tint = null, Transform colliderHost = null)
        {
            string name = prefab.name;
            try
            {
                Mesh mesh = ResourceBody.LoadMesh(key, name);
                Material material = ResourceBody.MakeMaterial(materialFrom, key, name);
                if (tint.HasValue && material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", tint.Value);
                }
                foreach (Renderer original in visualRoot.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle effects stay visible.
                    if (original is not ParticleSystemRenderer)
                    {
                        original.enabled = false;
                    }
                }

                GameObject piece = new("YuleWorldBody") { layer = visualRoot.gameObject.layer };
                piece.transform.SetParent(visualRoot, false);
                // Divides out the root's world scale. For example, a root at 0.5 gives the piece a
                // local scale of 2 × scale, so it shows at scale in the world.
                Vector3 inverse = new(
                    1f / Mathf.Max(0.0001f, visualRoot.lossyScale.x),
                    1f / Mathf.Max(0.0001f, visualRoot.lossyScale.y),
                    1f / Mathf.Max(0.0001f, visualRoot.lossyScale.z));
                piece.transform.localScale = inverse * scale;
                piece.transform.position = visualRoot.position;     // the pivot is the base centre
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.On;

                // Replace the prefab's colliders with a box slightly smaller than the model.
                if (colliderHost != null)
                {
                    // Every collider in the prefab is removed, not only those under colliderHost.
                    foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true).ToArray())
                    {
                        Object.DestroyImmediate(collider);
                    }
                    BoxCollider box = colliderHost.gameObject.AddComponent<BoxCollider>();
                    Bounds b = mesh.bounds;
                    Vector3 parentScale = colliderHost.lossyScale;
                    // For example, bounds of 1×2×1 with scale 0.5 and host scale 1 give a box of
                    // 0.425×0.85×0.425.
                    box.size = new Vector3(
                        b.size.x * scale / parentScale.x,
                        b.size.y * scale / parentScale.y,
                        b.size.z * scale / parentScale.z) * 0.85f;
                    // The model rests on the root's position, so the box centre sits half its
                    // height above it.
                    box.center = colliderHost.InverseTransformPoint(
                        visualRoot.position + new Vector3(0f, b.size.y * scale * 0.5f, 0f));
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.LogError($"{name}: could not load world model '{key}', keeping the vanilla look. {ex}");
                return false;
            }
        }

        /// <summary>The vanilla prefab to take a material from.</summary>
        public static GameObject MaterialSource(string name)
        {
            return PrefabManager.Cache.GetPrefab<GameObject>(name);
        }
    }

    /// <summary>Hides the cooking-station anchor when an instance wakes.</summary>
    internal class HideCookVisual : MonoBehaviour
    {
        private void Awake()
        {
            // Runs on each spawned instance, while the prefab's own anchor stays active.
            Transform anchor = transform.Find("attach_cook");
            if (anchor != null)
            {
                anchor.gameObject.SetActive(false);
            }
        }
    }
}
