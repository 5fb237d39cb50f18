/*
 * Three arm actions; None is zero, so it is the default value.
 */
namespace OpioidMod.Effects;

internal enum ArmAction { None, RubArms, HoldStomach }
