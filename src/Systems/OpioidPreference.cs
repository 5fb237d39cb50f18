/*
 * Keeps each customer's opioid preference score in their tolerance entry and mirrors it into the
 * game's affinity for the opioid drug type. RecordDose picks like and dislike settings for the
 * dosed drug and lets PreferenceRules.Roll move the score, while BadExperience subtracts a set
 * penalty. Both go through Set, which logs label changes and offers a customer text when the told
 * tier shifts. A Harmony prefix re-syncs the affinity before the game ranks drug types.
 */
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Random = UnityEngine.Random;

namespace OpioidMod.Systems;

internal static class OpioidPreference
{
    public static float Score(Customer customer)
    {
        return !Tolerance.TryGet(customer.NPC?.ID, out var e) ? 0f : PreferenceRules.Clamp(e.OpioidPreference);
    }

    public static float Appeal(Customer customer, bool need)
    {
        var w = Score(customer) / 100f;
        var d = need
            ? Mathf.Clamp(Dependence.ScoreOf(customer.NPC?.ID) / 100f, 0f, 1f)
            : 0f;
        // A liked opioid lifts appeal by up to 35% of the score fraction, while a disliked one
        // cuts it by 65%, softened by up to 70% for a dependent customer in need: score -50 with
        // dependence 100 and need gives 1 - 0.5 × 0.65 × 0.3 = 0.9025, and without need 0.675.
        return 1f + w * (w < 0f ? 0.65f * (1f - d * 0.7f) : 0.35f);
    }

    public static void RecordDose(Customer customer, ToleranceEntry entry, string id)
    {
        // Any id not matched here, unknown ones included, falls through to the Fentanyl values.
        var (drug, like, dislike) = string.Equals(id, "opioidmod:percocet", System.StringComparison.OrdinalIgnoreCase) ? ("Percocet", 70f, 30f) :
            string.Equals(id, "opioidmod:oxycodone", System.StringComparison.OrdinalIgnoreCase) ? ("Oxycodone", 75f, 25f) :
            string.Equals(id, "opioidmod:morphine", System.StringComparison.OrdinalIgnoreCase) ? ("Morphine", 80f, 20f) :
            string.Equals(id, "opioidmod:heroin", System.StringComparison.OrdinalIgnoreCase) ? ("Heroin", 85f, 15f) :
            string.Equals(id, "opioidmod:lacedheroin", System.StringComparison.OrdinalIgnoreCase) ? ("LacedHeroin", 90f, 10f) :
            ("Fentanyl", 95f, 5f);
        Set(customer, entry, PreferenceRules.Roll(
            entry.OpioidPreference,
            Cfg.Number($"PreferenceLike{drug}", like, 0f, 100f),
            Cfg.Number($"PreferenceDislike{drug}", dislike, 0f, 100f),
            Cfg.Number("PreferenceStep", 10f, 1f, 20f),
            Random.value));
    }

    public static void BadExperience(Customer customer)
    {
        if (Tolerance.TryGet(customer.NPC?.ID, out var e))
            Set(customer, e, e.OpioidPreference - Cfg.Number("PreferenceOverdosePenalty", 25f, 0f, 100f));
    }

    private static void Set(Customer customer, ToleranceEntry entry, float score)
    {
        // The first change records the tier of the score as it stood before, so a text can be sent
        // for this very change.
        if (!entry.PreferenceToldSet) { entry.PreferenceTold = PreferenceRules.Tier(entry.OpioidPreference); entry.PreferenceToldSet = true; }
        var old = PreferenceRules.Label(entry.OpioidPreference);
        entry.OpioidPreference = PreferenceRules.Clamp(score);
        var now = PreferenceRules.Label(entry.OpioidPreference);
        SyncAffinity(customer);
        if (old != now)
            Log.Msg($"Opioid preference: {customer.NPC?.FullName} {now} opioids ({entry.OpioidPreference:0}).");
        var told = PreferenceRules.ToldTier(entry.PreferenceTold, entry.OpioidPreference);
        if (told == entry.PreferenceTold) return;
        var hooked = Dependence.StageOf(customer.NPC?.ID) >= DependenceStage.Hooked;
        // The key is built from the tier told before, so the entry is only updated after it.
        var key = TextRules.PreferenceKey(entry.PreferenceTold, told, hooked);
        entry.PreferenceTold = told;
        CustomerTexts.Offer(customer.NPC?.ID, key, customer.NPC?.FullName, null, 0);
    }

    public static void SyncAffinity(Customer customer)
    {
        if (CustomerAffinity.OurType != EDrugType.Opioid) return;
        var affinities = customer.currentAffinityData?.ProductAffinities;
        if (affinities == null) return;
        for (var i = 0; i < affinities.Count; i++)
            if (affinities[i] != null && affinities[i].DrugType == CustomerAffinity.OurType)
                affinities[i].Affinity = Score(customer) / 100f;
    }
}

[HarmonyPatch(typeof(Customer), nameof(Customer.GetOrderedDrugTypes))]
internal static class Patch_PreferenceOrderRanking
{
    // Refresh the affinity before the game ranks the customer's drug types, so the ranking uses the
    // preference as it stands now.
    private static void Prefix(Customer __instance) => OpioidPreference.SyncAffinity(__instance);
}
