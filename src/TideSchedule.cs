using System;

namespace LethalMoon
{
    // The tide comes in on Percent of the days; the warning gives a minute's notice, the
    // water rises for two minutes to just past the entrance's knee, holds three minutes
    // and drains home in one.
    public static class TideSchedule
    {
        public const int Percent = 40;
        public const float WarnAt = 0.4f;    // that day's normalized time
        private const float WarnSeconds = 60f;
        private const float RiseSeconds = 120f, HoldSeconds = 180f, DrainSeconds = 60f;

        public static bool IsTideDay(int seed)
        {
            unchecked
            {
                // Mixes the seed so neighbouring seeds don't share an answer; % 100 gives 0 to 99,
                // and below 40 is a tide day.
                uint mixed = (uint)((seed * (int)0x9E3779B1 ^ ((uint)(seed * (int)0x9E3779B1) >> 15)) * (int)0x85EBCA77);
                mixed = (mixed ^ (mixed >> 13)) % 100u;
                return mixed < Percent;
            }
        }

        public static bool Warning(float time, float daySeconds)
        {
            // Seconds since WarnAt; on a 900 s day the warning runs from 0.4 to about 0.467.
            float at = (time - WarnAt) * daySeconds;
            return at >= 0f && at < WarnSeconds;
        }

        public static float Level(float time, float daySeconds)
        {
            // The water is full 180 s after WarnAt, holds until 360 s and is dry at 420 s; on a
            // 900 s day that is 0.4 + 420 / 900 ≈ 0.867.
            float at = (time - WarnAt) * daySeconds - WarnSeconds;
            if (at <= 0f) return 0f;
            if (at < RiseSeconds) return at / RiseSeconds;
            if (at < RiseSeconds + HoldSeconds) return 1f;
            return Math.Max(0f, 1f - (at - RiseSeconds - HoldSeconds) / DrainSeconds);
        }
    }
}
