namespace OpioidMod.Visuals;

/// <summary>
/// The three smoke kinds.
/// </summary>
internal enum SmokeKind { Steam, Wisp, Dust }
