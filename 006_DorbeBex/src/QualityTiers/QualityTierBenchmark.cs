/*
 * Scores the GPU by drawing a fullscreen triangle with the given shader into a 1024 × 1024 target,
 * sampling a fixed-seed noise texture, and timing how long a batch of draws takes to finish. Run
 * warms up once, doubles the draw count until a batch lasts at least 30 ms, then keeps the fastest
 * of further batches until three samples and a settle period are done or the 2 s budget runs out.
 * The score is megapixels per second; NaN means no score, and every temporary object is destroyed
 * in finally.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace QualityTiers
{
    /// <summary>
    /// Versioned staged GPU probe. The version belongs in telemetry and docs so
    /// old PC-comparison numbers can never be silently mixed with old conditions.
    /// </summary>
    public static class QualityTierBenchmark
    {
        public const int Version = 1;

        const int TargetSize = 1024;
        const int NoiseSize = 256;
        const int MaxDraws = 1024;
        const double MinTimedSeconds = 0.03; // resolves a modern GPU without parking a 60 Hz frame
        const double SettleSeconds = 0.8;    // lets browser/editor throttling and clocks come down
        const double BudgetSeconds = 2.0;    // hard cap from Boot to Main Menu
        const int MinSamples = 3;

        public static float Run(Shader shader)
        {
            if (shader == null || !shader.isSupported)
            {
                Debug.LogWarning("[QualityTiers] Benchmark shader is missing or unsupported on this GPU.");
                // NaN rather than zero lets callers tell a missing score from a slow device;
                // TierDecision.HasBenchmarkScore tests for it.
                return float.NaN;
            }

            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            var noise = CreateNoiseTexture();
            material.SetTexture("_NoiseTex", noise);

            var target = new RenderTexture(TargetSize, TargetSize, 0, RenderTextureFormat.ARGB32)
            {
                name = "Quality Tier Benchmark",
                hideFlags = HideFlags.HideAndDontSave
            };
            target.Create();
            var readback = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var commands = new CommandBuffer { name = "Quality Tier Benchmark" };

            try
            {
                var watch = Stopwatch.StartNew();

                // First pass uses pipelines/textures/driver work that steady state does not.
                Measure(commands, material, target, readback, 1);

                // The warm-up time is discarded. Doubling stops at whichever comes first: a batch
                // lasting 30 ms, 1024 draws, or the 2 s budget, so a slow GPU stops at a small
                // count while a fast one climbs.
                int draws = 1;
                double seconds = Measure(commands, material, target, readback, draws);
                while (seconds < MinTimedSeconds && draws < MaxDraws && watch.Elapsed.TotalSeconds < BudgetSeconds)
                {
                    draws *= 2;
                    seconds = Measure(commands, material, target, readback, draws);
                }

                // The batch that ended the ramp is the first sample; the loop adds up to two more
                // at the same draw count, keeping the minimum.
                var best = seconds;
                // The settle deadline is counted from the end of the ramp, not from the start of
                // Run.
                var settleUntil = watch.Elapsed.TotalSeconds + SettleSeconds;
                for (int sample = 1; sample < MinSamples && watch.Elapsed.TotalSeconds < BudgetSeconds; sample++)
                {
                    best = Math.Min(best, Measure(commands, material, target, readback, draws));
                }

                // A just-finished Unity compile or importer handoff can still make
                // the first timed sample high. GPUs also ignore clock hints for the
                // front part of a browser benchmark, so keep measuring until the
                // device looks settled or the same 2 s Boot budget expires.
                while (watch.Elapsed.TotalSeconds < settleUntil && watch.Elapsed.TotalSeconds < BudgetSeconds)
                {
                    best = Math.Min(best, Measure(commands, material, target, readback, draws));
                }

                // Millions of pixels shaded per second: with 64 draws and a best time of 0.04 s,
                // 1024 × 1024 × 64 / 1e6 / 0.04 ≈ 1678.
                return (float)(((double)TargetSize * TargetSize * draws) / 1.0e6 / best);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                return float.NaN;
            }
            finally
            {
                // Runs on every exit, including the NaN return, releasing the command buffer and
                // target memory and destroying all four hidden objects.
                commands.Release();
                target.Release();
                UnityEngine.Object.DestroyImmediate(target);
                UnityEngine.Object.DestroyImmediate(readback);
                UnityEngine.Object.DestroyImmediate(noise);
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        static double Measure(CommandBuffer commands, Material material, RenderTexture target, Texture2D readback, int draws)
        {
            commands.Clear();
            commands.SetRenderTarget(target);
            // Only colour is cleared, since the target was created without a depth buffer.
            commands.ClearRenderTarget(false, true, Color.clear);
            for (int draw = 0; draw < draws; draw++)
            {
                // Unity 6 CommandBuffer has no instance-count overload. Repeating
                // the exact same fullscreen triangle keeps shader work identical.
                commands.DrawProcedural(Matrix4x4.identity, material, 0, MeshTopology.Triangles, 3);
            }

            // The stopwatch starts after recording, so only submission and GPU execution up to the
            // completion wait are timed.
            var watch = Stopwatch.StartNew();
            Graphics.ExecuteCommandBuffer(commands);
            WaitForGpu(target, readback);
            return watch.Elapsed.TotalSeconds;
        }

        static void WaitForGpu(RenderTexture target, Texture2D readback)
        {
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // A 1x1 read from a 1024x1024 RT is a real GPU completion fence
                // without copying a megabyte-sized frame to the CPU like ReadPixels.
                AsyncGPUReadback.Request(target, 0, 0, 1, 0, 1, 0, 1).WaitForCompletion();
                return;
            }

            // Fallback wait: a one-pixel ReadPixels blocks until the target is rendered, and the
            // previously active render texture is restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0f, 0f, 1f, 1f), 0, 0, false);
            RenderTexture.active = previous;
        }

        static Texture2D CreateNoiseTexture()
        {
            var noise = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBA32, false)
            {
                name = "Quality Tier Benchmark Noise",
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            // The fixed seed gives identical noise on every run, so texture content never changes
            // the score.
            var random = new System.Random(1234);
            var pixels = new Color32[NoiseSize * NoiseSize];
            var bytes = new byte[4];
            for (int i = 0; i < pixels.Length; i++)
            {
                random.NextBytes(bytes);
                pixels[i] = new Color32(bytes[0], bytes[1], bytes[2], bytes[3]);
            }
            noise.SetPixels32(pixels);
            // No mipmaps are generated, and the CPU copy is released after upload because the
            // pixels are never read back.
            noise.Apply(false, true);
            return noise;
        }
    }
}
