// Stand-in for UnityEngine.Rendering.Universal (Unity's Universal Render Pipeline): the per-camera data, the pipeline
// asset and the post-processing volume components hold their settings; nothing is rendered or post-processed.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None = 0
    }

    public enum CameraOverrideOption
    {
        On = 1,
        UsePipelineSettings = 2
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1
    }

    public enum DepthOfFieldMode
    {
        Off = 0,
        Gaussian = 1
    }

    public enum FilmGrainLookup
    {
        Thin1 = 0,
        Thin2 = 1
    }

    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        bool m_RenderPostProcessing;
        AntialiasingMode m_Antialiasing = AntialiasingMode.None;
        bool m_RenderShadows = true;
        CameraOverrideOption m_RequiresDepthOption = CameraOverrideOption.UsePipelineSettings;

        public bool renderPostProcessing
        {
            get => m_RenderPostProcessing;
            set => m_RenderPostProcessing = value;
        }

        public AntialiasingMode antialiasing
        {
            get => m_Antialiasing;
            set => m_Antialiasing = value;
        }

        public bool renderShadows
        {
            get => m_RenderShadows;
            set => m_RenderShadows = value;
        }

        public CameraOverrideOption requiresDepthOption
        {
            get => m_RequiresDepthOption;
            set => m_RequiresDepthOption = value;
        }
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added when it has none.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            UniversalAdditionalCameraData data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        internal bool m_SupportsAdditionalLightShadows = true;

        public bool supportsAdditionalLightShadows => m_SupportsAdditionalLightShadows;
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float>(10f);
        public VolumeParameter<float> gaussianEnd = new VolumeParameter<float>(30f);
        public VolumeParameter<float> gaussianMaxRadius = new VolumeParameter<float>(1f);
        public VolumeParameter<bool> highQualitySampling = new VolumeParameter<bool>(false);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new VolumeParameter<FilmGrainLookup>(FilmGrainLookup.Thin1);
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> response = new VolumeParameter<float>(0.8f);
    }

    public sealed class ShadowsMidtonesHighlights : VolumeComponent
    {
        public VolumeParameter<Vector4> shadows = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> midtones = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> highlights = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.black);
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> smoothness = new VolumeParameter<float>(0.2f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new VolumeParameter<float>(0f);
        public VolumeParameter<float> tint = new VolumeParameter<float>(0f);
    }
}
