using System;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Handover;
using UnityEngine;

namespace OpioidMod.Systems
{
    // Inside the namespace, so List is the game's rather than the implicitly imported one.
    using Il2CppSystem.Collections.Generic;

    // One line per offer: who the buyer is, what was offered, and the
    // chances the game worked out for it. A counteroffer prints its own
    // line when the player sets one.
    internal static partial class OfferLog
    {
        // True while this mod asks a buyer for a chance: its question is for
        // telling what they'd take, not an offer they're assessing.
        internal static bool Bypass;

        // The chances worked out for the offer being judged; -1 while
        // nothing has run. Without is the chance asked for at the offer's
        // start.
        private static float without = -1f;
        /// <summary>
        /// inputs and final keep the first chance worked out for this offer, so a later one for the
        /// same customer doesn't overwrite them.
        /// </summary>
        private static float inputs = -1f;
        private static float final = -1f;

        // The customer whose offer is being judged.
        private static nint judging;

        private static bool returned;

        /// <summary>
        /// Text for the offer's log line, filled by Begin.
        /// </summary>
        private static string who = "", what = "", kind = "", tooWeak = "";
        private static bool warned;
        private static float premium;
        private static float points;

        public static void Begin(Customer customer, List<ItemInstance> items, float price)
        {
            // Cleared before anything else, so a bad or null call leaves nothing matching from an
            // earlier offer.
            judging = IntPtr.Zero;
            inputs = final = without = -1f;
            returned = false;
            if (customer == null || items == null) return;
            try
            {
                string id = customer.NPC?.ID;
                bool opioid = Demand.HasOpioid(items);
                who = Who(customer, id);
                what = Describe(items);
                kind = opioid ? "opioid" : "other";
                premium = opioid ? Demand.Premium(customer) : 0f;
                points = Tolerance.PointsOf(id);
                tooWeak = TooWeak(customer, items) ?? "";
                // Bypass marks the chance below as this mod's own question. finally clears it even
                // if the call throws, or every later offer would be ignored.
                Bypass = true;
                // This asks for the chance with the same items and price before the real judging
                // starts.
                without = customer.GetOfferSuccessChance(items, price);
            }
            catch (Exception e) { Warn(e); }
            finally { Bypass = false; }
            // Set only after the question above, so the chances worked out inside it aren't taken
            // as the offer's. It is set even if that question failed.
            judging = customer.Pointer;
        }

        // The first inner and final chances worked out for the offer being
        // judged.
        public static void Inputs(Customer customer, float chance)
        {
            if (Judging(customer) && inputs < 0f) inputs = chance;
        }

        public static void Final(Customer customer, float chance)
        {
            if (Judging(customer) && final < 0f) final = chance;
        }

        /// <summary>
        /// True for the customer whose offer Begin opened and End hasn't logged yet.
        /// </summary>
        private static bool Judging(Customer customer)
        {
            return judging != IntPtr.Zero && customer != null && customer.Pointer == judging;
        }

        /// <summary>
        /// The customer hands the offered items back, so the offer being judged was not taken.
        /// </summary>
        public static void ItemsReturned()
        {
            if (judging != IntPtr.Zero) returned = true;
        }

        /// <summary>
        /// Logs the offer Begin opened, once: who, what for how much, whether it was taken, and
        /// the chances behind it.
        /// </summary>
        public static void End(Customer customer, List<ItemInstance> items, float price)
        {
            if (!Judging(customer)) return;
            // Cleared first, so the same offer can't be logged twice.
            judging = IntPtr.Zero;
            try
            {
                string id = customer.NPC?.ID, name = customer.NPC?.FullName ?? id ?? "?";
                // Items handed back mean a no: refused when a product was too weak for them, else
                // turned down, as for a counteroffer.
                string result = !returned ? "accepted" : tooWeak.Length > 0 ? "refused" : "turned down";
                var factors = new System.Collections.Generic.List<string>();
                // A chance still at -1 was never worked out for this offer and is left out.
                if (final >= 0f) factors.Add($"chance {Pct(final)}");
                if (inputs >= 0f) factors.Add($"the game's {Pct(inputs)}");
                if (without >= 0f) factors.Add($"{Pct(without)} without this mod");
                if (premium > 0f) factors.Add($"price felt like ${DemandRules.FeltPrice(price, premium):0}, +{Pct(premium)}");
                if (tooWeak.Length > 0) factors.Add($"{tooWeak} too weak at tolerance {points:0.00}");
                string why = factors.Count > 0 ? " (" + string.Join("; ", factors) + ")" : "";
                Log.Msg($"Offer ({kind}): {name} ({who}): {what} for ${price:0} -> {result}{why}.");
            }
            catch (Exception e) { Warn(e); }
        }

