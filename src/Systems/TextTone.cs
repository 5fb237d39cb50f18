/*
 * Three tones; Friendly is zero, so it is the default.
 */
namespace OpioidMod.Systems;

public enum TextTone { Friendly, Needy, Angry }
