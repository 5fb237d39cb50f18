// Stand-in for S1API's NPCRelationship: an NPC's standing with the player (a contact or not, and how well they get on), kept on the game NPC's relationship data.
//
// It is declared in the global namespace on purpose: the mod names it bare both from files that
// import only S1API's namespaces and from files that import only the game's namespaces
// (Il2CppScheduleOne.NPCs.Relation), and a global type is found by both.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.NPCs.Relation;

/// <summary>An NPC's relationship with the player: a view of the game NPC's relationship data.</summary>
public sealed class NPCRelationship
{
    /// <summary>How the player came to know the NPC.</summary>
    public enum UnlockType
    {
        DirectApproach,
        Recommendation,
    }

    /// <summary>How each unlocked relationship was unlocked; the game's data keeps only that it is.</summary>
    private static readonly ConditionalWeakTable<NPCRelationData, StrongBox<UnlockType>> unlockedAs = new();

    private readonly Il2CppScheduleOne.NPCs.NPC npc;

    internal NPCRelationship(Il2CppScheduleOne.NPCs.NPC npc)
    {
        this.npc = npc;
    }

    /// <summary>Whether the NPC is one of the player's contacts.</summary>
    public bool IsUnlocked => Data.Unlocked;

    /// <summary>How well they get on, from 0 (hostile) to 5 (loyal).</summary>
    public float Delta => Data.RelationDelta;

    /// <summary>
    /// Makes the NPC a contact, known by <paramref name="type"/>; <paramref name="notify"/> tells the
    /// player with one of the game's notifications. Unlocking a contact again changes nothing.
    /// </summary>
    public void Unlock(UnlockType type, bool notify)
    {
        var data = Data;
        if (data.Unlocked)
        {
            return;
        }

        data.Unlocked = true;
        SetUnlockType(data, type);
        // The game makes a customer whose contact is unlocked one of the player's customers.
        var customer = npc.GetComponent<Il2CppScheduleOne.Economy.Customer>();
        if (customer != null && Il2CppScheduleOne.Economy.Customer.LockedCustomers.Remove(customer))
        {
            Il2CppScheduleOne.Economy.Customer.UnlockedCustomers.Add(customer);
        }

        if (notify && Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.InstanceExists)
        {
            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance
                .SendNotification(npc.FullName, type == UnlockType.Recommendation ? "Recommended to you" : "New contact", null);
        }
    }

    /// <summary>Changes how well they get on by <paramref name="change"/>, shared with the other players when <paramref name="network"/>.</summary>
    public void Add(float change, bool network)
        => Data.ChangeRelationship(change, network);

    /// <summary>How the relationship was unlocked (direct approach when that was never said).</summary>
    internal static UnlockType UnlockTypeOf(NPCRelationData data)
        => unlockedAs.TryGetValue(data, out var box) ? box.Value : UnlockType.DirectApproach;

    internal static void SetUnlockType(NPCRelationData data, UnlockType type)
        => unlockedAs.AddOrUpdate(data, new StrongBox<UnlockType>(type));

    private NPCRelationData Data
        => npc.RelationData ?? throw new InvalidOperationException($"{npc.ID} has no relationship data.");
}
