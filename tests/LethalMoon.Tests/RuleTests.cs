/*
 * Checks the moon's pure rules without a running game, feeding fixed inputs to static rules or a
 * fresh state object and comparing exact results. The rules covered are seeded lit rooms, the
 * eclipse roll with its limits and texts, the hook's reel cycle and damage, the tide timetable,
 * night gusts and their warnings, the night fade, marker-name parsing and the self-test gate.
 * Seed-driven rolls are checked as shares over thousands of seeds, so a small drift in odds still
 * fails.
 */
using System.Linq;
using Xunit;

namespace LethalMoon.Tests;

public class RuleTests
{
    [Fact]
    public void LitRoomsAreSeededAboutAQuarterAndNeverAllDark()
    {
        // The same seed and room count must give the same pattern.
        Assert.Equal(DinerRules.LitRooms(99, 24), DinerRules.LitRooms(99, 24));
        // 200 seeds of 20 rooms make 4000 flags, and the lit share must fall between 20% and 30%,
        // about one in four.
        double share = Enumerable.Range(0, 200).SelectMany(s => DinerRules.LitRooms(s, 20)).Count(l => l) / 4000.0;
        Assert.InRange(share, 0.2, 0.3);
        // With a single room, that room is lit for each of the 200 seeds, which is how "never all
        // dark" is checked.
        Assert.All(Enumerable.Range(0, 200), s => Assert.True(DinerRules.LitRooms(s, 1)[0]));
        // Zero rooms give an empty array, not an error.
        Assert.Empty(DinerRules.LitRooms(5, 0));
    }

    [Fact]
    public void EclipseIsRareAndTradesInsidePowerForOutside()
    {
        // Over 10,000 seeds, between 6% and 10% must roll an eclipse.
        double lunar = Enumerable.Range(0, 10000).Count(DinerRules.IsLunar) / 10000.0;
        Assert.InRange(lunar, 0.06, 0.10);
        Assert.Equal(20, DinerRules.InsidePower(20, false));
        // An eclipse scales inside power by 0.6, so 20 gives 12.
        Assert.Equal(12, DinerRules.InsidePower(20, true));
        // A power of 1 stays 1 under an eclipse rather than dropping to zero.
        Assert.Equal(1, DinerRules.InsidePower(1, true));
        Assert.Equal(10, DinerRules.OutsidePower(10, false));
        // Outside power grows by half during an eclipse, so 10 gives 15.
        Assert.Equal(15, DinerRules.OutsidePower(10, true));
        Assert.Equal(0, DinerRules.OldBirds(false));
        Assert.Equal(1, DinerRules.OldBirds(true));
    }

    [Fact]
    public void EclipseTextRenamesOnlyTheMoonsLine()
    {
        // Only the first line's "(Eclipsed)" becomes "(Lunar Eclipse)". The same suffix on another
        // moon's line is left as it is.
        Assert.Equal("* 77 Bikini Bottom (Lunar Eclipse)\n* 8 Titan (Eclipsed)",
            DinerRules.LunarText("* 77 Bikini Bottom (Eclipsed)\n* 8 Titan (Eclipsed)"));
        Assert.Equal("* 77 Bikini Bottom\n* 8 Titan (Eclipsed)", DinerRules.LunarText("* 77 Bikini Bottom\n* 8 Titan (Eclipsed)"));
        Assert.Equal("Weather: Lunar Eclipse", DinerRules.LunarScreen("Weather: Eclipsed"));
    }

    [Fact]
    public void HookReelsToTheTopAndComesBack()
    {
        var hook = new HookState();
        // Without the trigger nothing moves, however long the step.
        Assert.Equal(0f, hook.Step(false, 10f));
        Assert.Equal(HookPhase.Waiting, hook.Phase);
        // The triggering step only changes the phase, and the height stays 0 for that step.
        Assert.Equal(0f, hook.Step(true, 10f));
        Assert.Equal(HookPhase.Reeling, hook.Phase);
        // Half a second of reeling climbs 75, a rate of 150 per second.
        Assert.Equal(75f, hook.Step(false, 0.5f));
        // The next step reaches TopHeight and turns the phase to Returning, so the height is
        // capped there.
        Assert.Equal(HookState.TopHeight, hook.Step(false, 0.5f));
        Assert.Equal(HookPhase.Returning, hook.Phase);
        // One second of return leaves 65, and pressing the trigger while returning does not
        // restart the reel.
        Assert.Equal(65f, hook.Step(true, 1f));
        Assert.Equal(0f, hook.Step(false, 10f));
        Assert.Equal(HookPhase.Waiting, hook.Phase);
    }

