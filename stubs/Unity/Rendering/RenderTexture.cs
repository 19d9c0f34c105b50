// Stand-in for UnityEngine.RenderTexture, RenderTextureFormat and RenderTextureReadWrite (Unity engine render
// targets): a real pixel buffer (nothing renders into it; Graphics.Blit, command-buffer clears and ReadPixels use
// it), the active target, and a pool for GetTemporary / ReleaseTemporary.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
        DefaultHDR = 9
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        static readonly List<RenderTexture> s_FreeTemporaries = new List<RenderTexture>();

        int m_Depth;
        RenderTextureFormat m_Format = RenderTextureFormat.Default;
        RenderTextureReadWrite m_ReadWrite = RenderTextureReadWrite.Default;
        int m_AntiAliasing = 1;
        bool m_UseMipMap;
        bool m_AutoGenerateMips = true;
        bool m_Temporary;

        static RenderTexture()
        {
            EngineLoop.Reset += () =>
            {
                s_Active = null;
                s_FreeTemporaries.Clear();
            };
        }

        // For copies made by Instantiate.
        RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
            m_Depth = depth;
            m_Format = format;
            m_ReadWrite = readWrite;
        }

        // The target that ReadPixels reads and that rendering without a camera target would draw to (null = screen).
        public static RenderTexture active
        {
            get => s_Active;
            set => s_Active = value;
        }

        public override int width
        {
            get => m_Width;
            set
            {
                m_Width = value;
                m_Pixels = null;
            }
        }

        public override int height
        {
            get => m_Height;
            set
            {
                m_Height = value;
                m_Pixels = null;
            }
        }

        public RenderTextureFormat format
        {
            get => m_Format;
            set => m_Format = value;
        }

        public int antiAliasing
        {
            get => m_AntiAliasing;
            set => m_AntiAliasing = value;
        }

        public bool useMipMap
        {
            get => m_UseMipMap;
            set => m_UseMipMap = value;
        }

        public bool autoGenerateMips
        {
            get => m_AutoGenerateMips;
            set => m_AutoGenerateMips = value;
        }

        internal override TexelPrecision Precision => m_Format == RenderTextureFormat.DefaultHDR ? TexelPrecision.Half : TexelPrecision.Byte;

        public bool Create()
        {
            _ = Pixels;
            return true;
        }

        // Frees the pixels; they come back cleared when the texture is used again.
        public void Release()
        {
            m_Pixels = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(width, height, depthBuffer, format, readWrite, 1);

        // A free pooled texture of the same description when there is one (its old pixels kept), else a new one.
        internal static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            for (int i = 0; i < s_FreeTemporaries.Count; i++)
            {
                RenderTexture free = s_FreeTemporaries[i];
                if (free == null)
                {
                    s_FreeTemporaries.RemoveAt(i--);
                    continue;
                }
                if (free.m_Width == width && free.m_Height == height && free.m_Depth == depthBuffer && free.m_Format == format
                    && free.m_ReadWrite == readWrite && free.m_AntiAliasing == antiAliasing)
                {
                    s_FreeTemporaries.RemoveAt(i);
                    return free;
                }
            }
            var texture = new RenderTexture(width, height, depthBuffer, format, readWrite)
            {
                name = "TempBuffer " + width + "x" + height,
                m_AntiAliasing = antiAliasing,
                m_Temporary = true
            };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temp.m_Temporary || s_FreeTemporaries.Contains(temp))
            {
                return;
            }
            s_FreeTemporaries.Add(temp);
        }
    }
}
