using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using LethalMoon.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Harmony patches last for the process, as in the game: the plugin wakes once and the tests run
// one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalMoon.Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<Lobby> { }

/// <summary>
/// The game around the plugin, made once a test run as the start makes it: the diner's rooms are
/// marked in the bundle, the plugin wakes from the test's folder, and the lobby is the example's.
/// </summary>
public sealed class Lobby
{
    // Every line logged up to the first lobby load.
    public readonly List<string> WakeLog;

    public Lobby()
    {
        MarkRooms(AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "brinebite.assets")));
        Game.Wake();
        Game.LaunchAndMenu();
        Game.Lobby();
        WakeLog = ManualLogSource.Lines.ToList();
    }

    public StartOfRound Start => StartOfRound.Instance;
    public PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    public SelectableLevel Moon => Start.levels.First(l => l.PlanetName == "77 Bikini Bottom");
    public SelectableLevel Titan => Start.levels.First(l => l.PlanetName == "8 Titan");
    public static Scene MoonScene => SceneManager.GetSceneByName("BrinebiteScene");
    public static int Mark => ManualLogSource.Lines.Count;

    public static string[] Since(int mark) => ManualLogSource.Lines.Skip(mark).ToArray();

    public static void Run(float seconds) => Game.Run(seconds);

    // A new object in the moon's scene, or under a parent.
    public static GameObject Put(string name, Vector3 at = default, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null)
            go.transform.SetParent(parent);
        else
            SceneManager.MoveGameObjectToScene(go, MoonScene);
        go.transform.position = at;
        return go;
    }

    // The rooms as the bundle's art would have them: doorways, and the spots the diner furnishes.
    static void MarkRooms(AssetBundle bundle)
    {
        GameObject Room(string name) => bundle.LoadAsset<GameObject>(name);
        Put("Doorway_1", new Vector3(0f, 0f, 4f), Room("InteriorStairs").transform);
        Put("Doorway_2", new Vector3(0f, -6f, -4f), Room("InteriorStairs").transform);
        Put("Doorway", new Vector3(0f, 0f, 5f), Room("InteriorStart").transform);
        Put("EntranceSpot", new Vector3(0f, 0f, -5f), Room("InteriorStart").transform);
        Put("FireSpot_1", new Vector3(5f, 0f, 0f), Room("InteriorHall").transform);
        Put("VentSpot_1", new Vector3(-5f, 0f, 0f), Room("InteriorHall").transform);
        Put("Node@tag=AINode@layer=Room", new Vector3(0f, 0f, 0f), Room("InteriorHall").transform);
        Put("ScrapSpot", new Vector3(0f, 0f, 0f), Room("InteriorVault").transform);
    }

    /// <summary>
    /// Routes the ship to the moon and lands, unless the lever is already pulled; disposing it
    /// takes off and sets the round back.
    /// </summary>
    public IDisposable Land()
    {
        if (!MoonScene.isLoaded)
        {
            Start.ChangeLevelServerRpc(Moon.levelID, 0);
            UnityEngine.Object.FindObjectOfType<StartMatchLever>().PullLever();
        }
        for (int i = 0; i < 400 && !Start.shipHasLanded; i++)
            Frames.Step(Game.Frame);
        return new Landing(this);
    }

    // A generated dungeon in the moon's scene, made of these tiles, of the diner's flow.
    public static List<Tile> Generate(params (string name, Vector3 at)[] tiles)
    {
        var made = tiles.Select(t => Put(t.name + "(Clone)", t.at).AddComponent<Tile>()).ToList();
        RoundManager round = RoundManager.Instance;
        round.dungeonGenerator.Generator.DungeonFlow = BrinebiteMoon.DinerFlow;
        round.dungeonGenerator.Generator.CurrentDungeon = new Dungeon { AllTiles = made };
        round.dungeonCompletedGenerating = true;
        return made;
    }

    sealed class Landing(Lobby lobby) : IDisposable
    {
        public void Dispose()
        {
            StartOfRound start = lobby.Start;
            if (start.shipHasLanded && !start.shipIsLeaving)
                UnityEngine.Object.FindObjectOfType<StartMatchLever>().PullLever();
            for (int i = 0; i < 400 && !start.inShipPhase; i++)
                Frames.Step(Game.Frame);
            RoundManager round = RoundManager.Instance;
            round.dungeonGenerator.Generator = new DungeonGenerator();
            round.dungeonCompletedGenerating = false;
            round.SpawnedEnemies.Clear();
            PlayerControllerB player = lobby.Player;
            player.transform.position = Vector3.zero;
            player.health = 100;
            player.isPlayerDead = player.isInsideFactory = player.isUnderwater = false;
            player.underwaterCollider = null;
            player.isMovementHindered = 0;
            player.hinderedMultiplier = 1f;
            player.externalForces = Vector3.zero;
            player.thisController.enabled = true;
            LunarEclipse.Force = null;
            LunarEclipse.Decide();
            TideRun.Force = false;
            TideRun.TimeOverride = null;
            NightCurrentRun.TimeOverride = null;
        }
    }
}
