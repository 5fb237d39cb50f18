/*
 * Hooks the game's station output grade and the drier's filter through Harmony postfixes. For
 * recipes whose ID starts with the mod's prefix, Apply turns the ingredient list into IDs and
 * grades, plus counts where needed, and asks QualityRules for a fixed grade. Purifying or graded
 * recipes use ForCycle. All other recipes of the mod use CarryThrough against the recipe's own
 * ingredient slots. A None result keeps the game's grade. The drier postfixes only ever turn a
 * refusal into an acceptance, for the mod's poppy below Heavenly.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;
using BaseItemDefinition = Il2CppScheduleOne.Core.Items.Framework.BaseItemDefinition;
using BaseItemInstance = Il2CppScheduleOne.Core.Items.Framework.BaseItemInstance;
using EQuality = Il2CppScheduleOne.ItemFramework.EQuality;

namespace OpioidMod.Systems
{
    /// <summary>
    /// Sets the output grade of the mod's own station recipes through
    /// QualityRules, and lets the drier accept the mod's poppy.
    /// </summary>
    internal static class Quality
    {
        /// <summary>
        /// One entry per input instance; items with no quality component get QualityRules.None. A
        /// null list gives an empty result.
        /// </summary>
        public static List<(string ID, int Quality)> Inputs(Il2CppSystem.Collections.Generic.List<ItemInstance> items)
        {
            var list = new List<(string, int)>();
            if (items == null) return list;
            for (int i = 0; i < items.Count; i++)
            {
                ItemInstance item = items[i];
                // A null item gives a null ID through the conditional cast and is skipped.
                string id = ((BaseItemInstance)item)?.ID;
                if (id == null) continue;
                var qc = item.TryCast<QualityItemInstance>();
                list.Add((id, qc != null ? (int)qc.Quality : QualityRules.None));
            }
            return list;
        }

        /// <summary>
        /// Every input stack's ID, grade and count.
        /// </summary>
        public static List<(string ID, int Quality, int Count)> Stacks(Il2CppSystem.Collections.Generic.List<ItemInstance> items)
        {
            // Like Inputs but keeps each stack's quantity, which CarryThrough needs to weigh
            // grades against required counts.
            var list = new List<(string, int, int)>();
            if (items == null) return list;
            for (int i = 0; i < items.Count; i++)
            {
                ItemInstance item = items[i];
                string id = ((BaseItemInstance)item)?.ID;
                if (id == null) continue;
                var qc = item.TryCast<QualityItemInstance>();
                list.Add((id, qc != null ? (int)qc.Quality : QualityRules.None, item.Quantity));
            }
            return list;
        }

        /// <summary>
        /// The recipe's ingredients, IDs plus required counts, for
        /// QualityRules.CarryThrough.
        /// </summary>
        private static List<(IReadOnlyList<string> IDs, int Quantity)> RecipeInputs(StationRecipe recipe)
        {
            // Each ingredient slot can accept several item IDs and needs a fixed quantity; a slot
            // whose item list is null is left out entirely.
            var list = new List<(IReadOnlyList<string>, int)>();
            Il2CppSystem.Collections.Generic.List<StationRecipe.IngredientQuantity> ingredients = recipe.Ingredients;
            if (ingredients == null) return list;
            // The IL2CPP list is walked with its own enumerator.
            var e = ingredients.GetEnumerator();
            while (e.MoveNext())
            {
                StationRecipe.IngredientQuantity q = e.Current;
                var IDs = new List<string>();
                Il2CppSystem.Collections.Generic.List<ItemDefinition> items = q?.Items;
                if (items != null)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        string id = ((BaseItemDefinition)items[i])?.ID;
                        if (id != null) IDs.Add(id);
                    }
                    list.Add((IDs, q.Quantity));
                }
            }
            return list;
        }

        /// <summary>
        /// For a purifying recipe, what blocks it with the station's current
        /// ingredients. Null when it's fine or not a purifying recipe.
        /// </summary>
        public static string PurifyBlocker(ChemistryStation station, StationRecipe recipe)
        {
            try
            {
                // Only recipes QualityRules knows as purifying are checked; any other recipe is
                // never blocked here.
                string id = recipe.RecipeID;
                return QualityRules.PurifiedDrug(id) == null
                    ? null
                    : QualityRules.PurifyBlocker(id, Inputs(station.GetIngredients()));
            }
            catch (Exception e)
            {
                // A failure counts as not blocked, so the station stays usable.
                Warn("purify check: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Overrides <paramref name="result"/> for an opioidmod recipe when the
        /// mod knows a fixed grade; leaves everything else alone, so another
        /// mod's recipes are never shaped by this one's table.
        /// </summary>
        public static void Apply(StationRecipe recipe, Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients, ref EQuality result)
        {
            try
            {
                string id = recipe?.RecipeID;
                // Other recipes keep the game's own grade.
                if (id == null || !id.StartsWith("opioidmod:", StringComparison.OrdinalIgnoreCase)) return;
                int mapped = QualityRules.PurifiedDrug(id) == null && !QualityRules.IsGraded(id)
                    ? QualityRules.CarryThrough(RecipeInputs(recipe), Stacks(ingredients))
                    : QualityRules.ForCycle(id, Inputs(ingredients));
                // None means QualityRules has no opinion, so the game's result stands.
                if (mapped == QualityRules.None) return;
                var fixedGrade = (EQuality)mapped;
                if (fixedGrade != result &&
                    logged.Add(id + ":" + mapped))
                    Log.Msg($"Quality: {recipe.RecipeTitle} comes out {fixedGrade} (the game alone said {result}).");
                result = fixedGrade;
            }
            catch (Exception e)
            {
                Warn("cycle quality: " + e.Message);
            }
        }

        /// <summary>
        /// Whether this is the mod's poppy below the top grade, which the
        /// drier should accept.
        /// </summary>
        public static bool Dryable(ItemInstance item)
        {
            try
            {
                if (item == null || !string.Equals(((BaseItemInstance)item).ID, "opioidmod_opiumpoppy", StringComparison.OrdinalIgnoreCase)) return false;
                var qc = item.TryCast<QualityItemInstance>();
                // Heavenly and anything without a quality component are refused; those the
                // filter's own checks decide.
                return qc != null && qc.Quality < EQuality.Heavenly;
            }
            catch { return false; }
        }

        /// <summary>
        /// Case-insensitive, matching the prefix test on recipe IDs.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool warned;

        /// <summary>
        /// Shared by every failure in this class, so after the first warning the rest are silent.
        /// </summary>
        private static void Warn(string message)
        {
            if (warned) return;
            warned = true;
            Log.Warning("Quality: " + message);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.StationFramework.StationRecipe), "CalculateQuality")]
    internal static class Patch_CycleQuality
    {
        /// <summary>
        /// Runs after the game's CalculateQuality and may replace its result in place.
        /// </summary>
        private static void Postfix(StationRecipe __instance, Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients, ref EQuality __result)
            => Quality.Apply(__instance, ingredients, ref __result);
    }

    /// <summary>
    /// Lets the drier's filter accept our plant, through both of its checks.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.ItemFramework.ItemFilter_Dryable), "IsItemDryable")]
    internal static class Patch_PoppyDryable
    {
        /// <summary>
        /// __0 is the first argument of the patched method, the item being checked.
        /// </summary>
        private static void Postfix(ItemInstance __0, ref bool __result)
        {
            // Never clears a true result, so items the game already accepts stay accepted.
            if (!__result && Quality.Dryable(__0)) __result = true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.ItemFramework.ItemFilter_Dryable), "DoesItemMatchFilter")]
    internal static class Patch_PoppyDryableSlot
    {
        private static void Postfix(ItemInstance __0, ref bool __result)
        {
            if (!__result && Quality.Dryable(__0)) __result = true;
        }
    }
}
