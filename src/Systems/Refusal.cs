/*
 * Makes customers whose opioid tolerance has outgrown a product stop buying it, through Harmony
 * postfixes on the game's customer class. RefusalRules judges tolerance points from
 * Tolerance.PointsOf against product strength. Refusal trims the products a customer will order,
 * zeroes the success chance of offers holding a too-weak item and rejects counteroffers, sending
 * texts under per-customer cooldowns. The spoken refusal in person needs three steps in order. The
 * offer callback's prefix records the customer, the success-chance postfix marks the refused
 * product, and the callback's postfix speaks the line and clears that shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet;
using UnityEngine;
using S1Customer = Il2CppScheduleOne.Economy.Customer;

namespace OpioidMod.Systems
{
    static partial class Refusal
    {
        /// <summary>
        /// Text cooldown keyed by NPC id. Blocked checks it and SteppedUpKey stamps it, so the two
        /// kinds of text share one timer.
        /// </summary>
        static readonly Cooldowns texts = new Cooldowns();
        /// <summary>
        /// A separate timer, so counteroffer texts neither wait on nor delay the other texts.
        /// </summary>
        static readonly Cooldowns counterofferTexts = new Cooldowns();
        /// <summary>
        /// Holds the wanted level last logged for each NPC id, so FilterOrderable logs a customer
        /// again only when that level changes.
        /// </summary>
        static readonly Dictionary<string, int> loggedWanted = new Dictionary<string, int>();
        /// <summary>
        /// Holds the places that have already warned. Reset leaves it alone, so each place warns at
        /// most once while the mod is loaded.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();

        /// <summary>
        /// Status set by Patch_RefusalOfferSubmitted.Prepare and shown by Report.
        /// </summary>
        internal static string OfferHook = "not set up";

        const float CounterofferTextSeconds = 60f;

        public static bool On => Cfg.Tolerance.Value && Cfg.RefuseWeakOpioids.Value;

        static float Points(S1Customer customer) => Tolerance.PointsOf(customer?.NPC?.ID);

        /// <summary>
        /// Days from the DemandTextDays setting, multiplied by DependenceRules.DaySeconds to match
        /// the Time.time stamps kept in texts.
        /// </summary>
        static float TextCooldown => Cfg.Number("DemandTextDays", 1f, 0.05f, 30f) * DependenceRules.DaySeconds;

        /// <summary>
        /// Clears cooldowns, logged levels and any pending in-person offer so nothing carries over.
        /// </summary>
        public static void Reset()
        {
            texts.Clear();
            counterofferTexts.Clear();
            loggedWanted.Clear();
            offerCustomer = IntPtr.Zero;
            refusedOffer = null;
        }

        /// <summary>
        /// Logs only the first exception for each place name, so a repeating failure cannot flood
        /// the log.
        /// </summary>
        public static void Warn(string where, Exception e)
        {
            if (warned.Add(where))
            {
                Log.Warning("Refusal: " + where + ": " + e.Message);
            }
        }

        static string NameOf(S1Customer customer, string id) => customer.NPC?.FullName ?? id;

        /// <summary>
        /// Removes, in place, each opioid on a customer's orderable list that is too weak for their
        /// tolerance. If every opioid was removed, the customer may text asking for something
        /// stronger.
        /// </summary>
        public static void FilterOrderable(S1Customer customer, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> list)
        {
            if (!On || list == null || customer == null)
            {
                return;
            }
            string id = customer.NPC?.ID;
            if (id == null)
            {
                return;
            }

            float points = Tolerance.PointsOf(id);
            int wanted = RefusalRules.Wanted(points);
            // Wanted is 0 while even strength 1 still works, so nothing can be too weak.
            if (wanted == 0)
            {
                return;
            }

            string dropped = null;
            bool kept = false;
            // Walks backwards so RemoveAt never shifts entries still to be visited.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                string productId = list[i]?.Item1?.ID;
                int strength = Opioids.Strength(productId);
                // Products of strength 0 count as neither dropped nor kept.
                if (strength == 0)
                {
                    continue;
                }
                if (RefusalRules.TooWeak(points, strength))
                {
                    dropped = productId;
                    list.RemoveAt(i);
                }
                else
                {
                    kept = true;
                }
            }
            if (dropped == null)
            {
                return;
            }

            string name = NameOf(customer, id);
            // A missing entry or a changed level logs. The name logged is the last product
            // removed, which is the one nearest the front of the list.
            if (!loggedWanted.TryGetValue(id, out int had) || had != wanted)
            {
                loggedWanted[id] = wanted;
                Log.Msg($"Refusal: {name} won't order {RefusalRules.ShortName(dropped)} any more (tolerance {points:0.00}); they want {RefusalRules.WantedName(wanted)}.");
            }
            // Only when something was dropped and no opioid survived, since a customer with a
            // strong enough product still has something to order.
            if (!kept)
            {
                Blocked(customer, id, name, wanted);
            }
        }

        /// <summary>
        /// Server only. Logs only when CustomerTexts.Offer reports the text was sent.
        /// </summary>
        static void Blocked(S1Customer customer, string id, string name, int wanted)
        {
            if (!InstanceFinder.IsServer)
            {
                return;
            }
            var stage = Dependence.StageOf(id);
            string key = TextRules.BlockedKey(wanted, stage);
            // The empty-key check comes first because Try stamps the time on success; a stage and
            // level with no text must not use up the cooldown.
            if (key.Length == 0 || !texts.Try(id, Time.time, TextCooldown))
            {
                return;
            }
            if (CustomerTexts.Offer(id, key, name, null, wanted))
            {
                Log.Msg($"Refusal: {name} ({stage}) will text for {RefusalRules.WantedName(wanted)}; nothing on offer works for them.");
            }
        }

        /// <summary>
        /// Pending in-person offer: the native pointer of the customer being offered to, and the
        /// too-weak product found for them.
        /// </summary>
        static IntPtr offerCustomer = IntPtr.Zero;
        static string refusedOffer;

        /// <summary>
        /// For Hooked or later, stamps the shared texts timer so a blocked text waits a full
        /// TextCooldown after this one. With refusal off, the stage is taken as Curious rather than
        /// read from Dependence.
        /// </summary>
        public static string SteppedUpKey(string npcId, int level)
        {
            DependenceStage stage = On ? Dependence.StageOf(npcId) : DependenceStage.Curious;
            if (stage >= DependenceStage.Hooked)
            {
                texts.Stamp(npcId, Time.time);
            }
            return TextRules.ToleranceKey(level, stage);
        }

        /// <summary>
        /// Called from the prefix. Marks this customer as the one being offered to and drops any
        /// refusal left over from before.
        /// </summary>
        public static void OfferSubmitted(S1Customer customer)
        {
            offerCustomer = customer.Pointer;
            refusedOffer = null;
        }

        /// <summary>
        /// Called from the postfix. Pending state is copied and cleared before any early return, so
        /// a refusal never leaks into the next offer.
        /// </summary>
        public static void OfferJudged(S1Customer customer)
        {
            string refused = refusedOffer;
            offerCustomer = IntPtr.Zero;
            refusedOffer = null;

            string id = customer.NPC?.ID;
            if (refused == null || id == null)
            {
                return;
            }
            float points = Points(customer);
            var stage = Dependence.StageOf(id);
            // Example: Percs refused, wanted 2, a stage below Hooked gives "Percs? Doesn't do
            // anything for me any more. Got any Oxy?", shown for 5 seconds.
            string line = RefusalRules.OfferLine(RefusalRules.ShortName(refused), RefusalRules.Wanted(points), stage);
            customer.NPC?.ShowWorldSpaceDialogue(line, 5f);
            Log.Msg($"Refusal: {NameOf(customer, id)} ({stage}) refused your offer of {RefusalRules.ShortName(refused)} (tolerance {points:0.00}): \"{line}\"");
        }

        /// <summary>
        /// Stops at the first too-weak item. The product is kept for the spoken line only when the
        /// pointer matches the pending customer.
        /// </summary>
        public static void JudgeOffer(S1Customer customer, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items, ref float chance)
        {
            if (!On || customer == null || items == null)
            {
                return;
            }
            float points = Points(customer);
            for (int i = 0; i < items.Count; i++)
            {
                string offered = items[i]?.ID;
                if (!RefusalRules.TooWeak(points, Opioids.Strength(offered)))
                {
                    continue;
                }
                // One product too weak for their tolerance and they won't take the offer at all.
                chance = 0f;
                // Only the offer being made in person gets the line from OfferJudged; any other
                // asking for the chance is just zeroed.
                if (offerCustomer != IntPtr.Zero && customer.Pointer == offerCustomer)
                {
                    refusedOffer = offered;
                }
                return;
            }
        }

        /// <summary>
        /// The rejection applies on server and client alike. Only the server texts, at most once
        /// per 60 seconds of unscaled time per customer, so a changed time scale does not shorten
        /// the wait.
        /// </summary>
        public static void JudgeCounteroffer(S1Customer customer, Il2CppScheduleOne.Product.ProductDefinition product, ref bool accepted)
        {
            if (!On || customer == null || product == null)
            {
                return;
            }
            string id = customer.NPC?.ID;
            float points = Points(customer);
            if (id == null || !RefusalRules.TooWeak(points, Opioids.Strength(product.ID)))
            {
                return;
            }

            accepted = false;
            if (!InstanceFinder.IsServer || !counterofferTexts.Try(id, Time.unscaledTime, CounterofferTextSeconds))
            {
                return;
            }
            var stage = Dependence.StageOf(id);
            string drug = RefusalRules.ShortName(product.ID);
            CustomerTexts.Offer(id, TextRules.CounterofferKey(stage), NameOf(customer, id), product.ID, RefusalRules.Wanted(points));
            Log.Msg($"Refusal: {NameOf(customer, id)} ({stage}) turned down a counteroffer of {drug} (tolerance {points:0.00}).");
        }

        /// <summary>
        /// Counts customers wanting strength 2 and strength 3 and logs them with the offer hook
        /// status, skipping null entries.
        /// </summary>
        public static void Report(IEnumerable<ToleranceEntry> entries)
        {
            if (!On)
            {
                Log.Msg("Refusal: off (RefuseWeakOpioids or Tolerance).");
                return;
            }
            int oxy = 0;
            int heroin = 0;
            foreach (var entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }
                int wanted = RefusalRules.Wanted(entry.Points);
                if (wanted == 2)
                {
                    oxy++;
                }
                else if (wanted == 3)
                {
                    heroin++;
                }
            }
            Log.Msg($"Refusal: {oxy} customers refuse Percs, {heroin} refuse Percs, Oxy and morphine. Offer line and offer log: {OfferHook}.");
        }
    }

    /// <summary>
    /// Exceptions are caught and warned, so a failure here never breaks the game's method.
    /// </summary>
    [HarmonyPatch(typeof(S1Customer), "GetOrderableProductsWithQuantities")]
    static class Patch_RefusalOrderable
    {
        static void Postfix(S1Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<Il2CppScheduleOne.Product.ProductDefinition, int>> __result)
        {
            try
            {
                Refusal.FilterOrderable(__instance, __result);
            }
            catch (System.Exception e)
            {
                Refusal.Warn("orderable products", e);
            }
        }
    }

    [HarmonyPatch(typeof(S1Customer), "GetOfferSuccessChance")]
    static class Patch_RefusalOffer
    {
        /// <summary>
        /// Runs after other postfixes, so the zeroed chance is the value the game and
        /// OfferLog.Final see.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(S1Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> items, ref float __result)
        {
            // When set, the chance is left unchanged and nothing is logged.
            if (OfferLog.Bypass)
            {
                return;
            }
            try
            {
                Refusal.JudgeOffer(__instance, items, ref __result);
            }
            catch (System.Exception e)
            {
                Refusal.Warn("offer chance", e);
            }
            OfferLog.Final(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(S1Customer), nameof(S1Customer.EvaluateCounteroffer))]
    static class Patch_RefusalCounteroffer
    {
        /// <summary>
        /// __1 and __2 are the game's other arguments, passed through unchanged to OfferLog.
        /// </summary>
        static void Postfix(S1Customer __instance, Il2CppScheduleOne.Product.ProductDefinition product, int __1, float __2, ref bool __result)
        {
            try
            {
                Refusal.JudgeCounteroffer(__instance, product, ref __result);
            }
            catch (System.Exception e)
            {
                Refusal.Warn("counteroffer", e);
            }
            OfferLog.Counteroffer(__instance, product, __1, __2, __result);
        }
    }

    /// <summary>
    /// The target comes from TargetMethod once Prepare has found it by reflection.
    /// </summary>
    [HarmonyPatch]
    static class Patch_RefusalOfferSubmitted
    {
        static System.Reflection.MethodBase target;

        /// <summary>
        /// Looks for the first void instance method whose name has the given prefix and that takes
        /// a list of ItemInstance and a float. Returning false makes Harmony skip this patch. Then
        /// offerCustomer stays zero, so JudgeOffer still zeroes the chance but no custom line is
        /// spoken. A cached target makes a later call return at once.
        /// </summary>
        static bool Prepare()
        {
            if (target != null)
            {
                return true;
            }
            try
            {
                foreach (var m in typeof(S1Customer).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    var ps = m.GetParameters();
                    if (m.ReturnType == typeof(void)
                        && m.Name.StartsWith("Method_Private_Void_List_1_ItemInstance_Single", StringComparison.Ordinal)
                        && ps.Length == 2
                        && ps[0].ParameterType == typeof(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance>)
                        && ps[1].ParameterType == typeof(float))
                    {
                        target = m;
                        // Reported later by Report, as are the failure cases below.
                        Refusal.OfferHook = "ready (" + m.Name + ")";
                        return true;
                    }
                }
                Refusal.OfferHook = "couldn't find the game's offer callback, so refusals in person show the base game's line";
            }
            catch (System.Exception e)
            {
                Refusal.OfferHook = "couldn't look for the game's offer callback: " + e.Message;
            }
            return false;
        }

        static System.Reflection.MethodBase TargetMethod() => target;

        /// <summary>
        /// Opens the pending offer before the callback runs. OfferLog.Begin sits outside the try,
        /// so it runs even if that fails.
        /// </summary>
        static void Prefix(S1Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> __0, float __1)
        {
            try
            {
                Refusal.OfferSubmitted(__instance);
            }
            catch (System.Exception e)
            {
                Refusal.Warn("offer submitted", e);
            }
            OfferLog.Begin(__instance, __0, __1);
        }

        /// <summary>
        /// Speaks any refusal line and closes the pending offer after the callback returns.
        /// </summary>
        static void Postfix(S1Customer __instance, Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemInstance> __0, float __1)
        {
            try
            {
                Refusal.OfferJudged(__instance);
            }
            catch (System.Exception e)
            {
                Refusal.Warn("offer line", e);
            }
            OfferLog.End(__instance, __0, __1);
        }
    }

    /// <summary>
    /// Pure rules that turn tolerance points and product strength into decisions and spoken text.
    /// </summary>
    static class RefusalRules
    {
        const float Epsilon = 0.0001f;

        /// <summary>
        /// Too weak means a positive strength, finite points, and DependenceRules.Weakness reaching
        /// 1 for the points plus 0.0001. Strength 0 or below, NaN and infinite points never refuse.
        /// </summary>
        public static bool TooWeak(float points, int strength)
        {
            return strength > 0 && float.IsFinite(points) && DependenceRules.Weakness(points + Epsilon, strength) >= 1f;
        }

        /// <summary>
        /// Returns 0 while strength 1 still works, 3 when strengths 1 and 2 are both too weak, and
        /// 2 otherwise.
        /// </summary>
        public static int Wanted(float points)
        {
            if (!TooWeak(points, 1))
            {
                return 0;
            }
            // Starts at 2 because strength 1 is already known to be too weak.
            int wanted = 2;
            while (wanted < 3 && TooWeak(points, wanted))
            {
                wanted++;
            }
            return wanted;
        }

        /// <summary>
        /// An empty sequence never refuses.
        /// </summary>
        public static bool Refuses(float points, IEnumerable<int> strengths)
        {
            foreach (int strength in strengths)
            {
                if (TooWeak(points, strength))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any value other than 2 or 3 reads as "something stronger".
        /// </summary>
        public static string WantedName(int strength)
        {
            switch (strength)
            {
                case 2:
                    return "Oxy";
                case 3:
                    return "heroin";
                default:
                    return "something stronger";
            }
        }

        /// <summary>
        /// Matched ignoring case. Any other id, null included, reads as "That".
        /// </summary>
        public static string ShortName(string productId)
        {
            if (Is(productId, "opioidmod:percocet"))
            {
                return "Percs";
            }
            if (Is(productId, "opioidmod:oxycodone"))
            {
                return "Oxy";
            }
            if (Is(productId, "opioidmod:morphine"))
            {
                return "Morphine";
            }
            if (Is(productId, "opioidmod:heroin"))
            {
                return "Heroin";
            }
            if (Is(productId, "opioidmod:lacedheroin"))
            {
                return "That heroin";
            }
            if (Is(productId, "opioidmod:fentanyl"))
            {
                return "Fentanyl";
            }
            return "That";
        }

        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static bool Hooked(DependenceStage stage) => stage >= DependenceStage.Hooked;

        /// <summary>
        /// Below 2 the line is only the complaint. From 2 the customer asks for the wanted drug,
        /// and demands it once Hooked or later.
        /// </summary>
        public static string OfferLine(string drug, int wanted, DependenceStage stage)
        {
            if (wanted >= 2)
            {
                if (!Hooked(stage))
                {
                    return drug + "? Doesn't do anything for me any more. Got any " + WantedName(wanted) + "?";
                }
                return drug + "? Doesn't do anything for me any more. I need " + WantedName(wanted) + ".";
            }
            return drug + "? Doesn't do anything for me any more.";
        }
    }

    sealed class Cooldowns
    {
        readonly Dictionary<string, float> last = new Dictionary<string, float>();

        /// <summary>
        /// Allows and stamps now unless the key was stamped less than cooldown ago. With cooldown
        /// 60 and a stamp at 100, now 130 is refused and now 170 is allowed and restamps. A now
        /// earlier than the stamp is also allowed, so a restarted clock cannot lock a key.
        /// </summary>
        public bool Try(string key, float now, float cooldown)
        {
            if (last.TryGetValue(key, out float then) && now - then < cooldown && now >= then)
            {
                return false;
            }
            last[key] = now;
            return true;
        }

        /// <summary>
        /// Sets the stamp without checking, pushing the next allowed Try forward.
        /// </summary>
        public void Stamp(string key, float now) => last[key] = now;

        public void Clear() => last.Clear();
    }
}
