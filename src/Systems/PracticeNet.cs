/*
 * Shares the host's practice with guests through game variables. On the host, HostTick writes
 * eleven integers from PracticeState: a value is written when it changes, and all of them are
 * rewritten every five seconds. It also answers the newest request through the handle callback.
 * Guests poll those variables into seen every half second, and Terms reads the practice from View
 * and the Host properties. A guest's Ask writes the unit counts and then a request number.
 * GuestTick waits for an answer that carries the same number, and gives up after six seconds.
 * Setup must succeed before anything is read or written, and it is retried every two seconds.
 */
using System;
using Il2CppScheduleOne.Variables;
using UnityEngine;

namespace OpioidMod.Systems
{
    /// <summary>
    /// Shares the host's practice with the other players through game
    /// variables: the host publishes its state and answers requests, guests
    /// read the state and send hire or supply requests.
    /// </summary>
    internal static class PracticeNet
    {
        /// <summary>
        /// The host's verdict on a request, packed into the low two bits of the answer variable, so
        /// only values up to 3 travel; NoAnswer is made on the guest, never sent.
        /// </summary>
        public enum Code
        {
            None = 0,
            Done = 1,
            AlreadyHired = 2,
            NotHired = 3,
            NoAnswer = 4
        }

        /// <summary>
        /// Packed into the lowest bit of the request number: Hire is even, Supply is odd.
        /// </summary>
        public enum Kind
        {
            Hire = 0,
            Supply = 1
        }

        private const string Prefix = "opioidmod_dr_";
        private const string GiveP = "opioidmod_dr_give_p";
        private const string GiveO = "opioidmod_dr_give_o";
        private const string GiveM = "opioidmod_dr_give_m";
        private const string RequestName = "opioidmod_dr_req";
        private const string AnswerName = "opioidmod_dr_ans";
        /// <summary>
        /// Upper bound, exclusive, of the random part of a request number. The largest request,
        /// 1048575 * 2 + 1, still fits an int after the host multiplies it by four.
        /// </summary>
        private const int MaxNonce = 1048576;
        /// <summary>
        /// Per-product cap on units in a supply request, applied when the guest writes the counts
        /// and again when the host reads them.
        /// </summary>
        private const int MaxUnits = 100000;

        /// <summary>
        /// Index order here is the wire format: HostTick fills values[i] and guests read seen[i] by
        /// the same positions. Index 9 holds doses per day times 100.
        /// </summary>
        private static readonly string[] StateNames =
        {
            "opioidmod_dr_on", "opioidmod_dr_hired", "opioidmod_dr_percs", "opioidmod_dr_oxy",
            "opioidmod_dr_morphine", "opioidmod_dr_patients", "opioidmod_dr_referrals",
            "opioidmod_dr_hirefee", "opioidmod_dr_unitfee", "opioidmod_dr_perday", "opioidmod_dr_known"
        };
        /// <summary>
        /// Last value the host wrote per index. Reset fills it with int.MinValue, so the first host
        /// tick writes every variable.
        /// </summary>
        private static readonly int[] published = new int[StateNames.Length];
        /// <summary>
        /// Guest copy of the host's values. All zeros after Reset, so HostShares stays false until
        /// the host has written 1 to index 0.
        /// </summary>
        private static readonly int[] seen = new int[StateNames.Length];
        private static readonly int[] values = new int[StateNames.Length];

        private static bool ready;
        private static bool warned;
        private static bool warnedNoHost;
        private static float nextSetup;
        private static float setupAt;
        private static float nextPoll;
        private static float nextHeartbeat;
        /// <summary>
        /// Set once the host shares but reports Doc not introduced; it stays set after that.
        /// </summary>
        private static bool sawStranger;
        /// <summary>
        /// The request number the host last answered, so the same request seen on a later poll
        /// isn't handled twice.
        /// </summary>
        private static int lastHandled;
        /// <summary>
        /// The guest's outstanding request number, 0 when there is none; Busy and Ask both test it.
        /// </summary>
        private static int pending;
        private static Kind pendingKind;
        private static float pendingSince;

        public static void Reset()
        {
            ready = false;
            warnedNoHost = false;
            nextSetup = 0f;
            nextPoll = 0f;
            nextHeartbeat = 0f;
            lastHandled = 0;
            pending = 0;
            sawStranger = false;
            // Forces a full publish and a fresh read after a new world loads; lastHandled goes
            // back to 0 too.
            Array.Fill(published, int.MinValue);
            Array.Clear(seen, 0, seen.Length);
        }

