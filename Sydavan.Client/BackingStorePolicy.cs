using Sydavan;

namespace Sydavan.Client
{
	/// <summary>
	/// Contains values to be used for 
	/// synchronous and asynchronous access patterns.
	/// </summary>
	public class BackingStorePolicy
	{
        #region Private fields
        /// <summary>
        /// All three flags default to false when the parameterless constructor is used.
        /// </summary>
        private bool _enableAsyncOperations;
        private bool _enableReadThrough;
        private bool _enableWriteThrough;
        #endregion

        #region Public Constructors
        public BackingStorePolicy()
		{
		}

        /// <summary>
        /// Each flag is stored as given; no combination is rejected here, so read-through and
        /// write-through can be enabled independently of async operations.
        /// </summary>
        public BackingStorePolicy(bool enableAsyncOperations, bool enableReadThrough, bool enableWriteThrough)
        {
            _enableAsyncOperations = enableAsyncOperations;
            _enableReadThrough = enableReadThrough;
            _enableWriteThrough = enableWriteThrough;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Used by NamedCache to enable/disable
        /// the throwing of Events for asynchronous
        /// cache operations.
        /// </summary>
        public bool EnableAsyncOperations
        {
            get { return _enableAsyncOperations; }
            set { _enableAsyncOperations = value; }
        }

        /// <summary>
        /// When read-through is enabled, objects
        /// are loaded from the backing-store 
        /// if they are no longer in the cache.
        /// </summary>
        public bool EnableReadThrough
        {
            get { return _enableReadThrough; }
            set { _enableReadThrough = value; }
        }

        /// <summary>
        /// When write-through is enabled,
        /// objects written to the store
        /// are always written to the caches.
        /// </summary>
        public bool EnableWriteThrough
        {
            get { return _enableWriteThrough; }
            set { _enableWriteThrough = value; }
        }
        #endregion
    }
}
