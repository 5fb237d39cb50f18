namespace OpioidMod.Systems;

/// <summary>The scores at which a customer becomes Regular, Hooked and Dependent, each at least one above the
/// last.</summary>
public readonly struct StageLimits
{
    public readonly float Regular;
    public readonly float Hooked;
    public readonly float Dependent;

    public StageLimits(float regular, float hooked, float dependent)
    {
        // The bounds keep room for the higher limits: Regular at most 98 leaves Hooked up to 99
        // and Dependent up to 100.
        Regular = System.Math.Clamp(regular, 1f, 98f);
        Hooked = System.Math.Clamp(hooked, Regular + 1f, 99f);
        Dependent = System.Math.Clamp(dependent, Hooked + 1f, 100f);
    }

    public static StageLimits Default => new(15f, 40f, 70f);
}

/// <summary>Pure numbers behind tolerance levels and dependence stages. No game calls.</summary>
internal static class DependenceRules
{
    public const float MaxPoints = 2f;
    private const float Epsilon = 0.0001f;
    public const float MaxDependence = 100f;
    public const float DaySeconds = 1440f;

    /// <summary>The tolerance level for a number of points: 0 below one point, then one level per point, at most 3.</summary>
    public static int LevelFor(float points)
    {
        // The epsilon keeps float sums such as 0.99999 from dropping a whole level.
        if (points + Epsilon < 1f) return 0;
        // Points 0 map to level 0, 1 to 2, and 2 to 3; the level jumps from 0 straight to 2 at one
        // point.
        return System.Math.Min(3, 1 + (int)System.Math.Floor(points + Epsilon));
    }

    /// <summary>Adds a dose's weight to the points, up to the product's strength (at most <see cref="MaxPoints"/>).
    /// Returns whether the level went up.</summary>
    public static bool AddDose(ToleranceEntry e, int strength, float weight)
    {
        // A product only pushes points up to its own strength, so a weak product can't build
        // tolerance beyond what it covers.
        var cap = System.Math.Min(MaxPoints, strength);
        if (strength > 0 && weight > 0f && float.IsFinite(weight) && e.Points < cap)
            e.Points = System.Math.Min(cap, e.Points + weight);
        var level = LevelFor(e.Points);
        var raised = level > e.Level;
        e.Level = level;
        return raised;
    }

    /// <summary>How far, from 0 to 1, the points have gone past what a product of this strength covers.</summary>
    public static float Weakness(float points, int strength) =>
        strength > 0 ? System.Math.Clamp(points - (strength - 1), 0f, 1f) : 0f;

    /// <summary>Gives an entry saved with only a level the points that level stands for.</summary>
    public static void Migrate(ToleranceEntry e)
    {
        // Only an old entry that has a level but no points is touched, so an entry that already
        // has points is left as it is.
        if (e.Points <= 0f && e.Level > 1)
            e.Points = System.Math.Min(MaxPoints, e.Level - 1);
        e.Level = LevelFor(e.Points);
    }

    public static DependenceStage StageFor(float score, StageLimits limits)
    {
        var s = score + Epsilon;
        if (s >= limits.Dependent) return DependenceStage.Dependent;
        if (s >= limits.Hooked) return DependenceStage.Hooked;
        if (s >= limits.Regular) return DependenceStage.Regular;
        return DependenceStage.Curious;
    }

    /// <summary>Adds a dose's weight to the dependence score and restarts the time since the last dose. Returns
    /// whether the stage went up.</summary>
    public static bool AddDependence(ToleranceEntry e, float weight, StageLimits limits)
    {
        var before = StageFor(e.Dependence, limits);
        // The timer restarts even when the weight is zero or invalid, so any recorded dose
        // restarts the grace period.
        e.SinceDoseSeconds = 0f;
        if (weight > 0f && float.IsFinite(weight))
            e.Dependence = System.Math.Min(MaxDependence, System.Math.Max(0f, e.Dependence) + weight);
        return StageFor(e.Dependence, limits) > before;
    }

    /// <summary>Lowers the dependence score by <paramref name="perDay"/> a day once the grace time since the last dose is
    /// over. Returns whether the stage went down.</summary>
    public static bool DecayDependence(ToleranceEntry e, float dt, float graceSeconds, float perDay, StageLimits limits)
    {
        if (!float.IsFinite(dt) || dt <= 0f) return false;
        var since = e.SinceDoseSeconds;
        e.SinceDoseSeconds = since + dt;
        if (e.Dependence <= 0f || perDay <= 0f || !float.IsFinite(perDay)) return false;
        // Only the part of this step that falls after the grace time decays. With a grace of 2880
        // s, a previous count of 2800 s and a step of 200 s, 120 s count.
        var past = e.SinceDoseSeconds - System.Math.Max(since, graceSeconds);
        if (past <= 0f) return false;
        var before = StageFor(e.Dependence, limits);
        // 1.5 per day over 720 s removes 0.75.
        e.Dependence = System.Math.Max(0f, e.Dependence - perDay * past / DaySeconds);
        return StageFor(e.Dependence, limits) < before;
    }

    /// <summary>Counts time without a dose; once it reaches <paramref name="recovery"/>, takes a point off and clears the
    /// dose counts. Returns whether that happened.</summary>
    public static bool Advance(ToleranceEntry e, float dt, float recovery)
    {
        if (!float.IsFinite(dt) || dt <= 0f) return false;
        e.AbstinentSeconds += dt;
        // One recovery period takes off only one point; the count then starts again from zero.
        if (e.AbstinentSeconds < recovery) return false;
        e.Points = System.Math.Max(0f, e.Points - 1f);
        e.Level = LevelFor(e.Points);
        e.Doses = 0;
        e.LifetimeDoses = 0;
        e.AbstinentSeconds = 0f;
        e.WithdrawalNotified = false;
        return true;
    }
}
