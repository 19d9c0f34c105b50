namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// The interface a controller reads from the pawn.
    /// </summary>
    public interface IFreeLook
    {
        /// <summary>Current yaw, degrees.</summary>
        float Yaw { get; }

        /// <summary>Whether the camera may turn while steering is locked.</summary>
        bool LookWhileLocked { get; set; }
    }
}