    [Fact]
    public void HookLandingLeavesTenHealthAndTheSecondCatchKills()
    {
        // Landing leaves 10 health, so 100 takes 90 damage, and at 8 health nothing is taken.
        Assert.Equal(90, HookState.LandingDamage(100));
        Assert.Equal(0, HookState.LandingDamage(8));
        // The argument counts catches: the first is survivable and the second is fatal.
        Assert.False(HookState.IsFatal(1));
        Assert.True(HookState.IsFatal(2));
        // A first argument of 49 is out even when the second is 0. At 50 the second must reach
        // 0.5, and 0.49 is still in.
        Assert.True(HookState.IsOut(49, 0f));
        Assert.False(HookState.IsOut(50, 0.49f));
        Assert.True(HookState.IsOut(50, 0.5f));
    }

    [Fact]
    public void TideWarnsRisesHoldsAndDrains()
    {
        // On a 900 s day the warning starts at 0.4 of the day and is gone 61 s later.
        Assert.False(TideSchedule.Warning(0.39f, 900f));
        Assert.True(TideSchedule.Warning(0.4f, 900f));
        Assert.False(TideSchedule.Warning(0.4f + 61f / 900f, 900f));
        // The level stays 0 through the warning. It reaches half at 120 s and full at 300 s, falls
        // back to half at 390 s and is drained by 430 s.
        Assert.Equal(0f, TideSchedule.Level(0.4f + 59f / 900f, 900f));
        Assert.Equal(0.5f, TideSchedule.Level(0.4f + 120f / 900f, 900f), 3);
        Assert.Equal(1f, TideSchedule.Level(0.4f + 300f / 900f, 900f));
        Assert.Equal(0.5f, TideSchedule.Level(0.4f + 390f / 900f, 900f), 3);
        Assert.Equal(0f, TideSchedule.Level(0.4f + 430f / 900f, 900f));
        // Between 36% and 44% of 10,000 seeds must be tide days.
        double days = Enumerable.Range(0, 10000).Count(TideSchedule.IsTideDay) / 10000.0;
        Assert.InRange(days, 0.36, 0.44);
    }

    [Fact]
    public void GustsBlowByNightInTheFirstPartOfEachSlot()
    {
        // A 840 s day has 60 s slots and 21 s gusts.
        Assert.Equal(0f, NightCurrent.Gust(7.1f / 14f, 0.49f, 840f).strength);
        // 7.5/14 is 30 s into slot 7, past the 21 s gust, so there is no wind.
        Assert.Equal(0f, NightCurrent.Gust(7.5f / 14f, 1f, 840f).strength);
        // Half a second into the slot the gust is at half of Top, so it ramps in rather than
        // starting at full.
        Assert.Equal(NightCurrent.Top / 2, NightCurrent.Gust((7f + 0.5f / 60f) / 14f, 1f, 840f).strength, 2);
        // 7.1/14 is 6 s into slot 7, so the gust is at full strength and its (x, z) direction has
        // length 1.
        var full = NightCurrent.Gust(7.1f / 14f, 1f, 840f);
        Assert.Equal(NightCurrent.Top, full.strength);
        Assert.Equal(1f, full.x * full.x + full.z * full.z, 3);
        // A later point in the same slot keeps the direction, while the next slot draws a new one.
        Assert.Equal((full.x, full.z), (NightCurrent.Gust(7.2f / 14f, 1f, 840f).x, NightCurrent.Gust(7.2f / 14f, 1f, 840f).z));
        Assert.NotEqual(full.x, NightCurrent.Gust(8.1f / 14f, 1f, 840f).x);
    }

