/*
 * Drives a directional light through a 24-hour cycle: the time sets a direction on a tilted arc
 * that, with moon tracking on, swings to the opposite side of the sky across the sunset and
 * sunrise windows, while the same time sets light colour, intensity, bounce, scene ambient and
 * reflection probe intensity. Setters, OnEnable, OnValidate and Update all funnel into
 * UpdateController, which sets the probes and then ChangeLightAngle, which feeds the sky
 * controller, rotates the light and calls UpdateLightAppearance. Missing references are found
 * automatically, and the sky controller's Changed event re-runs only the appearance step.
 */
using UnityEngine;

namespace StylizedSky
{
    /// <summary>
    /// ExecuteAlways makes OnEnable, OnValidate and Update run in edit mode too, so the light
    /// follows inspector edits without entering Play mode; time only advances on its own in Play
    /// mode.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [AddComponentMenu("Rendering/Sky Light Controller")]
    public class SkyLightController : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Main directional light. If unassigned, automatically detects RenderSettings.sun or light on this GameObject.")]
        [SerializeField] private Light _directionalLight;

        [Tooltip("Sky controller that owns the skybox material. If unassigned, automatically detects one in the scene.")]
        [SerializeField] private SkyController _skyController;
        public SkyController SkyController => _skyController;

        [Header("Sky Parameters")]
        [Range(0f, 24f)]
        [Tooltip("Time of day in hours (0.0 to 24.0, where 6=Dawn, 12=Noon, 18=Dusk, 0/24=Midnight).")]
        [SerializeField] private float _timeOfDay = 12f;
        public float TimeOfDay
        {
            get => _timeOfDay;
            set
            {
                // Wraps rather than clamps, so 25 becomes 1 and -1 becomes 23; the equality check
                // then skips the full update when the wrapped value is unchanged.
                float wrapped = Mathf.Repeat(value, 24f);
                if (wrapped == _timeOfDay) return;
                _timeOfDay = wrapped;
                UpdateController();
            }
        }

        [Range(-180f, 180f)]
        [Tooltip("Orientation at noon in degrees (-180 to 180). Controls the sun's arc height in the sky at noon.")]
        [SerializeField] private float _orientationAtNoon = -67f;
        public float OrientationAtNoon
        {
            get => _orientationAtNoon;
            set
            {
                // Clamped to the inspector range, so 200 is stored as 180 and a second assignment
                // of 200 triggers no update.
                float clamped = Mathf.Clamp(value, -180f, 180f);
                if (clamped == _orientationAtNoon) return;
                _orientationAtNoon = clamped;
                UpdateController();
            }
        }

        [Range(-180f, 180f)]
        [Tooltip("Orientation at night in degrees (-180 to 180). Controls the celestial arc height in the sky at night.")]
        [SerializeField] private float _orientationAtNight = -90f;
        public float OrientationAtNight
        {
            get => _orientationAtNight;
            set
            {
                float clamped = Mathf.Clamp(value, -180f, 180f);
                if (clamped == _orientationAtNight) return;
                _orientationAtNight = clamped;
                UpdateController();
            }
        }

        /// <summary>
        /// Recomputed on every read from the current fields, and it uses the moon blend factor even
        /// when _trackMoonAtNight is off. With the defaults at 19:00 the factor is 0.5, giving
        /// Lerp(-67, -90, 0.5) = -78.5.
        /// </summary>
        public float CurrentOrientation => CalculateCurrentOrientation(
            _timeOfDay,
            _orientationAtNoon,
            _orientationAtNight,
            _sunsetHour,
            _sunsetBlendDuration,
            _sunriseHour,
            _sunriseBlendDuration
        );

        [System.Obsolete("Use OrientationAtNoon and OrientationAtNight instead.")]
        public float Latitude
        {
            get => CurrentOrientation;
            set
            {
                // Both orientations get the same clamped value with no equality check, so every
                // assignment runs a full update; the getter then returns that value because the
                // blend has two equal ends.
                _orientationAtNoon = Mathf.Clamp(value, -180f, 180f);
                _orientationAtNight = Mathf.Clamp(value, -180f, 180f);
                UpdateController();
            }
        }

        [Header("Moonlight (Night Tracking)")]
        [Tooltip("Automatically blend directional light to track the moon (negated sun angle) during night hours.")]
        [SerializeField] private bool _trackMoonAtNight = true;

