// Stand-in for UnityEngine.Graphics and UnityEngine.Rendering.CommandBuffer (Unity engine rendering): Blit really
// copies pixels (scaled, nearest texel); a command buffer records its commands and, when executed, carries out the
// render-target and clear ones (draws draw nothing).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // Copies source into dest, scaled to dest's size by nearest texel (dest null is the screen, which keeps nothing).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }
            Copy(source, dest);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null)
            {
                throw new System.ArgumentNullException(nameof(buffer));
            }
            buffer.Execute();
        }

        internal static void Copy(Texture source, Texture dest)
        {
            int sw = source.m_Width;
            int sh = source.m_Height;
            int dw = dest.m_Width;
            int dh = dest.m_Height;
            if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0)
            {
                return;
            }
            Color[] from = (Color[])source.Pixels.Clone();
            for (int y = 0; y < dh; y++)
            {
                int sy = Mathf.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int sx = Mathf.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    dest.WriteTexel(x, y, from[sy * sw + sx]);
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public class CommandBuffer : System.IDisposable
    {
        readonly List<System.Action<ExecutionState>> m_Commands = new List<System.Action<ExecutionState>>();

        internal sealed class ExecutionState
        {
            public RenderTexture Target;
        }

        public string name { get; set; } = string.Empty;

        public void Clear() => m_Commands.Clear();

        public void Release() => m_Commands.Clear();

        public void Dispose() => Release();

        public void SetRenderTarget(RenderTexture rt) => m_Commands.Add(state => state.Target = rt);

        // Colour clears fill the current target (the active texture when none was set); depth holds nothing to clear.
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (!clearColor)
            {
                return;
            }
            m_Commands.Add(state =>
            {
                RenderTexture target = state.Target != null ? state.Target : RenderTexture.active;
                if (target == null)
                {
                    return;
                }
                Color stored = target.Store(backgroundColor);
                Color[] pixels = target.Pixels;
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = stored;
                }
            });
        }

        // Draws nothing.
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount)
        {
        }

        internal void Execute()
        {
            var state = new ExecutionState();
            foreach (System.Action<ExecutionState> command in m_Commands.ToArray())
            {
                command(state);
            }
        }
    }
}
