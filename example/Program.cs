// The start: plays BepInEx's part (waking the plugin from the folder its DLL lies in) and the
// game's (the launch screen, the menu, the lobby and a day on the moon) on the stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using LethalLevelLoader;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalMoon.Example;

/// <summary>
/// Sets the session up in the order the game creates it, then drives it by stepping fixed frames of
/// game time; Main and the self-test share the same set-up and part ways only after Lobby returns.
/// </summary>
public static class Game
{
    /// <summary>
    /// Game time per stepped frame, in seconds: one second takes 20 steps, so Run(15f) is about 300
    /// steps and the 1200-second landing wait up to about 24000.
    /// </summary>
    public const float Frame = 0.05f;

    /// <summary>
    /// Returns the process exit code: 0 when the ship has landed, left and is back in orbit, 1 when
    /// it is still on the moon after the waits; in self-test mode 0 only if the game quits within
    /// 3600 seconds of game time, and 1 if Run gets through the whole hour.
    /// </summary>
    public static int Main()
    {
        // Only the file's presence matters; its contents are never read.
        bool autotest = File.Exists(Path.Combine(AppContext.BaseDirectory, "autotest.flag"));
        // The plugin component exists before any of the game's objects are made.
        Wake();
        LaunchAndMenu();
        // Lobby reads GameNetworkManager.Instance.localPlayerController, which LaunchAndMenu sets,
        // so these calls must keep this order.
        StartOfRound start = Lobby();
        // The self-test drives the rounds itself and quits the game at the end.
        if (autotest)
            return Run(3600f) ? 1 : 0;

        // Both are the objects Lobby added.
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
        // Called before the list is printed, so each level's currentWeather is read after it.
        start.SetPlanetsWeather();
        // One line per level in levels order, with the weather in brackets unless it is None: "* 8
        // Titan" for Titan as Lobby leaves it, or "* 8 Titan (Rainy)" had it been Rainy; the page
        // then goes through the terminal's own text pass.
        Console.WriteLine(terminal.TextPostProcess("MOONS\n" + string.Concat(start.levels.Select(l =>
            $"* {l.PlanetName}{(l.currentWeather == LevelWeatherType.None ? "" : $" ({l.currentWeather})")}\n"))));
        // First throws if no level has this name; Titan is the only level Lobby makes itself, so
        // this moon has to come from PatchedContent.ExtendedLevels.
        SelectableLevel moon = start.levels.First(l => l.PlanetName == "77 Bikini Bottom");
        // The id is the array index Lobby gave the level, which ChangeLevelServerRpc looks it up
        // by; the terminal's credits are passed on unchanged.
        start.ChangeLevelServerRpc(moon.levelID, terminal.groupCredits);
        // Fills the map screen text from the level just chosen, which the next line prints.
        start.SetMapScreenInfoToCurrentLevel();
        Console.WriteLine(start.screenLevelDescription.text);

        // In orbit, this first pull starts the landing on the chosen moon.
        lever.PullLever();
        // Steps until the ship has landed and the day is at least 0.9 through, or until 1200
        // seconds of game time have passed, whichever comes first; the printed line shows which
        // state was reached.
        for (float t = 0; t < 1200f && (!start.shipHasLanded || TimeOfDay.Instance.normalizedTimeOfDay < 0.9f); t += Frame)
            Frames.Step(Frame);
        Console.WriteLine($"Landed on {start.currentLevel.PlanetName}, day at {TimeOfDay.Instance.normalizedTimeOfDay:F2}");
        // Once landed, a second pull starts the ship leaving, which puts it back in the ship phase
        // after its ascent.
        lever.PullLever();
        // Waits at most 60 seconds of game time, about 1200 frames, for inShipPhase.
        for (float t = 0; t < 60f && !start.inShipPhase; t += Frame)
            Frames.Step(Frame);
        Console.WriteLine(start.inShipPhase ? "Back in orbit" : "Still on the moon");
        return start.inShipPhase ? 0 : 1;
    }

    // Steps frames for this much game time; false once the game has quit.
    public static bool Run(float seconds)
    {
        // Adds Frame to t each step, so 15 seconds is about 300 steps; the first false from
        // Frames.Step ends the loop at once.
        for (float t = 0; t < seconds; t += Frame)
            if (!Frames.Step(Frame))
                return false;
        return true;
    }

