using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace OpioidMod.Systems;

// Aims a customer's opioid orders at a strength that fits their tolerance, dependence, withdrawal and
// preference. While the base game builds a contract, the orderable opioids, the order days and the weekly
// spend it looks at are captured; if the contract is for a single one of our drugs, a product is drawn
// around the target strength and the contract's product, quantity and payment are rewritten to match.
internal static partial class OrderChoice
{
    /// <summary>
    /// Read on each use, so the setting can change between contracts.
    /// </summary>
    public static bool On => Cfg.OpioidOrderChoice.Value;

    // Captured for the contract that is being made right now. Set before TryGenerateContract and read
    // while it runs.
    private static Capture? capturing;
    private static nint productIdField;

    public static ChoiceSettings Settings() => new ChoiceSettings(
        Cfg.Number("OrderChoiceSpread", 0.6f, 0.1f, 3f),
        Cfg.Number("OrderChoicePushHooked", 0.5f, -3f, 3f),
        Cfg.Number("OrderChoicePushDependent", 1f, -3f, 3f),
        Cfg.Number("OrderChoicePushWithdrawal", 1f, -3f, 3f),
        Cfg.Number("OrderChoicePushPreference", 0.5f, -3f, 3f));

    public static void Reset()
    {
        capturing = null;
        // Warnings are logged once per kind until reset.
        warned.Clear();
    }

    // The previous state is handed back and restored by End, so a nested contract generation doesn't
    // overwrite or clear the outer one.
    public static object? Begin()
    {
        var previous = capturing;
        // With the feature off the capture is null, and every capture and choose step does nothing
        // for that contract.
        capturing = On ? new Capture() : null;
        return previous;
    }

    public static void End(object? previous) => capturing = previous as Capture;

    // Remember the opioids that could have been asked for, one candidate per product.
    public static void CaptureList(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>>? list)
    {
        if (capturing is null || list is null) return;
        var kept = capturing.Opioids;
        // Cleared so a second call within the same contract replaces rather than appends.
        kept.Clear();
        var drugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < list.Count; i++)
        {
            var item = list[i];
            var product = item?.Item1;
            var id = product?.ID;
            // Non-opioids are dropped and only the first entry for each id is kept, so duplicates
            // can't double a product's share.
            if (id is null || Opioids.Strength(id) == 0 || !drugs.Add(id)) continue;
            kept.Add(new Candidate(product!, item!.Item2));
        }
    }

    public static void CaptureDays(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.GameTime.EDay>? days)
    {
        if (capturing != null && days != null) capturing.Days = days.Count;
    }

    public static void CaptureWeekly(float weekly) { if (capturing != null) capturing.Weekly = weekly; }

    public static void Choose(Customer customer, ContractInfo? info)
    {
        var cap = capturing;
        if (cap is null || info is null || customer == null) return;
        var entries = info.Products?.entries;
        // Only single-product orders are rewritten; mixed orders keep the base game's choice.
        if (entries is null || entries.Count != 1 || entries[0] is null) return;
        var entry = entries[0]!;
        var vanilla = entry.ProductID;
        if (Opioids.Strength(vanilla) == 0) return;
        // Weekly starts as NaN, so a contract where the weekly spend was never captured is left
        // alone; zero days would divide by zero below.
        if (cap.Days <= 0 || !float.IsFinite(cap.Weekly)) return;

        var candidates = new List<Candidate>();
        var strengths = new List<int>();
        foreach (var c in cap.Opioids)
        {
            // A product the customer finds too unappealing is never asked for.
            if (OrderChoiceRules.Appeal(customer.GetProductEnjoyment(c.Product), c.Product.Price, c.Product.MarketValue) < OrderChoiceRules.MinAppeal) continue;
            candidates.Add(c);
            strengths.Add(Opioids.Strength(c.Product.ID));
        }
        // With fewer than two appealing opioids there is nothing to choose between.
        if (candidates.Count < 2) return;

        var id = customer.NPC?.ID;
        var points = Tolerance.PointsOf(id);
        // When dependence or withdrawal is switched off, the target gets no push from it.
        var stage = Dependence.On ? Dependence.StageOf(id) : DependenceStage.Curious;
        var withdrawal = Withdrawal.On ? Withdrawal.StepOf(id) : 0;
        var preference = OpioidPreference.Score(customer);
        var s = Settings();
        var target = OrderChoiceRules.Target(points, stage, withdrawal, preference, s);
        var pick = OrderChoiceRules.Pick(strengths, target, s.Spread, UnityEngine.Random.value);
        if (pick < 0) return;

        var chosen = candidates[pick];
        // Shares are recomputed from the same inputs only to log the chosen product's chance.
        var share = OrderChoiceRules.Shares(strengths, target, s.Spread)[pick];
        var why = $"{stage}, tolerance {points:0.0}"
            + (withdrawal > 0 ? ", in withdrawal" : "")
            + $", preference {preference:0}";
        var who = customer.NPC?.FullName ?? id ?? "?";
        // Picking the same product the game chose leaves quantity and payment untouched.
        if (string.Equals(vanilla, chosen.Product.ID, StringComparison.OrdinalIgnoreCase))
        {
            Log.Msg($"Orders: {who} ({why}) wants {chosen.Product.ID} ({share:P0}; aiming at strength {target:0.0}).");
            return;
        }

        // Spend per order is the weekly spend spread over the order days, e.g. 300 over 3 days
        // gives 100.
        var budget = cap.Weekly / cap.Days;
        if (!OrderChoiceRules.Size(customer.GetProductEnjoyment(chosen.Product), budget, chosen.Product.Price, chosen.Quantity, out var quantity, out var payment))
            return;

        var oldQuantity = entry.Quantity;
        var oldPayment = info.Payment;
        // Quantity and payment are only written once the id has been changed, so a failed id
        // change leaves the contract as the game built it.
        if (!SetProductId(entry, chosen.Product.ID)) return;
        entry.Quantity = quantity;
        info.Payment = payment;
        Log.Msg($"Orders: {who} ({why}) wants {quantity} x {chosen.Product.ID} for ${payment:0} instead of {oldQuantity} x {vanilla} for ${oldPayment:0} ({share:P0}; aiming at strength {target:0.0}).");
    }

    public static void Warn(string what, Exception e)
    {
        if (warned.Add(what)) Log.Warning($"Order choice: {what}: {e.Message}");
    }

    public static void Report()
    {
        if (!On) { Log.Msg("Order choice: off (OpioidOrderChoice); opioid orders follow the base game's list order."); return; }
        var s = Settings();
        Log.Msg($"Order choice: on. Opioid orders aim at strength 1 + tolerance, +{s.PushHooked:0.#} Hooked / +{s.PushDependent:0.#} Dependent / +{s.PushWithdrawal:0.#} in withdrawal, ±{s.PushPreference:0.#} preference; spread {s.Spread:0.##}.");
    }

    private static readonly HashSet<string> warned = new HashSet<string>();

    private readonly struct Candidate
    {
        public readonly ProductDefinition Product;
        public readonly int Quantity;
        public Candidate(ProductDefinition product, int quantity) { Product = product; Quantity = quantity; }
    }

    private sealed class Capture
    {
        public int Days;
        public readonly List<Candidate> Opioids = new List<Candidate>();
        public float Weekly = float.NaN;
    }

    /// <summary>
    /// Writes the product id into the entry's ProductID field, looked up once in the game's class,
    /// and reads it back. False when the field isn't found or the id didn't take, so the caller
    /// leaves the contract alone.
    /// </summary>
    private static bool SetProductId(ProductList.Entry entry, string id)
    {
        if (productIdField == 0)
            productIdField = Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(
                Il2CppInterop.Runtime.Il2CppClassPointerStore<ProductList.Entry>.NativeClassPtr, nameof(ProductList.Entry.ProductID));
        if (productIdField == 0) return false;
        // The new string is stored at the field's offset in the entry, through the garbage
        // collector's write barrier, as any store of a reference into a game object must be.
        var offset = (int)Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(productIdField);
        Il2CppInterop.Runtime.IL2CPP.il2cpp_gc_wbarrier_set_field(entry.Pointer, entry.Pointer + offset,
            Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp(id));
        return string.Equals(entry.ProductID, id, StringComparison.Ordinal);
    }
}

