namespace LethalMoon;

// The automatic land test fires exactly once per game launch, on the one save it is armed for.
public sealed class AutoTestGate(bool armed)
{
    bool armed = armed;

    public bool TryStart(string save)
    {
        bool start = armed && save == "LCSaveFile3";
        // Disarmed on every call, so any later save, even the armed one, never starts it again.
        armed = false;
        return start;
    }
}
