// The example host: does the loader's and the game's part for the mod, and no more.
// Usage: dotnet run --project examples/Host [frames] [save folder]
using System.Reflection;
using MelonLoader;

int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;

Loader.Load(Assembly.Load("OpioidMod"));
Loader.RunFrames(frames);
Loader.Quit();
return 0;
