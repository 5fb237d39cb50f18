using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace OpioidMod.Systems;

/// <summary>Makes sure every player sees the same customer shaking.
/// The host works out who is withdrawing and publishes it in a fixed set of the game's shared
/// variables. Each slot holds one number - low bits for the withdrawal step, high bits for the
/// customer's key.
/// <para>The host decides, the guests mirror.</para></summary>
internal static class WithdrawalNet
{
    /// <summary>
    /// Sixteen shared variables per game; beyond that only the closest customers are shared.
    /// </summary>
    public const int Slots = 16;
    private const string SlotName = "opioidmod_wd";
    private static bool ready;
    private static bool warned;
    private static float nextSetup;
    private static float nextTick;
    private static float nextRepublish;
    private static readonly Dictionary<int, Look> looks = new();
    private static readonly int[] published = new int[Slots];
    /// <summary>
    /// Rebuilt on every host tick: key to clamped step, the customer, and distance to the nearest
    /// player.
    /// </summary>
    private static readonly Dictionary<int, (int step, NPC npc, float distance)> wanted = new();
    private static readonly Dictionary<int, int> seen = new();
    private static readonly List<int> share = new();
    private static readonly List<int> gone = new();
    private static readonly Dictionary<int, NPC> byKey = new();

    public static void Reset()
    {
        // warned stays set, so a failure message is logged at most once per session.
        looks.Clear(); wanted.Clear(); byKey.Clear();
        Array.Clear(published, 0, published.Length);
        ready = false; nextSetup = 0; nextTick = 0; nextRepublish = 0;
    }

    /// <summary>A customer's ID as a number less than 2^22, so it fits through a shared variable unchanged.
    /// 0 means no customer; 1 stands in when the hash comes to zero.</summary>
    public static int Key(string npcId)
    {
        if (string.IsNullOrEmpty(npcId)) return 0;
        // Masking to 22 bits leaves room for the step in the low two bits: key*4+3 stays below
        // 2^24, where a float still holds every whole number exactly.
        int value = OverdoseNet.Hash(npcId) & 0x3FFFFF;
        return value == 0 ? 1 : value;
    }

    /// <summary>How far this customer's withdrawal has got, and since when - for the face alone.</summary>
    public static int StepOf(string npcId, out float since)
    {
        since = 0f;
        // Fast path: with nobody shaking there is no need to hash the ID.
        if (looks.Count == 0) return 0;   // nobody is shaking (most of the time)
        int key = Key(npcId);
        if (key == 0 || !looks.TryGetValue(key, out var look)) return 0;
        since = look.Since;
        return look.Step;
    }

    public static void Tick()
    {
        float now = Time.unscaledTime;
        if (now < nextTick) return;
        bool host = OverdoseNet.IsHost;
        // The host recomputes every half second; guests poll twice as often so they trail the host
        // by less.
        nextTick = now + (host ? 0.5f : 0.25f);
        try
        {
            if (host) HostTick(now); else GuestTick();
        }
        catch (Exception e)
        {
            Warn("couldn't share customers' withdrawal (" + e.Message + "); other players may not see who's shaking");
        }
    }

    private static void HostTick(float now)
    {
        // Collect who's withdrawing, how sick they are and how far they are from the nearest player.
        wanted.Clear();
        if (Withdrawal.On)
        {
            var unlocked = Customer.UnlockedCustomers;
            if (unlocked != null)
                for (int i = 0; i < unlocked.Count; i++)
                {
                    var npc = unlocked[i]?.NPC;
                    if (npc == null || npc.ID == null) continue;
                    int step = Withdrawal.StepOf(npc.ID);
                    int key = Key(npc.ID);
                    if (step <= 0 || key == 0) continue;
                    // Steps are clamped to Crazy because the slot keeps only two bits for them (1
                    // to 3).
                    wanted[key] = (Math.Min(step, WithdrawalRules.Crazy), npc, NearestPlayer(npc.transform.position));
                }
        }

        // The host's own view follows at once; the other players catch up through the shared slots.
        float time = Time.time;
        gone.Clear();
        // Keys to remove are gathered first because a dictionary can't be changed while it is
        // being enumerated.
        foreach (int key in looks.Keys) if (!wanted.ContainsKey(key)) gone.Add(key);
        foreach (int key in gone) looks.Remove(key);
        foreach (var (key, (step, npc, _)) in wanted)
            if (!looks.TryGetValue(key, out var look) || look.Step != step)
                looks[key] = new Look { Step = step, Since = time, Npc = npc };

        // The host's own looks are updated even when the shared slots aren't ready yet.
        if (!Setup()) return;

        // At most Slots customers are shared - the closest ones.
        share.Clear();
        share.AddRange(wanted.Keys);
        // The nearest customer sorts first; with no players every distance is float.MaxValue and
        // the order is arbitrary.
        share.Sort((a, b) => wanted[a].distance.CompareTo(wanted[b].distance));
        if (share.Count > Slots) share.RemoveRange(Slots, share.Count - Slots);

        bool changed = false;
        for (int i = 0; i < Slots; i++)
        {
            int packed = published[i];
            // First pass: only occupied slots are updated or freed, so a customer keeps the same
            // slot while shared.
            if (packed == 0) continue;
            int key = packed >> 2;
            // A key of 5 at step 2 packs to 22; since the step is never 0, a packed value is never
            // 0 and 0 always means an empty slot.
            int want = share.Contains(key) ? key * 4 + wanted[key].step : 0;   // 4+ so that no step reads as "nobody"
            if (want == packed) continue;
            published[i] = want;
            OverdoseNet.Write(SlotName + i, want);
            changed = true;
        }
        foreach (int key in share)
        {
            if (Holds(key)) continue;
            // Second pass: newly shared customers fill the free slots, including those just freed
            // above.
            int free = Array.IndexOf(published, 0);
            if (free < 0) break;
            published[free] = key * 4 + wanted[key].step;
            OverdoseNet.Write(SlotName + free, published[free]);
            changed = true;
        }

        // Write on every change, republish at a steady beat.
        if (changed) { nextRepublish = now + 5f; return; }
        // Unchanged slots are rewritten every 5 seconds so late-joining players still receive
        // them.
        if (share.Count > 0 && now >= nextRepublish)
        {
            nextRepublish = now + 5f;
            for (int i = 0; i < Slots; i++)
                if (published[i] != 0) OverdoseNet.Write(SlotName + i, published[i]);
        }
    }

