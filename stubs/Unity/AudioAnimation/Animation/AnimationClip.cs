// Stand-in for UnityEngine.AnimationClip (Unity engine animation): a length and a loop flag; SampleAnimation poses nothing and is remembered.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class AnimationClip : Object
    {
        internal AnimationClip()
        {
        }

        // Seconds. Scenes and tests give it through the internal setter.
        public float length { get; internal set; }

        // Whether the clip loops (its Loop Time setting); read by AnimatorStateInfo.loop.
        internal bool Looping { get; set; }

        internal GameObject LastSampledObject { get; private set; }

        internal float LastSampledTime { get; private set; }

        internal int SampleCount { get; private set; }

        // Builds a clip for scenes and tests.
        internal static AnimationClip Make(string name, float length, bool looping = false)
        {
            AnimationClip clip = new AnimationClip();
            clip.name = name;
            clip.length = length;
            clip.Looping = looping;
            return clip;
        }

        // Animation events: at a clip time, a message sent to the scripts of the animated object.
        [System.NonSerialized] List<KeyValuePair<float, string>> m_Events;

        internal void AddEvent(float time, string functionName)
        {
            if (m_Events == null)
            {
                m_Events = new List<KeyValuePair<float, string>>();
            }
            m_Events.Add(new KeyValuePair<float, string>(time, functionName));
        }

        internal int EventCount => m_Events == null ? 0 : m_Events.Count;

        // Sends every event the clip passes while its (unwrapped) time moves from fromTime to toTime;
        // a looping clip passes each event once a loop.
        internal void FireEvents(Component target, float fromTime, float toTime)
        {
            if (m_Events == null || m_Events.Count == 0 || target == null || !(toTime > fromTime))
            {
                return;
            }
            foreach (KeyValuePair<float, string> e in m_Events.ToArray())
            {
                if (Looping && length > 0f)
                {
                    // First loop k whose copy of the event lies after fromTime.
                    int k = (int)System.Math.Floor((fromTime - e.Key) / length) + 1;
                    if (fromTime == 0f && e.Key == 0f)
                    {
                        k = 0;
                    }
                    for (float at = e.Key + k * length; at <= toTime; at += length)
                    {
                        EngineLoop.SendMessageTo(target, e.Value, null);
                    }
                }
                else if ((fromTime < e.Key || (fromTime == 0f && e.Key == 0f)) && e.Key <= toTime)
                {
                    EngineLoop.SendMessageTo(target, e.Value, null);
                }
            }
        }

        // Poses nothing; remembers what was sampled and when.
        public void SampleAnimation(GameObject go, float time)
        {
            LastSampledObject = go;
            LastSampledTime = time;
            SampleCount++;
        }
    }
}
