/*
 * Varies a Light's intensity every frame with Perlin noise, around the intensity it had when the
 * component woke.
 */
using UnityEngine;

namespace Yuletide.Pieces
{
    // Gentle ~25% candle-flame flicker on the holiday centrepiece lights.
    internal class YuleFlicker : MonoBehaviour
    {
        private Light _light;
        private float _base;
        private float _seed;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _base = _light != null ? _light.intensity : 1f;
            _seed = UnityEngine.Random.value * 100f;
        }

        private void Update()
        {
            if (_light == null) return;
            float n = Mathf.PerlinNoise(_seed, Time.time * 3.2f);
            // Noise near 0 gives 75% of the base intensity, 0.5 gives exactly the base, and near 1
            // gives 125%.
            _light.intensity = _base * (0.75f + 0.5f * n);
        }
    }
}
