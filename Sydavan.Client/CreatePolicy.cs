/*
 * Holds the creation settings for cached objects (timeout and its type, preemption priority,
 * dependency keys, replication, remote access, coherency and backing-store behaviour) and turns
 * them into a CreateInfo for one application namespace. Each public constructor first calls
 * Initialize, which copies defaults from a CacheConfig: the named cache's entry when the internal
 * string constructor finds one, otherwise CacheConfig.Instance. It then overrides chosen values
 * through the property setters, so the range and key checks apply to configured values as well as
 * caller values. Clone goes through the protected copy constructor. GenerateCreateInfo copies the
 * scalar settings, resolves each dependency to a StateServerKey and maps the coherency policy
 * object to a GeoServerCoherencyPolicy value and interval.
 */
using System;
using System.Configuration;

using Sydavan;
using Sydavan.Client.Config;

namespace Sydavan.Client
{
    /// <summary>
    /// Creation settings for cached objects. Initialize fills every field from configuration first,
    /// and constructor arguments then override selected values.
    /// </summary>
    [Serializable]
    public class CreatePolicy
    {
        #region Private members
        /// <summary>
        /// Zero is only the field default; every constructor assigns Timeout, through Initialize or
        /// the copy constructor, before returning.
        /// </summary>
        private System.TimeSpan _timeout = System.TimeSpan.Zero;

        /// <summary>
        /// Initialize sets these two flags from TimeoutType: AbsoluteFromCreate gives true/false,
        /// RelativeOnRead gives false/true, and any other value gives false/false.
        /// </summary>
        private bool _isAbsoluteTimeout;
        private bool _isAbsoluteTimeoutOnRead;
        /// <summary>
        /// Replaced by the configured priority in Initialize, or by the source's priority in the
        /// copy constructor.
        /// </summary>
        private ObjectPreemptionPriority _preemptionPriority = ObjectPreemptionPriority.Default;
        //
        // Can only be double[], string[], long[], or int[]
        private object[] _dependencies;
        /// <summary>
        /// The true defaults here and for remote access are overwritten by Initialize from
        /// configuration.
        /// </summary>
        private bool _allowReplication = true;
        /// <summary>
        /// Holds the enum's default value until Initialize copies the configured backing-store
        /// mode.
        /// </summary>
        private BackingStoreAsyncPolicy _backingStoreMode;
        /// <summary>
        /// Initialized from the static field. That works only because the instance field
        /// initializer runs after the static initializers, so the value here is 240 seconds.
        /// </summary>
        private TimeSpan _backingStoreInterval = _defaultBackingStoreInterval;
        private bool _allowRemoteAccess = true;
        /// <summary>
        /// Initialize replaces this with either a NotifyCoherencyPolicy or a polling policy using
        /// the configured interval; callers may also set it to null.
        /// </summary>
        private ICoherencyPolicy _coherencyPolicy = new PollingCoherencyPolicy(_defaultCoherencyInterval);
        /// <summary>
        /// Internal list of remote store names, filled from the configuration's RemoteStores and
        /// carried over by the copy constructor.
        /// </summary>
        private string _remoteStoreNames;

        private static TimeSpan _defaultBackingStoreInterval = TimeSpan.FromSeconds(240);
        /// <summary>
        /// Also used by GenerateCreateInfo as the interval sent for the notify policy and for a
        /// null policy.
        /// </summary>
        private static TimeSpan _defaultCoherencyInterval = TimeSpan.FromSeconds(240);
        /// <summary>
        /// 4194303 seconds is just over 48.5 days; Timeout and BackingStoreInterval above this
        /// throw.
        /// </summary>
        internal static TimeSpan _maxTimeoutInterval = TimeSpan.FromSeconds(4194303);
        /// <summary>
        /// Lower bound for BackingStoreInterval only; Timeout uses zero as its lower bound.
        /// </summary>
        internal static TimeSpan _minTimeoutInterval = TimeSpan.FromSeconds(1);
        #endregion

