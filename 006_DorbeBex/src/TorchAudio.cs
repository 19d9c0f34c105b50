/*
 * Awake falls back to a local AudioSource and to a ToggleTorchLight among its children, inactive
 * ones included. OnEnable and OnDisable pair the subscription, so a disabled torch leaves no
 * handler attached.
 */
using UnityEngine;

public class TorchAudio : MonoBehaviour
{
	// Plays the torch AudioSource whenever ToggleTorchLight.LightStateChanged fires.

	public AudioSource TorchAudioSource;
	public ToggleTorchLight TorchLight;

	void Awake()
	{
		if (TorchAudioSource == null)
		{
			TorchAudioSource = GetComponent<AudioSource>();
		}
		if (TorchLight == null)
		{
			TorchLight = GetComponentInChildren<ToggleTorchLight>(true);
		}
	}

	void OnEnable()
	{
		if (TorchLight != null)
		{
			TorchLight.LightStateChanged += OnLightStateChanged;
		}
	}

	void OnDisable()
	{
		if (TorchLight != null)
		{
			TorchLight.LightStateChanged -= OnLightStateChanged;
		}
	}

	private void OnLightStateChanged(bool on)
	{
		// The on flag is ignored, so switching on and switching off play the same sound; an
		// inactive or disabled source skips it.
		if (TorchAudioSource != null && TorchAudioSource.isActiveAndEnabled)
		{
			TorchAudioSource.Play();
		}
	}
}
