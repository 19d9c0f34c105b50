/*
 * Keeps no state beyond the CatAudio it finds. The meow source is taken from CatAudio's meow
 * object when none is assigned, and the fussed callbacks only forward a flag that CatAudio eases
 * toward every frame.
 */
using UnityEngine;

// Bridges the cat's AnimationEvents to CatAudio.
// CatMeowAudioSource drives the meow; CatAudio controls the purr (paused while the
// meow is playing, restored once it ends).
public class CatAnimationAudio : MonoBehaviour
{
    public AudioSource CatMeowAudioSource;
    [SerializeField] public UnityEngine.Audio.AudioResource CatMeowAudioARC;
    [SerializeField] public Vector2 MinMaxPitch = new Vector2(0.8f, 1.2f);

    private CatAudio m_CatAudio;

    private void Awake()
    {
        // GetComponentInChildren also checks this GameObject, so CatAudio can sit on the same
        // object or below it.
        m_CatAudio = GetComponentInChildren<CatAudio>();

        if (CatMeowAudioSource == null && m_CatAudio != null && m_CatAudio.CatMeowGameObject != null)
        {
            CatMeowAudioSource = m_CatAudio.CatMeowGameObject.GetComponent<AudioSource>();
        }

        if (CatMeowAudioSource == null)
        {
            Debug.LogWarning(name + ": CatAnimationAudio has no meow AudioSource", this);
        }
    }

    // AnimationEvent callback — triggers the meow sound effect
    public void CatMeowAudio()
    {
        if (CatMeowAudioSource == null)
        {
            return;
        }

        // With no container assigned, the source keeps whatever resource it already had.
        if (CatMeowAudioARC != null)
        {
            CatMeowAudioSource.resource = CatMeowAudioARC;
        }

        // The default range gives each meow a pitch between 0.8 and 1.2.
        CatMeowAudioSource.pitch = Random.Range(MinMaxPitch.x, MinMaxPitch.y);
        CatMeowAudioSource.Play();
    }

    // AnimationEvent callback — switches the purr to the fussed volume
    public void CatFussedAudioStart()
    {
        if (m_CatAudio != null)
        {
            // Repeated starts only set the same flag again, so they have no extra effect.
            m_CatAudio.SetFussed(true);
        }
    }

    // AnimationEvent callback — restores the normal purr volume
    public void CatFussedAudioStop()
    {
        if (m_CatAudio != null)
        {
            m_CatAudio.SetFussed(false);
        }
    }
}
