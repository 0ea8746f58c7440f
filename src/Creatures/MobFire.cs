/*
 * Builds silent, recoloured fire effects from existing area-effect prefabs. CloneAoe clones a base
 * Aoe prefab under a new name, strips its sound with StripAudio, lets the caller adjust the
 * clone's Aoe, and registers it with PrefabManager. Later calls with the same name return the
 * registered prefab. Tint and Lifetime work on any effect object: Tint recolours its particles,
 * materials and lights, and Lifetime shortens its particles, flickering lights and timed
 * destruction.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal static class MobFire
    {
        public static void StripAudio(GameObject go)
        {
            // Other Audio* behaviours, such as filters, are destroyed before the AudioSource they
            // may require, because Unity will not destroy a component that another component still
            // requires.
            foreach (ZSFX s in go.GetComponentsInChildren<ZSFX>(true))
                UnityEngine.Object.DestroyImmediate(s);
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
                if (b != null && !(b is AudioSource) && b.GetType().Name.StartsWith("Audio"))
                    UnityEngine.Object.DestroyImmediate(b);
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(a);
        }
        public static GameObject CloneAoe(string name, string baseAoe, Action<GameObject, Aoe> tweak)
        {
            // A prefab already registered under this name is returned as is, so a repeated call
            // neither clones again nor reruns tweak.
            GameObject existing = PrefabManager.Instance.GetPrefab(name);
            if (existing != null)
                return existing;
            if (PrefabManager.Cache.GetPrefab<GameObject>(baseAoe) == null)
            {
                Jotunn.Logger.LogWarning($"Yuletide: area effect '{baseAoe}' not found for {name}");
                return null;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, baseAoe);
            if (go == null)
                return null;
            StripAudio(go);
            Aoe aoe = go.GetComponent<Aoe>();
            // Without an Aoe component the clone is still registered, but tweak is not called.
            if (aoe != null)
                tweak?.Invoke(go, aoe);
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        // Material edits copy first, so the shared material stays untouched.
        public static void Tint(GameObject go, Color a, Color b)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                float alpha = m.startColor.colorMax.a;
                m.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(a.r, a.g, a.b, alpha), new Color(b.r, b.g, b.b, alpha));
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // Only a colour over lifetime in gradient mode is replaced, with a white-to-warm
                // fade that keeps the old alpha keys.
                if (col.enabled && col.color.mode == ParticleSystemGradientMode.Gradient &&
                    col.color.gradient != null)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                                      new GradientColorKey(new Color(1f, 0.75f, 0.55f), 1f) },
                              col.color.gradient.alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
            foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null)
                    continue;
                Material mat = new Material(r.sharedMaterial) { name = "YuleFire_" + r.sharedMaterial.name };
                foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor" })
                    if (mat.HasProperty(prop))
                    {
                        Color c = mat.GetColor(prop);
                        // The new colour is a scaled by the old colour's brightest channel, and
                        // the old alpha is kept: (0.8, 0.4, 0.2) tinted with a = (0.2, 0.6, 1)
                        // gives (0.16, 0.48, 0.8).
                        float max = Mathf.Max(c.r, c.g, c.b);
                        Color h = a * max; h.a = c.a;
                        mat.SetColor(prop, h);
                    }
                r.sharedMaterial = mat;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                l.color = a;
        }

        public static void Lifetime(GameObject go, float seconds)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Lifetimes and durations are only ever shortened; Unity does not allow the
                // duration of a playing system to change, so a playing system keeps its duration.
                if (m.startLifetime.constantMax > seconds)
                    m.startLifetime = seconds;
                if (m.duration > seconds && !ps.isPlaying)
                    m.duration = seconds;
            }
            foreach (LightFlicker lf in go.GetComponentsInChildren<LightFlicker>(true))
            {
                // The time to live is set outright, so it can also grow; the fade is capped at 0.6
                // s.
                lf.m_ttl = seconds;
                lf.m_fadeDuration = Mathf.Min(lf.m_fadeDuration, 0.6f);
            }
            foreach (TimedDestruction td in go.GetComponentsInChildren<TimedDestruction>(true))
                td.m_timeout = Mathf.Min(td.m_timeout, seconds + 2f);
        }
    }
}
