/*
 * Mixes the cat's purr each frame from three factors: a gate that mutes it while the meow source
 * plays, a level eased toward the fussed or normal volume, and PurrMasterVolume. SetFussed only
 * stores a flag; Update does the easing, so a change takes FussedFadeTime to complete.
 */
using UnityEngine;

public class CatAudio : MonoBehaviour
{
    public GameObject CatPurrGameObject;
    public GameObject CatMeowGameObject;
    public float PurrVolume = 0.5f;
    public float FussedPurrVolume = 1f;
    public float FussedFadeTime = 0.3f;
    public float PurrMasterVolume = 1f;
    
    private AudioSource CatPurrAudioSource;
    private AudioSource CatMeowAudioSource;
    private float m_CatPurrVolume;
    private float m_CatPurrVolumeScale;
    private bool m_IsFussed;

    private const float k_Silence = 0f;
    private const float k_FullVolume = 1f;
    
    void Start()
    {
        // Both GameObjects must be assigned; Update stays idle while either AudioSource is
        // missing.
        CatPurrAudioSource = CatPurrGameObject.GetComponent<AudioSource>();
        m_CatPurrVolume = PurrVolume;
        CatMeowAudioSource = CatMeowGameObject.GetComponent<AudioSource>();
    }

    // true eases the purr toward FussedPurrVolume; false restores the default PurrVolume.
    public void SetFussed(bool isFussed)
    {
        m_IsFussed = isFussed;
    }

    void Update()
    {
        if (CatPurrAudioSource == null || CatMeowAudioSource == null)
        {
            return;
        }

        // Purr is paused while the meow plays, then resumes when it ends.
        if (CatMeowAudioSource.isPlaying)
        {
            // The gate switches instantly with no fade, unlike the fussed level.
            m_CatPurrVolumeScale = k_Silence;
        }
        else
        {
            m_CatPurrVolumeScale = k_FullVolume;
        }

        // Gradually ease the purr toward the fussed (max) or default volume.
        float targetVolume = m_IsFussed ? FussedPurrVolume : PurrVolume;
        // Example: PurrVolume 0.5, FussedPurrVolume 1 and FussedFadeTime 0.3 give a rate of about
        // 1.67 per second, so either direction takes 0.3 s; a zero or negative fade time makes the
        // change instant.
        float volumeChangeRate = FussedFadeTime > 0f
            ? Mathf.Abs(FussedPurrVolume - PurrVolume) / FussedFadeTime
            : float.MaxValue;
        m_CatPurrVolume = Mathf.MoveTowards(m_CatPurrVolume, targetVolume, volumeChangeRate * Time.deltaTime);

        // Example: the gate at 1, a level of 0.5 and a master of 1 give a purr volume of 0.5; any
        // meow playing drops it to 0.
        CatPurrAudioSource.volume = m_CatPurrVolumeScale * m_CatPurrVolume * PurrMasterVolume;
    }
}
