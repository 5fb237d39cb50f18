// Stand-in for S1API.Internal.Abstraction.Saveable: the base of a mod's saved data.
namespace S1API.Internal.Abstraction
{
    /// <summary>
    /// A mod's saved data. The library finds every subclass in the loaded mod assemblies, creates one
    /// as each save loads (through its parameterless constructor) and fills its
    /// <see cref="S1API.Saveables.SaveableFieldAttribute"/> fields from the save before the load completes;
    /// as the game saves, it writes those fields back. See <c>S1API.Internal.SaveableStore</c> for the files.
    /// </summary>
    public abstract class Saveable
    {
    }
}