    // BepInEx wakes the plugin; its DLL lies in this program's folder.
    public static Plugin Wake() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    // The launch screen and the menu, with the local player already made, as the game has it.
    public static void LaunchAndMenu()
    {
        // The player gets its CharacterController, its own transform as body and a child camera
        // before anything reads it.
        PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.thisPlayerBody = player.transform;
        player.gameplayCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
        // Parented first, so the localPosition below puts the camera 1.6 units above the player's
        // origin rather than at a world point.
        player.gameplayCamera.transform.SetParent(player.transform);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.isPlayerControlled = true;
        // Lobby and EntranceTeleport.TeleportPlayer reach this player through
        // GameNetworkManager.Instance.
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;

        new GameObject("PreInitSceneScript").AddComponent<PreInitSceneScript>();
        MenuManager menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        // The host settings screen starts hidden; MenuManager.ClickHostButton is what shows it.
        menu.HostSettingsScreen = new GameObject("HostSettingsScreen");
        menu.HostSettingsScreen.SetActive(false);
        // Fifteen seconds of frames for the launch screen and menu to run; whether the game quit
        // in that time is not checked.
        Run(15f);
    }

    // The ship in orbit over Titan, with the registered levels behind the game's own.
    public static StartOfRound Lobby()
    {
        // Titan goes first in levels, so it gets levelID 0.
        SelectableLevel titan = ScriptableObject.CreateInstance<SelectableLevel>();
        titan.PlanetName = "8 Titan";
        titan.sceneName = "Level8Titan";
        titan.Enemies = new List<SpawnableEnemyWithRarity> { Enemy("Flowerman", false), Enemy("Hoarding bug", false) };
        titan.OutsideEnemies = new List<SpawnableEnemyWithRarity> { Enemy("RadMech", true), Enemy("MouthDog", true) };
        titan.DaytimeEnemies = new List<SpawnableEnemyWithRarity> { Enemy("Red Locust Bees", true), Enemy("Docile Locust Bees", true) };
        // Spawn chances from day start (time 0) to day end (time 1): inside enemies rise from 0.1
        // to 1, outside enemies from 0 to 1, daytime enemies fall from 1 to 0.
        titan.enemySpawnChanceThroughoutDay = AnimationCurve.Linear(0f, 0.1f, 1f, 1f);
        titan.outsideEnemySpawnChanceThroughDay = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        titan.daytimeEnemySpawnChanceThroughDay = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        Item gold = ScriptableObject.CreateInstance<Item>();
        gold.itemName = "Gold bar";
        gold.isScrap = true;
        // One scrap kind with rarity 20, and 28 to 36 pieces per day.
        titan.spawnableScrap = new List<SpawnableItemWithRarity> { new() { spawnableItem = gold, rarity = 20 } };
        titan.minScrap = 28;
        titan.maxScrap = 36;
        // One empty map object and no outside objects; both arrays are set rather than left null.
        titan.spawnableMapObjects = new SpawnableMapObject[] { new() };
        titan.spawnableOutsideObjects = new SpawnableOutsideObjectWithRarity[0];
        titan.maxEnemyPowerCount = 20;
        titan.maxOutsideEnemyPowerCount = 10;
        titan.maxDaytimeEnemyPowerCount = 5;
        // Titan first, then each registered level in PatchedContent order; the loop makes every
        // levelID its index, so with two registered levels the ids are 0, 1 and 2.
        var levels = new[] { titan }.Concat(PatchedContent.ExtendedLevels.Select(e => e.SelectableLevel)).ToArray();
        for (int i = 0; i < levels.Length; i++)
            levels[i].levelID = i;

        // A Facility interior with an empty flow and default matching properties is appended to
        // the registered dungeon flows.
        ExtendedDungeonFlow facility = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
        facility.DungeonName = "Facility";
        facility.DungeonFlow = ScriptableObject.CreateInstance<DungeonFlow>();
        facility.LevelMatchingProperties = ScriptableObject.CreateInstance<LevelMatchingProperties>();
        PatchedContent.ExtendedDungeonFlows.Add(facility);

        StartOfRound start = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // Marked as server, as the host is.
        start.IsServer = true;
        start.levels = levels;
        start.currentLevel = titan;
        // A fixed map seed, so every run starts from the same seed.
        start.randomMapSeed = 4242;
        start.allPlayerScripts = new[] { GameNetworkManager.Instance.localPlayerController };
        // Worked out, the ship spans x -4.7 to 7.3, y -1.5 to 4.5 and z -24 to -4, and the inner
        // room x -3.2 to 5.8, y -1 to 4 and z -21 to -7.
        start.shipBounds = Box("ShipBounds", new Vector3(1.3f, 1.5f, -14f), new Vector3(12f, 6f, 20f));
        start.shipInnerRoomBounds = Box("ShipInnerRoom", new Vector3(1.3f, 1.5f, -14f), new Vector3(9f, 5f, 14f));
        start.elevatorTransform = Point("HangarShip", new Vector3(1.3f, 0.3f, -14.1f));
        // The door node at x -5.4 lies just outside the ship's bounds, which end at -4.7; the
        // outside spawn points at -7.5 and -8 are further out, the ground one at y 0.
        start.shipDoorNode = Point("ShipDoorNode", new Vector3(-5.4f, 0.3f, -14.3f));
        start.middleOfShipNode = Point("MiddleOfShip", new Vector3(2.5f, 0.5f, -14f));
        start.outsideShipSpawnPosition = Point("OutsideShipSpawn", new Vector3(-7.5f, 0.3f, -14.3f));
        start.groundOutsideShipSpawnPosition = Point("GroundOutsideShipSpawn", new Vector3(-8f, 0f, -14.3f));
        start.screenLevelDescription = new GameObject("MapScreenText").AddComponent<TextMeshProUGUI>();

        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        HUDManager hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.clockNumber = new GameObject("ClockNumber").AddComponent<TextMeshProUGUI>();
        RoundManager round = new GameObject("RoundManager").AddComponent<RoundManager>();
        round.IsServer = true;
        round.dungeonGenerator = round.gameObject.AddComponent<RuntimeDungeon>();
        // The terminal starts with 60 credits, the amount Main passes on when it changes level.
        new GameObject("Terminal").AddComponent<Terminal>().groupCredits = 60;
        new GameObject("StartMatchLever").AddComponent<StartMatchLever>();
        // The ship's own buttons show the hand icon that the moon's doors borrow.
        new GameObject("ShipButton").AddComponent<InteractTrigger>().hoverIcon = new Sprite { name = "HandIcon" };
        // One 0.05-second frame before the lobby is handed back; its result is not checked.
        Frames.Step(Frame);
        return start;
    }

