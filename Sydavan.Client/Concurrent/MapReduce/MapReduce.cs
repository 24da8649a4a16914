#define USE_TRACING
#define TRACE_INFO

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using Sydavan.Client.Concurrent;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// SYDAVAN MapReduce invocation input parameters
    /// </summary>
    [Serializable]
    internal class InvocationParameters<TSplit> : ISerializable
    {
        /// <summary>
        /// Gets or sets the application level unique identifier of the MapReduce job.
        /// </summary>
        public uint AppId { get; private set; }

        /// <summary>
        /// Gets or sets the mapping between SYDAVAN patitions and Hadoop partitions
        /// </summary>
        public int[] HadoopPartitionToSydavanPartitionMapping { get; private set; }

        /// <summary>
        /// Gets or sets the mapping between SYDAVAN hosts and partitions each host owns
        /// </summary>
        internal HostToPartitionsMapping HostToPartitionsMappingParam { get; private set; }

        /// <summary>
        /// Gets or sets the number of logical cores per host
        /// </summary>
        public int NumberOfSlotsPerNode { get; private set; }

        private Type _splitType;

        /// <summary>
        /// Gets or sets the list of input splits
        /// </summary>
        public List<TSplit> InputSplits { get; private set; }

        /// <summary>
        /// Gets or sets the mapping containing the list of input splits that each host should process and its associated host.
        /// </summary>
        public Dictionary<IPAddress, List<int>> InputSplitAssignment { get; private set; }
        /// <summary>
        /// This property will be true, if we can avoid storing the MapInvocation result to a Sydavan map,
        /// and then reading from that map (ie. the result of the MapInvocation is not final)
        /// </summary>
        public bool IsSingleResultOptimization { get; private set; }
        /// <summary>
        /// Gets or sets whether the output result should be sorted by key.
        /// </summary>
        public bool IsSortingEnabled { get; private set; }
        /// <summary>
        /// Gets or sets mapr version.
        /// </summary>
        public string MapRVersion { get; private set; }
        /// <summary>
        /// Passed to the Invokable to use from the user's map reduce implemenation
        /// </summary>
        public object JobParameter { get; private set; }
        /// <summary>
        /// Gets or sets whether to run the job using the simple MapReduce mode
        /// </summary>
        public bool SimpleMapReduce { get; private set; }

        /// <summary>
        /// Deserialization constructor: the whole object travels as one MemoryStream under a single
        /// entry, decoded by DeserializeObject.
        /// </summary>
        private InvocationParameters(SerializationInfo info, StreamingContext context)
        {
            DeserializeObject((MemoryStream)info.GetValue("InvocationParameters", typeof(MemoryStream)));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvocationParameters"/> class.
        /// </summary>
        /// <param name="appId">The application level unique identifier of the MapReduce job.</param>
        /// <param name="hadoopPartitionToSydavanPartitionMapping">The mapping between SYDAVAN patitions and Hadoop partitions</param>
        /// <param name="hostToPartitionsMapping">The mapping between SYDAVAN hosts and partitions each host owns</param>
        /// <param name="numberOfSlotsPerNode">The number of logical cores per host.</param>
        /// <param name="splitType">The type of the <value>TSplit</value> class.</param>
        /// <param name="inputSplits">The list of input splits</param>
        /// <param name="inputSplitAssignment">The mapping containing the list of input splits that each host should process and its associated host. </param>
        /// <param name="isSingleResultOptimization">Is this the job using the single result optimization?</param>
        /// <param name="isSortingEnabled">Is this the job specifying, that the output result should be sorted by key?</param>
        /// <param name="mapRVersion"> MapR version </param>
        /// <param name="jobParameter">Object that can be passed into the map and reduce parts of the job</param>
        public InvocationParameters(uint appId,
            int[] hadoopPartitionToSydavanPartitionMapping,
            HostToPartitionsMapping hostToPartitionsMapping,
            int numberOfSlotsPerNode,
            Type splitType,
            List<TSplit> inputSplits,
            Dictionary<IPAddress, List<int>> inputSplitAssignment,
            bool isSingleResultOptimization,
            bool isSortingEnabled,
            string mapRVersion,
            object jobParameter)
        {
            AppId = appId;
            HadoopPartitionToSydavanPartitionMapping = hadoopPartitionToSydavanPartitionMapping;
            HostToPartitionsMappingParam = hostToPartitionsMapping;
            NumberOfSlotsPerNode = numberOfSlotsPerNode;
            _splitType = splitType;
            InputSplits = inputSplits;
            InputSplitAssignment = inputSplitAssignment;
            IsSingleResultOptimization = isSingleResultOptimization;
            IsSortingEnabled = isSortingEnabled;
            MapRVersion = mapRVersion;
            JobParameter = jobParameter;
            SimpleMapReduce = true;
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue("InvocationParameters", this.SerializeObject());
        }

        /// <summary>
        /// Writes the fields in a fixed order that DeserializeObject reads back step for step;
        /// adding, removing or reordering a field on one side without the other misaligns every
        /// later read.
        /// </summary>
        private MemoryStream SerializeObject()
        {
            MemoryStream ms = new MemoryStream();
            
            var bw = new BinaryWriter(ms);
            bw.Write(SimpleMapReduce);

            var bytes = ObjectArray<object>.Serialize(JobParameter);
            bw.Write(bytes.Length);
            bw.Write(bytes);

            bw.Write(AppId);
            bw.Write(HadoopPartitionToSydavanPartitionMapping.Length);
            foreach (var p in HadoopPartitionToSydavanPartitionMapping)
                bw.Write(p);

            bytes = ObjectArray<HostToPartitionsMapping>.Serialize(HostToPartitionsMappingParam);
            bw.Write(bytes.Length);
            bw.Write(bytes);
            
            bw.Write(NumberOfSlotsPerNode);
            bw.Write(IsSingleResultOptimization);
            bw.Write(IsSortingEnabled);
            bw.Write(MapRVersion);

            // A null assignment writes only the false flag, so the split type, splits and
            // assignment are left unset on the reading side.
            bw.Write(InputSplitAssignment != null);
            if (InputSplitAssignment != null)
            {
                bytes = ObjectArray<Type>.Serialize(_splitType);
                bw.Write(bytes.Length);
                bw.Write(bytes);
                bool useCustomSerialization = false;
                bw.Write(useCustomSerialization);
                bw.Write(InputSplits.Count);
                foreach (var split in InputSplits)
                {
                    bytes = ObjectArray<TSplit>.Serialize(split);
                    bw.Write(bytes.Length);
                    bw.Write(bytes);
                }

                bytes = ObjectArray<Dictionary<IPAddress, List<int>>>.Serialize(InputSplitAssignment);
                bw.Write(bytes.Length);
                bw.Write(bytes);
            }
            bw.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Reads the layout produced by SerializeObject in the same order; the split list and split
        /// assignment are present only when the leading flag written after MapRVersion is true.
        /// </summary>
        private void DeserializeObject(MemoryStream ms)
        {
            using (var br = new BinaryReader(ms))
            {
                this.SimpleMapReduce = br.ReadBoolean();

                int length = br.ReadInt32();
                var arr = br.ReadBytes(length);
                JobParameter = ObjectArray<object>.Deserialize(arr);

                // AppId is written as a uint and read back as an int cast to uint; both are four
                // bytes, so ids above int.MaxValue come back to the same value.
                AppId = (uint)br.ReadInt32();

                int mappingLength = br.ReadInt32();
                // The array length is written ahead of the elements, so an empty mapping
                // round-trips as a zero-length array rather than null.
                HadoopPartitionToSydavanPartitionMapping = new int[mappingLength];
                for (int i = 0; i < mappingLength; i++)
                    HadoopPartitionToSydavanPartitionMapping[i] = br.ReadInt32();


                length = br.ReadInt32();
                arr = br.ReadBytes(length);
                HostToPartitionsMappingParam = (HostToPartitionsMapping)ObjectArray<HostToPartitionsMapping>.Deserialize(arr);

                NumberOfSlotsPerNode = br.ReadInt32();
                IsSingleResultOptimization = br.ReadBoolean();
                IsSortingEnabled = br.ReadBoolean();
                MapRVersion = br.ReadString();
                bool hasInputSplitAssignment = br.ReadBoolean();
                if (hasInputSplitAssignment)
                {
                    length = br.ReadInt32();
                    arr = br.ReadBytes(length);
                    _splitType = (Type)ObjectArray<Type>.Deserialize(arr);
                    
                    // The flag is read only to keep the stream position in step with the writer,
                    // which always writes false here.
                    bool useCustomSerialization = br.ReadBoolean();
                    int splitCount = br.ReadInt32();
                    InputSplits = new List<TSplit>(splitCount);
                    for (int i = 0; i < splitCount; i++)
                    {
                        length = br.ReadInt32();
                        arr = br.ReadBytes(length);
                        InputSplits.Add((TSplit)ObjectArray<TSplit>.Deserialize(arr));
                    }

                    length = br.ReadInt32();
                    arr = br.ReadBytes(length);
                    InputSplitAssignment = (Dictionary<IPAddress, List<int>>)
                                            ObjectArray<Dictionary<IPAddress, List<int>>>.Deserialize(arr);
                }
            }

            // cache the de-serialized invocation parameter
            _parameterCacheByInvocationId.TryAdd(AppId, this);
        }

        /// <summary>
        /// Returns string representation.
        /// </summary>
        /// <returns>Returns string representation.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            List<int> list;
            foreach (IPAddress ip in InputSplitAssignment.Keys)
            {
                sb.AppendFormat(Environment.NewLine);
                sb.AppendFormat("IP: {0}, ", ip.ToString());
                InputSplitAssignment.TryGetValue(ip, out list);
                if (list != null)
                {
                    sb.AppendFormat("number of assigned partitions: {0}, list of partitions: (", list.Count);
                    int i = 0;
                    foreach (int p in list)
                    {
                        i++;
                        if (i == list.Count)
                            sb.AppendFormat("{0}", p);
                        else
                            sb.AppendFormat("{0},", p);
                    }
                    sb.Append(")");
                }
            }

            return string.Format("InvocationParameters[AppId={0}, HadoopPartitionToSydavanPartitionMapping={1}, {2}, NumberOfSlotsPerNode={3}, SplitType={4}, InputSplitAssignment={5}, IsSingleResultOptimization={6}, IsSortingEnabled={7}, MapRVersion={8}]",
                AppId,
                string.Join(",", HadoopPartitionToSydavanPartitionMapping.Select(x => x.ToString()).ToArray()),
                HostToPartitionsMappingParam.ToString(),
                NumberOfSlotsPerNode,
                _splitType.Name,
                sb.ToString(),
                IsSingleResultOptimization,
                IsSortingEnabled,
                MapRVersion);
        }

        /// <summary>
        /// Retrieved cached parameter object associated with the given invocation.
        /// </summary>
        /// <param name="invocationId">The unique identifier of the invocation.</param>
        /// <returns>Retrieved cached parameter object.</returns>
        public static InvocationParameters<TSplit> RetrieveFromCache(uint invocationId)
        {
            // Throws rather than returning null, so a caller on a host that never deserialized
            // parameters for this id fails with a clear error.
            InvocationParameters<TSplit> parameters = null;
            _parameterCacheByInvocationId.TryGetValue(invocationId, out parameters);

            if (parameters == null)
                throw new MapReduceException("Cannot retrieve the invocation parameters object");

            return parameters;
        }

        /// <summary>
        /// Process-wide cache shared by all jobs of the same TSplit; entries are added on
        /// deserialization and never removed here.
        /// </summary>
        private static ConcurrentDictionary<uint, InvocationParameters<TSplit>> _parameterCacheByInvocationId =
            new ConcurrentDictionary<uint, InvocationParameters<TSplit>>();
    }

    /// <summary>
    /// This is the abstract class that needs to be overridden by the classes responsible for maintaining and releasing the current Key and Value of the data source.
    /// </summary>
    /// <typeparam name="TKey">The Key type.</typeparam>
    /// <typeparam name="TValue">The Value type.</typeparam>
    internal abstract class KeyValueProducer<TKey, TValue>
    {
        /// <summary>
        /// This function performs the shift to the next key and value pair (if any) from the data source.
        /// </summary>
        /// <returns>True and if current Value has been properly released. False if the data source does not have any more key and value pairs.</returns>
        public abstract bool ReadNext();

        /// <summary>
        /// Gets the current key.
        /// </summary>
        /// <value>Returns the current key.</value>
        public abstract TKey Key { get; }

        /// <summary>
        /// Gets the current value.
        /// </summary>
        /// <value>Returns the current value.</value>
        public abstract IEnumerable<TValue> Value { get; }
    }

    /// <summary>
    /// Represents contextual information about a basic unit of computation in the framework.
    /// </summary>
    internal class MapContext<IK, IV, MK, MV, OK, OV> : IContext<MK,MV>
    {
        private MapOutputAccumulator<IK, IV, MK, MV> _mapOutputAccumulator;
        private MapReduceConfiguration<IK, IV, MK, MV, OK, OV> _config;

        /// <summary>
        /// The constructor of the MapContext class.
        /// </summary>
        /// <param name="mapOutputAccumulator">A MapOutputAccumulator instance.</param>
        /// <param name="config">A MapReduceConfiguration instance.</param>
        public MapContext(MapOutputAccumulator<IK, IV, MK, MV> mapOutputAccumulator, MapReduceConfiguration<IK, IV, MK, MV, OK, OV> config)
        {
            if (mapOutputAccumulator == null)
            {
                throw new ArgumentNullException("The MapOutputAccumulator input parameter can not be null.");
            }

            if (config == null)
            {
                throw new ArgumentNullException("The MapReduceConfiguration input parameter can not be null.");
            }

            _mapOutputAccumulator = mapOutputAccumulator;
            _config = config;
        }

        /// <summary>
        /// Emits a (key, value) pair into the MapOutputAccumulator.
        /// </summary>
        void IContext<MK, MV>.Emit(MK key, MV value)
        {
            if (_mapOutputAccumulator == null)
            {
                throw new MapReduceException("Invalid state: MapOutputAccumulator can not be null");
            }

            // Store the pair in the MapOutputAccumulator.
            _mapOutputAccumulator.Combine(key, value);
        }

        object IContext<MK, MV>.ParameterObject
        {
            get
            {
                if (_config == null)
                {
                    return null;
                }
                return _config.ParameterObject;
            }
        }
    }

    /// <summary>
    /// Represent the invocation func object for map phase processing.
    /// </summary>
    [Serializable]
    internal class MapInvokable<IK, IV, MK, MV, OK, OV> : IInvokable<int?, InvocationParameters<NamedMapSplit>, MapperResult<IK, IV, MK, MV, OK, OV>>
    {
        //making sure that the invocations are not run in parallel
        private static object _taskLock = new object();

        MapperResult<IK, IV, MK, MV, OK, OV> IInvokable<int?, InvocationParameters<NamedMapSplit>, MapperResult<IK, IV, MK, MV, OK, OV>>.Eval(
            int? toEval, 
            InvocationParameters<NamedMapSplit> param)
        {
            // All map evaluations in this process run one after another under a shared lock across
            // every generic instantiation's own static lock.
            lock (_taskLock)
            {
                return new RunMapper<IK, IV, MK, MV, OK, OV>(param).Execute();
            }
        }

        MapperResult<IK, IV, MK, MV, OK, OV> IInvokable<int?, InvocationParameters<NamedMapSplit>, MapperResult<IK, IV, MK, MV, OK, OV>>.Merge(
            MapperResult<IK, IV, MK, MV, OK, OV> r1, 
            MapperResult<IK, IV, MK, MV, OK, OV> r2)
        {
            // Merging may return either argument, so callers must use the returned object rather
            // than r1.
            return r1.MergeWithOther(r2);
        }
    }

    /// <summary>
    /// An object that accepts zero or more (key, value) pairs and yields a single output (key, value) pair.
    /// </summary>
    /// <typeparam name="IK">The map input key type.</typeparam>
    /// <typeparam name="IV">The map input value type.</typeparam>
    /// <typeparam name="MK">The intermediate map output key type.</typeparam>
    /// <typeparam name="MV">The itermediate map output value type.</typeparam>
    internal abstract class MapOutputAccumulator<IK, IV, MK, MV>
    {
        int numberPartitions;
        /// <summary>
        /// Combines a raw map output (key, value) pairs with the that is cached in the MapOutputAccumulator.
        /// </summary>
        /// <param name="key">The key that is written out by the map task (IK).</param>
        /// <param name="value">The value that is written out by the map task (IV).</param>
        public abstract void Combine(MK key, MV value);

        /// <summary>
        /// Stores the current result into the intermediate output.
        /// </summary>
        /// <param name="key">The intermediate key.</param>
        /// <param name="value">The intermediate value.</param>
        public abstract void SaveCombineResult(MK key, MV value);

        /// <summary>
        /// Finalizes all open resources and flushes caches.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Gets or sets the Partitioner instance.
        /// </summary>
        public PartitionerWrapper<MK, MV> PartitionerWrapper { get; private set; }

        /// <summary>
        /// Partition writers for writing data to map output partitions.
        /// </summary>
        public PartitionWriters<IK, IV, MK, MV> Partitions { get; private set; }

        /// <summary>
        /// Map accumulator constructor.
        /// </summary>
        /// <param name="mapperContext">Run mapper context with information needed for mapping.</param>
        public MapOutputAccumulator(RunMapContext<IK, IV, MK, MV> mapperContext)
        {
            PartitionerWrapper = mapperContext.PartitionerWrapper;
            numberPartitions = PartitionerWrapper.NumberOfPartitions;
            // A partition count of zero passes this check; only negative counts are rejected.
            if (numberPartitions < 0)
            {
                throw new MapReduceException("Number of partitions should be greater than 0");
            }
            // Partition writers are created only when a partition mapping is present; otherwise
            // Partitions stays null.
            if (mapperContext.PartitionMapping != null)
            {
                Partitions = new PartitionWriters<IK, IV, MK, MV>(mapperContext);
            }
        }
    }

    /// <summary>
    /// Mapper interface is to be inherited from.
    /// </summary>
    /// <typeparam name="IK">Input key type.</typeparam>
    /// <typeparam name="IV">Input value type.</typeparam>
    /// <typeparam name="MK">Output key type.</typeparam>
    /// <typeparam name="MV">Output value type.</typeparam>
    [Serializable]
    public abstract class Mapper<IK, IV, MK, MV>
    {
        CustomSerializer<MK> _keyOutputSerializer;
        CustomSerializer<MV> _valueOutputSerializer;

        /// <summary>
        /// Map function.
        /// </summary>
        /// <param name="key">Key input.</param>
        /// <param name="value">Value input.</param>
        /// <param name="context">Map context.</param>
        public abstract void Map(IK key, IV value, IContext<MK, MV> context);

        /// <summary>
        /// Set up for mapping. This is called before any Map function invocation on the specific mapper context.
        /// </summary>
        /// <param name="context">Map context.</param>
        public virtual void Setup(IContext<MK, MV> context) { }

        /// <summary>
        /// Cleanup after mapping. This is called after last of the Map function invocation on the specific mapper context is done.
        /// </summary>
        /// <param name="context">Map context.</param>
        public virtual void Cleanup(IContext<MK, MV> context) { }

        /// <summary>
        /// Defaults lazily to DefaultSerializer so the serializer type can always be read when
        /// configuring a job.
        /// </summary>
        public CustomSerializer<MK> KeyOutputSerializer
        {
            get
            {
                if (_keyOutputSerializer == null)
                {
                    _keyOutputSerializer = new DefaultSerializer<MK>();
                }
                return _keyOutputSerializer;
            }
            set
            {
                _keyOutputSerializer = value;
            }
        }

        public CustomSerializer<MV> ValueOutputSerializer
        {
            get
            {
                if (_valueOutputSerializer == null)
                {
                    _valueOutputSerializer = new DefaultSerializer<MV>();
                }
                return _valueOutputSerializer;
            }
            set
            {
                _valueOutputSerializer = value;
            }
        }
    }

    /// <summary>
    /// Class responsible encapsulating the result return from the map function
    /// </summary>
    [Serializable]
    internal class MapperResult<IK, IV, MK, MV, OK, OV>
    {
        private uint _invocationId;

        /// <summary>
        /// Gets or sets a value indicating whether the result has a value.
        /// </summary>
        public bool HasResult { get; set; }

        /// <summary>
        /// The value is not serialized with the object; only the byte form travels, and the value
        /// is rebuilt on demand from it.
        /// </summary>
        [NonSerialized]
        private MV _result;
        private byte[] _serializedResult;
        [NonSerialized]
        private CustomSerializer<MV> _serializerDeserializer;
        private int _numberOfSplitsProcessed;
        private Dictionary<string, long> _processingTimes = new Dictionary<string, long>();


        /// <summary>
        /// Initializes a new instance of the <see cref="Sydavan.Client.Concurrent.MapReduce.MapperResult`6"/> class.
        /// </summary>
        /// <param name="invocationId">The invocation ID</param>
        /// <param name="hasResult">Whether the result has value</param>
        /// <param name="result">The return of at the map function.</param>
        /// <param name="numberOfSplitsProcessed">Total number of splits in the result</param>
        /// <param name="processingTime">Total processing time</param>
        /// <param name="valueSerializer">The custom serializer</param>
        public MapperResult(
            uint invocationId,
            bool hasResult,
            MV result,
            int numberOfSplitsProcessed,
            long processingTime,
            CustomSerializer<MV> valueSerializer)
        {
            // The serializer must be set before UpdateSerializedResult runs, or the default
            // serializer is used.
            this.HasResult = hasResult;
            this._serializerDeserializer = valueSerializer;
            _result = result;
            if (this.HasResult)
            {
                this.UpdateSerializedResult();
            }

            // A result without any processed split is rejected, since merging treats zero splits
            // as an empty side.
            if (numberOfSplitsProcessed == 0 && HasResult)
            {
                throw new MapReduceException("No splits have been processed, but the invocation has a result");
            }

            _invocationId = invocationId;
            _numberOfSplitsProcessed = numberOfSplitsProcessed;
            _processingTimes.Add(Utils.GetLocalHostName(), processingTime);
        }

        /// <summary>
        /// Merges two MapperResults
        /// This method is called each time another MapWoker returns a result
        /// </summary>
        public MapperResult<IK, IV, MK, MV, OK, OV> MergeWithOther(MapperResult<IK, IV, MK, MV, OK, OV> other)
        {
            // Results from different invocations must never be combined.
            if (_invocationId != other._invocationId)
            {
                throw new MapReduceException("Attempt to merge two mapper result from different invocations");
            }
            // A side that processed no splits carries no result, so the other side is returned
            // unchanged.
            if (NoSplitsWereRun())
            {
                return other;
            }
            if (other.NoSplitsWereRun())
            {
                return this;
            }
            // When both sides have results they are combined only if a combiner was cached for
            // this invocation on this process; otherwise this side's result is kept unchanged.
            if (this.HasResult && other.HasResult)
            {
                SingleKeyMapOutputAccumulator<IK, IV, MK, MV> combiner = null;
                RunMapper<IK, IV, MK, MV, OK, OV>.CombinerCacheByInvocationId.TryGetValue(this._invocationId,
                                                                                          out combiner);
                if (combiner != null)
                {
                    // Results may arrive only in serialized form after transport, so both are
                    // materialized before combining and this side is re-serialized afterwards.
                    this.UpdateDeserializedResult();
                    other.UpdateDeserializedResult();
                    _result = combiner.CombineTwoValues(_result, other._result);
                    this.UpdateSerializedResult();
                }
                else
                {
                    // do nothing, user did not chose to combine from mapper to reducer, so reducer will do it on the master node.
                }
            }
            else if (other.HasResult)
            {
                // This side has no result of its own, so it takes the other side's value and marks
                // itself as having one.
                other.UpdateDeserializedResult();
                this._result = other._result;
                this.HasResult = true;
                this.UpdateSerializedResult();
            }

            _numberOfSplitsProcessed += other._numberOfSplitsProcessed;
            foreach (KeyValuePair<string, long> kvp in other._processingTimes)
                _processingTimes.Add(kvp.Key, kvp.Value);
            return this;
        }

        private void UpdateSerializedResult()
        {
            if (this.HasResult)
            {
                if (this._serializerDeserializer == null)
                {
                    // The default serialhandler must be used.
                    this._serializerDeserializer = new DefaultSerializer<MV>();
                }

                MemoryStream ms = new MemoryStream();
                this._serializerDeserializer.Serialize(ms, this._result);
                this._serializedResult = ms.ToArray();
            }
        }

        /// <summary>
        /// Deserializes only when no value is held, so a value already present is never replaced by
        /// the byte form. A value type cannot show that, so it is always read from the byte form,
        /// which every change of the value renews.
        /// </summary>
        private void UpdateDeserializedResult()
        {
            if (this._result == null || typeof(MV).IsValueType)
            {
                if (this._serializerDeserializer == null)
                {
                    // The default serialhandler must be used.
                    this._serializerDeserializer = new DefaultSerializer<MV>();
                }
                this._result = this._serializerDeserializer.Deserialize(new MemoryStream(this._serializedResult));
            }
        }

        /// <summary>
        /// Gets the total number of splits in the result
        /// </summary>
        public int NumberOfSplitsProcessed
        {
            get
            {
                return _numberOfSplitsProcessed;
            }
        }

        /// <summary>
        /// Gets the result from the map function.
        /// </summary>
        /// <returns>Returns the result from the map function.</returns>
        public MV GetResult()
        {
            // The value is rebuilt from bytes only when a result exists; otherwise the default of
            // MV is returned.
            if (this.HasResult)
            {
                UpdateDeserializedResult();
            }
            return _result;
        }

        private bool NoSplitsWereRun()
        {
            return (_numberOfSplitsProcessed == 0);
        }

        private Dictionary<string, long> GetProcessingTimes()
        {
            return _processingTimes;
        }

        public override string ToString()
        {
            return string.Format("MapperResult[invocationId={0}, hasResult={1}, result={2}, serializedResult={3}, numberOfSplitsProcessed={4}, processingTimes={5}]", 
                                 this._invocationId,
                                 this.HasResult,
                                 this._result,
                                 this._serializedResult != null && this._serializedResult.Length > 0 ? string.Join(",", this._serializedResult.Select(x => x.ToString()).ToArray()) : "(empty)",
                                 _numberOfSplitsProcessed,
                                 this.GetProcessingTimes());
        }
    }

    internal class MapReduce<IK, IV, MK, MV, OK, OV>
    {
        private MapReduceConfiguration<IK, IV, MK, MV, OK, OV> _configuration = new MapReduceConfiguration<IK, IV, MK, MV, OK, OV>();

        /// <summary>
        /// Sets the combiner to be used in the map and reduce phases.
        /// </summary>
        public Combiner<MK, MV> Combiner { set { this._configuration.Combiner = value; } }

        public object ParameterObject { set { this._configuration.ParameterObject = value; } }

        /// <summary>
        /// Constructor to initialize the MapReduce job.
        /// </summary>
        /// <param name="input">Input map.</param>
        /// <param name="output">Output map.</param>
        /// <param name="mapper">Mapper object.</param>
        /// <param name="reducer">Reducer object.</param>
        public MapReduce(NamedMap<IK, IV> input, NamedMap<OK, OV> output, Mapper<IK, IV, MK, MV> mapper, Reducer<MK, MV, OK, OV> reducer)
        {
            if (input == null)
            {
                throw new ArgumentNullException("The input NamedMap parameter cannot be null.");
            }
            if (output == null)
            {
                throw new ArgumentNullException("The output NamedMap parameter cannot be null.");
            }
            if (mapper == null)
            {
                throw new ArgumentNullException("The mapper parameter cannot be null.");
            }
            if (reducer == null)
            {
                throw new ArgumentNullException("The reducer parameter cannot be null.");
            }

            this._configuration = new MapReduceConfiguration<IK, IV, MK, MV, OK, OV>();
            // Each job gets a fresh application id derived from a new Guid, so temporary objects
            // of concurrent jobs stay apart.
            this._configuration.JobAppId = StateServerKey.AppNameToId(string.Format("MapReduce_{0}", Guid.NewGuid()), false);
            
            // Shared memory transport on the input map turns on memory mapped files for the job.
            this._configuration.UseMemoryMappedFiles = input.ParallelOperationTransport == ParallelOperationTransport.UseSharedMemory;
            this._configuration.InputMapId = input.MapID;
            this._configuration.IKSerializerType = input.KeySerializer.GetType();
            this._configuration.IVSerializerType = input.ValueSerializer.GetType();
            this._configuration.OutputMapId = output.MapID;
            this._configuration.OutputMapName = output.MapName;
            this._configuration.OKSerializerType = output.KeySerializer.GetType();
            this._configuration.OVSerializerType = output.ValueSerializer.GetType();
            this._configuration.Mapper = mapper;
            this._configuration.Reducer = reducer;
            // Only serializer types are stored, so the serializers are recreated from their types
            // where the job runs.
            this._configuration.MKSerializerType = mapper.KeyOutputSerializer.GetType();
            this._configuration.MVSerializerType = mapper.ValueOutputSerializer.GetType();
            this._configuration.AutoCorrectStreamPosition = input.AutoCorrectStreamPosition == AutoCorrectStreamPosition.Always;
        }

        /// <summary>
        /// Runs the MapReduce job in blocking mode.
        /// </summary>
        public void Run(InvocationGrid grid, TimeSpan timeout)
        {
            uint appId = this._configuration.JobAppId;
            int splitsPerCore = this._configuration.SplitsPerCore;

            // configure the map memory manager to do low memory transitions at specific percentage of memory usage
            string lowMemoryThresholdStr = ConfigurationManager.AppSettings.Get("sydavan_MapReduceLowMemoryThreshold");
            // A missing or unparsable threshold setting leaves the existing low memory threshold
            // unchanged; conversion errors are swallowed.
            try
            {
                if (!string.IsNullOrEmpty(lowMemoryThresholdStr))
                {
                    NamedMapConstants.MAP_LOW_MEMORY_THRESHOLD = Convert.ToInt32(lowMemoryThresholdStr);
                }
            }
            catch
            { }

            // Initialize input parameters
            Stopwatch sw = Stopwatch.StartNew();

            #region 1. cleanup cache before each map red task
            // cleanup the cache before every map red operation to ensure 
            DataAccessor.ClearObjects(appId);
            #endregion

            #region 2. initialize map workers
            HostToPartitionsMapping hostToPartitionsMapping = HostToPartitionsMapping.GetCurrent();
            List<IPAddress> hosts = new List<IPAddress>();
            hosts.AddRange(hostToPartitionsMapping.GetHosts());
            int numberOfNodes = hosts.Count();

            #region determine the number of reducers, it is based on how many physical cores we have
            int slotsPerNode = (grid != null && grid.MaxInvokeWorkerThreads.HasValue) 
                ? grid.MaxInvokeWorkerThreads.Value 
                : Environment.ProcessorCount;

            // Uses the larger of the configured worker thread cap and the local processor count,
            // so a cap below the core count does not shrink the number of splits.
            int logicalCores = Math.Max(slotsPerNode, Environment.ProcessorCount);

            // For example 1 split per core, 8 logical cores and 3 hosts gives 8 splits per node
            // and 24 reduce tasks in total.
            int splitsCountPerNode = splitsPerCore * logicalCores;
            int totalSplits = splitsCountPerNode * numberOfNodes;
            #endregion

            var inputSplitAssignments = new Dictionary<IPAddress, List<int>>();
            var namedMapSplits = new List<NamedMapSplit>();
            foreach (IPAddress ip in hosts)
            {
                // locate the assigned split location, there assignment requests a order of split to the reducer task
                // for example, host A has two partitions to be processed - (1,2), but it has four cores available.  We will
                // break up the two partitions into 4 split which will assign the following 
                // core 1 => (1)
                // core 2 => (2)
                // core 3 => (1)
                // core 4 => (2)
                HashSet<int?> partitions = hostToPartitionsMapping.GetPartitions(ip);
                // Splits per host are formed by grouping partitions: every split gets
                // minPartitionsPerSplit partitions and the first extraPartitions splits get one more.
                // For example 10 partitions with 4 splits per node gives 2 per split plus 2 extra,
                // so splits of 3,3,2,2.
                int minPartitionsPerSplit = partitions.Count / splitsCountPerNode;
                int extraPartitions = partitions.Count % splitsCountPerNode;

                // create splits for each host
                List<int> splitsPerHost = new List<int>();
                NamedMapSplit split = new NamedMapSplit();
                // Starting the counter at -1 lets a split take one additional partition before the
                // counter reaches the closing value, while extra partitions remain.
                int nSplit = extraPartitions > 0 ? -1 : 0;
                foreach (int partition in partitions)
                {
                    split.AddPartition(partition);
                    // A split is closed when the counter hits minPartitionsPerSplit - 1. When a host
                    // has fewer partitions than splitsCountPerNode, minPartitionsPerSplit is 0, so
                    // each partition closes its own split and the host gets as many splits as
                    // partitions.
                    if (nSplit++ == minPartitionsPerSplit - 1)
                    {
                        // The split's index in the global namedMapSplits list is recorded, so
                        // assignments refer to positions across all hosts, not per host.
                        splitsPerHost.Add(namedMapSplits.Count);
                        namedMapSplits.Add(split);
                        split = new NamedMapSplit();
                        nSplit = --extraPartitions > 0 ? -1 : 0;
                    }
                }
                inputSplitAssignments.Add(ip, splitsPerHost);
            }
            #endregion

            #region 2. distribute partition to reduce tasks.
            // One reduce partition entry is generated per total split, and its length later
            // decides whether the reduce phase runs and how many reductions must be reported.
            var reducePartitionsForHadoopPartitions = hostToPartitionsMapping.GenerateEvenItemDistribution(totalSplits);
            #endregion

            #region 3. start workers to perform map task
            this._configuration.NumberOfReduceTasks = totalSplits;

            InvocationParameters<NamedMapSplit> parameters = new InvocationParameters<NamedMapSplit>(
                appId,
                reducePartitionsForHadoopPartitions,
                hostToPartitionsMapping,
                logicalCores,
                typeof(NamedMapSplit),
                namedMapSplits,
                inputSplitAssignments,
                false,
                false,
                "1.0",
                this._configuration);

            StringBuilder sb = new StringBuilder();
            sb.Append("Splits created: ");
            foreach (IPAddress ip in inputSplitAssignments.Keys)
            {
                sb.Append("Host ");
                sb.Append(ip);
                sb.Append(" has ");
                sb.Append(inputSplitAssignments[ip].Count);
                sb.Append(" splits. ");
            }
            long ms = sw.ElapsedMilliseconds;
            Logger.LogInfo(sb.ToString());
            Logger.LogInfo(string.Format("MapReduce task's initialization completed in {0} ms.", ms));

            NamedCache cache = CacheFactory.GetCache(ApplicationNamespace.InvokeOnceNamespace.AppId);

            NamedCache.InvokeOnceResult<MapperResult<IK, IV, MK, MV, OK, OV>> mapInvokeResult = null;
            try
            {
                IInvokable<int?, InvocationParameters<NamedMapSplit>, MapperResult<IK, IV, MK, MV, OK, OV>> invokeableObject = new MapInvokable<IK, IV, MK, MV, OK, OV>();
                mapInvokeResult = cache.InvokeOnce<int?,
                                  InvocationParameters<NamedMapSplit>,
                                  MapperResult<IK, IV, MK, MV, OK, OV>>(
                                  grid,
                                  parameters,
                                  invokeableObject.Eval,
                                  invokeableObject.Merge,
                                  timeout);
            }
            finally
            {
                ms = sw.ElapsedMilliseconds;
                Logger.LogInfo(string.Format("Map invocation completed in {0} ms.", ms));
            }
            // check the result
            var mapResult = CheckAndGetInvocationResult("mapper", hostToPartitionsMapping.GetNumberOfHosts(), mapInvokeResult);
            // Every split created on the client must be reported as processed by the merged map
            // result; a shortfall means some host did not run its splits.
            if (mapResult.NumberOfSplitsProcessed != namedMapSplits.Count)
            {
                throw new MapReduceException(string.Format("Number of splits does not match the number of invocations. Nsplits = {0}, Ninvokes = {1}", namedMapSplits.Count, mapResult.NumberOfSplitsProcessed));
            }
            #endregion

            #region 4. Reduce invocation
            // if there are no output partitions then don't do the reduce phase.
            if (reducePartitionsForHadoopPartitions.Length > 0)
            {
                // need to use the time the map invoke used, and subtract from timeout

                long timeInSeconds;
                // The reduce phase gets only what remains of the overall timeout after the map
                // phase. For example a 300 s timeout with 120500 ms spent in map leaves 300 - 120
                // = 180 s; the division drops partial seconds.
                if (timeout != SydavanTimeout.InfiniteTimeSpan)
                {
                    // ms holds the elapsed time since the stopwatch started, which includes
                    // initialization as well as the map invocation.
                    timeInSeconds = (long)timeout.TotalSeconds - (ms / 1000); // convert milliseconds to seconds
                    if (timeInSeconds <= 0)
                        throw new MapReduceException("MapReduce operation is timed out");
                }
                else
                    timeInSeconds = 0;

                // A remaining time of 0 stands for an infinite timeout and is converted back to
                // the infinite TimeSpan when invoking.
                NamedCache.InvokeOnceResult<int> reduceInvokeResult;
                try
                {
                    // Restarting the stopwatch makes the logged reduce time cover only the reduce
                    // invocation.
                    sw.Restart();
                    IInvokable<int?, uint, int> invokeableObject = new ReduceInvokable<IK, IV, MK, MV, OK, OV>();
                    reduceInvokeResult = cache.InvokeOnce<int?, uint, int>(
                                                grid,
                                                appId,
                                                invokeableObject.Eval,
                                                invokeableObject.Merge,
                                                timeInSeconds == 0 ? SydavanTimeout.InfiniteTimeSpan : TimeSpan.FromSeconds(timeInSeconds));
                }
                finally
                {
                    sw.Stop();
                    ms = sw.ElapsedMilliseconds;
                    Logger.LogInfo(string.Format("Reduce invocation completed in {0} ms.", ms));
                }

                int reduceResult = CheckAndGetInvocationResult("reducer", hostToPartitionsMapping.GetNumberOfHosts(), reduceInvokeResult);
                // The merged reduce result is the count of reduced partitions and must equal the
                // number of reduce partitions generated.
                if (reduceInvokeResult.Result != reducePartitionsForHadoopPartitions.Length)
                {
                    throw new MapReduceException(string.Format("Not all partitions were reduced. Expected: {0}, actual number: {1}",
                        reducePartitionsForHadoopPartitions.Length, reduceInvokeResult.Result));
                }

                #region 5. cleanup
                // Finally clear all the object allocated by this job.
                DataAccessor.ClearObjects(appId);
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Turns an invocation result into either its value or an exception: user exceptions first,
        /// then failed or missing hosts, then a null result.
        /// </summary>
        protected TResult CheckAndGetInvocationResult<TResult>(string strInvocationType, int expectedNumberOfInvokes, NamedCache.InvokeOnceResult<TResult> invokeResult)
        {
            if (invokeResult.ExceptionList != null && invokeResult.ExceptionList.Count > 0)
            {
                MethodInvocationException pmiException;
                // The enclosing check already requires at least one exception, so only the single
                // and multiple cases are reached; the first exception becomes the inner exception.
                switch (invokeResult.ExceptionList.Count)
                {
                    case 0: 
                        pmiException = new MethodInvocationException(StringResources.ERR_InternalPmiException);
                        break; 
                    case 1: 
                        pmiException = new MethodInvocationException(StringResources.ERR_UserPmiException, invokeResult.ExceptionList[0]);
                        break; 
                    default: 
                        pmiException = new MethodInvocationException(string.Format(StringResources.ERR_UserPmiExceptions, invokeResult.ExceptionList.Count), invokeResult.ExceptionList[0]);
                        break; 
                }
                // The full list of exceptions is attached so callers can inspect every host's
                // failure, not just the first.
                pmiException.Data["MethodInvocationExceptions"] = invokeResult.ExceptionList;
                throw pmiException;
            }

            // Success must come from exactly the expected number of hosts; both failures and a
            // mismatched success count are treated as failure.
            if (invokeResult.FailureCount > 0 || invokeResult.SuccessCount != expectedNumberOfInvokes)
            {
                throw new MethodInvocationException(string.Format("The {0} invocation failed, the number of failed hosts: {1}",
                    strInvocationType, expectedNumberOfInvokes - invokeResult.SuccessCount));
            }

            if (invokeResult.Result == null)
            {
                throw new MethodInvocationException(string.Format("The {0} invocation failed, the result object is NULL",
                    strInvocationType));
            }

            return invokeResult.Result;
        }
    }

    /// <summary>
    /// Contains all the configuration information for MapReduce.
    /// </summary>
    [Serializable]
    internal class MapReduceConfiguration<IK, IV, MK, MV, OK, OV>
    {
        /// <summary>
        /// Gets or sets the _mapper function.
        /// </summary>
        public Mapper<IK, IV, MK, MV> Mapper { get; set; }

        /// <summary>
        /// Gets or sets the _reducer function.
        /// </summary>
        public Reducer<MK, MV, OK, OV> Reducer { get; set; }

        /// <summary>
        /// Gets or sets the combiner function.
        /// </summary>
        public Combiner<MK, MV> Combiner { get; set; }

        /// <summary>
        /// Gets or sets the input _map unique identifier.
        /// </summary>
        public uint InputMapId { get; set; }

        /// <summary>
        /// Gets or sets the output _map unique identifier.
        /// </summary>
        public uint OutputMapId { get; set; }

        public string OutputMapName { get; set; }
        /// <summary>
        /// Gets or sets the number of _reduce tasks.
        /// </summary>
        public int NumberOfReduceTasks { get; set; }

        /// <summary>
        /// Gets or sets the number of splits assigned to each core.
        /// </summary>
        public int SplitsPerCore { get; set; }

        /// <summary>
        /// Gets or sets the target chunk size KB.
        /// </summary>
        public int TargetChunkSizeKb { get; set; }

        /// <summary>
        /// Gets or sets the number of chunks to read ahead.
        /// </summary>
        public int ChunksToReadAhead { get; set; }

        public uint JobAppId { get; set; }

        public bool UseMemoryMappedFiles { get; set; }

        public Type IKSerializerType { get; set; }
        public Type IVSerializerType { get; set; }

        public Type MKSerializerType { get; set; }
        public Type MVSerializerType { get; set; }

        public Type OKSerializerType { get; set; }
        public Type OVSerializerType { get; set; }

        public object ParameterObject { get; set; }
        public bool AutoCorrectStreamPosition { get; set; }

        /// <summary>
        /// Defaults: one split per core, 128 KB target chunks and 100 chunks read ahead.
        /// </summary>
        public MapReduceConfiguration()
        {
            this.SplitsPerCore = 1;
            this.TargetChunkSizeKb = 128;
            this.ChunksToReadAhead = 100;
            this.UseMemoryMappedFiles = false;
            this.AutoCorrectStreamPosition = false;
        }
    }
}
