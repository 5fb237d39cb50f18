using System;

namespace OpioidMod.Systems
{
    /// <summary>
    /// A customer's taste for a product, kept apart from the game so it can
    /// be tested without it. Score is -100 to 100; 60 and above is the strong
    /// end of either side.
    /// </summary>
    internal static class PreferenceRules
    {
        /// <summary>
        /// How far a score is nudged toward a claimed tier when checking
        /// whether the claim is close enough to accept.
        /// </summary>
        public const float TellMargin = 15f;

        public static float Clamp(float score)
        {
            return float.IsFinite(score) ? Math.Clamp(score, -100f, 100f) : 0f;
        }

        /// <summary>
        /// Moves a score one step up or down, or leaves it, by a roll against
        /// the like and dislike chances. <paramref name="roll"/> is a 0-1
        /// fraction; like and dislike are 0-100.
        /// </summary>
        public static float Roll(float score, float like, float dislike, float step, float roll)
        {
            like = Math.Clamp(like, 0f, 100f);
            dislike = Math.Clamp(dislike, 0f, 100f);
            // Chances summing above 100 are scaled down in proportion: like 80 and dislike 40 give
            // 2/3 and 1/3, with no chance to stay put.
            var length = Math.Max(100f, like + dislike);
            var move = roll < like / length ? step : (roll < (like + dislike) / length ? -step : 0f);
            return Clamp(Clamp(score) + move);
        }

        /// <summary>
        /// Scales a buy chance by the score, a quarter of a percent per point.
        /// </summary>
        public static float DependencyMultiplier(float score) => 1f + Clamp(score) * 0.0025f;

        public static string Label(float score)
        {
            float s = Clamp(score);
            if (s <= -60f) return "strongly dislikes";
            if (s <= -20f) return "dislikes";
            if (s < 20f) return "neutral";
            if (s < 60f) return "likes";
            return "strongly likes";
        }

        public static int Tier(float score)
        {
            float s = Clamp(score);
            if (s <= -60f) return -2;
            if (s <= -20f) return -1;
            if (s < 20f) return 0;
            if (s < 60f) return 1;
            return 2;
        }

        /// <summary>
        /// The tier a customer accepts when told one: the told tier when it
        /// agrees with his own or is within TellMargin of it, else his own.
        /// </summary>
        public static int ToldTier(int told, float score)
        {
            told = Math.Clamp(told, -2, 2);
            int actual = Tier(score);
            if (actual == told) return told;
            // A neutral claim, or one of the right sign but milder than his own, is overridden by
            // his own tier.
            if (told == 0 || (Math.Sign(actual) == Math.Sign(told) && Math.Abs(actual) > Math.Abs(told))) return actual;
            if (Math.Sign(actual) == Math.Sign(told)) return told;
            // An opposite-sign claim is accepted only when the score, nudged 15 toward it, crosses
            // out of his side: score 25 told -1 becomes 10, which is neutral, so he keeps his own
            // tier 1.
            var claim = Tier(Clamp(score) + Math.Sign(told) * TellMargin);
            return Math.Sign(claim) == Math.Sign(told) ? told : actual;
        }
    }
}
