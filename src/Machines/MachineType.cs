using OpioidMod.Visuals;
using S1Leveling = S1API.Leveling;

namespace OpioidMod.Machines;

internal sealed class MachineType
{
    /// <summary>
    /// Matched without regard to case, so recipe IDs that differ only in case count as one.
    /// </summary>
    public readonly string Id;
    public readonly string Name;
    public readonly string Description;
    /// <summary>
    /// Read on every use, so a changed setting takes effect without building the type again.
    /// </summary>
    public readonly Func<float> Price;           // read each time a price is needed
    public readonly Func<MachineRig> MakeRig;    // builds the machine's visuals
    public Operator Operator { get; private set; }
    public readonly HashSet<string> RecipeIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null by default; WithRank sets a rank that is read from settings on each call.
    /// </summary>
    public Func<S1Leveling.FullRank?> Rank = () => null;

    /// <summary>Whether a player can buy it - retired machines are no longer sold (those already
    /// placed keep working).</summary>
    public bool ForSale { get; private set; } = true;

    public MachineType(string id, string name, string description, Func<float> price,
        Func<MachineRig> makeRig, params string[] recipeIds)
    {
        Id = id;
        Name = name;
        Description = description;
        Price = price;
        MakeRig = makeRig;
        foreach (string r in recipeIds) RecipeIds.Add(r);
    }

    /// <summary>
    /// Returns this so the calls can be chained after the constructor.
    /// </summary>
    public MachineType WithRank(string settingKey, S1Leveling.Rank fallback)
    {
        Rank = () => Content.RankFor(settingKey, fallback);
        return this;
    }

    /// <summary>Takes it off sale; machines already placed continue to work.</summary>
    public MachineType Retired()
    {
        ForSale = false;
        return this;
    }

    /// <summary>Sets who operates this machine.</summary>
    public MachineType RunBy(Operator op)
    {
        Operator = op;
        return this;
    }
}