        [Range(0f, 24f)]
        [Tooltip("Time of day when the sun sets below the horizon and blending into moonlight begins (hours).")]
        [SerializeField] private float _sunsetHour = 18f;

        [Range(0.1f, 6f)]
        [Tooltip("Duration in hours for blending from sun angle to moon angle during sunset.")]
        [SerializeField] private float _sunsetBlendDuration = 2f;

        [Range(0f, 24f)]
        [Tooltip("Time of day when dawn ends and the sun rises above the horizon (hours).")]
        [SerializeField] private float _sunriseHour = 6f;

        [Range(0.1f, 6f)]
        [Tooltip("Duration in hours for blending from moon angle back to sun angle before sunrise.")]
        [SerializeField] private float _sunriseBlendDuration = 2f;

        [Tooltip("Synchronize directional light color with the Sky Controller's Moon Color during the night.")]
        [SerializeField] private bool _useMoonColorAtNight = true;

        [Tooltip("Moonlight color multiplier / tint during night hours.")]
        [SerializeField] private Color _moonlightTint = new Color(0.85f, 0.92f, 1.0f, 1);

        [Header("Light Appearance Sync")]
        [Tooltip("Synchronize directional light color with the Sky Controller's Sun Color gradient.")]
        [SerializeField] private bool _syncLightColor = true;

        [Tooltip("Synchronize directional light intensity across the day/night cycle.")]
        [SerializeField] private bool _syncLightIntensity = true;

        /// <summary>
        /// Day and night intensities are blended by CalculateDayNightFactor, not by the sunset and
        /// sunrise windows, so intensity follows a curve centred on midnight whatever those hours
        /// are.
        /// </summary>
        [Tooltip("Light intensity at solar noon.")]
        [SerializeField] private float _dayIntensity = 2f;

        [Tooltip("Light intensity at midnight.")]
        [SerializeField] private float _nightIntensity = 0.1f;

        [Tooltip("Synchronize directional light indirect multiplier (bounce intensity) across the day/night cycle.")]
        [SerializeField] private bool _syncIndirectMultiplier = true;

        [Tooltip("Indirect light multiplier (bounce intensity) during full daylight.")]
        [SerializeField] private float _dayIndirectMultiplier = 1f;

        [Tooltip("Scene Environment Lighting intensity multiplier (sky ambient) during full daylight.")]
        [SerializeField] private float _daySkyIndirectMultiplier = 1f;

        [Tooltip("Scene Environment Lighting intensity multiplier (sky ambient) during night.")]
        [SerializeField] private float _nightSkyIndirectMultiplier = 1f;

        /// <summary>
        /// Zero by default; UpdateLightAppearance floors the applied bounce at 0.001, so the light
        /// never receives exactly zero.
        /// </summary>
        [Tooltip("Indirect light multiplier (bounce intensity) during night.")]
        [SerializeField] private float _nightIndirectMultiplier;

        [Tooltip("Fade directional light intensity to 0 when the light direction is below the horizon to prevent lighting from underneath.")]
        [SerializeField] private bool _fadeBelowHorizon = true;

        [Range(0f, 15f)]
        [Tooltip("Angular range in degrees near the horizon over which light fades smoothly to 0.")]
        [SerializeField] private float _horizonFadeAngle = 3f;

        [Header("Reflection Probes")]
        [Tooltip("Reflection probes whose Intensity is blended between the day and night values below.")]
        [SerializeField] private ReflectionProbe[] _reflectionProbes = new ReflectionProbe[0];

        [Tooltip("Reflection probe intensity during full daylight.")]
        [SerializeField] private float _reflectionProbeDayIntensity = 1f;

        [Tooltip("Reflection probe intensity during night.")]
        [SerializeField] private float _reflectionProbeNightIntensity = 0.5f;

        [Header("Day-Night Animation (Play Mode)")]
        [Tooltip("Automatically progress time of day during Play mode.")]
        [SerializeField] private bool _animateTime = false;

        [Tooltip("Full 24-hour day duration in real-time seconds.")]
        [SerializeField] private float _dayDurationSeconds = 120f;

        /// <summary>
        /// Remembers which instance has OnSkyControllerChanged attached, so the handler is removed
        /// from that same instance even after _skyController is reassigned or cleared.
        /// </summary>
        private SkyController _subscribedSkyController;

