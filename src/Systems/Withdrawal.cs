using System;
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using OpioidMod.Effects;

namespace OpioidMod.Systems;

/// <summary>
/// Customer withdrawal: once a dependent customer goes without a dose long enough, the chain
/// steps up, costs relationship, sends texts, makes them ask for deals, come looking for the
/// player and, at the worst step, take a swing. A dose ends it; getting through it alone
/// lowers their dependence.
/// </summary>
internal static class Withdrawal
{
    private const float CheckEverySeconds = 2f;
    /// <summary>
    /// Per-customer cooldown in unscaled seconds between walk-up requests.
    /// </summary>
    private const float LookForYouSeconds = 120f;  // retry interval between searches
    private const float LookForYouRange = 40f;     // the player must be this close for a search
    private const float SwingRange = 2.5f;
    private const float SwingChance = 0.10f;       // per check while close
    private const float SwingCooldownSeconds = 90f;
    /// <summary>
    /// Owed relationship below this stays owed while withdrawal continues.
    /// </summary>
    private const float RelationshipStep = 0.05f;  // smallest owed relationship loss that is charged

    /// <summary>Needs the dependence system; <c>CustomerWithdrawals</c> is the off switch.</summary>
    public static bool On => Cfg.Withdrawals.Value && Dependence.On;

    // ---- state reads -------------------------------------

    /// <summary>Current chain step: 0 none, higher = worse.</summary>
    public static int StepOf(string npcId)
    {
        return On && Tolerance.TryGet(npcId, out ToleranceEntry entry) ? Math.Max(0, entry.WithdrawalStep) : 0;
    }

    /// <summary>Offer-time premium for an opioid order: 0.25 at the default multiplier (25%), 0 unless withdrawing.</summary>
    public static float Surge(Customer customer)
    {
        // Default 25 gives 0.25; the setting is clamped to 0..200 percent.
        return StepOf(customer?.NPC?.ID) <= 0 ? 0f : Cfg.Number("WithdrawalSurgePremium", 25f, 0f, 200f) / 100f;
    }

    public static Settings ReadSettings() => new(On);

    /// <summary>Preference reads for one Tolerance.Tick.</summary>
    public readonly struct Settings
    {
        public readonly bool On;
        public readonly WithdrawalTimes Times;
        public readonly StageLimits Limits;
        public readonly float RelationshipPerDay;

        public Settings(bool on)
        {
            On = on;
            // With withdrawal off the config is not read and defaults fill in.
            Times = on
                ? new WithdrawalTimes(Cfg.Number("WithdrawalOnsetDaysHooked", 2.5f, 0.05f, 30f),
                    Cfg.Number("WithdrawalOnsetDaysDependent", 1.5f, 0.05f, 30f),
                    Cfg.Number("WithdrawalStepDays", 1f, 0.05f, 30f))
                : WithdrawalTimes.Default;
            Limits = on ? Dependence.Limits() : StageLimits.Default;
            RelationshipPerDay = on ? Cfg.Number("WithdrawalRelationshipPerDay", 0.5f, 0f, 5f) : 0f;
        }
    }

    public static void Reset()
    {
        nextCheck = 0f;
        // Leftover owed relationship from a previous run must not be charged to a new one.
        relationshipDue.Clear();
        lookedFor.Clear();
        swung.Clear();
    }

    private static void Warn(string where, Exception e)
    {
        if (warned.Add(where)) Log.Warning($"Withdrawal: {where}: {e.Message}");
    }

    // ---- server side: per-frame clock (driven from Tolerance.Tick) ---------------------------------

