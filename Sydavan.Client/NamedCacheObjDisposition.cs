namespace Sydavan.Client
{
    /// <summary>
    /// Defines the disposition of a cached object.
    /// </summary>
    public enum NamedCacheObjDisposition
    {
        /// <summary>Save the object.</summary>
        Save = 1,

        /// <summary>Remove the object.</summary>
        Remove = 2
    }
}
