using System.Collections.Generic;
using OpioidMod.Machines.Sound;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.VoiceOver;

namespace OpioidMod.Systems;

/// <summary>The sound of giving Narcan. A spray, then a sniff when the player takes it themselves, or a cough and a
/// moment later a tired sigh from the one brought round.</summary>
internal static class NarcanSounds
{
    private static Sfx sfx;
    private static bool warned;

    private static readonly ClipSet Spray = ClipSet.Any("Spray 1", "Spray 2", "Spray 3");
    private static readonly ClipSet Sniff = ClipSet.One("Snort 1", "Snort");

    /// <summary>Where the spray is held in view.</summary>
    private static readonly UnityEngine.Vector3 Hand = new(0.2f, -0.2f, 0.42f);
    /// <summary>
    /// Offset from the camera to just below and in front of the eyes, where the sniff is played.
    /// </summary>
    private static readonly UnityEngine.Vector3 Nose = new(0f, -0.06f, 0.08f);

    private static readonly List<(float Time, System.Action Action)> later = new();

    public static void Tick()
    {
        try
        {
            if (sfx != null) sfx.Tick(UnityEngine.Time.deltaTime);
            // Runs backwards so RemoveAt doesn't shift entries still to be checked, including ones
            // a callback may add.
            for (var i = later.Count - 1; i >= 0; i--)
                if (later[i].Time <= UnityEngine.Time.time)
                {
                    var then = later[i].Action;
                    later.RemoveAt(i);
                    then();
                }
        }
        catch (System.Exception e)
        {
            // Pending sounds are dropped so a failing callback isn't retried every frame.
            later.Clear();
            Warn(e); // a clip that won't play must not take the revive with it
        }
    }

    /// <summary>The player's own dose — the spray at the nose, then the sniff.</summary>
    public static void Self()
    {
        Attempt(() =>
        {
            var player = Player();
            // The player's spray sound is pitched slightly at random so repeated uses don't sound
            // identical.
            player?.Play(Spray, 0.65f, UnityEngine.Random.Range(0.97f, 1.04f), 0f, float.PositiveInfinity, Nose, 0f);
            if (player == null) return;
            player.Play(Sniff, 1f, 1.1f, 0.18f, 0.45f, Nose, 0.2f);
        });
    }

    public static void Revive(NPC npc)
    {
        // The spray, then a cough from the one being brought round and, a moment later, a tired sigh.
        Attempt(() =>
        {
            Player()?.Play(Spray, 0.65f, UnityEngine.Random.Range(0.97f, 1.04f), 0f, float.PositiveInfinity, Hand, 0f);
            Voice(npc, EVOLineType.Cough, 0.7f, 1f);
            Voice(npc, EVOLineType.Tired, 2.1f, 0.8f);
        });
    }

    private static void Voice(NPC npc, EVOLineType line, float delay, float volume) =>
        later.Add((UnityEngine.Time.time + delay, () =>
        {
            // The NPC may have been destroyed during the delay.
            if (npc == null || npc.WasCollected) return;
            var voice = npc.VoiceOverEmitter;
            if (voice != null) voice.Play(line, volume);
        }));

    private static Sfx Player()
    {
        if (sfx != null && sfx.Alive) return sfx;
        sfx = null;
        var camera = UnityEngine.Camera.main;
        if (camera == null) return null;
        // Bound to the main camera; it is rebuilt when that camera's sound object dies, for
        // example after a scene change.
        return sfx = new Sfx(camera.transform, "OpioidMod_NarcanSounds", 1f, 10f, () => SfxVolume.Fx);
    }

    private static void Attempt(System.Action play)
    {
        try { play(); } catch (System.Exception e) { Warn(e); }
    }

    private static void Warn(System.Exception e)
    {
        if (warned) return;
        warned = true;
        Log.Warning($"Narcan sounds: {e.Message}");
    }
}
