// Stand-in for the game's root namespace (Il2CppScheduleOne): the item Registry and GameInput.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition of the game, by ID (IDs match without regard to case).</summary>
    public class Registry : Singleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> items = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every registered definition, in no particular order.</summary>
        public IEnumerable<ItemDefinition> AllItems => items.Values;

        public static ItemDefinition GetItem(string ID)
        {
            var registry = Instance;
            return registry != null && ID != null && registry.items.TryGetValue(ID, out var item) && item != null ? item : null;
        }

        public static T GetItem<T>(string ID) where T : ItemDefinition => GetItem(ID) as T;

        public static bool ItemExists(string ID) => GetItem(ID) != null;

        /// <summary>Adds the definition under its ID; a later one with the same ID replaces the earlier.</summary>
        public void AddToRegistry(ItemDefinition item)
        {
            if (item != null)
            {
                items[item.ID] = item;
            }
        }
    }

    /// <summary>
    /// The player's input as the game reads it. Nothing is pressed unless the host or a test says so
    /// through the members marked "Not the game's".
    /// </summary>
    public class GameInput : Singleton<GameInput>
    {
        public enum ButtonCode
        {
            PrimaryClick = 0,
            SecondaryClick = 1,
            Interact = 2,
            Jump = 3,
            Crouch = 4,
            Sprint = 5,
            Escape = 6,
            Submit = 7,
            Back = 8,
        }

        private static readonly Dictionary<ButtonCode, int> pressedOnFrame = new();
        private static readonly HashSet<ButtonCode> held = new();

        public static bool IsTyping { get; set; }
        public static float MouseScrollDelta { get; set; }
        public static Vector2 MouseWheelAxis { get; set; }
        public static float UIScrollbarAxis { get; set; }

        /// <summary>True on the frame the button went down.</summary>
        public static bool GetButtonDown(ButtonCode buttonCode)
            => pressedOnFrame.TryGetValue(buttonCode, out var frame) && frame == Time.frameCount;

        /// <summary>True while the button is held, and on the frame it went down.</summary>
        public static bool GetButton(ButtonCode buttonCode) => held.Contains(buttonCode) || GetButtonDown(buttonCode);

        /// <summary>Not the game's: the button goes down during the next frame (and is let go after it).</summary>
        public static void Press(ButtonCode buttonCode) => pressedOnFrame[buttonCode] = Time.frameCount + 1;

        /// <summary>Not the game's: holds the button down, or lets it go.</summary>
        public static void Hold(ButtonCode buttonCode, bool down)
        {
            if (down)
            {
                held.Add(buttonCode);
            }
            else
            {
                held.Remove(buttonCode);
            }
        }
    }
}
