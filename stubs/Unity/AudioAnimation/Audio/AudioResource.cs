// Stand-in for UnityEngine.Audio.AudioResource (Unity engine audio): the base of anything an AudioSource can play; holds a play length.
namespace UnityEngine.Audio
{
    public partial class AudioResource : Object
    {
        float m_PlayLength;

        internal AudioResource()
        {
        }

        // Seconds one Play of this resource lasts at pitch 1. A plain resource (e.g. a random
        // container) lasts what a scene gives it, 0 by default; an AudioClip lasts its length.
        internal virtual float PlayLength => m_PlayLength;

        internal void SetPlayLength(float seconds)
        {
            m_PlayLength = seconds < 0f ? 0f : seconds;
        }
    }
}
