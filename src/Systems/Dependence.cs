using System.Collections.Generic;
using S1API.Console;
using Il2CppScheduleOne.Economy;

namespace OpioidMod.Systems;

/// <summary>A customer's dependence: which stage of the ladder they are on, how doses raise it and how time without
/// a dose lowers it again.</summary>
internal static class Dependence
{
    /// <summary>Whether the dependence system is on. When it's off no dose is recorded, nothing decays and every score
    /// reads as zero.</summary>
    public static bool On => Cfg.DependenceSystem.Value;

    /// <summary>
    /// The ranges passed here are widened again by StageLimits, which forces each limit at least
    /// one above the one before.
    /// </summary>
    public static StageLimits Limits() => new(
        Cfg.Number("DependenceRegular", 15f, 1f, 98f),
        Cfg.Number("DependenceHooked", 40f, 2f, 99f),
        Cfg.Number("DependenceDependent", 70f, 3f, 100f));

    /// <summary>
    /// Anyone without a record reads as 0, which is Curious.
    /// </summary>
    public static float ScoreOf(string npcId) => On && Tolerance.TryGet(npcId, out var t) ? t.Dependence : 0f;

    public static DependenceStage StageOf(string npcId) => DependenceRules.StageFor(ScoreOf(npcId), Limits());

    public static string Describe(string npcId) =>
        On ? $"dependence {ScoreOf(npcId):0} ({StageOf(npcId)})" : "dependence off";

    public static void RecordDose(Customer customer, string npcId, ToleranceEntry entry, string productId)
    {
        if (!On) return;
        var limits = Limits();
        var weight = Opioids.DependenceWeight(productId) * PreferenceRules.DependencyMultiplier(entry.OpioidPreference);
        if (!DependenceRules.AddDependence(entry, weight, limits)) return;
        var stage = DependenceRules.StageFor(entry.Dependence, limits);
        // StageReached comes from saved data, so it is clamped before being cast to the four-stage
        // enum.
        var previousMax = (DependenceStage)System.Math.Clamp(entry.StageReached, 0, 3);
        entry.StageReached = System.Math.Max(entry.StageReached, (int)stage);
        // Reaching a stage that was already reached before is logged with "again" so a relapse can
        // be told from a first climb.
        Log.Msg($"Dependence: {customer.NPC?.FullName ?? npcId} is now {stage} ({entry.Dependence:0}){(stage <= previousMax ? ", again" : "")}.");
        // Only the way up gets a line here
        CustomerTexts.Offer(npcId, TextRules.StageUpKey(stage, previousMax, entry.OpioidPreference), customer.NPC?.FullName);
    }

    /// <summary>What dependence costs a customer between doses. Read it once per pass over the records, not once per
    /// record.</summary>
    public static DecaySettings ReadDecaySettings() => new(On);

    /// <summary>
    /// A snapshot of the settings, so a pass over many records reads the config once and every
    /// record decays by the same rules.
    /// </summary>
    public readonly struct DecaySettings
    {
        public readonly bool On;
        public readonly StageLimits Limits;
        public readonly float GraceSeconds;
        public readonly float PerDay;

        public DecaySettings(bool on)
        {
            On = on;
            Limits = on ? Dependence.Limits() : StageLimits.Default;
            // Days are turned into seconds with 1440 per day, the same day length DependenceRules
            // uses.
            GraceSeconds = on ? Cfg.Number("DependenceGraceDays", 2f, 0f, 30f) * DependenceRules.DaySeconds : 0f;
            PerDay = on ? Cfg.Number("DependenceDecayPerDay", 1.5f, 0f, 100f) : 0f;
        }
    }

    public static void Decay(string npcId, ToleranceEntry entry, float dt, in DecaySettings settings)
    {
        if (!settings.On) return;
        if (DependenceRules.DecayDependence(entry, dt, settings.GraceSeconds, settings.PerDay, settings.Limits))
        {
            var stage = DependenceRules.StageFor(entry.Dependence, settings.Limits);
            Log.Msg($"Dependence: {npcId} eased off to {stage} ({entry.Dependence:0}).");
            // DecayDependence reports true only on the tick that crosses a limit downward.
            CustomerTexts.Offer(npcId, TextRules.StageDownKey(stage)); // once per step down, never every tick it's below
        }
    }

    /// <summary>Logs how many customers have reached each stage. An entry with no dependence at all isn't
    /// counted.</summary>
    public static void Report(IEnumerable<ToleranceEntry> entries)
    {
        if (!On)
        {
            Log.Msg("Dependence: the system is off (DependenceSystem).");
            return;
        }
        var limits = Limits();
        var counts = new int[4];
        foreach (var e in entries)
            if (e != null && e.Dependence > 0f) counts[(int)DependenceRules.StageFor(e.Dependence, limits)]++;
        Log.Msg($"Dependence: {counts[1]} Regular, {counts[2]} Hooked, {counts[3]} Dependent, {counts[0]} still Curious "
            + $"(stages at {limits.Regular:0}, {limits.Hooked:0} and {limits.Dependent:0}).");
    }
}
