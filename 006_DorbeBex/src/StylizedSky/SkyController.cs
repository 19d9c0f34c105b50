/*
 * Keeps a private runtime copy of the chosen skybox material and pushes time-of-day and
 * day-to-night values into it. Colours come from gradients sampled at the hour divided by 24.
 * Sizes, softness, glow and cloud settings blend linearly between their day and night values by
 * the night blend. Setting TimeOfDay or NightBlend, enabling the component and editing it in the
 * inspector all go through Apply, which first makes sure the copy exists and then writes only the
 * properties whose values differ. The copy becomes the scene skybox when the scene showed the
 * asset or nothing, and disabling puts the asset back and destroys the copy.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace StylizedSky
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Rendering/Sky Controller")]
    public class SkyController : MonoBehaviour
    {
        [Header("Time of Day")]
        [Range(0f, 24f)]
        [Tooltip("Time of day in hours. Normally driven by SkyLightController.")]
        [SerializeField] float _timeOfDay = 12f;

        [Header("References")]
        [Tooltip("Skybox material asset (e.g. SkyStylized_001). Never written to: the controller renders and drives an instance of it.")]
        [SerializeField] Material _skyMaterial;

        [Header("Sky Colors Over the Day (Night 0%, Dawn 25%, Day 50%, Dusk 75%, Night 100%)")]
        [SerializeField] Gradient _zenithColor = TimeOfDayGradient(
            new Color(0.20392159f, 0.18039216f, 0.47450984f),
            new Color(0.50158626f, 0.35444108f, 0.5566038f),
            new Color(0.32941172f, 0.51287746f, 0.8745098f),
            new Color(0.4820693f, 0.36044857f, 0.509434f));

        [SerializeField] Gradient _horizonColor = TimeOfDayGradient(
            new Color(0.11764707f, 0.14117648f, 0.22352943f),
            new Color(0.8113208f, 0.4789172f, 0.3980064f),
            new Color(0.4784314f, 0.5803922f, 0.65882355f),
            new Color(0.8679245f, 0.4561413f, 0.26201496f));

        [SerializeField] Gradient _groundColor = TimeOfDayGradient(
            new Color(0.07075471f, 0.07075471f, 0.09433961f),
            new Color(0.2316732f, 0.18115878f, 0.2783019f),
            new Color(0.27058825f, 0.3372549f, 0.3529412f),
            new Color(0.17449456f, 0.1327652f, 0.24056602f));

        [Header("Sun (Day)")]
        [Tooltip("Sun disk and glow colour over the day (Night 0%, Dawn 25%, Day 50%, Dusk 75%). The disk is drawn at 2.5x this colour.")]
        [SerializeField] Gradient _sunColor = TimeOfDayGradient(
            Color.black,
            new Color(1f, 0.8784314f, 0.6f),
            new Color(1f, 0.98039216f, 0.9019608f),
            new Color(1f, 0.5803921f, 0.27843136f));

        [Range(0f, 1f)]
        [Tooltip("Angular radius of the disk, in radians.")]
        [FormerlySerializedAs("_sunMoonSize")]
        [SerializeField] float _sunSize = 0.044f;

        [Range(0f, 1f)]
        [Tooltip("Angular width of the disk's soft edge, in radians.")]
        [FormerlySerializedAs("_sunMoonSoftness")]
        [SerializeField] float _sunSoftness = 0.006f;

        [Range(0.1f, 2f)]
        [Tooltip("How far the glow spreads around the disk.")]
        [FormerlySerializedAs("_sunMoonGlowSpread")]
        [SerializeField] float _sunGlowSpread = 0.209f;

        [Range(0f, 5f)]
        [FormerlySerializedAs("_sunMoonGlowIntensity")]
        [SerializeField] float _sunGlowIntensity = 1f;

        /// <summary>
        /// Used only to seed the default moon gradient below.
        /// </summary>
        static readonly Color OldMoonColor = new Color(1f, 0.9914736f, 0.9339623f);

        [Header("Moon (Night)")]
        [Tooltip("Moon disk and glow colour over the day (Night 0%, Dawn 25%, Day 50%, Dusk 75%). Shown at this brightness, unlike the sun's 2.5x disk boost.")]
        [SerializeField] Gradient _moonColor = TimeOfDayGradient(
            OldMoonColor,
            ScaleLinear(OldMoonColor, 0.3f),
            Color.black,
            ScaleLinear(OldMoonColor, 0.3f));

        [Range(0f, 1f)]
        [Tooltip("Angular radius of the disk, in radians.")]
        [SerializeField] float _moonSize = 0.030f;

        [Range(0f, 1f)]
        [Tooltip("Angular width of the disk's soft edge, in radians.")]
        [SerializeField] float _moonSoftness = 0.005f;

        [Range(0.1f, 2f)]
        [Tooltip("How far the glow spreads around the disk.")]
        [SerializeField] float _moonGlowSpread = 0.160f;

        [Range(0f, 5f)]
        [SerializeField] float _moonGlowIntensity = 0.52f;

        [Header("Day / Night")]
        [Range(0f, 1f)]
        [Tooltip("0 = the light is the sun, 1 = the light is the moon. Blends the Sun and Moon settings below. Normally driven by SkyLightController.")]
        [SerializeField] float _nightBlend;

        [Header("Clouds")]
        [Tooltip("Cloud colour over the day (Night 0%, Dawn 25%, Day 50%, Dusk 75%).")]
        [SerializeField] Gradient _cloudColor = TimeOfDayGradient(
            new Color(0.16945532f, 0.21358433f, 0.3207547f),
            new Color(1f, 0.7803922f, 0.6784314f),
            new Color(1f, 1f, 1f),
            new Color(1f, 0.5787864f, 0.4433962f));

        [Tooltip("Cloud shadow colour over the day (Night 0%, Dawn 25%, Day 50%, Dusk 75%).")]
        [SerializeField] Gradient _cloudShadowColor = TimeOfDayGradient(
            new Color(0.054512277f, 0.07388825f, 0.11792451f),
            new Color(0.7594340f, 0.6126497f, 0.5444999f),
            new Color(0.764151f, 0.764151f, 0.764151f),
            new Color(0.3254717f, 0.23717444f, 0.20879316f));

        /// <summary>
        /// CloudCoverage and CloudSharpness lerp each day/night pair by the night blend. With equal
        /// defaults, the blend changes nothing until one value of a pair is edited.
        /// </summary>
        [SerializeField, Range(0f, 2f)] float _dayCloudCoverage = 0.26f;
        [SerializeField, Range(0f, 2f)] float _nightCloudCoverage = 0.26f;
        [SerializeField, Range(0f, 1f)] float _dayCloudSharpness = 0.864f;
        [SerializeField, Range(0f, 1f)] float _nightCloudSharpness = 0.864f;

        /// <summary>
        /// _instanceMaterial is the copy that is written to. _instanceSource records which asset it
        /// was cloned from, so that a swapped _skyMaterial can be detected.
        /// </summary>
        Material _instanceMaterial;
        Material _instanceSource;

        /// <summary>
        /// Raised only from OnValidate after inspector edits, never by the TimeOfDay or NightBlend
        /// setters.
        /// </summary>
        public event Action Changed;

        public Material SkyMaterial => _skyMaterial;
        /// <summary>
        /// Null until Apply has built the copy, and null again after OnDisable or while no sky
        /// material is set.
        /// </summary>
        public Material ActiveMaterial => _instanceMaterial;

        public float TimeOfDay
        {
            get => _timeOfDay;
            set
            {
                // Mathf.Repeat wraps rather than clamps: 25 becomes 1 and -1 becomes 23.
                float t = Mathf.Repeat(value, 24f);
                // An unchanged hour returns before Apply, so setting the same value repeatedly
                // does no material work.
                if (t == _timeOfDay) return;
                _timeOfDay = t;
                if (isActiveAndEnabled)
                    Apply();
            }
        }

        public float NightBlend
        {
            get => _nightBlend;
            set
            {
                // Unlike the hour, the blend is clamped, so 1.3 becomes 1 and -0.2 becomes 0.
                float v = Mathf.Clamp01(value);
                if (v == _nightBlend) return;
                _nightBlend = v;
                if (isActiveAndEnabled)
                    Apply();
            }
        }

        /// <summary>
        /// With the defaults at a night blend of 0.5, the size is (0.044 + 0.030) / 2 = 0.037
        /// radians.
        /// </summary>
        public float SunMoonSize => Mathf.Lerp(_sunSize, _moonSize, _nightBlend);
        public float SunMoonSoftness => Mathf.Lerp(_sunSoftness, _moonSoftness, _nightBlend);
        public float SunMoonGlowSpread => Mathf.Lerp(_sunGlowSpread, _moonGlowSpread, _nightBlend);
        public float SunMoonGlowIntensity => Mathf.Lerp(_sunGlowIntensity, _moonGlowIntensity, _nightBlend);

        public Color SunColor => EvaluateSunColor(_timeOfDay);
        public Color MoonColor => EvaluateMoonColor(_timeOfDay);
        /// <summary>
        /// Samples the moon gradient at hour 0 regardless of the current time.
        /// </summary>
        public Color NightMoonColor => EvaluateMoonColor(0f);
        /// <summary>
        /// The moon colour is scaled to 0.4 linear brightness before the blend. A default night
        /// channel of 1 gives 0.4 linear, roughly 0.66 in gamma, and at a blend of 1 this value
        /// replaces the sun colour entirely.
        /// </summary>
        public Color SunMoonColor => Color.Lerp(SunColor, ScaleLinear(MoonColor, 0.4f), _nightBlend);
        public Color ZenithColor => Evaluate(_zenithColor, _timeOfDay);
        public Color HorizonColor => Evaluate(_horizonColor, _timeOfDay);
        public Color GroundColor => Evaluate(_groundColor, _timeOfDay);
        public Color CloudColor => Evaluate(_cloudColor, _timeOfDay);
        public Color CloudShadowColor => Evaluate(_cloudShadowColor, _timeOfDay);
        public float CloudCoverage => Mathf.Lerp(_dayCloudCoverage, _nightCloudCoverage, _nightBlend);
        public float CloudSharpness => Mathf.Lerp(_dayCloudSharpness, _nightCloudSharpness, _nightBlend);

        public Color EvaluateSunColor(float timeOfDay)
        {
            return Evaluate(_sunColor, timeOfDay);
        }

        public Color EvaluateMoonColor(float timeOfDay)
        {
            return Evaluate(_moonColor, timeOfDay);
        }

        void Reset()
        {
            // Adopts the current scene skybox as the asset unless it carries DontSave, which
            // excludes runtime copies like the ones EnsureInstance creates.
            Material current = RenderSettings.skybox;
            if (current != null && (current.hideFlags & HideFlags.DontSave) == 0)
                _skyMaterial = current;
        }

        void OnEnable()
        {
            Apply();
        }

        void OnValidate()
        {
            // Inspector edits bypass the setter, so the hour is wrapped here as well.
            _timeOfDay = Mathf.Repeat(_timeOfDay, 24f);
            // A disabled component never creates a copy; OnEnable applies the values once it is
            // enabled.
            if (isActiveAndEnabled)
                Apply();
            Changed?.Invoke();
        }

        void OnDisable()
        {
            ReleaseInstance();
        }

        Material EnsureInstance()
        {
            // With no asset set, any earlier copy is released and the scene skybox returns to the
            // asset that copy came from.
            if (_skyMaterial == null)
            {
                ReleaseInstance();
                return null;
            }

            // Reuses the copy while the asset is unchanged; any other asset leads to a release and
            // a fresh clone.
            if (_instanceMaterial != null && _instanceSource == _skyMaterial)
                return _instanceMaterial;

            bool wasSkybox = _instanceMaterial != null && RenderSettings.skybox == _instanceMaterial;
            ReleaseInstance();

            _instanceSource = _skyMaterial;
            // The copy starts with all of the asset's values. DontSave keeps the copy out of the
            // saved scene, and all later writes go to the copy rather than the asset.
            _instanceMaterial = new Material(_skyMaterial)
            {
                name = _skyMaterial.name + " (Instance)",
                hideFlags = HideFlags.DontSave,
            };

            // The scene skybox is taken over only if it shows this asset, the copy just released,
            // or nothing. Any other skybox is left in place, and the copy is then updated but not
            // displayed.
            if (wasSkybox || RenderSettings.skybox == _skyMaterial || RenderSettings.skybox == null)
                RenderSettings.skybox = _instanceMaterial;

            return _instanceMaterial;
        }

        void ReleaseInstance()
        {
            if (_instanceMaterial == null)
                return;

            // The asset is restored only while the copy is still the scene skybox, so a skybox
            // assigned elsewhere in the meantime is kept.
            if (RenderSettings.skybox == _instanceMaterial)
                RenderSettings.skybox = _instanceSource;

            // Destroy is deferred and usable only in play mode; in edit mode the copy has to go
            // through DestroyImmediate.
            if (Application.isPlaying)
                Destroy(_instanceMaterial);
            else
                DestroyImmediate(_instanceMaterial);

            _instanceMaterial = null;
            _instanceSource = null;
        }

        public void Apply()
        {
            // EnsureInstance returns null only when no asset is set, and Apply then writes
            // nothing.
            Material mat = EnsureInstance();
            if (mat == null)
                return;

            SetColorIfChanged(mat, PropSunMoonColor, SunMoonColor);
            SetColorIfChanged(mat, PropZenithColor, ZenithColor);
            SetColorIfChanged(mat, PropHorizonColor, HorizonColor);
            SetColorIfChanged(mat, PropGroundColor, GroundColor);
            SetColorIfChanged(mat, PropCloudColor, CloudColor);
            SetColorIfChanged(mat, PropCloudShadowColor, CloudShadowColor);
            SetFloatIfChanged(mat, PropCloudCoverage, CloudCoverage);
            SetFloatIfChanged(mat, PropCloudSharpness, CloudSharpness);
            SetFloatIfChanged(mat, PropSunMoonSize, SunMoonSize);
            SetFloatIfChanged(mat, PropSunMoonSoftness, SunMoonSoftness);
            SetFloatIfChanged(mat, PropSunMoonGlowSpread, SunMoonGlowSpread);
            SetFloatIfChanged(mat, PropSunMoonGlowIntensity, SunMoonGlowIntensity);
        }

        /// <summary>
        /// The IDs are looked up once; the writes only show if the skybox shader reads properties
        /// with these names.
        /// </summary>
        static readonly int PropSunMoonColor = Shader.PropertyToID("_SunMoonColor");
        static readonly int PropSunMoonSize = Shader.PropertyToID("_SunMoonSize");
        static readonly int PropSunMoonSoftness = Shader.PropertyToID("_SunMoonSoftness");
        static readonly int PropSunMoonGlowSpread = Shader.PropertyToID("_SunMoonGlowSpread");
        static readonly int PropSunMoonGlowIntensity = Shader.PropertyToID("_SunMoonGlowIntensity");

        static readonly int PropZenithColor = Shader.PropertyToID("_ZenithColor");
        static readonly int PropHorizonColor = Shader.PropertyToID("_HorizonColor");
        static readonly int PropGroundColor = Shader.PropertyToID("_GroundColor");
        static readonly int PropCloudColor = Shader.PropertyToID("_CloudColor");
        static readonly int PropCloudShadowColor = Shader.PropertyToID("_CloudShadowColor");
        static readonly int PropCloudCoverage = Shader.PropertyToID("_CloudCoverage");
        static readonly int PropCloudSharpness = Shader.PropertyToID("_CloudSharpness");

        static void SetColorIfChanged(Material mat, int property, Color value)
        {
            // The comparison is exact, so any difference, however small, triggers a write.
            if (mat.GetColor(property).Equals(value)) return;
            mat.SetColor(property, value);
        }

        static void SetFloatIfChanged(Material mat, int property, float value)
        {
            if (mat.GetFloat(property) == value) return;
            mat.SetFloat(property, value);
        }

        static Color Evaluate(Gradient gradient, float timeOfDay)
        {
            // A null gradient yields black instead of throwing.
            if (gradient == null)
                return Color.black;

            // Hours map to 0..1, so 6 gives 0.25 (the dawn key) and 18 gives 0.75 (the dusk key).
            // Hour 3 gives 0.125, halfway between the night and dawn keys.
            return gradient.Evaluate(Mathf.Repeat(timeOfDay, 24f) / 24f);
        }

        // Scales the colour's brightness in linear space.
        static Color ScaleLinear(Color color, float scale)
        {
            // The three-argument Color constructor leaves alpha at 1.
            return new Color(
                Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(color.r) * scale),
                Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(color.g) * scale),
                Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(color.b) * scale));
        }

        // Night (0%) -> dawn (25%) -> day (50%) -> dusk (75%) -> night (100%).
        static Gradient TimeOfDayGradient(Color night, Color dawn, Color day, Color dusk)
        {
            Gradient gradient = new Gradient();
            // The alpha keys hold 1 across the whole range, so every evaluated colour is opaque.
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(night, 0f),
                    new GradientColorKey(dawn, 0.25f),
                    new GradientColorKey(day, 0.5f),
                    new GradientColorKey(dusk, 0.75f),
                    new GradientColorKey(night, 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f),
                });
            return gradient;
        }
    }
}
