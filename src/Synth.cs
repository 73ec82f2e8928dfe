using UnityEngine;

namespace LethalMoon
{
    // One-shot clips made on the spot: a cue that comes and goes in seconds has no
    // business in the mod's asset bundle, which is scene-shaped.
    internal static class Synth
    {
        /// <summary>
        /// Every clip is mono at this rate, so 2 * Rate samples make two seconds.
        /// </summary>
        const int Rate = 22050;

        // Two seconds of a tone rising from 600 Hz to 1000 Hz and falling back.
        public static AudioClip Siren()
        {
            float[] samples = new float[2 * Rate];
            float phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / samples.Length;
                // The sine starts at its trough, giving 600 Hz at the start, 1000 Hz at the middle
                // and 600 Hz again at the end.
                float hz = 800f + 200f * Mathf.Sin(t * Mathf.PI * 2f - Mathf.PI / 2f);
                // Phase is accumulated in cycles, so the sweeping pitch has no jumps.
                phase += hz / Rate;
                // A second harmonic at 0.3; the peak stays under (1 + 0.3) * 0.45 = 0.585.
                samples[i] = (Mathf.Sin(phase * Mathf.PI * 2f) + 0.3f * Mathf.Sin(phase * Mathf.PI * 4f)) * 0.45f;
            }
            return Clip("BrinebiteSiren", samples);
        }

        // Two seconds of filtered noise, swelling twice.
        public static AudioClip Whoosh()
        {
            float[] samples = new float[2 * Rate];
            // A fixed seed gives the same noise on every call.
            System.Random rng = new System.Random(7);
            float smooth = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                // This is a one-pole low-pass of the noise; the factor 7 makes up the level it
                // loses.
                smooth += ((float)rng.NextDouble() * 2f - 1f - smooth) * 0.025f;
                // The swell runs 0.4 to 1.0, peaking twice over the clip.
                float swell = 0.7f + 0.3f * Mathf.Sin((float)i / samples.Length * Mathf.PI * 4f);
                samples[i] = smooth * 7f * swell;
            }
            // faded in and out at the ends
            for (int i = 0; i < 2000; i++)
            {
                // 2000 samples is about 0.09 s at 22050 Hz.
                float edge = i / 2000f;
                samples[i] *= edge; samples[samples.Length - 1 - i] *= edge;
            }
            return Clip("BrinebiteWhoosh", samples);
        }

        // A drone of three low notes, left to loop for as long as it is needed.
        public static AudioClip Drone()
        {
            // 44100 samples hold 92, 138 and 185 whole cycles of the three notes, so the loop has
            // no seam.
            float[] samples = new float[2 * Rate]; // divides every note's rate evenly
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / Rate;
                samples[i] = (Mathf.Sin(t * Mathf.PI * 2f * 46f) * 0.5f
                    + Mathf.Sin(t * Mathf.PI * 2f * 69f) * 0.25f
                    + Mathf.Sin(t * Mathf.PI * 2f * 92.5f) * 0.12f) * 0.5f;
            }
            return Clip("BrinebiteDrone", samples);
        }

        // A drip: a quarter second of a falling ping.
        public static AudioClip Drip()
        {
            // 22050 / 4 = 5512 samples; the pitch falls from 1900 Hz to 800 Hz while the level
            // decays to e^-9.
            float[] samples = new float[Rate / 4];
            float phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float p = (float)i / samples.Length;
                phase += (1900f - 1100f * p) / Rate;
                samples[i] = Mathf.Sin(phase * Mathf.PI * 2f) * Mathf.Exp(-p * 9f) * 0.5f;
            }
            return Clip("BrinebiteDrip", samples);
        }

        // The tide's horn: three seconds, two notes a third apart with a breath between.
        public static AudioClip Horn()
        {
            float[] samples = new float[3 * Rate];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = (float)i / Rate;
                // Each note ramps in and out over 1/8 s; the first sounds from 0 to 1.2 s, the
                // second from 1.6 to 2.9 s.
                float shape = t < 1.2f ? Mathf.Min(1f, Mathf.Min(t, 1.2f - t) * 8f)
                    : t > 1.6f && t < 2.9f ? Mathf.Min(1f, Mathf.Min(t - 1.6f, 2.9f - t) * 8f) : 0f;
                // The pitch switches at 1.5 s, inside the silent gap, so the jump isn't heard.
                float hz = t < 1.5f ? 118f : 94f;
                samples[i] = shape * (Mathf.Sin(t * Mathf.PI * 2f * hz)
                    + 0.5f * Mathf.Sin(t * Mathf.PI * 4f * hz)
                    + 0.25f * Mathf.Sin(t * Mathf.PI * 6f * hz)) * 0.4f;
            }
            return Clip("BrinebiteHorn", samples);
        }

        static AudioClip Clip(string name, float[] samples)
        {
            // The clip is mono, at Rate and not streamed; its samples are set once with SetData.
            var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
