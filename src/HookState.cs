using System;

namespace LethalMoon;

public enum HookPhase { Waiting, Reeling, Returning }

// The hook's own numbers, apart from the scene so the rules are testable.
public sealed class HookState
{
    public const float TopHeight = 80f;

    // The first fifty hooks hang by day; the rest only come out at night.
    public const int DayHooks = 50;

    const int HealthLeft = 10;
    const float ReelSpeed = 150f;
    const float ReturnSpeed = 15f;

    float height;

    // The second catch kills; a landing before that leaves at most ten health.
    public static bool IsFatal(int catches) => catches >= 2;

    /// <summary>
    /// Health 100 gives 90, leaving 10; health at or below 10 gives 0.
    /// </summary>
    public static int LandingDamage(int health) => Math.Max(0, health - HealthLeft);

    // Day hooks are always out; the rest join once the night is at least half way in.
    public static bool IsOut(int index, float nightAmount) => index < DayHooks || nightAmount >= 0.5f;

    public HookPhase Phase { get; private set; } = HookPhase.Waiting;

    public float Step(bool touched, float seconds)
    {
        switch (Phase)
        {
            case HookPhase.Waiting:
                // Waiting ignores time; the climb begins on the next step.
                if (touched)
                    Phase = HookPhase.Reeling;
                break;
            case HookPhase.Reeling:
                // At 150 per second the hook reaches 80 in about 0.53 s. At 15 per second it takes
                // about 5.3 s to come back down.
                height = Math.Min(TopHeight, height + ReelSpeed * seconds);
                if (height >= TopHeight)
                    Phase = HookPhase.Returning;
                break;
            case HookPhase.Returning:
                height = Math.Max(0f, height - ReturnSpeed * seconds);
                // Back at zero the hook can catch again.
                if (height <= 0f)
                    Phase = HookPhase.Waiting;
                break;
        }
        return height;
    }
}
