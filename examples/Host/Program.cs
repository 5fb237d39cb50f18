// The example host: does the loader's and the game's part for the mod, and no more.
// Usage: dotnet run --project examples/Host [frames] [save folder]
// With no save folder, a new save is started in a folder of its own.
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using MelonLoader;

int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;
string save = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(Path.GetTempPath(), "opioidmod-save-" + Guid.NewGuid().ToString("N"));

Loader.Load(Assembly.Load("OpioidMod"));
LoadManager.LoadGame(save);
Loader.RunFrames(frames);
SaveManager.SaveGame();
Loader.Quit();
Console.WriteLine($"Saved to {save}");
return 0;
