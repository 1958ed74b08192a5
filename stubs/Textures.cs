// Stand-in for the engine's textures, sprites and materials: they keep their pixels and settings in memory, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Linear }

    /// <summary>Pixels are kept row by row from the bottom row up: pixel (x, y) is at y * width + x.</summary>
    public class Texture : Object
    {
        internal readonly Color[] pixels;

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        private protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        /// <summary>Always true: every stand-in texture keeps its pixels readable.</summary>
        public bool isReadable => true;

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && x < width && y >= 0 && y < height) pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length)
                throw new ArgumentException($"SetPixels needs {pixels.Length} colours, got {colors.Length}");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>Writes a block of <paramref name="blockWidth"/> × <paramref name="blockHeight"/> colours, rows from the bottom, at (x, y).</summary>
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight)
                throw new ArgumentException($"SetPixels needs {blockWidth * blockHeight} colours, got {colors.Length}");
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        private void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > width || y + h > height)
                throw new ArgumentException($"Block ({x}, {y}, {w}, {h}) is outside the {width}x{height} texture");
        }

        /// <summary>Nothing to upload here: the pixels set are already the texture's pixels.</summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies the area <paramref name="source"/> of RenderTexture.active to (destX, destY); the part outside either texture is skipped.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels: no RenderTexture is active");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
            {
                int fromY = sy + row, toY = destY + row;
                if (fromY < 0 || fromY >= src.height || toY < 0 || toY >= height) continue;
                for (int col = 0; col < w; col++)
                {
                    int fromX = sx + col, toX = destX + col;
                    if (fromX < 0 || fromX >= src.width || toX < 0 || toX >= width) continue;
                    pixels[toY * width + toX] = src.pixels[fromY * src.width + fromX];
                }
            }
        }

        /// <summary>A PNG file's bytes (8-bit RGBA, top row first).</summary>
        public byte[] EncodeToPNG()
        {
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int outRow = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x];
                    int o = (outRow * width + x) * 4;
                    bytes[o] = ToByte(c.r);
                    bytes[o + 1] = ToByte(c.g);
                    bytes[o + 2] = ToByte(c.b);
                    bytes[o + 3] = ToByte(c.a);
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(bytes, width, height, ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        private static byte ToByte(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>The render target that Texture2D.ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, stretched (nearest pixel) when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[sy * source.width + x * source.width / dest.width];
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>The sprite's area on its texture, in pixels.</summary>
        public Rect rect { get; private set; }
        /// <summary>The sprite's origin, in pixels from the bottom-left of its rect.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        /// <summary>In the sprite's local units: size = rect size / pixelsPerUnit, the pivot at (0, 0).</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit,
                                         (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary><paramref name="pivot"/> is normalized: (0.5, 0.5) is the centre of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    /// <summary>Keeps the textures set on it by property name.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material() { }

        /// <summary>A copy with the same name and properties.</summary>
        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
        }

        public void SetTexture(string name, Texture value) => _textures[name] = value;

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
    }
}
