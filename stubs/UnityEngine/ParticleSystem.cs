// Stand-in for UnityEngine.ParticleSystem and its modules, Gradient, AnimationCurve and LODGroup: they hold their settings and draw nothing.
namespace UnityEngine
{
    /// <summary>
    /// Each module is a small struct that holds a reference either to the system, for emission, or
    /// to the system's one shared Settings object, for all other modules. Because of that, setting
    /// a property on a fresh module copy, such as system.main.loop = false, changes the system
    /// itself.
    /// </summary>
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Colour and alpha keys over 0 to 1; Evaluate blends between them.</summary>
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = { new(Color.white, 0f), new(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new(1f, 0f), new(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }

        public Color Evaluate(float time)
        {
            var c = Blend(colorKeys.Select(k => (k.time, new Vector4(k.color.r, k.color.g, k.color.b, 0f))).ToArray(), time);
            var a = Blend(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time);
            return new Color(c.x, c.y, c.z, a.x);
        }

        private static Vector4 Blend((float Time, Vector4 Value)[] keys, float time)
        {
            var sorted = keys.OrderBy(k => k.Time).ToArray();
            if (time <= sorted[0].Time)
            {
                return sorted[0].Value;
            }

            for (int i = 1; i < sorted.Length; i++)
            {
                if (time <= sorted[i].Time)
                {
                    float t = (time - sorted[i - 1].Time) / Mathf.Max(1e-6f, sorted[i].Time - sorted[i - 1].Time);
                    var (a, b) = (sorted[i - 1].Value, sorted[i].Value);
                    return new Vector4(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.z, b.z, t), Mathf.Lerp(a.w, b.w, t));
                }
            }

            return sorted[^1].Value;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>A curve through keyframes, evaluated with straight lines between them.</summary>
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys.OrderBy(k => k.time).ToArray();
        }

        public Keyframe[] keys { get; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Unity evaluates between keys with Hermite tangents, so two keys built with
        /// Keyframe(time, value) have zero tangents and ease in and out. This stub joins them with
        /// a straight line, so it matches Unity only for curves such as those made by Linear.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }

            if (time <= keys[0].time)
            {
                return keys[0].value;
            }

            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    float t = (time - keys[i - 1].time) / Mathf.Max(1e-6f, keys[i].time - keys[i - 1].time);
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, t);
                }
            }

            return keys[^1].value;
        }
    }

    /// <summary>Switches a model between its levels of detail; the stand-in keeps only whether it is on.</summary>
    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Holds its settings (in modules that write through to the system, as Unity's do) and whether
    /// it plays; emits nothing. As in Unity, a system comes with its ParticleSystemRenderer: here
    /// the renderer is added the first time one of the system's modules is reached.
    /// </summary>
    public sealed class ParticleSystem : Component
    {
        private MinMaxCurve rate = new(10f);
        private readonly Settings settings = new();

        /// <summary>
        /// Play only sets this flag, and it starts false whatever playOnAwake holds. Unity instead
        /// starts a system playing when its object wakes if playOnAwake is set.
        /// </summary>
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Unlike the other modules, reaching emission does not add a ParticleSystemRenderer. In
        /// Unity the renderer exists from the moment the system is added.
        /// </summary>
        public EmissionModule emission => new(this);
        public MainModule main => new(WithRenderer().settings);
        public ShapeModule shape => new(WithRenderer().settings);
        public SizeOverLifetimeModule sizeOverLifetime => new(WithRenderer().settings);
        public ColorOverLifetimeModule colorOverLifetime => new(WithRenderer().settings);

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        private ParticleSystem WithRenderer()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }

            return this;
        }

        private sealed class Settings
        {
            public bool Loop = true;
            public bool PlayOnAwake = true;
            public MinMaxCurve StartLifetime = new(5f);
            public MinMaxCurve StartSpeed = new(5f);
            public MinMaxCurve StartSize = new(1f);
            public MinMaxCurve StartRotation = new(0f);
            public MinMaxGradient StartColor = new(Color.white);
            public MinMaxCurve GravityModifier = new(0f);
            public ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            public int MaxParticles = 1000;
            public ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            public float Angle = 25f;
            public float Radius = 1f;
            public bool SizeEnabled;
            public MinMaxCurve Size = new(1f);
            public bool ColorEnabled;
            public MinMaxGradient Colour = new(UnityEngine.Color.white);
        }

        public readonly struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime
            {
                get => system.rate;
                set => system.rate = value;
            }
        }

        public readonly struct MainModule
        {
            private readonly Settings s;

            internal MainModule(object settings)
            {
                s = (Settings)settings;
            }

            public bool loop { get => s.Loop; set => s.Loop = value; }
            public bool playOnAwake { get => s.PlayOnAwake; set => s.PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.StartLifetime; set => s.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.StartSpeed; set => s.StartSpeed = value; }
            public MinMaxCurve startSize { get => s.StartSize; set => s.StartSize = value; }
            public MinMaxCurve startRotation { get => s.StartRotation; set => s.StartRotation = value; }
            public MinMaxGradient startColor { get => s.StartColor; set => s.StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.GravityModifier; set => s.GravityModifier = value; }
            public ParticleSystemScalingMode scalingMode { get => s.ScalingMode; set => s.ScalingMode = value; }
            public int maxParticles { get => s.MaxParticles; set => s.MaxParticles = value; }
        }

        public readonly struct ShapeModule
        {
            private readonly Settings s;

            internal ShapeModule(object settings)
            {
                s = (Settings)settings;
            }

            public ParticleSystemShapeType shapeType { get => s.ShapeType; set => s.ShapeType = value; }
            public float angle { get => s.Angle; set => s.Angle = value; }
            public float radius { get => s.Radius; set => s.Radius = value; }
        }

        public readonly struct SizeOverLifetimeModule
        {
            private readonly Settings s;

            internal SizeOverLifetimeModule(object settings)
            {
                s = (Settings)settings;
            }

            public bool enabled { get => s.SizeEnabled; set => s.SizeEnabled = value; }
            public MinMaxCurve size { get => s.Size; set => s.Size = value; }
        }

        public readonly struct ColorOverLifetimeModule
        {
            private readonly Settings s;

            internal ColorOverLifetimeModule(object settings)
            {
                s = (Settings)settings;
            }

            public bool enabled { get => s.ColorEnabled; set => s.ColorEnabled = value; }
            public MinMaxGradient color { get => s.Colour; set => s.Colour = value; }
        }

        /// <summary>A constant, a range between two constants, or a curve scaled by a multiplier.</summary>
        public readonly struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
                curve = null;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                constant = max;
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constant = multiplier;
                constantMin = multiplier;
                constantMax = multiplier;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            public float constant { get; }
            public float constantMin { get; }
            public float constantMax { get; }
            public AnimationCurve curve { get; }
            public float curveMultiplier { get; }
        }

        /// <summary>A colour or a gradient.</summary>
        public readonly struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = UnityEngine.Color.white;
                this.gradient = gradient;
            }

            public Color color { get; }
            public Gradient gradient { get; }
        }
    }
}
