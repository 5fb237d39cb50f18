namespace OpioidMod.Systems;

/// <summary>Pure numbers behind order days, the repeat-order premium and order sizes. No game calls.</summary>
internal static class DemandRules
{
    /// <summary>Picks weekdays to add to a customer's order days so the order has at least <paramref name="target"/> of
    /// them. Picked days spread as thinly as they can — never two days side by side — and start on the day after
    /// <paramref name="preferredDay"/>. They go to the end of the list. Returns how many
    /// days were added.</summary>
    public static int AddOrderDays(System.Collections.Generic.List<int> days, int preferredDay, int target)
    {
        // A target above 7 could never be met; clamping keeps the loop below finite even before
        // the no-candidate break.
        target = System.Math.Clamp(target, 0, 7);
        var taken = new bool[7];
        foreach (int d in days)
            taken[Mod7(d)] = true;
        var chosen = 0;
        // Counts distinct weekdays, so a list holding the same day twice doesn't count it twice
        // towards the target.
        for (var d = 0; d < 7; d++)
            if (taken[d]) chosen++;
        var added = 0;
        while (chosen < target)
        {
            var best = -1;
            var bestGap = -1;
            // Scanning from the day after preferredDay with a strict greater-than means that among
            // equal gaps the earliest such day wins. With preferredDay 2 and nothing taken, day 3
            // is picked first.
            for (var i = 1; i <= 7; ++i)
            {
                var cand = Mod7(preferredDay + i);
                if (taken[cand]) continue;
                var gap = chosen == 0 ? 7 : NearestTaken(taken, cand); // an empty order just wants its first day best
                if (gap > bestGap)
                {
                    best = cand;
                    bestGap = gap;
                }
            }
            // Only reachable when all seven days are taken, which the clamp already rules out; it
            // keeps the loop from spinning.
            if (best < 0) break;
            taken[best] = true;
            days.Add(best);
            chosen++;
            added++;
        }
        return added;
    }

    /// <summary>How many order days a customer wants by current dependence stage.</summary>
    public static int TargetDays(int baseDays, in StageDemand stage) =>
        System.Math.Clamp(System.Math.Max(baseDays + stage.ExtraDays, stage.MinDays), baseDays, 7);

    /// <summary>Adds the repeat-order premium to an offered payment, rounded to the nearest $5. A non-positive, NaN or
    /// infinite offer comes back unchanged; a negative premium counts as none.</summary>
    public static float PremiumPayment(float payment, float premium)
    {
        // The payment is checked but the premium is not, so a NaN premium still yields NaN through
        // RoundTo5.
        if (!float.IsFinite(payment) || payment <= 0f) return payment;
        return RoundTo5(payment * (1f + System.Math.Max(0f, premium)));
    }

    /// <summary>Undoes a budget multiplier on an order: the quantity is divided back by it and settled by
    /// <see cref="GameQuantity"/>, and the payment recomputed at the same per-unit price, rounded to the nearest $5.
    /// Returns the quantity and payment unchanged for a non-positive quantity or a multiplier that is not finite or
    /// not above 1.</summary>
    public static (int Quantity, float Payment) UndoBudget(int quantity, float payment, float budgetMultiplier)
    {
        // A multiplier of 1 or less would leave the quantity alone or enlarge it, so only real
        // budget boosts are undone.
        if (quantity <= 0 || budgetMultiplier <= 1f || !float.IsFinite(budgetMultiplier))
            return (quantity, payment);
        // Per-unit price is taken before the quantity changes. For example, 20 units at $200 with
        // a multiplier of 2 restore 10 units at $10, giving $100.
        var perUnit = payment / quantity;
        var restored = GameQuantity(quantity / budgetMultiplier);
        return (restored, RoundTo5(perUnit * restored));
    }

    /// <summary>An order's size from a raw amount: rounded to a whole unit (1 if it isn't finite), kept between 1 and
    /// 1000, and from 14 units up rounded to the nearest five.</summary>
    public static int GameQuantity(float raw)
    {
        var quantity = float.IsFinite(raw) ? (int)System.Math.Round(raw, System.MidpointRounding.ToEven) : 1;
        quantity = System.Math.Clamp(quantity, 1, 1000);
        // Large orders snap to fives with banker's rounding: 17 becomes 15, 18 becomes 20, and
        // 1000 stays 1000.
        if (quantity >= 14) quantity = System.Math.Max(5, (int)System.Math.Round(quantity / 5f, System.MidpointRounding.ToEven) * 5);
        return quantity;
    }

    /// <summary>A price with the repeat-order premium taken back out. A non-finite price, or a premium that isn't
    /// positive, comes back unchanged.</summary>
    public static float FeltPrice(float price, float premium) =>
        (!float.IsFinite(price) || !(premium > 0f)) ? price : price / (1f + premium);

    /// <summary>
    /// Never returns less than $5, so a tiny positive payment is raised to 5.
    /// </summary>
    private static float RoundTo5(float value) =>
        System.Math.Max(5f, (float)System.Math.Round(value / 5f, System.MidpointRounding.ToEven) * 5f);

    /// <summary>
    /// C# % keeps the sign of the dividend, so -1 % 7 is -1; adding 7 and taking the remainder
    /// again maps it to 6.
    /// </summary>
    private static int Mod7(int d) => (d % 7 + 7) % 7;

    /// <summary>How many days away from <paramref name="day"/> the nearest picked day is, capped at 7.</summary>
    private static int NearestTaken(bool[] taken, int day)
    {
        // Checks both directions around the week, so day 6 and day 0 count as neighbours.
        for (var d = 1; d < 7; ++d)
            if (taken[Mod7(day + d)] || taken[Mod7(day - d)]) return d;
        return 7;
    }
}
