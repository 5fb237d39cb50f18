/*
 * Works out the quality tier, from 0 (Trash) to 4 (Heavenly), or -1 for none, that a crafting
 * cycle produces. ForCycle picks a rule from the recipe id. A purify recipe in the Purifies table
 * raises the lowest tier of that drug among the inputs by one. The two graded recipes take the
 * worst Grade of their base ingredient ids. CarryThrough consumes stacks against a recipe's slots
 * and reports the lowest tier it used, and PurifyBlocker returns the player-facing reason a purify
 * should not start.
 */
using System;
using System.Collections.Generic;

namespace OpioidMod.Systems
{
    static class QualityRules
    {
        /// <summary>
        /// A smaller number means worse quality, and every lowest-tier search below relies on this
        /// order.
        /// </summary>
        public const int Trash = 0;
        public const int Poor = 1;
        public const int Standard = 2;
        public const int Premium = 3;
        public const int Heavenly = 4;

        /// <summary>
        /// Marks no tier. Each lowest-tier search starts from it as unset, so it must stay outside
        /// 0 to 4.
        /// </summary>
        public const int None = -1;

        /// <summary>
        /// Maps each purify recipe id to the drug id it purifies, and lookups ignore case.
        /// </summary>
        static readonly Dictionary<string, string> Purifies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["opioidmod:purify-morphine"] = "opioidmod:morphine",
            ["opioidmod:purify-heroin"] = "opioidmod:heroin",
            ["opioidmod:purify-oxycodone"] = "opioidmod:oxycodone",
            ["opioidmod:purify-percocet"] = "opioidmod:percocet",
            ["opioidmod:purify-fentanyl"] = "opioidmod:fentanyl",
            ["opioidmod:purify-lacedheroin"] = "opioidmod:lacedheroin",
        };

        public static IEnumerable<KeyValuePair<string, string>> PurifyRecipes => Purifies;

        /// <summary>
        /// Only the low, plain and high base ingredients are graded, as Poor, Standard and Premium.
        /// Any other id, null or empty gives None, so Grade never yields Trash or Heavenly.
        /// </summary>
        public static int Grade(string itemId)
        {
            if (string.IsNullOrEmpty(itemId))
            {
                return None;
            }
            if (Same(itemId, "opioidmod_pharmabase_low") || Same(itemId, "opioidmod_syntheticfeedstock_low"))
            {
                return Poor;
            }
            if (Same(itemId, "opioidmod_pharmabase") || Same(itemId, "opioidmod_syntheticfeedstock"))
            {
                return Standard;
            }
            if (Same(itemId, "opioidmod_pharmabase_high") || Same(itemId, "opioidmod_syntheticfeedstock_high"))
            {
                return Premium;
            }
            return None;
        }

        /// <summary>
        /// Null when the recipe is not a purify recipe, which is how ForCycle and PurifyBlocker
        /// tell purify recipes apart.
        /// </summary>
        public static string PurifiedDrug(string recipeId)
        {
            return recipeId != null && Purifies.TryGetValue(recipeId, out string drug) ? drug : null;
        }

        public static bool IsGraded(string recipeId)
        {
            return recipeId != null && (Same(recipeId, "opioidmod:blend-mixer") || Same(recipeId, "opioidmod:fentanyl-lab"));
        }

        /// <summary>
        /// Raises a tier by one, capped at Heavenly: Standard 2 gives Premium 3, and Heavenly 4
        /// stays 4. The clamp would turn None into Trash, so ForCycle checks for None first.
        /// </summary>
        public static int Purified(int tier) => Math.Clamp(tier + 1, Trash, Heavenly);

