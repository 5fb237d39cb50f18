using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace OpioidMod.Visuals;

/// <summary>
/// Shared helpers for materials, mesh copies and fitting; every cached material is kept in
/// tintCache and marked DontUnloadUnusedAsset so scene unloads do not free it.
/// </summary>
internal static class VisualKit
{
    /// <summary>
    /// Keys are built from the colour's string form, so two colours that print the same share one
    /// entry; a destroyed entry fails the null check and is rebuilt.
    /// </summary>
    private static readonly Dictionary<string, Material> tintCache = new();
    private static GameObject? liveRoot;
    private static GameObject? templateRoot;
    private static Material? solidBase;

    public static Transform LiveRoot
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed object as null, so the root is
            // recreated if something destroyed it.
            if (liveRoot == null)
            {
                liveRoot = new GameObject("OpioidMod_Visuals");
                UnityEngine.Object.DontDestroyOnLoad(liveRoot);
                liveRoot.hideFlags = HideFlags.HideInHierarchy;
                // Parked far below the world so anything built under it stays out of the camera's
                // view until it is moved.
                liveRoot.transform.position = new Vector3(0f, -5000f, 0f);
            }
            return liveRoot.transform;
        }
    }

    public static Transform TemplateRoot
    {
        get
        {
            if (templateRoot == null)
            {
                templateRoot = new GameObject("OpioidMod_Templates");
                UnityEngine.Object.DontDestroyOnLoad(templateRoot);
                templateRoot.hideFlags = HideFlags.HideInHierarchy;
                // Inactive, so instances copied under it run no behaviours and render nothing.
                templateRoot.SetActive(false);
            }
            return templateRoot.transform;
        }
    }

    // Keeps a pristine copy of the game's own (lit) material, as a base for building replacements.
    public static void RememberGameMaterial(Material? material)
    {
        // Only the first non-null material is kept; later calls never replace it.
        if (solidBase == null && material != null)
        {
            solidBase = new Material(material);
            solidBase.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The copy has its maps removed, so replacements built from it show a flat colour.
            ClearTextures(solidBase);
        }
    }

    // A lit material with a flat colour. Built from URP's Lit shader when it can be found,
    // otherwise a copy of one of the game's own materials, then Standard.
    public static Material Solid(Color color, float smoothness = 0.25f)
    {
        // Cache key covers colour and smoothness; callers must not edit the returned material,
        // because every caller shares it.
        var key = $"solid:{color}:{smoothness}";
        // cached != null guards against an entry whose material was destroyed.
        if (tintCache.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }

        Material material;
        var urpLit = Shader.Find("Universal Render Pipeline/Lit");
        if (urpLit != null)
        {
            material = new Material(urpLit);
        }
        else if (solidBase != null)
        {
            material = new Material(solidBase);
        }
        else
        {
            // Shader.Find can return null when no shader by that name is loaded in the build.
            material = new Material(Shader.Find("Standard"));
        }

        ClearTextures(material);
        SetColor(material, color);
        // Properties are set only when the chosen shader has them, since URP Lit, the game copy
        // and Standard expose different names.
        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", smoothness);
        }

        if (material.HasProperty("_Metallic"))
        {
            material.SetFloat("_Metallic", 0f);
        }

        material.name = "OpioidMod_Solid_" + ColorUtility.ToHtmlStringRGB(color);
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tintCache[key] = material;
        return material;
    }

    // A fresh, writable copy for things that are recoloured during a fade-in. NOT cached.
    public static Material Animated(Color color, float smoothness = 0.25f)
    {
        // Copying the cached Solid material means recolouring this one never changes the shared
        // instance.
        var material = new Material(Solid(color, smoothness));
        material.name = "OpioidMod_Animated_" + ColorUtility.ToHtmlStringRGB(color);
        return material;
    }

    // A translucent tinted material (water, foam, syrup), cached per colour, alpha and smoothness.
    public static Material Glass(Color color, float alpha, float smoothness = 0.9f)
    {
        // Alpha is part of the key, so the same tint at two opacities gives two materials.
        var key = $"glass:{color}:{alpha}:{smoothness}";
        if (tintCache.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }

        // Starts from the opaque Solid material and copies it, leaving the cached Solid untouched.
        var material = new Material(Solid(color, smoothness));
        MakeTransparent(material, new Color(color.r, color.g, color.b, alpha));
        material.name = "OpioidMod_Glass_" + ColorUtility.ToHtmlStringRGB(color);
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tintCache[key] = material;
        return material;
    }

    // Like Glass, but NOT cached, so the caller can fade its colour.
    public static Material AnimatedGlass(Color color, float alpha, float smoothness = 0.6f)
    {
        var material = new Material(Solid(color, smoothness));
        MakeTransparent(material, new Color(color.r, color.g, color.b, alpha));
        material.name = "OpioidMod_AnimatedGlass_" + ColorUtility.ToHtmlStringRGB(color);
        return material;
    }

    // A lit surface that glows with ITS OWN colour (indicator lamps).
    public static Material Glow(Color color, float intensity = 1.5f)
    {
        var key = $"glow:{color}:{intensity}";
        if (tintCache.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }

        var material = new Material(Solid(color, 0.4f));
        // Emission is the base colour times the intensity; at 1.5, red (1,0,0) glows at (1.5,0,0),
        // above 1, which the renderer treats as HDR.
        SetGlow(material, color, color * intensity);
        material.name = "OpioidMod_Glow_" + ColorUtility.ToHtmlStringRGB(color);
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tintCache[key] = material;
        return material;
    }

    // Sets the base colour and, where the shader has one, the emission colour.
    public static void SetGlow(Material material, Color baseColor, Color emission)
    {
        SetColor(material, baseColor);
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", emission);
        }
    }

    public static void SetBaseColor(Material material, Color color)
    {
        SetColor(material, color);
    }

    // A writable copy of a game material whose albedo doubles as its emission map.
    // The emission starts switched off.
    public static Material GlowingCopy(Material source, string name)
    {
        var material = new Material(source);
        material.name = name;

        // URP materials keep their albedo in _BaseMap; other shaders fall back to mainTexture.
        var albedo = material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : material.mainTexture;
        if (material.HasProperty("_EmissionMap"))
        {
            material.SetTexture("_EmissionMap", albedo);
        }

        // The keyword is turned on even when the level is 0, so that a later SetEmission call only
        // has to change the colour to light it up.
        material.EnableKeyword("_EMISSION");
        SetEmission(material, 0f);
        return material;
    }

    // Sets the emission to white scaled by the level.
    public static void SetEmission(Material material, float level)
    {
        if (!material.HasProperty("_EmissionColor"))
        {
            return;
        }
        // For example, a level of 0.5 gives an emission of (0.5,0.5,0.5), scaling the emission
        // map's texture by half.
        material.SetColor("_EmissionColor", Color.white * level);
    }

    private static void MakeTransparent(Material material, Color color)
    {
        SetColor(material, color);
        // Only URP-style shaders have _Surface; on any other shader only the colour, with its
        // alpha, is set.
        if (!material.HasProperty("_Surface"))
        {
            return;
        }

        material.SetFloat("_Surface", 1f);
        material.SetFloat("_Blend", 0f);
        // In UnityEngine.Rendering.BlendMode, 5 is SrcAlpha and 10 is OneMinusSrcAlpha, which
        // gives standard alpha blending.
        SetIfPresent(material, "_SrcBlend", 5f);
        SetIfPresent(material, "_DstBlend", 10f);
        SetIfPresent(material, "_SrcBlendAlpha", 1f);
        SetIfPresent(material, "_DstBlendAlpha", 10f);
        // Turning depth writes off stops see-through surfaces from hiding what lies behind them.
        SetIfPresent(material, "_ZWrite", 0f);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        // 3000 is Unity's Transparent queue, so the surface draws after the opaque geometry.
        material.renderQueue = 3000;
        // Turning off the shadow pass stops see-through surfaces from casting solid shadows.
        material.SetShaderPassEnabled("ShadowCaster", false);
    }

    private static void SetIfPresent(Material material, string name, float value)
    {
        if (material.HasProperty(name))
        {
            material.SetFloat(name, value);
        }
    }

    // A cached copy of a game material, recoloured.
    public static Material Tinted(Material source, Color color)
    {
        // The cache key uses the source's instance ID, so two game materials that share a name
        // still get separate tinted copies.
        var key = $"tint:{source.GetInstanceID()}:{color}";
        if (tintCache.TryGetValue(key, out var cached) && cached != null)
        {
            return cached;
        }

        var material = new Material(source)
        {
            name = source.name + "_OpioidMod_" + ColorUtility.ToHtmlStringRGB(color),
        };
        SetColor(material, color);
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tintCache[key] = material;
        return material;
    }

    // Every renderer under `root` gets tinted copies of its shared materials.
    // Particle systems' renderers are left out.
    public static void Recolor(GameObject root, Color color)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are skipped, so their materials keep their own colours.
            if (renderer.TryCast<ParticleSystemRenderer>() != null)
            {
                continue;
            }

            var materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }

            var tinted = new Material[materials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                // Empty material slots stay null so the slot count and submesh mapping are
                // preserved.
                tinted[i] = materials[i] != null ? Tinted(materials[i], color) : materials[i];
            }

            // Assigning a fresh array is required; changing elements of the returned
            // sharedMaterials array in place would not reach the renderer.
            renderer.sharedMaterials = tinted;
        }
    }

    private static void SetColor(Material material, Color color)
    {
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }
    }

    // Removes the texture maps, so the flat colour shows as it is set.
    private static void ClearTextures(Material material)
    {
        foreach (var property in new[]
        {
            "_BaseMap", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap",
        })
        {
            if (material.HasProperty(property))
            {
                material.SetTexture(property, null);
            }
        }
    }

    public static GameObject Part(Transform parent, PrimitiveType type, Material material,
        Vector3 position, Vector3 scale, Vector3 euler = default)
    {
        // CreatePrimitive always adds a MeshRenderer, so the GetComponent below never returns
        // null.
        var part = GameObject.CreatePrimitive(type);

        // These parts are visual only, so the primitive's colliders are removed.
        foreach (var collider in part.GetComponents<Collider>())
        {
            // DestroyImmediate, because a plain Destroy would leave the collider in place until
            // the end of the frame.
            UnityEngine.Object.DestroyImmediate(collider);
        }

        // With false, the position, scale and angles below are taken as local to the parent.
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.transform.localEulerAngles = euler;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    public static GameObject MeshPart(Transform parent, Mesh mesh, Material material,
        Vector3 position, Vector3 scale, Vector3 euler = default)
    {
        var part = new GameObject(mesh.name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.transform.localEulerAngles = euler;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    // Collapses every mesh renderer under `model` into ONE mesh in `model`'s own local space,
    // with one submesh per distinct material.
    public static GameObject Bake(GameObject model, string name)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tangents = new List<Vector4>();
        var materials = new List<Material>();

        // Keyed by the native material pointer.
        var materialIndex = new Dictionary<nint, int>();
        var triangles = new List<List<int>>();
        // Every vertex goes into the model's local space, so the baked object lines up when placed
        // where the model was.
        var worldToModel = model.transform.worldToLocalMatrix;
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            var meshFilter = renderer.GetComponent<MeshFilter>();
            var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
            var material = renderer.sharedMaterial;
            if (mesh == null || material == null)
            {
                continue;
            }

            // Renderers that share a material add to one submesh; only the first material of each
            // renderer is read, so any further submeshes are merged into it.
            if (!materialIndex.TryGetValue(material.Pointer, out var subMesh))
            {
                subMesh = materials.Count;
                materialIndex[material.Pointer] = subMesh;
                materials.Add(material);
                triangles.Add(new List<int>());
            }

            // Goes from renderer local to world and then to model local, in that order.
            var localToModel = worldToModel * renderer.transform.localToWorldMatrix;

            // Normals take the inverse transpose and are re-normalised.
            var normalToModel = localToModel.inverse.transpose;
            // Each Mesh property getter returns a new array, so they are read once per mesh and
            // not inside the loop.
            var sourceVertices = mesh.vertices;
            var sourceNormals = mesh.normals;
            var sourceUvs = mesh.uv;
            var sourceTangents = mesh.tangents;
            var sourceTriangles = mesh.triangles;

            var firstVertex = vertices.Count;
            // A negative determinant means an odd number of axes are mirrored, for example a scale
            // of (-1,1,1).
            var mirrored = localToModel.determinant < 0f;
            for (var i = 0; i < sourceVertices.Length; i++)
            {
                var p = sourceVertices[i];
                vertices.Add(new Vector3(
                    localToModel.m00 * p.x + localToModel.m01 * p.y + localToModel.m02 * p.z + localToModel.m03,
                    localToModel.m10 * p.x + localToModel.m11 * p.y + localToModel.m12 * p.z + localToModel.m13,
                    localToModel.m20 * p.x + localToModel.m21 * p.y + localToModel.m22 * p.z + localToModel.m23));

                // Meshes with fewer normals, uvs or tangents than vertices get defaults, so all
                // the lists stay as long as the vertex list.
                var n = i < sourceNormals.Length ? sourceNormals[i] : Vector3.up;
                var rotatedNormal = new Vector3(
                    normalToModel.m00 * n.x + normalToModel.m01 * n.y + normalToModel.m02 * n.z,
                    normalToModel.m10 * n.x + normalToModel.m11 * n.y + normalToModel.m12 * n.z,
                    normalToModel.m20 * n.x + normalToModel.m21 * n.y + normalToModel.m22 * n.z);
                var normalLength = Mathf.Sqrt(rotatedNormal.x * rotatedNormal.x + rotatedNormal.y * rotatedNormal.y + rotatedNormal.z * rotatedNormal.z);
                // Near-zero lengths, as from a zero scale, fall back to up so there is no divide
                // by zero.
                normals.Add(normalLength > 1e-8f
                    ? new Vector3(rotatedNormal.x / normalLength, rotatedNormal.y / normalLength, rotatedNormal.z / normalLength)
                    : Vector3.up);
                uvs.Add(i < sourceUvs.Length ? sourceUvs[i] : Vector2.zero);
                if (i < sourceTangents.Length)
                {
                    var t = sourceTangents[i];
                    var rotated = new Vector3(
                        localToModel.m00 * t.x + localToModel.m01 * t.y + localToModel.m02 * t.z,
                        localToModel.m10 * t.x + localToModel.m11 * t.y + localToModel.m12 * t.z,
                        localToModel.m20 * t.x + localToModel.m21 * t.y + localToModel.m22 * t.z);
                    var rotatedLength = Mathf.Sqrt(rotated.x * rotated.x + rotated.y * rotated.y + rotated.z * rotated.z);
                    // On a mirroring transform the bitangent sign must flip too, or the shader's reconstructed
                    // basis comes out left-handed and the normal maps invert.
                    tangents.Add(rotatedLength > 1e-8f
                        ? new Vector4(rotated.x / rotatedLength, rotated.y / rotatedLength, rotated.z / rotatedLength,
                            mirrored ? -t.w : t.w)
                        : new Vector4(1f, 0f, 0f, 1f));
                }
                else
                {
                    tangents.Add(new Vector4(1f, 0f, 0f, 1f));
                }
            }

            // A mirrored transform reverses the triangle winding, or every face points INWARD.
            var swapWinding = localToModel.determinant < 0f;
            var indices = triangles[subMesh];
            // t + 2 stops a trailing partial triangle from reading past the end of the array.
            for (var t = 0; t + 2 < sourceTriangles.Length; t += 3)
            {
                // Indices are shifted by firstVertex because every source mesh starts counting at
                // 0.
                indices.Add(firstVertex + sourceTriangles[t]);
                indices.Add(firstVertex + (swapWinding ? sourceTriangles[t + 2] : sourceTriangles[t + 1]));
                indices.Add(firstVertex + (swapWinding ? sourceTriangles[t + 1] : sourceTriangles[t + 2]));
            }
        }

        // When no renderer had both a mesh and a material, no object is created and null is
        // returned.
        if (vertices.Count == 0)
        {
            return null;
        }

        var baked = new Mesh { name = name };
        // 65000 keeps a margin under the 16-bit limit of 65535.
        if (vertices.Count > 65000)
        {
            // 16-bit indices cannot address that many vertices.
            baked.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        baked.vertices = new Il2CppStructArray<Vector3>(vertices.ToArray());
        baked.normals = new Il2CppStructArray<Vector3>(normals.ToArray());
        baked.uv = new Il2CppStructArray<Vector2>(uvs.ToArray());
        baked.tangents = new Il2CppStructArray<Vector4>(tangents.ToArray());
        baked.subMeshCount = materials.Count;
        for (var i = 0; i < materials.Count; i++)
        {
            // Bounds are recalculated once, after all submeshes are in, rather than on each
            // SetTriangles call.
            baked.SetTriangles(new Il2CppStructArray<int>(triangles[i].ToArray()), i, false);
        }

        baked.RecalculateBounds();
        // With true, the CPU copy is released, so the baked mesh can no longer be read or edited
        // from script.
        baked.UploadMeshData(true);
        baked.hideFlags = HideFlags.DontUnloadUnusedAsset;

        var result = new GameObject(name);
        result.AddComponent<MeshFilter>().sharedMesh = baked;
        result.AddComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
        return result;
    }

    public static void SetLayer(GameObject root, int layer)
    {
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = layer;
        }
    }

    // A copy of a game prefab, instantiated under the inactive template root so that it
    // cannot be seen while it is being measured and rebuilt.
    public static GameObject CopyPrefab(GameObject prefab, string name)
    {
        // Instantiating under an inactive parent keeps the copy's behaviours from waking up.
        var copy = UnityEngine.Object.Instantiate(prefab, TemplateRoot);
        copy.name = name;
        return copy;
    }

    // A fresh root holding plain mesh copies of `source`'s enabled, active mesh renderers,
    // placed relative to `source`. Only rendered geometry is kept; colliders are not copied.
    public static GameObject VisualCopy(GameObject source, string name)
    {
        var root = new GameObject(name);
        var sourceTransform = source.transform;
        foreach (var renderer in source.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Inactive objects are skipped as well as disabled renderers, so the copy shows only
            // what is visible now.
            if (!renderer.enabled || !ActiveUnder(renderer.transform, sourceTransform))
            {
                continue;
            }

            var meshFilter = renderer.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                continue;
            }

            var sourcePart = renderer.transform;
            var part = new GameObject(renderer.gameObject.name);
            part.transform.SetParent(root.transform, false);
            // Position, rotation and scale are taken relative to source, so the copy sits
            // correctly wherever its root is placed.
            part.transform.localPosition = sourceTransform.InverseTransformPoint(sourcePart.position);
            part.transform.localRotation = Quaternion.Inverse(sourceTransform.rotation) * sourcePart.rotation;
            var scale = sourceTransform.lossyScale;
            var lossy = sourcePart.lossyScale;
            // Dividing the scales component-wise is correct only without skew; a zero scale on the
            // source gives infinity or NaN.
            part.transform.localScale = new Vector3(lossy.x / scale.x, lossy.y / scale.y, lossy.z / scale.z);
            part.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }

        return root;
    }

    private static bool ActiveUnder(Transform transform, Transform root)
    {
        // Stops at root, so root's own active state is not checked.
        for (var current = transform; current != null && current != root; current = current.parent)
        {
            if (!current.gameObject.activeSelf)
            {
                return false;
            }
        }

        return true;
    }

    // Hides `root`'s enabled meshes and fits a new model into their combined bounds.
    // Returns false when there is nothing to measure yet, so the caller can retry.
    public static bool ReplaceMeshes(GameObject root, System.Func<GameObject> makeModel, float minSize = 0f)
    {
        var renderers = new List<Renderer>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.enabled && (renderer.TryCast<MeshRenderer>() != null || renderer.TryCast<SkinnedMeshRenderer>() != null))
            {
                renderers.Add(renderer);
            }
        }

        // Returns before disabling anything, so a failed call leaves the object unchanged and can
        // be tried again.
        if (!TryLocalBounds(root.transform, renderers, out var bounds))
        {
            return false;
        }

        // The replacement takes the first renderer's layer, so it is drawn by the same cameras and
        // culling masks.
        var layer = renderers[0].gameObject.layer;

        // Only the renderers are disabled; colliders and behaviours stay untouched.
        foreach (var renderer in renderers)
        {
            renderer.enabled = false;
        }

        var model = makeModel();
        // Parented before fitting, because Fit sets local values in root's space, the same space
        // as the bounds.
        model.transform.SetParent(root.transform, false);
        Fit(model, bounds, minSize);
        SetLayer(model, layer);
        return true;
    }

    // Hides `root`'s real meshes and detaches their mesh data, handing back their combined bounds.
    public static bool StripMeshes(Transform root, System.Func<Transform, bool> skip, out Bounds taken)
    {
        var renderers = new List<Renderer>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (skip(renderer.transform))
            {
                continue;
            }

            if (renderer.TryCast<ParticleSystemRenderer>() != null)
            {
                continue;
            }

            if (renderer.TryCast<MeshRenderer>() != null || renderer.TryCast<SkinnedMeshRenderer>() != null)
            {
                renderers.Add(renderer);
            }
        }

        // Returns false before anything is changed when no renderer has a mesh.
        if (!TryLocalBounds(root, renderers, out taken))
        {
            return false;
        }

        // Bounds are measured before the meshes are detached, because TryLocalBounds needs the
        // mesh references.
        foreach (var renderer in renderers)
        {
            renderer.enabled = false;

            // The mesh reference is dropped as well, so a re-enabled renderer draws nothing.
            // This only drops the reference, it never destroys the asset.
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter != null)
            {
                filter.sharedMesh = null;
            }

            var skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
            {
                skinned.sharedMesh = null;
            }
        }

        return true;
    }

    public static bool MeshBounds(Transform source, Transform space, System.Func<Transform, bool> skip, out Bounds bounds)
    {
        var renderers = new List<Renderer>();
        foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
        {
            if (skip(renderer.transform))
            {
                continue;
            }

            if (renderer.TryCast<ParticleSystemRenderer>() != null)
            {
                continue;
            }

            // Unlike the other collectors, this one does not filter by renderer type;
            // TryLocalBounds then skips anything that is neither a MeshRenderer nor a
            // SkinnedMeshRenderer, since those have no mesh.
            renderers.Add(renderer);
        }

        return TryLocalBounds(space, renderers, out bounds);
    }

    // Fits a model into an explicit box.
    public static void FitInto(GameObject model, Bounds target)
    {
        Fit(model, target);
    }

    // Fits a model uniformly into a box, scaled by `extra`, limited to `maxHeight`, standing on the
    // box's floor and pushed forward so it never reaches behind `backZ`.
    public static void FitFootprint(GameObject model, Bounds box, float extra, float backZ, float maxHeight)
    {
        // The transform is reset first, so the model is measured in its own unscaled space.
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one;

        var renderers = new List<Renderer>(model.GetComponentsInChildren<Renderer>(true));
        if (!TryLocalBounds(model.transform, renderers, out var model0))
        {
            return;
        }

        var scale = Mathf.Min(
            Mathf.Min(SafeRatio(box.size.x, model0.size.x), SafeRatio(box.size.y, model0.size.y)),
            SafeRatio(box.size.z, model0.size.z));
        if (!float.IsFinite(scale) || scale <= 0f)
        {
            scale = 1f;
        }

        // Example: a box of 1x2x1 and a model of 2x2x2 give min(0.5,1,0.5)=0.5; with an extra of
        // 1.2 the scale is 0.6.
        scale *= extra;
        // The height cap is applied after extra and can lower the scale further.
        if (model0.size.y * scale > maxHeight && model0.size.y > 0.00001f)
        {
            scale = maxHeight / model0.size.y;
        }

        var localCenterZ = box.center.z - model0.center.z * scale;
        var localMinZ = localCenterZ + model0.min.z * scale;
        // The push is only along +Z; the X and Y placement stay as computed.
        if (localMinZ < backZ)
        {
            localCenterZ += (backZ - localMinZ);
        }

        model.transform.localScale = Vector3.one * scale;
        model.transform.localPosition = new Vector3(
            box.center.x - model0.center.x * scale,
            box.min.y - model0.min.y * scale,
            localCenterZ);
    }

    public readonly struct JarInside
    {
        public readonly float RimRadius;
        public readonly float WallRadius;
        public readonly float Chamfer;
        public readonly float Height;

        public JarInside(float rimRadius, float wallRadius, float chamfer, float height)
        {
            RimRadius = rimRadius;
            WallRadius = wallRadius;
            Chamfer = chamfer;
            Height = height;
        }

        public JarInside Scaled(float by)
        {
            return new JarInside(RimRadius * by, WallRadius * by, Chamfer * by, Height * by);
        }
    }

    /// <summary>
    /// Shrinks a model standing on a jar's floor, its origin at the floor's centre, until every
    /// vertex is inside the jar: within WallRadius of the middle, leaning in over the top Chamfer
    /// to RimRadius at the rim, and no higher than Height. A model that already fits is left as
    /// it is; the model never grows.
    /// </summary>
    /// <remarks>
    /// The model's children are scaled about its origin rather than the model itself, so the
    /// shrink survives a bake into the model's own space and a caller resetting the model's scale.
    /// </remarks>
    /// <returns>The factor applied (1 when it already fits), or -1 when no mesh could be measured.</returns>
    public static float ContainInJar(GameObject model, JarInside inside)
    {
        var toModel = model.transform.worldToLocalMatrix;
        // How far the wall leans in per unit of height above the shoulder, where the chamfer
        // starts. A rim of 0.066 on a wall of 0.073 over a 0.016 chamfer leans in 0.4375 per unit.
        var lean = inside.Chamfer > 0.00001f ? (inside.WallRadius - inside.RimRadius) / inside.Chamfer : 0f;
        var shoulder = inside.Height - inside.Chamfer;
        var factor = 1f;
        var measured = false;
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            var meshFilter = renderer.GetComponent<MeshFilter>();
            var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
            if (mesh == null)
            {
                continue;
            }

            var matrix = toModel * renderer.transform.localToWorldMatrix;
            // Read once per mesh; each getter call copies the whole array.
            var vertices = mesh.vertices;
            for (var i = 0; i < vertices.Length; i++)
            {
                var p = matrix.MultiplyPoint3x4(vertices[i]);
                measured = true;
                var across = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                // Scaled by s, the point is at height s·y and s·across from the middle.
                if (p.y > 0.00001f)
                {
                    factor = Mathf.Min(factor, inside.Height / p.y);
                }

                if (across > 0.00001f)
                {
                    factor = Mathf.Min(factor, inside.WallRadius / across);
                }

                // Above the shoulder the room is WallRadius - lean·(s·y - shoulder), so
                // s·(across + lean·y) may be at most WallRadius + lean·shoulder. Below the
                // shoulder this asks less than the wall above, so it holds everywhere.
                var leaning = across + lean * p.y;
                if (leaning > 0.00001f)
                {
                    factor = Mathf.Min(factor, (inside.WallRadius + lean * shoulder) / leaning);
                }
            }
        }

        if (!measured)
        {
            return -1f;
        }

        if (factor < 1f)
        {
            var root = model.transform;
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                child.localPosition *= factor;
                child.localScale *= factor;
            }
        }

        return factor;
    }

    /// <summary>
    /// Infinity means an axis with no size adds no limit to Min; if all three axes are that way,
    /// the result becomes 1.
    /// </summary>
    private static float SafeRatio(float target, float own)
    {
        if (own > 0.00001f && target > 0.00001f)
        {
            return target / own;
        }

        return float.PositiveInfinity;
    }

    private static void Fit(GameObject model, Bounds target, float minSize = 0f)
    {
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;
        model.transform.localScale = Vector3.one;

        var renderers = new List<Renderer>(model.GetComponentsInChildren<Renderer>(true));
        if (!TryLocalBounds(model.transform, renderers, out var model0))
        {
            return;
        }

        // Uniform scale: the tightest of the three target dimensions.
        var scale = Mathf.Min(
            Mathf.Min(SafeRatio(target.size.x, model0.size.x), SafeRatio(target.size.y, model0.size.y)),
            SafeRatio(target.size.z, model0.size.z));

        if (!float.IsFinite(scale) || scale <= 0f)
        {
            scale = 1f;
        }

        // A floor on the model's largest dimension; when it wins the model may extend past the box.
        var modelLength = Mathf.Max(model0.size.x, Mathf.Max(model0.size.y, model0.size.z));
        // Example: a minSize of 0.3 on a model 0.1 long at a scale of 1 raises the scale to 3.
        if (minSize > 0f && modelLength > 0.00001f && modelLength * scale < minSize)
        {
            scale = minSize / modelLength;
        }

        model.transform.localScale = Vector3.one * scale;
        // Centred on X and Z, and resting on the target's floor in Y.
        model.transform.localPosition = new Vector3(
            target.center.x - model0.center.x * scale,
            target.min.y - model0.min.y * scale,
            target.center.z - model0.center.z * scale);
    }

    // Combined mesh bounds in `root`'s own local space, built from each mesh's transformed corners.
    private static bool TryLocalBounds(Transform root, List<Renderer> renderers, out Bounds bounds)
    {
        bounds = default;
        var any = false;
        var worldToLocal = root.worldToLocalMatrix;
        foreach (var renderer in renderers)
        {
            Mesh? mesh = null;
            if (renderer.TryCast<MeshRenderer>() != null)
            {
                mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            }
            else
            {
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                mesh = skinned?.sharedMesh;
            }

            if (mesh == null)
            {
                continue;
            }

            var meshBounds = mesh.bounds;
            // For skinned meshes this uses the bind-pose mesh bounds, not the current animated
            // pose.
            var matrix = worldToLocal * renderer.transform.localToWorldMatrix;
            var min = meshBounds.min;
            var max = meshBounds.max;
            // The corners of the AABB are transformed, so a rotated mesh gives a loose, never too
            // tight, box.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 4) == 0 ? min.z : max.z);
                var local = matrix.MultiplyPoint3x4(corner);
                if (!any)
                {
                    // The first corner starts the bounds, so the default origin does not get into
                    // the result.
                    bounds = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }

        return any;
    }
}
