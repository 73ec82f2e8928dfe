/*
 * Turns the moon's weather into a lunar eclipse on some days. Enable stores the level and logger
 * and hooks three game methods. Decide runs after the game sets weather and chooses whether the
 * eclipse is on. Apply then derives both enemy power limits from the baseline given to
 * SetBaseline. The postfixes rewrite map and terminal text while it lasts. Run tints the scene's
 * fog, adds a purple global look that is hidden indoors, and shows a tip once after landing.
 */
using System.Collections;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace LethalMoon;

// Lunar eclipse weather for the moon: changed enemy power limits, a purple
// tint over the level and a notice once the ship has landed.
internal static class LunarEclipse
{
    /// <summary>
    /// When set, it replaces the seed-based choice in Decide; null leaves the choice to
    /// DinerRules.IsLunar.
    /// </summary>
    public static bool? Force;

    private static SelectableLevel level;
    private static ManualLogSource log;

    /// <summary>
    /// Unity multiplies colours channel by channel, so in Run this keeps blue and cuts red and
    /// green in each fog colour.
    /// </summary>
    public static readonly Color Tint = new Color(0.62f, 0.35f, 1f);

    /// <summary>
    /// Set only in Decide, and read by Apply, both postfixes, Run and OutdoorGuests.
    /// </summary>
    public static bool Active { get; private set; }

    public static void Enable(SelectableLevel moon, ManualLogSource logger)
    {
        level = moon; log = logger;
        // Each patch is a postfix, so it runs after the game's own method has set the weather,
        // written the map screen text or produced terminal text.
        var harmony = new Harmony("com.lethalmoon.plugin.lunar");
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "SetPlanetsWeather"),
            postfix: new HarmonyMethod(typeof(LunarEclipse), "Decide"));
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "SetMapScreenInfoToCurrentLevel"),
            postfix: new HarmonyMethod(typeof(LunarEclipse), "OnMapScreen"));
        harmony.Patch(AccessTools.Method(typeof(Terminal), "TextPostProcess"),
            postfix: new HarmonyMethod(typeof(LunarEclipse), "OnTerminalText"));
    }

    /// <summary>
    /// -1 means no baseline yet, and Apply leaves the level's limits alone until SetBaseline
    /// supplies one.
    /// </summary>
    private static int baseInside = -1;
    private static int baseOutside = -1;

    public static void SetBaseline(int inside, int outside)
    {
        baseInside = inside;
        baseOutside = outside;
        // Applying at once means a baseline set after Decide still takes the current eclipse state
        // into account.
        Apply();
    }

    public static void Decide()
    {
        var start = StartOfRound.Instance;
        if (start == null || level == null) return;
        // Decided afresh on every weather roll, so one day's eclipse does not carry over; Force =
        // false keeps it off whatever the seed.
        Active = Force ?? DinerRules.IsLunar(start.randomMapSeed);
        // When inactive, the weather the game picked is left as it is.
        if (Active) level.currentWeather = LevelWeatherType.Eclipsed;
        Apply();
        log.LogInfo($"BRINEBITE weather {level.currentWeather}{(Active ? " (lunar eclipse)" : "")} inside={level.maxEnemyPowerCount} outside={level.maxOutsideEnemyPowerCount}");
    }

    private static void Apply()
    {
        if (level == null || baseInside < 0) return;
        // Both limits are recomputed from the stored baseline each time, so repeated calls do not
        // compound.
        level.maxEnemyPowerCount = DinerRules.InsidePower(baseInside, Active);
        level.maxOutsideEnemyPowerCount = DinerRules.OutsidePower(baseOutside, Active);
    }

    private static void OnMapScreen(StartOfRound __instance)
    {
        // Only the screen showing this moon is rewritten.
        if (Active && __instance.currentLevel == level && __instance.screenLevelDescription != null)
            __instance.screenLevelDescription.text = DinerRules.LunarScreen(__instance.screenLevelDescription.text);
    }

    private static void OnTerminalText(ref string __result)
    {
        // Applies to every terminal text produced while the eclipse is active.
        if (Active && __result != null)
            __result = DinerRules.LunarText(__result);
    }

    public static IEnumerator Run(Scene scene)
    {
        if (!Active) yield break;
        foreach (var vol in scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Volume>(true)))
        {
            // Volumes with no profile or no Fog override are skipped.
            if (vol.profile == null || !vol.profile.TryGet(out Fog fog)) continue;
            fog.albedo.Override(fog.albedo.value * Tint);
            fog.color.Override(fog.color.value * Tint);
        }
        // Moving it into the moon scene makes it unload together with that scene.
        var go = new GameObject("BrinebiteLunarLook");
        SceneManager.MoveGameObjectToScene(go, scene);
        var look = go.AddComponent<Volume>();
        look.isGlobal = true;
        look.priority = 50f;
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var adjust = profile.Add<ColorAdjustments>(false);
        adjust.colorFilter.Override(new Color(0.85f, 0.5f, 1f));
        adjust.saturation.Override(15f);
        look.sharedProfile = profile;
        var start = StartOfRound.Instance;
        bool warned = false;
        // Polls about five times a second until the volume is gone or the scene unloads.
        while (look != null && scene.isLoaded)
        {
            var me = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            // A dead player sees through the spectated one, so the look
            // follows whoever is being watched.
            if (me != null && me.isPlayerDead && me.spectatedPlayerScript != null) me = me.spectatedPlayerScript;
            // Weight 0 hides the purple look inside the facility; weight 1 shows it in full
            // outside.
            look.weight = me != null && me.isInsideFactory ? 0f : 1f;
            // The flag limits the tip to one showing per run; the 3-second wait also pauses weight
            // updates once.
            if (!warned && start.shipHasLanded)
            {
                warned = true;
                yield return new WaitForSeconds(3f);
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("LUNAR ECLIPSE", "The moon has turned purple. Far more of them are out tonight.", true, false, "LC_Tip1");
                log.LogInfo("BRINEBITE lunar eclipse: landed");
            }
            yield return new WaitForSeconds(0.2f);
        }
        // The profile and its colour component outlive the scene, so they go with it.
        Object.Destroy(adjust);
        Object.Destroy(profile);
    }
}
