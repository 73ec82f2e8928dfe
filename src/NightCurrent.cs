using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalMoon;

// A night-time current: once it is dark enough, a player outside is pushed
// along one of fourteen gusts per day. Each gust blows over the first 35%
// of its window, ramping in and out over its first and last second, in a
// direction hashed from its number. Shortly before a gust rises only a
// quiet hum plays as a warning.
public static class NightCurrent
{
    /// <summary>
    /// Normalized time 0..1 splits into 14 slots; gust n owns [n/14, (n+1)/14).
    /// </summary>
    public const int Cycles = 14;
    public const float Share = 0.35f;
    public const float Top = 3.5f;
    public const float Ramp = 1f;
    public const float WarnSeconds = 2f;

    private const float DarkEnough = 0.5f;

    /// Zero when there is no gust, otherwise gust n's direction as a
    /// world-space unit vector on the XZ plane and its current strength.
    public static (float x, float z, float strength) Gust(float time, float night, float daySeconds)
    {
        // No gust until the night amount reaches 0.5.
        if (night < DarkEnough) return (0f, 0f, 0f);
        var r = time * Cycles;
        var n = (int)Math.Floor(r);
        // Fraction of the way through the slot; time 0.5 gives r = 7, n = 7, phase 0, the start of
        // gust 7.
        var phase = r - n;
        if (phase >= Share) return (0f, 0f, 0f);
        var span = daySeconds / Cycles;
        // Seconds since the gust began, over Ramp. A 840 s day gives 60 s slots and 21 s gusts;
        // phase 0.1 means 6 s in, which is full strength.
        var tIn = phase * span / Ramp;
        var tOut = (Share - phase) * span / Ramp;
        var strength = Top * Math.Min(1, Math.Min(tIn, tOut));
        // Hashes n into 16 bits scaled to [0, 2π), so the same gust number always blows the same
        // way.
        var bearing = (uint)(n * unchecked((int)2654435761u) >> 8 & 65535) / 65536f * 2 * MathF.PI;
        return (MathF.Cos(bearing), MathF.Sin(bearing), strength);
    }

    /// The two seconds before a gust rises.
    public static bool Warning(float time, float night, float daySeconds)
    {
        if (night < DarkEnough) return false;
        var r = time * Cycles;
        var phase = r - (float)Math.Floor(r);
        if (phase < Share) return false;
        // Warns once the quiet part has at most two seconds left; with 60 s slots that is phase ≥
        // about 0.967.
        return (1f - phase) * daySeconds / Cycles <= WarnSeconds;
    }
}

internal static class NightCurrentRun
{
    /// Test hook: play gusts (or their warning) at this moon time
    /// regardless of the real clock.
    internal static float? TimeOverride;

    public static IEnumerator Run(Scene scene, BepInEx.Logging.ManualLogSource log)
    {
        var host = new GameObject("BrinebiteCurrentHum");
        var hum = host.AddComponent<AudioSource>();
        SceneManager.MoveGameObjectToScene(host, scene);
        hum.clip = Synth.Whoosh();
        hum.loop = true;
        hum.spatialBlend = 0f;
        hum.volume = 0f;
        hum.Play();
        // -1 lets the first gust be logged.
        var slot = -1;
        while (scene.isLoaded && hum != null)
        {
            var start = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            var me = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            var volume = 0f;
            if (tod != null && me != null && start.shipHasLanded && !start.shipIsLeaving)
            {
                var t = TimeOverride ?? tod.normalizedTimeOfDay;
                var night = SkyCycle.NightAmount(t);
                // Real seconds in a day; the 0.01 floor keeps a zero speed multiplier from
                // dividing by zero.
                var day = tod.totalTime / Mathf.Max(0.01f, tod.globalTimeSpeedMultiplier);
                var g = NightCurrent.Gust(t, night, day);
                // Dead, indoor, in-ship and controller-disabled players are not pushed and hear no
                // hum.
                var caught = !me.isPlayerDead && !me.isInsideFactory
                    && !me.isInHangarShipRoom && me.thisController.enabled;
                if (caught && g.strength > 0)
                {
                    var now = Mathf.FloorToInt(t * NightCurrent.Cycles);
                    if (now != slot)
                    {
                        slot = now;
                        log.LogInfo($"BRINEBITE current: gust {now} dir=({g.x:F2},{g.z:F2})");
                    }
                    var dir = new Vector3(g.x, 0, g.z);
                    var ext = me.externalForces;
                    // Only the shortfall along the current is added, so
                    // existing external forces are never overwritten.
                    var along = Vector3.Dot(ext, dir);
                    // With 1 already along the gust and strength 3.5, only 2.5 is added; forces
                    // already past the strength stay as they are.
                    if (along < g.strength) ext += dir * (g.strength - along);
                    me.externalForces = ext;
                    // At full strength the hum reaches 0.7.
                    volume = g.strength / NightCurrent.Top * 0.7f;
                }
                else if (caught && NightCurrent.Warning(t, night, day))
                {
                    volume = 0.12f;
                }
            }
            // Volume changes by at most 0.6 per second, so fading from 0.7 to silence takes about
            // 1.2 s.
            hum.volume = Mathf.MoveTowards(hum.volume, volume, Time.deltaTime * 0.6f);
            yield return null;
        }
    }
}
