/*
 * Chooses a reduce partition for each intermediate key. The key is serialized to find its grid
 * partition, and that partition's host is looked up. One of the reduce partitions placed on that
 * host is then picked by the grid partition modulo their count. The constructor builds the host
 * table once from the mapping array, and GetPartition also returns the serialized key bytes so the
 * caller can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Routes an intermediate key to a reduce partition hosted on the same machine that owns the
    /// key's grid slot, picking among that host's reduce partitions by the slot, so that every value
    /// of a key reaches the same reducer.
    /// </summary>
    internal class MapTaskPartitioner<IK, IV, MK, MV> : PartitionerWrapper<MK, MV>
    {
        private HostToPartitionsMapping _hostToPartitionMapping;
        private Dictionary<IPAddress, List<int?>> _hostToReducePartitions;
        private CustomSerializer<MK> keySerializer;

        public MapTaskPartitioner(CustomSerializer<MK> middlekeySerializer, int numberOfPartitions, int[] reducePartitionMapping) :
            base(numberOfPartitions)
        {
            // GetPartition is a public delegate field on the base class and stays null until it is
            // set here.
            GetPartition = ComputePartition;
            keySerializer = middlekeySerializer;

            _hostToPartitionMapping = HostToPartitionsMapping.GetCurrent();
            _hostToReducePartitions = new Dictionary<IPAddress, List<int?>>(_hostToPartitionMapping.GetNumberOfHosts());

            for (int i = 0; i < reducePartitionMapping.Length; i++)
            {
                IPAddress hostAddress = _hostToPartitionMapping.GetHostIPForPartition(reducePartitionMapping[i]);
                List<int?> reduceSlots;
                if (true == _hostToReducePartitions.ContainsKey(hostAddress))
                {
                    reduceSlots = _hostToReducePartitions[hostAddress];
                }
                else
                {
                    reduceSlots = new List<int?>();
                    _hostToReducePartitions.Add(hostAddress, reduceSlots);
                }
                // The list holds reduce partition numbers (the indexes), not grid partitions. For
                // example, mapping [7, 3, 12] with 7 and 12 on host A and 3 on host B gives A →
                // [0, 2] and B → [1].
                reduceSlots.Add(i);
                _hostToReducePartitions[hostAddress] = reduceSlots;
            }
        }

        private int GetPartitionImpl(MK key, out byte[] keySerializedBytes)
        {
            int partition = 0;
            keySerializedBytes = NamedMapServerTransport<MK, MV>.SerializeKeyAndGetPartition(key,
                keySerializer, true, this.NumberOfPartitions, out partition);
            IPAddress hostAddress = _hostToPartitionMapping.GetHostIPForPartition(partition);
            // A host that holds no reduce partitions has no entry, so its keys raise
            // KeyNotFoundException here.
            List<int?> reducePartitions = _hostToReducePartitions[hostAddress];
            // For example, grid partition 5 on host A with list [0, 2] gives 5 % 2 = 1, which
            // selects reduce partition 2.
            return reducePartitions[partition % reducePartitions.Count].Value;
        }

        private int ComputePartition(MK key, out byte[] keySerializedBytes)
        {
            keySerializedBytes = null;
            return GetPartitionImpl(key, out keySerializedBytes);
        }
    }
}
