using System;
using System.Collections.Generic;

namespace OpioidMod.Systems;

// The order-choice numbers:
//
//   strength  Percocet 1, Oxycodone 2, Morphine 2, Heroin 3, Laced Heroin 4, Fentanyl 4, anything else 0
//   appeal  = enjoyment + 1 - 2 * clamp(price / market value / 2, 0, 1)
//   size:   want = 0.66 + 0.84 * enjoyment; quantity = round(want * spend per order / price), cut to what
//           can be offered, kept within 1 to 1000, and rounded down to a multiple of 5 from 14 up
//   payment = round_5(want * price * quantity)
//
// Keep this class free of game types so it can be tested offline.
internal static class OrderChoiceRules
{
    public const float MinStrength = 1f;
    public const float MaxStrength = 4f;

    // Products whose appeal is below this are never asked for.
    public const float MinAppeal = 0.05f;

    // Where this customer wants to land, a strength from 1 to 4: 1 plus tolerance (up to 2), plus the
    // dependence push (or the withdrawal push if that is bigger), plus the preference's share of its push.
    public static float Target(float points, DependenceStage stage, int withdrawalStep, float preference, in ChoiceSettings s)
    {
        // Tolerance past 2 adds nothing, so tolerance alone reaches at most strength 3.
        var p = float.IsFinite(points) ? Math.Clamp(points, 0f, DependenceRules.MaxPoints) : 0f;
        // Dependent and any later stage use the dependent push; Hooked its own; earlier stages
        // none.
        var push = stage >= DependenceStage.Dependent ? s.PushDependent : stage == DependenceStage.Hooked ? s.PushHooked : 0f;
        // Withdrawal doesn't stack with dependence; the larger push wins.
        if (withdrawalStep > 0) push = Math.Max(push, s.PushWithdrawal);
        // E.g. preference 60 with push 0.5 adds 0.3; a dislike lowers the target.
        var pref = float.IsFinite(preference) ? Math.Clamp(preference, -100f, 100f) / 100f * s.PushPreference : 0f;
        return Math.Clamp(1f + p + push + pref, MinStrength, MaxStrength);
    }

    public static float TierWeight(int strength, float target, float spread)
        => (float)Math.Exp(-((strength - target) * (strength - target)) / (2f * spread * spread));

    // Each product gets the weight of its strength, split between the products of the same strength; a
    // product with no strength gets nothing.
    public static float[] Shares(IReadOnlyList<int> strengths, float target, float spread)
    {
        var result = new float[strengths.Count];
        if (strengths.Count == 0) return result;
        var alike = new Dictionary<int, int>();
        foreach (var s in strengths) alike[s] = alike.TryGetValue(s, out var n) ? n + 1 : 1;
        var total = 0f;
        for (var i = 0; i < strengths.Count; i++)
        {
            // Dividing by the count of same-strength products keeps Oxycodone and Morphine
            // together at the weight one strength-2 product would get.
            result[i] = strengths[i] > 0 ? TierWeight(strengths[i], target, spread) / alike[strengths[i]] : 0f;
            total += result[i];
        }
        if (total <= 0f || !float.IsFinite(total))
        {
            // If every weight is zero or not finite, all products share equally, strength-0 ones
            // included.
            for (var i = 0; i < result.Length; i++) result[i] = 1f / result.Length;
            return result;
        }
        for (var i = 0; i < result.Length; i++) result[i] /= total;
        return result;
    }

    public static int Pick(IReadOnlyList<int> strengths, float target, float spread, float roll)
    {
        var shares = Shares(strengths, target, spread);
        if (shares.Length == 0) return -1;
        var r = float.IsFinite(roll) ? Math.Clamp(roll, 0f, 1f) : 0f;
        var acc = 0f;
        for (var i = 0; i < shares.Length; i++)
        {
            acc += shares[i];
            // A roll of exactly 1 never passes the last sum, so the last index is the fallback; -1
            // only for an empty list.
            if (r < acc) return i;
        }
        return shares.Length - 1;
    }

    // How much the customer wants a product: their enjoyment, less the more it costs against its market value.
    public static float Appeal(float enjoyment, float price, float marketValue)
    {
        // A non-positive market value counts as fully costly. E.g. price equal to market value
        // gives 0.5, appeal = enjoyment + 0; at twice market value appeal = enjoyment - 1.
        var costly = marketValue > 0f ? 0.5f * price / marketValue : 1f;
        if (!float.IsFinite(costly)) costly = 1f;
        return enjoyment + 1f - 2f * Math.Clamp(costly, 0f, 1f);
    }

    // How much of a product to order and what to pay. `orderable` is the most the customer could be
    // offered of the product; the quantity is never below 1 and the payment stays a whole multiple of 5.
    public static bool Size(float enjoyment, float spendPerOrder, float price, int orderable, out int quantity, out float payment)
    {
        quantity = 0;
        payment = 0f;
        if (!float.IsFinite(enjoyment) || !float.IsFinite(spendPerOrder) || !float.IsFinite(price) || price <= 0f || spendPerOrder <= 0f) return false;
        var wanted = 0.66f + 0.84f * Math.Clamp(enjoyment, 0f, 1f);
        var n = (int)System.MathF.Round(wanted * spendPerOrder / price);
        // Capping to the orderable amount comes before the floor of 1, so a product offered at 0
        // still gets 1.
        n = Math.Min(n, orderable);
        if (n < 1) n = 1;
        if (n > 1000) n = 1000;
        // multiples of 5 from 14 up
        if (n >= 14) n = n / 5 * 5;
        quantity = n;
        // E.g. want 1.5, price 12, quantity 15: 270 rounds to 270; 271 would give 270, 273 gives
        // 275.
        payment = System.MathF.Round(wanted * price * n / 5f) * 5f;
        return true;
    }
}
