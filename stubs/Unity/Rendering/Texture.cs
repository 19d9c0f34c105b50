// Stand-in for UnityEngine.Texture, Texture2D, TextureFormat, FilterMode and TextureWrapMode (Unity engine textures):
// textures hold real pixels (row 0 at the bottom), stored at their format's precision; SetPixel(s), GetPixel(s) and
// ReadPixels from RenderTexture.active really read and write them. Nothing is uploaded anywhere.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAHalf = 17,
        RGBAFloat = 20
    }

    // How finely a texture keeps each channel.
    internal enum TexelPrecision
    {
        Byte,
        Half,
        Float
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        FilterMode m_FilterMode = FilterMode.Bilinear;
        TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;
        // Null until first used; length width * height, row by row from the bottom.
        internal Color[] m_Pixels;

        public virtual int width
        {
            get => m_Width;
            set => throw new System.NotSupportedException("The width of this texture cannot be set.");
        }

        public virtual int height
        {
            get => m_Height;
            set => throw new System.NotSupportedException("The height of this texture cannot be set.");
        }

        public FilterMode filterMode
        {
            get => m_FilterMode;
            set => m_FilterMode = value;
        }

        public TextureWrapMode wrapMode
        {
            get => m_WrapMode;
            set => m_WrapMode = value;
        }

        internal virtual TexelPrecision Precision => TexelPrecision.Byte;

        // The pixel array, made (transparent black) on first use.
        internal Color[] Pixels
        {
            get
            {
                int count = Mathf.Max(0, m_Width) * Mathf.Max(0, m_Height);
                if (m_Pixels == null || m_Pixels.Length != count)
                {
                    m_Pixels = new Color[count];
                }
                return m_Pixels;
            }
        }

        internal Color ReadTexel(int x, int y) => Pixels[y * m_Width + x];

        internal void WriteTexel(int x, int y, Color c) => Pixels[y * m_Width + x] = Store(c);

        // A colour as this texture keeps it.
        internal Color Store(Color c)
        {
            switch (Precision)
            {
                case TexelPrecision.Byte:
                    return new Color(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
                case TexelPrecision.Half:
                    return new Color((float)(System.Half)c.r, (float)(System.Half)c.g, (float)(System.Half)c.b, (float)(System.Half)c.a);
                default:
                    return c;
            }
        }

        static float Byte(float v) => Mathf.Round(Mathf.Clamp01(v) * 255f) / 255f;
    }

    public class Texture2D : Texture
    {
        static Texture2D s_WhiteTexture;

        TextureFormat m_Format = TextureFormat.RGBA32;

        // For copies made by Instantiate.
        Texture2D()
        {
        }

        internal Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        internal Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear)
        {
        }

        // A mipCount of -1 means a full chain.
        internal Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0)
            {
                throw new System.ArgumentException("Texture2D: width and height must be above zero (" + width + "x" + height + ").");
            }
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
        }

        // A 4x4 opaque white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_WhiteTexture == null)
                {
                    var white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    var pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = Color.white;
                    }
                    white.SetPixels(pixels);
                    white.Apply(false, true);
                    s_WhiteTexture = white;
                }
                return s_WhiteTexture;
            }
        }

        internal TextureFormat format => m_Format;

        internal override TexelPrecision Precision =>
            m_Format == TextureFormat.RGBAFloat ? TexelPrecision.Float : m_Format == TextureFormat.RGBAHalf ? TexelPrecision.Half : TexelPrecision.Byte;

        public Color32[] GetPixels32()
        {
            Color[] pixels = Pixels;
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                result[i] = ToColor32(pixels[i]);
            }
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
            {
                return;
            }
            WriteTexel(x, y, color);
        }

        internal void SetPixels(Color[] colors)
        {
            CheckLength(colors, colors?.Length ?? 0);
            Color[] pixels = Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Store(colors[i]);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckLength(colors, colors?.Length ?? 0);
            Color[] pixels = Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = colors[i];
                pixels[i] = Store(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        // Nothing is uploaded; the pixels are already where they are read from.
        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // Copies a block of RenderTexture.active (the blank screen when none) into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            int sx = Mathf.RoundToInt(source.x);
            int sy = Mathf.RoundToInt(source.y);
            int w = Mathf.RoundToInt(source.width);
            int h = Mathf.RoundToInt(source.height);
            int fromWidth = from != null ? from.width : Screen.width;
            int fromHeight = from != null ? from.height : Screen.height;
            for (int j = 0; j < h; j++)
            {
                int ry = sy + j;
                int ty = destY + j;
                if (ry < 0 || ry >= fromHeight || ty < 0 || ty >= m_Height)
                {
                    continue;
                }
                for (int i = 0; i < w; i++)
                {
                    int rx = sx + i;
                    int tx = destX + i;
                    if (rx < 0 || rx >= fromWidth || tx < 0 || tx >= m_Width)
                    {
                        continue;
                    }
                    WriteTexel(tx, ty, from != null ? from.ReadTexel(rx, ry) : Color.black);
                }
            }
        }

        void CheckLength(System.Array colors, int length)
        {
            if (colors == null || length < m_Width * m_Height)
            {
                throw new System.ArgumentException("Texture2D: the array has " + length + " colours; the texture needs " + (m_Width * m_Height) + ".");
            }
        }

        internal static Color32 ToColor32(Color c) => new Color32(
            (byte)Mathf.Round(Mathf.Clamp01(c.r) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.b) * 255f),
            (byte)Mathf.Round(Mathf.Clamp01(c.a) * 255f));
    }
}