        #region Constructors
        /// <summary>
        /// Every setting comes from CacheConfig.Instance; dependencies stay null.
        /// </summary>
        public CreatePolicy()
        {
            this.Initialize();
        }

        public CreatePolicy(int timeoutMinutes)
        {
            this.Initialize();
            // Goes through the TimeoutMinutes setter, so 30 becomes a 30-minute TimeSpan and then
            // passes the Timeout range check.
            this.TimeoutMinutes = timeoutMinutes;
        }

        /// <summary>
        /// Reads the named cache's config section when present, otherwise falls back to
        /// CacheConfig.Instance.
        /// </summary>
        internal CreatePolicy(string cacheName)
        {
            // With readFromConfigIfPresent true, a null or empty name or a missing config entry
            // falls back to CacheConfig.Instance instead of throwing.
            this.Initialize(cacheName, true);
        }

        /// <summary>
        /// Copy constructor used by Clone. Dependencies are not copied, and the coherency policy
        /// object is shared with the source rather than duplicated.
        /// </summary>
        protected CreatePolicy(CreatePolicy otherInstance)
        {
            // Initialize is not called here, so any field not assigned below keeps its field
            // initializer; values pass through the setters, so the range checks run again.
            this.Timeout = otherInstance.Timeout;
            this.IsAbsoluteTimeout = otherInstance.IsAbsoluteTimeout;
            this.IsAbsoluteTimeoutOnRead = otherInstance.IsAbsoluteTimeoutOnRead;
            this.PreemptionPriority = otherInstance.PreemptionPriority;
            this.AllowReplication = otherInstance.AllowReplication;
            this.AllowRemoteAccess = otherInstance.AllowRemoteAccess;
            this.DefaultCoherencyPolicy = otherInstance.DefaultCoherencyPolicy;
            this.BackingStoreMode = otherInstance.BackingStoreMode;
            this.BackingStoreInterval = otherInstance.BackingStoreInterval;
            this.RemoteStoreNames = otherInstance.RemoteStoreNames;
        }

        /// <summary>
        /// Both parameters have defaults, so the parameterless call made by the public constructors
        /// always reads CacheConfig.Instance.
        /// </summary>
        private void Initialize(string cacheName = null, bool readFromConfigIfPresent = false)
        {
            CacheConfig cacheConfig = null;
            // GetConfig is asked not to throw, so a missing section or entry yields null and the
            // global configuration is used.
            if (readFromConfigIfPresent)
                cacheConfig = GetConfig(cacheName, throwIfCacheConfigMissing: false);
            if (cacheConfig == null)
                cacheConfig = CacheConfig.Instance;

            // The Timeout setter validates the configured value, so an out-of-range timeout in
            // configuration throws from the constructor.
            this.Timeout = cacheConfig.Timeout;
            switch (cacheConfig.TimeoutType)
            {
                case TimeoutType.AbsoluteFromCreate:
                    this.IsAbsoluteTimeout = true;
                    this.IsAbsoluteTimeoutOnRead = false;
                    break;
                case TimeoutType.Relative:
                    this.IsAbsoluteTimeout = false;
                    this.IsAbsoluteTimeoutOnRead = false;
                    break;
                case TimeoutType.RelativeOnRead:
                    this.IsAbsoluteTimeout = false;
                    this.IsAbsoluteTimeoutOnRead = true;
                    break;
                // Any other timeout type is treated as a plain relative timeout.
                default:
                    this.IsAbsoluteTimeout = false;
                    this.IsAbsoluteTimeoutOnRead = false;
                    break;
            }
            this.PreemptionPriority = cacheConfig.PreemptionPriority;
            this.AllowReplication = cacheConfig.AllowReplication;
            this.AllowRemoteAccess = cacheConfig.AllowRemoteAccess;
            // Only Notify produces a NotifyCoherencyPolicy; every other configured value, None
            // included, becomes a polling policy with the configured interval.
            if (cacheConfig.GeoServerCoherencyPolicy == GeoServerCoherencyPolicy.Notify)
            {
                this.DefaultCoherencyPolicy = new NotifyCoherencyPolicy();
            }
            else
            {
                this.DefaultCoherencyPolicy = new PollingCoherencyPolicy(cacheConfig.GeoServerCoherencyInterval);
            }
            this.BackingStoreMode = cacheConfig.BackingStoreMode;
            // A configured interval below one second or above 4194303 seconds throws from the
            // BackingStoreInterval setter.
            this.BackingStoreInterval = cacheConfig.BackingStoreEventInterval;
            this.RemoteStoreNames = cacheConfig.RemoteStores;
        }

