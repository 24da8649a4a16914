namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Status codes of failed named map calls; they are reported with the grid's generic
    /// failure status, -115.
    /// </summary>
    internal enum sydavan_return
    {
        /// <summary>A shared memory file could not be opened.</summary>
        SOSSLIB_CANNOT_OPEN_FILE = -115,
    }
}
