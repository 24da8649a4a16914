/*
 * Wraps one job's configuration as the mapper wrapper that the map runner calls. RunSplit reads
 * the grid partitions of one split through a concurrent reader and passes every input pair to the
 * user mapper between Setup and Cleanup. It also reports the intermediate key and value serializer
 * types, builds a combiner wrapper when one is configured, and builds a partitioner from the
 * reduce-partition mapping taken in the constructor.
 */
using System;

namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class MapTask<IK, IV, MK, MV, OK, OV> : IMapperWrapper<IK, IV, MK, MV>
    {
        private MapReduceConfiguration<IK, IV, MK, MV, OK, OV> _configuration;
        private int[] _reducePartitionMapping;

        public MapTask(InvocationParameters<NamedMapSplit> invocationParameters)
        {
            // The cast succeeds only when the job was configured with these six type arguments;
            // otherwise an InvalidCastException is thrown here.
            _configuration = (MapReduceConfiguration<IK, IV, MK, MV, OK, OV>)invocationParameters.JobParameter;
            // Indexed by reduce partition number; each entry is the grid partition that reduce
            // partition is tied to.
            _reducePartitionMapping = invocationParameters.HadoopPartitionToSydavanPartitionMapping;
        }

        void IMapperWrapper<IK, IV, MK, MV>.RunSplit(MapOutputAccumulator<IK, IV, MK, MV> mapOutputAccumulator, object split, int splitIndex)
        {
            Mapper<IK, IV, MK, MV> mapper = _configuration.Mapper;
            NamedMapSplit mapSplit = (NamedMapSplit)split;
            CustomSerializer<IK> keySerializer = (CustomSerializer<IK>)Utils.Instantiate(_configuration.IKSerializerType);
            CustomSerializer<IV> valueSerializer = (CustomSerializer<IV>)Utils.Instantiate(_configuration.IVSerializerType);

            // GetType().Name is MapTask`6 for every closed form of this generic class, so all map
            // tasks ask for the pool under one name; the size is given in bytes, so 64 KB becomes
            // 65536.
            ChunkBufferPool chunkBufferPool =
                ChunkBufferPoolFactory.CreateOrGetBufferPool(GetType().Name, _configuration.ChunksToReadAhead,
                                _configuration.TargetChunkSizeKb * 1024, _configuration.UseMemoryMappedFiles);
            ConcurrentMapReader<IK, IV> reader = new ConcurrentMapReader<IK, IV>(chunkBufferPool, _configuration.InputMapId, keySerializer, valueSerializer);
            reader.AutoCorrectStreamPosition = _configuration.AutoCorrectStreamPosition;
            // The set is copied into an array, and HashSet order is unspecified, so the slots
            // reach the reader in no particular order.
            int[] slotIds = new int[mapSplit.SydavanPartitions.Count];
            int i = 0;
            foreach (int partition in mapSplit.SydavanPartitions)
            {
                slotIds[i++] = partition;
            }

            reader.Initialize(slotIds);

            IContext<MK, MV> context = new MapContext<IK, IV, MK, MV, OK, OV>(mapOutputAccumulator, _configuration);

            try
            {
                // If Setup or Map throws, Cleanup is skipped, but the finally block still disposes
                // the reader.
                mapper.Setup(context);
                while (reader.ReadNext())
                {
                    mapper.Map(reader.Key, reader.Value, context);
                }
                mapper.Cleanup(context);
            }
            finally
            {
                reader.Dispose();
            }
        }

        Type IMapperWrapper<IK, IV, MK, MV>.KeySerializer
        {
            get { return _configuration.MKSerializerType; }
        }

        Type IMapperWrapper<IK, IV, MK, MV>.ValueSerializer
        {
            get { return _configuration.MVSerializerType; }
        }

        IReducerWrapper<MK, MV> IMapperWrapper<IK, IV, MK, MV>.GetCombiner(MapOutputAccumulator<IK, IV, MK, MV> consumer, RunMapContext<IK, IV, MK, MV> mapContext)
        {
            if (_configuration.Combiner != null)
            {
                return new CombinerWrapper<IK, IV, MK, MV>(_configuration.Combiner, consumer);
            }
            return null;
        }

        PartitionerWrapper<MK, MV> IMapperWrapper<IK, IV, MK, MV>.Partitioner
        {
            get
            {
                // The partitioner spans the grid's full partition count, not the number of reduce
                // partitions; each get builds a new partitioner and a new serializer.
                int numberOfSlots = NamedMapTransportConstants.PartitionCount;
                CustomSerializer<MK> middlekeySerializer =
                    (CustomSerializer<MK>)Utils.Instantiate(((IMapperWrapper<IK, IV, MK, MV>)this).KeySerializer);
                return new MapTaskPartitioner<IK, IV, MK, MV>(middlekeySerializer, numberOfSlots, _reducePartitionMapping);
            }
        }

        bool IMapperWrapper<IK, IV, MK, MV>.HasCombiner
        {
            get { return _configuration.Combiner != null; }
        }
    }
}
