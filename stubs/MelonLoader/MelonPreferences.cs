// Stand-in for MelonLoader's preferences: categories of typed entries, kept as TOML in UserData/MelonPreferences.cfg.
using System.Globalization;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> categories = new();
        private static TomlDocument file;

        /// <summary>The settings file; UserData/MelonPreferences.cfg under the working folder unless a host sets it.</summary>
        public static string FilePath { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        /// <summary>Returns the category with this id, creating it the first time.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            var category = categories.Find(c => c.Identifier == identifier);
            if (category != null)
                return category;
            category = new MelonPreferences_Category(identifier, displayName ?? identifier);
            categories.Add(category);
            return category;
        }

        /// <summary>Reads the file again, so each entry takes the value a user wrote there.</summary>
        public static void Load()
        {
            file = null;
            foreach (var category in categories)
                foreach (var entry in category.Entries)
                    entry.ReadFrom(Stored(category.Identifier, entry.Identifier));
        }

        /// <summary>Writes every category with its entries' current values.</summary>
        public static void Save()
        {
            var document = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
            foreach (var category in categories)
            {
                var table = new TomlTable();
                foreach (var entry in category.Entries)
                {
                    TomlValue value = entry.ToToml();
                    value.Comments.PrecedingComment = entry.DisplayName
                        + (string.IsNullOrEmpty(entry.Description) ? "" : ": " + entry.Description);
                    table.PutValue(entry.Identifier, value);
                }
                document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);
            file = null;
        }

        /// <summary>The value the file holds for an entry, or null where it holds none.</summary>
        internal static TomlValue Stored(string category, string entry)
        {
            if (file == null)
            {
                try
                {
                    file = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Could not read {FilePath}: {e.Message}");
                    file = TomlDocument.CreateEmpty();
                }
            }
            return file.ContainsKey(category) && file.GetValue(category) is TomlTable table && table.ContainsKey(entry)
                ? table.GetValue(entry)
                : null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        /// <summary>Returns the entry with this id, creating it with the file's value, or the default, the first time.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing)
                return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name ?? identifier, description);
            entry.ReadFrom(MelonPreferences.Stored(Identifier, identifier));
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected init; }
        public string DisplayName { get; protected init; }
        public string Description { get; protected init; }

        public abstract object BoxedValue { get; }

        /// <summary>The value as text, as its own ToString writes it in the system's culture.</summary>
        public string GetValueAsString() => BoxedValue?.ToString();

        internal abstract void ReadFrom(TomlValue stored);
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description)
        {
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }
        public override object BoxedValue => Value;

        /// <summary>A stored value that doesn't read as T leaves the default in place.</summary>
        internal override void ReadFrom(TomlValue stored)
        {
            Value = DefaultValue;
            if (stored == null)
                return;
            try
            {
                object read = stored switch
                {
                    TomlDouble d => d.Value,
                    TomlLong l => l.Value,
                    TomlBoolean b => b.Value,
                    _ => stored.StringValue,
                };
                Value = (T)Convert.ChangeType(read, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                MelonLogger.Warning($"{Identifier}: '{stored.StringValue}' is not a {typeof(T).Name}; the default is used.");
            }
        }

        /// <summary>A float is written by its shortest text, so 0.55 stays 0.55 in the file.</summary>
        internal override TomlValue ToToml() => Value is float f
            ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : TomletMain.ValueFrom(typeof(T), Value);
    }
}
