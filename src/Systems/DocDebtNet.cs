/*
 * Keeps Doc's supplier debt the same on every player's game. Tick does nothing until Setup has
 * registered the shared variable, retrying every two seconds. After that it runs at most every
 * half second, finds Doc, and splits on whether this game is the host. The host pushes the debt
 * through the supplier's own sync and writes it to the shared variable. A guest reads that value
 * and overwrites its local debt. Reset clears everything except the one-time warning flag.
 */
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;

namespace OpioidMod.Systems;

/// <summary>Shares what is owed to Doc from the host to the other players. The host writes the debt in cents, plus one so
/// that zero means nothing was written, whenever it changes and every few seconds; a guest takes its own copy from that.</summary>
internal static class DocDebtNet
{
    private const string Name = "opioidmod_doc_debt";
    /// <summary>
    /// The cap is $80,000.00, so cents + 1 always fits in an int.
    /// </summary>
    private const int MaxCents = 8000000;

    private static bool ready;
    private static bool warned;
    private static bool warnedNoHost;
    private static float nextSetup;
    private static float setupAt;
    private static float nextPoll;
    private static float nextHeartbeat;
    private static Supplier doc;
    /// <summary>
    /// Starting at int.MinValue means the host's first pass always writes, whatever the debt is.
    /// </summary>
    private static int published = int.MinValue;
    /// <summary>
    /// -1 can never equal clamped cents, so the host's first pass with an initialized supplier
    /// always syncs.
    /// </summary>
    private static int syncedCents = -1;

    public static void Reset()
    {
        // The warned flag is left alone, so Warn's single message stays used up across resets.
        ready = false;
        warnedNoHost = false;
        nextSetup = 0f;
        nextPoll = 0f;
        nextHeartbeat = 0f;
        published = int.MinValue;
        syncedCents = -1;
        doc = null;
    }

    public static void Tick()
    {
        if (!Setup()) return;
        var now = UnityEngine.Time.unscaledTime;
        // The half-second gate uses unscaled time, so changing Time.timeScale doesn't slow it
        // down.
        if (now < nextPoll) return;
        nextPoll = now + 0.5f;
        try
        {
            var supplier = Doc();
            if (OverdoseNet.IsHost)
            {
                if (supplier != null) HostTick(supplier, now);
            }
            else
            {
                // A guest reads even when Doc isn't found yet, so the no-host warning can still
                // fire.
                GuestTick(supplier, now);
            }
        }
        catch (System.Exception e)
        {
            Warn($"couldn't share Doc's debt ({e.Message}); other players may not see what's owed in his stash");
        }
    }

    private static void HostTick(Supplier supplier, float now)
    {
        var cents = System.Math.Clamp(UnityEngine.Mathf.RoundToInt(supplier.Debt * 100f), 0, MaxCents);
        // syncedCents only changes when the sync is actually sent. A server that isn't initialized
        // yet gets the same cents again on a later pass.
        if (cents != syncedCents && supplier.IsServerInitialized)
        {
            syncedCents = cents;
            supplier.sync___set_value__debt(supplier.Debt, true);
        }
        // A debt of $123.46 is written as 12347. A zero debt is written as 1, so a stored 0 can
        // only mean the host never wrote.
        var value = cents + 1;
        var heartbeat = now >= nextHeartbeat;
        if (heartbeat) nextHeartbeat = now + 5f;
        // The five-second heartbeat rewrites the value even when it hasn't changed.
        if (heartbeat || value != published)
        {
            published = value;
            OverdoseNet.Write(Name, value);
        }
    }

    private static void GuestTick(Supplier supplier, float now)
    {
        var value = OverdoseNet.Read(Name);
        if (value <= 0)
        {
            // Guests get a 30-second grace period after setup before concluding the host isn't
            // sharing.
            if (!warnedNoHost && now - setupAt > 30f)
            {
                warnedNoHost = true;
                Log.Warning("Multiplayer: the host's game isn't sharing Doc's debt (they need Opioid Mod 0.15.6 or newer), so his stash may show the wrong amount owed.");
            }
            return;
        }
        if (supplier == null) return;
        // Example: 12347 becomes 12346 cents, which is $123.46.
        var debt = System.Math.Clamp(value - 1, 0, MaxCents) / 100f;
        // The 0.004 tolerance is below half a cent, so a float difference left by the cents round
        // trip isn't rewritten.
        if (UnityEngine.Mathf.Abs(supplier._debt - debt) > 0.004f)
        {
            Log.Msg($"Doc's debt from the host: ${debt:0.00} (was ${supplier._debt:0.00} here).");
            supplier._debt = debt;
        }
    }

    private static bool Setup()
    {
        if (ready) return true;
        if (UnityEngine.Time.unscaledTime < nextSetup) return false;
        nextSetup = UnityEngine.Time.unscaledTime + 2f;
        try
        {
            var database = OverdoseNet.Database();
            // Returning false here leaves nextSetup set, so setup is tried again two seconds
            // later.
            if (database == null || database.VariableDict == null) return false;
            OverdoseNet.Ensure(database, Name);
            ready = true;
            setupAt = UnityEngine.Time.unscaledTime;
            return true;
        }
        catch (System.Exception e)
        {
            Warn($"couldn't set up the shared debt ({e.Message}); in multiplayer only the host may see what's owed in Doc's stash");
            return false;
        }
    }

    private static Supplier Doc()
    {
        // The cached supplier is reused until its native object has been collected, and is then
        // searched for again.
        if (doc != null && !doc.WasCollected) return doc;
        doc = null;
        var registry = NPCManager.NPCRegistry;
        if (registry == null) return null;
        for (var i = 0; i < registry.Count; i++)
        {
            var npc = registry[i];
            if (npc != null && npc.ID == "opioidmod_doc")
            {
                // TryCast gives null if the NPC isn't a Supplier. A null doc is searched for again
                // on the next call.
                doc = npc.TryCast<Supplier>();
                return doc;
            }
        }
        return null;
    }

    private static void Warn(string message)
    {
        if (warned) return;
        warned = true;
        Log.Warning($"Multiplayer: {message}.");
    }
}
