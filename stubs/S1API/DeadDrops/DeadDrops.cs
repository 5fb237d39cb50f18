// Stand-in for S1API.DeadDrops and S1API.DeadDrops.Native: the game's dead drops, each named as it is in the world.
namespace S1API.DeadDrops
{
    /// <summary>One of the game's dead drops, found in the world by its name.</summary>
    public abstract class DeadDrop
    {
        /// <summary>The dead drop's name in the game world.</summary>
        internal abstract string GameName { get; }

        /// <summary>The game's dead drop of this name in the loaded world, or null when the world has none.</summary>
        internal Il2CppScheduleOne.Economy.DeadDrop Find()
        {
            var all = Il2CppScheduleOne.Economy.DeadDrop.DeadDrops;
            if (all == null)
            {
                return null;
            }

            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].DeadDropName == GameName)
                {
                    return all[i];
                }
            }

            return null;
        }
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
