namespace Sydavan.Client
{
    /// <summary>
    /// This enum defines the cache read locking mode.
    /// </summary>
    public enum ReadLockingMode
    {
        /// <summary>Do not lock objects on read.</summary>
        NoLockOnRead = 0,

        /// <summary>Lock object on read.</summary>
        LockOnRead = 1,

        NoLock = NoLockOnRead,
        AcquireLock = LockOnRead,
        DoNotAcquireLock = NoLockOnRead
    }
}
