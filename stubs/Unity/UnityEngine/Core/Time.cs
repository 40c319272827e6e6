// Stand-in for Unity's UnityEngine.Time: a clock that advances one fixed step per frame, so runs repeat (written from the scripts' calls and Unity's public docs).
using System;

namespace UnityEngine
{
    public static class Time
    {
        static double now, unscaledNow, fixedNow, levelStart;
        static float delta, unscaledDelta;
        static bool inFixedStep;

        public static float time => (float)(inFixedStep ? fixedNow : now);
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float fixedTime => (float)fixedNow;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)unscaledNow;
        public static double realtimeSinceStartupAsDouble => unscaledNow;
        public static float timeSinceLevelLoad => (float)(now - levelStart);

        internal static void Advance(double step)
        {
            frameCount++;
            unscaledDelta = (float)step;
            unscaledNow += step;
            delta = (float)Math.Min(step, maximumDeltaTime) * timeScale;
            now += delta;
        }

        // One more fixed step is due while fixed time lags the frame's time (Unity runs FixedUpdate as often as needed).
        internal static bool NextFixedStep()
        {
            inFixedStep = false;
            if (fixedDeltaTime <= 0f || fixedNow + fixedDeltaTime > now + 1e-9) return false;
            fixedNow += fixedDeltaTime;
            return inFixedStep = true;
        }

        internal static void LevelLoaded() => levelStart = now;

        internal static void Reset()
        {
            now = unscaledNow = fixedNow = levelStart = 0;
            delta = unscaledDelta = 0f;
            frameCount = 0;
            inFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = .02f;
        }
    }
}