        private void OnEnable()
        {
            ValidateReferences();
            UpdateController();
        }

        private void OnDisable()
        {
            // Passing null only detaches the handler; the light keeps its last rotation and
            // settings.
            SubscribeToSkyController(null);
        }

        private void OnValidate()
        {
            // Inspector edits write the fields directly and bypass the property setters, so the
            // full update is repeated here.
            ValidateReferences();
            UpdateController();
        }

        private void Update()
        {
            // References are compared before and after ValidateReferences so that an automatically
            // found light or sky controller gets the current state applied on the same frame.
            Light previousDirectionalLight = _directionalLight;
            SkyController previousSkyController = _skyController;
            ValidateReferences();

            bool requiresUpdate = (_directionalLight != previousDirectionalLight) || (_skyController != previousSkyController);

            // Runs only in Play mode and never on a frame with zero deltaTime; otherwise the
            // update runs only when a reference changed. At 120 s per day and deltaTime 0.5, time
            // advances by 0.1 hours.
            if (Application.isPlaying && _animateTime && _dayDurationSeconds > 0.001f && Time.deltaTime > 0f)
            {
                float hoursPerSecond = 24f / _dayDurationSeconds;
                // Writes the field directly, bypassing the setter's equality check, so this frame
                // always updates.
                _timeOfDay = Mathf.Repeat(_timeOfDay + hoursPerSecond * Time.deltaTime, 24f);
                requiresUpdate = true;
            }

            if (requiresUpdate)
            {
                UpdateController();
            }
        }

        private void SubscribeToSkyController(SkyController skyController)
        {
            // Subscribing to the same instance again does nothing, so repeated ValidateReferences
            // calls never attach the handler twice.
            if (_subscribedSkyController == skyController) return;

            if (_subscribedSkyController != null)
            {
                _subscribedSkyController.Changed -= OnSkyControllerChanged;
            }

            _subscribedSkyController = skyController;

            if (_subscribedSkyController != null)
            {
                _subscribedSkyController.Changed += OnSkyControllerChanged;
            }
        }

        private void OnSkyControllerChanged()
        {
            // Only colour, intensity and ambient are refreshed; the rotation reads no sky
            // controller data, so it doesn't change with it.
            UpdateLightAppearance();
        }

        public void ValidateReferences()
        {
            // Search order for a missing light: a Light on this GameObject, then
            // RenderSettings.sun, then the first directional light in the scene search. A light
            // already assigned is never replaced, even if it is not directional.
            if (_directionalLight == null)
            {
                _directionalLight = GetComponent<Light>();
                if (_directionalLight == null && RenderSettings.sun != null)
                {
                    _directionalLight = RenderSettings.sun;
                }
                if (_directionalLight == null)
                {
                    // Inactive lights are excluded, so a disabled directional light is never
                    // picked up here.
                    Light[] lights = FindObjectsByType<Light>(FindObjectsInactive.Exclude);
                    foreach (var light in lights)
                    {
                        if (light.type == LightType.Directional)
                        {
                            _directionalLight = light;
                            break;
                        }
                    }
                }
            }

            if (_skyController == null)
            {
                _skyController = FindAnyObjectByType<SkyController>();
            }

            // A disabled component never holds a subscription: OnDisable removes it and OnEnable,
            // through this method, restores it.
            if (isActiveAndEnabled)
            {
                SubscribeToSkyController(_skyController);
            }
        }

        /// <summary>
        /// Apply all sky and light parameters to the light object and material.
        /// </summary>
        public void UpdateController()
        {
            // Probes are updated before the light check, so they still follow the time of day when
            // no directional light exists.
            UpdateReflectionProbes();

            if (_directionalLight == null) return;

            ChangeLightAngle();
        }

        private void UpdateReflectionProbes()
        {
            if (_reflectionProbes == null || _reflectionProbes.Length == 0)
            {
                return;
            }

            float targetIntensity = CalculateReflectionProbeIntensity(
                _timeOfDay,
                _reflectionProbeDayIntensity,
                _reflectionProbeNightIntensity
            );

            foreach (var probe in _reflectionProbes)
            {
                if (probe != null && probe.intensity != targetIntensity)
                {
                    probe.intensity = targetIntensity;
                }
            }
        }

