/*
 * Every frame, enables the required Canvas only where touch controls are allowed and some touch
 * happened within the hide delay. Allowed means a mobile player, or the editor while Show In
 * Editor is on. Timing uses unscaled time, so a timeScale of 0 does not freeze the countdown.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Shows the on-screen touch input canvas on mobile platforms only — so it never appears or
/// interferes on desktop or consoles — and hides it again after a stretch with
/// no touching at all.
///
/// <para><b>Fields</b></para>
/// <list type="bullet">
///   <item><description><b>Hide After Seconds</b> — time without a touch before the canvas hides. Default 10.</description></item>
///   <item><description><b>Show In Editor</b> — editor only: decides whether it shows in Play mode, so it can be
///       checked without a device. Changeable while playing. Ignored in player builds.</description></item>
/// </list>
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Canvas))]
public class TouchControlsVisibility : MonoBehaviour
{
    [SerializeField, Min(0f), Tooltip("Seconds without a touch before the controls hide. A finger held down keeps them shown.")]
    private float _hideAfterSeconds = 10f;

    [SerializeField, Tooltip("Editor only: show the touch controls in Play mode. Can be changed while playing. " +
                             "Mouse clicks count as touches.")]
    private bool _showInEditor = false;

    private Canvas _canvas;
    /// <summary>
    /// Unscaled time of the last frame with a pressed touch; it is reset whenever showing becomes
    /// allowed, so the canvas starts with a full delay.
    /// </summary>
    private float _lastTouchTime;
    /// <summary>
    /// Remembers last frame's permission, so a switch from disallowed to allowed can restart the
    /// timer.
    /// </summary>
    private bool _wasAllowed;

    private void Awake()
    {
        _canvas = GetComponent<Canvas>();
    }

    private void OnEnable()
    {
        // Starts shown when allowed, with the countdown beginning now.
        _wasAllowed = IsAllowed;
        _lastTouchTime = Time.unscaledTime;
        _canvas.enabled = _wasAllowed;
    }

    private void Update()
    {
        if (!IsAllowed)
        {
            _wasAllowed = false;
            SetShown(false);
            return;
        }

        if (!_wasAllowed)
        {
            _wasAllowed = true;
            _lastTouchTime = Time.unscaledTime; // permission just granted (editor mode switch)
        }

        if (IsTouching())
            _lastTouchTime = Time.unscaledTime;

        // Shown while the gap is below the delay; with 10 s and a last touch at 3 s, it hides from
        // 13 s on. A delay of 0 keeps it always hidden.
        SetShown(Time.unscaledTime - _lastTouchTime < _hideAfterSeconds);
    }

    private void SetShown(bool shown)
    {
        // Writes only when the value differs, so the canvas is not re-enabled or re-disabled every
        // frame.
        if (_canvas.enabled != shown)
            _canvas.enabled = shown;
    }

    private bool IsAllowed => Application.isEditor ? _showInEditor : Application.isMobilePlatform;

    private static bool IsTouching()
    {
        // Reads the touchscreen device directly.
        var screen = Touchscreen.current;
        // With no touchscreen device, nothing counts as touching, and the canvas hides once the
        // delay passes.
        if (screen != null)
        {
            foreach (var touch in screen.touches)
            {
                if (touch.press.isPressed) return true;
            }
        }

        return false;
    }
}
