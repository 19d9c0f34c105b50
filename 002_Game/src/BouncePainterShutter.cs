/*
 * Moves a panel between its rest position and an offset, and switches its renderers between
 * per-color material copies. Awake records the rest pose and builds one material for each palette
 * entry. Each is cloned from the first renderer's shared material, or made from a lit shader when
 * no renderer has one. Update then eases slide progress toward 0 or 1 each frame, and
 * ApplySlideTransform turns that progress into a position. Interact and the slide and color
 * methods only change target state and raise events. The materials this component creates are
 * destroyed in OnDestroy or whenever the palette is rebuilt.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// Sunbeam pigment panel. Slides into the sun beam and bounces its current
    /// albedo into SCGI.
    ///
    /// Attach to the panel root. The slid transform defaults to this GameObject's
    /// transform.
    /// </summary>
    [DisallowMultipleComponent]
    public class BouncePainterShutter : MonoBehaviour
    {
        /// <summary>
        /// Selects what Interact does; SlideAndCycle toggles the slide and advances the color in
        /// the same call.
        /// </summary>
        public enum InteractMode
        {
            ToggleSlide,
            CycleColor,
            SlideAndCycle
        }

        /// <summary>
        /// The offset is scaled by the eased progress and added to the panel's localPosition, so by
        /// default a fully slid panel sits 3.2 units further along Z than its rest position.
        /// </summary>
        [Header("Sliding Motion")]
        [Tooltip("Local-space offset applied when slid into the sunbeam (progress = 1).")]
        [SerializeField]
        private Vector3 m_SlideOffset = new Vector3(0.0f, 0.0f, 3.2f);

        [Tooltip("Transform to slide; defaults to this GameObject's transform.")]
        [SerializeField]
        private Transform m_ShutterPanel;

        /// <summary>
        /// Progress spans 0 to 1, so at 1.8 a full slide takes about 0.56 s; the Min attribute
        /// keeps the Inspector value at or above 0.1.
        /// </summary>
        [Tooltip("Slide speed in normalized progress per second.")]
        [SerializeField]
        [Min(0.1f)]
        private float m_SlideSpeed = 1.8f;

        [Tooltip("Whether the shutter begins slid into the sunbeam.")]
        [SerializeField]
        private bool m_StartSlidIn = false;

        /// <summary>
        /// Each entry gets its own material in RebuildPaletteMaterials, where the alpha of these
        /// colors is replaced by 1.
        /// </summary>
        [Header("Albedo Bounce Palette")]
        [Tooltip("Palette of albedo colors bounced into SCGI when lit by the sun.")]
        [SerializeField]
        private Color[] m_PaletteColors = new Color[]
        {
            new Color(1f, 0.48f, 0.08f, 1f),
            new Color(0.08f, 0.82f, 1f, 1f),
            new Color(0.95f, 0.18f, 0.72f, 1f),
            new Color(0.16f, 0.16f, 0.18f, 1f)
        };

        /// <summary>
        /// Left empty, Awake fills this with every Renderer under the panel, inactive ones
        /// included; all listed renderers show the same palette material at any time.
        /// </summary>
        [Tooltip("Renderers whose sharedMaterial albedo updates when the color cycles.")]
        [SerializeField]
        private Renderer[] m_AlbedoRenderers;

        /// <summary>
        /// CycleColor and SetColorIndex keep this in range, but a serialized value can exceed the
        /// palette, so readers clamp it.
        /// </summary>
        [SerializeField]
        private int m_ColorIndex = 0;

        [Header("Interaction")]
        [SerializeField]
        private InteractMode m_InteractMode = InteractMode.ToggleSlide;

        [Header("Events")]
        [SerializeField]
        private UnityEvent<bool> m_OnSlideChanged = new UnityEvent<bool>();

        [SerializeField]
        private UnityEvent<Color> m_OnColorChanged = new UnityEvent<Color>();

        /// <summary>
        /// Panel localPosition captured in Awake; progress 0 returns the panel here.
        /// </summary>
        private Vector3 m_RestLocalPosition;
        /// <summary>
        /// Runs from 0 to 1 and trails m_IsSlidIn while Update animates toward it.
        /// </summary>
        private float m_SlideProgress;
        private bool m_IsSlidIn;
        /// <summary>
        /// One material per palette color, indexed like m_PaletteColors and owned by this
        /// component; null after release.
        /// </summary>
        private Material[] m_PaletteMaterials;
        /// <summary>
        /// The serialized index as it was in Awake, restored by ResetState.
        /// </summary>
        private int m_InitialColorIndex;

        /// <summary>
        /// Both the URP and Built-in property names are cached, and each one is set only when the
        /// material actually has it.
        /// </summary>
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int PropColor = Shader.PropertyToID("_Color");
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int PropSmoothness = Shader.PropertyToID("_Smoothness");

        public bool IsSlidIn { get { return m_IsSlidIn; } }
        public float SlideProgress { get { return m_SlideProgress; } }
        public int ColorIndex { get { return m_ColorIndex; } }

        /// <summary>
        /// Returns white for a missing or empty palette and clamps the index otherwise, so reading
        /// it never throws.
        /// </summary>
        public Color CurrentColor
        {
            get
            {
                if (m_PaletteColors == null || m_PaletteColors.Length == 0)
                    return Color.white;
                return m_PaletteColors[Mathf.Clamp(m_ColorIndex, 0, m_PaletteColors.Length - 1)];
            }
        }

        public Vector3 SlideOffset
        {
            get { return m_SlideOffset; }
            set { m_SlideOffset = value; }
        }

        public bool StartSlidIn
        {
            get { return m_StartSlidIn; }
            set { m_StartSlidIn = value; }
        }

        /// <summary>
        /// Assigning a palette destroys and recreates every palette material, then reapplies the
        /// current one; the index is clamped, not rewrapped, when the new palette is shorter.
        /// </summary>
        public Color[] PaletteColors
        {
            get { return m_PaletteColors; }
            set
            {
                m_PaletteColors = value;
                RebuildPaletteMaterials();
                ApplyCurrentMaterial();
            }
        }

        public UnityEvent<bool> OnSlideChanged { get { return m_OnSlideChanged; } }
        public UnityEvent<Color> OnColorChanged { get { return m_OnColorChanged; } }

        /// <summary>
        /// Order matters: the panel and its renderers must be resolved before the rest pose is
        /// stored and before the template material is read. Progress snaps to 0 or 1 so nothing
        /// animates at start.
        /// </summary>
        private void Awake()
        {
            if (m_ShutterPanel == null)
                m_ShutterPanel = transform;

            if (m_AlbedoRenderers == null || m_AlbedoRenderers.Length == 0)
                m_AlbedoRenderers = m_ShutterPanel.GetComponentsInChildren<Renderer>(true);

            m_RestLocalPosition = m_ShutterPanel.localPosition;
            m_InitialColorIndex = m_ColorIndex;
            m_IsSlidIn = m_StartSlidIn;
            m_SlideProgress = m_IsSlidIn ? 1f : 0f;

            ApplySlideTransform();
            RebuildPaletteMaterials();
            ApplyCurrentMaterial();
        }

        private void OnDestroy()
        {
            ReleasePaletteMaterials();
        }

        /// <summary>
        /// Idles once progress reaches its target. Otherwise MoveTowards steps it without
        /// overshooting, e.g. at 1.8 per second and 0.02 s frames, progress changes by 0.036 per
        /// frame.
        /// </summary>
        private void Update()
        {
            float target = m_IsSlidIn ? 1f : 0f;
            if (Mathf.Approximately(m_SlideProgress, target))
                return;

            m_SlideProgress = Mathf.MoveTowards(m_SlideProgress, target, m_SlideSpeed * Time.deltaTime);
            ApplySlideTransform();
        }

        public void Interact()
        {
            switch (m_InteractMode)
            {
                case InteractMode.ToggleSlide:
                    ToggleSlide();
                    break;
                case InteractMode.CycleColor:
                    CycleColor();
                    break;
                case InteractMode.SlideAndCycle:
                    ToggleSlide();
                    CycleColor();
                    break;
            }
        }

        [ContextMenu("Toggle Slide")]
        public void ToggleSlide()
        {
            SetSlidIn(!m_IsSlidIn);
        }

        public void SlideIn()
        {
            SetSlidIn(true);
        }

        public void SlideOut()
        {
            SetSlidIn(false);
        }

        /// <summary>
        /// Only a real change flips the target and raises OnSlideChanged; the motion itself happens
        /// over later frames in Update.
        /// </summary>
        public void SetSlidIn(bool slidIn)
        {
            if (m_IsSlidIn == slidIn)
                return;

            m_IsSlidIn = slidIn;
            m_OnSlideChanged.Invoke(m_IsSlidIn);
        }

        /// <summary>
        /// Goes to index 1 from index 0 and to index 0 from any other index; for a one-color
        /// palette SetColorIndex wraps 1 back to 0.
        /// </summary>
        [ContextMenu("Swap Complementary Color")]
        public void SwapComplementary()
        {
            if (m_ColorIndex == 0)
                SetColorIndex(1);
            else
                SetColorIndex(0);
        }

        /// <summary>
        /// Snaps straight to the start pose and the index captured in Awake, with no animation and
        /// without raising either event.
        /// </summary>
        public void ResetState()
        {
            m_IsSlidIn = m_StartSlidIn;
            m_SlideProgress = m_IsSlidIn ? 1f : 0f;
            ApplySlideTransform();

            if (m_PaletteColors != null && m_PaletteColors.Length > 0)
            {
                m_ColorIndex = Mathf.Clamp(m_InitialColorIndex, 0, m_PaletteColors.Length - 1);
                ApplyCurrentMaterial();
            }
        }

        [ContextMenu("Cycle Color")]
        public void CycleColor()
        {
            if (m_PaletteColors == null || m_PaletteColors.Length == 0)
                return;

            // Example: with four colors, index 3 advances to (3 + 1) % 4 = 0.
            SetColorIndex((m_ColorIndex + 1) % m_PaletteColors.Length);
        }

        public void SetColorIndex(int index)
        {
            if (m_PaletteColors == null || m_PaletteColors.Length == 0)
                return;

            // The double modulo also wraps negative input: for length 4, index -1 gives ((-1 % 4)
            // + 4) % 4 = 3, and 9 gives 1.
            int wrapped = ((index % m_PaletteColors.Length) + m_PaletteColors.Length) % m_PaletteColors.Length;
            m_ColorIndex = wrapped;
            ApplyCurrentMaterial();
            // Raised even when the index did not change.
            m_OnColorChanged.Invoke(CurrentColor);
        }

        private void ApplySlideTransform()
        {
            if (m_ShutterPanel == null)
                return;

            // SmoothStep eases both ends of the motion: progress 0.5 stays 0.5, but 0.25 maps to
            // 0.15625.
            float eased = Mathf.SmoothStep(0f, 1f, m_SlideProgress);
            m_ShutterPanel.localPosition = m_RestLocalPosition + (m_SlideOffset * eased);
        }

        /// <summary>
        /// Frees the previous set first so that repeated palette assignment creates no extra
        /// materials. The template is the first non-null shared material found among the renderers.
        /// </summary>
        private void RebuildPaletteMaterials()
        {
            ReleasePaletteMaterials();

            if (m_PaletteColors == null || m_PaletteColors.Length == 0)
            {
                m_PaletteMaterials = System.Array.Empty<Material>();
                return;
            }

            Material templateMaterial = null;
            if (m_AlbedoRenderers != null)
            {
                for (int i = 0; i < m_AlbedoRenderers.Length; i++)
                {
                    if (m_AlbedoRenderers[i] != null && m_AlbedoRenderers[i].sharedMaterial != null)
                    {
                        templateMaterial = m_AlbedoRenderers[i].sharedMaterial;
                        break;
                    }
                }
            }

            Shader fallbackShader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            m_PaletteMaterials = new Material[m_PaletteColors.Length];

            for (int i = 0; i < m_PaletteColors.Length; i++)
            {
                // Each entry is a separate material, so tinting one never alters the template or
                // the other entries.
                Material mat = templateMaterial != null ? new Material(templateMaterial) : new Material(fallbackShader);
                mat.name = string.Format("{0}_PaletteMat_{1}", name, i);

                Color albedo = m_PaletteColors[i];
                // Forcing alpha to 1 keeps the albedo opaque whatever alpha the palette color has.
                albedo.a = 1f;

                // White base textures stop any texture from modulating the palette color.
                if (mat.HasProperty(PropBaseMap))
                    mat.SetTexture(PropBaseMap, Texture2D.whiteTexture);
                if (mat.HasProperty(PropMainTex))
                    mat.SetTexture(PropMainTex, Texture2D.whiteTexture);

                // Smoothness is set to a fixed low value wherever the shader exposes it.
                if (mat.HasProperty(PropSmoothness))
                    mat.SetFloat(PropSmoothness, 0.12f);

                if (mat.HasProperty(PropBaseColor))
                    mat.SetColor(PropBaseColor, albedo);
                if (mat.HasProperty(PropColor))
                    mat.SetColor(PropColor, albedo);

                m_PaletteMaterials[i] = mat;
            }
        }

        /// <summary>
        /// Assigns the same sharedMaterial to every listed renderer; does nothing until
        /// RebuildPaletteMaterials has produced at least one material.
        /// </summary>
        private void ApplyCurrentMaterial()
        {
            if (m_PaletteMaterials == null || m_PaletteMaterials.Length == 0 || m_AlbedoRenderers == null)
                return;

            int safeIndex = Mathf.Clamp(m_ColorIndex, 0, m_PaletteMaterials.Length - 1);
            Material current = m_PaletteMaterials[safeIndex];
            if (current == null)
                return;

            for (int i = 0; i < m_AlbedoRenderers.Length; i++)
            {
                if (m_AlbedoRenderers[i] != null)
                    m_AlbedoRenderers[i].sharedMaterial = current;
            }
        }

        /// <summary>
        /// Destroy defers removal while playing; DestroyImmediate is used outside play mode, where
        /// deferred destruction is not available.
        /// </summary>
        private void ReleasePaletteMaterials()
        {
            if (m_PaletteMaterials == null)
                return;

            for (int i = 0; i < m_PaletteMaterials.Length; i++)
            {
                if (m_PaletteMaterials[i] == null)
                    continue;

                if (Application.isPlaying)
                    Destroy(m_PaletteMaterials[i]);
                else
                    DestroyImmediate(m_PaletteMaterials[i]);
            }

            m_PaletteMaterials = null;
        }
    }
}
