using S1API.Internal.Abstraction;
using S1API.Saveables;

namespace OpioidMod.Systems
{
    /// <summary>
    /// All practice progress, saved alongside the rest of the game so it
    /// carries over between game sessions.
    /// </summary>
    public sealed class PracticeSave : Saveable
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently created save.
        /// </summary>
        internal static PracticeSave Instance;

        /// <summary>
        /// This key names the data in the save file. Changing it loses existing progress.
        /// </summary>
        [SaveableField("opioidmod_practice")]
        public PracticeState State = new();

        public PracticeSave()
        {
            Instance = this;
        }
    }
}
