/*
 * Routes pointer-down, drag and pointer-up events on this rect into the TouchControl on the same
 * GameObject as timestamped samples. Each LateUpdate it fades the opacity toward a target chosen
 * from the visibility setting, the rig's visibility and whether the control is active. The opacity
 * is applied to a CanvasGroup, which also stops raycasts while the control is hidden, and then the
 * derived view's Draw runs. Activate and Deactivate, driven by OnEnable and OnDisable, refresh the
 * cached references and cancel any held finger; losing focus or pausing cancels it too.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Which platforms a <see cref="TouchControlView"/> shows on.
    /// </summary>
    public enum TouchVisibility
    {
        /// <summary>Shows everywhere, including editor play mode with a mouse.</summary>
        Always,

        /// <summary>Shows only on mobile platforms; elsewhere the control is hidden.</summary>
        MobilePlatformsOnly,
    }

    /// <summary>
    /// The shared part of a finger control's drawing: routes pointer events on this rect into the
    /// <see cref="TouchControl"/> beside it, and fades its opacity between idle and active.
    /// </summary>
    /// <remarks>
    /// Opacity and raycast blocking go through a <see cref="CanvasGroup"/>. A hidden control blocks
    /// no raycasts and releases any finger that was on it. A derived view draws itself in
    /// <see cref="Draw"/>, once per frame after the opacity is applied.
    /// </remarks>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class TouchControlView : MonoBehaviour,
        IPointerDownHandler, IDragHandler, IPointerUpHandler, IInitializePotentialDragHandler
    {
        /// <summary>The default fade time between opacities, in seconds.</summary>
        public const float k_DefaultFadeSeconds = 0.12f;

        /// <summary>
        /// With MobilePlatformsOnly the control is hidden off mobile platforms; IsShown holds the
        /// rule.
        /// </summary>
        [SerializeField]
        [Tooltip("Show the control everywhere, or only on phones and tablets.")]
        private TouchVisibility m_ShowOn;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Opacity while no finger is on the control.")]
        private float m_IdleAlpha = 1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Opacity while a finger is on the control.")]
        private float m_ActiveAlpha = 1f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Fade time between idle and active opacity in seconds, where 0 snaps.")]
        private float m_FadeSeconds = k_DefaultFadeSeconds;

        /// <summary>
        /// Cached lookups, refreshed on each Activate so a re-enabled view picks up components or
        /// parents that changed while it was off.
        /// </summary>
        private TouchControl m_Control;
        private RectTransform m_Rect;
        private Canvas m_Canvas;
        private CanvasGroup m_Group;
        /// <summary>
        /// True between Activate and Deactivate; it makes both calls idempotent and gates
        /// LateUpdate.
        /// </summary>
        private bool m_Live;

        // -1 until the first draw, which then snaps to its target instead of fading.
        private float m_Alpha = -1f;
        /// <summary>
        /// Starts true so that the first draw that finds the control hidden also cancels its
        /// finger.
        /// </summary>
        private bool m_WasShown = true;

        protected TouchControlView()
        {
        }

        /// <summary>For a subclass with its own default idle opacity.</summary>
        protected TouchControlView(float defaultIdleAlpha)
        {
            // Field initializers run before this body, so this replaces the default of 1;
            // serialized data, when present, still replaces it afterwards.
            m_IdleAlpha = defaultIdleAlpha;
        }

        /// <summary>Which platforms this control shows on.</summary>
        public TouchVisibility ShowOn
        {
            get { return m_ShowOn; }
            set { m_ShowOn = value; }
        }

        /// <summary>Opacity while no finger is on the control, clamped to 0..1.</summary>
        public float IdleAlpha
        {
            get { return m_IdleAlpha; }
            set { m_IdleAlpha = Mathf.Clamp01(value); }
        }

        /// <summary>Opacity while a finger is on the control, clamped to 0..1.</summary>
        public float ActiveAlpha
        {
            get { return m_ActiveAlpha; }
            set { m_ActiveAlpha = Mathf.Clamp01(value); }
        }

        /// <summary>Fade time between opacities in seconds, where 0 snaps.</summary>
        public float FadeSeconds
        {
            get { return m_FadeSeconds; }
            set { m_FadeSeconds = Mathf.Max(0f, value); }
        }

        /// <summary>The applied opacity: -1 until the control is drawn, then what <see cref="StepAlpha"/> last reached.</summary>
        public float CurrentAlpha
        {
            get { return m_Alpha; }
        }

        /// <summary>Whether a control with this setting shows on this kind of platform.</summary>
        public static bool IsShown(TouchVisibility showOn, bool isMobilePlatform)
        {
            // Always shows on every platform; MobilePlatformsOnly depends only on the flag.
            return showOn == TouchVisibility.Always || isMobilePlatform;
        }

        /// <summary>
        /// The opacity a control settles to: nothing when hidden, otherwise the idle or active one.
        /// </summary>
        public static float TargetAlpha(bool shown, bool active, float idleAlpha, float activeAlpha)
        {
            if (!shown)
            {
                // A hidden control fades to nothing, whether or not it is active.
                return 0f;
            }

            return active ? activeAlpha : idleAlpha;
        }

        /// <summary>
        /// One display step from <paramref name="current"/> toward <paramref name="target"/>.
        /// </summary>
        public static float StepAlpha(float current, float target, float fadeSeconds, float deltaSeconds)
        {
            if (current < 0f || fadeSeconds <= 0f)
            {
                // A negative current means nothing has been drawn yet, and a zero fade time means
                // snap; in both cases the target is taken at once.
                return target;
            }

            // Each step is the share of a full 0-to-1 fade that fits in the frame: with 0.12 s and
            // a 0.016 s frame it moves 0.133, so idle 0.4 reaches active 1 in five frames.
            // Negative deltas are clamped so the alpha never moves away from the target.
            return Mathf.MoveTowards(current, target, Mathf.Max(0f, deltaSeconds) / fadeSeconds);
        }

        /// <summary>The control that receives this view's input, or null when there is none.</summary>
        public TouchControl Control
        {
            get
            {
                if (m_Control != null)
                {
                    return m_Control;
                }

                return m_Control = GetComponent<TouchControl>();
            }
        }

        /// <summary>This view's RectTransform.</summary>
        protected RectTransform Rect
        {
            get
            {
                if (m_Rect != null)
                {
                    return m_Rect;
                }

                // RequireComponent keeps a RectTransform on this GameObject, so the cast has one
                // to find.
                return m_Rect = transform as RectTransform;
            }
        }

        /// <summary>The camera of the root canvas, or null for an overlay canvas or no canvas.</summary>
        protected Camera EventCamera
        {
            get
            {
                if (m_Canvas == null)
                {
                    m_Canvas = GetComponentInParent<Canvas>();
                }

                if (m_Canvas == null)
                {
                    return null;
                }

                Canvas root = m_Canvas.rootCanvas;
                // An overlay canvas is drawn without a camera, and RectTransformUtility takes null
                // for that case; other render modes use the root canvas's world camera.
                return root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            }
        }

        /// <summary>A screen point projected onto this view's plane.</summary>
        protected Vector3 ScreenToWorld(Vector2 screenPosition)
        {
            Vector3 world;
            RectTransformUtility.ScreenPointToWorldPointInRectangle(Rect, screenPosition, EventCamera, out world);
            return world;
        }

        /// <summary>A world point in screen pixels.</summary>
        protected Vector2 WorldToScreen(Vector3 worldPosition)
        {
            return RectTransformUtility.WorldToScreenPoint(EventCamera, worldPosition);
        }

        /// <summary>Draws the control in its current state.</summary>
        protected abstract void Draw();

        public void OnPointerDown(PointerEventData eventData)
        {
            Feed(eventData, PointerPhase.Began);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Feed(eventData, PointerPhase.Moved);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Feed(eventData, PointerPhase.Ended);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Controls read the first pixel of travel instead of waiting for a drag threshold.
            eventData.useDragThreshold = false;
        }

        /// <summary>Called when the view starts running.</summary>
        protected virtual void OnActivated()
        {
        }

        /// <summary>Called when the view stops running.</summary>
        protected virtual void OnDeactivated()
        {
        }

        private void Feed(PointerEventData eventData, PointerPhase phase)
        {
            TouchControl control = Control;
            if (control == null)
            {
                return;
            }

            // The timestamp uses unscaled time, so Time.timeScale does not affect input timing.
            PointerSample sample = new PointerSample(
                eventData.pointerId, eventData.position, phase, Time.unscaledTimeAsDouble);
            control.Feed(ref sample);
        }

        /// <summary>Whether the control shows its active opacity; by default while it is pressed.</summary>
        protected virtual bool IsActive
        {
            get { return Control != null && Control.IsPressed; }
        }

        private void LateUpdate()
        {
            // Nothing is drawn before Activate, after Deactivate, or when there is no control to
            // read.
            if (!m_Live || Control == null)
            {
                return;
            }

            // The unscaled delta keeps fades running when the game is paused through timeScale; a
            // control without a rig counts as shown.
            DrawNow(Time.unscaledDeltaTime, UnityEngine.Device.Application.isMobilePlatform,
                Control.Rig == null || Control.Rig.IsShown);
        }

        /// <summary>
        /// Steps the opacity toward its look, applies it, then draws, all once.
        /// </summary>
        internal void DrawNow(float deltaSeconds, bool isMobilePlatform, bool rigShown = true)
        {
            if (Control == null)
            {
                return;
            }

            bool shown = rigShown && IsShown(m_ShowOn, isMobilePlatform);
            // Only the change from shown to hidden cancels, so a control that stays hidden is not
            // cancelled again every frame.
            if (m_WasShown && !shown)
            {
                // A hidden control releases its finger rather than staying held.
                Control.Cancel();
            }
            m_WasShown = shown;

            // The alpha is stepped and applied before Draw, so a derived view draws against this
            // frame's opacity and visibility.
            float target = TargetAlpha(shown, IsActive, m_IdleAlpha, m_ActiveAlpha);
            m_Alpha = StepAlpha(m_Alpha, target, m_FadeSeconds, deltaSeconds);
            ApplyGroup(m_Alpha, shown);
            Draw();
        }

        /// <summary>
        /// Applies opacity and raycast blocking through the <see cref="CanvasGroup"/> on this GameObject.
        /// One is added only when the control is not shown at full opacity.
        /// </summary>
        private void ApplyGroup(float alpha, bool shown)
        {
            // A CanvasGroup that already exists is found once, cached and always used; otherwise
            // one is added only when it is needed.
            if (m_Group == null && !TryGetComponent(out m_Group))
            {
                if (Mathf.Approximately(alpha, 1f) && shown)
                {
                    // A shown control at full opacity needs no group, so a button whose alphas
                    // stay at the default of 1 never gets one.
                    return;
                }

                // Once added the group stays, so later frames at full opacity still write to it.
                m_Group = gameObject.AddComponent<CanvasGroup>();
            }

            m_Group.alpha = alpha;
            // A hidden control lets touches fall through to whatever lies under it and can't be
            // pressed until it shows again.
            m_Group.blocksRaycasts = shown;
            m_Group.interactable = shown;
        }

        private void OnEnable()
        {
            Activate();
        }

        private void OnDisable()
        {
            Deactivate();
        }

        // Losing focus can swallow the pointer-up, so the control is released.
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && m_Control != null)
            {
                m_Control.Cancel();
            }
        }

        // The pointer-up may never arrive while the app is paused.
        private void OnApplicationPause(bool paused)
        {
            if (paused && m_Control != null)
            {
                m_Control.Cancel();
            }
        }

        internal void Activate()
        {
            // Repeated calls do nothing until Deactivate runs.
            if (m_Live)
            {
                return;
            }

            m_Live = true;
            // A negative alpha makes the first draw snap to its target instead of fading.
            m_Alpha = -1f;
            // Reset so a control that is hidden on its first frame back is cancelled once more.
            m_WasShown = true;
            m_Control = GetComponent<TouchControl>();
            m_Rect = transform as RectTransform;
            m_Canvas = GetComponentInParent<Canvas>();

            if (m_Control == null)
            {
                // The view stays live without a control; LateUpdate and Feed then do nothing.
                Debug.LogWarning(
                    GetType().Name + " on '" + name + "' has no TouchControl beside it: nothing to feed. " +
                    "Add a Touch Joystick or Touch Button to this GameObject.",
                    this);
            }

            // Runs after the caches are filled, so an override can use Control, Rect and the
            // canvas.
            OnActivated();
        }

        internal void Deactivate()
        {
            if (!m_Live)
            {
                return;
            }

            m_Live = false;
            // The derived view cleans up first, and only then is any finger still on the control
            // cancelled, so it is not left pressed.
            OnDeactivated();
            if (m_Control != null)
            {
                m_Control.Cancel();
            }
        }
    }
}
