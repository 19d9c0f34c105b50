/*
 * Drives a float parameter on this object's Animator from the first-person camera's vertical look
 * angle each frame. The target is FirstPersonCameraRig.Pitch divided by m_MaxPitchAngle, or the
 * camera transform's forward.y when there is no rig, clamped to -1..1 and optionally eased with
 * SmoothDamp. OnEnable resolves missing references, validates the parameter and snaps the value,
 * and Update eases it afterwards.
 */
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

[DisallowMultipleComponent, RequireComponent(typeof(Animator)), DefaultExecutionOrder(105)]
public class CameraPitchAnimatorDriver : MonoBehaviour
{
    [SerializeField, Tooltip("The name of the float parameter on the Animator to drive.")]
    private string m_ParameterName = "Blend";
    /// <summary>
    /// Changing the name rehashes it and rechecks that a float parameter with that name exists.
    /// </summary>
    public string ParameterName { get => m_ParameterName; set { m_ParameterName = value; m_ParameterHash = Animator.StringToHash(m_ParameterName); CheckParameter(); } }

    [SerializeField, Range(10f, 90f), Tooltip("Max pitch angle in degrees that corresponds to a blend value of 1 or -1.")]
    private float m_MaxPitchAngle = 89f;

    [SerializeField, Tooltip("Optional reference to the FirstPersonCameraRig or ILookPitch. If null, searched automatically.")]
    private FirstPersonCameraRig m_CameraRig;
    public FirstPersonCameraRig CameraRig { get => m_CameraRig; set => m_CameraRig = value; }

    [SerializeField, Tooltip("Optional Camera transform to read vertical look direction from. If null, uses the rig's PitchTransform or Camera.main.")]
    private Transform m_CameraTransform;

    [SerializeField, Min(0f), Tooltip("Smoothing time in seconds. 0 is instant.")]
    private float m_Smoothing = 0.05f;

    [SerializeField, Tooltip("If true, only updates the parameter while this GameObject is active and the Animator has a controller.")]
    private bool m_OnlyWhenActive = true;

    private Animator m_Animator;
    /// <summary>
    /// A value of 0 also means "not yet hashed" to EnsureInit.
    /// </summary>
    private int m_ParameterHash;
    private bool m_HasParameter;
    private float m_CurrentBlend;
    /// <summary>
    /// SmoothDamp's velocity carried between frames; it is reset to 0 whenever the value is
    /// snapped.
    /// </summary>
    private float m_Velocity;

    private void Awake()
    {
        EnsureInit();
    }

    private void OnEnable()
    {
        EnsureInit();
        ResolveReferences();
        CheckParameter();
        // Snaps on enable so the animator does not ease in from a stale value.
        UpdateBlend(true);
    }

    private void Update()
    {
        UpdateBlend(false);
    }

    public void EnsureInit()
    {
        if (m_Animator == null)
        {
            m_Animator = GetComponent<Animator>();
        }

        if (m_ParameterHash == 0 && !string.IsNullOrEmpty(m_ParameterName))
        {
            m_ParameterHash = Animator.StringToHash(m_ParameterName);
        }
    }

    /// <summary>
    /// Resolves the camera rig and/or camera transform from the scene or main camera if they are not assigned.
    /// </summary>
    public void ResolveReferences()
    {
        EnsureInit();

        if (m_CameraRig == null)
        {
            m_CameraRig = FindAnyObjectByType<FirstPersonCameraRig>();
        }

        if (m_CameraTransform == null)
        {
            if (m_CameraRig != null && m_CameraRig.PitchTransform != null)
            {
                m_CameraTransform = m_CameraRig.PitchTransform;
            }
            else if (Camera.main != null)
            {
                m_CameraTransform = Camera.main.transform;
            }
        }
    }

    /// <summary>
    /// Checks if the target parameter exists on the Animator and is of type Float.
    /// </summary>
    public void CheckParameter()
    {
        EnsureInit();
        if (m_Animator == null || m_Animator.runtimeAnimatorController == null || string.IsNullOrEmpty(m_ParameterName))
        {
            m_HasParameter = false;
            return;
        }

        m_HasParameter = false;
        // Only a Float parameter counts; an Int or Bool with the same name leaves m_HasParameter
        // false, and UpdateBlend then does nothing.
        foreach (var p in m_Animator.parameters)
        {
            if (p.nameHash == m_ParameterHash && p.type == AnimatorControllerParameterType.Float)
            {
                m_HasParameter = true;
                break;
            }
        }
    }

    /// <summary>
    /// Updates the blend float on the Animator, applying damping smoothing if configured.
    /// </summary>
    /// <param name="instant">If true, bypasses damping and snaps to the target value instantly.</param>
    public void UpdateBlend(bool instant = false)
    {
        EnsureInit();
        if (m_Animator == null)
        {
            return;
        }

        if (m_OnlyWhenActive && (!isActiveAndEnabled || m_Animator.runtimeAnimatorController == null))
        {
            return;
        }

        // A missing parameter is rechecked on every update, so a controller or parameter that
        // appears later is picked up.
        if (!m_HasParameter)
        {
            CheckParameter();
            if (!m_HasParameter) return;
        }

        float targetRaw = CalculateTargetBlend();

        if (instant || m_Smoothing <= 0f)
        {
            m_CurrentBlend = targetRaw;
            m_Velocity = 0f;
        }
        else
        {
            // m_Smoothing is roughly the time taken to reach the target, and m_Velocity keeps the
            // motion continuous across frames.
            m_CurrentBlend = Mathf.SmoothDamp(m_CurrentBlend, targetRaw, ref m_Velocity, m_Smoothing);
        }

        m_Animator.SetFloat(m_ParameterHash, m_CurrentBlend);
    }

    /// <summary>
    /// Computes the target raw blend value [-1, 1] from the camera pitch.
    /// </summary>
    /// <returns>The raw pitch-derived blend value.</returns>
    public float CalculateTargetBlend()
    {
        if (m_CameraRig != null)
        {
            // Example: a limit of 89 and a pitch of -44.5 give 0.5, while a pitch of 100 clamps to
            // -1; the sign is inverted, so negative pitch yields a positive blend.
            float pitch = m_CameraRig.Pitch;
            float limit = m_MaxPitchAngle > 0f ? m_MaxPitchAngle : 89f;
            return Mathf.Clamp(-pitch / limit, -1f, 1f);
        }

        if (m_CameraTransform != null)
        {
            // forward.y is the sine of the vertical angle, so looking 30° above horizontal gives
            // 0.5; this path ignores m_MaxPitchAngle.
            return Mathf.Clamp(m_CameraTransform.forward.y, -1f, 1f);
        }

        // With neither source, references are looked up again and a neutral 0 is returned, so a
        // rig or camera that appears later is used on the next frame.
        ResolveReferences();
        return 0f;
    }
}
