namespace Sydavan.Client
{
    /// <summary>
    /// Update locking mode.
    /// </summary>
    public enum UpdateLockingMode
    {
        /// <summary>Undefined</summary>
        None,

        /// <summary>Unlock the object after update</summary>
        UnlockAfterUpdate,

        /// <summary>Update only if the same version</summary>
        UpdateIfSameVersion,
    }
}
