using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Security;

using Sydavan.Client.QuerySupport;
using Sydavan.Client.Config;

namespace Sydavan.Client
{
    /// <summary>
    /// Hands out one NamedCache per application id and keeps it for the life of the process.
    /// </summary>
    public static class CacheFactory
    {
        /// <summary>
        /// Largest id accepted by GetCache(uint); the InvokeOnce namespace id is the only larger
        /// value allowed.
        /// </summary>
        private const uint SOSSLIB_MAX_APP_ID = 268435455u;

        /// <summary>
        /// A null value under an AppId marks a cache being created; other threads wait until it is
        /// replaced or removed.
        /// </summary>
        private static Hashtable _namedCachesByAppId = new Hashtable();

        private delegate NamedCache NamedCacheCreator(uint appId);

        #region Public properties

        /// <summary>
        /// EventHandler which returns a NamedCacheCreatedEventArgs,
        /// which contains the new NamedCache.
        /// Registering with this event is an alternative to obtaining a handle
        /// to the object returned by CacheFactory.GetCache().
        /// 
        /// NOTE: The NamedCache returned through the NamedCacheCreatedEvent is
        ///       the same object as returned by CacheFactory.GetCache()
        ///       except NamedCache is not fully constructed when the event occurs.
        /// </summary>
        public static event NamedCacheCreatedEventHandler NamedCacheCreated;


        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Returns the NamedCache with the default application namespace identifier.
        /// A new NamedCache is created if one doesn't already exist.
        /// </summary>
        /// <returns></returns>
        public static NamedCache GetCache()
        {
            return GetOrCreateNamedCache(StateServerKey.DefaultAppId);
        }


        /// <summary>
        /// Returns the NamedCache with the application namespace specified by the name parameter.
        /// A new NamedCache is created if one doesn't already exist.
        /// </summary>
        /// <param name="name">Name of the application namespace.</param>
        /// <returns>NamedCache for the given application namespace.</returns>
        public static NamedCache GetCache(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (name.Length == 0)
            {
                throw new ArgumentException(StringResources.ERR_GetCacheFailedZeroLengthName);
            }

            // Empty names are rejected above; the name is hashed to an id, so different names that
            // map to one id share a cache.
            return GetOrCreateNamedCache(StateServerKey.AppNameToId(name, false));
        }


        /// <summary>
        /// We won't throw if the AppId isn't validated.
        /// If it hasn't been registered, OK.
        /// If it's the default, OK.
        /// If it's already been used by a namespace, return that.
        /// </summary>
        public static NamedCache GetCache(uint appId)
        {
            // Values above the maximum are rejected unless they are the InvokeOnce namespace id.
            if (appId > SOSSLIB_MAX_APP_ID && appId != ApplicationNamespace.InvokeOnceNamespace.AppId)
            {
                throw new ArgumentOutOfRangeException(
                    "appId",
                    appId,
                    string.Format(
                        StringResources.ERR_InvalidAppId,
                        SOSSLIB_MAX_APP_ID)
                    );
            }

            return GetOrCreateNamedCache(appId);
        }

        public static NamedCache GetCache(StateServerKey key)
        {
            if (key.IsSessionKey)
            {
                throw new NotSupportedException (StringResources.ERR_CantUseSessionKey);
            }

            return GetOrCreateNamedCache (key.AppId);
        }

        #endregion

        #region Internal implementation

        /// <summary>
        /// Fast path reads the Hashtable without a lock; Hashtable allows one writer with
        /// concurrent readers.
        /// </summary>
        private static NamedCache GetOrCreateNamedCache(uint appId)
        {
            return GetOrCreateNamedCache(appId, null);
        }

