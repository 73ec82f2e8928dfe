/*
 * Tests the moon's outdoor guests, the diner's look and hum, the vault's siren and the diner's
 * lights and doors through the shared Lobby. Each fact places scene objects with Lobby.Put or
 * Lobby.Generate, lands with lobby.Land(), advances the game with Lobby.Run, and then checks the
 * enemies, volumes, audio sources, lights and log lines that result. Tests in the "Game"
 * collection run one at a time against the same injected lobby. So any fact that changes shared
 * game state puts it back in a finally block: RoundManager.Instance.IsServer, an enemy type's name
 * or nest, the moon's weather and the spectated player.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalMoon.Tests;

// The outdoor guests, the diner's look, the vault's alarm and the diner's rooms.
[Collection("Game")]
public class InsideOutTests(Lobby lobby)
{
    // A row of outside nodes far from the ship and 30 apart.
    static readonly Vector3[] Row = Enumerable.Range(0, 12).Select(i => new Vector3(100f + 30f * i, 0f, 0f)).ToArray();

    // Outside AI nodes in the moon's scene, as its bundle marks them.
    static void Nodes(params Vector3[] at)
    {
        // Only the tag is set on the objects Lobby.Put returns, and it is set before any landing
        // reads them. Each call adds fresh objects, so two calls with Row give two nodes at every
        // point.
        foreach (Vector3 p in at)
            Lobby.Put("OutsideNode", p).tag = "OutsideAINode";
    }

    /// <summary>
    /// The match on enemyType.enemyName is exact. A type that is renamed no longer counts under its
    /// old name.
    /// </summary>
    static EnemyAI[] Spawned(string kind) => RoundManager.Instance.SpawnedEnemies.Where(e => e.enemyType.enemyName == kind).ToArray();

    [Fact]
    public void TheHostPlacesHivesAndSwarmsOnOutsideNodes()
    {
        // Row holds 12 nodes at x = 100, 130, … 430. Four hives plus three to six swarms make
        // seven to ten enemies, which always fits.
        Nodes(Row);
        using (lobby.Land())
        {
            Lobby.Run(6f);
            var all = RoundManager.Instance.SpawnedEnemies;
            int swarms = Spawned("Docile Locust Bees").Length;
            Assert.InRange(swarms, 3, 6);
            // The total must be hives plus swarms, so nothing else spawns. The Intersect below
            // keeps distinct Row points that an enemy stands on; with 3 swarms, 7 enemies must
            // cover 7 different points.
            Assert.Equal((4, 4 + swarms), (Spawned("Red Locust Bees").Length, all.Count));
            // Each on a node of its own.
            Assert.Equal(all.Count, all.Select(e => e.transform.position).Intersect(Row).Count());
        }
    }

    [Fact]
    public void GuestsComeOnlyFromTheHostAndOnlyOfKnownKinds()
    {
        // First pass: as a client the landing must spawn nothing. The original IsServer value is
        // saved and restored in the finally, so a failed assert still leaves the lobby as host.
        Nodes(Row);
        bool server = RoundManager.Instance.IsServer;
        try
        {
            RoundManager.Instance.IsServer = false;
            using (lobby.Land())
            {
                Lobby.Run(6f);
                Assert.Empty(RoundManager.Instance.SpawnedEnemies);
            }
        }
        finally { RoundManager.Instance.IsServer = server; }

        // Second pass: the nodes are placed again for the new landing.
        Nodes(Row);
        EnemyType bees = Resources.FindObjectsOfTypeAll<EnemyType>().Single(t => t.enemyName == "Red Locust Bees");
        int mark = Lobby.Mark;
        try
        {
            // Renaming the hive type leaves no type called "Red Locust Bees". No hives are
            // expected then, yet the swarms still come.
            bees.enemyName = "Beehive";
            using (lobby.Land())
            {
                Lobby.Run(6f);
                // An unknown kind spawns none; the others still come.
                Assert.Empty(Spawned("Red Locust Bees"));
                Assert.InRange(Spawned("Docile Locust Bees").Length, 3, 6);
            }
        }
        finally { bees.enemyName = "Red Locust Bees"; }
        // The check comes after the finally, so the name is back even if it fails.
        // Lobby.Since(mark) still holds the warning logged during the landing.
        Assert.Contains(Lobby.Since(mark), l => l.StartsWith("[Warning:LethalMoon] BRINEBITE guests: no enemy called 'Red Locust Bees' ("));
    }

    [Fact]
    public void AnEclipseBringsOneOldBirdAndGuestsKeepAwayFromTheShipAndApart()
    {
        // Three pairs of nodes ten apart far out, and two nodes near the ship.
        Vector3[] far = { new(100f, 0f, 100f), new(110f, 0f, 100f), new(200f, 0f, 100f), new(200f, 0f, 110f), new(100f, 0f, 200f), new(90f, 0f, 200f) };
        // The far nodes form three pairs ten apart: (100,100)/(110,100), (200,100)/(200,110) and
        // (100,200)/(90,200). Two more nodes sit within about 30 of the ship.
        Nodes(far);
        Nodes(new Vector3(20f, 0f, 0f), new Vector3(-30f, 0f, 10f));
        EnemyType hive = Resources.FindObjectsOfTypeAll<EnemyType>().First(t => t.enemyName == "Red Locust Bees");
        var nest = new GameObject("RedLocustHive");
        // The nest object is moved into the "SomePrefabs" scene and set as the hive's
        // nestSpawnPrefab with requireNestObjectsToSpawn on, so hives depend on nest objects.
        SceneManager.MoveGameObjectToScene(nest, SceneManager.GetSceneByName("SomePrefabs"));
        // The weather is saved first because the eclipse setup is expected to change
        // lobby.Moon.currentWeather. The finally puts it back.
        LevelWeatherType weather = lobby.Moon.currentWeather;
        try
        {
            (hive.requireNestObjectsToSpawn, hive.nestSpawnPrefab) = (true, nest);
            // Force followed by Decide makes the eclipse active before the landing.
            LunarEclipse.Force = true;
            LunarEclipse.Decide();
            using (lobby.Land())
            {
                Lobby.Run(6f);
                // Assert.Single hands back the one RadMech, and its type must be RadMechAI.
                Assert.IsType<RadMechAI>(Assert.Single(Spawned("RadMech")));
                // One RadMech plus two hives gives three enemies. The next assert puts all of them
                // on far nodes and none near the ship.
                Assert.Equal((2, 3), (Spawned("Red Locust Bees").Length, RoundManager.Instance.SpawnedEnemies.Count));
                Assert.All(RoundManager.Instance.SpawnedEnemies, e => Assert.Contains(e.transform.position, far));
                Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "RedLocustHive"));
            }
        }
        finally
        {
            (hive.requireNestObjectsToSpawn, hive.nestSpawnPrefab) = (false, null);
            Object.Destroy(nest);
            lobby.Moon.currentWeather = weather;
        }
    }

    /// <summary>
    /// Single throws unless exactly one volume has this name, so every landing must leave one look
    /// volume.
    /// </summary>
    static Volume Look() => Object.FindObjectsOfType<Volume>().Single(v => v.name == "BrinebiteInteriorLook");

    [Fact]
    public void InsideTheDinerTheLookDarkensAndHums()
    {
        using (lobby.Land())
        {
            // A vault tile at y = -60 makes the dungeon, and the player is then marked inside the
            // factory.
            Lobby.Generate(("InteriorVault", new Vector3(0f, -60f, 0f)));
            lobby.Player.isInsideFactory = true;
            Lobby.Run(1f);
            Volume look = Look();
            Assert.True(look.sharedProfile.TryGet(out Fog fog));
            // Inside the diner the look is at full weight, with black fog and a mean free path of
            // 60.
            Assert.Equal((1f, Color.black, 60f), (look.weight, fog.color.value, fog.meanFreePath.value));
            AudioSource hum = look.GetComponent<AudioSource>();
            // The hum is the looping BrinebiteDrone at volume 0.1. A BrinebiteDrip clip must also
            // be among the clips the source has played.
            Assert.Equal(("BrinebiteDrone", true, 0.1f), (hum.clip.name, hum.loop, hum.volume));
            Assert.Contains(hum.played, c => c.name == "BrinebiteDrip");
        }
    }

    [Fact]
    public void TheLookFollowsTheLocalPlayerAndOnlyInTheDiner()
    {
        try
        {
            using (lobby.Land())
            {
                Lobby.Generate(("InteriorVault", new Vector3(0f, -60f, 0f)));
                var generator = RoundManager.Instance.dungeonGenerator.Generator;
                // The generator is pointed at the Facility's flow as the Lobby's host registered
                // it, so the player is inside a dungeon that is not the diner.
                generator.DungeonFlow = PatchedContent.ExtendedDungeonFlows.First(f => f.DungeonName == "Facility").DungeonFlow;
                lobby.Player.isInsideFactory = true;
                Lobby.Run(1f);
                Volume look = Look();
                AudioSource hum = look.GetComponent<AudioSource>();
                // Outside the diner's flow the look has weight 0, the hum is silent and exactly
                // one clip is recorded.
                Assert.Equal((0f, 0f, 1), (look.weight, hum.volume, hum.played.Count));

                // Switching back to DinerFlow brings the weight back to 1 without landing again.
                generator.DungeonFlow = BrinebiteMoon.DinerFlow;
                Lobby.Run(0.5f);
                Assert.Equal(1f, look.weight);
                lobby.Player.isInsideFactory = false;
                Lobby.Run(0.5f);
                // Leaving the factory drops both the weight and the hum volume to 0.
                Assert.Equal((0f, 0f), (look.weight, hum.volume));
                // A dead player sees what the one they watch sees.
                PlayerControllerB mate = new GameObject("Mate").AddComponent<PlayerControllerB>();
                // The mate is inside while the local player, now dead, spectates them. The look
                // must follow the mate's state, not the dead player's.
                mate.isInsideFactory = true;
                (lobby.Player.isPlayerDead, lobby.Player.spectatedPlayerScript) = (true, mate);
                Lobby.Run(0.5f);
                Assert.Equal(1f, look.weight);
            }
        }
        finally { lobby.Player.spectatedPlayerScript = null; }
    }

    // An item in the moon's scene, in the facility.
    static GrabbableObject Loot(Vector3 at, bool held, bool scrap = true, bool inside = true)
    {
        // The item gets a fresh Item asset. The defaults make it scrap and inside the factory, so
        // each caller flips one flag.
        GrabbableObject item = Lobby.Put("Item", at).AddComponent<GrabbableObject>();
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        (item.itemProperties.isScrap, item.isHeld, item.isInFactory) = (scrap, held, inside);
        return item;
    }

    /// <summary>
    /// Sirens are found by object name alone.
    /// </summary>
    static AudioSource[] Sirens() => Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "BrinebiteVaultSiren").ToArray();

    [Fact]
    public void LiftingScrapInTheVaultSoundsTheSirenAndSendsEnemiesToItsNodes()
    {
        Vector3 at = new(40f, -50f, 0f);
        // Held scrap is placed one unit from the vault's centre before landing.
        Loot(at + Vector3.right, held: true);
        using (lobby.Land())
        {
            // Generate returns the tiles in the order given, so [1] is the vault at `at`.
            Transform vault = Lobby.Generate(("InteriorHall", new Vector3(0f, -50f, 0f)), ("InteriorVault", at))[1].transform;
            // Two AINode children of the vault sit at opposite corners 4 units out on x and z.
            Vector3[] nodes = { at + new Vector3(-4f, 0f, 4f), at + new Vector3(4f, 0f, -4f) };
            foreach (Vector3 n in nodes)
                Lobby.Put("Node", n, vault).tag = "AINode";
            Lobby.Run(2f);
            AudioSource siren = Assert.Single(Sirens());
            // A single siren stands at the vault's position and has played its BrinebiteSiren
            // clip.
            Assert.Equal(("BrinebiteSiren", true, at), (siren.clip.name, siren.played.Contains(siren.clip), siren.transform.position));
            // The enemies must stand exactly on the two nodes, in node order, and each must be of
            // a type in the moon's Enemies list.
            Assert.Equal(nodes, RoundManager.Instance.SpawnedEnemies.Select(e => e.transform.position));
            Assert.All(RoundManager.Instance.SpawnedEnemies, e => Assert.Contains(lobby.Moon.Enemies, s => s.enemyType == e.enemyType));
        }
    }

    [Fact]
    public void OnlyHeldScrapWithinTheVaultRaisesItAndOnlyTheHostSendsEnemies()
    {
        Vector3 at = new(40f, -50f, 0f);
        bool server = RoundManager.Instance.IsServer;
        try
        {
            using (lobby.Land())
            {
                // The reach is taken in the vault's own space: doubled here, to 18.
                Lobby.Generate(("InteriorVault", at))[0].transform.localScale = Vector3.one * 2f;
                // Loose scrap at 14 is within the doubled reach of 18 but is not held. Held scrap
                // at 20 is beyond the reach.
                GrabbableObject loose = Loot(at + new Vector3(14f, 0f, 0f), held: false);
                Loot(at + new Vector3(0f, 0f, 20f), held: true);
                // Held non-scrap and held scrap outside the factory stand at the vault's centre,
                // yet still raise nothing.
                Loot(at, held: true, scrap: false);
                Loot(at, held: true, inside: false);
                Lobby.Run(1f);
                Assert.Empty(Sirens());

                // As a client, picking up the loose scrap must sound the siren but spawn no
                // enemies.
                RoundManager.Instance.IsServer = false;
                loose.isHeld = true;
                Lobby.Run(1f);
                Assert.Single(Sirens());
                Assert.Empty(RoundManager.Instance.SpawnedEnemies);
            }
        }
        finally { RoundManager.Instance.IsServer = server; }
    }

    // A door as the Facility spawns it: its lock, and a frame to the side.
    static Transform Door(Vector3 at, int locks = 1)
    {
        // The door root carries a NetworkObject. Its lock children sit at the same spot, and the
        // Renderer frame is one unit to the right and scaled (1, 2, 1).
        Transform door = Lobby.Put("SteelDoor", at).AddComponent<NetworkObject>().transform;
        for (int i = 0; i < locks; i++)
            Lobby.Put("Lock", at, door).AddComponent<DoorLock>();
        Lobby.Put("Frame", at + Vector3.right, door).AddComponent<Renderer>().transform.localScale = new Vector3(1f, 2f, 1f);
        return door;
    }

    static Vector3 Foot(Transform door)
    {
        // The foot is the bottom centre of the first child Renderer's bounds, which is the frame.
        // Comparing it before and after shows the door is scaled about that point.
        Bounds b = door.GetComponentInChildren<Renderer>().bounds;
        return new Vector3(b.center.x, b.min.y, b.center.z);
    }

    /// <summary>
    /// Tiles sit 30 apart along x at y = -50, and tile vaultAt is the vault. Each tile gets a Light
    /// 3 units above it, so lamps[i] belongs to room i.
    /// </summary>
    static Light[] Rooms(int count, int vaultAt) => Lobby.Generate(Enumerable.Range(0, count)
            .Select(i => (i == vaultAt ? "InteriorVault" : "InteriorHall", new Vector3(30f * i, -50f, 0f))).ToArray())
        .Select(t => Lobby.Put("Lamp", t.transform.position + Vector3.up * 3f, t.transform).AddComponent<Light>()).ToArray();

    [Fact]
    public void TheRoomsLightASeededQuarterAndTheDoorsGrowAboutTheirFoot()
    {
        // LitRooms gives one flag per room from the start's map seed. The vault goes in the first
        // unlit room; if every room were lit, IndexOf would give -1 and no room would be the
        // vault.
        bool[] lit = DinerRules.LitRooms(lobby.Start.randomMapSeed, 8);
        Transform door = Door(new Vector3(5f, 1f, 5f));
        Vector3 foot = Foot(door);
        using (lobby.Land())
        {
            Light[] lamps = Rooms(8, Array.IndexOf(lit, false));
            // Lamps that are off come up right once switched on.
            foreach (Light lamp in lamps) lamp.gameObject.SetActive(false);
            // Every lamp was switched off before the run.
            Lobby.Run(2f);
            for (int i = 0; i < lamps.Length; i++)
                Assert.Equal(lit[i] ? (4000f, new Color(1f, 0.92f, 0.78f)) : (1200f, Color.white), (lamps[i].intensity, lamps[i].color));
            // The door ends at scale 1.2 with its foot within 1e-4 of where it was, so it is moved
            // to make up for the growth.
            Assert.Equal(Vector3.one * 1.2f, door.localScale);
            Assert.True((Foot(door) - foot).magnitude < 1e-4f);
        }
    }

    [Fact]
    public void TheVaultStaysDimAndEachDoorGrowsOnlyOnce()
    {
        bool[] lit = DinerRules.LitRooms(lobby.Start.randomMapSeed, 4);
        // Here the vault takes the first room the seed lights, to show that the vault stays dim
        // anyway.
        int vaultAt = Array.IndexOf(lit, true);
        // A double door: two locks, one door.
        Transform door = Door(new Vector3(5f, 1f, 5f), locks: 2);
        using (lobby.Land())
        {
            Light[] lamps = Rooms(4, vaultAt);
            Lobby.Run(2f);
            // The vault's lamp is 1200 even though LitRooms marked its room lit.
            Assert.Equal(1200f, lamps[vaultAt].intensity);
            // A door added after the first run must still grow.
            Transform late = Door(new Vector3(-5f, 1f, 5f));
            Lobby.Run(3f);
            // Both doors end at 1.2. The two-lock door was not grown once per lock (1.44), and
            // neither grew again over the extra seconds.
            Assert.Equal((Vector3.one * 1.2f, Vector3.one * 1.2f), (door.localScale, late.localScale));
        }
    }
}
