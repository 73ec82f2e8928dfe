using System;
using System.Text.RegularExpressions;

namespace LethalMoon;

public enum InteriorPart { None, Doorway, ScrapSpot, VentSpot, EntranceSpot, FireSpot }

// Recognizes diner marker objects by name, each with an optional _N suffix:
//   Doorway, ScrapSpot, VentSpot, EntranceSpot, FireSpot
public static class InteriorMarker
{
    public static InteriorPart Parse(string name)
    {
        // A null name gives None.
        Match match = Name.Match(name ?? string.Empty);
        if (!match.Success)
            return InteriorPart.None;
        // Group 1 is the bare name without its suffix. The anchors reject anything else, e.g.
        // xDoorway or Doorway_a.
        return (InteriorPart)Enum.Parse(typeof(InteriorPart), match.Groups[1].Value);
    }

    static readonly Regex Name = new(@"^(Doorway|ScrapSpot|VentSpot|EntranceSpot|FireSpot)(_\d+)?$");
}
