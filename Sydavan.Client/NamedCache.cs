/*
 * Gives an application a handle on one named container of objects kept by a distributed data
 * service. It offers synchronous and asynchronous create, read, update, delete, lock and metadata
 * calls, LINQ queries, and parallel method invocation over the stored objects. Each keyed call
 * turns a byte[], string or Guid key into a CachedObjectId, gets a data accessor through getDA or
 * getAsyncDA, and wraps the accessor call in retry loops that sleep on lock contention, pending
 * read-through or a lost remote-store registration. Synchronous locks are remembered per thread so
 * later calls on that thread reuse the locked accessor, while asynchronous calls carry an explicit
 * LockTicket. Backing-store write-through and read-through, remote stores, custom serializers and
 * expiration events are set per instance but partly shared through static tables keyed by
 * application id.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Sydavan.Client.MethodInvocation;
using Sydavan.Client.QuerySupport;

namespace Sydavan.Client
{
    /// <summary>
    /// Executes methods against a set of remote or local data objects.
    /// All data objects are contained in the same container
    /// and are ideally of the same application type.
    /// A NamedCache object provides in-process access to a container of data
    /// objects within an AldaTor StateServer® data service.  It can be used
    /// to access a StateServer data service running on the local host or
    /// a remote machine.
    /// 
    /// An application usually requires only one NamedCache object for each
    /// unique set of application data objects, but it is not an error to create
    /// multiple NamedCache objects for the same container.  Having multiple
    /// NamedCache objects for a container is can be useful when configuring
    /// separate access parameters for different segments of the app.
    /// 
    /// An application creates a NamedCache object with CacheFactory.GetCache.
    /// </summary>
    public class NamedCache : IEnumerable
    {
        /// <summary>
        /// Signature of ObjectExpired subscribers; the static DataAccessor_ObjectExpired handler
        /// routes each server expiration to the EventRegistration for the event's application id,
        /// which raises this delegate.
        /// </summary>
        public delegate void ObjectExpiredEventHandler(object sender, NamedCacheObjExpiredEventArgs eventArgs);

        #region Async query coercion

        /// <summary>
        /// Lets QueryAsync run a query whose element type differs from its provider's type
        /// parameter, as QueryKeys produces: a query of CachedObjectId&lt;TElement&gt; over a
        /// QueryProvider&lt;TElement&gt;. QueryAsync binds SimpleExecuteAsync by reflection once
        /// per TElement and caches the delegate in _coercionHelpers.
        /// </summary>
        private static class CachedObjectIdQueryProviderCoercionHelper<TElement>
        {

            /// <summary>
            /// Has the untyped shape stored in _coercionHelpers, so one delegate type fits every
            /// TElement; the cast back to QueryProvider&lt;TElement&gt; holds because QueryAsync
            /// binds this method only for providers whose generic definition is
            /// QueryProvider&lt;&gt;.
            /// </summary>
            public static Task<IEnumerable<CachedObjectId<TElement>>> SimpleExecuteAsync(IQueryProvider provider, Expression queryExpression, CancellationToken cancellationToken)
            {
                return ExecuteAsync((QueryProvider<TElement>)provider, queryExpression, cancellationToken);
            }

            /// <summary>
            /// Asks the provider to run the expression and return keys rather than objects, which
            /// is what a QueryKeys query enumerates.
            /// </summary>
            public static async Task<IEnumerable<CachedObjectId<TElement>>> ExecuteAsync(QueryProvider<TElement> provider, Expression queryExpression, CancellationToken cancellationToken)
            {
                return await provider.ExecuteAsync<IEnumerable<CachedObjectId<TElement>>>(queryExpression, cancellationToken);
            }
        }

        /// <summary>
        /// Static and shared by all caches: one bound delegate per provider element type, filled
        /// lazily by QueryAsync. TryAdd lets two racing threads both build a helper while only the
        /// first one is kept, and either result works.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<IQueryProvider, Expression, CancellationToken, Task>> _coercionHelpers =
            new ConcurrentDictionary<Type, Func<IQueryProvider, Expression, CancellationToken, Task>>();

        #endregion

        #region Tag list support

        /// <summary>
        /// Created on first use by the TagDictionary property under lock(this), so concurrent first
        /// callers share one instance.
        /// </summary>
        private QuerySupport.TagDictionary _tagDictionary;

        #endregion

        #region Fields

        /// <summary>
        /// Grid whose loaded code the servers run for Invoke calls; StartInvocationGrid replaces it
        /// when automatic grids are enabled, and EffectiveInvocationGridId sends its id, or 0 when
        /// it is null.
        /// </summary>
        private InvocationGrid _invocationGrid;
        /// <summary>
        /// Tracks the last value applied through EnableMethodInvocationEventHandling so the shared
        /// registration is changed only when the value really changes.
        /// </summary>
        private bool _enableMethodInvocationEventHandling;
        /// <summary>
        /// Application id of the container; getDA rejects keys carrying another id, and it keys the
        /// static event registration table and the auto grid name.
        /// </summary>
        private uint _appId;
        private ApplicationNamespace _appNamespace;
        private bool _useLocking;
        /// <summary>
        /// Policy used by the indexer setter, read-through inserts and the
        /// ConfigureGSPullReplication checks; built from the application name in both constructors.
        /// </summary>
        private CreatePolicy _defaultCreatePolicy;
        /// <summary>
        /// Remote stores parsed from configuration or given to SetRemoteStores;
        /// NoActiveRemoteStoreExceptionHandler re-registers this same collection after a lost
        /// registration.
        /// </summary>
        private RemoteStoreCollection _remStores;
        /// <summary>
        /// Custom serializer pair, or null to use the data accessor's own serialization; replaced
        /// only through SetCustomSerialization.
        /// </summary>
        private SerializationCallbackHolder _serializationCallbacks;
        /// <summary>
        /// Bumped by SetCustomSerialization on each change; PublishCustomSerializationMethods
        /// compares it with _lastPublishedSerializationVersion so serializers are sent to the
        /// servers only after a change.
        /// </summary>
        private int _serializationVersion;
        /// <summary>
        /// The data accessor's default serializer pair, built once by CurrentSerialization and
        /// shared by every cache without custom serializers.
        /// </summary>
        private static SerializationCallbackHolder _dataAccessorSerialization;
        private IBackingStore _backingStoreAdapter;
        /// <summary>
        /// Read-through and remote store access exclude each other: SetBackingStoreAdapter,
        /// SetRemoteStores and the Retrieve methods each throw when asked to combine them.
        /// </summary>
        private bool _enableReadThrough;
        private bool _enableWriteThrough;
        private bool _enableRemoteStore;
        /// <summary>
        /// Thread-static, so each thread has its own map from CachedObjectId to the accessor
        /// holding that object's lock; it starts null on each thread and the LockedDAs getter
        /// creates it on demand.
        /// </summary>
        [ThreadStatic]
        private static Hashtable _lockedDAs;
        /// <summary>
        /// Static, shared by every NamedCache: maps an application id to its EventRegistration;
        /// every read and write of it is done under a lock on the table itself.
        /// </summary>
        private static Hashtable eventRegistrationsByAppId = new Hashtable();

        /// <summary>
        /// Copied onto each accessor by getDA and turned into ReadOptions.AllowCaching by the read
        /// loops.
        /// </summary>
        private bool _allowClientCaching = true;
        private GeoServerReadMode _defaultGeoServerReadMode = GeoServerReadMode.LocalDoNotThrowOnStaleData;
        /// <summary>
        /// With the default 5 ms LockRetryInterval, 20000 attempts sleep up to about 100 seconds
        /// before ObjectLockedException is thrown.
        /// </summary>
        private int _maxLockAttempts = 20000;
        private int _lockRetryInterval = 5;
        /// <summary>
        /// With the default 50 ms ReadPendingRetryInterval, 2400 attempts wait about 120 seconds
        /// for a pending read-through before ReadThroughTimeoutException.
        /// </summary>
        private int _maxReadThroughPendingAttempts = 2400;
        private int _readPendingRetryInterval = 50;
        /// <summary>
        /// NoActiveRemoteStoreExceptionHandler throws on the 20th failure, after 19 sleeps of 500
        /// ms, about 9.5 seconds.
        /// </summary>
        private int _maxRemoteStoreRegistrationAttempts = 20;
        private int _remoteStoreRegistrationRetryInterval = 500;
        /// <summary>
        /// -1 marks "not yet computed"; DataAccessorFactoryTypeIndex fills it on first use.
        /// </summary>
        private int _dataAccessorFactoryTypeIndex = -1;

        /// <summary>
        /// Status code Insert compares with a caught StateServerException to tell "object already
        /// exists" from other failures.
        /// </summary>
        private const int ObjectExistsStatusCode = ObjectExistsException.Code;

        #endregion
        #region Constructors

        /// <summary>
        /// Resolves the namespace by name, so two caches built with one name share an application
        /// id and therefore event registrations.
        /// </summary>
        protected internal NamedCache(string cacheName)
        {
            if (cacheName == null)
                throw new ArgumentNullException("cacheName");

            // The false argument is passed straight to the namespace lookup; its meaning is
            // defined by ApplicationNamespace.
            _appNamespace = ApplicationNamespace.GetNamespaceFor(cacheName, false);
            _appId = _appNamespace.AppId;
            _defaultCreatePolicy = new CreatePolicy(_appNamespace.AppName);
            // Must run after _defaultCreatePolicy is set, because it reads the policy's coherency
            // settings and remote store names.
            ConfigureGSPullReplication(_appNamespace);
            // Registration failure with InvalidOperationException is swallowed so the instance
            // stays usable; any other exception escapes the constructor.
            try
            {
                // Register this object with CacheFactory.
                // This may throw an exception, which we will ignore.
                CacheFactory.Register(this);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Builds a cache for an existing application id; unlike the name constructor it does not
        /// register with CacheFactory.
        /// </summary>
        internal NamedCache(uint id)
        {
            _appId = id;
            _appNamespace = ApplicationNamespace.GetNamespaceFor(id);
            _defaultCreatePolicy = new CreatePolicy(_appNamespace.AppName);
            ConfigureGSPullReplication(_appNamespace);
        }

        /// <summary>
        /// Runs once per process before first use: hooks server expirations, registers this
        /// accessor type in the reserved factory slot 255, reads invoke settings and registers
        /// query index value types.
        /// </summary>
        static NamedCache()
        {
            // One static subscription serves all caches; DataAccessor_ObjectExpired dispatches by
            // application id.
            DataAccessor.ObjectExpired += DataAccessor_ObjectExpired;
            // Lets the factory build a NamedCacheDataAccessor for a bare StateServerKey by routing
            // it through the owning cache's getDA.
            DataAccessor.DataAccessorFactory.RegisterReservedAccessor(typeof(NamedCacheDataAccessor),
                new DataAccessorFactory.DataAccessorFactoryMethod(CreateDataAccessor), 255);
            InitializeInvoke();
            LinqInit();
        }

        #endregion
        #region Static Members

        /// <summary>
        /// Applies only to Notify and Polling coherency policies; any other policy leaves remote
        /// stores off. Notify needs exactly one store name; both then build the store list from the
        /// comma-separated names and enable remote store access.
        /// </summary>
        private void ConfigureGSPullReplication(ApplicationNamespace appNamespace)
        {
            // The exact type is compared, so a subclass of either policy does not count.
            if (_defaultCreatePolicy.DefaultCoherencyPolicy.GetType() == typeof(NotifyCoherencyPolicy) ||
                _defaultCreatePolicy.DefaultCoherencyPolicy.GetType() == typeof(PollingCoherencyPolicy))
            {
                if (_defaultCreatePolicy.DefaultCoherencyPolicy.GetType() == typeof(NotifyCoherencyPolicy))
                {
                    // An empty or null name list under Notify is a configuration error, reported
                    // with ConfigurationErrorsException.
                    if (string.IsNullOrEmpty(_defaultCreatePolicy.RemoteStoreNames))
                        throw new ConfigurationErrorsException("The named cache " + _appNamespace.AppName + 
                            " is configured to use a Notify coherency policy, but no remote store is specified. " +
                            "Please edit the application's .config file and add a remote store name. Only one " +
                            "remote store is allowed when Pull replication is configured to use a Notify coherency policy.");

                    // A comma means more than one store name, which Notify does not accept.
                    if (_defaultCreatePolicy.RemoteStoreNames.Contains(","))
                        throw new ConfigurationErrorsException("The named cache " + _appNamespace.AppName + 
                            " is configured to use a Notify coherency policy, but more than one remote store is specified. " +
                            "Please edit the application's .config file and make sure only one remote " +
                            "store name is specified.");
                }

                // Polling may have no stores, in which case remote access stays disabled.
                if (!string.IsNullOrEmpty(_defaultCreatePolicy.RemoteStoreNames))
                {
                    // Names are split on commas and trimmed: "east, west" gives stores "east" and
                    // "west".
                    string[] listOfStoreNames = _defaultCreatePolicy.RemoteStoreNames.Split(',');
                    _remStores = new RemoteStoreCollection();
                    foreach (string remoteStoreName in listOfStoreNames)
                        _remStores.Add(new RemoteStore(remoteStoreName.Trim()));
                    // Registers the collection with the namespace before the flag is set; the same
                    // collection is re-registered after NoActiveRemoteStoreException.
                    appNamespace.SetRemoteStoreAccess(_remStores);
                    _enableRemoteStore = true;
                }
            }
        }

        /// <summary>
        /// Factory method registered in the static constructor: finds the cache owning the key and
        /// returns its accessor, which may be a locked one reused from this thread's LockedDAs.
        /// </summary>
        private static DataAccessor CreateDataAccessor(StateServerKey key)
        {
            NamedCache cache = CacheFactory.GetCache(key);
            return cache.getDA(new CachedObjectId(key));
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Reads lock the object when UseLocking is on; the setter deletes on null, updates under a
        /// lock when UseLocking is on, and otherwise writes with the default create policy.
        /// </summary>
        public object this[CachedObjectId id]
        {
            get
            {
                if (id == null)
                    throw new ArgumentNullException("id");

                // When UseLocking is on the read takes the lock, so a get followed by a set on the
                // same thread updates under that lock.
                return Retrieve(id, _useLocking);
            }
            set
            {
                if (id == null)
                    throw new ArgumentNullException("id");

                //
                // If value is null, delete the object with this key
                //
                if (value == null)
                {
                    // Under locking the object is locked before deletion; if it no longer exists
                    // there is nothing to delete and the setter returns quietly.
                    if (UseLocking)
                    {
                        try
                        {
                            AcquireLock(id);
                        }
                        catch (ObjectNotFoundException)
                        {
                            return;
                        }
                    }
                    // Remove tolerates a missing object, so without locking deleting an absent key
                    // is not an error.
                    Remove(id);
                }
                else if (UseLocking)
                {
                    //
                    // set with object locking enabled
                    //
                    try
                    {
                        // Lock first, then update and release in one step (unlockAfterUpdate
                        // true).
                        AcquireLock(id);
                        Update(id, value, true);
                    }
                    catch (ObjectNotFoundException)
                    {
                        // The object did not exist, so it is created with the default policy,
                        // without overwrite and without keeping a lock.
                        Insert(id, value, _defaultCreatePolicy, true, false);
                    }
                }
                else
                {
                    //
                    // set without object locking
                    //
                    Put(id, value, _defaultCreatePolicy, null);
                }
            }
        }

        /// <summary>
        /// Gets or sets the value of the data object associated with the
        /// specified identifier.  Sets are performed using the default create policy.
        /// 
        /// If value is null, the specified data object is deleted.
        /// </summary>
        /// <param name="id">An identifier of an object in the cache.</param>
        public object this[byte[] id]
        {
            get
            {
                // Each byte[], string and Guid indexer builds a CachedObjectId via CreateKey and
                // forwards to the CachedObjectId indexer, so the null and locking rules are the
                // same.
                return this[CreateKey(id)];
            }
            set
            {
                this[CreateKey(id)] = value;
            }
        }

        /// <summary>
        /// Same forwarding as the byte[] indexer, with the string converted by the namespace.
        /// </summary>
        public object this[string id]
        {
            get
            {
                return this[CreateKey(id)];
            }
            set
            {
                this[CreateKey(id)] = value;
            }
        }

        /// <summary>
        /// Same forwarding, with the Guid converted by the namespace.
        /// </summary>
        public object this[Guid id]
        {
            get
            {
                return this[CreateKey(id)];
            }
            set
            {
                this[CreateKey(id)] = value;
            }
        }

        /// <summary>
        /// Controls whether this NamedCache instance performs client-side caching
        /// of data objects.  Default is true.
        /// </summary>
        public bool AllowClientCaching
        {
            get
            {
                return _allowClientCaching;
            }
            set
            {
                _allowClientCaching = value;
            }
        }

        /// <summary>
        /// Controls whether optimistic locking is performed by default.
        /// </summary>
        public bool UseLocking
        {
            get { return _useLocking; }
            set { _useLocking = value; }
        }

        /// <summary>
        /// The default policy governing creation of data objects.  This policy
        /// is used when an application object is stored with this NamedCache
        /// and a create policy is not explicitly provided with the store operation.
        /// </summary>
        public CreatePolicy DefaultCreatePolicy
        {
            get { return _defaultCreatePolicy; }
            set { _defaultCreatePolicy = value; }
        }

        /// <summary>
        /// Default method for determining whether to access geo-local or geo-remote data.
        /// </summary>
        public GeoServerReadMode DefaultGeoServerReadMode
        {
            get { return _defaultGeoServerReadMode; }
            set { _defaultGeoServerReadMode = value; }
        }

        /// <summary>
        /// The collection of all keys in the cache, enumerated as instances of CachedObjectId
        /// </summary>
        public ICollection Keys
        {
            // A null filter is passed to Query; each call runs a new query, so the collection
            // reflects the cache when read.
            get { return Query(null); }
        }

        /// <summary>
        /// The collection of all values in the cache
        /// </summary>
        public ICollection Values
        {
            // Values are fetched one by one from the server as the collection is enumerated, not
            // copied up front.
            get { return new ValuesCollection(this, this.Keys); }
        }

        /// <summary>
        /// The number of items in the cache.
        /// </summary>
        public int Count
        {
            // The server count is narrowed to int by a plain cast.
            get { return (int)_appNamespace.Count(null); }
        }

        /// <summary>
        /// Values below 1 are rejected; the read and lock loops throw once their attempt counter
        /// reaches this value.
        /// </summary>
        public int MaxLockAttempts
        {
            get
            {
                return _maxLockAttempts;
            }
            set
            {
                // One attempt is the lowest useful count: the loops throw when the counter reaches
                // this value.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("MaxLockAttempts", StringResources.ERR_MaxLockAttemptsRange);
                }
                _maxLockAttempts = value;
            }
        }

        /// <summary>
        /// How long to wait between attempts to acquire an object lock.
        /// </summary>
        public int LockRetryInterval
        {
            // Milliseconds slept between lock attempts by Thread.Sleep or Task.Delay; 0 is allowed
            // and retries at once.
            get { return _lockRetryInterval; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("LockRetryInterval", StringResources.ERR_LockRetryIntervalRange);
                }
                _lockRetryInterval = value;
            }
        }

        /// <summary>
        /// Retry limit for ReadThroughPendingException; Retrieve also counts ObjectExistsException
        /// against it.
        /// </summary>
        public int MaxReadThroughPendingAttempts
        {
            get
            {
                return _maxReadThroughPendingAttempts;
            }
            set
            {
                // Reuses the lock-attempts range message for the same rule, a value of at least 1.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("MaxReadThroughPendingAttempts", StringResources.ERR_MaxLockAttemptsRange);
                }
                _maxReadThroughPendingAttempts = value;
            }
        }

        /// <summary>
        /// Milliseconds to wait after a ReadThroughPendingException before reading again; 0 is
        /// allowed.
        /// </summary>
        public int ReadPendingRetryInterval
        {
            get { return _readPendingRetryInterval; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("ReadPendingRetryInterval", StringResources.ERR_LockRetryIntervalRange);
                }
                _readPendingRetryInterval = value;
            }
        }
        /// <summary>
        /// The cache name associated with this cache.
        /// </summary>
        public string Name
        {
            // Read from the namespace, so caches opened with the same name report the same value.
            get { return ApplicationNamespace.AppName; }
        }

        /// <summary>
        /// Subscriptions are stored on the shared EventRegistration for this application id, so
        /// handlers added through any cache with this id share one registration.
        /// </summary>
        public event ObjectExpiredEventHandler ObjectExpired
        {
            add
            {
                // The registration table is shared across instances and threads, so lookup,
                // creation and change happen under its lock.
                lock (eventRegistrationsByAppId)
                {
                    EventRegistration reg = (EventRegistration)eventRegistrationsByAppId[_appId];
                    if (reg == null)
                    {
                        // The first cache to subscribe for an id becomes the registration's owner
                        // for this id.
                        reg = new EventRegistration(_appId, this);
                        eventRegistrationsByAppId[_appId] = reg;
                    }
                    reg.ObjectExpired += value;
                }
            }
            // When the last reason and subscriber are gone (IsRegistered false) the entry is
            // dropped, and a later add starts a new registration.
            remove
            {
                lock (eventRegistrationsByAppId)
                {
                    EventRegistration reg = (EventRegistration)eventRegistrationsByAppId[_appId];
                    if (reg != null)
                    {
                        reg.ObjectExpired -= value;
                        if (!reg.IsRegistered)
                        {
                            eventRegistrationsByAppId.Remove(_appId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static handler for every expiration: the lookup is locked but the event fires outside
        /// the lock, so slow handlers do not block other registrations.
        /// </summary>
        private static void DataAccessor_ObjectExpired(object sender, ObjectExpiredEventArgs eventArgs)
        {
            EventRegistration reg;
            lock (eventRegistrationsByAppId)
            {
                reg = (EventRegistration)eventRegistrationsByAppId[eventArgs.AppId];
            }
            // Expirations for ids no cache has registered are ignored.
            if (reg != null)
            {
                reg.FireEvent(eventArgs);
            }
        }

        /// <summary>
        /// Indicates whether this NamedCache object is currently handling ObjectExpired events
        /// delivered by its session object.
        /// </summary>
        public bool EnableObjectExpirationEventHandling
        {
            // Reports whether the shared registration for this id is active for any reason, not
            // only the explicit one set here.
            get
            {
                lock (eventRegistrationsByAppId)
                {
                    EventRegistration reg = (EventRegistration)eventRegistrationsByAppId[_appId];
                    if (reg == null)
                    {
                        return false;
                    }
                    return reg.IsRegistered;
                }
            }
            // Adds or removes only the ExplicitRegistration reason; registrations made for async
            // backing stores or method invocation stay in place.
            set
            {
                lock (eventRegistrationsByAppId)
                {
                    EventRegistration reg = (EventRegistration)eventRegistrationsByAppId[_appId];
                    if (reg == null)
                    {
                        reg = new EventRegistration(_appId, this);
                        eventRegistrationsByAppId[_appId] = reg;
                    }
                    if (value)
                    {
                        reg.Register(EventRegistrationReasons.ExplicitRegistration);
                    }
                    else
                    {
                        reg.Unregister(EventRegistrationReasons.ExplicitRegistration);
                    }
                }
            }
        }

        internal IBackingStore BackingStoreAdapter
        {
            get { return _backingStoreAdapter; }
        }

        /// <summary>
        /// Fires when an event callback has thrown an exception.  The event callbacks are
        /// any of the object expired event callbacks (subscriptions) that the application
        /// has subscribed to via the <c>ObjectExpired</c> event in <see cref="NamedCache">NamedCache</see>.
        /// </summary>
        public event EventHandler<EventDeliveryExceptionEventArgs> EventDeliveryException;

        /// <summary>
        /// Copies the delegate to a local so an unsubscribe between the null check and the call
        /// cannot cause a null call.
        /// </summary>
        internal void OnEventDeliveryError(EventDeliveryExceptionEventArgs e)
        {
            var handlers = EventDeliveryException;
            if (handlers != null)
                handlers(this, e);
        }

        /// <summary>
        /// Both null restores default serialization; supplying only one of the pair is rejected.
        /// Each change raises _serializationVersion so the next invocation republishes serializers.
        /// </summary>
        public void SetCustomSerialization(Serializer serializer, Deserializer deserializer)
        {
            SerializationCallbackHolder callbackHolder;
            // Null holder means "use the data accessor's default serialization" everywhere
            // SerializationCallbacks is read.
            if (serializer == null && deserializer == null)
            {
                callbackHolder = null;
            }
            else
            {
                if (serializer == null)
                    throw new ArgumentNullException("serializer", StringResources.ERR_SerializerAndDeserializerBothNull);
                if (deserializer == null)
                    throw new ArgumentNullException("deserializer", StringResources.ERR_SerializerAndDeserializerBothNull);

                // A new holder is created on each non-null call, so the reference check below
                // always sees a change and the version rises.
                callbackHolder = new SerializationCallbackHolder(serializer, deserializer);
            }
            // Locks this instance, as PublishCustomSerializationMethods does when reading the
            // version, so the holder and its version are changed together.
            lock (this)
            {
                // Version 0 forces the first call to count as a change even when setting null, so
                // the servers are told once which serializers apply.
                if (!ReferenceEquals(callbackHolder, _serializationCallbacks) || _serializationVersion == 0)
                {
                    _serializationCallbacks = callbackHolder;
                    ++_serializationVersion;
                }
            }
        }

        /// <summary>
        /// Sets the store used for read-through loads and write-through saves, records which of
        /// these are enabled, registers or drops async backing-store events, then tells the
        /// namespace the mode.
        /// </summary>
        public void SetBackingStoreAdapter(IBackingStore backingStore, BackingStorePolicy backingStorePolicy)
        {
            bool hasBackingStore = true;
            // A null store is accepted only when async operations are off; the flags are still
            // applied.
            if (backingStore == null)
            {
                hasBackingStore = false;
                if (backingStorePolicy.EnableAsyncOperations)
                    throw new ArgumentException(StringResources.ERR_BackingStoreAdapterNull);
            }
            // Read-through and remote stores exclude each other, checked before any state is
            // changed.
            if (backingStorePolicy.EnableReadThrough && _enableRemoteStore)
                throw new InvalidOperationException("Read-through operations cannot be used with a NamedCache that is configured for remote store access.");

            _backingStoreAdapter = backingStore;
            _enableReadThrough = backingStorePolicy.EnableReadThrough;
            _enableWriteThrough = backingStorePolicy.EnableWriteThrough;
            // Async backing store handling is delivered through the shared event registration, so
            // this reason is added or removed on it.
            lock (eventRegistrationsByAppId)
            {
                EventRegistration reg = (EventRegistration)eventRegistrationsByAppId[_appId];
                if (reg == null)
                {
                    reg = new EventRegistration(_appId, this);
                    eventRegistrationsByAppId[_appId] = reg;
                }
                if (backingStorePolicy.EnableAsyncOperations)
                {
                    reg.Register(EventRegistrationReasons.AsyncBackingStore);
                }
                else
                {
                    reg.Unregister(EventRegistrationReasons.AsyncBackingStore);
                }
            }
            // The namespace is told last, after the local flags it mirrors are set.
            _appNamespace.SetBackingStoreMode(_enableReadThrough, _enableWriteThrough, hasBackingStore);
        }

        /// <summary>
        /// Null or empty input turns remote store access off; otherwise the collection is
        /// registered with the namespace and kept for re-registration.
        /// </summary>
        public void SetRemoteStores(RemoteStoreCollection remoteStores)
        {
            // Checked first, so nothing changes when read-through is enabled.
            if (_enableReadThrough)
                throw new InvalidOperationException("Remote store access cannot be used on a NamedCache that is configured for read-through operations.");

            _appNamespace.SetRemoteStoreAccess(remoteStores);
            if (remoteStores == null || remoteStores.Count == 0)
            {
                _enableRemoteStore = false;
            }
            else
            {
                _enableRemoteStore = true;
            }
            _remStores = remoteStores;
        }

        #endregion

        #region Direct Cache Methods (Insert/Put/Update/Remove/Retrieve/Clear/Contains/Lock/etc.)

        /// <summary>
        /// Retries up to INSERT_RETRY_COUNT (10) times. With updateIfExists and no lock a single
        /// Put creates or overwrites; otherwise Create is tried, and on "already exists" with
        /// updateIfExists the object is optionally locked and updated, restarting if it vanishes in
        /// between.
        /// </summary>
        public void Insert(CachedObjectId id, object obj, CreatePolicy createPolicy, bool updateIfExists, bool lockAfterInsert)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (createPolicy == null)
                throw new ArgumentNullException("createPolicy");

            // Each pass fetches a fresh accessor so a lock taken in an earlier pass is visible
            // through this thread's LockedDAs.
            for (int retry = 0; retry < INSERT_RETRY_COUNT; retry++)
            {
                try
                {
                    DataAccessor da = getDA(id);
                    // Put creates or overwrites in one call, so it is used only when overwriting
                    // is allowed and no lock must be kept.
                    if (updateIfExists && !lockAfterInsert)
                    {
                        da.Put(createPolicy.GenerateCreateInfo(_appId), obj, null);
                    }
                    else
                    {
                        // Create fails if the object exists, which sends control to the catch
                        // block; lockAfterInsert leaves the new object locked.
                        da.Create(createPolicy.GenerateCreateInfo(_appId), obj, lockAfterInsert);
                    }
                    // Write-through runs only after the cache write succeeds, so a failed write is
                    // never stored to the backing store.
                    if (_backingStoreAdapter != null && _enableWriteThrough)
                    {
                        _backingStoreAdapter.Store(id, obj);
                    }
                }
                catch (StateServerException e)
                {
                    // Other errors, no overwrite allowed, or the last pass all rethrow; on the
                    // 10th pass even "exists" escapes.
                    if (e.StatusCode != ObjectExistsStatusCode || !updateIfExists || retry == INSERT_RETRY_COUNT - 1)
                        throw;

                    try
                    {
                        // The lock is taken before updating when the caller wants it kept or the
                        // cache uses locking by default.
                        if (lockAfterInsert || UseLocking)
                        {
                            AcquireLock(id);
                        }
                        // With lockAfterInsert the update keeps the lock (unlock false), matching
                        // what a successful Create with the lock would leave.
                        Update(id, obj, !lockAfterInsert);
                    }
                    catch (ObjectNotFoundException)
                    {
                        // Try the whole sequence over again
                        continue;
                    }
                }
                // Leaves the loop after a successful create, put or update; continue above skips
                // this to retry.
                break;
            }
        }

        /// <summary>
        /// The byte[], string and Guid overloads only convert the key with CreateKey and forward.
        /// </summary>
        public void Insert(byte[] id, object obj, CreatePolicy createPolicy, bool updateIfExists, bool lockAfterInsert)
        {
            Insert(CreateKey(id), obj, createPolicy, updateIfExists, lockAfterInsert);
        }

        public void Insert(string id, object obj, CreatePolicy createPolicy, bool updateIfExists, bool lockAfterInsert)
        {
            Insert(CreateKey(id), obj, createPolicy, updateIfExists, lockAfterInsert);
        }

        public void Insert(Guid id, object obj, CreatePolicy createPolicy, bool updateIfExists, bool lockAfterInsert)
        {
            Insert(CreateKey(id), obj, createPolicy, updateIfExists, lockAfterInsert);
        }

        /// <summary>
        /// Creates or overwrites in one call, attaching the given metadata, then writes through to
        /// the backing store when enabled.
        /// </summary>
        internal void Put(CachedObjectId id, object obj, CreatePolicy createPolicy, ObjectMetadata metadata)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (createPolicy == null)
                throw new ArgumentNullException("createPolicy");

            DataAccessor da = getDA(id);
            da.Put(createPolicy.GenerateCreateInfo(_appId), obj, metadata);
            if (_backingStoreAdapter != null && _enableWriteThrough)
            {
                _backingStoreAdapter.Store(id, obj);
            }
        }

        internal void Put(byte[] id, object obj, CreatePolicy createPolicy, ObjectMetadata metadata)
        {
            Put(CreateKey(id), obj, createPolicy, metadata);
        }

        internal void Put(Guid id, object obj, CreatePolicy createPolicy, ObjectMetadata metadata)
        {
            Put(CreateKey(id), obj, createPolicy, metadata);
        }

        internal void Put(string id, object obj, CreatePolicy createPolicy, ObjectMetadata metadata)
        {
            Put(CreateKey(id), obj, createPolicy, metadata);
        }

        /// <summary>
        /// Same as the indexer setter, so a null value deletes and UseLocking chooses the locked
        /// path.
        /// </summary>
        public void Add(CachedObjectId id, object o)
        {
            this[id] = o;
        }

        public void Add(byte[] id, object o)
        {
            this[id] = o;
        }

        public void Add(string id, object o)
        {
            this[id] = o;
        }

        public void Add(Guid id, object o)
        {
            this[id] = o;
        }

        /// <summary>
        /// Hands the whole dictionary to BulkInsertRunner with the write-through flag; the entries'
        /// key and value handling is decided there.
        /// </summary>
        public void Add(IDictionary objects)
        {
            if (objects == null)
                throw new ArgumentNullException("objects");

            BulkInsertRunner runner = new BulkInsertRunner();
            runner.DoBulkInsert(objects, this, _enableWriteThrough);
        }

        /// <summary>
        /// Updates an existing object through the accessor, which may be this thread's locked one,
        /// then writes through when enabled; a null object is rejected here, unlike the indexer
        /// setter which treats null as delete.
        /// </summary>
        public void Update(CachedObjectId id, object obj, bool unlockAfterUpdate)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (obj == null)
                throw new ArgumentNullException("obj");

            DataAccessor da = getDA(id);
            // unlockAfterUpdate releases a lock held by this thread once the update is done.
            da.Update(obj, unlockAfterUpdate);
            if (_backingStoreAdapter != null && _enableWriteThrough)
            {
                _backingStoreAdapter.Store(id, obj);
            }
        }

        public void Update(byte[] id, object obj, bool unlockAfterUpdate)
        {
            Update(CreateKey(id), obj, unlockAfterUpdate);
        }

        public void Update(string id, object obj, bool unlockAfterUpdate)
        {
            Update(CreateKey(id), obj, unlockAfterUpdate);
        }

        public void Update(Guid id, object obj, bool unlockAfterUpdate)
        {
            Update(CreateKey(id), obj, unlockAfterUpdate);
        }

        /// <summary>
        /// Replaces metadata through the accessor; unlock releases the thread's lock on the object
        /// afterwards.
        /// </summary>
        public void SetMetadata(CachedObjectId id, ObjectMetadata metadata, bool unlock)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            DataAccessor da = getDA(id);
            da.UpdateMetadata(metadata, unlock);
        }

        public void SetMetadata(byte[] id, ObjectMetadata metadata, bool unlock)
        {
            SetMetadata(CreateKey(id), metadata, unlock);
        }

        public void SetMetadata(string id, ObjectMetadata metadata, bool unlock)
        {
            SetMetadata(CreateKey(id), metadata, unlock);
        }

        public void SetMetadata(Guid id, ObjectMetadata metadata, bool unlock)
        {
            SetMetadata(CreateKey(id), metadata, unlock);
        }

        /// <summary>
        /// Reads only metadata in a loop, retrying on pending read-through, lock contention and
        /// lost remote-store registration with separate counters and limits; returns null when the
        /// object or its metadata is absent.
        /// </summary>
        public NamedCacheObjectMetadata GetMetadata(CachedObjectId id, GetMetadataOptions options)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            // Counters stay in place across iterations, so each limit counts failures of one kind
            // over the whole call.
            int readThroughAttempts = 0;
            int lockAttempts = 0;
            int remoteStoreRegistrationAttempts = 0;
            DataAccessor da = getDA(id);

            while (true)
            {
                try
                {
                    // Read flags are rebuilt each pass from the options and AllowClientCaching.
                    var readOptions = ReadOptions.Metadata;
                    if (options.LockingMode == ReadLockingMode.LockOnRead)
                        readOptions |= ReadOptions.Lock;
                    if (AllowClientCaching)
                        readOptions |= ReadOptions.AllowCaching;
                    if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                        readOptions |= ReadOptions.GeoServerRemote;

                    ReadMetadataResult readResult = da.ReadMetadata(readOptions);
                    // A missing object returns null rather than throwing.
                    if (readResult.Status == StateServerResult.ObjectNoExist)
                        return null;
                    // Only LocalThrowOnStaleData turns stale data into an exception; the other
                    // modes return stale metadata.
                    if (readResult.IsStale && (options.GeoServerReadMode == GeoServerReadMode.LocalThrowOnStaleData))
                        throw new StaleDataException("GetMetadata", id.ToString(), readResult.Metadata);
                    if (readResult.Metadata == null)
                        return null;
                    return new NamedCacheObjectMetadata(readResult.Metadata);
                }
                catch (ReadThroughPendingException)
                {
                    // With defaults this gives up after 2400 waits of 50 ms, about 120 seconds.
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("GetMetadata", id.ToString());
                    Thread.Sleep(ReadPendingRetryInterval);
                }
                catch (ObjectLockedException)
                {
                    // With defaults this gives up after 20000 waits of 5 ms, about 100 seconds.
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("GetMetadata", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    Thread.Sleep(LockRetryInterval);
                }
                catch (NoActiveRemoteStoreException)
                {
                    // Either throws once attempts run out or remote stores are off, or
                    // re-registers the stores and sleeps, after which the loop reads again.
                    NoActiveRemoteStoreExceptionHandler("GetMetadata", ref remoteStoreRegistrationAttempts, id);
                }
            }
        }

        public NamedCacheObjectMetadata GetMetadata(string id, GetMetadataOptions options)
        {
            return GetMetadata(CreateKey(id), options);
        }

        public NamedCacheObjectMetadata GetMetadata(byte[] id, GetMetadataOptions options)
        {
            return GetMetadata(CreateKey(id), options);
        }

        public NamedCacheObjectMetadata GetMetadata(Guid id, GetMetadataOptions options)
        {
            return GetMetadata(CreateKey(id), options);
        }

        /// <summary>
        /// Builds options from acquireLock and DefaultGeoServerReadMode and returns only the
        /// extended metadata part, or null when there is none.
        /// </summary>
        public ExtendedObjectMetadata GetMetadata(CachedObjectId id, bool acquireLock)
        {
            var options = new GetMetadataOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            NamedCacheObjectMetadata metadata = GetMetadata(id, options);
            if (metadata == null)
                return null;
            return metadata.ExtendedObjectMetadata;
        }

        public ExtendedObjectMetadata GetMetadata(byte[] id, bool acquireLock)
        {
            var options = new GetMetadataOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            NamedCacheObjectMetadata metadata = GetMetadata(id, options);
            if (metadata == null)
                return null;
            return metadata.ExtendedObjectMetadata;
        }

        public ExtendedObjectMetadata GetMetadata(string id, bool acquireLock)
        {
            var options = new GetMetadataOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            NamedCacheObjectMetadata metadata = GetMetadata(id, options);
            if (metadata == null)
                return null;
            return metadata.ExtendedObjectMetadata;
        }

        public ExtendedObjectMetadata GetMetadata(Guid id, bool acquireLock)
        {
            var options = new GetMetadataOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            NamedCacheObjectMetadata metadata = GetMetadata(id, options);
            if (metadata == null)
                return null;
            return metadata.ExtendedObjectMetadata;
        }

        /// <summary>
        /// Reads the object in a retry loop. A found object is returned, with an error on stale
        /// data if requested. If the object is missing and read-through or a CreateHandler applies,
        /// the first pass loads it, inserts it with a resolved create policy and returns it; if
        /// nothing loads, the stub is deleted and null returned.
        /// </summary>
        public object Retrieve(CachedObjectId id, RetrieveOptions options)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            // readThroughAttempts counts pending read-through waits and ObjectExistsException
            // retries alike, and once above zero it also stops a second load.
            int readThroughAttempts = 0;
            int lockAttempts = 0;
            int remoteStoreRegistrationAttempts = 0;
            // One accessor is used for all passes, so a lock taken by this thread stays attached
            // to it.
            DataAccessor da = getDA(id);

            while (true)
            {
                try
                {
                    var readOptions = ReadOptions.Metadata;
                    if (options.LockingMode == ReadLockingMode.LockOnRead)
                        readOptions |= ReadOptions.Lock;
                    if (AllowClientCaching)
                        readOptions |= ReadOptions.AllowCaching;
                    if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                        readOptions |= ReadOptions.GeoServerRemote;
                    // A CreateHandler works like read-through, so it is refused with remote stores
                    // as SetBackingStoreAdapter does.
                    if (options.CreateHandler != null)
                    {
                        if (_enableRemoteStore)
                            throw new InvalidOperationException("Read-through operations cannot be used with a NamedCache that is configured for remote store access.");
                        // Asks the server to leave a stub when the object is absent, so this
                        // client gets the chance to create it.
                        readOptions |= ReadOptions.LeaveStubOnNotFound;
                    }
                    // After a pending read-through, later reads ask to wait for that load;
                    // remote-store caches skip this flag.
                    if (readThroughAttempts > 0 && !_enableRemoteStore)
                        readOptions |= ReadOptions.WaitForReadThrough;

                    ReadResult readResult;
                    // readResult carries the stale flag checked below.
                    object obj = da.ReadObject(readOptions, out readResult);
                    if (obj != null)
                    {
                        // Stale objects are returned unless the mode is LocalThrowOnStaleData.
                        if (readResult.IsStale && (options.GeoServerReadMode == GeoServerReadMode.LocalThrowOnStaleData))
                            throw new StaleDataException("retrieve", id.ToString(), obj);
                        return obj;
                    }

                    // Attempt read-through or delete unconditional retrieved stub.
                    if (_enableReadThrough || options.CreateHandler != null)
                    {
                        // Only the first pass loads; later passes fall through to return null.
                        if (readThroughAttempts == 0)
                        {
                            // A handler in the options takes priority over the backing store
                            // adapter.
                            if (options.CreateHandler != null)
                            {
                                obj = options.CreateHandler(id, options.CreateArgument);
                            }
                            else if (_backingStoreAdapter != null)
                            {
                                // Read-through with no handler loads from the backing store by id.
                                obj = _backingStoreAdapter.Load(id);
                            }
                            else
                            {
                                // Read-through was enabled without an adapter; the message shows
                                // the read was expected to report a pending read-through instead
                                // of null.
                                throw new ApplicationException("No IBackingStoreAdapter registered: Expected ReadThroughPendingException rather than null return value from da.ReadObject().");
                            }

                            // A loaded object is stored and returned; null means the source has
                            // nothing for this id.
                            if (obj != null)
                            {
                                // Policy order: the options, then the adapter's policy for this
                                // id, then DefaultCreatePolicy; if all are null it throws.
                                var createPolicy = options.CreatePolicy;
                                if (createPolicy == null)
                                {
                                    if (_backingStoreAdapter != null)
                                        createPolicy = _backingStoreAdapter.GetCreatePolicy(id);
                                    if (createPolicy == null)
                                        createPolicy = DefaultCreatePolicy;
                                    if (createPolicy == null)
                                        throw new ArgumentNullException("A CreatePolicy must be supplied to perform the read-through operation.");
                                }
                                // A locking read must end with the caller holding the lock, so the
                                // insert keeps it.
                                bool lockAfterInsert = options.LockingMode == ReadLockingMode.LockOnRead;
                                // Insert without overwrite: if another client created the object
                                // first, ObjectExistsException leads to another read rather than a
                                // second load.
                                Insert(id, obj, createPolicy, false, lockAfterInsert);
                                return obj;
                            }
                            // Deletes the stub left by the read, tolerating one already gone, so
                            // the id does not stay marked as pending.
                            da.Delete(DeleteOptions.AllowMissingObject);
                            return null;
                        }
                    }
                    // Object absent with no read-through, or a later pass after a load: null.
                    return null;
                }
                catch (ReadThroughPendingException)
                {
                    // Each pending read-through is waited out, up to
                    // MaxReadThroughPendingAttempts.
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("Retrieve", id.ToString());
                    Thread.Sleep(ReadPendingRetryInterval);
                }
                catch (ObjectExistsException)
                {
                    // Retries without sleeping; readThroughAttempts is now above zero, so the next
                    // read waits for the other client's read-through and no load runs again.
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ObjectExistsException("Retrieve", id.ToString());
                }
                catch (ObjectLockedException)
                {
                    // Lock contention: retry after LockRetryInterval until MaxLockAttempts is
                    // reached.
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("Retrieve", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    Thread.Sleep(LockRetryInterval);
                }
                catch (NoActiveRemoteStoreException)
                {
                    // Re-registers remote stores and sleeps, or throws once attempts run out or
                    // remote stores are off.
                    NoActiveRemoteStoreExceptionHandler("Retrieve", ref remoteStoreRegistrationAttempts, id);
                }
            }
        }

        public object Retrieve(string id, RetrieveOptions options)
        {
            return Retrieve(CreateKey(id), options);
        }

        public object Retrieve(byte[] id, RetrieveOptions options)
        {
            return Retrieve(CreateKey(id), options);
        }

        public object Retrieve(Guid id, RetrieveOptions options)
        {
            return Retrieve(CreateKey(id), options);
        }

        /// <summary>
        /// Builds RetrieveOptions from acquireLock and DefaultGeoServerReadMode with no handler, so
        /// read-through depends only on the backing store settings.
        /// </summary>
        public object Retrieve(CachedObjectId id, bool acquireLock)
        {
            var options = new RetrieveOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            return Retrieve(id, options);
        }

        public object Retrieve(byte[] id, bool acquireLock)
        {
            var options = new RetrieveOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            return Retrieve(CreateKey(id), options);
        }

        public object Retrieve(string id, bool acquireLock)
        {
            var options = new RetrieveOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            return Retrieve(CreateKey(id), options);
        }

        public object Retrieve(Guid id, bool acquireLock)
        {
            var options = new RetrieveOptions(acquireLock ? ReadLockingMode.LockOnRead : ReadLockingMode.NoLock, DefaultGeoServerReadMode);
            return Retrieve(CreateKey(id), options);
        }

        /// <summary>
        /// Same as the indexer getter, so UseLocking decides whether the read locks.
        /// </summary>
        public object Get(CachedObjectId id)
        {
            return this[id];
        }

        public object Get(byte[] id)
        {
            return this[id];
        }

        public object Get(string id)
        {
            return this[id];
        }

        public object Get(Guid id)
        {
            return this[id];
        }

        /// <summary>
        /// Returns a table mapping each given key to its value, read without locking; absent
        /// objects map to null. Keys must be string, byte[] or CachedObjectId, and all are checked
        /// before any read.
        /// </summary>
        public Hashtable Get(IEnumerable ids)
        {
            if (ids == null)
                throw new ArgumentNullException("ids");

            // Validates every key first, so a bad key fails the call before any server read; this
            // enumerates ids twice.
            foreach (object key in ids)
            {
                Type keyType = key.GetType();
                if (keyType != typeof(string) && keyType != typeof(byte[]) && keyType != typeof(CachedObjectId))
                    throw new ArgumentException(StringResources.ERR_InvalidHashtableKey);
            }

            Hashtable results = new Hashtable();
            // A repeated key makes Hashtable.Add throw; byte[] keys compare by reference, so equal
            // arrays that are separate objects both go in.
            foreach (object key in ids)
            {
                Type keyType = key.GetType();
                if (keyType == typeof(string))
                {
                    results.Add(key, Retrieve((string)key, false));
                }
                else if (keyType == typeof(byte[]))
                {
                    results.Add(key, Retrieve((byte[])key, false));
                }
                else if (keyType == typeof(CachedObjectId))
                {
                    results.Add(key, Retrieve((CachedObjectId)key, false));
                }
                else
                {
                    throw new ArgumentException(StringResources.ERR_InvalidListOfKeys);
                }
            }
            return results;
        }

        /// <summary>
        /// Deletes with AllowMissingObject, so an absent object is not an error; only a real delete
        /// erases from the backing store.
        /// </summary>
        public void Remove(CachedObjectId id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            DataAccessor da = getDA(id);
            DeleteResult result = da.Delete(DeleteOptions.AllowMissingObject);
            // Success and ObjectNoExist are expected; any other result throws with its numeric
            // code.
            switch (result)
            {
                case DeleteResult.Success:
                    if (_backingStoreAdapter != null && _enableWriteThrough)
                    {
                        _backingStoreAdapter.Erase(id);
                    }
                    break;
                default:
                    throw new InvalidOperationException("Unexpected return code when removing object from store: " + (int)result);
                case DeleteResult.ObjectNoExist:
                    break;
            }
        }

        public void Remove(byte[] id)
        {
            Remove(CreateKey(id));
        }

        public void Remove(string id)
        {
            Remove(CreateKey(id));
        }

        public void Remove(Guid id)
        {
            Remove(CreateKey(id));
        }

        /// <summary>
        /// Clears the container on the server and drops the calling thread's table of locked
        /// accessors; other threads' tables are thread-static and left alone.
        /// </summary>
        public void Clear()
        {
            ApplicationNamespace.Clear();
            _lockedDAs = null;
        }

        /// <summary>
        /// Checks existence through a cached metadata read; a locked object counts as present.
        /// </summary>
        public bool Contains(CachedObjectId id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            int remoteStoreRegistrationAttempts = 0;
            DataAccessor da = getDA(id);
            while (true)
            {
                try
                {
                    // No lock and no stale check; AllowCaching is requested whatever
                    // AllowClientCaching says.
                    ReadMetadataResult result = da.ReadMetadata(ReadOptions.Metadata | ReadOptions.AllowCaching);
                    if (result.Status == StateServerResult.ObjectNoExist)
                        return false;
                    // Any status other than these three leads to another read.
                    if (result.Status == StateServerResult.OK || result.Status == StateServerResult.ObjectLocked)
                        return true;
                }
                catch (NoActiveRemoteStoreException)
                {
                    NoActiveRemoteStoreExceptionHandler("Contains", ref remoteStoreRegistrationAttempts, id);
                }
            }
        }

        public bool Contains(byte[] id)
        {
            return Contains(CreateKey(id));
        }

        public bool Contains(string id)
        {
            return Contains(CreateKey(id));
        }

        public bool Contains(Guid id)
        {
            return Contains(CreateKey(id));
        }

        /// <summary>
        /// Locks the object, retrying on pending read-through, contention and lost remote-store
        /// registration; once locked, this thread's accessor for the id is kept in LockedDAs for
        /// later calls.
        /// </summary>
        public void AcquireLock(CachedObjectId id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            int readThroughAttempts = 0;
            int lockAttempts = 0;
            int remoteStoreRegistrationAttempts = 0;
            DataAccessor da = getDA(id);

            while (true)
            {
                try
                {
                    // true asks the accessor to throw on failure; status codes other than OK are
                    // reported as NotSupportedException.
                    StateServerResult result = da.AcquireOrUpdateLock(true);
                    if (result == StateServerResult.OK)
                        return;
                    throw new NotSupportedException("Unexpected status encountered when locking object from NamedCache: " + result);
                }
                catch (ReadThroughPendingException)
                {
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("AcquireLock", id.ToString());
                    Thread.Sleep(ReadPendingRetryInterval);
                }
                catch (ObjectLockedException)
                {
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("AcquireLock", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    Thread.Sleep(LockRetryInterval);
                }
                catch (NoActiveRemoteStoreException)
                {
                    NoActiveRemoteStoreExceptionHandler("AcquireLock", ref remoteStoreRegistrationAttempts, id);
                }
            }
        }

        public void AcquireLock(byte[] id)
        {
            AcquireLock(CreateKey(id));
        }

        public void AcquireLock(string id)
        {
            AcquireLock(CreateKey(id));
        }

        public void AcquireLock(Guid id)
        {
            AcquireLock(CreateKey(id));
        }

        /// <summary>
        /// Releases this thread's lock; a lock held elsewhere or an object already gone is ignored.
        /// </summary>
        public void ReleaseLock(CachedObjectId id)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            // getDA returns the locked accessor for this thread if one exists, which is what knows
            // the lock.
            try
            {
                getDA(id).ReleaseLock();
            }
            catch (ObjectLockedException)
            {
            }
            catch (ObjectNotFoundException)
            {
            }
        }

        public void ReleaseLock(byte[] id)
        {
            ReleaseLock(CreateKey(id));
        }

        public void ReleaseLock(string id)
        {
            ReleaseLock(CreateKey(id));
        }

        public void ReleaseLock(Guid id)
        {
            ReleaseLock(CreateKey(id));
        }

        /// <summary>
        /// Wraps the namespace's key collection so items come out as CachedObjectId; a null filter
        /// is used by Keys.
        /// </summary>
        public ICollection Query(IFilter filter)
        {
            return new QueryResultCollection(ApplicationNamespace.Query(filter));
        }

        /// <summary>
        /// The key carries the accessor factory type index, so the factory can later rebuild the
        /// right accessor type from it.
        /// </summary>
        public CachedObjectId CreateKey(byte[] id)
        {
            return new CachedObjectId(ApplicationNamespace.CreateKey(id), DataAccessorFactoryTypeIndex);
        }

        public CachedObjectId CreateKey(string id)
        {
            return new CachedObjectId(ApplicationNamespace.CreateKey(id), DataAccessorFactoryTypeIndex);
        }

        public CachedObjectId CreateKey(Guid id)
        {
            return new CachedObjectId(ApplicationNamespace.CreateKey(id), DataAccessorFactoryTypeIndex);
        }

        /// <summary>
        /// For a bare server key: finds the owning cache by the key and uses its type index.
        /// </summary>
        public static CachedObjectId CreateKey(StateServerKey id)
        {
            return new CachedObjectId(id, CacheFactory.GetCache(id).DataAccessorFactoryTypeIndex);
        }

        /// <summary>
        /// Writes the object through a fresh async accessor using the given options and lock
        /// ticket, copies the new server version into the object when it holds a version, then
        /// writes through when enabled.
        /// </summary>
        public async Task<AsyncPutResult> PutAsync(CachedObjectId id, object obj, CreatePolicy createPolicy,
            PutOptions putOptions, LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            if (id == null)
               throw new ArgumentNullException("id");

            // A null policy is resolved only when AllowUpdate is not set: if AllowCreate is also
            // clear the default policy is used, and if AllowCreate is set ArgumentNullException is
            // thrown.
            if (createPolicy == null && SysUtil.BitIsClear(putOptions, PutOptions.AllowUpdate))
            {
               if (SysUtil.BitIsClear(putOptions, PutOptions.AllowCreate))
               {
                  createPolicy = DefaultCreatePolicy;
               }
               else
               {
                  throw new ArgumentNullException("createPolicy");
               }
            }

            // The version is copied back after the write so the caller's object matches the stored
            // version for later conditional updates.
            var objAsVersionedObject = obj as IOptimisticConcurrencyVersionHolder;
            // A null policy gives null CreateInfo, leaving any create decision to the server.
            var putParams = new AsyncPutParams
            {
               CreateInfo = createPolicy?.GenerateCreateInfo(_appId),
               PutOptions = putOptions,
               LockTicket = lockTicket,
               AllowCaching = AllowClientCaching
            };

            var da = getAsyncDA(id);
            // The lock ticket is passed with the put; AsyncPutResult carries the new version and
            // any ticket returned.
            var result = await da.PutAsync(putParams, obj, cancellationToken).ConfigureAwait(false);
            if (objAsVersionedObject != null)
            {
               objAsVersionedObject.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion((int) result.ObjectVersion);
            }

            // Write-through runs after the async write completes, and runs synchronously.
            if (_backingStoreAdapter != null && _enableWriteThrough)
            {
                _backingStoreAdapter.Store(id, obj);
            }

            return result;
        }

        /// <summary>
        /// Used by both Insert and InsertAsync: at most 10 create or update passes.
        /// </summary>
        private const int INSERT_RETRY_COUNT = 10;

        /// <summary>
        /// Tries a create; when the object exists and updateIfExists is set, optionally locks it
        /// and updates it; if it vanishes in between the whole sequence is retried, up to 10 times,
        /// rethrowing the last failure.
        /// </summary>
        private async Task<AsyncPutResult> InsertAsync(CachedObjectId id, object obj, bool updateIfExists,
            bool lockAfterInsert, CreatePolicy createPolicy = null, CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");
            if (createPolicy == null)
                throw new ArgumentNullException("createPolicy");

            // Create-only options; with lockAfterInsert the new object stays locked.
            var createPutOptions = PutOptions.None;
            createPutOptions |= PutOptions.AllowCreate;
            if (lockAfterInsert)
            {
                createPutOptions |= PutOptions.AllowCreate | PutOptions.Lock;
            }

            var da = getAsyncDA(id);
            // Starts as the default ticket; after an update-path lock it holds that ticket and is
            // also passed to later create attempts.
            LockTicket lockTicket = default;
            Exception lastException = null;

            // Cancellation is checked only at the start of each pass.
            for (var retry = 0; retry < INSERT_RETRY_COUNT; ++retry)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);

                try
                {
                    // A successful create returns at once, with any lock ticket in the result.
                    return await PutAsync(id, obj, createPolicy, createPutOptions, lockTicket,
                        cancellationToken);
                }
                catch (ObjectExistsException eExists)
                {
                    lastException = eExists;
                    // Without updateIfExists the exception is only recorded and the next pass
                    // tries to create again.
                    if (updateIfExists)
                    {
                        var updatePutOptions = PutOptions.None;
                        try
                        {
                            // N.B.: There is a race condition if the lock (not acquired here but
                            // elsewhere) is released when we try the PutAsync only to find that
                            // the object no longer exists, in which case we get an exception.
                            // Since this is user error to be grabbing the lock independent of
                            // the remove and not locking between (and thus forcing us to back
                            // off and try again), it seems reasonable to only do what we can to
                            // avoid the issue and surface the exception if it occurs.

                            if (lockAfterInsert || UseLocking)
                            {
                                // The ticket from the lock is needed for the update below, since
                                // async accessors do not track locks per thread.
                                lockTicket = await AcquireLockAsync(id, cancellationToken: cancellationToken);
                                // NoRelease keeps the lock after the update, under the ticket just
                                // acquired.
                                updatePutOptions |= PutOptions.NoRelease;
                            }

                            // updatePutOptions has no AllowCreate, so this updates only an
                            // existing object and throws ObjectNotFoundException if it is gone.
                            return await PutAsync(id, obj, createPolicy, updatePutOptions, lockTicket,
                                cancellationToken);
                        }
                        catch (ObjectNotFoundException eNotFound)
                        {
                            lastException = eNotFound;

                            // Try the whole sequence over again
                        }
                    }
                }
            }

            // lastException is set whenever a pass fails, so the fallback message is only a
            // default.
            throw lastException ?? new ObjectLockedException("InsertAsync", id.ToString(), "Retries exhausted");
        }

        /// <summary>
        /// Deletes through an async accessor, conditioned on the object version when the caller
        /// passes a versioned object, and erases from the backing store only on a real delete.
        /// </summary>
        public async Task RemoveAsync(CachedObjectId id, IOptimisticConcurrencyVersionHolder versionedObject = null, LockTicket lockTicket = default,
            CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            var da = getAsyncDA(id);
            var deleteOptions = DeleteOptions.AllowMissingObject;
            // A null holder yields the default version, which is not valid, so the delete is
            // unconditional.
            var objectVersion = GetObjectVersion(versionedObject);

            // A valid version makes the server delete only if the stored version matches.
            if (objectVersion.IsValidVersion)
            {
                deleteOptions |= DeleteOptions.SpecifyVersion;
            }

            // AllowMissingObject lets an absent object return ObjectNoExist instead of throwing.
            DeleteResult result = await da.DeleteAsync(deleteOptions, objectVersion, lockTicket, cancellationToken).ConfigureAwait(false);
            switch (result)
            {
                case DeleteResult.Success:
                    if (_backingStoreAdapter != null && _enableWriteThrough)
                    {
                        _backingStoreAdapter.Erase(id);
                    }
                    break;
                default:
                    throw new InvalidOperationException("Unexpected return code when removing object from store: " + (int)result);
                case DeleteResult.ObjectNoExist:
                    break;
            }
        }

        /// <summary>
        /// Retrieve the object from the result in AsyncReadObjectResult.  All other properties
        /// of the AsyncReadObjectResult follow SYDAVAN logic for retrieve options, although there
        /// are some specialized options that are explicitly forced when using NamedCache to access the
        /// data object (i.e. read-through and object expired events).
        /// </summary>
        public async Task<AsyncReadObjectResult> RetrieveAsync(CachedObjectId id, RetrieveOptions options, LockTicket lockTicket = default,
            CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            // Both counters persist for the whole call; unlike the synchronous version there is no
            // remote-store retry in this loop.
            int readThroughAttempts = 0, lockAttempts = 0;
            var da = getAsyncDA(id);

            while (true)
            {
                try
                {
                    var readOptions = ReadOptions.Metadata;
                    if (options.LockingMode == ReadLockingMode.LockOnRead)
                        readOptions |= ReadOptions.Lock;
                    if (AllowClientCaching)
                        readOptions |= ReadOptions.AllowCaching;
                    if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                        readOptions |= ReadOptions.GeoServerRemote;
                    if (options.CreateHandler != null)
                    {
                        if (_enableRemoteStore)
                            throw new InvalidOperationException("Read-through operations cannot be used with a NamedCache that is configured for remote store access.");
                        readOptions |= ReadOptions.LeaveStubOnNotFound;
                    }
                    if (readThroughAttempts > 0 && !_enableRemoteStore)
                        readOptions |= ReadOptions.WaitForReadThrough;
                    // The caller's ticket goes with the read, so an object locked by that ticket
                    // can be read.
                    var asyncReadResult = await da.ReadObjectAsync(readOptions, lockTicket, cancellationToken).ConfigureAwait(false);
                    var obj = asyncReadResult.Object;
                    if (obj != null)
                    {
                        if (asyncReadResult.ReadResult.IsStale && (options.GeoServerReadMode == GeoServerReadMode.LocalThrowOnStaleData))
                            throw new StaleDataException("retrieve", id.ToString(), obj);

                        // Copies the server version into the object so a later conditional put or
                        // delete can use it.
                        IOptimisticConcurrencyVersionHolder versionHolder = obj as IOptimisticConcurrencyVersionHolder;
                        if (versionHolder != null)
                        {
                            versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(asyncReadResult.ReadResult.ObjectVersion);
                        }
                        return asyncReadResult;
                    }

                    // Attempt read-through or delete unconditional retrieved stub.
                    if (_enableReadThrough || options.CreateHandler != null)
                    {
                        // Only the first pass loads; after a pending or exists retry the read
                        // result is returned as read.
                        if (readThroughAttempts == 0)
                        {
                            if (options.CreateHandler != null)
                            {
                                obj = options.CreateHandler(id, options.CreateArgument);
                            }
                            else if (_backingStoreAdapter != null)
                            {
                                obj = _backingStoreAdapter.Load(id);
                            }
                            else
                            {
                                throw new ApplicationException("No IBackingStoreAdapter registered: Expected ReadThroughPendingException rather than null return value from da.ReadObject().");
                            }
                           
                            if (obj != null)
                            {
                                var createPolicy = options.CreatePolicy;
                                if (createPolicy == null)
                                {
                                    // If we didn't get one via the .NET API, maybe we got a default from an IBackingStoreAdapter
                                    if (_backingStoreAdapter != null)
                                        createPolicy = _backingStoreAdapter.GetCreatePolicy(id);
                                    if (createPolicy == null)
                                        createPolicy = DefaultCreatePolicy;
                                    if (createPolicy == null)
                                        throw new ArgumentNullException("A CreatePolicy must be supplied to perform the read-through operation.");
                                }
                                // A locking read inserts with create and lock; otherwise PutAsync
                                // gets no flags and relies on the resolved create policy.
                                var putOptions = PutOptions.None;
                                if (options.LockingMode == ReadLockingMode.LockOnRead)
                                    putOptions |= PutOptions.AllowCreate | PutOptions.Lock;
                                bool lockAfterInsert = options.LockingMode == ReadLockingMode.LockOnRead;

                               // The object is written with the resolved policy and no ticket; the
                               // returned ticket is handed back in the read result.
                               var asyncPutResult = await PutAsync(id, obj, createPolicy, putOptions, default, cancellationToken).ConfigureAwait(false);
                               asyncReadResult.Object = obj;
                               // Gives the caller the ticket of a lock taken by the insert, needed
                               // to release it later.
                               asyncReadResult.LockTicket = asyncPutResult.LockTicket;

                               return asyncReadResult;
                            }
                            // Deletes the stub left by the read when nothing loaded; the returned
                            // result still has no object.
                            await da.DeleteAsync(DeleteOptions.AllowMissingObject, default, default, cancellationToken).ConfigureAwait(false);
                            return asyncReadResult;
                        }
                    }
                    return asyncReadResult;
                }
                catch (ReadThroughPendingException)
                {
                    // Task.Delay takes the token, so cancellation during the wait ends the call
                    // with an exception.
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("retrieve", id.ToString());
                    await Task.Delay(ReadPendingRetryInterval, cancellationToken).ConfigureAwait(false);                    
                }
                catch (ObjectExistsException)
                {
                    // Another client created the object; the next pass reads it again with
                    // WaitForReadThrough and without reloading.
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ObjectExistsException("retrieve", id.ToString());
                }
                catch (ObjectLockedException)
                {
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("retrieve", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    await Task.Delay(LockRetryInterval, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Locks the object through a fresh async accessor and returns the ticket that later async
        /// calls must present; passing an existing ticket goes to AcquireOrUpdateLockAsync with it.
        /// </summary>
        public async Task<LockTicket> AcquireLockAsync(CachedObjectId id, LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            int readThroughAttempts = 0;
            int lockAttempts = 0;

            var da = getAsyncDA(id);

            while (true)
            {
                try
                {
                    // true asks the accessor to throw on failure; a non-OK result is reported as
                    // NotSupportedException.
                    var result = await da.AcquireOrUpdateLockAsync(true, lockTicket, cancellationToken).ConfigureAwait(false);
                    if (result.LockResult == StateServerResult.OK)
                    {
                        return result.LockTicket;
                    }
                    else
                    {
                        throw new NotSupportedException("Unexpected status encountered when locking object from NamedCache: " + result);
                    }
                }
                catch (ReadThroughPendingException)
                {
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("GetMetadata", id.ToString());
                    await Task.Delay(ReadPendingRetryInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (ObjectLockedException)
                {
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("GetMetadata", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    await Task.Delay(LockRetryInterval, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Releases the lock named by the ticket; a lock held by another ticket or an object
        /// already gone is ignored.
        /// </summary>
        public async Task ReleaseLockAsync(CachedObjectId id, LockTicket lockTicket, CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            try
            {
                await getAsyncDA(id).ReleaseLockAsync(lockTicket, cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectLockedException)
            {
            }
            catch (ObjectNotFoundException)
            {
            }
        }

        /// <summary>
        /// Async form of Query, with the same CachedObjectId wrapping.
        /// </summary>
        public async Task<ICollection> QueryAsync(IFilter filter, CancellationToken cancellationToken = default)
        {
            QueryResult queryResult = await ApplicationNamespace.QueryAsync(filter, cancellationToken);
            return new QueryResultCollection(queryResult);
        }

        /// <summary>
        /// Runs a LINQ query built by QueryObjects or QueryKeys. A provider typed for T runs
        /// directly; a QueryProvider&lt;X&gt; for another X goes through a cached reflection-built
        /// helper; any other provider is rejected.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(IQueryable<T> query, CancellationToken cancellationToken = default)
        {
            // Object queries from QueryObjects take this path.
            if (query.Provider is QueryProvider<T> queryProvider)
            {
                return await queryProvider.ExecuteAsync<IEnumerable<T>>(query.Expression, cancellationToken);
            }

            // Key queries from QueryKeys reach here: the query's T is CachedObjectId<X> while the
            // provider is QueryProvider<X>.
            var providerType = query.Provider.GetType();
            if (providerType.IsGenericType && providerType.GetGenericTypeDefinition() == typeof(QueryProvider<>))
            {
                var providerTypeParam = providerType.GetGenericArguments()[0];
                // The cache is keyed by X; the delegate is built once per X and reused.
                if (!_coercionHelpers.TryGetValue(providerTypeParam, out var resultQueryHelper))
                {
                    var helperType = typeof (CachedObjectIdQueryProviderCoercionHelper<>).MakeGenericType(providerType.GetGenericArguments()[0]);
                    var helperMethod = helperType.GetMethod("SimpleExecuteAsync");
                    // The bound method returns Task<IEnumerable<CachedObjectId<X>>>; for a
                    // QueryKeys query this is the T requested, so the delegate binds.
                    resultQueryHelper =
                       (Func<IQueryProvider, Expression, CancellationToken, Task>)Delegate.CreateDelegate(
                          typeof(Func<IQueryProvider, Expression, CancellationToken, Task<IEnumerable<T>>>),
                          helperMethod);
                    // TryAdd keeps whichever helper was added first if two threads raced.
                    _coercionHelpers.TryAdd(providerTypeParam, resultQueryHelper);
                }

                // The untyped Task is cast back to the typed task before awaiting.
                return await (Task<IEnumerable<T>>)resultQueryHelper(query.Provider, query.Expression, cancellationToken);
            }

            throw new NotSupportedException("Parameter query is not a AldaTor StateServer query");
        }

        /// <summary>
        /// Replaces metadata through a fresh async accessor; the ticket identifies a lock held by
        /// the caller and unlock releases it afterwards.
        /// </summary>
        public async Task SetMetadataAsync(CachedObjectId id, ObjectMetadata metadata, bool unlock,
            LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            var da = getAsyncDA(id);
            await da.UpdateMetadataAsync(metadata, unlock, lockTicket, cancellationToken);
        }

        /// <summary>
        /// Async metadata read with the same retry rules as GetMetadata except remote-store
        /// retries; returns null for an absent object or absent metadata, otherwise metadata plus
        /// any lock ticket from the read.
        /// </summary>
        public async Task<AsyncGetMetadataResult> GetMetadataAsync(CachedObjectId id, GetMetadataOptions options,
            LockTicket lockTicket = default, CancellationToken cancellationToken = default)
        {
            if (id == null)
                throw new ArgumentNullException("id");

            int readThroughAttempts = 0;
            int lockAttempts = 0;

            var da = getAsyncDA(id);

            while (true)
            {
                try
                {
                    var readOptions = ReadOptions.Metadata;
                    if (options.LockingMode == ReadLockingMode.LockOnRead)
                        readOptions |= ReadOptions.Lock;
                    if (AllowClientCaching)
                        readOptions |= ReadOptions.AllowCaching;
                    if (options.GeoServerReadMode == GeoServerReadMode.Remote)
                        readOptions |= ReadOptions.GeoServerRemote;

                    var asyncReadResult = await da.ReadMetadataAsync(readOptions, lockTicket, cancellationToken);
                    var readResult = asyncReadResult.ReadMetadataResult;
                    AsyncGetMetadataResult asyncGetMetadataResult;
                    // A missing object gives a null result rather than an exception.
                    if (readResult.Status == StateServerResult.ObjectNoExist)
                        asyncGetMetadataResult = null;
                    else
                    {
                        if (readResult.IsStale && (options.GeoServerReadMode == GeoServerReadMode.LocalThrowOnStaleData))
                            throw new StaleDataException("GetMetadata", id.ToString(), readResult.Metadata);
                        // Existing object without metadata also yields null, as in the synchronous
                        // version.
                        if (readResult.Metadata == null)
                        {
                            asyncGetMetadataResult = null;
                        }
                        else
                        {
                            asyncGetMetadataResult = new AsyncGetMetadataResult(new NamedCacheObjectMetadata(readResult.Metadata), asyncReadResult.LockTicket);
                        }
                    }
                    return asyncGetMetadataResult;
                }
                catch (ReadThroughPendingException)
                {
                    if (++readThroughAttempts >= MaxReadThroughPendingAttempts)
                        throw new ReadThroughTimeoutException("GetMetadata", id.ToString());
                    await Task.Delay(ReadPendingRetryInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (ObjectLockedException)
                {
                    if (++lockAttempts >= MaxLockAttempts)
                    {
                        throw new ObjectLockedException("GetMetadata", id.ToString(),
                            string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
                    }
                    await Task.Delay(LockRetryInterval, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Override point for async accessors; the default binds the current custom serializers.
        /// </summary>
        protected virtual NamedCacheDataAccessor CreateAsyncDataAccessor(CachedObjectId id)
        {
            return new AsyncNamedCacheDataAccessor(id, SerializationCallbacks);
        }

        /// <summary>
        /// Builds a new accessor for every async call; async accessors are never taken from the
        /// thread's LockedDAs.
        /// </summary>
        private DataAccessor getAsyncDA(CachedObjectId id)
        {
            return CreateAsyncDataAccessor(id);
        }

       /// <summary>
       /// A null holder gives default(ObjectVersion), which RemoveAsync treats as no version.
       /// </summary>
       private static ObjectVersion GetObjectVersion(IOptimisticConcurrencyVersionHolder versionHolder)
       {
          if (versionHolder == null) return default(ObjectVersion);
          return new ObjectVersion(versionHolder.OptimisticConcurrencyVersion.Version);
       }
        #endregion

        /// <summary>
        /// Registers builders that turn raw index bytes into SparseBitmap and TypeSignature values
        /// used by query indexes.
        /// </summary>
        private static void LinqInit()
        {
            TypedIndexValue.RegisterIndexValueTypeFactory(typeof(SparseBitmap),
                new IndexValueTypeFactory(bytes => new SparseBitmap(bytes)));
            TypedIndexValue.RegisterIndexValueTypeFactory(typeof(TypeSignature),
                new IndexValueTypeFactory(bytes => new TypeSignature(bytes)));
        }

        /// <summary>
        /// Lazily built once per cache under lock(this), which also guards serialization state.
        /// </summary>
        internal QuerySupport.TagDictionary TagDictionary
        {
            get
            {
                lock (this)
                {
                    if (_tagDictionary == null) 
                        _tagDictionary = new QuerySupport.TagDictionary(this);
                    return _tagDictionary;
                }
            }
        }

        public IEnumerable<string> GetAllTags()
        {
            return TagDictionary.GetAllTags();
        }

        /// <summary>
        /// Interfaces are refused; the query runs through a QueryProvider&lt;T&gt; bound to this
        /// cache.
        /// </summary>
        public IQueryable<T> QueryObjects<T>()
        {
            if (typeof (T).IsInterface)
                throw new NotSupportedException("The type of object returned from NamedCache.QueryObjects cannot be an interface");
            return new QuerySupport.QueryFilter<T>(new QueryProvider<T>(this));
        }

        /// <summary>
        /// Wraps keys in CachedObjectId&lt;T&gt; over a QueryProvider&lt;T&gt;; QueryAsync handles
        /// this type mismatch with its coercion helpers.
        /// </summary>
        public IQueryable<CachedObjectId<T>> QueryKeys<T>()
        {
            if (typeof(T).IsInterface)
                throw new NotSupportedException("The type of object returned from NamedCache.QueryKeys cannot be an interface");
            return new QuerySupport.QueryFilter<CachedObjectId<T>>(new QueryProvider<T>(this));
        }

        /// <summary>
        /// Entry for query-driven invocation without a merge step; the argument order is changed
        /// for InvokeWithoutMerge.
        /// </summary>
        internal void QueryableInvokeHelper<P>(IFilter filter, TimeSpan timeout, P param, Delegate evalMethod)
        {
            InvokeWithoutMerge(filter, param, evalMethod, timeout);
        }

        /// <summary>
        /// Entry for query-driven invocation with a merge step.
        /// </summary>
        internal R QueryableInvokeHelper<P, R>(IFilter filter, TimeSpan timeout, P param, Delegate evalMethod, Delegate mergeMethod)
        {
            return InvokeWithMerge<P, R>(filter, param, evalMethod, mergeMethod, timeout);
        }

        /// <summary>
        /// Entry for filter invocation through InvokePmiFilter, which may load an automatic grid.
        /// </summary>
        internal R QueryablePmiFilterHelper<P, R>(IFilter filter, TimeSpan timeout, P param, Delegate evalMethod, Delegate mergeMethod)
        {
            return InvokePmiFilter<P, R>(filter, param, evalMethod, mergeMethod, timeout);
        }

        #region Simple Object Accessors (Update/Get/Add)
        /// <summary>
        /// Updates an object that was previously retrieved from the cache.  
        /// </summary>
        /// <param name="id">The identifier of the object to update</param>
        /// <param name="obj">The object to update in the cache</param>
        /// <param name="options">The type of locking to use when updating the object</param>
        public void Update (CachedObjectId id, object obj, UpdateOptions options)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // May be this thread's locked accessor, whose IsLocked decides the flags below.
            DataAccessor da = getDA(id);
            // A held lock and a version-checked update are two locking modes that cannot be mixed
            // here, so the call throws.
            if (da.IsLocked && options.LockingMode == UpdateLockingMode.UpdateIfSameVersion)
            {
                throw new InvalidOperationException(StringResources.ERR_OptimisticPessimisticConflict);
            }
            PutParams putParams = new PutParams();
            // Update only: an absent object is not created.
            putParams.PutOptions = PutOptions.AllowUpdate;
            // NoRelease keeps the thread's lock after the write unless the flags below unlock it.
            if (da.IsLocked)
            {
                putParams.PutOptions |= PutOptions.NoRelease;
            }
            // UnlockAfterUpdate releases the lock and clears its reference count in the same
            // write.
            if (da.IsLocked && options.LockingMode == UpdateLockingMode.UnlockAfterUpdate)
            {
                putParams.PutOptions |= PutOptions.Unlock | PutOptions.ClearLockRefCount;
            }
            // The accessor's Put reads the expected version from the object and throws if it holds
            // no version.
            if (options.LockingMode == UpdateLockingMode.UpdateIfSameVersion)
            {
                putParams.PutOptions |= PutOptions.UseSpecifiedVersion;
            }
            // The accessor writes the new version back into the object after the put.
            da.Put(putParams, obj);

            if (_backingStoreAdapter != null && _enableWriteThrough)
            {
                _backingStoreAdapter.Store(id, obj);
            }
        }

        /// <summary>
        /// Updates an object that was previously retrieved from the cache.  
        /// </summary>
        /// <param name="id">The identifier of the object to update.</param>
        /// <param name="obj">The object to update in the cache</param>
        /// <param name="options">The type of locking to use when updating the object</param>
        public void Update(string id, object obj, UpdateOptions options)
        {
            Update(CreateKey(id), obj, options);
        }

        /// <summary>
        /// Updates an object that was previously retrieved from the cache.  
        /// </summary>
        /// <param name="id">The identifier of the object to update</param>
        /// <param name="obj">The object to update in the cache</param>
        /// <param name="options">The type of locking to use when updating the object</param>
        public void Update(byte[] id, object obj, UpdateOptions options)
        {
            Update(CreateKey(id), obj, options);
        }

        /// <summary>
        /// Updates an object that was previously retrieved from the cache.  
        /// </summary>
        /// <param name="id">The identifier of the object to update</param>
        /// <param name="obj">The object to update in the cache</param>
        /// <param name="options">The type of locking to use when updating the object</param>
        public void Update(Guid id, object obj, UpdateOptions options)
        {
            Update(CreateKey(id), obj, options);
        }
        #endregion
        #region Invoke family
        /// <summary>
        /// Initializes the invocation callbacks and reads the suppressAutoIG application setting.
        /// </summary>
        private static void InitializeInvoke()
        {
            // Runs from the static constructor before any Invoke call can occur.
            InvokeCallback.InitializeCallbacks();
            // Read once per process; only a value that bool.TryParse reads as true, such as "true"
            // or "True", turns automatic grids off.
            string suppressAutoIG = System.Configuration.ConfigurationManager.AppSettings["suppressAutoIG"];
            if (suppressAutoIG != null)
            {
                bool suppress;
                bool success = bool.TryParse(suppressAutoIG, out suppress);
                if (success && suppress)
                {
                    _enableAutoIG = false;
                }
            }
        }

        /// <summary>
        /// To use InvokeForEach with no timeout, specify this value.
        /// </summary>
        public static TimeSpan InfiniteInvokeTimeout
        {
            // A zero timeout means no limit; PostEvent also uses zero when no timeout is given.
            get { return TimeSpan.Zero; }
        }

        private static TimeSpan _defaultInvocationGridTimeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Static, so suppressAutoIG affects every cache in the process.
        /// </summary>
        private static bool _enableAutoIG = true;

        /// <summary>
        /// Gets or sets the InvocationGrid (IG) associated with the cache.  This determines the set of method called back when InvokeForEach is called.
        /// </summary>
        public InvocationGrid InvocationGrid
        {
            get { return _invocationGrid; }
            set { _invocationGrid = value; }
        }

        /// <summary>
        /// Loads an automatic InvocationGrid containing the given callbacks when there is no
        /// loaded InvocationGrid or the current one lacks any of them.
        /// </summary>
        /// <param name="callbacks">The set of delegates provided for a given Invoke call</param>
        private void StartInvocationGrid(params Delegate[] callbacks)
        {
            // With auto grids off, callers must load a grid containing their callbacks themselves.
            if(!_enableAutoIG)
                return;
            InvocationGrid currentInvocationGrid = InvocationGrid;
            InvocationGridBuilder igBuilder = null;
            // No grid, or one that was unloaded: start a new grid named after the application id,
            // for example "7__auto_IG" for id 7.
            if(currentInvocationGrid == null || currentInvocationGrid.IsUnloaded)
            {
                igBuilder = new InvocationGridBuilder(_appId + "__auto_IG");
            }
            else
            {
                // With a live grid, a rebuild starts from it only when some callback is missing;
                // if all are present nothing is reloaded.
                foreach(Delegate callback in callbacks)
                {
                    if(!currentInvocationGrid.ContainsCodeDependency(callback))
                    {
                        igBuilder = new InvocationGridBuilder(currentInvocationGrid);
                        break;
                    }
                }
            }
            // All callbacks are added, including ones already present, before loading.
            if(igBuilder != null)
            {
                foreach(Delegate callback in callbacks)
                {
                    igBuilder.AddDependency(callback);
                }
                // Loading replaces the cache's grid, so later invocations send the new grid id.
                InvocationGrid = igBuilder.Load();
            }
        }

       /// <summary>
       /// Parallel-for style call with per-server local state: forwards to InvokeForEach, which
       /// checks all three callbacks and may load an automatic grid.
       /// </summary>
       internal R Invoke<T, P, R> (IFilter filter, DistributedParallelOptions options, P param, Func<R> localInit,
           Func<T, P, R, R> body, Func<R, R, R> merge)
       {
          return InvokeForEach<P, R>(filter, options, param, localInit, body, merge);
       }

       /// <summary>
       /// Same as the overload above, for bodies that also receive a BodyState.
       /// </summary>
       internal R Invoke<T, P, R> (IFilter filter, DistributedParallelOptions options, P param, Func<R> localInit,
          Func<T, P, BodyState, R, R> body, Func<R, R, R> merge)
       {
          return InvokeForEach<P, R> (filter, options, param, localInit, body, merge);
       }


       /// <summary>
        /// Invokes a callback method on every server machine to process a set of objects, then merges the results on the client machine
        /// </summary>
        /// <typeparam name="T">Type of objects that are the target of invocation.  Must match the type
        ///   of the objects indicated by the filter.</typeparam>
        /// <typeparam name="P">Type of the parameter passed to each invocation</typeparam>
        /// <typeparam name="R">Type of the return value that results from combining results on the server machine and the client machine</typeparam>
        /// <param name="filter">A filter that determines which objects in the cache will have the method invoked on them.</param>
        /// <param name="param">Pass a structure or serializable class that is defined identically in all of your server and client code.  This pattern allows you to parameterize the method that is called.</param>
        /// <param name="evalMethod">An evaluation method called against each object that matches the filter</param>
        /// <param name="mergeMethod">A method that sequentially combines all of the results into a single result</param>
        /// <param name="invokeTimeout">A timeout for the entire operation.  When a timeout occurs, a MethodInvocationException is thrown.</param>
        public R Invoke<T, P, R>(IFilter filter, P param, Func<T, P, R> evalMethod, Func<R, R, R> mergeMethod, TimeSpan invokeTimeout)
        {
            // Goes straight to InvokeWithMerge, which does not load an automatic grid, so the
            // callbacks must already be in the grid when one is set.
            return InvokeWithMerge<P, R>(filter, param, evalMethod, mergeMethod, invokeTimeout);
        }

        /// <summary>
        /// Invokes a callback method on every server machine to process a set of objects, then merges the results on the client machine
        /// </summary>
        /// <typeparam name="T">Type of objects that are the target of invocation.  Must match the type
        ///   of the objects indicated by the filter.</typeparam>
        /// <typeparam name="P">Type of the parameter passed to each invocation</typeparam>
        /// <typeparam name="R">Type of the return value that results from combining results on the server machine and the client machine</typeparam>
        /// <param name="filter">A filter that determines which objects in the cache will have the method invoked on them.</param>
        /// <param name="param">Pass a structure or serializable class that is defined identically in all of your server and client code.  This pattern allows you to parameterize the method that is called.</param>
        /// <param name="evalMethod">An evaluation method called against each object that matches the filter</param>
        /// <param name="mergeMethod">A method that sequentially combines all of the results into a single result</param>
        /// <param name="invokeTimeout">A timeout for the entire operation.  When a timeout occurs, a MethodInvocationException is thrown.</param>
        public R Invoke<T, P, R>(IFilter filter, P param, Func<T, P, EvalArgs, R> evalMethod, Func<R, R, R> mergeMethod, TimeSpan invokeTimeout)
        {
            // Same route as the overload above, for eval methods that also receive EvalArgs.
            return InvokeWithMerge<P, R>(filter, param, evalMethod, mergeMethod, invokeTimeout);
        }

        /// <summary>
        /// Invokes a callback method on every server machine to process a set of objects
        /// </summary>
        /// <typeparam name="T">Type of objects that are the target of invocation.  Must match the type
        ///   of the objects indicated by the filter.</typeparam>
        /// <typeparam name="P">Type of the parameter passed to each invocation</typeparam>
        /// <param name="filter">A filter that determines which objects in the cache will have the method invoked on them.</param>
        /// <param name="param">Pass a structure or serializable class that is defined identically in all of your server and client code.  This pattern allows you to parameterize the method that is called.</param>
        /// <param name="evalMethod">An evaluation method called against each object that matches the filter</param>
        /// <param name="invokeTimeout">A timeout for the entire operation.  When a timeout occurs, a MethodInvocationException is thrown.</param>
        public void Invoke<T, P>(IFilter filter, P param, Action<T, P> evalMethod, TimeSpan invokeTimeout)
        {
            // No merge step, so nothing is returned; the call still throws if any server reported
            // failures.
            InvokeWithoutMerge(filter, param, evalMethod, invokeTimeout);
        }

        /// <summary>
        /// Invokes a callback method on every server machine to process a set of objects
        /// </summary>
        /// <typeparam name="T">Type of objects that are the target of invocation.  Must match the type
        ///   of the objects indicated by the filter.</typeparam>
        /// <typeparam name="P">Type of the parameter passed to each invocation</typeparam>
        /// <param name="filter">A filter that determines which objects in the cache will have the method invoked on them.</param>
        /// <param name="param">Pass a structure or serializable class that is defined identically in all of your server and client code.  This pattern allows you to parameterize the method that is called.</param>
        /// <param name="evalMethod">An evaluation method called against each object that matches the filter</param>
        /// <param name="invokeTimeout">A timeout for the entire operation.  When a timeout occurs, a MethodInvocationException is thrown.</param>
        public void Invoke<T, P>(IFilter filter, P param, Action<T, P, EvalArgs> evalMethod, TimeSpan invokeTimeout)
        {
            // Same as the overload above, with EvalArgs passed to the eval method.
            InvokeWithoutMerge(filter, param, evalMethod, invokeTimeout);
        }

        /// <summary>
        /// Runs the method against one object; T only shapes the delegate type, and the work is
        /// done by the private SingleObjectInvoke.
        /// </summary>
        public R SingleObjectInvoke<T, P, R>(CachedObjectId objectId, P param, Func<T, P, R> method, TimeSpan invokeTimeout)
        {
            return SingleObjectInvoke<P, R>(objectId, param, method, invokeTimeout);
        }

        public R SingleObjectInvoke<T, P, R>(CachedObjectId objectId, P param, Func<T, P, EvalArgs, R> method, TimeSpan invokeTimeout)
        {
            return SingleObjectInvoke<P, R>(objectId, param, method, invokeTimeout);
        }

        public void SingleObjectInvoke<T, P>(CachedObjectId objectId, P param, Action<T, P> method, TimeSpan invokeTimeout)
        {
            SingleObjectInvoke<P>(objectId, param, method, invokeTimeout);
        }

        public void SingleObjectInvoke<T, P>(CachedObjectId objectId, P param, Action<T, P, EvalArgs> method, TimeSpan invokeTimeout)
        {
            SingleObjectInvoke<P>(objectId, param, method, invokeTimeout);
        }

        /// <summary>
        /// Checks the three callbacks and the parameter, loads or extends the automatic grid with
        /// them, then invokes with their method list indexes and merges the results.
        /// </summary>
        private R InvokeForEach<P, R>(IFilter filter, DistributedParallelOptions options, 
            P param, Delegate localInitMethod,
            Delegate evalMethod, Delegate mergeMethod)
        {
            // Checking comes before the grid is loaded, so dependency checks run against the grid
            // as it was before this call.
            CheckArgs(filter, param, localInitMethod, evalMethod, mergeMethod, options.Timeout);

            // Makes sure the grid holds all three callbacks before their indexes are sent.
            StartInvocationGrid(localInitMethod, evalMethod, mergeMethod);
            // The lambda runs inside Invoke after the semaphore is taken and the parameter is
            // stored; the method list count goes along as its version.
            return Invoke<P, R>(param, options.Timeout,
                paramHolder => ApplicationNamespace.InvokeMethod(filter, EffectiveInvocationGridId, paramHolder,
                    GetIndexFor(localInitMethod), GetIndexFor(evalMethod), GetIndexFor(mergeMethod), GetMethodListVersion(), options.Timeout));
        }

        /// <summary>
        /// Like InvokeForEach without local init: checks, loads the auto grid, then runs the
        /// namespace's filter invocation.
        /// </summary>
        private R InvokePmiFilter<P, R>(IFilter filter, P param, Delegate evalMethod, Delegate mergeMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(filter, param, evalMethod, mergeMethod, invokeTimeout);

            StartInvocationGrid(evalMethod, mergeMethod);
            return Invoke<P, R>(param, invokeTimeout,
                paramHolder => ApplicationNamespace.InvokePmiFilter(filter, EffectiveInvocationGridId, paramHolder,
                    GetIndexFor(evalMethod), GetIndexFor(mergeMethod), GetMethodListVersion(), invokeTimeout));
        }

        /// <summary>
        /// Unlike InvokeForEach and InvokePmiFilter this does not load an automatic grid; it uses
        /// whatever grid is set.
        /// </summary>
        private R InvokeWithMerge<P, R>(IFilter filter, P param, Delegate evalMethod, Delegate mergeMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(filter, param, evalMethod, mergeMethod, invokeTimeout);

            return Invoke<P, R>(param, invokeTimeout,
                paramHolder => ApplicationNamespace.InvokeMethod(filter, EffectiveInvocationGridId, paramHolder,
                    GetIndexFor(evalMethod), GetIndexFor(mergeMethod), GetMethodListVersion(), invokeTimeout));
        }

        /// <summary>
        /// Sends index 0 for the missing merge method, since GetIndexFor maps null to 0.
        /// </summary>
        private void InvokeWithoutMerge<P>(IFilter filter, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(filter, param, evalMethod, invokeTimeout);

            // Uses the void Invoke, which checks failures but reads no result object.
            Invoke<P>(param, invokeTimeout,
                paramHolder => ApplicationNamespace.InvokeMethod(filter, EffectiveInvocationGridId, paramHolder,
                    GetIndexFor(evalMethod), GetIndexFor(null /* merge */), GetMethodListVersion(), invokeTimeout));
        }

        /// <summary>
        /// Throttles through InvocationSemaphore, runs the server call, turns any failures into
        /// MethodInvocationException, then reads the merged result object from the grid and
        /// deserializes it as R.
        /// </summary>
        private R Invoke<P, R>(P param, TimeSpan invokeTimeout, Func<InvokeParamHolder, MethodInvocationResult> invokeAction)
        {
            // Tracks whether Wait succeeded so finally releases only a slot that was actually
            // taken.
            var invokeSemaphoreAcquired = false;
            try
            {
                // Before we publish callbacks or marshal params, we ensure that the NamedCache's InvocationGridsSemaphore has enough "credit"
                // to invoke the operation.   Otherwise, we may needlessly load up method id's to InvocationGrid servers if we can't
                // invoke it because of other invocations in progress.
                // This consumption of credit is released regardless of success of Invoke operation because the SYDAVAN side
                // won't cache the additional IG's unless a successful Invoke.
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                // Wait returns the timeout remaining after waiting, and that smaller value is used
                // for the rest of the call.
                invokeSemaphoreAcquired = true;

                // The result is disposed when this block ends, after its keys have been read.
                using (var result = GetParallelMethodInvokeResult(param, invokeTimeout, invokeAction))
                {
                    // Throws from inside ProcessMethodInvocationException, so the code below only
                    // sees successful runs.
                    if (result.FailureCount > 0)
                    {
                        ProcessMethodInvocationException(result, invokeTimeout);
                    }

                    // With no failures a result key is expected; a null key is reported in the
                    // same shape as user failures, with the exception list in Data.
                    if (result.ResultKey.IsNullKey)
                    {
                        // This should not happen if there are no exceptions.
                        var notFoundException =
                            new ObjectNotFoundException("Invoke", result.ResultKey.ToString(), StringResources.ERR_NoPmiResults);
                        var mieException = new MethodInvocationException(StringResources.ERR_NoPmiResults, notFoundException);
                        mieException.Data["MethodInvocationExceptions"] = new Exception[] { notFoundException };
                        throw mieException;
                    }

                    // Read once so the result is read with the same serializers this call
                    // published.
                    var callbackHolder = SerializationCallbacks;
                    using (
                        var resultAccessor = new InvokeObjectAccessor(result.ResultKey, invokeTimeout,
                            callbackHolder, callbackHolder))
                    {
                        bool wasFound;
                        // The true flag is passed to GetExistingObject; wasFound is not checked,
                        // so a missing result comes back as whatever that call returns.
                        return resultAccessor.GetExistingObject<R>(true, out wasFound);
                    }
                }
            }
            finally
            {
                // The slot is returned whether the call succeeded or threw.
                if (invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Same throttling and failure handling as the result-returning Invoke, without reading a
        /// result object.
        /// </summary>
        private void Invoke<P>(P param, TimeSpan invokeTimeout, Func<InvokeParamHolder, MethodInvocationResult> invokeAction)
        {
            var invokeSemaphoreAcquired = false;
            try
            {
                // Before we publish callbacks or marshal params, we ensure that the NamedCache's InvocationGridsSemaphore has enough "credit"
                // to invoke the operation.   Otherwise, we may needlessly load up method id's to InvocationGrid servers if we can't
                // invoke it because of other invocations in progress.
                // This consumption of credit is released regardless of success of Invoke operation because the SYDAVAN side
                // won't cache the additional IG's unless a successful Invoke.
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                invokeSemaphoreAcquired = true;

                using (var result = GetParallelMethodInvokeResult(param, invokeTimeout, invokeAction))
                {
                    if (result.FailureCount > 0)
                    {
                        ProcessMethodInvocationException(result, invokeTimeout);
                    }
                }
            }
            finally
            {
                if(invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Publishes serializers if they changed, wraps the parameter, and when the parameter must
        /// travel as its own object stores it in the grid for the duration of the server call.
        /// </summary>
        private MethodInvocationResult GetParallelMethodInvokeResult<P>(P param, TimeSpan invokeTimeout, Func<InvokeParamHolder, MethodInvocationResult> invokeAction)
        {
            // Work at removing callbacks is done as a garbage collection operation on the SYDAVAN side because multiple
            // operation might be using the same callbacks, and operations might be overlapping.
            // We only publish to the SYDAVAN when our serialization callbacks change, and at that time publish an updated
            // set of callbacks to the SYDAVAN side.
            var callbackHolder = SerializationCallbacks;
            // Does nothing unless SetCustomSerialization has run since the last publish.
            PublishCustomSerializationMethods(_appId, callbackHolder);

            // SerializeInvokeParam uses the custom serializers or the accessor default, the same
            // pair the servers receive.
            var paramHolder = new InvokeParamHolder(param, SerializeInvokeParam);
            // A parameter held in a param object is stored in the grid while the invocation runs,
            // so the servers can read it.
            if (paramHolder.ParamLocation == InvokeParamLocation.ParamObject)
            {
                // As we grow the InvokeParamHolder strategy to have more forms than just a single byte array (the
                // InvokeParamHolder.InvokeBytes), we will have to fully serialize the paramHolder instead of checking
                // that it has a ParamObject.
                using (var paramAccessor = new InvokeParamObjectAccessor(paramHolder, true, invokeTimeout, callbackHolder, callbackHolder))
                {
                    paramAccessor.Create();
                    return invokeAction(paramHolder);
                }
            }

            // Parameters not held as a separate object travel in the call itself.
            return invokeAction(paramHolder);
        }

        /// <summary>
        /// Single-object invocation under the semaphore; the streamed result is deserialized as R,
        /// and server sentinels or a null stream become default(R).
        /// </summary>
        private R SingleObjectInvoke<P, R>(CachedObjectId objectId, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            var invokeSemaphoreAcquired = false;
            try
            {
                // Before we publish callbacks or marshal params, we ensure that the NamedCache's InvocationGridsSemaphore has enough "credit"
                // to invoke the operation.   Otherwise, we may needlessly load up method id's to InvocationGrid servers if we can't
                // invoke it because of other invocations in progress.
                // This consumption of credit is released regardless of success of Invoke operation because the SYDAVAN side
                // won't cache the additional IG's unless a successful Invoke.
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                invokeSemaphoreAcquired = true;

                using (var result = GetSingleObjectInvokeResult(objectId, param, evalMethod, invokeTimeout))
                {
                    if (result.FailureCount > 0)
                    {
                        ProcessMethodInvocationException(result, invokeTimeout);
                    }
                    // Read before the result is disposed, since the stream belongs to it.
                    return Deserialize<R>(result.StreamedResult);
                }
            }
            finally
            {
                if (invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Same as the result-returning form, ignoring any returned stream.
        /// </summary>
        private void SingleObjectInvoke<P>(CachedObjectId objectId, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            var invokeSemaphoreAcquired = false;
            try
            {
                // Before we publish callbacks or marshal params, we ensure that the NamedCache's InvocationGridsSemaphore has enough "credit"
                // to invoke the operation.   Otherwise, we may needlessly load up method id's to InvocationGrid servers if we can't
                // invoke it because of other invocations in progress.
                // This consumption of credit is released regardless of success of Invoke operation because the SYDAVAN side
                // won't cache the additional IG's unless a successful Invoke.
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                invokeSemaphoreAcquired = true;

                using (var result = GetSingleObjectInvokeResult(objectId, param, evalMethod, invokeTimeout))
                {
                    if (result.FailureCount > 0)
                    {
                        ProcessMethodInvocationException(result, invokeTimeout);
                    }
                }
            }
            finally
            {
                if (invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Checks the id, method and parameter, publishes serializers, and invokes the method on
        /// the one object by its key under the current grid id.
        /// </summary>
        private MethodInvocationResult GetSingleObjectInvokeResult<P>(CachedObjectId objectId, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(objectId, param, evalMethod, invokeTimeout);
            // Work at removing callbacks is done as a garbage collection operation on the SYDAVAN side because multiple
            // operation might be using the same callbacks, and operations might be overlapping.
            // We only publish to the SYDAVAN when our serialization callbacks change, and at that time publish an updated
            // set of callbacks to the SYDAVAN side.
            var callbackHolder = SerializationCallbacks;
            PublishCustomSerializationMethods(_appId, callbackHolder);

            // The explicit ParamSerializer delegate is equivalent to passing the method group as
            // GetParallelMethodInvokeResult does.
            var paramHolder = new InvokeParamHolder(param, new InvokeParamHolder.ParamSerializer(SerializeInvokeParam));
            // Unlike the filter calls, no merge index is sent, since only one object is processed.
            return ApplicationNamespace.InvokeMethod(objectId.Key, EffectiveInvocationGridId,
                paramHolder, GetIndexFor(evalMethod), GetMethodListVersion(), invokeTimeout);
        }

        /// <summary>
        /// Adapter giving InvokeParamHolder the cache's current serializer.
        /// </summary>
        private void SerializeInvokeParam(Stream stream, object obj)
        {
            CurrentSerialization.Serializer(stream, obj);
        }

        /// <summary>
        /// MemoryStream.GetBuffer returns the whole internal buffer, which may be longer than the
        /// data, so callers must use length rather than the array length.
        /// </summary>
        private byte[] Serialize(object param, out int length)
        {
            var stream = new MemoryStream();
            CurrentSerialization.Serializer(stream, param);
            length = (int)stream.Length;
            return stream.GetBuffer();
        }

        /// <summary>
        /// Null stream, null result and the two server sentinel types all become default(R); other
        /// results are cast to R and throw InvalidCastException on a type mismatch.
        /// </summary>
        private R Deserialize<R>(Stream stream)
        {
            if (stream == null)
                return default(R);

            var result = CurrentSerialization.Deserializer(stream);
            if (result == null)
                return default(R);
            if (result.GetType() == typeof (SydavanPseudoObject))
                return default(R);
            if (result.GetType() == typeof (SydavanNull))
                return default(R);
            return (R)result;
        }

        /// <summary>
        /// Runs an invocation once in the special InvokeOnce namespace and reports counts, the
        /// exception list and the result together instead of throwing for server failures.
        /// </summary>
        internal InvokeOnceResult<R> InvokeOnce<T, P, R>(InvocationGrid ig, P param, Func<T, P, R> evalMethod,
            Func<R, R, R> mergeMethod, TimeSpan invokeTimeout)
        {
            var invokeSemaphoreAcquired = false;
            try
            {
                // Before we publish callbacks or marshal params, we ensure that the NamedCache's InvocationGridsSemaphore has enough "credit"
                // to invoke the operation.   Otherwise, we may needlessly load up method id's to InvocationGrid servers if we can't
                // invoke it because of other invocations in progress.
                // This consumption of credit is released regardless of success of Invoke operation because the SYDAVAN side
                // won't cache the additional IG's unless a successful Invoke.
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                invokeSemaphoreAcquired = true;

                using (var result = GetInvokeOnceResult(ig, param, evalMethod, mergeMethod, invokeTimeout))
                {
                    MethodInvocationException mieException = null;
                    R invokeResult = default(R);

                    // Failures are caught here and packed into the result; no result object is
                    // read in that case.
                    if (result.FailureCount > 0)
                    {
                        try
                        {
                            ProcessMethodInvocationException(result, invokeTimeout);
                        }
                        catch (MethodInvocationException mie)
                        {
                            // Kept so InvokeOnceResult can pull the exception list out of its
                            // Data.
                            mieException = mie;
                            // Look at the exception list and produce an InvokeOnceResult.
                        }
                    }
                    else
                    {
                        // Only with no failures is the merged result read from the grid.
                        var callbackHolder = SerializationCallbacks;
                        using (
                            var resultAccessor = new InvokeObjectAccessor(result.ResultKey, invokeTimeout,
                                callbackHolder, callbackHolder))
                        {
                            bool wasFound;
                            invokeResult = resultAccessor.GetExistingObject<R>(true, out wasFound);
                        }
                    }

                    // Result stays default(R) when failures occurred.
                    return new InvokeOnceResult<R>(result, mieException, invokeResult);
                }
            }
            finally
            {
                if (invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Only valid for the InvokeOnce namespace; checks callbacks and parameter, publishes
        /// serializers, stores the parameter in the grid and calls InvokeOnce.
        /// </summary>
        private MethodInvocationResult GetInvokeOnceResult<P>(InvocationGrid ig, P param, Delegate evalMethod, Delegate mergeMethod, TimeSpan invokeTimeout)
        {
            // A reference check: only the single shared InvokeOnce namespace instance qualifies.
            if (!ReferenceEquals(ApplicationNamespace, Sydavan.Client.ApplicationNamespace.InvokeOnceNamespace))
                throw new NotSupportedException("InvokeOnce only supported in InvokeOnce namespace");

            // For now, if there are dependencies, they must all be included on the client in the InvocationGrid.
            CheckArgs(param, evalMethod, mergeMethod);

            // Work at removing callbacks is done as a garbage collection operation on the SYDAVAN side because multiple
            // operation might be using the same callbacks, and operations might be overlapping.
            // We only publish to the SYDAVAN when our serialization callbacks change, and at that time publish an updated
            // set of callbacks to the SYDAVAN side.
            var callbackHolder = SerializationCallbacks;
            PublishCustomSerializationMethods(_appId, callbackHolder);

            // No serializer is given, and the parameter is written below through the accessor.
            var paramHolder = new InvokeParamHolder(param, null);
            using (var paramAccessor = new InvokeParamObjectAccessor(paramHolder, true, invokeTimeout, callbackHolder, callbackHolder))
            {
                // The parameter object must exist in the grid before the call, and the accessor
                // removes it when disposed after the call returns.
                paramAccessor.Create(param);
                // A null grid is sent as id 0.
                return ApplicationNamespace.InvokeOnce((uint)(ig == null ? 0 : ig.GridId), paramHolder, GetIndexFor(evalMethod), GetIndexFor(mergeMethod), GetMethodListVersion(), invokeTimeout);
            }
        }

        /// <summary>
        /// Snapshot of an InvokeOnce run: success and failure counts, the server exception list
        /// when there were failures, and the merged result otherwise.
        /// </summary>
        internal class InvokeOnceResult<R>
        {
            internal InvokeOnceResult(MethodInvocationResult result, MethodInvocationException mie, R invokeResult)
            {
                FailureCount = result.FailureCount;
                SuccessCount = result.SuccessCount;
                if (mie == null)
                {
                    ExceptionList = null;
                }
                else
                {
                    // The list attached by ProcessMethodInvocationException under this Data key.
                    ExceptionList = (ExceptionList) mie.Data["MethodInvocationExceptions"];
                }
                Result = invokeResult;
            }

            public uint FailureCount { get; private set; }
            public uint SuccessCount { get; private set; }
            public ExceptionList ExceptionList { get; private set; }
            public R Result { get; private set; }
        }

        /// <summary>
        /// Returns the InvocationGridId to pass to server-side API's, or 0 if there is no InvocationGrid.
        /// </summary>
        private uint EffectiveInvocationGridId
        {
            // 0 tells the server that no grid is in use.
            get
            {
                var ig = InvocationGrid;
                if (ig != null)
                {
                    return (uint)ig.GridId;
                }

                return 0;
            }
        }

        /// <summary>
        /// Reads the exception list the servers stored under the result's exception key and always
        /// throws a MethodInvocationException built from it.
        /// </summary>
        private void ProcessMethodInvocationException(
            MethodInvocationResult result,
            TimeSpan invokeTimeout)
        {
            var callbackHolder = SerializationCallbacks;
            using (var resultAccessor = new InvokeObjectAccessor(result.ExceptionsListKey, invokeTimeout, callbackHolder, callbackHolder))
            {
                // GetOrCreateObject yields an empty list when none was stored, which is handled as
                // count 0.
                var pmiExceptionList = resultAccessor.GetOrCreateObject<ExceptionList>(true);

                MethodInvocationException mie;
                // 0 exceptions means an internal failure message; 1 uses it as inner exception; n
                // reports the count with the first as inner.
                switch (pmiExceptionList.Count)
                {
                    case 0:
                        mie = new MethodInvocationException(StringResources.ERR_InternalPmiException);
                        break;
                    case 1:
                        mie = new MethodInvocationException(StringResources.ERR_UserPmiException, pmiExceptionList[0]);
                        break;
                    default:
                        mie = new MethodInvocationException(string.Format(StringResources.ERR_UserPmiExceptions, pmiExceptionList.Count), pmiExceptionList[0]);
                        break;
                }
                // The full list goes in Data so callers and InvokeOnce can read every server
                // exception.
                mie.Data["MethodInvocationExceptions"] = pmiExceptionList;
                throw mie;
            }
        }

        /// <summary>
        /// Adds a required local-init check to the merge, eval and parameter checks below.
        /// </summary>
        private void CheckArgs<P>(IFilter filter, P param, Delegate localInitMethod, Delegate evalMethod, Delegate mergeMethod, TimeSpan invokeTimeout)
        {
            if (localInitMethod == null)
                throw new ArgumentNullException("localInitMethod");
            CheckDependency(localInitMethod, "localInitMethod");

            CheckArgs(filter, param, evalMethod, mergeMethod, invokeTimeout);
        }

        /// <summary>
        /// The filter and timeout are accepted but not checked here.
        /// </summary>
        private void CheckArgs<P>(IFilter filter, P param, Delegate evalMethod, Delegate mergeMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(param, evalMethod, mergeMethod);
        }

        private void CheckArgs<P>(IFilter filter, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            CheckArgs(param, evalMethod);
        }

        /// <summary>
        /// Single-object form: the id must be non-null before the eval and parameter checks.
        /// </summary>
        private void CheckArgs<P>(CachedObjectId objectId, P param, Delegate evalMethod, TimeSpan invokeTimeout)
        {
            if (objectId == null)
                throw new ArgumentNullException("objectId");
            CheckArgs(param, evalMethod);
        }

        /// <summary>
        /// Merge method required and checked against the grid, then the eval and parameter checks.
        /// </summary>
        private void CheckArgs<P>(P param, Delegate evalMethod, Delegate mergeMethod)
        {
            if (mergeMethod == null)
                throw new ArgumentNullException("mergeMethod");
            CheckDependency(mergeMethod, "mergeMethod");
            CheckArgs(param, evalMethod);
        }

        /// <summary>
        /// Eval method required and checked against the grid, then the parameter.
        /// </summary>
        private void CheckArgs<P>(P param, Delegate evalMethod)
        {
            if (evalMethod == null)
                throw new ArgumentNullException("evalMethod");
            CheckDependency(evalMethod, "evalMethod");
            CheckParam(param);
        }

        /// <summary>
        /// A null parameter is allowed; a non-null one must be of a type marked serializable and
        /// present in the grid.
        /// </summary>
        private void CheckParam<P>(P param)
        {
            if (param != null)
            {
                // Type.IsSerializable checks the type's serializable flag, not whether
                // serialization will actually succeed.
                if (!param.GetType().IsSerializable)
                    throw new ArgumentException(StringResources.ERR_ParamNotSerializable, "param");
                CheckDependency(param, "param");
            }
        }

        // For now, all callbacks and parameter's Type exist in the
        // InvocationGrid.  For invoke once, however, we infer the
        // Type of param and don't need to provide it as a dependency.
        private void CheckDependency<T>(T dependency, string paramName)
        {
            // Null dependencies are skipped, so an optional callback passes.
            if (dependency == null)
                return;
            // InvokeOnce infers parameter types, so grid membership is not checked in that
            // namespace.
            if (ReferenceEquals(ApplicationNamespace, Sydavan.Client.ApplicationNamespace.InvokeOnceNamespace))
                return;

            InvocationGrid ig = InvocationGrid;
            // Only checked when a grid is set; with no grid every dependency passes, and
            // InvokeForEach loads the auto grid afterwards.
            if (ig != null && !ig.ContainsCodeDependency(dependency))
            {
                throw new ArgumentException(string.Format("Dependency not included in supplied InvocationGrid. Argument: \"{0}\", Type: {1}", paramName, dependency.GetType().FullName),
                    paramName);
            }
        }
        /// <summary>
        /// Version last sent to the servers; compared with _serializationVersion to skip
        /// republishing.
        /// </summary>
        private int _lastPublishedSerializationVersion;

        /// <summary>
        /// Publish the Cache's Serializers to the SYDAVAN.
        /// Does nothing if version hasn't changed since last invocation.

        ///   The purpose of this function is two-fold:
        /// (a) To ensure we don't continually republish callbacks with each method invocation
        /// when we use them for each invocation
        /// (b) To ensure callbacks get recycled on the server-side when the client ceases
        /// using them.
        /// That's why we key off sometimes giving null as callbacks to the SYDAVAN namespace.
        /// </summary>
        private void PublishCustomSerializationMethods(uint appId, SerializationCallbackHolder callbackHolder)
        {
            // Versions are read under lock(this) as SetCustomSerialization writes them, but
            // publishing runs outside the lock.
            int serializationVersion, lastPublishedSerializationVersion;
            lock (this)
            {
                serializationVersion = _serializationVersion;
                lastPublishedSerializationVersion = _lastPublishedSerializationVersion;
            }

            // Equal versions mean nothing changed, so most invocations return here.
            if (lastPublishedSerializationVersion >= serializationVersion)
                return;

            // A null holder tells the method list to drop this application's serializers so the
            // servers stop using them.
            var appMap = MethodListAccessor.GetCachedMap();
            if (callbackHolder == null)
            {
                appMap.RemoveCustomSerialization(appId);
            }
            else
            {
                appMap.SetCustomSerialization(appId, callbackHolder.Serializer, callbackHolder.Deserializer);
            }
            // Raises the recorded version only upward, so a slower thread publishing an older
            // version cannot lower it: with version 3 published, a late publish of 2 leaves it at
            // 3.
            lock (this)
            {
                if (_lastPublishedSerializationVersion < serializationVersion)
                {
                    _lastPublishedSerializationVersion = serializationVersion;
                }
            }
        }

        /// <summary>
        /// Index 0 stands for "no method"; others come from the process-wide cached method list.
        /// </summary>
        private static int GetIndexFor(Delegate method)
        {
            if (method == null)
                return 0;
            MethodList appMap = MethodListAccessor.GetCachedMap();
            return appMap.GetIndexFor(method);
        }

        /// <summary>
        /// The method list size is used as its version, so it changes whenever new methods are
        /// added.
        /// </summary>
        private static int GetMethodListVersion()
        {
            MethodList appMap = MethodListAccessor.GetCachedMap();
            return appMap.Count;
        }

        /// <summary>
        /// Turns the MethodInvocation reason on the shared event registration on or off; unchanged
        /// values are ignored.
        /// </summary>
        public bool EnableMethodInvocationEventHandling
        {
            get
            {
                return _enableMethodInvocationEventHandling;
            }
            set
            {
                // Only real changes touch the registration, so repeated true does not register
                // twice.
                if (_enableMethodInvocationEventHandling != value)
                {
                    lock (eventRegistrationsByAppId)
                    {
                        EventRegistration reg = (EventRegistration) eventRegistrationsByAppId[_appId];
                        if (reg == null)
                        {
                            reg = new EventRegistration(_appId, this);
                            eventRegistrationsByAppId[_appId] = reg;
                        }
                        if (value)
                        {
                            reg.Register(EventRegistrationReasons.MethodInvocation);
                        }
                        else
                        {
                            reg.Unregister(EventRegistrationReasons.MethodInvocation);
                        }
                        // Updated under the table lock after the registration change succeeds.
                        _enableMethodInvocationEventHandling = value;
                    }
                }
            }
        }

        /// <summary>
        /// Event handling must be on before the stream is created so posted events are delivered to
        /// it.
        /// </summary>
        public IObservable<Event> GetEventSource()
        {
            EnableMethodInvocationEventHandling = true;
            return InvokeCallback.RegisterForEventStreaming(this);
        }

        /// <summary>
        /// Posts to the current grid: an empty name and id 0 make GetInvokedEventResult use
        /// EffectiveInvocationGridId.
        /// </summary>
        public void PostEvent(CachedObjectId id, string eventInfo, byte[] payload, TimeSpan? invokeTimeout = null)
        {
            PostEventImpl(id, eventInfo, payload, string.Empty, 0, invokeTimeout);
        }

        /// <summary>
        /// Target grid by name; the name becomes an id in InvokeServerEvent.
        /// </summary>
        public void PostEvent(CachedObjectId id, string eventInfo, byte[] payload, string targetInvocationGridName, TimeSpan? invokeTimeout = null)
        {
            PostEventImpl(id, eventInfo, payload, targetInvocationGridName, 0, invokeTimeout);
        }

        /// <summary>
        /// Target grid by id, cast to uint; 0 falls back to the current grid.
        /// </summary>
        public void PostEvent(CachedObjectId id, string eventInfo, byte[] payload, int targetInvocationGridId, TimeSpan? invokeTimeout = null)
        {
            PostEventImpl(id, eventInfo, payload, string.Empty, (uint)targetInvocationGridId, invokeTimeout);
        }

        /// <summary>
        /// Packs eventInfo and payload into one byte array and posts it to the object's grid.
        /// Layout: 4-byte length of the UTF-8 text, the text, then the payload.
        /// </summary>
        private void PostEventImpl(CachedObjectId id, string eventInfo, byte[] payload, string targetInvocationGridName = null,
            uint targetInvocationGridId = 0, TimeSpan? invokeTimeout = null)
        {
            // No timeout given means zero, which Invoke treats as no limit.
            var timeout = invokeTimeout ?? TimeSpan.Zero;
            if (eventInfo == null)
                throw new ArgumentNullException("eventInfo");
            // No byte order mark, and invalid text such as a lone surrogate throws instead of
            // being replaced.
            UTF8Encoding enc = new UTF8Encoding(false, true);
            // Byte count, not character count: "ab" gives 2, and "é" gives 2.
            int eventInfoLength = enc.GetByteCount(eventInfo);
            // if we ever change this format, please update the comment in PostedEventSerializer.Parse.
            int length = eventInfoLength + 4;
            if (payload != null)
            {
                length += payload.Length;
            }
            byte[] serializedPayload = new byte[length];
            // BitConverter writes the length in the machine's byte order: for "ab" with a 3-byte
            // payload the array is 9 bytes, with the length in bytes 0–3, text in 4–5 and payload
            // in 6–8.
            Array.Copy(BitConverter.GetBytes(eventInfoLength), serializedPayload, 4);
            // Text starts right after the 4-byte length prefix.
            enc.GetBytes(eventInfo, 0, eventInfo.Length, serializedPayload, 4);
            if (payload != null)
            {
                // A null payload adds nothing, so the array ends after the text.
                Array.Copy(payload, 0, serializedPayload, 4 + eventInfoLength, payload.Length);
            }
            InvokeServerEvent(id, serializedPayload, timeout, targetInvocationGridName, targetInvocationGridId);
        }

        /// <summary>
        /// Throttles through the semaphore, converts a grid name to an id when no id is given,
        /// posts the event and throws MethodInvocationException on server failures.
        /// </summary>
        private void InvokeServerEvent(CachedObjectId objectId, byte[] param, TimeSpan invokeTimeout, string targetInvocationGridName, uint targetInvocationGridId)
        {
            var invokeSemaphoreAcquired = false;
            try
            {
                invokeTimeout = InvocationSemaphore.Wait(invokeTimeout);
                invokeSemaphoreAcquired = true;

                // An explicit id takes priority over a name.
                if (targetInvocationGridId == 0 && !String.IsNullOrEmpty(targetInvocationGridName))
                {
                    targetInvocationGridId = (uint)InvocationGridKeyHelper.GridNameToId(targetInvocationGridName);
                }

                using (var result = GetInvokedEventResult(objectId, targetInvocationGridId, param, invokeTimeout))
                {
                    if (result.FailureCount > 0)
                    {
                        ProcessMethodInvocationException(result, invokeTimeout);
                    }
                }
            }
            finally
            {
                if (invokeSemaphoreAcquired)
                    InvocationSemaphore.Release();
            }
        }

        /// <summary>
        /// Requires an id and payload; the event goes to the given grid or, for 0, to the current
        /// grid.
        /// </summary>
        private MethodInvocationResult GetInvokedEventResult(CachedObjectId objectId, uint gridId, byte[] param, TimeSpan invokeTimeout)
        {
            if (objectId == null)
                throw new ArgumentNullException("objectId");
            if (param == null)
                throw new ArgumentNullException("param");

            var paramHolder = new InvokeParamHolder(param, PostedEventSerializer.Serialize);
            // The posted-event serializer writes the packed bytes; no method index is sent, only
            // the method list version.
            return ApplicationNamespace.InvokeEvent(objectId.Key, gridId != 0 ? gridId : EffectiveInvocationGridId,
                paramHolder, GetMethodListVersion(), invokeTimeout);
        }
        #endregion

        /// <summary>
        /// We assume that no cacheserver in this cluster is serving another application using a custom DataAccessorFactory
        /// </summary>
        internal int DataAccessorFactoryTypeIndex
        {
            // Computed once per cache and cached; the setter is never used after that.
            get
            {
                if (_dataAccessorFactoryTypeIndex < 0)
                {
                    // Builds an accessor for a random key only to learn the accessor's runtime
                    // type, so subclasses overriding CreateDataAccessor get their own index.
                    var id = new CachedObjectId(ApplicationNamespace.CreateKey(Guid.NewGuid()));
                    var da = CreateDataAccessor(id);
                    // The factory maps the accessor type to the index that CreateKey stores in
                    // each key.
                    _dataAccessorFactoryTypeIndex = DataAccessor.DataAccessorFactory.GetTypeIndexFor(da.GetType());
                }
                return _dataAccessorFactoryTypeIndex;
            }
        }

        /// <summary>
        /// Lazily creates the current thread's table; each thread sees only its own.
        /// </summary>
        private static Hashtable LockedDAs
        {
            get
            {
                if (_lockedDAs == null)
                {
                    _lockedDAs = new Hashtable();
                }
                return _lockedDAs;
            }
        }

        internal ApplicationNamespace ApplicationNamespace
        {
            get { return _appNamespace; }
        }

        /// <summary>
        /// Returns this thread's locked accessor for the id if there is one, so lock state carries
        /// over between calls; otherwise makes a new one after checking the key's application id.
        /// </summary>
        private NamedCacheDataAccessor getDA(CachedObjectId id)
        {
            // Lookup by CachedObjectId, so its equality decides whether a lock is found.
            var da = (NamedCacheDataAccessor)LockedDAs[id];
            if (da == null)
            {
                // The id check is skipped for a locked accessor already found, since it was
                // created by this cache.
                if (id.AppId != _appId)
                    throw new ArgumentException(StringResources.ERR_AppIdNamedCacheMismatch, "id");
                da = CreateDataAccessor(id);
            }
            // Applied on every fetch so changing AllowClientCaching affects even a reused locked
            // accessor.
            da.AllowCaching = _allowClientCaching;
            return da;
        }

        /// <summary>
        /// Counts lost remote-store registrations per call: throws at the limit or when remote
        /// stores are off, otherwise re-registers the stores and sleeps before the caller retries.
        /// </summary>
        private void NoActiveRemoteStoreExceptionHandler(string methodName, ref int remoteStoreRegistrationAttempts, CachedObjectId id)
        {
            remoteStoreRegistrationAttempts++;
            // With the default limit of 20 the 20th failure throws; with remote stores off the
            // first one does.
            if (remoteStoreRegistrationAttempts >= _maxRemoteStoreRegistrationAttempts || !_enableRemoteStore)
            {
                throw new NoActiveRemoteStoreException(methodName, id.ToString(),
                    string.Format(StringResources.ERR_ObjLockedOnRetrieve, id.ToString()));
            }
            // Re-registers the same collection, then waits 500 ms by default.
            _appNamespace.SetRemoteStoreAccess(_remStores);
            Thread.Sleep(_remoteStoreRegistrationRetryInterval);
        }

        /// <summary>
        /// Override point for synchronous accessors; binds the current custom serializers.
        /// </summary>
        protected virtual NamedCacheDataAccessor CreateDataAccessor(CachedObjectId id)
        {
            return new NamedCacheDataAccessor(id, SerializationCallbacks);
        }

        protected SerializationCallbackHolder SerializationCallbacks
        {
            get { return _serializationCallbacks; }
        }

        /// <summary>
        /// The custom pair if set, otherwise the data accessor's default pair, computed once and
        /// shared by all caches.
        /// </summary>
        private SerializationCallbackHolder CurrentSerialization
        {
            get
            {
                if (_serializationCallbacks != null)
                    return _serializationCallbacks;
                if (_dataAccessorSerialization == null)
                {
                    // A throwaway accessor built only to capture its base Serialize and
                    // Deserialize methods.
                    var da = new NamedCacheDataAccessor(CreateKey(Guid.NewGuid()));
                    _dataAccessorSerialization = da.DefaultSerialization;
                }
                return _dataAccessorSerialization;
            }
        }

        /// <summary>
        /// Enumerating the cache yields values, each fetched from the server as it is reached.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Values.GetEnumerator();
        }

        /// <summary>
        /// Accessor used by the cache: computes indexed properties for each write, copies object
        /// versions to and from objects that hold one, applies custom serializers, and records
        /// locked accessors per thread on an aging list so a timer can drop entries locked too
        /// long.
        /// </summary>
        [Serializable]
        protected class NamedCacheDataAccessor : DataAccessor
        {
            /// <summary>
            /// Not serialized; rebuilt from the first object's type on next use.
            /// </summary>
            [NonSerialized]
            private IndexedPropertiesManager _propertiesManager;
            /// <summary>
            /// Key of this accessor's object; used as the LockedDAs key and removed by the aging
            /// timer.
            /// </summary>
            private CachedObjectId id;

            /// <summary>
            /// Doubly linked list with sentinel head and tail, ordered by LastUpdateTime because
            /// every insert stamps the time and goes to the tail; the oldest locked accessor sits
            /// right after Head.
            /// </summary>
            private class AgingList
            {
                public readonly AgingListEntry Head, Tail;

                public AgingList()
                {
                    // Sentinels carry no accessor, so their constructor does not add them to the
                    // list.
                    Head = new AgingListEntry(this, null);
                    Tail = new AgingListEntry(this, null);

			        Head.Next = Tail;
			        Tail.Previous = Head;
                }

                /// <summary>
                /// Moving to the tail restamps the entry, which is how a refreshed lock avoids
                /// expiry.
                /// </summary>
                public void MoveToTail(AgingListEntry entry)
                {
                    lock(this)
                    {
                        InsertBefore(entry, Tail);
                    }
                }

        			
                /// <summary>
                /// Locks the list and links the entry after the given one.
                /// </summary>
                public void InsertAfter(AgingListEntry entry, AgingListEntry insertAfter)
                { 
                    lock(this)
                    {
                        AddToList(entry, insertAfter, insertAfter.Next);
                    }
                }

                public void InsertBefore(AgingListEntry entry, AgingListEntry insertBefore)
                {
                    lock(this)
                    {
                        AddToList(entry, insertBefore.Previous, insertBefore);
                    }
                }

                /// <summary>
                /// Callers hold the list lock; unlinks the entry first so it is never on the list
                /// twice.
                /// </summary>
                private void AddToList(AgingListEntry entry, AgingListEntry insertAfter, AgingListEntry insertBefore)
                {
                    // A no-op for an entry not yet linked, since its links are null.
                    Remove(entry);
			        entry.Next = insertBefore;
			        entry.Previous = insertAfter;
			        insertAfter.Next = entry;
			        insertBefore.Previous = entry;
                    // Stamped at insertion, so only MoveToTail inserts keep the time order the
                    // expiry scan depends on.
                    entry.LastUpdateTime = DateTime.UtcNow;
                }

                /// <summary>
                /// Clears both links after unlinking, which marks the entry as not on the list.
                /// </summary>
                public void Remove(AgingListEntry entry)
                {
                    lock(this)
                    {
                        // Unlinked entries are ignored, so removing twice is harmless.
                        if (entry.Next == null || entry.Previous == null)
                        {
                            return;
                        }
                        var previous = entry.Previous;
                        var next = entry.Next;
                        previous.Next = next;
                        next.Previous = previous;
                        entry.Previous = null;
                        entry.Next = null;
                    }
                }
            }

            /// <summary>
            /// Node linking a locked accessor to the per-thread table holding it, so the timer
            /// thread can remove it from the right thread's table.
            /// </summary>
            private class AgingListEntry
            {
                public readonly NamedCacheDataAccessor DataAccessor;
                /// <summary>
                /// MinValue until first insert stamps the real time.
                /// </summary>
                public DateTime LastUpdateTime = DateTime.MinValue;

                /// <summary>
                /// The owning thread's LockedDAs table, needed because the timer runs on another
                /// thread and cannot reach a thread-static value.
                /// </summary>
                public Hashtable PerThreadHashtable;
                public AgingListEntry Next;
                public AgingListEntry Previous;

                public AgingListEntry(AgingList list, NamedCacheDataAccessor da)
                {
                    DataAccessor = da;
                    // Real entries go to the tail at once; sentinels, built with null, do not.
                    if(da != null)
                    {
                        list.MoveToTail(this);
                    }
                }
            }

            /// <summary>
            /// Shared with accessors made later for the same id on this thread, so OnUnlocked can
            /// remove the right entry.
            /// </summary>
            private NamedCacheDataAccessor.AgingListEntry agingListEntry;
            /// <summary>
            /// Ten minutes: both the timer period and how long a locked accessor may go unrefreshed
            /// before it is dropped from its thread's table.
            /// </summary>
            private static readonly TimeSpan GuaranteedLockExpirationTime = new TimeSpan(0, 10, 0);
            /// <summary>
            /// Static, so one list serves all caches and threads.
            /// </summary>
            private static readonly AgingList agingList = new AgingList();
            private SerializationCallbackHolder serializationCallbacks;
            /// <summary>
            /// Fires first after ten minutes and then every ten minutes, scanning for stale locked
            /// accessors.
            /// </summary>
            private static Timer timer = new Timer(RemoveExpiredLockedDAs, null, GuaranteedLockExpirationTime, GuaranteedLockExpirationTime);

            /// <summary>
            /// Async put: fills indexed properties from the object and, for version-checked puts,
            /// takes the expected version from the object, which must hold one; after the put the
            /// new version is written back.
            /// </summary>
            internal override async Task<AsyncPutResult> PutAsync(AsyncPutParams putParams, object obj, byte[] bytes, int offset,
                int count, CancellationToken cancellationToken = default)
            {
                //
                // Set properties collection
                //
                putParams.PropertyCollection = GetIndexedProperties(obj);

                //
                // Checks for Optimistic Concurrency
                //
                IOptimisticConcurrencyVersionHolder versionHolder = null;
                // Only version-checked puts require a version holder; other puts accept any
                // object.
                if ((putParams.PutOptions & PutOptions.UseSpecifiedVersion) == PutOptions.UseSpecifiedVersion)
                {
                    versionHolder = obj as IOptimisticConcurrencyVersionHolder;
                    if (versionHolder != null)
                    {
                        putParams.ObjectVersion = new ObjectVersion(versionHolder.OptimisticConcurrencyVersion.Version);
                    }
                    else
                    {
                        throw new ArgumentException(StringResources.ERR_MissingVersionHolderInterface);
                    }
                }

                // The base put writes the resulting version into putParams, read back below.
                var result = await base.PutAsync(putParams, obj, bytes, offset, count, cancellationToken).ConfigureAwait(false);
                if (versionHolder != null)
                {
                    // The object now holds the version the server assigned.
                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion((int) putParams.ObjectVersion);
                }

                return result;
            }

            /// <summary>
            /// Explicitly creates a new object in the cache.  Exists as a performance enhancement for creation of
            /// new objects.  This is a very uncommon method and should only be used when the application
            /// cannot or will not use general Put/Insert semantics.
            /// </summary>
            /// <param name="createInfo">Information describing the annotations to include with the object if it's created</param>
            /// <param name="cachedObject">The object to cache -- NamedCache checks for IOptimisticConcurrencyVersionHolder, and updates its version if necessary.</param>
            /// <param name="bytes">A byte array containing a pre-serialized representation of the object in the range of [offset, count)</param>
            /// <param name="offset">The starting point in the byte array where the pre-serialized object data begins</param>
            /// <param name="count">The number of bytes in the byte array containing the serialized format of the object</param>
            /// <param name="leaveLocked">Specify true to have the object lock be left intact when the create operation </param>
            public override void Create(
                CreateInfo createInfo,
                object cachedObject, byte[] bytes, int offset, int count,
                bool leaveLocked)
            {
                // Fails with ArgumentNullException for a null object, since properties come from
                // it.
                var propertyManager = GetIndexedProperties(cachedObject);
                // Create only, optionally leaving the new object locked for the caller.
                PutParams putParams = new PutParams
                {
                    CreateInfo = createInfo,
                    PropertyCollection = propertyManager,
                    PutOptions = leaveLocked ? PutOptions.AllowCreate | PutOptions.Lock : PutOptions.AllowCreate
                };

                // Hooks run around the base put, so the Created hook fires only after a successful
                // write.
                OnCreating();
                base.Put(putParams, cachedObject, bytes, offset, count);
                OnCreated();

                // Any object holding a version gets the newly assigned version.
                var versionHolder = cachedObject as IOptimisticConcurrencyVersionHolder;
                if (versionHolder != null)
                {

                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(putParams.ObjectVersion);
                }
            }

            /// <summary>
            /// Explicitly updates an existing object in the cache.  Exists as a performance enhancement for updates of
            /// existing objects.  This is a very uncommon method and should only be used when the application
            /// cannot or will not use general Put/Update semantics with the Object[,] versions of those methods.
            /// </summary>
            /// <param name="cachedObject">Specifies the object instance and implicitly, the Type, of the object being updated to the cache</param>
            /// <param name="bytes">A byte array containing a pre-serialized representation of the object in the range of [offset, count)</param>
            /// <param name="offset">The starting point in the byte array where the pre-serialized object data begins</param>
            /// <param name="count">The number of bytes in the byte array containing the serialized format of the object</param>
            /// <param name="unlock">Indicates whether to leave the object data locked or unlocked after the update operation</param>
            /// 
            public override void Update(
                object cachedObject, byte[] bytes, int offset, int count, bool unlock)
            {
                // Update only; a held lock is kept unless unlock is requested.
                PropertySpecCollection propertyManager = GetIndexedProperties(cachedObject);
                PutParams putParams = new PutParams();
                putParams.PropertyCollection = propertyManager;
                putParams.PutOptions = PutOptions.AllowUpdate;

                // NoRelease keeps this thread's lock through the write.
                if (IsLocked)
                {
                    putParams.PutOptions |= PutOptions.NoRelease;
                }
                // Unlock and ClearLockRefCount release the lock in the same write.
                if (IsLocked && unlock)
                {
                    putParams.PutOptions |= PutOptions.Unlock | PutOptions.ClearLockRefCount;
                }
                OnUpdating();
                base.Put(putParams, cachedObject, bytes, offset, count);
                OnUpdated();

                var versionHolder = cachedObject as IOptimisticConcurrencyVersionHolder;
                if (versionHolder != null)
                {

                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(putParams.ObjectVersion);
                }
            }

            /// <summary>
            /// Unifies all put operations, and hence provides the most fine grained control over insert, update, locking, creation, etc.
            /// There are cases that this method must be called directly to support, but for the most part, a number of other programming
            /// styles are available with less functionality tradeoff.
            /// </summary>
            /// <param name="putParams">A structure with all desired parameters for putting an object.</param>
            /// <param name="cachedObject">The object to cache -- NamedCache checks for IOptimisticConcurrencyVersionHolder, and updates its version if necessary.</param>
            /// <param name="bytes">A byte array containing a pre-serialized representation of the object in the range of [offset, count)</param>
            /// <param name="offset">The starting point in the byte array where the pre-serialized object data begins</param>
            /// <param name="count">The number of bytes in the byte array containing the serialized format of the object</param>
            /// <returns>A structure containing post-put information such as the version of the object after being put (and unlocked)</returns>
            public override PutResult Put(
                PutParams putParams,
                object cachedObject, byte[] bytes, int offset, int count)
            {
                //
                // Set properties collection
                //
                putParams.PropertyCollection = GetIndexedProperties(cachedObject);

                //
                // Checks for Optimistic Concurrency
                //
                IOptimisticConcurrencyVersionHolder versionHolder = null;
                // A version-checked put needs the object to hold its expected version; without one
                // it throws before writing.
                if ((putParams.PutOptions & PutOptions.UseSpecifiedVersion) == PutOptions.UseSpecifiedVersion)
                {
                    versionHolder = cachedObject as IOptimisticConcurrencyVersionHolder;
                    if (versionHolder != null)
                    {
                        // The version the caller read earlier; the server rejects the put if it no
                        // longer matches.
                        putParams.ObjectVersion = versionHolder.OptimisticConcurrencyVersion.Version;
                    }
                    else
                    {
                        throw new ArgumentException(StringResources.ERR_MissingVersionHolderInterface);
                    }
                }

                // The base put updates putParams.ObjectVersion, which is copied back below.
                var result = base.Put(putParams, cachedObject, bytes, offset, count);
                if (versionHolder != null)
                {
                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(putParams.ObjectVersion);
                }
                return result;
            }

            /// <summary>
            /// Reads with caching, locking when LockWhenReading is set; when the object need not
            /// exist metadata is requested too.
            /// </summary>
            public override object ReadObject(
                bool objectMustExist)
            {
                ReadResult readResult;
                // Caching is always asked for here, whatever the cache's AllowClientCaching value.
                var readOptions = ReadOptions.AllowCaching;
                if (LockWhenReading)
                {
                    readOptions |= ReadOptions.Lock;
                }
                // Only the Metadata flag is added when the object may be absent; how absence is
                // reported is left to the base read.
                if (!objectMustExist)
                {
					readOptions |= ReadOptions.Metadata;
				}
                var result = base.ReadObject(readOptions, out readResult);
                var versionHolder = result as IOptimisticConcurrencyVersionHolder;
                if (versionHolder != null)
                {

                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(readResult.ObjectVersion);
                }
                return result;
            }

           /// <summary>
           /// Same base read with caller flags, then copies the read version into a version-holding
           /// object.
           /// </summary>
           public override object ReadObject(
                ReadOptions readOptions,
                out ReadResult readResult)
            {
                var result = base.ReadObject(readOptions, out readResult);
                var versionHolder = result as IOptimisticConcurrencyVersionHolder;
                if (versionHolder != null)
                {
                    versionHolder.OptimisticConcurrencyVersion = new OptimisticConcurrencyVersion(readResult.ObjectVersion);
                }
                return result;
            }

            /// <summary>
            /// The manager is chosen by the first object's runtime type and reused for every later
            /// object on this accessor.
            /// </summary>
            private PropertySpecCollection GetIndexedProperties(object cachedObject)
            {
                if (cachedObject == null)
                {
                    throw new ArgumentNullException("cachedObject");
                }
                // Cached per accessor; the field is not serialized, so it is rebuilt after
                // deserialization.
                if (_propertiesManager == null)
                {
                    _propertiesManager = IndexedPropertiesManager.GetManager(cachedObject.GetType());
                }
                return _propertiesManager.GetIndexedProperties(cachedObject);
            }

            /// <summary>
            /// Used for bare server keys: fills in a missing type index, binds the owning cache's
            /// serializers and, if this thread already holds a lock on the id, inherits that
            /// accessor's caching setting and aging entry.
            /// </summary>
            protected NamedCacheDataAccessor(StateServerKey key) : base(AnnotateKey(key), false)
            {
                id = new CachedObjectId(Key);
                // The cache is found by key, so serializer changes made later through
                // SetCustomSerialization are not seen by this accessor.
                serializationCallbacks = CacheFactory.GetCache(key).SerializationCallbacks;
                // Sharing the aging entry lets this accessor's unlock remove the entry made when
                // the other accessor locked.
                var da = (NamedCacheDataAccessor)LockedDAs[id];
                if (da != null)
                {
                    AllowCaching = da.AllowCaching;
                    agingListEntry = da.agingListEntry;
                }
            }

            /// <summary>
            /// Type index 0 means unset; the owning cache's index is stored in the key so the
            /// factory picks this accessor type.
            /// </summary>
            private static StateServerKey AnnotateKey(StateServerKey key)
            {
                if (key.TypeIndex == 0)
                {
                    NamedCache cache = CacheFactory.GetCache(key);
                    key.TypeIndex = cache.DataAccessorFactoryTypeIndex;
                }
                return key;
            }

            /// <summary>
            /// No custom serializers: Serialize and Deserialize fall back to the base class, which
            /// CurrentSerialization relies on.
            /// </summary>
            public NamedCacheDataAccessor(CachedObjectId id) : base(id.Key, false)
            {
                this.id = id;
                this.serializationCallbacks = null;
            }

            /// <summary>
            /// The given holder is kept for this accessor's lifetime; null means base
            /// serialization.
            /// </summary>
            public NamedCacheDataAccessor(CachedObjectId id, SerializationCallbackHolder serializationCallbacks) : base(id.Key, false)
            {
                this.id = id;
                this.serializationCallbacks = serializationCallbacks;
            }

            /// <summary>
            /// Custom serializer if one is bound, otherwise the base behavior.
            /// </summary>
            protected override void Serialize(Stream stream, Object obj)
            {
                if (this.serializationCallbacks == null)
                {
                    base.Serialize(stream, obj);
                }
                else
                {
                    this.serializationCallbacks.Serializer(stream, obj);
                }
            }

            /// <summary>
            /// Mirror of Serialize: the custom deserializer if bound, otherwise the base.
            /// </summary>
            protected override Object Deserialize(Stream stream)
            {
                if (this.serializationCallbacks == null)
                {
                    return base.Deserialize(stream);
                }
                else
                {
                    return this.serializationCallbacks.Deserializer(stream);
                }
            }

            /// <summary>
            /// Returns the default serialization behavior of the base data accessor class.
            /// </summary>
            internal SerializationCallbackHolder DefaultSerialization
            {
                get
                {
                    // Wraps the base methods, bypassing any custom callbacks.
                    return new SerializationCallbackHolder(base.Serialize, base.Deserialize);
                }
            }

            /// <summary>
            /// On lock, registers this accessor in the thread's LockedDAs and on the aging list so
            /// getDA reuses it and the timer can expire it.
            /// </summary>
            protected override void OnLocked()
            {
                lock(agingList)
                {
                    // Later getDA calls on this thread return this accessor for the id.
                    LockedDAs[id] = this;
                    agingListEntry = new AgingListEntry(agingList, this);
                    // Remembers which thread's table holds it, for removal by the timer thread.
                    agingListEntry.PerThreadHashtable = LockedDAs;
                }
                base.OnLocked();
            }

            /// <summary>
            /// On unlock, removes the aging entry and the thread's table entry, so getDA builds
            /// fresh accessors again.
            /// </summary>
            protected override void OnUnlocked()
            {
                lock(agingList)
                {
                    agingList.Remove(agingListEntry);
                    agingListEntry = null;
                    LockedDAs.Remove(id);
                }
                base.OnUnlocked();
            }

            /// <summary>
            /// Refreshing the lock moves the entry to the tail and restamps it, postponing expiry.
            /// </summary>
            protected override void OnLockRefreshed()
            {
                agingList.MoveToTail(agingListEntry);
                base.OnLockRefreshed();
            }

            /// <summary>
            /// Timer callback: walks from the oldest entry, removing those older than ten minutes
            /// from their thread's table and the list, and stops at the first fresh one since the
            /// list is time ordered.
            /// </summary>
            private static void RemoveExpiredLockedDAs(Object ignored)
            {
                var currentTime = DateTime.UtcNow;
                lock(agingList)
                {
                    // Head is a sentinel, so the scan starts at the entry after it.
                    var entry = agingList.Head.Next;
                    while (entry != agingList.Tail)
                    {
                        // Example: an entry stamped 11 minutes ago is removed, one stamped 9
                        // minutes ago ends the scan.
                        if (currentTime - entry.LastUpdateTime > GuaranteedLockExpirationTime)
                        {
                            // Removes it from the owning thread's table, so that thread's getDA no
                            // longer returns this accessor.
                            entry.PerThreadHashtable.Remove(entry.DataAccessor.id);
                            NamedCacheDataAccessor.AgingListEntry curr = entry;
                            // Steps back before unlinking so the entry.Next below reaches the node
                            // after the removed one.
                            entry = curr.Previous;
                            agingList.Remove(curr);
                        }
                        else
                        {
                            // Every later entry is newer, so the scan stops here.
                            break;
                        }
                        entry = entry.Next;
                    }
                }
            }
        }

        /// <summary>
        /// Async accessor whose locks are held by ticket: the lock hooks do nothing, so it never
        /// enters LockedDAs or the aging list, and the ticket-less lock calls throw.
        /// </summary>
        protected class AsyncNamedCacheDataAccessor : NamedCacheDataAccessor
        {
            public AsyncNamedCacheDataAccessor(CachedObjectId id, SerializationCallbackHolder serializationCallbacks) : base(id, serializationCallbacks)
            {
            }

            /// <summary>
            /// Ticket locks are not tied to a thread, so nothing is recorded per thread.
            /// </summary>
            protected override void OnLocked()
            {
            }

            protected override void OnUnlocked()
            {
            }

            protected override void OnLockRefreshed()
            {
            }

            /// <summary>
            /// Releasing needs a ticket, so only ReleaseLockAsync may be used.
            /// </summary>
            public override void ReleaseLock()
            {
               throw new InvalidOperationException("LockTicket must be specified via DataAccessor.ReleaseLockAsync");
            }

            /// <summary>
            /// Locking must return a ticket, so only AcquireOrUpdateLockAsync may be used.
            /// </summary>
            public override StateServerResult AcquireOrUpdateLock(bool throwOnError)
            {
               throw new InvalidOperationException("LockTicket must be acquired via DataAccessor.AcquireOrUpdateLockAsync");
            }

            /// <summary>
            /// Disposal does not release a lock, since without a ticket none can be released.
            /// </summary>
            internal override void ReleaseLockFromDispose()
            {
            }

        }

        // Invoke \ InvokeForEach internals

        protected class SerializationCallbackHolder
        {

            /// <summary>
            /// Lets a holder be passed where a Serializer is expected; a null holder becomes a null
            /// delegate, as in the invoke accessors that take the holder twice.
            /// </summary>
            public static implicit operator Serializer(SerializationCallbackHolder holder)
            {
                return (holder == null) ? null : holder.Serializer;
            }

            public static implicit operator Deserializer(SerializationCallbackHolder holder)
            {
                return (holder == null) ? null : holder.Deserializer;
            }

            public SerializationCallbackHolder(Serializer serializer, Deserializer deserializer)
            {
                Serializer = serializer;
                Deserializer = deserializer;
            }

            /// <summary>
            /// Fixed at construction; SetCustomSerialization swaps the whole holder instead of
            /// changing these.
            /// </summary>
            public readonly Serializer Serializer;
            public readonly Deserializer Deserializer;
        }

        #region Support Enumerator/ICollection Members

        /// <summary>
        /// A simple enumerator and ICollection that produces the result of a query.
        /// </summary>
        private class QueryResultCollection : IEnumerable, IEnumerator, ICollection
        {
            /// <summary>
            /// Each instance keeps its own enumerator over the source, so it acts as its own
            /// enumerator.
            /// </summary>
            public QueryResultCollection(ICollection source)
            {
                _source = source;
                _sourceEnumerator = source.GetEnumerator();
            }

            /// <summary>
            /// Returns a new instance, so separate enumerations do not share a position.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return new QueryResultCollection(_source);
            }

            public object Current
            {
                get
                {
                    // null marks "before start" or "after end", since every real item is a new
                    // CachedObjectId.
                    if (_current == null)
                    {
                        throw new InvalidOperationException(StringResources.ERR_NoCurrentEnumPosition);
                    }
                    return _current;
                }
            }

            public bool MoveNext()
            {
                if (_sourceEnumerator.MoveNext())
                {
                    // Each server key is wrapped in a new CachedObjectId as enumeration reaches
                    // it.
                    _current = new CachedObjectId((StateServerKey) _sourceEnumerator.Current);
                    return true;
                }
                else
                {
                    _current = null;
                    return false;
                }
            }

            public void Reset()
            {
                _current = null;
                _sourceEnumerator.Reset();
            }

            public void CopyTo(Array array, int index)
            {
                if (array == null)
                {
                    throw new ArgumentNullException("array");
                }
                if (array.Rank != 1)
                {
                    throw new ArgumentException(StringResources.ERR_MultiDimensionalArray);
                }
                // Uses the source count, so the array needs room for all keys from index on.
                int arrayCount = this._source.Count;
                // Example: index 2 with 3 keys needs length of at least 5; length 4 throws.
                if ((index < 0) || (index + arrayCount > array.Length))
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                IEnumerator e = GetEnumerator();
                for (int i = index; i < arrayCount + index; i++)
                {
                    if (!e.MoveNext())
                    {
                        break;
                    }
                    array.SetValue(e.Current, i);
                }
            }

            public int Count
            {
                get
                {
                    return _source.Count;
                }
            }

            public bool IsSynchronized
            {
                get
                {
                    return false;
                }
            }

            public object SyncRoot
            {
                get
                {
                    return _source.SyncRoot;
                }
            }

            private ICollection _source;
            private IEnumerator _sourceEnumerator;
            private CachedObjectId _current;
        }

        /// <summary>
        /// An enumerator and ICollection that wraps the set of values in the cache.
        /// </summary>
        private class ValuesCollection : IEnumerable, IEnumerator, ICollection
        {
            /// <summary>
            /// Wraps a key collection, usually Keys; values are fetched only as MoveNext reaches
            /// each key.
            /// </summary>
            public ValuesCollection(NamedCache cache, ICollection source)
            {
                _cache = cache;
                _source = source;
                _sourceEnumerator = source.GetEnumerator();
                _current = null;
                _currentEnumPositionValid = false;
            }

            public IEnumerator GetEnumerator()
            {
                return new ValuesCollection(_cache, _source);
            }

            public object Current
            {
                get
                {
                    // A separate flag is needed because a value may legitimately be null when its
                    // object was removed between key and value reads.
                    if (!_currentEnumPositionValid)
                    {
                        throw new InvalidOperationException(StringResources.ERR_NoCurrentEnumPosition);
                    }
                    return _current;
                }
            }

            public bool MoveNext()
            {
                if (_sourceEnumerator.MoveNext())
                {
                    CachedObjectId key = (CachedObjectId)_sourceEnumerator.Current;
                    // Reads without locking; a missing object gives null instead of stopping the
                    // enumeration.
                    _current = _cache.Retrieve(key, false);
                    _currentEnumPositionValid = true;
                    return true;
                }
                else
                {
                    _current = null;
                    _currentEnumPositionValid = false;
                    return false;
                }
            }

            public void Reset()
            {
                _sourceEnumerator.Reset();
                _current = null;
                _currentEnumPositionValid = false;
            }

            public void CopyTo(Array array, int index)
            {
                if (array == null)
                {
                    throw new ArgumentNullException("array");
                }
                if (array.Rank != 1)
                {
                    throw new ArgumentException(StringResources.ERR_MultiDimensionalArray);
                }
                int arrayCount = this._source.Count;
                // Same bounds rule as the key collection: index plus key count must fit in the
                // array.
                if ((index < 0) || (index + arrayCount > array.Length))
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                IEnumerator e = GetEnumerator();
                for (int i = index; i < (index + arrayCount); i++)
                {
                    if (!e.MoveNext())
                    {
                        break;
                    }
                    array.SetValue(e.Current, i);
                }
            }

            public int Count
            {
                get
                {
                    return _source.Count;
                }
            }

            public bool IsSynchronized
            {
                get
                {
                    return false;
                }
            }

            public object SyncRoot
            {
                get
                {
                    return _source.SyncRoot;
                }
            }

            /// <summary>
            /// The cache used to read each value as enumeration advances.
            /// </summary>
            private NamedCache _cache;
            private ICollection _source;
            private IEnumerator _sourceEnumerator;
            private object _current;
            private bool _currentEnumPositionValid;
        }
        #endregion
    }
}
