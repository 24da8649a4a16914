namespace Sydavan.Client
{
    /// <summary>
    /// Geo server read mode.
    /// </summary>
    public enum GeoServerReadMode
    {
        /// <summary>No geo read</summary>
        None,

        /// <summary>Remote read (forces lookup from native cache in remote geo site)</summary>
        Remote,

        /// <summary>Local read (geo-stale data accepted. Throws exception)</summary>
        LocalThrowOnStaleData,

        /// <summary>Local read (geo-stale data accepted does not throw exceptions)</summary>
        LocalDoNotThrowOnStaleData,
    }
}
