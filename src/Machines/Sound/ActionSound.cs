using UnityEngine;

namespace OpioidMod.Machines.Sound;

/// <summary>
/// A machine's one effect action: its pitch and which named clips it plays.
/// </summary>
/// <remarks>
/// Every clip is looked up by its exact game name, and most sets have a fallback behind
/// them, so a name that no longer resolves degrades to a near neighbour rather than to
/// silence.
/// </remarks>
internal sealed class ActionSound
{
    /// <summary>
    /// An optional layer of process noise beside the motor. Null on profiles that set none.
    /// </summary>
    public ClipSet Media;
    public float MediaVolume;
    /// <summary>
    /// Zero means the machine makes no ticks.
    /// </summary>
    public float TicksPerSecond;

    public static ActionSound For(string machineId)
    {
        // Ids are first mapped through MachineSoundSamples.Profile, so several machine ids can
        // share one profile.
        switch (MachineSoundSamples.Profile(machineId))
        {
            case "opioidmod_botanicalprocessor":
                return new ActionSound { Media = Clips.Stirring, MediaVolume = 0.6f };
            case "opioidmod_finishingstation":
                return new ActionSound { Pitch = 1.25f, Media = Clips.Fan, MediaVolume = 0.25f, MediaPitch = 1.1f };
            case "opioidmod_industrialrefinery":
                return new ActionSound { Pitch = 0.85f, Media = Clips.PowderPour, MediaVolume = 0.7f, MediaPitch = 0.7f };
            case "opioidmod_pharmamixer":
                return new ActionSound
                {
                    Start = Clips.MixerStart, Loop = Clips.MixerLoop, Stop = Clips.MixerStop,
                    StartVolume = 0.4f, LoopVolume = 0.3f, StopVolume = 0.45f,
                    Pitch = 1.1f,
                    Media = Clips.PowderPour, MediaVolume = 0.7f, MediaPitch = 0.9f
                };
            case "opioidmod_tabletpress1":
                return new ActionSound { Pitch = 1.05f, TicksPerSecond = 5f };
            case "opioidmod_combinationmachine":
                return new ActionSound { Media = Clips.PowderPour, MediaVolume = 0.7f, MediaPitch = 0.85f };
            case "opioidmod_industriallab":
                return new ActionSound { Pitch = 0.95f, Media = Clips.Stirring, MediaVolume = 0.55f, MediaPitch = 0.9f };
            default:
                // Unknown machines get the default motor start, loop and stop sounds at unit
                // pitch.
                return new ActionSound();
        }
    }

    /// <summary>
    /// These defaults apply to every profile that does not override them, giving the plain motor
    /// sound set.
    /// </summary>
    public ClipSet Start = Clips.MotorStart;
    public ClipSet Loop = Clips.MotorLoop;
    public ClipSet Stop = Clips.MotorStop;
    public float StartVolume = 0.4f;
    public float LoopVolume = 0.8f;
    public float StopVolume = 0.25f;
    public float Pitch = 1f;
    public float MediaPitch = 1f;
}
