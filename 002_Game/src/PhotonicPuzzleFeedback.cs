/*
 * Listens to UnityEvents raised by the assigned shutter, bridges, gate, graft controller, torch,
 * prisms and director, and answers each with a one-shot sound whose clip, pitch and volume are
 * fixed per handler. OnEnable first routes the sound sources to the mixer group and then adds
 * every listener. OnDisable removes the same listeners from whatever objects the fields hold at
 * that time, so both methods must see the same references. Five clips are shared across many cues
 * and are told apart mainly by pitch, and several handlers fall back to the first bridge's source
 * when their own is unassigned. All playback goes through Play, which sets the source's pitch and
 * fires the clip.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// Puzzle-layer audio feedback: shutter slide and colour cues, bridge and gate
    /// solidify/warning/dissolve tones, graft placement, pigment and phase cues, the torch,
    /// prism collection chimes, and the completion stinger. Every reference is optional;
    /// a cue with no source or clip is skipped.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicPuzzleFeedback : MonoBehaviour
    {
        [Header("Puzzle Pieces")]
        [SerializeField] private BouncePainterShutter m_Shutter;
        /// <summary>
        /// First bridge; its source m_BridgeAudio is also the fallback for the third bridge, the
        /// fourth gate and the prism chimes.
        /// </summary>
        [SerializeField] private SpectralGeometry m_Bridge;
        [Tooltip("Optional second (cyan) bridge; uses rising harmonic pitch.")]
        [SerializeField] private SpectralGeometry m_SecondBridge;
        [Tooltip("Optional third (magenta graft) bridge; uses harmonic fifth pitch.")]
        [SerializeField] private SpectralGeometry m_ThirdBridge;
        [Tooltip("Optional fourth (nocturne vault door) gate; uses octave shimmer pitch.")]
        [SerializeField] private SpectralGeometry m_FourthGate;
        [Tooltip("Optional photonic grafting controller for placement, pigment, and phase-shift cues.")]
        [SerializeField] private ArchitecturalGraftController m_GraftController;
        [Tooltip("Optional handheld Photonic Torch rig for ignition cues.")]
        [SerializeField] private PhotonicTorchRig m_TorchRig;
        [Tooltip("Optional collectible Chromatic Prisms for harmonic collection chimes.")]
        [SerializeField] private PhotonicPrismRelic[] m_PrismRelics;
        [Tooltip("Optional route director for the completion cue.")]
        [SerializeField] private PhotonicPuzzleDirector m_Director;

        [Header("Mixer Routing")]
        [Tooltip("Optional AudioMixerGroup (e.g. 'Qualavo Wet') applied to all puzzle 3D AudioSources on enable.")]
        [SerializeField] private AudioMixerGroup m_OutputMixerGroup;
        /// <summary>
        /// Assigning a group routes at once, but only sources that have no group yet. Sources
        /// routed earlier keep their group, and assigning null changes nothing.
        /// </summary>
        public AudioMixerGroup OutputMixerGroup
        {
            get { return m_OutputMixerGroup; }
            set { m_OutputMixerGroup = value; ApplyMixerRouting(); }
        }

        [Header("Audio Sources")]
        [SerializeField] private AudioSource m_ShutterAudio;
        [SerializeField] private AudioSource m_BridgeAudio;
        [SerializeField] private AudioSource m_SecondBridgeAudio;
        [SerializeField] private AudioSource m_ThirdBridgeAudio;
        /// <summary>
        /// Plays the fourth gate, prism and completion cues; only the completion cue has no
        /// fallback to the bridge source.
        /// </summary>
        [SerializeField] private AudioSource m_GoalAudio;

        [Header("Clips")]
        [SerializeField] private AudioClip m_SlideClip;
        /// <summary>
        /// Reused for shutter colour changes, every dissolve warning, graft pigment and phase, and
        /// the torch.
        /// </summary>
        [SerializeField] private AudioClip m_ColorClip;
        [SerializeField] private AudioClip m_SolidifyClip;
        [SerializeField] private AudioClip m_DissolveClip;
        /// <summary>
        /// Prism chimes use this clip and fall back to m_SolidifyClip when it is unassigned.
        /// </summary>
        [SerializeField] private AudioClip m_CompleteClip;

        /// <summary>
        /// Base loudness for every cue. Warnings play at 45% of it, graft cues at 75% and torch
        /// cues at 60%; for example, 0.8 gives a warning volume of 0.36.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float m_Volume = 0.8f;

        private void ApplyMixerRouting()
        {
            // Without a group nothing is touched, so sources keep whatever routing they already
            // have.
            if (m_OutputMixerGroup == null)
            {
                return;
            }

            RouteSource(m_ShutterAudio);
            RouteSource(m_BridgeAudio);
            RouteSource(m_SecondBridgeAudio);
            RouteSource(m_ThirdBridgeAudio);
            RouteSource(m_GoalAudio);
        }

        /// <summary>
        /// These setters only store the reference, and subscriptions follow on the next OnEnable. A
        /// swap made while enabled leaves OnDisable removing listeners from the new object rather
        /// than the old one.
        /// </summary>
        public SpectralGeometry ThirdBridge { get { return m_ThirdBridge; } set { m_ThirdBridge = value; } }
        public AudioSource ThirdBridgeAudio { get { return m_ThirdBridgeAudio; } set { m_ThirdBridgeAudio = value; } }
        public ArchitecturalGraftController GraftController { get { return m_GraftController; } set { m_GraftController = value; } }
        public SpectralGeometry FourthGate { get { return m_FourthGate; } set { m_FourthGate = value; } }
        public PhotonicTorchRig TorchRig { get { return m_TorchRig; } set { m_TorchRig = value; } }
        public PhotonicPrismRelic[] PrismRelics { get { return m_PrismRelics; } set { m_PrismRelics = value; } }

        private void RouteSource(AudioSource source)
        {
            // A group already set on the source wins; this only fills empty slots.
            if (source != null && source.outputAudioMixerGroup == null)
            {
                source.outputAudioMixerGroup = m_OutputMixerGroup;
            }
        }

        private void OnEnable()
        {
            // Routing runs before any listener is added, so the first cue already plays through
            // the mixer group.
            ApplyMixerRouting();

            // Each block subscribes only when its reference is set. OnDisable mirrors these blocks
            // one for one, so a new event added here needs a matching removal there.
            if (m_Shutter != null)
            {
                m_Shutter.OnSlideChanged.AddListener(HandleSlideChanged);
                m_Shutter.OnColorChanged.AddListener(HandleColorChanged);
            }

            if (m_Bridge != null)
            {
                m_Bridge.OnSolidified.AddListener(HandleSolidified);
                m_Bridge.OnDissolveWarning.AddListener(HandleFirstWarning);
                m_Bridge.OnDissolved.AddListener(HandleDissolved);
            }

            if (m_SecondBridge != null)
            {
                m_SecondBridge.OnSolidified.AddListener(HandleSecondSolidified);
                m_SecondBridge.OnDissolveWarning.AddListener(HandleSecondWarning);
                m_SecondBridge.OnDissolved.AddListener(HandleSecondDissolved);
            }

            if (m_ThirdBridge != null)
            {
                m_ThirdBridge.OnSolidified.AddListener(HandleThirdSolidified);
                m_ThirdBridge.OnDissolveWarning.AddListener(HandleThirdWarning);
                m_ThirdBridge.OnDissolved.AddListener(HandleThirdDissolved);
            }

            if (m_GraftController != null)
            {
                m_GraftController.OnPanelPlaced.AddListener(HandleGraftPlaced);
                m_GraftController.OnPigmentChanged.AddListener(HandleGraftPigment);
                m_GraftController.OnPhaseChanged.AddListener(HandleGraftPhase);
            }

            if (m_FourthGate != null)
            {
                m_FourthGate.OnSolidified.AddListener(HandleFourthUnlocked);
                m_FourthGate.OnDissolveWarning.AddListener(HandleFourthWarning);
                m_FourthGate.OnDissolved.AddListener(HandleFourthLocked);
            }

            if (m_TorchRig != null)
            {
                m_TorchRig.OnTorchToggled.AddListener(HandleTorchToggled);
            }

            if (m_PrismRelics != null)
            {
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    if (m_PrismRelics[i] != null)
                    {
                        m_PrismRelics[i].OnCollected.AddListener(HandlePrismCollected);
                    }
                }
            }

            if (m_Director != null)
            {
                m_Director.OnCompleted.AddListener(HandleCompleted);
            }
        }

        /// <summary>
        /// Pairs with OnEnable so that each enable and disable cycle leaves the same listeners
        /// behind. Events raised while this component is disabled play no cues.
        /// </summary>
        private void OnDisable()
        {
            if (m_Shutter != null)
            {
                m_Shutter.OnSlideChanged.RemoveListener(HandleSlideChanged);
                m_Shutter.OnColorChanged.RemoveListener(HandleColorChanged);
            }

            if (m_Bridge != null)
            {
                m_Bridge.OnSolidified.RemoveListener(HandleSolidified);
                m_Bridge.OnDissolveWarning.RemoveListener(HandleFirstWarning);
                m_Bridge.OnDissolved.RemoveListener(HandleDissolved);
            }

            if (m_SecondBridge != null)
            {
                m_SecondBridge.OnSolidified.RemoveListener(HandleSecondSolidified);
                m_SecondBridge.OnDissolveWarning.RemoveListener(HandleSecondWarning);
                m_SecondBridge.OnDissolved.RemoveListener(HandleSecondDissolved);
            }

            if (m_ThirdBridge != null)
            {
                m_ThirdBridge.OnSolidified.RemoveListener(HandleThirdSolidified);
                m_ThirdBridge.OnDissolveWarning.RemoveListener(HandleThirdWarning);
                m_ThirdBridge.OnDissolved.RemoveListener(HandleThirdDissolved);
            }

            if (m_GraftController != null)
            {
                m_GraftController.OnPanelPlaced.RemoveListener(HandleGraftPlaced);
                m_GraftController.OnPigmentChanged.RemoveListener(HandleGraftPigment);
                m_GraftController.OnPhaseChanged.RemoveListener(HandleGraftPhase);
            }

            if (m_FourthGate != null)
            {
                m_FourthGate.OnSolidified.RemoveListener(HandleFourthUnlocked);
                m_FourthGate.OnDissolveWarning.RemoveListener(HandleFourthWarning);
                m_FourthGate.OnDissolved.RemoveListener(HandleFourthLocked);
            }

            if (m_TorchRig != null)
            {
                m_TorchRig.OnTorchToggled.RemoveListener(HandleTorchToggled);
            }

            if (m_PrismRelics != null)
            {
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    if (m_PrismRelics[i] != null)
                    {
                        m_PrismRelics[i].OnCollected.RemoveListener(HandlePrismCollected);
                    }
                }
            }

            if (m_Director != null)
            {
                m_Director.OnCompleted.RemoveListener(HandleCompleted);
            }
        }

        private void HandleSlideChanged(bool slidIn)
        {
            // Sliding in plays slightly higher (1.04) than sliding out (0.94).
            Play(m_ShutterAudio, m_SlideClip, slidIn ? 1.04f : 0.94f, m_Volume);
        }

        private void HandleColorChanged(Color color)
        {
            // Pitch steps through four values by colour index. Index 5 gives 5 % 4 = 1, so 0.96 +
            // 0.06 = 1.02; non-negative indexes range from 0.96 to 1.14. The color argument itself
            // is not used, and without a shutter the pitch is 1.
            float pitch = m_Shutter != null ? 0.96f + 0.06f * (m_Shutter.ColorIndex % 4) : 1f;
            Play(m_ShutterAudio, m_ColorClip, pitch, m_Volume);
        }

        private void HandleSolidified()
        {
            Play(m_BridgeAudio, m_SolidifyClip, 1f, m_Volume);
        }

        private void HandleFirstWarning()
        {
            // The warning reuses the colour clip at high pitch and low volume; the second and
            // third bridges and the fourth gate raise this pitch to 1.36, 1.44 and 1.48.
            Play(m_BridgeAudio, m_ColorClip, 1.28f, m_Volume * 0.45f);
        }

        private void HandleDissolved()
        {
            Play(m_BridgeAudio, m_DissolveClip, 0.92f, m_Volume);
        }

        private void HandleSecondSolidified()
        {
            // Each later bridge plays the same clips at a higher pitch than the first, so the
            // sound alone tells which bridge changed.
            Play(m_SecondBridgeAudio, m_SolidifyClip, 1.12f, m_Volume);
        }

        private void HandleSecondWarning()
        {
            Play(m_SecondBridgeAudio, m_ColorClip, 1.36f, m_Volume * 0.45f);
        }

        private void HandleSecondDissolved()
        {
            Play(m_SecondBridgeAudio, m_DissolveClip, 0.96f, m_Volume);
        }

        private void HandleThirdSolidified()
        {
            // Falls back to the first bridge's source when the third has none of its own.
            Play(m_ThirdBridgeAudio != null ? m_ThirdBridgeAudio : m_BridgeAudio, m_SolidifyClip, 1.25f, m_Volume);
        }

        private void HandleThirdWarning()
        {
            Play(m_ThirdBridgeAudio != null ? m_ThirdBridgeAudio : m_BridgeAudio, m_ColorClip, 1.44f, m_Volume * 0.45f);
        }

        private void HandleThirdDissolved()
        {
            Play(m_ThirdBridgeAudio != null ? m_ThirdBridgeAudio : m_BridgeAudio, m_DissolveClip, 1.02f, m_Volume);
        }

        private void HandleGraftPlaced()
        {
            // Graft cues borrow the shutter source and clips at 75% volume.
            Play(m_ShutterAudio, m_SlideClip, 1.15f, m_Volume * 0.75f);
        }

        private void HandleGraftPigment(Color c)
        {
            Play(m_ShutterAudio, m_ColorClip, 1.1f, m_Volume * 0.75f);
        }

        private void HandleGraftPhase(bool cloaked)
        {
            // Cloaking plays low (0.82) and uncloaking plays high (1.22).
            Play(m_ShutterAudio, m_ColorClip, cloaked ? 0.82f : 1.22f, m_Volume * 0.75f);
        }

        private void HandleFourthUnlocked()
        {
            // The gate borrows the goal source, or the first bridge's source when that is unset.
            Play(m_GoalAudio != null ? m_GoalAudio : m_BridgeAudio, m_SolidifyClip, 1.33f, m_Volume);
        }

        private void HandleFourthWarning()
        {
            Play(m_GoalAudio != null ? m_GoalAudio : m_BridgeAudio, m_ColorClip, 1.48f, m_Volume * 0.45f);
        }

        private void HandleFourthLocked()
        {
            Play(m_GoalAudio != null ? m_GoalAudio : m_BridgeAudio, m_DissolveClip, 1.05f, m_Volume);
        }

        private void HandleTorchToggled(bool on)
        {
            // Torch on plays at 1.3 and torch off at 0.88, both at 60% volume.
            Play(m_ShutterAudio, m_ColorClip, on ? 1.3f : 0.88f, m_Volume * 0.6f);
        }

        private void HandlePrismCollected(PhotonicPrismRelic relic)
        {
            // Without a director the count is taken as 1, which gives the lowest chime.
            int count = m_Director != null ? m_Director.CollectedPrismCount : 1;
            // The chime rises by 0.14 per prism and stops rising after the fourth. Count 1 gives
            // 1.12, and count 3 gives 1.12 + 0.14 * 2 = 1.40. Count 4 or more clamps to 3, giving
            // 1.54, and a count of 0 also gives 1.12.
            float pitch = 1.12f + 0.14f * Mathf.Clamp(count - 1, 0, 3);
            Play(m_GoalAudio != null ? m_GoalAudio : m_BridgeAudio, m_CompleteClip != null ? m_CompleteClip : m_SolidifyClip, pitch, m_Volume);
        }

        private void HandleCompleted()
        {
            // Plays at base pitch and full volume; if m_GoalAudio is unset, the stinger is
            // skipped.
            Play(m_GoalAudio, m_CompleteClip, 1f, m_Volume);
        }

        private static void Play(AudioSource source, AudioClip clip, float pitch, float volume)
        {
            if (source != null && clip != null)
            {
                // Pitch is set on the shared source and left there, so each source keeps whatever
                // pitch the last cue on it chose.
                source.pitch = pitch;
                source.PlayOneShot(clip, volume);
            }
        }
    }
}
