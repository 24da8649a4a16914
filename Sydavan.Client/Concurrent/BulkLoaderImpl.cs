/*
 * Buffers key/value pairs per partition and sends them to the map server in bulk. Put serializes
 * each key, finds its partition and appends the pair to that partition's current OutputChunk under
 * _syncObj. When a chunk is full it is handed to a background write task and replaced, and the
 * pair is retried. Chunks take their memory from a ChunkBufferPool, and each write task gives its
 * buffer back once the chunk is sent. Close must be called last: it sends every partly filled
 * chunk, waits for all write tasks and then makes Put reject further calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent
{
    internal class BulkLoaderImpl<TKey, TValue> : BulkLoader<TKey, TValue>
    {
        /// <summary>
        /// Writer name passed with every write scheduled on the connection pool.
        /// </summary>
        private static string writerId = "BulkLoader";

        private CustomSerializer<TKey> _keySerializer;
        private CustomSerializer<TValue> _valueSerializer;
        private NamedMapServerTransport<TKey, TValue> _transport;
        private ServerConnectionPool _pool;
        private ChunkBufferPool _chunkBufferPool;
        /// <summary>
        /// One open chunk per partition, indexed by the partition number from key serialization; it
        /// is null until the first Put for that partition and is set back to null by Close.
        /// </summary>
        private OutputChunk<TKey, TValue>[] _currentChunks = new OutputChunk<TKey, TValue>[NamedMapConstants.PART_DEF_MAXPART];
        /// <summary>
        /// Every write task started by SendChunkOut, kept so Close can wait on all of them.
        /// </summary>
        private List<Task> _writingTasks = new List<Task>();
        private uint _appId;
        private bool _fixedValueLength;
        private int _valueLength;
        /// <summary>
        /// Caps both the number of chunk buffers the pool hands out and the value passed to
        /// ScheduleWriteOperation; once that many buffers are out, getting a new chunk waits.
        /// </summary>
        private int _maxPendingChunks = 3072;
        private bool _closed;
        /// <summary>
        /// Guards _currentChunks so concurrent Put calls never create, fill or replace the same
        /// partition's chunk at the same time.
        /// </summary>
        private object _syncObj = new object();

        internal BulkLoaderImpl(uint appId, NamedMapServerTransport<TKey, TValue> transport, CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer)
        {
            _appId = appId;
            _keySerializer = keySerializer;
            _valueSerializer = valueSerializer;
            _transport = transport;

            _pool = ServerConnectionPool.GetInstance();

            // The pool is keyed by the calling thread's managed id, so loaders built on the same
            // thread share one pool; each buffer holds CHUNK_SIZE_KB kilobytes, and asking for an
            // existing key with other settings makes the factory throw.
            _chunkBufferPool = ChunkBufferPoolFactory.CreateOrGetBufferPool("BulkLoader(" + System.Threading.Thread.CurrentThread.ManagedThreadId + ")", _maxPendingChunks, NamedMapConstants.CHUNK_SIZE_KB * 1024, false);

            // A positive size from the value serializer means every value has that length, so
            // chunks use the fixed-length form; otherwise lengths vary and 0 is stored.
            if (valueSerializer.GetSize() > 0)
            {
                _fixedValueLength = true;
                _valueLength = valueSerializer.GetSize();
            }
            else
            {
                _fixedValueLength = false;
                _valueLength = 0;
            }
        }

        public override void Put(TKey key, TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("Null keys are not supported.");
            }
            if (value == null)
            {
                throw new ArgumentNullException("Null values are not supported.");
            }
            if (_closed)
            {
                throw new BulkLoaderException("This BulkLoader instance is already closed.");
            }
            int partition = 0;
            // The partition out-parameter indexes _currentChunks, so it must fall below
            // PART_DEF_MAXPART.
            byte[] serializedKeyBytes = NamedMapServerTransport<TKey, TValue>.SerializeKeyAndGetPartition(key, _keySerializer, true, NamedMapConstants.PART_DEF_MAXPART, out partition);
            OutputChunk<TKey, TValue> outputChunk;
            bool success;
            try
            {
                lock(_syncObj)
                {
                    if (_currentChunks[partition] == null)
                    {
                        // Getting a buffer can wait until a write task releases one, and that wait
                        // happens while _syncObj is held.
                        _currentChunks[partition] = CreateOutputChunk(partition);
                    }

                    outputChunk = _currentChunks[partition];
                    success = outputChunk.PutKeyValue(key, serializedKeyBytes, value);
                }
            }
            catch (Exception e)
            {
                // Any failure while filling, including a failed buffer allocation, reaches the
                // caller as a BulkLoaderException.
                throw new BulkLoaderException("Exception occurred while writing the key/value pair into the buffer", e);
            }

            if (success)
            {
                return;
            }
            else
            {
                // A failed write into an empty chunk means the pair alone is larger than a chunk,
                // so retrying through a new chunk would never succeed.
                if (outputChunk.GetNumberOfKeys() == 0)
                {
                    // the entry is too large to fit in the output chunk, write it directly through the map
                    _transport.Put(serializedKeyBytes, value);
                }
                else
                {
                    lock (_syncObj)
                    {
                        // Another Put may have sent and replaced this full chunk already.
                        if (_currentChunks[partition] == outputChunk)
                        {
                            if (outputChunk.IsGatewayListStale)
                            {
                                _pool.RefreshThreadPool(HostToPartitionsMapping.GetCurrent(), true);
                            }
                            // The full chunk is sent asynchronously, and the new chunk is
                            // installed before the lock is released, so no other Put writes into
                            // the sent one.
                            SendChunkOut(outputChunk, partition);
                            // get a new chunk and recursively call Put to enter the current key value pair
                            _currentChunks[partition] = CreateOutputChunk(partition);
                        }
                    }
                    // Retries the same pair, which lands in the fresh chunk; if another thread
                    // filled that one too, the cycle repeats.
                    Put(key, value);
                }
            }
        }

        private OutputChunk<TKey, TValue> CreateOutputChunk(int partition)
        {
            OutputChunk<TKey, TValue> outputChunk = new OutputChunk<TKey, TValue>(_appId, partition, _keySerializer, _valueSerializer, _fixedValueLength, _valueLength, _transport.AvailabilityMode);
            try
            {
                // Takes a pooled buffer and positions the chunk's stream after the header space; a
                // failure here is rethrown as BulkLoaderException.
                outputChunk.Reset(_chunkBufferPool.GetBuffer());
            }
            catch (Exception e)
            {
                throw new BulkLoaderException("Failed to reset the output chunk.", e);
            }
            return outputChunk;
        }

        private void SendChunkOut(OutputChunk<TKey, TValue> outputChunk, int partition)
        {
            // The chunk is written on a task started at once. WriteChunkOut returns the chunk's
            // buffer, and Release hands it back to the pool, freeing a slot for GetBuffer.
            // default(TValue) only gives the task a result type.
            _writingTasks.Add(_pool.ScheduleWriteOperation(writerId, Task.Factory.StartNew(() =>
            {
                outputChunk.WriteChunkOut().Release();
                return default(TValue);
            }
            ), partition, _maxPendingChunks));
        }

        public override void Close()
        {
            // Sends every partition's open chunk, including chunks with no pairs, which
            // WriteChunkOut returns without writing.
            for (int i = 0; i < NamedMapConstants.PART_DEF_MAXPART; i++)
            {
                OutputChunk<TKey, TValue> outputChunk = _currentChunks[i];
                if (outputChunk != null)
                {
                    SendChunkOut(outputChunk, i);
                    _currentChunks[i] = null;
                }
            }
            // Waits on tasks in start order. The first failure is wrapped and thrown, which leaves
            // the later tasks unwaited, the list uncleared and _closed false.
            foreach (Task t in _writingTasks)
            {
                try
                {
                    t.Wait();
                }
                catch (ObjectDisposedException e)
                {
                    throw new BulkLoaderException("Error writing to the map, the Task object has been disposed.", e);
                }
                catch (AggregateException e)
                {
                    // Only the first inner exception of the aggregate is kept as the cause.
                    throw new BulkLoaderException("Error writing to the map, the Task object was either cancelled or exception was thrown during the execution of the Task. " +
                        "Look at the embedded exceptions for important details.", e.InnerException);

                }
            }

            _writingTasks.Clear();
            for (int i = 0; i < NamedMapConstants.PART_DEF_MAXPART; i++)
            {
                _currentChunks[i] = null;
            }
            // From here on, Put throws BulkLoaderException.
            _closed = true;
        }
    }
}
