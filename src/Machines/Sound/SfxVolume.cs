using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;

namespace OpioidMod.Machines.Sound;

/// <summary>
/// How loud the machine sound layers are. The player settles on this once with the
/// MachineSoundVolume value (0-2, default 1.0).
/// </summary>
/// <remarks>
/// The floor is the game's own SFX volume (Settings &gt; Audio &gt; SFX, 0-2). Our mixer
/// group is routed under Main Game &gt; SFX, so the game multiplies its whole channel by
/// that value before it reaches the speakers: 2.0 doubles every output by 6 dB, 0.5
/// halves them by 6 dB, and 0 silences everything even though this settings file still
/// reports 1.0. Tracking it keeps the machine audio in the same loudness as everything
/// around it when that slider moves, instead of shouting over the furnace. We still do
/// our own distance falloff on top, because the SFX channel knows nothing about where a
/// machine sits in the map.
/// </remarks>
internal static class SfxVolume
{
    /// <summary>
    /// Machine layers use the game's SFX level times the player's own setting. With SFX at 0.5 and
    /// MachineSoundVolume at 1.5, the result is 0.75.
    /// </summary>
    public static float Current
    {
        get { Refresh(); return fx * mine; }
    }

    /// <summary>
    /// The game's SFX slider on its own, for sounds that exist in the real game (a press
    /// or a cash drop) rather than machine mood, so they stay exactly as loud as the
    /// game's own and our slider cannot change them.
    /// </summary>
    public static float Fx
    {
        get { Refresh(); return fx; }
    }

    /// <summary>
    /// Starts at -1 so the first read happens on the first access, whatever the frame count is.
    /// </summary>
    static int frame = -1;

    static void Refresh()
    {
        // Both values are read at most once per frame, however many voices ask for them.
        if (Time.frameCount != frame)
        {
            frame = Time.frameCount;
            Read();
        }
    }

    static float fx = 1f;
    static float mine = 1f;

    /// <summary>
    /// Every machine sounds through the game's own SFX channel so it picks up its 3D
    /// spatialiser and reverb zones, and does not keep playing when the player pauses to
    /// the desktop. Null until the audio manager exists.
    /// </summary>
    public static AudioMixerGroup Mixer
    {
        get
        {
            try
            {
                // The singleton getter can throw while the game is loading or unloading. A throw
                // is treated like a null manager.
                return Singleton<AudioManager>.Instance?.MainGameMixer;
            }
            catch { return null; }
        }
    }

    static bool logged;

    static void Read()
    {
        // Reset before the read, so a missing manager or a failed call falls back to full volume
        // instead of keeping last frame's value.
        fx = 1f;
        try
        {
            var audio = Singleton<AudioManager>.Instance;
            if (audio != null)
            {
                fx = audio.GetVolume(EAudioType.SFX, true);
            }
        }
        catch { }

        // A NaN, infinite or negative reading from the game is treated as 1 so it cannot poison
        // every volume multiply.
        if (!float.IsFinite(fx) || fx < 0f)
        {
            fx = 1f;
        }

        // Clamped to 0-2 with 1 as the default, as the summary describes.
        mine = Cfg.Number("MachineSoundVolume", 1f, 0f, 2f);

        // Logs only once per session. Later changes to either slider are applied but not logged.
        if (!logged)
        {
            logged = true;
            Log.Msg($"Machine sounds: game FX volume {fx:0.##}, MachineSoundVolume {mine:0.##}.");
        }
    }
}
