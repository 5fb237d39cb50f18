/*
 * Four dependence stages, rising from Curious (0) to Dependent (3).
 */
namespace OpioidMod.Systems;

public enum DependenceStage { Curious, Regular, Hooked, Dependent }
