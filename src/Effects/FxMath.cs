using UnityEngine;
using Random = UnityEngine.Random;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Small helpers shared by every effect.
    ///
    /// Every change in OpioidMod works relative to the value the game itself already has - energy,
    /// threat sensitivity and so on all carry on from a consumable's cumulative strength on their own -
    /// and <see cref="ReadSettings"/> scales the whole lot at once.
    /// </summary>
    internal static class FxMath
    {
        /// <summary>Strength from the mod's Config. How strongly every opioid effect plays, from 0 (mild) to 2 (strong).</summary>
        public static float Strength = 1f;

        /// <summary>
        /// Reads the setting clamped to 0..2 on every engine tick, so a changed config applies
        /// without a reload.
        /// </summary>
        public static void ReadSettings() { Strength = Cfg.Number("EffectStrength", 1f, 0f, 2f); }

        /// <summary>Where a value settles, as far from its normal as the player has chosen.</summary>
        public static float Toward(float target) { return Mathf.Max(0.05f, 1f + (target - 1f) * Strength); }

        /// <summary>Strength for settings that explode when pushed too far: lost balance, erratic aim, no money.</summary>
        public static float Capped(float max = 1.25f) { return Mathf.Min(Strength, max); }

        /// <summary>Eases from 0 to 1, flat at both ends.</summary>
        public static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0 and 1 at the ends with zero slope there; x = 0.5 gives 0.5, x = 0.25
            // gives 0.15625.
            return x * x * (3f - 2f * x);
        }

        /// <summary>Down, hold and back up over a fixed window</summary>
        public static float Nod(float t, float down, float hold, float up)
        {
            if (t < 0f) return 0f;
            if (t < down) return Smooth(t / down);
            if (t < down + hold) return 1f;
            // Mirrors the descent, so 1 at the end of the hold falls back to 0 after up more
            // seconds; down, hold and up must be above 0 or the divisions misbehave.
            if (t < down + hold + up) return 1f - Smooth((t - down - hold) / up);
            return 0f;
        }

        public static float Range(float min, float max) { return Random.Range(min, max); }

        /// <summary>-1 to 1, repeating over <paramref name="period"/> seconds.</summary>
        public static float Sin(float time, float period, float phase = 0f)
        {
            return Mathf.Sin((time / period + phase) * Mathf.PI * 2f);
        }

        public static Color Mul(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a); }

        /// <summary>From white towards <paramref name="target"/> by <paramref name="amount"/>.</summary>
        public static Color Tint(Color target, float amount) { return Color.Lerp(Color.white, target, Mathf.Clamp01(amount)); }

        public static bool NearWhite(Color c)
        {
            return Mathf.Abs(c.r - 1f) < 0.005f && Mathf.Abs(c.g - 1f) < 0.005f && Mathf.Abs(c.b - 1f) < 0.005f;
        }

        /// <summary>Toward a bluish-grey; a near-black skin starts from a default skin tone.</summary>
        public static Color Cyanotic(Color skin, float amount)
        {
            if (skin.r + skin.g + skin.b < 0.1f) skin = new Color(0.78f, 0.62f, 0.52f, 1f);
            return Color.Lerp(skin, new Color(0.45f, 0.55f, 0.78f, skin.a), Mathf.Clamp01(amount));
        }

        /// <summary>A relative setting, nudged by a fixed amount instead when it sits at zero.</summary>
        public static float Boost(float baseValue, float relative, float unitsAtZero)
        {
            // Near zero a relative change does nothing, so a fixed step is added instead: base 0,
            // relative 0.5, unitsAtZero 4 gives 2; base 2 gives 3.
            return Mathf.Abs(baseValue) < 0.05f ? baseValue + relative * unitsAtZero : baseValue * (1f + relative);
        }
    }
}
