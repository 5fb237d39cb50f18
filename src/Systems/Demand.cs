using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppFishNet;

namespace OpioidMod.Systems;

/// <summary>
/// Dependence deepens a customer's demand for opioids. Each stage beyond Curious can add order
/// days, raise the weekly spend and the price premium on opioids. A Dependent customer's
/// addiction is held at a floor. The player still makes each sale and delivers by hand; this
/// only changes what a deal is worth and how often one is made.
/// </summary>
internal static class Demand
{
    /// Which customer a generation or evaluation call is for, and whether the weekly spend is
    /// grown during it.
    internal readonly struct Context
    {
        /// The customer being generated or evaluated for; null outside those calls.
        public readonly Customer? Customer;

        /// Whether the weekly spend is grown during this call.
        public readonly bool Budget;

        public Context(Customer? customer, bool budget)
        {
            Customer = customer;
            Budget = budget;
        }
    }

    /// The context the patched calls stand in.
    private static Context current;

    private const float CheckEverySeconds = 10f;

    private static float nextCheck;

    /// On while dependence is on and this sub-system is not switched off.
    public static bool On => Dependence.On && Cfg.DependenceDemand.Value;

    /// <summary>
    /// What dependence means for a customer at this stage: extra order days, a minimum number
    /// of order days, the weekly spend multiplier, the price premium on opioids and the
    /// addiction floor.
    /// </summary>
    public static StageDemand For(DependenceStage stage) => stage switch
    {
        DependenceStage.Regular => new StageDemand(
            Cfg.Count("DemandExtraDaysRegular", 1, 0, 6),
            0,
            Cfg.Number("DemandWeeklySpendRegular", 1.6f, 1f, 20f),
            Cfg.Number("DemandPricePremiumRegular", 10f, 0f, 200f) / 100f,
            0f),
        DependenceStage.Hooked => new StageDemand(
            Cfg.Count("DemandExtraDaysHooked", 2, 0, 6),
            0,
            Cfg.Number("DemandWeeklySpendHooked", 2.6f, 1f, 20f),
            Cfg.Number("DemandPricePremiumHooked", 25f, 0f, 200f) / 100f,
            0f),
        DependenceStage.Dependent => new StageDemand(
            Cfg.Count("DemandExtraDaysDependent", 3, 0, 6),
            Cfg.Count("DemandMinDaysDependent", 6, 0, 7),
            Cfg.Number("DemandWeeklySpendDependent", 5f, 1f, 20f),
            Cfg.Number("DemandPricePremiumDependent", 40f, 0f, 200f) / 100f,
            Cfg.Number("DemandAddictionDependent", 90f, 0f, 100f) / 100f),
        _ => StageDemand.None,
    };

    /// One customer's demand right now: `None` unless demand is on and the customer has an
    /// NPC ID.
    private static StageDemand For(Customer? customer, out DependenceStage stage)
    {
        stage = DependenceStage.Curious;
        var id = customer?.NPC?.ID;
        if (!On || id == null)
        {
            return StageDemand.None;
        }

        stage = Dependence.StageOf(id);
        return For(stage);
    }

    // ---- generation context ----

    /// <summary>
    /// Marks the customer whose call is starting, and whether the weekly spend is grown during
    /// it. Calls nest, so the previous context is returned to be put back.
    /// </summary>
    public static Context Enter(Customer? customer, bool budget)
    {
        var previous = current;
        // With demand off a default context is set, so the patched calls see no customer and
        // change nothing.
        current = On ? new Context(customer, budget) : default;
        return previous;
    }

    public static void Exit(Context previous) => current = previous;

    /// Steps out for a call that only reads, so the offer is judged without the surcharge.
    public static Context Suspend()
    {
        var previous = current;
        // Cleared rather than restored from a customer, so nested reads during this call don't
        // apply a premium or growth.
        current = default;
        return previous;
    }

