/*
 * Defines every custom opioid effect, registers each one with the game once, and hands out the
 * built effects for a given product ID. Register works out an addictiveness for each drug from the
 * base-game effects it used before, splits it across that drug's effects, and caches each built
 * effect in a table keyed by Fx. Ready turns true only when every catalog entry has been built.
 * For serves effects only after that point, and TryGet maps effect IDs read off products back to
 * Fx values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Immutable description of one custom effect. Owner is the product ID whose old base-game
    /// effects set this effect's addictiveness in Register.
    /// </summary>
    internal sealed class FxInfo
    {
        public FxInfo(Fx fx, string id, string name, string description, Color color, int tier, string owner)
        {
            Fx = fx;
            Id = id;
            Name = name;
            Description = description;
            Color = color;
            Tier = tier;
            Owner = owner;
        }

        public Fx Fx { get; }
        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public Color Color { get; }
        public int Tier { get; }
        public string Owner { get; }
    }

    internal static class FxCatalog
    {
        /// <summary>The effects shown to players.</summary>
        public static readonly FxInfo[] All =
        {
            new FxInfo(Fx.WarmEuphoria,      "opioidmod_fx_warmeuphoria",      "Warm Euphoria",      "A warm, golden glow. Everything feels nice.",      new Color(1.00f, 0.78f, 0.35f), 2, "opioidmod:oxycodone"),
            new FxInfo(Fx.Carefree,          "opioidmod_fx_carefree",          "Carefree",           "Nothing worries them. Threats barely register.",   new Color(0.98f, 0.86f, 0.50f), 2, "opioidmod:oxycodone"),
            new FxInfo(Fx.Painkiller,        "opioidmod_fx_painkiller",        "Painkiller",         "Pain is dulled. Hits hurt less.",                  new Color(0.95f, 0.65f, 0.40f), 2, "opioidmod:oxycodone"),
            new FxInfo(Fx.HeavyLimbs,        "opioidmod_fx_heavylimbs",        "Heavy Limbs",        "Arms and legs feel heavy. Slower on their feet.",  new Color(0.75f, 0.60f, 0.45f), 2, "opioidmod:oxycodone"),
            new FxInfo(Fx.CloudedJudgment,   "opioidmod_fx_cloudedjudgment",   "Clouded Judgment",   "Thoughts get muddled. Easy to lose track.",        new Color(0.80f, 0.75f, 0.60f), 2, "opioidmod:oxycodone"),
            new FxInfo(Fx.ItchySkin,         "opioidmod_fx_itchyskin",         "Itchy Skin",         "An itch that won't quit.",                         new Color(0.95f, 0.55f, 0.45f), 2, "opioidmod:oxycodone"),

            new FxInfo(Fx.ComfortZone,       "opioidmod_fx_comfortzone",       "Comfort Zone",       "Calm and settled. Little rattles them.",           new Color(0.95f, 0.70f, 0.80f), 1, "opioidmod:percocet"),
            new FxInfo(Fx.Dreamy,            "opioidmod_fx_dreamy",            "Dreamy",             "Soft, glowing and far away.",                      new Color(0.85f, 0.72f, 0.98f), 1, "opioidmod:percocet"),
            new FxInfo(Fx.DelayedReflexes,   "opioidmod_fx_delayedreflexes",   "Delayed Reflexes",   "Reactions lag a beat behind.",                     new Color(0.75f, 0.70f, 0.85f), 1, "opioidmod:percocet"),
            new FxInfo(Fx.Drowsy,            "opioidmod_fx_drowsy",            "Drowsy",             "Eyelids keep drooping.",                           new Color(0.70f, 0.65f, 0.90f), 1, "opioidmod:percocet"),
            new FxInfo(Fx.Nauseated,         "opioidmod_fx_nauseated",         "Nauseated",          "A queasy stomach. Unsteady.",                      new Color(0.70f, 0.85f, 0.50f), 1, "opioidmod:percocet"),
            new FxInfo(Fx.FalseSecurity,     "opioidmod_fx_falsesecurity",     "False Security",     "Feels safe, even when they aren't.",               new Color(0.90f, 0.80f, 0.95f), 1, "opioidmod:percocet"),

            new FxInfo(Fx.Numbed,            "opioidmod_fx_numbed",            "Numbed",             "Barely feels a thing.",                            new Color(0.80f, 0.88f, 0.95f), 3, "opioidmod:morphine"),
            new FxInfo(Fx.WeightlessMind,    "opioidmod_fx_weightlessmind",    "Weightless Mind",    "Drifting and floating.",                           new Color(0.75f, 0.90f, 1.00f), 3, "opioidmod:morphine"),
            new FxInfo(Fx.SlowMotion,        "opioidmod_fx_slowmotion",        "Slow Motion",        "Everything moves at half speed.",                  new Color(0.60f, 0.75f, 0.90f), 3, "opioidmod:morphine"),
            new FxInfo(Fx.PinpointPupils,    "opioidmod_fx_pinpointpupils",    "Pinpoint Pupils",    "Tiny pupils, a dimmer world.",                     new Color(0.90f, 0.92f, 0.98f), 3, "opioidmod:morphine"),
            new FxInfo(Fx.BodyHeaviness,     "opioidmod_fx_bodyheaviness",     "Body Heaviness",     "The whole body feels like lead.",                  new Color(0.55f, 0.62f, 0.75f), 3, "opioidmod:morphine"),
            new FxInfo(Fx.NoddingOff,        "opioidmod_fx_noddingoff",        "Nodding Off",        "Keeps drifting off, then jerking awake.",          new Color(0.65f, 0.70f, 0.85f), 3, "opioidmod:morphine"),

            new FxInfo(Fx.Rush,              "opioidmod_fx_rush",              "Rush",               "A sudden, warm rush.",                             new Color(1.00f, 0.60f, 0.30f), 4, "opioidmod:heroin"),
            new FxInfo(Fx.Blissful,          "opioidmod_fx_blissful",          "Blissful",           "Deep, heavy contentment.",                         new Color(0.95f, 0.75f, 0.55f), 4, "opioidmod:heroin"),
            new FxInfo(Fx.Nodding,           "opioidmod_fx_nodding",           "Nodding",            "Bends forward half asleep, then snaps back.",      new Color(0.70f, 0.55f, 0.45f), 4, "opioidmod:heroin"),
            new FxInfo(Fx.RubberLegs,        "opioidmod_fx_rubberlegs",        "Rubber Legs",        "Legs won't hold straight.",                        new Color(0.85f, 0.60f, 0.50f), 4, "opioidmod:heroin"),
            new FxInfo(Fx.TunnelVision,      "opioidmod_fx_tunnelvision",      "Tunnel Vision",      "Only sees what's right in front.",                 new Color(0.55f, 0.45f, 0.60f), 4, "opioidmod:heroin"),
            new FxInfo(Fx.Withdrawal,        "opioidmod_fx_withdrawal",        "Withdrawal",         "Regulars feel rough when it wears off.",           new Color(0.60f, 0.70f, 0.55f), 4, "opioidmod:heroin"),

            new FxInfo(Fx.DeepSedation,      "opioidmod_fx_deepsedation",      "Deep Sedation",      "Heavily sedated. Barely moving.",                  new Color(0.40f, 0.55f, 0.85f), 5, "opioidmod:fentanyl"),
            new FxInfo(Fx.RespiratoryDepression, "opioidmod_fx_respiratorydepression", "Respiratory Depression", "Slow, shallow breathing.",              new Color(0.45f, 0.75f, 0.90f), 5, "opioidmod:fentanyl"),
            new FxInfo(Fx.Blackout,          "opioidmod_fx_blackout",          "Blackout",           "May suddenly collapse.",                           new Color(0.35f, 0.35f, 0.45f), 5, "opioidmod:fentanyl"),
            new FxInfo(Fx.Unresponsive,      "opioidmod_fx_unresponsive",      "Unresponsive",       "Can go completely unresponsive.",                  new Color(0.50f, 0.50f, 0.60f), 5, "opioidmod:fentanyl"),
            new FxInfo(Fx.BlueTint,          "opioidmod_fx_bluetint",          "Blue Tint",          "Skin turns a worrying blue.",                      new Color(0.35f, 0.60f, 1.00f), 5, "opioidmod:fentanyl"),
            new FxInfo(Fx.Overdose,          "opioidmod_fx_overdose",          "Overdose",           "A serious overdose risk. Keep Narcan handy.",      new Color(0.95f, 0.25f, 0.25f), 5, "opioidmod:fentanyl"),
        };

        /// <summary>
        /// ToDictionary throws during type initialisation on a duplicate key, so every Id in All
        /// must be unique. Lookups ignore case, so "OPIOIDMOD_FX_RUSH" still finds Rush.
        /// </summary>
        private static readonly Dictionary<string, Fx> byId = All.ToDictionary(i => i.Id, i => i.Fx, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Likewise each Fx may appear in All only once.
        /// </summary>
        private static readonly Dictionary<Fx, FxInfo> byFx = All.ToDictionary(i => i.Fx);
        /// <summary>
        /// Filled by Register and read by For, which indexes it directly and so relies on Ready to
        /// guarantee every entry is present.
        /// </summary>
        private static readonly Dictionary<Fx, CustomEffect> built = new Dictionary<Fx, CustomEffect>();

        /// <summary>Which effect each drug carries. Oxycodone and Percocet are not the same drug.</summary>
        private static readonly Dictionary<string, Fx[]> products = new Dictionary<string, Fx[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["opioidmod:oxycodone"]   = new[] { Fx.WarmEuphoria, Fx.Carefree, Fx.Painkiller, Fx.HeavyLimbs, Fx.CloudedJudgment, Fx.ItchySkin },
            ["opioidmod:percocet"]    = new[] { Fx.ComfortZone, Fx.Dreamy, Fx.DelayedReflexes, Fx.Drowsy, Fx.Nauseated, Fx.FalseSecurity },
            ["opioidmod:morphine"]    = new[] { Fx.Numbed, Fx.WeightlessMind, Fx.SlowMotion, Fx.PinpointPupils, Fx.BodyHeaviness, Fx.NoddingOff },
            ["opioidmod:heroin"]      = new[] { Fx.Rush, Fx.Blissful, Fx.Nodding, Fx.RubberLegs, Fx.TunnelVision, Fx.Withdrawal },
            ["opioidmod:fentanyl"]    = new[] { Fx.DeepSedation, Fx.RespiratoryDepression, Fx.Blackout, Fx.Unresponsive, Fx.BlueTint, Fx.Overdose },
            ["opioidmod:lacedheroin"] = new[] { Fx.Rush, Fx.Nodding, Fx.RubberLegs, Fx.RespiratoryDepression, Fx.BlueTint, Fx.Overdose },
        };

        /// <summary>The base-game effects the opioids used before, kept so their stored addiction can be rebuilt.</summary>
        private static readonly Dictionary<string, string[]> oldEffects = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["opioidmod:morphine"]    = new[] { "sedating", "calming" },
            ["opioidmod:heroin"]      = new[] { "sedating", "euphoric" },
            ["opioidmod:oxycodone"]   = new[] { "euphoric", "calming" },
            ["opioidmod:percocet"]    = new[] { "calming" },
            ["opioidmod:fentanyl"]    = new[] { "sedating", "euphoric", "foggy" },
            ["opioidmod:lacedheroin"] = new[] { "sedating", "euphoric", "foggy" },
        };

        /// <summary>
        /// Gates both Register, which becomes a no-op, and For, which returns null until then. It
        /// is set only when the number of built effects equals All.Length.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>True once content has been registered against our custom effects. They can never be taken back off a product once that happens.</summary>
        public static bool InUse { get; set; }

        /// <summary>
        /// On a miss, fx is default(Fx), which is WarmEuphoria, so callers must check the returned
        /// bool and not the out value.
        /// </summary>
        public static bool TryGet(string id, out Fx fx)
        {
            // Every catalog ID starts with the 13-character prefix "opioidmod_fx_", so anything
            // that short or shorter is rejected before the dictionary lookup. A base-game ID like
            // "sedating" (8 characters) stops here, while "opioidmod_fx_rush" (17 characters) goes
            // on to the lookup.
            if (!string.IsNullOrEmpty(id) && id.Length > 13 && byId.TryGetValue(id, out fx)) return true;
            fx = default;
            return false;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a value that has no entry in All; every named Fx member
        /// currently has one.
        /// </summary>
        public static FxInfo Info(Fx fx) { return byFx[fx]; }

        public static string[] OldEffectsFor(string productId)
        {
            // Returns the shared array itself rather than a copy, and returns null for a null or
            // unknown product ID.
            return productId != null && oldEffects.TryGetValue(productId, out var list) ? list : null;
        }

        /// <summary>
        /// A call that throws partway keeps the effects already built. The next call skips those
        /// and builds only the rest, and Ready stays false until the set is complete.
        /// </summary>
        public static void Register(DrugType drug)
        {
            // Once everything is built, later calls do nothing, so each effect is created only
            // once per session.
            if (Ready) return;

            // What the old effects cost to build addiction starts from, so customers keep building
            // up the same sort of tolerance for our opioids as they did before.
            var addictiveness = OldAddictiveness();

            foreach (var info in All)
            {
                // Guards against building an effect twice when an earlier attempt stopped before
                // finishing.
                if (built.ContainsKey(info.Fx)) continue;

                float value;
                // Each drug's old total is shared evenly across its six effects. With the 0.1
                // defaults, oxycodone's euphoric plus calming gives 0.2, so each of its effects
                // gets 0.2 / 6 ≈ 0.033. The six together then add back up to 0.2. The 0.03
                // fallback applies only to an Owner missing from oldEffects.
                var addiction = addictiveness.TryGetValue(info.Owner, out value) ? value / 6f : 0.03f;

                // Primary and secondary colours are both the catalog colour. ForDrugs ties the
                // effect to the drug type passed in, so one Register call covers all six products.
                var effect = EffectCreator.CreateBuilder()
                    .WithBasicInfo(info.Id, info.Name, info.Description)
                    .WithTier(info.Tier)
                    .WithAddictiveness(Mathf.Clamp01(addiction))
                    .WithValue(0, 1f, 0f)
                    .WithColors(info.Color, info.Color)
                    .ForDrugs(drug)
                    .Build();

                // Recorded only after Build returns, so an effect whose build throws is retried on
                // the next Register.
                built[info.Fx] = effect;
            }

            // Compared against All.Length rather than set unconditionally, so a partial
            // registration leaves For returning null.
            Ready = built.Count == All.Length;
            // Reports the running total, which includes effects built on earlier calls.
            Log.Msg($"Registered {built.Count} custom opioid effects.");
        }

        public static PropertyBase[] For(string productId)
        {
            // Returns null until registration is complete or for a product with no entry. Laced
            // heroin's list mixes heroin and fentanyl effects, so it reuses effects built under
            // other owners.
            if (!Ready || !products.TryGetValue(productId, out var fxs)) return null;
            // Builds a new array on each call, in the order listed in products.
            return fxs.Select(fx => (PropertyBase)built[fx]).ToArray();
        }

        /// <summary>Addictiveness is read off the game's own effects, so their tolerance levels match before and after.</summary>
        private static Dictionary<string, float> OldAddictiveness()
        {
            // Starting values used when the game's own figures can't be read. Only these four IDs
            // are looked up, so only they can be overwritten.
            var values = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["sedating"] = 0.1f, ["calming"] = 0.1f, ["euphoric"] = 0.1f, ["foggy"] = 0.1f,
            };

            // Reading the game's effect list can fail. A failure is logged and the defaults are
            // kept, so Register still completes.
            try
            {
                // If the PropertyUtility singleton isn't there yet, the null-conditional yields
                // null and the defaults stand.
                var all = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Product.PropertyUtility>.Instance?.AllProperties;
                if (all != null)
                {
                    for (var i = 0; i < all.Count; i++)
                    {
                        var effect = all[i];
                        var id = effect?.ID;
                        // Matching ignores case, and any base-game effect outside the four known
                        // IDs is skipped.
                        if (id != null && values.ContainsKey(id)) values[id] = effect.Addictiveness;
                    }
                }
            }
            catch (Exception ex) { Log.Warning("Couldn't read the base-game effects' addictiveness, using defaults: " + ex.Message); }

            // One summed addictiveness per product ID from oldEffects.
            var totals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Each product's old effect IDs are summed, with 0.1 used for any ID not in values.
            // Fentanyl's sedating, euphoric and foggy give 0.3 with defaults, which becomes 0.05
            // per effect in Register.
            foreach (var kv in oldEffects) totals[kv.Key] = kv.Value.Sum(id => values.TryGetValue(id, out var v) ? v : 0.1f);
            return totals;
        }
    }
}
