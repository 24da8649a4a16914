using System;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Object useful to increase flexibility in assigning NamedMapSplits to Sydavan nodes. It allows to
    /// associate several Sydavan partitions to one Hadoop mapper.
    /// </summary>
    [Serializable]
    internal class NamedMapSplit
    {
        /// <summary>
        /// A set, so adding the same partition twice keeps one entry.
        /// </summary>
        private HashSet<int> _sydavanPartitions = new HashSet<int>();

        public NamedMapSplit()
        {
        }

        public void AddPartition(int sydavanPartition)
        {
            _sydavanPartitions.Add(sydavanPartition);
        }

        public HashSet<int> SydavanPartitions
        {
            get { return _sydavanPartitions; }
        }
    }
}