    public static void Advance(string npcId, ToleranceEntry entry, float dt, in Settings settings)
    {
        if (!settings.On) return;

        DependenceStage stage = DependenceRules.StageFor(entry.Dependence, settings.Limits);
        WithdrawalEvent happened = WithdrawalRules.Advance(entry, dt, stage, in settings.Times);

        // Relationship loss accrues while withdrawing and is charged later in Check.
        float toll = WithdrawalRules.RelationshipLoss(entry.WithdrawalStep, dt, settings.RelationshipPerDay);
        // Owed loss keeps building every frame; Check pays it off on its 2-second cadence.
        if (toll > 0f) relationshipDue[npcId] = Due(npcId) + toll;

        if (happened == WithdrawalEvent.None) return;
        try { Handle(npcId, entry, happened, in settings); }
        catch (Exception e) { Warn("step", e); }
    }

    // Relationship loss is owed and charged in bites of at least RelationshipStep.
    private static readonly Dictionary<string, float> relationshipDue = new();

    private static float Due(string npcId) => relationshipDue.TryGetValue(npcId, out float due) ? due : 0f;

    private static void Handle(string npcId, ToleranceEntry entry, WithdrawalEvent happened, in Settings settings)
    {
        Customer customer = Find(npcId);
        string name = customer?.NPC?.FullName ?? npcId;
        // Cast from the stage stored when withdrawal began, not the current one.
        DependenceStage stageWas = (DependenceStage)entry.WithdrawalFrom;

        if (happened == WithdrawalEvent.Ended)
        {
            // Getting through it alone lowers their dependence.
            float before = entry.Dependence;
            entry.Dependence = WithdrawalRules.DroppedScore(before, stageWas, settings.Limits);
            // Getting through it alone also costs a lump of relationship, default 0.5, paid by the
            // next Check.
            relationshipDue[npcId] = Due(npcId) + Cfg.Number("WithdrawalEndRelationship", 0.50f, 0f, 5f);
            DependenceStage after = DependenceRules.StageFor(entry.Dependence, settings.Limits);
            Log.Msg($"Withdrawal: {name} got through it without you. Dependence {before:0} -> " +
                    $"{entry.Dependence:0} ({after}); they're angry with you.");
            CustomerTexts.Cancel(npcId, TextMoment.WithdrawalStep);
            CustomerTexts.Offer(npcId, TextRules.WithdrawalEndKey(stageWas), name);
            lookedFor.Remove(npcId); // nothing left to look for
            return;
        }

        int step = entry.WithdrawalStep;
        Log.Msg($"Withdrawal: {name} ({stageWas}) is {WithdrawalRules.Name(step)}, " +
                $"{entry.SinceDoseSeconds / DependenceRules.DaySeconds:0.0} days without a dose.");
        CustomerTexts.Offer(npcId, TextRules.WithdrawalKey(step, stageWas), name);
        // Step 2 starts the walk-up searches, so the search cooldown is reset to let the first one
        // happen at once.
        if (step >= WithdrawalRules.Agitated) lookedFor.Remove(npcId);
        // Only steps 1 and 2 ask for a deal; at step 3 they come looking or swing instead.
        if (customer != null && step <= WithdrawalRules.Agitated) AskForDeal(customer, name);
    }

    /// <summary>Ask for a deal. A contract that cannot start is not an error.</summary>
    private static void AskForDeal(Customer customer, string name)
    {
        // No new offer while one is pending, a contract is running or a delivery is awaited.
        if (customer.OfferedContractInfo != null || customer.CurrentContract != null || customer.IsAwaitingDelivery) return;
        customer.ForceDealOffer();
        // Rechecked after ForceDealOffer, since the call can fail to produce an offer without
        // throwing.
        Log.Msg(customer.OfferedContractInfo != null || customer.CurrentContract != null
            ? $"Withdrawal: {name} asked for a deal."
            : $"Withdrawal: {name} wanted a deal but nothing on offer suits them.");
    }

