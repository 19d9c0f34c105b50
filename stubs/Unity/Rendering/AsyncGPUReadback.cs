// Stand-in for UnityEngine.Rendering.AsyncGPUReadback and AsyncGPUReadbackRequest (Unity engine GPU readback): a
// request copies the texture's current pixels (in the asked format) and completes at the start of the next frame
// (or at once on WaitForCompletion), then calls its callback; GetData hands the pixels back.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[] Data;
            public int Width;
            public int Height;
            public bool Done;
            public bool HasError;
            public Action<AsyncGPUReadbackRequest> Callback;
        }

        internal State m_State;

        internal AsyncGPUReadbackRequest(State state)
        {
            m_State = state;
        }

        public bool done => m_State == null || m_State.Done;

        public bool hasError => m_State == null || m_State.HasError;

        public void WaitForCompletion() => AsyncGPUReadback.Complete(m_State);

        // The pixels as T (Color for RGBAFloat, Color32 or byte for RGBA32, ...).
        public NativeArray<T> GetData<T>() where T : struct => GetData<T>(0);

        internal NativeArray<T> GetData<T>(int layer) where T : struct
        {
            if (m_State == null || !m_State.Done || m_State.HasError || m_State.Data == null)
            {
                throw new InvalidOperationException("Cannot access the data as it is not available");
            }
            if (layer != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), "Layer index is out of range 0 to 0");
            }
            int size = Marshal.SizeOf<T>();
            if (size <= 0 || m_State.Data.Length % size != 0)
            {
                throw new ArgumentException("Type passed to GetData can't capture the data: its size does not divide " + m_State.Data.Length + " bytes.");
            }
            T[] values = MemoryMarshal.Cast<byte, T>(m_State.Data).ToArray();
            return new NativeArray<T>(values, Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest.State> s_Pending = new List<AsyncGPUReadbackRequest.State>();

        static AsyncGPUReadback()
        {
            EngineLoop.BeforeFrame += CompletePending;
            EngineLoop.Reset += s_Pending.Clear;
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) =>
            Queue(src, mipIndex, 0, src != null ? src.m_Width : 0, 0, src != null ? src.m_Height : 0, dstFormat, callback);

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            Action<AsyncGPUReadbackRequest> callback = null) =>
            Queue(src, mipIndex, x, width, y, height, null, callback);

        static AsyncGPUReadbackRequest Queue(Texture src, int mipIndex, int x, int width, int y, int height, TextureFormat? format,
            Action<AsyncGPUReadbackRequest> callback)
        {
            var state = new AsyncGPUReadbackRequest.State { Callback = callback, Width = width, Height = height };
            if (src == null || mipIndex != 0 || x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > src.m_Width || y + height > src.m_Height)
            {
                state.HasError = true;
            }
            else
            {
                state.Data = Encode(src, x, y, width, height, format ?? NativeFormat(src));
            }
            s_Pending.Add(state);
            return new AsyncGPUReadbackRequest(state);
        }

        internal static void Complete(AsyncGPUReadbackRequest.State state)
        {
            if (state == null || state.Done)
            {
                return;
            }
            state.Done = true;
            s_Pending.Remove(state);
            if (state.Callback == null)
            {
                return;
            }
            try
            {
                state.Callback(new AsyncGPUReadbackRequest(state));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Requests made before this frame began; ones made by the callbacks wait for the next frame.
        static void CompletePending()
        {
            foreach (AsyncGPUReadbackRequest.State state in s_Pending.ToArray())
            {
                Complete(state);
            }
        }

        static TextureFormat NativeFormat(Texture src)
        {
            if (src is Texture2D t2)
            {
                return t2.format;
            }
            return src.Precision == TexelPrecision.Half ? TextureFormat.RGBAHalf
                : src.Precision == TexelPrecision.Float ? TextureFormat.RGBAFloat
                : TextureFormat.RGBA32;
        }

        static byte[] Encode(Texture src, int x0, int y0, int width, int height, TextureFormat format)
        {
            int bytesPerTexel = format == TextureFormat.RGBAFloat ? 16 : format == TextureFormat.RGBAHalf ? 8 : 4;
            var data = new byte[width * height * bytesPerTexel];
            Span<float> floats = MemoryMarshal.Cast<byte, float>(data.AsSpan());
            Span<Half> halves = MemoryMarshal.Cast<byte, Half>(data.AsSpan());
            int i = 0;
            for (int y = y0; y < y0 + height; y++)
            {
                for (int x = x0; x < x0 + width; x++, i++)
                {
                    Color c = src.ReadTexel(x, y);
                    switch (format)
                    {
                        case TextureFormat.RGBAFloat:
                            floats[i * 4] = c.r;
                            floats[i * 4 + 1] = c.g;
                            floats[i * 4 + 2] = c.b;
                            floats[i * 4 + 3] = c.a;
                            break;
                        case TextureFormat.RGBAHalf:
                            halves[i * 4] = (Half)c.r;
                            halves[i * 4 + 1] = (Half)c.g;
                            halves[i * 4 + 2] = (Half)c.b;
                            halves[i * 4 + 3] = (Half)c.a;
                            break;
                        case TextureFormat.ARGB32:
                        {
                            Color32 b = Texture2D.ToColor32(c);
                            data[i * 4] = b.a;
                            data[i * 4 + 1] = b.r;
                            data[i * 4 + 2] = b.g;
                            data[i * 4 + 3] = b.b;
                            break;
                        }
                        default:
                        {
                            Color32 b = Texture2D.ToColor32(c);
                            data[i * 4] = b.r;
                            data[i * 4 + 1] = b.g;
                            data[i * 4 + 2] = b.b;
                            data[i * 4 + 3] = b.a;
                            break;
                        }
                    }
                }
            }
            return data;
        }
    }
}