        /// <summary>
        /// Returns null for an empty name. With throwIfCacheConfigMissing false, a missing section
        /// or entry also returns null.
        /// </summary>
        private static CacheConfig GetConfig(string cacheName, bool throwIfCacheConfigMissing = false)
        {
            CacheConfig cacheConfig = null;
            // A null or empty name returns null without reading the configuration file.
            if (string.IsNullOrEmpty(cacheName))
            {
                return cacheConfig;
            }

            try
            {
                // The as cast turns a section of another type into null, which is then handled as
                // a missing section.
                AldatorSection ssSection = ConfigurationManager.GetSection(AldatorSection.ConfigSectionName) as AldatorSection;

                if (ssSection == null && throwIfCacheConfigMissing)
                    throw new ConfigurationErrorsException(
                        "The <sydavan.client> config section does not contain an entry named '" +
                        AldatorSection.ConfigSectionName + "'.");

                if (ssSection != null)
                {
                    // The entry is looked up by cache name; a null result counts as no entry for
                    // this cache.
                    cacheConfig = ssSection.CacheConfigurations[cacheName];

                    if (cacheConfig == null && throwIfCacheConfigMissing)
                        throw new ArgumentException(
                            "No entry named '" + cacheName +
                            "' was found under the config file's <cacheConfigs> section.");
                }
            }
            catch (ConfigurationErrorsException)
            {
                throw;
            }
            return cacheConfig;
        }

        public CreatePolicy Clone()
        {
            // The clone starts with null Dependencies and shares the same coherency policy object.
            return new CreatePolicy(this);
        }

        /// <summary>
        /// Config defaults apply first; only the timeout is replaced.
        /// </summary>
        public CreatePolicy(TimeSpan timeout)
        {
            Initialize();
            // Other settings keep their configured values, including IsAbsoluteTimeoutOnRead.
            this.Timeout = timeout;
        }

        public CreatePolicy(int timeoutMinutes, bool isAbsoluteTimeout)
        {
            Initialize();
            this.TimeoutMinutes = timeoutMinutes;
            // IsAbsoluteTimeoutOnRead is not touched here, so with a RelativeOnRead configuration
            // and isAbsoluteTimeout true both flags end up true.
            this.IsAbsoluteTimeout = isAbsoluteTimeout;
        }

        public CreatePolicy(TimeSpan timeout, bool isAbsoluteTimeout)
        {
            Initialize();
            this.Timeout = timeout;
            this.IsAbsoluteTimeout = isAbsoluteTimeout;
        }


        public CreatePolicy(int timeoutMinutes,
                            bool isAbsoluteTimeout,
                            ObjectPreemptionPriority preemptionPriority,
                            object[] dependencies,
                            bool allowReplication)
        {
            Initialize();
            this.TimeoutMinutes = timeoutMinutes;
            this.IsAbsoluteTimeout = isAbsoluteTimeout;
            this.PreemptionPriority = preemptionPriority;
            // The Dependencies setter validates the array, so a bad key throws from the
            // constructor after Initialize has already run.
            this.Dependencies = dependencies;
            this.AllowReplication = allowReplication;
        }

