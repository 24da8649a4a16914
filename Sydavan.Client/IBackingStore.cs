namespace Sydavan.Client
{
    /// <summary>
    /// The IBackingStore interface should be implemented by component which
    /// perform resource delegation for SYDAVAN named caches. A backing store
    /// should take care of all storage of object data on cache misses, and
    /// should maintain stored data on cache evacuations to ensure that cache
    /// misses are not 'lost' because an object doesn't exist in the cache.
    /// 
    /// To register a backing store with SYDAVAN, you should configure it on the
    /// appropriate source configuration and SYDAVAN will instantiate an instance
    /// of your backing store on the appropriate platform and communicate with
    /// it using Remoting APIs.
    /// 
    /// Alternatively, you can configure named caches to use an assembly
    /// qualified type (backingStoreAssembly and backingStoreType) by using configuration
    /// NamedCacheWithAdvancedOptions configuration elements.
    /// </summary>
    public interface IBackingStore
    {
        /// <summary>Called to load an object from your data source.</summary>
        /// <param name="id">The typed cache id identifying the object to load.</param>
        /// <returns>The deserialized cache object.</returns>
        object Load(CachedObjectId id);

        /// <summary>Called to store an object into your data source.</summary>
        /// <param name="id">The typed cache id identifying the object to store.</param>
        /// <param name="value">The object value (fully materialized) which is being stored.</param>
        void Store(CachedObjectId id, object value);

        /// <summary>Called to erase an object from your data source.</summary>
        /// <param name="id">The typed cache id identifying the object to erase.</param>
        void Erase(CachedObjectId id);

        /// <summary>Called to ask your policy how to create a policy. Note that the SYDAVAN doesn't
        /// load the object first and nor does it currently ask a CreateHandler.</summary>
        /// <param name="id">The typed cache id identifying the object to be created.</param>
        /// <returns>CreatePolicy. enum of the instructions to perform.</returns>
        CreatePolicy GetCreatePolicy(CachedObjectId id);
    }
}
