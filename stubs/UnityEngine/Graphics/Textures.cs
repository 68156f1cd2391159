// Stand-in for UnityEngine's textures and sprites (not Unity's code): Texture2D holds real 8-bit pixels; render textures stay blank (no renderer).
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get { return m_width; } }
        public int height { get { return m_height; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels row by row from the bottom-left corner, 8 bits a channel.
    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        internal Color32[] m_pixels = new Color32[0];

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; internal set; }

        // A 4x4 white texture shared by everyone.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < s_white.m_pixels.Length; i++) s_white.m_pixels[i] = new Color32(255, 255, 255, 255);
                }
                return s_white;
            }
        }

        // New size with cleared pixels (used by image loading).
        internal void Reinitialize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            m_width = width; m_height = height;
            m_pixels = new Color32[width * height];
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, m_width - 1); y = Mathf.Clamp(y, 0, m_height - 1); }
            else { x = ((x % m_width) + m_width) % m_width; y = ((y % m_height) + m_height) % m_height; }
            return y * m_width + x;
        }

        public void SetPixel(int x, int y, Color color) { if (m_pixels.Length > 0) m_pixels[Index(x, y)] = color; }
        public Color GetPixel(int x, int y) { return m_pixels.Length > 0 ? (Color)m_pixels[Index(x, y)] : Color.clear; }

        public Color[] GetPixels() { return GetPixels(0, 0, m_width, m_height); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            Color[] result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) result[j * blockWidth + i] = m_pixels[(y + j) * m_width + x + i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length) throw new ArgumentException("SetPixels needs width * height colors.");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() { return (Color32[])m_pixels.Clone(); }

        private void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_width || y + h > m_height)
                throw new ArgumentException("Block (" + x + "," + y + "," + w + "," + h + ") lies outside the " + m_width + "x" + m_height + " texture.");
        }

        // Pixels live on the CPU side only, so there is nothing to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies a block of the active render target into the texture. Nothing is ever drawn into a
        // render target here, so the block comes out blank (transparent black).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = RenderTexture.BlankPixel;
                }
        }
    }

    // A render target: its size; its contents stay blank (no renderer draws into it).
    public class RenderTexture : Texture
    {
        internal static readonly Color32 BlankPixel = new Color32(0, 0, 0, 0);
        static RenderTexture() { Host.Resetting += () => active = null; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width; m_height = height;
        }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
    }

    // A rectangle of a texture shown as an image.
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, textureRect = rect };
        }
    }
}
