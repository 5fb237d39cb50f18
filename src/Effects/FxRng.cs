using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Deterministic numbers, so an effect's timeline is a pure function of its seed and of elapsed
    /// time. Two clients (or one client across a reconnect) that agree on when a dose started and on
    /// the host's clock will play the same episodes at the same moments - with no network traffic.
    ///
    /// Text seeds are folded with FNV-1a, each draw is a mix step, and the top 24 bits of it make the
    /// unit value.
    /// </summary>
    internal static class FxRng
    {
        public static uint Mix(uint h, uint v)
        {
            // Combine the value into the hash
            h ^= v + 0x9E3779B9u + (h << 6) + (h >> 2);

            // Avalanche the combined value
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

        public static uint Of(string text)
        {
            var h = 0x811C9DC5u;
            if (text != null)
            {
                var s = text.ToLowerInvariant();
                // The text is lowered first so ids differing only in case seed identically;
                // unchecked keeps the multiply wrapping even in a checked build.
                for (var i = 0; i < s.Length; i++) h = unchecked((h ^ s[i]) * 0x01000193u);
            }
            return h;
        }

        /// <summary>
        /// The top 24 bits scaled by 2^-24 give a float in [0, 1) with no rounding up to 1, since a
        /// float holds 24 bits exactly.
        /// </summary>
        public static float Unit(uint h) { return (Mix(h, 0x2545F491u) >> 8) * One; }

        public static float Range(uint h, float min, float max) { return min + (max - min) * Unit(h); }

        private const float One = 1f / (1 << 24);
    }

    /// <summary>
    /// Episode scheduling.
    /// 
    /// Most of these effects happen in little bursts rather than continuously: a nod, a twitch, a haze that
    /// rolls in and out. Each player draws out their own run of them - how long each lasts, and how long the
    /// gap before the next one is - so two people on the same product never go off in step.
    ///
    /// Deterministic runs are seeded and keyed to a consumption anchor, so every client that sees the same
    /// consumption schedules the same effects at the same times on its own, with no network traffic.
    /// </summary>
    internal sealed class Episode
    {
        private readonly float lengthMin, lengthMax, gapMin, gapMax;

        private bool seeded;
        private uint seed;
        private uint draws;

        /// <summary>
        /// start below zero means no episode is running; next at float.MaxValue means nothing is
        /// scheduled.
        /// </summary>
        private float start = -1f;
        private float next = float.MaxValue;

        /// <summary>Set by the caller once it has handled this episode's one-shot; cleared when the next starts.</summary>
        public bool Fired;

        public Episode(float lengthMin, float lengthMax, float gapMin, float gapMax)
        {
            this.lengthMin = lengthMin;
            this.lengthMax = lengthMax;
            this.gapMin = gapMin;
            this.gapMax = gapMax;
            Length = lengthMin;
        }

        /// <summary>Where this episode ended (not where it would have), or -100 if none has yet.</summary>
        public float LastEnd { get; private set; } = -100f;

        /// <summary>Zero-based index of the current or last episode this run, -1 before the first.</summary>
        public int Index { get; private set; } = -1;

        public float Length { get; private set; }

        /// <summary>True only on the exact tick that a new, random episode started.</summary>
        public bool JustStarted { get; private set; }

        /// <summary>
        /// Per-episode seed, the same on every client that armed the same seed, so deterministic choices
        /// can agree across clients.
        /// </summary>
        public uint Key => FxRng.Mix(seed, unchecked((uint)(Index + 0x6A09E667)));

        /// <summary>Waits to start its first episode a little while after <paramref name="now"/>, however long the effect has been running.</summary>
        public void Arm(float now, float firstDelay)
        {
            seeded = false;
            // Unseeded: draws come from Unity's shared random state, so runs differ between
            // clients.
            Reset(now + firstDelay);
        }

        /// <summary>
        /// Deterministic form: the same seed and origin always give the same run of episodes, whatever
        /// every other draw did.
        /// </summary>
        public void Arm(float origin, uint seed, float minDelay, float maxDelay)
        {
            seeded = true;
            this.seed = seed;
            // The draw counter restarts, so re-arming with the same seed replays the same lengths
            // and gaps from the beginning.
            draws = 0;
            Reset(origin);
            // The first delay is the first seeded draw, so it is taken after the counter reset and
            // before any length or gap.
            next = origin + Draw(minDelay, maxDelay);
        }

        private void Reset(float first)
        {
            start = -1f;
            next = first;
            Index = -1;
            LastEnd = -100f;
            JustStarted = false;
        }

        /// <summary>Stop entirely until re-armed.</summary>
        public void Disarm()
        {
            start = -1f;
            next = float.MaxValue;
        }

        private float Draw(float min, float max)
        {
            if (!seeded) return FxMath.Range(min, max);
            // Each draw mixes the seed with its position in the run, so the nth draw is fixed
            // regardless of frame timing.
            return FxRng.Range(FxRng.Mix(seed, draws++), min, max);
        }

        /// <summary>
        /// Advance the episode clock and return how far into the current episode it is, or -1 while
        /// idle. Loops so a long frame (or a long catch-up gap) still produces every episode it would have.
        /// </summary>
        public float Tick(float now)
        {
            JustStarted = false;

            // Bounded in case the gap range is ever degenerate
            for (var guard = 0; guard < 64; guard++)
            {
                if (start >= 0f)
                {
                    if (now - start < Length) return now - start;

                    // Gap before the next episode runs from when this one ended, not from `now` - so a
                    // slow frame doesn't just push episode N back a few ticks and have it stay pushed back.
                    LastEnd = start + Length;
                    start = -1f;
                    JustStarted = false;
                    // LastEnd is the episode's scheduled end rather than now, so the gaps stay on
                    // the seeded timeline even across a long catch-up.
                    next = LastEnd + Draw(gapMin, gapMax);
                }

                // Between episodes this returns -1 without drawing, so ticking more often never
                // consumes extra draws.
                if (now < next) return -1f;

                start = next;
                Index++;
                // Length and start are set here and the loop goes round again, so if now is
                // already past this episode's end it closes and the next gap is drawn in the same
                // call.
                Length = Draw(lengthMin, lengthMax);
                JustStarted = true;
                Fired = false;

                // Loop once more straight away, in case more than an episode's worth of time has passed.
            }

            // Reached only after 64 episodes in one call; the rest are caught up on later ticks.
            return -1f;
        }
    }

    /// <summary>
    /// Scales one game-owned float place to a saved base value.
    ///
    /// Each effect stores what it found the first time it got involved, and only restores that when
    /// nothing else has moved the number on since. Touching a value the game has already moved on
    /// from would hand it back the number it had when this mod was switched on - whatever that had
    /// become by then.
    /// 
    /// That rule is the point: restore only yourself, and only ever what you saved.
    /// </summary>
    internal sealed class Scaled
    {
        private readonly System.Func<float> get;
        private readonly System.Action<float> set;
        private readonly float minBase;

        private float baseValue;
        private float written;
        private bool owned;

        public Scaled(System.Func<float> get, System.Action<float> set, float minBase = float.NegativeInfinity)
        {
            this.get = get;
            this.set = set;
            this.minBase = minBase;
        }

        /// <summary>Multiply whatever the game has this at by <paramref name="factor"/>. 1 leaves it alone.</summary>
        public void Apply(float factor)
        {
            // A factor of 1 counts as no effect and gives the value back, rather than writing base
            // x 1.
            if (Mathf.Abs(factor - 1f) < 0.001f)
            {
                Release();
                return;
            }

            var current = get();

            // Only reconsider what to start from if we've never set it, or something else moved it on
            if (!owned || Mathf.Abs(current - written) > 0.0001f)
            {
                baseValue = current;
                owned = true;
            }

            // minBase lifts a base near zero so a factor still has something to scale; the default
            // negative infinity leaves the base as read.
            var wanted = Mathf.Max(baseValue, minBase) * factor;
            // Writing is skipped when the value already matches, but written is updated either way
            // so the next comparison holds.
            if (Mathf.Abs(wanted - current) > 0.00001f) set(wanted);
            written = wanted;
        }

        /// <summary>Put the original back - but only if it's still showing the number we left it on.</summary>
        public void Release()
        {
            if (!owned) return;
            owned = false;

            try
            {
                // Restores only if our last write still shows; if the game has since changed it,
                // its own value is kept.
                if (Mathf.Abs(get() - written) <= 0.0001f) set(baseValue);
            }
            catch
            {
                // Their object is gone
            }
        }

        /// <summary>
        /// Drops ownership without writing, for when the target may already be gone.
        /// </summary>
        public void Forget()
        {
            owned = false;
        }
    }

    /// <summary>
    /// Where the game has an override mechanism, an effect applies that instead of writing the value
    /// directly - because the game re-derives the value it isn't overridden, so writing directly would
    /// fight it every tick rather than take precedence.
    /// </summary>
    internal sealed class FloatOverride
    {
        private readonly string label;
        private float? applied;

        public FloatOverride(string label) { this.label = label; }

        public void Set(Il2CppScheduleOne.Tools.FloatSmoother smoother, float value, int priority = 20)
        {
            // A change under 0.002 is ignored, so the override is not removed and re-added every
            // tick for the same value.
            if (smoother == null || (applied.HasValue && Mathf.Abs(applied.Value - value) < 0.002f)) return;
            // Removed first so one label never holds two overrides at once.
            smoother.RemoveOverride(label);
            smoother.AddOverride(value, priority, label);
            applied = value;
        }

        public void Clear(Il2CppScheduleOne.Tools.FloatSmoother smoother)
        {
            if (!applied.HasValue) return;
            // Cleared before the call so a throwing smoother doesn't leave it marked as applied.
            applied = null;
            smoother?.RemoveOverride(label);
        }

        public void Forget() { applied = null; }
    }

    internal sealed class HdrColorOverride
    {
        private readonly string label;
        private Color? applied;

        public HdrColorOverride(string label) { this.label = label; }

        public void Set(Il2CppScheduleOne.Tools.HDRColorSmoother smoother, Color value, int priority = 20)
        {
            // Same rule as FloatOverride: a colour within 0.004 per channel of the applied one is
            // not re-sent.
            if (smoother == null || (applied.HasValue && Close(applied.Value, value))) return;
            smoother.RemoveOverride(label);
            smoother.AddOverride(value, priority, label);
            applied = value;
        }

        public void Clear(Il2CppScheduleOne.Tools.HDRColorSmoother smoother)
        {
            if (!applied.HasValue) return;
            applied = null;
            smoother?.RemoveOverride(label);
        }

        public void Forget() { applied = null; }

        private static bool Close(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f && Mathf.Abs(a.b - b.b) < 0.004f;
        }
    }

    /// <summary>A message that says itself only the once, however many times the condition comes round.</summary>
    internal static class FxLog
    {
        /// <summary>
        /// Keys are shared across both methods, so a key used once for a warning also silences info
        /// under that key; the set is never cleared.
        /// </summary>
        public static void WarnOnce(string key, string message) { if (said.Add(key)) Log.Warning(message); }

        public static void InfoOnce(string key, string message) { if (said.Add(key)) Log.Msg(message); }

        private static readonly HashSet<string> said = new HashSet<string>();
    }
}
