// Stand-in for the game's relationship categories, worst first.
namespace Il2CppScheduleOne.NPCs.Relation
{
    public enum ERelationshipCategory
    {
        Hostile,
        Unfriendly,
        Neutral,
        Friendly,
        Loyal,
    }
}
