namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Status codes of failed named map calls; they are reported with the grid's generic
    /// failure status, -115.
    /// </summary>
    internal enum ExceptionCause
    {
        /// <summary>A call to the network layer failed.</summary>
        NetworkError = -115,
    }
}