    /// <summary>A dose ends the withdrawal.</summary>
    public static void Served(string npcId, ToleranceEntry entry, string name)
    {
        int wasStep = WithdrawalRules.Served(entry);
        lookedFor.Remove(npcId);
        // Search cooldown is reset even when no withdrawal was running.
        if (wasStep == 0 || !On) return;
        Log.Msg($"Withdrawal: {name ?? npcId} was {WithdrawalRules.Name(wasStep)} and got a dose; it's over.");
        CustomerTexts.Cancel(npcId, TextMoment.WithdrawalStep);
        CustomerTexts.Offer(npcId, TextRules.ReliefKey(wasStep), name);
    }

    // ---- server side: consequences over the customer list -------------------------------------------

    private static float nextCheck;

    // Last search and last swing time per npcId.
    private static readonly Dictionary<string, float> lookedFor = new();
    private static readonly Dictionary<string, float> swung = new();

    /// <summary>Throttled check of every unlocked customer, server only.</summary>
    public static void Tick()
    {
        if (!On || UnityEngine.Time.unscaledTime < nextCheck || !InstanceFinder.IsServer) return;
        float now = UnityEngine.Time.unscaledTime;
        // The next check time is set before the loop, so an exception in one customer does not
        // cause a rerun next frame.
        nextCheck = now + CheckEverySeconds;

        Il2CppSystem.Collections.Generic.List<Customer> unlocked = Customer.UnlockedCustomers;
        if (unlocked == null) return;
        for (int i = 0; i < unlocked.Count; i++)
        {
            Customer customer = unlocked[i];
            NPC npc = customer?.NPC;
            string id = npc?.ID;
            if (customer == null || npc == null || id == null) continue;
            try { Check(customer, npc, id, now); }
            catch (Exception e) { Warn("customer check", e); }
        }
    }

    /// <summary>
    /// Charges owed relationship, keeps withdrawing customers tracked, and from step 2 on
    /// raises their addiction, sends them looking for the player and, at step 3, may swing.
    /// </summary>
    private static void Check(Customer customer, NPC npc, string id, float now)
    {
        // Owed toll: pay it even if the chain ended the same moment it was earned.
        float due = Due(id);
        int step = StepOf(id);
        // Small remainders are charged at once when the chain is over, so none is left stranded
        // below the threshold.
        if (due >= RelationshipStep || (due > 0 && step == 0))
        {
            relationshipDue.Remove(id);
            npc.RelationData?.ChangeRelationship(-due, true);
        }
        if (step == 0) return;

        NpcEffects.Track(npc);

        if (step < WithdrawalRules.Agitated) return;

        // From step 2 addiction is held at no less than 0.9 while the step lasts.
        if (customer.CurrentAddiction < 0.9f) customer.CurrentAddiction = 0.9f;

        LookForYou(customer, npc, id, now);
        if (step >= WithdrawalRules.Crazy && Cfg.WithdrawalAggression.Value) MaybeSwing(customer, npc, id, now);
    }

    private static void LookForYou(Customer customer, NPC npc, string id, float now)
    {
        // The cooldown stamp is only written on an actual request, so failed precondition checks
        // retry on the next 2-second check.
        if (lookedFor.TryGetValue(id, out float last) && now - last < LookForYouSeconds) return;

        var behaviour = npc.Behaviour;
        if (behaviour?.RequestProductBehaviour == null) return;
        if (behaviour.RequestProductBehaviour.Enabled) return;
        if (behaviour.CombatBehaviour != null && behaviour.CombatBehaviour.Enabled) return;
        if (!npc.IsConscious || Overdoses.IsOverdosing(npc)) return;
        if (customer.CurrentContract != null || customer.IsAwaitingDelivery) return;

        // Only players within 40 m are sought; farther ones are ignored.
        Player target = Closest(npc.transform.position, out float distance);
        if (target == null || distance > LookForYouRange) return;

        Il2CppSystem.Collections.Generic.List<ProductDefinition> orderable = customer.GetOrderableProducts(null);
        // Without anything orderable a request would have nothing to ask for, so the search is
        // skipped.
        if (orderable == null || orderable.Count == 0) return;

        lookedFor[id] = now;
        customer.RequestProduct(target);
        Log.Msg($"Withdrawal: {npc.FullName} came looking for you ({distance:0} m away).");
    }

