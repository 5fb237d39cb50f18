// Stand-in for S1API.Lifecycle.GameLifecycle: the moments of the game's load and save that mods hook.
using MelonLoader;

namespace S1API.Lifecycle
{
    /// <summary>
    /// Raised as the game loads and saves. As a save loads: <see cref="OnPreLoad"/> (before the save's
    /// content is read; mods register their items there), then the library makes the mods' NPCs and
    /// reads their saved data back, then <see cref="OnLoadComplete"/>. As the game saves:
    /// <see cref="OnSaveStart"/>, then the library writes the mods' saved data.
    /// A handler that throws is logged and the others still run.
    /// </summary>
    public static class GameLifecycle
    {
        public static event Action OnPreLoad;

        public static event Action OnLoadComplete;

        public static event Action OnSaveStart;

        internal static void RaisePreLoad() => Raise(OnPreLoad, nameof(OnPreLoad));

        internal static void RaiseLoadComplete() => Raise(OnLoadComplete, nameof(OnLoadComplete));

        internal static void RaiseSaveStart() => Raise(OnSaveStart, nameof(OnSaveStart));

        private static void Raise(Action handlers, string what)
        {
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"[S1API] A {what} handler failed: {e}");
                }
            }
        }
    }
}
