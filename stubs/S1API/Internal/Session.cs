// Stand-in for S1API's hooks into the game's load and save: raises the lifecycle events and loads and saves the mods' NPCs and data around them.
using System.Runtime.CompilerServices;
using HarmonyLib;
using MelonLoader;
using S1API.Lifecycle;
using GamePersistence = Il2CppScheduleOne.Persistence;

namespace S1API.Internal
{
    /// <summary>
    /// Ties the library to the game's load and save as soon as the library is loaded.
    /// On the game's pre-load: the items, effects and recipes the mods registered before are given to
    /// the new world where it lacks them, <see cref="GameLifecycle.OnPreLoad"/> runs (recipes made there
    /// go to the screens at once), then the Saveables are created and read back and the NPCs are made. On the game's load-complete: suppliers' shops join the Deliveries app, then
    /// <see cref="GameLifecycle.OnLoadComplete"/>. On the game's save-start:
    /// <see cref="GameLifecycle.OnSaveStart"/>, then the Saveables and the NPCs' standing are written
    /// into the save folder (under <c>S1API/</c>).
    /// </summary>
    internal static class Session
    {
        private static Harmony harmony;
        private static bool consoleHooked;

        // A library, but one that has to be tied to the game before any save loads, whichever of its
        // types a mod touches first: the module initializer is that moment.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Start()
        {
            GamePersistence.LoadManager.OnPreLoad += PreLoad;
            GamePersistence.LoadManager.OnLoadComplete += LoadComplete;
            GamePersistence.SaveManager.OnSaveStart += SaveStart;
        }

        private static Harmony Harmony => harmony ??= new Harmony("S1API");

        private static void PreLoad()
        {
            Step("items", Registered.ReAddAll);
            Step("custom effects", S1API.Properties.EffectCreator.RegisterAll);
            Step("recipes", S1API.Stations.ChemistryStationRecipes.ShareWithScreens);
            GameLifecycle.RaisePreLoad();
            var folder = GamePersistence.LoadManager.LoadedGameFolderPath;
            Step("saved data", () => SaveableStore.Load(folder));
            Step("NPCs", () => NpcStore.Load(folder));
            Step("levelling", S1API.Leveling.LevelManager.Hook);
        }

        private static void LoadComplete()
        {
            foreach (var npc in NpcStore.Live)
            {
                Step("deliveries", () => Suppliers.ShowInDeliveries(npc));
            }

            GameLifecycle.RaiseLoadComplete();
        }

        private static void SaveStart()
        {
            var folder = GamePersistence.SaveManager.SaveFolderPath;
            GameLifecycle.RaiseSaveStart();
            Step("saved data", () => SaveableStore.Save(folder));
            Step("NPCs", () => NpcStore.Save(folder));
        }

        /// <summary>Rewrites the game console's give command so item aliases work; done once.</summary>
        internal static void HookConsole()
        {
            if (consoleHooked)
            {
                return;
            }

            consoleHooked = true;
            try
            {
                var target = AccessTools.Method(typeof(Il2CppScheduleOne.Console.AddItemToInventoryCommand), nameof(Il2CppScheduleOne.Console.AddItemToInventoryCommand.Execute));
                Harmony.Patch(target, prefix: new HarmonyMethod(typeof(Session), nameof(BeforeGive)));
            }
            catch (Exception e)
            {
                MelonLogger.Warning($"[S1API] Couldn't hook the console's give command, so item aliases won't work there: {e.Message}");
            }
        }

        /// <summary>Puts the item id in place of an alias as the give command's first argument.</summary>
        private static void BeforeGive(Il2CppSystem.Collections.Generic.List<string> args)
        {
            if (args != null && args.Count > 0)
            {
                args[0] = S1API.Console.ConsoleItemAliases.Resolve(args[0]);
            }
        }

        private static void Step(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                MelonLogger.Error($"[S1API] Loading or saving the mods' {what} failed: {e}");
            }
        }
    }
}
