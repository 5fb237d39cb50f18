using System;
using System.Collections.Generic;

namespace OpioidMod.Systems
{
    /// <summary>
    /// State of the doctor's practice: whether he is hired, what he has in
    /// stock, his patients and his running totals.
    /// </summary>
    public sealed class PracticeState
    {
        public bool Hired;
        /// <summary>
        /// Whether Doc has been introduced to the player.
        /// </summary>
        public bool Introduced;
        public int Percocet;
        public int Oxycodone;
        public int Morphine;
        public List<string> Patients = new List<string>();
        public float RoundSeconds;
        public int Scripts;
        public int Referrals;
        public float FeesPaid;
        /// <summary>
        /// Doc has already said he's out of everything, so the player is
        /// told once, not on every deal.
        /// </summary>
        public bool ToldEmpty;
    }

    internal static class PracticeRules
    {
        public const string DoctorName = "Dr. Okoro";
        public const string EmptyText =
            "I'm out of your supply, so my patients are going without. Bring more: Percs, Oxy or morphine, loose.";

        public static int Stock(PracticeState s, Script script)
        {
            // Negative counts read as zero, so a stock that went below zero never offers or
            // reports a dose; anything but the three scripts has no stock.
            return script switch
            {
                Script.Percocet => Math.Max(0, s.Percocet),
                Script.Oxycodone => Math.Max(0, s.Oxycodone),
                Script.Morphine => Math.Max(0, s.Morphine),
                _ => 0
            };
        }

        public static int TotalStock(PracticeState s)
        {
            return Stock(s, Script.Percocet) + Stock(s, Script.Oxycodone) + Stock(s, Script.Morphine);
        }

        public static void Add(PracticeState s, Script script, int units)
        {
            // Negative units take stock away, clamped at zero, so removing more than is held
            // leaves 0, not a debt.
            if (units == 0) return;
            switch (script)
            {
                case Script.Percocet: s.Percocet = Math.Max(0, s.Percocet + units); break;
                case Script.Oxycodone: s.Oxycodone = Math.Max(0, s.Oxycodone + units); break;
                case Script.Morphine: s.Morphine = Math.Max(0, s.Morphine + units); break;
            }
        }

        /// <summary>1 for Percs, 2 for Oxy and morphine, 0 for nothing.</summary>
        public static int Strength(Script script) => script switch
        {
            Script.Percocet => 1,
            Script.Oxycodone => 2,
            Script.Morphine => 2,
            _ => 0
        };

        public static string ProductId(Script script) => script switch
        {
            Script.Percocet => "opioidmod:percocet",
            Script.Oxycodone => "opioidmod:oxycodone",
            Script.Morphine => "opioidmod:morphine",
            _ => string.Empty
        };

        public static Script ScriptFor(string productId)
        {
            if (string.Equals(productId, "opioidmod:percocet", StringComparison.OrdinalIgnoreCase)) return Script.Percocet;
            if (string.Equals(productId, "opioidmod:oxycodone", StringComparison.OrdinalIgnoreCase)) return Script.Oxycodone;
            if (string.Equals(productId, "opioidmod:morphine", StringComparison.OrdinalIgnoreCase)) return Script.Morphine;
            return Script.None;
        }

        public static string Name(Script script) => script switch
        {
            Script.Percocet => "Percs",
            Script.Oxycodone => "Oxy",
            Script.Morphine => "morphine",
            _ => "nothing"
        };

        /// <summary>
        /// Doc won't write for somebody whose tolerance is too weak for him.
        /// </summary>
        public static bool ShouldRefer(float points) => RefusalRules.TooWeak(points, 2);

        /// <summary>
        /// The other half of ShouldRefer: whoever Doc doesn't refer, he treats.
        /// </summary>
        public static bool Treatable(float points) => !ShouldRefer(points);

        /// <summary>
        /// Which script Doc writes at a given tolerance, or None to refer or
        /// when he has nothing suitable: Percs when they're enough and in
        /// stock, otherwise whichever of Oxy or morphine he has more of, Oxy
        /// on a tie.
        /// </summary>
        public static Script Choose(float points, PracticeState s)
        {
            // Refusal is checked first, so a customer too weak for Oxy and morphine is referred
            // even when Percs are in stock.
            if (ShouldRefer(points)) return Script.None;
            // Percs only go to someone not too weak at strength 1; with Percs out he moves up to
            // the stronger scripts rather than refusing.
            if (!RefusalRules.TooWeak(points, 1) && Stock(s, Script.Percocet) > 0)
                return Script.Percocet;
            int oxy = Stock(s, Script.Oxycodone);
            int morphine = Stock(s, Script.Morphine);
            if (oxy == 0 && morphine == 0) return Script.None;
            // Strictly fewer Oxy than morphine picks morphine, so equal stock, say 3 and 3, goes
            // to Oxy.
            return oxy < morphine ? Script.Morphine : Script.Oxycodone;
        }

