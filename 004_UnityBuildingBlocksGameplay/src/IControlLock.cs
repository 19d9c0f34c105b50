/*
 * Exposes a lock flag with explicit calls to set it and clear it.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Something whose control can be locked and unlocked.
    /// </summary>
    public interface IControlLock
    {
        bool IsLocked { get; }

        void Lock();

        void Unlock();
    }
}
