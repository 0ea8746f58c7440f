using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items.Armor;
using Yuletide.Util;

namespace Yuletide.Items
{
    /// <summary>
    /// The Santa set's hat and belt, both cloned from vanilla items (HelmetBronze and BeltStrength)
    /// and joined to the Santa armour set.
    /// 
    /// The hat takes a 3D model; if that fails it is fitted onto the base helmet's 'attach' child
    /// instead. The belt takes its model on the attach point and a skinned model; if the skinned model
    /// can't be applied, the belt is tinted a dark red.
    /// </summary>
    internal static class SantaGear
    {
        /// <summary>
        /// Item and prefab name of the hat, used by Jotunn and by other code that looks the item
        /// up.
        /// </summary>
        public const string Hat = "YuleSantaHat";
        public const string Belt = "YuleSantaBelt";

        // Placement of the worn hat, from the BepInEx config file.
        internal static ConfigEntry<Vector3> WornOffset;
        internal static ConfigEntry<Vector3> WornRotation;
        internal static ConfigEntry<float> WornScale;

        public static void BindConfig(ConfigFile config)
        {
            WornOffset = config.Bind("Santa hat (worn)", "Offset", new Vector3(0f, 0.02f, 0f),
                "Position of the worn Santa hat relative to the helmet attach point, in metres. Re-equip to see changes.");
            WornRotation = config.Bind("Santa hat (worn)", "Rotation", Vector3.zero,
                "Extra rotation of the worn Santa hat (degrees, x/y/z). Re-equip to see changes.");
            WornScale = config.Bind("Santa hat (worn)", "Scale", 1f,
                "Size multiplier of the worn Santa hat.");
        }

        public static void Register()
        {
            AddHat();
            AddBelt();
        }

        private static void AddHat()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_santahat",
                Description = "$item_yule_santahat_desc",
            };
            var item = new CustomItem(Hat, "HelmetBronze", config);

