using UnityEngine;

namespace OpioidMod.Effects;

/// <summary>Audio effects: muffled hearing through a low-pass filter on the listener, and a looping
/// breathing sound. Both acquire their components lazily, only once they are wanted.</summary>
internal static class FxAudio
{
    private static float cutoff = 22000f;
    private static AudioLowPassFilter? filter;
    private static bool filterFailed;
    private static GameObject? breathObject;
    private static AudioSource? breath;
    private static float breathVolume;
    private static bool breathFailed;

    /// <summary>Ease the hearing towards its cutoff (22 kHz is no filter). The filter is only attached
    /// once a lower cutoff is wanted, and is disabled again once it has opened back up.</summary>
    public static void SetLowPass(float target, Il2CppScheduleOne.PlayerScripts.PlayerCamera? cam)
    {
        // 22 kHz means open, and 21.5 kHz or more counts as wanting no filter. For example, a
        // target of 300 is raised to 500.
        target = Mathf.Clamp(target, 500f, 22000f);
        if (filter == null)
        {
            // Without a filter nothing has been eased yet, so easing starts from open. Nothing is
            // attached merely to stay open, and nothing is retried after a failure.
            cutoff = 22000f;
            if (target >= 21500f || filterFailed || !Attach(cam))
            {
                return;
            }
        }
        // The frame delta is capped so that a long hitch cannot jump the cutoff in one step.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        // Frame-rate-independent easing at rate 3 per second. At 60 fps each frame closes about
        // 4.9% of the gap.
        cutoff = Mathf.Lerp(cutoff, target, 1f - Mathf.Exp(-3f * dt));
        // Near open, the cutoff snaps to 22 kHz and the filter is switched off instead of being
        // eased forever.
        if (target >= 21500f && cutoff > 21000f)
        {
            cutoff = 22000f;
            if (filter!.enabled)
            {
                filter.enabled = false;
            }
            return;
        }
        filter!.cutoffFrequency = cutoff;
        if (!filter.enabled)
        {
            filter.enabled = true;
        }
    }

    /// <summary>Fade the breathing towards <paramref name="volume"/> (0 stops it). The source only
    /// exists once breathing has been wanted.</summary>
    public static void SetBreathing(float volume)
    {
        // A volume of zero never builds the source.
        if (volume <= 0f && breath == null)
        {
            return;
        }
        if (breath == null && !breathFailed)
        {
            BuildBreathing();
        }
        if (breath == null)
        {
            return;
        }
        // Fades at 0.5 per second, so going from silent to full takes 2 seconds.
        breathVolume = Mathf.MoveTowards(breathVolume, Mathf.Clamp01(volume), Time.deltaTime * 0.5f);
        breath.volume = breathVolume;
        if (breathVolume > 0.001f)
        {
            if (!breath.isPlaying)
            {
                breath.Play();
            }
        }
        else if (breath.isPlaying)
        {
            breath.Stop();
        }
    }

    /// <summary>True when neither the breathing nor the muffled hearing is active.</summary>
    public static bool Quiet
    {
        get
        {
            try
            {
                bool breathing = breath != null && (breath.isPlaying || breathVolume > 0f);
                bool hearing = filter != null && filter.enabled;
                return !breathing && !hearing;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>Eases both effects back off.</summary>
    public static void FadeOut()
    {
        SetLowPass(22000f, null);
        SetBreathing(0f);
    }

    /// <summary>Forgets the filter and silences the breathing.</summary>
    public static void Reset()
    {
        // Only the reference is dropped. Because the component is only disabled, a later
        // SetLowPass attaches a new filter.
        cutoff = 22000f;
        try
        {
            if (filter != null)
            {
                filter.enabled = false;
            }
        }
        catch
        {
        }
        filter = null;
        breathVolume = 0f;
        try
        {
            if (breath != null)
            {
                breath.volume = 0f;
                breath.Stop();
            }
        }
        catch
        {
        }
    }

    /// <summary>Adds the filter, disabled, to the player camera's listener, or else to any listener
    /// in the scene.</summary>
    private static bool Attach(Il2CppScheduleOne.PlayerScripts.PlayerCamera? cam)
    {
        try
        {
            AudioListener? listener = null;
            if (cam != null && cam.Camera != null)
            {
                listener = cam.Camera.GetComponent<AudioListener>();
            }
            listener ??= UnityEngine.Object.FindObjectOfType<AudioListener>();
            if (listener == null)
            {
                return false;
            }
            filter = listener.gameObject.AddComponent<AudioLowPassFilter>();
            filter.lowpassResonanceQ = 1f;
            filter.cutoffFrequency = 22000f;
            filter.enabled = false;
            return true;
        }
        catch (Exception e)
        {
            filterFailed = true;
            Log.Warning("Muffled sound is off: " + e.Message);
            return false;
        }
    }

    private static void BuildBreathing()
    {
        try
        {
            breathObject = new GameObject("OpioidMod_Breathing");
            UnityEngine.Object.DontDestroyOnLoad(breathObject);
            breath = breathObject.AddComponent<AudioSource>();
            breath.clip = MakeBreathClip();
            breath.loop = true;
            breath.playOnAwake = false;
            breath.spatialBlend = 0f;
            breath.volume = 0f;
            try
            {
                UnityEngine.Audio.AudioMixerGroup? group = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance?.MainGameMixer;
                if (group != null)
                {
                    breath.outputAudioMixerGroup = group;
                }
            }
            catch
            {
            }
        }
        catch (Exception e)
        {
            breathFailed = true;
            breath = null;
            Log.Warning("Breathing sound is off: " + e.Message);
        }
    }

    /// <summary>A breathing loop: noise run through two low-pass stages, shaped by two breath
    /// envelopes and normalised.</summary>
    private static AudioClip MakeBreathClip()
    {
        const int rate = 22050;
        // 6.4 seconds is 141120 samples at 22050 Hz.
        const int count = rate * 32 / 5; // 6.4s
        float[] data = new float[count];
        // The fixed seed makes the clip identical every time it is built.
        System.Random rng = new(20260);
        float c1 = 0f, c2 = 0f, peak = 0f;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)rate;
            float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
            // The higher coefficient over the first 1.6 s lets more high noise through, which
            // makes the inhale brighter than the exhale.
            float a = t < 1.6f ? 0.16f : 0.09f;
            c1 += a * (noise - c1);
            c2 += a * (c1 - c2);
            // The inhale covers 0 to 1.5 s at 0.7 strength and the exhale covers 1.8 to 4.0 s.
            // Everything else is silence until the loop point at 6.4 s.
            float env = 0f;
            if (t < 1.5f)
            {
                float s = Mathf.Sin(Mathf.PI * t / 1.5f);
                env = 0.7f * s * s;
            }
            else if (t >= 1.8f && t < 4.0f)
            {
                float head = Mathf.Sin(Mathf.PI * (t - 1.8f) / 2.2f);
                env = head * head;
            }
            float v = c2 * env;
            data[i] = v;
            peak = Mathf.Max(peak, Mathf.Abs(v));
        }
        // Normalises the loudest sample to 0.6. An all-silent clip keeps a gain of 1.
        float gain = peak > 1e-5f ? 0.6f / peak : 1f;
        for (int i = 0; i < count; i++)
        {
            data[i] *= gain;
        }
        AudioClip clip = AudioClip.Create("opioidmod_breathing", count, 1, rate, false);
        clip.SetData(data, 0);
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }
}
