/*
 * Loads the moon through the shared Lobby fixture and checks what the moon's code does to the
 * scene. Marker names become tags and layers, entrances get teleports, scan nodes and icons, edge
 * walls follow landing, and the sky and clock follow the day. An eclipse also rewrites limits,
 * texts and looks. Tests place objects with Lobby.Put, enter the moon with lobby.Land(), whose
 * disposal leaves it again, and read only log lines written after Lobby.Mark through Lobby.Since.
 * The fixture is shared by the Game collection, so tests that change weather, seed, eclipse
 * forcing, tip text or icons restore them in finally blocks.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;

namespace LethalMoon.Tests;

// The moon's scene as it loads, and what its routines show above ground.
[Collection("Game")]
public class SceneTests(Lobby lobby)
{
    static readonly int Room = LayerMask.NameToLayer("Room");

    // An entrance as the scene marks it: its point child and its network object.
    static GameObject Entrance(int id, Vector3 at)
    {
        GameObject door = Lobby.Put($"Entrance_{id}", at);
        door.AddComponent<NetworkObject>();
        // The point child sits one unit in front of the door and is parented to it. Without it, or
        // without the NetworkObject, no teleport is attached.
        Lobby.Put($"Entrance_{id}_Point", at + Vector3.forward, door.transform);
        return door;
    }

    /// <summary>
    /// Converts a fraction of the day into seconds of currentDayTime, so 0.5 of the day means half
    /// of totalTime.
    /// </summary>
    static void SetDay(float normalized) => TimeOfDay.Instance.currentDayTime = normalized * TimeOfDay.Instance.totalTime;

    [Fact]
    public void TheMoonsSceneGetsItsTagsLayersDoorsPresetsAndWalls()
    {
        // One marker that fully applies and two that fail, which gives the "applied=1 failed=2"
        // log below.
        GameObject rock = Lobby.Put("Rock@tag=Rock@layer=Room");
        // An unknown tag counts as a failure, yet this object still gets its Room layer.
        GameObject badTag = Lobby.Put("Sign@tag=NoSuchTag@layer=Room");
        // An unknown layer leaves the default layer 0.
        GameObject badLayer = Lobby.Put("Crate@layer=NoSuchLayer");
        GameObject door = Entrance(0, new Vector3(10f, 0f, 5f));
        // Entrance 1 lacks its point and entrance 2 lacks a NetworkObject, so only entrance 0 is
        // attached.
        GameObject noPoint = Lobby.Put("Entrance_1");
        noPoint.AddComponent<NetworkObject>();
        GameObject noNetwork = Lobby.Put("Entrance_2");
        Lobby.Put("Entrance_2_Point", default, noNetwork.transform);
        BoxCollider wall = Lobby.Put("Wall_North").AddComponent<BoxCollider>();
        // Inside door far below ground. The outside door's teleport must deliver the player to its
        // entrancePoint.
        var inside = Lobby.Put("InsideDoor", new Vector3(0f, -50f, 0f)).AddComponent<EntranceTeleport>();
        inside.gameObject.AddComponent<InteractTrigger>();
        inside.entrancePoint = Lobby.Put("InsidePoint", new Vector3(0f, -50f, 2f), inside.transform).transform;
        // Taken before loading, so Since(mark) holds only this load's lines.
        int mark = Lobby.Mark;

        // Selects the moon, then pulls the lever to load it.
        lobby.Start.ChangeLevelServerRpc(lobby.Moon.levelID, 0);
        Object.FindObjectOfType<StartMatchLever>().PullLever();
        // Loaded, still descending: the edge walls are off.
        Assert.False(wall.enabled);
        using (lobby.Land())
        {
            Assert.True(wall.enabled);
            Assert.Equal(("Rock", Room), (rock.tag, rock.layer));
            Assert.Equal(("Untagged", Room), (badTag.tag, badTag.layer));
            Assert.Equal(0, badLayer.layer);
            string[] log = Lobby.Since(mark);
            // The two failures are the bad tag and the bad layer, even though the bad-tag object
            // got its layer.
            Assert.Contains("[Info   :LethalMoon] BRINEBITE markers applied=1 failed=2", log);
            Assert.Contains("[Warning:LethalMoon] BRINEBITE unknown tag 'NoSuchTag' on Sign@tag=NoSuchTag@layer=Room", log);
            Assert.Contains("[Info   :LethalMoon] BRINEBITE entrances attached=1", log);
            Assert.Null(noPoint.GetComponent<EntranceTeleport>());
            Assert.Null(noNetwork.GetComponent<EntranceTeleport>());
            // Exactly one root object of the moon scene carries reverb presets, and it must hold
            // 16 of them.
            AudioReverbPresets presets = Lobby.MoonScene.GetRootGameObjects().Select(r => r.GetComponent<AudioReverbPresets>()).Single(p => p != null);
            Assert.Equal(16, presets.audioPresets.Length);

            // The door is held for 0.7 s, then takes the player to the inside door.
            InteractTrigger trigger = door.GetComponent<InteractTrigger>();
            Assert.Equal((true, 0.7f), (trigger.holdInteraction, trigger.timeToHold));
            // Firing the trigger as the player moves them onto the inside entrance point and marks
            // them as inside.
            trigger.onInteract.Invoke(lobby.Player);
            Assert.Equal(inside.entrancePoint.position, lobby.Player.transform.position);
            Assert.True(lobby.Player.isInsideFactory);
            // Marked again so the check after leaving sees only the lines written by leaving.
            mark = Lobby.Mark;
        }
        // Leaving the moon turns the one edge wall off again.
        Assert.Contains("[Info   :LethalMoon] BRINEBITE walls enabled=False count=1", Lobby.Since(mark));
    }

    [Fact]
    public void OtherScenesPassThroughUntouched()
    {
        var titan = SceneManager.GetSceneByName("Level8Titan");
        // Same marker as the rock above, placed in another level's scene to show the markers apply
        // to the moon only.
        GameObject rock = new("Rock@tag=Rock@layer=Room");
        SceneManager.MoveGameObjectToScene(rock, titan);
        int mark = Lobby.Mark;
        SceneManager.LoadScene("Level8Titan");
        SceneManager.UnloadScene("Level8Titan");
        // Loading and unloading another scene leaves the layer at 0 and writes no moon log lines.
        Assert.Equal(0, rock.layer);
        Assert.DoesNotContain(Lobby.Since(mark), l => l.Contains("BRINEBITE"));
    }

    [Fact]
    public void TheNightDomeFadesInAndTheSunDims()
    {
        Material shared = new();
        Renderer night = Lobby.Put("SkyDome_Night").AddComponent<Renderer>();
        // The shared material is kept so the test can show that the fade works on the renderer's
        // own copy.
        night.sharedMaterial = shared;
        Light sun = Lobby.Put("Sun").AddComponent<Light>();
        using (lobby.Land())
        {
            // At 0.66 of the day the night amount is one half, so the dome's alpha follows it.
            // Lobby.Run gives the per-frame update time to apply it.
            SetDay(0.66f);
            Lobby.Run(0.6f);
            Assert.Equal(0.5f, night.material.GetColor("_UnlitColor").a, 1);
            // At half night the sun's red is about 0.65, and at full night its green is 0.3.
            Assert.Equal(0.65f, sun.color.r, 1);
            SetDay(0.8f);
            Lobby.Run(0.6f);
            Assert.Equal(1f, night.material.GetColor("_UnlitColor").a);
            Assert.Equal(0.3f, sun.color.g, 3);
            // Renderer.material gives a per-renderer instance, so the shared material keeps its
            // default colour.
            Assert.Equal(default, shared.GetColor("_UnlitColor"));
        }
    }

    [Fact]
    public void TheClockShowsTheMoonsTimeOutsideOnly()
    {
        HUDManager hud = HUDManager.Instance;
        using (lobby.Land())
        {
            // Half the day shows a time starting "3:0" in the afternoon.
            SetDay(0.5f);
            Lobby.Run(1.1f);
            // normalizedTimeOfDay must keep matching currentDayTime over totalTime.
            Assert.Equal(TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime, TimeOfDay.Instance.normalizedTimeOfDay, 3);
            Assert.StartsWith("3:0", hud.clockNumber.text);
            Assert.EndsWith("PM", hud.clockNumber.text);
            Assert.True(hud.clockVisible);
            // Inside the facility the clock is hidden.
            lobby.Player.isInsideFactory = true;
            Lobby.Run(0.1f);
            Assert.False(hud.clockVisible);
            // A dead player sees the clock of whoever they watch.
            lobby.Player.isPlayerDead = true;
            // The spectated crewmate is not inside, so the clock shows again.
            lobby.Player.spectatedPlayerScript = new GameObject("Crewmate").AddComponent<GameNetcodeStuff.PlayerControllerB>();
            Lobby.Run(0.1f);
            Assert.True(hud.clockVisible);
            // Cleared so the shared player does not keep watching a throwaway crewmate.
            lobby.Player.spectatedPlayerScript = null;
        }
    }

    [Fact]
    public void AnEclipseChangesTheLimitsTextsAndLookAndGivesNotice()
    {
        SelectableLevel moon = lobby.Moon, titan = lobby.Titan;
        // A global fog volume and a day dome with white emission, both of which the eclipse should
        // tint.
        Volume fogVolume = Lobby.Put("GlobalVolume").AddComponent<Volume>();
        fogVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        Fog fog = fogVolume.profile.Add<Fog>();
        Renderer dome = Lobby.Put("SkyDome_Day").AddComponent<Renderer>();
        dome.material.SetColor("_EmissiveColor", Color.white);
        Lobby.Put("SkyDome_Night").AddComponent<Renderer>();
        try
        {
            // Forces the eclipse so the weather roll does not depend on the map seed.
            LunarEclipse.Force = true;
            lobby.Start.SetPlanetsWeather();
            Assert.Equal(LevelWeatherType.Eclipsed, moon.currentWeather);
            Assert.Equal(12, moon.maxEnemyPowerCount); // 0.6 of Titan's 20
            // Outside power comes from Titan's limit through the same rule the rule tests check.
            Assert.Equal(DinerRules.OutsidePower(titan.maxOutsideEnemyPowerCount, true), moon.maxOutsideEnemyPowerCount);
            // The terminal's text post-processing applies the eclipse rename.
            Assert.Equal("* 77 Bikini Bottom (Lunar Eclipse)", Object.FindObjectOfType<Terminal>().TextPostProcess("* 77 Bikini Bottom (Eclipsed)"));
            using (lobby.Land())
            {
                // Rebuilds the map screen text so the renamed weather can be read.
                lobby.Start.SetMapScreenInfoToCurrentLevel();
                Assert.Contains("Weather: Lunar Eclipse", lobby.Start.screenLevelDescription.text);
                Assert.Equal(LunarEclipse.Tint, fog.albedo.value);
                Assert.Equal(LunarEclipse.Tint, dome.material.GetColor("_EmissiveColor"));
                // A root volume added for the eclipse. Its weight shows whether the look is on.
                Volume look = Lobby.MoonScene.GetRootGameObjects().Single(r => r.name == "BrinebiteLunarLook").GetComponent<Volume>();
                // After 3.5 s the eclipse notice has appeared and the look is at full weight.
                // Going inside fades it to 0.
                Lobby.Run(3.5f);
                Assert.Equal("LUNAR ECLIPSE", HUDManager.Instance.tipHeader);
                Assert.Equal(1f, look.weight);
                lobby.Player.isInsideFactory = true;
                Lobby.Run(0.3f);
                Assert.Equal(0f, look.weight);
            }
        }
        finally
        {
            // Resets the weather and the tip header so later tests in the shared lobby start
            // clear.
            moon.currentWeather = LevelWeatherType.None;
            HUDManager.Instance.tipHeader = null;
        }
    }

    [Fact]
    public void WithoutAnEclipseTheGamesTextsAndLimitsStand()
    {
        SelectableLevel moon = lobby.Moon;
        int seed = lobby.Start.randomMapSeed;
        try
        {
            // With the eclipse forced off, limits, terminal text and screen text keep the game's
            // values, even with the moon set to Eclipsed.
            LunarEclipse.Force = false;
            lobby.Start.SetPlanetsWeather();
            Assert.Equal(lobby.Titan.maxEnemyPowerCount, moon.maxEnemyPowerCount);
            Assert.Equal("* 77 Bikini Bottom (Eclipsed)", Object.FindObjectOfType<Terminal>().TextPostProcess("* 77 Bikini Bottom (Eclipsed)"));
            lobby.Start.currentLevel = moon;
            moon.currentWeather = LevelWeatherType.Eclipsed;
            lobby.Start.SetMapScreenInfoToCurrentLevel();
            Assert.Contains("Weather: Eclipsed", lobby.Start.screenLevelDescription.text);
            // Unforced, the map seed decides.
            LunarEclipse.Force = null;
            // Picks the first seed in 0 to 999 that rolls an eclipse, so the unforced roll must
            // turn it on.
            lobby.Start.randomMapSeed = Enumerable.Range(0, 1000).First(DinerRules.IsLunar);
            lobby.Start.SetPlanetsWeather();
            Assert.True(LunarEclipse.Active);
        }
        finally
        {
            lobby.Start.randomMapSeed = seed;
            moon.currentWeather = LevelWeatherType.None;
            LunarEclipse.Force = null;
            // Re-runs the decision for the restored seed so no eclipse state leaks into later
            // tests.
            LunarEclipse.Decide();
        }
    }

    [Fact]
    public void ScanNodesMarkTheEntranceAndTheShipAndDoorsBorrowAHandIcon()
    {
        GameObject door = Entrance(0, new Vector3(30f, 0f, 40f));
        // A decoy trigger with a different icon. The doors must not take this one.
        Lobby.Put("Pointer").AddComponent<InteractTrigger>().hoverIcon = new Sprite { name = "PointIcon" };
        using (lobby.Land())
        {
            var nodes = Object.FindObjectsOfType<ScanNodeProperties>();
            ScanNodeProperties main = nodes.Single(n => n.headerText == "Main entrance");
            // The entrance node floats half a unit above the door, with a 500 range, on the
            // ScanNode layer.
            Assert.Equal(new Vector3(30f, 0.5f, 40f), main.transform.position);
            Assert.Equal((500, LayerMask.NameToLayer("ScanNode")), (main.maxRange, main.gameObject.layer));
            // The ship node sits at a fixed spot regardless of the entrance.
            Assert.Equal(new Vector3(2.76f, 4.5f, -13.86f), nodes.Single(n => n.headerText == "Ship").transform.position);
            InteractTrigger trigger = door.GetComponent<InteractTrigger>();
            // Both the hover and the disabled icon are borrowed from the ship button, as the next
            // test shows.
            Assert.Equal(("HandIcon", "HandIcon"), (trigger.hoverIcon.name, trigger.disabledHoverIcon.name));
        }
    }

    [Fact]
    public void WithNoIconToBorrowTheDoorsKeepNone()
    {
        InteractTrigger button = Resources.FindObjectsOfTypeAll<InteractTrigger>().Single(t => t.name == "ShipButton");
        Sprite hand = button.hoverIcon;
        GameObject door = Entrance(0, new Vector3(30f, 0f, 40f));
        // Emptying the ship button's icon leaves nothing to borrow, so the doors keep no icon and
        // a warning is logged. The finally block puts the icon back.
        button.hoverIcon = null;
        int mark = Lobby.Mark;
        try
        {
            using (lobby.Land())
            {
                Assert.Contains("[Warning:LethalMoon] BRINEBITE doors: no hover icon to borrow", Lobby.Since(mark));
                Assert.Null(door.GetComponent<InteractTrigger>().hoverIcon);
            }
        }
        finally { button.hoverIcon = hand; }
    }
}
