// Stand-in for S1API.Map and S1API.Map.DeliveryLocations: the game's delivery locations, each found in the world by its name.
using UnityEngine;

namespace S1API.Map
{
    /// <summary>One of the game's delivery locations: where customers meet the player for a deal.</summary>
    public abstract class DeliveryLocation
    {
        private Il2CppScheduleOne.Economy.DeliveryLocation native;

        /// <summary>The location's name in the game world.</summary>
        internal abstract string GameName { get; }

        /// <summary>Where a customer stands for the deal.</summary>
        public Transform CustomerStandPoint => native?.CustomerStandPoint;

        /// <summary>The location of type <typeparamref name="T"/> in the loaded world, or null when the world has none.</summary>
        public static T Get<T>() where T : DeliveryLocation, new()
        {
            var location = new T();
            var all = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Economy.DeliveryLocation>();
            foreach (var candidate in all)
            {
                if (candidate != null && candidate.LocationName == location.GameName)
                {
                    location.native = candidate;
                    return location;
                }
            }

            return null;
        }
    }
}

namespace S1API.Map.DeliveryLocations
{
    /// <summary>The delivery spot next to the medical centre.</summary>
    public sealed class NextToMedicalCenter : DeliveryLocation
    {
        internal override string GameName => "Next to Medical Center";
    }
}
