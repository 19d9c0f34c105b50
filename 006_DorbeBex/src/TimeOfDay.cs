/*
 * Each frame samples animationClip onto this GameObject at the point matching the hour, taken from
 * the SkyLightController when one is assigned. It then writes Dusk, Day and Night, each times its
 * scaler, as dB to three exposed mixer parameters. animationClip must be assigned.
 */
using UnityEngine;
using UnityEngine.Audio;

public class TimeOfDay : MonoBehaviour
{
	public const float k_HoursInADay = 24f;

	[SerializeField] private AnimationClip animationClip;

	//These are normalized values
    public float Night = 0f;
	public float Day = 0.0f;
	public float Dusk = 0f;

	[SerializeField] public float DayVolumeScaler;
	[SerializeField] public float NightVolumeScaler;
	[SerializeField] public float DawnDuskVolumeScaler;

	[SerializeField] StylizedSky.SkyLightController SkylightController;
	
	public AudioMixer CurrentAudioMixer;

	// This script's own 24-hr time of day, used when no SkylightController is assigned.
	public float TimeOfDay24Hr; // 0..24
	public float DebugTimeOfDaySpeed;

	void Start()
	{
	}

	void Update()
	{
		// Animation position follows the SkyLightController when assigned, otherwise this script's own clock.
		float fTimeOfDay24 = TimeOfDay24Hr;
		if (SkylightController != null)
		{
			fTimeOfDay24 = SkylightController.TimeOfDay;
		}
        
		// The hour wraps into 0..24 after taking its absolute value; for example, 30 becomes 6,
		// which samples 2.5 s into a 10 s clip.
		float fTimeOfDay = Mathf.Abs(fTimeOfDay24) % k_HoursInADay;
		fTimeOfDay = fTimeOfDay / k_HoursInADay * animationClip.length;
		animationClip.SampleAnimation(gameObject, fTimeOfDay);

		if (CurrentAudioMixer != null)
		{
			SetGroupVolume("Dusk_Volume", Dusk * DawnDuskVolumeScaler);
			SetGroupVolume("Day_Volume", Day * DayVolumeScaler);
			SetGroupVolume("Night_Volume", Night * NightVolumeScaler);
		}
	}
	
	
	private void SetGroupVolume(string groupName, float normalizedVolume)
	{
		// Floor keeps Log10 finite; the floor maps to -80 dB.
		float safeVol = Mathf.Max(normalizedVolume, 0.0001f);
		// Example: Day 1 with a DayVolumeScaler of 0.5 gives about -6 dB; a scaler above 1 pushes
		// the level above 0 dB.
		CurrentAudioMixer.SetFloat(groupName, Mathf.Log10(safeVol) * 20f);
	}
}
