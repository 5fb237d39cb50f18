// Stand-in for S1API.DeadDrops and S1API.DeadDrops.Native: the game's dead drops, each named as it is in the world.
namespace S1API.DeadDrops
{
    /// <summary>One of the game's dead drops, named as the world names it.</summary>
    public abstract class DeadDrop
    {
        /// <summary>The dead drop's name in the game world.</summary>
        internal abstract string GameName { get; }
    }
}

namespace S1API.DeadDrops.Native
{
    /// <summary>The dead drop behind the medical practice.</summary>
    public sealed class BehindMedicalPractice : DeadDrop
    {
        internal override string GameName => "Behind Medical Practice";
    }
}
