/*
 * Holds a partition count and a settable delegate that returns a key's partition along with its
 * serialized bytes; subclasses assign the delegate.
 */
namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class PartitionerWrapper<MK, MV>
    {
        public delegate TResult PartitionFunc<T1, T2, TResult>(T1 key, out T2 serializedKey);

        public PartitionFunc<MK, byte[], int> GetPartition;

        public int NumberOfPartitions { get; private set; }

        public PartitionerWrapper(int numberOfPartitions)
        {
            NumberOfPartitions = numberOfPartitions;
        }
    }
}
