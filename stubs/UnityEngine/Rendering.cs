// Stand-in for UnityEngine's renderers, materials, shaders, lights and cameras (particle systems are in ParticleSystem.cs): they hold what is set on them and draw nothing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>The first material slot.</summary>
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }

                materials[0] = value;
            }
        }

        /// <summary>A copy of the material slots; setting it replaces them all.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(materials);
            set => materials = (Material[])value ?? Array.Empty<Material>();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>A shader by name, with the properties its materials can take. The engine knows its
    /// built-in ones; Find gives null for any other name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> builtIn = new()
        {
            ["Universal Render Pipeline/Lit"] = new[]
            {
                "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_SmoothnessTextureChannel", "_Metallic",
                "_MetallicGlossMap", "_SpecColor", "_SpecGlossMap", "_BumpScale", "_BumpMap", "_Parallax",
                "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap",
                "_Surface", "_Blend", "_AlphaClip", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha",
                "_ZWrite", "_Cull", "_ReceiveShadows", "_QueueOffset", "_MainTex", "_Color", "_GlossMapScale",
            },
            ["Standard"] = new[]
            {
                "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel",
                "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap",
                "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend",
                "_DstBlend", "_ZWrite",
            },
        };

        private static readonly Dictionary<string, Shader> loaded = new();

        private Shader(string name, string[] properties)
        {
            this.name = name;
            Properties = new HashSet<string>(properties);
        }

        internal HashSet<string> Properties { get; }

        /// <summary>The texture property Material.mainTexture stands for.</summary>
        internal string MainTextureProperty => Properties.Contains("_BaseMap") ? "_BaseMap" : "_MainTex";

        public static Shader Find(string name)
        {
            if (name is null || !builtIn.TryGetValue(name, out var properties))
            {
                return null;
            }

            if (!loaded.TryGetValue(name, out var shader) || shader == null)
            {
                shader = new Shader(name, properties) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                loaded[name] = shader;
            }

            return shader;
        }
    }

    /// <summary>A shader plus the values set for its properties, keywords, tags and passes.</summary>
    public class Material : Object
    {
        private readonly Shader shader;
        private Dictionary<string, float> floats = new();
        private Dictionary<string, Color> colors = new();
        private Dictionary<string, Texture> textures = new();
        private HashSet<string> keywords = new();
        private Dictionary<string, string> tags = new();
        private Dictionary<string, bool> passes = new();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        /// <summary>A copy of another material: same shader, name, values, keywords and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            passes = new Dictionary<string, bool>(source.passes);
            queue = source.queue;
        }

        /// <summary>The queue set on the material, else the geometry queue an opaque shader draws in.</summary>
        public int renderQueue
        {
            // When no queue is set, Unity gives the shader's own render queue; this stub always
            // gives 2000, whatever the shader.
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        public Texture mainTexture => GetTexture(shader.MainTextureProperty);

        public bool HasProperty(string name) => shader.Properties.Contains(name);

        public void SetFloat(string name, float value) => floats[name] = value;

        public void SetColor(string name, Color value) => colors[name] = value;

        /// <summary>
        /// For a property never set, Unity gives the shader's default value; this stub gives
        /// default(Color), all zeros.
        /// </summary>
        public Color GetColor(string name) => colors.TryGetValue(name, out var value) ? value : default;

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public Texture GetTexture(string name) => textures.TryGetValue(name, out var value) ? value : null;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void SetShaderPassEnabled(string passName, bool enabled) => passes[passName] = enabled;
    }

    public enum LightType
    {
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object tagged MainCamera, or null.</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }
}
