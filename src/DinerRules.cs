using System;
using System.Text.RegularExpressions;

namespace LethalMoon;

// Pure decisions, kept apart from the scene and the weather so they are testable.
public static class DinerRules
{
    public const double LitShare = 0.25;
    public const double LunarChance = 0.08;
    public const float DoorScale = 1.2f;

    // Inside charge and outside shock, in the Titan Storm's own terms.
    const double InsideShare = 0.6;
    const double LunarOutside = 1.5;

    /// <summary>
    /// Keeps the text from Bikini Bottom up to "(Eclipsed)" on the same line, matched lazily.
    /// </summary>
    static readonly Regex EclipseName = new("(Bikini Bottom[^\\n]*?)\\(Eclipsed\\)");

    // Which rooms light up: each about one in four, drawn from the map seed.
    public static bool[] LitRooms(int seed, int count)
    {
        // Offset apart from IsLunar's 7777, so the two draws from one map seed do not share a
        // sequence.
        Random rng = new(seed + 4041);
        var lit = new bool[count];
        for (int i = 0; i < count; i++)
            lit[i] = rng.NextDouble() < LitShare;

        // Never an entirely dark floor.
        if (count > 0 && Array.IndexOf(lit, true) < 0)
            lit[rng.Next(count)] = true;

        return lit;
    }

    // About one seed in twelve, so the whole moon is either eclipsed or not.
    public static bool IsLunar(int seed) => new Random(seed + 7777).NextDouble() < LunarChance;

    // Dark inside, violent out, the way the Titan Storm trades one against the other.
    public static int InsidePower(int baseline, bool lunar) => lunar ? Math.Max(1, (int)Math.Round(baseline * InsideShare)) : baseline;
    public static int OutsidePower(int baseline, bool lunar) => lunar ? (int)Math.Round(baseline * LunarOutside) : baseline;

    public static int OldBirds(bool lunar) => lunar ? 1 : 0;

    // The framework's entry banner spells the eclipse the way the vanilla one does.
    public static string LunarText(string text) => EclipseName.Replace(text, "$1(Lunar Eclipse)");
    public static string LunarScreen(string text) => text.Replace("Eclipsed", "Lunar Eclipse");
}
