using System;

namespace Sydavan.Client
{
    /// <summary>
    /// The numbers do not follow the order of the members, so code should match on the names or the
    /// explicit values, not on position.
    /// </summary>
    public enum NamedCacheEventCode
    {
        /// <summary>Low memory event.</summary>
        LowMemory = 2,

        /// <summary>Object timeout event.</summary>
        ObjectTimeout = 1,

        /// <summary>Dependency object changed event.</summary>
        Dependency = 3,
    }
}
