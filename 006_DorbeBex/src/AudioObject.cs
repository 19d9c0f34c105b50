/*
 * Ties a GameObject's AudioEmitter and AudioPositionUpdater together: Awake finds both, Start
 * hands this object to the updater, and Update forwards the frame time.
 */
using UnityEngine;

public class AudioObject : MonoBehaviour
{
    [HideInInspector]
    public AudioPositionUpdater PositionUpdater;

    [HideInInspector]
    public AudioEmitter Emitter;

    private void Awake()
    {
        PositionUpdater = gameObject.GetComponent<AudioPositionUpdater>();
        Emitter = gameObject.GetComponent<AudioEmitter>();
    }

    private void Start()
    {
        // Without a position updater the emitter never moves.
        if (PositionUpdater != null)
        {
            PositionUpdater.Init(this);
            PositionUpdater.InitPosition(true);
        }
    }

    private void Update()
    {
        PositionUpdater?.UpdatePosition(Time.deltaTime);
    }
}