            var shared = item.ItemDrop.m_itemData.m_shared;
            // The armour, weight and quality values replace the ones inherited from HelmetBronze.
            shared.m_armor = 18f;
            shared.m_armorPerLevel = 2f;
            shared.m_weight = 0.5f;
            shared.m_maxQuality = 1;
            // Frost-resistant rather than inheriting the bronze helmet's modifiers.
            shared.m_damageModifiers = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant },
            };
            ArmorSets.Join(shared, "YuleSetSanta");
            // Cleared so the hat brings no equip effect over from its base item.
            shared.m_equipStatusEffect = null;
            shared.m_value = 0;

            // Swap in the 3D hat; if that fails, fit the model onto the worn helmet instead.
            if (!ArmorModel.Apply(item, "santahat", true, 1.5f))
            {
                // Player wearer, so the configured worn offset, rotation and scale apply to this
                // hat.
                FitWornHat(item.ItemPrefab, "santahat", Hat, HatFit.Wearer.Player);
            }

            TryRenderIcon(item);
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Swaps <paramref name="itemPrefab"/>'s base helmet for a 3D hat model: every renderer under
        /// its 'attach' child is hidden and the model is parented there through a <see cref="HatFit"/>,
        /// sized to the measured head's width times <paramref name="widthFactor"/> and placed
        /// <paramref name="brimAt"/> of the way up the head.
        /// </summary>
        internal static bool FitWornHat(GameObject itemPrefab, string key, string who,
            HatFit.Wearer which, float widthFactor = 1.05f, float brimAt = 0.25f)
        {
            var attach = itemPrefab.transform.Find("attach");
            if (attach == null)
            {
                Jotunn.Logger.LogWarning($"{who}: no 'attach' child on the base helmet, the worn hat keeps the helmet look");
                return false;
            }

            // The head's bounds in attach space, from the corners of every mesh under it.
            bool anyMesh = false;
            // Seeded from the first corner rather than encapsulated into the default bounds, which
            // would always pull the zero origin into the head box.
            Bounds head = new Bounds();
            foreach (var mf in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                // Each bit of i picks the min or max side on one axis, giving the box's 8 corners.
                // They are taken through the mesh's own transform into attach space, so rotated or
                // scaled child meshes are measured as they sit.
                for (int i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = attach.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!anyMesh)
                    {
                        head = new Bounds(p, Vector3.zero);
                        anyMesh = true;
                    }
                    else
                    {
                        head.Encapsulate(p);
                    }
                }
            }

            // Mesh and texture first (no scene objects to clean up on failure)...
            Mesh mesh;
            Material mat;
            try
            {
                mesh = ResourceBody.LoadMesh(key, who + "_worn");
                mat = ResourceBody.MakeMaterial(itemPrefab, key, who + "_worn", 0f);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError($"{who}: could not load hat model '{key}', keeping the helmet look. {e}");
                return false;
            }

            // ...then the swap.
            foreach (var r in attach.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            Jotunn.Logger.LogInfo($"{who}: base helmet bounds in attach space: centre {head.center}, size {head.size}");

            var holder = new GameObject("YuleHatWorn_" + key);
            // Same layer as the helmet, so the hat is drawn wherever the helmet would be.
            holder.layer = attach.gameObject.layer;
            holder.transform.SetParent(attach, false);
            var fit = holder.AddComponent<HatFit>();
            var size = mesh.bounds.size;
            // With no mesh under attach, the hat gets a 0.3 width and sits at the attach origin.
            float targetWidth = anyMesh
                ? Mathf.Max(head.size.x, head.size.z) * widthFactor : 0.3f;
            // Example: head 0.24 wide with factor 1.05 gives 0.252; a model 0.5 wide gives 0.504
            // before the attach-scale division. The 0.0001 floors keep a flat model or zero scale
            // from dividing by zero.
            fit.BaseScale = targetWidth / Mathf.Max(0.0001f, Mathf.Max(size.x, size.z))
                / Mathf.Max(0.0001f, attach.lossyScale.y);
            // The brim sits brimAt of the way up the measured head.
            fit.BasePosition = anyMesh
                ? new Vector3(head.center.x, head.min.y + head.size.y * brimAt, head.center.z)
                : Vector3.zero;
            fit.Which = which;

            var body = new GameObject("model") { layer = holder.layer };
            body.transform.SetParent(holder.transform, false);
            // Moves the model so the centre of its lowest face sits at the holder origin, which
            // BasePosition puts at the brim height.
            body.transform.localPosition = new Vector3(-mesh.bounds.center.x, -mesh.bounds.min.y, -mesh.bounds.center.z);
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return true;
        }

        private static void AddBelt()
        {
            var config = new ItemConfig
            {
                Name = "$item_yule_santabelt",
                Description = "$item_yule_santabelt_desc",
            };
            var item = new CustomItem(Belt, "BeltStrength", config);

            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_value = 0;
            shared.m_maxQuality = 1;

            // Its own equip effect: adds 50 to max carry weight.
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = "SE_YuleSantaBelt";
            effect.m_name = "$item_yule_santabelt";
            effect.m_tooltip = "$se_yule_santabelt_tooltip";
            // Runs before TryRenderIcon, so this is still the belt's inherited icon, or null if it
            // has none.
            effect.m_icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            effect.m_addMaxCarryWeight = 50f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            shared.m_equipStatusEffect = effect;
            ArmorSets.Join(shared, "YuleSetSanta");

            // Model on the attach point and the skinned model; without the skinned model the worn
            // 'attach_skin' is tinted, or the whole prefab if neither model took.
            var collarRed = new Color(0.12f, 0.08f, 0.06f);
            // Kept so a failed skinned model tints the whole prefab only when the attach model
            // also failed.
            bool onAttach = ResourceBody.ApplyToAttach(item.ItemPrefab, "santabelt", 1.1f, 0f);
            if (!ArmorModel.ApplySkinned(item.ItemPrefab, null, "arm_santabelt", 1.5f))
            {
                // A found skinned part is the only thing tinted, even if the attach model took.
                var skin = item.ItemPrefab.transform.Find("attach_skin");
                if (skin != null)
                {
                    Tint.Apply(skin.gameObject, collarRed);
                }
                else if (!onAttach)
                {
                    Tint.Apply(item.ItemPrefab, collarRed);
                }
            }
            // Icon after all the placement work, so it reflects the custom look.
            TryRenderIcon(item);

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Renders an icon for <paramref name="item"/>. Best effort: keeps the cloned item's
        /// inherited icon if rendering fails.
        /// </summary>
        private static void TryRenderIcon(CustomItem item)
        {
            try
            {
                var icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
                if (icon != null)
                {
                    // A null render leaves the inherited icon in place.
                    item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning($"Could not render icon for {item.ItemPrefab.name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Places a worn hat model from its base placement, adding the configured offset, rotation and
    /// scale when worn by the player.
    /// </summary>
    internal class HatFit : MonoBehaviour
    {
        public enum Wearer { Player, Santa, Plain }
        /// <summary>
        /// Only Player takes the config values; Santa and Plain use the base placement alone.
        /// </summary>
        public Wearer Which;
        public float BaseScale = 1f;
        public Vector3 BasePosition;

        private void Start()
        {
            var offset = Vector3.zero;
            var rotation = Vector3.zero;
            var scale = 1f;
            // WornOffset is null until BindConfig runs; the hat then takes its base placement with
            // no extras.
            if (Which == Wearer.Player && SantaGear.WornOffset != null)
            {
                offset = SantaGear.WornOffset.Value;
                rotation = SantaGear.WornRotation.Value;
                scale = SantaGear.WornScale.Value;
            }

            transform.localPosition = BasePosition + offset;
            // The configured rotation replaces, rather than adds to, the holder's rotation, which
            // FitWornHat leaves at identity.
            transform.localRotation = Quaternion.Euler(rotation);
            // The configured scale multiplies BaseScale; 0.5 halves the fitted size.
            transform.localScale = Vector3.one * BaseScale * scale;
        }
    }
}
