/*
 * Tests for the moon's night current, tide water and fish hooks, all sharing one Lobby fixture in
 * the "Game" collection. Each test lands inside a using block, sets static overrides such as
 * NightCurrentRun.TimeOverride or TideRun.Force, and advances the game with Lobby.Run before
 * asserting on the player, audio sources, the HUD or log lines. Because the fixture and the game's
 * singletons are shared, tests that change the HUD tip, the map seed or the clock restore them in
 * finally blocks.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalMoon.Example;
using UnityEngine;
using Xunit;

namespace LethalMoon.Tests;

// The night current, the tide and the fish hooks.
[Collection("Game")]
public class WaterTests(Lobby lobby)
{
    // Gust 10 a tenth of the way in, at full strength; and its slot's last second, before gust 11.
    const float Gust = 10.1f / NightCurrent.Cycles, BeforeGust = 10.99f / NightCurrent.Cycles;
    // Four minutes past the tide's warning the water is at its crest; at 0.9 of the day it is gone.
    const float Crest = TideSchedule.WarnAt + 240f / 1080f, Drained = 0.9f;

    /// <summary>
    /// Single throws when the scene has no root object with this name or more than one, so a
    /// missing or duplicated object fails the test.
    /// </summary>
    static GameObject Root(string name) => Lobby.MoonScene.GetRootGameObjects().Single(g => g.name == name);

    /// <summary>
    /// Gives the gust's horizontal direction at a time, with y set to 0; 1080f is the same day
    /// length that turns Crest's four minutes into 240f / 1080f.
    /// </summary>
    static Vector3 Along(float time)
    {
        (float x, float z, _) = NightCurrent.Gust(time, 1f, 1080f);
        return new Vector3(x, 0f, z);
    }

    [Fact]
    public void ANightGustPushesTheOutdoorPlayerAndTheHumRises()
    {
        using (lobby.Land())
        {
            NightCurrentRun.TimeOverride = Gust;
            Lobby.Run(2f);
            // The expected push is the gust direction scaled by NightCurrent.Top, compared by
            // distance to three decimal places.
            Assert.Equal(0f, Vector3.Distance(Along(Gust) * NightCurrent.Top, lobby.Player.externalForces), 3);
            Assert.Equal(0.7f, Root("BrinebiteCurrentHum").GetComponent<AudioSource>().volume, 3);
        }
    }

    [Fact]
    public void TheCurrentSparesIndoorAndDeadPlayersAddsOnlyTheShortfallAndHumsBeforeAGust()
    {
        using (lobby.Land())
        {
            PlayerControllerB player = lobby.Player;
            AudioSource hum = Root("BrinebiteCurrentHum").GetComponent<AudioSource>();
            NightCurrentRun.TimeOverride = Gust;
            // Asserts the push and the hum volume as one tuple, so a failure shows both values.
            void Spared()
            {
                Lobby.Run(1f);
                Assert.Equal((Vector3.zero, 0f), (player.externalForces, hum.volume));
            }
            // Each flag is set and then cleared before the next, so each call to Spared checks
            // exactly one reason to be spared.
            player.isInsideFactory = true;
            Spared();
            player.isInsideFactory = false;
            player.isPlayerDead = true;
            Spared();

            // A push already there stays; only what is missing along the gust is added.
            player.isPlayerDead = false;
            // across is along turned a quarter turn in the ground plane, so it is perpendicular:
            // along (1, 0, 0) gives across (0, 0, 1).
            Vector3 along = Along(Gust), across = new(-along.z, 0f, along.x);
            // One unit along the gust plus two across; after a frame only the along part is raised
            // to Top, and the across part must stay exactly 2.
            player.externalForces = along + across * 2f;
            Lobby.Run(Game.Frame);
            Assert.Equal(0f, Vector3.Distance(along * NightCurrent.Top + across * 2f, player.externalForces), 3);

            // In the last seconds before a gust only the quiet hum plays.
            NightCurrentRun.TimeOverride = BeforeGust;
            // The force is cleared first, so any push during the second before gust 11 would show
            // as a non-zero vector.
            player.externalForces = Vector3.zero;
            Lobby.Run(1f);
            Assert.Equal((Vector3.zero, 0.12f), (player.externalForces, hum.volume));
        }
    }

    [Fact]
    public void ATideDayWarnsThenFloodsKneeDeepAtTheEntranceAndHindersTheWader()
    {
        // The tide writes to HUDManager.Instance, which outlives this test, so the tip fields are
        // saved here and written back in finally.
        HUDManager hud = HUDManager.Instance;
        (string header, string text, bool warning) = (hud.tipHeader, hud.tipBody, hud.tipIsWarning);
        try
        {
            using (lobby.Land())
            {
                TideRun.Force = true;
                TideRun.TimeOverride = TideSchedule.WarnAt;
                // The stairs reach down 6 m under their origin: the lowest floor is 12 m under the entrance.
                Lobby.Generate(("InteriorStart", new Vector3(10f, 2f, 20f)), ("InteriorStairs", new Vector3(10f, -4f, 30f)));
                // At WarnAt the warning and horn come, but the water is not raised yet.
                Lobby.Run(1.5f);
                Assert.Equal(("TIDE WARNING", "Water is rising from the lowest floor!", true), (hud.tipHeader, hud.tipBody, hud.tipIsWarning));
                // Single fails if the horn played twice during the 1.5 seconds.
                Assert.Single(Root("TideHorn").GetComponent<AudioSource>().played);
                GameObject water = Root("TideWater");
                Assert.False(water.activeSelf);

                TideRun.TimeOverride = Crest;
                Lobby.Run(0.5f);
                // 2.8 is 0.8 m over the entrance floor at y = 2.
                Assert.Equal(2.8f, TideRun.Surface, 3);
                var box = water.GetComponent<BoxCollider>();
                Assert.True(water.activeSelf && box.isTrigger);
                // The water fills from 1 m under the lowest floor up to the surface, centred on the entrance.
                Bounds wet = box.bounds;
                // Compares the collider's top centre with the entrance at (10, 20) and the surface
                // height 2.8.
                Assert.Equal(0f, Vector3.Distance(new Vector3(10f, 2.8f, 20f), new Vector3(wet.center.x, wet.max.y, wet.center.z)), 3);
                // Stairs at -4 reach down 6 m to -10, twelve under the entrance at 2; one more
                // metre gives -11.
                Assert.Equal(-11f, wet.min.y, 3);

                // The game's quicksand trigger would take the player in; the tide slows them.
                PlayerControllerB player = lobby.Player;
                (player.isUnderwater, player.underwaterCollider) = (true, box);
                Lobby.Run(Game.Frame);
                // isMovementHindered is a count, so 1 means the tide is the only thing hindering
                // the player, at a multiplier of 1.6.
                Assert.Equal((1, 1.6f), (player.isMovementHindered, player.hinderedMultiplier));
            }
        }
        finally { (hud.tipHeader, hud.tipBody, hud.tipIsWarning) = (header, text, warning); }
    }

    [Fact]
    public void ADryDayLogsItAndMakesNoWater()
    {
        using (lobby.Land())
        {
            // mark is taken before the day starts, so Lobby.Since reads only the log lines written
            // by this test.
            int seed = lobby.Start.randomMapSeed, mark = Lobby.Mark;
            // Picks the first seed from 0 to 99 that is not a tide day; First throws if all of
            // them are tide days.
            lobby.Start.randomMapSeed = Enumerable.Range(0, 100).First(s => !TideSchedule.IsTideDay(s));
            try
            {
                Lobby.Generate(("InteriorStart", Vector3.zero));
                Lobby.Run(1.5f);
                Assert.Contains("[Info   :LethalMoon] BRINEBITE tide: a dry day", Lobby.Since(mark));
                // No TideWater root object may exist at all, not just an inactive one.
                Assert.DoesNotContain(Lobby.MoonScene.GetRootGameObjects(), g => g.name == "TideWater");
            }
            finally { lobby.Start.randomMapSeed = seed; }
        }
    }

    [Fact]
    public void TheTideLetsGoOfAWaderWhoClimbsOutAndOfOneStillInWhenItDrains()
    {
        using (lobby.Land())
        {
            TideRun.Force = true;
            TideRun.TimeOverride = Crest;
            Lobby.Generate(("InteriorStart", Vector3.zero));
            Lobby.Run(1.5f);
            GameObject water = Root("TideWater");
            PlayerControllerB player = lobby.Player;
            void WadeIn()
            {
                (player.isUnderwater, player.underwaterCollider) = (true, water.GetComponent<BoxCollider>());
                Lobby.Run(Game.Frame);
                Assert.Equal((1, 1.6f), (player.isMovementHindered, player.hinderedMultiplier));
            }
            // Letting go resets all four fields: not underwater, no collider, no hindrance count
            // and a multiplier of 1.
            void LetGo() =>
                Assert.Equal((false, null, 0, 1f), (player.isUnderwater, player.underwaterCollider, player.isMovementHindered, player.hinderedMultiplier));

            // The crest is 0.8 m over the entrance floor: a player standing at 1 m is out of it.
            WadeIn();
            // InteriorStart is at y = 0, so the crest is at 0.8 and a player at y = 1 is above the
            // water.
            player.transform.position = Vector3.up;
            Lobby.Run(Game.Frame);
            LetGo();

            player.transform.position = Vector3.zero;
            WadeIn();
            int mark = Lobby.Mark;
            // At 0.9 of the day the water is gone, and the player still standing in it must be
            // released as well.
            TideRun.TimeOverride = Drained;
            Lobby.Run(1.5f);
            LetGo();
            Assert.False(water.activeSelf);
            Assert.Contains("[Info   :LethalMoon] BRINEBITE tide: gone", Lobby.Since(mark));
        }
    }

    [Fact]
    public void AHookReelsThePlayerUpEightyMetresDropsThemToTenHealthAndTheSecondCatchKills()
    {
        // The hook is placed before landing, so it catches the player in the first frames.
        Lobby.Put("FishHook_3");
        using (lobby.Land())
        {
            PlayerControllerB player = lobby.Player;
            float top = 0f;
            // Samples the height over 60 frames and keeps the highest point, which must lie
            // between 75 and 80.
            for (int i = 0; i < 60; i++)
            {
                Lobby.Run(Game.Frame);
                top = Mathf.Max(top, player.transform.position.y);
            }
            Assert.InRange(top, 75f, 80f);
            // After the drop the player is back at y = 0 with 10 health, and their controller is
            // enabled again.
            Assert.Equal((0f, 10, true), (player.transform.position.y, player.health, player.thisController.enabled));

            // The hook is back down after about five seconds, and catches again.
            Lobby.Run(8f);
            Assert.True(player.isPlayerDead);
        }
    }

    [Fact]
    public void HooksFromFiftyHangOnlyAtNightAndDepartureFreesTheCaughtPlayerUnharmed()
    {
        // The clock fields are changed below and restored in finally, because TimeOfDay.Instance
        // is shared.
        GameObject hook = Lobby.Put("FishHook_50");
        TimeOfDay clock = TimeOfDay.Instance;
        (float day, float normalized) = (clock.currentDayTime, clock.normalizedTimeOfDay);
        try
        {
            using (lobby.Land())
            {
                PlayerControllerB player = lobby.Player;
                Lobby.Run(1f);
                // In the first second, before night, the hook stays inactive and the player stays
                // on the ground.
                Assert.False(hook.activeSelf);
                Assert.Equal(0f, player.transform.position.y);

                // Sets the day to 0.7 of totalTime, which counts as night for the hook.
                clock.currentDayTime = 0.7f * clock.totalTime;
                Lobby.Run(0.8f);
                Assert.True(hook.activeSelf);
                Assert.InRange(player.transform.position.y, 60f, 80f);

                // The ship leaves while the player falls: they are let go where they are, unhurt.
                UnityEngine.Object.FindObjectOfType<StartMatchLever>().PullLever();
                Lobby.Run(2f);
                Assert.InRange(player.transform.position.y, 60f, 80f);
                // Health stays at 100: departure releases the player without the drop damage.
                Assert.Equal((100, false, true), (player.health, player.isPlayerDead, player.thisController.enabled));
            }
        }
        finally { (clock.currentDayTime, clock.normalizedTimeOfDay) = (day, normalized); }
    }
}
