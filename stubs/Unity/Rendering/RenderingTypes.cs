// Stand-in for UnityEngine.Rendering's plain types (Unity engine rendering): BlendMode, CullMode, GraphicsDeviceType,
// RenderQueue and ShadowCastingMode with Unity's numbers, and GraphicsSettings with the pipeline asset in use.
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0,
    }

    public enum GraphicsDeviceType
    {
        OpenGLCore = 17,
        Null = 4
    }

    public enum RenderQueue
    {
        Transparent = 3000,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public sealed class GraphicsSettings : Object
    {
        static RenderPipelineAsset s_CurrentRenderPipeline;

        GraphicsSettings()
        {
        }

        // The project renders with URP: one plain URP asset unless the host sets another.
        public static RenderPipelineAsset currentRenderPipeline
        {
            get
            {
                if (s_CurrentRenderPipeline == null)
                {
                    var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                    asset.name = "UniversalRenderPipelineAsset";
                    s_CurrentRenderPipeline = asset;
                }
                return s_CurrentRenderPipeline;
            }
        }

        internal static void SetRenderPipeline(RenderPipelineAsset asset) => s_CurrentRenderPipeline = asset;
    }
}
