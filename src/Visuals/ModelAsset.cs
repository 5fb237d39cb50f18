/*
 * Builds models from resources embedded in the assembly and hands them out through a static cache
 * keyed by model name. Get runs Load once per name: Load reads the JSON manifest, turns each
 * listed part into a Mesh with ReadMesh, collects the optional anchors, and decodes three PNG
 * textures into one shared Material. Any exception during loading is logged, and null is cached
 * for that name, so later Get calls return null without retrying. Instantiate and InstantiatePart
 * then create GameObjects that all reference the same meshes and material, so editing either one
 * changes every copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using Resources = UnityEngine.Resources;

namespace OpioidMod.Visuals;

/// <summary>
/// A model loaded off the embedded resources: the manifest names the parts and anchors, the `.omsh`
/// files hold the meshes, and the PNG textures make one material (plus a normal map and mask) every
/// part shares. Assets are cached by name, failed loads included.
/// </summary>
internal sealed class ModelAsset
{
    /// <summary>
    /// Holds a null value for a name whose load failed, so the failure is logged only once.
    /// </summary>
    private static readonly Dictionary<string, ModelAsset> cache = new();
    private const string Prefix = "OpioidMod.models.";

    public readonly string Name;
    public readonly Material Material;
    /// <summary>
    /// Kept in manifest order, and names are not checked for uniqueness. With duplicate names,
    /// PartMesh finds the first match, while Instantiate's dictionary keeps the last one.
    /// </summary>
    private readonly List<(string name, Mesh mesh, Vector3 position)> parts;
    /// <summary>
    /// Normals are stored already normalized by Load.
    /// </summary>
    private readonly Dictionary<string, (Vector3 position, Vector3 normal)> anchors;

    private ModelAsset(string name, Material material,
        List<(string, Mesh, Vector3)> parts, Dictionary<string, (Vector3, Vector3)> anchors)
    {
        Name = name;
        Material = material;
        this.parts = parts;
        this.anchors = anchors;
    }

    /// <summary>A spot in the model's own space with the outward direction of the surface there.</summary>
    public bool TryAnchor(string anchor, out Vector3 position, out Vector3 normal)
    {
        if (anchors.TryGetValue(anchor, out var found))
        {
            position = found.position;
            normal = found.normal;
            return true;
        }
        // The fallback values give callers that ignore the result a usable pose: the model origin,
        // facing local +Z.
        position = Vector3.zero;
        normal = Vector3.forward;
        Log.Warning($"Model {Name}: no anchor \"{anchor}\".");
        return false;
    }

    public static ModelAsset Get(string name)
    {
        // A cached null is returned here as well, so callers of Get must handle a null asset.
        if (cache.TryGetValue(name, out ModelAsset cached)) return cached;
        ModelAsset asset = null;
        try
        {
            asset = Load(name);
            Log.Msg($"Model {name}: {asset.parts.Count} parts loaded.");
        }
        catch (Exception e)
        {
            Log.Warning($"Model {name} failed to load: {e.Message}");
        }
        // This runs on success and on failure alike.
        cache[name] = asset;
        return asset;
    }

    /// <summary>Every part as a child of <paramref name="parent"/>, by name.</summary>
    public Dictionary<string, Transform> Instantiate(Transform parent)
    {
        var made = new Dictionary<string, Transform>();
        foreach ((string partName, Mesh mesh, Vector3 position) in parts)
        {
            // Each part gets the manifest offset but no rotation or scale. It shares the cached
            // mesh and material rather than copying them.
            GameObject part = new(partName);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = Material;
            // If two parts share a name, the later one replaces the earlier entry, although both
            // objects are still created.
            made[partName] = part.transform;
        }
        return made;
    }

    /// <summary>One part's mesh by name, or null.</summary>
    public Mesh PartMesh(string partName)
    {
        foreach ((string name, Mesh mesh, _) in parts)
            if (name == partName) return mesh;
        return null;
    }

    /// <summary>One part as its own object under <paramref name="parent"/>.</summary>
    public Transform InstantiatePart(string partName, Transform parent)
    {
        // Unlike Instantiate, this leaves the part at its parent's origin and does not apply the
        // manifest offset.
        foreach ((string name, Mesh mesh, _) in parts)
        {
            if (name != partName) continue;
            GameObject part = new(partName);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = Material;
            return part.transform;
        }
        Log.Warning($"Model {Name}: no part \"{partName}\".");
        return null;
    }

    private static ModelAsset Load(string name)
    {
        // Missing properties such as "parts", "textures" or a position throw here or below, and
        // Get catches the exception. The "anchors" block is the only optional one.
        using var doc = System.Text.Json.JsonDocument.Parse(Resource(name, "manifest.json"));
        System.Text.Json.JsonElement root = doc.RootElement;

        var parts = new List<(string, Mesh, Vector3)>();
        foreach (var entry in root.GetProperty("parts").EnumerateArray())
        {
            string partName = entry.GetProperty("name").GetString();
            System.Text.Json.JsonElement position = entry.GetProperty("position");
            var offset = new Vector3(position[0].GetSingle(), position[1].GetSingle(), position[2].GetSingle());
            // All parts of one model share the same readability choice from Mergeable.
            Mesh mesh = ReadMesh(Resource(name, entry.GetProperty("mesh").GetString()), $"OpioidMod_{name}_{partName}", Mergeable(name));
            parts.Add((partName, mesh, offset));
        }

        var anchors = new Dictionary<string, (Vector3, Vector3)>();
        if (root.TryGetProperty("anchors", out System.Text.Json.JsonElement anchorsJson))
            foreach (System.Text.Json.JsonProperty anchor in anchorsJson.EnumerateObject())
            {
                var position = anchor.Value.GetProperty("position");
                var normalJson = anchor.Value.GetProperty("normal");
                anchors[anchor.Name] = (
                    new Vector3(position[0].GetSingle(), position[1].GetSingle(), position[2].GetSingle()),
                    new Vector3(normalJson[0].GetSingle(), normalJson[1].GetSingle(), normalJson[2].GetSingle()).normalized);
            }

        var textures = root.GetProperty("textures");
        // The albedo is sampled as sRGB and without alpha, so it ends up RGB24. The normal map and
        // mask are linear and keep alpha, and only the normal map is repacked.
        Texture2D albedo = ReadTexture(Resource(name, textures.GetProperty("albedo").GetString()), false, $"{name}_albedo", alpha: false, normalMap: false);
        Texture2D normal = ReadTexture(Resource(name, textures.GetProperty("normal").GetString()), true, $"{name}_normal", alpha: true, normalMap: true);
        Texture2D mask = ReadTexture(Resource(name, textures.GetProperty("mask").GetString()), true, $"{name}_mask");
        return new ModelAsset(name, MakeMaterial(name, albedo, normal, mask), parts, anchors);
    }

    /// <summary>The embedded file for <paramref name="model"/>; names are matched however the
    /// compiler spelled the folder separator.</summary>
    private static byte[] Resource(string model, string file)
    {
        // For example, model "pump" and file "manifest.json" look for
        // "OpioidMod.models.pump/manifest.json", matched case-insensitively after any backslashes
        // become slashes.
        string wanted = Prefix + model + "/" + file;
        System.Reflection.Assembly assembly = typeof(ModelAsset).Assembly;
        foreach (string candidate in assembly.GetManifestResourceNames())
            if (candidate.Replace('\\', '/').Equals(wanted, StringComparison.OrdinalIgnoreCase))
            {
                using var stream = assembly.GetManifestResourceStream(candidate);
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        // This exception is caught by Get, like every other load failure.
        throw new FileNotFoundException($"embedded {wanted} not found");
    }

    /// <summary>Whether a model's meshes stay readable on the CPU after upload.</summary>
    private static bool Mergeable(string model)
        => model.StartsWith("drug_") || model == "opioid_items";

    // ---- mesh -------------------------------------------------------------------------------

    private static Mesh ReadMesh(byte[] data, string meshName, bool keepReadable)
    {
        // The layout is a 4-char magic and uint32 version, vertex count and index count, followed
        // by every position, then normals, tangents (4 floats), UVs, and uint32 indices. With 100
        // vertices and 300 indices, that is a 16-byte header, 4800 bytes of vertex data and 1200
        // bytes of indices.
        using var stream = new MemoryStream(data);
        using var reader = new BinaryReader(stream);
        if (new string(reader.ReadChars(4)) != "OMSH")
            throw new InvalidDataException($"{meshName}: not an .omsh file");
        uint version = reader.ReadUInt32();
        if (version != 1) throw new InvalidDataException($"{meshName}: .omsh version {version}");
        // The counts are cast to int without a range check. A truncated file makes BinaryReader
        // throw EndOfStreamException.
        int vertexCount = (int)reader.ReadUInt32();
        int indexCount = (int)reader.ReadUInt32();

        Vector3[] vertices = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        Vector3[] normals = new Vector3[vertexCount];
        for (int i = 0; i < vertexCount; i++) normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        Vector4[] tangents = new Vector4[vertexCount];
        for (int i = 0; i < vertexCount; i++) tangents[i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        Vector2[] uvs = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++) uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        int[] indices = new int[indexCount];
        for (int i = 0; i < indexCount; i++) indices[i] = (int)reader.ReadUInt32();

        var mesh = new Mesh
        {
            name = meshName,
            // large meshes need 32-bit indices.
            indexFormat = vertexCount > 65000 ? Rendering.IndexFormat.UInt32 : Rendering.IndexFormat.UInt16,
            vertices = new Il2CppStructArray<Vector3>(vertices),
            normals = new Il2CppStructArray<Vector3>(normals),
            tangents = new Il2CppStructArray<Vector4>(tangents),
            uv = new Il2CppStructArray<Vector2>(uvs),
            triangles = new Il2CppStructArray<int>(indices),
        };
        // Bounds are computed before the upload, while the vertex data is still on the CPU side.
        mesh.RecalculateBounds();
        // The CPU copy is released unless the caller asked to keep the mesh readable.
        mesh.UploadMeshData(markNoLongerReadable: !keepReadable);
        // This stops Unity's unused-asset sweep from freeing the mesh while only the cache refers
        // to it.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    private static Texture2D ReadTexture(byte[] data, bool linear, string textureName,
        bool alpha = true, bool normalMap = false)
    {
        // LoadImage resizes this 2x2 placeholder to the PNG's real size. Its pixels are only a
        // source for the copy below.
        var image = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false, linear);
        if (!ImageConversion.LoadImage(image, new Il2CppStructArray<byte>(data), markNonReadable: false))
            throw new InvalidDataException($"{textureName}: image didn't decode");

        // Copied into a texture with mips, then block-compressed. The normal map is rearranged
        // into the DXT5nm layout first.
        var texture = new Texture2D(image.width, image.height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, mipChain: true, linear);
        texture.name = "OpioidMod_" + textureName;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The pixels are copied so that the new texture can carry a mip chain, which the decoded
        // image lacks.
        Il2CppStructArray<Color32> pixels = image.GetPixels32();
        if (normalMap) pixels = Dxt5nm(pixels);
        texture.SetPixels32(pixels);
        // The first Apply builds the mips and keeps the pixels readable, so Compress still has
        // data to work on.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        try { texture.Compress(highQuality: false); }
        catch (Exception e) { Log.Warning($"{textureName}: couldn't compress, keeping it uncompressed ({e.Message})."); }
        // Only this second Apply releases the CPU copy, after compression has either succeeded or
        // been skipped.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        // The temporary decode target is no longer needed once its pixels have been copied.
        UnityEngine.Object.Destroy(image);
        return texture;
    }

    /// <summary>
    /// The array is rewritten in place. Red becomes 255, green goes into both G and B, and the
    /// original red moves to alpha. For example, (10, 200, 30, 255) becomes (255, 200, 200, 10).
    /// </summary>
    private static Il2CppStructArray<Color32> Dxt5nm(Color32[] pixels)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 c = pixels[i];
            pixels[i] = new Color32(255, c.g, c.g, c.r);
        }
        return new Il2CppStructArray<Color32>(pixels);
    }

    /// <summary>A material copied from one of the game's own station materials when one is loaded,
    /// otherwise built on URP/Lit, with the common map and value properties filled in wherever the
    /// shader has them; unknown ones are skipped.</summary>
    private static Material MakeMaterial(string name, Texture2D albedo, Texture2D normal, Texture2D mask)
    {
        // The first loaded material with either name wins, and the scan covers every Material in
        // memory, including inactive ones.
        Material template = null;
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            if (material != null && (material.name == "mixing station main mat" || material.name == "brick press main mat"))
            {
                template = material;
                break;
            }

        // The template is copied, so the game's own material is not modified.
        var m = template != null ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
        Log.Msg($"Model {name}: material from {(template != null ? template.name : "URP/Lit")}.");
        m.name = "OpioidMod_" + name;
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Both the URP and the built-in property names are set, so the textures apply whichever
        // naming the chosen shader uses.
        SetTexture(m, "_BaseMap", albedo);
        SetTexture(m, "_MainTex", albedo);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);

        SetTexture(m, "_BumpMap", normal);
        SetFloat(m, "_BumpScale", 1f);
        m.EnableKeyword("_NORMALMAP");

        // The one mask texture feeds both the metallic/smoothness slot and the occlusion slot.
        SetTexture(m, "_MetallicGlossMap", mask);
        SetFloat(m, "_Metallic", 1f);
        SetFloat(m, "_Smoothness", 1f);
        SetFloat(m, "_GlossMapScale", 1f);
        SetFloat(m, "_SmoothnessTextureChannel", 0f);
        m.EnableKeyword("_METALLICSPECGLOSSMAP");

        SetTexture(m, "_OcclusionMap", mask);
        SetFloat(m, "_OcclusionStrength", 1f);
        m.EnableKeyword("_OCCLUSIONMAP");

        // Emission is cleared, so nothing inherited from the template lights up the model.
        SetTexture(m, "_EmissionMap", null);
        m.DisableKeyword("_EMISSION");

        return m;
    }

    /// <summary>
    /// Properties the shader lacks are skipped silently rather than raising an error.
    /// </summary>
    private static void SetTexture(Material material, string property, Texture texture)
    {
        if (material.HasProperty(property)) material.SetTexture(property, texture);
    }

    private static void SetFloat(Material material, string property, float value)
    {
        if (material.HasProperty(property)) material.SetFloat(property, value);
    }
}
