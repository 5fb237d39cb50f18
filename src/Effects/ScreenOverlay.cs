using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace OpioidMod.Effects
{
    /// <summary>
    /// Draws the dose effects over the game:
    /// - drooping lids: two black bars close in from the top and the bottom;
    /// - a blackout that fades the whole screen to black;
    /// - a flat colour laid over the picture (a wash);
    /// - a closing-in edge: a black ring around the middle.
    ///
    /// If the overlay can't be built, the effects are turned off for the session and not tried again.
    /// </summary>
    internal static class ScreenOverlay
    {
        private static GameObject root;
        private static Image wash;
        private static Image vignette;
        private static Image top;
        private static Image bottom;
        private static Image fade;
        private static bool failed;
        private static bool shown;

        /// <summary>
        /// Shows one frame of the effects:
        /// - the eyelid droop (0 open .. 1 all the way down);
        /// - the blackout (0..1);
        /// - the wash colour, which carries its strength in its opacity;
        /// - how far the closing-in edge has gone in (0..1);
        /// - whether a menu is open, in which case everything is drawn fainter.
        /// </summary>
        public static void Set(float lids, float fadeAmount, Color washColor, float tunnel, bool uiOpen)
        {
            // Inputs outside 0..1 are pulled into range, so a lid value of 1.4 draws the same as 1
            // and the off test below sees only clamped values.
            lids = Mathf.Clamp01(lids);
            fadeAmount = Mathf.Clamp01(fadeAmount);
            tunnel = Mathf.Clamp01(tunnel);

            // When every effect is at or under 0.003 the overlay is hidden even if it was never
            // built, so a failed build still leaves this path working.
            if (lids <= 0.003f && fadeAmount <= 0.003f && washColor.a <= 0.003f && tunnel <= 0.003f)
            {
                Hide();
                return;
            }
            // Once a build has failed, no later frame builds again; the effects stay off for the
            // rest of the session.
            if (failed)
                return;
            if (root == null && !Build())
                return;

            // With a menu open every layer is drawn at 35%: a wash at 0.6 opacity shows at 0.21,
            // and the lids turn from solid black to 0.35 black.
            float dim = uiOpen ? 0.35f : 1f;
            Show(wash, washColor.a > 0.003f, new Color(washColor.r, washColor.g, washColor.b, washColor.a * dim));
            // The edge reaches full strength before the tunnel value does: at 0.5 it is already
            // 0.65 opaque, and from about 0.77 on it is fully black.
            Show(vignette, tunnel > 0.003f, new Color(0f, 0f, 0f, Mathf.Min(1f, tunnel * 1.3f) * dim));
            Show(fade, fadeAmount > 0.003f, new Color(0f, 0f, 0f, fadeAmount * dim));

            bool down = lids > 0.003f;
            // Each lid covers up to 75% of the screen height, so at full droop the two overlap
            // across the middle half and nothing shows through.
            float half = 0.75f * lids;
            if (top != null)
            {
                // Changing only the anchors moves each lid, because MakeImage zeroed the offsets;
                // the bottom lid is turned 180 degrees so its soft edge faces up.
                top.rectTransform.anchorMin = new Vector2(0f, 1f - half);
                top.rectTransform.anchorMax = Vector2.one;
            }
            if (bottom != null)
            {
                bottom.rectTransform.anchorMin = Vector2.zero;
                bottom.rectTransform.anchorMax = new Vector2(1f, half);
            }
            Show(top, down, new Color(0f, 0f, 0f, dim));
            Show(bottom, down, new Color(0f, 0f, 0f, dim));

            // The root is switched on only after every child has its colour for this frame, so it
            // never shows for a frame with stale colours.
            if (!shown && root != null)
            {
                root.SetActive(true);
                shown = true;
            }
        }

        public static void Hide()
        {
            // The shown flag keeps this call cheap when it runs every frame with nothing on
            // screen.
            if (!shown)
                return;
            shown = false;
            if (root != null)
                root.SetActive(false);
        }

        private static void Show(Image image, bool on, Color color)
        {
            if (image == null)
                return;
            var go = image.gameObject;
            // SetActive is called only when the state changes, and the colour is left alone while
            // the image is off.
            if (go.activeSelf != on)
                go.SetActive(on);
            if (on)
                image.color = color;
        }

        private static bool Build()
        {
            try
            {
                root = new GameObject("OpioidMod_ScreenEffects");
                UnityEngine.Object.DontDestroyOnLoad(root);

                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorted below the game's own canvases.
                canvas.sortingOrder = -50;

                wash = MakeImage("Wash", null);
                vignette = MakeImage("Tunnel", MakeSprite(VignetteTexture()));
                var edge = MakeSprite(LidTexture());
                top = MakeImage("TopLid", edge);
                bottom = MakeImage("BottomLid", edge);
                // Both lids use the same texture, solid at one end; the turn makes the bottom
                // lid's solid part sit at the screen edge.
                bottom.rectTransform.localEulerAngles = new Vector3(0f, 0f, 180f);
                fade = MakeImage("Fade", null);

                // Everything starts off; Set switches on the root only when some effect has
                // strength.
                root.SetActive(false);
                shown = false;
                return true;
            }
            catch (Exception e)
            {
                // The flag is set before the cleanup, so an error during Destroy still stops Build
                // from running again.
                failed = true;
                Log.Warning("Screen effects (eyelids, fades) are off: " + e.Message);
                try
                {
                    if (root != null)
                        UnityEngine.Object.Destroy(root);
                }
                catch { }
                root = null;
                return false;
            }
        }

        private static Image MakeImage(string name, Sprite sprite)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var image = go.AddComponent<Image>();
            // Raycasts are off so the layers never catch clicks meant for the game's UI
            // underneath.
            image.raycastTarget = false;
            if (sprite != null)
                image.sprite = sprite;
            // Each image starts clear and off so nothing shows before Set gives it a colour.
            image.color = Color.clear;
            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            go.SetActive(false);
            return image;
        }

        private static Sprite MakeSprite(Texture2D texture)
        {
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
            // HideAndDontSave keeps the sprite out of scene saves and scene unloads; it lives as
            // long as the overlay.
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// 2x64 gradient: solid at the top, fading out over the bottom ~40%.
        /// </summary>
        private static Texture2D LidTexture()
        {
            var pixels = new Color32[64 * 2];
            for (int y = 0; y < 64; y++)
            {
                // t runs from 0 at one end of the texture to 1 at the other; t / 0.4 goes past 1
                // after the first 40%, so the alpha is flat beyond that point.
                float t = y / 63f;
                byte a = (byte)Mathf.RoundToInt(255f * FxMath.Smooth(t / 0.4f));
                for (int x = 0; x < 2; x++)
                    pixels[y * 2 + x] = new Color32(255, 255, 255, a);
            }
            return MakeTexture(2, 64, pixels);
        }

        /// <summary>
        /// 128x128 radial gradient: black out towards the edges, transparent through the middle.
        /// </summary>
        private static Texture2D VignetteTexture()
        {
            var pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // dx and dy run from -1 to 1 across the texture, so r is 0 at the centre, 1 at
                    // the middle of each side and about 1.41 in the corners.
                    float dx = x / 127f * 2f - 1f;
                    float dy = y / 127f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Up to a radius of 0.35 the texture is clear; the alpha ramps up until 1.1,
                    // so the corners are fully black and the side midpoints nearly so.
                    byte a = (byte)Mathf.RoundToInt(255f * FxMath.Smooth((r - 0.35f) / 0.75f));
                    pixels[y * 128 + x] = new Color32(255, 255, 255, a);
                }
            }
            return MakeTexture(128, 128, pixels);
        }

        private static Texture2D MakeTexture(int w, int h, Color32[] pixels)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Clamp stops bilinear filtering from pulling in colour from the opposite side of the
            // texture at its edges.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            // The pixels are white with only alpha set, so each Image's colour alone decides the
            // tint.
            texture.SetPixels32(pixels);
            // No mipmaps are made and the texture stays readable.
            texture.Apply(false, false);
            return texture;
        }
    }
}
