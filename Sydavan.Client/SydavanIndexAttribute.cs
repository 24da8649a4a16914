using System;

namespace Sydavan.Client
{
    /// <summary>
    /// Use .NET attribute to index the items in the cache to improve query performance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class SydavanIndexAttribute : Attribute
    {
        public SydavanIndexAttribute() { }
        /// <summary>
        /// The parameterless constructor leaves HashPriority null, so no hash index is created.
        /// </summary>
        public SydavanIndexAttribute(HashIndexPriority hashPriority)
        {
            this.HashPriority = hashPriority;
        }

        // if this is null, no hash index is created
        public HashIndexPriority? HashPriority { get; private set; }
    }
}
