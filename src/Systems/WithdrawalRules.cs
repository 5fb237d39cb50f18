namespace OpioidMod.Systems;

/// <summary>How long after the last dose withdrawal begins for each stage, and how long each
/// step lasts, in game minutes (1440 to a day). Invalid values fall back to the defaults.</summary>
public readonly struct WithdrawalTimes
{
    public readonly float OnsetHooked;
    public readonly float OnsetDependent;
    public readonly float Step;

    public WithdrawalTimes(float onsetHookedDays, float onsetDependentDays, float stepDays)
    {
        // Days are converted to game minutes: 2.5 days gives 3600.
        OnsetHooked = Days(onsetHookedDays, 2.5f);
        OnsetDependent = Days(onsetDependentDays, 1.5f);
        Step = Days(stepDays, 1f);
    }

    /// <summary>
    /// Zero, negative, NaN and infinite values fall back to the defaults.
    /// </summary>
    private static float Days(float days, float fallback) =>
        (float.IsFinite(days) && days > 0f ? days : fallback) * DependenceRules.DaySeconds;

    public float Onset(DependenceStage stage) => stage == DependenceStage.Dependent ? OnsetDependent : OnsetHooked;

    public static WithdrawalTimes Default => new(2.5f, 1.5f, 1f);
}

/// <summary>
/// Withdrawal for customers who go without a dose: it starts once the stage's onset time has
/// passed and then worsens one step at a time (rough, agitated, crazy) until it runs its course
/// or the customer is served.
/// </summary>
internal static class WithdrawalRules
{
    public const int Rough = 1;
    public const int Agitated = 2;
    public const int Crazy = 3;

    /// <summary>How many steps withdrawal runs for this stage (0 for none): two when hooked,
    /// all three when dependent.</summary>
    public static int Steps(DependenceStage from) => from switch
    {
        DependenceStage.Hooked => Agitated,
        DependenceStage.Dependent => Crazy,
        _ => 0,
    };

    public static string Name(int step) => step switch
    {
        Rough => "rough",
        Agitated => "agitated",
        Crazy => "crazy",
        _ => "fine",
    };

    /// <summary>
    /// Moves withdrawal on by dt game minutes. stage is the customer's current dependence stage;
    /// it decides whether withdrawal starts and how many steps it will run.
    /// </summary>
    public static WithdrawalEvent Advance(ToleranceEntry e, float dt, DependenceStage stage, in WithdrawalTimes times)
    {
        // Bad or negative time steps leave the state untouched.
        if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) return WithdrawalEvent.None;

        if (e.WithdrawalStep <= 0)
        {
            // Not withdrawing yet: start once the onset time has passed.
            e.WithdrawalStep = 0;

            // WithdrawalOver blocks a new withdrawal until Served clears it.
            if (e.WithdrawalOver || Steps(stage) == 0 || e.SinceDoseSeconds < times.Onset(stage))
                return WithdrawalEvent.None;
            e.WithdrawalStep = Rough;
            e.WithdrawalSeconds = 0f;
            // The starting stage is stored so later changes to the stage can't lengthen or shorten
            // this withdrawal.
            e.WithdrawalFrom = (int)stage;
            return WithdrawalEvent.Started;
        }

        int steps = Steps((DependenceStage)e.WithdrawalFrom);
        // A stored stage with no steps ends the withdrawal silently, without an Ended event.
        if (steps == 0) { Clear(e); return WithdrawalEvent.None; }

        // One step per times.Step; past the last step withdrawal has run its course.
        e.WithdrawalSeconds += dt;
        // Time is in game minutes and each step lasts at least one. With Step at 1440, 2000
        // minutes gives Rough + 1 = Agitated; Dependent reaches Crazy from 2880 and ends at 4320.
        int step = Rough + (int)Math.Floor(e.WithdrawalSeconds / Math.Max(1f, times.Step));
        if (step > steps)
        {
            Clear(e);
            e.WithdrawalOver = true;   // no new one until you serve someone
            return WithdrawalEvent.Ended;
        }
        // A single large dt can jump several steps and still report only one Stepped event.
        if (step != e.WithdrawalStep)
        {
            e.WithdrawalStep = step;
            return WithdrawalEvent.Stepped;
        }
        return WithdrawalEvent.None;
    }

    /// <summary>A delivery stops withdrawal outright. Returns the step the customer was at
    /// (0 if they weren't withdrawing). Clears WithdrawalOver so a later withdrawal can start.</summary>
    public static int Served(ToleranceEntry e)
    {
        // A negative step is reported as 0.
        int step = Math.Max(0, e.WithdrawalStep);
        Clear(e);
        e.WithdrawalOver = false;   // serving someone has made it right, so a new one will start
        return step;
    }

    private static void Clear(ToleranceEntry e)
    {
        e.WithdrawalStep = 0;
        e.WithdrawalSeconds = 0f;
    }

    /// <summary>How much relationship the customer loses over dt game minutes while withdrawing:
    /// none when rough, perDay a day when agitated, twice that when crazy.</summary>
    public static float RelationshipLoss(int step, float dt, float perDay)
    {
        // Non-finite or non-positive inputs give no loss.
        if (!float.IsFinite(dt) || dt <= 0f || !float.IsFinite(perDay) || perDay <= 0f) return 0f;
        float unitsPerDay = step switch
        {
            Crazy => 2f * perDay,
            Agitated => perDay,
            _ => 0f,
        };
        // Agitated at perDay 10 over 720 minutes loses 5.
        return unitsPerDay * dt / DependenceRules.DaySeconds;
    }

    /// <summary>Clamps the score to one below the limit of the stage withdrawal started from.
    /// With no limit for that stage the score is left as it is.</summary>
    public static float DroppedScore(float score, DependenceStage from, StageLimits limits)
    {
        float limit = from switch
        {
            DependenceStage.Hooked => limits.Hooked,
            DependenceStage.Dependent => limits.Dependent,
            _ => 0f,
        };
        // A limit of 10 clamps the score to at most 9; a limit of 0.5 gives 0, never a negative
        // value.
        return limit > 0f ? Math.Min(score, Math.Max(0f, limit - 1f)) : score;
    }

    /// <summary>The combined premium: the stage premium and the surge multiply rather than one
    /// replacing the other. Negative inputs count as zero.</summary>
    public static float TotalPremium(float stagePremium, float surge) =>
        (1f + Math.Max(0f, stagePremium)) * (1f + Math.Max(0f, surge)) - 1f;

    /// <summary>How much easier offers are accepted the sicker the customer is
    /// (1.0 when fine, 1.15 rough, 1.3 agitated, 1.45 crazy).</summary>
    public static float OfferBoost(int step) => 1f + 0.15f * Math.Clamp(step, 0, Crazy);

    public static readonly string[] RoughLines =
    {
        "I feel awful...", "Why is it so cold?", "Everything aches.", "I need something...",
    };

    public static readonly string[] AgitatedLines =
    {
        "Where's my stuff?!", "Come on, come on...", "I can't do this.", "What are you looking at?",
        "Nobody's answering!",
    };

    public static readonly string[] CrazyLines =
    {
        "GET AWAY FROM ME!", "I NEED IT!", "WHERE IS IT?!", "DON'T TOUCH ME!", "WHAT ARE YOU LOOKING AT?!",
    };

    public static string[] Lines(int step) => step switch
    {
        Crazy => CrazyLines,
        Agitated => AgitatedLines,
        Rough => RoughLines,
        _ => Array.Empty<string>(),
    };
}
