// Stand-in for the UnityEngine particle system enums (Unity engine particles): the values the project names.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Mesh = 4
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        // Cone is Unity's default shape, so a fresh system needs it.
        Cone = 4,
        Box = 5,
        Circle = 10
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        // The default of Stop().
        StopEmitting = 1
    }

    public enum ParticleSystemCustomData
    {
        Custom1 = 0
    }
}