        /// <summary>
        /// Update rotation of the directional light.
        /// </summary>
        public void ChangeLightAngle()
        {
            if (_directionalLight == null) return;

            // 1. Pass time of day to the sky controller
            if (_skyController != null)
            {
                // The sky controller gets the time and night blend before the light is rotated;
                // with _trackMoonAtNight off, NightBlend is pinned to 0.
                _skyController.TimeOfDay = _timeOfDay;
                // Set night blend factor for star and moon tracking
                _skyController.NightBlend = _trackMoonAtNight ? CalculateMoonBlendFactor(
                    _timeOfDay,
                    _sunsetHour,
                    _sunsetBlendDuration,
                    _sunriseHour,
                    _sunriseBlendDuration
                ) : 0f;
            }

            // The orientation is resolved once here and passed as the latitude of the
            // single-orientation overload.
            float effectiveOrientation = CurrentOrientation;

            // 2. Calculate light rotation with orientation tilt
            Quaternion targetRotation = CalculateLightRotation(
                _timeOfDay,
                effectiveOrientation,
                _trackMoonAtNight,
                _sunsetHour,
                _sunsetBlendDuration,
                _sunriseHour,
                _sunriseBlendDuration
            );
            Transform lightTransform = _directionalLight.transform;

            // Exact quaternion comparison; the transform is written only when the result differs,
            // so an unchanged time leaves it untouched.
            if (!lightTransform.rotation.Equals(targetRotation))
            {
                lightTransform.rotation = targetRotation;
            }

            // Runs after the rotation on every angle update, and also on its own when the sky
            // controller raises Changed.
            UpdateLightAppearance();
        }

        private void UpdateLightAppearance()
        {
            if (_directionalLight == null) return;

            // The sun colour comes from the sky controller's EvaluateSunColor, so without one the
            // light keeps its current colour.
            if (_syncLightColor && _skyController != null)
            {
                Color targetColor = CalculateSkySunColor(
                    _skyController,
                    _timeOfDay,
                    _trackMoonAtNight,
                    _useMoonColorAtNight,
                    _moonlightTint,
                    _sunsetHour,
                    _sunsetBlendDuration,
                    _sunriseHour,
                    _sunriseBlendDuration
                );
                if (!_directionalLight.color.Equals(targetColor))
                {
                    _directionalLight.color = targetColor;
                }
            }

            // Calculate horizon fade factor
            float horizonFactor = 1f;
            if (_fadeBelowHorizon)
            {
                Vector3 lightDir = CalculateEffectiveLightDirection(
                    _timeOfDay,
                    CurrentOrientation,
                    _trackMoonAtNight,
                    _sunsetHour,
                    _sunsetBlendDuration,
                    _sunriseHour,
                    _sunriseBlendDuration
                );
                // lightDir points from the light toward the scene, so its negation points toward
                // the sun or moon and its Y is the height above the horizon. At noon with
                // orientation -67 the direction is (0, -0.92, 0.39), giving height 0.92 and factor
                // 1.
                horizonFactor = CalculateHorizonFadeFactor(-lightDir, _horizonFadeAngle);
            }

            if (_syncLightIntensity)
            {
                float baseIntensity = CalculateSkySunIntensity(_timeOfDay, _dayIntensity, _nightIntensity);
                // The horizon fade scales the day/night intensity, and the result is floored at
                // 0.001 so the applied intensity never reaches zero even when the factor is 0.
                float targetIntensity = Mathf.Max(baseIntensity * horizonFactor, 0.001f);
                if (_directionalLight.intensity != targetIntensity)
                {
                    _directionalLight.intensity = targetIntensity;
                }
            }

            if (_syncIndirectMultiplier)
            {
                float baseIndirect = CalculateSkyIndirectMultiplier(_timeOfDay, _dayIndirectMultiplier, _nightIndirectMultiplier);
                float targetIndirect = Mathf.Max(baseIndirect * horizonFactor, 0.001f);
                if (_directionalLight.bounceIntensity != targetIndirect)
                {
                    _directionalLight.bounceIntensity = targetIndirect;
                }

                // Sync sky ambient lighting multiplier in Environment Lighting
                float skyIndirect = CalculateSkyIndirectMultiplier(_timeOfDay, _daySkyIndirectMultiplier, _nightSkyIndirectMultiplier);
                // Scene ambient intensity is written only while _syncIndirectMultiplier is on, and
                // unlike the bounce it is neither scaled by the horizon fade nor floored.
                if (RenderSettings.ambientIntensity != skyIndirect)
                {
                    RenderSettings.ambientIntensity = skyIndirect;
                }
            }
        }

