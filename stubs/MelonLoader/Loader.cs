// Stand-in for MelonLoader's start-up: what the loader does for a mod, shared by the example host and the tests.
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public static class Loader
    {
        /// <summary>One frame at 60 frames a second.</summary>
        public const float FrameSeconds = 1f / 60f;

        public static MelonMod Mod { get; private set; }

        /// <summary>
        /// Creates the mod named by the assembly's MelonInfo, gives it its logger and Harmony
        /// instance, initialises it, applies the assembly's Harmony patches and late-initialises it.
        /// </summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo, so there is no mod to load.");
            if (!typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException($"{info.SystemType} is not a MelonMod.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new Harmony(assembly.FullName);
            MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
            Mod = mod;
            mod.OnInitializeMelon();
            mod.HarmonyInstance.PatchAll(assembly);
            mod.OnLateInitializeMelon();
            MelonPreferences.Save();
            return mod;
        }

        /// <summary>Runs frames: game time moves on, the game's behaviours update, then the mod's OnUpdate and OnLateUpdate.</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Time.Advance(FrameSeconds);
                UnityEngine.MonoBehaviour.RunFrame();
                Mod?.OnUpdate();
                Mod?.OnLateUpdate();
            }
        }

        /// <summary>What the loader does as the game closes: tells the mod and saves the settings.</summary>
        public static void Quit()
        {
            Mod?.OnApplicationQuit();
            MelonPreferences.Save();
        }
    }
}
