namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Status codes of failed named map calls; they are reported with the grid's generic
    /// failure status, -115.
    /// </summary>
    internal enum SYDAVANErrorCode
    {
        /// <summary>An object could not be serialized or deserialized.</summary>
        SERIALIZATION_ERROR = -115,
    }
}
