using UnityEngine;

namespace OpioidMod.Visuals
{
    /// <summary>
    /// Item models instantiated from the opioid_items model asset.
    /// </summary>
    internal static class ItemModels
    {
        private const string Asset = "opioid_items";

        public static bool Available => ModelAsset.Get(Asset) != null;

        /// <summary>The whole item as one object; null when the asset or that part is missing.</summary>
        public static GameObject Item(string part, string name) => Item(Asset, part, name);

        /// <summary>
        /// The item is wrapped in a new empty object so the half-turn lands on the model and the
        /// caller can still place or rotate the wrapper freely.
        /// </summary>
        public static GameObject Item(string assetName, string part, string name)
        {
            ModelAsset asset = ModelAsset.Get(assetName);
            if (asset == null) return null;
            var go = new GameObject(name);
            Transform model = asset.InstantiatePart(part, go.transform);
            // Destroys the empty wrapper so a missing part leaves no stray object in the scene.
            if (model == null) { UnityEngine.Object.Destroy(go); return null; }
            // turn the model half a turn about the vertical axis
            model.localRotation = Quaternion.Euler(0, 180f, 0);
            return go;
        }

        /// <summary>One named sub-mesh parented under <paramref name="parent"/>, or null.</summary>
        public static Transform Piece(string part, Transform parent, string name = null)
        {
            // Gives null when the asset or the part is missing; the rename happens only when a
            // name is passed.
            Transform t = ModelAsset.Get(Asset)?.InstantiatePart(part, parent);
            if (t != null && name != null) t.name = name;
            return t;
        }
    }
}
