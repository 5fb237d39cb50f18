// The example host: does the loader's and the game's part for the mod, and no more.
// Usage: dotnet run --project examples/Host [frames] [save folder] [--employee-manager]
// With no save folder, a new save is started in a folder of its own. --employee-manager (anywhere in
// the list) loads the Employee Manager stand-in first, as if that mod were installed too.
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using MelonLoader;

const string EmployeeManagerFlag = "--employee-manager";
bool employeeManager = args.Contains(EmployeeManagerFlag);
args = args.Where(a => a != EmployeeManagerFlag).ToArray();
int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;
string save = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(Path.GetTempPath(), "opioidmod-save-" + Guid.NewGuid().ToString("N"));

if (employeeManager)
{
    Assembly.Load("EmployeeManager");
}

Loader.Load(Assembly.Load("OpioidMod"));
LoadManager.LoadGame(save);
Loader.RunFrames(frames);
SaveManager.SaveGame();
Loader.Quit();
Console.WriteLine($"Saved to {save}");
return 0;
