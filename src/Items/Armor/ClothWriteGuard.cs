/*
 * Groups helpers for MagicaCloth garments. Install resolves RenderData's WriteMesh, setupData and
 * mesh getters by reflection, prefixes WriteMesh through Harmony and subscribes to Unity's log.
 * YuleLapBar keeps a capsule collider stretched between the thighs, YuleClothOwn destroys a mesh
 * with its holder, and YuleClothFallback dismantles a cloth over two frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Yuletide.Items.Armor
{
    // Guards Magica's RenderData.WriteMesh. When a render data has no setup data, or the setup
    // data's vertex count does not match the mesh it writes to, the write is skipped. Each mesh
    // is reported once, with the renderer's path and the player model if there is one. Unity's
    // "Mesh.vertices is too small" errors are counted, and the first three are logged with their stack.
    internal static class ClothWriteGuard
    {
        /// <summary>
        /// Resolved by Install and read on every WriteMesh call. _original may be missing without
        /// stopping the install.
        /// </summary>
        private static FieldInfo _setup;
        private static MethodInfo _custom;
        private static MethodInfo _original;

        /// <summary>
        /// Skipped counts skipped calls, not meshes, so one bad cloth raises it on every write.
        /// </summary>
        public static int Skipped;
        public static int UnityErrors;

        public static void Install()
        {
            try
            {
                // RenderData is looked up by name in the MagicaCloth2 assembly. If the type or a
                // needed member is missing, nothing is patched and a warning is logged.
                var renderData = typeof(MagicaCloth2.MagicaCloth).Assembly.GetType("MagicaCloth2.RenderData");
                var writer = renderData == null ? null : AccessTools.Method(renderData, "WriteMesh");
                _setup = renderData == null ? null : AccessTools.Field(renderData, "setupData");
                _custom = renderData == null ? null : AccessTools.PropertyGetter(renderData, "customMesh");
                _original = renderData == null ? null : AccessTools.PropertyGetter(renderData, "originalMesh");
                if (writer == null || _setup == null || _custom == null)
                {
                    Jotunn.Logger.LogWarning("Yuletide cloth: write guard not installed (the game's cloth has changed).");
                    return;
                }
                new Harmony("yuletide.cloth.writeguard").Patch(writer,
                    prefix: new HarmonyMethod(typeof(ClothWriteGuard), nameof(Prefix)));
                // The log hook is added only after the patch succeeds.
                Application.logMessageReceived += OnLog;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Yuletide cloth: write guard not installed ({e.Message}).");
            }
        }

        private static void OnLog(string text, string stack, LogType type)
        {
            // Only Error messages that start with that exact text are counted.
            if (type != LogType.Error || text == null || !text.StartsWith("Mesh.vertices is too small"))
            {
                return;
            }
            UnityErrors++;
            // From the fourth error on only the count grows. The stack's line breaks become " | "
            // so each report stays on one log line.
            if (UnityErrors <= 3)
            {
                Jotunn.Logger.LogWarning($"Yuletide cloth: Unity refused a mesh write ({UnityErrors}); stack: {(string.IsNullOrEmpty(stack) ? "none" : stack.Replace("\n", " | "))}");
            }
        }

        /// <summary>
        /// Builds a slash path from at most 14 levels, ending with the transform itself: Cape under
        /// Visual under Player gives "Player/Visual/Cape". Deeper chains lose their top-most names.
        /// </summary>
        internal static string Path(Transform t)
        {
            string p = "";
            for (int i = 0; t != null && i < 14; i++, t = t.parent)
            {
                p = t.name + (p.Length > 0 ? "/" + p : "");
            }
            return p;
        }

        /// <summary>
        /// Instance IDs of meshes already reported. Both cases share the set, so a mesh is reported
        /// once, under whichever case hits it first.
        /// </summary>
        private static readonly HashSet<int> Told = new HashSet<int>();

        /// <summary>
        /// Returning false skips WriteMesh and true lets it run. With no custom mesh, or on any
        /// exception in the checks, the write goes ahead.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            try
            {
                var mesh = _custom.Invoke(__instance, null) as Mesh;
                var data = _setup.GetValue(__instance) as MagicaCloth2.RenderSetupData;
                if (mesh == null)
                {
                    return true;
                }
                if (data == null)
                {
                    Skipped++;
                    if (Told.Add(mesh.GetInstanceID()))
                    {
                        Jotunn.Logger.LogWarning($"Yuletide cloth: a cloth without its data still writes to mesh '{mesh.name}' ({mesh.vertexCount} vertices). Its writes are skipped.");
                    }
                    return false;
                }
                // Matching counts (1200 and 1200) let the write run; 1200 against a 900-vertex
                // mesh skips it.
                if (mesh.vertexCount == data.vertexCount)
                {
                    return true;
                }
                Skipped++;
                if (Told.Add(mesh.GetInstanceID()))
                {
                    // The long message is built only on the first report for a mesh. It includes
                    // the original mesh, the renderer's path and current shared mesh, and the body
                    // model of a Player above it.
                    var whole = _original == null ? null : _original.Invoke(__instance, null) as Mesh;
                    var rend = data.renderer;
                    var player = rend != null ? rend.GetComponentInParent<Player>() : null;
                    var sk = rend as SkinnedMeshRenderer;
                    Jotunn.Logger.LogWarning($"Yuletide cloth: a cloth's data ({data.vertexCount} vertices, set up as '{data.name}') does not fit its mesh '{mesh.name}' ({mesh.vertexCount} vertices; original '{(whole != null ? whole.name + "' " + whole.vertexCount : "none'")}), renderer {(rend != null ? Path(rend.transform) + ", mesh now '" + (sk != null && sk.sharedMesh != null ? sk.sharedMesh.name + "' " + sk.sharedMesh.vertexCount : "?'") + ", renderer " + rend.GetInstanceID() + ", " + (player != null ? "player body model " + player.GetPlayerModel() : "no player") : "gone")}. Its writes are skipped.");
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    // A capsule collider held as a straight bar between a point on each thigh.
    internal class YuleLapBar : MonoBehaviour
    {
        private MagicaCloth2.MagicaCapsuleCollider _cap;
        private Transform _lu, _lk, _ru, _rk;
        /// <summary>
        /// _frac is how far each bar end sits from lu to lk (or ru to rk), _r is the radius, and
        /// _len holds the last length applied; -1 forces the first resize.
        /// </summary>
        private float _frac, _r;
        private float _len = -1f;

        public void Set(MagicaCloth2.MagicaCapsuleCollider cap, Transform lu, Transform lk, Transform ru, Transform rk, float frac, float r)
        {
            _cap = cap; _lu = lu; _lk = lk; _ru = ru; _rk = rk; _frac = frac; _r = r; _len = -1f;
            Place();
        }

        /// <summary>
        /// Placed again each frame after animation, so the bar follows the legs.
        /// </summary>
        private void LateUpdate()
        {
            Place();
        }

        private void Place()
        {
            if (_cap == null || _lu == null || _lk == null || _ru == null || _rk == null)
            {
                return;
            }
            // With _frac 0.5 each end sits halfway along its pair; b runs from the left point to
            // the right one.
            Vector3 a = Vector3.Lerp(_lu.position, _lk.position, _frac);
            Vector3 b = Vector3.Lerp(_ru.position, _rk.position, _frac) - a;
            float len = b.magnitude;
            if (len < 0.0001f)
            {
                return;
            }
            transform.position = a + b * 0.5f;
            transform.rotation = Quaternion.FromToRotation(Vector3.up, b / len);
            // Changes under 4 mm keep the current size, so the collider is not resized every
            // frame.
            if (Mathf.Abs(len - _len) < 0.004f)
            {
                return;
            }
            _len = len;
            // Sizes are divided by the x scale to stay in world units: r 0.05 and len 0.3 under
            // scale 0.5 give 0.1, 0.1 and 0.7.
            float s = Mathf.Max(1e-6f, Mathf.Abs(transform.lossyScale.x));
            _cap.SetSize(_r / s, _r / s, (len + _r) / s);
            _cap.UpdateParameters();
        }
    }

    // Owns a cloth's own mesh copy; the copy dies with the cloth.
    internal class YuleClothOwn : MonoBehaviour
    {
        public Mesh Mesh;
        private void OnDestroy()
        {
            if (Mesh != null)
            {
                Destroy(Mesh);
            }
        }
    }

    // Turns a clothed garment back into a plain part: a frame later it removes the cloth and
    // the wind shelter, and a frame after that gives the parent renderer the whole mesh and
    // drops the part.
    internal class YuleClothFallback : MonoBehaviour
    {
        private MagicaCloth2.MagicaCloth _cloth;
        private SkinnedMeshRenderer _part;
        private Mesh _whole;

        public void Begin(MagicaCloth2.MagicaCloth cloth, SkinnedMeshRenderer part, Mesh whole)
        {
            _cloth = cloth; _part = part; _whole = whole;
            // The coroutine runs on this component, so destroying it stops the fallback.
            StartCoroutine(Run());
        }

        private System.Collections.IEnumerator Run()
        {
            yield return null;
            if (_cloth != null)
            {
                // DestroyImmediate removes the cloth and the shelter within this frame, one frame
                // before the mesh swap.
                DestroyImmediate(_cloth);
            }
            var shelter = GetComponent<PlayerClothWindShelter>();
            if (shelter != null)
            {
                DestroyImmediate(shelter);
            }
            yield return null;
            // The body is the part's parent's SkinnedMeshRenderer. If the body or the whole mesh
            // is missing, only this component is removed and the part keeps its mesh.
            var body = _part != null && _part.transform.parent != null ? _part.transform.parent.GetComponent<SkinnedMeshRenderer>() : null;
            if (body != null && _whole != null)
            {
                body.sharedMesh = _whole;
                Destroy(_part.gameObject);
            }
            else
            {
                Destroy(this);
            }
        }
    }
}