        public static void Counteroffer(Customer customer, ProductDefinition product, int quantity,
            float feltPrice, bool accepted)
        {
            // The mod's own questions are skipped, so only counteroffers the player sets are
            // logged.
            if (Bypass || customer == null || product == null) return;
            try
            {
                string id = customer.NPC?.ID, name = customer.NPC?.FullName ?? id ?? "?";
                bool opioid = Opioids.Strength(product.ID) > 0;
                float premium = opioid ? Demand.Premium(customer) : 0f;
                // The felt price is scaled up by the premium to give the price shown. For example,
                // a felt $100 with a 0.25 premium shows as $125.
                float felt = premium > 0f ? feltPrice * (1f + premium) : feltPrice;
                bool weak = Refusal.On && RefusalRules.TooWeak(Tolerance.PointsOf(id), Opioids.Strength(product.ID));
                // A weak-product refusal is logged as refused; any other no is logged as turned
                // down.
                string result = accepted ? "accepted" : weak ? "refused" : "turned down";
                var factors = new System.Collections.Generic.List<string>();
                if (premium > 0f) factors.Add($"price felt like ${feltPrice:0}, +{Pct(premium)}");
                if (weak) factors.Add($"{RefusalRules.ShortName(product.ID)} too weak at tolerance {Tolerance.PointsOf(id):0.00}");
                string why = factors.Count > 0 ? " (" + string.Join("; ", factors) + ")" : "";
                Log.Msg($"Counteroffer ({(opioid ? "opioid" : "other")}): {name} ({Who(customer, id)}): " +
                    $"{quantity} x {product.Name} for ${felt:0} -> {result}{why}.");
            }
            catch (Exception e) { Warn(e); }
        }

        public static void Reset()
        {
            // Cleared on a load, so a flag left set can't block logging or tie the next offer to a
            // customer from the old world.
            Bypass = false;
            judging = IntPtr.Zero;
            inputs = final = without = -1f;
            returned = false;
        }

        private static string Who(Customer customer, string id)
        {
            string stage = Dependence.On ? Dependence.StageOf(id).ToString() : "no dependence";
            int phase = Withdrawal.StepOf(id);
            string w = phase > 0 ? $", withdrawal {phase}" : "";
            return $"{stage}{w}, tolerance {Tolerance.PointsOf(id):0.00}, preference {OpioidPreference.Score(customer):0}";
        }

        private static string TooWeak(Customer customer, List<ItemInstance> items)
        {
            if (!Refusal.On) return null;
            float tolerance = Tolerance.PointsOf(customer.NPC?.ID);
            for (int i = 0; i < items.Count; i++)
            {
                string offered = items[i]?.ID;
                // The first item too weak for their tolerance gives the name for the log; a null
                // ID is passed on as it is.
                if (RefusalRules.TooWeak(tolerance, Opioids.Strength(offered))) return RefusalRules.ShortName(offered);
            }
            return null;
        }

        private static string Describe(List<ItemInstance> items)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemInstance instance = items[i];
                if (instance == null) continue;
                // A product stack logs its Amount; any other item logs its Quantity.
                int amount = instance.TryCast<ProductItemInstance>()?.Amount ?? instance.Quantity;
                parts.Add($"{amount} x {instance.Definition?.Name ?? instance.ID}");
            }
            // An empty list, or one with only nulls, logs as "nothing".
            return parts.Count > 0 ? string.Join(" + ", parts) : "nothing";
        }

        private static string Pct(float value)
        {
            return $"{value * 100f:0}%";
        }

        private static void Warn(Exception e)
        {
            // Only the first failure is logged, so an error on every offer can't flood the log.
            if (warned) return;
            warned = true;
            Log.Warning("Offer log: " + e.Message);
        }
    }

    // HandoverScreen.ReturnCustomerItems: see OfferLog.ItemsReturned.
    [HarmonyPatch(typeof(HandoverScreen), nameof(HandoverScreen.ReturnCustomerItems))]
    internal static class Patch_OfferLogReturned
    {
        private static void Prefix() => OfferLog.ItemsReturned();
    }
}
