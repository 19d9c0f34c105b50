/*
 * Requests 60 frames per second in Awake, ordered very early so the request is made before other
 * scripts' Awake runs.
 */
using UnityEngine;

/// <summary>
/// Sets Application.targetFrameRate to 60 on startup.
/// Attach this single script to any GameObject in the scene.
/// </summary>
[DefaultExecutionOrder(-10000)]
[DisallowMultipleComponent]
public class SetTargetFPSTo60 : MonoBehaviour
{
    private const int TargetFrameRate = 60;

    private void Awake()
    {
        Application.targetFrameRate = TargetFrameRate;
    }
}
