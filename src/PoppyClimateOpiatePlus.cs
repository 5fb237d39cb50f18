using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace OpioidMod
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.ObjectScripts.Pot), "GetTemperatureGrowthMultiplier")]
    internal static partial class PoppyClimate
    {
        private static bool warned;
        private static int logLines;
        private const int MaxLogLines = 40;
        private static nint potClass;
        private static readonly System.Collections.Generic.Dictionary<nint, float> lastLogged = new System.Collections.Generic.Dictionary<nint, float>();

        private static void Postfix(Il2CppScheduleOne.ObjectScripts.Pot __instance, ref float __result)
        {
            try
            {
                // Returns early unless IsReallyPot accepts the underlying pointer.
                if (__instance == null || !IsReallyPot(__instance.Pointer)) return;
                var plant = __instance.Plant;
                if (plant == null || plant.SeedDefinition == null
                    || plant.SeedDefinition.ID != "opioidmod_poppyseed") return;

                // Only poppy pots reach this point. Every other plant keeps the game's warmth
                // multiplier untouched.
                float celsius = __instance.GetAverageTileTemperature();
                float vanilla = __result;
                // If anything above throws, __result is still the game's value, so poppies fall
                // back to the normal bonus.
                __result = Multiplier(celsius);
                LogChange(__instance.Pointer, celsius, vanilla, __result);
            }
            catch (System.Exception e)
            {
                if (!warned) { warned = true; Log.Warning("Poppy climate: " + e.Message + ". Poppies keep the game's temperature bonus."); }
            }
        }

        /// <summary>
        /// Logs at most MaxLogLines lines per session. A pot is logged again only when its
        /// multiplier, rounded to 0.1, changes.
        /// </summary>
        private static void LogChange(System.IntPtr pot, float celsius, float vanilla, float poppy)
        {
            if (logLines >= MaxLogLines) return;
            float shown = System.MathF.Round(poppy, 1);
            // For example, 1.21x and 1.24x both show as 1.2, so the second is skipped for that
            // pot.
            if (lastLogged.TryGetValue(pot, out float seen) && seen == shown) return;
            lastLogged[pot] = shown;
            logLines++;
            Log.Msg($"Poppy climate: pot at {celsius:0.0} C grows poppies at {poppy:0.00}x (other plants would get {vanilla:0.00}x)."
                + (logLines == MaxLogLines ? " No more of these lines this session." : ""));
        }

        public static float Multiplier(float celsius) =>
            Systems.ClimateRules.PoppyGrowth(celsius, Peak, Halving);

        /// <summary>
        /// Read from config "PoppyColdPeak" with default 3 and bounds 1 to 10.
        /// </summary>
        public static float Peak => Cfg.Number("PoppyColdPeak", Systems.ClimateRules.DefaultPeak, 1f, 10f);

        /// <summary>
        /// Read from config "PoppyHeatHalving" with default 5 and bounds 1 to 40.
        /// </summary>
        public static float Halving => Cfg.Number("PoppyHeatHalving", Systems.ClimateRules.DefaultHalving, 1f, 40f);

        /// <summary>
        /// Harmony hooks the native method, and a method a class inherits is the same native
        /// method for every class that shares it, so the wrapper handed in as __instance is no
        /// proof that the object is a pot. The native object's own class is checked against Pot's
        /// (a class derived from Pot counts as a pot). Pot's class is looked up once.
        /// </summary>
        private static bool IsReallyPot(System.IntPtr pointer)
        {
            if (pointer == System.IntPtr.Zero) return false;
            if (potClass == 0) potClass = Il2CppInterop.Runtime.Il2CppClassPointerStore<Il2CppScheduleOne.ObjectScripts.Pot>.NativeClassPtr;
            nint objectClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(pointer);
            return objectClass != 0 && Il2CppInterop.Runtime.IL2CPP.il2cpp_class_is_assignable_from(potClass, objectClass);
        }
    }
}
