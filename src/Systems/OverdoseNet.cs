/*
 * Shares overdose alerts and Narcan use between the host and guests by reading and writing number
 * variables in the game's networked variable database. The host writes hashes of overdosing NPC
 * IDs into six slot variables and polls one request variable. A guest writes a target's hash into
 * the request, and the host replies with the negated hash after a revive or with 0 otherwise.
 * GuestTick turns that reply, or a timeout, into an Answer. Setup creates the variables lazily,
 * and both ticks do nothing until it succeeds. Reset clears the per-session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Variables;
using UnityEngine;
using static Il2CppScheduleOne.Variables.VariableDatabase;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using NPCManager = Il2CppScheduleOne.NPCs.NPCManager;

namespace OpioidMod.Systems;

internal static class OverdoseNet
{
    /// <summary>
    /// Number of slot variables, so at most six overdoses are visible to guests at once; any
    /// further cases wait in HostTick until a slot frees.
    /// </summary>
    public const int Slots = 6;

    private const string SlotName = "opioidmod_od";
    private const string RequestName = "opioidmod_narcan";

    private static bool ready;
    private static bool warned;
    private static float nextSetup;
    private static float nextPoll;
    private static float nextRepublish;
    /// <summary>
    /// A value of -1 means no answer is waiting to be cleared; otherwise it is the unscaled time at
    /// which HostTick sets the request back to 0.
    /// </summary>
    private static float clearAnswerAt = -1f;

    /// <summary>
    /// The host's record of the hash last written to each slot, with 0 for empty; comparing against
    /// it means unchanged slots are not rewritten.
    /// </summary>
    private static readonly int[] published = new int[Slots];
    /// <summary>
    /// A cache from hash to NPC, rebuilt as a whole by Find whenever a lookup misses.
    /// </summary>
    private static readonly Dictionary<int, NPC> byHash = new();
    /// <summary>
    /// Reused on every HostTick so that no list is allocated per call.
    /// </summary>
    private static readonly List<int> wantedScratch = new();

    /// <summary>
    /// The guest's copy of the hashes currently in the slots, refilled on each poll.
    /// </summary>
    private static readonly List<int> remote = new();
    /// <summary>
    /// Hashes already announced to this guest; an entry is dropped once its hash leaves the slots,
    /// so a later overdose by the same person is announced again.
    /// </summary>
    private static readonly HashSet<int> announced = new();

    /// <summary>
    /// Hash of this guest's outstanding request, or 0 when none is out; Waiting and GuestTick
    /// depend on it.
    /// </summary>
    private static int pending;
    private static float pendingSince;
    private static bool hostHeard;
    private static bool relayWarned;

    public enum Answer { None, Revived, Failed, NotHeard }

    /// <summary>
    /// If the network query throws, the code acts as host.
    /// </summary>
    public static bool IsHost
    {
        get
        {
            try { return InstanceFinder.IsServer; }
            catch { return true; }
        }
    }

    /// <summary>
    /// The warned and relayWarned flags are left set, so each of those warnings still appears at
    /// most once per run.
    /// </summary>
    public static void Reset()
    {
        ready = false;
        nextSetup = 0f;
        pending = 0;
        hostHeard = false;
        clearAnswerAt = -1f;
        Array.Clear(published, 0, published.Length);
        byHash.Clear();
        remote.Clear();
        announced.Clear();
    }

    /// <summary>
    /// Maps an NPC ID to a number from 1 to 8388607, ignoring case; 0 is kept for "empty slot" and
    /// "no request", and negative values for the host's answers.
    /// </summary>
    public static int Hash(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return 0;
        }

        // Each lowercased character is xored in and the result multiplied, wrapping in uint
        // arithmetic.
        uint h = 2166136261;
        string lower = id.ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++)
        {
            h = (h ^ lower[i]) * 16777619;
        }

        // Xoring in the high bits and keeping 23 bits keeps the value small enough to pass exactly
        // through the float variables. For example, h = 0x00800001 gives 0x00800001 ^ 1 =
        // 0x00800000, which masks to 0 and so returns 1.
        int folded = ((int)h ^ (int)(h >> 23)) & 0x7FFFFF;
        return folded == 0 ? 1 : folded;
    }

    /// <summary>
    /// Used on guests, where remote holds the hashes the host is publishing.
    /// </summary>
    public static bool IsRemoteCase(NPC npc)
    {
        if (npc == null || remote.Count == 0)
        {
            return false;
        }

        try
        {
            return remote.Contains(Hash(npc.ID));
        }
        catch
        {
            return false;
        }
    }

    public static bool AnyRemote => remote.Count > 0;

    /// <summary>
    /// Matches both the slot names and the request name, ignoring case.
    /// </summary>
    public static bool IsOurs(string name)
    {
        return name != null && name.StartsWith("opioidmod_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text that cannot be parsed becomes 0, which callers treat as empty.
    /// </summary>
    private static int Parse(string value)
    {
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
            ? Mathf.RoundToInt(f)
            : 0;
    }

    private static string NameOf(NPC npc)
    {
        try { return npc != null ? npc.FullName : "someone"; }
        catch { return "someone"; }
    }

    // -----------------------------------------------------------------------
    // Another player uses Narcan
    // -----------------------------------------------------------------------

    public static void FromJoiningPlayer(string name, string value)
    {
        // Only the request variable is logged here; slot changes pass through without a message.
        if (!string.Equals(name, RequestName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        int hash = Parse(value);
        if (hash > 0)
        {
            Log.Msg("Multiplayer: another player used Narcan on " + NameOf(Find(hash)) + ".");
        }
    }

    // The host passes an accepted change back to every player, so seeing our own request come
    // back means the host's game got it.
    public static void Echo(string name, string value)
    {
        // Runs at most once per request, and only while a request is pending.
        if (pending == 0 || hostHeard || !string.Equals(name, RequestName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Marks the request as heard only when the echoed value is exactly the pending hash.
        if (Parse(value) == pending)
        {
            hostHeard = true;
            Log.Msg("Multiplayer: the host's game got your Narcan.");
        }
    }

    public static void RelayFailed(Exception e)
    {
        if (!relayWarned)
        {
            relayWarned = true;
            Log.Warning("Multiplayer: couldn't pass on another player's Narcan (" + e.Message + ").");
        }
    }

    // -----------------------------------------------------------------------
    // Shared variables
    // -----------------------------------------------------------------------

    // The game's own network-synced variable database. A value set in it is sent to the other
    // players in the lobby, so no new network messages have to be built.

    internal static VariableDatabase? Database()
    {
        return NetworkSingleton<VariableDatabase>.InstanceExists
            ? NetworkSingleton<VariableDatabase>.Instance
            : null;
    }

    /// <summary>
    /// Retries at most every 2 seconds of unscaled time. Once it succeeds it returns true straight
    /// away until Reset.
    /// </summary>
    private static bool Setup()
    {
        if (ready)
        {
            return true;
        }

        if (Time.unscaledTime < nextSetup)
        {
            return false;
        }

        // The next attempt time is set before the try, so a failed attempt also waits 2 seconds.
        nextSetup = Time.unscaledTime + 2f;

        try
        {
            var db = Database();
            if (db == null || db.VariableDict == null)
            {
                return false;
            }

            for (int i = 0; i < Slots; i++)
            {
                Ensure(db, SlotName + i);
            }

            // Creates six slots plus the request variable, seven variables in all.
            Ensure(db, RequestName);

            ready = true;
            Log.Msg("Multiplayer: overdose alerts and Narcan are shared between players (through the game's variables).");
            return true;
        }
        catch (Exception e)
        {
            Warn("couldn't set up the shared overdose list (" + e.Message + "); " +
                "in multiplayer only the host will see overdoses and be able to use Narcan on customers");
            return false;
        }
    }

    /// <summary>
    /// Existing variables are kept, so calling this again does nothing to them.
    /// </summary>
    internal static void Ensure(VariableDatabase db, string name)
    {
        if (db.VariableDict.ContainsKey(name))
        {
            return;
        }

        db.CreateVariable(name, EVariableType.Number, "0", false,
            EVariableMode.Global, null, EVariableReplicationMode.Networked);
    }

    /// <summary>
    /// Returns 0 when the database, the variable or its value is missing. It tries to unbox a float
    /// first and falls back to parsing the value's text.
    /// </summary>
    internal static int Read(string name)
    {
        var db = Database();
        if (db == null || db.VariableDict == null || !db.VariableDict.ContainsKey(name))
        {
            return 0;
        }

        var raw = db.VariableDict[name]?.GetValue();
        if (raw == null)
        {
            return 0;
        }

        try { return Mathf.RoundToInt(raw.Unbox<float>()); }
        catch { return float.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? Mathf.RoundToInt(f) : 0; }
    }

    /// <summary>
    /// Writes integers as invariant-culture text, so no locale separators appear. Nothing happens
    /// when the database does not exist.
    /// </summary>
    internal static void Write(string name, int value)
    {
        Database()?.SetVariableValue(name, value.ToString(CultureInfo.InvariantCulture), true);
    }

    private static void Warn(string message)
    {
        if (!warned)
        {
            warned = true;
            Log.Warning("Multiplayer: " + message + ".");
        }
    }

    /// <summary>
    /// Returns null for hash 0 or an unknown hash. On a cache miss or a collected NPC it rebuilds
    /// the whole cache from the NPC registry, and if two IDs share a hash the later registry entry
    /// wins.
    /// </summary>
    private static NPC? Find(int hash)
    {
        if (hash == 0)
        {
            return null;
        }

        if (byHash.TryGetValue(hash, out NPC? npc) && npc != null && !npc.WasCollected)
        {
            return npc;
        }

        // Someone may have been hired or made since the last look.
        byHash.Clear();
        var registry = NPCManager.NPCRegistry;
        if (registry == null)
        {
            return null;
        }

        for (int i = 0; i < registry.Count; i++)
        {
            NPC? candidate = registry[i];
            if (candidate != null)
            {
                byHash[Hash(candidate.ID)] = candidate;
            }
        }

        return byHash.TryGetValue(hash, out npc) ? npc : null;
    }

    // -----------------------------------------------------------------------
    // The host: publish who's overdosing, accept Narcan
    // -----------------------------------------------------------------------

    public static void HostTick(IReadOnlyList<NPC> cases, Func<NPC, bool> reviveForGuest)
    {
        if (!Setup())
        {
            return;
        }

        try
        {
            float now = Time.unscaledTime;

            var wanted = wantedScratch;
            wanted.Clear();
            // Duplicates and NPCs that hash to 0 are skipped.
            foreach (var npc in cases)
            {
                int hash = npc != null ? Hash(npc.ID) : 0;
                if (hash != 0 && !wanted.Contains(hash))
                {
                    wanted.Add(hash);
                }
            }

            bool changed = false;
            // Stale slots are cleared first, so a freed slot can be refilled in the same tick.
            for (int i = 0; i < Slots; i++)
            {
                if (published[i] != 0 && !wanted.Contains(published[i]))
                {
                    published[i] = 0;
                    Write(SlotName + i, 0);
                    changed = true;
                }
            }

            foreach (int hash in wanted)
            {
                if (Array.IndexOf(published, hash) >= 0)
                {
                    continue;
                }

                int free = Array.IndexOf(published, 0);
                if (free < 0)
                {
                    // All six slots are taken, so the remaining cases wait for a later tick.
                    break;
                }

                published[free] = hash;
                Write(SlotName + free, hash);
                changed = true;
            }

            // A read can miss a change that happened in the same instant, and a guest who joined
            // afterwards keeps its own empty copy — so repeat while anyone is out.
            if (changed)
            {
                // Any change pushes the next full republish 5 seconds out.
                nextRepublish = now + 5f;
            }
            else if (wanted.Count > 0 && now >= nextRepublish)
            {
                nextRepublish = now + 5f;
                for (int i = 0; i < Slots; i++)
                {
                    if (published[i] != 0)
                    {
                        Write(SlotName + i, published[i]);
                    }
                }
            }

            // Slots are updated on every call, but the request is polled only every 0.2 seconds.
            if (now < nextPoll)
            {
                return;
            }

            nextPoll = now + 0.2f;

            int request = Read(RequestName);
            // A positive value is a new guest request; a negative value is this host's own earlier
            // answer.
            if (request > 0)
            {
                NPC? target = Find(request);
                // Answer even when nobody is out any more: the guest is waiting.
                bool revived = target != null && reviveForGuest(target);
                // For example, the guest writes 4711, the host revives and writes -4711, and 2.5
                // seconds later it writes 0.
                Write(RequestName, revived ? -request : 0);

                // Take the answer away once the guest has had time to read it.
                clearAnswerAt = revived ? now + 2.5f : -1f;

                if (!revived)
                {
                    Log.Msg("Multiplayer: another player used Narcan, but nobody there was overdosing any more.");
                }
            }
            else if (request < 0 && clearAnswerAt >= 0f && now >= clearAnswerAt)
            {
                clearAnswerAt = -1f;
                Write(RequestName, 0);
            }
        }
        catch (Exception e)
        {
            Warn("the shared overdose list failed (" + e.Message + "); other players may not see overdoses");
        }
    }

    // -----------------------------------------------------------------------
    // Guests: show them, and ask for a revive
    // -----------------------------------------------------------------------

    public static Answer GuestTick(Action<NPC> started, out NPC? answeredFor)
    {
        answeredFor = null;

        if (!Setup())
        {
            return Answer.None;
        }

        try
        {
            float now = Time.unscaledTime;

            // The slots are reread every 0.25 seconds.
            if (now >= nextPoll)
            {
                nextPoll = now + 0.25f;

                remote.Clear();
                for (int i = 0; i < Slots; i++)
                {
                    int hash = Read(SlotName + i);
                    if (hash > 0 && !remote.Contains(hash))
                    {
                        remote.Add(hash);
                    }
                }

                // A new overdose starts a new countdown even if this person has had one before.
                announced.RemoveWhere(hash => !remote.Contains(hash));

                foreach (int hash in remote)
                {
                    if (announced.Add(hash))
                    {
                        // Find can return null here, so the callback must accept a null NPC.
                        started(Find(hash));
                    }
                }
            }

            // Without a pending request, only the slot list is refreshed.
            if (pending == 0)
            {
                return Answer.None;
            }

            int request = Read(RequestName);
            float waited = now - pendingSince;

            // Whether the host's list no longer holds this person.
            bool gone = !remote.Contains(pending);

            bool answered;
            // Only the negation of this exact request counts as success.
            if (request == -pending)
            {
                answered = true;
            }
            else if (waited > 0.6f && request == 0)
            {
                // The host clears the request straight away when nobody there needed it.
                answered = false;
            }
            else if (waited > 5f)
            {
                if (!hostHeard)
                {
                    // The host never passed the request back, so its game didn't get it.
                    answeredFor = Find(pending);
                    pending = 0;
                    return Answer.NotHeard;
                }

                // The host's game does write this, and that write can be lost on a bad connection.
                answered = gone;
            }
            else
            {
                // The request is still waiting within its time limits, so pending stays set.
                return Answer.None;
            }

            answeredFor = Find(pending);
            pending = 0;
            return answered ? Answer.Revived : Answer.Failed;
        }
        catch (Exception e)
        {
            Warn("couldn't read the host's overdose list (" + e.Message + ")");
            // Any failure drops the pending request, so a new one can be sent.
            pending = 0;
        }

        return Answer.None;
    }

    public static bool Waiting => pending != 0;

    public static List<NPC> RemoteCases()
    {
        var result = new List<NPC>();
        foreach (int hash in remote)
        {
            NPC? npc = Find(hash);
            if (npc != null && !npc.WasCollected)
            {
                result.Add(npc);
            }
        }

        return result;
    }

    /// <summary>
    /// Sends nothing unless Setup has succeeded and no request is pending. It returns true once the
    /// request is written, not when the host answers.
    /// </summary>
    public static bool Request(NPC npc)
    {
        if (!ready || pending != 0)
        {
            return false;
        }

        try
        {
            int hash = Hash(npc.ID);
            if (hash == 0)
            {
                return false;
            }

            // Cleared before the write, so only an echo of this request can set it.
            hostHeard = false;
            Write(RequestName, hash);
            pending = hash;
            pendingSince = Time.unscaledTime;
            return true;
        }
        catch (Exception e)
        {
            Warn("couldn't tell the host about the Narcan (" + e.Message + ")");
            return false;
        }
    }
}
