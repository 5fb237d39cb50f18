namespace OpioidMod.Systems;

/// <summary>
/// The prescriptions a script can name.
/// </summary>
internal enum Script { None, Percocet, Oxycodone, Morphine }
