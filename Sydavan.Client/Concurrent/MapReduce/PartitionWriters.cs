namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Common class to centralize the management of DataGridChunkedCollectionWriter and
    /// DataGridChunkedCollectionReader. It maintains a cache of active DataGridChunkedCollectionWriter,
    /// so that EOS Markers are sent on the correct to establish that a map stream is fully consumed.
    /// </summary>
    internal class PartitionWriters<IK, IV, MK, MV>
    {
        /// <summary>
        /// Static per closed generic type, so all instances with the same type arguments share one
        /// writer cache.
        /// </summary>
        private static DataGridChunkedCollectionWriter<IK, IV, MK, MV>[] _partitionTransports;
        private static object _lockObj = new object();

        private int[] _partitionMapping;
        private ServerConnectionPool _writeThreadPool;
        private RunMapContext<IK, IV, MK, MV> _runMapperContext;

        /// <summary>
        /// Default constructor. The mapping object initializes the writer for each possible
        /// non local partition number so that we only need to go through this code once.
        /// The number of partitions is used to know how many transports to allocate.
        /// </summary>
        public PartitionWriters(RunMapContext<IK, IV, MK, MV> runMapperContext)
        {
            _partitionMapping = runMapperContext.PartitionMapping;
            _writeThreadPool = ServerConnectionPool.GetInstance();
            _runMapperContext = runMapperContext;

            // First use allocates the cache; later instances reuse it unless it is sized for
            // another mapping or any writer was closed, which means a previous run finished.
            if (null == _partitionTransports || _partitionTransports.Length != _partitionMapping.Length)
            {
                _partitionTransports = new DataGridChunkedCollectionWriter<IK, IV, MK, MV>[_partitionMapping.Length];
            }
            else if (true == IsClosed)
            {
                Reset(runMapperContext);
            }
        }

        public void Reset(RunMapContext<IK, IV, MK, MV> runMapperContext)
        {
            // Drops all cached writers without closing them; the array is sized from this
            // instance's mapping.
            _partitionTransports = new DataGridChunkedCollectionWriter<IK, IV, MK, MV>[_partitionMapping.Length];
        }

        /// <summary>
        /// Returns the DataGridChunkedCollectionWriter for the specified partition number. If this object
        /// does not Exists, it will be created and inserted in the _partitionTransports cache.
        /// </summary>
        public DataGridChunkedCollectionWriter<IK, IV, MK, MV> GetGridTransport(int hadoopPartitionNumber)
        {
            lock (_lockObj)
            {
                if (null == _partitionTransports[hadoopPartitionNumber])
                {
                    _partitionTransports[hadoopPartitionNumber] =
                                    CreateTransport(_partitionMapping[hadoopPartitionNumber]);
                }
            }

            return _partitionTransports[hadoopPartitionNumber];
        }

        /// <summary>
        /// Closes all underlying DataGridChunkedCollectionWriter originaly cached.
        /// </summary>
        public void Close()
        {
            // Closes every writer created so far; slots never used stay null and are skipped.
            for (int i = 0; i < _partitionTransports.Length; i++)
            {
                if (null != _partitionTransports[i])
                {
                    _partitionTransports[i].Close();
                }
            }
}

        /// <summary>
        /// Returns true when any cached DataGridChunkedCollectionWriter is closed.
        /// Returns false otherwise.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                // True as soon as one cached writer is closed, which the constructor treats as a
                // stale cache.
                if (null != _partitionTransports)
                {
                    for (int i = 0; i < _partitionTransports.Length; i++)
                    {
                        if (null != _partitionTransports[i] &&
                            true == _partitionTransports[i].IsClosed)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Factory method to create a transport for a specified partition number
        /// </summary>
        private DataGridChunkedCollectionWriter<IK, IV, MK, MV> CreateTransport(int partitionNumber)
        {
            return new DataGridChunkedCollectionWriter<IK, IV, MK, MV>(_runMapperContext, partitionNumber);
        }
    }
}
