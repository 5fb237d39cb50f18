/*
 * Turns the drug effects now registered into per-frame changes to the player's movement, camera,
 * post-processing, avatar and audio, and runs the withdrawal, overdose, blackout, Narcan recovery
 * and come-round timelines alongside them. Apply and Clear add and remove entries in the active
 * dictionary, each stamped with its latest dose time, and arm the random episodes, schedule
 * blackouts, roll for overdoses or start withdrawal. Tick runs every frame: it folds each active
 * effect into local multipliers and screen values, layers the timelines on top, then writes the
 * result through the Scaled holders, labelled overrides and camera calls. ReleaseAll hands those
 * values back once nothing is running or the player is gone. LateTick applies the roll angle Tick
 * picked after the game's own camera update, first backing out its previous roll. Reset wipes all
 * of this static state between lives.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.FX;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tools;
using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>What the player goes through, and what it feels like.
    /// <para>Everything that touches the game is re-established every tick
    /// while any effect, withdrawal, overdose or blackout is running, and the
    /// game's own values are written back once nothing is. An effect still
    /// registered after <see cref="SafetySeconds"/> is dropped outright.</para></summary>
    internal static partial class PlayerEffects
    {
        /// <summary>The ceiling on how long any effect may stay registered.</summary>
        private const float SafetySeconds = 900f;

        /// <summary>
        /// Length of the come-round after an overdose window runs out without killing the player.
        /// The same value is the upper bound of the NoddingOff arming range in Apply and the second
        /// argument of the DeepSedation roll sine in Tick.
        /// </summary>
        private const float ComeRoundSeconds = 12f;

        /// <summary>
        /// Length of the fade after Narcan: 2 s after recoverStart, Tick computes 1 - 2/8 = 0.75 of
        /// its full strength.
        /// </summary>
        private const float RecoverSeconds = 8f;

        /// <summary>
        /// Label passed to every float and colour override holder below, so their entries stay
        /// separate from the game's own.
        /// </summary>
        private const string Label = "opioidmod_fx";

        /// <summary>The label of our entry in the avatar's skin colour
        /// overrides, kept apart from <see cref="Label"/>.</summary>
        private const string SkinLabel = "opioidmod_fx_tint";

        /// <summary>
        /// Maps each running effect to the Time.time of its latest dose. A re-dose overwrites the
        /// time, so both the 900 s limit in ExpireOld and the age values in Tick count from the
        /// last dose, not the first.
        /// </summary>
        private static readonly Dictionary<Fx, float> active = new Dictionary<Fx, float>();
        /// <summary>
        /// Scratch list for ExpireOld, because keys cannot be removed from a Dictionary while it is
        /// being enumerated. It is kept as a field so no list is allocated each frame.
        /// </summary>
        private static readonly List<Fx> expired = new List<Fx>();

        // --- withdrawal / overdose cycle ---

        /// <summary>Doses of heroin this session. Withdrawal only follows
        /// from the second one on.</summary>
        private static int heroinUses;

        /// <summary>
        /// Time at which withdrawal ends. Tick tests now &lt; withdrawalUntil, so -1, or any time
        /// already past, means no withdrawal.
        /// </summary>
        private static float withdrawalUntil = -1f;

        /// <summary>
        /// Time.time at which the current overdose began, or -1 when none is running.
        /// TryNarcanSelf, the end of the window, a dead player and Reset all put it back to -1.
        /// </summary>
        private static float overdoseStart = -1f;

        /// <summary>
        /// Seconds from the start of an overdose to its outcome. RollOverdose re-reads it from
        /// config (10 to 600, default 45) each time it starts an overdose.
        /// </summary>
        private static float overdoseWindow = 45f;

        /// <summary>
        /// How many of the two escalating warnings this overdose has shown. RollOverdose zeroes it,
        /// and Tick raises it to 1 at half the window and to 2 at 80% of it.
        /// </summary>
        private static int overdoseWarnings;

        /// <summary>
        /// Time the player last used Narcan on themselves. Starting at -100 makes now -
        /// recoverStart at least 100 from the first frame, well past RecoverSeconds, so no recovery
        /// shows before one has happened.
        /// </summary>
        private static float recoverStart = -100f;

        /// <summary>
        /// Time the player came round from an overdose that did not kill them. It starts at -100
        /// for the same reason as recoverStart.
        /// </summary>
        private static float comeRoundStart = -100f;

        // --- blackout ---

        private static float blackoutAt = -1f;

        /// <summary>
        /// Start time of the running blackout, or -1. blackoutAt above holds the scheduled start
        /// while one is pending, and -1 otherwise.
        /// </summary>
        private static float blackoutStart = -1f;

        /// <summary>
        /// One-shot flags for the running blackout. The forward shove at 1 s and the turn at 2.8 s
        /// each fire once, and both flags are cleared when a new blackout starts.
        /// </summary>
        private static bool blackoutPushed;

        private static bool blackoutTurned;

        // --- clouded judgment ---

        private static float hoverBlockUntil = -1f;

        /// <summary>
        /// Used with hoverBlockUntil by the hover-blocking step Tick calls; Reset puts it back to
        /// -1.
        /// </summary>
        private static float hoverCooldownUntil = -1f;

        /// <summary>
        /// Earliest time DialogueSlip may return another line. Each slip it returns moves this 8 s
        /// ahead.
        /// </summary>
        private static float slipCooldownUntil = -1f;

        /// <summary>
        /// Prefixes DialogueSlip picks from with equal odds. Random.Range with int bounds excludes
        /// the upper one, so each index from 0 to 3 can be picked.
        /// </summary>
        private static readonly string[] slips =
        {
            "(Your mind wanders...) ",
            "(Wait, what were they saying?) ",
            "(You blink. Focus.) ",
            "(The words swim for a second.) ",
        };

        /// <summary>
        /// Native pointer of the last hovered object. Tick zeroes it whenever clouded judgment is
        /// not in force.
        /// </summary>
        private static nint lastHovered;

        // --- episodes ---

        private static readonly Episode itch = new Episode(0.9f, 0.9f, 6f, 12f);

        /// <summary>
        /// Like itch, each episode is armed once in Apply when its effect is freshly registered,
        /// and stepped each frame in Tick while that effect lasts. Tick treats a non-negative
        /// result from Tick as the time into the current episode, and reads JustStarted and Fired
        /// for its one-shot jolts and pushes.
        /// </summary>
        private static readonly Episode nausea = new Episode(0.2f, 0.2f, 8f, 14f);

        private static readonly Episode stumble = new Episode(0.2f, 0.2f, 5f, 9f);

        private static readonly Episode drowsy = new Episode(6f, 8.5f, 1.5f, 3.5f);

        /// <summary>
        /// Armed with a random value from 6 up to ComeRoundSeconds.
        /// </summary>
        private static readonly Episode nodOff = new Episode(3.9f, 3.9f, 14f, 24f);

        private static readonly Episode nod = new Episode(1.7f, 1.7f, 11f, 19f);

        /// <summary>
        /// Armed with 1 in Clear when withdrawal begins, and stepped in Tick only while withdrawal
        /// lasts.
        /// </summary>
        private static readonly Episode shakes = new Episode(2.5f, 2.5f, 0.1f, 0.3f);

        // --- our hold on the game's values ---

        private static readonly Scaled jump = new Scaled(
            () => PlayerMovement.JumpMultiplier,
            v => PlayerMovement.JumpMultiplier = v, float.NegativeInfinity);

        /// <summary>
        /// Each of these holders wraps one game value through a getter and a setter. Tick passes a
        /// multiplier to Apply on every live frame, starting from 1 when no effect touches the
        /// value, and ReleaseStatics calls Release on all seven.
        /// </summary>
        private static readonly Scaled sprint = new Scaled(
            () => PlayerMovement.SprintMultiplier,
            v => PlayerMovement.SprintMultiplier = v, float.NegativeInfinity);

        private static readonly Scaled ladder = new Scaled(
            () => PlayerMovement.VerticalLadderSpeedMultiplier,
            v => PlayerMovement.VerticalLadderSpeedMultiplier = v, float.NegativeInfinity);

        private static readonly Scaled drain = new Scaled(
            () => PlayerMovement.StaminaDrainRate,
            v => PlayerMovement.StaminaDrainRate = v, float.NegativeInfinity);

        private static readonly Scaled restore = new Scaled(
            () => PlayerMovement.StaminaRestoreRate,
            v => PlayerMovement.StaminaRestoreRate = v, float.NegativeInfinity);

        private static readonly Scaled shake = new Scaled(
            () => PlayerCamera.CameraShakeMultiplier,
            v => PlayerCamera.CameraShakeMultiplier = v, float.NegativeInfinity);

        /// <summary>
        /// Global listener volume. Tick clamps its multiplier to 0.2..1 before applying it, so
        /// stacked quieting effects pass no factor below 0.2.
        /// </summary>
        private static readonly Scaled volume = new Scaled(
            () => AudioListener.volume,
            v => AudioListener.volume = v, float.NegativeInfinity);

        /// <summary>
        /// Native pointer of the movement instance. ReleaseAll only resets movement when the
        /// current instance's pointer matches this one.
        /// </summary>
        private static nint movePtr;

        private static float speedWritten = 1f;

        /// <summary>
        /// speedOwned and sprintBlocked are cleared by ReleaseAll and Reset once movement has been
        /// handed back.
        /// </summary>
        private static bool speedOwned;

        private static bool sprintBlocked;

        /// <summary>
        /// Pointer of the camera that the per-camera holders below were built for. BindCamera
        /// rebuilds them when it changes, and Reset zeroes it.
        /// </summary>
        private static nint camPtr;

        /// <summary>
        /// Built in BindCamera, because their getter and setter close over one PlayerCamera
        /// instance. They are null until a camera is bound and after Reset.
        /// </summary>
        private static Scaled hBob;

        private static Scaled vBob;

        /// <summary>
        /// Look-speed holder. It is the only Scaled here built with 6 rather than negative infinity
        /// as its last argument.
        /// </summary>
        private static Scaled lookSpeed;

        /// <summary>
        /// smoothOwned is true while SetSmoothLook holds the camera's SmoothLook. smoothBase keeps
        /// the value SmoothLook had before, which is written back on release.
        /// </summary>
        private static bool smoothOwned;

        private static bool smoothBase;

        /// <summary>
        /// dofOn records that depth of field has been requested. dofRefresh is the time at which
        /// SetDoF next re-sends the request.
        /// </summary>
        private static bool dofOn;

        private static float dofRefresh;

        /// <summary>
        /// FOV state. fovBase is the camera's field of view when the override was taken, and
        /// fovApplied is the last target sent, with NaN meaning the next call must send one.
        /// </summary>
        private static bool fovOwned;

        private static float fovBase;

        private static float fovApplied = float.NaN;

        /// <summary>
        /// Override on the heartbeat volume smoother. It is set to 0 at priority 100 while Carefree
        /// is active.
        /// </summary>
        private static readonly FloatOverride heart = new FloatOverride(Label);

        // --- post-processing ---

        private static readonly HdrColorOverride colorFx = new HdrColorOverride(Label);

        /// <summary>
        /// Each holder keeps one labelled entry on a post-processing controller, placed and removed
        /// by SetPostProcessing at priority 20.
        /// </summary>
        private static readonly FloatOverride bloomFx = new FloatOverride(Label);

        private static readonly FloatOverride saturationFx = new FloatOverride(Label);

        private static readonly FloatOverride chromaFx = new FloatOverride(Label);

        /// <summary>Whether the post-processing defaults have been logged.</summary>
        private static bool loggedDefaults;

        // --- camera roll ---

        private static float rollTarget;

        /// <summary>
        /// rollTarget is the clamped roll Tick wants. rollCurrent eases toward it in LateTick, and
        /// rollApplied is what was last written, which Unrolled uses to judge how much of the
        /// camera's roll is ours.
        /// </summary>
        private static float rollCurrent;

        private static float rollApplied;

        /// <summary>
        /// rollHas is true while the camera carries our roll. rollBase is the unrolled pose that
        /// roll was written onto, and rollWritten is the exact rotation written, so an untouched
        /// camera can be restored exactly.
        /// </summary>
        private static bool rollHas;

        private static Quaternion rollBase;

        private static Quaternion rollWritten;

        /// <summary>The camera transform the roll was last written to.</summary>
        private static Transform rollTransform;

        /// <summary>
        /// LateTick forces the roll to zero until this time. PauseRoll sets it so that a scripted
        /// camera turn is not tilted.
        /// </summary>
        private static float rollPausedUntil = -1f;

        // --- dynamic FOV changes ---
        // We drive and release the camera's own FOV override, and never take
        // it while the game already holds one.

        /// <summary>Whether we are holding the pupils narrowed.</summary>
        private static bool pupilsOn;

        /// <summary>
        /// Next time SetAvatar re-sends the pupil dilation while pupils are held narrowed.
        /// </summary>
        private static float pupilsRefresh;

        /// <summary>
        /// Skin tint strength now written. SetAvatar only replaces the override when the wanted
        /// value moves by more than 0.02.
        /// </summary>
        private static float skinApplied;

        // --- the things it saw (and the things it didn't) ---

        private static bool applied;

        /// <summary>Starts an effect, or refreshes its start time if it is
        /// already running.</summary>
        public static void Apply(Fx fx)
        {
            float now = UnityEngine.Time.time;
            // Must be read before the assignment below adds the key, because it decides whether
            // the one-time setup in the switch runs.
            bool fresh = !active.ContainsKey(fx);

            // Another dose of the same thing refreshes the window instead of
            // registering twice. Each effect's own start values are set below
            // only on the first.
            active[fx] = now;

            // A re-dose stops here. heroinUses therefore counts a Withdrawal registration only
            // when Withdrawal was not already active: two doses inside one running window count
            // once.
            if (!fresh)
            {
                return;
            }

            Log.Msg($"You feel {FxCatalog.Info(fx).Name}.");

            // Each random range is drawn once per fresh registration; for example RubberLegs arms
            // stumble with a value drawn from 2 to 5.
            switch (fx)
            {
                case Fx.ItchySkin:
                    itch.Arm(now, FxMath.Range(2f, 5f));
                    break;

                case Fx.Nauseated:
                    nausea.Arm(now, FxMath.Range(3f, 7f));
                    break;

                case Fx.RubberLegs:
                    stumble.Arm(now, FxMath.Range(2f, 5f));
                    break;

                case Fx.Drowsy:
                    drowsy.Arm(now, FxMath.Range(3f, 8f));
                    break;

                case Fx.NoddingOff:
                    nodOff.Arm(now, FxMath.Range(6f, ComeRoundSeconds));
                    break;

                case Fx.Nodding:
                    nod.Arm(now, FxMath.Range(4f, 9f));
                    break;

                // Withdrawal entries mark heroin doses. Clear only starts real withdrawal once
                // this count has reached 2.
                case Fx.Withdrawal:
                    heroinUses++;
                    break;

                case Fx.Blackout:
                    // A blackout already under way is left alone. Otherwise one is scheduled 5 to
                    // 14 s ahead, and a registration after a Clear schedules a new one.
                    if (blackoutStart < 0f)
                    {
                        blackoutAt = now + FxMath.Range(5f, 14f);
                    }
                    break;

                case Fx.Overdose:
                    // RollOverdose decides whether this dose starts an overdose. It returns at
                    // once while one is already running.
                    RollOverdose(now);
                    break;
            }
        }

        /// <summary>Ends an effect. Heroin's comedown can start the
        /// withdrawal, and a pending blackout is cancelled.</summary>
        public static void Clear(Fx fx)
        {
            // Remove returns false for an effect that is not registered, so clearing one twice
            // does nothing the second time.
            if (!active.Remove(fx))
            {
                return;
            }

            float now = UnityEngine.Time.time;

            switch (fx)
            {
                case Fx.Withdrawal:
                    // Only once it has taken: a first hit's comedown isn't
                    // withdrawal, it's just the high ending.
                    if (heroinUses >= 2)
                    {
                        // Read from config, clamped to 0..1800 with a default of 90. A value of 0
                        // turns withdrawal off.
                        float span = Cfg.Number("WithdrawalSeconds", 90f, 0f, 1800f);

                        if (span > 0f)
                        {
                            // Randomised by 30% either way: the default of 90 s gives 63 to 117 s.
                            withdrawalUntil = now + (span * FxMath.Range(0.7f, 1.3f));
                            shakes.Arm(now, 1f);
                            Notify("Withdrawal", "The heroin's worn off and your body wants more. It'll pass.", null);
                        }
                    }

                    break;

                case Fx.Blackout:
                    // Only the pending schedule is cancelled. A blackout whose blackoutStart is
                    // already set still runs its 5 s in Tick.
                    blackoutAt = -1f;
                    break;
            }
        }

        /// <summary>The player dosing themselves is the way out of the clock.
        /// Returns whether there was one to stop, so the Narcan handler only
        /// says it worked when it did.</summary>
        public static bool TryNarcanSelf()
        {
            // No overdose is running, so the caller is told nothing happened.
            if (overdoseStart < 0f)
            {
                return false;
            }

            // Ending the overdose and stamping recoverStart starts the 8 s fade after Narcan in
            // Tick.
            overdoseStart = -1f;
            recoverStart = UnityEngine.Time.time;

            // Any exception from the jolt is swallowed, so the rescue message and the true result
            // still follow.
            try
            {
                PlayerSingleton<PlayerCamera>.Instance?.JoltCamera();
            }
            catch
            {
            }

            ScreenText.Show("Narcan", "you pull through. That was close.", 0f);
            Log.Msg("The player used Narcan on themselves.");
            return true;
        }

        // ------------------------------------------------------------- reads

        /// <summary>Whether interactions are currently cancelled.</summary>
        public static bool InteractionBlocked => UnityEngine.Time.time < hoverBlockUntil;

        /// <summary>
        /// Returns a prefix for dialogue while CloudedJudgment is active, or null. The chance per
        /// call is 0.28 times strength capped at 1.5: 28% at strength 1, 42% at 1.5 or more, and
        /// none at strength 0. A hit blocks further slips for 8 s.
        /// </summary>
        public static string DialogueSlip()
        {
            if (!active.ContainsKey(Fx.CloudedJudgment))
            {
                return null;
            }

            float now = UnityEngine.Time.time;

            // Random.value lies in 0..1, so a value at or above the threshold means no slip this
            // call.
            if (now < slipCooldownUntil || UnityEngine.Random.value >= 0.28f * Mathf.Min(FxMath.Strength, 1.5f))
            {
                return null;
            }

            slipCooldownUntil = now + 8f;
            return slips[UnityEngine.Random.Range(0, slips.Length)];
        }

        /// <summary>How much of incoming damage the player takes. Painkiller
        /// and Numbed each take the edge off.</summary>
        public static float DamageFactor()
        {
            // With nothing registered the player takes full damage, and no lookups are needed.
            if (active.Count == 0)
            {
                return 1f;
            }

            float factor = 1f;

            // Both reductions multiply, so with both active they compound. The result is clamped
            // to 0.1..1, so damage is never raised above the incoming amount nor cut below a tenth
            // of it.
            if (active.ContainsKey(Fx.Painkiller))
            {
                factor *= FxMath.Toward(0.7f);
            }

            if (active.ContainsKey(Fx.Numbed))
            {
                factor *= FxMath.Toward(0.8f);
            }

            return Mathf.Clamp(factor, 0.1f, 1f);
        }

        // ----------------------------------------------------- release & tick

        /// <summary>Between lives: the manager outlives the player, and a
        /// per-scene singleton must not keep scene objects.</summary>
        public static void Reset()
        {
            // Statics are handed back first, and an exception there must not stop the wipe below.
            try
            {
                ReleaseStatics();
            }
            catch
            {
            }

            // Every timer goes back to its idle value: -1 for the time fields, and -100 for
            // recoverStart and comeRoundStart, so their windows read as long past.
            active.Clear();
            heroinUses = 0;
            withdrawalUntil = -1f;
            overdoseStart = -1f;
            recoverStart = comeRoundStart = -100f;
            blackoutAt = blackoutStart = -1f;
            slipCooldownUntil = -1f;
            hoverCooldownUntil = -1f;
            hoverBlockUntil = -1f;
            lastHovered = IntPtr.Zero;
            // Zeroed pointers make BindCamera rebuild the per-camera holders for the next camera,
            // and keep ReleaseAll from matching an instance from the old life.
            camPtr = movePtr = IntPtr.Zero;
            lookSpeed = null;
            hBob = vBob = null;
            pupilsOn = sprintBlocked = speedOwned = false;
            fovOwned = dofOn = smoothOwned = false;
            fovApplied = float.NaN;
            skinApplied = 0f;
            // The override holders get Forget, which takes no controller argument, rather than
            // Clear.
            heart.Forget();
            colorFx.Forget();
            bloomFx.Forget();
            saturationFx.Forget();
            chromaFx.Forget();
            rollApplied = rollCurrent = rollTarget = 0f;
            rollHas = false;
            rollPausedUntil = -1f;
            rollTransform = null;
            ScreenOverlay.Hide();
            FxAudio.Reset();
            // With applied false and nothing registered, the next Tick takes the idle early exit.
            applied = false;
        }

        /// <summary>Called every frame. Does nothing at all while the player
        /// is clean, so the mod costs a clean run nothing.</summary>
        public static void Tick()
        {
            // Each timeline is live while its own test holds: withdrawal until its end time, an
            // overdose or a blackout while its start is set, and recovery for 8 s and come-round
            // for 12 s after their stamps.
            float now = UnityEngine.Time.time;
            bool withdrawing = now < withdrawalUntil;
            bool overdosing = overdoseStart >= 0f;
            bool recovering = now - recoverStart < RecoverSeconds;
            bool coming = now - comeRoundStart < ComeRoundSeconds;
            bool blacked = blackoutStart >= 0f;

            bool any = active.Count > 0 || withdrawing || overdosing || recovering || coming || blacked;

            // The ambience fades whenever nothing is asking for it.
            if (!any && !applied)
            {
                if (!FxAudio.Quiet)
                {
                    FxAudio.FadeOut();
                }

                return;
            }

            Player player = Il2CppScheduleOne.PlayerScripts.Player.Local;

            // Without a live player, every timeline is dropped rather than paused and whatever was
            // written is released. player may be null here, and ReleaseAll checks for that before
            // touching the avatar.
            if (player == null || player.WasCollected || player.Health == null || !player.Health.IsAlive)
            {
                if ((applied || active.Count > 0) | overdosing)
                {
                    active.Clear();
                    withdrawalUntil = -1f;
                    overdoseStart = -1f;
                    blackoutAt = blackoutStart = -1f;
                    recoverStart = comeRoundStart = -100f;
                    ReleaseAll(player);
                }

                return;
            }

            // Everything ran out this frame: values are handed back once, after which applied is
            // false and the idle path takes over.
            if (!any)
            {
                ReleaseAll(player);
                return;
            }

            // Expiring before the loop means an effect past 900 s adds nothing this frame.
            ExpireOld(now);

            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;

            if (cam != null)
            {
                BindCamera(cam);
            }

            // strength scales most effects; a value of zero turns off the jolts, pushes and
            // shakes guarded by strength > 0 below.
            float strength = FxMath.Strength;
            // sharp and tame are derived from the strength setting. tame is strength capped at 1,
            // so at strength 1.6 tame is 1, while WarmEuphoria's bloom, which uses strength
            // directly, comes to 0.5 × 1.6 = 0.8.
            float sharp = FxMath.Capped(1.25f);
            float tame = Mathf.Min(strength, 1f);
            // Pushes only apply on foot: grounded, not in a vehicle, not on a ladder, and free to
            // move. This also guarantees move is not null when Push uses it.
            bool walking = move != null && move.IsGrounded && move.CurrentVehicle == null && !move.IsOnLadder && move.CanMove;

            // Neutral starting values: multipliers at 1, additive values at 0, colour white and
            // low-pass at 22000 Hz, so an effect that adds nothing leaves each one unchanged.
            // Speeds and colours multiply; bloom, saturation, chroma, FOV and roll add; vignette,
            // overlay, tunnel and breathing take the largest value; low-pass takes the lowest
            // cutoff.
            float speed = 1f;
            float jumpMul = 1f, sprintMul = 1f, ladderMul = 1f;
            float drainMul = 1f, restoreMul = 1f;
            float shakeMul = 1f, bobMul = 1f, lookMul = 1f;
            float volumeMul = 1f;
            bool pupils = false, smooth = false, silenced = false, dof = false;
            float tint = 0f, breathing = 0f;
            Color color = Color.white;
            float bloom = 0f, saturation = 0f, chroma = 0f, fovDelta = 0f;
            float rollDeg = 0f, overlay = 0f, vignette = 0f, tunnel = 0f, lowPass = 22000f;
            Color tone = Color.clear;
            bool camSway = false;
            bool clouded = false;

            foreach (KeyValuePair<Fx, float> live in active)
            {
                // Age counts from the latest dose, because Apply overwrites the time on a re-dose.
                float age = now - live.Value;

                switch (live.Key)
                {
                    case Fx.WarmEuphoria:
                        color = FxMath.Mul(color, FxMath.Tint(new Color(1.0f, 0.94f, 0.82f), strength));
                        bloom += 0.5f * strength;
                        lowPass = Mathf.Min(lowPass, Mathf.Lerp(22000f, 7000f, tame));
                        break;

                    case Fx.Carefree:
                        silenced = true;
                        break;

                    case Fx.HeavyLimbs:
                        // The slowdown builds over the first minute: at 30 s the factor before
                        // Toward is 1 - 0.25 × 0.5 = 0.875, and from 60 s on it stays at 0.75.
                        speed *= FxMath.Toward(1f - (0.25f * Mathf.Clamp01(age / 60f)));
                        jumpMul *= FxMath.Toward(0.7f);
                        break;

                    case Fx.CloudedJudgment:
                        clouded = true;
                        break;

                    case Fx.ItchySkin:
                        // The jolt fires on the first frame of an itch episode, and the slowdown
                        // lasts for as long as the episode runs.
                        if (itch.Tick(now) >= 0f)
                        {
                            if (itch.JustStarted && strength > 0f)
                            {
                                cam?.JoltCamera();
                            }

                            speed *= FxMath.Toward(0.6f);
                        }

                        break;

                    case Fx.ComfortZone:
                        shakeMul *= FxMath.Toward(0.4f);
                        bobMul *= FxMath.Toward(0.5f);
                        break;

                    case Fx.Dreamy:
                        bloom += 0.8f * strength;
                        color = FxMath.Mul(color, FxMath.Tint(new Color(0.97f, 0.93f, 1.04f), strength));
                        saturation += 0.1f * strength;
                        break;

                    case Fx.DelayedReflexes:
                        smooth = true;
                        lookMul *= FxMath.Toward(0.3f);
                        break;

                    case Fx.Drowsy:
                        float wind = drowsy.Tick(now);

                        if (wind >= 0f)
                        {
                            // Gone and back rather than off and on: drift, a
                            // shut-down for a few seconds, then awake again.
                            float len = drowsy.Length;
                            // Cover rises smoothly over all but the last 0.4 s of the episode,
                            // then falls in a straight line to 0. With a Length of 3, wind 1.3
                            // gives Smooth(0.5), and wind 2.8 gives 1 - 0.2/0.4 = 0.5.
                            float cover = wind < len - 0.4f
                                ? FxMath.Smooth(wind / (len - 0.4f))
                                : 1f - ((wind - (len - 0.4f)) / 0.4f);
                            vignette = Mathf.Max(vignette, 0.55f * Mathf.Clamp01(cover) * sharp);
                        }

                        break;

                    case Fx.Nauseated:
                        rollDeg += 3.0f * sharp * FxMath.Sin(now, 4.2f);
                        color = FxMath.Mul(color, FxMath.Tint(new Color(0.94f, 1.0f, 0.9f), strength));

                        // The push needs the first frame of a nausea episode and the player
                        // walking, so it lands at most once per episode.
                        if (nausea.Tick(now) >= 0f && nausea.JustStarted && walking && strength > 0f)
                        {
                            Push(move, Sideways(cam, move), 2.2f * sharp, 0.35f);
                        }

                        break;

                    case Fx.FalseSecurity:
                        volumeMul *= FxMath.Toward(0.65f);
                        lowPass = Mathf.Min(lowPass, Mathf.Lerp(22000f, 10000f, tame));
                        break;

                    case Fx.WeightlessMind:
                        rollDeg += sharp * ((4.0f * FxMath.Sin(now, 9f)) + (1.5f * FxMath.Sin(now, 3.7f)));
                        break;

                    case Fx.SlowMotion:
                        smooth = true;
                        lookMul *= FxMath.Toward(0.2f);
                        bobMul *= FxMath.Toward(0.7f);
                        speed *= FxMath.Toward(0.9f);
                        break;

                    case Fx.PinpointPupils:
                        pupils = true;
                        color = FxMath.Mul(color, FxMath.Tint(new Color(0.92f, 0.92f, 0.92f), strength));
                        break;

                    case Fx.BodyHeaviness:
                        sprintMul *= FxMath.Toward(0.7f);
                        jumpMul *= FxMath.Toward(0.6f);
                        ladderMul *= FxMath.Toward(0.6f);
                        break;

                    case Fx.NoddingOff:
                    {
                        float wave = nodOff.Tick(now);

                        if (wave >= 0f)
                        {
                            // dip is the depth of the nod at this point in the wave. Speed is
                            // blended from full toward the slowed factor by it, and depth of field
                            // is requested once dip passes 0.3.
                            float dip = FxMath.Nod(wave, 3f, 0.6f, 0.3f);
                            overlay = Mathf.Max(overlay, 0.55f * dip * sharp);
                            vignette = Mathf.Max(vignette, 0.85f * dip * sharp);
                            dof |= dip > 0.3f;
                            speed *= Mathf.Lerp(1f, FxMath.Toward(0.4f), dip);

                            // Fires once per episode, when the wave reaches 3.6 s; the episode's
                            // Fired flag stops it repeating.
                            if (wave >= 3.6f && !nodOff.Fired)
                            {
                                nodOff.Fired = true;

                                if (strength > 0f)
                                {
                                    cam?.JoltCamera();
                                }
                            }
                        }

                        break;
                    }

                    case Fx.Rush:
                    {
                        const float rushSeconds = 14f;

                        // The rush fades in a straight line over 14 s. At age 7, fade is 0.5:
                        // chroma gains 0.3 × strength, the FOV widens by 4 × sharp, and low-pass
                        // drops to 12250 Hz when tame is 1.
                        if (age < rushSeconds)
                        {
                            // Fades back out over the window rather than ending
                            // on a clock.
                            float fade = 1f - (age / rushSeconds);
                            float beat = 0.6f + (0.4f * FxMath.Sin(age, 1.6f));
                            color = FxMath.Mul(color, FxMath.Tint(new Color(1.0f, 0.85f, 0.7f), 0.6f * fade * strength * beat));
                            lowPass = Mathf.Min(lowPass, Mathf.Lerp(22000f, 2500f, fade * tame));
                            chroma += 0.6f * fade * strength;
                            fovDelta += 8f * fade * sharp;
                            rollDeg += 2f * fade * sharp * FxMath.Sin(now, 2.3f);
                        }

                        break;
                    }

                    case Fx.Blissful:
                        bloom += 0.6f * strength;
                        saturation += 0.25f * strength;
                        break;

                    case Fx.Nodding:
                    {
                        float wave = nod.Tick(now);

                        if (wave >= 0f)
                        {
                            float dip = FxMath.Nod(wave, 0.5f, 0.6f, 0.5f);
                            vignette = Mathf.Max(vignette, 0.75f * dip * sharp);
                            speed *= Mathf.Lerp(1f, FxMath.Toward(0.15f), dip);

                            // Same one-shot jolt as NoddingOff, but 1.1 s into the wave.
                            if (wave >= 1.1f && !nod.Fired)
                            {
                                nod.Fired = true;

                                if (strength > 0f)
                                {
                                    cam?.JoltCamera();
                                }
                            }
                        }

                        break;
                    }

                    case Fx.RubberLegs:
                        // A constant sway at two different rates, slower
                        // movement, and the occasional stumble.
                        speed *= FxMath.Toward(0.8f);
                        rollDeg += 2.5f * sharp * (FxMath.Sin(now, 3.1f) + (0.5f * FxMath.Sin(now, 1.7f)));

                        // The camera shake comes with every stumble, while the sideways push only
                        // happens when walking.
                        if (stumble.Tick(now) >= 0f && stumble.JustStarted && strength > 0f)
                        {
                            if (walking)
                            {
                                Push(move, Sideways(cam, move), 2.6f * sharp, 0.3f);
                            }

                            cam?.StartCameraShake(0.3f * sharp, 0.4f, true);
                        }

                        break;

                    case Fx.TunnelVision:
                        // Capped at 0.75: strength 1 gives 0.55, and strength 1.5 or more reaches
                        // the cap.
                        tunnel = Mathf.Max(tunnel, Mathf.Min(0.75f, 0.55f * strength));
                        fovDelta -= 6f * sharp;
                        break;

                    case Fx.DeepSedation:
                        speed *= FxMath.Toward(0.45f);
                        camSway |= strength > 0f;
                        rollDeg += 5f * sharp * FxMath.Sin(now, ComeRoundSeconds);
                        vignette = Mathf.Max(vignette, 0.25f * sharp);
                        break;

                    case Fx.RespiratoryDepression:
                        breathing = Mathf.Max(breathing, 0.35f * tame);
                        // The greying builds over 90 s: at 45 s its weight is half of tame.
                        color = FxMath.Mul(color, FxMath.Tint(new Color(0.72f, 0.72f, 0.76f), Mathf.Clamp01(age / 90f) * tame));
                        vignette = Mathf.Max(vignette, 0.15f * sharp);
                        break;

                    case Fx.BlueTint:
                        color = FxMath.Mul(color, FxMath.Tint(new Color(0.8f, 0.88f, 1.06f), strength));
                        // tone is only set here, and this tone is what ScreenOverlay receives.
                        tone = new Color(0.25f, 0.45f, 1f, 0.08f * tame);
                        tint = Mathf.Max(tint, 0.4f * tame);
                        break;

                    case Fx.Overdose:
                        // Handled after the loop.
                        break;
                }
            }

            if (withdrawing)
            {
                // The shake fires at the start of each withdrawal shake episode.
                if (shakes.Tick(now) >= 0f && shakes.JustStarted && strength > 0f)
                {
                    cam?.StartCameraShake(0.12f * sharp, 0.6f, true);
                }

                drainMul *= FxMath.Toward(1.6f);
                restoreMul *= FxMath.Toward(0.6f);
                chroma += 0.35f * strength * (0.6f + (0.4f * FxMath.Sin(now, 3f)));
                saturation -= 0.2f * strength;
            }

            // The blackout: rolls in, holds, and turns the player away.
            if (blackoutAt >= 0f && now >= blackoutAt && blackoutStart < 0f && !overdosing)
            {
                // A scheduled blackout starts here. While an overdose is running it waits, then
                // starts on the first frame after the overdose ends.
                blackoutStart = now;
                blackoutAt = -1f;
                blackoutPushed = blackoutTurned = false;
            }

            if (blackoutStart >= 0f)
            {
                const float blackoutSeconds = 5f;
                float age = now - blackoutStart;

                if (age >= blackoutSeconds)
                {
                    blackoutStart = -1f;
                }
                else
                {
                    // Fall rises over 0.6 s, holds at 1 until 3.2 s, then eases out by 5 s. Age
                    // 0.3 gives Smooth(0.5), and age 4.1 gives 1 - Smooth(0.5).
                    float fall = age < 0.6f
                        ? FxMath.Smooth(age / 0.6f)
                        : age < 3.2f ? 1f : 1f - FxMath.Smooth((age - 3.2f) / 1.8f);

                    overlay = Mathf.Max(overlay, fall * tame);
                    vignette = Mathf.Max(vignette, fall * tame);

                    // Above half fall, hearing is muffled to 1500 Hz and speed drops to a fifth.
                    // That factor is applied directly, not passed through Toward like most others.
                    if (fall > 0.5f && strength > 0f)
                    {
                        lowPass = Mathf.Min(lowPass, 1500f);
                        speed *= 0.2f;
                        camSway = true;
                    }

                    // The shove is tried once, at 1 s. If the player is not walking then, it is
                    // skipped for this blackout.
                    if (!blackoutPushed && age >= 1f)
                    {
                        blackoutPushed = true;

                        if (walking && strength > 0f && cam != null)
                        {
                            Vector3 away = cam.transform.forward;
                            away.y = 0f;
                            // The camera's forward is flattened onto the ground. When the player
                            // is looking nearly straight up or down, the body's forward is used
                            // instead.
                            Push(move, away.sqrMagnitude > 0.01f ? away.normalized : move.transform.forward, 3f * sharp, 0.5f);
                        }
                    }

                    if (!blackoutTurned && age >= 2.8f)
                    {
                        blackoutTurned = true;

                        // Not while the camera's transform is overridden or a
                        // UI element is open.
                        if (strength > 0f && cam != null && walking && !cam.transformOverriden && cam.ActiveUIElementCount == 0)
                        {
                            // The roll is backed out and held at 0 for 1 s first, so the scripted
                            // turn is not tilted by our roll.
                            PauseRoll(1f);
                            Turn(cam);
                        }
                    }
                }
            }

            // The overdose itself: it ends with Narcan or when the window runs
            // out.
            if (overdosing)
            {
                // wide runs from 0 to 1 across the window. With a 45 s window, at 22.5 s wide is
                // 0.5: overlay 0.45, vignette 0.6, speed 0.31, and the first warning shows.
                float wide = Mathf.Clamp01((now - overdoseStart) / overdoseWindow);
                overlay = Mathf.Max(overlay, 0.15f + (0.6f * wide));
                vignette = Mathf.Max(vignette, 0.3f + (0.6f * wide));
                speed *= Mathf.Lerp(0.5f, 0.12f, wide);
                camSway = true;
                rollDeg += 4f * FxMath.Sin(now, 5f) * (0.5f + wide);
                lowPass = Mathf.Min(lowPass, 1500f);
                breathing = Mathf.Max(breathing, 0.4f);
                color = FxMath.Mul(color, new Color(0.75f, 0.82f, 1.0f));
                dof |= wide > 0.3f;

                // Each warning shows once; overdoseWarnings keeps them from repeating on later
                // frames.
                if (wide >= 0.5f && overdoseWarnings < 1)
                {
                    overdoseWarnings = 1;
                    ScreenText.Show("Overdose", "it's getting worse. Use Narcan now!", 6f);
                }

                if (wide >= 0.8f && overdoseWarnings < 2)
                {
                    overdoseWarnings = 2;
                    ScreenText.Show("Overdose", "you're slipping away... Use Narcan!", 6f);
                }

                // The window has run out: the overdose ends here either way, so it cannot fire
                // twice.
                if (wide >= 1f)
                {
                    overdoseStart = -1f;

                    // With overdose deaths off, the player comes round instead, starting the 12 s
                    // come-round below.
                    if (Cfg.PlayerOverdoseDeaths.Value)
                    {
                        Log.Msg("The player died of an overdose.");
                        ScreenText.Show("Overdose", "you didn't make it.", 0f);
                        player.Health.SendDie();
                    }
                    else
                    {
                        comeRoundStart = now;
                        ScreenText.Show("Overdose", "you black out... and somehow come round.", 7f);
                    }
                }
            }

            // Coming round from the near-miss: awake but shaky.
            if (now - comeRoundStart < ComeRoundSeconds)
            {
                float come = now - comeRoundStart;
                // Fade ramps up over the first second, holds until 8 s, then falls to 0 at 12 s.
                // At 10 s fade is 0.5, so speed is Lerp(1, 0.05, 0.5) = 0.525.
                float fade = come < 1f ? come : come < 8f ? 1f : 1f - ((come - 8f) / 4f);
                overlay = Mathf.Max(overlay, fade);
                speed *= Mathf.Lerp(1f, 0.05f, fade);
                camSway = true;
                lowPass = Mathf.Min(lowPass, 1200f);
            }

            // The seconds after a dose of Narcan.
            if (now - recoverStart < RecoverSeconds)
            {
                // recover runs from 1 down to 0 over 8 s. At 2 s it is 0.75, which adds 0.375
                // chroma and sets an overlay of 0.3.
                float recover = 1f - ((now - recoverStart) / RecoverSeconds);
                chroma += 0.5f * recover;
                overlay = Mathf.Max(overlay, 0.4f * recover);
            }

            // --- clouded judgment ---

            if (clouded && strength > 0f)
            {
                // UpdateHoverBlock moves hoverBlockUntil, which InteractionBlocked reads.
                UpdateHoverBlock(now, sharp);
            }
            else
            {
                // Without clouded judgment, or at strength 0, no interaction stays blocked.
                hoverBlockUntil = -1f;
                lastHovered = IntPtr.Zero;
            }

            // Only the screen effects are switched off here; movement, sound
            // and the body still apply.
            if (!Cfg.ScreenEffects.Value)
            {
                // These are the values the screen effects read. Setting them to neutral here makes
                // the calls below clear their entries rather than skip them.
                color = Color.white;
                rollDeg = fovDelta = chroma = saturation = bloom = 0f;
                tunnel = overlay = vignette = 0f;
                tone = Color.clear;
                dof = false;
            }

            // Set before anything is written, so a later frame knows there is something to hand
            // back.
            applied = true;

            if (move != null)
            {
                SetMovement(move, speed, camSway);
            }

            // Each holder gets its multiplier on every live frame, including 1 when nothing
            // touched it this frame.
            jump.Apply(jumpMul);
            sprint.Apply(sprintMul);
            ladder.Apply(ladderMul);
            drain.Apply(drainMul);
            restore.Apply(restoreMul);
            shake.Apply(shakeMul);
            volume.Apply(Mathf.Clamp(volumeMul, 0.2f, 1f));

            if (cam != null)
            {
                hBob?.Apply(bobMul);
                vBob?.Apply(bobMul);
                SetSmoothLook(cam, smooth, lookMul);

                // Carefree silences the heartbeat.
                FloatSmoother vol = cam.HeartbeatSoundController?.VolumeController;

                if (silenced)
                {
                    // Priority 100 is the highest used in this code; the post-processing entries
                    // use 20 and the skin tint 30.
                    heart.Set(vol, 0f, 100);
                }
                else
                {
                    heart.Clear(vol);
                }

                SetDoF(cam, dof, now);
                SetFov(cam, fovDelta);
                // No roll while the camera's transform is overridden or a UI element is open.
                // Otherwise the roll is clamped to ±8 degrees, so stacked sways cannot tip the
                // view further.
                rollTarget = cam.transformOverriden || cam.ActiveUIElementCount > 0 ? 0f : Mathf.Clamp(rollDeg, -8f, 8f);
                // The last argument tells the overlay whether a UI element is open.
                ScreenOverlay.Set(vignette, overlay, tone, tunnel, cam.ActiveUIElementCount > 0);
            }
            else
            {
                // No camera, no roll; the overlay is still drawn, with the UI flag false.
                rollTarget = 0f;
                ScreenOverlay.Set(vignette, overlay, tone, tunnel, false);
            }

            // Post-processing, the avatar and audio are written every live frame, whether or not a
            // camera exists.
            SetPostProcessing(color, bloom, saturation, chroma);
            SetAvatar(player.Avatar, pupils, tint, now);
            FxAudio.SetLowPass(lowPass, cam);
            FxAudio.SetBreathing(breathing);
        }

        /// <summary>Camera roll is applied in <c>LateUpdate</c>, after the
        /// game's own camera update has written its pose. Backing our roll
        /// out of the measured pose first is what stops the written value
        /// compounding into a spin.</summary>
        public static void LateTick()
        {
            // Nothing to do when no roll is written, wanted or still easing back.
            if (!rollHas && rollTarget == 0f && rollCurrent == 0f)
            {
                return;
            }

            try
            {
                PlayerCamera owner = PlayerSingleton<PlayerCamera>.Instance;
                Camera cam = owner != null ? owner.Camera : null;
                Transform t = cam != null ? cam.transform : null;

                // The camera is gone: the roll state is dropped, and nothing is written back
                // because there is no transform to write to.
                if (t == null)
                {
                    rollHas = false;
                    rollCurrent = rollApplied = 0f;
                    return;
                }

                // A different camera transform never carried our roll, so rollHas is dropped and
                // Unrolled takes its pose as it is.
                if (rollTransform != null && rollTransform != t)
                {
                    rollHas = false;
                }

                rollTransform = t;
                // deltaTime is capped at 0.1 s so a hitch cannot jump the roll. Each frame moves 1
                // - e^(-3dt) of the remaining way: about 4.9% at 60 fps, and 26% at the cap.
                float dt = Mathf.Min(UnityEngine.Time.deltaTime, 0.1f);
                rollCurrent = Mathf.Lerp(rollCurrent, rollTarget, 1f - Mathf.Exp(-3f * dt));

                // Snaps a roll that is easing back to exactly 0 once it is within 0.02 degrees, so
                // the branch below can finish.
                if (rollTarget == 0f && Mathf.Abs(rollCurrent) < 0.02f)
                {
                    rollCurrent = 0f;
                }

                // A paused roll is zeroed at once rather than eased out.
                if (UnityEngine.Time.time < rollPausedUntil)
                {
                    rollCurrent = 0f;
                }

                // The pose is unrolled every frame before writing, so the new roll goes onto the
                // game's own pose rather than stacking on last frame's.
                Quaternion unrolled = Unrolled(t);

                if (rollCurrent == 0f)
                {
                    // The pose is only written back if we had rolled it.
                    if (rollHas)
                    {
                        t.localRotation = unrolled;
                    }

                    rollHas = false;
                    rollApplied = 0f;
                    return;
                }

                rollBase = unrolled;
                // The roll is multiplied on the right, so it turns about the camera's own forward
                // axis.
                t.localRotation = unrolled * Quaternion.Euler(0f, 0f, rollCurrent);
                rollWritten = t.localRotation;
                rollApplied = rollCurrent;
                rollHas = true;
            }
            catch (Exception ex)
            {
                // Warns once, then drops the roll so later frames take the early exit instead of
                // failing again.
                FxLog.WarnOnce("player-roll", $"Camera sway is off: {ex.Message}");
                rollHas = false;
                rollApplied = rollCurrent = rollTarget = 0f;
            }
        }

        // --------------------------------------------------------- internals

        /// <summary>The camera's pose with our roll taken back out. If the
        /// pose is still exactly what we wrote, the base it was written on is
        /// returned; a roll within reach of what we last applied is stripped;
        /// any other pose is left alone.</summary>
        private static Quaternion Unrolled(Transform t)
        {
            Quaternion now = t.localRotation;

            if (!rollHas)
            {
                return now;
            }

            // An exact match means the game did not touch the pose since our write, so the saved
            // base is returned unchanged.
            if (Same(now, rollWritten))
            {
                return rollBase;
            }

            // Otherwise the game has rewritten the pose. Its z angle is taken as ours when it is
            // not tiny, is at most three times the last applied roll plus 0.5 degrees, and the
            // pitch is under 85 degrees, away from straight up or down. With rollApplied at 4, a z
            // of 10 is stripped but 13 is kept.
            Vector3 angles = now.eulerAngles;
            float own = Mathf.DeltaAngle(0f, angles.z);

            if (Mathf.Abs(own) > 0.01f
                && Mathf.Abs(own) <= (Mathf.Abs(rollApplied) * 3f) + 0.5f
                && Mathf.Abs(Mathf.DeltaAngle(0f, angles.x)) < 85f)
            {
                return Quaternion.Euler(angles.x, angles.y, 0f);
            }

            return now;
        }

        /// <summary>
        /// Backs any written roll out of the camera now and holds the roll at zero for the given
        /// seconds. A failure while writing the transform is ignored, and the roll state is reset
        /// either way.
        /// </summary>
        private static void PauseRoll(float seconds)
        {
            rollPausedUntil = UnityEngine.Time.time + seconds;

            try
            {
                if (rollHas && rollTransform != null)
                {
                    rollTransform.localRotation = Unrolled(rollTransform);
                }
            }
            catch
            {
            }

            rollHas = false;
            rollCurrent = rollApplied = 0f;
        }

        /// <summary>
        /// Rolls once per fresh Overdose registration. The config percentage (0 to 100, default 10)
        /// is the chance, so at the default about one dose in ten starts an overdose. It returns at
        /// once when player overdoses are off or one is already running.
        /// </summary>
        private static void RollOverdose(float now)
        {
            if (!Cfg.PlayerOverdoses.Value || overdoseStart >= 0f)
            {
                return;
            }

            float chance = Cfg.Number("PlayerOverdoseChance", 10f, 0f, 100f) / 100f;

            if (chance <= 0f || UnityEngine.Random.value >= chance)
            {
                return;
            }

            overdoseStart = now;
            // The window is fixed when the overdose starts, so a config change does not stretch
            // one already running.
            overdoseWindow = Cfg.Number("PlayerOverdoseWindowSeconds", 45f, 10f, 600f);
            overdoseWarnings = 0;
            // The message shows the window rounded to whole seconds, for example 45s at the
            // default.
            ScreenText.Show("You're overdosing!", $"Hold Narcan and click to use it on yourself within {Mathf.RoundToInt(overdoseWindow)}s.", 9f);
            Log.Msg("The player is overdosing.");
        }

        /// <summary>
        /// Drops effects whose latest dose is more than SafetySeconds old. It only removes them
        /// from active, so Clear's follow-ups, such as starting withdrawal or cancelling a pending
        /// blackout, do not run for them.
        /// </summary>
        private static void ExpireOld(float now)
        {
            if (active.Count == 0)
            {
                return;
            }

            expired.Clear();

            foreach (KeyValuePair<Fx, float> live in active)
            {
                if (now - live.Value > SafetySeconds)
                {
                    expired.Add(live.Key);
                }
            }

            foreach (Fx fx in expired)
            {
                active.Remove(fx);
            }
        }

        // --------------------------------------------------------- appliers

        private static void BindCamera(PlayerCamera cam)
        {
            // Same native instance, so the holders built for it stay as they are.
            if (cam.Pointer == camPtr)
            {
                return;
            }

            camPtr = cam.Pointer;
            // New holders close over this camera instance, so their getters and setters reach the
            // right object.
            hBob = new Scaled(() => cam.HorizontalCameraBob, v => cam.HorizontalCameraBob = v, float.NegativeInfinity);
            vBob = new Scaled(() => cam.VerticalCameraBob, v => cam.VerticalCameraBob = v, float.NegativeInfinity);
            lookSpeed = new Scaled(() => cam.SmoothLookSpeed, v => cam.SmoothLookSpeed = v, 6f);
            // A new camera carries none of our FOV, depth-of-field or smooth-look state, so
            // ownership is dropped rather than released on it.
            fovOwned = dofOn = smoothOwned = false;
            fovApplied = float.NaN;
            heart.Forget();
        }

        /// <summary>
        /// While wanted, keeps SmoothLook on and scales the look speed, saving the original flag
        /// the first time. Once no longer wanted, releases the speed and writes the saved flag
        /// back.
        /// </summary>
        private static void SetSmoothLook(PlayerCamera cam, bool on, float factor)
        {
            if (on)
            {
                if (!smoothOwned)
                {
                    smoothBase = cam.SmoothLook;
                    smoothOwned = true;
                }

                if (!cam.SmoothLook)
                {
                    cam.SmoothLook = true;
                }

                lookSpeed?.Apply(factor);
            }
            else
            {
                lookSpeed?.Release();

                if (smoothOwned)
                {
                    cam.SmoothLook = smoothBase;
                    smoothOwned = false;
                }
            }
        }

        /// <summary>
        /// Requests depth of field with a 0.6 s blend and repeats the request every 3 s while it is
        /// wanted. When it is no longer wanted, sends one request to turn it off with a 0.8 s
        /// blend, unless a UI element is open.
        /// </summary>
        private static void SetDoF(PlayerCamera cam, bool on, float now)
        {
            bool uiBlur = cam.ActiveUIElementCount > 0;

            if (on)
            {
                // Left to the game while a UI element has its own blur up.
                if (!uiBlur)
                {
                    if (!dofOn || now >= dofRefresh)
                    {
                        cam.SetDoFActive(true, 0.6f);
                        dofRefresh = now + 3f;
                    }
                }

                // dofOn is set even while UI blur is up, so the request to turn it off still
                // follows later.
                dofOn = true;
            }
            else if (dofOn)
            {
                dofOn = false;

                if (!uiBlur)
                {
                    cam.SetDoFActive(false, 0.8f);
                }
            }
        }

        private static void SetFov(PlayerCamera cam, float delta)
        {
            // Deltas of 0.3 degrees or less, an open UI element, or an overridden camera transform
            // all take the release branch.
            if (MathF.Abs(delta) > 0.3f && cam.ActiveUIElementCount == 0 && !cam.transformOverriden)
            {
                if (!fovOwned)
                {
                    // Never fight the game's own FOV override.
                    if (cam.fovOverriden || cam.Camera == null)
                    {
                        return;
                    }

                    fovBase = cam.Camera.fieldOfView;
                    fovOwned = true;
                    fovApplied = float.NaN;
                }

                // The target is the saved base plus the delta, clamped to 30..120; a base of 60
                // and a delta of 8 give 68.
                float target = Mathf.Clamp(fovBase + delta, 30f, 120f);

                // Small drifts are not re-sent: the override is only re-issued when the target
                // moves more than 0.75 degrees.
                if (float.IsNaN(fovApplied) || Mathf.Abs(target - fovApplied) > 0.75f)
                {
                    cam.OverrideFOV(target, 0.6f);
                    fovApplied = target;
                }
            }
            else if (fovOwned)
            {
                fovOwned = false;
                fovApplied = float.NaN;

                // Stops the override only if the camera still reports one, with a 0.8 s blend.
                if (cam.fovOverriden)
                {
                    cam.StopFOVOverride(0.8f);
                }
            }
        }

        /// <summary>
        /// Places or clears our own entries on the four controllers from the combined values of
        /// this frame.
        /// </summary>
        private static void SetPostProcessing(Color tint, float bloom, float saturation, float chroma)
        {
            PostProcessingManager ppm = PostProcessingManager.InstanceExists
                ? PostProcessingManager.Instance
                : null;

            if (ppm == null)
            {
                return;
            }

            HDRColorSmoother color = ppm.ColorFilterController;
            FloatSmoother bloomC = ppm.BloomController;
            FloatSmoother saturationC = ppm.SaturationController;
            FloatSmoother chromaC = ppm.ChromaticAberrationController;

            // The controllers' defaults are logged once per session; the flag is not cleared by
            // Reset.
            if (!loggedDefaults)
            {
                loggedDefaults = true;
                Log.Msg(
                    $"Post-processing defaults: colour {color?.DefaultValue}, bloom {bloomC?.DefaultValue}, " +
                    $"saturation {saturationC?.DefaultValue}, chromatic aberration {chromaC?.DefaultValue}.");
            }

            // Our own entries only, placed at priority 20 and cleared again
            // when there is nothing to show.
            if (color != null && !FxMath.NearWhite(tint))
            {
                // The tint multiplies the controller's default colour rather than replacing it.
                colorFx.Set(color, FxMath.Mul(color.DefaultValue, tint), 20);
            }
            else
            {
                colorFx.Clear(color);
            }

            if (bloomC != null && Mathf.Abs(bloom) > 0.01f)
            {
                bloomFx.Set(bloomC, Mathf.Max(0f, FxMath.Boost(bloomC.DefaultValue, bloom, 4f)), 20);
            }
            else
            {
                bloomFx.Clear(bloomC);
            }

            // A default near 1 is scaled; any other is offset on a -100..100
            // scale.
            if (saturationC != null && Mathf.Abs(saturation) > 0.01f)
            {
                float def = saturationC.DefaultValue;
                // A default of 1 with saturation 0.35 gives 1.35; a default of 0 gives 35, clamped
                // to -100..100.
                float target = Mathf.Abs(def - 1f) < 0.25f
                    ? def * (1f + saturation)
                    : Mathf.Clamp(def + (saturation * 100f), -100f, 100f);
                saturationFx.Set(saturationC, target, 20);
            }
            else
            {
                saturationFx.Clear(saturationC);
            }

            if (chromaC != null && chroma > 0.01f)
            {
                // Chroma is added to the default and clamped to 0..1: a default of 0.1 plus 0.35
                // gives 0.45.
                chromaFx.Set(chromaC, Mathf.Clamp01(chromaC.DefaultValue + chroma), 20);
            }
            else
            {
                chromaFx.Clear(chromaC);
            }
        }

        /// <summary>Narrows the pupils (re-asserted every 1.5 s) and tints the
        /// skin through our own labelled override.</summary>
        private static void SetAvatar(Il2CppScheduleOne.AvatarFramework.Avatar avatar, bool pupils, float skin, float now)
        {
            if (avatar == null)
            {
                return;
            }

            if (avatar.Eyes != null)
            {
                if (pupils)
                {
                    if (!pupilsOn || now >= pupilsRefresh)
                    {
                        // The pupils are set to 0.1, re-sent every 1.5 s while held.
                        avatar.Eyes.SetPupilDilation(0.1f, false);
                        pupilsOn = true;
                        pupilsRefresh = now + 1.5f;
                    }
                }
                else if (pupilsOn)
                {
                    avatar.Eyes.ResetPupilDilation();
                    pupilsOn = false;
                }
            }

            ColorSmoother smoother = avatar.Effects != null ? avatar.Effects.SkinColorSmoother : null;

            // The override is only replaced when the wanted strength moves by more than 0.02, so a
            // slow drift does not rewrite it every frame.
            if (smoother != null && MathF.Abs(skin - skinApplied) > 0.02f)
            {
                // Removing before adding keeps at most one entry under our label.
                smoother.RemoveOverride(SkinLabel);

                if (skin > 0.005f)
                {
                    smoother.AddOverride(FxMath.Cyanotic(smoother.DefaultValue, skin), 30, SkinLabel);
                }

                // Values of 0.005 or less count as none.
                skinApplied = skin > 0.005f ? skin : 0f;
            }
        }

        /// <summary>Shoves the player in a direction for a short while.</summary>
        private static void Push(PlayerMovement move, Vector3 direction, float force, float seconds)
        {
            // Forces of 0.01 or less are skipped.
            if (force > 0.01f)
            {
                move.SetResidualVelocity(direction, force, seconds);
            }
        }

        /// <summary>Left or right of the view, picked at random.</summary>
        private static Vector3 Sideways(PlayerCamera cam, PlayerMovement move)
        {
            // The camera's right is used when there is a camera, the body's otherwise, flattened
            // onto the ground.
            Vector3 right = cam != null ? cam.transform.right : move.transform.right;
            right.y = 0f;

            // When right has almost no flat length, world right is used instead.
            if (right.sqrMagnitude < 0.01f)
            {
                right = Vector3.right;
            }

            // The random sign picks left or right with equal odds.
            return right.normalized * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        }

        /// <summary>Turns the camera 70 to 140 degrees away to either side.</summary>
        private static void Turn(PlayerCamera cam)
        {
            Vector3 to = cam.transform.forward;
            to.y = 0f;

            if (to.sqrMagnitude < 0.01f)
            {
                return;
            }

            // The flat forward is rotated about the vertical axis by 70 to 140 degrees to a random
            // side.
            Vector3 away = Quaternion.AngleAxis(
                FxMath.Range(70f, 140f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f), Vector3.up)
                * to.normalized;

            // Looks at a point 5 units along the new direction, at the camera's height, over 0.25
            // s.
            cam.LookAt(cam.transform.position + (away * 5f), 0.25f);
        }

        /// <summary>Hands every value we hold back to the game. Per-instance
        /// values are only released on the same camera and movement instances
        /// they were taken from.</summary>
        private static void ReleaseAll(Player player)
        {
            // Cleared first, so the idle path applies after this even if a release step throws.
            applied = false;

            Attempt(ReleaseStatics);

            PlayerMovement move = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;

            // Movement is only restored on the same instance it was taken from.
            if (move != null && move.Pointer == movePtr)
            {
                Attempt(() => SetMovement(move, 1f, false));
            }

            speedOwned = sprintBlocked = false;

            PlayerCamera cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;

            // The per-camera holders and overrides are only released on the camera they were built
            // for.
            if (cam != null && cam.Pointer == camPtr)
            {
                Attempt(() => hBob?.Release());
                Attempt(() => vBob?.Release());
                Attempt(() => SetSmoothLook(cam, false, 1f));
                Attempt(() => heart.Clear(cam.HeartbeatSoundController?.VolumeController));
                // SetDoF with false and SetFov with a delta of 0 take their release branches.
                Attempt(() => SetDoF(cam, false, 0f));
                Attempt(() => SetFov(cam, 0f));
            }

            // With zero bloom, saturation and chroma, those three controllers take their clear
            // branches.
            Attempt(() => SetPostProcessing(Color.white, 0f, 0f, 0f));

            if (player != null && !player.WasCollected)
            {
                // With pupils off and a skin value of 0, the pupils are reset and any skin
                // override above 0.02 is removed.
                Attempt(() => SetAvatar(player.Avatar, false, 0f, 0f));
            }

            // Reset even when the avatar could not be reached, so the next live frame starts from
            // nothing held.
            pupilsOn = false;
            skinApplied = 0f;
            rollTarget = 0f;
            hoverBlockUntil = -1f;
            Attempt(ScreenOverlay.Hide);
            // Low-pass back to 22000 Hz and breathing to 0, the neutral values Tick starts from.
            Attempt(() => FxAudio.SetLowPass(22000f, cam));
            Attempt(() => FxAudio.SetBreathing(0f));
        }

        /// <summary>
        /// Hands back the seven global holders, which need no camera or movement instance.
        /// </summary>
        private static void ReleaseStatics()
        {
            jump.Release();
            sprint.Release();
            ladder.Release();
            drain.Release();
            restore.Release();
            shake.Release();
            volume.Release();
        }

        /// <summary>
        /// Forwards to the Overdoses system's notifier.
        /// </summary>
        private static void Notify(string title, string text, string icon)
        {
            OpioidMod.Systems.Overdoses.Notify(title, text, icon);
        }

        /// <summary>
        /// Exact component comparison, used to tell whether the camera pose is still exactly what
        /// LateTick wrote.
        /// </summary>
        private static bool Same(Quaternion a, Quaternion b) =>
            a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;

        /// <summary>
        /// Runs one release step and swallows any exception, so one failing step does not stop the
        /// rest of ReleaseAll.
        /// </summary>
        private static void Attempt(Action action)
        {
            try
            {
                action();
            }
            catch
            {
            }
        }
    }
}
