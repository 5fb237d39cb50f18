/*
 * Swaps the harvested item for opium poppies when a coca-type plant grew from the poppy seed. The
 * quantity and quality of the item the game produced carry over, and any failure leaves the game's
 * own result in place.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;

namespace OpioidMod
{
    [HarmonyPatch(typeof(CocaPlant), "GetHarvestedProduct")]
    internal static class PoppyHarvest
    {
        private static bool warned;

        private static void Postfix(CocaPlant __instance, int quantity, ref ItemInstance __result)
        {
            try
            {
                if (__instance == null || __instance.SeedDefinition == null) return;
                if (__instance.SeedDefinition.ID != "opioidmod_poppyseed") return;
                // A result that is already poppies is left alone.
                if (__result != null && __result.ID == "opioidmod_opiumpoppy") return;

                ItemDefinition def = Il2CppScheduleOne.Registry.GetItem("opioidmod_opiumpoppy");
                if (def == null) return;
                // Uses the game's result quantity when it has one, otherwise the requested
                // quantity; Max then keeps at least one item.
                int amount = __result != null ? __result.Quantity : quantity;
                var vanilla = __result?.TryCast<QualityItemInstance>();
                ItemInstance poppies = def.GetDefaultInstance(System.Math.Max(1, amount));
                var made = poppies.TryCast<QualityItemInstance>();
                // Quality carries over only when both items are quality items.
                if (vanilla != null && made != null) made.Quality = vanilla.Quality;
                __result = poppies;
            }
            catch (System.Exception e)
            {
                // Warns once, so a repeated failure on every harvest doesn't flood the log.
                if (!warned) { warned = true; Log.Warning("Poppy harvest: " + e.Message); }
            }
        }
    }
}
