/*
 * Awake captures the target and silences the parameter. Update holds silence until the gate opens,
 * then ramps the level and afterwards stops writing, so later changes to the parameter by other
 * code are left alone. Without a mixer, nothing is ever written.
 */
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Holds an exposed parameter on the supplied AudioMixer at silence (-80 dB) and
/// fades it up to its authored value across a fixed duration, once the streamed
/// ambience is playing (or straight away when none is assigned). The fade uses
/// Time.unscaledDeltaTime so it doesn't depend on the time scale.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class MasterVolumeFade : MonoBehaviour
{
	[SerializeField] private AudioMixer audioMixer;
	// Exposed parameter on the mixer to fade.
	[SerializeField] private string exposedParameter = "MasterVolume";
	[SerializeField] private float fadeDuration = 3f;
	// Drives the gate: the fade starts when this source is confirmed playing. Leave it
	// empty to fade immediately.
	[SerializeField] private AudioSource streamedAmbience;

	// Level (dB) the parameter is held at before the fade.
	private const float k_SilentDb = -80f;

	// Floor for the linear gain fed to Log10; keeps the dB curve from collapsing below -80.
	private const float k_MinLinear = 0.0001f;

	private float fadeElapsed;
	// Authored value (dB) this fade ramps up to; captured in Awake.
	private float targetDb;
	private bool fading;
	private bool finished;

	// ClearFloat first so GetFloat returns the mixer's authored value, which becomes
	// the fade target; then the parameter is set to silence.
	private void Awake()
	{
		// Zero dB is the fallback target when there is no mixer or the parameter can't be read.
		targetDb = 0f;

		if (audioMixer != null)
		{
			audioMixer.ClearFloat(exposedParameter);
			// GetFloat returns false when the name isn't an exposed parameter on this mixer.
			if (!audioMixer.GetFloat(exposedParameter, out targetDb))
			{
				targetDb = 0f;
			}
		}

		SetVolumeDb(k_SilentDb);
	}

	private void Update()
	{
		if (finished || audioMixer == null)
		{
			return;
		}

		if (!fading)
		{
			// Hold the mixer at silence until the streamed ambience has started.
			SetVolumeDb(k_SilentDb);

			// A timeSamples value above zero means playback has actually advanced, not just been
			// requested.
			if (streamedAmbience == null || (streamedAmbience.isPlaying && streamedAmbience.timeSamples > 0))
			{
				fading = true;
			}

			return;
		}

		fadeElapsed += Time.unscaledDeltaTime;
		// A zero or negative duration jumps straight to the target.
		float t = fadeDuration > 0f ? Mathf.Clamp01(fadeElapsed / fadeDuration) : 1f;

		// The fade is linear in gain and converted to dB. For example, with a 3 s fade, 1.5 s
		// gives t = 0.5, about 6 dB below the target; the floor starts the first frames 80 dB
		// below it.
		SetVolumeDb(Mathf.Log10(Mathf.Max(t, k_MinLinear)) * 20f + targetDb);

		if (t >= 1f)
		{
			// Once finished, Update returns early every frame and never writes the parameter
			// again.
			finished = true;
		}
	}

	private void SetVolumeDb(float db)
	{
		if (audioMixer != null)
		{
			audioMixer.SetFloat(exposedParameter, db);
		}
	}
}