    // An enemy type with its prefab, as the game keeps it: an asset in no loaded scene.
    static SpawnableEnemyWithRarity Enemy(string name, bool outside)
    {
        // Every enemy gets rarity 50, and its prefab object is moved into the scene named Prefabs.
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = name;
        type.isOutsideEnemy = outside;
        type.enemyPrefab = new GameObject(name);
        SceneManager.MoveGameObjectToScene(type.enemyPrefab, SceneManager.GetSceneByName("Prefabs"));
        // Only RadMech's prefab carries a RadMechAI, so RoundManager.SpawnEnemyGameObject spawns
        // it as RadMechAI and every other type as plain EnemyAI.
        if (name == "RadMech")
            type.enemyPrefab.AddComponent<RadMechAI>();
        return new SpawnableEnemyWithRarity { enemyType = type, rarity = 50 };
    }

    /// <summary>
    /// The size goes on the collider while the object's scale stays one, so its bounds are centred
    /// on the given point with exactly the given size.
    /// </summary>
    static BoxCollider Box(string name, Vector3 at, Vector3 size)
    {
        BoxCollider box = new GameObject(name).AddComponent<BoxCollider>();
        box.transform.position = at;
        box.size = size;
        return box;
    }

    /// <summary>
    /// A bare transform with no parent, placed at the given world point.
    /// </summary>
    static Transform Point(string name, Vector3 at)
    {
        Transform point = new GameObject(name).transform;
        point.position = at;
        return point;
    }
}
