namespace OpioidMod.Machines;

/// <summary>
/// The three station operators.
/// </summary>
internal enum Operator { Chemist, Botanist, Handler }
