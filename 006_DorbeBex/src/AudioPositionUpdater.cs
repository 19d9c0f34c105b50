/*
 * Base for components that move an AudioObject's emitter; every virtual here does nothing and
 * SetPosition reports false, so subclasses override only what they need.
 */
using UnityEngine;

public class AudioPositionUpdater : MonoBehaviour
{
    [HideInInspector]
    public AudioEmitter Emitter;
    public string DebugName;
    
    protected AudioObject Parent;
    
    public virtual void Init(AudioObject parent)
    {
        Parent = parent;
    }
    
    public virtual void UpdatePosition(float deltaTime)
    {
        
    }
    
    public virtual void InitPosition(bool setPosition)
    {
        
    }

    public virtual bool SetPosition(float normalizedPosition)
    {
        return false;
    }
}
