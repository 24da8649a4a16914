namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Holds the partition count and a delegate that returns a partition and also hands back the
    /// serialized key so it is not serialized twice.
    /// </summary>
    internal class PartitionerWrapper<MK, MV>
    {
        public delegate TResult MyFunc<T1, T2, TResult>(T1 obj1, out T2 obj2);

        /// <summary>
        /// Must be assigned by a subclass before use; it is null otherwise.
        /// </summary>
        public MyFunc<MK, byte[], int> GetPartition;

        public int NumberOfPartitions { get; private set; }

        public PartitionerWrapper(int numberOfPartitions)
        {
            NumberOfPartitions = numberOfPartitions;
        }
    }
}
