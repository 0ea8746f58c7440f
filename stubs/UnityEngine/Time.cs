// Stand-in for UnityEngine.Time: the clock that EngineLoop.Step advances (scaled, unscaled and fixed).
using System;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static double s_unscaledTime;
        internal static double s_fixedTime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static bool s_inFixedStep;

        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);

        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float unscaledTime => (float)s_unscaledTime;

        public static float unscaledDeltaTime => s_unscaledDeltaTime;

        // The loop's own unscaled clock: each step stands for deltaTime seconds of real time.
        public static float realtimeSinceStartup => (float)s_unscaledTime;

        public static int frameCount { get; private set; }

        /// <summary>
        /// Any value is accepted here, and BeginFrame treats a negative one as 0. Unity refuses
        /// values outside 0 to 100 and logs an error.
        /// </summary>
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_unscaledDeltaTime = dt;
            s_unscaledTime += dt;
            s_deltaTime = dt * Math.Max(0f, timeScale);
            s_time += s_deltaTime;
        }

        internal static void ResetClock()
        {
            s_time = 0;
            s_unscaledTime = 0;
            s_fixedTime = 0;
            s_deltaTime = 0f;
            s_unscaledDeltaTime = 0f;
            s_inFixedStep = false;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
