using System;

namespace LethalMoon
{
    // The pure schedule of dusk. Zero is full day; the night dome fades in between
    // FadeStart and FadeEnd of the day and stays at full night after. The stars are the
    // night dome's, so the stars follow the same clock.
    public static class SkyCycle
    {
        private const float FadeStart = 0.62f, FadeEnd = 0.7f;

        public static float NightAmount(float normalizedTimeOfDay)
        {
            // Clamped to 0..1; for example 0.66 of the day gives (0.66 - 0.62) / 0.08 = 0.5, half
            // night.
            return Math.Min(1f, Math.Max(0f, (normalizedTimeOfDay - FadeStart) / (FadeEnd - FadeStart)));
        }
    }
}
