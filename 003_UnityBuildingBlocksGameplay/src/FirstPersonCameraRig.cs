/*
 * Turns look input into a yaw on this rig's transform and a pitch on a child pitch handle, and
 * puts the rig at a follow point plus an eye offset every LateUpdate. Advance drives each frame in
 * one of three ways: it blends onto and rides an anchor, it blends back out after a release, or it
 * reads input. While a character's control lock is held and not opted out, yaw copies the body
 * root instead of reading input. Aim moves the target angles, Settle eases the shown angles toward
 * them, and Publish writes the pose only while no ride is active. Rides must begin with AttachTo
 * and end with Release, so the blend start pose and the base field of view are captured first.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Unity.BuildingBlocks.Gameplay
{
  /// <summary>
  /// Drives the first-person camera: yaw turns this rig's transform, pitch tilts the
  /// camera's pitch <see cref="Transform"/>, and the eye is placed on a follow point
  /// each frame.
  /// </summary>
  [AddComponentMenu("Building Blocks/First Person Camera Rig")]
  [DisallowMultipleComponent]
  [DefaultExecutionOrder(100)]
  public sealed class FirstPersonCameraRig : MonoBehaviour, ILookPitch, ICameraAnchor, IFreeLook
  {
    /// <summary>
    /// The default is an in-scene action built by DefaultLookAction; because it has no reference,
    /// OnEnable marks it as owned and OnDisable disables it again.
    /// </summary>
    [Header("Look")]
    [SerializeField]
    [Tooltip(
        "Look input from any device. Mouse delta by default plus the right stick; tick "
      + "Use Reference to drag in your asset's Look action. A pointer is read as a "
      + "distance, a stick as a rate (see Sensitivity and Stick Sensitivity), decided "
      + "per device, so one action carries both.")]
    private InputActionProperty m_Look = new InputActionProperty(DefaultLookAction());

    [SerializeField]
    [Tooltip(
        "Hands the cursor back to the desktop. Escape by default; tick Use Reference "
      + "to drag in your asset's Unlock Cursor action.")]
    private InputActionProperty m_Unlock = new InputActionProperty(DefaultUnlockAction());

    /// <summary>
    /// When unset, pitch is never shown by Publish and ViewTransform falls back to this rig's
    /// transform. AttachTo also looks here for the Camera whose field of view it blends.
    /// </summary>
    [Header("Hierarchy")]
    [SerializeField]
    private Transform m_PitchTransform;

    /// <summary>
    /// Advance puts the rig at this position plus EyeOffset each ordinary frame; when it is null
    /// the rig keeps its position, and HeadPosition falls back to the parent.
    /// </summary>
    [SerializeField]
    private Transform m_Follow;

    /// <summary>
    /// Only Reset and Awake read this, to take its VisualRoot as the follow point.
    /// </summary>
    [SerializeField]
    private MoveInterpolator m_Interpolator;

    /// <summary>
    /// Aim receives the pointer delta multiplied by this value, so a 50 px mouse move at 0.1 turns
    /// the view 5 degrees.
    /// </summary>
    [SerializeField]
    [Min(0f)]
    [Tooltip(
        "Degrees of rotation per unit of look input (per mouse pixel). 0.1 is a 360° "
      + "turn per 3600 px of mouse travel.")]
    private float m_Sensitivity = k_DefaultSensitivity;

    /// <summary>
    /// ApplyLookRate multiplies the stick by this and the frame time: half deflection at 180 over a
    /// 1/60 s frame turns 0.5 × 180 / 60 = 1.5 degrees.
    /// </summary>
    [SerializeField]
    [Min(0f)]
    [Tooltip(
        "Degrees per second at full stick deflection. A stick is a rate, not a "
      + "movement, so it cannot share the mouse's per-pixel sensitivity.")]
    private float m_StickSensitivity = k_DefaultStickSensitivity;

    /// <summary>
    /// Settle closes 1 - exp(-dt / smoothing) of the gap each frame. At 0.1 s and 60 fps that is
    /// about 15% per frame.
    /// </summary>
    [SerializeField]
    [Min(0f)]
    [Tooltip(
        "Seconds the view takes to settle onto where the input is pointing. 0 is "
      + "instant. Use it for live play. A recorded walkthrough reads better around "
      + "0.05-0.15.")]
    private float m_LookSmoothing = k_DefaultLookSmoothing;

    /// <summary>
    /// Aim, SetLook, PlaceView and SeedFromView all clamp pitch to this value and m_MaxPitch.
    /// </summary>
    [SerializeField]
    [Range(-89f, 0f)]
    [Tooltip("How far down the camera may pitch, in degrees.")]
    private float m_MinPitch = k_DefaultMinPitch;

    [SerializeField]
    [Range(0f, 89f)]
    [Tooltip(
        "How far up the camera may pitch, in degrees. Stops one degree short of "
      + "straight up, where yaw becomes undefined.")]
    private float m_MaxPitch = k_DefaultMaxPitch;

    /// <summary>
    /// Aim multiplies vertical input by +1 when this is set and by -1 otherwise, before adding it
    /// to the target pitch.
    /// </summary>
    [SerializeField]
    [Tooltip(
        "Invert the vertical look axis: push forward to look up. A player preference, "
      + "not a design decision; expose it in your own settings UI.")]
    private bool m_InvertLookY;

    [Header("Placement")]
    [SerializeField]
    [Min(0f)]
    [Tooltip("Eye height above the character's feet, in meters.")]
    private float m_EyeHeight = k_DefaultEyeHeight;

    /// <summary>
    /// EyeOffset applies this along the current yaw. HeadPosition and PlaceForEditing apply it as
    /// the local z of the parent or the rig.
    /// </summary>
    [SerializeField]
    [Tooltip(
        "How far the eye sits ahead of the capsule's axis, in meters, along the rig's "
      + "own facing. A few centimetres stops the view from looking as if it were "
      + "mounted in the middle of the head. Negative pulls it back.")]
    private float m_EyeForward = k_DefaultEyeForward;

    /// <summary>
    /// When set, OnEnable locks the cursor, OnDisable frees it, LateUpdate watches the unlock
    /// action and clicks, and Advance reads look input only while the cursor is locked.
    /// </summary>
    [SerializeField]
    private bool m_LockCursor = true;

    /// <summary>
    /// Field initialisers only; the serialized fields take over once the component is saved.
    /// </summary>
    private const float k_DefaultSensitivity = 0.1f;
    private const float k_DefaultStickSensitivity = 180f;
    private const float k_DefaultLookSmoothing = 0f;
    private const float k_DefaultMinPitch = -89f;
    private const float k_DefaultMaxPitch = 89f;
    private const float k_DefaultEyeHeight = 1.6f;
    private const float k_DefaultEyeForward = 0f;

    /// <summary>
    /// Targets are where input points, and m_Yaw and m_Pitch are what is shown. Every write keeps
    /// the two pairs equal when smoothing is 0. Target yaw is never wrapped, so it can grow past
    /// 360.
    /// </summary>
    private float m_TargetYaw;
    private float m_TargetPitch;
    private float m_Yaw;
    private float m_Pitch;
    /// <summary>
    /// Gates only ReadLook. SetLook, ApplyLook and the ride blends still move the view while this
    /// is false.
    /// </summary>
    private bool m_LookEnabled = true;

    /// <summary>
    /// The KinematicMover transform found in Awake; MirrorRootYaw copies its Y euler angle. When it
    /// is null, mirroring does nothing.
    /// </summary>
    private Transform m_Root;
    private Character m_ControlLock;
    /// <summary>
    /// Taken from IsLocked in OnEnable, then kept by the Locked and Unlocked events.
    /// </summary>
    private bool m_ControlLocked;
    private bool m_LookWhileLocked;

    /// <summary>
    /// These hold the resolved actions only between OnEnable and OnDisable; while null, ReadLook
    /// and UpdateCursorLock do nothing.
    /// </summary>
    private InputAction m_LookAction;
    private InputAction m_UnlockAction;
    /// <summary>
    /// True only for actions without an asset reference, which the rig created and alone may
    /// disable.
    /// </summary>
    private bool m_OwnsLook;
    private bool m_OwnsUnlock;

    /// <summary>
    /// Goes from None to Riding in AttachTo, from Riding to Releasing in Release, and from
    /// Releasing back to None when the release blend reaches 1. AttachTo during Releasing goes
    /// straight back to Riding.
    /// </summary>
    private RideState m_RideState;
    private Transform m_Anchor;
    private Camera m_AnchorCamera;
    /// <summary>
    /// Multiplied on the right of the anchor's rotation, so it acts in the anchor's own frame.
    /// </summary>
    private Quaternion m_AnchorCorrection = Quaternion.identity;
    private bool m_CopyFieldOfView;

    /// <summary>
    /// Filled lazily by AttachTo from the pitch handle. m_BaseFieldOfView is captured only when
    /// leaving None, so chained or repeated attaches still return to the pre-ride value.
    /// </summary>
    private Camera m_Camera;
    private float m_BaseFieldOfView;
    private float m_BlendSeconds;
    private float m_BlendElapsed;
    private Vector3 m_BlendFromPosition;
    private Quaternion m_BlendFromRotation = Quaternion.identity;
    private float m_BlendFromFieldOfView;

    /// <summary>
    /// None means input-driven. Riding and Releasing both hand the pose to PlaceView and make
    /// Publish return early.
    /// </summary>
    private enum RideState
    {
      None = 0,
      Riding = 1,
      Releasing = 2,
    }

    /// <summary>The camera's pitch handle.</summary>
    public Transform PitchTransform { get => m_PitchTransform; set => m_PitchTransform = value; }

    /// <summary>The transform the eye is placed on each frame.</summary>
    public Transform Follow { get => m_Follow; set => m_Follow = value; }

    /// <summary>Current yaw, degrees about world up.</summary>
    public float Yaw => m_Yaw;

    /// <summary>Current pitch, degrees. Negative is looking up.</summary>
    public float Pitch => m_Pitch;

    /// <summary>World position of the eye, where the view renders from.</summary>
    public Vector3 EyePosition => transform.position;

    /// <summary>
    /// The yaw the look input is currently pulling the view toward, which is where the
    /// camera settles whenever <see cref="Yaw"/> stops short of it.
    /// </summary>
    public float TargetYaw => m_TargetYaw;

    /// <summary>The pitch the look input is currently pulling the view toward.</summary>
    public float TargetPitch => m_TargetPitch;

    /// <summary>
    /// Degrees of view travel per unit of pointer delta, the gain
    /// <see cref="ApplyLook"/> applies.
    /// </summary>
    public float Sensitivity { get => m_Sensitivity; set => m_Sensitivity = value; }

    /// <summary>
    /// Degrees per second a fully deflected stick swings the view, the gain
    /// <see cref="ApplyLookRate"/> applies. Multiplied by the frame's delta time,
    /// so it does not scale with frame rate.
    /// </summary>
    public float StickSensitivity { get => m_StickSensitivity; set => m_StickSensitivity = Mathf.Max(0f, value); }

    /// <summary>
    /// Seconds the view takes to settle onto a new target, frame-rate independent.
    /// 0 is an instant snap.
    /// </summary>
    public float LookSmoothing { get => m_LookSmoothing; set => m_LookSmoothing = Mathf.Max(0f, value); }

    /// <summary>True for an inverted vertical look axis, the player's own preference.</summary>
    public bool InvertLookY { get => m_InvertLookY; set => m_InvertLookY = value; }

    /// <summary>Eye height above the character's feet, in meters.</summary>
    public float EyeHeight { get => m_EyeHeight; set => m_EyeHeight = value; }

    /// <summary>
    /// How far the eye sits ahead of the capsule's axis, in meters, along the rig's
    /// own facing.
    /// </summary>
    public float EyeForward { get => m_EyeForward; set => m_EyeForward = value; }

    /// <summary>
    /// Where the eye stands above the follow point: up by the eye height, then ahead
    /// along the current yaw.
    /// </summary>
    public Vector3 EyeOffset =>
      Vector3.up * m_EyeHeight + YawForward() * m_EyeForward;

    /// <summary>
    /// Whether mouse and stick input drives the camera.
    /// </summary>
    public bool LookEnabled { get => m_LookEnabled; set => m_LookEnabled = value; }

    /// <summary>
    /// Whether the character's control lock is currently held. See
    /// <see cref="Character"/>.
    /// </summary>
    public bool IsControlLocked => m_ControlLocked;

    /// <summary>
    /// Whether the eye stays free while control is locked.
    /// </summary>
    /// <remarks>
    /// Left off, a locked eye follows the body: yaw is mirrored from the root each
    /// frame and the input is ignored. Switching it on while locked seeds yaw from
    /// the root, so the view does not jump to a stale target.
    /// </remarks>
    public bool LookWhileLocked
    {
      // Reading has no side effect; only the setter below seeds the view.
      get => m_LookWhileLocked;
      set
      {
        // Seeding is needed only for the off-to-on switch while locked, where the targets were
        // being mirrored from the root and input now takes over.
        if (value && !m_LookWhileLocked && m_ControlLocked)
        {
          MirrorRootYaw();
          Publish();
        }

        m_LookWhileLocked = value;
      }
    }

    /// <summary>
    /// Whether yaw is currently ridden off the root rather than driven by input.
    /// </summary>
    /// <remarks>
    /// One predicate over the lock and its opt-out, so the write, the mirror, and
    /// the seed cannot disagree on it.
    /// </remarks>
    private bool FollowsBody => m_ControlLocked && !m_LookWhileLocked;

    /// <summary>
    /// Whether this rig locks and hides the cursor, handing it back on the unlock
    /// action and taking it again on a left click.
    /// </summary>
    public bool LockCursor { get => m_LockCursor; set => m_LockCursor = value; }

    /// <summary>
    /// Whether the camera is currently riding an anchor.
    /// </summary>
    public bool IsAnchored => m_RideState == RideState.Riding;

    /// <summary>
    /// The transform the camera is riding, or <c>null</c> while it follows the
    /// usual <see cref="Follow"/> and <see cref="EyeHeight"/> pair.
    /// </summary>
    /// <remarks>
    /// Reads <c>null</c> again the instant a release begins rather than once it
    /// finishes.
    /// </remarks>
    public Transform Anchor => m_RideState == RideState.Riding ? m_Anchor : null;

    /// <summary>
    /// The transform pitch is written to: the pitch handle when one is wired,
    /// otherwise this rig's own. Blends and seeds read the view's pose through here.
    /// </summary>
    private Transform ViewTransform =>
      m_PitchTransform != null ? m_PitchTransform : transform;

    /// <summary>The look action, for rebinding UIs; null while its reference is unset.</summary>
    public InputAction LookAction => m_Look.action;

    /// <summary>The unlock action, for rebinding UIs; null while its reference is unset.</summary>
    public InputAction UnlockAction => m_Unlock.action;

    /// <summary>
    /// Whether a control carries a relative pointer motion (an offset since the
    /// last read) rather than a rate, read off the control's own type instead of
    /// being assumed.
    /// </summary>
    public static bool ReadsAsDelta(InputControl control)
    {
      // With no control, the read counts as a rate, so ReadLook scales it by frame time.
      if (control == null)
      {
        return false;
      }

      // Mouse delta is a DeltaControl. A gamepad stick is neither this nor a pointer delta, so it
      // reads as a rate.
      if (control is DeltaControl)
      {
        return true;
      }

      return control.device is Pointer pointer && control == pointer.delta;
    }

    /// <summary>Feed one frame of look input. Where the vector comes from is the caller's business.</summary>
    /// <param name="lookDelta">Pointer delta, scaled by <see cref="Sensitivity"/>.</param>
    public void ApplyLook(Vector2 lookDelta)
    {
      // The delta arrives once per frame and is not scaled by frame time, because the pointer
      // already moved that far.
      Aim(lookDelta.x * m_Sensitivity, lookDelta.y * m_Sensitivity);
    }

    /// <summary>
    /// Feed a look rate: a deflection that stays put rather than a motion that
    /// arrives once. Scaled by this frame's delta time and this rig's
    /// <see cref="StickSensitivity"/>, so the view turns the same number of
    /// degrees per second at any frame rate.
    /// </summary>
    public void ApplyLookRate(Vector2 stick, float deltaTime)
    {
      // For example, a full stick (1, 0) at 180 with dt 0.02 adds 3.6 degrees of yaw to the
      // target.
      float rate = m_StickSensitivity * deltaTime;

      Aim(stick.x * rate, stick.y * rate);
    }

    /// <summary>
    /// Aims the view absolutely, in degrees.
    /// </summary>
    public void SetLook(float yaw, float pitch)
    {
      // Sets both the targets and the shown angles, so smoothing never glides toward an absolute
      // aim. Yaw is not clamped.
      m_TargetYaw = m_Yaw = yaw;
      m_TargetPitch = m_Pitch = Mathf.Clamp(pitch, m_MinPitch, m_MaxPitch);

      Publish();
    }

    /// <summary>Sets pitch, keeping the current yaw, mirrored from the body while it follows it.</summary>
    public void SetPitch(float pitch)
    {
      // Mirroring first keeps a body-locked eye from writing a stale yaw back alongside the new
      // pitch.
      if (FollowsBody)
      {
        MirrorRootYaw();
      }

      SetLook(m_Yaw, pitch);
    }

    /// <summary>
    /// Rides <paramref name="anchor"/> in place of the usual follow point.
    /// </summary>
    /// <param name="anchor">The transform to ride.</param>
    /// <param name="correction">Rotation applied on top of the anchor's own.</param>
    /// <param name="copyFieldOfView">Whether to also adopt the anchor camera's field of view.</param>
    /// <param name="blendSeconds">How long the blend onto the anchor takes.</param>
    /// <remarks>
    /// A <c>null</c> anchor releases instead. Calling this while already riding
    /// re-aims at the new anchor, blending from the current view.
    /// </remarks>
    public void AttachTo(Transform anchor, Quaternion correction, bool copyFieldOfView, float blendSeconds)
    {
      // A null anchor turns into a release, which does nothing unless the rig is riding.
      if (anchor == null)
      {
        Release(blendSeconds);
        return;
      }

      if (m_Camera == null && m_PitchTransform != null)
      {
        m_Camera = m_PitchTransform.GetComponent<Camera>();
      }

      // Captured only from the None state, so re-aiming mid-ride or mid-release keeps the original
      // value to return to.
      if (m_RideState == RideState.None && m_Camera != null)
      {
        m_BaseFieldOfView = m_Camera.fieldOfView;
      }

      // Captures the current view pose before the anchor changes, so re-aiming starts from
      // wherever the previous blend had got to.
      BeginBlend(blendSeconds);

      m_Anchor = anchor;
      // Copying the field of view needs a Camera on the anchor and one on the rig; otherwise this
      // anchor's value is skipped, though one copied earlier in the ride is still restored on release.
      m_AnchorCamera = copyFieldOfView ? anchor.GetComponent<Camera>() : null;
      m_AnchorCorrection = correction;
      m_CopyFieldOfView = (m_AnchorCamera != null && m_Camera != null)
        || (m_RideState != RideState.None && m_CopyFieldOfView);
      m_RideState = RideState.Riding;
    }

    /// <summary>
    /// Leaves the anchor set by <see cref="AttachTo"/> and returns the view to the
    /// usual follow point, blending rather than popping.
    /// </summary>
    public void Release(float blendSeconds)
    {
      // Calling it while releasing or idle is ignored, so the release blend is never restarted.
      if (m_RideState != RideState.Riding)
      {
        return;
      }

      BeginBlend(blendSeconds);
      // Reads yaw and pitch back from the view, so the first release frame aims from where the
      // view looks rather than from pre-ride angles.
      SeedFromView();

      m_Anchor = null;
      m_AnchorCamera = null;
      m_RideState = RideState.Releasing;
    }

    /// <summary>
    /// Advance one frame. Public as well as called from <see cref="LateUpdate"/> so
    /// another driver can step the camera through the same code path.
    /// </summary>
    public void Advance(float deltaTime)
    {
      // When riding, the rest of the frame is skipped: input, smoothing and follow placement wait
      // until the ride ends.
      if (m_RideState == RideState.Riding)
      {
        if (m_Anchor != null)
        {
          AdvanceRide(deltaTime);
          return;
        }

        // The anchor was destroyed underneath us. Unity overloads the null check
        // into a destroyed-but-still-referenced check, so this fires for an object
        // another system just dropped. Release so the ride state and the held
        // field of view are restored.
        Release(m_BlendSeconds);
      }

      // A release started just above falls through to here on the same frame.
      if (m_RideState == RideState.Releasing)
      {
        AdvanceRelease(deltaTime);
        return;
      }

      // Mirroring replaces input entirely, so look input is dropped while the body owns the turn.
      if (FollowsBody)
      {
        // Locked and not opted out: let the body's turn be the eye's.
        MirrorRootYaw();
      }
      else if (m_LookEnabled && (!m_LockCursor || Cursor.lockState == CursorLockMode.Locked))
      {
        // Input is read only while look is enabled and, if the rig manages the cursor, only while
        // it is locked, so motion over a free cursor does not turn the view.
        ReadLook(deltaTime);
      }

      // Settle runs after input so this frame's aim is eased in now. Publish then writes the
      // settled angles.
      Settle(deltaTime);
      Publish();

      // Placement comes after Publish because EyeOffset uses the yaw just settled.
      if (m_Follow != null)
      {
        transform.position = m_Follow.position + EyeOffset;
      }
    }

    private void ReadLook(float deltaTime)
    {
      InputAction action = m_LookAction;
      // A disabled or unresolved action gives no look at all.
      if (action == null || !action.enabled) return;

      Vector2 raw = action.ReadValue<Vector2>();
      // Zero input is skipped, so neither gain runs on an idle frame.
      if (raw == Vector2.zero) return;

      // The type of the active control decides the path, so mouse and stick can share one action
      // with different gains.
      if (ReadsAsDelta(action.activeControl))
      {
        ApplyLook(raw);
        return;
      }

      ApplyLookRate(raw, deltaTime);
    }

    private void BeginBlend(float seconds)
    {
      // A negative duration becomes 0, which BlendProgress treats as an instant snap.
      m_BlendSeconds = Mathf.Max(0f, seconds);
      m_BlendElapsed = 0f;

      Transform view = ViewTransform;
      m_BlendFromPosition = view.position;
      m_BlendFromRotation = view.rotation;
      // Without a camera the start field of view is 0; it is never used then, because copying
      // requires a camera.
      m_BlendFromFieldOfView = m_Camera != null ? m_Camera.fieldOfView : 0f;
    }

    /// <summary>
    /// Advances the entry and exit blend, eased with a smoothstep so neither a
    /// <see cref="AttachTo"/> nor a <see cref="Release"/> pops on the frame it begins.
    /// </summary>
    private float BlendProgress(float deltaTime)
    {
      // A zero-length blend returns 1 on its first frame, so ride or release completes at once.
      if (m_BlendSeconds <= 0f)
      {
        return 1f;
      }

      m_BlendElapsed += deltaTime;
      float linear = Mathf.Clamp01(m_BlendElapsed / m_BlendSeconds);
      // Smoothstep 3t² - 2t³: linear 0.25 gives 0.156, 0.5 gives 0.5, and 1 gives 1, with zero
      // slope at both ends.
      return linear * linear * (3f - 2f * linear);
    }

    private void AdvanceRide(float deltaTime)
    {
      float blend = BlendProgress(deltaTime);

      // The anchor end is read live each frame, so a moving anchor is tracked during the blend and
      // followed exactly once blend reaches 1.
      Vector3 position = Vector3.Lerp(
          m_BlendFromPosition,
          m_Anchor.position,
          blend);

      Quaternion rotation = Quaternion.Slerp(
          m_BlendFromRotation,
          m_Anchor.rotation * m_AnchorCorrection,
          blend);

      PlaceView(position, rotation);

      // The anchor camera's field of view is also read live, so zooming the anchor camera carries
      // through while riding.
      if (m_CopyFieldOfView && m_AnchorCamera != null && m_Camera != null)
      {
        m_Camera.fieldOfView = Mathf.Lerp(
            m_BlendFromFieldOfView,
            m_AnchorCamera.fieldOfView,
            blend);
      }
    }

    private void AdvanceRelease(float deltaTime)
    {
      // The release blend reuses the progress counter that BeginBlend reset inside Release.
      float blend = BlendProgress(deltaTime);

      // The target pose is re-derived each frame rather than captured at release
      // time, so a body that is still turning is followed all the way out.
      if (FollowsBody)
      {
        MirrorRootYaw();
      }

      // The destination is the normal head pose, built from the yaw and pitch state that PlaceView
      // updates each frame.
      Vector3 targetPosition = HeadPosition();
      Quaternion targetRotation = Quaternion.Euler(m_Pitch, m_Yaw, 0f);

      PlaceView(
          Vector3.Lerp(m_BlendFromPosition, targetPosition, blend),
          Quaternion.Slerp(m_BlendFromRotation, targetRotation, blend));

      // Eases from the field of view shown at release back to the value captured before the ride
      // began.
      if (m_CopyFieldOfView && m_Camera != null)
      {
        m_Camera.fieldOfView = Mathf.Lerp(
            m_BlendFromFieldOfView,
            m_BaseFieldOfView,
            blend);
      }

      // Until the blend finishes, the state stays Releasing and Advance keeps returning here.
      if (blend < 1f)
      {
        return;
      }

      // Writes the base value exactly, so the final frame is not left on a rounded lerp value.
      if (m_CopyFieldOfView && m_Camera != null)
      {
        m_Camera.fieldOfView = m_BaseFieldOfView;
      }

      m_CopyFieldOfView = false;
      m_RideState = RideState.None;
    }

    /// <summary>
    /// Falls back from the follow point to the parent's local eye spot, and then to the blend's own
    /// start position.
    /// </summary>
    private Vector3 HeadPosition()
    {
      if (m_Follow != null)
      {
        return m_Follow.position + EyeOffset;
      }

      if (transform.parent != null)
      {
        return transform.parent.TransformPoint(
            new Vector3(0f, m_EyeHeight, m_EyeForward));
      }

      return m_BlendFromPosition;
    }

    /// <summary>
    /// Places the view at a world pose and recovers yaw and pitch from its rotation,
    /// so the look state stays in step with what a blend shows.
    /// </summary>
    private void PlaceView(Vector3 position, Quaternion rotation)
    {
      // Yaw and pitch are recovered from the pose and stored as both target and shown values, so
      // input resumes from what the blend showed.
      YawAndPitchOf(rotation, out float yaw, out float pitch);

      m_TargetYaw = m_Yaw = yaw;
      m_TargetPitch = m_Pitch = Mathf.Clamp(pitch, m_MinPitch, m_MaxPitch);

      Quaternion yawRotation = Quaternion.Euler(0f, yaw, 0f);

      // Only yaw goes on the rig; the full rotation, including any roll from an anchor, goes on
      // the pitch handle below.
      transform.rotation = yawRotation;

      if (m_PitchTransform != null)
      {
        // Moves the rig back by the handle's local offset turned by yaw, so the handle itself, not
        // the rig, lands on the requested position.
        transform.position = position - (yawRotation * m_PitchTransform.localPosition);
        m_PitchTransform.rotation = rotation;
        return;
      }

      transform.position = position;
    }

    private void SeedFromView()
    {
      // Reads the handle's pose when one is wired, since that is what the camera shows.
      YawAndPitchOf(ViewTransform.rotation, out float yaw, out float pitch);

      m_TargetYaw = m_Yaw = yaw;
      m_TargetPitch = m_Pitch = Mathf.Clamp(pitch, m_MinPitch, m_MaxPitch);
    }

    /// <summary>
    /// Yaw and pitch recovered from a world rotation, keeping the current yaw
    /// where the aim is straight down or up and yaw is therefore undefined.
    /// </summary>
    private void YawAndPitchOf(Quaternion rotation, out float yaw, out float pitch)
    {
      // Forward (1, 0, 0) gives yaw 90 and pitch 0. Forward (0, 1, 0) has flat 0, keeps the
      // current yaw, and gives pitch -90, so negative means up.
      Vector3 world = rotation * Vector3.forward;
      float flat = new Vector2(world.x, world.z).magnitude;

      yaw = flat > 0.0001f ? Mathf.Atan2(world.x, world.z) * Mathf.Rad2Deg : m_Yaw;
      pitch = -Mathf.Atan2(world.y, flat) * Mathf.Rad2Deg;
    }

    private void Aim(float yawDegrees, float pitchDegrees)
    {
      // Yaw accumulates without wrapping or a limit, and only pitch is clamped.
      m_TargetYaw += yawDegrees;

      float pitchInput = pitchDegrees * (m_InvertLookY ? 1f : -1f);

      m_TargetPitch = Mathf.Clamp(m_TargetPitch + pitchInput, m_MinPitch, m_MaxPitch);

      // With no smoothing, the shown angles jump now, so the Publish below writes this input at
      // once instead of waiting for Settle.
      if (m_LookSmoothing <= 0f)
      {
        m_Yaw = m_TargetYaw;
        m_Pitch = m_TargetPitch;
      }

      Publish();
    }

    private void Settle(float deltaTime)
    {
      if (m_LookSmoothing <= 0f)
      {
        m_Yaw = m_TargetYaw;
        m_Pitch = m_TargetPitch;
        return;
      }

      // Frame-rate independent: two 1/120 s steps close the same gap as one 1/60 s step.
      float factor = 1f - Mathf.Exp(-deltaTime / m_LookSmoothing);

      // LerpAngle takes the shorter way round, so a target wound past 360 does not spin the view
      // through extra turns. Pitch stays in its clamp, so a plain Lerp is enough.
      m_Yaw = Mathf.LerpAngle(m_Yaw, m_TargetYaw, factor);
      m_Pitch = Mathf.Lerp(m_Pitch, m_TargetPitch, factor);
    }

    private void Publish()
    {
      // While riding or releasing, PlaceView writes the rotation instead.
      if (m_RideState != RideState.None)
      {
        // Because of this guard, SetLook, Aim and the lock handlers change only state while a ride
        // owns the pose.
        return;
      }

      transform.rotation = Quaternion.Euler(0f, m_Yaw, 0f);

      if (m_PitchTransform != null)
      {
        // Pitch is written in local space so it sits under the yaw already on the rig.
        m_PitchTransform.localRotation = Quaternion.Euler(m_Pitch, 0f, 0f);
      }
    }

    /// <summary>
    /// Where the facing points across the ground, the yaw's own forward rather
    /// than the eye's.
    /// </summary>
    private Vector3 YawForward()
    {
      // Uses the shown yaw, not the target, so while smoothing the eye offset swings with the
      // visible view.
      return Quaternion.Euler(0f, m_Yaw, 0f) * Vector3.forward;
    }

    private void MirrorRootYaw()
    {
      if (m_Root == null)
      {
        return;
      }

      // Copies into both target and shown yaw so smoothing never trails the body.
      m_TargetYaw = m_Yaw = m_Root.eulerAngles.y;
    }

    private void OnControlLocked()
    {
      m_ControlLocked = true;
    }

    /// <summary>
    /// Unless look stayed free, the view is re-seeded from the body so input resumes from the
    /// body's facing.
    /// </summary>
    private void OnControlUnlocked()
    {
      m_ControlLocked = false;

      if (m_LookWhileLocked)
      {
        return;
      }

      MirrorRootYaw();
      Publish();
    }

    /// <summary>
    /// Runs in the editor when the component is added or reset, filling the follow point and pitch
    /// handle from the hierarchy.
    /// </summary>
    private void Reset()
    {
      // Reach up for the interpolator and follow its visual root.
      m_Interpolator = GetComponentInParent<MoveInterpolator>();

      if (m_Interpolator != null)
      {
        m_Follow = m_Interpolator.VisualRoot;
      }

      Camera camera = GetComponentInChildren<Camera>();
      if (camera != null)
      {
        m_PitchTransform = camera.transform;
      }

      PlaceForEditing();
    }

    private void OnValidate()
    {
      // Keep the edit-time placement in step with EyeHeight and EyeForward. Only
      // while not playing: at runtime the eye is wherever the follow point says.
      if (!Application.isPlaying)
      {
        // Keeps the edit-time eye in step with EyeHeight and EyeForward; in play mode the follow
        // point places the eye instead.
        PlaceForEditing();
      }
    }

    private void PlaceForEditing()
    {
      Vector3 eye = new Vector3(0f, m_EyeHeight, m_EyeForward);

      // Writes only when the eye is more than 0.1 mm away (1e-8 squared), leaving an unchanged
      // position untouched.
      if ((transform.localPosition - eye).sqrMagnitude > 1e-8f)
      {
        transform.localPosition = eye;
      }
    }

    /// <summary>
    /// Parent lookups run once here, so reparenting the rig later leaves the old root, lock and
    /// follow point in place.
    /// </summary>
    private void Awake()
    {
      if (m_Interpolator == null)
      {
        m_Interpolator = GetComponentInParent<MoveInterpolator>();
      }

      if (m_Follow == null && m_Interpolator != null)
      {
        m_Follow = m_Interpolator.VisualRoot;
      }

      KinematicMover mover = GetComponentInParent<KinematicMover>();
      m_Root = mover != null ? mover.transform : null;
      m_ControlLock = GetComponentInParent<Character>();

      // Seed from whatever the hierarchy already holds, so adding the rig does
      // not snap the view to zero.
      SetLook(transform.eulerAngles.y, 0f);
    }

    private void OnEnable()
    {
      m_LookAction = m_Look.action;
      m_UnlockAction = m_Unlock.action;

      // A referenced action belongs to the asset that holds it and is left enabled
      // on disable. An in-scene action belongs to the rig alone and is disabled
      // again when the rig is.
      m_OwnsLook = m_Look.reference == null && m_LookAction != null;
      m_OwnsUnlock = m_Unlock.reference == null && m_UnlockAction != null;

      // Enabled whether owned or referenced; only disabling depends on ownership.
      m_LookAction?.Enable();
      m_UnlockAction?.Enable();

      if (m_ControlLock != null)
      {
        m_ControlLock.Locked += OnControlLocked;
        m_ControlLock.Unlocked += OnControlUnlocked;
        // Read directly because any lock event raised while the rig was disabled went unheard.
        m_ControlLocked = m_ControlLock.IsLocked;
      }

      if (m_LockCursor)
      {
        SetCursorLocked(true);
      }
    }

    private void OnDisable()
    {
      if (m_OwnsLook)
      {
        // Referenced actions are left running for the asset's other users.
        m_LookAction?.Disable();
      }

      if (m_OwnsUnlock)
      {
        m_UnlockAction?.Disable();
      }

      m_LookAction = null;
      m_UnlockAction = null;

      if (m_ControlLock != null)
      {
        // Unsubscribes the same handlers OnEnable added, so re-enabling does not double them.
        m_ControlLock.Locked -= OnControlLocked;
        m_ControlLock.Unlocked -= OnControlUnlocked;
      }

      if (m_LockCursor)
      {
        SetCursorLocked(false);
      }
    }

    private void LateUpdate()
    {
      if (m_LockCursor)
      {
        // Runs before Advance, so an Escape press frees the cursor and stops look input on the
        // same frame, and a click that locks it starts look at once.
        UpdateCursorLock();
      }

      Advance(Time.deltaTime);
    }

    private void UpdateCursorLock()
    {
      if (Cursor.lockState == CursorLockMode.Locked)
      {
        // While locked, only the unlock action is watched; the click check below runs only for a
        // free cursor.
        if (m_UnlockAction != null && m_UnlockAction.enabled && m_UnlockAction.WasPressedThisFrame())
        {
          SetCursorLocked(false);
        }

        return;
      }

      var mouse = Mouse.current;
      if (mouse != null && mouse.leftButton.wasPressedThisFrame)
      {
        SetCursorLocked(true);
      }
    }

    private static void SetCursorLocked(bool locked)
    {
      // A locked cursor is hidden as well.
      Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
      Cursor.visible = !locked;
    }

    private static InputAction DefaultLookAction()
    {
      // A Value action with two bindings. ReadValue returns the active control's vector, and
      // ReadsAsDelta tells mouse and stick apart.
      InputAction action = new InputAction("Look", InputActionType.Value, expectedControlType: "Vector2");
      action.AddBinding("<Mouse>/delta");
      action.AddBinding("<Gamepad>/rightStick");
      return action;
    }

    private static InputAction DefaultUnlockAction()
    {
      InputAction action = new InputAction("Unlock", InputActionType.Button);
      action.AddBinding("<Keyboard>/escape");
      return action;
    }
  }
}
