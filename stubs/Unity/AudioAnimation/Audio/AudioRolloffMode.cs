// Stand-in for UnityEngine.AudioRolloffMode (Unity engine audio): how a 3D source fades with distance (held only).
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }
}
