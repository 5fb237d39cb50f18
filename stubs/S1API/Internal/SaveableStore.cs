// Stand-in for S1API's save handling of mod data: finds Saveable subclasses, creates them as a save loads, and keeps their [SaveableField] fields as JSON in the save folder.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelonLoader;
using S1API.Internal.Abstraction;
using S1API.Saveables;

namespace S1API.Internal
{
    /// <summary>
    /// The mods' saved data. Layout: one file per Saveable type,
    /// <c>&lt;save folder&gt;/S1API/Saveables/&lt;type's full name&gt;.json</c>, holding a JSON object
    /// whose properties are the type's [SaveableField] names and whose values are those fields
    /// (System.Text.Json, public fields included). A field missing from the file keeps the value its
    /// constructor gave it; a new save has no files, so every field starts that way.
    /// </summary>
    internal static class SaveableStore
    {
        internal static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true,
            WriteIndented = true,
        };

        private static readonly List<Saveable> live = new();

        /// <summary>The Saveables of the loaded save.</summary>
        internal static IReadOnlyList<Saveable> Live => live;

        /// <summary>The folder a Saveable type's file lives in.</summary>
        internal static string Folder(string saveFolder) => Path.Combine(saveFolder, "S1API", "Saveables");

        /// <summary>Creates one of each Saveable type found in the mod assemblies and reads its fields from the save.</summary>
        internal static void Load(string saveFolder)
        {
            live.Clear();
            foreach (var type in ModTypes.Concrete<Saveable>())
            {
                Saveable saveable;
                try
                {
                    saveable = (Saveable)Activator.CreateInstance(type, nonPublic: true);
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"[S1API] Couldn't create {type.FullName}: {(e as TargetInvocationException)?.InnerException ?? e}");
                    continue;
                }

                live.Add(saveable);
                if (saveFolder == null)
                {
                    continue;
                }

                var file = Path.Combine(Folder(saveFolder), type.FullName + ".json");
                if (!File.Exists(file))
                {
                    continue;
                }

                try
                {
                    var data = JsonNode.Parse(File.ReadAllText(file)) as JsonObject;
                    foreach (var (field, name) in Fields(type))
                    {
                        if (data != null && data.TryGetPropertyValue(name, out var value))
                        {
                            field.SetValue(saveable, value?.Deserialize(field.FieldType, Json));
                        }
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"[S1API] Couldn't read {file}, so {type.Name} starts empty: {e.Message}");
                }
            }
        }

        /// <summary>Writes every live Saveable's fields into the save folder.</summary>
        internal static void Save(string saveFolder)
        {
            var folder = Folder(saveFolder);
            Directory.CreateDirectory(folder);
            foreach (var saveable in live)
            {
                var type = saveable.GetType();
                var data = new JsonObject();
                foreach (var (field, name) in Fields(type))
                {
                    data[name] = JsonSerializer.SerializeToNode(field.GetValue(saveable), field.FieldType, Json);
                }

                File.WriteAllText(Path.Combine(folder, type.FullName + ".json"), data.ToJsonString(Json));
            }
        }

        /// <summary>A type's saved fields (its own and inherited, public or not) with their save names.</summary>
        private static IEnumerable<(FieldInfo Field, string Name)> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(Saveable); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = field.GetCustomAttribute<SaveableFieldAttribute>();
                    if (attribute != null)
                    {
                        yield return (field, string.IsNullOrEmpty(attribute.SaveName) ? field.Name : attribute.SaveName);
                    }
                }
            }
        }
    }

    /// <summary>Types found in the loaded mod assemblies: those that reference this library.</summary>
    internal static class ModTypes
    {
        /// <summary>Every non-abstract class deriving from <typeparamref name="T"/> in an assembly that references the library.</summary>
        internal static IEnumerable<Type> Concrete<T>()
        {
            var self = typeof(T).Assembly;
            var selfName = self.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly == self || assembly.IsDynamic
                    || !assembly.GetReferencedAssemblies().Any(a => a.Name == selfName))
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    if (type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(T).IsAssignableFrom(type)
                        && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null)
                    {
                        yield return type;
                    }
                }
            }
        }
    }
}
