using System;
using System.Collections.Generic;
using UnityEngine;

namespace OpioidMod.Machines.Sound;

/// <summary>
/// The machine audio engine: a small pool of one-shot 3D voices plus named looping
/// layers, all on one child object we own and destroy. Nothing here touches the GPU,
/// and everything no-ops once the object is gone.
/// </summary>
/// <remarks>
/// Every voice is its own AudioSource rather than sharing one, because each one has a
/// moving start/stop and its own volume.
///
/// Sources are only made when a sound first needs one, not when the engine is built.
/// </remarks>
internal sealed class Sfx : IDisposable
{
    /// <summary>
    /// When the pool is full, the oldest playing voice is stolen instead of a new source being
    /// made.
    /// </summary>
    const int MaxShots = 10;

    // How long a capped sound takes to die off, so a cut never leaves an audible pop.
    const float CutFade = 0.3f;

    readonly GameObject root;
    readonly float minDistance;
    readonly float maxDistance;
    readonly Func<float> master;
    float clock;

    readonly List<Shot> shots = new();
    readonly Dictionary<string, LoopState> loops = new(StringComparer.Ordinal);
    /// <summary>
    /// Remembers the clock time before which a loop whose clip failed to resolve is not looked up
    /// again.
    /// </summary>
    readonly Dictionary<string, float> missingLoops = new(StringComparer.Ordinal);
    /// <summary>
    /// Delayed shots wait here with their due time on this engine's own clock, not game time.
    /// </summary>
    readonly List<(float At, Action Run)> pending = new();
    /// <summary>
    /// Reused between ticks so firing due shots does not allocate a new list.
    /// </summary>
    readonly List<Action> due = new();

    sealed class Shot
    {
        public AudioSource Source;
        public float Volume;
        public float Age;
        /// <summary>
        /// Infinity means the shot plays out in full and is never faded.
        /// </summary>
        public float Cut = float.PositiveInfinity;
    }

    sealed class LoopState
    {
        public AudioSource Source;
        public float Current;
        public float Target;
        public float Rate = 1f;
        public float Pitch = 1f;
    }

    public Sfx(Transform parent, string name, float minDistance, float maxDistance, Func<float> master = null)
    {
        this.minDistance = minDistance;
        this.maxDistance = maxDistance;
        // With no master supplied, the engine follows the combined game and player volume.
        this.master = master ?? (() => SfxVolume.Current);

        root = new GameObject(name);

        // Local rather than the world, so the sound moves with the machine.
        root.transform.SetParent(parent, false);
    }

    /// <summary>
    /// Unity's overloaded null check, so this turns false once the root has been destroyed.
    /// </summary>
    public bool Alive => root != null;

