// Stand-in for UnityEngine.Playables.PlayableDirector (Unity engine playables): plays a timeline of a given duration; stops at its end.
namespace UnityEngine.Playables
{
    public partial class PlayableDirector : Behaviour
    {
        [System.NonSerialized] PlayState m_State = PlayState.Paused;
        [System.NonSerialized] double m_Time;
        double m_Duration;
        bool m_HasAsset;
        [System.NonSerialized] bool m_Awoken;

        public PlayState state => m_State;

        // Starts (or resumes) the timeline; nothing happens without one.
        public void Play()
        {
            if (!m_HasAsset || m_State == PlayState.Playing)
            {
                return;
            }
            if (m_Time >= m_Duration)
            {
                m_Time = 0.0;
            }
            m_State = PlayState.Playing;
            PlayCount++;
        }

        // Stops the timeline and returns its time to 0.
        public void Stop()
        {
            if (m_State == PlayState.Playing)
            {
                StopCount++;
            }
            m_State = PlayState.Paused;
            m_Time = 0.0;
        }

        // ---- Internal API for scenes and tests ----

        // Seconds of the assigned timeline. Setting it gives the director a timeline to play.
        internal double Duration
        {
            get => m_Duration;
            set
            {
                m_Duration = value < 0.0 ? 0.0 : value;
                m_HasAsset = true;
            }
        }

        internal bool HasAsset
        {
            get => m_HasAsset;
            set => m_HasAsset = value;
        }

        internal double CurrentTime
        {
            get => m_Time;
            set => m_Time = value;
        }

        internal DirectorUpdateMode TimeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;

        // Plays when first enabled, if it has a timeline by then.
        internal bool PlayOnAwake { get; set; } = true;

        internal int PlayCount { get; private set; }

        // Times a playing director stopped (by Stop, by reaching its end, or by being disabled).
        internal int StopCount { get; private set; }

        // Moves a playing director on; past its duration it stops.
        internal void Advance(double seconds)
        {
            if (m_State != PlayState.Playing)
            {
                return;
            }
            m_Time += seconds;
            if (m_Time >= m_Duration)
            {
                Stop();
            }
        }

        internal override void OnComponentEnabled()
        {
            base.OnComponentEnabled();
            if (!m_Awoken)
            {
                m_Awoken = true;
                if (PlayOnAwake)
                {
                    Play();
                }
            }
        }

        internal override void OnComponentDisabled()
        {
            base.OnComponentDisabled();
            Stop();
        }

        internal override void OnComponentUpdate()
        {
            base.OnComponentUpdate();
            switch (TimeUpdateMode)
            {
                case DirectorUpdateMode.GameTime:
                    Advance(Time.deltaTime);
                    break;
                case DirectorUpdateMode.UnscaledGameTime:
                case DirectorUpdateMode.DSPClock:
                    Advance(Time.unscaledDeltaTime);
                    break;
            }
        }
    }
}
