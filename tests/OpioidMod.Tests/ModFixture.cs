using Il2CppScheduleOne.Persistence;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpioidMod.Tests;

/// <summary>
/// Starts the mod once per run as the example host does: the loader routine, then a new save in a
/// folder of the run's own, then a few seconds of frames. The settings file lives in that folder too.
/// </summary>
public sealed class ModFixture : IDisposable
{
    public ModFixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "opioidmod-tests-" + Guid.NewGuid().ToString("N"));
        Save = Path.Combine(Folder, "Save");
        MelonPreferences.FilePath = Path.Combine(Folder, "UserData", "MelonPreferences.cfg");
        StartLog = Capture(() =>
        {
            Loader.Load(typeof(Main).Assembly);
            LoadManager.LoadGame(Save);
            Loader.RunFrames(200);
        });
    }

    public string Folder { get; }
    public string Save { get; }

    /// <summary>What the mod logged while it loaded and the save loaded.</summary>
    public string StartLog { get; }

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Runs the action and returns what was logged meanwhile.</summary>
    public static string Capture(Action action)
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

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
