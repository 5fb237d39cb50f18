// Stand-in for S1API.Saveables.SaveableField: marks a Saveable's field as saved with the game, under the given name.
namespace S1API.Saveables
{
    /// <summary>
    /// A field of a <see cref="S1API.Internal.Abstraction.Saveable"/> that is written as JSON into the
    /// save folder when the game saves and read back as the save loads, under <paramref name="saveName"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(string saveName)
        {
            SaveName = saveName;
        }

        /// <summary>The name the field's value is kept under in the save.</summary>
        internal string SaveName { get; }
    }
}
