using System;

namespace OpioidMod.Systems;

/// <summary>What the weather does to the poppies, with nothing of the game in it. The
/// growth multiplier is the peak at the coldest, 1 at room temperature, and halves for
/// every `halving` degrees above it; temperatures are clamped to the coldest and hottest.
/// Non-finite or out-of-range settings fall back to the defaults, so one bad value in
/// the config file can't break it.</summary>
internal static class ClimateRules
{
    public const float Coldest = 0f, Room = 20f, Hottest = 40f;
    public const float DefaultPeak = 3f, DefaultHalving = 5f;

    public static float PoppyGrowth(float celsius, float peak = DefaultPeak, float halving = DefaultHalving)
    {
        // A temperature that isn't finite leaves growth unchanged.
        if (!float.IsFinite(celsius)) return 1f;
        if (!float.IsFinite(peak) || peak < 1f) peak = DefaultPeak;
        if (!float.IsFinite(halving) || halving <= 0f) halving = DefaultHalving;
        float c = Math.Clamp(celsius, Coldest, Hottest);
        // At 0 °C with peak 3 the result is 3. At 10 °C it is √3 ≈ 1.73, at 20 °C it is 1, at 30
        // °C with halving 5 it is 0.25, and at 40 °C it is 1/16.
        return c <= Room
            ? MathF.Pow(peak, (Room - c) / Room)
            : MathF.Pow(0.5f, (c - Room) / halving);
    }
}
