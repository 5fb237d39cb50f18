// Stand-in for S1API.Leveling's FullRank and LevelManager: the player's rank and tier, read from the game's levelling and its rank-ups passed on.
using GameLevelling = Il2CppScheduleOne.Levelling;

namespace S1API.Leveling
{
    /// <summary>A rank and its tier (1 to 5).</summary>
    public readonly struct FullRank
    {
        public FullRank(Rank rank, int tier)
        {
            Rank = rank;
            Tier = tier;
        }

        public Rank Rank { get; }

        public int Tier { get; }

        public override string ToString() => $"{Rank} {Tier}";

        /// <summary>The game's form of this rank; the game's ranks come in the same order.</summary>
        internal GameLevelling.FullRank ToGame() => new((GameLevelling.ERank)(int)Rank, Tier);

        internal static FullRank FromGame(GameLevelling.FullRank rank) => new((Rank)(int)rank.Rank, rank.Tier);
    }

    /// <summary>The player's levelling, as the game's level manager keeps it.</summary>
    public static class LevelManager
    {
        private static GameLevelling.LevelManager hooked;

        /// <summary>Whether the game's level manager is up (it is once a save has loaded).</summary>
        public static bool Exists => Game != null;

        /// <summary>The player's rank and tier now.</summary>
        public static FullRank CurrentRank
        {
            get
            {
                var game = Game ?? throw new InvalidOperationException("The game's level manager doesn't exist yet.");
                return FullRank.FromGame(game.GetFullRank());
            }
        }

        /// <summary>Raised with the old and the new rank whenever the player ranks up.</summary>
        public static event Action<FullRank, FullRank> OnRankUp;

        private static GameLevelling.LevelManager Game
            => Il2CppScheduleOne.DevUtilities.NetworkSingleton<GameLevelling.LevelManager>.InstanceExists
                ? Il2CppScheduleOne.DevUtilities.NetworkSingleton<GameLevelling.LevelManager>.Instance
                : null;

        /// <summary>Listens to the level manager of the world just loaded; called as each save loads.</summary>
        internal static void Hook()
        {
            var game = Game;
            if (game == null || ReferenceEquals(game, hooked))
            {
                return;
            }

            hooked = game;
            game.onRankUp += (before, after) => OnRankUp?.Invoke(FullRank.FromGame(before), FullRank.FromGame(after));
        }
    }
}