        private static bool Setup()
        {
            if (ready) return true;
            if (Time.unscaledTime < nextSetup) return false;
            // The next attempt time is set before trying, so a missing database or a throw retries
            // at most every two seconds.
            nextSetup = Time.unscaledTime + 2f;
            try
            {
                VariableDatabase db = OverdoseNet.Database();
                if (db == null || db.VariableDict == null) return false;
                foreach (var name in StateNames)
                    OverdoseNet.Ensure(db, name);
                OverdoseNet.Ensure(db, GiveP);
                OverdoseNet.Ensure(db, GiveO);
                OverdoseNet.Ensure(db, GiveM);
                OverdoseNet.Ensure(db, RequestName);
                OverdoseNet.Ensure(db, AnswerName);
                // setupAt starts the 30-second wait before a guest is told the host isn't sharing.
                ready = true;
                setupAt = Time.unscaledTime;
                return true;
            }
            catch (Exception e)
            {
                Warn("couldn't set up the shared practice (" + e.Message + "); in multiplayer only the host can deal with Dr. Okoro");
                return false;
            }
        }

        /// <summary>
        /// Only the first failure of any kind is logged; later ones are dropped.
        /// </summary>
        private static void Warn(string message)
        {
            if (warned) return;
            warned = true;
            Log.Warning("Multiplayer: " + message + ".");
        }

        /// <summary>
        /// Publishes the host's practice and answers the latest guest request
        /// through <paramref name="handle"/>.
        /// </summary>
        public static void HostTick(PracticeState s, float hireFee, float unitFee, float perDay, Func<Kind, int, int, int, Code> handle)
        {
            if (!Setup()) return;
            float now = Time.unscaledTime;
            if (now < nextPoll) return;
            // Publishing and request handling run four times a second, not every frame.
            nextPoll = now + 0.25f;
            try
            {
                values[0] = 1;
                values[1] = s.Hired ? 1 : 0;
                values[2] = PracticeRules.Stock(s, Script.Percocet);
                values[3] = PracticeRules.Stock(s, Script.Oxycodone);
                values[4] = PracticeRules.Stock(s, Script.Morphine);
                values[5] = s.Patients.Count;
                values[6] = s.Referrals;
                values[7] = Mathf.RoundToInt(hireFee);
                values[8] = Mathf.RoundToInt(unitFee);
                values[9] = Mathf.RoundToInt(perDay * 100f);
                values[10] = s.Introduced || s.Hired ? 1 : 0;
                // The periodic full rewrite lets a guest that missed a change still catch up
                // within five seconds.
                bool heartbeat = now >= nextHeartbeat;
                if (heartbeat) nextHeartbeat = now + 5f;
                for (int i = 0; i < values.Length; i++)
                {
                    if (heartbeat || values[i] != published[i])
                    {
                        published[i] = values[i];
                        OverdoseNet.Write(StateNames[i], values[i]);
                    }
                }

                int request = OverdoseNet.Read(RequestName);
                // 0 or a negative value means no request has been sent yet.
                if (request <= 0 || request == lastHandled) return;
                lastHandled = request;
                // Example: request 24691 is odd, so it is Supply, and only then are the three
                // counts read.
                var kind = (Kind)(request & 1);
                int percs = 0, oxy = 0, morphine = 0;
                if (kind == Kind.Supply)
                {
                    percs = Math.Clamp(OverdoseNet.Read(GiveP), 0, MaxUnits);
                    oxy = Math.Clamp(OverdoseNet.Read(GiveO), 0, MaxUnits);
                    morphine = Math.Clamp(OverdoseNet.Read(GiveM), 0, MaxUnits);
                }
                Code code = handle(kind, percs, oxy, morphine);
                // Echoes the request number with the code appended. For request 24691 answered
                // Done, that is 24691 * 4 + 1 = 98765.
                OverdoseNet.Write(AnswerName, request * 4 + (int)code);
            }
            catch (Exception e)
            {
                Warn("the shared practice failed (" + e.Message + "); other players may not be able to deal with Dr. Okoro");
            }
        }

        /// <summary>
        /// True once the guest has read 1 from the host's "on" variable.
        /// </summary>
        public static bool HostShares => seen[0] == 1;

        public static bool Busy => pending != 0;

