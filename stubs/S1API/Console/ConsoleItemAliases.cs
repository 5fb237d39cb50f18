// Stand-in for S1API.Console.ConsoleItemAliases: short names for items that the game console's give command accepts.
namespace S1API.Console
{
    /// <summary>
    /// Short names for items in the game console's give command: "give narcan 2" gives the item the
    /// alias names. The library rewrites the command's item argument before the game reads it.
    /// </summary>
    public static class ConsoleItemAliases
    {
        private static readonly Dictionary<string, string> aliases = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Makes <paramref name="alias"/> name the item <paramref name="itemId"/> in the give command; a later call for the same alias wins.</summary>
        public static void Register(string alias, string itemId)
        {
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(itemId))
            {
                throw new ArgumentException("An alias and an item id are both needed.");
            }

            aliases[alias.Trim()] = itemId.Trim();
            S1API.Internal.Session.HookConsole();
        }

        /// <summary>The item an alias names, or the name itself when it is no alias.</summary>
        internal static string Resolve(string name)
            => name != null && aliases.TryGetValue(name, out var id) ? id : name;
    }
}
