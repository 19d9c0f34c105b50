/*
 * Places the emitter on an ellipse around its parent in the local XZ plane, using a random angle
 * and distance. Init registers with the sibling AudioEmitter so that every new burst picks a fresh
 * position, and it also places the emitter once straight away.
 */
using System;
using UnityEngine;

public class AudioEmitterAngleDistance : AudioPositionUpdater
{
    [SerializeField] public Vector3 Origin;
    [SerializeField] public Vector2 MinMaxAngle;
    [SerializeField] public Vector2 MinMaxDistance;
    [SerializeField] public float DistanceScaleX;
    [SerializeField] public float DistanceScaleZ;
    [SerializeField] public bool SetRandomSubsequentDistance;
    [SerializeField] public bool SetRandomSubsequentAngle;

    private float m_EmitterDistance;
    private float m_AngleInDegrees;

    
    
    public override void Init(AudioObject parent)
    {
        Parent = parent;
        Emitter = Parent.Emitter;
        Emitter.SetCompetedCallback(CompleteCallback);
        InitPosition();
    }

    private void CompleteCallback() => InitPosition();
    
    /// <summary>
    /// When a flag is off, that value is never drawn and keeps its default of zero, so with
    /// distance off the emitter sits at the parent's origin.
    /// </summary>
    private void InitPosition()
    {
        if (SetRandomSubsequentAngle)
        {
            m_AngleInDegrees = UnityEngine.Random.Range(MinMaxAngle.x, MinMaxAngle.y);
        }

        if (SetRandomSubsequentDistance)
        {
            m_EmitterDistance = UnityEngine.Random.Range(MinMaxDistance.x, MinMaxDistance.y);
        }
        
        transform.localPosition = CreateEmitterPosition(m_AngleInDegrees, m_EmitterDistance, DistanceScaleX, DistanceScaleZ);
    }
    
    private Vector3 CreateEmitterPosition(float angleInDegrees, float distance, float scaleX, float scaleZ)
    {
        float angleInRadians = angleInDegrees * Mathf.Deg2Rad;
        
        // Example: 90 degrees, distance 10, DistanceScaleX 1 and DistanceScaleZ 0.5 give (0, 0,
        // 5).
        float x = Mathf.Cos(angleInRadians) * scaleX * distance; 
        float z = Mathf.Sin(angleInRadians) * scaleZ * distance;
        
        Vector3 position = new Vector3(x,0,z);
        
        return position;
    }
}
