// Stand-in for S1API.DeadDrops and S1API.DeadDrops.Native: the game's dead drops, each named as it is in the world.
namespace S1API.DeadDrops
{
    /// <summary>One of the game's dead drops, named as the world names it.</summary>
    public abstract class DeadDrop
    {
        /// <summary>The dead drop's name in the game world.</summary>
        internal abstract string GameName { get; }

        /// <summary>The game's dead drop of the given kind in the loaded world, or null when the world has none.</summary>
        internal static Il2CppScheduleOne.Economy.DeadDrop Find(System.Type kind)
        {
            var name = ((DeadDrop)System.Activator.CreateInstance(kind)).GameName;
            foreach (var drop in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Economy.DeadDrop>())
            {
                if (drop != null && drop.DeadDropName == name)
                {
                    return drop;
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
