/*
 * Tracks per-customer opioid tolerance and adjusts the game's customer reactions around it.
 * Tolerance keeps one ToleranceEntry per NPC id, in the saveable table once ToleranceSave exists
 * and in a local fallback otherwise. Observe debounces and records doses, RecordDose passes each
 * dose on to preference, dependence, withdrawal and customer texts, and Tick advances decay,
 * withdrawal and recovery each frame on the server. Harmony postfixes scale product enjoyment and
 * offer success chance by preference, withdrawal and tolerance weakness, and hold back a
 * withdrawing customer's walk-up while the management clipboard or its station picker is open.
 * TextStyle gives each customer a fixed texting voice and dresses scripted lines in it; Observe
 * and Tick do nothing until Loaded sets the active flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Management;
using S1API.Internal.Abstraction;
using S1API.Saveables;
using UnityEngine;
using ManagementClipboard = Il2CppScheduleOne.Tools.ManagementClipboard;

namespace OpioidMod.Systems;

internal static class TextStyle
{
    /// <summary>
    /// Voice ids returned by VoiceOf and passed to Dress; Plain gets no opener, closer or
    /// lowercasing.
    /// </summary>
    public const int Plain = 0;
    public const int Casual = 1;
    public const int Chatty = 2;

    /// <summary>Stable subset pick by id, so a customer keeps one voice for the whole run.</summary>
    public static int VoiceOf(string npcId)
    {
        // FNV-1a over the id's chars; uint arithmetic wraps, so the same id always gives the same
        // voice across runs.
        uint h = 2166136261;
        foreach (char c in npcId)
        {
            h ^= c;
            h *= 16777619;
        }

        // Five buckets: 0 and 1 give Plain, 2 gives Casual, 3 and 4 give Chatty, so about two in
        // five customers are plain, one casual and two chatty.
        uint roll = h % 5;
        return roll <= 1 ? Plain : roll == 2 ? Casual : Chatty;
    }

    /// <summary>
    /// Dresses a scripted reply line in the customer's voice. Angry lines get no opener or closer.
    /// </summary>
    public static string Dress(string line, int voice, TextTone tone, System.Random rng)
    {
        if (line.Length == 0) return line;
        // Angry tone and Plain voice skip the additions, but a Casual angry line is still
        // lowercased at the end.
        if (tone != TextTone.Angry && voice != Plain)
        {
            // An opener or, failing that, the odd closer. Always before the lowercase pass.
            float openChance = voice == Chatty ? 0.4f : 0.3f;
            float closeChance = voice == Chatty ? 0.35f : 0.15f;
            string[] openers = tone == TextTone.Needy ? NeedyOpeners : FriendlyOpeners;
            string[] closers = tone == TextTone.Needy ? NeedyClosers : FriendlyClosers;
            // The opener roll is drawn before the greeting check, so a line starting with "Hey" or
            // "Sorry" uses up that roll and falls through to the closer roll instead of getting a
            // second greeting.
            if (rng.NextDouble() < openChance && !Greetings.Contains(FirstWord(line)))
                line = openers[rng.Next(openers.Length)] + " " + line;
            else if (rng.NextDouble() < closeChance)
            {
                string tag = closers[rng.Next(closers.Length)];
                // A closer is dropped when its first word already appears anywhere in the line (a
                // case-insensitive substring, so "later" inside a longer word also blocks
                // "Later.") or when the line trails off in an ellipsis.
                if (line.IndexOf(FirstWord(tag), StringComparison.OrdinalIgnoreCase) < 0
                    && !line.EndsWith("...", StringComparison.Ordinal))
                    line = line + " " + tag;
            }
        }

        // Lowercasing runs last so that added openers and closers are lowered too: for Casual,
        // "Hey. You around?" becomes "hey. you around?".
        return voice == Casual ? Lowercase(line) : line;
    }

    private static readonly string[] FriendlyOpeners = { "Hey.", "Yo.", "Hey, it's me.", "Quick one.", "Sup." };
    private static readonly string[] FriendlyClosers =
        { "Later.", "Hit me up.", "Just saying.", "Anyway." };
    private static readonly string[] NeedyOpeners =
        { "Hey.", "You around?", "Hey, you there?", "Sorry to bug you." };
    private static readonly string[] NeedyClosers =
        { "Please.", "Let me know.", "Text me back.", "Soon, yeah?" };

    /// <summary>
    /// Matched against FirstWord, which keeps letters only, so "Hey," and "hey" both count as
    /// greetings.
    /// </summary>
    private static readonly HashSet<string> Greetings = new(new[]
        { "hey", "hi", "hello", "yo", "sup", "sorry", "okay", "ok", "oh", "aaand", "you" },
        StringComparer.OrdinalIgnoreCase);

    private static string Lowercase(string line)
    {
        // Skip mostly-uppercase lines (shouting); lowering those destroys the signal.
        int upper = 0, letters = 0;
        foreach (char c in line)
            if (char.IsLetter(c)) { letters++; if (char.IsUpper(c)) upper++; }
        // Example: "GIVE IT" has 6 letters, all upper, and 12 > 6, so it is kept; "Hey you." has 1
        // upper, 2 > 6 fails, so it becomes "hey you".
        if (letters > 0 && upper * 2 > letters) return line;
        string result = line.ToLowerInvariant();
        // The texting voice drops a single terminal "."; an ellipsis stays.
        if (result.EndsWith(".", StringComparison.Ordinal) && !result.EndsWith("...", StringComparison.Ordinal))
            result = result.Substring(0, result.Length - 1);
        return result;
    }

    /// <summary>
    /// Returns the first run of letters after any leading non-letters: "...ok, fine" gives "ok" and
    /// "Hey, it's me." gives "Hey". It is empty when the line has no letters.
    /// </summary>
    private static string FirstWord(string line)
    {
        var sb = new StringBuilder();
        foreach (char c in line)
        {
            if (char.IsLetter(c)) sb.Append(c);
            else if (sb.Length > 0) break;
        }

        return sb.ToString();
    }
}

/// <summary>
/// Persists the customer table under the "opioidmod_tolerance" key; each construction replaces the
/// static Instance that Tolerance reads through.
/// </summary>
public sealed class ToleranceSave : Saveable
{
    internal static ToleranceSave Instance;

    [SaveableField("opioidmod_tolerance")]
    public Dictionary<string, ToleranceEntry> Customers = new();

    public ToleranceSave()
    {
        Instance = this;
    }
}

internal static class Tolerance
{
    /// <summary>
    /// False until Loaded runs and again after Reset; it gates Observe and Tick.
    /// </summary>
    private static bool active;
    internal static bool Quiet;

    /// <summary>
    /// Resolved on every access: the save's table once a ToleranceSave has been constructed,
    /// otherwise the in-memory fallback.
    /// </summary>
    private static Dictionary<string, ToleranceEntry> Table =>
        ToleranceSave.Instance?.Customers ?? fallback;

    private static readonly Dictionary<string, ToleranceEntry> fallback = new();
    /// <summary>
    /// Last counted dose time per npc id, in unscaled seconds, for Observe's two-second debounce.
    /// </summary>
    private static readonly Dictionary<string, float> recent = new();

    /// <summary>Fresh run: drop every record.</summary>
    public static void Reset()
    {
        // Clears whichever table is current and the fallback, so no records carry into the next
        // run; doses stop counting until Loaded sets active again.
        Table.Clear();
        fallback.Clear();
        recent.Clear();
        active = false;
    }

    /// <summary>Tolerance level for a customer; 0 when unknown.</summary>
    public static int LevelOf(string npcId)
    {
        return npcId == null || !Table.TryGetValue(npcId, out ToleranceEntry entry) ? 0 : entry.Level;
    }
    public static void RecordDose(Customer customer, string productId)
    {
        int strength = Opioids.Strength(productId);
        string npcId = customer.NPC?.ID;
        // Non-opioids and customers without an NPC id are dropped before any entry is created.
        if (strength <= 0 || npcId == null) return;

        ToleranceEntry entry;
        if (!Table.TryGetValue(npcId, out entry))
        {
            entry = new ToleranceEntry();
            Table[npcId] = entry;
        }

        OpioidPreference.RecordDose(customer, entry, productId); // before the counters move
        entry.LifetimeDoses++;
        entry.AbstinentSeconds = 0; // a dose breaks the recovery streak
        entry.WithdrawalNotified = false;

        // Dependence, withdrawal and the dose text run whether or not the Tolerance option is on;
        // only the points below depend on it.
        Dependence.RecordDose(customer, npcId, entry, productId);
        Withdrawal.Served(npcId, entry, customer.NPC?.FullName);
        // The text key uses the stage after Dependence.RecordDose has updated it.
        CustomerTexts.Offer(npcId, TextRules.DoseKey(Dependence.StageOf(npcId), entry.OpioidPreference), customer.NPC?.FullName, productId);

        if (!Cfg.Tolerance.Value) return;
        // AddDose returns true when this dose lifts the entry to a higher level; only then is the
        // step-up logged and texted.
        if (DependenceRules.AddDose(entry, strength, Opioids.ToleranceWeight(productId)))
        {
            Log.Msg($"{customer.NPC?.FullName ?? npcId}'s tolerance stepped up to {entry.Level}.");
            CustomerTexts.Offer(npcId, Refusal.SteppedUpKey(npcId, entry.Level),
                customer.NPC?.FullName);
        }
    }

    public static bool TryGet(string npcId, out ToleranceEntry entry)
    {
        entry = null;
        // A key stored with a null value counts as absent.
        return npcId != null && Table.TryGetValue(npcId, out entry) && entry != null;
    }

    /// <summary>Raw tolerance points (may be fractional); 0 when unknown.</summary>
    public static float PointsOf(string npcId)
    {
        return npcId == null || !Table.TryGetValue(npcId, out ToleranceEntry entry) ? 0f : entry.Points;
    }

    /// <summary>How weak a product feels to this customer; 0 when tolerance is off or the product is not an opioid.</summary>
    public static float WeaknessFor(Customer customer, string productId)
    {
        if (!Cfg.Tolerance.Value) return 0f;
        int strength = Opioids.Strength(productId);
        if (strength <= 0) return 0f;

        return DependenceRules.Weakness(PointsOf(customer.NPC?.ID), strength);
    }

    public static void Loaded()
    {
        // Only after this do Observe and Tick act on the restored table.
        active = true;
        foreach (ToleranceEntry entry in Table.Values)
        {
            if (entry == null) continue;
            // Upkeep on restored data: migrate, clamp preference, back-fill the told preference
            // tier once for entries saved without it, and keep StageReached from falling below the
            // stage that current dependence implies.
            DependenceRules.Migrate(entry);
            entry.OpioidPreference = PreferenceRules.Clamp(entry.OpioidPreference);
            if (!entry.PreferenceToldSet)
            {
                entry.PreferenceTold = PreferenceRules.Tier(entry.OpioidPreference);
                entry.PreferenceToldSet = true;
            }
            entry.StageReached = Math.Max(entry.StageReached, (int)DependenceRules.StageFor(entry.Dependence, Dependence.Limits()));
        }

        // Each system then logs its own summary of the restored state.
        Log.Msg($"Tolerance: restored {Table.Count} customer records.");
        CustomerTexts.Report();
        Dependence.Report(Table.Values);
        Demand.Report();
        Refusal.Report(Table.Values);
        OrderChoice.Report();
        Withdrawal.Report(Table.Values);
    }

    /// <summary>
    /// Records an opioid dose for a customer. Repeats for the same customer within two seconds are ignored.
    /// </summary>
    /// <param name="toleranceBeforeDose">Set to the customer's points BEFORE this dose was recorded, when the dose counted.</param>
    public static bool Observe(Customer customer, string id, out float toleranceBeforeDose)
    {
        toleranceBeforeDose = 0f;
        // Nothing counts before Loaded, only the server records, and non-opioids (strength 0) are
        // ignored.
        if (!active || !InstanceFinder.IsServer || Opioids.Strength(id) == 0) return false;
        string npcId = customer.NPC?.ID;
        if (npcId == null) return false;

        float now = UnityEngine.Time.unscaledTime;
        // Two-second debounce per customer in unscaled time, so game speed does not change it. The
        // stamp is set before the sample check, so a shown sample also starts the window.
        if (recent.TryGetValue(npcId, out float last) && now - last < 2.0f) return false;
        recent[npcId] = now;

        // A shown sample doesn't count as a dose.
        if (Practice.TakeShown(npcId, id)) return false;

        // Captured before RecordDose so that callers get the pre-dose points.
        toleranceBeforeDose = PointsOf(npcId);
        RecordDose(customer, id);
        Log.Msg($"Tolerance: recorded {id} dose for {npcId}; tolerance {PointsOf(npcId):0.00} of 2 " +
                         $"(level {LevelOf(npcId)}); {Dependence.Describe(npcId)}.");
        return true;
    }

    /// <summary>Per-frame decay and recovery, server only.</summary>
    public static void Tick()
    {
        if (!active || !InstanceFinder.IsServer) return;
        float dt = UnityEngine.Time.deltaTime;
        // Settings are read once per frame, not once per entry.
        Dependence.DecaySettings decay = Dependence.ReadDecaySettings();
        Withdrawal.Settings withdrawal = Withdrawal.ReadSettings();
        // Cfg.Number is given a default of 1800 with bounds 60 and 86400 for the recovery time.
        float recoverySeconds = Cfg.Number("ToleranceRecoverySeconds", 1800f, 60f, 86400f);
        foreach (KeyValuePair<string, ToleranceEntry> pair in Table)
        {
            ToleranceEntry entry = pair.Value;
            if (entry == null) continue;
            // For each entry, dependence decays first, then the withdrawal chain advances, then
            // tolerance recovers.
            Dependence.Decay(pair.Key, entry, dt, in decay);
            Withdrawal.Advance(pair.Key, entry, dt, in withdrawal);
            DependenceRules.Advance(entry, dt, recoverySeconds);
        }
    }
}

/// <summary>
/// Patches the overload that takes quality; the one-argument overload below shares Adjust, so both
/// give the same answer.
/// </summary>
[HarmonyPatch(typeof(Customer), nameof(Customer.GetProductEnjoyment),
    new[] { typeof(ProductDefinition), typeof(global::Il2CppScheduleOne.ItemFramework.EQuality) })]
internal static class Patch_ToleranceEnjoyment
{
    private static void Postfix(Customer __instance, ProductDefinition product, ref float __result)
    {
        Adjust(__instance, product, ref __result);
    }

    internal static void Adjust(Customer customer, ProductDefinition product, ref float enjoyment)
    {
        // While OfferLog.Bypass is set, the game's value passes through unchanged.
        if (OfferLog.Bypass) return;
        // Any exception is swallowed, leaving whatever adjustment had already been made.
        try
        {
            // Preference multiplies opioid appeal and clamps it to 0..1 before the weakness factor
            // applies.
            if (product != null && Opioids.Strength(product.ID) > 0)
                enjoyment = Mathf.Clamp01(enjoyment * OpioidPreference.Appeal(customer, false));

            float weakness = product != null ? Tolerance.WeaknessFor(customer, product.ID) : 0f;
            if (weakness > 0f)
            {
                // With the default floor of 0.45, weakness 1 multiplies enjoyment by 0.45 and
                // weakness 0.5 multiplies it by 0.725.
                float floor = Cfg.Number("WeakProductAppeal", 0.45f, 0f, 1f);
                // Graduated: at full weakness the product appeals at `floor` rather than vanishing.
                enjoyment *= Mathf.Lerp(1f, floor, weakness);
            }
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.GetProductEnjoyment), new[] { typeof(ProductDefinition) })]
internal static class Patch_ToleranceEnjoymentOrders
{
    private static void Postfix(Customer __instance, ProductDefinition product, ref float __result)
    {
        Patch_ToleranceEnjoyment.Adjust(__instance, product, ref __result);
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.GetOfferSuccessChance))]
internal static class Patch_ToleranceOffer
{
    private static void Postfix(Customer __instance, Il2CppSystem.Collections.Generic.List<ItemInstance> items, ref float __result)
    {
        if (OfferLog.Bypass) return;
        try
        {
            // Inputs are logged before any change, so the log holds the game's own chance.
            OfferLog.Inputs(__instance, __result);
            if (items == null) return;

            // Preference scales the chance once when the offer holds any opioid.
            for (int i = 0; i < items.Count; i++)
            {
                if (Opioids.Strength(items[i]?.ID) <= 0) continue;
                __result = Mathf.Clamp01(__result * OpioidPreference.Appeal(__instance, true));
                break;
            }

            // Withdrawing customers are more willing to take an opioid offer.
            int withdrawalStep = Withdrawal.StepOf(__instance.NPC?.ID);
            // The boost result is capped at 1; StepOf is 0 when withdrawal is off, so no boost
            // applies then.
            if (withdrawalStep > 0 && Demand.HasOpioid(items))
                __result = Math.Min(1f, __result * WithdrawalRules.OfferBoost(withdrawalStep));

            // Tolerance-weak stock is something they want less.
            float weakness = 0f;
            // The weakest-feeling item sets the penalty for the whole offer.
            for (int i = 0; i < items.Count; i++)
                weakness = Math.Max(weakness, Tolerance.WeaknessFor(__instance, items[i]?.ID));
            if (weakness > 0f)
            {
                // The offer floor is 0.20 above the enjoyment floor, capped at 1. At the default
                // it is 0.65, so a fully weak item cuts the chance to 65% of its value.
                float floor = Math.Min(1f, Cfg.Number("WeakProductAppeal", 0.45f, 0f, 1f) + 0.20f);
                __result = __result * Mathf.Lerp(1f, floor, weakness);
            }
        }
        catch { }
    }
}

internal static class WalkUpWait
{
    /// <summary>
    /// Ids of withdrawing customers currently held back; used so that the start and the end of a
    /// wait each log once.
    /// </summary>
    private static readonly HashSet<string> waiting = new();
    /// <summary>
    /// Station pickers found in loaded scenes, cached and refreshed by Selectors.
    /// </summary>
    private static ObjectSelector[] selectors = Array.Empty<ObjectSelector>();
    private static float nextScan;
    /// <summary>
    /// Not cleared by Reset, so a failed lookup is warned about only once per session.
    /// </summary>
    private static bool warned;

    public static void Reset()
    {
        waiting.Clear();
        selectors = Array.Empty<ObjectSelector>();
        nextScan = 0f;
    }

    /// <summary>Postfix on the product walk-up's admission gate.</summary>
    public static void After(RequestProductBehaviour behaviour, ref bool result)
    {
        // Only admissions the game already granted are checked; a refused walk-up stays refused.
        if (!result) return;
        Il2CppScheduleOne.NPCs.NPC npc = behaviour.Npc;
        string id = npc?.ID;
        // Customers who are not in withdrawal are never held back.
        if (npc == null || string.IsNullOrEmpty(id) || !InWithdrawal(id)) return;

        string busy = Busy();
        if (busy == null)
        {
            if (waiting.Remove(id)) Log.Msg("Withdrawal: " + npc.FullName + " stops waiting; you're off the clipboard.");
            return;
        }

        // Refusing admission holds the walk-up; once Busy returns null, the next admitted check
        // clears the id from waiting.
        result = false;
        if (waiting.Add(id)) Log.Msg($"Withdrawal: {npc.FullName} waits for you to finish {busy} before asking for anything.");
    }

    /// <summary>What the player is busy with on the clipboard, or null when free.</summary>
    private static string Busy()
    {
        ManagementClipboard clipboard = Singleton<ManagementClipboard>.Instance;
        if (clipboard != null && clipboard.IsOpen) return "with the clipboard";
        foreach (ObjectSelector selector in Selectors())
            if (selector != null && selector.IsOpen) return "picking on the clipboard";
        return null;
    }

    private static ObjectSelector[] Selectors()
    {
        bool needRescan = selectors.Length == 0;
        // Stops at the first destroyed picker (Unity null), which forces a rescan; the increment
        // sets needRescan before advancing i.
        for (int i = 0; i < selectors.Length && !needRescan; needRescan = selectors[i] == null, i++) { }
        // Rescans are throttled to one every 5 seconds of unscaled time, even while the cache
        // stays empty.
        if (needRescan && UnityEngine.Time.unscaledTime >= nextScan)
        {
            nextScan = UnityEngine.Time.unscaledTime + 5f;
            try
            {
                List<ObjectSelector> found = new();
                var all = Resources.FindObjectsOfTypeAll<ObjectSelector>();
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].gameObject.scene.IsValid()) found.Add(all[i]);
                selectors = found.ToArray();
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    Log.Warning("Withdrawal: couldn't find the clipboard's station picker (" +
                                e.Message + "); walk-ups only wait for the clipboard itself.");
                }

                // An empty cache forces another attempt once the 5-second throttle has passed.
                selectors = Array.Empty<ObjectSelector>();
            }
        }

        return selectors;
    }

    private static bool InWithdrawal(string id)
    {
        // Counts either the locally recorded chain step or the one that WithdrawalNet reports for
        // the id.
        return Withdrawal.StepOf(id) > 0 ||
               WithdrawalNet.StepOf(id, out _) > 0;
    }
}

/// <summary>Admission gate: a withdrawing customer's product walk-up waits while the clipboard or its station picker is open.</summary>
[HarmonyPatch(typeof(RequestProductBehaviour), "CanStartDialogue")]
internal static class Patch_WalkUpWait
{
    /// <summary>
    /// Separate from WalkUpWait's flag, so this failure warns once on its own.
    /// </summary>
    private static bool warned;

    private static void Postfix(RequestProductBehaviour __instance, ref bool __result)
    {
        // An exception leaves __result as it stood when the throw happened and is warned about
        // once.
        try { WalkUpWait.After(__instance, ref __result); }
        catch (Exception e)
        {
            if (!warned)
            {
                warned = true;
                Log.Warning("Withdrawal: walk-up wait check failed (" + e.Message + ").");
            }
        }
    }
}
