using System;

namespace OpioidMod.Systems;

// How hard each factor pushes the order strength and how wide orders spread around the aim.
// The spread is kept within 0.1 to 3 (0.6 if not a number), the pushes within -3 to 3 (0 if not a number).
internal readonly struct ChoiceSettings
{
    public readonly float Spread;
    public readonly float PushHooked;
    public readonly float PushDependent;
    public readonly float PushWithdrawal;
    public readonly float PushPreference;

    public ChoiceSettings(float spread, float pushHooked, float pushDependent, float pushWithdrawal, float pushPreference)
    {
        // Not-a-number or infinite spread falls back to 0.6, since a zero spread would divide by
        // zero in the weight.
        Spread = float.IsFinite(spread) ? Math.Clamp(spread, 0.1f, 3f) : 0.6f;
        PushHooked = Finite(pushHooked);
        PushDependent = Finite(pushDependent);
        PushWithdrawal = Finite(pushWithdrawal);
        PushPreference = Finite(pushPreference);
    }

    public static ChoiceSettings Default => new ChoiceSettings(0.6f, 0.5f, 1f, 1f, 0.5f);
    private static float Finite(float v) => float.IsFinite(v) ? Math.Clamp(v, -3f, 3f) : 0f;
}
