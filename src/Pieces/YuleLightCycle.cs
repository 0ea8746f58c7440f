using UnityEngine;

namespace Yuletide.Pieces
{
    // A cycling festive lamp: it glides smoothly from one colour of its list to
    // the next, one colour per period, with no sudden flashes. Entirely
    // client-side.
    internal class YuleLightCycle : MonoBehaviour
    {
        public Color[] Colors = new Color[0];
        public float Period = 2.5f; // seconds per colour — a slow sway
        public float Offset;        // phase within a (possibly shared) lantern

        private Light _light;

        private void Awake()
        {
            _light = GetComponent<Light>();
        }

        private void Update()
        {
            if (_light == null || Colors == null || Colors.Length == 0) return;
            // t counts colour periods. With Period 2.5 and three colours, Time.time 6.25 gives t =
            // 2.5, which is halfway from the last colour back to the first.
            float t = (Time.time + Offset) / Period;
            int i = Mathf.FloorToInt(t) % Colors.Length;
            // SmoothStep makes each blend start and end at zero rate of change.
            _light.color = Color.Lerp(Colors[i], Colors[(i + 1) % Colors.Length], Mathf.SmoothStep(0f, 1f, t - Mathf.Floor(t)));
        }
    }
}
