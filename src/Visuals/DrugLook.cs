namespace OpioidMod.Visuals;

/// <summary>
/// The six opioid products.
/// </summary>
internal enum DrugLook { Morphine, Heroin, Oxycodone, Percocet, Fentanyl, LacedHeroin }
