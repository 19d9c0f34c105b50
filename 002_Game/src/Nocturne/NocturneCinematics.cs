/*
 * Plays timed full-screen fades and two closing sequences, all as coroutines on one component that
 * share a single fade overlay. Caught and Escape each set Busy, silence the audio, hide the HUD
 * and chain FadeTo steps. They call onDone while the screen is fully covered, then fade back out.
 * FadeTo eases the overlay alpha with unscaled time, so it keeps real-time pace even while Caught
 * has slowed the game.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Unity.BuildingBlocks.Gameplay;

namespace Game.Nocturne
{
    /// <summary>The closing sequences: being caught by a hollow, and the real escape. Both own the
    /// screen-space fade, play their sting, and report back when done.</summary>
    public class NocturneCinematics : MonoBehaviour
    {
        static readonly Color Black = new Color(0.01f, 0.012f, 0.02f, 1f);
        static readonly Color TealFlash = new Color(0.35f, 0.95f, 0.85f, 1f);
        static readonly Color WarmFlash = new Color(1f, 0.86f, 0.62f, 1f);

        [SerializeField] CanvasGroup m_Fade;
        [SerializeField] Image m_FadeImage;
        [SerializeField] NocturneCameraFeel m_Feel;
        [SerializeField] NocturneAudio m_Audio;
        [SerializeField] Volume m_DangerVolume;
        [SerializeField] CanvasGroup[] m_HudGroups;

        /// <summary>A sequence is playing; nothing else should interact.</summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// Leaves the overlay clear and passing input through; Start's fade-in then sets it to
        /// opaque on its first step.
        /// </summary>
        void Awake()
        {
            if (m_Fade != null)
            {
                m_Fade.alpha = 0f;
                m_Fade.blocksRaycasts = false;
                m_Fade.interactable = false;
            }
        }

        /// <summary>Wake up: the world fades in over whatever loaded behind the veil.</summary>
        void Start() => FadeIn(1.6f);

        public void FadeIn(float seconds) => StartCoroutine(FadeTo(Black, 1f, 0f, seconds));

        public void PlayCaught(Transform hollow, FirstPersonCameraRig rig, System.Action onDone) =>
            StartCoroutine(Caught(hollow, rig, onDone));

        public void PlayEscape(System.Action onDone) => StartCoroutine(Escape(onDone));

        /// <summary>
        /// Locks mouse look before turning the view by script, and gives control back only after
        /// the fade to black.
        /// </summary>
        IEnumerator Caught(Transform hollow, FirstPersonCameraRig rig, System.Action onDone)
        {
            Busy = true;
            if (m_Audio != null) { m_Audio.Silence(); m_Audio.PlayCaught(); }
            if (m_Feel != null) m_Feel.Kick(1f);
            if (rig != null) rig.LookEnabled = false;

            // The hollow's "eyes" are its light. Bring it up close, at your height.
            var eyes = hollow != null ? hollow.GetComponentInChildren<Light>() : null;
            if (eyes != null)
            {
                // Local to the light's parent, so this is 2.3 up and 1.3 ahead of the hollow's own
                // orientation.
                eyes.transform.localPosition = new Vector3(0f, 2.3f, 1.3f);
                eyes.range = 5f;
                eyes.intensity = 7f;
            }

            // Slows gameplay to 30 percent; the loop below counts unscaledDeltaTime, so the turn
            // still takes 0.7 real seconds.
            Time.timeScale = .3f;
            SetHud(0f);
            var startYaw = rig != null ? rig.transform.eulerAngles.y : 0f;

            // The catch itself: a beat of slow motion, your vision narrowing, the dread closing in.
            for (var t = 0f; t < .7f; t += Time.unscaledDeltaTime)
            {
                if (rig != null && hollow != null && Camera.main != null)
                {
                    // Aims 2.4 above the hollow's pivot. Yaw uses atan2(x, z) because forward is
                    // +z, and pitch is negated because a positive X rotation tilts the view down.
                    var to = (hollow.position + Vector3.up * 2.4f) - Camera.main.transform.position;
                    var targetYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    var targetPitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
                    // Cubic ease-out: halfway through, at t = 0.35, k = 1 - 0.5^3 = 0.875, so most
                    // of the turn happens early.
                    var k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / .7f), 3f);
                    rig.SetLook(Mathf.LerpAngle(startYaw, targetYaw, k), Mathf.Lerp(0f, targetPitch, k));
                }

                if (m_DangerVolume != null)
                    m_DangerVolume.weight = Mathf.Clamp01(m_DangerVolume.weight + Time.unscaledDeltaTime * 2f);
                yield return null;
            }

            yield return FadeTo(TealFlash, 0f, .45f, .12f);   // a violent blink of it
            // Starts at 0.45, where the teal flash stopped, so only the tint changes and the alpha
            // does not jump.
            yield return FadeTo(Black, .45f, 1f, .9f);        // and the dark takes you

            Time.timeScale = 1f;
            yield return new WaitForSecondsRealtime(.5f);
            if (rig != null) rig.LookEnabled = true;
            Busy = false;
            // Runs under full black, so the caller can move the player before the fade-out reveals
            // them.
            onDone?.Invoke();

            yield return FadeTo(Black, 1f, 0f, .8f);          // waking up in the corner, a breath later
        }

        IEnumerator Escape(System.Action onDone)
        {
            Busy = true;
            if (m_Audio != null) { m_Audio.Silence(); m_Audio.PlayEscape(); }
            SetHud(0f);
            // Clears any danger tint at once, so the warm fade is not mixed with it.
            if (m_DangerVolume != null) m_DangerVolume.weight = 0f;

            yield return FadeTo(WarmFlash, 0f, 1f, 1.6f);     // outside, for real, in the warm

            yield return new WaitForSecondsRealtime(.4f);
            Busy = false;
            onDone?.Invoke();                                  // the next chapter takes the dark from here

            yield return FadeTo(WarmFlash, 1f, 0f, 1.2f);
        }

        /// <summary>
        /// Does nothing when there is no overlay, so sequences continue without waiting. With
        /// seconds at zero or below, it snaps straight to the target. Easing is smoothstep: k =
        /// 0.25 gives 0.0625 × 2.5 ≈ 0.16 of the way.
        /// </summary>
        IEnumerator FadeTo(Color color, float from, float to, float seconds)
        {
            if (m_Fade == null) yield break;
            if (m_FadeImage != null) m_FadeImage.color = color;
            for (var t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                var k = t / seconds;
                m_Fade.alpha = Mathf.Lerp(from, to, k * k * (3f - 2f * k));
                yield return null;
            }
            // The loop stops before k reaches 1, so this sets the exact target.
            m_Fade.alpha = to;
        }

        void SetHud(float alpha)
        {
            if (m_HudGroups == null) return;
            foreach (var g in m_HudGroups) if (g != null) g.alpha = alpha;
        }
    }
}
