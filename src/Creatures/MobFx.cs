/*
 * Builds and caches modified copies of game effect prefabs, and rewires creature, weapon,
 * projectile and footstep effect lists to use them. Sound, Pitched, Silent, Tinted and Burst each
 * derive a name key, return the cached clone if there is one, and otherwise clone a base prefab
 * through Jotunn's PrefabManager, edit its components, pass it to Register and cache it. The scrub
 * helpers walk a mob's EffectList fields by reflection and swap each vanilla-audio entry for a
 * silent clone. OwnVoice and ScrubVanillaSounds combine these pieces into whole-mob edits. LoadWav
 * turns embedded WAV resources into AudioClips through reflection, and Sound uses those clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace Yuletide.Creatures
{
    // Cloned vanilla prefabs with their ZSFX clips swapped for Yuletide ones.
    internal static class MobFx
    {
        /// <summary>
        /// Shared by every creator method and keyed by the generated prefab name. It can also hold
        /// null for Silent rejections, and TryGetValue still finds those, so a rejected prefab is
        /// never cloned again.
        /// </summary>
        static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Decoded clips keyed by WAV name without the extension. Only successful loads are stored.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.Object> Clips = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// AudioClip is reached by its assembly-qualified name, and its Create and SetData methods
        /// are called through reflection in LoadWav.
        /// </summary>
        static readonly Type ClipType = System.Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
        /// <summary>
        /// Sound overwrites this public field with a one-element array of the clip type.
        /// </summary>
        static readonly FieldInfo ClipsField = typeof(ZSFX).GetField("m_audioClips");
        /// <summary>
        /// object.MemberwiseClone, used by Silenced to make shallow copies of EffectData entries.
        /// </summary>
        static readonly MethodInfo CloneMethod = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        // Wav embedded in the DLL -> AudioClip, set as the only clip of every ZSFX in a cloned sfx prefab.
        public static GameObject Sound(string wav, string baseSfx = "sfx_arrow_hit",
            float pitchMin = 0.92f, float pitchMax = 1.08f, float volume = 1f)
        {
            // Pitch and volume are rounded to hundredths. For example, wav "x" with 0.92, 1.08 and
            // 1 gives "YuleSfx_x_92_108_100". baseSfx is not part of the key, so a later call with
            // another base returns the first clone.
            string key = $"YuleSfx_{wav}_{Mathf.RoundToInt(pitchMin * 100)}_{Mathf.RoundToInt(pitchMax * 100)}_{Mathf.RoundToInt(volume * 100)}";
            if (Cache.TryGetValue(key, out var cached)) return cached;

            // A missing or unreadable WAV returns null before any clone is made.
            UnityEngine.Object clip = LoadWav(wav);
            if (clip == null) return null;

            var go = PrefabManager.Instance.CreateClonedPrefab(key, baseSfx);
            if (go == null) return null;
            // m_audioClips is set through reflection.
            foreach (var f in go.GetComponentsInChildren<ZSFX>(true))
            {
                // Array.CreateInstance builds an array of the runtime AudioClip type so the
                // reflected field accepts it. Each ZSFX gets its own array.
                var arr = Array.CreateInstance(ClipType, 1);
                arr.SetValue(clip, 0);
                ClipsField.SetValue(f, arr);
                f.m_minPitch = pitchMin; f.m_maxPitch = pitchMax;
                // Volume is fixed (min equals max), while pitch varies within the given range.
                f.m_minVol = volume; f.m_maxVol = volume;
            }
            Register(go);
            Cache[key] = go;
            return go;
        }

        // Vanilla sound clone with its pitch and volume scaled.
        public static GameObject Pitched(string baseSfx, float pitch, float volume = 1f)
        {
            // Only the base name and the pitch in hundredths form the key, e.g.
            // "YuleSfx_sfx_x_p85" for 0.85. Volume is not included.
            string key = $"YuleSfx_{baseSfx}_p{Mathf.RoundToInt(pitch * 100)}";
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // A missing base prefab returns null and caches nothing.
            if (PrefabManager.Cache.GetPrefab<GameObject>(baseSfx) == null) return null;
            var go = PrefabManager.Instance.CreateClonedPrefab(key, baseSfx);
            foreach (var f in go.GetComponentsInChildren<ZSFX>(true))
            {
                // The existing ranges are scaled rather than replaced. For example, a base pitch
                // of 0.9–1.1 with pitch 0.8 becomes 0.72–0.88.
                f.m_minPitch *= pitch; f.m_maxPitch *= pitch;
                f.m_minVol *= volume; f.m_maxVol *= volume;
            }
            Register(go);
            Cache[key] = go;
            return go;
        }

        // ----- audio scrub -----

        // Vanilla effect that carries its own audio.
        public static bool IsVanillaAudio(GameObject p)
            => p != null && !p.name.StartsWith("Yule")
            && (p.name.StartsWith("sfx_") || p.GetComponentInChildren<ZSFX>(true) != null || p.GetComponentInChildren<AudioSource>(true) != null);

        // The same effect with every sound bit stripped.
        public static GameObject Silent(GameObject p)
        {
            // Null, non-vanilla and Yule-made prefabs pass through unchanged.
            if (!IsVanillaAudio(p)) return p;
            // A plain sfx_ prefab has no visual part: just drop it from the list.
            if (p.name.StartsWith("sfx_")) return null;
            // Cloning happens once per source prefab name, whichever list asks for it.
            string key = "YuleSilent_" + p.name;
            if (Cache.TryGetValue(key, out var cached)) return cached;

            var go = PrefabManager.Instance.CreateClonedPrefab(key, p);
            if (go == null) { Cache[key] = null; return null; }  // cache the rejection too
            // Remove ZSFX, every other Audio* behaviour and the AudioSources; keep the visual parts.
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.DestroyImmediate(z);
            // Other audio behaviours are found by type name prefix. AudioSource is skipped here
            // because the next loop handles it.
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (b == null) continue;
                if (b is AudioSource) continue;
                if (!b.GetType().Name.StartsWith("Audio")) continue;
                UnityEngine.Object.DestroyImmediate(b);
            }
            foreach (var s in go.GetComponentsInChildren<AudioSource>(true))
            {
                // Each source is muted and disabled before removal, so it stays quiet even if the
                // destroy does not take.
                s.playOnAwake = false; s.mute = true; s.enabled = false;
                UnityEngine.Object.DestroyImmediate(s);
            }
            // A clone with no particle system, light or renderer would show nothing once muted.
            if (go.GetComponentInChildren<ParticleSystem>(true) == null
                && go.GetComponentInChildren<Light>(true) == null
                && go.GetComponentInChildren<Renderer>(true) == null)
            {
                // The unregistered clone is destroyed, and null is cached so callers drop the
                // entry.
                UnityEngine.Object.DestroyImmediate(go);  // purely audible -> silent = invisible: drop it
                Cache[key] = null;
                return null;
            }
            Register(go);
            Cache[key] = go;
            return go;
        }

        /// <summary>
        /// Rebuilds an EffectData array. Null entries are dropped. Entries with no prefab, or a
        /// non-vanilla one, are kept as they are. Each vanilla entry adds one to changed and is
        /// then replaced by a copy pointing at the silent clone, or dropped when Silent returns
        /// null. The count includes dropped entries.
        /// </summary>
        static EffectList.EffectData[] Silenced(EffectList.EffectData[] list, ref int changed)
        {
            var kept = new List<EffectList.EffectData>();
            foreach (var d in list ?? new EffectList.EffectData[0])
            {
                if (d?.m_prefab == null || !IsVanillaAudio(d.m_prefab)) { if (d != null) kept.Add(d); continue; }
                changed++;
                var silent = Silent(d.m_prefab);
                if (silent == null) continue;
                // The entry is copied instead of edited because the original EffectData can be
                // shared by other lists or the vanilla prefab.
                var copy = (EffectList.EffectData)CloneMethod.Invoke(d, null);   // keeps every other field
                copy.m_prefab = silent;
                kept.Add(copy);
            }
            return kept.ToArray();
        }

        // Same effect tinted to a colour.
        public static GameObject Tinted(string baseVfx, Color color, float scale = 1f, string suffix = "")
        {
            // The key uses the RGB hex of the colour plus the suffix. Scale is not included, so
            // callers who need two scales of one colour must pass different suffixes.
            string key = $"YuleVfx_{baseVfx}_{ColorUtility.ToHtmlStringRGB(color)}{suffix}";
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // A missing base logs a warning and returns null without caching.
            if (PrefabManager.Cache.GetPrefab<GameObject>(baseVfx) == null) { Jotunn.Logger.LogWarning($"Yuletide: vfx '{baseVfx}' not found"); return null; }

            var go = PrefabManager.Instance.CreateClonedPrefab(key, baseVfx);
            go.transform.localScale *= scale;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var orig = main.startColor.color;
                // Start colour ranges from the tint down to 70% of it, keeping the original alpha.
                // For example, (1, 0.5, 0) ranges down to (0.7, 0.35, 0).
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(color.r, color.g, color.b, orig.a), new Color(color.r * 0.7f, color.g * 0.7f, color.b * 0.7f, orig.a));
                // Hierarchy scaling makes particles follow the root's scaled transform.
                if (scale != 1f) main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                var cfetime = ps.colorOverLifetime;  // these bake their own colours otherwise
                if (cfetime.enabled) cfetime.enabled = false;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = color;
            Register(go);
            Cache[key] = go;
            return go;
        }

        // A one-shot burst of `count` particles at spawn: the clone's child emitters are destroyed,
        // its root emitter and lights are switched off, and its material is borrowed for the burst emitter.
        public static GameObject Burst(string key, Color color, int count, float size, float speed,
            float life, float gravity, float radius = 0.15f, bool glow = false)
        {
            // The caller's key is prefixed, so Burst keys share the cache with Tinted ones under
            // "YuleVfx_".
            key = "YuleVfx_" + key;
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var go = PrefabManager.Cache.GetPrefab<GameObject>("vfx_arrowhit") != null
                ? PrefabManager.Instance.CreateClonedPrefab(key, "vfx_arrowhit") : null;
            if (go == null) return null;
            // The material is read before the child emitters are destroyed, because it may live on
            // one of them.
            var sparkMat = go.GetComponentsInChildren<ParticleSystemRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);

            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))   // the huge emitters inside it
            {
                // Any emitter that is not on the root is removed together with its whole
                // GameObject.
                if (ps.gameObject != go) UnityEngine.Object.DestroyImmediate(ps.gameObject);
                else ps.gameObject.SetActive(true);
            }
            foreach (var core in go.GetComponents<ParticleSystem>())   // root's own emitter would drown the burst
            {
                // The root emitter is kept but silenced: its emission and renderer are turned off.
                var em = core.emission; em.enabled = false;
                var r = core.GetComponent<ParticleSystemRenderer>(); if (r != null) r.enabled = false;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);

            var burstGo = new GameObject("burst");
            burstGo.transform.SetParent(go.transform, false);
            var p = burstGo.AddComponent<ParticleSystem>();
            var main = p.main;
            // This is one non-looping half-second cycle, so the burst fires once at spawn.
            main.duration = 0.5f; main.loop = false; main.playOnAwake = true;   // plays the instant it spawns
            // Each range runs from a fraction of the parameter up to the parameter itself. For
            // example, life 1 gives lifetimes of 0.6–1 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.25f));
            main.gravityModifier = gravity;
            // Twice the burst count leaves headroom. For example, count 20 allows 40 particles.
            main.maxParticles = count * 2;
            // World space leaves particles behind if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            var emission = p.emission; emission.rateOverTime = 0f;
            // All particles are emitted at time 0. The count is cast to short, so it must stay
            // within short range.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius;
            var cfetime = p.colorOverLifetime; cfetime.enabled = true;
            var grad = new Gradient();
            // The white colour keys leave the start colour unchanged. Alpha holds at 1 until 60%
            // of the lifetime, then fades to 0.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1, 0f), new GradientAlphaKey(1, 0.6f), new GradientAlphaKey(0, 1f) });
            cfetime.color = grad;   // particle keeps its own colour, fades out over its life
            var sol = p.sizeOverLifetime; sol.enabled = true;
            // Particles shrink linearly to 20% of their size with glow and to 70% without it.
            sol.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, glow ? 0.2f : 0.7f));
            var pr = burstGo.GetComponent<ParticleSystemRenderer>();
            if (sparkMat != null) pr.sharedMaterial = sparkMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;

            Register(go);
            Cache[key] = go;
            return go;
        }

        // Strips network sync components, gives silent fx a timed destruction, and registers the clone.
        static void Register(GameObject go)
        {
            // Network sync components are removed so the clone plays as a local effect.
            foreach (var s in go.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(s);
            foreach (var z in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(z);
            // A clone gets a 3-second self-destruct only if it has no TimedDestruction already and
            // no ZSFX anywhere in it. Sound clones are therefore left to their ZSFX.
            if (go.GetComponent<TimedDestruction>() == null && go.GetComponentInChildren<ZSFX>(true) == null)
            {
                var td = go.AddComponent<TimedDestruction>();   // visual fx die after a few seconds
                td.m_timeout = 3f; td.m_triggerOnAwake = true;
            }
            // Registration comes after all edits, and every creator method calls this before
            // caching.
            PrefabManager.Instance.AddPrefab(go);
        }

        // Plays `fx` once at a character's chest (used for our status-effect tells).
        public static void PlayOnce(EffectList fx, Character at)
        {
            // A null or empty list does nothing.
            if (fx == null || at == null || fx.m_effectPrefabs == null || fx.m_effectPrefabs.Length == 0) return;
            // The effect spawns at the character's centre point with its rotation, is parented to
            // its transform, and uses scale 1.
            fx.Create(at.GetCenterPoint(), at.transform.rotation, at.transform, 1f);
        }

        // True when every start-effect prefab of the status effect has a ZNetView on its root;
        // otherwise `bad` lists the names of those that don't.
        public static bool StartEffectsSafe(StatusEffect se, out string bad)
        {
            // bad is always assigned, even on the early true return.
            bad = "";
            // A missing status effect, list or array counts as safe.
            if (se == null || se.m_startEffects == null || se.m_startEffects.m_effectPrefabs == null) return true;
            foreach (var d in se.m_startEffects.m_effectPrefabs)
                if (d != null && d.m_prefab != null && d.m_prefab.GetComponent<ZNetView>() == null)
                    bad += (bad.Length > 0 ? ", " : "") + d.m_prefab.name;
            return bad.Length == 0;
        }

        /// <summary>
        /// Builds a new list from the given prefabs. Nulls are filtered out, and every entry is
        /// enabled.
        /// </summary>
        public static EffectList List(params GameObject[] prefabs)
            => new EffectList { m_effectPrefabs = prefabs.Where(p => p != null)
                .Select(p => new EffectList.EffectData { m_prefab = p, m_enabled = true }).ToArray() };

        // Existing list with extra prefabs appended (vanilla clip first, then ours).
        public static EffectList Plus(EffectList list, params GameObject[] prefabs)
        {
            // The old entries are carried over as the same objects into a new array, and the
            // appended prefabs follow them in order. A null list behaves as empty.
            var kept = new List<EffectList.EffectData>(list?.m_effectPrefabs ?? new EffectList.EffectData[0]);
            kept.AddRange(prefabs.Where(p => p != null)
                .Select(p => new EffectList.EffectData { m_prefab = p, m_enabled = true }));
            return new EffectList { m_effectPrefabs = kept.ToArray() };
        }

        // Swap a mob's full voice: hit/death on the Humanoid, alert/idle on the BaseAI.
        public static void Voice(GameObject prefab, EffectList alerted, EffectList idle,
            EffectList hit, EffectList death)
        {
            // Each list is assigned only when it is non-null. A prefab without Humanoid or
            // MonsterAI keeps those parts unchanged.
            var h = prefab.GetComponent<Humanoid>();
            if (h != null) { if (hit != null) h.m_hitEffects = hit; if (death != null) h.m_deathEffects = death; }
            var ai = prefab.GetComponent<MonsterAI>();
            if (ai != null) { if (alerted != null) ai.m_alertedEffects = alerted; if (idle != null) ai.m_idleSound = idle; }
        }

        // Swap in our own recorded voice for hit/death/alert/idle/attack at the mob's pitch
        // (deeper < 1 < higher), with optional hit/death bursts and a single footstep prefab.
        public static void OwnVoice(GameObject prefab, string prefix, GameObject hitFx, GameObject deathFx,
            GameObject step = null, float pitch = 1f)
        {
            // Each clip's name is formed from the prefix and purpose, with a ±6% pitch range
            // around the mob's pitch. For example, pitch 0.8 gives 0.752–0.848, which is keyed as
            // 75 and 85.
            GameObject VoiceClip(string what, float vol = 1f)
                => Sound($"yule_vo_{prefix}_{what}", "sfx_greydwarf_alerted",
                    0.94f * pitch, 1.06f * pitch, vol);

            // A missing WAV makes VoiceClip return null, which List filters out, so the list then
            // holds only the burst prefab.
            Voice(prefab,
                alerted: List(VoiceClip("alert")), idle: List(VoiceClip("idle", 0.8f)),
                hit: List(VoiceClip("hurt"), hitFx), death: List(VoiceClip("death"), deathFx));
            // Default weapons carry their own swing/hit effects: their vanilla sounds are silenced
            // and our attack clip is added to the swing.
            foreach (var entry in prefab.GetComponent<Humanoid>()?.m_defaultItems ?? new GameObject[0])
            {
                // Entries that are null or have no ItemDrop are skipped.
                var item = entry == null ? null : entry.GetComponent<ItemDrop>();
                if (item == null) continue;
                var a = item.m_itemData.m_shared.m_attack;
                // Vanilla start sounds are replaced by silent copies, and the attack clip is added
                // after them at full volume.
                a.m_startEffect = Plus(WithoutVanillaSounds(a.m_startEffect), VoiceClip("attack"));
                a.m_triggerEffect = WithoutVanillaSounds(a.m_triggerEffect);
                a.m_hitEffect = WithoutVanillaSounds(a.m_hitEffect);
            }
            // The attack clip at 0.8 volume is a separate Sound cache entry, because volume is
            // part of the key.
            MobOwnVoice.Install();
            (prefab.GetComponent<MobOwnVoice>() ?? prefab.AddComponent<MobOwnVoice>()).AttackVoice = List(VoiceClip("attack", 0.8f));
            // Every step effect gets exactly the one step prefab, or an empty array when none is
            // given.
            foreach (var fs in prefab.GetComponentsInChildren<FootStep>(true))
                foreach (var e in fs.m_effects) e.m_effectPrefabs = step != null ? new[] { step } : new GameObject[0];
        }

        // Silences every vanilla sound on a mob (its own lists, its default weapons, Yule projectiles
        // and footsteps), gives weapons without a hit sound our blow, and returns how many entries changed.
        public static int ScrubVanillaSounds(GameObject mob)
        {
            // Counts vanilla entries touched, including ones dropped entirely.
            int removed = 0;
            EffectList Clean(EffectList w)
            {
                // Unlike WithoutVanillaSounds, this rewrites the existing list object in place, so
                // every holder of that list sees the change.
                if (w?.m_effectPrefabs == null) return w;
                w.m_effectPrefabs = Silenced(w.m_effectPrefabs, ref removed);
                return w;
            }
            void CleanFields(object x)
            {
                if (x == null) return;
                // Only fields whose declared type is exactly EffectList are visited, public and
                // private alike.
                foreach (var f in x.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType == typeof(EffectList)) Clean((EffectList)f.GetValue(x));
            }
            // Character includes Humanoid and other subclasses. Other components on the mob are
            // not scanned.
            foreach (var c in mob.GetComponents<Component>())
                if (c is Character || c is BaseAI || c is Tameable || c is Procreation) CleanFields(c);

            var humanoid = mob.GetComponent<Humanoid>();
            // The blow sound is built once before the loop and shared by every weapon that needs
            // it.
            var blow = Sound("yule_sfx_blow", "sfx_arrow_hit", 0.85f, 1.1f, 0.9f);
            foreach (var entry in humanoid?.m_defaultItems ?? new GameObject[0])
            {
                var item = entry == null ? null : entry.GetComponent<ItemDrop>();
                if (item == null) continue;
                var s = item.m_itemData.m_shared;
                // The weapon is cleaned before the hit-sound check. Silent clones carry no ZSFX,
                // so a weapon whose only hit sound was vanilla counts as silent and receives the
                // blow.
                CleanFields(s); CleanFields(s.m_attack); CleanFields(s.m_secondaryAttack);
                bool hasHitSound = (s.m_attack.m_hitEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    .Concat(s.m_hitEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    .Any(e => e?.m_prefab != null && e.m_prefab.GetComponentInChildren<ZSFX>(true) != null);
                var projectile = s.m_attack.m_attackProjectile;
                // Projectile weapons are skipped here.
                if (!hasHitSound && projectile == null && blow != null)
                    s.m_attack.m_hitEffect = Plus(s.m_attack.m_hitEffect, blow);
                // Only projectiles named with the Yule prefix have their effect lists cleaned.
                // Others are left as they are.
                if (projectile != null && projectile.name.StartsWith("Yule"))
                    CleanFields(projectile.GetComponent<Projectile>());
            }
            foreach (var fs in mob.GetComponentsInChildren<FootStep>(true))
                foreach (var e in fs.m_effects ?? new List<FootStep.StepEffect>())
                {
                    if (e.m_effectPrefabs == null) continue;
                    var kept = new List<GameObject>();
                    // This follows the same rules as Silenced but works on plain GameObject
                    // arrays: null entries are dropped, and vanilla entries are swapped or
                    // removed.
                    foreach (var p in e.m_effectPrefabs)
                    {
                        if (!IsVanillaAudio(p)) { if (p != null) kept.Add(p); continue; }
                        removed++;
                        var silent = Silent(p);
                        if (silent != null) kept.Add(silent);
                    }
                    e.m_effectPrefabs = kept.ToArray();
                }
            MobOwnVoice.Install();
            // A MobOwnVoice component is added only if the mob has none, so a component set up by
            // OwnVoice keeps its attack voice.
            if (mob.GetComponent<MobOwnVoice>() == null) mob.AddComponent<MobOwnVoice>();
            return removed;
        }

        // Number of vanilla-audio top-level entries left across a mob's sound lists.
        public static int CountVanillaSounds(GameObject mob)
        {
            int n = 0;
            // Only top-level prefabs are checked. Silent clones have the Yule prefix, so they are
            // never counted.
            void CountList(EffectList l) { if (l?.m_effectPrefabs != null) n += l.m_effectPrefabs.Count(e => e?.m_prefab != null && IsVanillaAudio(e.m_prefab)); }
            void CountFields(object o)
            {
                if (o == null) return;
                foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType == typeof(EffectList)) CountList((EffectList)f.GetValue(o));
            }
            // Only Character and BaseAI components are scanned here, a narrower set than
            // ScrubVanillaSounds cleans.
            foreach (var c in mob.GetComponents<Component>())
                if (c is Character || c is BaseAI) CountFields(c);
            foreach (var it in mob.GetComponent<Humanoid>()?.m_defaultItems ?? new GameObject[0])
            {
                var s = it?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (s == null) continue;
                CountFields(s); CountFields(s.m_attack); CountFields(s.m_secondaryAttack);
                if (s.m_attack.m_attackProjectile != null && s.m_attack.m_attackProjectile.name.StartsWith("Yule")) CountFields(s.m_attack.m_attackProjectile.GetComponent<Projectile>());
            }
            foreach (var fs in mob.GetComponentsInChildren<FootStep>(true))
                foreach (var e in fs.m_effects ?? new System.Collections.Generic.List<FootStep.StepEffect>())
                    n += (e.m_effectPrefabs ?? new GameObject[0]).Count(IsVanillaAudio);
            return n;
        }

        // A copy of a list with its top-level vanilla sound entries silenced.
        public static EffectList WithoutVanillaSounds(EffectList list)
        {
            // The changed count is discarded here.
            int gone = 0;
            var l = new EffectList();
            // Entries without a prefab are filtered out first, and the result is always a new
            // EffectList. The original list and its entries are left unchanged.
            l.m_effectPrefabs = Silenced(
                (list?.m_effectPrefabs ?? new EffectList.EffectData[0]).Where(e => e?.m_prefab != null).ToArray(), ref gone);
            return l;
        }

        // Replaces a weapon's primary attack start/trigger/hit effects where a list is given.
        public static void AttackFx(GameObject item, EffectList start, EffectList trigger, EffectList hit = null)
        {
            // A null item or one without ItemDrop is ignored.
            var d = item == null ? null : item.GetComponent<ItemDrop>();
            if (d == null) return;
            var a = d.m_itemData.m_shared.m_attack;
            // A null argument keeps the existing list.
            if (start != null) a.m_startEffect = start;
            if (trigger != null) a.m_triggerEffect = trigger;
            if (hit != null) a.m_hitEffect = hit;
        }

        // A projectile's own hit effects.
        public static void ProjectileHit(GameObject projectile, EffectList hit)
        {
            var p = projectile == null ? null : projectile.GetComponent<Projectile>();
            // Nothing changes unless both the Projectile component and the list are present.
            if (p != null && hit != null) p.m_hitEffects = hit;
        }

        // WAV (PCM 16-bit, mono or stereo) embedded in the DLL -> AudioClip, cached per name.
        static UnityEngine.Object LoadWav(string name)
        {
            // Only successful loads are cached. A missing resource is looked up again on every
            // call.
            if (Clips.TryGetValue(name, out var cached)) return cached;
            try
            {
                var asm = typeof(MobFx).Assembly;
                // The first resource whose name ends in the WAV name plus ".wav" is used, compared
                // case-insensitively.
                string res = asm.GetManifestResourceNames().FirstOrDefault(n =>
                    n.EndsWith(name + ".wav", StringComparison.OrdinalIgnoreCase));
                if (res == null) { Jotunn.Logger.LogWarning("Yuletide: sound " + name + ".wav not embedded"); return null; }
                using (var br = new System.IO.BinaryReader(asm.GetManifestResourceStream(res)))
                {
                    // Skips the 12-byte RIFF/WAVE header before walking the chunks.
                    br.ReadBytes(12);
                    int channels = 1, rate = 22050, bits = 16; byte[] data = null;
                    // The loop stops once 8 or fewer bytes remain, since a chunk header needs 8
                    // bytes.
                    while (br.BaseStream.Position < br.BaseStream.Length - 8)
                    {
                        string tag = new string(br.ReadChars(4));
                        int len = br.ReadInt32();
                        // The fmt chunk is read as format, channels, sample rate, byte rate, block
                        // align and bits per sample. Any extra bytes past 16 are skipped.
                        if (tag == "fmt ") { br.ReadInt16(); channels = br.ReadInt16(); rate = br.ReadInt32(); br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16(); if (len > 16) br.ReadBytes(len - 16); }
                        else if (tag == "data") { data = br.ReadBytes(len); break; }
                        else br.ReadBytes(len);
                    }
                    // No data chunk, or a bit depth other than 16, returns null without caching.
                    if (data == null || bits != 16) return null;
                    // Samples are counted across all channels. For example, 88200 bytes of stereo
                    // data give 44100 samples and a clip length of 22050 frames.
                    int samples = data.Length / 2;
                    var pcm = new float[samples];
                    // Dividing by 32768 maps -32768..32767 to -1 up to just under 1.
                    for (int i = 0; i < samples; i++) pcm[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
                    // AudioClip.Create(name, samples, channels, sampleRate, stream=false)
                    var clip = (UnityEngine.Object)ClipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) })
                        .Invoke(null, new object[] { "yule_" + name, samples / channels, channels, rate, false });
                    // The interleaved samples are written starting at offset 0. Any exception is
                    // caught below, logged, and returns null.
                    ClipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { pcm, 0 });
                    Clips[name] = clip; return clip;
                }
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Yuletide: sound " + name + " failed: " + ex.Message); return null; }
        }
    }
}
