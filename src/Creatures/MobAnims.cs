/*
 * Loads an embedded bundle of animation clips the first time a clip is asked for. It then swaps a
 * prefab's animator clip for one from the bundle through an override controller. Clip does the
 * loading and finds clips by exact name, and Override calls it and installs the override on the
 * prefab's animator. If the bundle cannot be loaded, every swap is refused and the prefab keeps
 * its own clips.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // play our own clip in a vanilla animation slot, matched by the slot's
    // clip name, through an override controller on the prefab's animator.
    internal static class MobAnims
    {
        private static AssetBundle _bundle;
        /// <summary>
        /// Set before loading, so the bundle is tried once only. After a failure, _bundle stays
        /// null and every later Clip returns null without retrying.
        /// </summary>
        private static bool _tried;

        public static AnimationClip Clip(string name)
        {
            if (!_tried)
            {
                _tried = true;
                try
                {
                    Assembly asm = typeof(MobAnims).Assembly;
                    // Finds the embedded resource whose name ends in "yule_anims.bundle", ignoring
                    // case. Its stream is copied into memory and the bundle is loaded from the
                    // bytes.
                    string resource = asm.GetManifestResourceNames()
                        ?.FirstOrDefault(n => n.EndsWith("yule_anims.bundle", System.StringComparison.OrdinalIgnoreCase));
                    if (resource != null)
                    {
                        using (Stream s = asm.GetManifestResourceStream(resource))
                        using (MemoryStream mem = new MemoryStream())
                        {
                            s.CopyTo(mem);
                            _bundle = AssetBundle.LoadFromMemory(mem.ToArray());
                        }
                    }
                    if (_bundle == null)
                    {
                        Jotunn.Logger.LogWarning("Yuletide: mob animation bundle missing, mobs keep vanilla clips");
                    }
                }
                catch (System.Exception e)
                {
                    Jotunn.Logger.LogWarning("Yuletide: mob animation bundle failed to load: " + e.Message);
                }
            }
            if (_bundle == null)
            {
                return null;
            }
            // Loads every clip in the bundle on each call and returns the first one whose name
            // matches exactly, or null.
            return _bundle.LoadAllAssets<AnimationClip>().FirstOrDefault(c => c.name == name);
        }

        /// <summary>
        /// Returns true only when the override was installed. Each refusal after the flag check is
        /// logged as a warning.
        /// </summary>
        public static bool Override(GameObject prefab, string vanillaClip, string ourClip)
        {
            // the deer and demon run clips are only used when the resampled ones are on
            if ((ourClip.StartsWith("YuleDeer_") || ourClip == "YuleDemon_Run") && !MobSelfTest.TryResampled)
            {
                return false;
            }
            AnimationClip clip = Clip(ourClip);
            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            if (clip == null || animator == null || animator.runtimeAnimatorController == null)
            {
                Jotunn.Logger.LogWarning($"Yuletide: {prefab.name}: can't play {ourClip} instead of {vanillaClip}");
                return false;
            }
            // An existing override controller is reused, so repeated calls on the same prefab add
            // their swaps to one controller instead of wrapping it again.
            AnimatorOverrideController over = animator.runtimeAnimatorController as AnimatorOverrideController;
            if (over == null)
            {
                over = new AnimatorOverrideController(animator.runtimeAnimatorController);
                (over as UnityEngine.Object).name = prefab.name + "_animator";
            }
            AnimatorOverrideController overrides = over;
            // only override a clip the animator's state machine actually references
            if (!overrides.animationClips.Any(c => c != null && c.name == vanillaClip))
            {
                Jotunn.Logger.LogWarning($"Yuletide: {prefab.name}: the animator has no clip '{vanillaClip}'");
                return false;
            }
            // The override is keyed by the original clip's name, and the animator is then pointed
            // at the override controller.
            overrides[vanillaClip] = clip;
            animator.runtimeAnimatorController = overrides;
            return true;
        }
    }
}
