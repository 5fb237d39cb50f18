// Stand-in for S1API.Leveling.Rank: the player's ranks, lowest first.
namespace S1API.Leveling
{
    public enum Rank
    {
        StreetRat,
        Hoodlum,
        Peddler,
        Hustler,
        Bagman,
        Enforcer,
        ShotCaller,
        BlockBoss,
        Underlord,
        Baron,
        Kingpin,
    }
}
