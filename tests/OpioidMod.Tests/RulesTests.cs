/*
 * Checks the mod's pure rule functions with fixed inputs and no game frames: climate growth,
 * tolerance points and levels, dependence stages and decay, withdrawal steps, order choice and
 * size, overdose chance, preferences, quality, and the text keys, pools, filler, book and gate,
 * plus effect maths. Settings and elapsed seconds are passed in directly, including NaN, negative,
 * zero and out-of-order values, and the rows expect fallbacks or clamps for them. Near and
 * NearColor compare floats within 1e-4, and Need builds one recipe ingredient from the IDs it
 * accepts and an amount. Only the effect test changes shared state, FxMath.Strength, and it
 * restores the value in a finally.
 */
using OpioidMod.Effects;
using OpioidMod.Systems;
using Xunit;
using static OpioidMod.Systems.DependenceStage;
using static OpioidMod.Systems.TextRules;
using Color = UnityEngine.Color;

namespace OpioidMod.Tests;

/// <summary>The pure rules behind tolerance, dependence, withdrawal, orders, quality, texts and effects.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Passes when actual lies within ±tolerance of expected, 1e-4 by default.
    /// </summary>
    private static void Near(float expected, float actual, float tolerance = 1e-4f) =>
        Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>
    /// Adds the four channel differences together, so the error summed over all channels must stay
    /// under 1e-4. The colour is printed on failure.
    /// </summary>
    private static void NearColor(float r, float g, float b, float a, Color c) =>
        Assert.True(MathF.Abs(r - c.r) + MathF.Abs(g - c.g) + MathF.Abs(b - c.b) + MathF.Abs(a - c.a) < 1e-4f, c.ToString());

    /// <summary>
    /// Tuple order matches what CarryThrough takes: the IDs that can fill the ingredient, then the
    /// amount.
    /// </summary>
    private static (IReadOnlyList<string>, int) Need(int amount, params string[] ids) => (ids, amount);

    /// <summary>
    /// With peak 3 and halving 5: 0 °C or colder gives the peak, 10 °C gives √3, 30 °C gives 0.25
    /// and 55 °C gives 0.0625, while NaN gives 1. A peak of 0.5 falls back to 3 and a halving of 0
    /// falls back to 5 (the same 0.25 at 30 °C), while halving 10 gives 0.5 at 30 °C.
    /// </summary>
    [Theory]
    [InlineData(0f, 3f, 5f, 3f)]
    [InlineData(10f, 3f, 5f, 1.7320508f)]
    [InlineData(30f, 3f, 5f, 0.25f)]
    [InlineData(-15f, 3f, 5f, 3f)]
    [InlineData(55f, 3f, 5f, 0.0625f)]
    [InlineData(float.NaN, 3f, 5f, 1f)]
    [InlineData(0f, 2f, 5f, 2f)]
    [InlineData(0f, 0.5f, 5f, 3f)]
    [InlineData(30f, 3f, 10f, 0.5f)]
    [InlineData(30f, 3f, 0f, 0.25f)]
    public void PoppyGrowthPeaksColdHalvesHotAndFallsBackOnBadSettings(float celsius, float peak, float halving, float expected) =>
        Near(expected, ClimateRules.PoppyGrowth(celsius, peak, halving));

    [Fact]
    public void ToleranceLevelJumpsToTwoAtOnePointAndOldLevelsMigrateToPoints()
    {
        // Levels skip 1: below 1 point gives 0, 1 up to 2 gives 2, and 2 or more gives 3. The
        // 0.99995 and 1.99995 rows show that a value within 1e-4 of a boundary counts as reaching
        // it.
        Assert.Equal(0, DependenceRules.LevelFor(0.9f));
        Assert.Equal(2, DependenceRules.LevelFor(0.99995f));
        Assert.Equal(2, DependenceRules.LevelFor(1.5f));
        Assert.Equal(3, DependenceRules.LevelFor(1.99995f));
        Assert.Equal(3, DependenceRules.LevelFor(7f));
        static (float, int) Migrated(int level, float points)
        {
            var e = new ToleranceEntry { Level = level, Points = points };
            DependenceRules.Migrate(e);
            return (e.Points, e.Level);
        }
        // An old level with no points becomes points: 3 or more becomes 2 points and 1 becomes 0,
        // with the level derived again from those points.
        Assert.Equal((2f, 3), Migrated(3, 0f));
        Assert.Equal((2f, 3), Migrated(5, 0f));
        Assert.Equal((0f, 0), Migrated(1, 0f));
        // Points already there are kept; the stale level is derived again.
        Assert.Equal((0.5f, 0), Migrated(3, 0.5f));
    }

    [Fact]
    public void DosesBuildPointsOnlyUpToTheProductsStrengthAndWeaknessIsWhatLiesPast()
    {
        var e = new ToleranceEntry();
        // A level-1 product caps points at 1. The first 0.6 leaves level 0 and returns false; the
        // second reaches the cap of 1, jumps to level 2 and returns true for the rise.
        Assert.False(DependenceRules.AddDose(e, 1, 0.6f));
        Assert.Equal(0, e.Level);
        Assert.True(DependenceRules.AddDose(e, 1, 0.6f));
        Near(1f, e.Points);
        Assert.Equal(2, e.Level);
        // At the cap, a level-0 product and NaN or negative amounts all leave points at 1 and
        // return false.
        Assert.False(DependenceRules.AddDose(e, 1, 5f));
        Assert.False(DependenceRules.AddDose(e, 0, 1f));
        Assert.False(DependenceRules.AddDose(e, 4, float.NaN));
        Assert.False(DependenceRules.AddDose(e, 4, -1f));
        Near(1f, e.Points);
        // A level-4 product lifts points only to 2, which is level 3.
        Assert.True(DependenceRules.AddDose(e, 4, 5f));
        Assert.Equal((2f, 3), (e.Points, e.Level));
        // A weak product never pulls points above its cap back down.
        Assert.False(DependenceRules.AddDose(e, 1, 1f));
        Near(2f, e.Points);
        // At product level 1, 0.4 points give 0.4 and 2 points are capped at 1. At level 2, 1
        // point gives 0 and 1.5 gives 0.5. Level 0 gives 0.
        Near(0.4f, DependenceRules.Weakness(0.4f, 1));
        Near(1f, DependenceRules.Weakness(2f, 1));
        Near(0f, DependenceRules.Weakness(1f, 2));
        Near(0.5f, DependenceRules.Weakness(1.5f, 2));
        Near(0f, DependenceRules.Weakness(2f, 0));
    }

    [Fact]
    public void StagesClimbAtTheLimitsAndAddDependenceReportsARise()
    {
        // Default limits put Regular at 15, Hooked at 40 and Dependent at 70, with the same 1e-4
        // rounding at each limit.
        var d = StageLimits.Default;
        Assert.Equal(Curious, DependenceRules.StageFor(14.9f, d));
        Assert.Equal(Regular, DependenceRules.StageFor(14.99995f, d));
        Assert.Equal(Hooked, DependenceRules.StageFor(40f, d));
        Assert.Equal(Dependent, DependenceRules.StageFor(70f, d));
        // Limits out of order are pushed one apart.
        var squeezed = new StageLimits(50f, 10f, 5f);
        Assert.Equal(Regular, DependenceRules.StageFor(50.5f, squeezed));
        Assert.Equal(Hooked, DependenceRules.StageFor(51f, squeezed));
        Assert.Equal(Dependent, DependenceRules.StageFor(52f, squeezed));
        // A starting dependence of -3 counts as 0, so adding 15 gives exactly 15. A NaN amount
        // adds nothing but still resets SinceDoseSeconds to 0.
        var e = new ToleranceEntry { Dependence = -3f, SinceDoseSeconds = 500f };
        Assert.False(DependenceRules.AddDependence(e, float.NaN, d));
        Assert.Equal(0f, e.SinceDoseSeconds);
        Assert.True(DependenceRules.AddDependence(e, 15f, d));
        Near(15f, e.Dependence);
        // 500 is clamped to 100 and reports the rise to Dependent. Adding more at 100 is no rise,
        // so it returns false.
        Assert.True(DependenceRules.AddDependence(e, 500f, d));
        Assert.False(DependenceRules.AddDependence(e, 10f, d));
        Near(100f, e.Dependence);
    }

    [Fact]
    public void DependenceDecaysOnlyForTimePastTheGrace()
    {
        var d = StageLimits.Default;
        var e = new ToleranceEntry { Dependence = 40f, SinceDoseSeconds = 2800f };
        // 120 of the 200 s fall past the grace: 1.5 a day over 120 s takes 0.125, below Hooked.
        Assert.True(DependenceRules.DecayDependence(e, 200f, 2880f, 1.5f, d));
        Near(39.875f, e.Dependence);
        // SinceDoseSeconds grows by the whole step, whether or not the time falls past the grace.
        Near(3000f, e.SinceDoseSeconds);
        var f = new ToleranceEntry { Dependence = 50f };
        // All 2000 s fall within the 2880 s grace, so there is no decay and the call returns
        // false.
        Assert.False(DependenceRules.DecayDependence(f, 2000f, 2880f, 1.5f, d));
        Near(50f, f.Dependence);
        // 560 s of this step fall past the grace, then all of the next.
        Assert.False(DependenceRules.DecayDependence(f, 1440f, 2880f, 1.5f, d));
        Assert.False(DependenceRules.DecayDependence(f, 1440f, 2880f, 1.5f, d));
        // In total 560 + 1440 = 2000 s fall past the grace, so 1.5 × 2000 / 1440 ≈ 2.08 is taken.
        // 50 stays Hooked, so both steps return false.
        Near(50f - 1.5f * 2000f / 1440f, f.Dependence);
        // A NaN step changes neither dependence nor the clock.
        Assert.False(DependenceRules.DecayDependence(f, float.NaN, 0f, 1.5f, d));
        Near(4880f, f.SinceDoseSeconds);
        // No decay rate still counts the time.
        Assert.False(DependenceRules.DecayDependence(f, 100f, 0f, 0f, d));
        Near(4980f, f.SinceDoseSeconds);
        // 0.1 minus a full day's 1.5 stops at 0, not below. The stage stays Curious, so the call
        // returns false.
        var g = new ToleranceEntry { Dependence = 0.1f, SinceDoseSeconds = 10000f };
        Assert.False(DependenceRules.DecayDependence(g, 1440f, 0f, 1.5f, d));
        Assert.Equal(0f, g.Dependence);
    }

    [Fact]
    public void AbstinenceTakesOnePointPerRecoveryPeriod()
    {
        var e = new ToleranceEntry { Points = 2f, Level = 3, Doses = 4, LifetimeDoses = 9, WithdrawalNotified = true };
        // Steps shorter than the 1440 s period only add to AbstinentSeconds, and NaN or zero steps
        // add nothing.
        Assert.False(DependenceRules.Advance(e, 1000f, 1440f));
        Assert.False(DependenceRules.Advance(e, float.NaN, 1440f));
        Assert.False(DependenceRules.Advance(e, 0f, 1440f));
        Near(1000f, e.AbstinentSeconds);
        Assert.Equal(2f, e.Points);
        // However long the step, one period takes one point.
        Assert.True(DependenceRules.Advance(e, 1e6f, 1440f));
        // Losing a point also clears both dose counts, the abstinence timer and the withdrawal
        // notice. The level follows the points, so 1 point gives level 2.
        Assert.Equal((1f, 2, 0, 0, 0f, false),
            (e.Points, e.Level, e.Doses, e.LifetimeDoses, e.AbstinentSeconds, e.WithdrawalNotified));
        // Two more periods take the points to 0 and the level to 0.
        Assert.True(DependenceRules.Advance(e, 1440f, 1440f));
        Assert.True(DependenceRules.Advance(e, 1440f, 1440f));
        Assert.Equal((0f, 0), (e.Points, e.Level));
    }

    [Fact]
    public void OrderTargetAddsTolerancePushesAndPreferenceWithinOneToFour()
    {
        // With default settings every target is clamped to 1..4, whatever the pushes add.
        var s = ChoiceSettings.Default;
        Near(3f, OrderChoiceRules.Target(5f, Regular, 0, 0f, s));
        // NaN tolerance counts as none and gives the floor of 1.
        Near(1f, OrderChoiceRules.Target(float.NaN, Curious, 0, 0f, s));
        Near(2.5f, OrderChoiceRules.Target(1f, Hooked, 0, 0f, s));
        Near(3f, OrderChoiceRules.Target(1f, Dependent, 0, 0f, s));
        // Withdrawal replaces a smaller push and never stacks on a larger one.
        Near(2f, OrderChoiceRules.Target(0f, Hooked, 1, 0f, s));
        Near(2f, OrderChoiceRules.Target(0f, Dependent, 2, 0f, s));
        // Each preference point moves the target by 0.005: 60 adds 0.3 to 1, and -50 takes 0.25
        // from the 2 that 1 point gives. 1000 adds only 0.5, as 100 would.
        Near(1.3f, OrderChoiceRules.Target(0f, Curious, 0, 60f, s));
        Near(1.75f, OrderChoiceRules.Target(1f, Curious, 0, -50f, s));
        Near(2.5f, OrderChoiceRules.Target(1f, Curious, 0, 1000f, s));
        Near(1f, OrderChoiceRules.Target(0f, Curious, 0, float.NaN, s));
        Near(4f, OrderChoiceRules.Target(2f, Dependent, 0, 100f, s));
        Near(1f, OrderChoiceRules.Target(0f, Curious, 0, -100f, s));
        // Bad settings fall back or clamp: a NaN spread becomes 0.6, NaN and infinite pushes
        // become 0, and pushes past ±3 become ±3. A spread of 0 is raised to 0.1.
        var bad = new ChoiceSettings(float.NaN, float.NaN, 9f, float.PositiveInfinity, -9f);
        Assert.Equal((0.6f, 0f, 3f, 0f, -3f), (bad.Spread, bad.PushHooked, bad.PushDependent, bad.PushWithdrawal, bad.PushPreference));
        Assert.Equal(0.1f, new ChoiceSettings(0f, 0f, 0f, 0f, 0f).Spread);
    }

    [Fact]
    public void SharesSplitATierBetweenAlikeProductsAndPickWalksThem()
    {
        // Products 0 and 1 share tier 2 and split its weight equally, tier 3 has its own weight
        // w3, and strength 0 gets nothing. Together the tier-2 pair takes 1 / (1 + w3).
        var shares = OrderChoiceRules.Shares([2, 2, 3, 0], 2f, 0.6f);
        float w3 = OrderChoiceRules.TierWeight(3, 2f, 0.6f);
        Near(shares[0], shares[1]);
        Near(1f / (1f + w3), shares[0] + shares[1]);
        Assert.Equal(0f, shares[3]);
        Near(1f, shares.Sum());
        // With no usable weight every product shares equally, strength 0 included.
        Assert.Equal([0.5f, 0.5f], OrderChoiceRules.Shares([4, 0], 1f, 0.1f));
        Assert.Empty(OrderChoiceRules.Shares([], 2f, 0.6f));
        int[] three = [1, 0, 3];
        // [1, 0, 3] gives index 0 and index 2 half each and skips index 1, so rolls below 0.5 pick
        // 0 and the rest pick 2. Rolls past 1 stay on the last product, NaN picks the first, and
        // an empty list gives -1.
        Assert.Equal(0, OrderChoiceRules.Pick(three, 2f, 0.6f, 0.49f));
        Assert.Equal(2, OrderChoiceRules.Pick(three, 2f, 0.6f, 0.5f));
        Assert.Equal(2, OrderChoiceRules.Pick(three, 2f, 0.6f, 1f));
        Assert.Equal(2, OrderChoiceRules.Pick(three, 2f, 0.6f, 9f));
        Assert.Equal(0, OrderChoiceRules.Pick(three, 2f, 0.6f, float.NaN));
        Assert.Equal(-1, OrderChoiceRules.Pick([], 2f, 0.6f, 0.5f));
    }

    /// <summary>
    /// With enjoyment 0.5, a price equal to market value keeps 0.5 and a double price takes 1 off.
    /// The result never leaves enjoyment ± 1, and a zero market value or a NaN price gives the
    /// floor.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 10f, 10f, 0.5f)]
    [InlineData(0.5f, 20f, 10f, -0.5f)]
    [InlineData(0.5f, 40f, 10f, -0.5f)]
    [InlineData(0.5f, -10f, 10f, 1.5f)]
    [InlineData(0.5f, 10f, 0f, -0.5f)]
    [InlineData(0.5f, float.NaN, 10f, -0.5f)]
    public void AppealFallsAsPriceRisesAgainstMarketValue(float enjoyment, float price, float market, float expected) =>
        Near(expected, OrderChoiceRules.Appeal(enjoyment, price, market));

    /// <summary>
    /// The rows cover the caps: orderable 3 caps quantity at 3, orderable 0 still gives 1, and a
    /// huge spend stops at 1000 units. A zero price or NaN enjoyment fails with 0 and 0. Every
    /// payment is a multiple of 5.
    /// </summary>
    [Theory]
    [InlineData(1f, 120f, 12f, 100, true, 15, 270f)]
    [InlineData(5f, 120f, 12f, 100, true, 15, 270f)]
    [InlineData(0f, 100f, 10f, 100, true, 7, 45f)]
    [InlineData(1f, 1000f, 10f, 3, true, 3, 45f)]
    [InlineData(1f, 1000f, 10f, 0, true, 1, 15f)]
    [InlineData(1f, 17.2f, 2f, 100, true, 13, 40f)]
    [InlineData(1f, 18.8f, 2f, 100, true, 10, 30f)]
    [InlineData(1f, 1e7f, 1f, 5000, true, 1000, 1500f)]
    [InlineData(1f, 100f, 0f, 10, false, 0, 0f)]
    [InlineData(float.NaN, 100f, 10f, 10, false, 0, 0f)]
    public void OrderSizeIsCappedFlooredStepsOfFiveAndPaysInFives(
        float enjoyment, float spend, float price, int orderable, bool ok, int quantity, float payment)
    {
        Assert.Equal(ok, OrderChoiceRules.Size(enjoyment, spend, price, orderable, out int q, out float p));
        Assert.Equal(quantity, q);
        Near(payment, p);
    }

    /// <summary>
    /// At risk 0.2, 1 tolerance point cuts the chance to 0.125 and 2 points to 0.05, and more
    /// points go no lower; negative or NaN points leave it whole. Risk 0.9 is capped at 0.5 with or
    /// without tolerance, and NaN risk gives 0.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 1f, true, 0.125f)]
    [InlineData(0.2f, 2f, true, 0.05f)]
    [InlineData(0.2f, 5f, true, 0.05f)]
    [InlineData(0.2f, -3f, true, 0.2f)]
    [InlineData(0.2f, float.NaN, true, 0.2f)]
    [InlineData(0.9f, 0f, true, 0.5f)]
    [InlineData(0.9f, 2f, false, 0.5f)]
    [InlineData(float.NaN, 0f, true, 0f)]
    public void OverdoseChanceIsCappedAndCutByTolerance(float risk, float points, bool tolerance, float expected) =>
        Near(expected, OverdoseRules.Chance(risk, points, tolerance));

    /// <summary>
    /// With a step of 10, the roll first falls in the like chance, then the dislike chance, else
    /// nothing: with 30/20 the score moves up below 0.3 and down from 0.3 to 0.5. Chances adding
    /// past 100 are scaled, so 80/40 gives like two thirds and 0.7 moves down. 95 + 10 stops at
    /// 100, and a NaN score gives 0.
    /// </summary>
    [Theory]
    [InlineData(0f, 30f, 20f, 0.29f, 10f)]
    [InlineData(0f, 30f, 20f, 0.3f, -10f)]
    [InlineData(0f, 30f, 20f, 0.5f, 0f)]
    [InlineData(0f, 80f, 40f, 0.7f, -10f)]
    [InlineData(0f, 80f, 40f, 0.999f, -10f)]
    [InlineData(0f, 150f, 0f, 0.99f, 10f)]
    [InlineData(95f, 100f, 0f, 0.5f, 100f)]
    [InlineData(float.NaN, 0f, 0f, 0.5f, 0f)]
    public void PreferenceRollMovesOneStepByLikeAndDislikeChances(float score, float like, float dislike, float roll, float expected) =>
        Near(expected, PreferenceRules.Roll(score, like, dislike, 10f, roll));

    /// <summary>
    /// The boundaries ±20 and ±60 belong to the outer tier: -60 is strongly dislikes and -20 is
    /// dislikes, while -59.9 and -19.9 fall inward. NaN is neutral.
    /// </summary>
    [Theory]
    [InlineData(-60f, -2, "strongly dislikes")]
    [InlineData(-59.9f, -1, "dislikes")]
    [InlineData(-20f, -1, "dislikes")]
    [InlineData(-19.9f, 0, "neutral")]
    [InlineData(20f, 1, "likes")]
    [InlineData(60f, 2, "strongly likes")]
    [InlineData(float.NaN, 0, "neutral")]
    public void PreferenceTierAndLabelShareTheirBoundaries(float score, int tier, string label)
    {
        Assert.Equal(tier, PreferenceRules.Tier(score));
        Assert.Equal(label, PreferenceRules.Label(score));
    }

    /// <summary>
    /// The told tier is clamped to -2..2. Told 1 holds at score 10 but not at 4, which gets the
    /// score's own tier 0. Told 0 at 65 and told -1 at 25 also get the score's own tier.
    /// </summary>
    [Theory]
    [InlineData(1, 30f, 1)]
    [InlineData(0, 65f, 2)]
    [InlineData(1, 65f, 2)]
    [InlineData(2, 30f, 2)]
    [InlineData(1, 10f, 1)]
    [InlineData(1, 4f, 0)]
    [InlineData(-1, 25f, 1)]
    [InlineData(5, 70f, 2)]
    [InlineData(-5, -10f, -2)]
    public void ToldTierHoldsAClaimWithinTheMarginElseTakesTheOwnTier(int told, float score, int expected) =>
        Assert.Equal(expected, PreferenceRules.ToldTier(told, score));

    [Fact]
    public void PurifyRaisesTheLowestMatchingTierAndGradedRecipesTakeTheWorstBase()
    {
        const string heroin = "opioidmod:heroin", purify = "opioidmod:purify-heroin";
        // Purify takes the lowest tier among the matching heroin stacks, with IDs compared without
        // case, so 2 gives Premium here; other products and None stacks are ignored. A stack at 4
        // stays Heavenly, and no match or a null list gives None.
        Assert.Equal(QualityRules.Premium, QualityRules.ForCycle(purify,
            [(heroin, 2), ("OpioidMod:Heroin", 3), ("opioidmod:morphine", 0), (heroin, QualityRules.None)]));
        Assert.Equal(QualityRules.Heavenly, QualityRules.ForCycle("OPIOIDMOD:PURIFY-HEROIN", [(heroin, 4)]));
        Assert.Equal(QualityRules.None, QualityRules.ForCycle(purify, [("opioidmod:morphine", 1)]));
        Assert.Equal(QualityRules.None, QualityRules.ForCycle(purify, null));
        // Graded recipes take the worst listed base: the blend mixer's two pharma bases at -1 give
        // Poor whatever the heroin is, and the lab's feedstocks at 0 give Standard. No known base,
        // or an ungraded recipe, gives None.
        Assert.Equal(QualityRules.Poor, QualityRules.ForCycle("opioidmod:blend-mixer",
            [("opioidmod_pharmabase_high", -1), ("OpioidMod_PharmaBase_Low", -1), (heroin, 4)]));
        Assert.Equal(QualityRules.Standard, QualityRules.ForCycle("opioidmod:fentanyl-lab",
            [("opioidmod_syntheticfeedstock", 0), ("opioidmod_syntheticfeedstock_high", 0)]));
        Assert.Equal(QualityRules.None, QualityRules.ForCycle("opioidmod:fentanyl-lab", [("water", 3)]));
        Assert.Equal(QualityRules.None, QualityRules.ForCycle("opioidmod:other", [("opioidmod_pharmabase_high", 3)]));
        // The blocker refuses mixed qualities and stacks already at the top. Other products and -1
        // stacks don't count, and other recipes are never blocked.
        Assert.Equal("Purify one quality at a time.", QualityRules.PurifyBlocker(purify, [(heroin, 2), (heroin, 3)]));
        Assert.Equal("Already Heavenly. It can't get any purer.", QualityRules.PurifyBlocker(purify, [(heroin, 4), (heroin, 4)]));
        Assert.Null(QualityRules.PurifyBlocker(purify, [(heroin, 3), ("opioidmod:morphine", 1), (heroin, -1)]));
        Assert.Null(QualityRules.PurifyBlocker("opioidmod:blend-mixer", [(heroin, 2), (heroin, 3)]));
    }

    [Fact]
    public void CarryThroughTakesTheLowestTierOfTheStacksARecipeUses()
    {
        // Takes 2 of the 3 from a at tier 3 and 1 from b at tier 1, giving 1. Ingredient C matches
        // stack c without case, and neither its None tier nor stack x, which no ingredient names,
        // lowers the result.
        Assert.Equal(1, QualityRules.CarryThrough([Need(3, "a", "b"), Need(1, "C")],
            [("a", 3, 2), ("x", 0, 9), ("b", 1, 5), ("c", QualityRules.None, 1)]));
        // Stacks the recipe never reaches, or that are empty, don't count.
        Assert.Equal(3, QualityRules.CarryThrough([Need(3, "a")], [("a", 3, 5), ("a", 0, 5)]));
        Assert.Equal(3, QualityRules.CarryThrough([Need(1, "a")], [("a", 0, 0), ("a", 2, -4), ("a", 3, 1)]));
        // What one ingredient used up is gone for the next.
        Assert.Equal(1, QualityRules.CarryThrough([Need(5, "a"), Need(1, "a")], [("a", 3, 5), ("a", 1, 5)]));
        // No recipe gives None.
        Assert.Equal(QualityRules.None, QualityRules.CarryThrough(null, [("a", 3, 5)]));
    }

    [Fact]
    public void DependentWithdrawalRunsThreeStepsThenWaitsUntilServed()
    {
        // Default timings: Dependent withdrawal starts 2160 s after the last dose, then steps
        // every 1440 s, with Rough at the start, Agitated at 1440, Crazy at 2880 and the end at
        // 4320.
        var t = WithdrawalTimes.Default;
        var e = new ToleranceEntry { SinceDoseSeconds = 2159f };
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1f, Dependent, t));
        e.SinceDoseSeconds = 2160f;
        Assert.Equal(WithdrawalEvent.Started, WithdrawalRules.Advance(e, 1f, Dependent, t));
        Assert.Equal((WithdrawalRules.Rough, (int)Dependent), (e.WithdrawalStep, e.WithdrawalFrom));
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1439f, Dependent, t));
        Assert.Equal(WithdrawalEvent.Stepped, WithdrawalRules.Advance(e, 1f, Dependent, t));
        Assert.Equal(WithdrawalRules.Agitated, e.WithdrawalStep);
        Assert.Equal(WithdrawalEvent.Stepped, WithdrawalRules.Advance(e, 1440f, Dependent, t));
        Assert.Equal(WithdrawalRules.Crazy, e.WithdrawalStep);
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1439f, Dependent, t));
        Assert.Equal(WithdrawalEvent.Ended, WithdrawalRules.Advance(e, 1f, Dependent, t));
        // Once the withdrawal ends, WithdrawalOver holds a new one back however long it has been
        // since the dose, until Served clears it and returns the step served, here 0.
        Assert.Equal((0, true), (e.WithdrawalStep, e.WithdrawalOver));
        e.SinceDoseSeconds = 1e6f;
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1f, Dependent, t));
        Assert.Equal(0, WithdrawalRules.Served(e));
        Assert.False(e.WithdrawalOver);
        // After serving, a new withdrawal starts. Serving mid-withdrawal returns its step, Rough,
        // and resets both the step and the seconds.
        Assert.Equal(WithdrawalEvent.Started, WithdrawalRules.Advance(e, 1f, Dependent, t));
        Assert.Equal(WithdrawalRules.Rough, WithdrawalRules.Served(e));
        Assert.Equal((0, 0f), (e.WithdrawalStep, e.WithdrawalSeconds));
    }

    [Fact]
    public void WithdrawalStartsPastTheStagesOnsetAndKeepsItsStartingStage()
    {
        // Zero, NaN and negative timings fall back to 3600, 2160 and 1440 s. The settings 1, 0.5,
        // 1 give a Dependent onset of 720 s.
        var t = new WithdrawalTimes(0f, float.NaN, -1f);
        Assert.Equal((3600f, 2160f, 1440f), (t.Onset(Hooked), t.Onset(Dependent), t.Step));
        Assert.Equal(720f, new WithdrawalTimes(1f, 0.5f, 1f).Onset(Dependent));
        var e = new ToleranceEntry { SinceDoseSeconds = 1e6f };
        // Regular has no withdrawal at all.
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1f, Regular, t));
        e.SinceDoseSeconds = 3599f;
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(e, 1f, Hooked, t));
        e.SinceDoseSeconds = 3600f;
        Assert.Equal(WithdrawalEvent.Started, WithdrawalRules.Advance(e, 1f, Hooked, t));
        // Becoming Dependent later doesn't lengthen a withdrawal begun while Hooked.
        Assert.Equal(WithdrawalEvent.Stepped, WithdrawalRules.Advance(e, 2879f, Dependent, t));
        // A withdrawal started while Hooked runs two steps, so at 2880 s it ends instead of
        // reaching Crazy.
        Assert.Equal(WithdrawalEvent.Ended, WithdrawalRules.Advance(e, 1f, Dependent, t));
        // One long step jumps straight to the step it reaches; bad steps change nothing.
        var f = new ToleranceEntry { WithdrawalStep = 1, WithdrawalFrom = (int)Dependent };
        // 3000 s from Rough passes both boundaries, 1440 and 2880, so the step goes straight to
        // Crazy.
        Assert.Equal(WithdrawalEvent.Stepped, WithdrawalRules.Advance(f, 3000f, Dependent, t));
        Assert.Equal(WithdrawalRules.Crazy, f.WithdrawalStep);
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(f, float.NaN, Dependent, t));
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(f, -5f, Dependent, t));
        Assert.Equal((WithdrawalRules.Crazy, 3000f), (f.WithdrawalStep, f.WithdrawalSeconds));
        // A stored stage with no steps ends quietly and blocks nothing.
        var g = new ToleranceEntry { WithdrawalStep = 2, WithdrawalFrom = (int)Regular, WithdrawalSeconds = 50f };
        // A stored withdrawal from Regular is dropped without an event and without setting
        // WithdrawalOver.
        Assert.Equal(WithdrawalEvent.None, WithdrawalRules.Advance(g, 1f, Dependent, t));
        Assert.Equal((0, false), (g.WithdrawalStep, g.WithdrawalOver));
    }

    [Fact]
    public void WithdrawalCostsRelationshipDropsTheScoreAndScalesPricesAndOffers()
    {
        // For 720 s at a rate of 10: Rough costs nothing, Agitated costs half and Crazy costs all
        // of it. NaN or negative seconds cost nothing.
        Assert.Equal(0f, WithdrawalRules.RelationshipLoss(WithdrawalRules.Rough, 720f, 10f));
        Near(5f, WithdrawalRules.RelationshipLoss(WithdrawalRules.Agitated, 720f, 10f));
        Near(10f, WithdrawalRules.RelationshipLoss(WithdrawalRules.Crazy, 720f, 10f));
        Assert.Equal(0f, WithdrawalRules.RelationshipLoss(WithdrawalRules.Crazy, float.NaN, 10f));
        Assert.Equal(0f, WithdrawalRules.RelationshipLoss(WithdrawalRules.Crazy, -1f, 10f));
        var d = StageLimits.Default;
        // The score drops to just under the limit of the starting stage, 69 from Dependent and 39
        // from Hooked. A score already below stays put, and Regular drops nothing.
        Near(69f, WithdrawalRules.DroppedScore(80f, Dependent, d));
        Near(39f, WithdrawalRules.DroppedScore(80f, Hooked, d));
        Near(20f, WithdrawalRules.DroppedScore(20f, Hooked, d));
        Near(80f, WithdrawalRules.DroppedScore(80f, Regular, d));
        // Premiums compound: (1 + 0.5) × (1 + 0.2) − 1 = 0.8. A negative first premium counts as
        // 0.
        Near(0.8f, WithdrawalRules.TotalPremium(0.5f, 0.2f));
        Near(0.2f, WithdrawalRules.TotalPremium(-1f, 0.2f));
        // Offers grow with the step, to 1.3 at Agitated. A step below the range gives 1, and one
        // above it stops at 1.45.
        Near(1f, WithdrawalRules.OfferBoost(-1));
        Near(1.3f, WithdrawalRules.OfferBoost(WithdrawalRules.Agitated));
        Near(1.45f, WithdrawalRules.OfferBoost(9));
    }

    [Fact]
    public void TextKeysFollowStagePreferenceLevelAndStep()
    {
        // The dose key follows the stage, and a score of -20 or less switches it to a dislike key;
        // -19.9 does not.
        Assert.Equal(["dose.regular", "dose.hooked", "dose.dependent", "dose.dislike", "dose.dislike.hooked"],
            [DoseKey(Regular, 50f), DoseKey(Hooked, -19.9f), DoseKey(Dependent, 0f), DoseKey(Regular, -20f), DoseKey(Dependent, -80f)]);
        // Curious never announces; reluctance beats a return, a return beats a first time.
        Assert.Equal(["", "stage.reluctant", "stage.again", "stage.regular", "stage.hooked", "stage.dependent"],
            [StageUpKey(Curious, Curious, -50f), StageUpKey(Hooked, Dependent, -20f), StageUpKey(Hooked, Hooked, 0f),
             StageUpKey(Regular, Curious, 0f), StageUpKey(Hooked, Regular, 0f), StageUpKey(Dependent, Hooked, 0f)]);
        Assert.Equal(["down.curious", "down.regular", "down.hooked"],
            [StageDownKey(Curious), StageDownKey(Regular), StageDownKey(Hooked)]);
        // Unchanged tiers give nothing, and a move gives loves, cooling or warming. A hooked
        // customer moving to strong dislike gets pref.dislikes.hooked, not pref.hates.
        Assert.Equal(
            ["", "pref.loves", "pref.cooling", "pref.warming", "pref.dislikes", "pref.dislikes.hooked", "pref.hates", "pref.dislikes.hooked"],
            [PreferenceKey(1, 1, false), PreferenceKey(0, 2, true), PreferenceKey(1, 0, false), PreferenceKey(-1, 0, false),
             PreferenceKey(0, -1, false), PreferenceKey(0, -1, true), PreferenceKey(-1, -2, false), PreferenceKey(-1, -2, true)]);
        // Tolerance texts exist only for levels 2 and 3, with a hooked form from Hooked up.
        Assert.Equal(["", "tol.percs", "tol.percs.hooked", "tol.pills.hooked"],
            [ToleranceKey(1, Dependent), ToleranceKey(2, Regular), ToleranceKey(2, Hooked), ToleranceKey(3, Dependent)]);
        // Blocked texts exist only for levels 2 and 3 and for Hooked or Dependent customers.
        // Counteroffers take the hooked form at Hooked.
        Assert.Equal(["blocked.oxy.hooked", "blocked.heroin.dependent", "", "", "counter.calm", "counter.hooked"],
            [BlockedKey(2, Hooked), BlockedKey(3, Dependent), BlockedKey(2, Curious), BlockedKey(4, Hooked),
             CounterofferKey(Regular), CounterofferKey(Hooked)]);
        // Steps 1 to 3 name the step, and only the first two have stage forms. The end text for
        // Regular uses the hooked form.
        Assert.Equal(["wd.rough.dependent", "wd.agitated.hooked", "wd.crazy", "", "end.dependent", "end.hooked"],
            [WithdrawalKey(1, Dependent), WithdrawalKey(2, Regular), WithdrawalKey(3, Hooked), WithdrawalKey(4, Dependent),
             WithdrawalEndKey(Dependent), WithdrawalEndKey(Regular)]);
        // Relief texts start past the first step, and steps beyond Crazy read as Crazy.
        Assert.Equal(["", "relief.agitated", "relief.crazy"], [ReliefKey(0), ReliefKey(2), ReliefKey(7)]);
        Assert.Equal(["ref.new", "ref.new.hooked", "ref.back", "ref.back.hooked"],
            [ReferralKey(false, Regular), ReferralKey(false, Hooked), ReferralKey(true, Curious), ReferralKey(true, Dependent)]);
    }

    [Fact]
    public void EveryBuiltKeyHasAPoolAndEveryPoolFillsAndRanksAsIntended()
    {
        var stages = Enum.GetValues<DependenceStage>();
        var steps = Enumerable.Range(-2, 7).ToArray();
        // Collects every key the builders can give for all stages and for steps -2 to 4,
        // out-of-range values on both sides included.
        var built = stages.SelectMany(s => new[]
            {
                DoseKey(s, 0f), DoseKey(s, -50f), StageDownKey(s), CounterofferKey(s),
                WithdrawalEndKey(s), ReferralKey(true, s), ReferralKey(false, s),
            }
            .Concat(stages.SelectMany(r => new[] { StageUpKey(s, r, 0f), StageUpKey(s, r, -50f) }))
            .Concat(steps.SelectMany(n => new[]
            {
                ToleranceKey(n, s), BlockedKey(n, s), WithdrawalKey(n, s), ReliefKey(n),
            })))
            .Concat(steps.SelectMany(f => steps.SelectMany(t => new[] { PreferenceKey(f, t, true), PreferenceKey(f, t, false) })))
            .ToHashSet(StringComparer.Ordinal);
        built.Remove(string.Empty);
        // Equal ordinal-ordered sets mean every pool has a builder and every built key has a pool,
        // with case mattering, as the next line shows.
        Assert.Equal(Pools.Keys.Order(StringComparer.Ordinal), built.Order(StringComparer.Ordinal));
        Assert.False(TryPool("Dose.Curious", out _));
        Assert.Equal(TextPriority.Low, DefaultPriority(TextMoment.StageDown));
        Assert.Equal(TextPriority.Normal, DefaultPriority(TextMoment.StageUp));
        Assert.Equal(TextPriority.High, DefaultPriority(TextMoment.Counteroffer));
        foreach (var (key, pool) in Pools)
        {
            // Agitated and Crazy withdrawal pools are raised to High and ref.back pools are set to
            // Normal. Every other pool keeps its moment's default.
            var expected = key.StartsWith("wd.agitated", StringComparison.Ordinal) || key == "wd.crazy" ? TextPriority.High
                : key.StartsWith("ref.back", StringComparison.Ordinal) ? TextPriority.Normal
                : DefaultPriority(pool.Moment);
            Assert.True(expected == pool.Priority, key);
            Assert.InRange(pool.Chance, 0.01f, 1f);
            Assert.NotEmpty(pool.Lines);
            foreach (string line in pool.Lines)
            {
                // Each line, filled with sample words, must have no brace left, so every pool uses
                // only tokens that Fill replaces.
                Assert.DoesNotContain("{", Fill(line, "heroin", "Oxy", "Dr. Lee"));
            }
        }
    }

    [Fact]
    public void FillCapitalisesOnlyTheCapitalTokensAndProductsHaveTheirStreetWords()
    {
        // Capitalised tokens capitalise the first letter of the value, and lowercase tokens insert
        // it as given.
        Assert.Equal("Heroin? I need Oxy.", Fill("{Drug}? I need {want}.", "heroin", "Oxy", "Dr"));
        Assert.Equal("Something stronger, not morphine.",
            Fill("{Want}, not {drug}.", "morphine", "something stronger", "Dr"));
        // Only {doctor} is filled here; {name} and {Doctor} stay as written.
        Assert.Equal("Dr. Lee sent me. {name}? {Doctor}",
            Fill("{doctor} sent me. {name}? {Doctor}", "x", "y", "Dr. Lee"));
        // An empty drug word leaves only the punctuation.
        Assert.Equal("!", Fill("{Drug}!", "", "y", "Dr"));
        // IDs match without case, and the laced variant takes heroin's word. Null gives stuff.
        Assert.Equal("Percs", DrugWord("OpioidMod:Percocet"));
        Assert.Equal("Oxy", DrugWord("opioidmod:oxycodone"));
        Assert.Equal("heroin", DrugWord("opioidmod:LacedHeroin"));
        Assert.Equal("stuff", DrugWord(null));
        Assert.Equal("Oxy", WantWord(2));
        Assert.Equal("heroin", WantWord(3));
        Assert.Equal("something stronger", WantWord(4));
    }

    [Fact]
    public void TextBookDealsEveryLineOnceNeverTwiceInARowAndStepsPastRecentLines()
    {
        const string key = "dose.dislike";
        var book = new TextBook();
        var rng = new System.Random(7);
        string[] lines = Pools[key].Lines;
        // The bag is shared: six customers drawing once each get all six lines.
        var round = Enumerable.Range(0, lines.Length).Select(i => book.Pick(key, "npc" + i, rng)).ToList();
        Assert.Equal(lines.Order(StringComparer.Ordinal), round.Order(StringComparer.Ordinal));
        string previous = round[^1];
        // Across 200 picks for different customers, each line differs from the one before.
        for (int i = 0; i < 200; i++)
        {
            string line = book.Pick(key, "other" + i, rng);
            Assert.NotEqual(previous, line);
            previous = line;
        }
        // An empty or unknown key gives an empty string.
        Assert.Equal("", book.Pick("", "npc0", rng));
        Assert.Equal("", book.Pick("no.such.key", "npc0", rng));
        book.Clear();
        // After Clear, four picks for a and two for b use up the six lines once.
        var mine = Enumerable.Range(0, 4).Select(_ => book.Pick(key, "a", rng)).ToList();
        string other = book.Pick(key, "b", rng);
        book.Pick(key, "b", rng);
        // The refilled bag holds a's four lines and b's first; a must get the one he hasn't sent.
        Assert.Equal(other, book.Pick(key, "a", rng));
        // When every line left is recent, one of them is still sent.
        Assert.Contains(book.Pick(key, "a", rng), mine);
    }

    [Fact]
    public void TextGateKeepsEachPrioritysGapAndCaps()
    {
        // Normal needs 30 s since this customer's last text and High needs 20 s. Another customer
        // is not held back by a's text.
        var gate = new TextGate();
        gate.Sent("a", 0f);
        Assert.Equal([false, true, false, true, true],
            [gate.Allows("a", TextPriority.Normal, 29f, 30f), gate.Allows("a", TextPriority.Normal, 30f, 30f),
             gate.Allows("a", TextPriority.High, 19.9f, 30f), gate.Allows("a", TextPriority.High, 20f, 30f),
             gate.Allows("b", TextPriority.Normal, 5f, 30f)]);
        // With texts at 0 and 10, at 91 only the one at 10 is still inside the 90 s window, so
        // Normal passes again.
        gate.Sent("b", 10f);
        // Two texts in the last 90 s hold back Normal but not High.
        Assert.Equal([false, true, true],
            [gate.Allows("c", TextPriority.Normal, 20f, 30f), gate.Allows("c", TextPriority.High, 20f, 30f),
             gate.Allows("c", TextPriority.Normal, 91f, 30f)]);
        // Low waits 60 s after anyone's text and 90 s after the same customer's.
        var quiet = new TextGate();
        quiet.Sent("a", 0f);
        Assert.Equal([false, true, false, true],
            [quiet.Allows("b", TextPriority.Low, 59f, 30f), quiet.Allows("b", TextPriority.Low, 60f, 30f),
             quiet.Allows("a", TextPriority.Low, 89f, 30f), quiet.Allows("a", TextPriority.Low, 90f, 30f)]);
        quiet.Sent("b", 100f);
        // After texts at 0 and 100, a Low text is held at 200 but passes at 240.
        Assert.Equal([false, true], [quiet.Allows("c", TextPriority.Low, 200f, 30f), quiet.Allows("c", TextPriority.Low, 240f, 30f)]);
        // A clock that went back counts neither the customer's last text nor the window.
        var back = new TextGate();
        back.Sent("a", 500f);
        // A text stamped later than now is left out of the window count.
        Assert.Equal(0, back.CountWithin(100f, 90f));
        Assert.True(back.Allows("a", TextPriority.Normal, 100f, 30f));
    }

    [Fact]
    public void EffectStrengthScalesTowardTheTargetAndHelpersClamp()
    {
        float saved = FxMath.Strength;
        try
        {
            // At strength 1, Toward gives the target itself and Capped gives 1.
            FxMath.Strength = 1f;
            Near(0.7f, FxMath.Toward(0.7f));
            Near(1f, FxMath.Capped());
            // Strength 0 means no effect: Toward gives 1 and Capped gives 0.
            FxMath.Strength = 0f;
            Near(1f, FxMath.Toward(0.2f));
            Near(0f, FxMath.Capped());
            // Strength 2 doubles the distance from 1, so 0.7 gives 1 − 0.3 × 2 = 0.4, while 0.3
            // would give -0.4 and stops at 0.05. Capped stops at 1.25 by default, or at the cap
            // given.
            FxMath.Strength = 2f;
            Near(0.4f, FxMath.Toward(0.7f));
            Near(0.05f, FxMath.Toward(0.3f));
            Near(1.25f, FxMath.Capped());
            Near(1.5f, FxMath.Capped(1.5f));
        }
        finally
        {
            FxMath.Strength = saved;
        }
        Near(2f, FxMath.Boost(0f, 0.5f, 4f));
        Near(1.96f, FxMath.Boost(-0.04f, 0.5f, 4f));
        Near(3f, FxMath.Boost(2f, 0.5f, 4f));
        // A near-black skin starts from the default skin, opaque.
        NearColor(0.615f, 0.585f, 0.65f, 1f, FxMath.Cyanotic(new Color(0f, 0f, 0f, 0.5f), 0.5f));
        // An amount of 5 gives 0.45, 0.55, 0.78 while keeping the skin's alpha of 0.5.
        NearColor(0.45f, 0.55f, 0.78f, 0.5f, FxMath.Cyanotic(new Color(1f, 0.8f, 0.6f, 0.5f), 5f));
        var red = new Color(1f, 0f, 0f);
        // Tint amounts are clamped to 0..1: -1 gives white and 3 gives the colour itself, and a
        // tiny amount still counts as near white.
        NearColor(1f, 1f, 1f, 1f, FxMath.Tint(red, -1f));
        NearColor(1f, 0f, 0f, 1f, FxMath.Tint(red, 3f));
        Assert.True(FxMath.NearWhite(FxMath.Tint(red, 0.004f)));
    }

    /// <summary>
    /// Nod(t, 1 s down, 2 s held, 2 s up) eases with smoothstep 3x² − 2x³: at 0.25 s that is 0.1875
    /// − 0.03125 = 0.15625. It holds at 1 from 1 s to 3 s, then rises back, so 3.5 s gives 1 −
    /// 0.15625 = 0.84375, 4 s gives half and 5 s gives 0.
    /// </summary>
    [Theory]
    [InlineData(0.25f, 0.15625f)]
    [InlineData(1f, 1f)]
    [InlineData(3f, 1f)]
    [InlineData(3.5f, 0.84375f)]
    [InlineData(4f, 0.5f)]
    [InlineData(5f, 0f)]
    public void NodEasesDownHoldsAndEasesBackUp(float t, float expected) =>
        Near(expected, FxMath.Nod(t, 1f, 2f, 2f));
}