        /// <summary>
        /// Returns a NamedCache instance, while ensuring that only one instance of NamedCache
        /// will exist per appId. Any get-or-create calls subsequent to the first will block
        /// until the first thread that reached this point has finished. Once that first thread
        /// has returned, we guarantee that further get-or-creates on this appId will return
        /// the same NamedCache instance.
        /// </summary>
        private static NamedCache GetOrCreateNamedCache(uint appId, NamedCacheCreator cacheCreator)
        {
            NamedCache cache;

            // Try to return the cache outside of the lock
            cache = _namedCachesByAppId[appId] as NamedCache;
            if (cache != null)
            {
                return cache;
            }

            lock (_namedCachesByAppId.SyncRoot)
            {
                while (true)
                {
                    // A present null entry means another thread is creating this cache, so this
                    // one waits; a missing entry means nobody is and this thread takes over.
                    cache = _namedCachesByAppId[appId] as NamedCache;
                    if (cache != null)
                    {
                        return cache;
                    }
                    if (!_namedCachesByAppId.ContainsKey(appId))
                    {
                        break;
                    }
                    // Releases the lock while waiting; PulseAll in the finally block below wakes
                    // it to check again.
                    Monitor.Wait(_namedCachesByAppId.SyncRoot);
                }

                // Placeholder that claims creation for this AppId while the constructor runs
                // outside the lock.
                _namedCachesByAppId[appId] = null;
            }
            //
            // At this point, we know that there are currently NO threads in our
            // create-portion of the code block creating a Global-type NameSpace.
            //
            // Now we can create one.
            //
            try
            {
                if (cacheCreator == null)
                {
                    // Runs outside the lock so a slow constructor does not block lookups of other
                    // AppIds.
                    cache = new NamedCache(appId);
                }
                else
                {
                    cache = cacheCreator(appId);
                }

                // Fire event after cache is instantiated
                var localEvent = NamedCacheCreated;
                if (localEvent != null)
                {
                    // Event handlers run before the cache is published, so other threads calling
                    // GetCache for this id are still waiting.
                    localEvent(cache, new NamedCacheCreatedEventArgs(cache));
                }

                return cache;
            }
            finally
            {
                lock (_namedCachesByAppId.SyncRoot)
                {
                    // On a failed creation the placeholder is removed so a later call can try
                    // again instead of waiting forever.
                    if (cache == null)
                    {
                        _namedCachesByAppId.Remove(appId);
                    }
                    else
                    {
                        _namedCachesByAppId[appId] = cache;
                    }
                    Monitor.PulseAll(_namedCachesByAppId.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Works on a snapshot taken under the lock; the predicate runs while the lock is held, so
        /// it must not call back into the factory.
        /// </summary>
        internal static IEnumerable<NamedCache> Find(Predicate<NamedCache> predicate)
        {
            var found = new List<NamedCache>(10);
            lock (_namedCachesByAppId.SyncRoot)
            {
                // Placeholder entries are null, so the predicate can receive null during a
                // creation in progress.
                foreach (NamedCache nc in _namedCachesByAppId.Values)
                {
                    if (predicate(nc))
                    {
                        found.Add(nc);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Fails if the AppId is already taken, including by a creation still in progress.
        /// </summary>
        internal static void Register(NamedCache namedCache)
        {
            lock (_namedCachesByAppId.SyncRoot)
            {
                uint appId = namedCache.ApplicationNamespace.AppId;
                if (_namedCachesByAppId.ContainsKey(appId))
                {
                    throw new InvalidOperationException(string.Format(StringResources.ERR_NamedCacheAlreadyExists, namedCache.Name));
                }

                _namedCachesByAppId[appId] = namedCache;
            }
        }

        #endregion
    }


    /// <summary>
    /// Contains the NamedCache class upon creation of the NamedCache.
    /// </summary>
    public class NamedCacheCreatedEventArgs : EventArgs
    {
        private NamedCache _namedCache;

        internal NamedCacheCreatedEventArgs(NamedCache cache)
        {
            _namedCache = cache;
        }

        /// <summary>
        /// The NamedCache being created.
        /// </summary>
        public NamedCache NamedCache
        {
            get
            {
                return _namedCache;
            }
        }
    }
}
