/*
 * Holds one pool of candidate text lines with the moment, chance, tone and priority given to it,
 * all fixed at construction.
 */
namespace OpioidMod.Systems
{
    public sealed class TextPool
    {
        public readonly TextMoment Moment;
        public readonly float Chance;
        public readonly TextTone Tone;
        public readonly TextPriority Priority;
        public readonly string[] Lines;

        public TextPool(TextMoment moment, float chance, TextTone tone, TextPriority priority, string[] lines)
        {
            Moment = moment;
            Chance = chance;
            Tone = tone;
            Priority = priority;
            Lines = lines;
        }
    }
}
