// Stand-in for S1API's NPCRelationship: an NPC's standing with the player (unlocked or not, and how well they get on), kept on the game's own relationship data.
//
// It is declared in the global namespace on purpose: the mod names it bare both from files that
// import only S1API's namespaces and from files that import the game's Il2CppScheduleOne.NPCs.Relation,
// and a global type is found before either set of imports, so every file means this one.
using GameRelation = Il2CppScheduleOne.NPCs.Relation;

/// <summary>An NPC's relationship with the player: a view of the game NPC's relationship data.</summary>
public sealed class NPCRelationship
{
    /// <summary>How the player came to know the NPC.</summary>
    public enum UnlockType
    {
        DirectApproach,
        Recommendation,
    }

    private readonly Il2CppScheduleOne.NPCs.NPC npc;

    internal NPCRelationship(Il2CppScheduleOne.NPCs.NPC npc)
    {
        this.npc = npc;
    }

    /// <summary>Whether the NPC is one of the player's contacts.</summary>
    public bool IsUnlocked => Data.Unlocked;

    /// <summary>How well they get on, from 0 (hostile) to 5 (loyal).</summary>
    public float Delta => Data.RelationDelta;

    /// <summary>Makes the NPC a contact; <paramref name="notify"/> tells the player so.</summary>
    public void Unlock(UnlockType type, bool notify)
        => Data.Unlock((GameRelation.NPCRelationship.EUnlockType)(int)type, notify);

    /// <summary>Changes how well they get on by <paramref name="change"/>, shared with the other players when <paramref name="network"/>.</summary>
    public void Add(float change, bool network)
        => Data.ChangeRelationship(change, network);

    private GameRelation.NPCRelationship Data
        => npc.RelationData ?? throw new InvalidOperationException($"{npc.ID} has no relationship data.");
}
