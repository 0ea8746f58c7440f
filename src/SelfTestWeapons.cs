/*
 * Runs a weapon self-test over a list of prefab names. For each weapon it resets the player's gear
 * and inventory, adds the weapon and ammo for it if it uses ammo, and equips it with one retry. It
 * refills eitr if the attack costs eitr. It then writes PNG contact sheets under the BepInEx root.
 * Each picture uses an off-screen orthographic camera from MakeCam, frames copied side by side
 * into one texture by Grab, and Save and Cleanup afterwards. A weapon passes when it is equipped,
 * its held model is visible and its icon exists; whether the attack started is only reported.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Yuletide
{
    // Equips every Yuletide weapon in turn. For each one it saves pictures of the player, the held
    // model, an attack and the icon, and logs a pass or fail. Adds and removes items from the
    // player's inventory.
    internal static class SelfTestWeapons
    {
        /// <summary>
        /// Set by AttackShot and read by Run after that coroutine ends, because an iterator cannot
        /// return a value or take out parameters.
        /// </summary>
        private static bool attackStarted;

        private static string Dir => Path.Combine(BepInEx.Paths.BepInExRootPath, "yuletide_selftest");

        /// <summary>
        /// Names from YuleWeapons.All come first, then four fixed names; a name present in both
        /// would be tested twice.
        /// </summary>
        private static IEnumerable<string> Prefabs()
        {
            foreach (var d in Items.Weapons.YuleWeapons.All)
            {
                yield return d.Prefab;
            }

            yield return "YuleTurkeyLegClub";
            yield return "YuleTurkeyBone";
            yield return "YuleIcicleSpear";
            yield return "YuleFruitcakeBrick";
        }

        // The first ObjectDB ammo item with the weapon's ammo type, other than the weapon itself.
        internal static GameObject AmmoFor(GameObject weapon, string ammoType) =>
            ObjectDB.instance.m_items.FirstOrDefault(g => g != weapon && g.GetComponent<ItemDrop>()?.m_itemData.m_shared is { } s
                && s.m_ammoType == ammoType && s.m_itemType == ItemDrop.ItemData.ItemType.Ammo);

        private static void Log(string what, bool ok, string detail) => Jotunn.Logger.LogInfo($"YULE TEST {(ok ? "PASS" : "FAIL")} {what}: {detail}");

        public static IEnumerator Run(Player p)
        {
            Directory.CreateDirectory(Dir);
            foreach (var prefab in Prefabs())
            {
                // Emptying the inventory each time means the next lookup finds only the weapon
                // just added, and only it can be equipped.
                p.UnequipAllItems();
                p.GetInventory().RemoveAll();
                yield return new WaitForSeconds(0.5f);

                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                if (go == null)
                {
                    Log("weapon " + prefab, false, "not in ObjectDB");
                    continue;
                }

                if (!p.GetInventory().AddItem(go, 1))
                {
                    Log("weapon " + prefab, false, "could not add to inventory");
                    continue;
                }

                // Matched by drop prefab, taking the last match, so it is the stack AddItem just
                // created.
                var item = p.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
                var shared = item?.m_shared;

                // A weapon that uses ammo gets some, taken from another item of the same ammo type.
                if (shared != null && !string.IsNullOrEmpty(shared.m_ammoType))
                {
                    var ammo = AmmoFor(go, shared.m_ammoType);
                    if (ammo != null)
                    {
                        // The AddItem result is ignored; a weapon without ammo still gets its
                        // pictures and log line.
                        p.GetInventory().AddItem(ammo, 20);
                    }
                }

                p.EquipItem(item);
                yield return new WaitForSeconds(1.5f);
                // One retry only; if the weapon is still not equipped, that is reported through
                // the equipped value below.
                if (!p.IsItemEquiped(item))
                {
                    p.EquipItem(item);
                    yield return new WaitForSeconds(1.5f);
                }

                if (shared != null && shared.m_attack != null && shared.m_attack.m_attackEitr > 0f)
                {
                    // Any exception is swallowed so that the eitr top-up cannot abort the run.
                    try { p.AddEitr(1000f); } catch (System.Exception) { }
                }

                // Example: "YuleIcicleSpear" becomes "IcicleSpear", giving files such as
                // weapon_IcicleSpear_idle.png.
                string key = prefab.StartsWith("Yule") ? prefab.Substring(4) : prefab;
                GameObject inHand = HeldModel(p);
                // Visible needs at least one renderer that is enabled and whose object is active
                // in the hierarchy.
                bool visible = inHand != null && inHand.GetComponentsInChildren<Renderer>().Any(r => r.enabled && r.gameObject.activeInHierarchy);
                bool equipped = p.IsItemEquiped(item);

                yield return PlayerShot("weapon_" + key + "_idle", p);
                if (inHand != null)
                {
                    yield return ModelShot("weapon_" + key + "_hand", p, inHand);
                }

                // Five frames of an attack, taken from the front right.
                yield return AttackShot("weapon_" + key + "_attack", p);
                bool attacked = attackStarted;

                bool icon = IconShot("weapon_" + key + "_icon", shared);
                // The attack result appears in the detail but is not part of the pass condition.
                Log("weapon " + prefab, equipped && visible && icon, $"equipped {equipped}, model {(visible ? "visible" : "MISSING")}, attack {(attacked ? "started" : "did not start")}, icon {(icon ? "ok" : "MISSING")}");
            }

            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
        }

        // The held model is the right or left item instance, else the first right item skin instance.
        private static GameObject HeldModel(Player p)
        {
            // Returns null when the player has no VisEquipment, so the hand shot is skipped and
            // visible is false.
            var ve = p.GetComponent<VisEquipment>();
            if (ve == null)
            {
                return null;
            }

            // Harmony's Traverse reads the private VisEquipment fields by name.
            var tv = Traverse.Create(ve);
            foreach (var field in new[] { "m_rightItemInstance", "m_leftItemInstance" })
            {
                var held = tv.Field(field).GetValue<GameObject>();
                if (held != null)
                {
                    return held;
                }
            }

            var skins = tv.Field("m_rightItemSkinInstances")?.GetValue<System.Collections.Generic.List<GameObject>>();
            return skins == null ? null : skins.FirstOrDefault(g => g != null);
        }

        private static IEnumerator AttackShot(string name, Player p)
        {
            attackStarted = false;
            try
            {
                // The attack starts before the camera is built, so the frames follow it from the
                // beginning; an exception leaves attackStarted false.
                attackStarted = p.StartAttack(null, false);
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("YULE TEST: attack threw " + e.Message);
            }

            const int w = 800, h = 1000;
            const int n = 5;
            var cam = MakeCam(p, w, h, 3.4f, out var rt);
            // Delays before each frame add up to 0.95 s, plus one end-of-frame wait per frame.
            var ats = new[] { 0.25f, 0.2f, 0.2f, 0.15f, 0.15f };
            // A 4000×1000 strip; frame i goes to x = i × 800.
            var tex = new Texture2D(w * n, h, TextureFormat.RGB24, false);
            for (int i = 0; i < n; i++)
            {
                yield return new WaitForSeconds(ats[i]);
                yield return new WaitForEndOfFrame();
                // The camera is re-aimed every frame because the player may turn or move during
                // the attack.
                var fwd = p.transform.forward;
                var chest = p.transform.position + Vector3.up * 1.35f;
                cam.transform.position = chest + (fwd + p.transform.right).normalized * 4f + Vector3.up * 0.4f;
                cam.transform.LookAt(chest);
                Grab(cam, rt, tex, i * w, w, h);
            }

            Save(tex, name);
            Cleanup(cam, rt, tex);
            // Pause after the last frame before the icon check and the next weapon.
            yield return new WaitForSeconds(1.2f);
        }

        private static IEnumerator PlayerShot(string name, Player p)
        {
            yield return new WaitForEndOfFrame();
            const int w = 800, h = 1000;
            var cam = MakeCam(p, w, h, 3.2f, out var rt);
            var tex = new Texture2D(w * 3, h, TextureFormat.RGB24, false);

            var fwd = p.transform.forward;
            var chest = p.transform.position + Vector3.up * 1.3f;
            // Views from the front, the front-right diagonal and the right side, each 4 units from
            // the chest and 0.3 above it.
            var dirs = new[] { fwd, (fwd + p.transform.right).normalized, p.transform.right };
            for (int i = 0; i < dirs.Length; i++)
            {
                cam.transform.position = chest + dirs[i] * 4f + Vector3.up * 0.3f;
                cam.transform.LookAt(chest);
                Grab(cam, rt, tex, i * w, w, h);
            }

            Save(tex, name);
            Cleanup(cam, rt, tex);
        }

        private static IEnumerator ModelShot(string name, Player p, GameObject model)
        {
            yield return new WaitForEndOfFrame();

            // The box starts as a 0.1 cube at the model origin and grows to take in each enabled
            // renderer; particle renderers are excluded.
            var bounds = new Bounds(model.transform.position, Vector3.one * 0.1f);
            foreach (var r in model.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled && !(r is ParticleSystemRenderer))
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            // A skinned model falls back to a box around the right hand.
            bool human = model.GetComponentInChildren<SkinnedMeshRenderer>() != null;
            var anim = p.GetComponentInChildren<Animator>();
            if (human && anim != null && anim.isHuman)
            {
                var hand = anim.GetBoneTransform(HumanBodyBones.RightHand);
                if (hand != null)
                {
                    bounds = new Bounds(hand.position, Vector3.one * 0.45f);
                }
            }

            // Example: bounds of 0.2×1.2×0.1 give size 1.2, so the camera shows 1.5 units of
            // height; the hand box gives 0.5625.
            float size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            const int w = 800, h = 800;
            var cam = MakeCam(p, w, h, size * 1.25f, out var rt);
            var tex = new Texture2D(w * 2, h, TextureFormat.RGB24, false);

            var fwd = p.transform.forward;
            var dirs = new[] { (fwd + p.transform.right * 0.5f).normalized, p.transform.right };
            for (int i = 0; i < dirs.Length; i++)
            {
                cam.transform.position = bounds.center + dirs[i] * 4f + Vector3.up * 0.2f;
                cam.transform.LookAt(bounds.center);
                Grab(cam, rt, tex, i * w, w, h);
            }

            Save(tex, name);
            Cleanup(cam, rt, tex);
        }

        private static bool IconShot(string name, ItemDrop.ItemData.SharedData s)
        {
            // Returns false when there is no icon or its sprite has no texture; nothing is saved
            // in that case.
            var icon = s?.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null;
            if (icon == null || icon.texture == null)
            {
                return false;
            }

            // A 216×144 canvas: the 128 px icon sits at x 8 and the 64 px icon at x 144 (8 + 128 +
            // 8), both 8 px from the bottom.
            var shot = new Texture2D(216, 144, TextureFormat.RGB24, false);
            var dark = new Color(0.24f, 0.21f, 0.18f);
            var fill = new Color[shot.width * shot.height];
            for (int i = 0; i < fill.Length; i++)
            {
                fill[i] = dark;
            }

            shot.SetPixels(fill);
            int x = 8;
            foreach (int px in new[] { 128, 64 })
            {
                var rt = RenderTexture.GetTemporary(px, px, 0, RenderTextureFormat.ARGB32);
                var r = icon.textureRect;
                // Scale and offset map the sprite's rectangle inside its texture to UV space, so
                // only the sprite region is blitted when it sits in an atlas.
                var scale = new Vector2(r.width / icon.texture.width, r.height / icon.texture.height);
                var offs = new Vector2(r.x / icon.texture.width, r.y / icon.texture.height);
                // The previous active render texture is saved and restored so that other rendering
                // is not left pointing at this temporary one.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                GL.Clear(true, true, Color.clear);
                Graphics.Blit(icon.texture, rt, scale, offs);
                var tex = new Texture2D(px, px, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, px, px), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                // Composited over the dark ground by alpha.
                var px2 = tex.GetPixels();
                for (int i = 0; i < px2.Length; i++)
                {
                    // Straight alpha blend: alpha 0 gives the dark ground and alpha 1 gives the
                    // icon colour.
                    px2[i] = Color.Lerp(dark, new Color(px2[i].r, px2[i].g, px2[i].b), px2[i].a);
                }

                shot.SetPixels(x, 8, px, px, px2);
                Object.Destroy(tex);
                x += px + 8;
            }

            shot.Apply();
            Save(shot, name);
            Object.Destroy(shot);
            return true;
        }

        private static Camera MakeCam(Player p, int w, int h, float height, out RenderTexture rt)
        {
            var go = new GameObject("YuleWeaponTestCam");
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            // orthographicSize is half the visible height in world units, so height is the full
            // vertical extent.
            cam.orthographicSize = height / 2f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 50f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.55f, 0.6f, 0.68f);
            rt = new RenderTexture(w, h, 24);
            cam.targetTexture = rt;

            // Render only the layers the player is drawn on.
            int mask = 0;
            // The mask is the union of the layers of all the player's renderers; if there are
            // none, the camera keeps its default mask.
            foreach (var r in p.GetComponentsInChildren<Renderer>())
            {
                mask |= 1 << r.gameObject.layer;
            }

            if (mask != 0)
            {
                cam.cullingMask = mask;
            }

            return cam;
        }

        private static void Grab(Camera cam, RenderTexture rt, Texture2D tex, int x, int w, int h)
        {
            // Renders on demand into rt, then copies the full w×h image into tex at column offset
            // x.
            cam.Render();
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, w, h), x, 0);
            RenderTexture.active = null;
        }

        private static void Save(Texture2D tex, string name)
        {
            tex.Apply();
            // EncodeToPNG is looked up by reflection; if the type or method is not found, bytes
            // stay null and no file is written, without any log line.
            var enc = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            var bytes = enc?.Invoke(null, new object[] { tex }) as byte[];
            if (bytes != null)
            {
                File.WriteAllBytes(Path.Combine(Dir, name + ".png"), bytes);
            }
        }

        private static void Cleanup(Camera cam, RenderTexture rt, Texture2D tex)
        {
            // The target texture is detached before rt is destroyed; tex is destroyed too, so
            // callers must not use it after this.
            cam.targetTexture = null;
            Object.Destroy(rt);
            Object.Destroy(tex);
            Object.Destroy(cam.gameObject);
        }
    }
}
