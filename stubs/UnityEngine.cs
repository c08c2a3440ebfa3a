/*
 * Stand-in for the Unity engine: the host's part sets the Time values as the engine's loop advances
 * them; Mathf.Repeat is computed.
 */
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Mathf
    {
        /// <summary>Ramène t dans [0, length[, en bouclant.</summary>
        public static float Repeat(float t, float length)
        {
            return Math.Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        }
    }
}
