using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace OpioidMod.Systems
{
    // A product is packed when one of its colliders overlaps a trigger on the
    // package. The tablets carry an oversized collider, so right after a
    // product is made, or loaded back, it swaps its collider for cocaine's.
    [HarmonyPatch(typeof(FunctionalProduct), nameof(FunctionalProduct.Awake))]
    internal static class Patch_FunctionalProductAwake
    {
        /// <summary>
        /// Covers products loaded back, which go through Awake without a station.
        /// </summary>
        private static void Postfix(FunctionalProduct __instance)
        {
            PackagingFix.Prepare(__instance);
        }
    }

    /// <summary>
    /// Runs after the game sets up a product on a packaging station. The game may change the
    /// visuals here, so Prepare runs again.
    /// </summary>
    [HarmonyPatch(typeof(FunctionalProduct), nameof(FunctionalProduct.Initialize), new[] { typeof(PackagingStation), typeof(ItemInstance), typeof(Transform), typeof(bool) })]
    internal static class Patch_FunctionalProductInitStation
    {
        private static void Postfix(FunctionalProduct __instance)
        {
            PackagingFix.Prepare(__instance);
        }
    }

    /// <summary>
    /// Runs after setup from an item alone. Track ignores products it already holds.
    /// </summary>
    [HarmonyPatch(typeof(FunctionalProduct), nameof(FunctionalProduct.Initialize), new[] { typeof(ItemInstance) })]
    internal static class Patch_FunctionalProductInitItem
    {
        private static void Postfix(FunctionalProduct __instance)
        {
            PackagingFix.Prepare(__instance);
        }
    }
}
