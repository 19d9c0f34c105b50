/*
 * Sounds a light switch from external callbacks. LightSwitchOn and LightSwitchOff both play the
 * same switch container on this GameObject's source; On also starts the bulb's AudioSource after
 * LightBulbDelay, and Off stops it. Both sources are found in Start, so calls made before then do
 * nothing.
 */
using UnityEngine;
using UnityEngine.Audio;

public class LightSwitchAudio : MonoBehaviour
{
	private AudioSource m_LightSwitchAudioSource;
	private AudioSource m_LightBulbAudioSource;

	[SerializeField] public AudioResource LightSwitchOnOffAudioRandomContainer;
	[SerializeField] public float LightSwitchVolume;
	[SerializeField] public float LightBulbVolume;

	public float LightBulbDelay = 0.1f;
	public GameObject LightGameObject;
	
	void Start()
	{ 
		m_LightSwitchAudioSource = GetComponent<AudioSource>();

		if(LightGameObject != null)
		{
			m_LightBulbAudioSource = LightGameObject.GetComponent<AudioSource>();
		}
	}
	
	public void LightSwitchOn()
	{ 
		if (m_LightSwitchAudioSource != null)
		{
		    TriggerLight(LightSwitchOnOffAudioRandomContainer);
		}

		if(m_LightBulbAudioSource != null)
		{ 
			m_LightBulbAudioSource.volume = LightBulbVolume;
			// PlayDelayed takes seconds, so the default 0.1 starts the bulb a tenth of a second
			// after the click.
			m_LightBulbAudioSource.PlayDelayed(LightBulbDelay);
		}
	}

	public void LightSwitchOff()
	{ 
		if (m_LightSwitchAudioSource != null)
		{
			TriggerLight(LightSwitchOnOffAudioRandomContainer);
		}
		
		if(m_LightBulbAudioSource != null)
		{ 
			m_LightBulbAudioSource.Stop();
		}
	} 

	private void TriggerLight(AudioResource audioRandomContainer)
	{
	    if (m_LightSwitchAudioSource != null)
	    {
	            m_LightSwitchAudioSource.resource = audioRandomContainer;
	            // Volume is set on every trigger, so Inspector changes apply on the next click.
	            m_LightSwitchAudioSource.volume = LightSwitchVolume;
	            m_LightSwitchAudioSource.Play();
	    }
	}
}
