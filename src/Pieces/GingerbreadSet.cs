using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Yuletide.Pieces
{
    /// <summary>
    /// Festive build pieces. Each is cloned from a vanilla piece, keeping its colliders and
    /// snap points, and given a body from an embedded model.
    /// </summary>
    internal static class GingerbreadSet
    {
        /// <summary>
        /// Hammer category shared by every piece in the set, the gate included.
        /// </summary>
        public const string Tab = "Festive";

        public static void Register()
        {
            // Build walls, and the same walls with a window.
            Add("YuleGingerWall", "woodwall", "wall2x2", "gingerwall", Req("YuleGingerbread", 2), Req("Wood", 2));
            Add("YuleGingerWallHalf", "wood_wall_half", "wall2x1", "gingerwallhalf", Req("YuleGingerbread", 1), Req("Wood", 1));
            Add("YuleGingerWallSmall", "wood_wall_quarter", "wall1x1", "gingerwallsmall", Req("YuleGingerbread", 1), Req("Wood", 1));
            Add("YuleGingerWindowWall", "woodwall", "windowwall", "gingerwindow", Req("YuleGingerbread", 2), Req("Wood", 2), Req("Resin", 1));

            // Roofs and their ridges.
            Add("YuleGingerRoof26", "wood_roof", "roof26", "gingerroof26", Req("YuleGingerbread", 2), Req("YuleIcing", 1), Req("Wood", 1));
            Add("YuleGingerRoof45", "wood_roof_45", "roof45", "gingerroof45", Req("YuleGingerbread", 2), Req("YuleIcing", 1), Req("Wood", 1));
            Add("YuleGingerRidge26", "wood_roof_top", "ridge26", "gingerridge26", Req("YuleGingerbread", 2), Req("YuleIcing", 1), Req("Wood", 1));
            Add("YuleGingerRidge45", "wood_roof_top_45", "ridge45", "gingerridge45", Req("YuleGingerbread", 2), Req("YuleIcing", 1), Req("Wood", 1));

            // Floors, a stair and a beam, on the hardwood material.
            CoreWood(Add("YuleGingerFloor", "wood_floor", "floor2x2", "gingerfloor", Req("YuleGingerbread", 2), Req("RoundLog", 1)));
            CoreWood(Add("YuleGingerStair", "wood_stair", "stair", "gingerstair", Req("YuleGingerbread", 2), Req("RoundLog", 1)));
            CoreWood(Add("YuleGingerBeam", "wood_beam", "beam2", "gingerbeam", Req("YuleGingerbread", 2), Req("RoundLog", 1)));

            // Lampposts: the torch becomes a coloured lamp.
            Lamp(Add("YuleGumdropLampWall", "piece_walltorch", "lampwall", "gumdroplampwall",
                Req("YuleGumdrop", 1), Req("Resin", 2)), new Color(0.450f, 1f, 0.55f));
            Lamp(Add("YuleGumdropLampPost", "piece_groundtorch_wood", "lamppost", "gumdroplamppost",
                Req("YuleGumdrop", 1), Req("Resin", 2)), new Color(1f, 0.45f, 0.40f));

            // Fences, gates and posts.
            FenceColliders(Add("YuleCandyCaneFence", "wood_fence", "fence", "candycanefence", Req("YuleCandyCane", 2), Req("IronNails", 2)));
            AddGate(Req("YuleCandyCane", 6), Req("IronNails", 4), Req("YuleGingerbread", 2));
            Add("YuleCandyCanePillar", "woodiron_pole", "pillar", "candycanepillar", Req("YuleCandyCane", 2), Req("IronNails", 2));

            // Floor tiles, cut at the stonecutter from powdered sugar and stone.
            Add("YulePeppermintTile", "stone_floor_2x2", "peppertile", "peppermintfloor", CraftingStations.Stonecutter,
                Req("YuleSugar", 2), Req("Stone", 2));

            ConstructionSet.Register();
        }

        /// <summary>One build requirement, recovered on removal.</summary>
        internal static RequirementConfig Req(string item, int amount) => new RequirementConfig(item, amount, 0, true);

        /// <summary>
        /// Pieces without a named station are built at the workbench.
        /// </summary>
        private static CustomPiece Add(string name, string cloneFrom, string model, string key, params RequirementConfig[] reqs)
            => Add(name, cloneFrom, model, key, CraftingStations.Workbench, reqs);

        /// <summary>
        /// Clone a vanilla build piece, put the exported model in as its body, and register it
        /// into the hammer on the Festive tab at the given crafting station.
        /// </summary>
        internal static CustomPiece Add(string name, string cloneFrom, string model, string key, string station,
            params RequirementConfig[] reqs)
        {
            try
            {
                var config = new PieceConfig
                {
                    Name = "$piece_yule_" + key,
                    Description = "$piece_yule_" + key + "_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = Tab,
                    CraftingStation = station,
                    Requirements = reqs,
                };
                var piece = new CustomPiece(name, cloneFrom, config);
                // Add returns null here and on any exception. CoreWood, Lamp and FenceColliders
                // all accept a null piece.
                if (piece.PiecePrefab == null)
                {
                    Jotunn.Logger.LogError(name + ": vanilla piece " + cloneFrom + " not found");
                    return null;
                }
                // The body has to be in place before the icon is rendered, since the render draws
                // the prefab as it stands. Both happen before the piece is handed to PieceManager.
                PieceBody.Apply(piece.PiecePrefab, model);
                RenderIcon(piece);
                PieceManager.Instance.AddPiece(piece);
                LogSnapPoints(piece, cloneFrom);
                return piece;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError(name + ": could not add piece. " + e);
                return null;
            }
        }

        /// <summary>
        /// Logs the piece's snap points together with the piece it was cloned from.
        /// </summary>
        internal static void LogSnapPoints(CustomPiece piece, string cloneFrom)
        {
            // Without a prefab there is nothing to log.
            if (piece?.PiecePrefab == null) return;
            var xf = piece.PiecePrefab.transform;
            int count = 0;
            var points = new System.Collections.Generic.List<string>();
            for (int i = 0; i < xf.childCount; i++)
            {
                var child = xf.GetChild(i);
                if (!child.CompareTag("snappoint")) continue;
                count++;
                var p = child.localPosition;
                // Up to two decimals with trailing zeros dropped, for example (1,0.5,-1).
                points.Add(string.Format("({0:0.##},{1:0.##},{2:0.##})", p.x, p.y, p.z));
            }
            Jotunn.Logger.LogInfo(string.Format("{0}: {1} snap points (cloned from {2}): {3}",
                piece.PiecePrefab.name, count, cloneFrom, string.Join(" ", points)));
        }

        /// <summary>
        /// Renders the piece's hammer icon isometrically from its new body; on failure logs a
        /// warning and keeps the clone's icon.
        /// </summary>
        internal static void RenderIcon(CustomPiece piece)
        {
            try
            {
                var icon = RenderManager.Instance.Render(piece.PiecePrefab, RenderManager.IsometricRotation);
                // On a null render the clone's icon stays.
                if (icon != null) piece.Piece.m_icon = icon;
            }
            catch (Exception e)
            {
                // The prefab is assumed present here. Add only calls this after checking it.
                Jotunn.Logger.LogWarning("Could not render icon for " + piece.PiecePrefab.name + ": " + e.Message);
            }
        }

        /// <summary>Point a cloned piece at the hardwood material.</summary>
        private static void CoreWood(CustomPiece piece)
        {
            // A null piece leaves wnt null, so nothing changes.
            var wnt = piece?.PiecePrefab.GetComponent<WearNTear>();
            if (wnt != null) wnt.m_materialType = WearNTear.MaterialType.HardWood;
        }

        /// <summary>
        /// Make a cloned torch into a lamp: it burns forever and cannot be refuelled, the
        /// flame's particle and sound children are switched off and the light is coloured
        /// and steadied.
        /// </summary>
        private static void Lamp(CustomPiece piece, Color light)
        {
            if (piece == null) return;
            var prefab = piece.PiecePrefab;

            var fireplace = prefab.GetComponent<Fireplace>();
            if (fireplace != null)
            {
                fireplace.m_infiniteFuel = true;
                fireplace.m_canRefill = false;
                // With infinite fuel, starting full keeps a newly placed lamp lit.
                fireplace.m_startFuel = fireplace.m_maxFuel;
                // Zero interval and chance, together with no fire prefab, keep the lamp from
                // igniting anything around it.
                fireplace.m_igniteInterval = 0f;
                fireplace.m_igniteChance = 0f;
                fireplace.m_firePrefab = null;
                // An empty list plays no effect when fuel is added.
                fireplace.m_fuelAddedEffects = new EffectList();
            }

            // Keep only the light under _enabled: children carrying particles or sound go off.
            var enabledRoot = prefab.transform.Find("_enabled");
            if (enabledRoot == null)
            {
                Jotunn.Logger.LogWarning(prefab.name + ": no _enabled child, the lamp keeps the torch flame");
                return;
            }
            // The children are copied to an array first. Searching with includeInactive true means
            // a child that is already switched off still counts if it carries particles or sound.
            foreach (Transform child in enabledRoot.Cast<Transform>().ToArray())
            {
                if (child.GetComponentInChildren<ParticleSystem>(true) != null || child.GetComponentInChildren<AudioSource>(true) != null)
                    child.gameObject.SetActive(false);
            }
            foreach (var l in enabledRoot.GetComponentsInChildren<Light>(true))
            {
                l.color = light;
                // Every light under _enabled gets the same colour and intensity.
                l.intensity = 1.3f;
            }
            // The torch's LightFlicker shimmers like fire; the lamp burns steady.
            foreach (var flicker in enabledRoot.GetComponentsInChildren<LightFlicker>(true))
            {
                // A small intensity and zero movement keep the light steady in place.
                flicker.m_flickerIntensity = 0.02f;
                flicker.m_movement = 0f;
            }
        }

        /// <summary>
        /// Lay out the box colliders that are direct children of the cloned fence to fit the
        /// modelled fence: the first as the plank, the rest as posts.
        /// </summary>
        private static void FenceColliders(CustomPiece piece)
        {
            if (piece == null) return;
            var prefab = piece.PiecePrefab;
            var colliders = prefab.GetComponentsInChildren<BoxCollider>(true)
                .Where(c => c.transform != prefab.transform && c.transform.parent == prefab.transform)
                .Select(c => c.transform)
                .ToArray();
            void Lay(Transform t, Vector3 pos, Vector3 scale)
            {
                t.localPosition = pos;
                t.localRotation = Quaternion.identity;
                t.localScale = scale;
                var bc = t.GetComponent<BoxCollider>();
                // A zero centre and unit size make the transform's position and scale alone define
                // the box.
                bc.center = Vector3.zero;
                bc.size = Vector3.one;
            }
            // With fewer than two colliders there is nothing to lay out, and the clone's colliders
            // stay as they are.
            if (colliders.Length < 2)
            {
                Jotunn.Logger.LogWarning("YuleCandyCaneFence: expected 3 collider children, found " +
                    colliders.Length + "; keeping vanilla colliders");
                return;
            }
            // Because of the unit box set in Lay, scale alone sets the size. The plank spans x
            // from -1.1 to 0.9 and y from 0.225 to 0.975, and the post at x 0.9 spans y from -0.15
            // to 1.25.
            Lay(colliders[0], new Vector3(-0.1f, 0.6f, 0f), new Vector3(2.0f, 0.75f, 0.12f));
            Lay(colliders[1], new Vector3(0.9f, 0.55f, 0f), new Vector3(0.14f, 1.4f, 0.14f));
            // Any further colliders take the same place and size as the post.
            for (int i = 2; i < colliders.Length; i++)
                Lay(colliders[i], new Vector3(0.9f, 0.55f, 0f), new Vector3(0.14f, 1.4f, 0.14f));
        }

        /// <summary>
        /// Clone the wood gate: the gate post body goes on the prefab, and the swinging door
        /// child gets its own body so it keeps its hinge. Colliders come from the clone.
        /// </summary>
        private static void AddGate(params RequirementConfig[] reqs)
        {
            try
            {
                var config = new PieceConfig
                {
                    Name = "$piece_yule_candycanegate",
                    Description = "$piece_yule_candycanegate_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = Tab,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = reqs,
                };
                var piece = new CustomPiece("YuleCandyCaneGate", "wood_gate", config);
                var prefab = piece.PiecePrefab;
                // Find only matches a direct child named "door".
                var door = prefab.transform.Find("door");
                // The post body goes on first and hides every renderer under the whole prefab, the
                // door included. The door body is then added with hide false; in the other order,
                // hiding would also switch off the new door mesh.
                PieceBody.Apply(prefab, "gatepost", null, prefab.transform, true);
                // The door body is parented under the door child so it swings with the hinge.
                if (door != null) PieceBody.Apply(prefab, "gatedoor", door, null, false);
                else Jotunn.Logger.LogWarning("YuleCandyCaneGate: no 'door' child on wood_gate");

                RenderIcon(piece);
                PieceManager.Instance.AddPiece(piece);
                LogSnapPoints(piece, "wood_gate");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("YuleCandyCaneGate: could not add piece. " + e);
            }
        }
    }

    /// <summary>
    /// Gives a cloned piece prefab its new body: the exported mesh with its own textures.
    /// </summary>
    internal static class PieceBody
    {
        /// <summary>
        /// Optionally hides the existing renderers (those not under a light), then adds the
        /// model as a child of the given parent, on a copy of the prefab's piece material.
        /// A glow part is added too where one is embedded.
        /// </summary>
        public static void Apply(GameObject prefab, string model, Transform parent = null, Transform hideUnder = null, bool hide = true)
        {
            parent = parent ?? prefab.transform;
            // With hide false the existing renderers stay on and the model is only added.
            if (hide)
            {
                foreach (var r in (hideUnder ?? prefab.transform).GetComponentsInChildren<Renderer>(true))
                    if (r.GetComponentInParent<Light>() == null) r.enabled = false;
            }

            // Taken from the old body: the first opaque piece-shader material, else any material.
            var wood = prefab.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name.Contains("Piece")
                    && !m.name.ToLowerInvariant().Contains("alpha")
                    && (!m.HasProperty("_Mode") || m.GetFloat("_Mode") < 0.5f))
                ?? prefab.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);

            AddMesh(prefab, parent, model, wood, 0f);

            // An absent glow part is skipped.
            if (Yuletide.Util.EmbeddedAssets.Exists("piece_" + model + "_glow.ymsh.gz"))
                AddMesh(prefab, parent, model + "_glow", wood, 1.6f);
        }

        /// <summary>
        /// Resets a copied piece material's settings: texture tiling, metal, moss, value
        /// noise and tri-planar mapping, so the embedded textures show as painted.
        /// </summary>
        internal static void SetUpPieceMaterial(Material mat)
        {
            // Scale 1 and offset 0 make the embedded UVs map the texture exactly once.
            foreach (var key in new[] { "_MainTex", "_BumpMap", "_MetallicTex", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
                if (mat.HasProperty(key)) { mat.SetTextureScale(key, Vector2.one); mat.SetTextureOffset(key, Vector2.zero); }
            if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", null);
            if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_MetallicAlphaGloss", 0f);
            SetFloat(mat, "_Glossiness", 0.2f);
            SetFloat(mat, "_GlossMapScale", 1f);
            SetFloat(mat, "_BumpScale", 1f);
            SetFloat(mat, "_MossAlpha", 0f);
            SetFloat(mat, "_ValueNoise", 0f);
            SetFloat(mat, "_ValueNoiseVertex", 0f);
            SetFloat(mat, "_TriplanarMap", 0f);
            SetFloat(mat, "_UVSec", 0f);
            SetFloat(mat, "_TwoSidedNormals", 0f);
            SetFloat(mat, "_OcclusionStrength", 1f);
            // Culling is set to back faces only.
            SetFloat(mat, "_Cull", (float)CullMode.Back);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_MetalColor")) mat.SetColor("_MetalColor", Color.white);
        }

        private static void SetFloat(Material m, string name, float value)
        {
            if (m.HasProperty(name)) m.SetFloat(name, value);
        }

        private static void AddMesh(GameObject prefab, Transform parent, string model, Material source, float glow)
        {
            // For prefab "YuleGingerWall" and model "wall2x2", the mesh is named
            // "YuleGingerWall_wall2x2_mesh".
            string baseName = prefab.name + "_" + model;
            var mesh = Yuletide.Util.EmbeddedAssets.LoadMesh("piece_" + model + ".ymsh.gz", baseName + "_mesh");
            var albedo = Yuletide.Util.EmbeddedAssets.LoadTexture("piece_" + model + "_albedo.jpg", baseName + "_albedo", false);
            // The source is copied, so the borrowed vanilla material shared by other pieces is
            // left unchanged.
            var mat = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            mat.name = baseName + "_mat";
            // The pillar only drops its tint and metal; every other piece gets the full reset.
            if (model == "pillar")
            {
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", null);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            }
            else
            {
                SetUpPieceMaterial(mat);
            }
            mat.mainTexture = albedo;
            // Use the embedded normal map where there is one, else clear the borrowed one.
            if (mat.HasProperty("_BumpMap"))
            {
                string normalRes = "piece_" + model + "_normal.jpg";
                if (Yuletide.Util.EmbeddedAssets.Exists(normalRes))
                {
                    mat.SetTexture("_BumpMap", Yuletide.Util.EmbeddedAssets.LoadTexture(normalRes, baseName + "_normal", true));
                    // Without this keyword the shader variant that samples the normal map is not
                    // used.
                    mat.EnableKeyword("_NORMALMAP");
                }
                else mat.SetTexture("_BumpMap", null);
            }
            // The glow part emits its own albedo; other parts emit nothing.
            if (glow > 0f && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", albedo);
                // With glow 1.6 the colour is (1.6, 1.6, 1.6, 1.6), so the albedo is emitted
                // brighter than it is painted.
                mat.SetColor("_EmissionColor", Color.white * glow);
            }
            else if (mat.HasProperty("_EmissionColor"))
            {
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
                // Black emission stops any glow carried over from the borrowed material.
                mat.SetColor("_EmissionColor", Color.black);
            }
            var go = new GameObject("YulePieceBody_" + model) { layer = prefab.layer };
            // Passing false keeps an identity local transform, so the body sits at the parent's
            // origin as exported.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
        }
    }
}
