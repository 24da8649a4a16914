namespace Sydavan.Client
{
    /// <summary>
    /// The underlying type is set to int, so these numbers can be stored or compared as plain ints.
    /// </summary>
    public enum HashIndexPriority : int
    {
        /// <summary>Property shouldn't be hashed</summary>
        NotHashable = 0,

        /// <summary>Property should be hashed</summary>
        Hashable = 1,

        /// <summary>Used for key hash indexes</summary>
        HighPriorityHashable = 5
    }
}
