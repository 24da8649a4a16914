/*
 * Sends each map output pair straight to the grid writer for its reduce partition, with no
 * combining. Combine gets the partition and the serialized key from the partitioner, fetches that
 * partition's writer from Partitions, and adds the key bytes and value. Close closes the writers,
 * and the combine-result and merge hooks do nothing.
 */
namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class PassthruMapOutputAccumulator<IK, IV, MK, MV> : WrappingMapOutputAccumulator<IK, IV, MK, MV>
    {
        public PassthruMapOutputAccumulator(RunMapContext<IK, IV, MK, MV> mapContext) :
                        base(mapContext)
        {
        }

        public override void Combine(MK key, MV value)
        {
            byte[] keySerializedBytes;
            int partition = PartitionerWrapper.GetPartition(key, out keySerializedBytes);
            DataGridChunkedCollectionWriter<IK, IV, MK, MV> collectionWriter = Partitions.GetGridTransport(partition);
            collectionWriter.Add(key, keySerializedBytes, value);
        }

        public override void Close()
        {
            Partitions.Close();
        }

        public override void SaveCombineResult(MK key, MV value)
        {
        }

        public override void MergeInKeyValuesFromAnotherCombiner(WrappingMapOutputAccumulator<IK, IV, MK, MV> anotherCombiner)
        {
        }
        
    }
}
