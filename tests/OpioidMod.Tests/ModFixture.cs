using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpioidMod.Tests;

/// <summary>Starts the mod's settings once per run, kept in a settings file of the run's own.</summary>
public sealed class ModFixture : IDisposable
{
    public ModFixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "opioidmod-tests-" + Guid.NewGuid().ToString("N"));
        MelonPreferences.FilePath = Path.Combine(Folder, "UserData", "MelonPreferences.cfg");
        Cfg.Init();
        MelonPreferences.Save();
    }

    public string Folder { get; }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Puts every setting back to its default, as a first start with no settings file does.</summary>
    public void Defaults()
    {
        File.Delete(MelonPreferences.FilePath);
        MelonPreferences.Load();
        MelonPreferences.Save();
    }

    /// <summary>Rewrites one setting in the file, as a user would, and has the loader read the file again.</summary>
    public void Edit(string key, string tomlValue)
    {
        string path = MelonPreferences.FilePath;
        var lines = File.ReadAllLines(path)
            .Select(line => line.TrimStart().StartsWith(key + " ", StringComparison.Ordinal) ? $"{key} = {tomlValue}" : line);
        File.WriteAllLines(path, lines);
        MelonPreferences.Load();
    }
}

[CollectionDefinition("Mod")]
public sealed class ModCollection : ICollectionFixture<ModFixture> { }
