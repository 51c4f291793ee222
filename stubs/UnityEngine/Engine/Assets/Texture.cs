// Stands in for the Unity engine: Texture, Texture2D (pixels kept in memory, bottom row first as in
// Unity) and RenderTexture (a plain holder: nothing is rendered into it).
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] m_Pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// textureFormat and mipChain are ignored in this stub: every texture keeps one level of
        /// Color32 pixels, while Unity stores the given format and, with mipChain, a chain of
        /// smaller levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        public Color[] GetPixels()
        {
            Color[] colors = new Color[m_Pixels.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = m_Pixels[i];
            }
            return colors;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < colors.Length; i++)
            {
                m_Pixels[i] = colors[i];
            }
        }

        /// <summary>Copies the rectangle of RenderTexture.active into this texture at (destX, destY); nothing is rendered here, so the pixels read are blank (transparent).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = Math.Min((int)source.width, width - destX);
            int h = Math.Min((int)source.height, height - destY);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    m_Pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 0);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are ignored in this stub and no pixels are held, unlike a Unity
        /// RenderTexture, which keeps both for rendering.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTexture(int width, int height, int depth, Experimental.Rendering.DefaultFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat
    {
        LDR = 0,
        HDR = 1
    }
}