        public CreatePolicy(TimeSpan timeout,
                            bool isAbsoluteTimeout,
                            ObjectPreemptionPriority preemptionPriority,
                            object[] dependencies,
                            bool allowReplication)
        {
            Initialize();
            this.Timeout = timeout;
            this.IsAbsoluteTimeout = isAbsoluteTimeout;
            this.PreemptionPriority = preemptionPriority;
            this.Dependencies = dependencies;
            this.AllowReplication = allowReplication;
        }

        /// <summary>
        /// Backing-store mode and interval are not parameters here and keep their configured
        /// values.
        /// </summary>
        public CreatePolicy(TimeSpan timeout,
                            bool isAbsoluteTimeout,
                            ObjectPreemptionPriority preemptionPriority,
                            object[] dependencies,
                            bool allowReplication,
                            bool allowRemoteAccess,
                            ICoherencyPolicy defaultCoherencyPolicy)
        {
            Initialize();
            this.Timeout = timeout;
            this.IsAbsoluteTimeout = isAbsoluteTimeout;
            this.PreemptionPriority = preemptionPriority;
            this.Dependencies = dependencies;
            this.AllowReplication = allowReplication;
            this.AllowRemoteAccess = allowRemoteAccess;
            // A null coherency policy is accepted; GenerateCreateInfo then sends
            // GeoServerCoherencyPolicy.None.
            this.DefaultCoherencyPolicy = defaultCoherencyPolicy;
        }

        #endregion

        #region Public properties


        /// <summary>
        /// Convert.ToInt32 rounds halves to the even number, so 150 seconds (2.5 minutes) reads as
        /// 2 while 90 seconds (1.5) also reads as 2.
        /// </summary>
        public int TimeoutMinutes
        {
            // Rounds to the nearest minute, so 90 seconds reads as 2. Values larger than int range
            // throw from Convert.
            get { return Convert.ToInt32(this.Timeout.TotalMinutes); }
            // TimeSpan.FromMinutes throws for values too large; negative values fail the range
            // check in the Timeout setter.
            set { this.Timeout = TimeSpan.FromMinutes(value); }
        }

