// Stand-in for UnityEngine.Texture, Texture2D, Sprite and ImageConversion: textures keep their pixels; PNG images decode for real.
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels kept bottom row first, as Unity keeps them.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored, unlike Unity, where they decide the mip levels and
        /// colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            CheckReadable();
            return new Il2CppStructArray<Color32>(pixels);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            CheckReadable();
            if (colors.Length != pixels.Length)
            {
                throw new ArgumentException($"SetPixels32 needs {pixels.Length} pixels, got {colors.Length}.");
            }

            pixels = colors;
            if (format == TextureFormat.RGB24)
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i].a = 255;
                }
            }
        }

        /// <summary>Uploads the pixels; with makeNoLongerReadable the CPU copy is let go.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                readable = false;
                pixels = null;
            }
        }

        /// <summary>Switches to block compression: DXT1 without alpha, DXT5 with it.</summary>
        public void Compress(bool highQuality)
        {
            CheckReadable();
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        private void CheckReadable()
        {
            if (!readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        /// <summary>Takes a decoded image's size and pixels, as ImageConversion.LoadImage does.</summary>
        internal void Load(int w, int h, Color32[] decoded, bool markNonReadable)
        {
            Resize(w, h);
            pixels = decoded;
            format = TextureFormat.ARGB32;
            readable = !markNonReadable;
            if (markNonReadable)
            {
                pixels = null;
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect)
        {
            this.texture = texture;
            this.rect = rect;
        }

        public Texture2D texture { get; }
        public Rect rect { get; }

        /// <summary>
        /// pivot and pixelsPerUnit are dropped, unlike Unity, where the sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new(texture, rect);
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG into the texture, which takes the image's size. Returns false for
        /// data it can't decode (JPEG is not decoded here).</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }

            try
            {
                var image = Png.Decode(data);
                if (image.Pixels == null)
                {
                    return false;
                }

                tex.Load(image.Width, image.Height, image.Pixels, markNonReadable);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IndexOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>A PNG reader for non-interlaced images of any colour type and bit depth.</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static (int Width, int Height, Color32[] Pixels) Decode(byte[] data)
        {
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature))
            {
                return (0, 0, null);
            }

            int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
            byte[] palette = Array.Empty<byte>(), paletteAlpha = Array.Empty<byte>();
            var compressed = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = BigEndian(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                var body = data.AsSpan(at + 8, length);
                switch (type)
                {
                    case "IHDR":
                        width = BigEndian(data, at + 8);
                        height = BigEndian(data, at + 12);
                        depth = body[8];
                        colorType = body[9];
                        interlace = body[12];
                        break;
                    case "PLTE":
                        palette = body.ToArray();
                        break;
                    case "tRNS":
                        paletteAlpha = body.ToArray();
                        break;
                    case "IDAT":
                        compressed.Write(body);
                        break;
                }

                at += 12 + length;
            }

            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || channels == 0 || interlace != 0)
            {
                return (0, 0, null);
            }

            compressed.Position = 0;
            using var inflater = new ZLibStream(compressed, CompressionMode.Decompress);
            int bitsPerPixel = channels * depth, stride = (width * bitsPerPixel + 7) / 8, step = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[height * (stride + 1)];
            inflater.ReadExactly(raw);

            var previous = new byte[stride];
            var row = new byte[stride];
            var pixels = new Color32[width * height];
            int max = (1 << Math.Min(depth, 8)) - 1;
            Span<int> s = stackalloc int[4];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                Unfilter(filter, row, previous, step);
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        s[c] = Sample(row, (x * channels + c) * depth, depth);
                    }

                    byte Scale(int v) => colorType == 3 ? (byte)v : (byte)(v * 255 / max);
                    Color32 pixel = colorType switch
                    {
                        0 => new Color32(Scale(s[0]), Scale(s[0]), Scale(s[0]), 255),
                        2 => new Color32(Scale(s[0]), Scale(s[1]), Scale(s[2]), 255),
                        3 => new Color32(palette[s[0] * 3], palette[s[0] * 3 + 1], palette[s[0] * 3 + 2], s[0] < paletteAlpha.Length ? paletteAlpha[s[0]] : (byte)255),
                        4 => new Color32(Scale(s[0]), Scale(s[0]), Scale(s[0]), Scale(s[1])),
                        _ => new Color32(Scale(s[0]), Scale(s[1]), Scale(s[2]), Scale(s[3])),
                    };

                    // PNG rows run top down; Unity's run bottom up.
                    pixels[(height - 1 - y) * width + x] = pixel;
                }

                (previous, row) = (row, previous);
            }

            return (width, height, pixels);
        }

        private static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

        /// <summary>A sample at a bit offset; 16-bit samples keep their high byte.</summary>
        private static int Sample(byte[] row, int bit, int depth)
        {
            if (depth >= 8)
            {
                return row[bit / 8];
            }

            int shift = 8 - depth - bit % 8;
            return (row[bit / 8] >> shift) & ((1 << depth) - 1);
        }

        private static void Unfilter(int filter, byte[] row, byte[] previous, int step)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int left = i >= step ? row[i - step] : 0, up = previous[i], upLeft = i >= step ? previous[i - step] : 0;
                row[i] += filter switch
                {
                    1 => (byte)left,
                    2 => (byte)up,
                    3 => (byte)((left + up) / 2),
                    4 => Paeth(left, up, upLeft),
                    _ => (byte)0,
                };
            }
        }

        private static byte Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
        }
    }
}
