using System;
using UnityEngine;

namespace Yuletide.Pieces
{
    // Every bulb twinkles on its own random rhythm, bright and saturated, with
    // the occasional full-dazzle sparkle. Up to six bulbs are looked up on the
    // decorated model.
    internal class TreeTwinkle : MonoBehaviour
    {
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        private Renderer[] _lights;
        private MaterialPropertyBlock _block;
        private float[] _speed;
        private float[] _phase;
        private float[] _sparkleAt;
        private Color[] _tint;

        private void Start()
        {
            var found = new System.Collections.Generic.List<Renderer>();
            for (int i = 0; i < 6; i++)
            {
                // Bulbs are named yule_tree_light0 to yule_tree_light5. Missing bulbs, and bulbs
                // without a Renderer, are skipped.
                Transform t = transform.Find("yule_tree_light" + i);
                if (t != null && t.GetComponent<Renderer>() != null) found.Add(t.GetComponent<Renderer>());
            }
            _lights = found.ToArray();

            // Each instance owns its own randomness: the bulbs of different trees
            // are out of sync, and none of them twinkle in lockstep.
            _block = new MaterialPropertyBlock();
            int n = _lights.Length;
            _speed = new float[n];
            _phase = new float[n];
            _sparkleAt = new float[n];
            _tint = new Color[n];
            // The seed is the instance ID, so each tree in a session gets its own speeds and
            // phases.
            System.Random rnd = new System.Random(GetInstanceID());
            var palette = new[]
            {
                new Color(1f, 0.90f, 0.75f), // warm clear
                new Color(1f, 0.80f, 0.60f), // soft orange
                new Color(0.9f, 1f, 0.85f),  // fresh pine-green tint
                new Color(1f, 0.95f, 0.9f),  // pure soft white
                new Color(0.85f, 0.95f, 1f), // icy
                new Color(1f, 0.85f, 0.85f), // rose
            };
            for (int i = 0; i < n; i++)
            {
                // Twinkle speed ranges from 0.7 to 1.8, phase from 0 to 10 s, and the first
                // sparkle comes within 4 s.
                _speed[i] = 0.7f + (float)rnd.NextDouble() * 1.1f;
                _phase[i] = (float)rnd.NextDouble() * 10f;
                _sparkleAt[i] = Time.time + (float)rnd.NextDouble() * 4f;
                // There are six bulbs and six colours, so every bulb gets a different tint.
                _tint[i] = palette[i % palette.Length];
            }
        }

        private void Update()
        {
            if (_lights == null || _lights.Length == 0) return;

            Camera cam = Utils.GetMainCamera();
            // Trees beyond 80 m are not updated. Comparing squared distances avoids a square root.
            if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > 80f * 80f) return;

            // Brighter at night, dimmed by day (client-side only — no network
            // traffic, and it follows the time of day).
            float night = (EnvMan.instance != null && EnvMan.IsNight()) ? 1.1f : 0.55f;

            float now = Time.time;
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] == null) continue;

                // Smooth base twinkle from a slow sine, plus occasional bright
                // sparkles that flare up and die back.
                float k = 0.5f + 0.5f * Mathf.Sin((now + _phase[i]) * _speed[i] * 2.1f);
                // Squaring k keeps bulbs dim for most of the cycle. Base brightness runs from 0.25
                // to 1.3 times the night factor.
                float strength = night * (0.25f + 1.05f * k * k);

                if (now >= _sparkleAt[i])
                {
                    _sparkleAt[i] = now + 1.5f + UnityEngine.Random.value * 4.5f;
                }
                // Each sparkle is a 0.3 s triangle that ends at the scheduled time and peaks 0.15
                // s before it. At night, a full sparkle pushes strength to 1.1 × (1.3 + 1.6) ≈
                // 3.2.
                float s = Mathf.Clamp01(1f - Mathf.Abs(_sparkleAt[i] - now - 0.15f) / 0.15f);
                strength += s * 1.6f * night;

                // The property block sets emission per renderer without creating a material copy
                // for each bulb.
                _lights[i].GetPropertyBlock(_block);
                _block.SetColor(EmissionColor, _tint[i] * strength);
                _lights[i].SetPropertyBlock(_block);
            }
        }
    }
}