        // Pure mathematical functions

        /// <summary>
        /// Calculates the current interpolated orientation based on time of day, noon/night orientations, and moon tracking hours.
        /// </summary>
        public static float CalculateCurrentOrientation(
            float timeOfDay,
            float orientationAtNoon,
            float orientationAtNight,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            // The factor is 0 by day, 1 in full night and eased in between, so the orientation
            // moves from the noon value to the night value across the sunset window and back
            // across the sunrise window.
            float moonBlendFactor = CalculateMoonBlendFactor(
                timeOfDay, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);
            return Mathf.Lerp(orientationAtNoon, orientationAtNight, moonBlendFactor);
        }

        public static Quaternion CalculateLightRotation(
            float timeOfDay,
            float orientationAtNoon,
            float orientationAtNight,
            bool trackMoonAtNight = true,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            // Resolves the blended orientation first and delegates to the single-orientation
            // overload, so both overloads agree for the same effective tilt.
            float effectiveOrientation = CalculateCurrentOrientation(
                timeOfDay, orientationAtNoon, orientationAtNight, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);

            return CalculateLightRotation(
                timeOfDay, effectiveOrientation, trackMoonAtNight, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);
        }

        public static Quaternion CalculateLightRotation(
            float timeOfDay,
            float latitude,
            bool trackMoonAtNight = true,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            Vector3 dir = CalculateEffectiveLightDirection(
                timeOfDay, latitude, trackMoonAtNight, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);

            float latRad = latitude * Mathf.Deg2Rad;
            // The axis (0, cos, -sin) is perpendicular to every direction on the tilted arc, since
            // the dot product cancels to zero; as the up hint it ties the light's roll to the arc
            // plane.
            Vector3 celestialAxis = new Vector3(0f, Mathf.Cos(latRad), -Mathf.Sin(latRad)).normalized;
            
            return LookRotationSafe(dir, celestialAxis);
        }

        public static Vector3 CalculateEffectiveLightDirection(
            float timeOfDay,
            float orientationAtNoon,
            float orientationAtNight,
            bool trackMoonAtNight = true,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            float effectiveOrientation = CalculateCurrentOrientation(
                timeOfDay, orientationAtNoon, orientationAtNight, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);

            return CalculateEffectiveLightDirection(
                timeOfDay, effectiveOrientation, trackMoonAtNight, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);
        }

        public static Vector3 CalculateEffectiveLightDirection(
            float timeOfDay,
            float latitude,
            bool trackMoonAtNight = true,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            // The double modulo maps negative input into [0, 24): -1 gives (-1 % 24 + 24) % 24 =
            // 23.
            float time = (timeOfDay % 24f + 24f) % 24f;

            float latRad = latitude * Mathf.Deg2Rad;
            // Midnight maps to -90 degrees and noon to +90: at 12:00 the direction is (0,
            // sin(lat), cos(lat)), and at 6:00 the angle is 0 and the direction is (1, 0, 0), flat
            // on the horizon.
            float angle = (time / 24f) * 2f * Mathf.PI - Mathf.PI * 0.5f;

            // Latitude-tilted celestial arc (direction FROM sun TO scene)
            Vector3 sunDir = new Vector3(
                Mathf.Cos(angle),
                Mathf.Sin(angle) * Mathf.Sin(latRad),
                Mathf.Sin(angle) * Mathf.Cos(latRad)
            ).normalized;

            if (!trackMoonAtNight)
            {
                return sunDir;
            }

            // Negate direction for moon at night, blending over the sunset/sunrise durations
            Vector3 celestialAxis = new Vector3(0f, Mathf.Cos(latRad), -Mathf.Sin(latRad)).normalized;
            
            // Durations are floored at 0.01 hours so the blend divisions below never divide by
            // zero.
            sunsetDuration = Mathf.Max(0.01f, sunsetDuration);
            sunriseDuration = Mathf.Max(0.01f, sunriseDuration);
            
            float sunsetEnd = sunsetHour + sunsetDuration;
            // Sunrise start is wrapped modulo 24, so with the defaults it is (6 - 2 + 24) % 24 =
            // 4.
            float sunriseStart = (sunriseHour - sunriseDuration + 24f) % 24f;

            // Tested in this order: day, inclusive of both hours, then the sunset window, then the
            // sunrise window, with everything else treated as deep night.
            if (time >= sunriseHour && time <= sunsetHour)
            {
                // Daytime: sun is above horizon
                return sunDir;
            }
            else if (time > sunsetHour && time < sunsetEnd)
            {
                // Sunset blend: angle from sun (360°) to moon (180°)
                float t = (time - sunsetHour) / sunsetDuration;
                float curvedT = Mathf.SmoothStep(0f, 1f, t);
                float blendAngle = Mathf.Lerp(360f, 180f, curvedT);
                // At t = 0 there is no turn and the light is still the sun; at t = 1 a -180 degree
                // turn about the arc normal gives -sunDir, meeting the deep-night branch. At 19:00
                // with the defaults t = 0.5, SmoothStep keeps 0.5 and the turn is -90 degrees.
                return Quaternion.AngleAxis(blendAngle - 360f, celestialAxis) * sunDir;
            }
            else if (time > sunriseStart && time < sunriseHour)
            {
                // Sunrise blend: angle from moon (180°) to sun (360°)
                float t = (time - sunriseStart) / sunriseDuration;
                float curvedT = Mathf.SmoothStep(0f, 1f, t);
                float blendAngle = Mathf.Lerp(180f, 360f, curvedT);
                // The turn shrinks from 180 degrees at sunriseStart, equal to the deep-night
                // -sunDir, to 0 at sunrise, so the moon hands back to the sun without a jump.
                return Quaternion.AngleAxis(360f - blendAngle, celestialAxis) * sunDir;
            }
            else
            {
                // Deep night: fully moon (-sunDir relative to base)
                return -sunDir;
            }
        }