        /// <summary>
        /// What a fee can actually buy: the whole take when there's no fee,
        /// nothing when there's no cash, otherwise as much as the cash will
        /// cover. Zero units never covers anything.
        /// </summary>
        public static int Affordable(int units, float cash, float feePerUnit)
        {
            if (units <= 0) return 0;
            // A fee that is zero, negative or NaN counts as no fee, and the whole take is bought.
            if (!(feePerUnit > 0f)) return units;
            if (!(cash > 0f)) return 0;
            // The small epsilon stops float division landing just under a whole unit: cash 30 at a
            // fee of 10 must buy 3, not 2.
            return (int)Math.Min(units, Math.Floor(cash / feePerUnit + 0.0001f));
        }

        /// <summary>
        /// How a handed-over take divides between what Doc stocks: Percs
        /// first while they last, then Oxy, then morphine, clamped to what
        /// the player actually has on them.
        /// </summary>
        public static (int percs, int oxy, int morphine) Split(int percs, int oxy, int morphine, int take)
        {
            // Each stage takes only what remains of the take: take 7 with 5 Percs and 4 Oxy gives
            // 5 Percs, 2 Oxy, 0 morphine.
            int p = Math.Clamp(take, 0, Math.Max(0, percs));
            int o = Math.Clamp(take - p, 0, Math.Max(0, oxy));
            int m = Math.Clamp(take - p - o, 0, Math.Max(0, morphine));
            return (p, o, m);
        }

        /// <summary>
        /// Minutes between rounds for a number of doses per day, clamped, with
        /// a fallback for a value that isn't finite.
        /// </summary>
        public static float RoundInterval(float dosesPerDay)
        {
            // Doses are clamped to 0.25 to 24 a day; a NaN or infinity falls back to 2 a day, that
            // is 720 minutes.
            float d = float.IsFinite(dosesPerDay) ? Math.Clamp(dosesPerDay, 0.25f, 24f) : 2f;
            return 1440f / d;
        }

        /// <summary>
        /// Adds dt to the round timer, resetting a broken one, and reports
        /// whether a round is due; fires at most once per call.
        /// </summary>
        public static bool RoundDue(PracticeState s, float dt, float interval)
        {
            if (!float.IsFinite(dt) || dt <= 0f) return false;
            if (!float.IsFinite(s.RoundSeconds) || s.RoundSeconds < 0f) s.RoundSeconds = 0f;
            s.RoundSeconds += dt;
            // Only one round fires per call, and any excess over the interval is dropped rather
            // than carried into the next round.
            if (s.RoundSeconds < interval) return false;
            s.RoundSeconds = 0f;
            return true;
        }

        /// <summary>
        /// How many days the stock lasts. Zero when there is nothing to dose.
        /// </summary>
        public static float DaysLeft(PracticeState s, int patients, float dosesPerDay)
        {
            var perDay = Math.Max(0, patients) * Math.Max(0f, dosesPerDay);
            // A zero, negative or NaN daily use gives 0 days, never a division by zero.
            if (!(perDay > 0f)) return 0f;
            return TotalStock(s) / perDay;
        }

        public static string StockLine(PracticeState s)
        {
            return TotalStock(s) == 0
                ? "I'm out of everything."
                : $"I've got {Stock(s, Script.Percocet)} Percs, {Stock(s, Script.Oxycodone)} Oxy and {Stock(s, Script.Morphine)} morphine.";
        }

        public static string StatusLine(PracticeState s, float dosesPerDay)
        {
            var people = s.Patients.Count == 1 ? "1 patient" : $"{s.Patients.Count} patients";
            var sent = s.Referrals == 1 ? "1 sent your way so far" : $"{s.Referrals} sent your way so far";
            // The days clause is left out when nothing can be dosed, since DaysLeft would give 0
            // or meaningless figures there.
            var days = TotalStock(s) == 0 || s.Patients.Count == 0
                ? string.Empty
                : $" That's about {DaysLeft(s, s.Patients.Count, dosesPerDay):0.#} days' worth.";
            return $"{people} on the books, {sent}. {StockLine(s)}{days}";
        }

        /// <summary>
        /// What Doc says when supply is handed over: what he took, the fee,
        /// and what was left behind unpaid.
        /// </summary>
        public static string HandoverLine(int percs, int oxy, int morphine, float fee, int leftBehind)
        {
            if (percs + oxy + morphine == 0)
            {
                // Nothing taken but something left behind means the cash ran out, not that the
                // player brought nothing.
                return leftBehind > 0
                    ? "You can't cover my fee. Come back with cash."
                    : "You've got nothing for me. Percs, Oxy or morphine, loose, not bagged or jarred.";
            }
            var parts = new List<string>();
            if (percs > 0) parts.Add($"{percs} Percs");
            if (oxy > 0) parts.Add($"{oxy} Oxy");
            if (morphine > 0) parts.Add($"{morphine} morphine");
            var bit = string.Join(", ", parts);
            var fees = fee > 0f ? $" That's ${fee:0}." : string.Empty;
            var left = leftBehind > 0 ? $" Keep the other {leftBehind} until you can pay for them." : string.Empty;
            return $"{bit}.{fees}{left}";
        }
    }
}
