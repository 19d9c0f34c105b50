/*
 * Drives a floating sensor panel every frame from one sensor reading and its linked gate. The fill
 * bar shows luminance against the gate's threshold. Colour similarity to the gate's target becomes
 * a smoothed response that brightens the frame tint and makes the panel pulse in scale. The state
 * text is rewritten only when a packed key of its displayed values changes. OnEnable writes the
 * title and refreshes once, and LateUpdate then refreshes after other scripts have updated the
 * sensor and gate for the frame.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Game
{
    [DisallowMultipleComponent]
    public class PhotonicSensorWorldIndicator : MonoBehaviour
    {
        [SerializeField] private PhotonicSurfaceSensor m_Sensor;
        [SerializeField] private SpectralGeometry m_LinkedGate;
        [SerializeField] private string m_GateLabel = "PHOTONIC SENSOR";

        [Header("World-Space UI References")]
        [SerializeField] private Image[] m_CornerBrackets;
        [SerializeField] private Image m_FillBar;
        [SerializeField] private RectTransform m_FillBarRect;
        [SerializeField] private TMP_Text m_TitleText;
        [SerializeField] private TMP_Text m_StateText;

        [Header("Chroma Response")]
        [Tooltip("Similarity to the target colour where the frame starts to glow (0.7 = 70%).")]
        [SerializeField, Range(0f, 1f)] private float m_ResponseStart = 0.7f;
        [Tooltip("How much the frame swells at full match.")]
        [SerializeField, Range(0f, 0.2f)] private float m_ResponsePulseScale = 0.06f;

        private Vector3 m_BaseScale;
        private bool m_HasBaseScale;
        private float m_Response;
        /// <summary>
        /// Starts at long.MinValue, a value the fixed-message branches also reset it to, so the
        /// first numeric state after any of them always rewrites the text.
        /// </summary>
        private long m_TextKey = long.MinValue;

        public float ChromaResponse => m_Response;

        public PhotonicSurfaceSensor Sensor
        {
            get => m_Sensor;
            set => m_Sensor = value;
        }

        public SpectralGeometry LinkedGate
        {
            get => m_LinkedGate;
            set => m_LinkedGate = value;
        }

        public string GateLabel
        {
            get => m_GateLabel;
            set
            {
                m_GateLabel = value;
                if (m_TitleText != null)
                {
                    m_TitleText.text = m_GateLabel;
                }
            }
        }

        private void OnEnable()
        {
            if (m_TitleText != null)
            {
                m_TitleText.text = m_GateLabel;
            }

            RefreshVisuals();
        }

        private void LateUpdate()
        {
            RefreshVisuals();
        }

        public void RefreshVisuals()
        {
            Color tone = m_LinkedGate != null ? m_LinkedGate.TargetColor : PhotonicPuzzleHud.TokenAmber;
            tone.a = 1f;
            // The gate's threshold is floored at 0.001 so the fill division below never divides by
            // zero; with no gate, 0.01 is used.
            float threshold = m_LinkedGate != null ? Mathf.Max(0.001f, m_LinkedGate.LuminanceThreshold) : 0.01f;
            bool unlocked = m_LinkedGate != null && m_LinkedGate.IsGateUnlocked;
            bool warning = m_LinkedGate != null && m_LinkedGate.IsWarningDissolve;
            bool mirrorSaturation = m_Sensor != null && m_Sensor.IsAchromaticHighlight;
            float lum = m_Sensor != null && m_Sensor.HasValidReading ? m_Sensor.CurrentLuminance : 0f;
            // The bar is full at 1.4 times the threshold. For example, threshold 0.5 and luminance
            // 0.35 give 0.35 / 0.7 = 0.5.
            float fill = Mathf.Clamp01(lum / (threshold * 1.4f));

            // Chroma similarity drives the frame's glow state. Gated on energy so
            // ambient dark tones never produce hue noise.
            float similarity = 0f;
            if (m_Sensor != null && m_Sensor.HasValidReading && lum > 0.0001f)
            {
                similarity = PhotonicSurfaceSensor.ComputeChromaticitySimilarity(m_Sensor.CurrentColor, tone);
            }

            // With start 0.7 and similarity 0.85, InverseLerp gives 0.5. With fill 0.5 the energy
            // factor is 0.85, so the raw response is 0.425. Even an empty bar keeps 35% of the
            // colour response.
            float rawResponse = Mathf.InverseLerp(m_ResponseStart, 1f, similarity) * Mathf.Clamp01(0.35f + fill);
            // The response moves by at most 2.5 per second, so a full swing from 0 to 1 takes 0.4
            // s and jumps in the reading never flash the frame.
            m_Response = Mathf.MoveTowards(m_Response, rawResponse, 2.5f * Time.deltaTime);
            ApplyResponsePulse();

            // The order of precedence is warning or direct-white saturation first, then unlocked,
            // then a tone that brightens from 75% as the bar fills.
            Color accent = (warning || mirrorSaturation) ? PhotonicPuzzleHud.TokenWarning
                : unlocked ? PhotonicPuzzleHud.TokenSuccess : Color.Lerp(tone * 0.75f, tone, fill);
            if (!unlocked && !warning && !mirrorSaturation)
            {
                // Only the neutral state is pulled toward a tone 45% whitened, so warning and
                // success colours stay pure.
                accent = Color.Lerp(accent, Color.Lerp(tone, Color.white, 0.45f), m_Response);
            }

            accent.a = unlocked ? 0.98f : 0.85f;

            if (m_CornerBrackets != null)
            {
                for (int i = 0; i < m_CornerBrackets.Length; i++)
                {
                    if (m_CornerBrackets[i] != null)
                    {
                        m_CornerBrackets[i].color = accent;
                    }
                }
            }

            if (m_FillBarRect != null)
            {
                m_FillBarRect.anchorMax = new Vector2(fill, 1f);
            }

            if (m_FillBar != null)
            {
                m_FillBar.color = warning ? PhotonicPuzzleHud.TokenWarning : tone;
            }

            if (m_TitleText != null)
            {
                m_TitleText.color = Color.Lerp(tone, PhotonicPuzzleHud.TokenTextPrimary, 0.35f);
            }

            if (m_StateText != null)
            {
                // Text is cached to integer keys so TMP never re-lays-out mid-animation.
                if (m_Sensor == null || !m_Sensor.IsWarmedUp)
                {
                    // Fixed messages clear the key so that returning to a numeric state forces a
                    // rewrite even if the numbers match the last ones shown.
                    m_TextKey = long.MinValue;
                    m_StateText.text = "CALIBRATING...";
                    m_StateText.color = PhotonicPuzzleHud.TokenTextSecondary;
                    return;
                }

                if (mirrorSaturation)
                {
                    m_TextKey = long.MinValue;
                    m_StateText.text = "DIRECT WHITE · BOUNCE IT!";
                    m_StateText.color = PhotonicPuzzleHud.TokenWarning;
                    return;
                }

                if (warning)
                {
                    m_TextKey = long.MinValue;
                    m_StateText.text = "SIGNAL LOST";
                    m_StateText.color = PhotonicPuzzleHud.TokenWarning;
                    return;
                }

                if (unlocked)
                {
                    bool invert = m_LinkedGate != null && m_LinkedGate.InvertSolidity;
                    // Kinds 5 and 6 keep the two unlocked wordings apart. Threshold and hue are
                    // passed as zero because only luminance appears in this text.
                    if (TextKeyChanged(invert ? 5 : 6, lum, 0f, 0))
                    {
                        m_StateText.text = invert ? $"VAULT OPEN  ΔL {lum:F3}" : $"SOLID  ΔL {lum:F3}";
                    }

                    m_StateText.color = PhotonicPuzzleHud.TokenSuccess;
                    return;
                }

                // Similarity of 0.01 or less gives -1, which hides the HUE part. Otherwise 0.856
                // is shown as 86%.
                int hueKey = similarity > 0.01f ? Mathf.RoundToInt(similarity * 100f) : -1;
                if (TextKeyChanged(4, lum, threshold, hueKey))
                {
                    m_StateText.text = hueKey >= 0
                        ? $"ΔL {lum:F3} / {threshold:F3}  ·  HUE {hueKey}%"
                        : $"ΔL {lum:F3} / {threshold:F3}";
                }

                m_StateText.color = Color.Lerp(PhotonicPuzzleHud.TokenTextPrimary, tone, m_Response * 0.6f);
            }
        }

        // Response-driven breathing: the frame swells and pulses as the
        // reading approaches the target colour.
        private void ApplyResponsePulse()
        {
            // The scale is captured on the first call only, so every pulse multiplies the original
            // scale and never compounds. A later outside change to localScale is overwritten by
            // this stored value.
            if (!m_HasBaseScale)
            {
                m_BaseScale = transform.localScale;
                m_HasBaseScale = true;
            }

            if (!Application.isPlaying || m_ResponsePulseScale <= 0f)
            {
                return;
            }

            // The sine term keeps the factor between 0.2 and 1.0. At full response with scale
            // 0.06, the panel breathes between 1.012 and 1.06 times its base size.
            float pulse = m_Response > 0.01f
                ? m_Response * m_ResponsePulseScale * (0.6f + 0.4f * Mathf.Sin(Time.time * 6f))
                : 0f;
            transform.localScale = m_BaseScale * (1f + pulse);
        }

        private bool TextKeyChanged(int kind, float lum, float threshold, int hue)
        {
            unchecked
            {
                // Kind, luminance in thousandths, threshold in thousandths and hue are XORed at
                // shifts 56, 32, 12 and 0. For example, lum 0.123 contributes 123 << 32. Hue is
                // masked to 12 bits so that -1 stays within its own field.
                long key =
                    ((long)kind << 56)
                    ^ ((long)Mathf.RoundToInt(lum * 1000f) << 32)
                    ^ ((long)Mathf.RoundToInt(threshold * 1000f) << 12)
                    ^ (hue & 0xFFF);
                if (key == m_TextKey)
                {
                    return false;
                }

                m_TextKey = key;
                return true;
            }
        }
    }
}
