/*
 * Three priorities whose values rise: Low 0, Normal 1, High 2.
 */
namespace OpioidMod.Systems;

public enum TextPriority { Low, Normal, High }
