using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using S1API.Entities;
using S1API.Messaging;
using S1API.Saveables;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;

namespace OpioidMod.Systems;

/// <summary>
/// Customers texting the player about opioids. A line is picked from a pool and queued with a
/// delay, then sent through the customer's own conversation. A 0.0–3.0 frequency multiplies
/// every pool's trigger chance.
/// </summary>
internal static class CustomerTexts
{
    /// Real seconds between two sent texts.
    private const float SendSpacingSeconds = 4f;

    /// The frequency scales every pool's trigger chance: 1.0 is the listed one, 2.0 doubles it
    /// (capped at certainty), 0 turns customer texts off.
    private static float Frequency => Cfg.Number("CustomerTextFrequency", 1f, 0f, 3f);

    /// In-game minutes one customer stays quiet after a text, set in hours.
    private static float CustomerGap => Cfg.Number("CustomerTextGapHours", 8f, 0f, 72f)
        * 1440f / 24f;

    /// Texts sent this session, shown by the console's report.
    private static int sent;

    /// Texts declined this session (failed roll or cooldown), also for the report.
    private static int skipped;

    /// Forgets the previous run's queue, cooldowns and count.
    public static void Reset()
    {
        pending.Clear();
        book.Clear();
        gate.Clear();
        lastSend = float.MinValue;
        sent = 0;
        skipped = 0;
    }