    AudioSource NewSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = minDistance;
        a.maxDistance = maxDistance;
        a.dopplerLevel = 0f;
        // Starts silent. Play and Tick set the real volume before anything can be heard.
        a.volume = 0f;
        a.outputAudioMixerGroup = SfxVolume.Mixer;
        return a;
    }

    /// <summary>One sound, on a pooled voice, so two at once never cut each other off.</summary>
    public void Play(ClipSet set, float volume, float pitch = 1f, float delay = 0f, float cut = float.PositiveInfinity, Vector3? at = null, float from = 0f)
    {
        // A silent shot is dropped before it can take a voice or be queued.
        if (volume <= 0f || root == null)
        {
            return;
        }

        if (delay > 0f)
        {
            // The queued call has delay 0, so it plays on the tick it falls due. It re-picks its
            // clip then, and reads the master volume at that moment.
            pending.Add((clock + delay, () => Play(set, volume, pitch, 0f, cut, at, from)));
            return;
        }

        var clip = GameClips.Pick(set);
        if (clip == null)
        {
            return;
        }

        var s = FreeShot();
        var src = s.Source;
        src.transform.localPosition = at ?? Vector3.zero;
        src.loop = false;
        src.clip = clip;
        src.pitch = pitch;
        s.Volume = volume;
        s.Age = 0f;
        s.Cut = cut;
        src.volume = volume * master();
        // An offset is only honoured inside the first 95% of the clip. For a 2 s clip, a start of
        // 1.95 s falls back to 0.
        src.time = from > 0f && from < clip.length * 0.95f ? from : 0f;
        src.Play();
    }

    Shot FreeShot()
    {
        Shot oldest = null;
        foreach (var s in shots)
        {
            // A source destroyed from outside is skipped, and its slot is never reused.
            if (s.Source == null)
            {
                continue;
            }

            if (!s.Source.isPlaying)
            {
                return s;
            }

            if (oldest == null || s.Age > oldest.Age)
            {
                oldest = s;
            }
        }

        // Oldest is null only when every slot has a destroyed source. A fresh voice is then made
        // even past MaxShots.
        if (shots.Count < MaxShots || oldest == null)
        {
            var created = new Shot { Source = NewSource("Shot") };
            shots.Add(created);
            return created;
        }

        oldest.Source.Stop();
        return oldest;
    }

    /// <summary>
    /// Holds a layer at a volume, creating it the first time. The pitch threads through
    /// the source so the motor and the boil can follow the machine's speed as well as its
    /// on/off.
    /// </summary>
    public void Loop(string key, ClipSet set, float volume, float pitch = 1f, float rate = 1f, Vector3? at = null)
    {
        if (root == null)
        {
            return;
        }

        if (!loops.TryGetValue(key, out var loop))
        {
            // A layer asked to be silent is never created. A key whose clip was missing waits out
            // its retry time.
            if (volume <= 0f || (missingLoops.TryGetValue(key, out var retryAt) && clock < retryAt))
            {
                return;
            }

            var clip = GameClips.Pick(set);
            if (clip == null)
            {
                // Retries a missing clip after 20 s of engine clock, not on every tick.
                missingLoops[key] = clock + 20f;
                return;
            }

            loop = new LoopState { Source = NewSource("Loop " + key) };
            loop.Source.clip = clip;
            loop.Source.loop = true;
            loops[key] = loop;
        }

        // The loop does not jump to this level. Tick moves it toward the target at the given rate
        // per second.
        loop.Target = Mathf.Max(0f, volume);
        // Floor on the rate, so a zero or negative rate still fades, taking at most 100 s per unit
        // of volume.
        loop.Rate = Mathf.Max(0.01f, rate);
        loop.Pitch = pitch;

        if (at.HasValue)
        {
            loop.Source.transform.localPosition = at.Value;
        }
    }

    /// <summary>Fades every layer out together, which is how a stop should open.</summary>
    public void StopLoops(float rate)
    {
        foreach (var loop in loops.Values)
        {
            loop.Target = 0f;
            loop.Rate = Mathf.Max(0.01f, rate);
        }
    }

    public void Tick(float dt)
    {
        if (root == null)
        {
            return;
        }

        clock += dt;

        if (pending.Count > 0)
        {
            // Goes backwards so RemoveAt does not skip entries. Due actions are collected first
            // because Play may add to pending while it runs.
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].At <= clock)
                {
                    due.Add(pending[i].Run);
                    pending.RemoveAt(i);
                }
            }

            for (var i = due.Count - 1; i >= 0; i--)
            {
                due[i]();
            }

            due.Clear();
        }

        var level = master();

        foreach (var s in shots)
        {
            var src = s.Source;
            if (src == null || !src.isPlaying)
            {
                continue;
            }

            s.Age += dt;
            // After the cut point the volume falls linearly to zero over CutFade. With Cut at 2 s,
            // a shot aged 2.15 s plays at half volume.
            var fade = s.Age <= s.Cut ? 1f : 1f - (s.Age - s.Cut) / CutFade;
            if (fade <= 0f)
            {
                src.Stop();
                continue;
            }

            src.volume = s.Volume * fade * level;
        }

        foreach (var loop in loops.Values)
        {
            var src = loop.Source;
            if (src == null)
            {
                continue;
            }

            // With a rate of 0.25, a layer takes 4 s to go from 0 to 1.
            loop.Current = Mathf.MoveTowards(loop.Current, loop.Target, loop.Rate * dt);
            // Only stops once the fade has nearly finished and no level is wanted. A layer still
            // rising from zero keeps playing.
            if (loop.Current <= 0.001f && loop.Target <= 0f)
            {
                loop.Current = 0f;
                if (src.isPlaying)
                {
                    src.Stop();
                }
                continue;
            }

            src.volume = loop.Current * level;
            src.pitch = loop.Pitch;

            if (!src.isPlaying)
            {
                // Clips differ in length wildly: starting them all at zero would march
                // every machine of a kind in lockstep, a metronome instead of a shop.
                var clip = src.clip;
                if (clip == null)
                {
                    continue;
                }

                // Offset at most 80% into the clip, so playback never starts right at the loop
                // seam.
                src.time = UnityEngine.Random.Range(0f, clip.length * 0.8f);
                src.Play();
            }
        }
    }

    public void Dispose()
    {
        // Cleared even when the root is already gone, so queued closures do not linger.
        pending.Clear();

        if (root == null)
        {
            return;
        }

        // Stop first: a looping layer does not stop because its GO went, and Destroy
        // alone leaves it playing for a frame.
        foreach (var loop in loops.Values)
        {
            if (loop.Source != null)
            {
                loop.Source.Stop();
            }
        }

        foreach (var s in shots)
        {
            // A capped one-shot stops now; the others are left to finish, since the
            // root is detached and only destroyed a few seconds later.
            if (s.Source != null && float.IsFinite(s.Cut))
            {
                s.Source.Stop();
            }
        }

        // Detached with its world position kept, so shots can finish where the machine stood while
        // the machine is torn down.
        root.transform.SetParent(null, true);
        UnityEngine.Object.Destroy(root, 3f);
    }
}