    [Fact]
    public void CurrentWarnsInTheLastTwoSecondsBeforeAGust()
    {
        // 7.98/14 is 58.8 s into slot 7, which is 1.2 s before slot 8's gust and inside the
        // warning window.
        Assert.True(NightCurrent.Warning(7.98f / 14f, 1f, 840f));
        // 7.9/14 is 6 s before the gust, which is too early. A running gust gives no warning, and
        // neither does a night amount of 0.4.
        Assert.False(NightCurrent.Warning(7.9f / 14f, 1f, 840f));
        Assert.False(NightCurrent.Warning(7.1f / 14f, 1f, 840f));
        Assert.False(NightCurrent.Warning(7.98f / 14f, 0.4f, 840f));
    }

    [Fact]
    public void NightFadesInBetweenDuskAndDark()
    {
        // Night is 0 at half day, half at 0.66 and full at 0.8.
        Assert.Equal(0f, SkyCycle.NightAmount(0.5f));
        Assert.Equal(0.5f, SkyCycle.NightAmount(0.66f), 3);
        Assert.Equal(1f, SkyCycle.NightAmount(0.8f));
    }

    [Fact]
    public void SceneMarkersReadTagsLayersAndEntrances()
    {
        Assert.True(SceneMarker.TryParse("Rock@tag=Ground@layer=Room", out string tag, out string layer));
        Assert.Equal(("Ground", "Room"), (tag, layer));
        // A later tag replaces an earlier one, and a segment without "=" is skipped. A blank layer
        // leaves layer null while the parse still succeeds.
        Assert.True(SceneMarker.TryParse("Rock@tag=A@bad@layer= @tag=B", out tag, out layer));
        Assert.Equal(("B", null), (tag, layer));
        // An empty tag value fails, and so does a name with no markers.
        Assert.False(SceneMarker.TryParse("Rock@tag=", out _, out _));
        Assert.False(SceneMarker.TryParse("Rock", out _, out _));

        // The number after "Entrance_" is read, and the marker segments after it are ignored.
        Assert.True(SceneMarker.TryParseEntrance("Entrance_3@layer=Room", out int id));
        Assert.Equal(3, id);
        // A negative number fails, though id is still set to -1.
        Assert.False(SceneMarker.TryParseEntrance("Entrance_-1", out id));
        Assert.Equal(-1, id);
        Assert.False(SceneMarker.TryParseEntrance("Entrance_a", out _));
        Assert.False(SceneMarker.TryParseEntrance("Door_1", out _));
    }

    [Fact]
    public void InteriorMarkersNameTheirPart()
    {
        Assert.Equal(InteriorPart.Doorway, InteriorMarker.Parse("Doorway"));
        Assert.Equal(InteriorPart.ScrapSpot, InteriorMarker.Parse("ScrapSpot_12"));
        Assert.Equal(InteriorPart.VentSpot, InteriorMarker.Parse("VentSpot"));
        Assert.Equal(InteriorPart.EntranceSpot, InteriorMarker.Parse("EntranceSpot_1"));
        Assert.Equal(InteriorPart.FireSpot, InteriorMarker.Parse("FireSpot"));
        // Any text before the part name, a non-numeric suffix or null gives None.
        Assert.Equal(InteriorPart.None, InteriorMarker.Parse("xDoorway"));
        Assert.Equal(InteriorPart.None, InteriorMarker.Parse("Doorway_a"));
        Assert.Equal(InteriorPart.None, InteriorMarker.Parse(null));
    }

    [Fact]
    public void SelfTestStartsOnceAndOnlyOnSaveThree()
    {
        // An enabled gate starts once on save file 3 and refuses every later try.
        var gate = new AutoTestGate(true);
        Assert.True(gate.TryStart("LCSaveFile3"));
        Assert.False(gate.TryStart("LCSaveFile3"));
        var other = new AutoTestGate(true);
        // A first try on another save also uses up the gate, so save 3 is refused afterwards.
        Assert.False(other.TryStart("LCSaveFile1"));
        Assert.False(other.TryStart("LCSaveFile3"));
        Assert.False(new AutoTestGate(false).TryStart("LCSaveFile3"));
    }
}
