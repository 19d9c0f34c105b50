/*
 * Makes a collectible prism whose separate visual child bobs and spins until the player comes
 * close. Update finds the player by tag, tests a vertical cylinder around the relic and calls
 * Collect. Collect hides the visuals and aura light and raises OnCollected once, and ResetRelic
 * undoes that. The visual root's starting local position is captured once and reused as the base
 * of every bob.
 */
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// Collectible chromatic prism. Handles the idle bob/spin, glow light, and proximity collection,
    /// and raises OnCollected when the player picks it up.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicPrismRelic : MonoBehaviour
    {
        [SerializeField] string m_PrismTitle = "Chromatic Prism";
        [SerializeField] Color m_PrismColor = new Color(1f, 0.58f, 0.16f, 1f);
        /// <summary>
        /// Horizontal radius of the collection cylinder; the inspector keeps it at least 0.4.
        /// </summary>
        [SerializeField, Min(0.4f)] float m_CollectRadius = 1.35f;
        [SerializeField] float m_BobAmplitude = 0.07f;
        [SerializeField] float m_BobFrequency = 1.6f;
        [SerializeField] float m_SpinDegreesPerSec = 38f;

        [Header("Events")]
        [SerializeField] UnityEvent<PhotonicPrismRelic> m_OnCollected = new UnityEvent<PhotonicPrismRelic>();

        [SerializeField] Transform m_VisualRoot;
        [SerializeField] Light m_AuraLight;
        KinematicMover m_Player;
        Vector3 m_BaseLocalPos;
        bool m_CapturedBasePos;
        /// <summary>
        /// Set by Collect and cleared only by ResetRelic; while it is set, Update does nothing.
        /// </summary>
        bool m_IsCollected;

        public string PrismTitle { get => m_PrismTitle; set => m_PrismTitle = value; }
        public Color PrismColor { get => m_PrismColor; set => m_PrismColor = value; }
        public Transform VisualRoot { get => m_VisualRoot; set => m_VisualRoot = value; }
        public Light AuraLight { get => m_AuraLight; set => m_AuraLight = value; }
        public bool IsCollected => m_IsCollected;
        public UnityEvent<PhotonicPrismRelic> OnCollected => m_OnCollected;

        void Awake()
        {
            CaptureBasePose();
            if (m_AuraLight != null)
            {
                // Removes the aura light's indirect contribution.
                m_AuraLight.bounceIntensity = 0f;
            }
        }

        void Update()
        {
            if (m_IsCollected)
            {
                return;
            }

            AnimateIdle();

            if (m_Player == null)
            {
                // Searched every frame until an object tagged Player with a KinematicMover in its
                // children is found.
                GameObject playerObject = GameObject.FindWithTag("Player");
                if (playerObject != null)
                {
                    m_Player = playerObject.GetComponentInChildren<KinematicMover>();
                }
            }

            if (m_Player != null)
            {
                // Raises the player position by 0.8 before comparing. Example: a player at y 0 and
                // a relic at y 1.5 give offset.y -0.7, inside the 1.8 limit, so only the
                // horizontal radius decides.
                Vector3 offset = m_Player.transform.position + Vector3.up * 0.8f - transform.position;
                if (Mathf.Abs(offset.y) <= 1.8f
                    && new Vector2(offset.x, offset.z).sqrMagnitude <= m_CollectRadius * m_CollectRadius)
                {
                    Collect();
                }
            }
        }

        /// <summary>Collect immediately (e.g. proximity poll or external trigger). Safe to call more than once.</summary>
        public bool Collect()
        {
            // Returns false on repeat calls, so OnCollected fires once per collection.
            if (m_IsCollected)
            {
                return false;
            }

            m_IsCollected = true;
            SetVisualsActive(false);
            m_OnCollected.Invoke(this);
            return true;
        }

        /// <summary>Restore pose and visibility so the relic can be collected again (authoring / debug loops).</summary>
        public void ResetRelic()
        {
            // The base pose is captured only once, so this restores the first recorded position
            // rather than the current one.
            CaptureBasePose();
            m_IsCollected = false;
            SetVisualsActive(true);
            if (m_VisualRoot != null)
            {
                m_VisualRoot.localPosition = m_BaseLocalPos;
            }
        }

        void CaptureBasePose()
        {
            if (m_VisualRoot == null)
            {
                m_VisualRoot = transform;
            }

            // When the relic's own transform is the root, its position is still captured but never
            // animated.
            if (!m_CapturedBasePos && m_VisualRoot != null)
            {
                m_BaseLocalPos = m_VisualRoot.localPosition;
                m_CapturedBasePos = true;
            }
        }

        void AnimateIdle()
        {
            // Bobbing, like hiding, applies only to a separate child. Moving or deactivating the
            // relic's own object would shift its collection centre or stop its Update.
            if (m_VisualRoot == null || m_VisualRoot == transform)
            {
                return;
            }

            CaptureBasePose();
            // One full sine cycle every 1/m_BobFrequency seconds: at 1.6 Hz, a 0.625 s period
            // swinging ±0.07 units.
            float bob = Mathf.Sin(Time.time * m_BobFrequency * Mathf.PI * 2f) * m_BobAmplitude;
            m_VisualRoot.localPosition = m_BaseLocalPos + new Vector3(0f, bob, 0f);
            m_VisualRoot.Rotate(Vector3.up, m_SpinDegreesPerSec * Time.deltaTime, Space.Self);
        }

        void SetVisualsActive(bool active)
        {
            if (m_VisualRoot != null && m_VisualRoot != transform)
            {
                m_VisualRoot.gameObject.SetActive(active);
            }

            if (m_AuraLight != null)
            {
                m_AuraLight.enabled = active;
            }
        }
    }
}
