// Stand-in for S1API.Rendering.IconFactory: item icons made from a model in the world.
using Il2CppScheduleOne.Persistence;
using UnityEngine;

namespace S1API.Rendering
{
    /// <summary>Makes item icons from models.</summary>
    public static class IconFactory
    {
        /// <summary>
        /// An icon <paramref name="size"/> pixels square of the model under <paramref name="model"/>,
        /// framed so the model fills <paramref name="fill"/> of it; <paramref name="transparent"/> leaves
        /// the background clear. The engine here draws nothing, so the picture is the model's silhouette
        /// in its renderers' colours. Null when the model has no active renderer, as the game's camera
        /// would show nothing, and while the game can't draw: as a save loads and on the frame it
        /// finishes loading.
        /// </summary>
        public static Sprite GenerateIconSprite(Transform model, int size, bool orthographic, bool transparent, float fill)
        {
            if (model == null || size <= 0 || LoadManager.IsLoading || Time.frameCount <= LoadManager.LoadedAtFrame)
            {
                return null;
            }

            var renderers = model.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
            if (renderers.Length == 0)
            {
                return null;
            }

            var tint = Average(renderers);
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            var background = transparent ? new Color32(0, 0, 0, 0) : new Color32(255, 255, 255, 255);
            var radius = Mathf.Clamp01(fill) * size / 2f;
            var centre = (size - 1) / 2f;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var dx = x - centre;
                    var dy = y - centre;
                    pixels[y * size + x] = dx * dx + dy * dy <= radius * radius ? tint : background;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = model.name + "_Icon";
            return sprite;
        }

        /// <summary>The mean colour of the renderers' main materials, opaque.</summary>
        private static Color32 Average(Renderer[] renderers)
        {
            float r = 0f, g = 0f, b = 0f;
            var count = 0;
            foreach (var renderer in renderers)
            {
                var material = renderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }

                var color = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : material.GetColor("_Color");
                r += color.r;
                g += color.g;
                b += color.b;
                count++;
            }

            if (count == 0)
            {
                return new Color32(128, 128, 128, 255);
            }

            return new Color32(Byte(r / count), Byte(g / count), Byte(b / count), 255);
        }

        private static byte Byte(float channel) => (byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);
    }
}
