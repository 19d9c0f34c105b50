using System;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// A field that points at something in the scene rather than at an asset on disk.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SceneObjectAttribute : Attribute { }
}