        /// <summary>
        /// The accepted range is zero through 4194303 seconds inclusive; both bounds themselves are
        /// valid.
        /// </summary>
        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                // Zero is allowed; negative values and values over about 48.5 days throw.
                if (value < TimeSpan.Zero || value > _maxTimeoutInterval)
                {
                    throw new ArgumentOutOfRangeException("Timeout", StringResources.ERR_BadTimeoutValue);
                }
                _timeout = value;
            }
        }

        public bool IsAbsoluteTimeout
        {
            get { return _isAbsoluteTimeout; }
            set { _isAbsoluteTimeout = value; }
        }

        public bool IsAbsoluteTimeoutOnRead
        {
            get { return _isAbsoluteTimeoutOnRead; }
            set { _isAbsoluteTimeoutOnRead = value; }
        }

        public ObjectPreemptionPriority PreemptionPriority
        {
            get { return _preemptionPriority; }
            set { _preemptionPriority = value; }
        }

        public object[] Dependencies
        {
            get { return _dependencies; }
            set
            {
                // A null array skips all checks and clears the dependencies.
                if (value != null)
                {
                    //
                    // Validate that dependency keys match the expectation
                    // for keying.
                    //
                    if (value.Length > CreateInfo.MaxDependencies)
                    {
                        throw new ArgumentException(
                            string.Format(StringResources.ERR_MaxDependenciesExceeded, CreateInfo.MaxDependencies),
                            "Dependencies");
                    }

                    // Each element is matched on its exact runtime type, in the same order of
                    // cases that GenerateCreateInfo uses to convert them.
                    foreach (object dependency in value)
                    {
                        if (dependency == null)
                        {
                            // The resource string is passed as the parameter name.
                            throw new ArgumentNullException(StringResources.ERR_NullDependency);
                        }
                        else if (dependency.GetType() == typeof(string))
                        {
                            string keyAsString = (string)dependency;

                            if (keyAsString.Length == 0)
                            {
                                throw new ArgumentException(StringResources.ERR_ZeroLengthStringKey, "Dependencies");
                            }
                        }
                        else if (dependency.GetType() == typeof(Guid))
                        {
                            //
                            // No validation needed -- anything in a GUID is ok
                            //
                        }
                        else if (dependency.GetType() == typeof(byte[]))
                        {
                            byte[] keyBytes = (byte[])dependency;
                            // Only 16- or 32-byte arrays are accepted as dependency keys.
                            if (keyBytes.Length != 16 && keyBytes.Length != 32)
                            {
                                throw new ArgumentException(StringResources.ERR_InvalidByteArrayKey, "Dependencies");
                            }
                        }
                        else if (dependency.GetType() == typeof(CachedObjectId) || dependency.GetType() == typeof(StateServerKey))
                        {
                            //
                            // Anything goes.
                            //
                        }
                        else
                        {
                            throw new ArgumentException(StringResources.ERR_BadDependencyKey);
                        }
                    }
                }
                // The array itself is kept, not copied, so changing it later skips this
                // validation; GenerateCreateInfo checks the types again.
                _dependencies = value;
            }
        }

        public bool AllowReplication
        {
            get { return _allowReplication; }
            set { _allowReplication = value; }
        }

        public BackingStoreAsyncPolicy BackingStoreMode
        {
            get { return _backingStoreMode; }
            set { _backingStoreMode = value; }
        }

        /// <summary>
        /// The out-of-range message reports the maximum in seconds, 4194303.
        /// </summary>
        public TimeSpan BackingStoreInterval
        {
            get { return _backingStoreInterval; }
            set
            {
                // Unlike Timeout, zero is rejected here; the minimum is one second.
                if (value < _minTimeoutInterval || value > _maxTimeoutInterval)
                {
                    throw new ArgumentOutOfRangeException(
                        "BackingStoreInterval",
                        string.Format(
                            StringResources.ERR_BackingStoreIntervalOutOfRange,
                            _maxTimeoutInterval.TotalSeconds
                            )
                        );
                }

                _backingStoreInterval = value;
            }
        }

        public bool AllowRemoteAccess
        {
            get
            {
                return _allowRemoteAccess;
            }
            set
            {
                _allowRemoteAccess = value;
            }
        }

        public ICoherencyPolicy DefaultCoherencyPolicy
        {
            get { return _coherencyPolicy; }
            set { _coherencyPolicy = value; }
        }

        internal string RemoteStoreNames
        {
            get { return _remoteStoreNames; }
            set { _remoteStoreNames = value; }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Translates the policy into the wire form for one namespace; dependency keys of type
        /// string, Guid and byte[] are resolved against that namespace.
        /// </summary>
        internal CreateInfo GenerateCreateInfo(uint appId)
        {
            // A new CreateInfo is built on every call, so callers can change it without affecting
            // this policy.
            var createInfo = new CreateInfo();
            createInfo.AllowReplication = this.AllowReplication;
            createInfo.IsAbsoluteTimeout = this.IsAbsoluteTimeout;
            createInfo.IsAbsoluteTimeoutOnRead = this.IsAbsoluteTimeoutOnRead;
            createInfo.PreemptionPriority = this.PreemptionPriority;
            createInfo.TimeoutTimeSpan = this.Timeout;
            createInfo.BackingStoreMode = this.BackingStoreMode;
            createInfo.BackingStoreInterval = this.BackingStoreInterval;
            createInfo.AllowRemoteAccess = this.AllowRemoteAccess;

            // The namespace is looked up once per call, even when there are no dependencies to
            // resolve.
            ApplicationNamespace ns = ApplicationNamespace.GetNamespaceFor(appId);

            if (this.Dependencies != null)
            {
                // Output keys keep input order: dependencies {"a", someGuid} give a two-element
                // array with the string key at index 0 and the Guid key at index 1.
                createInfo.Dependencies = new StateServerKey[this.Dependencies.Length];
                for (int i = 0; i < this.Dependencies.Length; i++)
                {
                    if (this.Dependencies[i] == null)
                    {
                        // A null slot throws, so no CreateInfo is returned with a missing
                        // dependency key.
                        throw new ArgumentNullException(StringResources.ERR_NullDependency);
                    }
                    else if (this.Dependencies[i].GetType() == typeof(string))
                    {
                        string keyAsString = (string)this.Dependencies[i];
                        // String, Guid and byte[] keys are turned into keys inside the namespace
                        // identified by appId.
                        createInfo.Dependencies[i] = ns.CreateKey(keyAsString);
                    }
                    else if (this.Dependencies[i].GetType() == typeof(Guid))
                    {
                        Guid keyAsGuid = (Guid)this.Dependencies[i];
                        createInfo.Dependencies[i] = ns.CreateKey(keyAsGuid);
                    }
                    else if (this.Dependencies[i].GetType() == typeof(byte[]))
                    {
                        byte[] keyAsByteArray = (byte[])this.Dependencies[i];
                        // Length was checked by the setter when the array was assigned; here the
                        // bytes are passed straight to CreateKey.
                        createInfo.Dependencies[i] = ns.CreateKey(keyAsByteArray);
                    }
                    else if (this.Dependencies[i].GetType() == typeof(CachedObjectId))
                    {
                        CachedObjectId cachedObjectId = (CachedObjectId)this.Dependencies[i];
                        // CachedObjectId and StateServerKey dependencies keep their own namespace
                        // instead of being resolved against appId.
                        createInfo.Dependencies[i] = cachedObjectId.Key;
                    }
                    else if (this.Dependencies[i].GetType() == typeof(StateServerKey))
                    {
                        StateServerKey stateServerKey = (StateServerKey)this.Dependencies[i];
                        // Used as given, with whatever application id and type index it already
                        // carries.
                        createInfo.Dependencies[i] = stateServerKey;
                    }
                    else
                    {
                        // Reached for any element type not handled above, such as an int or a
                        // subclass instance.
                        throw new ArgumentException(StringResources.ERR_BadDependencyKey);
                    }
                }
            }

            // A null policy sends None with the default 240-second interval.
            if (_coherencyPolicy == null)
            {
                createInfo.DefaultCoherencyPolicy = GeoServerCoherencyPolicy.None;
                createInfo.CoherencyInterval = _defaultCoherencyInterval;
            }
            else
            {
                // Exact type match, so subclasses of the polling or notify policies fall through
                // to NotSupportedException.
                if (_coherencyPolicy.GetType() == typeof(PollingCoherencyPolicy))
                {
                    PollingCoherencyPolicy pollingPolicy = _coherencyPolicy as PollingCoherencyPolicy;

                    createInfo.DefaultCoherencyPolicy = GeoServerCoherencyPolicy.Polling;
                    // Only the polling policy supplies its own interval to the server.
                    createInfo.CoherencyInterval = pollingPolicy.CoherencyInterval;
                }
                else if (_coherencyPolicy.GetType() == typeof(NotifyCoherencyPolicy))
                {
                    createInfo.DefaultCoherencyPolicy = GeoServerCoherencyPolicy.Notify;
                    // The notify policy carries no interval, so the 240-second default fills the
                    // field.
                    createInfo.CoherencyInterval = _defaultCoherencyInterval;
                }
                else
                {
                    throw new NotSupportedException(string.Format("The specified coherency policy of type {0} is not supported by this version of the NamedCache API.",
                        _coherencyPolicy.GetType().ToString()));
                }
            }

            // Backing-store, timeout and replication settings, dependencies and coherency are all
            // set on the returned object; RemoteStoreNames is not part of it.
            return createInfo;
        }
        #endregion

    }
}
