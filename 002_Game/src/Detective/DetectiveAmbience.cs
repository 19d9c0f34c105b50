/*
 * Drives three ambient layers each frame. Two looping music clips from DetectiveAudio fade toward
 * volumes set by Playing and Tension. A world-space dust particle system is kept in front of the
 * main camera. Footstep one-shots fire from how far the camera has moved horizontally. Init must
 * be given a DetectiveAudio whose Awake has already built the music clips; before Init, the null
 * checks in Update skip all audio and dust. The pad level and the pulse pitch read Tension through
 * Mathf.Lerp, which clamps it to 0..1.
 */
using UnityEngine;

namespace Game.Detective
{
    // LIVING SPACE
    //
    // Three things separate a room from a wallpaper backdrop: the music bed,
    // dust in the air, and the sound of your own footsteps. This keeps all
    // three in one component.
    public sealed class DetectiveAmbience : MonoBehaviour
    {
        public float Tension { get; set; }
        public bool Playing { get; set; }

        // Footsteps only sound while this is set.
        public bool Walking { get; set; }

        DetectiveAudio m_Audio;
        AudioSource m_Pad;
        AudioSource m_Pulse;
        ParticleSystem m_Dust;
        /// <summary>
        /// m_LastPos holds the previous frame's camera position. m_HasLast makes the first frame
        /// count as zero movement rather than the distance from the world origin.
        /// </summary>
        Vector3 m_LastPos;
        /// <summary>
        /// m_Walked is the horizontal distance covered since the last footstep.
        /// </summary>
        float m_Walked;
        bool m_HasLast;

        public void Init(DetectiveAudio audio)
        {
            m_Audio = audio;
            m_Pad = Loop(audio.MusicPad);
            m_Pulse = Loop(audio.MusicTension);
            m_Dust = MakeDust();
        }

        /// <summary>
        /// Each source is added to this GameObject and starts playing at once at zero volume, so
        /// Update can fade it in without restarting it.
        /// </summary>
        AudioSource Loop(AudioClip clip)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.playOnAwake = false;
            s.spatialBlend = 0f;       // it is all around you, it has no source
            s.volume = 0f;
            s.Play();
            return s;
        }

        // Pale dust turning in the warm light, kept just ahead of the view.
        ParticleSystem MakeDust()
        {
            var go = new GameObject("DustMotes");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system plays on its own, and its duration can't be set while it
            // plays, so it is stopped and cleared before the main settings change.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.03f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.0f, 0.86f, 0.55f, 0.55f),
                new Color(1.0f, 0.95f, 0.8f, 0.25f));
            // With world space, motes already emitted stay where they are in the room while the
            // emitter follows the camera. Only new motes spawn in the box ahead.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 260;
            main.gravityModifier = -0.002f; // the slightest lifting: it hangs

            var emission = ps.emission;
            emission.rateOverTime = 28f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box is centred on the emitter, which Update keeps 3 m in front of the camera, so
            // motes fill a 14 by 5 by 14 m volume around the view.
            shape.scale = new Vector3(14f, 5f, 14f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.06f;
            noise.frequency = 0.25f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha ramps up over the first quarter of a mote's life and down over the last
            // quarter, so motes never appear or vanish abruptly.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                        new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            var dustMat = DetectiveFx.Additive("DustMotes");
            if (dustMat != null) r.sharedMaterial = dustMat;
            else r.enabled = false; // never a magenta quad of dust
            ps.Play();
            return ps;
        }

        void Update()
        {
            // k is a frame-rate-independent easing factor, and unscaled time keeps the music
            // easing while timeScale is zero. At 60 fps, k is about 0.02, and after one second
            // only e^-1.2, about 30%, of any gap remains.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 1.2f);

            // music: an open pad, and a heartbeat that only arrives with dread
            if (m_Pad != null)
                m_Pad.volume = Mathf.Lerp(m_Pad.volume, Playing ? Mathf.Lerp(0.55f, 0.35f, Tension) : 0.15f, k);
            // The pad's target falls from 0.55 at Tension 0 to 0.35 at Tension 1 and drops to 0.15
            // when not Playing. The pulse target is Tension times 0.6, for example 0.3 at Tension
            // 0.5.
            if (m_Pulse != null)
                m_Pulse.volume = Mathf.Lerp(m_Pulse.volume, Playing ? Tension * 0.6f : 0f, k);
            // Pitch is set directly rather than eased, and it follows Tension even when not
            // Playing.
            if (m_Pulse != null)
                m_Pulse.pitch = Mathf.Lerp(0.85f, 1.25f, Tension);

            var cam = Camera.main;
            // Without a main camera, the dust and footsteps are skipped, but the music above keeps
            // easing.
            if (cam == null) return;

            if (m_Dust != null)
                m_Dust.transform.position = cam.transform.position + cam.transform.forward * 3f;

            // footsteps, from how far the camera has actually travelled
            Vector3 p = cam.transform.position;
            if (!m_HasLast) { m_LastPos = p; m_HasLast = true; }
            var moved = p - m_LastPos;
            // The last position is updated before the Playing and Walking checks, so distance
            // covered while not walking is never counted as a step later.
            m_LastPos = p;

            if (!Playing || !Walking || m_Audio == null) return;
            // Only x and z count, so vertical camera motion such as bobbing makes no footsteps.
            float flatMeters = new Vector2(moved.x, moved.z).magnitude;
            if (flatMeters > 1.5f) return; // a teleport, not a footstep

            m_Walked += flatMeters;
            // The remainder beyond 1.7 m is dropped on reset. Walking at 3 m/s gives a step about
            // every 0.57 s. A partial distance carries over while Walking is off.
            if (m_Walked > 1.7f)
            {
                m_Walked = 0f;
                m_Audio.Step(0.45f);
            }
        }
    }
}
