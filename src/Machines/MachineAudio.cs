using Il2CppScheduleOne.ObjectScripts;
using OpioidMod.Machines.Sound;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines;

/// <summary>A looping running sound for a machine that fades in while it works and out when it
/// stops. While it lives, the station's own looping sounds are muted so the two don't overlap;
/// Dispose puts them back.</summary>
internal sealed class MachineAudio : IDisposable
{
    private const float Loudness = 0.42f;
    /// <summary>
    /// Clips are shared per profile across every machine and never freed; HideAndDontSave keeps
    /// them alive through scene loads.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> clips = new();

    private readonly ChemistryStation station;
    private readonly Transform holder;
    private readonly AudioSource source;
    private float level;     // 0 - silent, 1 - full
    private float rescan;    // seconds until the station's sources are looked at again

    /// <summary>Station sources we mute and whether they were muted before - put back on Dispose.</summary>
    private readonly Dictionary<IntPtr, (AudioSource source, bool wasMuted)> originals = new();

    public MachineAudio(ChemistryStation station, MachineType type, Transform parent)
    {
        this.station = station;
        holder = parent;
        string profile = MachineSoundSamples.Profile(type.Id);

        // A clip that Unity has destroyed compares equal to null, so it is built again.
        if (!clips.TryGetValue(profile, out var clip) || clip == null)
        {
            var samples = MachineSoundSamples.Generate(profile);
            // Mono at 22050 Hz, not streamed.
            clip = AudioClip.Create(profile + "_working", samples.Length, 1, MachineSoundSamples.Rate, false);
            if (!clip.SetData(samples, 0))
            {
                // The half-made clip is destroyed so a failed upload leaves nothing behind.
                UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("Could not upload machine sound samples.");
            }
            clip.hideFlags = HideFlags.HideAndDontSave;
            clips[profile] = clip;
        }

        // a child object of our own, so our source is never taken for one of the station's
        var go = new GameObject("OpioidMachineAudio");
        go.transform.SetParent(parent, false);
        source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.clip = clip;
        source.volume = 0f;
        source.spatialBlend = 1f;   // fully 3D
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = 18f;
        source.dopplerLevel = 0f;
        // the game's main mixer, so the game's volume settings apply to it
        source.outputAudioMixerGroup = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance?.MainGameMixer;

        Scan();
    }

    /// <summary>Records the station's audio sources (apart from our own) and whether each was muted.</summary>
    private void Scan()
    {
        foreach (var src in station.GetComponentsInChildren<AudioSource>(true))
        {
            // Our own source and anything under the holder are skipped, so we never mute ourselves
            // or record our own objects.
            if (src == null || src.Pointer == source.Pointer || src.transform.IsChildOf(holder)) continue;
            // The first mute state seen is kept, so rescans after we muted a source don't record
            // it as originally muted.
            if (!originals.ContainsKey(src.Pointer)) originals.Add(src.Pointer, (src, src.mute));
        }
    }

    public void Tick(float dt, bool running)
    {
        if (source == null) return;

        rescan -= dt;
        // Rescanning every second picks up sources the station adds after construction.
        if (rescan <= 0f) { rescan = 1f; Scan(); }
        // mute the station's looping sources every tick, in case the game unmuted them
        foreach (var (src, _) in originals.Values)
            if (src != null && src.loop) src.mute = true;

        // silent while the station is inactive
        bool want = running && station.gameObject.activeInHierarchy;
        // fade in and out rather than switching on and off
        level = Mathf.MoveTowards(level, want ? 1f : 0f, Mathf.Max(0f, dt) * 0.6f / Loudness);
        source.volume = level * Loudness * SfxVolume.Current;
        source.pitch = Mathf.Lerp(0.82f, 1f, level);

        // The source is stopped only once the level is close to zero, so the fade-out can be
        // heard.
        if (level > 0.001f) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying) source.Stop();
    }

    public void Dispose()
    {
        if (source != null) { source.Stop(); UnityEngine.Object.Destroy(source.gameObject); }
        foreach (var (src, wasMuted) in originals.Values)
            if (src != null) src.mute = wasMuted;
        originals.Clear();
    }
}
