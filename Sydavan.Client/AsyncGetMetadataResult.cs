/*
 * Pairs an object's metadata with a lock ticket as one immutable result, built only inside this
 * assembly through the internal constructor.
 */
namespace Sydavan.Client
{
    public class AsyncGetMetadataResult
    {
        #region Public Properties
        public NamedCacheObjectMetadata NamedCacheObjectMetadata { get; }
        public LockTicket LockTicket { get; }
        #endregion
        #region Constructors
        internal AsyncGetMetadataResult(NamedCacheObjectMetadata metadata, LockTicket lockTicket)
        {
            this.NamedCacheObjectMetadata = metadata;
            this.LockTicket = lockTicket;
        }
        #endregion
    }
}
