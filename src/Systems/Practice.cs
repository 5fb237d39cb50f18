using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using NPC = Il2CppScheduleOne.NPCs.NPC;
using NPCManager = Il2CppScheduleOne.NPCs.NPCManager;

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
            return DependenceRules.DaySeconds / d;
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

    /// <summary>
    /// Dr. Okoro's practice. The host keeps it: hiring him, the supply handed over, his
    /// patients, their doses and his referrals, saved in PracticeSave. Guests see it and make
    /// their requests through PracticeNet. The player hires him and hands over supply in person,
    /// through one dialogue choice per PracticeNet.Kind.
    /// </summary>
    internal static class Practice
    {
        private const string Container = "opioidmod_practice";
        private const string EntryNode = "ENTRY";
        /// <summary>
        /// How long a shown dose keeps the game's own use of it from counting: the use animation
        /// and the effects that follow it are both seen by Tolerance.Observe.
        /// </summary>
        private const float ShownSeconds = 30f;

        private static bool active;
        /// <summary>
        /// Used while no PracticeSave exists yet; it is never saved.
        /// </summary>
        private static PracticeState fallback = new PracticeState();
        /// <summary>
        /// Patients dosed in view, by NPC ID: the product and until when its use is not counted
        /// again.
        /// </summary>
        private static readonly Dictionary<string, (string ProductId, float Until)> shown = new Dictionary<string, (string, float)>();
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static DoctorNpc doctor;
        /// <summary>
        /// The doctor whose dialogue has the choices hooked; a new doctor gets them again.
        /// </summary>
        private static DoctorNpc hooked;
        /// <summary>
        /// Set by Changed; the doctor's greeting is rebuilt once he isn't in a conversation.
        /// </summary>
        private static bool dirty = true;
        private static float nextLook;
        private static bool tickWarned;
        // What the local player offered with the request that is waiting for the host's answer.
        private static int offerPercs;
        private static int offerOxy;
        private static int offerMorphine;
        private static float offerFee;
        private static int offerLeft;

        /// <summary>
        /// The saved practice when a save exists, otherwise the unsaved fallback.
        /// </summary>
        private static PracticeState State
        {
            get
            {
                var save = PracticeSave.Instance;
                if (save == null) return fallback;
                return save.State ??= new PracticeState();
            }
        }

        /// <summary>Whether Doc has introduced Dr. Okoro to the player (host side, saved).</summary>
        public static bool Introduced
        {
            get => State.Introduced;
            set => State.Introduced = value;
        }

        private static float HireFee => Cfg.Number("DoctorHireFee", 5000f, 0f, 1000000f);

        private static float UnitFee => Cfg.Number("DoctorFeePerUnit", 25f, 0f, 10000f);

        private static int PatientsWanted => Cfg.Count("DoctorPatients", 8, 0, 100);

        private static float DosesPerDay => Cfg.Number("DoctorDosesPerDay", 2f, 0.25f, 24f);

        private static float ReferralDependence => Cfg.Number("DoctorReferralDependence", 40f, 0f, 100f);

        /// <summary>Fresh run: forgets the practice and everything cached from the last world.</summary>
        public static void Reset()
        {
            active = false;
            fallback = new PracticeState();
            if (PracticeSave.Instance != null) PracticeSave.Instance.State = new PracticeState();
            shown.Clear();
            doctor = null;
            hooked = null;
            dirty = true;
            nextLook = 0f;
            offerPercs = offerOxy = offerMorphine = offerLeft = 0;
            offerFee = 0f;
            PracticeNet.Reset();
        }

        /// <summary>A save has loaded: the practice starts and reports what it holds.</summary>
        public static void Loaded()
        {
            active = true;
            Changed();
            if (!InstanceFinder.IsServer || !Cfg.DoctorPractice.Value) return;
            var s = State;
            if (s.Hired)
                Log.Msg($"Dr. Okoro's practice: {PracticeRules.StatusLine(s, DosesPerDay)} {s.Scripts} doses given, ${s.FeesPaid:0} paid to him so far.");
            else
                Log.Msg(Introduced
                    ? $"Dr. Okoro's practice: introduced, not hired yet (${HireFee:0} to hire him, by his dialogue next to the medical centre)."
                    : "Dr. Okoro's practice: Doc hasn't introduced him yet.");
        }

        /// <summary>
        /// The practice or the doctor's standing moved: his greeting and choices are rebuilt.
        /// </summary>
        public static void Changed()
        {
            dirty = true;
        }

        /// <summary>
        /// Whether this use of a product by this NPC is a dose the practice already counted and
        /// showed; Tolerance.Observe then doesn't count it again.
        /// </summary>
        public static bool TakeShown(string npcId, string id)
        {
            if (npcId == null || !shown.TryGetValue(npcId, out var mark)) return false;
            if (Time.unscaledTime > mark.Until)
            {
                shown.Remove(npcId);
                return false;
            }
            return string.Equals(mark.ProductId, id, StringComparison.OrdinalIgnoreCase);
        }

        public static void Tick()
        {
            if (!active || !Cfg.DoctorPractice.Value) return;
            try
            {
                float now = Time.unscaledTime;
                // The doctor is looked for, and kept at his spot, once a second.
                if (now >= nextLook)
                {
                    nextLook = now + 1f;
                    doctor ??= DoctorNpc.Find();
                    DoctorNpc.KeepInPlace();
                }
                if (doctor != null) Dialogue(doctor);

                if (InstanceFinder.IsServer)
                {
                    if (doctor != null) DoctorNpc.WatchDoc(doctor);
                    var s = State;
                    float perDay = DosesPerDay;
                    PracticeNet.HostTick(s, HireFee, UnitFee, perDay, Handle);
                    if (s.Hired && PracticeRules.RoundDue(s, Time.deltaTime, PracticeRules.RoundInterval(perDay)))
                        Round(s);
                }
                else
                {
                    var code = PracticeNet.GuestTick(Changed, out var kind);
                    if (code != PracticeNet.Code.None) Answered(kind, code);
                    if (doctor != null) DoctorNpc.FollowHost(doctor);
                }
            }
            catch (Exception e)
            {
                if (!tickWarned)
                {
                    tickWarned = true;
                    Log.Warning("Dr. Okoro's practice failed: " + e.Message);
                }
            }
        }

        // ---------------- The dialogue ----------------

        private static string ChoiceLabel(PracticeNet.Kind kind) => Container + "_" + kind.ToString().ToLowerInvariant();

        /// <summary>
        /// Builds the doctor's dialogue: his greeting and one choice per request kind. It is
        /// rebuilt after a change, never during a conversation.
        /// </summary>
        private static void Dialogue(DoctorNpc npc)
        {
            if (npc != hooked) dirty = true;
            if (!dirty || npc.Dialogue.IsDialogueInProgress) return;
            dirty = false;
            bool fresh = npc != hooked;
            // Set first, so a dialogue that can't be built is warned about once, not every frame.
            hooked = npc;
            try
            {
                Terms(out var s, out bool known, out float hireFee, out float unitFee, out float perDay);
                string greeting = !known
                    ? "Can I help you? I don't think we've met."
                    : !s.Hired
                        ? $"Halloway's friend. ${hireFee:0} up front and I'll start putting people on your pills. After that it's ${unitFee:0} for every loose Perc, Oxy or morphine you bring me."
                        : PracticeRules.TotalStock(s) == 0 && s.Patients.Count > 0
                            ? PracticeRules.EmptyText
                            : PracticeRules.StatusLine(s, perDay);
                npc.Dialogue.BuildAndRegisterContainer(Container, c =>
                    c.AddNode(EntryNode, greeting, choices =>
                    {
                        choices.Add(ChoiceLabel(PracticeNet.Kind.Hire), $"Here's ${hireFee:0}. Start prescribing.");
                        choices.Add(ChoiceLabel(PracticeNet.Kind.Supply), "I've brought you Percs, Oxy and morphine.");
                    }));
                if (!fresh) return;
                npc.Dialogue.OnChoiceSelected(ChoiceLabel(PracticeNet.Kind.Hire), () => Request(PracticeNet.Kind.Hire));
                npc.Dialogue.OnChoiceSelected(ChoiceLabel(PracticeNet.Kind.Supply), () => Request(PracticeNet.Kind.Supply));
                npc.Dialogue.UseContainerOnInteract(Container);
            }
            catch (Exception e)
            {
                Warn("dialogue", "couldn't set up his dialogue (" + e.Message + "); you can't hire him or hand him supply.");
            }
        }

        /// <summary>
        /// The practice as this player sees it: the host's own, or the host's as shared.
        /// </summary>
        private static void Terms(out PracticeState s, out bool known, out float hireFee, out float unitFee, out float perDay)
        {
            if (InstanceFinder.IsServer)
            {
                s = State;
                known = s.Introduced || s.Hired;
                hireFee = HireFee;
                unitFee = UnitFee;
                perDay = DosesPerDay;
                return;
            }
            s = PracticeNet.View();
            known = PracticeNet.HostIntroduced;
            hireFee = PracticeNet.HostHireFee;
            unitFee = PracticeNet.HostUnitFee;
            perDay = PracticeNet.HostPerDay;
        }

        /// <summary>
        /// The local player chose to hire him or to hand over supply: what they can pay for is
        /// worked out here, the host decides, and only a done deal takes items and cash.
        /// </summary>
        private static void Request(PracticeNet.Kind kind)
        {
            try
            {
                Terms(out var s, out bool known, out float hireFee, out float unitFee, out _);
                bool host = InstanceFinder.IsServer;
                if (!host && !PracticeNet.HostShares)
                {
                    Log.Msg("Dr. Okoro: the host's game isn't sharing his practice, so you can't deal with him.");
                    return;
                }
                if (!known)
                {
                    Say("I don't deal with people I don't know. Who sent you?");
                    return;
                }
                if (!host && PracticeNet.Busy)
                {
                    Log.Msg("Dr. Okoro: still waiting for the host's game to answer your last request.");
                    return;
                }

                float cash = Cash();
                int percs = 0, oxy = 0, morphine = 0, left = 0;
                float fee;
                if (kind == PracticeNet.Kind.Hire)
                {
                    if (!s.Hired && cash < hireFee)
                    {
                        Say($"It's ${hireFee:0} up front. Come back when you have it.");
                        return;
                    }
                    fee = hireFee;
                }
                else
                {
                    int p = Loose(Script.Percocet), o = Loose(Script.Oxycodone), m = Loose(Script.Morphine);
                    int units = p + o + m;
                    int take = PracticeRules.Affordable(units, cash, unitFee);
                    (percs, oxy, morphine) = PracticeRules.Split(p, o, m, take);
                    left = units - take;
                    if (take == 0)
                    {
                        Say(PracticeRules.HandoverLine(0, 0, 0, 0f, left));
                        return;
                    }
                    fee = unitFee > 0f ? take * unitFee : 0f;
                }

                offerPercs = percs;
                offerOxy = oxy;
                offerMorphine = morphine;
                offerFee = fee;
                offerLeft = left;
                if (host)
                {
                    Answered(kind, Handle(kind, percs, oxy, morphine));
                }
                else if (!PracticeNet.Ask(kind, percs, oxy, morphine))
                {
                    Log.Warning("Dr. Okoro: couldn't reach the host's practice; nothing was taken.");
                }
            }
            catch (Exception e)
            {
                Warn("request", "couldn't deal with him: " + e.Message);
            }
        }

        /// <summary>
        /// The answer to the local player's request: a done deal takes the items and cash that
        /// were offered, and he says how it went.
        /// </summary>
        private static void Answered(PracticeNet.Kind kind, PracticeNet.Code code)
        {
            Terms(out var s, out _, out float hireFee, out _, out float perDay);
            switch (code)
            {
                case PracticeNet.Code.Done when kind == PracticeNet.Kind.Hire:
                    Pay(offerFee);
                    Log.Msg($"Dr. Okoro: you hired him for ${offerFee:0}.");
                    Say("Good. I'll start taking patients. Bring me Percs, Oxy or morphine, loose, and I'll keep them on it.");
                    break;
                case PracticeNet.Code.Done:
                    TakeLoose(Script.Percocet, offerPercs);
                    TakeLoose(Script.Oxycodone, offerOxy);
                    TakeLoose(Script.Morphine, offerMorphine);
                    Pay(offerFee);
                    // A guest's view of the host's stock doesn't have this handover yet.
                    if (!InstanceFinder.IsServer)
                    {
                        PracticeRules.Add(s, Script.Percocet, offerPercs);
                        PracticeRules.Add(s, Script.Oxycodone, offerOxy);
                        PracticeRules.Add(s, Script.Morphine, offerMorphine);
                    }
                    Log.Msg($"Dr. Okoro: you handed over {offerPercs} Percs, {offerOxy} Oxy and {offerMorphine} morphine for ${offerFee:0}.");
                    Say(PracticeRules.HandoverLine(offerPercs, offerOxy, offerMorphine, offerFee, offerLeft) + " " + PracticeRules.StatusLine(s, perDay));
                    break;
                case PracticeNet.Code.AlreadyHired:
                    Say("You've already hired me. " + PracticeRules.StatusLine(s, perDay));
                    break;
                case PracticeNet.Code.NotHired:
                    Say($"Hire me first: ${hireFee:0} up front.");
                    break;
                case PracticeNet.Code.NoAnswer:
                    Log.Warning("Multiplayer: the host's game didn't answer your request to Dr. Okoro; nothing was taken.");
                    break;
            }
            Changed();
        }

        /// <summary>
        /// The host's side of a request, its own player's or a guest's.
        /// </summary>
        private static PracticeNet.Code Handle(PracticeNet.Kind kind, int percs, int oxy, int morphine)
        {
            var s = State;
            if (kind == PracticeNet.Kind.Hire)
            {
                if (s.Hired) return PracticeNet.Code.AlreadyHired;
                s.Hired = true;
                s.RoundSeconds = 0f;
                s.FeesPaid += HireFee;
                Log.Msg($"Dr. Okoro is hired. He keeps up to {PatientsWanted} patients on your pills, {DosesPerDay:0.##} doses a day each.");
                Changed();
                return PracticeNet.Code.Done;
            }

            if (!s.Hired) return PracticeNet.Code.NotHired;
            PracticeRules.Add(s, Script.Percocet, percs);
            PracticeRules.Add(s, Script.Oxycodone, oxy);
            PracticeRules.Add(s, Script.Morphine, morphine);
            float unitFee = UnitFee;
            if (unitFee > 0f) s.FeesPaid += (percs + oxy + morphine) * unitFee;
            s.ToldEmpty = false;
            Log.Msg($"Dr. Okoro took {percs} Percs, {oxy} Oxy and {morphine} morphine. {PracticeRules.StockLine(s)}");
            Changed();
            return PracticeNet.Code.Done;
        }

        // ---------------- Rounds ----------------

        /// <summary>
        /// One round: patients are topped up, anyone the pills stopped working for is referred,
        /// and everyone else gets a dose while stock lasts.
        /// </summary>
        private static void Round(PracticeState s)
        {
            var customers = Customers();
            s.Patients.RemoveAll(id => id == null || !customers.ContainsKey(id));
            TopUp(s, customers);
            if (s.Patients.Count == 0) return;

            var unlocked = new HashSet<string>();
            var list = Customer.UnlockedCustomers;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                string id = list[i]?.NPC?.ID;
                if (id != null) unlocked.Add(id);
            }

            // Referrals come first and don't need stock.
            int referred = 0;
            foreach (string id in s.Patients.ToArray())
            {
                if (!PracticeRules.ShouldRefer(Tolerance.PointsOf(id))) continue;
                Refer(s, customers[id], id, unlocked.Contains(id));
                referred++;
            }

            if (PracticeRules.TotalStock(s) == 0)
            {
                bool tell = s.Patients.Count > 0 && !s.ToldEmpty;
                if (tell)
                {
                    s.ToldEmpty = true;
                    Say(PracticeRules.EmptyText);
                    Log.Msg($"Dr. Okoro is out of your supply; his {s.Patients.Count} patients go without until you bring more.");
                }
                if (tell || referred > 0) Changed();
                return;
            }

            int dosed = 0, without = 0;
            foreach (string id in s.Patients)
            {
                Script script = PracticeRules.Choose(Tolerance.PointsOf(id), s);
                if (script == Script.None)
                {
                    without++;
                    continue;
                }
                PracticeRules.Add(s, script, -1);
                s.Scripts++;
                Dose(customers[id], id, PracticeRules.ProductId(script));
                dosed++;
            }

            Log.Msg($"Dr. Okoro's round: {dosed} dosed, {without} went without, {referred} referred to you. {PracticeRules.StockLine(s)}");
            Changed();
        }

        /// <summary>Every customer in the world by NPC ID, locked or not.</summary>
        private static Dictionary<string, Customer> Customers()
        {
            var found = new Dictionary<string, Customer>();
            var registry = NPCManager.NPCRegistry;
            for (int i = 0; registry != null && i < registry.Count; i++)
            {
                NPC npc = registry[i];
                if (npc == null || npc.ID == null) continue;
                Customer customer = npc.GetComponent<Customer>();
                if (customer != null) found[npc.ID] = customer;
            }
            return found;
        }

        /// <summary>
        /// Trims the list to DoctorPatients and fills it with people the pills still work for,
        /// from unlocked regions unless DoctorLockedRegions is on.
        /// </summary>
        private static void TopUp(PracticeState s, Dictionary<string, Customer> customers)
        {
            int wanted = PatientsWanted;
            if (s.Patients.Count > wanted) s.Patients.RemoveRange(wanted, s.Patients.Count - wanted);
            if (s.Patients.Count >= wanted) return;

            var pool = new List<string>();
            foreach (var pair in customers)
            {
                NPC npc = pair.Value.NPC;
                if (s.Patients.Contains(pair.Key) || npc == null || npc.Health == null || npc.Health.IsDead) continue;
                if (!PracticeRules.Treatable(Tolerance.PointsOf(pair.Key)) || !RegionOpen(npc)) continue;
                pool.Add(pair.Key);
            }

            var names = new List<string>();
            while (s.Patients.Count < wanted && pool.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, pool.Count);
                s.Patients.Add(pool[pick]);
                names.Add(customers[pool[pick]].NPC.FullName);
                pool.RemoveAt(pick);
            }
            if (names.Count > 0) Log.Msg($"Dr. Okoro took on {string.Join(", ", names)} as patients.");
        }

        private static bool RegionOpen(NPC npc)
        {
            if (Cfg.DoctorLockedRegions.Value) return true;
            var map = Singleton<Il2CppScheduleOne.Map.Map>.Instance;
            var region = map != null ? map.GetRegionData(npc.Region) : null;
            return region == null || region.IsUnlocked;
        }

        /// <summary>
        /// Counts a dose quietly (the player didn't sell it, so no texts) and, with
        /// DoctorVisibleEffects, has the patient take it where they are.
        /// </summary>
        private static void Dose(Customer customer, string id, string productId)
        {
            Tolerance.Quiet = true;
            try
            {
                Tolerance.RecordDose(customer, productId);
            }
            finally
            {
                Tolerance.Quiet = false;
            }

            if (!Cfg.DoctorVisibleEffects.Value || !CanShow(customer)) return;
            try
            {
                var item = Il2CppScheduleOne.Registry.GetItem(productId);
                if (item == null) return;
                // Marked before the game's use, so Tolerance.Observe finds it already counted.
                shown[id] = (productId, Time.unscaledTime + ShownSeconds);
                customer.ConsumeProduct(item.GetDefaultInstance(1));
            }
            catch (Exception e)
            {
                shown.Remove(id);
                Warn("show", "couldn't show a patient's dose (" + e.Message + "); the dose still counts.");
            }
        }

        /// <summary>
        /// Not for anyone driving, in a deal or a conversation with you, out cold, or already high.
        /// </summary>
        private static bool CanShow(Customer customer)
        {
            NPC npc = customer.NPC;
            if (npc == null || !npc.IsConscious || npc.IsInVehicle) return false;
            if (customer.CurrentContract != null || customer.IsAwaitingDelivery || customer.OfferedContractInfo != null) return false;
            if (npc.DialogueHandler != null && npc.DialogueHandler.IsDialogueInProgress) return false;
            return npc.Behaviour?.ConsumeProductBehaviour == null || npc.Behaviour.ConsumeProductBehaviour.ConsumedProduct == null;
        }

        /// <summary>
        /// Sends a patient the pills stopped working for to the player: a customer from now on,
        /// with at least DoctorReferralDependence.
        /// </summary>
        private static void Refer(PracticeState s, Customer customer, string id, bool wasCustomer)
        {
            s.Patients.Remove(id);
            s.Referrals++;
            string name = customer.NPC?.FullName ?? id;

            float floor = ReferralDependence;
            if (floor > 0f && Tolerance.TryGet(id, out var entry) && entry.Dependence < floor)
            {
                entry.Dependence = floor;
                entry.StageReached = Math.Max(entry.StageReached, (int)DependenceRules.StageFor(floor, Dependence.Limits()));
            }

            if (!wasCustomer)
            {
                var npc = S1API.Entities.NPC.All.FirstOrDefault(n => n.ID == id);
                if (npc != null && !npc.Relationship.IsUnlocked)
                    npc.Relationship.Unlock(NPCRelationship.UnlockType.Recommendation, true);
            }

            CustomerTexts.Offer(id, TextRules.ReferralKey(wasCustomer, Dependence.StageOf(id)), name);
            Log.Msg(wasCustomer
                ? $"Dr. Okoro: the pills stopped working for {name}, so he sent them back to you ({Dependence.Describe(id)})."
                : $"Dr. Okoro: the pills stopped working for {name}, so he referred them to you as a new customer ({Dependence.Describe(id)}).");
        }

        // ---------------- The local player's items and cash ----------------

        private static float Cash() => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        private static void Pay(float fee)
        {
            if (fee > 0f) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-fee, true, true);
        }

        /// <summary>Loose (unpackaged) units of a script's product on the player's hotbar.</summary>
        private static int Loose(Script script)
        {
            int units = 0;
            var slots = PlayerSingleton<PlayerInventory>.Instance?.hotbarSlots;
            for (int i = 0; slots != null && i < slots.Count; i++)
            {
                var product = slots[i]?.ItemInstance?.TryCast<ProductItemInstance>();
                if (product != null && product.AppliedPackaging == null && PracticeRules.ScriptFor(product.ID) == script)
                    units += slots[i].Quantity;
            }
            return units;
        }

        /// <summary>Takes loose units of a script's product off the hotbar, slot by slot.</summary>
        private static void TakeLoose(Script script, int units)
        {
            var slots = PlayerSingleton<PlayerInventory>.Instance?.hotbarSlots;
            for (int i = 0; slots != null && i < slots.Count && units > 0; i++)
            {
                var product = slots[i]?.ItemInstance?.TryCast<ProductItemInstance>();
                if (product == null || product.AppliedPackaging != null || PracticeRules.ScriptFor(product.ID) != script) continue;
                int take = Math.Min(units, slots[i].Quantity);
                if (take <= 0) continue;
                slots[i].ChangeQuantity(-take, false);
                units -= take;
            }
        }

        /// <summary>Dr. Okoro's answer, as a text from him.</summary>
        private static void Say(string line)
        {
            var npc = doctor ?? DoctorNpc.Find();
            if (npc == null) return;
            npc.SendTextMessage(line);
        }

        private static void Warn(string where, string message)
        {
            if (warned.Add(where)) Log.Warning("Dr. Okoro: " + message);
        }
    }
}
