using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Items.Weapons
{
    /// <summary>
    /// Puts an item's own embedded model on a cloned item: "&lt;Prefix&gt;&lt;key&gt;.ymsh.gz" with
    /// its "_albedo", optional "_normal" and "_emit" textures and an optional "_icon". A rigid model
    /// becomes the child "YuleWeaponModel" of the item's attach point, the vanilla meshes there
    /// hidden; a skinned one is bound to the skeleton under "attach_skin" by FistSkin. Returns
    /// false, leaving the item's vanilla look, when the model is not embedded or cannot be used.
    /// </summary>
    internal static class WeaponModel
    {
        /// <summary>How one item wears its model. The defaults suit a rigid weapon.</summary>
        internal class Options
        {
            /// <summary>The file stem is Prefix + key, so "wpn_" + "hamclub" gives wpn_hamclub.</summary>
            public string Prefix = "wpn_";
            /// <summary>
            /// Appended to the stem for the rigid mesh. With Skinned set, that mesh is only the
            /// dropped look, for example "_ground".
            /// </summary>
            public string MeshSuffix = "";
            /// <summary>The held look is the stem's "_skin" mesh, bound to "attach_skin".</summary>
            public bool Skinned;
            /// <summary>Path under the prefab root where the rigid model goes.</summary>
            public string Parent = "attach";
            public Quaternion LocalRotation = Quaternion.identity;
            public Vector3 LocalScale = Vector3.one;
            /// <summary>
            /// Where the swing trail starts and ends, in the model's space. Left unset, the trail
            /// keeps the base weapon's anchors.
            /// </summary>
            public Vector3? TrailBase;
            public Vector3? TrailTip;
            /// <summary>A point light on the model when above 0.</summary>
            public float LightRange;
            public float LightIntensity = 1f;
            public Color LightColor = Color.white;
            public Vector3 LightPosition;
            /// <summary>Strength of the "_emit" texture's glow, when the model ships one.</summary>
            public float EmissionStrength = 1.5f;
        }

        private static readonly Options Default = new Options();

        public static bool Apply(CustomItem item, string key, Options opt = null)
        {
            opt ??= Default;
            GameObject prefab = item?.ItemPrefab;
            if (prefab == null) return false;
            string who = prefab.name;
            string stem = opt.Prefix + key;
            // An absent model is not an error: the caller keeps or dresses the vanilla look and
            // says so itself.
            string meshFile = stem + opt.MeshSuffix + ".ymsh.gz";
            if (opt.Skinned ? !EmbeddedAssets.Exists(stem + "_skin.ymsh.gz") : !EmbeddedAssets.Exists(meshFile))
                return false;
            try
            {
                bool applied = opt.Skinned ? ApplySkinned(prefab, stem, meshFile, opt) : ApplyRigid(prefab, stem, meshFile, opt);
                // The icon shows the new look, so it is made only once the model is on.
                if (applied) SetIcon(item, stem);
                return applied;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError($"{who}: could not load weapon model '{stem}', keeping the vanilla look. {e}");
                return false;
            }
        }

        private static bool ApplyRigid(GameObject prefab, string stem, string meshFile, Options opt)
        {
            string who = prefab.name;
            Transform parent = prefab.transform.Find(opt.Parent);
            if (parent == null)
            {
                Jotunn.Logger.LogWarning($"{who}: no '{opt.Parent}' child, keeping the vanilla look");
                return false;
            }
            // Both load before anything is hidden, so a failure leaves the prefab as it was.
            Mesh mesh = EmbeddedAssets.LoadMesh(meshFile, who + "_mesh");
            Material material = MakeMaterial(parent, stem, who, opt.EmissionStrength);
            if (material == null) return false;

            // Only mesh renderers are hidden; particles and trails under the attach point stay.
            foreach (Renderer r in parent.GetComponentsInChildren<Renderer>(true))
                if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;

            // The model's own origin is the grip, so it sits at the attach point as it is.
            var model = new GameObject("YuleWeaponModel") { layer = parent.gameObject.layer };
            model.transform.SetParent(parent, false);
            model.transform.localRotation = opt.LocalRotation;
            model.transform.localScale = opt.LocalScale;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            if (opt.TrailBase.HasValue && opt.TrailTip.HasValue)
                Trail(prefab, model.transform, opt.TrailBase.Value, opt.TrailTip.Value);

            if (opt.LightRange > 0f)
            {
                var go = new GameObject("YuleWeaponLight") { layer = parent.gameObject.layer };
                go.transform.SetParent(model.transform, false);
                go.transform.localPosition = opt.LightPosition;
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = opt.LightColor;
                light.range = opt.LightRange;
                light.intensity = opt.LightIntensity;
                light.shadows = LightShadows.None;
            }
            return true;
        }

        /// <summary>
        /// Anchors "_trail_base" and "_trail_tip" on the model. The game's swing trail keeps its
        /// two ends in the private fields _base and _tip; every trail on the item is pointed at the
        /// new anchors, so the streak follows the new blade. Bases without a trail (Club) just
        /// carry the anchors.
        /// </summary>
        private static void Trail(GameObject prefab, Transform model, Vector3 baseAt, Vector3 tipAt)
        {
            Transform Anchor(string name, Vector3 at)
            {
                var t = new GameObject(name).transform;
                t.SetParent(model, false);
                t.localPosition = at;
                return t;
            }
            Transform b = Anchor("_trail_base", baseAt), tip = Anchor("_trail_tip", tipAt);
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c.GetType().Name != "MeleeWeaponTrail") continue;
                var tv = Traverse.Create(c);
                if (tv.Field("_base").FieldExists()) tv.Field("_base").SetValue(b);
                if (tv.Field("_tip").FieldExists()) tv.Field("_tip").SetValue(tip);
            }
        }

        /// <summary>
        /// The skinned mesh is bound to the skeleton under attach_skin. The rigid mesh, when there
        /// is one, replaces the dropped look, its lowest point on the prefab root.
        /// </summary>
        private static bool ApplySkinned(GameObject prefab, string stem, string meshFile, Options opt)
        {
            string who = prefab.name;
            Transform skin = prefab.transform.Find("attach_skin");
            if (skin == null)
            {
                Jotunn.Logger.LogWarning($"{who}: no attach_skin, keeping the vanilla look");
                return false;
            }
            Material material = MakeMaterial(skin, stem, who, opt.EmissionStrength);
            if (material == null || !FistSkin.Apply(prefab, stem, material)) return false;

            if (opt.MeshSuffix.Length > 0 && EmbeddedAssets.Exists(meshFile))
            {
                Mesh mesh = EmbeddedAssets.LoadMesh(meshFile, who + "_ground");
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    if (!mr.transform.IsChildOf(skin)) mr.enabled = false;
                var ground = new GameObject("YuleWeaponGround") { layer = prefab.layer };
                ground.transform.SetParent(prefab.transform, false);
                ground.AddComponent<MeshFilter>().sharedMesh = mesh;
                ground.AddComponent<MeshRenderer>().sharedMaterial = material;
                // Centred on the root in x and z, resting on it in y.
                ground.transform.localPosition = new Vector3(
                    -mesh.bounds.center.x, -mesh.bounds.min.y, -mesh.bounds.center.z);
            }
            return true;
        }

        /// <summary>
        /// A copy of the first material under <paramref name="root"/> (the Standard shader when
        /// there is none) carrying the stem's textures: albedo, normal map when embedded, and a
        /// glow of <paramref name="emission"/> from its "_emit" texture when embedded. Null, with
        /// nothing changed, when the stem has no albedo.
        /// </summary>
        public static Material MakeMaterial(Transform root, string stem, string who, float emission)
        {
            string albedoFile = TextureFile(stem + "_albedo");
            if (albedoFile == null) return null;
            Texture2D albedo = EmbeddedAssets.LoadTexture(albedoFile, who + "_albedo");

            Renderer src = root.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(r => !(r is ParticleSystemRenderer) && r.sharedMaterial != null);
            var mat = src != null ? new Material(src.sharedMaterial) : new Material(Shader.Find("Standard"));
            mat.name = who + "_mat";
            mat.mainTexture = albedo;
            // The new textures fit the new mesh's UVs, so the copied tiling goes.
            foreach (string tex in new[] { "_MainTex", "_BumpMap" })
            {
                if (mat.HasProperty(tex))
                {
                    mat.SetTextureScale(tex, Vector2.one);
                    mat.SetTextureOffset(tex, Vector2.zero);
                }
            }
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

            string normalFile = TextureFile(stem + "_normal");
            if (mat.HasProperty("_BumpMap") && normalFile != null)
            {
                mat.SetTexture("_BumpMap", EmbeddedAssets.LoadTexture(normalFile, who + "_normal", linear: true));
                mat.EnableKeyword("_NORMALMAP");
            }
            else if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", null);
                mat.DisableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);

            string emitFile = TextureFile(stem + "_emit");
            if (emitFile != null && emission > 0f && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionMap"))
                    mat.SetTexture("_EmissionMap", EmbeddedAssets.LoadTexture(emitFile, who + "_emit"));
                mat.SetColor("_EmissionColor", Color.white * emission);
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                // Any glow inherited from the copied material is switched off.
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                mat.DisableKeyword("_EMISSION");
            }
            return mat;
        }

        /// <summary>
        /// The stem's "_icon" image when one is embedded, else an icon rendered from the prefab as
        /// it looks now. A failure only costs the icon: the base item's stays.
        /// </summary>
        public static void SetIcon(CustomItem item, string stem)
        {
            try
            {
                Sprite icon;
                string iconFile = TextureFile(stem + "_icon");
                if (iconFile != null)
                {
                    Texture2D tex = EmbeddedAssets.LoadTexture(iconFile, item.ItemPrefab.name + "_icon");
                    icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                else
                {
                    icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                }
                if (icon != null) item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Could not make icon for {item.ItemPrefab.name}: {e.Message}");
            }
        }

        /// <summary>The embedded file for a texture name, PNG before JPEG, or null.</summary>
        private static string TextureFile(string name)
        {
            if (EmbeddedAssets.Exists(name + ".png")) return name + ".png";
            if (EmbeddedAssets.Exists(name + ".jpg")) return name + ".jpg";
            return null;
        }
    }
}