    private static bool Holds(int key)
    {
        for (int i = 0; i < Slots; i++)
            if (published[i] != 0 && published[i] >> 2 == key) return true;
        return false;
    }

    /// <summary>How close the nearest player is to this position.</summary>
    private static float NearestPlayer(Vector3 position)
    {
        float best = float.MaxValue;
        var players = Player.PlayerList;
        if (players == null) return best;
        for (int i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player != null) best = Mathf.Min(best, Vector3.Distance(position, player.transform.position));
        }
        return best;
    }

    private static void GuestTick()
    {
        if (!Setup()) return;

        // Who the host shared.
        seen.Clear();
        for (int i = 0; i < Slots; i++)
        {
            int packed = OverdoseNet.Read(SlotName + i);
            // A value with step 0 or a negative value is ignored instead of being treated as a
            // customer.
            int step = packed & 3;
            if (packed > 0 && step > 0) seen[packed >> 2] = step;
        }

        // Mirror the customers the host is describing on this player's game.
        float time = Time.time;
        gone.Clear();
        foreach (int key in looks.Keys) if (!seen.ContainsKey(key)) gone.Add(key);
        foreach (int key in gone) looks.Remove(key);
        foreach (var (key, step) in seen)
        {
            // A missing key gives a default Look (step 0, no NPC), so a new customer's step always
            // counts as changed.
            looks.TryGetValue(key, out var look);
            if (look.Step != step) { look.Step = step; look.Since = time; }
            // Each player's game has its own NPC objects, so the NPC is looked up by key and
            // looked up again once Unity has collected it.
            if (look.Npc == null || look.Npc.WasCollected) look.Npc = Find(key);
            looks[key] = look;
            if (look.Npc != null) Effects.NpcEffects.Track(look.Npc);   // the shaking on the model too
        }
    }

    /// <summary>The customer with this key - the players' copies are different objects, same ID.</summary>
    private static NPC? Find(int key)
    {
        if (byKey.TryGetValue(key, out var npc) && npc != null && !npc.WasCollected) return npc;
        // On a miss the whole cache is rebuilt from the registry, which also drops stale entries;
        // keys that collide resolve to the last NPC in the registry.
        byKey.Clear();
        var registry = NPCManager.NPCRegistry;
        if (registry == null) return null;
        for (int i = 0; i < registry.Count; i++)
        {
            var candidate = registry[i];
            int candidateKey = candidate != null ? Key(candidate.ID) : 0;
            if (candidateKey != 0) byKey[candidateKey] = candidate;
        }
        return byKey.TryGetValue(key, out var result) ? result : null;
    }

    /// <summary>One shared variable per slot - created the same way on every player's game.</summary>
    private static bool Setup()
    {
        if (ready) return true;
        // A failed setup is retried at most every 2 seconds of unscaled time.
        if (Time.unscaledTime < nextSetup) return false;
        nextSetup = Time.unscaledTime + 2f;
        try
        {
            var db = OverdoseNet.Database();
            if (db == null || db.VariableDict == null) return false;
            // Each player's game creates the same names, so host and guests address the same
            // variables.
            for (int i = 0; i < Slots; i++) OverdoseNet.Ensure(db, SlotName + i);
            ready = true;
            Log.Msg("Multiplayer: customers' highs play the same moments on every player's game, and withdrawal is shared (through the game's variables).");
            return true;
        }
        catch (Exception e)
        {
            Warn("couldn't set up the shared withdrawal list (" + e.Message + "); in multiplayer only the host will see customers' withdrawal");
            return false;
        }
    }

    private static void Warn(string message)
    {
        if (warned) return;
        warned = true;
        Log.Warning($"Multiplayer: {message}.");
    }

    private struct Look { public int Step; public float Since; public NPC? Npc; }
}
