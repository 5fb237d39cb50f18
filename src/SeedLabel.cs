using System;
using UnityEngine;
using OpioidMod.Visuals;

namespace OpioidMod
{
    /// <summary>
    /// The poppy seed's label on its vial models: a paper band round the middle of the vial with
    /// a poppy-red stripe, so the vial reads as poppy seeds rather than the coca seed it was
    /// copied from. The band is sized from the vial's own meshes.
    /// </summary>
    internal static class SeedLabel
    {
        /// <summary>The label's object name; a model that already has one is left as it is.</summary>
        private const string LabelName = "OpioidMod_SeedLabel";

        private static readonly Color Paper = new Color(0.93f, 0.90f, 0.82f);
        private static readonly Color Stripe = new Color(0.86f, 0.16f, 0.14f);

        /// <summary>
        /// Puts the label on the model, once. Called on every load, so a model that kept its label
        /// from an earlier load is skipped. <paramref name="what"/> names the model in the log.
        /// </summary>
        public static void Apply(GameObject model, string what)
        {
            try
            {
                if (model.transform.Find(LabelName) != null) return;

                // Measured before the label goes on, in the model's own space, which is where
                // the label is placed.
                if (!VisualKit.MeshBounds(model.transform, model.transform, _ => false, out Bounds vial))
                {
                    Log.Warning($"Poppy seed {what}: it has no meshes to measure, so it has no label.");
                    return;
                }

                // The vial's longest side is taken as its axis, so a vial lying on its side is
                // banded round the middle all the same.
                Vector3 size = vial.size;
                int axis = size.y >= size.x && size.y >= size.z ? 1 : size.x >= size.z ? 0 : 2;
                float length = axis == 0 ? size.x : axis == 1 ? size.y : size.z;
                float width = axis == 0 ? Mathf.Max(size.y, size.z)
                    : axis == 1 ? Mathf.Max(size.x, size.z)
                    : Mathf.Max(size.x, size.y);

                // The label takes the vial's layer, so it is drawn by the same cameras. It is read
                // before the label is added, so it comes from the vial's own parts.
                var render = model.GetComponentInChildren<Renderer>(true);
                int layer = render != null ? render.gameObject.layer : model.layer;

                var label = new GameObject(LabelName);
                label.transform.SetParent(model.transform, false);
                label.transform.localPosition = vial.center;
                // A cylinder stands along y, so it is laid along x or z for a vial lying that way.
                label.transform.localEulerAngles = axis == 0 ? new Vector3(0f, 0f, 90f)
                    : axis == 2 ? new Vector3(90f, 0f, 0f)
                    : Vector3.zero;

                // A Unity cylinder is 1 wide and 2 tall, so a y scale of half the length gives the
                // full length. The band covers 35% of the vial's length and stands just proud of
                // it; the stripe sits across its middle, a little further out so it shows on top.
                VisualKit.Part(label.transform, PrimitiveType.Cylinder, VisualKit.Solid(Paper, 0.1f),
                    Vector3.zero, new Vector3(width * 1.04f, length * 0.35f / 2f, width * 1.04f));
                VisualKit.Part(label.transform, PrimitiveType.Cylinder, VisualKit.Solid(Stripe, 0.2f),
                    Vector3.zero, new Vector3(width * 1.06f, length * 0.06f / 2f, width * 1.06f));

                VisualKit.SetLayer(label, layer);
                Log.Msg($"Poppy seed {what}: labelled.");
            }
            catch (Exception e)
            {
                Log.Warning($"Poppy seed {what}: couldn't label it ({e.Message}), so it has no label.");
            }
        }
    }
}
