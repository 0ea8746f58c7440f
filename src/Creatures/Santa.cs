/*
 * Builds a Santa trader by cloning the game's Haldor prefab and editing only the clone. Register
 * is the entry point: it clones, logs the renderers, swaps in Santa's shop, talk lines and voice,
 * optionally recolours the textures, attaches a hat to the head bone and hands the prefab to
 * Jotunn. Recolouring makes each texture CPU-readable through a render texture, saves a PNG copy
 * the first time, then maps every texel through the UV rectangle table at the end of the class.
 * The beet seeds join the shop later, through a one-shot handler on Jotunn's item-registered
 * event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Items;

namespace Yuletide.Creatures
{
    /// <summary>
    /// Santa: vanilla Haldor (the Trader) dressed as Santa - a Santa hat on his head and a red
    /// recolour of his own texture (red clothes, white beard, rosy skin).
    ///
    /// He is a clone of the vanilla 'Haldor' prefab with his own shop, talk lines and a voice
    /// built from grey-dwarf sounds.
    ///
    /// The red recolour is keyed by UV region of Haldor's texture: each region says whether
    /// its texels become skin, white, red, dark red or near-black, or stay as they are.
    /// </summary>
    internal static class Santa
    {
        /// <summary>
        /// Name of the cloned prefab created in Register, and so the name Jotunn registers it
        /// under.
        /// </summary>
        public const string PrefabName = "YuleSanta";
        public const string LocationName = "YuleSantaCamp";

        // config (BepInEx F5): the coat/beard recolour and the own-hat hiding are tunable so
        // a texture layout that does not match ours can be turned off without a rebuild.
        internal static ConfigEntry<bool> RecolourCoat;
        /// <summary>
        /// Read only inside Recolour, so it has an effect only while RedCoat is on.
        /// </summary>
        internal static ConfigEntry<bool> HideOwnHat;
        // hat placement on Haldor's (scaled) head bone: metres, in a frame that follows the
        // bone but keeps the prefab's upright rotation. Scale is a multiplier on the hat's 33 cm width.
        internal static ConfigEntry<Vector3> HatOffset;
        /// <summary>
        /// Euler angles in degrees, applied as the hat's local rotation inside the upright frame
        /// built in AddHat.
        /// </summary>
        internal static ConfigEntry<Vector3> HatRotation;
        /// <summary>
        /// Uniform multiplier on the hat transform; with the default 1.15 a 33 cm wide hat becomes
        /// about 38 cm.
        /// </summary>
        internal static ConfigEntry<float> HatScale;

        /// <summary>
        /// Holds the clone once Register has run; stays null when vanilla Haldor is not found.
        /// </summary>
        private static GameObject _prefab;

        /// <summary>
        /// Must run before Register, because Register, Recolour and AddHat read these entries'
        /// Value and would throw a NullReferenceException on an unbound entry.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            RecolourCoat = config.Bind("Santa", "RedCoat", true,
                "Recolour Santa's (Haldor's) clothes Santa red, his beard white and his skin from teal to rosy.");
            HideOwnHat = config.Bind("Santa", "HideHaldorHat", true,
                "Hide Haldor's own hat/hood mesh (if it is a separate mesh) under the Santa hat.");
            // Read once in AddHat while the prefab is built and copied into the hat's local
            // position; the default puts it 17 cm up and 1 cm along z in the upright frame.
            HatOffset = config.Bind("Santa", "HatOffset", new Vector3(0f, 0.17f, 0.01f),
                "Santa hat position above his head bone (metres, x/y/z in an upright frame). Applies to newly loaded Santas.");
            HatRotation = config.Bind("Santa", "HatRotation", new Vector3(-8f, 0f, 0f),
                "Santa hat tilt (degrees, x/y/z).");
            HatScale = config.Bind("Santa", "HatScale", 1.15f,
                "Santa hat size multiplier (1 = 33 cm wide).");
        }

        /// <summary>
        /// Clone vanilla 'Haldor' as the YuleSanta prefab, give him his shop and voice,
        /// recolour him, put the Santa hat on and register him with Jotunn.
        /// </summary>
        public static void Register()
        {
            // Without the vanilla prefab nothing can be cloned, so Register logs and stops,
            // leaving _prefab null and no Santa registered.
            GameObject haldor = PrefabManager.Instance.GetPrefab("Haldor");
            if (haldor == null)
            {
                Jotunn.Logger.LogError("Santa: vanilla prefab 'Haldor' not found, no Santa this time");
                return;
            }

            // All later edits target this clone, leaving vanilla Haldor as he is.
            _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, haldor);
            // Only writes log lines; it changes nothing on the prefab.
            LogHierarchy(_prefab);
            SetUpTrader(_prefab.GetComponent<Trader>());
            // Hiding Haldor's own hat happens inside Recolour, so with RedCoat off his own hat
            // stays visible under the Santa hat.
            if (RecolourCoat.Value)
            {
                Recolour(_prefab);
            }
            AddHat(_prefab);
            // Registered last, so Jotunn receives the prefab with every edit above already
            // applied.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(_prefab, false));
        }

        /// <summary>
        /// With no Trader on the clone it logs and returns, so the shop, the talk lines and the
        /// voice are all skipped.
        /// </summary>
        private static void SetUpTrader(Trader trader)
        {
            if (trader == null)
            {
                Jotunn.Logger.LogError("Santa: Haldor clone has no Trader component");
                return;
            }

            trader.m_name = "$npc_yule_santa";
            // A fresh list drops every item the clone brought with it from Haldor; each AddTrade
            // call then appends one entry.
            trader.m_items = new List<Trader.TradeItem>();
            // Arguments are item name, stack size and price; an item that cannot be found is
            // skipped with a warning, so the list can end up shorter than eight entries.
            AddTrade(trader, "YuleSantaHat", 1, 300);
            AddTrade(trader, "YuleSantaBelt", 1, 400);
            AddTrade(trader, "YuleWool", 5, 120);
            AddTrade(trader, "YuleSugar", 10, 80);
            AddTrade(trader, "YuleGingerRoot", 5, 50);
            AddTrade(trader, "YulePresent", 1, 250);
            AddTrade(trader, "YuleReindeerHarness", 1, 500);
            AddTrade(trader, "YuleSleighBell", 1, 350);

            // the beet seeds are registered later: add them once the items are in, only once
            Action onItemsRegistered = null;
            // Declared as null first so the lambda can refer to itself; it unsubscribes before
            // doing anything else, so it runs at most once even if the event fires again.
            onItemsRegistered = () =>
            {
                ItemManager.OnItemsRegistered -= onItemsRegistered;
                // Unity's overloaded == makes a destroyed Trader compare equal to null, so a
                // handler firing after the component is gone does nothing.
                if (trader == null) return;
                // The existence check keeps the seeds from being added twice if they are already
                // in the list.
                if (!trader.m_items.Exists(t => t.m_prefab != null && t.m_prefab.name == "YuleBeetSeeds"))
                {
                    AddTrade(trader, "YuleBeetSeeds", 5, 10);
                }
            };
            // Subscribed after the eight direct trades, so the seeds, when found, land at the end
            // of the list.
            ItemManager.OnItemsRegistered += onItemsRegistered;

            // Each list holds localisation tokens that the game's localisation turns into text.
            trader.m_randomTalk = new List<string> { "$npc_yule_santa_talk1", "$npc_yule_santa_talk2", "$npc_yule_santa_talk3", "$npc_yule_santa_talk4" };
            trader.m_randomGreets = new List<string> { "$npc_yule_santa_greet1", "$npc_yule_santa_greet2" };
            trader.m_randomGoodbye = new List<string> { "$npc_yule_santa_bye1", "$npc_yule_santa_bye2" };
            trader.m_randomStartTrade = new List<string> { "$npc_yule_santa_trade1", "$npc_yule_santa_trade2" };
            trader.m_randomBuy = new List<string> { "$npc_yule_santa_buy1", "$npc_yule_santa_buy2" };
            trader.m_randomSell = new List<string> { "$npc_yule_santa_sell1", "$npc_yule_santa_sell2" };
            // Runs last and only replaces the Trader's EffectList fields, so the talk lists above
            // are not touched.
            SantaVoice(trader);
        }

        /// <summary>
        /// Replace the vanilla voice sounds on every trader effect list with Santa's own:
        /// greetings get the greet sound, trades and goodbyes the laugh, everything else the talk.
        /// Non-sound effects on those lists are kept.
        /// </summary>
        private static void SantaVoice(Trader trader)
        {
            // All three voices start from the same grey-dwarf sound; only the name and the three
            // numbers differ between them.
            GameObject laugh = MobFx.Sound("yule_vo_santa_laugh", "sfx_greydwarf_alerted", 0.97f, 1.03f, 0.9f);
            GameObject talk = MobFx.Sound("yule_vo_santa_talk", "sfx_greydwarf_alerted", 0.96f, 1.04f, 0.8f);
            GameObject greet = MobFx.Sound("yule_vo_santa_greet", "sfx_greydwarf_alerted", 0.97f, 1.03f, 0.9f);

            int lists = 0;
            // Reflection over every public and non-public instance field finds each EffectList
            // field without naming it; each field is handled on its own, so the order GetFields
            // returns does not matter.
            foreach (FieldInfo field in typeof(Trader).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(EffectList)) continue;

                EffectList list = (EffectList)field.GetValue(trader);
                string fieldName = field.Name.ToLowerInvariant();
                // Tests run in order: a name containing "greet" or "start" gets the greet sound
                // even if it also contains "sell", then "buy", "sell" or "goodbye" get the laugh,
                // and anything else gets the talk sound.
                GameObject sound = fieldName.Contains("greet") || fieldName.Contains("start") ? greet
                    : fieldName.Contains("buy") || fieldName.Contains("sell") || fieldName.Contains("goodbye") ? laugh
                    : talk;

                // A null list or a null array counts as empty, so such a field ends up holding
                // only the new sound.
                EffectList.EffectData[] effects = list?.m_effectPrefabs ?? new EffectList.EffectData[0];
                // Drops null entries and every effect whose prefab carries a ZSFX anywhere below
                // it, inactive children included; particles and other non-sound effects survive.
                List<EffectList.EffectData> kept = effects
                    .Where(e => e?.m_prefab != null && e.m_prefab.GetComponentInChildren<ZSFX>(true) == null)
                    .ToList();
                // If the sound prefab could not be made, the field keeps only its non-sound
                // effects, so that action plays no voice.
                if (sound != null)
                {
                    kept.Add(new EffectList.EffectData { m_prefab = sound, m_enabled = true });
                }
                // A new EffectList replaces the field rather than editing the old object's array
                // in place.
                field.SetValue(trader, new EffectList { m_effectPrefabs = kept.ToArray() });
                // Counts every EffectList field, including ones that were null before.
                lists++;
            }
            Jotunn.Logger.LogInfo($"Santa: own voice on {lists} trader sound lists");
        }

        /// <summary>
        /// Looks the name up among Jotunn's custom items first, then among all prefabs for one with
        /// an ItemDrop; no call here passes requiredKey.
        /// </summary>
        private static void AddTrade(Trader trader, string itemName, int stack, int price, string requiredKey = "")
        {
            ItemDrop drop = ItemManager.Instance.GetItem(itemName)?.ItemDrop
                ?? PrefabManager.Instance.GetPrefab(itemName)?.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Jotunn.Logger.LogWarning("Santa: shop item " + itemName + " not found, skipped");
                return;
            }
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = stack,
                m_price = price,
                m_requiredGlobalKey = requiredKey
            });
        }

        /// <summary>
        /// Writes one info line per renderer, inactive ones included, naming each non-null material
        /// with its shader and main texture size, or "none".
        /// </summary>
        private static void LogHierarchy(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                string mats = string.Join(", ", renderer.sharedMaterials
                    .Where(m => m != null)
                    .Select(m => m.name + " [" + m.shader?.name + "] tex=" +
                        (m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width + "x" + m.mainTexture.height : "none")));
                Jotunn.Logger.LogInfo("Santa: renderer '" + renderer.name + "' (" + renderer.GetType().Name + ") mats: " + mats);
            }
        }

        /// <summary>
        /// The dictionary maps each original material to its copy, so a material shared by several
        /// renderers or slots is copied and recoloured once and all of them get the same copy.
        /// </summary>
        private static void Recolour(GameObject prefab)
        {
            Dictionary<Material, Material> recoloured = new Dictionary<Material, Material>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their materials untouched.
                if (renderer is ParticleSystemRenderer) continue;

                // A renderer whose name passes LooksLikeHat is disabled and its materials are left
                // alone.
                if (HideOwnHat.Value && LooksLikeHat(renderer.name))
                {
                    Jotunn.Logger.LogInfo("Santa: hiding Haldor's own '" + renderer.name + "'");
                    renderer.enabled = false;
                    continue;
                }

                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back at the end for the change to apply.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    // Null materials and main textures that are not a Texture2D are skipped,
                    // leaving the original material in that slot.
                    if (material == null || !(material.mainTexture is Texture2D texture)) continue;

                    if (!recoloured.TryGetValue(material, out Material santaMaterial))
                    {
                        // Copying the material keeps vanilla Haldor's material unchanged.
                        santaMaterial = new Material(material) { name = material.name + "_santa" };
                        // If recolouring throws, the copy keeps the original texture but is still
                        // cached and assigned, so the renderer gets the "_santa" material with an
                        // unchanged look.
                        try
                        {
                            santaMaterial.mainTexture = RecolourTexture(texture);
                        }
                        catch (Exception ex)
                        {
                            Jotunn.Logger.LogWarning("Santa: could not recolour " + material.name + ": " + ex.Message);
                        }
                        recoloured[material] = santaMaterial;
                    }
                    materials[i] = santaMaterial;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Matches a substring anywhere in the lower-cased name, so names such as "Cape" or "Hatch"
        /// also match.
        /// </summary>
        private static bool LooksLikeHat(string name)
        {
            string lower = name.ToLowerInvariant();
            return lower.Contains("hat") || lower.Contains("hood") || lower.Contains("helmet") || lower.Contains("cap");
        }

        /// <summary>
        /// Works on a readable copy of the source and returns that copy recoloured; the source
        /// texture itself is not written.
        /// </summary>
        private static Texture2D RecolourTexture(Texture2D source)
        {
            Texture2D tex = Readable(source);
            Dump(tex, source.name);
            int width = tex.width;
            int height = tex.height;
            // GetPixels32 lists rows from the bottom up, so index y * width + x and v = 0 at the
            // bottom row follow the same UV convention as the table.
            Color32[] pixels = tex.GetPixels32();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    // Sampling at texel centres: for width 1024, x = 0 gives u = 0.5 / 1024, about
                    // 0.0005.
                    float u = (x + 0.5f) / width;
                    float v = (y + 0.5f) / height;

                    char kind = ' ';
                    // The first matching rectangle wins, so table order decides overlaps: at u
                    // 0.66, v 0.3 both the 'B' and a later 'r' rectangle match, and 'B' wins. A
                    // texel that matches none keeps kind ' ' and is left as it is.
                    foreach (Region region in Regions)
                    {
                        // Each rectangle is widened by 0.012 on every side, about 12 texels on a
                        // 1024-wide texture.
                        if (u >= region.u0 - 0.012f && u <= region.u1 + 0.012f &&
                            v >= region.v0 - 0.012f && v <= region.v1 + 0.012f)
                        {
                            kind = region.kind;
                            break;
                        }
                    }

                    Color original = pixels[index];
                    // Luma weights of 0.3, 0.59 and 0.11 on the 0 to 1 channels; a mid grey of 0.5
                    // on every channel gives 0.5.
                    float luma = original.r * 0.3f + original.g * 0.59f + original.b * 0.11f;
                    // the belt region: grey texels become white trim, the rest red
                    if (kind == 'B')
                    {
                        // Only red and blue are compared: (0.40, 0.41, 0.40) differs by 0 and
                        // turns white, while (0.5, 0.3, 0.2) differs by 0.3 and turns red.
                        kind = Mathf.Abs(original.r - original.b) < 0.015f ? 'w' : 'r';
                    }

                    Color result;
                    switch (kind)
                    {
                        case 's':
                            // Brightness keeps the shading: luma 0.33 gives the base tint, while
                            // luma 0.1 gives 0.30, which is clamped up to 0.55.
                            result = new Color(0.88f, 0.67f, 0.55f) * Mathf.Clamp(luma / 0.33f, 0.55f, 1.25f);
                            break;
                        case 'w':
                        {
                            // luma 0.2 gives 0.85; any luma of about 0.311 or more reaches full
                            // white.
                            float white = Mathf.Clamp01(0.58f + luma * 1.35f);
                            result = new Color(white, white, white * 0.97f);
                            break;
                        }
                        case 'r':
                            // luma 0.13 gives 0.5, so the texel becomes (0.36, 0.03, 0.035).
                            result = new Color(0.72f, 0.06f, 0.07f) * Mathf.Clamp(luma / 0.26f, 0.5f, 1.35f);
                            break;
                        case 'd':
                            result = new Color(0.45f, 0.03f, 0.04f) * Mathf.Clamp(luma / 0.19f, 0.5f, 1.35f);
                            break;
                        case 'b':
                            // The raised floor of 0.6 and ceiling of 1.6 keep near-black texels
                            // from going fully black or turning grey.
                            result = new Color(0.07f, 0.06f, 0.06f) * Mathf.Clamp(luma / 0.2f, 0.6f, 1.6f);
                            break;
                        // The continue applies to the inner x loop, so the texel is not written
                        // back.
                        default:
                            // 'k' and unmapped texels stay as they are
                            continue;
                    }
                    // Multiplying a Color by a float also scales alpha, so the original alpha is
                    // restored here.
                    result.a = original.a;
                    // The Color to Color32 conversion clamps to 0..1 first: skin at factor 1.25
                    // gives red 1.1, stored as 255.
                    pixels[index] = result;
                }
            }
            tex.SetPixels32(pixels);
            // Apply(true) rebuilds the mipmaps from the edited top level.
            tex.Apply(true);
            tex.filterMode = FilterMode.Bilinear;
            tex.name = source.name + "_santa";
            return tex;
        }

        /// <summary>
        /// A texture that is not CPU-readable cannot be read with GetPixels32, so it is drawn into
        /// a temporary sRGB render texture and read back into a new mipmapped RGBA32 texture.
        /// </summary>
        private static Texture2D Readable(Texture2D source)
        {
            RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            Texture2D readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            // ReadPixels reads from RenderTexture.active, which is why the temporary texture is
            // made active first.
            readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            readable.Apply();
            // The previous active target is restored before the temporary is released, so other
            // rendering keeps its target.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            return readable;
        }

        /// <summary>Save the readable copy of Haldor's texture once as a PNG in the config folder.</summary>
        private static void Dump(Texture2D tex, string name)
        {
            try
            {
                string folder = Path.Combine(BepInEx.Paths.ConfigPath, "Yuletide");
                string file = Path.Combine(folder, "haldor_" + name + ".png");
                // An existing file ends the call early, so each texture name is saved only once,
                // even across game runs.
                if (File.Exists(file)) return;

                Directory.CreateDirectory(folder);
                // EncodeToPNG is found by type and method name through reflection; with
                // throwOnError set, a missing module throws and lands in the catch, so only the
                // dump fails while recolouring goes on.
                MethodInfo encode = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                    .GetMethod("EncodeToPNG", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Texture2D) }, null);
                File.WriteAllBytes(file, (byte[])encode.Invoke(null, new object[] { tex }));
                Jotunn.Logger.LogInfo("Santa: saved " + file);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Santa: could not save texture " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first transform whose name is exactly "head" or ends in "_head", " head" or
        /// ":head"; otherwise the first other name containing "head", or null. Names containing
        /// "end", "top" or "nub" never match, so "Bip01 Head" is returned but "HeadTop_End" is not.
        /// </summary>
        private static Transform FindHead(Transform root)
        {
            Transform candidate = null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!ActiveUnder(t, root)) continue;

                string name = t.name.ToLowerInvariant();
                if (!name.Contains("head") || name.Contains("end") || name.Contains("top") || name.Contains("nub")) continue;

                if (name == "head" || name.EndsWith("_head") || name.EndsWith(" head") || name.EndsWith(":head"))
                {
                    return t;
                }
                if (candidate == null)
                {
                    candidate = t;
                }
            }
            return candidate;
        }

        /// <summary>
        /// Checks activeSelf from t up to, but not including, root, so root's own active state is
        /// ignored and t == root counts as active.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (Transform current = t; current != null && current != root; current = current.parent)
            {
                if (!current.gameObject.activeSelf) return false;
            }
            return true;
        }

        /// <summary>
        /// Any exception is logged and swallowed, so Santa is still registered, just without a hat.
        /// </summary>
        private static void AddHat(GameObject prefab)
        {
            try
            {
                Transform head = FindHead(prefab.transform);
                if (head == null)
                {
                    Jotunn.Logger.LogWarning("Santa: no head bone found, no hat. Bones: " +
                        string.Join(", ", prefab.GetComponentsInChildren<Transform>(true).Select(t => t.name)));
                    return;
                }
                Jotunn.Logger.LogInfo($"Santa: hat goes on bone '{head.name}' (y {head.position.y - prefab.transform.position.y:0.00} m above his feet)");

                Mesh mesh = ResourceBody.LoadMesh("santahat", "YuleSanta_hat");
                Renderer body = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                Material material = ResourceBody.MakeMaterial(body != null ? body.gameObject : prefab, "santahat", "YuleSanta_hat", 0f);

                // an upright, unscaled frame on the head bone so the config values mean metres and degrees
                GameObject frame = new GameObject("YuleSantaHatFrame");
                frame.transform.SetParent(head, false);
                // Setting the world rotation to the prefab's own cancels the bone's rest-pose
                // rotation; being parented, the frame still turns with the bone when it animates.
                frame.transform.rotation = prefab.transform.rotation;
                // The inverse of the bone's world scale cancels it, so offsets are in metres: a
                // bone scaled 0.5 gives the frame a scale of 2. The 0.0001 floor avoids dividing
                // by zero.
                frame.transform.localScale = new Vector3(
                    1f / Mathf.Max(0.0001f, head.lossyScale.x),
                    1f / Mathf.Max(0.0001f, head.lossyScale.y),
                    1f / Mathf.Max(0.0001f, head.lossyScale.z));

                GameObject hat = new GameObject("YuleSantaHat");
                // Hat and model share the head's layer, so they render and cull like the body.
                hat.layer = head.gameObject.layer;
                hat.transform.SetParent(frame.transform, false);
                hat.transform.localPosition = HatOffset.Value;
                hat.transform.localRotation = Quaternion.Euler(HatRotation.Value);
                hat.transform.localScale = Vector3.one * HatScale.Value;

                // the mesh sits with its brim centre on the hat's origin
                GameObject model = new GameObject("model") { layer = hat.layer };
                model.transform.SetParent(hat.transform, false);
                // Shifts the mesh so the centre of its bounding box's bottom face sits on the hat
                // origin: bounds centred at x 0.02 with min y -0.01 give an offset of (-0.02,
                // 0.01, -centre z).
                model.transform.localPosition = new Vector3(-mesh.bounds.center.x, -mesh.bounds.min.y, -mesh.bounds.center.z);
                model.AddComponent<MeshFilter>().sharedMesh = mesh;
                model.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError("Santa: could not add the hat. " + ex);
            }
        }

        // UV regions of Haldor's texture: k keep, s skin, w white, r red, d dark red, b near-black, B belt (white or red by hue)
        private static readonly Region[] Regions =
        {
            new Region(0.665f, 0.83f, 0.485f, 0.537f, 'k'),
            new Region(0.143f, 0.188f, 0.583f, 0.682f, 'k'),
            new Region(0.014f, 0.089f, 0.429f, 0.532f, 'k'),
            new Region(0.037f, 0.098f, 0.581f, 0.642f, 'k'),
            new Region(0.1f, 0.226f, 0.371f, 0.571f, 'k'),
            new Region(0.685f, 0.721f, 0.57f, 0.785f, 'k'),
            new Region(0.774f, 0.918f, 0.538f, 0.767f, 's'),
            new Region(0.893f, 0.976f, 0.708f, 0.828f, 's'),
            new Region(0.722f, 0.878f, 0.833f, 0.99f, 's'),
            new Region(0.909f, 0.983f, 0.884f, 0.95f, 's'),
            new Region(0.386f, 0.516f, 0.262f, 0.506f, 'w'),
            new Region(0.269f, 0.417f, 0.344f, 0.797f, 'w'),
            new Region(0.476f, 0.632f, 0.402f, 0.796f, 'w'),
            new Region(0.534f, 0.678f, 0.18f, 0.423f, 'B'),
            new Region(0.644f, 0.784f, 0.278f, 0.437f, 'r'),
            new Region(0.476f, 0.566f, 0.025f, 0.218f, 'r'),
            new Region(0.072f, 0.241f, 0.026f, 0.158f, 'r'),
            new Region(0.031f, 0.244f, 0.179f, 0.323f, 'r'),
            new Region(0.23f, 0.438f, 0.139f, 0.31f, 'r'),
            new Region(0.599f, 0.778f, 0.036f, 0.157f, 'r'),
            new Region(0.266f, 0.45f, 0.017f, 0.144f, 'r'),
            new Region(0.802f, 0.984f, 0.047f, 0.485f, 'd'),
            new Region(0.342f, 0.512f, 0.82f, 0.988f, 'b'),
            new Region(0.515f, 0.699f, 0.82f, 0.978f, 'b'),
            new Region(0.051f, 0.123f, 0.688f, 0.847f, 'b'),
            new Region(0.021f, 0.316f, 0.861f, 0.984f, 'b')
        };

        /// <summary>
        /// One UV rectangle of the recolour table, spanning u0 to u1 and v0 to v1 with the recolour
        /// kind for texels inside it.
        /// </summary>
        private struct Region
        {
            public float u0;
            public float u1;
            public float v0;
            public float v1;
            /// <summary>
            /// The table uses 'k', 's', 'w', 'r', 'd', 'b' and 'B'; any other character falls to
            /// the default case and leaves texels unchanged.
            /// </summary>
            public char kind;

            public Region(float u0, float u1, float v0, float v1, char kind)
            {
                this.u0 = u0;
                this.u1 = u1;
                this.v0 = v0;
                this.v1 = v1;
                this.kind = kind;
            }
        }
    }
}