// The contract is built by the base game; only the product id, quantity and payment are changed, and
// only for a single-product order whose drug is ours.
[HarmonyPatch(typeof(Customer), nameof(Customer.TryGenerateContract))]
internal static class Patch_OrderChoiceContract
{
    private static void Prefix(out object? __state)
    {
        __state = null;
        // State stays null on failure, so End then clears the capture.
        try { __state = OrderChoice.Begin(); } catch (Exception e) { OrderChoice.Warn("contract start", e); }
    }

    // Runs ahead of other postfixes, so they are handed the contract with the substitution already made.
    [HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
    private static void Postfix(Customer __instance, ContractInfo __result, object? __state)
    {
        try { OrderChoice.Choose(__instance, __result); }
        catch (Exception e) { OrderChoice.Warn("pick", e); }
        finally { OrderChoice.End(__state); }
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.GetOrderableProductsWithQuantities))]
internal static class Patch_OrderChoiceCapture
{
    // After the other mods have had their say, so the list being offered is the one captured.
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>>? __result)
    {
        try { OrderChoice.CaptureList(__result); }
        catch (Exception e) { OrderChoice.Warn("orderable list", e); }
    }
}

[HarmonyPatch(typeof(CustomerData), nameof(CustomerData.GetOrderDays))]
internal static class Patch_OrderChoiceDays
{
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.GameTime.EDay>? days)
    {
        try { OrderChoice.CaptureDays(days); }
        catch (Exception e) { OrderChoice.Warn("order days", e); }
    }
}

[HarmonyPatch(typeof(CustomerData), nameof(CustomerData.GetAdjustedWeeklySpend))]
internal static class Patch_OrderChoiceWeekly
{
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(float __result) => OrderChoice.CaptureWeekly(__result);
}