        /// <summary>The host's practice as a guest last saw it.</summary>
        public static PracticeState View()
        {
            var s = new PracticeState
            {
                Hired = seen[1] == 1,
                Percocet = seen[2],
                Oxycodone = seen[3],
                Morphine = seen[4],
                Referrals = seen[6]
            };
            // Only the patient count is shared, so the list is padded with empty IDs, capped at
            // 1000, to give StatusLine the right Count.
            for (int i = 0; i < Math.Clamp(seen[5], 0, 1000); i++)
                s.Patients.Add(string.Empty);
            return s;
        }

        public static float HostHireFee => seen[7];

        public static float HostUnitFee => seen[8];

        /// <summary>
        /// Undoes the host's scaling: a published 200 reads back as 2 doses a day, and 25 reads
        /// back as 0.25.
        /// </summary>
        public static float HostPerDay => seen[9] / 100f;

        public static bool HostIntroduced => seen[10] == 1;

        public static bool HostIntroducedLive => sawStranger;

        /// <summary>
        /// Follows the host's published practice, calling
        /// <paramref name="changed"/> when it moves, and returns the answer to
        /// a pending request once there is one.
        /// </summary>
        public static Code GuestTick(Action changed, out Kind kind)
        {
            // Assigned before any early return so the out value is always the kind of the last
            // request asked.
            kind = pendingKind;
            if (!Setup()) return Code.None;
            try
            {
                float now = Time.unscaledTime;
                if (now >= nextPoll)
                {
                    nextPoll = now + 0.5f;
                    bool moved = false;
                    for (int i = 0; i < StateNames.Length; i++)
                    {
                        int value = OverdoseNet.Read(StateNames[i]);
                        if (value != seen[i])
                        {
                            seen[i] = value;
                            moved = true;
                        }
                    }
                    // A sharing host whose "known" value is 0 is taken as Doc not yet introduced
                    // there.
                    if (HostShares && seen[10] == 0) sawStranger = true;
                    if (moved) changed();
                    // Warns once, only after 30 seconds without the host's "on" value, so a slow
                    // first sync isn't reported.
                    if (!HostShares && !warnedNoHost && now - setupAt > 30f)
                    {
                        warnedNoHost = true;
                        Log.Warning("Multiplayer: the host's game isn't sharing Dr. Okoro's practice (they need Opioid Mod 0.15.3 or newer, with DoctorPractice on), so you can't hire him or bring him supply.");
                    }
                }
                if (pending == 0) return Code.None;
                int answer = OverdoseNet.Read(AnswerName);
                int code = answer & 3;
                // Example: answer 98765 gives code 98765 & 3 = 1 and request 98765 >> 2 = 24691;
                // it only counts when that equals pending. A stale answer to an earlier request
                // fails the match and is ignored.
                if (answer > 0 && answer >> 2 == pending && code != 0)
                {
                    pending = 0;
                    return (Code)code;
                }
                // Clears pending after six seconds without a matching answer, so Busy doesn't
                // block the player for good.
                if (now - pendingSince > 6f)
                {
                    pending = 0;
                    return Code.NoAnswer;
                }
            }
            catch (Exception e)
            {
                Warn("couldn't follow the host's practice (" + e.Message + ")");
                // A read that throws also ends the wait, so the player hears that nothing was
                // taken.
                if (pending != 0)
                {
                    pending = 0;
                    return Code.NoAnswer;
                }
            }
            return Code.None;
        }

        /// <summary>
        /// Sends a request to the host; false while another is pending or the
        /// shared practice isn't set up.
        /// </summary>
        public static bool Ask(Kind kind, int percs, int oxy, int morphine)
        {
            // Fails while setup hasn't finished or an earlier request is still pending, leaving
            // pending untouched.
            if (!ready || pending != 0) return false;
            try
            {
                if (kind == Kind.Supply)
                {
                    OverdoseNet.Write(GiveP, Math.Clamp(percs, 0, MaxUnits));
                    OverdoseNet.Write(GiveO, Math.Clamp(oxy, 0, MaxUnits));
                    OverdoseNet.Write(GiveM, Math.Clamp(morphine, 0, MaxUnits));
                }
                // A fresh random nonce makes each request a new value the host hasn't handled.
                // Range(1, MaxNonce) yields 1 to 1048575, so the request is never 0.
                int request = UnityEngine.Random.Range(1, MaxNonce) * 2 + (int)kind;
                OverdoseNet.Write(RequestName, request);
                pending = request;
                pendingKind = kind;
                pendingSince = Time.unscaledTime;
                return true;
            }
            catch (Exception e)
            {
                Warn("couldn't reach the host's practice (" + e.Message + ")");
                pending = 0;
                return false;
            }
        }
    }
}