    /// Whether an offer carries any opioid.
    public static bool HasOpioid(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>? items)
    {
        if (items == null)
        {
            return false;
        }

        for (var i = 0; i < items.Count; i++)
        {
            if (Opioids.Strength(items[i]?.ID) > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What a customer pays on top of the price of an opioid: their stage's premium plus the
    /// withdrawal surge. Zero when neither applies.
    /// </summary>
    public static float Premium(Customer customer) =>
        WithdrawalRules.TotalPremium(For(customer, out _).PricePremium, Withdrawal.Surge(customer));

    /// <summary>
    /// Adds the stage's extra order days to the current customer's order days, starting from
    /// their preferred order day.
    /// </summary>
    public static void AddDays(CustomerData? data, Il2CppSystem.Collections.Generic.List<EDay>? days)
    {
        var buyer = current.Customer;
        if (buyer == null || days == null || data == null)
        {
            return;
        }

        var demand = For(buyer, out var stage);
        if (!demand.ChangesAnything)
        {
            return;
        }

        var before = days.Count;
        // The target may already be met; only a higher target adds days, and existing days are
        // never removed.
        var target = DemandRules.TargetDays(before, demand);
        if (target <= before)
        {
            return;
        }

        scratch.Clear();
        for (var i = 0; i < days.Count; i++)
        {
            scratch.Add((int)days[i]);
        }

        // Entries from this index on are the ones AddOrderDays appended; only those are copied
        // back, leaving the game's days in place.
        var firstAdded = scratch.Count;
        DemandRules.AddOrderDays(scratch, (int)data.PreferredOrderDay, target);
        for (var i = firstAdded; i < scratch.Count; i++)
        {
            days.Add((EDay)scratch[i]);
        }

        var id = buyer.NPC?.ID;
        // Logged only when a customer's day count changes, since order days are generated
        // repeatedly.
        if (id != null && (!loggedDays.TryGetValue(id, out var logged) || logged != days.Count))
        {
            loggedDays[id] = days.Count;
            Log.Msg($"Demand: {buyer.NPC?.FullName ?? id} ({stage}) orders on {days.Count} days a week instead of {before}.");
        }
    }

    /// <summary>
    /// Grows the weekly spend by the stage's budget multiplier while a budget call is running.
    /// </summary>
    public static void GrowBudget(ref float weekly)
    {
        // Only during a budget call; a non-finite spend is left alone rather than multiplied.
        if (current.Customer == null || !current.Budget || !float.IsFinite(weekly))
        {
            return;
        }

        var multiplier = For(current.Customer, out _).BudgetMultiplier;
        // Stage spend multiplier over 1 + premium: Dependent at 5 and 40% gives 5 / 1.4 ≈ 3.57, so
        // the premium on payment brings the total to about 5×.
        if (multiplier > 1f)
        {
            weekly *= multiplier;
        }
    }

    /// <summary>
    /// After a contract is generated: an opioid deal gets the premium added to its payment; any
    /// other single-product deal takes back what the grown budget added.
    /// </summary>
    public static void FinishContract(Customer customer, ContractInfo? info)
    {
        if (info == null)
        {
            return;
        }

        var demand = For(customer, out var stage);
        var surge = Withdrawal.Surge(customer);
        if (!demand.ChangesAnything && surge <= 0f)
        {
            return;
        }

        var entries = info.Products?.entries;
        if (entries == null || entries.Count == 0 || entries[0] == null)
        {
            return;
        }

        var entry = entries[0];
        var who = customer.NPC?.FullName ?? "?";
        var payment = info.Payment;
        // Only the first product decides whether the deal counts as opioid.
        if (Opioids.Strength(entry.ProductID) > 0)
        {
            var premium = WithdrawalRules.TotalPremium(demand.PricePremium, surge);
            if (premium <= 0f)
            {
                return;
            }

            info.Payment = DemandRules.PremiumPayment(payment, premium);
            var mark = surge > 0f ? $"{stage}, in withdrawal" : $"{stage}";
            Log.Msg($"Demand: {who} ({mark}) wants {entry.Quantity} x {entry.ProductID} for ${info.Payment:0} (+{premium:P0} on ${payment:0}).");
            return;
        }

        // Any other deal takes back what the grown budget added to it.
        if (demand.BudgetMultiplier <= 1f || entries.Count != 1)
        {
            return;
        }

        var (quantity, price) = DemandRules.UndoBudget(entry.Quantity, payment, demand.BudgetMultiplier);
        entry.Quantity = quantity;
        info.Payment = price;
    }

    public static void Reset()
    {
        current = default;
        loggedDays.Clear();
        raised.Clear();
        nextCheck = 0f;
    }

    /// <summary>
    /// On the server, every 10 seconds, raises each unlocked customer's addiction to their
    /// stage's floor.
    /// </summary>
    public static void Tick()
    {
        // Server only: addiction changes on the server, and a client raising it would disagree
        // with it.
        if (!On || UnityEngine.Time.unscaledTime < nextCheck || !InstanceFinder.IsServer)
        {
            return;
        }

        nextCheck = UnityEngine.Time.unscaledTime + CheckEverySeconds;
        var customers = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
        if (customers == null)
        {
            return;
        }

        for (var i = 0; i < customers.Count; i++)
        {
            var customer = customers[i];
            if (customer == null)
            {
                continue;
            }

            var floor = For(customer, out var stage).AddictionFloor;
            // Only ever raises addiction to the floor, never lowers it; stages without a floor are
            // skipped.
            if (floor <= 0f || customer.CurrentAddiction >= floor)
            {
                continue;
            }

            customer.CurrentAddiction = floor;
            // The set is keyed by ID so each customer is logged once, not every 10 seconds.
            if (customer.NPC?.ID is { } id && raised.Add(id))
            {
                Log.Msg($"Demand: {customer.NPC?.FullName ?? id} is Dependent; their addiction is held at {floor:P0}, so they'll come looking for you.");
            }
        }
    }

    /// Logs the dependence demand at every rung, and whether it's active at all.
    public static void Report()
    {
        if (!On)
        {
            Log.Msg("Demand: off (DependenceDemand or DependenceSystem).");
            return;
        }

        var regular = For(DependenceStage.Regular);
        var hooked = For(DependenceStage.Hooked);
        var dependent = For(DependenceStage.Dependent);
        Log.Msg(
            $"Demand: opioid spend a week x{regular.WeeklySpend:0.#} Regular, x{hooked.WeeklySpend:0.#} Hooked, x{dependent.WeeklySpend:0.#} Dependent; " +
            $"price +{regular.PricePremium:P0}/+{hooked.PricePremium:P0}/+{dependent.PricePremium:P0}; order days +{regular.ExtraDays}/+{hooked.ExtraDays}/+{dependent.ExtraDays} (Dependent at least {dependent.MinDays}).");
    }

    /// Order-day count last logged per NPC ID, so a change is logged once rather than on every
    /// generation.
    private static readonly Dictionary<string, int> loggedDays = new();

    private static readonly List<int> scratch = new();

    private static readonly HashSet<string> raised = new();
}

public readonly struct StageDemand
{
    public readonly int ExtraDays;

    public readonly int MinDays;

    public readonly float WeeklySpend;

    public readonly float PricePremium;

    public readonly float AddictionFloor;

    public StageDemand(int extraDays, int minDays, float weeklySpend, float pricePremium,
        float addictionFloor)
    {
        ExtraDays = Math.Clamp(extraDays, 0, 6);
        MinDays = Math.Clamp(minDays, 0, 7);
        // Non-finite input falls back to neutral values instead of propagating NaN into prices.
        WeeklySpend = float.IsFinite(weeklySpend) ? Math.Clamp(weeklySpend, 1f, 20f) : 1f;
        PricePremium = float.IsFinite(pricePremium) ? Math.Clamp(pricePremium, 0f, 2f) : 0f;
        // Spend is at least 1 + premium, so BudgetMultiplier is never below 1: a 40% premium with
        // spend 1.2 raises spend to 1.4.
        WeeklySpend = Math.Max(WeeklySpend, 1f + PricePremium);
        AddictionFloor = float.IsFinite(addictionFloor) ? Math.Clamp(addictionFloor, 0f, 1f) : 0f;
    }

    public float BudgetMultiplier => WeeklySpend / (1f + PricePremium);

    public bool ChangesAnything =>
        ExtraDays > 0 || MinDays > 0 || WeeklySpend > 1f || PricePremium > 0f || AddictionFloor > 0f;

    /// The absence-of-demand value, returned by every path that adds none.
    public static StageDemand None => new(0, 0, 1f, 0f, 0f);
}

/// <summary>
/// Deal-time checks run in the customer's context, without growing the weekly spend.
/// </summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.IsDealTime))]
internal static class Patch_DemandDealTime
{
    private static void Prefix(Customer __instance, out Demand.Context __state)
    {
        __state = Demand.Enter(__instance, false);
    }

    private static void Postfix(Demand.Context __state)
    {
        Demand.Exit(__state);
    }
}

/// <summary>
/// Contract generation runs in the customer's context with the weekly spend grown, then the
/// finished contract gets the stage's changes.
/// </summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.TryGenerateContract))]
internal static class Patch_DemandContract
{
    private static void Prefix(Customer __instance, out Demand.Context __state)
    {
        __state = Demand.Enter(__instance, true);
    }

    private static void Postfix(Customer __instance, ContractInfo? __result, Demand.Context __state)
    {
        // Context is restored before FinishContract, so its own calls run outside the grown-budget
        // context.
        Demand.Exit(__state);
        try
        {
            Demand.FinishContract(__instance, __result);
        }
        catch (Exception ex)
        {
            Log.Warning($"Demand: contract: {ex.Message}");
        }
    }
}

/// <summary>
/// A counteroffer on an opioid is judged at the price as felt after the premium.
/// </summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.EvaluateCounteroffer))]
internal static class Patch_DemandCounteroffer
{
    private static void Prefix(Customer __instance, ProductDefinition product, ref float price,
        out Demand.Context __state)
    {
        var opioid = product != null && Opioids.Strength(product.ID) > 0;
        // The context grows the budget only for an opioid offer; a non-opioid counteroffer runs in
        // the customer's context unchanged.
        __state = Demand.Enter(__instance, opioid);
        if (opioid)
        {
            price = DemandRules.FeltPrice(price, Demand.Premium(__instance));
        }
    }

    private static void Postfix(Demand.Context __state)
    {
        Demand.Exit(__state);
    }
}

/// <summary>
/// An offer carrying an opioid has its success chance judged at the price as felt after the
/// premium. Only opioid items count.
/// </summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.GetOfferSuccessChance))]
internal static class Patch_DemandOffer
{
    private static void Prefix(Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items,
        ref float askingPrice, out Demand.Context __state)
    {
        // A read-only evaluation already carries the surcharge, so applying FeltPrice again would
        // charge the premium twice.
        if (OfferLog.Bypass)
        {
            // A reading of the offer only: an already surcharged price would compound.
            __state = Demand.Suspend();
            return;
        }

        var opioid = Demand.HasOpioid(items);
        __state = Demand.Enter(__instance, opioid);
        if (opioid)
        {
            askingPrice = DemandRules.FeltPrice(askingPrice, Demand.Premium(__instance));
        }
    }

    private static void Postfix(Demand.Context __state)
    {
        Demand.Exit(__state);
    }
}

/// <summary>
/// Adds the current customer's extra order days to the game's list.
/// </summary>
[HarmonyPatch(typeof(CustomerData), nameof(CustomerData.GetOrderDays))]
internal static class Patch_DemandOrderDays
{
    /// <summary>
    /// The days list is the one the game is returning, so days added here become part of its
    /// result.
    /// </summary>
    private static void Postfix(CustomerData? __instance, Il2CppSystem.Collections.Generic.List<EDay>? days)
    {
        try
        {
            Demand.AddDays(__instance, days);
        }
        catch (Exception ex)
        {
            Log.Warning($"Demand: order days: {ex.Message}");
        }
    }
}

/// <summary>
/// Grows the adjusted weekly spend by the current customer's stage.
/// </summary>
[HarmonyPatch(typeof(CustomerData), nameof(CustomerData.GetAdjustedWeeklySpend))]
internal static class Patch_DemandWeeklySpend
{
    private static void Postfix(ref float __result)
    {
        Demand.GrowBudget(ref __result);
    }
}
