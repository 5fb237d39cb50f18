/*
 * Make looks up a factory by item id, builds a fresh object and strips its colliders. It then
 * measures the combined mesh bounds in the object's own space and scales the object so that its
 * largest side equals the requested size. It is wrapped in a new parent whose origin sits at the
 * centre of the base, and the layer is applied.
 */
using System.Collections.Generic;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// <summary>Scaled replicas of the items shown on a loop's spots, built from the mod's own models.</summary>
internal static class Props
{
    /// <summary>
    /// Ids match regardless of case. Content.Tinted runs once, when this dictionary is built, and
    /// the factory it returns is what gets stored.
    /// </summary>
    private static readonly Dictionary<string, System.Func<GameObject>> makers = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["opioidmod_opiumpoppy"] = Models.PoppyPods,
        ["opioidmod_poppypods"] = Models.DriedPods,
        ["opioidmod_dreamsyrup"] = Models.BotanicalAgent,
        ["opioidmod_purifyingagent"] = Models.PurifyingAgent,
        ["opioidmod_hollowsalts"] = Models.RefineryAgent,
        ["opioidmod_pharmabase"] = Models.PharmaBase,
        ["opioidmod_pharmabase_low"] = Content.Tinted(Models.PharmaBase, Content.CutRateTint),
        ["opioidmod_pharmabase_high"] = Content.Tinted(Models.PharmaBase, Content.PharmaGradeTint),
        ["opioidmod_tabletfiller"] = Models.TabletFiller,
        ["opioidmod_acetaminophen"] = Models.Acetaminophen,
        ["opioidmod_syntheticfeedstock"] = Models.SyntheticFeedstock,
        ["opioidmod_syntheticfeedstock_low"] = Content.Tinted(Models.SyntheticFeedstock, Content.CutRateTint),
        ["opioidmod_syntheticfeedstock_high"] = Content.Tinted(Models.SyntheticFeedstock, Content.PharmaGradeTint),
        ["opioidmod_syntheticagent"] = Models.SyntheticAgent,
        ["opioidmod_botanicalextract"] = Models.BotanicalExtract,
        ["opioidmod_refinedbatch"] = Models.RefinedBatch,
        ["opioidmod_tabletblend"] = Models.TabletBlend,
        ["opioidmod:morphine"] = () => DrugModels.Heap(DrugLook.Morphine),
        ["opioidmod:heroin"] = () => DrugModels.Heap(DrugLook.Heroin),
        ["opioidmod:oxycodone"] = () => DrugModels.Heap(DrugLook.Oxycodone),
        ["opioidmod:percocet"] = () => DrugModels.Heap(DrugLook.Percocet),
        ["opioidmod:fentanyl"] = () => DrugModels.Heap(DrugLook.Fentanyl),
        ["opioidmod:lacedheroin"] = () => DrugModels.Heap(DrugLook.LacedHeroin),
    };

    /// <summary>A scaled replica of the item, parented under <paramref name="parent"/>. Colliders come
    /// off and its pivot sits at the centre of its base. Returns null when the item has no model, and
    /// <paramref name="height"/> is its height in metres.</summary>
    public static Transform? Make(string itemId, float size, Transform parent, int layer, out float height)
    {
        height = 0f;
        if (!makers.TryGetValue(itemId, out System.Func<GameObject>? make))
        {
            return null;
        }
        GameObject holder = make();
        foreach (Collider col in holder.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(col);
        }
        // Each mesh's local bounds corners go to world space through their own transform and back
        // into holder space, so nested transforms are counted correctly.
        Matrix4x4 toHolder = holder.transform.worldToLocalMatrix;
        Bounds b = new();
        bool empty = true;
        foreach (MeshFilter filter in holder.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh? mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }
            Bounds cb = mesh.bounds;
            Matrix4x4 m = toHolder * filter.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                // Bits of i choose min or max per axis: bit 0 for x, bit 1 for y, bit 2 for z. For
                // example, i = 5 gives max x, min y, max z.
                Vector3 p = m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? cb.min.x : cb.max.x,
                    (i & 2) == 0 ? cb.min.y : cb.max.y,
                    (i & 4) == 0 ? cb.min.z : cb.max.z));
                // The first corner seeds the bounds, so the default zero-size box at the origin is
                // not included in them.
                if (empty)
                {
                    b = new Bounds(p, Vector3.zero);
                    empty = false;
                }
                else
                {
                    b.Encapsulate(p);
                }
            }
        }
        float s = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        // With no usable mesh the built object is destroyed and height stays 0.
        if (empty || s < 1e-5f)
        {
            UnityEngine.Object.Destroy(holder);
            return null;
        }
        // For example, a size of 0.1 with a largest side of 0.5 gives a scale of 0.2.
        float scale = size / s;
        Transform wrap = new GameObject("OpioidMod_Loaded_" + itemId).transform;
        wrap.SetParent(parent, false);
        holder.transform.SetParent(wrap, false);
        holder.transform.localRotation = Quaternion.identity;
        holder.transform.localScale = Vector3.one * scale;
        // This moves the base centre onto the wrapper's origin. For example, a centre x of 0.1
        // with min y of -0.2, at scale 0.2, gives a local position of (-0.02, 0.04, 0).
        holder.transform.localPosition = -new Vector3(b.center.x, b.min.y, b.center.z) * scale;
        VisualKit.SetLayer(wrap.gameObject, layer);
        // For example, a bounds height of 0.4 at scale 0.2 gives 0.08.
        height = b.size.y * scale;
        return wrap;
    }
}
