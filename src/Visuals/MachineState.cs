namespace OpioidMod.Visuals;

/// <summary>
/// Machine state.
/// </summary>
internal enum MachineState { Idle, Starting, Running, Done }