    /// <summary>
    /// Considers a pooled text for this customer: a roll, then a place in the queue. Returns
    /// whether one is queued.
    /// </summary>
    /// <remarks>
    /// The text is written now; `Tick` sends it when its delay has passed and the spacing
    /// allows. It returns false when the customer is quiet, on a client, when the pool is
    /// unknown, or when the roll fails.
    /// </remarks>
    public static bool Offer(string npcId, string key, string? name = null, string? drugId = null, int wanted = 0)
    {
        // Empty keys are refused before any work; npcId null also guards the dictionary lookups
        // below.
        if (npcId == null || key.Length == 0 || Tolerance.Quiet)
        {
            return false;
        }

        try
        {
            if (!InstanceFinder.IsServer)
            {
                return false;
            }

            if (!TextRules.TryPool(key, out var pool))
            {
                Warn("pool " + key, $"no text pool called {key}");
                return false;
            }

            var frequency = Frequency;
            if (frequency <= 0f)
            {
                return false;
            }

            var now = UnityEngine.Time.time;

            // Chance times frequency, capped at 1: a 0.4 chance at frequency 3 gives 1.2, so the
            // text always fires.
            var wants = rng.NextDouble() < Math.Min(1f, pool.Chance * frequency);

            // One line per customer at a time: a waiting line yields only to one from a later
            // moment.
            if (pending.TryGetValue(npcId, out var waiting))
            {
                // A line already waiting is replaced only by a later moment that also passed its
                // roll; the original Due time is kept, and the gate and skipped count are left
                // untouched.
                if (pool.Moment <= waiting.Moment || !wants)
                {
                    return false;
                }

                Fill(waiting, pool, key, npcId, name, drugId, wanted);
                return true;
            }

            // The cooldown gate is checked only for a new line; a replacement above has already
            // been counted against it.
            if (!wants || !gate.Allows(npcId, pool.Priority, now, CustomerGap))
            {
                skipped++;
                return false;
            }

            // The cooldown starts when the text is queued, not when it is sent, so a queued line
            // already silences further offers.
            gate.Sent(npcId, now);
            var text = new Pending { Due = now + Delay(pool) };
            Fill(text, pool, key, npcId, name, drugId, wanted);
            pending[npcId] = text;
            return true;
        }
        catch (Exception ex)
        {
            Warn("offer", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Drops a customer's waiting line if its moment is one of those given.
    /// </summary>
    public static void Cancel(string npcId, params TextMoment[] moments)
    {
        // An empty moments list never matches, so it cancels nothing.
        if (pending.TryGetValue(npcId, out var waiting) && Array.IndexOf(moments, waiting.Moment) >= 0)
        {
            pending.Remove(npcId);
        }
    }

    /// <summary>
    /// Picks a line from the pool, fills its slots and dresses it for whoever is sending it.
    /// </summary>
    private static void Fill(Pending text, TextPool pool, string key, string npcId,
        string? name, string? drugId, int wanted)
    {
        var line = TextStyle.Dress(
            TextRules.Fill(
                book.Pick(key, npcId, rng),
                TextRules.DrugWord(drugId),
                TextRules.WantWord(wanted),
                "Dr. Okoro"),
            TextStyle.VoiceOf(npcId), pool.Tone, rng);
        text.Key = key;
        text.Moment = pool.Moment;
        text.Line = line;
        // A null name keeps the one the replaced line had, so the log still names the sender.
        text.Name = name ?? text.Name;
    }

    /// <summary>
    /// How long a text waits before it is sent: counteroffers answer the player quickly,
    /// lower priorities take their time.
    /// </summary>
    private static float Delay(TextPool pool)
    {
        // Counteroffers answer in 2–6 s whatever their priority; otherwise Normal waits 5–30 s,
        // High 2–10 s and every other priority 15–75 s.
        var (min, max) = pool.Moment == TextMoment.Counteroffer ? (2f, 6f)
            : pool.Priority switch
            {
                TextPriority.Normal => (5f, 30f),
                TextPriority.High => (2f, 10f),
                _ => (15f, 75f),
            };
        // Uniform in the range: with (5, 30) and a roll of 0.5, the delay is 5 + 0.5 × 25 = 17.5
        // s.
        return min + (float)rng.NextDouble() * (max - min);
    }

    /// <summary>
    /// Sends the waiting text that is due, at most one every few seconds, earliest due first.
    /// </summary>
    public static void Tick()
    {
        if (pending.Count == 0)
        {
            return;
        }

        var now = UnityEngine.Time.time;
        // The second test lets a send through when time has gone backwards, as after a reload,
        // rather than stalling for the spacing.
        if (now - lastSend < SendSpacingSeconds && now >= lastSend)
        {
            return;
        }

        string? due = null;
        float earliest = float.MaxValue;
        foreach (var item in pending)
        {
            if (item.Value.Due <= now && item.Value.Due < earliest)
            {
                due = item.Key;
                earliest = item.Value.Due;
            }
        }

        if (due == null)
        {
            return;
        }

        var text = pending[due];
        // Removed and spaced before sending, so a failed send drops the line instead of retrying
        // it every frame.
        pending.Remove(due);
        lastSend = now;

        if (Send(due, text.Line))
        {
            sent++;
            Log.Msg($"Texts: {text.Name ?? due} texted you ({text.Key}): \"{text.Line}\" [{sent} sent, {skipped} skipped this session]");
        }
    }

    /// <summary>
    /// Sends through the customer's own conversation; false when there is no such unlocked NPC
    /// any more.
    /// </summary>
    private static bool Send(string npcId, string message)
    {
        try
        {
            // Matched by ID among all NPCs; a locked customer is not texted.
            var npc = NPC.All.FirstOrDefault(n => n.ID == npcId);
            if (npc == null || !npc.Relationship.IsUnlocked)
            {
                return false;
            }

            npc.SendTextMessage(message, null, 1f, true);
            return true;
        }
        catch (Exception ex)
        {
            Warn("send", $"couldn't send a customer's text: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Each kind of failure logs once rather than once per text.
    /// </summary>
    private static void Warn(string where, string message)
    {
        // Keyed by kind of failure, so each one warns once per process; Reset does not clear this
        // set.
        if (warned.Add(where))
        {
            Log.Warning("Texts: " + message);
        }
    }

    /// <summary>
    /// Logs the pool and frequency status.
    /// </summary>
    public static void Report()
    {
        var frequency = Frequency;
        var status = frequency <= 0f
            ? "Texts: customer texts are off (CustomerTextFrequency 0)."
            : $"Texts: {TextRules.Pools.Count} pools, {TextRules.Pools.Values.Sum(p => p.Lines.Length)} lines; odds x{frequency:0.##}; " +
              $"a customer stays quiet {CustomerGap / 60f:0.#} in-game hours after texting.";
        Log.Msg(status);
    }

    private static readonly TextBook book = new();

    private static readonly TextGate gate = new();

    private static readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);

    private static readonly Random rng = new();

    private static readonly HashSet<string> warned = new();

    private static float lastSend = float.MinValue;

    private sealed class Pending
    {
        public string Key = string.Empty;

        public TextMoment Moment;

        public string? Name;

        public string Line = string.Empty;

        public float Due;
    }
}
