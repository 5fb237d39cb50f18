/*
 * Keeps a record of active drug effects for each NPC and turns it, every tick, into the NPC's
 * pose, face, eyelids, pupils, look, animation speed, skin tint and speech bubbles. On the host it
 * also drives movement speed, pauses, disorientation, knockouts and ragdolls. Apply and Clear edit
 * a record keyed by the NPC's native pointer. Tick walks every record, runs Restore on idle or
 * failing ones and drops them, and calls Update for the rest. Update folds all active effects, the
 * withdrawal step and any overdose into one set of targets, then passes them to the Set appliers,
 * which remember what they last pushed and Restore pushes back neutral values. IgnoreVision,
 * IgnoreNoise and ImpactFactor read the same records so effects can dull perception and light
 * hits.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Emotions;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Noise;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Vision;
using UnityEngine;
using OpioidMod.Systems;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace OpioidMod.Effects;

/// <summary>
/// Plays a drug's effects on NPCs.
///
/// The cosmetics run on every client; the host decides the knockouts, ragdolls and movement.
/// None of it saves.
/// </summary>
internal static class NpcEffects
{
    /// <summary>
    /// These labels tag the emotion override, the skin tint override and the pause speed control,
    /// so each can later be removed by its own label without touching other entries.
    /// </summary>
    private const string Label = "opioidmod_fx";
    private const string TintLabel = "opioidmod_fx_tint";
    private const string PauseLabel = "opioidmod_fx_pause";

    /// <summary>An effect not refreshed for this long is dropped: safety net for a missed clear.</summary>
    private const float SafetySeconds = 900f;

    /// <summary>
    /// Records keyed by NPC.Pointer. Entries are removed only in Tick, through the finished list,
    /// or all at once by Reset.
    /// </summary>
    private static readonly Dictionary<IntPtr, NpcFx> states = new();
    /// <summary>
    /// Pointers to drop are gathered here and removed after the loop, because removing from a
    /// Dictionary while enumerating its Values throws. The list is reused to avoid allocating each
    /// tick.
    /// </summary>
    private static readonly List<IntPtr> finished = new();
    /// <summary>
    /// Scratch list for ExpireOld, used for the same reason, since the Active dictionary is being
    /// enumerated.
    /// </summary>
    private static readonly List<Fx> expired = new();
    /// <summary>
    /// A per-NPC count, keyed by the NPC's Id string with case ignored. It goes up each time
    /// Withdrawal is freshly applied and is cleared by Reset.
    /// </summary>
    private static readonly Dictionary<string, int> heroinUses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decide's cache, mapping an NPC pointer and an event key to a rolled result and the time it
    /// is held until.
    /// </summary>
    private static readonly Dictionary<(IntPtr Npc, long Key), (bool Result, float Until)> decisions = new();
    /// <summary>
    /// Scratch list of candidate line arrays, refilled on each PickLine call.
    /// </summary>
    private static readonly List<string[]> linePool = new();

    /// <summary>Lines an NPC may say while an effect is on.</summary>
    private static readonly Dictionary<Fx, string[]> lines = new()
    {
        [Fx.WarmEuphoria] = new[] { "Mmm... warm.", "Everything's so nice right now." },
        [Fx.Carefree] = new[] { "Eh, whatever.", "Not my problem." },
        [Fx.Painkiller] = new[] { "Can't feel a thing." },
        [Fx.HeavyLimbs] = new[] { "My arms weigh a ton..." },
        [Fx.ItchySkin] = new[] { "So itchy...", "*scratch scratch*" },
        [Fx.ComfortZone] = new[] { "Life's good.", "I could stay right here." },
        [Fx.Dreamy] = new[] { "Look at the sky...", "So floaty..." },
        [Fx.DelayedReflexes] = new[] { "...what?", "Huh... oh. Hi." },
        [Fx.Drowsy] = new[] { "*yawn*", "So sleepy..." },
        [Fx.Nauseated] = new[] { "Ugh... my stomach.", "I think I'm gonna be sick." },
        [Fx.FalseSecurity] = new[] { "Nothing can touch me.", "I'm fine. Totally fine." },
        [Fx.Numbed] = new[] { "I feel... nothing." },
        [Fx.WeightlessMind] = new[] { "I'm floating...", "Whoa..." },
        [Fx.SlowMotion] = new[] { "Everything's... so... slow..." },
        [Fx.BodyHeaviness] = new[] { "So... heavy..." },
        [Fx.NoddingOff] = new[] { "Mm... I'm awake. I'm awake." },
        [Fx.Rush] = new[] { "Whoa...", "Oh, that hits." },
        [Fx.Blissful] = new[] { "Ahh... perfect." },
        [Fx.Nodding] = new[] { "Just resting my eyes..." },
        [Fx.RubberLegs] = new[] { "Whoa, my legs!", "Can't walk straight..." },
        [Fx.TunnelVision] = new[] { "Huh? Didn't see you there." },
        [Fx.DeepSedation] = new[] { "Zzz...", "..." },
        [Fx.RespiratoryDepression] = new[] { "*slow, shallow breaths*" },
    };

    public static int Count => states.Count;
    /// <summary>
    /// This is the dictionary's live value view, not a copy, so it reflects records that Tick adds
    /// or removes.
    /// </summary>
    public static Dictionary<IntPtr, NpcFx>.ValueCollection States => states.Values;

    /// <summary>Turns an effect on for this NPC, or refreshes it when it is already on.</summary>
    public static void Apply(NPC npc, Fx fx)
    {
        // Active maps each effect to the time of its last refresh, and Since maps it to the time
        // it first turned on.
        float now = Time.time;
        NpcFx st = GetOrAdd(npc, now);
        bool fresh = !st.Active.ContainsKey(fx);
        st.Active[fx] = now;
        // A refresh stops here. Timers armed on the first Apply keep running, and elapsed in
        // Update keeps counting from the original start.
        if (!fresh)
        {
            return;
        }

        st.Since[fx] = now;
        // The key is built only from the NPC's seed, the effect value plus a fixed constant, and
        // the in-game day count. No call to Random is involved.
        uint key = FxRng.Mix(FxRng.Mix(st.Seed, (uint)fx + 0x3C6EF372u), Day());
        switch (fx)
        {
            case Fx.Drowsy:
                st.Drowsy.Arm(now, key, 1f, 4f);
                return;
            case Fx.NoddingOff:
                st.NodOff.Arm(now, key, 4f, 8f);
                return;
            case Fx.Nodding:
                st.Nod.Arm(now, key, 3f, 7f);
                return;
            case Fx.ItchySkin:
                st.Scratch.Arm(now, key, 1f, 3f);
                return;
            case Fx.CloudedJudgment:
                st.Confused.Arm(now, key, 2f, 6f);
                return;
            case Fx.Nauseated:
                st.Nausea.Arm(now, key, 3f, 7f);
                return;
            case Fx.RubberLegs:
                // Unlike the keyed timers above, Stumble and the speech Bubble are armed with an
                // FxMath.Range value and no key.
                st.Stumble.Arm(now, FxMath.Range(2f, 5f));
                return;
            case Fx.Withdrawal:
                // Withdrawal only bumps this NPC's use count. Its visible signs come from the
                // WithdrawalNet step that Tick reads, not from Active.
                heroinUses[st.Id] = Uses(st.Id) + 1;
                return;
            case Fx.Unresponsive:
                // Schedules a knockout FxMath.Range(12, 20) seconds ahead and stores its length.
                // HostCollapses fires it on the host.
                st.KnockoutAt = now + FxMath.Range(12f, 20f);
                st.KnockoutLength = FxMath.Range(20f, 30f);
                return;
            case Fx.Blackout:
                // RagdollAt at -1 means nothing is pending. Any value of 0 or more is a time that
                // HostCollapses waits for.
                st.RagdollAt = now + FxMath.Range(4f, 12f);
                return;
        }
    }

    /// <summary>Turns an effect off for this NPC.</summary>
    public static void Clear(NPC npc, Fx fx)
    {
        // Clearing an untracked NPC, or an effect that is not on, does nothing.
        if (!states.TryGetValue(npc.Pointer, out NpcFx st) || !st.Active.Remove(fx))
        {
            return;
        }

        st.Since.Remove(fx);
        if (fx == Fx.Blackout)
        {
            // Resetting to -1 cancels a collapse that is scheduled but has not fired yet.
            st.RagdollAt = -1f;
        }
        else if (fx == Fx.Unresponsive)
        {
            st.KnockoutAt = -1f;
            // A knockout already in progress ends now rather than at KnockoutUntil. WakeUp revives
            // the NPC only on the host.
            if (st.KnockedOut)
            {
                WakeUp(st);
            }
        }
    }

    /// <summary>Starts tracking an NPC, with or without an effect on.</summary>
    public static void Track(NPC npc) => GetOrAdd(npc, Time.time);

    /// <summary>Does this NPC currently have this fx on?</summary>
    public static bool Has(NPC npc, Fx fx)
    {
        // A null NPC or an untracked NPC gives false.
        return npc != null
               && states.TryGetValue(npc.Pointer, out NpcFx st)
               && st.Active.ContainsKey(fx);
    }

    /// <summary>
    /// Drops every record, use count and held decision without calling Restore on any NPC.
    /// </summary>
    public static void Reset()
    {
        states.Clear();
        heroinUses.Clear();
        decisions.Clear();
    }

    /// <summary>
    /// Walk everyone under an effect: re-assert it and let it build or fade.
    /// </summary>
    public static void Tick()
    {
        if (states.Count == 0)
        {
            return;
        }

        float now = Time.time;
        // Host status and camera position are read once per tick. With no main camera, distance is
        // 0 for everyone, which passes every distance check in Update.
        bool server = IsServer();
        Camera cam = Camera.main;
        bool haveCam = cam != null;
        Vector3 camPos = haveCam ? cam.transform.position : Vector3.zero;

        finished.Clear();
        foreach (NpcFx st in states.Values)
        {
            try
            {
                // A destroyed or collected NPC is dropped without Restore, since there is nothing
                // left to restore.
                if (!Valid(st.Npc))
                {
                    finished.Add(st.Ptr);
                    continue;
                }

                // Expiry runs before the idle check, so an effect that timed out lets the record
                // be dropped on this same tick.
                ExpireOld(st, now);
                bool overdosing = Overdoses.IsOverdosing(st.Npc);
                // Step 0 means no withdrawal. withdrawalSince is the step's start time, which
                // Update uses to re-arm the arm-rubbing timer.
                int withdrawal = WithdrawalNet.StepOf(st.Id, out float withdrawalSince);

                // The record is kept while a knockout or ragdoll is still running, so
                // HostCollapses can end it even after every effect is gone.
                if (st.Active.Count == 0 && withdrawal == 0 && !overdosing && !st.KnockedOut && !st.Ragdolled)
                {
                    Restore(st);
                    finished.Add(st.Ptr);
                    continue;
                }

                float distance = haveCam ? (st.Npc.transform.position - camPos).magnitude : 0f;
                Update(st, now, server, overdosing, withdrawal, withdrawalSince, distance);
            }
            catch (Exception ex)
            {
                // Any exception restores this NPC as far as possible and drops it, so one failing
                // NPC does not stop the others. The warning is logged once under a fixed key.
                FxLog.WarnOnce("npc-tick", $"Customer effects stopped for {st.Name}: {ex.Message}");
                try
                {
                    Restore(st);
                }
                catch
                {
                    // best effort
                }

                finished.Add(st.Ptr);
            }
        }

        // Deferred removal; see the finished field.
        foreach (IntPtr ptr in finished)
        {
            states.Remove(ptr);
        }
    }

    // --- Per customer -------------------------------------------------------

    private static void Update(NpcFx st, float now, bool server,
                               bool overdosing, int withdrawal, float withdrawalSince, float distance)
    {
        NPC npc = st.Npc;
        Avatar av = npc.Avatar;
        NPCHealth health = npc.Health;
        // free means conscious and neither knocked out nor dead. When it is false, Update wipes
        // most cosmetic targets below.
        bool incapacitated = health != null && (health.IsKnockedOut || health.IsDead);
        bool free = npc.IsConscious && !incapacitated;
        bool ragdolled = av != null && av.Ragdolled;

        // Within 45 m the mod may pose the NPC and override its glance.
        bool near = distance < 45f;

        // sc multiplies every pose angle below, and s multiplies the tint amounts.
        float s = FxMath.Strength;
        float sc = FxMath.Capped(1.25f);

        Transform t = npc.transform;
        Transform head = NpcPose.HeadOf(av);
        // Falls back to a point 1.6 m above the NPC's root when the avatar has no head bone.
        Vector3 face = head != null ? head.position : t.position + Vector3.up * 1.6f;
        PoseTargets target = default;
        string emotion = null;
        int emotionRank = 0;
        // The highest rank wins, and on equal rank the first one met stays. For example, Happy at
        // rank 3 and then Cheery at rank 2 leaves Happy, while Sleeping at rank 8 beats Concerned
        // at rank 6.
        void Want(string name, int rank)
        {
            if (rank > emotionRank)
            {
                emotion = name;
                emotionRank = rank;
            }
        }

        // Eyelid level, combined with Math.Max so the heaviest wins. SetLids maps 1 to Relaxed, 2
        // to Alert and 3 or more to Sedated, and 0 resets the lids.
        int lids = 0;
        bool pupils = false;
        bool lowIk = false;
        bool noAutoLook = false;
        bool disoriented = false;
        bool pause = false;
        // These factors multiply across effects. For example, HeavyLimbs and BodyHeaviness
        // together give Toward(0.8) times Toward(0.65).
        float targetSpeed = 1f;
        float targetLook = 1f;
        float targetBody = 1f;
        float targetAnim = 1f;
        float blue = 0f;
        // Dreamy, WeightlessMind and BodyHeaviness fill this only when it is empty, while
        // CloudedJudgment overwrites it. The outcome therefore depends on the order of Active.
        Vector3? glance = null;

        // Nodded is rebuilt on every update as the deepest current nod or sink. ThreatIgnoreChance
        // reads it.
        st.Nodded = 0f;
        foreach (KeyValuePair<Fx, float> entry in st.Active)
        {
            // age counts from the last refresh; elapsed counts from when the effect first turned on and
            // falls back to age when no start time is stored.
            float age = now - entry.Value;
            float elapsed = now - (st.Since.TryGetValue(entry.Key, out float since) ? since : entry.Value);
            switch (entry.Key)
            {
                case Fx.WarmEuphoria:
                    Want(Emotions.Happy, 3);
                    lids = Math.Max(lids, 1);
                    target.HeadForward -= 12f * sc;
                    // The sway uses elapsed rather than age, so a refresh does not make it jump.
                    target.HeadSide += 4f * sc * FxMath.Sin(elapsed, 9f, 0f);
                    break;
                case Fx.Carefree:
                    Want(Emotions.Cheery, 2);
                    lids = Math.Max(lids, 1);
                    break;
                case Fx.HeavyLimbs:
                    targetSpeed *= FxMath.Toward(0.8f);
                    target.ShoulderDroop += 14f * sc;
                    target.SpineForward += 4f * sc;
                    break;
                case Fx.CloudedJudgment:
                {
                    // The result is used as seconds into the current burst, and a negative value
                    // means no burst.
                    float confused = st.Confused.Tick(now);
                    if (confused >= 0f)
                    {
                        Want(Emotions.Concerned, 6);
                        disoriented = true;
                        if (confused < 2f)
                        {
                            pause = true;
                        }

                        // cell advances every 0.85 s of the burst. For example, 1.7 s gives cell
                        // index 2. Each cell picks a yaw from FxRng.Range(-110, 110) and a height
                        // offset from FxRng.Range(-0.8, 0.6), so the glance jumps to a new spot 4
                        // m ahead each step.
                        uint cell = FxRng.Mix(st.Confused.Key, (uint)Mathf.FloorToInt(confused / 0.85f));
                        glance = face + Quaternion.AngleAxis(FxRng.Range(cell, -110f, 110f), Vector3.up) * t.forward * 4f
                                 + Vector3.up * FxRng.Range(FxRng.Mix(cell, 1u), -0.8f, 0.6f);
                        // The line is spoken only on the first tick of a burst, and only on the
                        // host.
                        if (st.Confused.JustStarted && server)
                        {
                            Say(st, distance, UnityEngine.Random.value < 0.5f ? "?" : "Huh? Where was I going?");
                        }
                    }

                    break;
                }
                case Fx.ItchySkin:
                {
                    float scratch = st.Scratch.Tick(now);
                    if (scratch >= 0f)
                    {
                        Want(Emotions.Annoyed, 5);
                        target.Scratching = true;
                        // The scratching hand alternates by burst index, so even bursts use the
                        // left hand.
                        target.ScratchLeft = (st.Scratch.Index & 1) == 0;
                        target.ScratchTime = scratch;
                    }

                    break;
                }
                case Fx.ComfortZone:
                    Want(Emotions.Cheery, 2);
                    lids = Math.Max(lids, 1);
                    target.SpineForward -= 5f * sc;
                    target.SpineSide += 4f * sc;
                    break;
                case Fx.Dreamy:
                    lids = Math.Max(lids, 1);
                    target.HeadForward -= 14f * sc;
                    if (!glance.HasValue)
                    {
                        glance = face + t.forward * 3f + Vector3.up * 2.2f + t.right * (1.5f * FxMath.Sin(elapsed, 14f, 0f));
                    }

                    break;
                case Fx.DelayedReflexes:
                    targetLook *= FxMath.Toward(0.25f);
                    targetBody *= FxMath.Toward(0.4f);
                    break;
                case Fx.Drowsy:
                {
                    lids = Math.Max(lids, 3);
                    float drowse = st.Drowsy.Tick(now);
                    if (drowse >= 0f)
                    {
                        float length = st.Drowsy.Length;
                        // The head sinks smoothly over the first length minus 0.3 s, then comes
                        // back up linearly in the last 0.3 s. For example, with length 2, at 0.85
                        // s sink is Smooth(0.5), and at 1.85 s sink is 1 - 0.15 / 0.3 = 0.5.
                        float sink = drowse < length - 0.3f
                            ? FxMath.Smooth(drowse / (length - 0.3f))
                            : 1f - (drowse - (length - 0.3f)) / 0.3f;
                        target.HeadForward += 28f * sink * sc;
                        st.Nodded = Mathf.Max(st.Nodded, sink);
                        if (sink > 0.45f)
                        {
                            Want(Emotions.Sleeping, 7);
                        }

                        lowIk = true;
                    }
                    else if (now - st.Drowsy.LastEnd < 0.8f)
                    {
                        Want(Emotions.Surprised, 7);
                    }

                    break;
                }
                case Fx.Nauseated:
                    Want(Emotions.Concerned, 5);
                    // Higher keeps whichever ArmAction has the larger enum value, so stronger arm
                    // actions are not replaced by weaker ones.
                    target.Arms = Higher(target.Arms, ArmAction.HoldStomach);
                    target.SpineForward += 10f * sc;
                    target.HeadForward += 8f * sc;
                    // During a nausea burst the NPC stops walking and bends over further.
                    if (st.Nausea.Tick(now) >= 0f)
                    {
                        pause = true;
                        target.SpineForward += 8f * sc;
                    }

                    break;
                case Fx.FalseSecurity:
                    Want(Emotions.Cheery, 2);
                    break;
                case Fx.Numbed:
                    target.ShoulderDroop += 5f * sc;
                    break;
                case Fx.WeightlessMind:
                    lids = Math.Max(lids, 1);
                    target.ArmsOut += (22f + 6f * FxMath.Sin(elapsed, 7f, 0f)) * sc;
                    target.SpineSide += 6f * sc * FxMath.Sin(elapsed, 10.5f, 0f);
                    if (!glance.HasValue)
                    {
                        glance = face + t.forward * 4f + Vector3.up + t.right * (2f * FxMath.Sin(elapsed, 8f, 0f));
                    }

                    break;
                case Fx.SlowMotion:
                    targetAnim *= FxMath.Toward(0.65f);
                    targetSpeed *= FxMath.Toward(0.7f);
                    targetLook *= FxMath.Toward(0.5f);
                    break;
                case Fx.PinpointPupils:
                    pupils = true;
                    break;
                case Fx.BodyHeaviness:
                    targetSpeed *= FxMath.Toward(0.65f);
                    target.HeadForward += 25f * sc;
                    target.ShoulderDroop += 10f * sc;
                    target.SpineForward += 6f * sc;
                    if (!glance.HasValue)
                    {
                        glance = t.position + t.forward * 0.8f;
                    }

                    break;
                case Fx.NoddingOff:
                {
                    lids = Math.Max(lids, 3);
                    float nodTime = st.NodOff.Tick(now);
                    if (nodTime >= 0f)
                    {
                        // The nod depth drives the head tilt and Nodded. A sleeping face appears
                        // above 0.5.
                        float nod = FxMath.Nod(nodTime, 3f, 1.2f, 0.3f);
                        target.HeadForward += 35f * nod * sc;
                        target.SpineForward += 6f * nod * sc;
                        st.Nodded = Mathf.Max(st.Nodded, nod);
                        if (nod > 0.5f)
                        {
                            Want(Emotions.Sleeping, 8);
                        }

                        lowIk = true;
                    }

                    break;
                }
                case Fx.Rush:
                    // Rush measures from the last refresh, so every Apply restarts the 14 s fade.
                    // For example, at age 7 rush is 0.5. The NPC pauses for the first 3 s, and
                    // after 14 s only a rank-1 Happy face remains.
                    if (age < 14f)
                    {
                        float rush = 1f - age / 14f;
                        Want(Emotions.Happy, 4);
                        target.SpineSide += 5f * rush * sc * FxMath.Sin(age, 3.2f, 0f);
                        target.HeadForward -= 8f * rush * sc;
                        if (age < 3f)
                        {
                            pause = true;
                        }
                    }
                    else
                    {
                        Want(Emotions.Happy, 1);
                    }

                    break;
                case Fx.Blissful:
                    Want(Emotions.Happy, 3);
                    lids = Math.Max(lids, 3);
                    target.HeadForward -= 6f * sc;
                    target.HeadSide += 6f * sc * FxMath.Sin(elapsed, 12f, 0f);
                    break;
                case Fx.Nodding:
                {
                    lids = Math.Max(lids, 3);
                    float nodTime = st.Nod.Tick(now);
                    if (nodTime >= 0f)
                    {
                        // This bends mostly at the spine. Movement pauses above 0.3, and a
                        // sleeping face appears above 0.5.
                        float nod = FxMath.Nod(nodTime, 4f, 1.5f, 0.4f);
                        target.SpineForward += 35f * nod * sc;
                        target.HeadForward += 20f * nod * sc;
                        st.Nodded = Mathf.Max(st.Nodded, nod);
                        if (nod > 0.3f)
                        {
                            pause = true;
                        }

                        if (nod > 0.5f)
                        {
                            Want(Emotions.Sleeping, 8);
                        }

                        lowIk = true;
                    }

                    break;
                }
                case Fx.RubberLegs:
                    disoriented = true;
                    targetSpeed *= FxMath.Toward(0.85f);
                    target.ArmsOut += 18f * sc;
                    target.SpineSide += 7f * sc * (FxMath.Sin(elapsed, 4.8f, 0f) + 0.4f * FxMath.Sin(elapsed, 2.1f, 0f));
                    // A stumble happens only on the first tick of a burst, on the host, while the
                    // NPC is free and moving.
                    if (st.Stumble.Tick(now) >= 0f && st.Stumble.JustStarted && server && free
                        && npc.Movement != null && npc.Movement.IsMoving)
                    {
                        npc.Movement.Stumble();
                    }

                    break;
                case Fx.TunnelVision:
                    // Besides stopping auto-look, TunnelVision also widens what IgnoreVision and
                    // IgnoreNoise let slip.
                    noAutoLook = true;
                    break;
                case Fx.DeepSedation:
                    lids = Math.Max(lids, 3);
                    targetSpeed *= FxMath.Toward(0.4f);
                    targetAnim *= FxMath.Toward(0.8f);
                    target.SpineForward += 18f * sc;
                    target.HeadForward += 30f * sc;
                    target.ShoulderDroop += 16f * sc;
                    lowIk = true;
                    break;
                case Fx.RespiratoryDepression:
                    lids = Math.Max(lids, 3);
                    // BreathClock follows elapsed, so the breathing rhythm runs from when the
                    // effect first turned on.
                    target.Breathe = Mathf.Max(target.Breathe, sc);
                    target.BreathClock = elapsed;
                    target.HeadForward += 8f * sc;
                    break;
                case Fx.BlueTint:
                    // The fade takes (age - 20) / 5 and (age - 70) / 5, so it rises over ages 20
                    // to 25 s and falls over 70 to 75 s.
                    if (age > 20f)
                    {
                        float fade = FxMath.Smooth((age - 20f) / 5f) * (1f - FxMath.Smooth((age - 70f) / 5f));
                        blue = Mathf.Max(blue, 0.35f * fade * s);
                    }

                    break;
            }
        }

        if (withdrawal > 0)
        {
            // During withdrawal the eyelids are at least at the Alert level.
            lids = Math.Max(lids, 2);
            // The rub timer is re-armed only when WithdrawalNet reports a new start time. It is
            // armed from that start with a key from the seed and the step number.
            if (withdrawalSince != st.WithdrawalSince)
            {
                st.WithdrawalSince = withdrawalSince;
                st.Rub.Arm(withdrawalSince, FxRng.Mix(FxRng.Mix(st.Seed, 0x510E527Fu), (uint)withdrawal), 0.5f, 2.5f);
            }

            float sickFor = now - withdrawalSince;
            if (st.Rub.Tick(now) >= 0f)
            {
                target.Arms = Higher(target.Arms, ArmAction.RubArms);
            }

            // Step 1 slows the NPC slightly, while step 2 and step 3 or higher pass factors above
            // 1 and add stronger shivering. Steps 3 and up also disorient the NPC.
            switch (withdrawal)
            {
                case 1:
                    Want(Emotions.Concerned, 6);
                    target.Shiver = Mathf.Max(target.Shiver, sc);
                    targetSpeed *= FxMath.Toward(0.9f);
                    break;
                case 2:
                    Want(Emotions.Annoyed, 7);
                    target.Shiver = Mathf.Max(target.Shiver, 1.2f * sc);
                    targetSpeed *= FxMath.Toward(1.15f);
                    break;
                default:
                    Want(Emotions.Angry, 8);
                    target.Shiver = Mathf.Max(target.Shiver, 1.7f * sc);
                    target.SpineSide += 4f * sc * FxMath.Sin(sickFor, 3.3f, 0f);
                    disoriented = true;
                    targetSpeed *= FxMath.Toward(1.3f);
                    break;
            }
        }

        if (overdosing)
        {
            // During an overdose the tint is at least 0.6 times the larger of s and 0.5. For
            // example, s = 0.2 gives 0.3.
            blue = Mathf.Max(blue, 0.6f * Mathf.Max(s, 0.5f));
            // On the host, the warning is repeated every 3.5 s to players within 40 m.
            if (server && now >= st.NextIndicator && distance < 40f)
            {
                st.NextIndicator = now + 3.5f;
                npc.ShowWorldSpaceDialogue("Not breathing! Needs Narcan", 3.4f);
            }
        }

        // --- Speech ----------------------------------------------------------
        if (!free)
        {
            // When the NPC is not free, every cosmetic target is wiped so the appliers hand the
            // defaults back. The tint, speed, look and animation factors are kept.
            emotion = null;
            lids = 0;
            pupils = false;
            lowIk = false;
            glance = null;
            pause = false;
            disoriented = false;
            target = default;

            // Only knockouts the mod started show dots, and not during an overdose. They are sent
            // by the host every 4 s within 25 m.
            if (server && st.KnockedOut && !overdosing && now >= st.NextDots && distance < 25f)
            {
                st.NextDots = now + 4f;
                npc.ShowWorldSpaceDialogue("...", 3f);
            }
        }
        else if (server && withdrawal >= 2 && Cfg.NpcSpeechBubbles.Value && distance < 25f && now >= st.NextRant)
        {
            // Withdrawal step 3 and up rants every 4 to 8 s, and step 2 every 9 to 16 s.
            st.NextRant = now + (withdrawal >= 3 ? FxMath.Range(4f, 8f) : FxMath.Range(9f, 16f));
            string[] sick = WithdrawalRules.Lines(withdrawal);
            npc.ShowWorldSpaceDialogue(sick[UnityEngine.Random.Range(0, sick.Length)], 3f);
        }
        else if (server && Cfg.NpcSpeechBubbles.Value && st.Bubble.Tick(now) >= 0f && st.Bubble.JustStarted && distance < 25f
                 && UnityEngine.Random.value < 0.45f)
        {
            // A random line is shown only on the first tick of a Bubble burst, within 25 m, with a
            // 45% chance.
            string pick = PickLine(st, withdrawal);
            if (pick != null)
            {
                npc.ShowWorldSpaceDialogue(pick, 3f);
            }
        }

        // NpcPose reads the stored targets, but only applies them while PoseAllowed holds, which
        // also requires the rig not to have failed.
        st.Pose = target;
        st.PoseAllowed = free && !ragdolled && near && av != null && !av.IsCulled && npc.isVisible
                         && !st.RigFailed;

        if (av != null)
        {
            // Cosmetic appliers run on every client. Each compares against what it last pushed
            // before touching the avatar.
            SetEmotion(st, av, emotion);
            SetLids(st, av, lids);
            SetPupils(st, av, pupils, now);
            SetLook(st, av, targetLook, targetBody, noAutoLook);
            if (glance.HasValue && near)
            {
                // The look override is sent on every update while the glance is active and the NPC
                // is near.
                av.LookController?.OverrideLookTarget(glance.Value, 1, false);
            }

            // Low IK is tied to PoseAllowed, so it is released whenever posing is not allowed.
            SetIk(st, av, lowIk && st.PoseAllowed);
            SetAnim(st, av, targetAnim);
            SetTint(st, av, blue);
        }

        // --- Host-side control: movement, pauses, collapses -------------
        if (server && npc.Movement != null)
        {
            // Movement changes and collapses run on the host only.
            SetSpeed(st, npc.Movement, targetSpeed);
            SetPause(st, npc.Movement, pause && free);
            SetDisoriented(st, npc.Movement, disoriented && free);

            HostCollapses(st, now, overdosing);
        }
    }

    private static void HostCollapses(NpcFx st, float now, bool overdosing)
    {
        NPC npc = st.Npc;
        NPCHealth health = npc.Health;
        // When the NPC has no health component or is dead, the mod drops its knockout and ragdoll
        // flags and does nothing further.
        if (health == null || health.IsDead)
        {
            st.KnockedOut = false;
            st.Ragdolled = false;
            return;
        }

        // The knockout fires once. If the NPC is already knocked out or overdosing, the mod does
        // not claim the knockout, so it will not revive the NPC later.
        if (st.KnockoutAt >= 0f && now >= st.KnockoutAt)
        {
            st.KnockoutAt = -1f;
            if (!health.IsKnockedOut && !overdosing)
            {
                health.KnockOut();
                st.KnockedOut = true;
                st.KnockoutUntil = now + st.KnockoutLength;
            }
        }

        if (st.KnockedOut && now >= st.KnockoutUntil)
        {
            WakeUp(st);
        }

        if (st.RagdollAt >= 0f && now >= st.RagdollAt)
        {
            st.RagdollAt = -1f;
            Avatar av = npc.Avatar;
            // The ragdoll fires once, only when the NPC is conscious, not knocked out and not
            // already ragdolled. It is pushed in a random horizontal direction tilted downward
            // with force 2, and is released after 7.5 s.
            if (npc.IsConscious && !health.IsKnockedOut && av != null && !av.Ragdolled && npc.Movement != null)
            {
                Vector3 direction = Quaternion.AngleAxis(FxMath.Range(0f, 360f), Vector3.up) * Vector3.forward;
                npc.Movement.ActivateRagdoll_Server(av.CenterPoint, direction + Vector3.down * 0.5f, 2f);
                st.Ragdolled = true;
                st.RagdollUntil = now + 7.5f;
            }
        }

        if (st.Ragdolled && now >= st.RagdollUntil)
        {
            // The flag is cleared either way. The game's ragdoll is released only if it is still
            // on and the NPC is conscious, not knocked out and not overdosing.
            st.Ragdolled = false;
            Avatar av = npc.Avatar;
            if (av != null && av.Ragdolled && npc.IsConscious && !health.IsKnockedOut && !overdosing)
            {
                npc.Movement?.DeactivateRagdoll();
            }
        }
    }

    private static void WakeUp(NpcFx st)
    {
        // The flag is cleared on every client, but only the host revives the NPC, and never one
        // that is dead or overdosing.
        st.KnockedOut = false;
        NPCHealth health = st.Npc.Health;
        if (health != null && health.IsKnockedOut && !health.IsDead && !Overdoses.IsOverdosing(st.Npc) && IsServer())
        {
            health.Revive();
        }
    }

    // --- Appliers: each only touches the game when its value changes -------

    private static void SetEmotion(NpcFx st, Avatar avatar, string emotion)
    {
        // Emotions are compared by string. If the manager is missing, st.Emotion stays unchanged,
        // so the change is retried on the next update.
        if (emotion == st.Emotion)
        {
            return;
        }

        AvatarEmotionManager manager = avatar.EmotionManager;
        if (manager == null)
        {
            return;
        }

        if (st.Emotion != null)
        {
            // The old override is removed by label before a new one is added, so the mod holds at
            // most one emotion override.
            manager.RemoveEmotionOverride(Label);
        }

        if (emotion != null)
        {
            manager.AddEmotionOverride(emotion, Label, 0f, 2);
        }

        st.Emotion = emotion;
    }

    private static void SetLids(NpcFx st, Avatar avatar, int lids)
    {
        if (lids == st.Lids)
        {
            return;
        }

        EyeController eyes = avatar.Eyes;
        if (eyes == null)
        {
            return;
        }

        // Level 0 resets the lids; see the lids variable in Update for how the other levels map.
        if (lids == 0)
        {
            eyes.ResetEyelidRestingPosition();
        }
        else
        {
            EyelidPosition position = lids switch
            {
                1 => EyelidPosition.Relaxed,
                2 => EyelidPosition.Alert,
                _ => EyelidPosition.Sedated,
            };
            eyes.SetEyelidRestingPosition(position);
        }

        st.Lids = lids;
    }

    private static void SetPupils(NpcFx st, Avatar avatar, bool on, float now)
    {
        EyeController eyes = avatar.Eyes;
        if (eyes == null)
        {
            return;
        }

        if (on)
        {
            // Unlike the other appliers, this one re-sends dilation every 1.5 s while it is on,
            // not only when the value changes.
            if (!st.Pupils || now >= st.PupilsRefresh)
            {
                eyes.SetPupilDilation(0.1f, false);
                st.Pupils = true;
                st.PupilsRefresh = now + 1.5f;
            }
        }
        else if (st.Pupils)
        {
            eyes.ResetPupilDilation();
            st.Pupils = false;
        }
    }

    private static void SetLook(NpcFx st, Avatar avatar, float lerp, float body, bool noAutoLook)
    {
        AvatarLookController look = avatar.LookController;
        if (look == null)
        {
            return;
        }

        // The wrappers are created lazily, the first time either factor differs from 1. After that
        // they are applied on every update, including a factor of 1 when restoring.
        if (st.LookLerp == null
            && (Mathf.Abs(lerp - 1f) > 0.001f || Mathf.Abs(body - 1f) > 0.001f))
        {
            st.LookLerp = new Scaled(() => look.LookLerpSpeed, v => look.LookLerpSpeed = v, float.NegativeInfinity);
            st.BodyRot = new Scaled(() => look.BodyRotationSpeedMultiplier, v => look.BodyRotationSpeedMultiplier = v,
                                    float.NegativeInfinity);
        }

        st.LookLerp?.Apply(lerp);
        st.BodyRot?.Apply(body);

        if (noAutoLook)
        {
            // The game's auto-look value is captured once when the mod takes over, and written
            // back when it lets go.
            if (!st.AutoLookOwned)
            {
                st.AutoLookBase = look._autoLookAtPlayer;
                st.AutoLookOwned = true;
            }

            if (look._autoLookAtPlayer)
            {
                look._autoLookAtPlayer = false;
            }
        }
        else if (st.AutoLookOwned)
        {
            look._autoLookAtPlayer = st.AutoLookBase;
            st.AutoLookOwned = false;
        }
    }

    private static void SetIk(NpcFx st, Avatar avatar, bool low)
    {
        if (low == st.IkLow)
        {
            return;
        }

        AvatarLookController look = avatar.LookController;
        if (look == null)
        {
            return;
        }

        if (low)
        {
            // Lowers the IK weight to 0.15 while the NPC nods or is sedated.
            look.OverrideIKWeight(0.15f);
        }
        else
        {
            look.ResetIKWeight();
        }

        st.IkLow = low;
    }

    private static void SetAnim(NpcFx st, Avatar avatar, float factor)
    {
        if (st.Anim == null)
        {
            if (Mathf.Abs(factor - 1f) < 0.001f)
            {
                return;
            }

            Animator animator = avatar.Animation?._animator;
            if (animator == null)
            {
                return;
            }

            st.Anim = new Scaled(() => animator.speed, v => animator.speed = v, float.NegativeInfinity);
        }

        // For example, SlowMotion and DeepSedation multiply their factors, and the product is then
        // held between 0.3 and 1.5.
        st.Anim.Apply(Mathf.Clamp(factor, 0.3f, 1.5f));
    }

    private static void SetTint(NpcFx st, Avatar avatar, float amount)
    {
        // Amounts of 0.005 or less count as 0. Changes under 0.02 between two non-zero values are
        // skipped, so 0.30 to 0.31 is ignored but 0.30 to 0 is applied.
        float tint = amount > 0.005f ? Mathf.Clamp01(amount) : 0f;
        if (tint == st.Tint || (tint > 0f && st.Tint > 0f && Mathf.Abs(tint - st.Tint) < 0.02f))
        {
            return;
        }

        ColorSmoother smoother = avatar.Effects?.SkinColorSmoother;
        if (smoother == null)
        {
            return;
        }

        // The old override is removed before the new one is added, so only one mod tint is ever on
        // the smoother.
        smoother.RemoveOverride(TintLabel);
        if (tint > 0f)
        {
            smoother.AddOverride(FxMath.Cyanotic(smoother.DefaultValue, tint), 30, TintLabel);
        }

        st.Tint = tint;
    }

    private static void SetSpeed(NpcFx st, NPCMovement movement, float factor)
    {
        if (st.Speed == null)
        {
            if (Mathf.Abs(factor - 1f) < 0.001f)
            {
                return;
            }

            NPCSpeedController controller = movement.SpeedController;
            if (controller == null)
            {
                return;
            }

            st.Speed = new Scaled(() => controller._speedMultiplier, v => controller.SetSpeedMultiplier(v),
                                  float.NegativeInfinity);
        }

        // The speed factor is held between 0.2 and 1.5 before it is applied.
        st.Speed.Apply(Mathf.Clamp(factor, 0.2f, 1.5f));
    }

    private static void SetPause(NpcFx st, NPCMovement movement, bool pause)
    {
        if (pause == st.Paused)
        {
            return;
        }

        NPCSpeedController controller = movement.SpeedController;
        if (controller == null)
        {
            return;
        }

        if (pause)
        {
            // The pause is an Override speed control of 0 under PauseLabel, and it is removed by
            // the same label.
            controller.AddSpeedControl(PauseLabel, 0f, 1000, SpeedControl.EType.Override);
        }
        else
        {
            controller.RemoveSpeedControl(PauseLabel);
        }

        st.Paused = pause;
    }

    private static void SetDisoriented(NpcFx st, NPCMovement movement, bool on)
    {
        if (on)
        {
            if (!st.DisorientOwned)
            {
                // This uses the same take-over and hand-back pattern as auto-look in SetLook.
                st.DisorientBase = movement.Disoriented;
                st.DisorientOwned = true;
            }

            if (!movement.Disoriented)
            {
                movement.Disoriented = true;
            }
        }
        else if (st.DisorientOwned)
        {
            movement.Disoriented = st.DisorientBase;
            st.DisorientOwned = false;
        }
    }

    /// <summary>Hands everything the mod changed on this NPC back to the game.</summary>
    private static void Restore(NpcFx st)
    {
        // Each step is wrapped separately so one failure does not skip the rest. Movement is
        // handed back only on the host, which matches Update.
        NPC npc = st.Npc;
        if (!Valid(npc))
        {
            return;
        }

        Avatar avatar = npc.Avatar;
        if (avatar != null)
        {
            Attempt(() => SetEmotion(st, avatar, null));
            Attempt(() => SetLids(st, avatar, 0));
            Attempt(() => SetPupils(st, avatar, false, 0f));
            Attempt(() => SetLook(st, avatar, 1f, 1f, false));
            Attempt(() => SetIk(st, avatar, false));
            Attempt(() => SetAnim(st, avatar, 1f));
            Attempt(() => SetTint(st, avatar, 0f));
            Attempt(() => NpcPose.Release(st));
        }

        NPCMovement movement = npc.Movement;
        if (movement != null && IsServer())
        {
            Attempt(() => SetSpeed(st, movement, 1f));
            Attempt(() => SetPause(st, movement, false));
            Attempt(() => SetDisoriented(st, movement, false));
        }

        if (st.KnockedOut)
        {
            Attempt(() => WakeUp(st));
        }

        // Only the effect maps are cleared. Timers and applier memory stay on the record.
        st.Active.Clear();
        st.Since.Clear();
    }

    /// <summary>
    /// Runs the action and ignores any exception it throws.
    /// </summary>
    private static void Attempt(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // best effort
        }
    }

    // --- Perception ---------------------------------------------------------

    /// <summary>Should this NPC shrug off what it just saw?</summary>
    public static bool IgnoreVision(NPC npc, VisionEventReceipt receipt)
    {
        // An untracked NPC or a missing receipt never ignores anything.
        if (npc == null || receipt == null || states.Count == 0 || !states.TryGetValue(npc.Pointer, out NpcFx st))
        {
            return false;
        }

        // A target in the fully Visible state is never ignored. Only the other vision states can
        // be shrugged off.
        if (receipt.State == EVisualState.Visible)
        {
            return false;
        }

        float chance = ThreatIgnoreChance(st);
        Il2CppFishNet.Object.NetworkObject seen = receipt.Target;
        // With TunnelVision, anything more than 35 degrees off the NPC's facing, measured on the
        // horizontal plane, is always ignored.
        if (st.Active.ContainsKey(Fx.TunnelVision) && seen != null)
        {
            Vector3 toward = seen.transform.position - npc.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f && Vector3.Angle(npc.transform.forward, toward) > 35f)
            {
                chance = 1f;
            }
        }

        if (chance <= 0.001f)
        {
            return false;
        }

        if (chance >= 0.999f)
        {
            return true;
        }

        // The target pointer shifted by 4 bits, plus the state, gives each target and state pair
        // its own roll, held for 8 s.
        long key = ((seen != null ? seen.Pointer.ToInt64() : 0L) << 4) + (int)receipt.State;
        return Decide(st.Ptr, key, chance, 8f);
    }

    /// <summary>Should this NPC shrug off what it just heard?</summary>
    public static bool IgnoreNoise(NPC npc, NoiseEvent noise)
    {
        if (npc == null || noise == null || states.Count == 0 || !states.TryGetValue(npc.Pointer, out NpcFx st))
        {
            return false;
        }

        // The chance of hearing is built up and then inverted. For example, a threat-ignore chance
        // of 0.5 with a noise from behind gives hear = 0.25 and an ignore chance of 0.75.
        float hear = 1f - ThreatIgnoreChance(st);
        if (st.Active.ContainsKey(Fx.ComfortZone))
        {
            hear *= 1f - Mathf.Clamp01(0.3f * FxMath.Strength);
        }

        if (st.Active.ContainsKey(Fx.TunnelVision))
        {
            Vector3 toward = noise.origin - npc.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f && Vector3.Dot(npc.transform.forward, toward) < 0f)
            {
                hear *= 0.5f;
            }
        }

        float chance = 1f - hear;
        if (chance <= 0.001f)
        {
            return false;
        }

        if (chance >= 0.999f)
        {
            return true;
        }

        // Each noise type gets a negative key, held for 3 s.
        return Decide(st.Ptr, -1L - (int)noise.type, chance, 3f);
    }

    private static float ThreatIgnoreChance(NpcFx st)
    {
        // While the mod's knockout is on, everything is ignored.
        if (st.KnockedOut)
        {
            return 1f;
        }

        float notice = 1f;
        // Each calming effect multiplies the notice chance down. For example, Carefree at strength
        // 1 gives 0.25, and adding Drowsy gives 0.175, an ignore chance of 0.825. Strength is
        // capped at 1.3.
        float strength = Mathf.Min(FxMath.Strength, 1.3f);
        if (st.Active.ContainsKey(Fx.Carefree))
        {
            notice *= 1f - Mathf.Clamp01(0.75f * strength);
        }

        if (st.Active.ContainsKey(Fx.FalseSecurity))
        {
            notice *= 1f - Mathf.Clamp01(0.5f * strength);
        }

        if (st.Active.ContainsKey(Fx.DeepSedation))
        {
            notice *= 1f - Mathf.Clamp01(0.7f * strength);
        }

        if (st.Active.ContainsKey(Fx.Drowsy))
        {
            notice *= 1f - Mathf.Clamp01(0.3f * strength);
        }

        // An NPC caught past the midpoint of a nod or sink notices a tenth as often.
        if (st.Nodded > 0.5f)
        {
            notice *= 0.1f;
        }

        return 1f - notice;
    }

    /// <summary>A chance rolled once and then held for a while, so the answer does not flicker.</summary>
    private static bool Decide(IntPtr npc, long key, float chance, float seconds)
    {
        float now = Time.time;
        // While held, the same result is returned for this NPC and key.
        if (decisions.TryGetValue((npc, key), out (bool Result, float Until) held) && now < held.Until)
        {
            return held.Result;
        }

        bool result = UnityEngine.Random.value < chance;
        // Above 512 entries every held answer is dropped, so some may be re-rolled before their
        // time is up.
        if (decisions.Count > 512)
        {
            decisions.Clear();
        }

        decisions[(npc, key)] = (result, now + seconds);
        return result;
    }

    /// <summary>How much of a light impact this NPC still feels.</summary>
    public static float ImpactFactor(NPC npc, float force)
    {
        if (npc == null || states.Count == 0 || !states.TryGetValue(npc.Pointer, out NpcFx st))
        {
            return 1f;
        }

        // Forces at or above the game's ragdoll threshold pass through at full strength.
        if (force >= NPCMovement.RAGDOLL_THRESHOLD)
        {
            return 1f;
        }

        float factor = 1f;
        if (st.Active.ContainsKey(Fx.Painkiller))
        {
            factor *= FxMath.Toward(0.45f);
        }

        if (st.Active.ContainsKey(Fx.Numbed))
        {
            factor *= FxMath.Toward(0.25f);
        }

        // Painkiller and Numbed stack by multiplication, and the result is held between 0.05 and
        // 1.
        return Mathf.Clamp(factor, 0.05f, 1f);
    }

    // --- Helpers --------------------------------------------------------------

    private static NpcFx GetOrAdd(NPC npc, float now)
    {
        if (!states.TryGetValue(npc.Pointer, out NpcFx st))
        {
            st = new NpcFx(npc, now);
            // The speech bubble timer is armed only when the record is created.
            st.Bubble.Arm(now, FxMath.Range(4f, 10f));
            states[npc.Pointer] = st;
        }

        return st;
    }

    private static void ExpireOld(NpcFx st, float now)
    {
        if (st.Active.Count == 0)
        {
            return;
        }

        expired.Clear();
        foreach (KeyValuePair<Fx, float> entry in st.Active)
        {
            if (now - entry.Value > SafetySeconds)
            {
                expired.Add(entry.Key);
            }
        }

        foreach (Fx fx in expired)
        {
            st.Active.Remove(fx);
            st.Since.Remove(fx);
        }
    }

    private static int Uses(string npcId)
    {
        return heroinUses.TryGetValue(npcId, out int uses) ? uses : 0;
    }

    /// <summary>
    /// Returns whichever action has the larger enum value.
    /// </summary>
    private static ArmAction Higher(ArmAction a, ArmAction b)
    {
        return b <= a ? a : b;
    }

    private static void Say(NpcFx st, float distance, string text)
    {
        // Speech uses the same setting and 25 m limit as the other bubbles, but shows for 2.5 s.
        if (Cfg.NpcSpeechBubbles.Value && distance < 25f)
        {
            st.Npc.ShowWorldSpaceDialogue(text, 2.5f);
        }
    }

    private static string PickLine(NpcFx st, int withdrawal)
    {
        linePool.Clear();
        if (withdrawal > 0)
        {
            linePool.Add(WithdrawalRules.Lines(withdrawal));
        }

        // Each effect adds one array, and withdrawal adds one, whatever their length.
        foreach (Fx fx in st.Active.Keys)
        {
            if (lines.TryGetValue(fx, out string[] said))
            {
                linePool.Add(said);
            }
        }

        if (linePool.Count == 0)
        {
            return null;
        }

        // An array is picked first and a line second, so each source is equally likely. For
        // example, Numbed's one line and each of Dreamy's two lines come up 50% and 25% of the
        // time.
        string[] pool = linePool[UnityEngine.Random.Range(0, linePool.Count)];
        return pool[UnityEngine.Random.Range(0, pool.Length)];
    }

    private static bool Valid(NPC npc)
    {
        // WasCollected marks an NPC whose native object is gone.
        return npc != null && !npc.WasCollected;
    }

    private static uint Day()
    {
        try
        {
            // Gives 0 when there is no TimeManager or reading it throws.
            return (uint)(NetworkSingleton<TimeManager>.InstanceExists ? NetworkSingleton<TimeManager>.Instance.ElapsedDays : 0);
        }
        catch
        {
            return 0u;
        }
    }

    public static bool IsServer()
    {
        try
        {
            // If the FishNet lookup throws, this code acts as the host.
            return Il2CppFishNet.InstanceFinder.IsServer;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>The game's emotion names, with plain fallbacks when they cannot be read.</summary>
    private static class Emotions
    {
        /// <summary>
        /// Falls back to the plain name when the game's name is null, empty or throws when read.
        /// </summary>
        private static string Read(Func<string> read, string fallback)
        {
            try
            {
                string name = read();
                return string.IsNullOrEmpty(name) ? fallback : name;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// These static readonly names are read once, when Emotions is first used.
        /// </summary>
        public static readonly string Happy = Read(() => DefaultEmotions.Happy, "Happy");
        public static readonly string Cheery = Read(() => DefaultEmotions.Cheery, "Cheery");
        public static readonly string Concerned = Read(() => DefaultEmotions.Concerned, "Concerned");
        public static readonly string Annoyed = Read(() => DefaultEmotions.Annoyed, "Annoyed");
        public static readonly string Angry = Read(() => DefaultEmotions.Angry, "Angry");
        public static readonly string Surprised = Read(() => DefaultEmotions.Surprised, "Surprised");
        public static readonly string Sleeping = Read(() => DefaultEmotions.Sleeping, "Sleeping");
    }
}
