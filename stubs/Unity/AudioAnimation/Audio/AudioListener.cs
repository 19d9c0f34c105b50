// Stand-in for UnityEngine.AudioListener (Unity engine audio): the global volume and pause that AudioSources respect.
namespace UnityEngine
{
    public partial class AudioListener : Behaviour
    {
        static float s_Volume = 1f;
        static bool s_Pause;
        static bool s_Hooked;

        public static float volume
        {
            get => s_Volume;
            set
            {
                Hook();
                s_Volume = value < 0f ? 0f : value;
            }
        }

        // While set, AudioSources hold their playback unless they have ignoreListenerPause.
        public static bool pause
        {
            get => s_Pause;
            set
            {
                Hook();
                s_Pause = value;
            }
        }

        static void Hook()
        {
            if (s_Hooked)
            {
                return;
            }
            s_Hooked = true;
            EngineLoop.Reset -= OnReset;
            EngineLoop.Reset += OnReset;
        }

        static void OnReset()
        {
            s_Volume = 1f;
            s_Pause = false;
            s_Hooked = false;
        }
    }
}
