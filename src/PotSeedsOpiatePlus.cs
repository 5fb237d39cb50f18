/*
 * Puts the opium poppy seed into the clipboard's seed choices by two routes. Offer appends it to
 * the ManagementUtilities singleton's Seeds list unless an entry with the poppy ID is already
 * there. The ItemFieldUI.Clicked prefix runs BeforePicker, which adds it to each field whose
 * options hold another SeedDefinition but not the poppy. Both look the seed up in the item
 * Registry, and both stop quietly when it isn't registered.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.UI.Management;

namespace OpioidMod
{
    // Inside the namespace, so List is the game's rather than the implicitly imported one.
    using Il2CppSystem.Collections.Generic;

    /// <summary>
    /// The growing clipboard plants what you pick from its seed list: the ManagementUtilities
    /// asset's "Seeds" collection plus every ItemField option of type SeedDefinition.
    /// </summary>
    internal static class PotSeeds
    {
        /// <summary>
        /// Each flag lets its message through the first time only, so repeated calls log nothing
        /// more.
        /// </summary>
        private static bool listLogged;
        private static bool pickerLogged;

        public static void Offer()
        {
            try
            {
                var seed = Seed();
                var seeds = Il2CppScheduleOne.DevUtilities.Singleton<ManagementUtilities>.Instance?.Seeds;
                if (seed == null || seeds == null) return;
                // The ID scan makes Offer safe to repeat: a list that already has the seed is left
                // unchanged.
                for (int i = 0; i < seeds.Count; i++)
                    if (seeds[i] != null && seeds[i].ID == "opioidmod_poppyseed") return;
                seeds.Add(seed);
                if (!listLogged) { listLogged = true; Log.Msg($"Pots: Opium Poppy Seeds added to the clipboard's seed list ({seeds.Count} seeds)."); }
            }
            catch (System.Exception e) { Log.Warning("Pots: couldn't add Opium Poppy Seeds to the seed list: " + e.Message); }
        }

        /// <summary>
        /// Before the picker opens: add the poppy seed to every seed list among its fields
        /// that doesn't offer it yet.
        /// </summary>
        public static void BeforePicker(ItemFieldUI ui)
        {
            var fields = ui.Fields;
            if (fields == null) return;
            SeedDefinition seed = null;

            for (int i = 0; i < fields.Count; i++)
            {
                var options = fields[i]?.Options;
                // Lists without another seed, such as other item fields, are never touched.
                if (options == null || !IsSeedList(options, out var hasOurs)) continue;
                if (hasOurs) continue;
                // The registry lookup happens at most once per call, and only when some list
                // actually needs the seed.
                if (seed == null) seed = Seed();
                if (seed == null) return;
                options.Add(seed);
                if (!pickerLogged) { pickerLogged = true; Log.Msg("Pots: the clipboard's seed picker offers Opium Poppy Seeds."); }
            }
        }

        /// <summary>
        /// Returns true only when the list holds a SeedDefinition other than the poppy; hasOurs
        /// separately reports the poppy ID. A list holding only the poppy seed returns false, so
        /// BeforePicker skips it either way.
        /// </summary>
        private static bool IsSeedList(List<ItemDefinition> options, out bool hasOurs)
        {
            bool any = false;
            hasOurs = false;
            for (int i = 0; i < options.Count; i++)
            {
                var item = options[i];
                if (item == null) continue;
                // The poppy is left out of the count so its own presence can't mark a list as a
                // seed list.
                if (item.ID == "opioidmod_poppyseed") { hasOurs = true; continue; }
                if (item.TryCast<SeedDefinition>() != null) any = true;
            }
            return any;
        }

        private static SeedDefinition Seed()
        {
            // Null when the ID isn't registered or the item isn't a SeedDefinition.
            return Il2CppScheduleOne.Registry.GetItem("opioidmod_poppyseed")?.TryCast<SeedDefinition>();
        }
    }

    [HarmonyPatch(typeof(ItemFieldUI), "Clicked")]
    internal static class Patch_PotSeedPicker
    {
        private static void Prefix(ItemFieldUI __instance)
        {
            // Errors are caught and logged so the click itself still goes ahead.
            try { PotSeeds.BeforePicker(__instance); }
            catch (System.Exception e) { Log.Warning("Pots: couldn't offer Opium Poppy Seeds in the seed picker: " + e.Message); }
        }
    }
}
