/*
 * Keeps one on-screen prompt in step with InputDeviceTracker. Enabling subscribes Apply to Changed
 * and applies the current device at once, disabling unsubscribes, and setting Style re-applies.
 * Every path runs through Apply, which writes the CanvasGroup alpha, the Image and the text label,
 * and skips any reference left empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.BuildingBlocks.Gameplay;

/// <summary>
/// Presentation only: shows the <see cref="InputPromptStyle"/> entry for the last-used input device on an on-screen glyph.
/// The entry's sprite fills the icon; an entry without a sprite shows its text on a text label instead.
/// An entry marked as hidden hides the whole glyph by zeroing the CanvasGroup alpha.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
[AddComponentMenu("UI/Device Glyph")]
public class DeviceGlyph : MonoBehaviour
{
    [SerializeField, Tooltip("Glyph per device. Use one style per button.")]
    private InputPromptStyle _style;

    [SerializeField, Tooltip("Image that shows the row's glyph sprite.")]
    private Image _glyph;

    [SerializeField, Tooltip("Text that shows the row's glyph text when the row has no sprite.")]
    private TMP_Text _glyphText;

    /// <summary>
    /// Cached in Awake; RequireComponent ensures there is one on this object.
    /// </summary>
    private CanvasGroup _canvasGroup;

    /// <summary>Swapping the style re-applies the current device at once, rather than at the next switch.</summary>
    public InputPromptStyle Style
    {
        get { return _style; }
        set { _style = value; Apply(InputDeviceTracker.Current); }
    }

    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        InputDeviceTracker.Changed += Apply;
        // Applied right away, so the glyph is correct on enable instead of waiting for the next
        // device switch.
        Apply(InputDeviceTracker.Current);
    }

    private void OnDisable()
    {
        // Unsubscribing stops the tracker's static event from calling into this component while it
        // is disabled or destroyed.
        InputDeviceTracker.Changed -= Apply;
    }

    private void Apply(InputDeviceKind device)
    {
        if (_style == null)
        {
            return; // Nothing styled for any device: leave the glyph exactly as the prefab has it.
        }

        InputPromptDeviceLook look = _style.For(device);

        if (_canvasGroup != null)
        {
            // alpha hides the CanvasGroup's whole subtree in one write, no per-Image loop.
            _canvasGroup.alpha = look.Hide ? 0f : 1f;
        }

        // An entry with a sprite shows it; an entry with no sprite shows the entry's text on the text label and hides the image.
        bool hasSprite = look.Glyph != null;

        if (_glyph != null)
        {
            if (hasSprite)
            {
                _glyph.sprite = look.Glyph;
            }

            // With no sprite, the old sprite stays assigned, but the disabled Image never shows
            // it.
            _glyph.enabled = hasSprite;
        }

        if (_glyphText != null)
        {
            // Cleared while a sprite shows, so text from an earlier sprite-less entry is not left
            // behind.
            _glyphText.text = hasSprite ? string.Empty : look.GlyphText;
            _glyphText.enabled = !hasSprite;
        }
    }
}
