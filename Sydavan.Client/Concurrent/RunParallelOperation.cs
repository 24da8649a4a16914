/*
 * Runs a user-supplied NamedMapInvokable over every partition of a named map in parallel and folds
 * the partial results into one value. RunInvoke packs serializer types, the already serialized
 * parameter and the host-to-partitions mapping into a ParallelOperationParameters, then hands a
 * ParallelOperationInvokable to InvokeOnce on an invocation grid. On each host, Eval builds a
 * RunParallelOperation whose threads drain the local partitions through RunSlot, and a MergeTree
 * combines the per-thread results. Results cross hosts inside ResultWrapper, which carries its
 * parameters so the receiving side can rebuild the result serializer, and the grid's Merge
 * combines host results with the same Merge rule used locally.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Generic over key, value, invocation parameter and result types; an instance serves one
    /// host-side Eval or one grid-level Merge call and is disposed right after.
    /// </summary>
    internal class RunParallelOperation<TKey, TValue, TParam, TResult> : IDisposable
    {
        /// <summary>
        /// Everything a host needs to run the operation: serializers and object types travel as
        /// Type values so each host instantiates its own with Utils.Instantiate, and the parameter
        /// travels as bytes.
        /// </summary>
        [Serializable]
        internal class ParallelOperationParameters
        {
            public HostToPartitionsMapping hostToPartitionsMapping = null;
            public NamedMapInvokable<TKey, TValue, TParam, TResult> namedMapInvokable = null;
            /// <summary>
            /// Bytes from ObjectArray&lt;TParam&gt;.Serialize; the constructor turns them back into
            /// _invocationParameterObject with the parameter serializer.
            /// </summary>
            public byte[] invocationParameter = null;
            public Type keySerializer = null;
            public Type valueSerializer = null;
            public Type keyType = null;
            public Type valueType = null;
            public Type paramSerializer = null;
            public Type paramType = null;
            public Type resultSerializer = null;
            public Type resultType = null;
            public String mapName = null;
            public bool useMemoryMappedFile = false;
            /// <summary>
            /// Rewritten by ResultWrapper.GetObjectData on every serialization, so the
            /// deserializing constructor knows whether result bytes follow the parameters.
            /// </summary>
            public bool resultIsNull = false;
            public bool autoCorrectStreamPosition = false;
        }

        /// <summary>
        /// Carries one partial result plus its initialized flag; the fields are NonSerialized
        /// because GetObjectData and the private constructor write and read them by hand.
        /// </summary>
        [Serializable]
        internal sealed class ResultWrapper<TRes> : ISerializable
        {
            /// <summary>
            /// Set only when an Eval reported resultExists, or copied in by Merge; Merge uses it to
            /// tell an empty slot from a real value.
            /// </summary>
            [NonSerialized]
            public bool _initialized = false;
            [NonSerialized]
            public ParallelOperationParameters _parameters = null;
            [NonSerialized]
            public TRes _result = default(TRes);

            public ResultWrapper()
            {
            }

            /// <summary>
            /// Builds a fresh result serializer from the Type in _parameters, so _parameters must
            /// be set before the result can be written or read.
            /// </summary>
            private CustomSerializer<TRes> GetResultSerializer()
            {
                try
                {
                    return (CustomSerializer<TRes>)Utils.Instantiate(_parameters.resultSerializer);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
            }

            /// <summary>
            /// Deserialization constructor: reads the single MemoryStream written by GetObjectData
            /// in the same order, flag then parameters, and reads result bytes only when
            /// resultIsNull is false.
            /// </summary>
            private ResultWrapper(SerializationInfo info, StreamingContext context)
            {
                MemoryStream bufferStream = (MemoryStream)info.GetValue("ResultWrapper", typeof(MemoryStream));
                BinaryFormatter bf = new BinaryFormatter();
                _initialized = (bool)bf.Deserialize(bufferStream);
                _parameters = (ParallelOperationParameters)bf.Deserialize(bufferStream);

                if (!_parameters.resultIsNull)
                {
                    _result = GetResultSerializer().Deserialize(bufferStream);
                }
                else
                {
                    _result = default(TRes);
                }
            }

            /// <summary>
            /// Packs the wrapper into one MemoryStream under the "ResultWrapper" key:
            /// BinaryFormatter writes the flag and parameters, then the custom result serializer
            /// appends the result; _parameters must be non-null because resultIsNull is written
            /// into it.
            /// </summary>
            void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
            {
                if (info == null)
                {
                    throw new ArgumentNullException("info");
                }
                
                MemoryStream bufferStream = new MemoryStream();
                
                // The flag is set before the parameters are serialized so it travels with them and
                // tells the reader whether to expect a payload.
                if (_result == null)
                {
                    _parameters.resultIsNull = true;
                }
                else
                {
                    _parameters.resultIsNull = false;
                }

                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(bufferStream, _initialized);
                bf.Serialize(bufferStream, _parameters);

                if (_result != null)
                {
                    GetResultSerializer().Serialize(bufferStream, _result);
                }

                // Rewinds the stream so that, once it is rebuilt on the other side, the
                // constructor reads from the first byte.
                bufferStream.Seek(0, SeekOrigin.Begin);
                info.AddValue("ResultWrapper", bufferStream);
                
            }
        }

        private ParallelOperationParameters _operationParameters = null;
        private NamedMapInvokable<TKey, TValue, TParam, TResult> _namedMapInvokable = null;

        // Flag: Has Dispose already been called?
        bool _disposed = false;
        /// <summary>
        /// Queue of local partition numbers shared by all RunSlot threads; each TryTake hands a
        /// partition to exactly one thread, so no partition is evaluated twice.
        /// </summary>
        private BlockingCollection<int> _localPartitions = new BlockingCollection<int>();
        private readonly object _locker = new object();
        TaskFactory tFactory = new TaskFactory();
        /// <summary>
        /// Deserialized once in the constructor and shared by every thread and every Merge call,
        /// cast to TParam at each use.
        /// </summary>
        private object _invocationParameterObject = null;

        /// <summary>
        /// The parameter serializer is instantiated outside the try, so only a failed
        /// deserialization is wrapped as MethodInvocationException.
        /// </summary>
        internal RunParallelOperation(ParallelOperationParameters operationParameters)
        {
            _operationParameters = operationParameters;
            _namedMapInvokable = operationParameters.namedMapInvokable;
            CustomSerializer<TParam> paramSerializer = (CustomSerializer<TParam>)Utils.Instantiate(_operationParameters.paramSerializer);
            try
            {
                _invocationParameterObject = ObjectArray<TParam>.Deserialize(operationParameters.invocationParameter, paramSerializer);
           }
            catch (Exception e)
            {
                throw new MethodInvocationException("The NamedMap invocation failed, unable to deserialize the invocation parameter.", e);
            }
        }

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here without touching the collection again.
            if ( _disposed )
            {
                return;
            }

            if (disposing)
            {
                _localPartitions.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Run a parallel eval against the host's internal caches with a specific number of threads.
        /// The local partitions are shared per thread to keep all the values of a given key on the executing thread.
        /// </summary>
        /// <returns>The result of applying the Eval and Merge across the local partitions.</returns>
        private ResultWrapper<TResult> RunEvalForTheLocalPartitions()
        {
            // Without a mapping there are no local partitions to read, so null is returned to the
            // grid.
            if (_operationParameters.hostToPartitionsMapping == null)
                return null;

            // Each entry's Value is a partition number; all are queued before any thread starts,
            // so RunSlot never waits for more.
            var localPartitions = _operationParameters.hostToPartitionsMapping.GetLocalPartitions();
            foreach (var partition in localPartitions)
            {
                _localPartitions.Add(partition.Value);
            }

            // One thread per core, capped by the number of local partitions; for example 8 cores
            // and 3 local partitions gives 3 threads.
            int numThreads = Math.Min(Environment.ProcessorCount, _localPartitions.Count);

            // Each tree slot runs RunSlot, which keeps pulling partitions until the shared queue
            // is empty; DoMerge then combines the slot results with the same Merge rule.
            var mergeTree = new MergeTree<ResultWrapper<TResult>>(numThreads)
            {
                RunTask = () =>
                {
                    return RunSlot();
                },
                DoMerge = (to, from) => { Merge(to, from); }
            };

            ResultWrapper<TResult> resultWrapper = mergeTree.Execute(tFactory);
            // Attaching the parameters lets the wrapper be serialized back and lets the grid-level
            // Merge rebuild a RunParallelOperation from first._parameters.
            resultWrapper._parameters = _operationParameters;
            mergeTree.Dispose();
            return resultWrapper;
        }

        /// <summary>
        /// Run Eval and Merge on each individual partition on this host
        /// </summary>
        private ResultWrapper<TResult> RunSlot()
        {
            int partitionNumber;

            ResultWrapper<TResult> thisSlot = new ResultWrapper<TResult>();
            ResultWrapper<TResult> mapResult = null;
            bool resultExists = false;

            // Every slot instantiates its own serializers and NamedMap, so threads share no
            // serializer instance.
            CustomSerializer<TKey> keySerializer = (CustomSerializer<TKey>)Utils.Instantiate(_operationParameters.keySerializer);
            CustomSerializer<TValue> valueSerializer = (CustomSerializer<TValue>)Utils.Instantiate(_operationParameters.valueSerializer);
            CustomSerializer<TParam> paramSerializer = (CustomSerializer<TParam>)Utils.Instantiate(_operationParameters.paramSerializer);
            NamedMap<TKey, TValue> namedMap = new NamedMap<TKey, TValue>(_operationParameters.mapName, keySerializer, valueSerializer);

            // Only a case-insensitive "false" turns off client caching for the map used inside
            // callbacks, by zeroing cache size and coherency interval; a missing key or any other
            // value leaves the map defaults.
            if (ConfigurationManager.AppSettings["sydavan_AllowClientCachingInInvokeCallbacks"] != null)
            {
                string clientCacheEnabled = ConfigurationManager.AppSettings["sydavan_AllowClientCachingInInvokeCallbacks"];

                if (String.Compare(clientCacheEnabled, "false", true) == 0)
                {
                    namedMap.ClientCacheSize = 0;
                    namedMap.CoherencyIntervalMilliseconds = 0;
                }
            }

            // Pool is created or reused under this type's name; chunk size is given in bytes (KB
            // times 1024), and useMemoryMappedFile comes from the map's shared-memory transport
            // setting.
            ChunkBufferPool bufferPool = ChunkBufferPoolFactory.CreateOrGetBufferPool(GetType().Name, NamedMapConstants.INVOKE_NUM_PREREAD_CHUNKS, NamedMapConstants.INVOKE_READER_CHUNK_SIZE_KB * 1024, _operationParameters.useMemoryMappedFile);
            ConcurrentMapReader<TKey, TValue> mapReader = new ConcurrentMapReader<TKey, TValue>(bufferPool, namedMap.MapID, keySerializer, valueSerializer);
            mapReader.AutoCorrectStreamPosition = _operationParameters.autoCorrectStreamPosition;

            try
            {
                // TryTake returns false at once when the queue is empty, which ends this slot.
                while (_localPartitions.TryTake(out partitionNumber))
                {
                    Stopwatch sw = null;
                    if (Utils.traceLevel.TraceVerbose)
                    {
                        sw = Stopwatch.StartNew();
                        Logger.LogVerboseMsg(String.Format("Started. Partition: {0}. ThreadId: {1}.", partitionNumber, System.Threading.Thread.CurrentThread.ManagedThreadId), false);
                    }

                    // One reader serves this thread's partitions one after another, re-initialized
                    // for each partition.
                    mapReader.Initialize(partitionNumber);

                    NamedMapInvokableContextImpl ctx = new NamedMapInvokableContextImpl(namedMap, mapReader);

                    mapResult = new ResultWrapper<TResult>();

                    // The partial result is flagged and merged into thisSlot only when
                    // resultExists is true; otherwise it is dropped even if non-null.
                    mapResult._result = _namedMapInvokable.EvalPartialKeySet(ctx, (TParam)_invocationParameterObject, out resultExists);
                    if (resultExists)
                    {
                        mapResult._initialized = true;
                        Merge(thisSlot, mapResult);
                    }
                    // Closing the context flushes any updates buffered by UpdateCurrentValue for
                    // this partition.
                    ctx.Close();

                    if (Utils.traceLevel.TraceVerbose)
                    {
                        sw.Stop();
                        Logger.LogVerboseMsg(String.Format("Stopped. Partition: {0}. ThreadId: {1}. Completed in {2} ms.", partitionNumber, System.Threading.Thread.CurrentThread.ManagedThreadId, sw.ElapsedMilliseconds), false);
                    }
                }
            }
            finally
            {
                // The pool's memory and the reader are released even when a user Eval throws.
                bufferPool.FreeMemory();
                mapReader.Dispose();
            }

            return thisSlot;
        }

        /// <summary>
        /// Merge a result into one current value
        /// </summary>
        /// <param name="to">the left hand side of the merge and to receive the result</param>
        /// <param name="from">the right hand side of the merge</param>
        private void Merge(ResultWrapper<TResult> to, ResultWrapper<TResult> from)
        {
            // An empty target (null result or not initialized) takes from's result and flag
            // wholesale; otherwise the user Merge runs only when from is initialized. Example:
            // to=5 initialized, from=7 initialized gives Merge(5,7); from uninitialized leaves 5
            // unchanged.
            if (to._result == null || (to._result != null && to._initialized == false))
            {
                if (from != null)
                {
                    to._result = from._result;
                    to._initialized = from._initialized;
                }
            }
            else if (from != null && from._initialized == true)
            {
                to._result = _namedMapInvokable.Merge(to._result, from._result, (TParam)_invocationParameterObject);
            }
        }

        /// <summary>
        /// The object handed to InvokeOnce; Eval runs once per host and ignores its int? argument,
        /// taking everything from the parameters.
        /// </summary>
        [Serializable]
        internal class ParallelOperationInvokable : IInvokable<int?, ParallelOperationParameters, ResultWrapper<TResult>>
        {
            public ResultWrapper<TResult> Eval(int? toEval, ParallelOperationParameters param)
            {
                RunParallelOperation<TKey, TValue, TParam, TResult> parallelOperation = new RunParallelOperation<TKey, TValue, TParam, TResult>(param);

                ResultWrapper<TResult> result = parallelOperation.RunEvalForTheLocalPartitions();
                parallelOperation.Dispose();

                return result;
            }

            /// <summary>
            /// Combines two host results into first and returns it; first._parameters is required
            /// to rebuild the operation, which deserializes the parameter again before merging.
            /// </summary>
            public ResultWrapper<TResult> Merge(ResultWrapper<TResult> first, ResultWrapper<TResult> second)
            {
                if (first._parameters == null)
                    throw new Exception("Parameters slot was not initialized while merging the results of a named map invocation.");

                RunParallelOperation<TKey, TValue, TParam, TResult> parallelOperation = new RunParallelOperation<TKey, TValue, TParam, TResult>(first._parameters);

                parallelOperation.Merge(first, second);
                parallelOperation.Dispose();

                return first;
            }
        }

        /// <summary>
        /// Context passed to the user's Eval: Key, Value and Next come from the partition reader,
        /// updates go through a bulk loader, removals go straight to the map.
        /// </summary>
        internal class NamedMapInvokableContextImpl : NamedMapInvokableContext<TKey, TValue>
        {
            private NamedMap<TKey, TValue> namedMap;
            private BulkLoader<TKey, TValue> bulkPut;
            private ConcurrentMapReader<TKey, TValue> mapReader;

            public NamedMapInvokableContextImpl(NamedMap<TKey, TValue> namedMap, ConcurrentMapReader<TKey, TValue> mapReader)
            {
                this.namedMap = namedMap;
                this.mapReader = mapReader;
            }

            public override TKey Key
            {
                get { return this.mapReader.Key; }
            }

            public override TValue Value
            {
                get { return this.mapReader.Value; }
            }

            public override bool Next()
            {
                return this.mapReader.ReadNext();
            }

            /// <summary>
            /// The bulk loader is created on the first update only; its buffered puts reach the map
            /// when Close is called.
            /// </summary>
            public override void UpdateCurrentValue(TValue newValue)
            {
                if (bulkPut == null)
                {
                    bulkPut = namedMap.CreateBulkLoader();
                }

                bulkPut.Put(Key, newValue);
            }

            public override void RemoveCurrentKey()
            {
                // Unlike updates, removals take effect immediately rather than at Close.
                namedMap.TryRemove(Key);
            }

            public override NamedMap<TKey, TValue> GetMap()
            {
                return this.namedMap;
            }

            public void Close()
            {
                if (bulkPut != null)
                {
                    bulkPut.Close();
                }
            }
        }

        /// <summary>
        /// Client entry point: runs the operation on all hosts, waits up to timeoutSeconds, and
        /// returns the merged result or throws MethodInvocationException.
        /// </summary>
        public static TResult RunInvoke(NamedMap<TKey, TValue> map, InvocationGrid grid, NamedMapInvokable<TKey, TValue, TParam, TResult> operation, TParam parameter, int timeoutSeconds)
        {
            HostToPartitionsMapping hostToPartitionsMapping;
            try
            {
                // The same mapping is sent to every host and later used to count how many hosts
                // must succeed.
                hostToPartitionsMapping = HostToPartitionsMapping.GetCurrent();
            }
            catch (StateServerException sse)
            {
                throw new MethodInvocationException("The NamedMap invocation failed, unable to get a host to partitions mapping.", sse);
            }

            ParallelOperationParameters operationParameters = new ParallelOperationParameters();
            operationParameters.hostToPartitionsMapping = hostToPartitionsMapping;
            operationParameters.invocationParameter = ObjectArray<TParam>.Serialize(parameter, operation.ParameterCustomSerializer);
            operationParameters.keySerializer = map.KeySerializer.GetType();
            operationParameters.keyType = map.KeySerializer.GetObjectType();
            operationParameters.valueSerializer = map.ValueSerializer.GetType();
            operationParameters.valueType = map.ValueSerializer.GetObjectType();
            operationParameters.paramSerializer = operation.ParameterCustomSerializer.GetType();
            operationParameters.paramType = operation.ParameterCustomSerializer.GetObjectType();
            operationParameters.resultSerializer = operation.ResultCustomSerializer.GetType();
            operationParameters.resultType = operation.ResultCustomSerializer.GetObjectType();
            operationParameters.namedMapInvokable = operation;
            operationParameters.mapName = map.MapName;
            // The map's transport and stream-position enum settings are reduced to booleans for
            // the hosts.
            operationParameters.useMemoryMappedFile = (map.ParallelOperationTransport == ParallelOperationTransport.UseSharedMemory);
            operationParameters.autoCorrectStreamPosition = (map.AutoCorrectStreamPosition == AutoCorrectStreamPosition.Always);

            NamedCache.InvokeOnceResult<ResultWrapper<TResult>> result;

            try
            {
                // InvokeOnce runs invokable.Eval on the grid's hosts and combines their wrappers
                // with invokable.Merge.
                NamedCache invokeCache = CacheFactory.GetCache(ApplicationNamespace.InvokeOnceNamespace.AppId);
                ParallelOperationInvokable invokable = new ParallelOperationInvokable();

                result = invokeCache.InvokeOnce<int?, ParallelOperationParameters, ResultWrapper<TResult>>(
                    grid,
                    operationParameters,
                    invokable.Eval,
                    invokable.Merge,
                    TimeSpan.FromSeconds(timeoutSeconds)
                );
            }
            catch (StateServerException sse)
            {
                throw new MethodInvocationException("The NamedMap invocation failed.", sse);
            }

            // User exceptions take precedence over success counts: the first becomes the inner
            // exception, the whole list goes in Data["MethodInvocationExceptions"], and with
            // several the count is formatted into the message.
            if (result.ExceptionList != null && result.ExceptionList.Count > 0)
            {
                MethodInvocationException invocationException;
                switch (result.ExceptionList.Count)
                {
                    case 0:
                        invocationException = new MethodInvocationException(StringResources.ERR_InternalPmiException);
                        break;
                    case 1:
                        invocationException = new MethodInvocationException(StringResources.ERR_UserPmiException, result.ExceptionList[0]);
                        break;
                    default:
                        invocationException = new MethodInvocationException(String.Format(StringResources.ERR_UserPmiExceptions, result.ExceptionList.Count), result.ExceptionList[0]);
                        break;
                }

                invocationException.Data[@"MethodInvocationExceptions"] = result.ExceptionList;
                throw invocationException;
            }

            // Every mapped host must succeed; for example 4 hosts with 3 successes throws with
            // "number of failed hosts: 1", and any nonzero FailureCount throws too.
            long hostCount = hostToPartitionsMapping.GetNumberOfHosts();
            if (result.FailureCount > 0 || result.SuccessCount != hostCount)
            {
                throw new MethodInvocationException(String.Format("The NamedMap invocation failed, the number of failed hosts: {0}", hostCount - result.SuccessCount));
            }

            // Only a missing wrapper is an error; a wrapper whose result is null or default is
            // returned as is.
            if (result.Result == null)
            {
                throw new MethodInvocationException("The NamedMap invocation failed, the result object is NULL.");
            }

            return result.Result._result;
        }
    }
}
