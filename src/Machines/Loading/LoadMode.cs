namespace OpioidMod.Machines.Loading;

/// <summary>
/// How a machine port takes material in.
/// </summary>
internal enum LoadMode { Pour, Drop, Feed }
