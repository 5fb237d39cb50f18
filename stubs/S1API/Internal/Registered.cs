// Stand-in for S1API's record of the items it registered with the game, so a newly loaded world's registry gets them again.
using GameItems = Il2CppScheduleOne.ItemFramework;

namespace S1API.Internal
{
    /// <summary>Every item and product the library's builders registered, in order.</summary>
    internal static class Registered
    {
        private static readonly List<GameItems.ItemDefinition> items = new();

        /// <summary>Adds a built definition to the game's registry and remembers it.</summary>
        internal static void Add(GameItems.ItemDefinition item)
        {
            var registry = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance
                ?? throw new InvalidOperationException("The game's registry doesn't exist yet.");
            registry.AddToRegistry(item);
            items.Add(item);
        }

        /// <summary>Puts every remembered definition back into the game's registry where its id is missing.</summary>
        internal static void ReAddAll()
        {
            var registry = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance;
            if (registry == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (item != null && !Il2CppScheduleOne.Registry.ItemExists(item.ID))
                {
                    registry.AddToRegistry(item);
                }
            }
        }
    }
}
