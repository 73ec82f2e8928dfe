using System.Collections;
using UnityEngine.SceneManagement;

namespace LethalMoon;

// Shows the HUD clock on a moon without a sun animator, hidden while the
// viewer is inside the facility.
internal static class MoonClock
{
    public static IEnumerator Run(Scene scene)
    {
        // Starting at zero shows the clock on the first pass.
        var nextShow = 0f;
        while (scene.isLoaded)
        {
            var tod = TimeOfDay.Instance;
            var hud = HUDManager.Instance;
            var me = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // Moons with a sun animator are left alone.
            if (tod != null && hud != null && me != null && tod.currentDayTimeStarted && tod.sunAnimator == null)
            {
                // Without a sun animator the normalized time is set here
                // from the current day time.
                tod.normalizedTimeOfDay = tod.currentDayTime / tod.totalTime;
                // A dead player follows the spectated one.
                var viewer = me.isPlayerDead && me.spectatedPlayerScript != null ? me.spectatedPlayerScript : me;
                // Visibility is set every frame so entering or leaving the facility hides or shows
                // it at once.
                hud.SetClockVisible(!viewer.isInsideFactory);
                // The clock text is refreshed at most once a second.
                if (UnityEngine.Time.time >= nextShow)
                {
                    nextShow = UnityEngine.Time.time + 1f;
                    hud.SetClock(tod.normalizedTimeOfDay, tod.numberOfHours, true);
                }
            }
            yield return null;
        }
    }
}
