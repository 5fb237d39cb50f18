// Stand-in for S1API.Entities.Voices: the voices an NPC can be given, each naming one of the game's voice-over databases.
namespace S1API.Entities.Voices
{
    /// <summary>One of the game's NPC voices, named as the game names its voice-over database.</summary>
    public sealed class NPCVoice
    {
        internal NPCVoice(string databaseName)
        {
            DatabaseName = databaseName;
        }

        /// <summary>The name of the game's voice-over database for this voice.</summary>
        internal string DatabaseName { get; }

        public override string ToString() => DatabaseName;
    }

    /// <summary>The voices the library offers.</summary>
    public static class NPCVoiceCatalog
    {
        public static NPCVoice Monotone { get; } = new("Monotone");
    }
}
