using System;

namespace Sydavan.Client
{
	/// <summary>
	/// NamedCacheObjExpiredEventArgs represents an object that is expiring from
    /// the cache and includes parameters that can be modified by the listener.
	/// </summary>
	public class NamedCacheObjExpiredEventArgs : EventArgs
	{
        private uint _appId;
        private StateServerKey _key;
        private NamedCacheEventCode _code = NamedCacheEventCode.ObjectTimeout;
        /// <summary>
        /// Unless a listener sets another disposition, the expiring object gets Remove.
        /// </summary>
        private NamedCacheObjDisposition _disp = NamedCacheObjDisposition.Remove;

        /// <summary>
        /// Constructs an anonymous NamedCacheObjExpiredEventArgs wrapping
        /// the parameters arriving from the cache client.
        /// </summary>
        /// <param name="key">Key of the expiring item</param>
        /// <param name="appId">App ID of the expiring item</param>
        /// <param name="code">Cause of expiry event</param>
        internal NamedCacheObjExpiredEventArgs(StateServerKey key,
                                            uint appId,
                                            StateServerEventCode code)
        {
            _appId = appId;
            _key = key;

            // Only three event codes map to a cause; any other code throws, so these args are
            // never built for other events.
            switch (code)
            {
                case StateServerEventCode.LowMemory:
                    this._code = NamedCacheEventCode.LowMemory;
                    break;
                case StateServerEventCode.ObjectExpired:
                    this._code = NamedCacheEventCode.ObjectTimeout;
                    break;
                case StateServerEventCode.DependencyFailure:
                    this._code = NamedCacheEventCode.Dependency;
                    break;
                default:
                    throw new ArgumentException(
                        "Unexpected event code: " +
                        code.ToString(), "code");
            }
        }

        public NamedCache NamedCache
        {
            get
            {
                // The cache is looked up from the key each time the property is read, not stored
                // when the args are built.
                return CacheFactory.GetCache(_key);
            }
        }

        public uint AppId
        {
            get
            {
                return _appId;
            }
        }

        public StateServerKey Key
        {
            get
            {
                return _key;
            }
        }

        public NamedCacheObjDisposition NamedCacheObjDisposition
        {
            get
            {
                return _disp;
            }
            // Listeners set this to choose what happens to the expiring object.
            set
            {
                _disp = value;
            }
        }

        public CachedObjectId CachedObjectId
        {
            get
            {
                // A new identifier is built from the key on each read.
                return new CachedObjectId(_key);
            }
        }

        public NamedCacheEventCode NamedCacheEventCode
        {
            get
            {
                return _code;
            }
        }
    } // class NamedCacheObjExpiredEventArgs
} // end of namespace Sydavan.Client