    private static void MaybeSwing(Customer customer, NPC npc, string id, float now)
    {
        if (swung.TryGetValue(id, out float last) && now - last < SwingCooldownSeconds) return;

        NPCBehaviour behaviour = npc.Behaviour;
        CombatBehaviour combat = behaviour?.CombatBehaviour;
        if (combat == null || combat.Enabled) return;                                       // mid-fight: don't interrupt
        if (behaviour?.RequestProductBehaviour != null && behaviour.RequestProductBehaviour.Enabled) return; // mid-hail
        if (!npc.IsConscious || Overdoses.IsOverdosing(npc)) return;
        if (npc.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress) return;
        if (customer.CurrentContract != null || customer.IsAwaitingDelivery || customer.OfferedContractInfo != null) return;

        Player target = Closest(npc.transform.position, out float distance);
        // A roll per 2-second check within 2.5 m, 10% each, with a 90-second cooldown after a
        // swing.
        if (target == null || distance > SwingRange || UnityEngine.Random.value > SwingChance) return;

        const string swingLine = "GIVE IT TO ME!";
        // The cooldown is stamped before combat starts, so a throwing call still counts as a
        // swing.
        swung[id] = now;
        npc.ShowWorldSpaceDialogue(swingLine, 3f);
        combat.SetTargetAndEnable_Server(target.NetworkObject);
        Log.Msg($"Withdrawal: {npc.FullName} lost it and took a swing at you.");
    }

    /// <summary>Nearest player who is on foot, awake, free and alive.</summary>
    private static Player Closest(UnityEngine.Vector3 position, out float distance)
    {
        distance = float.MaxValue;
        Player best = null;
        var players = Player.PlayerList;
        if (players == null) return null;
        for (int i = 0; i < players.Count; i++)
        {
            Player player = players[i];
            if (player == null || player.IsInVehicle || player.IsSleeping || player.IsArrested ||
                player.IsUnconscious || player.IsTased || player.Health == null || !player.Health.IsAlive) continue;
            float d = UnityEngine.Vector3.Distance(position, player.transform.position);
            if (d < distance) { distance = d; best = player; }
        }

        return best;
    }

    private static Customer Find(string npcId)
    {
        var list = Customer.UnlockedCustomers;
        if (list == null) return null;
        for (int i = 0; i < list.Count; i++)
            if (list[i]?.NPC?.ID == npcId) return list[i];
        return null;
    }

    public static void Report(IEnumerable<ToleranceEntry> entries)
    {
        if (!On)
        {
            Log.Msg("Withdrawal: off (CustomerWithdrawals or DependenceSystem).");
            return;
        }

        int[] byStep = new int[4];
        int over = 0;
        foreach (ToleranceEntry entry in entries)
        {
            if (entry == null) continue;
            // Steps above 3 are counted as 3 and negative ones as 0.
            byStep[Math.Clamp(entry.WithdrawalStep, 0, WithdrawalRules.Crazy)]++;
            if (entry.WithdrawalOver) over++;
        }

        WithdrawalTimes times = ReadSettings().Times;
        Log.Msg($"Withdrawal: {byStep[1]} rough, {byStep[2]} agitated, {byStep[3]} crazy; {over} got through one without you. " +
                $"Starts after {times.OnsetHooked / DependenceRules.DaySeconds:0.#} days (Hooked) or {times.OnsetDependent / DependenceRules.DaySeconds:0.#} (Dependent); " +
                $"steps of {times.Step / DependenceRules.DaySeconds:0.#} days; swings {(Cfg.WithdrawalAggression.Value ? "on" : "off")}.");
    }

    private static readonly HashSet<string> warned = new();
}