        public static int ForCycle(string recipeId, IEnumerable<(string id, int tier)> inputs)
        {
            if (inputs == null)
            {
                return None;
            }

            string drug = PurifiedDrug(recipeId);
            if (drug != null)
            {
                // Only inputs that are the drug itself count. Heroin at tiers 2 and 3 gives
                // Purified(2), which is 3.
                int lowest = LowestOf(drug, inputs);
                return lowest == None ? None : Purified(lowest);
            }

            if (IsGraded(recipeId))
            {
                int lowest = None;
                // Graded recipes ignore each input's tier and grade by id alone, keeping the
                // worst. A high base (Premium) plus a low feedstock (Poor) gives Poor.
                foreach ((string id, int tier) in inputs)
                {
                    int grade = Grade(id);
                    if (grade != None && (lowest == None || grade < lowest))
                    {
                        lowest = grade;
                    }
                }
                return lowest;
            }

            return None;
        }

        /// <summary>
        /// Fills each recipe slot first-fit, in stack order, and returns the lowest tier among
        /// stacks that supplied anything. A slot that cannot be filled is not an error; only what
        /// was taken counts.
        /// </summary>
        public static int CarryThrough(IEnumerable<(IReadOnlyList<string> options, int amount)> recipe, IReadOnlyList<(string id, int tier, int amount)> stacks)
        {
            if (recipe == null || stacks == null)
            {
                return None;
            }

            // Amounts are copied, with negatives treated as zero, so the caller's stacks stay
            // untouched and a stack drawn on by one slot has less left for the next.
            var left = new int[stacks.Count];
            for (int i = 0; i < stacks.Count; i++)
            {
                left[i] = Math.Max(0, stacks[i].amount);
            }

            int lowest = None;
            foreach ((IReadOnlyList<string> options, int amount) in recipe)
            {
                int need = amount;
                // Example: a slot needing 3 against stacks (tier 3, 2 left) then (tier 1, 5 left)
                // takes 2 then 1, so the result is 1.
                for (int i = 0; i < stacks.Count && need > 0; i++)
                {
                    if (left[i] <= 0 || !Accepts(options, stacks[i].id))
                    {
                        continue;
                    }
                    int use = Math.Min(need, left[i]);
                    left[i] -= use;
                    need -= use;
                    int tier = stacks[i].tier;
                    // Stacks without a tier are still consumed but never set the result.
                    if (tier != None && (lowest == None || tier < lowest))
                    {
                        lowest = tier;
                    }
                }
            }
            return lowest;
        }

        static bool Accepts(IReadOnlyList<string> options, string id)
        {
            if (options == null || string.IsNullOrEmpty(id))
            {
                return false;
            }
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i] != null && Same(options[i], id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a reason to refuse a purify, or null. Non-purify recipes and inputs holding no
        /// tiered copy of the drug are never blocked.
        /// </summary>
        public static string PurifyBlocker(string recipeId, IEnumerable<(string id, int tier)> inputs)
        {
            string drug = PurifiedDrug(recipeId);
            if (drug == null || inputs == null)
            {
                return null;
            }

            int lowest = None;
            int highest = None;
            foreach ((string id, int tier) in inputs)
            {
                if (tier == None || !Same(id, drug))
                {
                    continue;
                }
                lowest = lowest == None ? tier : Math.Min(lowest, tier);
                highest = highest == None ? tier : Math.Max(highest, tier);
            }
            if (lowest == None)
            {
                return null;
            }
            // Mixed tiers are refused; otherwise ForCycle would grade the whole batch from its
            // lowest tier.
            if (lowest != highest)
            {
                return "Purify one quality at a time.";
            }
            return lowest >= Heavenly ? "Already Heavenly. It can't get any purer." : null;
        }

        /// <summary>
        /// None when no input is the drug with a tier.
        /// </summary>
        static int LowestOf(string drug, IEnumerable<(string id, int tier)> inputs)
        {
            int lowest = None;
            foreach ((string id, int tier) in inputs)
            {
                if (tier != None && Same(id, drug) && (lowest == None || tier < lowest))
                {
                    lowest = tier;
                }
            }
            return lowest;
        }

        /// <summary>
        /// Ordinal and case-insensitive; two nulls count as equal.
        /// </summary>
        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
