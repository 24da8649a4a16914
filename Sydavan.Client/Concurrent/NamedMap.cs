using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Sydavan.Dotnet.Interop;
using System.Runtime.Serialization;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Supports the server-side function execution.
    /// </summary>
    public abstract class NamedMapInvokableContext<TKey, TValue>
    {
        /// <summary>
        /// Get the current key.
        /// </summary>
        /// <value>Current key.</value>
        public abstract TKey Key { get; }

        /// <summary>
        /// Get the value associated with the current key.
        /// </summary>
        /// <value>Value associated with the current key.</value>
        public abstract TValue Value { get; }

        /// <summary>
        /// Fetch the next key/value pair upon successful completion.
        /// </summary>
        /// <returns>Returns the next key/value pair in iterator; false otherwise.</returns>
        public abstract bool Next();

        /// <summary>
        /// Update the current value.
        /// </summary>
        /// <param name="newValue">New value associated with current key.</param>
        public abstract void UpdateCurrentValue(TValue newValue);

        /// <summary>
        /// Remove the current key and the value.
        /// </summary>
        public abstract void RemoveCurrentKey();

        /// <summary>
        /// Gets a NamedMap instance associated with the current NamedMapInvokableContext instance.
        /// </summary>
        public abstract NamedMap<TKey, TValue> GetMap();
    }

    /// <summary>
    /// Pairs a per-entry evaluation delegate with a merge delegate that folds partial results into
    /// one; the delegates and serializers travel with the instance, so it is marked serializable.
    /// </summary>
    [Serializable]
    public class NamedMapInvokable<TKey, TValue, TParam, TResult>
    {
        private CustomSerializer<TResult> _resultCustomSerializer;
        private CustomSerializer<TParam> _paramCustomSerializer;
        private Func<TResult, TResult, TParam, TResult> _Merge;
        private Func<TKey, TValue, TParam, TResult> _Eval;

        /// <summary>
        /// Without explicit serializers the ResultCustomSerializer and ParameterCustomSerializer
        /// getters fall back to a DefaultSerializer.
        /// </summary>
        public NamedMapInvokable(Func<TKey, TValue, TParam, TResult> Eval, Func<TResult, TResult, TParam, TResult> Merge)
        {
            _Eval = Eval;
            _Merge = Merge;
        }

        public NamedMapInvokable(Func<TKey, TValue, TParam, TResult> Eval, Func<TResult, TResult, TParam, TResult> Merge, CustomSerializer<TParam> ParameterCustomSerializer, CustomSerializer<TResult> ResultCustomSerializer)
        {
            this._Eval = Eval;
            this._Merge = Merge;
            this._paramCustomSerializer = ParameterCustomSerializer;
            this._resultCustomSerializer = ResultCustomSerializer;
        }

        public Func<TKey, TValue, TParam, TResult> Eval
        {
            get
            {
                return _Eval;
            }
        }

        /// <summary>
        /// Walks the context and folds every non-null Eval result into one value; mergeObjExists
        /// tells the caller whether any entry produced a result, since a default result alone
        /// cannot tell "no entries" from a real default.
        /// </summary>
        public virtual TResult EvalPartialKeySet(NamedMapInvokableContext<TKey, TValue> context, TParam parameter, out bool mergeObjExists)
        {
            TResult vInvokeResult = default(TResult);
            bool emptyMergeObject = false;
            mergeObjExists = false;
            // A null context is treated as an empty key set: the loop is skipped and
            // default(TResult) is returned with mergeObjExists false.
            while (context != null && context.Next())
            {
                TResult vResult = Eval(context.Key, context.Value, parameter);
                // Null results are skipped entirely, so they never reach Merge and never set
                // mergeObjExists.
                if (vResult != null)
                {
                    mergeObjExists = true;
                    // The first non-null result is taken as is and emptyMergeObject is set true;
                    // every later non-null result then goes through Merge. For results r1, r2, r3
                    // the outcome is Merge(Merge(r1, r2, p), r3, p).
                    if ((vInvokeResult == null) || ((vInvokeResult != null) && (emptyMergeObject == false)))
                    {
                        vInvokeResult = vResult;
                        emptyMergeObject = true;
                    }
                    else
                    {
                        vInvokeResult = Merge(vInvokeResult, vResult, parameter);
                    }
                }
            }
            return vInvokeResult;
        }

        public Func<TResult, TResult, TParam, TResult> Merge
        {
            get
            {
                return _Merge;
            }
        }

        /// <summary>
        /// Returns a fresh DefaultSerializer on every read when none was supplied; the fallback is
        /// not stored.
        /// </summary>
        public CustomSerializer<TResult> ResultCustomSerializer
        {
            get
            {
                if (this._resultCustomSerializer == null)
                    return new DefaultSerializer<TResult>();
                else
                    return this._resultCustomSerializer;
            }
        }

        public CustomSerializer<TParam> ParameterCustomSerializer
        {
            get
            {
                if (this._paramCustomSerializer == null)
                    return new DefaultSerializer<TParam>();
                else
                    return this._paramCustomSerializer;
            }
        }


    }


    /// <summary>
    /// Client view of one named map on the server, with a bounded local cache of versioned entries
    /// in front of the server transport.
    /// </summary>
    [ComVisible(false)]
    [DebuggerDisplay("Count = {ExecuteCount()}")]
    public class NamedMap<TKey, TValue>
    {
        private string _mapName = string.Empty;
        private uint _mapId;
        /// <summary>
        /// Upper bound on the loop passes of the conditional-update, insert and remove paths before
        /// a TimeoutException is thrown.
        /// </summary>
        private int _maxServerRetries = 1000;
        private ApplicationNamespace _appNamespace;
        private ClientCache<TKey, ObjectWithVersionAndTimeStamp<TValue>, TValue> _clientCache;
        private CustomSerializer<TKey> _keySerializer;
        private CustomSerializer<TValue> _valueSerializer;
        private NamedMapServerTransport<TKey, TValue> _transport;
        private InvocationGrid _invocationGrid;
        /// <summary>
        /// Default number of key/value pairs the client cache may hold; a size of 0 disables
        /// caching in the cache helper methods.
        /// </summary>
        private static int DEFAULT_CLIENT_CACHE_SIZE = 10000;
        private int _cacheSize = DEFAULT_CLIENT_CACHE_SIZE;
        private bool _staleGetsAllowed;
        private int _coherencyIntervalMilliseconds;
        private AutoCorrectStreamPosition _autoCorrectStreamPosition = AutoCorrectStreamPosition.Never;

        private ParallelOperationTransport _transportForParallelOperations;


        public NamedMap(string mapName, CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer)
        {
            Initialize(mapName, keySerializer, valueSerializer);
        }

        public NamedMap(string mapName)
        {
            Initialize(mapName, null, null);
        }

        public string MapName
        {
            get
            {
                return _mapName;
            }
        }

        public uint MapID
        {
            get
            {
                return _mapId;
            }
        }

        /// <summary>
        /// Goes to the server on each call, and the DebuggerDisplay attribute calls it too, so
        /// showing the object in a debugger sends a request.
        /// </summary>
        public int ExecuteCount()
        {
            return _transport.Size();
        }

        public AvailabilityMode AvailabilityMode
        {
            get
            {
                return _transport.AvailabilityMode;
            }
            set
            {
                _transport.AvailabilityMode = value;
            }
        }

        /// <summary>
        /// Specifies a client cache size (the number of key/value pairs).
        /// </summary>
        /// <exception cref="T:System.ArgumentOutOfRangeException">If the value of the client cache size is less than 0.</exception>
        public int ClientCacheSize
        {
            get
            {
                return _cacheSize;
            }
            set
            {
                // Zero is allowed and turns the client cache off, because every cache helper
                // checks for MaxItemCount above 0.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Client cache size should be not less than 0.");
                }
                this._cacheSize = value;
                // Resizes the live cache as well, so the new limit takes effect without reopening
                // the map.
                if (this._clientCache != null)
                {
                    this._clientCache.MaxItemCount = value;
                }
            }
        }

        public CustomSerializer<TKey> KeySerializer
        {
            get
            {
                return this._keySerializer;
            }
        }

        public CustomSerializer<TValue> ValueSerializer
        {
            get
            {
                return this._valueSerializer;
            }
        }


        /// <summary>
        /// Allows the API to return objects that are cached locally instead of retrieving the latest object from the server. 
        /// </summary>
        public int CoherencyIntervalMilliseconds
        {
            get
            {
                return this._coherencyIntervalMilliseconds;
            }
            // Zero means every read goes to the server; any positive value lets TryGetValue return
            // a cached entry younger than this many milliseconds.
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Coherency interval should not be less than 0.");
                }
                this._coherencyIntervalMilliseconds = value;
                // Stale reads are enabled only for a positive interval, so the age check in
                // TryGetValue never runs with a zero window.
                this._staleGetsAllowed = (value > 0);
            }
        }

        public int MaxServerRetries
        {
            get
            {
                return this._maxServerRetries;
            }
            set
            {
                // Zero is accepted here, but with zero retries the retry loops never run and their
                // callers throw TimeoutException at once.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Number of retries should be greater than 0.");
                }
                this._maxServerRetries = value;
            }
        }

        /// <summary>
        /// Specify the invocation grid to run a parallel operation.
        /// </summary>
        /// <value>Invocation grid to execute MapReduce, Invoke, or ExecuteParallelQuery operations</value>
        public InvocationGrid InvocationGrid
        {
            get
            {
                return this._invocationGrid;
            }
            set
            {
                this._invocationGrid = value;
            }
        }

        /// <summary>
        /// Specifies the transport protocol (TCP or UDP with UDT) to be used during a parallel operation.
        /// </summary>
        public ParallelOperationTransport ParallelOperationTransport
        {
            get
            {
                return _transportForParallelOperations;
            }
            set
            {
                _transportForParallelOperations = value;
            }
        }

        public AutoCorrectStreamPosition AutoCorrectStreamPosition
        {
            get
            {
                return _autoCorrectStreamPosition;
            }
            set
            {
                _autoCorrectStreamPosition = value;
            }
        }

        /// <summary>
        /// The add value is built once, before the retry loop, so addValueFactory runs exactly once
        /// even when the insert later loses a race.
        /// </summary>
        public TValue AddOrUpdate(TKey key, Func<TKey, TValue> addValueFactory, Func<TKey, TValue, TValue> updateValueFactory)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (addValueFactory == null)
            {
                throw new ArgumentNullException("addValueFactory argument is null.");
            }

            if (updateValueFactory == null)
            {
                throw new ArgumentNullException("updateValueFactory argument is null.");
            }
            TValue addValue = addValueFactory(key);
            return AddOrUpdate(key, addValue, updateValueFactory);
        }

        public TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }

            if (updateValueFactory == null)
            {
                throw new ArgumentNullException("updateValueFactory argument is null.");
            }

            // Each pass reads the current value, applies updateValueFactory, and writes it back
            // only if the server version still matches; a lost race makes the loop start again
            // from a fresh read.
            TValue origValue;
            const bool forceToUpdate = false;
            // Retries stay in this loop rather than inside TryUpdateImpl, so each pass recomputes
            // the new value from the latest read.
            const bool enableRetry = false;

            for (int retries = 0; retries < _maxServerRetries; retries++)
            {
                if (TryGetValue(key, out origValue))
                {
                    TValue newValue = updateValueFactory(key, origValue);
                    if (TryUpdateImpl(key, newValue, origValue, forceToUpdate, enableRetry))
                        return newValue;
                }
                else
                {
                    // The insert fails if another client added the key first; the next pass then
                    // reads that value and updates it instead.
                    if (TryAddImpl(key, addValue, false))
                        return addValue;
                }
            }
            throw new TimeoutException("Cannot perform operation, maximum number of attempts reached.");
        }
        
        public void Clear()
        {
            _transport.Clear();
        }

        public bool ContainsKey(TKey key)
        {
            if(key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            TValue retrievedValue;
            return TryGetValue(key, out retrievedValue);
        }

        public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (valueFactory == null)
            {
                throw new ArgumentNullException("valueFactory argument is null.");
            }

            TValue valueToGet;
            if(TryGetValue(key, out valueToGet))
            {
                return valueToGet;
            }
            // The factory runs only on a read miss, but its result can still lose to a concurrent
            // insert, and the winning value is what is returned.
            return GetOrAdd(key, valueFactory(key));
        }

        public TValue GetOrAdd(TKey key, TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (value == null)
            {
                throw new ArgumentNullException("Null values are not supported.");
            }

            // Insert returns null when the key already exists; the loop then reads the existing
            // entry, and if that entry was removed in between, it tries to insert again.
            ObjectWithVersionAndTimeStamp<TValue> retrievedValue = _transport.Insert(key, value);
            for (int i = 0; i < _maxServerRetries; i++)
            {
                if (retrievedValue != null)
                {
                    PutToClientCache(key, retrievedValue);
                    return retrievedValue.GetObject();
                }

                retrievedValue = _transport.Get(key);
                if (retrievedValue != null)
                {
                    PutToClientCache(key, retrievedValue);
                    return retrievedValue.GetObject();
                }

                retrievedValue = _transport.Insert(key, value);
            }
            throw new TimeoutException("Cannot perform operation, maximum number of attempts reached.");
        }


        public bool TryAdd(TKey key, TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            return TryAddImpl(key, value, false);
        }

        /// <summary>
        /// Answers from the client cache only when stale reads are enabled and the cached entry is
        /// younger than the coherency interval; otherwise reads from the server and refreshes the
        /// cache.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            ObjectWithVersionAndTimeStamp<TValue> keyAndValue = GetFromClientCache(key);
            value = default(TValue);
            bool valueAvailable = false;
            // For example, with a 500 ms interval, an entry cached 700 ms ago is older than the
            // window and is fetched again.
            if (!_staleGetsAllowed ||
                 keyAndValue == null ||
                 Utils.CurrentTimeMillis() -
                keyAndValue.GetTimestamp() > _coherencyIntervalMilliseconds)
            {
                keyAndValue = _transport.Get(key);
                if (keyAndValue != null)
                {
                    value = keyAndValue.GetObject();
                    valueAvailable = true;
                    PutToClientCache(key, keyAndValue);
                }
                else
                {
                    valueAvailable = false;
                }
            }
            else if (keyAndValue != null)
            {
                value = keyAndValue.GetObject();
                valueAvailable = true;
            }
            return valueAvailable;
        }

        public bool TryRemove(TKey key, RemoveBehavior removeBehavior, out TValue value)
        {
            value = default(TValue);
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }

            // Deletes without a version check, so this path always returns true, whether or not
            // the key existed.
            if (removeBehavior == RemoveBehavior.DoNotReturnValue)
            {
                _transport.Delete(key);
                RemoveFromClientCache(key);
                return true;
            }
            bool returnVal = true;
            ObjectWithVersionAndTimeStamp<TValue> objectToRemove = GetFromClientCache(key);
            // A cached entry is tried first, by deleting with its version; if the cache missed,
            // each pass reads the current version from the server.
            bool checkCache = (objectToRemove == null);
            for (int i = 0; i < _maxServerRetries; i++)
            {

                if (checkCache == true)
                {
                    objectToRemove = _transport.Get(key);
                    if (objectToRemove == null)
                    {
                        // The key being already gone counts as success, with value left at
                        // default.
                        return true;
                    }
                }
                TValue oldValue = objectToRemove.GetObject();
                if (_transport.Delete(key, objectToRemove.GetVersion()) == true)
                {
                    RemoveFromClientCache(key);
                    value = oldValue;
                    returnVal = true;
                    break;
                }
                else
                {
                    // A failed delete using a cached version means that version is out of date;
                    // later passes read from the server. returnVal stays false only if every pass
                    // fails.
                    if (checkCache == false)
                    {
                        checkCache = true;
                        returnVal = false;
                    }
                    continue;
                }
            }
            return returnVal;
        }

        public bool TryRemove(TKey key)
        {
            TValue removedVal = default(TValue);
            return TryRemove(key, RemoveBehavior.DoNotReturnValue, out removedVal);
        }

        public bool TryUpdate(TKey key, TValue newValue, TValue comparisonValue)
        {
            bool updateIfExists = false;
            bool enableRetry = true;
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (comparisonValue == null || newValue == null)
            {
                throw new ArgumentNullException("Null values are not supported.");
            }
            return TryUpdateImpl(key, newValue, comparisonValue, updateIfExists, enableRetry);
        }


        public bool TryUpdate(TKey key, TValue newValue)
        {
            bool updateIfExists = false;
            bool enableRetry = true;
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            return TryUpdateImpl(key, newValue, null, updateIfExists, enableRetry);
        }

        /// <summary>
        /// forceToUpdate writes without a version check; otherwise the write is a compare-and-set
        /// on the version of the entry that was read. With enableRetry false there are only 2
        /// passes: the first uses the cached version, the second re-reads from the server.
        /// </summary>
        private bool TryUpdateImpl(TKey key, TValue newValue, object comparisonValue, bool forceToUpdate, bool enableRetry)
        {
            ObjectWithVersionAndTimeStamp<TValue> keyAndValue = GetFromClientCache(key);
            // Re-read from the server when nothing is cached or the cached value differs from
            // comparisonValue; a null comparisonValue means any current value is accepted.
            bool getFromServer = (keyAndValue == null) || (comparisonValue != null && !comparisonValue.Equals(keyAndValue.GetObject()));
            int outerRetries = enableRetry ? _maxServerRetries : 2;
            if (forceToUpdate == true)
            {
                getFromServer = false;
            }

            for (int i = 0; i < outerRetries; i++)
            {

                if (getFromServer)
                {
                    keyAndValue = _transport.Get(key);
                    // compare old value and value from server if comparisonValue offered by the user is not null.
                    if (keyAndValue == null || (comparisonValue != null && !comparisonValue.Equals(keyAndValue.GetObject())))
                    {
                        if (keyAndValue != null)
                        {
                            PutToClientCache(key, keyAndValue);
                        }
                        return false;
                    }
                }

                if (forceToUpdate == true)
                {
                    // In this mode keyAndValue may still be null from the cache miss, so only Put,
                    // never PutWithVersion, can run here.
                    keyAndValue = _transport.Put(key, newValue);
                }
                else
                {
                    keyAndValue = _transport.PutWithVersion(key, newValue, keyAndValue.GetVersion());
                }

                // A null result from the transport means the version check failed; the next pass
                // re-reads the entry from the server.
                if (keyAndValue != null)
                {
                    PutToClientCache(key, keyAndValue);
                    return true;
                }

                if (getFromServer == false)
                {
                    getFromServer = true;
                }
            }
            throw new TimeoutException("Cannot perform Update operation, maximum number of attempts reached.");
        }

        /// <summary>
        /// Returns false when the key already exists, unless updateIfExists lets the existing entry
        /// be overwritten.
        /// </summary>
        private bool TryAddImpl(TKey key, TValue value, bool updateIfExists)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (value == null)
            {
                throw new ArgumentNullException("Null value is not supported.");
            }
            bool returnVal = true;
            ObjectWithVersionAndTimeStamp<TValue> keyAndValue = _transport.Insert(key, value);
            if (keyAndValue != null)
            {
                PutToClientCache(key, keyAndValue);
            }
            else
            {
                if (updateIfExists == true)
                {
                    keyAndValue = _transport.Update(key, value);
                    if (keyAndValue != null)
                    {
                        PutToClientCache(key, keyAndValue);
                    }
                    else
                    {
                        returnVal = false;
                    }
                }
                else
                {
                    returnVal = false;
                }
            }
            return returnVal;
        }

        public ICollection<TKey> RetrieveAllKeys()
        {
            try
            {
                KeyList<TKey, TValue> kl = new KeyList<TKey, TValue>(NamedMapConstants.HSV_CM_RDKYS_OP, false, false, null);
                return kl.ReadKeys(this._mapId, _keySerializer);
            }
            catch (Exception e)
            {
                throw new KeyListException(String.Format("Failed to retrieve a set of keys in the {0} named map.", this._mapName), e);
            }
        }

        /// <summary>
        /// Puts all of the key/value pairs of map into this map.
        /// </summary>
        /// <param name="map">The map that will have its key/value pairs added into this instance</param> 
        public void PutAll(NamedMap<TKey, TValue> map)
        {
            if (map == null)
            {
                throw new ArgumentNullException("Map cannot be null.");
            }
            try
            {
                // Every entry is read through the source map's TryGetValue, so a stale-read
                // setting on that map can copy cached values.
                BulkLoader<TKey, TValue> bl = this.CreateBulkLoader();
                foreach (TKey key in map.RetrieveAllKeys())
                {
                    TValue value;
                    // A key removed between listing and reading is skipped.
                    if (map.TryGetValue(key, out value))
                        bl.Put(key, value);
                }
                // Close runs only on success; a failure leaves the loader unclosed and is rethrown
                // wrapped in BulkLoaderException.
                bl.Close();
            }
            catch(Exception e)
            {
                throw new BulkLoaderException(String.Format("Failed to add key/value pairs to the {0} named map using the PutAll method.", this._mapName), e);
            }
        }

        /// <summary>
        /// Create a BulkLoader object associated with the NamedMap instance.
        /// </summary>
        public BulkLoader<TKey, TValue> CreateBulkLoader()
        {
            return _transport.CreateBulkLoader();
        }

        /// <summary>
        /// Apply a specified operation to the all entries of the map.
        /// The operation is applied on the entries of the map in parallel.
        /// </summary>
        /// <param name="operation">The operation to be applied to the entries of the map. Cannot be null</param>
        public TResult Invoke<TParam, TResult>(NamedMapInvokable<TKey, TValue, TParam, TResult> operation, TParam parameter)
        {
            if (_invocationGrid == null)
            {
                throw new NullReferenceException("Invocation grid is not specified, cannot run a parallel operation. Use the NamedMap<TKey,TValue>.InvocationGrid property to specify an invocation grid for the map.");
            }
            // A timeout of 0 seconds is passed when the caller gives none.
            return RunParallelOperation<TKey, TValue, TParam, TResult>.RunInvoke(this, _invocationGrid, operation, parameter, 0);
        }

        /// <summary>
        /// Executes the specified operation on the Sydavan hash grid associated with the map in parallel
        /// and returns the result of computation. Note that both the operation delegate and the invoke
        /// result obtained at the end of the parallel execution should be serializable.
        /// </summary>
        public TResult Invoke<TParam, TResult>(NamedMapInvokable<TKey, TValue, TParam, TResult> operation, TParam parameter, TimeSpan invokeTimeout)
        {
            if (_invocationGrid == null)
            {
                throw new NullReferenceException("Invocation grid is not specified, cannot run a parallel operation. Use the NamedMap<TKey,TValue>.InvocationGrid property to specify an invocation grid for the map.");
            }
            // Fractional seconds are dropped by the int cast, so a timeout of 1.9 s becomes 1.
            return RunParallelOperation<TKey, TValue, TParam, TResult>.RunInvoke(this, _invocationGrid, operation, parameter, (int)invokeTimeout.TotalSeconds);
        }

        /// <summary>
        /// Executes a parallel query in the Sydavan hash grid and returns the query results.
        /// </summary>
        public IEnumerable<TKey> ExecuteParallelQuery(QueryCondition<TKey, TValue> condition)
        {
            // A zero TimeSpan is passed as the query timeout when the caller gives none.
            return QueryOperation<TKey, TValue, QueryCondition<TKey, TValue>>.Run(this, condition, new TimeSpan(0));
        }

        /// <summary>
        /// Executes a parallel query in the Sydavan hash grid and returns the query results for a user specified
        /// query timeout.
        /// </summary>
        public IEnumerable<TKey> ExecuteParallelQuery(QueryCondition<TKey, TValue> condition, TimeSpan queryTimeout)
        {
            return QueryOperation<TKey, TValue, QueryCondition<TKey, TValue>>.Run(this, condition, queryTimeout);
        }

        /// <summary>
        /// Get keys associated with the specified value.
        /// </summary>
        /// <param name="value">The value of the map entry for which the keys need to retrieved.</param>
        /// <returns>An IEnumerable that contains the keys associated with the specified value </returns>
        public IEnumerable<TKey> GetKeysForValue(TValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("Null value is not supported.");
            }
            return ExecuteParallelQuery(new FindValueCondition<TKey, TValue>(this, value));
        }

        /// <summary>
        /// Determines whether the Sydavan map contains a specific value.
        /// </summary>
        /// <param name="value">The value to locate in the Sydavan map.</param>
        public bool ContainsValue(TValue value)
        {
            IEnumerable<TKey> keysEnumerator = GetKeysForValue(value);
            // Only the first result is pulled, so the answer is known as soon as any key matches.
            return keysEnumerator.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// Run map/reduce operation on this map. Map/reduce operation consumes the key/ value pairs as input from the map that this method is invoked on and outputs new 
        /// key/value pairs into the specified output map.
        /// </summary>
        /// <param name="outputMap">The map that contains the result of the MapReduce operation</param>
        /// <param name="mapper">The method to be used to generate and output the key/value pairs</param>
        /// <param name="combiner">The method to perform combine operations during the MapReduce operation</param>
        /// <param name="reducer">The method to be used to reduce the key/value pairs to a smaller set of key/value pairs</param>
        /// <param name="timeout">The timeout value for MapReduce operation</param>
        /// <returns>True if the MapReduce operation is successful otherwise fasle</returns>
        public bool RunMapReduce<MK, MV, OK, OV>(NamedMap<OK, OV> outputMap, MapReduce.Mapper<TKey, TValue, MK, MV> mapper, MapReduce.Combiner<MK, MV> combiner, MapReduce.Reducer<MK, MV, OK, OV> reducer, TimeSpan timeout)
        {
            if (outputMap == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the outputMap parameter is not specified.");
            }
            if (mapper == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the mapper parameter is not specified.");
            }
            if (reducer == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the reducer parameter is not specified.");
            }

            MapReduce.MapReduce<TKey, TValue, MK, MV, OK, OV> mapReduceOperation = new MapReduce.MapReduce<TKey, TValue, MK, MV, OK, OV>(this, outputMap, mapper, reducer);
            mapReduceOperation.Combiner = combiner;
            // The invocation grid is not checked for null here, unlike in Invoke.
            mapReduceOperation.Run(this._invocationGrid, timeout);
            return true;
        }

        /// <summary>
        /// Run map/reduce operation on the specified map. Map/reduce operation consumes the key/ value pairs as input from the supplied inputMap and outputs new 
        /// key/value pairs into the specified outputMap.
        /// </summary>
        /// <param name="inputMap">The data will be read out from the map through an HsvDataReader instance while computing the map/combine/reduce operation</param>
        /// <param name="outputMap">The map that contains the result of the MapReduce operation</param>
        /// <param name="mapper">The method to be used to generate and output the key/value pairs</param>
        /// <param name="combiner">The method to perform combine operations during the MapReduce operation</param>
        /// <param name="reducer">The method to be used to reduce the key/value pairs to a smaller set of key/value pairs</param>
        /// <param name="timeout">The timeout value for MapReduce operation</param>
        /// <returns>True if the MapReduce operation is successful otherwise fasle</returns>
        public static bool RunMapReduce<MK, MV, OK, OV>(NamedMap<TKey, TValue> inputMap, NamedMap<OK, OV> outputMap, MapReduce.Mapper<TKey, TValue, MK, MV> mapper, MapReduce.Combiner<MK, MV> combiner, MapReduce.Reducer<MK, MV, OK, OV> reducer, TimeSpan timeout)
        {
            if (inputMap == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the inputMap parameter is not specified.");
            }
            if (outputMap == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the outputMap parameter is not specified.");
            }
            if (mapper == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the mapper parameter is not specified.");
            }
            if (reducer == null)
            {
                throw new ArgumentNullException("Cannot run a Map/Reduce operation when the reducer parameter is not specified.");
            }

            MapReduce.MapReduce<TKey, TValue, MK, MV, OK, OV> mapReduceOperation = new MapReduce.MapReduce<TKey, TValue, MK, MV, OK, OV>(inputMap, outputMap, mapper, reducer);
            mapReduceOperation.Combiner = combiner;
            mapReduceOperation.Run(inputMap.InvocationGrid, timeout);
            return true;
        }

        /// <summary>
        /// The server namespace name is the map name with a fixed prefix, so the same name gives
        /// the same MapID on every client.
        /// </summary>
        private void Initialize(string mapName, CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer)
        {
            if (mapName == null)
            {
                throw new ArgumentNullException("mapName");
            }

            Utils.Sosslib_init();

            Logger.LogInfo(String.Format("Opening the named map instance {0}", mapName), false);
            _appNamespace = ApplicationNamespace.GetNamespaceFor(NamedMapConstants.AppNamePrefix + mapName, false);
            _mapId = _appNamespace.AppId;
            _mapName = mapName;

            if (keySerializer != null)
            {
                this._keySerializer = keySerializer;
            }
            else
            {
                this._keySerializer = new DefaultSerializer<TKey>();
            }

            if (valueSerializer != null)
            {
                this._valueSerializer = valueSerializer;
            }
            else
            {
                this._valueSerializer = new DefaultSerializer<TValue>();
            }

            _transport = new NamedMapServerTransport<TKey, TValue>(this._mapId, this._keySerializer, this._valueSerializer);
            // Replicas are on by default; this goes through the property setter and so needs
            // _transport to exist already.
            this.AvailabilityMode = AvailabilityMode.UseReplicas; // Enable replicas by default
            // The cache is created after the transport and takes the cache size in effect at
            // construction.
            _clientCache = new ClientCache<TKey, ObjectWithVersionAndTimeStamp<TValue>, TValue>(this._cacheSize);
        }

        private ObjectWithVersionAndTimeStamp<TValue> GetFromClientCache(object key)
        {
            // A zero-size cache behaves as always missing.
            if (this._clientCache == null || (_clientCache.MaxItemCount == 0))
            {
                return null;
            }
            return _clientCache[(TKey)key];
        }

        private void PutToClientCache(object key, ObjectWithVersionAndTimeStamp<TValue> obj)
        {
            if (_clientCache != null)
            {
                if (this._clientCache.MaxItemCount > 0)
                    this._clientCache.Set((TKey)key, obj);
            }
        }

        private void RemoveFromClientCache(object key)
        {
            if (_clientCache != null)
            {
                if (this._clientCache.MaxItemCount > 0)
                    this._clientCache.Remove((TKey)key);
            }
        }
    }

    [Serializable()]
    public class KeyListException : StateServerException
    {
        public KeyListException()
            : base("NamedMap operation", -115, null)
        {
            //nothing to do here
        }

        public KeyListException(string message)
            : base("NamedMap operation", -115, null, message)
        {
            //nothing to do here
        }

        public KeyListException(string message, System.Exception inner)
          : base("NamedMap operation", -115, null, message, inner)
        {
        }

        protected KeyListException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Nothing to do here
        }
    }

    [Serializable()]
    public class BulkLoaderException : StateServerException
    {

        public BulkLoaderException() : base("NamedMap operation", -115, null)
        {
            // Nothing to do here.
        }
        
        public BulkLoaderException(String message) : base("NamedMap operation", -115, null, message)
        {
            // Nothing to do here.
        }

        public BulkLoaderException(String message, Exception inner) : base("NamedMap operation", -115, null, message, inner)
        {
        }

        protected BulkLoaderException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            // Nothing to do here
        }
    }

    [Serializable()]
    public class MapReduceException : StateServerException
    {

        public MapReduceException()
            : base("MapReduce operation", -115, null)
        {
            // Nothing to do here.
        }

        public MapReduceException(String message)
            : base("invoke MapReduce operation", -115, null, message)
        {
            // Nothing to do here.
        }

        public MapReduceException(String message, Exception inner)
            : base("MapReduce operation", -115, null, message, inner)
        {
        }

        protected MapReduceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Nothing to do here
        }
    }

}
