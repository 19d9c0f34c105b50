// Stand-in for UnityEngine.AudioLowPassFilter (Unity engine audio): holds its cutoff; filters nothing.
namespace UnityEngine
{
    public partial class AudioLowPassFilter : Behaviour
    {
        float m_CutoffFrequency = 5000f;

        public float cutoffFrequency
        {
            get => m_CutoffFrequency;
            set => m_CutoffFrequency = value < 10f ? 10f : value > 22000f ? 22000f : value;
        }
    }
}
