/*
 * A spot light, created as a child if none is assigned, is moved each LateUpdate to a fixed offset
 * in the follow camera's local space and given that camera's rotation. An Input System action
 * built in OnEnable toggles the light from the L key or the gamepad d-pad down, unless the session
 * menu reports an overlay. Every switch goes through SetTorchActive, which sets both enabled and
 * intensity and raises the toggled event only when the state actually changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// Spot light torch that follows the camera and is toggled with L or the gamepad d-pad down.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicTorchRig : MonoBehaviour
    {
        [Header("Camera & Light")]
        [SerializeField] private Camera m_FollowCamera;
        [SerializeField] private Light m_SpotLight;
        [SerializeField] private bool m_StartOn = false;
        /// <summary>
        /// Offset along the camera's right, up and forward axes: slightly right, below and ahead of
        /// the eye.
        /// </summary>
        [SerializeField] private Vector3 m_CameraLocalOffset = new Vector3(0.22f, -0.16f, 0.18f);
        
        [Header("Optical Parameters")]
        [SerializeField, Min(0.5f)] private float m_IntensityOn = 6.5f;
        [SerializeField, Min(1f)] private float m_BounceIntensity = 8f;
        [SerializeField, Min(2f)] private float m_Range = 11.5f;
        [SerializeField, Range(15f, 90f)] private float m_OuterSpotAngle = 48f;
        /// <summary>
        /// EnsureSpotLight caps this at the outer angle minus 2 degrees.
        /// </summary>
        [SerializeField, Range(5f, 80f)] private float m_InnerSpotAngle = 26f;
        
        [Header("Events")]
        [SerializeField] private UnityEvent<bool> m_OnTorchToggled = new UnityEvent<bool>();

        /// <summary>
        /// SetTorchActive compares against this field to decide whether the event fires.
        /// </summary>
        private bool m_IsTorchOn;
        private InputAction m_ToggleAction;
        private bool m_FollowReleased;

        public bool IsTorchOn => m_IsTorchOn;
        public Light SpotLight => m_SpotLight;
        public UnityEvent<bool> OnTorchToggled => m_OnTorchToggled;

        private void Awake()
        {
            EnsureSpotLight();
            // Applies the starting state without raising the event, so listeners are not told of a
            // change at startup.
            SetTorchActive(m_StartOn, false);
        }

        /// <summary>
        /// A new action is built on every enable and disposed on disable, so enable/disable cycles
        /// never stack duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            // Configure input toggle binding directly to the New Input System API
            m_ToggleAction = new InputAction("TogglePhotonicTorch", InputActionType.Button);
            m_ToggleAction.AddBinding("<Keyboard>/l");
            m_ToggleAction.AddBinding("<Gamepad>/dpad/down");
            m_ToggleAction.performed += OnTogglePerformed;
            m_ToggleAction.Enable();
        }

        private void OnDisable()
        {
            if (m_ToggleAction != null)
            {
                m_ToggleAction.performed -= OnTogglePerformed;
                m_ToggleAction.Disable();
                m_ToggleAction.Dispose();
                m_ToggleAction = null;
            }
        }

        private void LateUpdate()
        {
            if (m_FollowCamera == null && !m_FollowReleased)
            {
                // Resolved again each frame until found, unless AimAtWorldPoint released the follow,
                // so a main camera that appears later is still followed.
                m_FollowCamera = Camera.main;
            }

            if (m_FollowCamera != null && m_SpotLight != null)
            {
                var camT = m_FollowCamera.transform;
                // Attach spotlight to camera's local offset position
                m_SpotLight.transform.position = camT.TransformPoint(m_CameraLocalOffset);
                // Perfectly follow camera look direction without any dynamic lag/shake
                m_SpotLight.transform.rotation = camT.rotation;
            }
        }

        public void ToggleTorch()
        {
            SetTorchActive(!m_IsTorchOn);
        }

        public void SetTorchActive(bool on, bool invokeEvent = true)
        {
            EnsureSpotLight();
            // Measured before overwriting, so passing the current state fires no event but still
            // reapplies the light settings.
            bool changed = m_IsTorchOn != on;
            m_IsTorchOn = on;

            if (m_SpotLight != null)
            {
                m_SpotLight.enabled = on;
                // Intensity is zeroed as well as the component being disabled; switching on
                // restores m_IntensityOn.
                m_SpotLight.intensity = on ? m_IntensityOn : 0f;
            }

            if (changed && invokeEvent)
            {
                m_OnTorchToggled.Invoke(m_IsTorchOn);
            }
        }

        /// <summary>
        /// Aims the torch at <paramref name="worldTarget"/> from an explicit world <paramref name="origin"/>,
        /// releasing the current follow camera.
        /// </summary>
        public void AimAtWorldPoint(Vector3 origin, Vector3 worldTarget)
        {
            EnsureSpotLight();
            m_FollowCamera = null;
            m_FollowReleased = true;
            if (m_SpotLight != null)
            {
                m_SpotLight.transform.position = origin;
                var dir = worldTarget - origin;
                // A near-zero direction has no defined rotation, so the light keeps its previous
                // rotation when origin and target coincide.
                if (dir.sqrMagnitude > 0.00001f)
                {
                    m_SpotLight.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Ensures a spot light exists as a child and applies the optical parameters to it.
        /// </summary>
        public void EnsureSpotLight()
        {
            if (m_SpotLight == null)
            {
                var lightGo = new GameObject("PhotonicTorchSpotLight");
                lightGo.transform.SetParent(transform, false);
                m_SpotLight = lightGo.AddComponent<Light>();
            }

            // Reapplied on every call, including each SetTorchActive, so an assigned light's own
            // settings are replaced by these fields.
            m_SpotLight.type = LightType.Spot;
            m_SpotLight.color = Color.white;
            m_SpotLight.range = m_Range;
            m_SpotLight.spotAngle = m_OuterSpotAngle;
            // Example: inner 26 with outer 48 stays 26; inner 80 with outer 48 becomes 46.
            m_SpotLight.innerSpotAngle = Mathf.Min(m_InnerSpotAngle, m_OuterSpotAngle - 2f);
            m_SpotLight.bounceIntensity = m_BounceIntensity;
            m_SpotLight.shadows = LightShadows.Soft;
            m_SpotLight.renderingLayerMask = 1;
        }

        private void OnTogglePerformed(InputAction.CallbackContext ctx)
        {
            // Presses are ignored while an overlay is up, so the torch does not change state
            // behind a menu.
            if (PhotonicSessionMenu.IsOverlayActive)
            {
                return;
            }

            ToggleTorch();
        }
    }
}
