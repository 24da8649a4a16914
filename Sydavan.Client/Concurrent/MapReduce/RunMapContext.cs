/*
 * Carries one map invocation's settings from RunMapper to the accumulators it creates: the
 * partition mapping and invocation id, the size and memory limits, the value-length hints, and the
 * mapper and partitioner wrappers. Every property is set only in the constructor, so all worker
 * threads can share one instance.
 */
namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class RunMapContext<IK, IV, MK, MV>
    {
        /// <summary>
        /// Indexed by reduce partition number, with the grid partition as each value.
        /// </summary>
        public int[] PartitionMapping { get; private set; }
        public uint InvocationId { get; private set; }
        public int OutputChunkSizeKB { get; private set; }
        public int HashTableSize { get; private set; }
        public int MaxMemoryKB { get; private set; }
        public bool ValuesAreFixedLength { get; private set; }
        public int FixedValueLength { get; private set; }
        public IMapperWrapper<IK, IV, MK, MV> MapperWrapper { get; private set; }
        public PartitionerWrapper<MK, MV> PartitionerWrapper { get; private set; }

        public RunMapContext(int[] partitionMapping, uint invocationId, int outputChunkSizeKB, int hashTableSize, int maxMemoryKB, bool valuesAreFixedLength, int fixedValueLength, IMapperWrapper<IK, IV, MK, MV> mapperWrapper, PartitionerWrapper<MK, MV> partitionerWrapper)
        {
            this.PartitionMapping = partitionMapping;
            this.InvocationId = invocationId;
            this.OutputChunkSizeKB = outputChunkSizeKB;
            this.HashTableSize = hashTableSize;
            this.MaxMemoryKB = maxMemoryKB;
            this.ValuesAreFixedLength = valuesAreFixedLength;
            this.FixedValueLength = fixedValueLength;
            this.MapperWrapper = mapperWrapper;
            this.PartitionerWrapper = partitionerWrapper;
        }
    }
}
