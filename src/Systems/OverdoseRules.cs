/*
 * Turns a product's base risk into a per-dose overdose chance, capped at 0.5 and reduced by up to
 * three quarters at full tolerance.
 */
using System;

namespace OpioidMod.Systems;

internal static class OverdoseRules
{
    public static float Chance(float baseRisk, float tolerancePoints, bool toleranceEnabled)
    {
        if (!float.IsFinite(baseRisk))
        {
            return 0f;
        }

        float chance = Math.Clamp(baseRisk, 0f, 0.5f);
        if (!toleranceEnabled)
        {
            return chance;
        }

        float tolerance = Math.Clamp(
            (float.IsFinite(tolerancePoints) ? tolerancePoints : 0f) / DependenceRules.MaxPoints,
            0f,
            1f);
        // For example, risk 0.2 at half tolerance gives 0.125.
        return chance * (1f - 0.75f * tolerance);
    }
}
