/*
 * Building a Glow swaps every renderer under the roots onto its copy straight away. Set changes
 * the emission of each copy this instance swapped in, and Restore puts the renderers back and
 * empties both lists, so Set after Restore does nothing. Copies live in a static cache shared by
 * all instances, so a level set through one Glow shows on any other Glow using the same copy.
 */
using System.Collections.Generic;
using OpioidMod.Visuals;
using UnityEngine;

namespace OpioidMod.Machines.Loading;

/// <summary>Swaps the renderers under the given roots onto shared glowing copies of their materials,
/// whose emission can be set, and puts the original materials back on restore.</summary>
internal sealed class Glow
{
    private static readonly Dictionary<int, Material> copies = new();
    private readonly List<(Renderer renderer, Material original)> swapped = new();
    private readonly HashSet<Material> lit = new();

    public Glow(IEnumerable<Transform> roots)
    {
        foreach (Transform root in roots)
        {
            if (root == null)
            {
                continue;
            }
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material? original = renderer.sharedMaterial;
                if (original == null)
                {
                    continue;
                }
                int id = original.GetInstanceID();
                // A cached copy that Unity has destroyed since compares equal to null, so it is
                // rebuilt.
                if (!copies.TryGetValue(id, out Material? copy) || copy == null)
                {
                    copy = VisualKit.GlowingCopy(original, original.name + "_OpioidMod_Highlight");
                    copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    copies[id] = copy;
                }
                swapped.Add((renderer, original));
                renderer.sharedMaterial = copy;
                lit.Add(copy);
            }
        }
    }

    public void Set(float level)
    {
        foreach (Material mat in lit)
        {
            VisualKit.SetEmission(mat, level);
        }
    }

    public void Restore()
    {
        foreach ((Renderer renderer, Material original) in swapped)
        {
            // Renderers destroyed since the swap are skipped.
            if (renderer != null)
            {
                renderer.sharedMaterial = original;
            }
        }
        swapped.Clear();
        lit.Clear();
    }
}
