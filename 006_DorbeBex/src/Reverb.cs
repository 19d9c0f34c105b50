/*
 * Drives exposed mixer parameters from where the listener stands relative to this object's
 * BoxCollider. Inside the box, height sets the reverb send and the dogs low-pass directly, and
 * sets targets for the ambience low-pass, high-pass and inside low-pass. Outside, all of these go
 * to their open or silent values. The three targets are eased every frame, so crossing the
 * boundary sweeps those filters instead of jumping, while the send and the dogs filter change
 * instantly.
 */
using UnityEngine;
using UnityEngine.Audio;

public class Reverb : MonoBehaviour
{
	public AudioMixer Mixer;
	public string ListenerTag = "MainCamera";

	// Parameter math (linear interpolation): frequency and dB scale.
	private const float k_MaxFrequency = 22000f;
	/// <summary>
	/// Lowest inside-ambience low-pass cutoff, reached at the base of the box.
	/// </summary>
	private const float k_InsideFloor = 300f;
	// Base Y used to normalize depth from the listener's Y.
	private const float k_BaseY = 0f;

	// Named mixer parameters — must match the exposed parameter names on the Mixer.
	private static readonly string k_QualavoReverbSendLevel = "QualavoReverbSendLevel";
	private static readonly string k_DogsLowPass = "Dogs_LowPassCutoff";
	private static readonly string k_QualavoLowPass = "QualavoAmbienceLowPassFilter";
	private static readonly string k_QualavoHighPass = "QualavoAmbienceHighPassFilter";
	private static readonly string k_DayAmbienceLpf = "InsideQualavo_DayAmbienceLPF";

	public float ReverbMinSend;
	public float ReverbMaxSend = -80f; // Send level outside the box, and inside it where the volume reaches zero
	public float LowPassMinFreq = 500f;
	public float LowPassMaxFreq = 5000f;
	public float LowPassSmoothing = 4f;
	public float HighPassMinFreq = 100f;
	public float HighPassMaxFreq = 300f;

	// Qualavo's audio bounds (single box) — membership + depth.
	private BoxCollider m_Box;

	private Transform m_Listener;
	private float m_DestLowPassCutoff;
	private float m_DestHighPassCutoff;
	private float m_DestInsideQualavoAmbienceLFP;
	private float m_CurrentLowPassCutoff;
	private float m_CurrentHighPassCutoff;
	private float m_CurrentInsideQualavoAmbienceLPF;
	
	void Awake()
	{
		// Without a BoxCollider on this GameObject, Update does nothing.
		m_Box = GetComponent<BoxCollider>();
		m_CurrentLowPassCutoff = LowPassMaxFreq;
		m_CurrentHighPassCutoff = HighPassMinFreq;
		// Starting at the outside values means nothing sweeps when the scene starts with the
		// listener outside.
		m_CurrentInsideQualavoAmbienceLPF = k_MaxFrequency;
	}
	
	/// <summary>
	/// Finds the listener by tag.
	/// </summary>
	void Start()
	{ 
		// FindWithTag returns one active object with the tag; if none exists at Start, Update
		// stays idle for this object's whole life.
		GameObject found = GameObject.FindWithTag(ListenerTag);
		if (found != null)
		{
			m_Listener = found.transform;
		}
	}
	

	void Update()
	{ 
		// Qualavo Logic
		if(m_Listener == null || m_Box == null)
		{
			return;
		}
		
		// bounds is the world-space axis-aligned box, so a rotated BoxCollider tests against its
		// enclosing box.
		if(m_Box.bounds.Contains(m_Listener.position))
		{ 
			// Get the box bounds
			Bounds bounds = m_Box.bounds;
			float fMaxY = bounds.max.y;

			// 0 = at the base, 1 = at the top of the box
			float depth = Mathf.InverseLerp(k_BaseY, fMaxY, m_Listener.position.y);
			float volume = Mathf.Lerp(1, 0, depth);

			// At the top, volume reaches zero and the send falls back to ReverbMaxSend instead of
			// an infinite negative dB.
			float ReverbSendLevel = (volume > 0.0001f) ? 20.0f * Mathf.Log10(volume) : ReverbMaxSend;
			
			// Quartic easing
		    float t = depth; 
            t *= t;
            // Example: depth 0.25 gives t = 0.0039, so the low-pass target is about 518 Hz, the
            // high-pass about 299 Hz, the inside low-pass about 385 Hz and the dogs low-pass about
            // 86 Hz; every value stays near its base until the listener is high in the box.
            t *= t;

			m_DestLowPassCutoff = Mathf.Lerp(LowPassMinFreq, LowPassMaxFreq, t);
			m_DestHighPassCutoff = Mathf.Lerp(HighPassMaxFreq, HighPassMinFreq, t);
			m_DestInsideQualavoAmbienceLFP = Mathf.Lerp(k_InsideFloor, k_MaxFrequency, t);

			float QualavoAmbienceLowPassFilter = Mathf.Lerp(0, k_MaxFrequency, t);

			Mixer.SetFloat(k_QualavoReverbSendLevel, ReverbSendLevel);
			Mixer.SetFloat(k_DogsLowPass, QualavoAmbienceLowPassFilter);
		}
		else
		{ 
			Mixer.SetFloat(k_QualavoReverbSendLevel, ReverbMaxSend);
			m_DestLowPassCutoff = LowPassMaxFreq;
			m_DestHighPassCutoff = HighPassMinFreq;
			m_DestInsideQualavoAmbienceLFP = k_MaxFrequency;
			Mixer.SetFloat(k_DogsLowPass, k_MaxFrequency);
		}
    	
	    // Frame-rate independent exponential smoothing of the filters.
		float alpha = 1f - Mathf.Exp(-LowPassSmoothing * Time.deltaTime);
		
		m_CurrentLowPassCutoff = Mathf.Lerp(m_CurrentLowPassCutoff, m_DestLowPassCutoff, alpha);
		Mixer.SetFloat(k_QualavoLowPass, m_CurrentLowPassCutoff);

		m_CurrentHighPassCutoff = Mathf.Lerp(m_CurrentHighPassCutoff, m_DestHighPassCutoff, alpha);
		Mixer.SetFloat(k_QualavoHighPass, m_CurrentHighPassCutoff);
	
		m_CurrentInsideQualavoAmbienceLPF = Mathf.Lerp(m_CurrentInsideQualavoAmbienceLPF, m_DestInsideQualavoAmbienceLFP, alpha);
		Mixer.SetFloat(k_DayAmbienceLpf, m_CurrentInsideQualavoAmbienceLPF);
	}
}
