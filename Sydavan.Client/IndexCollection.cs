using System;

namespace Sydavan.Client
{
    /// <summary>
    /// Index values that a caller stores with an object's metadata.
    /// </summary>
    [Serializable]
    public class IndexCollection
    {
    }
}
