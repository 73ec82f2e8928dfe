/*
 * Builds a custom moon from two bundles beside the plugin, registers it with LethalLevelLoader,
 * and finishes it after the game's StartOfRound has started. Register must run first. It loads the
 * planet prefab, creates the level and its wrapper, builds the optional custom interior, and
 * patches StartOfRound.Start so that OnStartOfRoundStart runs after it. The static level, log and
 * interior fields carry state from Register to the postfix. The postfix falls back to the stock
 * Facility interior when the custom one was not built or did not finish.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalMoon;

internal static partial class BrinebiteMoon
{
    public const string SceneName = "BrinebiteScene";
    const string AssetsBundle = "brinebite.assets";
    const string SceneBundle = "brinebitescene.lethalbundle";
    static SelectableLevel level;
    static ManualLogSource log;
    static ExtendedDungeonFlow interior;

    // Visiting clients generate the interior from their own seed, which differs board to board.
    public static DungeonFlow DinerFlow => interior == null ? null : interior.DungeonFlow;

    public static void Register(string pluginFolder, ManualLogSource logger)
    {
        log = logger;
        string assets = Path.Combine(pluginFolder, AssetsBundle);
        string scene = Path.Combine(pluginFolder, SceneBundle);
        // The asset bundle is opened only when both files exist. The scene bundle itself is not
        // opened here; it is listed for streaming at registration instead.
        AssetBundle bundle = File.Exists(assets) && File.Exists(scene) ? AssetBundle.LoadFromFile(assets) : null;
        GameObject planet = bundle == null ? null : bundle.LoadAsset<GameObject>("BrinebitePlanet");
        // A null planet covers a missing file, an unreadable bundle and a bundle without the
        // prefab, and in each case nothing is registered or patched.
        if (planet == null)
        {
            log.LogWarning($"Brinebite skipped: {assets} or {scene} is missing or unreadable");
            return;
        }

        level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.name = "BrinebiteLevel";
        level.PlanetName = "77 Bikini Bottom";
        level.sceneName = SceneName;
        level.riskLevel = "S+";
        level.LevelDescription = "A sunken diner town. Something is still cooking.";
        level.planetPrefab = planet;
        level.currentWeather = LevelWeatherType.None;
        level.spawnEnemiesAndScrap = true;
        level.planetHasTime = true;
        level.DaySpeedMultiplier = 1f;
        // Public fields that the new instance left null get empty values before the level is
        // passed to LunarEclipse.Enable and the loader.
        FillNullMembers(level);
        LunarEclipse.Enable(level, logger);

        ExtendedLevel extended = ScriptableObject.CreateInstance<ExtendedLevel>();
        extended.name = "BrinebiteExtendedLevel";
        extended.SelectableLevel = level;
        extended.RoutePrice = 0;
        extended.OverrideCameraFarPlaneDistanceOutside = 950f;
        extended.OverrideDynamicRiskLevelAssignment = true;

        interior = InteriorSetup.Create(bundle, pluginFolder, logger);
        // The interior joins the mod only when InteriorSetup.Create returned one; otherwise the
        // mod carries the level alone.
        ExtendedContent[] content = interior == null ? new ExtendedContent[] { extended } : new ExtendedContent[] { extended, interior };
        ExtendedMod mod = ExtendedMod.Create("Brinebite", "LethalMoon", content);
        mod.StreamingLethalBundleNames.Add(SceneBundle);
        PatchedContent.RegisterExtendedMod(mod);
        // The postfix runs after every StartOfRound.Start, so its work repeats each time that
        // method runs.
        new Harmony("com.lethalmoon.plugin").Patch(
            AccessTools.Method(typeof(StartOfRound), "Start"),
            postfix: new HarmonyMethod(typeof(BrinebiteMoon), nameof(OnStartOfRoundStart)));
        log.LogInfo($"Brinebite registered: {level.PlanetName}");
    }

    static void OnStartOfRoundStart()
    {
        StartOfRound start = StartOfRound.Instance;
        if (start == null)
        {
            log.LogWarning("BRINEBITE data: StartOfRound is not ready");
            return;
        }

        SelectableLevel titan = start.levels.FirstOrDefault(l => l != null && l.PlanetName.Contains("Titan"));
        if (titan == null)
            log.LogWarning("BRINEBITE data: Titan level not found");
        else
            CopyLevelData(titan, start);

        // The Facility fallback is used when no interior was built or when InteriorSetup.Finish
        // returns false.
        if (interior == null || !InteriorSetup.Finish(interior))
            AllowFacilityInterior();

        Bounds inner = start.shipInnerRoomBounds.bounds;
        Bounds outer = start.shipBounds.bounds;
        log.LogInfo($"BRINEBITE ship elevator={start.elevatorTransform.position:F2} " +
            $"inner={inner.center:F2}/{inner.size:F2} " +
            $"outer={outer.center:F2}/{outer.size:F2} doorNode={start.shipDoorNode.position:F2} " +
            $"outsideSpawn={start.outsideShipSpawnPosition.position:F2} groundSpawn={start.groundOutsideShipSpawnPosition.position:F2}");
    }

    static void AllowFacilityInterior()
    {
        ExtendedDungeonFlow facility = PatchedContent.ExtendedDungeonFlows.FirstOrDefault(f => f.DungeonName == "Facility");
        if (facility == null)
        {
            log.LogWarning("BRINEBITE interior: Facility dungeon not found");
            return;
        }
        var names = facility.LevelMatchingProperties.planetNames;
        // The name check stops repeated postfix runs from adding a second entry, so only the first
        // run adds the weight-300 entry.
        if (names.All(n => n.Name != "Bikini Bottom"))
            names.Add(new StringWithRarity("Bikini Bottom", 300));
        log.LogInfo("BRINEBITE interior: Facility allowed");
    }

    /// <summary>
    /// Only null fields change. A null array becomes a zero-length array of its element type, a
    /// null List&lt;T&gt; a new empty list, a null string an empty string, and a null
    /// AnimationCurve an empty curve. A null serializable plain class with a parameterless
    /// constructor becomes a new instance. Unity objects and any other null field stay null, so a
    /// null string[] becomes string[0] while a null GameObject is left alone.
    /// </summary>
    static void FillNullMembers(object target)
    {
        foreach (FieldInfo field in target.GetType().GetFields())
        {
            if (field.GetValue(target) != null)
                continue;

            Type type = field.FieldType;
            if (type.IsArray)
                field.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
            else if (type == typeof(AnimationCurve))
                field.SetValue(target, new AnimationCurve());
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
                field.SetValue(target, Activator.CreateInstance(type));
            else if (type == typeof(string))
                field.SetValue(target, string.Empty);
            else if (type.IsClass && type.IsSerializable && !typeof(Object).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                field.SetValue(target, Activator.CreateInstance(type));
        }
    }
}
