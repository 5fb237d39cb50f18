/*
 * Thirty effect members, listed in the same order as the effect id constants in Ids; their
 * implicit values run 0 to 29, so inserting a member shifts all later ones.
 */
namespace OpioidMod.Effects;

/// <summary>
/// Effect delivery identities.
/// </summary>
internal enum Fx
{
    WarmEuphoria, Carefree, Painkiller, HeavyLimbs,
    CloudedJudgment, ItchySkin, ComfortZone, Dreamy, DelayedReflexes, Drowsy,
    Nauseated, FalseSecurity,
    Numbed, WeightlessMind, SlowMotion, PinpointPupils, BodyHeaviness, NoddingOff,
    Rush, Blissful, Nodding, RubberLegs, TunnelVision, Withdrawal, DeepSedation,
    RespiratoryDepression, Blackout, Unresponsive, BlueTint, Overdose
}
