using HarmonyLib;
using OpioidMod.Machines;
using Il2CppScheduleOne.Employees;
using UnityEngine;

namespace OpioidMod.Machines
{
    // Each employee's own update goes through OperatorWork first, and after it.
    [HarmonyPatch(typeof(Botanist), "UpdateBehaviour")]
    internal static class Patch_BotanistWork
    {
        /// <summary>
        /// When Before returns false, the game's UpdateBehaviour is skipped for this frame; the
        /// Postfix still runs.
        /// </summary>
        private static bool Prefix(Botanist __instance) => OperatorWork.Before(__instance);
        private static void Postfix(Botanist __instance) => OperatorWork.After(__instance, Operator.Botanist);
    }
    [HarmonyPatch(typeof(Packager), "UpdateBehaviour")]
    internal static class Patch_HandlerWork
    {
        private static bool Prefix(Packager __instance) => OperatorWork.Before(__instance);
        /// <summary>
        /// Packagers are run as Handlers, the only operator type that complains about an unloaded
        /// machine.
        /// </summary>
        private static void Postfix(Packager __instance) => OperatorWork.After(__instance, Operator.Handler);
    }

    // Every no-work reason an employee gives passes through OperatorWork before it is recorded.
    [HarmonyPatch(typeof(Employee), "SubmitNoWorkReason")]
    internal static class Patch_EmployeeNoWork
    {
        private static void Prefix(Employee __instance, ref string reason, ref string fix)
        {
            try
            {
                // An exception here is swallowed, so the game still records the reason.
                OperatorWork.OnNoWork(__instance, ref reason, ref fix);
            }
            catch { }
        }
    }
}
