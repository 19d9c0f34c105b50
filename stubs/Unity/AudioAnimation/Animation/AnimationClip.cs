// Stand-in for UnityEngine.AnimationClip (Unity engine animation): a length and a loop flag; SampleAnimation writes the
// float curves given with SetCurve to the named fields or properties of the sampled object's components, and poses nothing else.
using System.Collections.Generic;
using System.Reflection;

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

        // Float curves: the path of the object under the sampled one (empty: itself), the component type and its field or property.
        [System.NonSerialized] List<(string path, System.Type type, string property, AnimationCurve curve)> m_Curves;

        // Adds the curve, replacing one bound to the same path, type and name; a null curve removes it.
        public void SetCurve(string relativePath, System.Type type, string propertyName, AnimationCurve curve)
        {
            if (m_Curves == null)
            {
                m_Curves = new List<(string, System.Type, string, AnimationCurve)>();
            }
            m_Curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null)
            {
                m_Curves.Add((relativePath, type, propertyName, curve));
            }
        }

        // Writes each curve's value at that time to its field or property on the object at its path under go.
        public void SampleAnimation(GameObject go, float time)
        {
            if (m_Curves == null)
            {
                return;
            }
            foreach ((string path, System.Type type, string property, AnimationCurve curve) in m_Curves)
            {
                Transform at = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                Component target = at != null ? at.gameObject.GetComponent(type) : null;
                if (target == null)
                {
                    continue;
                }
                const BindingFlags k_Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                float value = curve.Evaluate(time);
                FieldInfo field = target.GetType().GetField(property, k_Members);
                if (field != null)
                {
                    field.SetValue(target, value);
                }
                else
                {
                    target.GetType().GetProperty(property, k_Members)?.SetValue(target, value);
                }
            }
        }
    }
}
