using UnityEngine;

// Receives the cat AnimationEvents fired on the player arms animator, so the
// events find a receiver; the callbacks do nothing.
public class PlayerArmsAnimationEvents : MonoBehaviour
{
    // AnimationEvent callback
    public void CatFussedAudioStart()
    {
    }

    // AnimationEvent callback
    public void CatFussedAudioStop()
    {
    }
}
