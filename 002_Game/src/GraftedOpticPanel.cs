/*
 * Places a panel prop at a world pose, builds its rotation from a base yaw, a yaw offset and a
 * tilt, and switches its renderers between an opaque and a cloaked state. Cloaking changes each
 * renderer's rendering layer mask, shadow casting, GameObject layer and material. The materials
 * come from palettes that callers pass in through BindMaterialPalettes. Mount,
 * CaptureSceneMountPose and RestoreInitialState set the stored angles and flags, then call
 * ApplyOrientation and ApplyVisualAndLayerState, so the transform and visuals are always
 * recomputed from those fields. Most public entry points call EnsureComponents first, so renderers
 * and colliders exist even before Awake.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Game
{
    /// <summary>
    /// Mountable optic panel prop. Uses Rendering Layer 0x80 cloaking: cloaked
    /// panels leave the SCGI-active rendering layer.
    /// </summary>
    [DisallowMultipleComponent]
    public class GraftedOpticPanel : MonoBehaviour
    {
        /// <summary>SCGI-active rendering layer (bit 0).</summary>
        public const uint RenderingLayerScgiActive = 1u;
        /// <summary>Rendering layer used while cloaked (no SCGI).</summary>
        public const uint RenderingLayerNoScgi = 128u;

        /// <summary>
        /// When empty, EnsureComponents fills this with every Renderer under this object.
        /// </summary>
        [SerializeField]
        private Renderer[] m_Renderers;

        /// <summary>
        /// When empty, EnsureComponents fills this, or adds a BoxCollider if none exists.
        /// </summary>
        [SerializeField]
        private Collider[] m_Colliders;

        [SerializeField]
        private string m_CustomDisplayName;

        /// <summary>
        /// Blocks SetPigmentIndex and RotateYawStep only; tilt, Mount and cloaking still apply.
        /// </summary>
        [SerializeField]
        private bool m_LockPigmentAndAngle;

        /// <summary>
        /// Replaces the opaque palette while uncloaked and is ignored while cloaked.
        /// </summary>
        [SerializeField]
        private Material m_OverrideOpaqueMaterial;

        [SerializeField]
        private int m_PigmentIndex;

        [SerializeField]
        private bool m_IsPhaseCloaked;

        /// <summary>
        /// Yaw added on top of m_BaseMountRotation; RotateYawStep keeps it in [-180, 180).
        /// </summary>
        [SerializeField]
        private float m_YawOffsetDegrees;

        /// <summary>
        /// Pitch about the panel's local X, applied after yaw; Mount and AdjustTilt clamp it to
        /// plus or minus 55 degrees.
        /// </summary>
        [SerializeField]
        private float m_TiltDegrees = -14f;

        /// <summary>
        /// Yaw-only base rotation; the scene transform's pitch and roll are dropped when it is
        /// taken.
        /// </summary>
        private Quaternion m_BaseMountRotation = Quaternion.identity;
        private Material[] m_OpaquePigmentMaterials;
        private Material[] m_CloakedPigmentMaterials;

        /// <summary>
        /// Snapshot fields written once by CaptureInitialState and read by RestoreInitialState.
        /// </summary>
        private Vector3 m_InitialWorldPosition;
        private Quaternion m_InitialBaseMountRotation = Quaternion.identity;
        private int m_InitialPigmentIndex;
        private float m_InitialYawOffset;
        private float m_InitialTiltDegrees;
        private bool m_InitialPhaseCloaked;
        /// <summary>
        /// Set by the first capture, so later calls keep the original snapshot.
        /// </summary>
        private bool m_HasInitialState;

        public string CustomDisplayName
        {
            get { return m_CustomDisplayName; }
            set { m_CustomDisplayName = value; }
        }

        public bool LockPigmentAndAngle
        {
            get { return m_LockPigmentAndAngle; }
            set { m_LockPigmentAndAngle = value; }
        }

        public Material OverrideOpaqueMaterial
        {
            get { return m_OverrideOpaqueMaterial; }
            set
            {
                m_OverrideOpaqueMaterial = value;
                ApplyVisualAndLayerState();
            }
        }

        public int PigmentIndex { get { return m_PigmentIndex; } }
        public bool IsPhaseCloaked { get { return m_IsPhaseCloaked; } }
        public float YawOffsetDegrees { get { return m_YawOffsetDegrees; } }
        public float TiltDegrees { get { return m_TiltDegrees; } }

        /// <summary>Rendering layer mask currently used by this panel.</summary>
        public uint ActiveRenderingLayerMask
        {
            // Reads the first renderer's actual mask when there is one; otherwise reports the mask
            // the cloak state would write.
            get
            {
                if (m_Renderers != null && m_Renderers.Length > 0 && m_Renderers[0] != null)
                    return m_Renderers[0].renderingLayerMask;

                return m_IsPhaseCloaked ? RenderingLayerNoScgi : RenderingLayerScgiActive;
            }
        }

        /// <summary>
        /// True only when at least one collider is listed and none is disabled; null entries are
        /// skipped.
        /// </summary>
        public bool AreCollidersSolid
        {
            get
            {
                EnsureComponents();
                if (m_Colliders == null || m_Colliders.Length == 0)
                    return false;

                for (int i = 0; i < m_Colliders.Length; i++)
                {
                    if (m_Colliders[i] != null && !m_Colliders[i].enabled)
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Both the base rotation and the snapshot keep only the world Y angle.
        /// </summary>
        private void Awake()
        {
            EnsureComponents();
            m_BaseMountRotation = Quaternion.Euler(0f, transform.eulerAngles.y - m_YawOffsetDegrees, 0f);
            CaptureInitialState();
        }

        /// <summary>
        /// The snapshot is taken only once: if something calls this before Awake, that pose is kept
        /// and Awake's call is ignored.
        /// </summary>
        public void CaptureInitialState()
        {
            if (m_HasInitialState)
                return;

            m_InitialWorldPosition = transform.position;
            m_InitialBaseMountRotation = Quaternion.Euler(0f, transform.eulerAngles.y - m_YawOffsetDegrees, 0f);
            m_InitialPigmentIndex = m_PigmentIndex;
            m_InitialYawOffset = m_YawOffsetDegrees;
            m_InitialTiltDegrees = m_TiltDegrees;
            m_InitialPhaseCloaked = m_IsPhaseCloaked;
            m_HasInitialState = true;
        }

        /// <summary>
        /// Without a snapshot it only uncloaks. Otherwise it restores position, angles, pigment and
        /// cloak from the snapshot and re-enables colliders.
        /// </summary>
        public void RestoreInitialState()
        {
            if (!m_HasInitialState)
            {
                SetPhaseCloaked(false);
                return;
            }

            m_BaseMountRotation = m_InitialBaseMountRotation;
            m_PigmentIndex = m_InitialPigmentIndex;
            m_YawOffsetDegrees = m_InitialYawOffset;
            m_TiltDegrees = m_InitialTiltDegrees;
            m_IsPhaseCloaked = m_InitialPhaseCloaked;
            transform.position = m_InitialWorldPosition;
            ApplyOrientation();
            SetCollidersEnabled(true);
            ApplyVisualAndLayerState();
        }

        /// <summary>Binds the opaque and cloaked pigment material palettes.</summary>
        public void BindMaterialPalettes(Material[] opaquePalette, Material[] cloakedPalette)
        {
            EnsureComponents();
            m_OpaquePigmentMaterials = opaquePalette;
            m_CloakedPigmentMaterials = cloakedPalette;
            ApplyVisualAndLayerState();
        }

        /// <summary>
        /// Negative pigment indices become 0 and tilt is clamped to plus or minus 55 degrees. The
        /// yaw offset is stored unwrapped, and the pigment index is not fitted to any palette until
        /// ApplyVisualAndLayerState clamps it.
        /// </summary>
        public void Mount(
            Vector3 worldPosition,
            Quaternion baseYawRotation,
            int pigmentIndex,
            float yawOffset,
            float tiltDegrees,
            bool phaseCloaked)
        {
            EnsureComponents();

            m_BaseMountRotation = baseYawRotation;
            m_PigmentIndex = Mathf.Max(0, pigmentIndex);
            m_YawOffsetDegrees = yawOffset;
            m_TiltDegrees = Mathf.Clamp(tiltDegrees, -55f, 55f);
            m_IsPhaseCloaked = phaseCloaked;

            transform.position = worldPosition;
            ApplyOrientation();
            SetCollidersEnabled(true);
            ApplyVisualAndLayerState();
        }

        /// <summary>
        /// Keeps the current position, takes the base yaw from the transform and resets the yaw
        /// offset to 0; with the default arguments the panel ends up tilted -14 degrees about its
        /// local X.
        /// </summary>
        public void CaptureSceneMountPose(int initialPigmentIndex = 0, float initialTiltDegrees = -14f, bool startPhaseCloaked = false)
        {
            EnsureComponents();

            Vector3 euler = transform.eulerAngles;
            m_BaseMountRotation = Quaternion.Euler(0f, euler.y, 0f);
            m_YawOffsetDegrees = 0f;
            m_TiltDegrees = initialTiltDegrees;
            m_PigmentIndex = Mathf.Max(0, initialPigmentIndex);
            m_IsPhaseCloaked = startPhaseCloaked;

            ApplyOrientation();
            SetCollidersEnabled(true);
            ApplyVisualAndLayerState();
        }

        public void SetPigmentIndex(int index, int paletteLength)
        {
            if (m_LockPigmentAndAngle || paletteLength <= 0)
                return;

            // Example: with a palette of 5, index -1 wraps to 4 and index 7 wraps to 2.
            int wrapped = ((index % paletteLength) + paletteLength) % paletteLength;
            m_PigmentIndex = wrapped;
            ApplyVisualAndLayerState();
        }

        public void RotateYawStep(float deltaDegrees)
        {
            if (m_LockPigmentAndAngle)
                return;

            // Shifting by 180 before Repeat and back afterwards keeps the result in [-180, 180):
            // 170 plus 30 gives Repeat(380, 360) - 180 = -160.
            m_YawOffsetDegrees = Mathf.Repeat(m_YawOffsetDegrees + deltaDegrees + 180f, 360f) - 180f;
            ApplyOrientation();
        }

        public void AdjustTilt(float deltaDegrees)
        {
            m_TiltDegrees = Mathf.Clamp(m_TiltDegrees + deltaDegrees, -55f, 55f);
            ApplyOrientation();
        }

        public void TogglePhaseCloak()
        {
            SetPhaseCloaked(!m_IsPhaseCloaked);
        }

        /// <summary>
        /// Colliders are re-enabled in both states, so a cloaked panel stays solid.
        /// </summary>
        public void SetPhaseCloaked(bool cloaked)
        {
            m_IsPhaseCloaked = cloaked;
            SetCollidersEnabled(true);
            ApplyVisualAndLayerState();
        }

        /// <summary>
        /// May add a BoxCollider through EnsureComponents before the loop toggles it.
        /// </summary>
        public void SetCollidersEnabled(bool enabled)
        {
            EnsureComponents();
            if (m_Colliders == null)
                return;

            for (int i = 0; i < m_Colliders.Length; i++)
            {
                if (m_Colliders[i] != null)
                    m_Colliders[i].enabled = enabled;
            }
        }

        private void ApplyOrientation()
        {
            // The yaw offset turns within the base frame and the tilt is applied last, so the
            // panel always pitches about its own turned X axis.
            Quaternion yawQ = m_BaseMountRotation * Quaternion.Euler(0f, m_YawOffsetDegrees, 0f);
            transform.rotation = yawQ * Quaternion.Euler(m_TiltDegrees, 0f, 0f);
        }

        private void ApplyVisualAndLayerState()
        {
            EnsureComponents();
            if (m_Renderers == null)
                return;

            // The mask becomes exactly one value, replacing any other bits the renderer had.
            uint layer = m_IsPhaseCloaked ? RenderingLayerNoScgi : RenderingLayerScgiActive;
            Material chosen = null;

            // The override is used only while uncloaked; cloaked panels always draw from the
            // cloaked palette.
            if (!m_IsPhaseCloaked && m_OverrideOpaqueMaterial != null)
            {
                chosen = m_OverrideOpaqueMaterial;
            }
            else
            {
                Material[] palette = m_IsPhaseCloaked ? m_CloakedPigmentMaterials : m_OpaquePigmentMaterials;
                // The index clamps to the palette's last entry rather than wrapping, so an index
                // of 9 with three materials picks entry 2.
                if (palette != null && palette.Length > 0)
                    chosen = palette[Mathf.Clamp(m_PigmentIndex, 0, palette.Length - 1)];
            }

            // Cloaked renderers move to GameObject layer 1 and uncloaked ones to layer 0,
            // overwriting whatever layer they had.
            int panelLayer = m_IsPhaseCloaked ? 1 : 0;

            for (int i = 0; i < m_Renderers.Length; i++)
            {
                Renderer renderer = m_Renderers[i];
                if (renderer == null)
                    continue;

                renderer.renderingLayerMask = layer;
                renderer.shadowCastingMode = m_IsPhaseCloaked
                    ? ShadowCastingMode.Off
                    : ShadowCastingMode.On;

                renderer.gameObject.layer = panelLayer;

                // With no chosen material the renderer keeps its current one, while its mask,
                // shadows and layer still change.
                if (chosen != null)
                    renderer.sharedMaterial = chosen;
            }
        }

        /// <summary>
        /// Searches only when an array is empty, so Inspector assignments take precedence. With no
        /// collider anywhere below, it adds a BoxCollider on the first MeshFilter's GameObject,
        /// sized to the mesh bounds with each side at least 0.08; a 2 by 0 by 1 mesh gets a 2 by
        /// 0.08 by 1 box.
        /// </summary>
        private void EnsureComponents()
        {
            if (m_Renderers == null || m_Renderers.Length == 0)
                m_Renderers = GetComponentsInChildren<Renderer>(true);

            if (m_Colliders == null || m_Colliders.Length == 0)
            {
                m_Colliders = GetComponentsInChildren<Collider>(true);
                if (m_Colliders.Length == 0)
                {
                    MeshFilter meshFilter = GetComponentInChildren<MeshFilter>(true);
                    if (meshFilter != null && meshFilter.sharedMesh != null)
                    {
                        BoxCollider boxCollider = meshFilter.gameObject.AddComponent<BoxCollider>();
                        boxCollider.center = meshFilter.sharedMesh.bounds.center;
                        Vector3 size = meshFilter.sharedMesh.bounds.size;
                        boxCollider.size = new Vector3(
                            Mathf.Max(0.08f, size.x),
                            Mathf.Max(0.08f, size.y),
                            Mathf.Max(0.08f, size.z));
                        m_Colliders = new Collider[] { boxCollider };
                    }
                }
            }
        }
    }
}
