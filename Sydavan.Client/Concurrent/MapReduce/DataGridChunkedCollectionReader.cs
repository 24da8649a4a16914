/*
 * Reads one partition's reduce input from the grid as a sequence of keys, each paired with an
 * enumerable over that key's values. The constructor loads the partition's key list, turns it into
 * an enumerator of chunk requests and then starts reading. The overrides hand the base
 * ChunkedCollectionReader one descriptor per request, let each descriptor fill its own buffer, and
 * step through its keys. Key holds the last key read, and Value is one shared enumerable over the
 * current chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class DataGridChunkedCollectionReader<TKey, TValue> :
        ChunkedCollectionReader<TKey, TValue, ChunkDescriptor<TKey, TValue>>
    {
        /// <summary>
        /// One instance serves every chunk because PrepareToServeChunk re-points it at the current
        /// descriptor, so Value returns the same object for every key.
        /// </summary>
        private ValuesEnumerable<TKey, TValue> _values = new ValuesEnumerable<TKey, TValue>();
        private IEnumerator<KeyList<TKey, TValue>.KeyValueChunkRequest> _chunkRequests;
        private CustomSerializer<TKey> _keyDeserializer;
        private CustomSerializer<TValue> _valueDeserializer;
        private int _partitionNumber;
        private bool _useMemoryMappedFiles;
        private uint _appId;
        /// <summary>
        /// Last key deserialized by ReadNextFromCurrentChunk; default(TKey) until the first key is
        /// read.
        /// </summary>
        private TKey _key;
        private ChunkBufferPool _followUpChunks;
        private ServerConnectionPool _connectionPool;
        private static string readerId = "DataGridChunkedCollectionReader";
        public bool AutoCorrectStreamPosition { get; set; }

        /// <summary>
        /// The base pool holds REDUCE_CHUNKSTOREADAHEAD buffers per slot, so numOfSlots = 4 gives
        /// four times that many, each REDUCE_INPUTCHUNKSIZE_KB * 1024 bytes.
        /// </summary>
        private DataGridChunkedCollectionReader(int partitionNumber, uint appId,
            CustomSerializer<TKey> keyDeserializer, CustomSerializer<TValue> valueDeserializer, bool sortKeys,
            bool useMemoryMappedFiles, bool autoCorrectStreamPosition, int numOfSlots)
            : base(ChunkBufferPoolFactory.CreateOrGetBufferPool("ChunkedCollectionReader", NamedMapConstants.REDUCE_CHUNKSTOREADAHEAD * numOfSlots, NamedMapConstants.REDUCE_INPUTCHUNKSIZE_KB * 1024, useMemoryMappedFiles), NamedMapConstants.REDUCE_CHUNKREADTIMEOUT)
        {
            _useMemoryMappedFiles = useMemoryMappedFiles;
            AutoCorrectStreamPosition = autoCorrectStreamPosition;
            Logger.LogInfo(String.Format("DG reader initialization: partition={0}, transport={1}, sorting={2}", partitionNumber,
                _useMemoryMappedFiles ? "shared memory" : "sockets", sortKeys));

            _keyDeserializer = keyDeserializer;
            _valueDeserializer = valueDeserializer;
            // The key list gets its own ChunkBuffer only when shared memory is the transport; over
            // sockets it is passed null.
            ReduceKeyList<TKey, TValue> keyList = new ReduceKeyList<TKey, TValue>(sortKeys, _useMemoryMappedFiles, _useMemoryMappedFiles ? new ChunkBuffer() : null, _keyDeserializer);

            // The key list returns the buffer it read the keys into, which must be returned to its
            // pool, even though it is not used here.
            ChunkBuffer keyListChunk = keyList.Initialize(partitionNumber, appId);
            if (keyListChunk != null)
            {
                keyListChunk.Release();
            }

            _chunkRequests = keyList.GetChunkRequests(MaximumChunkSize, true).GetEnumerator();
            _partitionNumber = partitionNumber;
            _appId = appId;
            // Pool of 100 one-megabyte buffers, not memory-mapped, handed to every ChunkDescriptor
            // and freed in Shutdown.
            _followUpChunks = ChunkBufferPoolFactory.CreateOrGetBufferPool("DataGridChunkedCollectionReader", 100, 1024 * 1024, false);
            _connectionPool = ServerConnectionPool.GetInstance();
            Logger.LogInfo(String.Format("DG reader for partition={0} was successfully initialized: number of keys={1}", partitionNumber,
                keyList.GetNumberOfKeys()));

            // Reading starts only after every field that the overrides below use has been
            // assigned.
            StartReading();
        }

        protected override ChunkDescriptor<TKey, TValue> NextChunkIdentifier()
        {
            // Returns null once every chunk request has been handed out.
            return _chunkRequests.MoveNext() ? new ChunkDescriptor<TKey, TValue>(this, _chunkRequests.Current, _followUpChunks) : null;
        }

        protected override Task<object> ScheduleAsyncRead(Task<object> readOperation)
        {
            // Reads are queued on the shared connection pool, tagged with this reader's id and
            // partition.
            return _connectionPool.ScheduleReadOperation<object>(readerId, readOperation, _partitionNumber);
        }

        protected override void ReadChunkFromTheGrid(ChunkDescriptor<TKey, TValue> chunkDescriptor, ChunkBuffer readInto, int chunkIndex)
        {
            // The descriptor loads its chunk into readInto itself; chunkIndex is not used.
            chunkDescriptor.Initialize(readInto);
        }

        protected override void PrepareToServeChunk(ChunkDescriptor<TKey, TValue> chunkDescriptor,
            MemoryStream buffer, int chunkIndex)
        {
            // The raw buffer is ignored; values are read through the descriptor.
            _values.Initialize(chunkDescriptor, _valueDeserializer);
        }

        protected override bool ReadNextFromCurrentChunk(ChunkDescriptor<TKey, TValue> descriptor, MemoryStream chunkData, int chunkIndex)
        {
            if (!descriptor.PositionToTheNextKey())
            {
                return false;
            }

            _key = _keyDeserializer.Deserialize(descriptor.GetBuffer());
            // This check runs after deserialization, so the key length in the header can be
            // compared with what was actually read; a mismatch means the chunk is malformed.
            if (!descriptor.CheckLastKeyLength())
            {
                throw new MapReduceException("Invalid key-value chunk format: key's length in the header does not match actual length");
            }
            return true;
        }

        public override bool ReadNext()
        {
            if (!base.ReadNext())
            {
                return false;
            }

            return true;
        }

        public override TKey Key
        {
            get
            {
                return _key;
            }
        }

        public override IEnumerable<TValue> Value
        {
            get
            {
                return _values;
            }
        }

        protected override void Shutdown()
        {
            base.Shutdown();
            // The base shuts down first; the follow-up buffers are freed only after it returns.
            _followUpChunks.FreeMemory();
        }

        public uint AppId
        {
            get
            {
                return _appId;
            }
        }

        public int PartitionNumber
        {
            get
            {
                return _partitionNumber;
            }
        }

        public static DataGridChunkedCollectionReader<TKey, TValue> GetForPartition(int sydavanPartition, uint appId,
            CustomSerializer<TKey> keyDeserializer, CustomSerializer<TValue> valueDeserializer, bool sort,
            bool useMemoryMappedFiles, bool autoCorrectStreamPosition, int numOfSlots)
        {
            // The constructor is private, so this is the only way to create a reader, and creating
            // one starts reading at once.
            return new DataGridChunkedCollectionReader<TKey, TValue>(sydavanPartition, appId, keyDeserializer,
                valueDeserializer, sort, useMemoryMappedFiles, autoCorrectStreamPosition, numOfSlots);
        }
    }
}
