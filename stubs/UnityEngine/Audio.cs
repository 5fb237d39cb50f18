// Stand-in for UnityEngine's audio: clips keep their samples, sources keep their settings and play along the unscaled clock, and nothing is heard.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loaded = 2,
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        private AudioClip()
        {
        }

        private int samples;
        private int channels;
        private int frequency;

        /// <summary>Seconds of sound.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
                loadState = AudioDataLoadState.Loaded,
            };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        /// <summary>Writes interleaved samples from the sample offset on; false when they don't fit.</summary>
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length)
            {
                return false;
            }

            ((float[])data).CopyTo(this.data, offsetSamples * channels);
            return true;
        }
    }

    /// <summary>Plays a clip along the unscaled clock: it stops by itself at the clip's end unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool started;
        private bool seekPending;
        private float startedAt;
        private float startPosition;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private float Played => startPosition + (Time.unscaledTime - startedAt) * pitch;

        public bool isPlaying => started && clip != null && (loop || Played < clip.length);

        /// <summary>The play position in seconds; set while stopped, it is where Play starts.</summary>
        public float time
        {
            get
            {
                if (!isPlaying)
                {
                    return seekPending ? startPosition : 0f;
                }

                return loop && clip.length > 0f ? Played % clip.length : Played;
            }
            set
            {
                seekPending = !isPlaying;
                startPosition = value;
                startedAt = Time.unscaledTime;
            }
        }

        /// <summary>Plays from the position set while stopped, else from the start.</summary>
        public void Play()
        {
            if (!seekPending)
            {
                startPosition = 0f;
            }

            seekPending = false;
            started = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            started = false;
            seekPending = false;
            startPosition = 0f;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The master volume of everything heard.</summary>
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
