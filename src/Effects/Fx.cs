using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Our own effects. Each one is unique to a single drug, so nothing a player takes can erase what
    /// another drug did - things only get worse when they're taken together.
    /// </summary>
    public enum Fx
    {
        // Oxycodone
        WarmEuphoria, Carefree, Painkiller, HeavyLimbs, CloudedJudgment, ItchySkin,

        // Percocet / acetaminophen
        ComfortZone, Dreamy, DelayedReflexes, Drowsy, Nauseated, FalseSecurity,

        // Morphine
        Numbed, WeightlessMind, SlowMotion, PinpointPupils, BodyHeaviness, NoddingOff,

        // Heroin
        Rush, Blissful, Nodding, RubberLegs, TunnelVision, Withdrawal,

        // Fentanyl and the most potent opioids
        DeepSedation, RespiratoryDepression, Blackout, Unresponsive, BlueTint, Overdose,
    }
}
