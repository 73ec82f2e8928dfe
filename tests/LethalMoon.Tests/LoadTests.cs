/*
 * Checks startup and each lobby load. Wake must register the moon and its diner flow with
 * PatchedContent or skip when a bundle is missing. Each run of StartOfRound.Start must give the
 * moon copies of Titan's data and furnish the diner from the Facility's prefabs. The diner flow
 * must also be built from the bundle's rooms. Facts that change shared lists or levels restore
 * them and load the lobby again, so the next fact starts from the same state. The autotest gate,
 * which opens once per launch, is checked with and without its flag; the run with the flag starts
 * the game in a separate process from a copy of the output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using LethalLevelLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LethalMoon.Tests;

// Loading, the lobby, the diner's flow and the self-test.
[Collection("Game")]
public class LoadTests(Lobby lobby)
{
    /// <summary>
    /// This is the test output folder, which holds brinebite.assets, the scene bundle and
    /// Example.dll.
    /// </summary>
    static readonly string Folder = AppContext.BaseDirectory;

    // A lobby load runs StartOfRound.Start again, with the plugin's patches.
    static void LoadLobby() => AccessTools.Method(typeof(StartOfRound), "Start").Invoke(StartOfRound.Instance, null);

    [Fact]
    public void WakeRegistersTheMoonItsDinerAndItsSceneBundle()
    {
        // WakeLog holds the lines logged while the plugin woke, in BepInEx's padded "[Info
        // :Source]" form.
        Assert.Contains("[Info   :LethalMoon] LethalMoon 0.1.0 loaded", lobby.WakeLog);
        Assert.Contains("[Info   :LethalMoon] Brinebite registered: 77 Bikini Bottom", lobby.WakeLog);
        ExtendedMod mod = PatchedContent.ExtendedMods.Single(m => m.ModName == "Brinebite");
        Assert.Equal("BrinebiteScene", mod.ExtendedLevels.Single().SelectableLevel.sceneName);
        Assert.Same(BrinebiteMoon.DinerFlow, mod.ExtendedDungeonFlows.Single().DungeonFlow);
        // The streaming bundle is listed by its lower-case file name.
        Assert.Equal(new[] { "brinebitescene.lethalbundle" }, mod.StreamingLethalBundleNames);
    }

    [Fact]
    public void AMissingBundleRegistersNothing()
    {
        // The temporary folder holds brinebite.assets but not the scene bundle, so Register must
        // warn and add no mod.
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Folder, "brinebite.assets"), Path.Combine(folder, "brinebite.assets"));
        int mods = PatchedContent.ExtendedMods.Count, mark = Lobby.Mark;
        BrinebiteMoon.Register(folder, new ManualLogSource("LethalMoon"));
        Assert.Equal(mods, PatchedContent.ExtendedMods.Count);
        Assert.Contains(Lobby.Since(mark), l => l.StartsWith("[Warning:LethalMoon] Brinebite skipped:"));
    }

    [Fact]
    public void EachLobbyLoadGivesTheMoonCopiesOfTitansData()
    {
        int mark = Lobby.Mark;
        // Running Start again makes the plugin copy Titan's data once more.
        LoadLobby();
        SelectableLevel moon = lobby.Moon, titan = lobby.Titan;
        Assert.Equal(titan.Enemies, moon.Enemies);
        // Enemies must hold the same entries as Titan's but be a separate list.
        Assert.NotSame(titan.Enemies, moon.Enemies);
        Assert.Equal(titan.OutsideEnemies, moon.OutsideEnemies);
        Assert.Equal(titan.DaytimeEnemies, moon.DaytimeEnemies);
        // The spawn-chance curve is shared with Titan rather than copied.
        Assert.Same(titan.enemySpawnChanceThroughoutDay, moon.enemySpawnChanceThroughoutDay);
        Assert.Equal(titan.spawnableScrap, moon.spawnableScrap);
        Assert.NotSame(titan.spawnableMapObjects, moon.spawnableMapObjects);
        Assert.Equal((titan.minScrap, titan.maxScrap, titan.maxDaytimeEnemyPowerCount),
            (moon.minScrap, moon.maxScrap, moon.maxDaytimeEnemyPowerCount));
        // The power caps are derived from Titan's caps by DinerRules, using the eclipse state at
        // load time.
        Assert.Equal(DinerRules.InsidePower(titan.maxEnemyPowerCount, LunarEclipse.Active), moon.maxEnemyPowerCount);
        Assert.Equal(DinerRules.OutsidePower(titan.maxOutsideEnemyPowerCount, LunarEclipse.Active), moon.maxOutsideEnemyPowerCount);
        // Clearing the moon's daytime enemies leaves Titan's untouched, which proves the list was
        // copied.
        moon.DaytimeEnemies.Clear();
        Assert.NotEmpty(titan.DaytimeEnemies);

        string[] log = Lobby.Since(mark);
        Assert.Contains(log, l => l.StartsWith("[Info   :LethalMoon] BRINEBITE data: copied from 8 Titan enemies=2"));
        Assert.Contains(log, l => l.StartsWith("[Info   :LethalMoon] BRINEBITE ship elevator=(1.30, 0.30, -14.10)"));
        // Repeated loads keep a single entry for the moon on the Facility.
        ExtendedDungeonFlow facility = PatchedContent.ExtendedDungeonFlows.First(f => f.DungeonName == "Facility");
        // Loading several times may add "Bikini Bottom" to the Facility's planet names at most
        // once.
        Assert.True(facility.LevelMatchingProperties.planetNames.Count(n => n.Name == "Bikini Bottom") <= 1);
    }

    [Fact]
    public void WithoutTitanNothingIsCopied()
    {
        SelectableLevel[] levels = lobby.Start.levels;
        SelectableLevel moon = lobby.Moon;
        // The moon's enemies are cleared first, so an empty list after loading shows nothing was
        // copied.
        moon.Enemies.Clear();
        lobby.Start.levels = levels.Where(l => l != lobby.Titan).ToArray();
        int mark = Lobby.Mark;
        try
        {
            LoadLobby();
            Assert.Contains("[Warning:LethalMoon] BRINEBITE data: Titan level not found", Lobby.Since(mark));
            Assert.Empty(moon.Enemies);
        }
        finally
        {
            lobby.Start.levels = levels;
            // With the levels back, loading again refills the moon for later facts.
            LoadLobby();
        }
    }

    [Fact]
    public void TheDinerFlowIsBuiltFromTheBundlesRooms()
    {
        // The bundle is read directly, apart from the plugin's own copy.
        AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Folder, "brinebite.assets"));
        Tile stairs = bundle.LoadAsset<GameObject>("InteriorStairs").GetComponent<Tile>();
        // The stairs enter at y 0 and exit at y -6, so each flight drops 6.
        Assert.Equal(0f, stairs.Entrances.Single().transform.position.y);
        Assert.Equal(-6f, stairs.Exits.Single().transform.position.y);
        var doorways = new[] { "InteriorStairs", "InteriorStart" }
            .SelectMany(r => bundle.LoadAsset<GameObject>(r).GetComponentsInChildren<Doorway>(true)).ToArray();
        Assert.Equal(3, doorways.Length);
        // The three doorways share one socket, read from its private field, so any of them can
        // join any other.
        Assert.Single(doorways.Select(d => AccessTools.Field(typeof(Doorway), "socket").GetValue(d)).Distinct());
        DungeonFlow flow = BrinebiteMoon.DinerFlow;
        // The goal node's first tile weight must be the bundle's vault room.
        Assert.Equal(bundle.LoadAsset<GameObject>("InteriorVault"), flow.Nodes.Single(n => n.NodeType == NodeType.Goal).TileSets[0].TileWeights.Weights[0].Value);
    }

    [Fact]
    public void TheDinerIsFurnishedWithTheFacilitysPartsOrSaysWhatIsMissing()
    {
        // At wake no Facility flow had the parts, so each missing part is named and the Facility
        // stays allowed.
        Assert.Contains("[Warning:LethalMoon] BRINEBITE interior: missing vanilla parts: main entrance, fire exit, vent, scrap group, door", lobby.WakeLog);
        Assert.Contains("[Info   :LethalMoon] BRINEBITE interior: Facility allowed", lobby.WakeLog);

        ExtendedDungeonFlow facility = Facility(out GameObject main, out GameObject fire, out GameObject vent, out GameObject connector);
        // The fake Facility is put first in the list, ahead of the host's entry, and removed in
        // the finally even if loading throws.
        PatchedContent.ExtendedDungeonFlows.Insert(0, facility);
        int mark = Lobby.Mark;
        try { LoadLobby(); }
        finally { PatchedContent.ExtendedDungeonFlows.Remove(facility); }

        // The counts are logged once the rooms are furnished.
        Assert.Contains("[Info   :LethalMoon] BRINEBITE interior: diner ready tiles=17 vents=1 scrapSpots=1", Lobby.Since(mark));
        AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Folder, "brinebite.assets"));
        Transform Spot(string room, string name) => bundle.LoadAsset<GameObject>(room).transform.Find(name);
        Assert.Same(main, Spot("InteriorStart", "EntranceSpot").GetComponent<SpawnSyncedObject>().spawnPrefab);
        Assert.Same(fire, Spot("InteriorHall", "FireSpot_1").GetComponent<SpawnSyncedObject>().spawnPrefab);
        // The fire exit spot must carry a GlobalProp with PropGroupID 1231.
        Assert.Equal(1231, Spot("InteriorHall", "FireSpot_1").GetComponent<GlobalProp>().PropGroupID);
        Assert.Same(vent, Spot("InteriorHall", "VentSpot_1").GetComponent<SpawnSyncedObject>().spawnPrefab);
        // The tag and layer written in the node's name must be applied to the node.
        Transform node = Spot("InteriorHall", "Node@tag=AINode@layer=Room");
        Assert.Equal(("AINode", LayerMask.NameToLayer("Room")), (node.tag, node.gameObject.layer));
        var scrap = Spot("InteriorVault", "ScrapSpot").GetComponentsInChildren<RandomScrapSpawn>();
        Assert.Equal(6, scrap.Length);
        // Each of the six scrap spawns gets range 1.6 and the Facility's GeneralItemClass group.
        Assert.All(scrap, s => Assert.Equal((1.6f, "GeneralItemClass"), (s.itemSpawnRange, s.spawnableItems.name)));
        // The doorway takes the Facility's connector, which spawns the lockable door.
        Assert.Same(connector, Spot("InteriorStart", "Doorway").GetComponent<Doorway>().ConnectorPrefabWeights.Single().GameObject);
        ExtendedDungeonFlow diner = PatchedContent.ExtendedDungeonFlows.Single(f => f.DungeonName == InteriorSetup.FlowName);
        Assert.Single(diner.LevelMatchingProperties.planetNames, n => n.Name == "Bikini Bottom");
    }

    // The game's Facility: a tile that spawns both entrances and a vent, scrap of the general
    // group, and a connector that spawns a lockable door; its prefabs in no loaded scene.
    static ExtendedDungeonFlow Facility(out GameObject main, out GameObject fire, out GameObject vent, out GameObject connector)
    {
        // Every prefab is moved into the FacilityPrefabs scene.
        Scene assets = SceneManager.GetSceneByName("FacilityPrefabs");
        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            SceneManager.MoveGameObjectToScene(go, assets);
            return go;
        }
        GameObject Entrance(int id)
        {
            // Entrance 0 is the main entrance and 1 the fire exit. Each has an entrance point 1.5
            // forward.
            GameObject prefab = Prefab("EntranceTeleport" + id);
            var teleport = prefab.AddComponent<EntranceTeleport>();
            teleport.entranceId = id;
            teleport.entrancePoint = Lobby.Put("EntrancePoint", new Vector3(0f, 0f, 1.5f), prefab.transform).transform;
            return prefab;
        }
        main = Entrance(0);
        fire = Entrance(1);
        vent = Prefab("VentSpawn");
        // The vent's floor node sits 1 below and 1 forward.
        vent.AddComponent<EnemyVent>().floorNode = Lobby.Put("FloorNode", new Vector3(0f, -1f, 1f), vent.transform).transform;
        GameObject door = Prefab("SteelDoorMapSpawn");
        door.AddComponent<DoorLock>();
        connector = Prefab("DoorConnector");
        // The connector spawns the door prefab through a SpawnSyncedObject, as the Facility does.
        Lobby.Put("DoorSpawn", default, connector.transform).AddComponent<SpawnSyncedObject>().spawnPrefab = door;

        GameObject tile = Prefab("StartRoom");
        tile.AddComponent<Tile>();
        // One StartRoom tile spawns both entrances and the vent, which are the parts the diner
        // looks for.
        foreach (GameObject part in new[] { main, fire, vent })
            Lobby.Put("Spawner", default, tile.transform).AddComponent<SpawnSyncedObject>().spawnPrefab = part;
        ItemGroup general = ScriptableObject.CreateInstance<ItemGroup>();
        general.name = "GeneralItemClass";
        Lobby.Put("ScrapSpawn", default, tile.transform).AddComponent<RandomScrapSpawn>().spawnableItems = general;
        Lobby.Put("Doorway", default, tile.transform).AddComponent<Doorway>()
            .ConnectorPrefabWeights.Add(new GameObjectWeight { GameObject = connector });

        TileSet set = ScriptableObject.CreateInstance<TileSet>();
        // A one-tile set under a single Start node makes the whole flow.
        set.TileWeights.Weights.Add(new GameObjectChance { Value = tile, TileSet = set });
        DungeonFlow flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.Nodes.Add(new GraphNode(flow) { NodeType = NodeType.Start, TileSets = { set } });
        ExtendedDungeonFlow facility = ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
        facility.DungeonName = "Facility";
        facility.DungeonFlow = flow;
        // The flow is returned unregistered; the caller inserts it and removes it again.
        facility.LevelMatchingProperties = ScriptableObject.CreateInstance<LevelMatchingProperties>();
        return facility;
    }

    [Fact]
    public void WithoutTheFlagTheSelfTestPatchesNothing()
    {
        // Without autotest.flag, neither menu start method may carry a Harmony patch.
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(PreInitSceneScript), "Start")));
        Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(MenuManager), "Start")));
        Assert.DoesNotContain(lobby.WakeLog, l => l.Contains("AUTOTEST"));
    }

    [Fact]
    public void WithTheFlagTheSelfTestHostsSaveThreeLandsTwiceAndQuits()
    {
        // The gate opens once a launch, so the start runs in a process of its own.
        string folder = Directory.CreateTempSubdirectory().FullName;
        // The whole output folder is copied, so the separate process finds the same assemblies and
        // bundles.
        foreach (string file in Directory.GetFiles(Folder))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        // The flag's content is empty; only its presence is tested.
        File.WriteAllText(Path.Combine(folder, "autotest.flag"), "");
        var start = new ProcessStartInfo("dotnet", "Example.dll") { WorkingDirectory = folder, RedirectStandardOutput = true };
        using Process game = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child.
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();

        Assert.Equal(0, game.ExitCode);
        string[] lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        string[] steps = { "AUTOTEST armed", "AUTOTEST choosing LAN", "AUTOTEST hosting on save file 3", "AUTOTEST round 1",
            "AUTOTEST done: back in orbit", "AUTOTEST round 2", "AUTOTEST done: back in orbit", "AUTOTEST finished" };
        // Lines are walked once, and `at` moves on only when a line ends with the next step. The
        // steps must come in order with other lines allowed between them, so the repeated "done"
        // is matched twice.
        int at = 0;
        foreach (string line in lines)
            if (at < steps.Length && line.EndsWith(steps[at]))
                at++;
        Assert.Equal(steps.Length, at);
        // Two rounds give exactly two landing lines.
        Assert.Equal(2, lines.Count(l => l.Contains("AUTOTEST landed ship=")));
        // The run must delete the flag, so the next launch starts without the self-test.
        Assert.False(File.Exists(Path.Combine(folder, "autotest.flag")));
    }
}
