using System;
using System.Collections.Generic;

namespace OpioidMod.Systems;

/// <summary>
/// One copy of the shuffle bags, per line key, plus the last few lines each customer has sent.
/// </summary>
internal sealed class TextBook
{
    /// <summary>
    /// This resets every bag, every last-drawn index and every customer's history together. A
    /// partial reset would let a bag's exclusion drift from what customers remember.
    /// </summary>
    public void Clear()
    {
        bags.Clear();
        this.lastDrawn.Clear();
        this.recentByCustomer.Clear();
    }

    public string Pick(string key, string npcId, Random rng)
    {
        // An unknown key, the empty key included, or a pool with no lines sends nothing rather
        // than failing.
        if (!TextRules.TryPool(key, out TextPool? pool) || pool.Lines.Length == 0)
        {
            return string.Empty;
        }
        string[] lines = pool.Lines;
        // Bags are per key and shared by all customers, so one customer's draw uses up a line for
        // everyone.
        if (!bags.TryGetValue(key, out List<int>? bag))
        {
            bag = new List<int>();
            bags[key] = bag;
        }
        if (bag.Count == 0)
        {
            // Every line earns a turn before any line comes round again; the line drawn last
            // sits out the refilled round so it cannot show up twice in a row.
            int lastIndex = lines.Length > 1 && this.lastDrawn.TryGetValue(key, out int last) ? last : -1;
            // For example, with three lines and line 1 drawn last, the new round holds 0 and 2. A
            // one-line pool skips the exclusion, so its bag is never left empty and the draw below
            // always has something to pick.
            for (int i = 0; i < lines.Length; i++)
            {
                if (i != lastIndex)
                {
                    bag.Add(i);
                }
            }
        }
        // History is per customer but spans all keys, so the same sentence in two pools is still
        // caught.
        if (!this.recentByCustomer.TryGetValue(npcId, out Queue<string>? recent))
        {
            recent = new Queue<string>();
            this.recentByCustomer[npcId] = recent;
        }

        // Walk from a random start past lines this customer sent recently.
        // If every line left is recent, allow one rather than stalling.
        int start = rng.Next(bag.Count);
        int idx = start;
        // The walk stops after one full lap. If every remaining line is recent, it ends back at
        // the random start and that line is used.
        for (int walked = 0; walked < bag.Count && recent.Contains(lines[bag[idx]]); walked++)
        {
            idx = (idx + 1) % bag.Count;
        }
        int pickedIdx = bag[idx];
        bag.RemoveAt(idx);
        // This is remembered per key, not per customer, because it only decides which line sits
        // out the next refill.
        this.lastDrawn[key] = pickedIdx;
        string line = lines[pickedIdx];
        recent.Enqueue(line);
        // Only the last six lines a customer sent are checked. Older ones may come round again.
        while (recent.Count > RememberPerCustomer)
        {
            recent.Dequeue();
        }
        return line;
    }

    private const int RememberPerCustomer = 6;
    private readonly Dictionary<string, List<int>> bags = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> lastDrawn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<string>> recentByCustomer = new(StringComparer.Ordinal);
}
