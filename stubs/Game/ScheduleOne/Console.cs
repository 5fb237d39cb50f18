// Stand-in for the game's developer console: commands by name, with the give command.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>The developer console: a typed line is a command word and its arguments.</summary>
    public static class Console
    {
        private static readonly List<ConsoleCommand> commands = new() { new AddItemToInventoryCommand() };

        /// <summary>What the last command answered.</summary>
        public static string LastOutput { get; private set; } = "";

        /// <summary>Runs a typed line, e.g. "give cuke 3".</summary>
        public static void SubmitCommand(string command)
        {
            var words = (command ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            var found = commands.FirstOrDefault(c => string.Equals(c.CommandWord, words[0], StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Log($"Command '{words[0]}' not found.");
                return;
            }

            var args = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var word in words.Skip(1))
            {
                args.Add(word);
            }

            found.Execute(args);
        }

        internal static void Log(string line) => LastOutput = line;

        public abstract class ConsoleCommand
        {
            public abstract string CommandWord { get; }

            public abstract void Execute(Il2CppSystem.Collections.Generic.List<string> args);
        }

        /// <summary>"give &lt;item id&gt; [quantity]": puts the item in the local player's inventory.</summary>
        public class AddItemToInventoryCommand : ConsoleCommand
        {
            public override string CommandWord => "give";

            public override void Execute(Il2CppSystem.Collections.Generic.List<string> args)
            {
                if (args == null || args.Count == 0)
                {
                    Log("Unrecognized command format. Correct format example(s): 'give watering_can', 'give watering_can 5'");
                    return;
                }

                var item = Registry.GetItem(args[0]);
                if (item == null)
                {
                    Log($"Unrecognized item code '{args[0]}'");
                    return;
                }

                var quantity = 1;
                if (args.Count > 1 && (!int.TryParse(args[1], out quantity) || quantity < 1))
                {
                    Log($"Unrecognized quantity '{args[1]}'");
                    return;
                }

                var inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory == null)
                {
                    Log("There is no player inventory to give to.");
                    return;
                }

                inventory.AddItemToInventory(item.GetDefaultInstance(quantity));
                Log($"Added {quantity} {item.Name} to inventory");
            }
        }
    }
}