        /// <summary>
        /// Build a quaternion LookRotation safely preventing collinearity errors if the direction aligns with up vector.
        /// </summary>
        private static Quaternion LookRotationSafe(Vector3 forward, Vector3 referenceUp)
        {
            // Falls back when the hint has near-zero length or lies within about 2.6 degrees of
            // forward (|dot| > 0.999), where LookRotation has no defined roll; world forward
            // replaces world up when forward itself is nearly vertical.
            if (referenceUp.sqrMagnitude < 0.001f ||
                Mathf.Abs(Vector3.Dot(forward, referenceUp)) > 0.999f)
            {
                referenceUp = Mathf.Abs(forward.y) < 0.99f ? Vector3.up : Vector3.forward;
            }
            return Quaternion.LookRotation(forward, referenceUp);
        }

        public static float CalculateMoonBlendFactor(
            float timeOfDay,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            float time = (timeOfDay % 24f + 24f) % 24f;

            sunsetHour = (sunsetHour % 24f + 24f) % 24f;
            sunriseHour = (sunriseHour % 24f + 24f) % 24f;

            sunsetDuration = Mathf.Max(0.001f, sunsetDuration);
            sunriseDuration = Mathf.Max(0.001f, sunriseDuration);

            // Counting hours elapsed since sunrise lets the day and night spans cross midnight.
            // With the defaults dayLength is 12; at 19:00 elapsed is 13 and nightElapsed 1, so the
            // factor is 0.5; at 5:00 elapsed is 23 and timeUntilSunrise 1, again 0.5; at 0:00 both
            // distances are 6, so it is 1.
            float dayLength = (sunsetHour - sunriseHour + 24f) % 24f;
            // Time elapsed since sunrise
            float elapsedSinceSunrise = (time - sunriseHour + 24f) % 24f;

            // Sunrise and sunset themselves count as day, so the factor is 0 at exactly 18:00; if
            // the two hours are equal, dayLength is 0 and only that instant is day.
            if (elapsedSinceSunrise <= dayLength)
            {
                // Daytime: no moon blending
                return 0f;
            }

            float nightLength = 24f - dayLength;
            // Time since sunset began
            float nightElapsed = elapsedSinceSunrise - dayLength;

            // The sunset ramp is tested first, so where the two windows overlap on a short night
            // it wins.
            if (nightElapsed < sunsetDuration)
            {
                float sunsetFactor = nightElapsed / sunsetDuration;
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sunsetFactor));
            }

            // Not sunset, check sunrise blend
            // Time remaining until sunrise
            float timeUntilSunrise = nightLength - nightElapsed;

            if (timeUntilSunrise < sunriseDuration)
            {
                // Sunrise blending
                float sunriseFactor = timeUntilSunrise / sunriseDuration;
                // Eases from 1 at the start of the sunrise window to 0 at sunrise.
                return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sunriseFactor));
            }

            // Full moon light
            return 1f;
        }

        public static Color CalculateSkySunColor(
            SkyController sky,
            float timeOfDay,
            bool trackMoonAtNight = true,
            bool useMoonColorAtNight = true,
            Color? moonlightTint = null,
            float sunsetHour = 18f,
            float sunsetDuration = 2f,
            float sunriseHour = 6f,
            float sunriseDuration = 2f)
        {
            // Without a sky controller the colour is plain white.
            if (sky == null)
            {
                return Color.white;
            }

            Color sunColor = sky.EvaluateSunColor(timeOfDay);
            if (trackMoonAtNight && useMoonColorAtNight)
            {
                float blendFactor = CalculateMoonBlendFactor(
                    timeOfDay, sunsetHour, sunsetDuration, sunriseHour, sunriseDuration);
                // Factors at or below 0.0001 return the unblended sun colour without reading
                // NightMoonColor.
                if (blendFactor > 0.0001f)
                {
                    Color tintSource = moonlightTint ?? Color.white;
                    Color moonColor = sky.NightMoonColor * tintSource;
                    return Color.Lerp(sunColor, moonColor, blendFactor);
                }
            }
            return sunColor;
        }

        /// <summary>
        /// Light intensity, bounce, scene ambient and probe intensity all use
        /// CalculateDayNightFactor, so they change together.
        /// </summary>
        public static float CalculateSkySunIntensity(float timeOfDay, float dayIntensity, float nightIntensity)
        {
            float dayFactor = CalculateDayNightFactor(timeOfDay);
            return Mathf.Lerp(nightIntensity, dayIntensity, dayFactor);
        }

        public static float CalculateSkyIndirectMultiplier(float timeOfDay, float dayIndirect, float nightIndirect)
        {
            float dayFactor = CalculateDayNightFactor(timeOfDay);
            return Mathf.Lerp(nightIndirect, dayIndirect, dayFactor);
        }

        /// <summary>
        /// Calculates reflection probe intensity, lerping between night and day
        /// values by the same day/night factor used for the directional light.
        /// </summary>
        public static float CalculateReflectionProbeIntensity(float timeOfDay, float dayIntensity, float nightIntensity)
        {
            float dayFactor = CalculateDayNightFactor(timeOfDay);
            return Mathf.Lerp(nightIntensity, dayIntensity, dayFactor);
        }

        public static float CalculateDayNightFactor(float timeOfDay)
        {
            float time = (timeOfDay % 24f + 24f) % 24f;

            // Night holds for 3 hours either side of midnight and full day starts 7 hours from it,
            // with a SmoothStep ramp over the 4 hours between: at 5:00 the distance is 5, (5 - 3)
            // / 4 = 0.5 and the factor 0.5; from 7:00 to 17:00 it is 1, from 21:00 to 3:00 it is
            // 0. The sunset and sunrise settings play no part.
            float distFromMidnight = Mathf.Min(time, 24f - time);
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((distFromMidnight - 3f) / 4f));
        }

        /// <summary>
        /// Calculates the horizon fade multiplier. Returns 1 when light direction is comfortably above the horizon, 0 when below.
        /// </summary>
        public static float CalculateHorizonFadeFactor(Vector3 lightDirection, float fadeAngleDegrees = 3f)
        {
            // A fade angle at or below 0.001 degrees becomes a hard cut: any positive height gives
            // 1.
            if (fadeAngleDegrees <= 0.001f)
            {
                return lightDirection.y > 0f ? 1f : 0f;
            }

            float threshold = Mathf.Sin(fadeAngleDegrees * Mathf.Deg2Rad);
            if (lightDirection.y <= 0f)
            {
                return 0f;
            }
            if (lightDirection.y >= threshold)
            {
                return 1f;
            }
            // The height fraction is eased by SmoothStep: with the default 3 degrees the threshold
            // is about 0.0523, so a height of 0.026 gives t ≈ 0.5 and a factor of 0.5.
            float t = lightDirection.y / threshold;
            return Mathf.SmoothStep(0f, 1f, t);
        }
    }
}
