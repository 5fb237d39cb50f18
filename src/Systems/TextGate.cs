using System;
using System.Collections.Generic;

namespace OpioidMod.Systems;

/// <summary>
/// Rate limit for texts: a gap per customer plus a cap on how many go out within a short window.
/// </summary>
internal sealed class TextGate
{
    /// <summary>
    /// A High message can follow the same customer's last text after 20 seconds, whatever the
    /// normal gap.
    /// </summary>
    public const float HighRepeatSeconds = 20f;
    /// <summary>
    /// This is longer than the widest window Allows checks, which is 240 seconds, so trimming never
    /// drops a send that a check still needs.
    /// </summary>
    private const float KeepSeconds = 600f;

    public void Clear()
    {
        this.lastByCustomer.Clear();
        this.recent.Clear();
    }

    /// <summary>
    /// Low priority stretches the same customer's gap and wants a quiet phone; high priority lets a report or
    /// a counter-offer through promptly unless that same customer spoke a moment ago.
    /// </summary>
    public bool Allows(string npcId, TextPriority priority, float now, float customerGap)
    {
        // Trimming happens here only. Sent never trims, so the list stays bounded only as long as
        // Allows keeps being called.
        Trim(now);
        // A customer never heard from, or a last time later than now, counts as never having
        // spoken, so the gap is passed.
        float since = this.lastByCustomer.TryGetValue(npcId, out float last) && now >= last ? now - last : float.MaxValue;
        // For example, with a 30 second gap, Normal needs 30 seconds and fewer than two texts in
        // the last 90. Low needs 90 seconds, no text in the last 60, and fewer than two in the
        // last 240. High ignores the overall count.
        return priority switch
        {
            TextPriority.Normal => since >= customerGap && CountWithin(now, 90f) < 2,
            TextPriority.High => since >= HighRepeatSeconds,
            _ => since >= customerGap * 3f && CountWithin(now, 60f) == 0 && CountWithin(now, 240f) < 2,
        };
    }

    /// <summary>
    /// Allows records nothing, so this must be called for each text actually sent, or neither the
    /// gap nor the caps ever take effect.
    /// </summary>
    public void Sent(string npcId, float now)
    {
        this.lastByCustomer[npcId] = now;
        this.recent.Add(now);
    }

    public int CountWithin(float now, float seconds)
    {
        int n = 0;
        foreach (float t in this.recent)
        {
            // Times later than now are skipped, so a clock that went backwards does not block
            // texts.
            if (t <= now && now - t < seconds)
            {
                n++;
            }
        }
        return n;
    }

    private void Trim(float now) => this.recent.RemoveAll(t => t > now || now - t >= KeepSeconds);

    private readonly Dictionary<string, float> lastByCustomer = new(StringComparer.Ordinal);
    private readonly List<float> recent = new();
}
