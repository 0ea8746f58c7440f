/*
 * Builds three cultivator plants at registration by cloning stock prefabs and swapping in custom
 * models, items, materials and drops. Each crop step first looks its items up by name and quietly
 * stops if one is missing, so the beet crop depends on the beet items being added earlier in the
 * same Register call. Each crop pairs a pickable prefab with a sapling piece whose Plant grows
 * into it, while the chestnut sapling grows into a cloned beech that carries a ChestnutBurrFall
 * component. At play time that component drops loose-chestnut pickables near each tree, throttled
 * by a timestamp kept in the tree's network data.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Items.Food
{
    /// <summary>
    /// Yule crops for the cultivator: beets grown from beet seeds (boiled down into sugar at the cauldron),
    /// candy canes grown from candy canes, and a sweet chestnut sapling that grows into a chestnut tree.
    /// </summary>
    internal static class Plantables
    {
        public const string Beet = "YuleBeet";
        public const string BeetSeeds = "YuleBeetSeeds";
        public const string ChestnutSapling = "YuleSapling_Chestnut";
        public const string ChestnutTree = "YuleChestnutTree";

        /// <summary>
        /// Biome masks handed to each sapling's Plant.m_biome; the beet uses the turnip set and the
        /// candy cane the carrot set, as the translated descriptions state.
        /// </summary>
        private const Heightmap.Biome BeechBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        private const Heightmap.Biome CarrotBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands;
        private const Heightmap.Biome TurnipBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Swamp | Heightmap.Biome.AshLands | Heightmap.Biome.Mistlands;

        /// <summary>Loose chestnuts shed by a chestnut tree; prefab "YulePickable_ChestnutFallen".</summary>
        public const string ChestnutFallen = "YulePickable_ChestnutFallen";
        public const string CandyCaneSapling = "sapling_yulecandycane";
        public const string CandyCaneCrop = "YulePickable_CandyCane";
        public const string BeetSapling = "sapling_yulebeet";
        public const string BeetCrop = "YulePickable_Beet";

        public static void Register()
        {
            // Order matters: AddBeetCrop resolves Beet and BeetSeeds through Item(), so
            // AddBeetItems must run before it.
            PlantTranslations.Register();
            AddBeetItems();
            AddCandyCaneCrop();
            AddBeetCrop();
            AddChestnutTree();
        }

        private static void AddBeetItems()
        {
            YuleFood.Item(Beet, "Turnip", "beet", 0.18f, ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f);
            YuleFood.Item(BeetSeeds, "TurnipSeeds", "beetseeds", 0.1f, ItemDrop.ItemData.ItemType.Consumable, 100, 0.1f);
            // Three beets make two YuleSugar at a level-1 cauldron.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_YuleSugar_FromBeets", Item = "YuleSugar", Amount = 2,
                CraftingStation = "piece_cauldron", MinStationLevel = 1,
                Requirements = new[] { YuleFood.R(Beet, 3) }
            }));
        }

        private static void AddBeetCrop()
        {
            var item = Item(Beet);
            var seeds = Item(BeetSeeds);
            // Without both items there is nothing to grow or drop, so the whole beet crop is
            // skipped, sapling included.
            if (item == null || seeds == null) { return; }
            var crop = Crop(BeetCrop, "Pickable_Turnip", item, 2, "food_beet_ready");
            if (crop == null) { return; }
            // Every pick also yields one stack of 1–2 seeds beside the 2 beets, since there is
            // exactly one entry, with min and max both 1 and a chance of 1.
            crop.GetComponent<Pickable>().m_extraDrops = new DropTable
            {
                m_drops = new List<DropTable.DropData> { new DropTable.DropData { m_item = seeds, m_stackMin = 1, m_stackMax = 2, m_weight = 1f } },
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = true
            };
            CropSapling(BeetSapling, "sapling_turnip", "$piece_sapling_yulebeet", BeetSeeds, crop, TurnipBiomes, "food_beet_sprout", "food_beet_half");
        }

        private static void AddCandyCaneCrop()
        {
            var item = Item("YuleCandyCane");
            if (item == null) { return; }
            var crop = Crop(CandyCaneCrop, "Pickable_Carrot", item, 3, "food_candycane_ready");
            if (crop == null) { return; }
            CropSapling(CandyCaneSapling, "sapling_carrot", "$piece_sapling_yulecandycane", "YuleCandyCane",
                crop, CarrotBiomes, "food_candycane_sprout", "food_candycane_half");
        }

        /// <summary>
        /// The chestnut has no separate crop: the sapling grows into a full tree, and nuts come
        /// from felling it and from the burr fall.
        /// </summary>
        private static void AddChestnutTree()
        {
            var nut = Item("YuleChestnut");
            if (nut == null) { return; }
            var barkMesh = ResourceBody.LoadMesh("food_chestnuttree_bark", "YuleChestnutTree_bark");
            var leafMesh = ResourceBody.LoadMesh("food_chestnuttree_leaves", "YuleChestnutTree_leaves");
            var saplingBarkMesh = ResourceBody.LoadMesh("food_chestnutsapling_bark", "YuleSapling_Chestnut_bark");
            var saplingLeafMesh = ResourceBody.LoadMesh("food_chestnutsapling_leaves", "YuleSapling_Chestnut_leaves");
            var bark = Util.EmbeddedAssets.LoadTexture("res_food_chestnutbark_albedo.jpg", "yule_chestnut_bark", false);
            var barkNormal = Util.EmbeddedAssets.LoadTexture("res_food_chestnutbark_normal.jpg", "yule_chestnut_bark_n", true);
            var leaf = Util.EmbeddedAssets.LoadTexture("res_food_chestnutleaves_albedo.png", "yule_chestnut_leaves", false);
            // Repeat wrap lets bark UVs outside 0–1 tile the bark textures instead of smearing the
            // edge texels.
            bark.wrapMode = TextureWrapMode.Repeat;
            barkNormal.wrapMode = TextureWrapMode.Repeat;

            // loose chestnuts where the tree has shed them
            var fallen = PrefabManager.Instance.CreateClonedPrefab(ChestnutFallen, "Pickable_Carrot");
            if (fallen != null)
            {
                var fallenPick = fallen.GetComponent<Pickable>();
                fallenPick.m_itemPrefab = nut;
                fallenPick.m_amount = 2;
                fallenPick.m_respawnTimeMinutes = 0;
                fallenPick.m_hideWhenPicked = null;
                // Replaces whatever extra drops the cloned carrot pickable carried, so a pile
                // yields only its 2 chestnuts.
                fallenPick.m_extraDrops = new DropTable { m_drops = new List<DropTable.DropData>(), m_dropMin = 0, m_dropMax = 0, m_dropChance = 1f };
                FoodBody.SetWorldModel(fallen, fallen.transform, "food_chestnutpatch", 0.75f, FoodBody.MaterialSource("Raspberry"), null, fallen.transform);
                PrefabManager.Instance.AddPrefab(fallen);
            }

            var treeProto = PrefabManager.Instance.CreateClonedPrefab(ChestnutTree, "Beech1");
            if (treeProto == null) { return; }
            // The beech's first renderer serves only as a material template; VegetationMaterial
            // picks its bark and leaf materials by name.
            var beechRend = treeProto.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
            var barkMat = VegetationMaterial(beechRend, "bark", bark, barkNormal, "yule_chestnut_bark");
            var leafMat = VegetationMaterial(beechRend, "leaf", leaf, null, "yule_chestnut_leaf");
            // Leaves become submesh 0 and bark submesh 1, which is why the material arrays below
            // list the leaf material first.
            var combined = Combine(ChestnutTree, leafMesh, barkMesh);
            foreach (var filter in treeProto.GetComponentsInChildren<MeshFilter>(true))
            {
                var r = filter.GetComponent<MeshRenderer>();
                if (r == null) { continue; }
                filter.sharedMesh = combined;
                r.sharedMaterials = new[] { leafMat, barkMat };
            }
            foreach (var cap in treeProto.GetComponentsInChildren<MeshCollider>(true))
            {
                // Colliders get the bark mesh alone, so the trunk and branches stay solid and the
                // foliage does not.
                cap.sharedMesh = barkMesh;
            }

            var log = treeProto.transform.Find("log_spawnp");
            // Moves the point where the felled log appears to 7.5 units above the tree origin.
            if (log != null) { log.localPosition = new Vector3(0, 7.5f, 0); }

            var destroy = treeProto.GetComponent<TreeBase>();
            if (destroy != null)
            {
                var drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData { m_item = nut, m_stackMin = 2, m_stackMax = 4, m_weight = 1f }
                };
                var resin = PrefabManager.Cache.GetPrefab<GameObject>("Resin");
                if (resin != null)
                {
                    drops.Add(new DropTable.DropData { m_item = resin, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
                }
                destroy.m_dropWhenDestroyed = new DropTable
                {
                    m_drops = drops, m_dropMin = drops.Count, m_dropMax = drops.Count, m_dropChance = 1f, m_oneOfEach = true
                };
            }
            // only a tree with a loose-chestnut prefab to drop gets the burr fall
            if (fallen != null)
            {
                // ChestnutBurrFall finds the pile prefab by name at run time, so adding it without
                // that prefab would leave it with nothing to spawn.
                treeProto.AddComponent<ChestnutBurrFall>();
            }
            PrefabManager.Instance.AddPrefab(treeProto);

            const string SaplingName = ChestnutSapling;
            const string clone = "Beech_Sapling";
            PieceConfig info = new PieceConfig
            {
                Name = "$piece_sapling_yulechestnut",
                Description = "$piece_sapling_yulechestnut_desc",
                PieceTable = PieceTables.Cultivator,
                Requirements = new[] { new RequirementConfig("YuleChestnut", 1, 0, false) }
            };
            var piece = new CustomPiece(SaplingName, clone, info);
            var sapling = piece.PiecePrefab;
            var plant = sapling.GetComponent<Plant>();
            plant.m_name = "$piece_sapling_yulechestnut";
            // The sapling grows into the registered tree prefab itself, so the tree's materials,
            // drops and burr fall come with it.
            plant.m_grownPrefabs = new[] { treeProto };
            plant.m_growTime = 3000;
            plant.m_growTimeMax = 5000;
            plant.m_minScale = 0.8f;
            plant.m_maxScale = 1.2f;
            plant.m_growRadius = 2f;
            // Unlike the beet and candy cane, the chestnut sapling can go on any ground within the
            // beech biomes.
            plant.m_needCultivatedGround = false;
            plant.m_biome = BeechBiomes;

            // smaller full-tree body on each health visual, in place of the hidden stock foliage
            var saplingTree = Combine(SaplingName, saplingLeafMesh, saplingBarkMesh);
            foreach (string gate in new[] { "healthy", "unhealthy" })
            {
                var stage = Child(sapling, gate);
                if (stage == null) { continue; }
                // Taken before the renderers are disabled so the stock material can still serve as
                // the template.
                var stock = stage.GetComponentInChildren<MeshRenderer>(true);
                // Stock renderers are only disabled, not deactivated, so the stage objects the
                // Plant toggles between stay in place.
                foreach (var original in stage.GetComponentsInChildren<Renderer>(true)) { original.enabled = false; }
                var body = new GameObject("YuleSaplingBody") { layer = stage.layer };
                body.transform.SetParent(stage.transform, false);
                var parent = stage.transform.lossyScale;
                // Dividing by the parent's world scale cancels it, leaving a world size of 0.55
                // whatever the stage is scaled to: a parent at 0.5 gives a local scale of 1.1, and
                // 1.1 × 0.5 = 0.55.
                body.transform.localScale = new Vector3(1f / parent.x, 1f / parent.y, 1f / parent.z) * 0.55f;
                body.AddComponent<MeshFilter>().sharedMesh = saplingTree;
                var rend = body.AddComponent<MeshRenderer>();
                var barkMatS = VegetationMaterial(stock, "bark", bark, barkNormal, "yule_chestnut_sapling_bark");
                // The gate name in the leaf material name keeps the healthy and unhealthy copies
                // apart.
                var leafMatS = VegetationMaterial(stock, "leaf", leaf, null, "yule_chestnut_sapling_leaf_" + gate);
                rend.sharedMaterials = new[] { leafMatS, barkMatS };
            }

            // When rendering the sapling fails, the chestnut item's first icon is used instead.
            piece.Piece.m_icon = RenderPieceIcon(sapling) ?? nut.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            PieceManager.Instance.AddPiece(piece);
            Jotunn.Logger.LogInfo("Yuletide plants: chestnut sapling -> chestnut tree registered");
        }

        /// <summary>
        /// Prefers an item registered through ItemManager and falls back to any prefab already in
        /// the cache, so both custom and stock items resolve by name.
        /// </summary>
        private static GameObject Item(string name)
        {
            return ItemManager.Instance.GetItem(name)?.ItemPrefab
                   ?? PrefabManager.Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>
        /// Returns null when the clone or the world model fails; the crop is only added to the
        /// PrefabManager once both have succeeded, and callers then skip the sapling.
        /// </summary>
        private static GameObject Crop(string name, string cloneFrom, GameObject item, int amount, string model)
        {
            var crop = PrefabManager.Instance.CreateClonedPrefab(name, cloneFrom);
            if (crop == null) { return null; }
            var picked = crop.GetComponent<Pickable>();
            picked.m_itemPrefab = item;
            picked.m_amount = amount;
            if (!FoodBody.SetWorldModel(crop, crop.transform, model, 1f, FoodBody.MaterialSource("Raspberry"), null, crop.transform))
            {
                return null;
            }
            PrefabManager.Instance.AddPrefab(crop);
            return crop;
        }

        // cultivator-buildable plant that grows on cultivated ground
        private static void CropSapling(string name, string cloneFrom, string displayName, string seedItem,
                                        GameObject crop, Heightmap.Biome biomes, string sproutModel, string halfModel)
        {
            PieceConfig info = new PieceConfig
            {
                Name = displayName,
                Description = displayName + "_desc",
                PieceTable = PieceTables.Cultivator,
                Requirements = new[] { new RequirementConfig(seedItem, 1, 0, false) }
            };
            var piece = new CustomPiece(name, cloneFrom, info);
            var sapling = piece.PiecePrefab;
            var plant = sapling.GetComponent<Plant>();
            plant.m_name = displayName;
            // Grows into the pickable crop prefab, which then yields the item set in Crop.
            plant.m_grownPrefabs = new[] { crop };
            plant.m_biome = biomes;
            plant.m_needCultivatedGround = true;

            var source = FoodBody.MaterialSource("Raspberry");
            // The sprout model dresses the two young stages and the half-grown model the two grown
            // ones; the unhealthy variants get the Withered tint.
            DressStage(sapling, "healthy", sproutModel, source, null);
            DressStage(sapling, "unhealthy", sproutModel, source, Withered);
            DressStage(sapling, "healthy_grown", halfModel, source, null);
            DressStage(sapling, "unhealthy_grown", halfModel, source, Withered);

            piece.Piece.m_icon = RenderPieceIcon(sapling)
                                 ?? Item(seedItem)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            PieceManager.Instance.AddPiece(piece);
            Jotunn.Logger.LogInfo("Yuletide plants: " + name + " (" + seedItem + ") -> " + crop.name + " registered");
        }

        private static void DressStage(GameObject sapling, string stage, string model, GameObject source, Color? tint)
        {
            var anchor = Child(sapling, stage);
            if (anchor == null) { return; }
            // Hides the stage's stock children first, so only the new model shows in that stage.
            foreach (Transform child in anchor.transform) { child.gameObject.SetActive(false); }
            FoodBody.SetWorldModel(sapling, anchor.transform, model, 1f, source, tint, null);
        }

        private static GameObject Child(GameObject root, string name)
        {
            // Searches the whole hierarchy, inactive objects included, and returns the first
            // transform with an exact name match.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name) { return t.gameObject; }
            }
            Jotunn.Logger.LogWarning("Yuletide plants: " + root.name + " has no '" + name + "' child");
            return null;
        }

        /// <summary>
        /// Tint passed to DressStage for the unhealthy stages.
        /// </summary>
        private static readonly Color Withered = new Color(0.78f, 0.62f, 0.42f);

        private static Material VegetationMaterial(Renderer from, string kind, Texture2D albedo, Texture2D normal, string name)
        {
            // Prefers a material whose lowercased name contains "bark" or "leaf", then the
            // renderer's main material, then a new Standard-shader material when there is nothing
            // to copy.
            var template = from != null
                ? from.sharedMaterials.FirstOrDefault(m => m != null && m.name.ToLowerInvariant().Contains(kind))
                : null;
            template = template ?? (from != null ? from.sharedMaterial : null);
            // Copying the template keeps the stock shader and its settings while leaving the
            // shared stock material untouched.
            var mat = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            mat.name = name;
            mat.mainTexture = albedo;
            // the textures must fill the mesh: reset any stock tiling and offset on either map
            foreach (var slot in new[] { "_MainTex", "_BumpMap" })
            {
                if (!mat.HasProperty(slot)) { continue; }
                mat.SetTextureScale(slot, Vector2.one);
                mat.SetTextureOffset(slot, Vector2.zero);
            }
            if (mat.HasProperty("_BumpMap"))
            {
                // Runs even when normal is null, so the leaf material loses any normal map it
                // inherited from the stock material.
                mat.SetTexture("_BumpMap", normal);
            }
            if (normal != null)
            {
                mat.EnableKeyword("_NORMALMAP");
            }
            if (kind == "bark" && mat.HasProperty("_Color"))
            {
                // White keeps the template's colour from tinting the new bark albedo.
                mat.SetColor("_Color", Color.white);
            }
            return mat;
        }

        // one mesh: leaves as the first submesh, bark as the second
        private static Mesh Combine(string name, Mesh leaves, Mesh bark)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            verts.AddRange(leaves.vertices);
            norms.AddRange(leaves.normals);
            uvs.AddRange(leaves.uv);
            int off = verts.Count;
            verts.AddRange(bark.vertices);
            norms.AddRange(bark.normals);
            uvs.AddRange(bark.uv);
            var mesh = new Mesh { name = name + "_mesh" };
            // 16-bit indices reach only vertex 65535, so larger combined meshes need 32-bit
            // indices.
            if (verts.Count > 65535) { mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(leaves.triangles, 0);
            // Bark indices are shifted past the leaf vertices: with 1200 leaf vertices, bark
            // vertex 0 becomes index 1200.
            mesh.SetTriangles(bark.triangles.Select(i => i + off).ToArray(), 1);
            mesh.RecalculateBounds();
            // Tangents are rebuilt because the normal-mapped bark needs them and the merged lists
            // carry none.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Returns null on any rendering exception, so callers can fall back to an item icon.
        /// </summary>
        private static Sprite RenderPieceIcon(GameObject prefab)
        {
            try
            {
                return RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("Yuletide plants: no icon for " + prefab.name + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Sheds loose chestnuts under the crown of a chestnut tree: at most one pile every half hour of game
    /// time, and only while fewer than two lie nearby, on whoever owns the tree. The first check only
    /// records the time, so nothing falls before a full interval has passed.
    /// </summary>
    internal class ChestnutBurrFall : MonoBehaviour
    {
        /// <summary>
        /// ZDO key for the time of the last shed, stored as game-time ticks.
        /// </summary>
        private const string Key = "yule_burrfall";
        private const double IntervalSeconds = 1800.0;
        private const int MaxFallen = 2;

        private ZNetView _nview;
        /// <summary>
        /// Static, so every tree shares one prefab lookup once it has succeeded.
        /// </summary>
        private static GameObject _fallen;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // The random first delay of 20–60 s spreads the checks of trees loaded together; after
            // that, each tree checks once a minute.
            InvokeRepeating("Tick", Random.Range(20f, 60f), 60f);
        }

        private void Tick()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNet.instance == null || ZoneSystem.instance == null) { return; }
            var zdo = _nview.GetZDO();
            // Ticks are 100-nanosecond units, which TimeSpan converts back to seconds below.
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(Key, 0L);
            if (last == 0L)
            {
                zdo.Set(Key, now);
                return;
            }
            // Stored T, now T + 1200 s: 1200 < 1800, so skip; at T + 1800 s the tree sheds and the
            // clock restarts.
            if (new System.TimeSpan(now - last).TotalSeconds < IntervalSeconds) { return; }
            // The timestamp is reset before the count check, so a tree that already has two piles
            // still waits a full interval before trying again.
            zdo.Set(Key, now);

            if (_fallen == null)
            {
                _fallen = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Plantables.ChestnutFallen) : null;
            }
            if (_fallen == null || CountFallen() >= MaxFallen) { return; }
            float angle = Random.Range(0f, Mathf.PI * 2f);
            float radius = Random.Range(2.0f, 5.0f);
            // A random point 2–5 units out on a circle around the trunk, set onto the ground
            // height there.
            var pos = transform.position + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            Object.Instantiate(_fallen, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }

        // loose chestnut piles already lying under the crown
        private int CountFallen()
        {
            int n = 0;
            var seen = new HashSet<Pickable>();
            // The 7-unit sphere covers the whole 2–5 unit ring where piles are placed.
            foreach (var c in Physics.OverlapSphere(transform.position, 7f))
            {
                var pick = c.GetComponentInParent<Pickable>();
                // This is a prefix match because spawned instances carry a clone suffix.
                if (pick != null && pick.name.StartsWith(Plantables.ChestnutFallen) && seen.Add(pick)) { n++; }
            }
            return n;
        }
    }
}
