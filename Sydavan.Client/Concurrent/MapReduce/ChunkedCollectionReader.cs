using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Abstract class for reading server-based collections that are stored in chunks. Chunks are
    /// read ahead in the background, each into a buffer of the pool, so the pool's size bounds how
    /// far the reading runs ahead; they are served one after another in the order they were named.
    /// </summary>
    /// <typeparam name="TKey">Type of the keys.</typeparam>
    /// <typeparam name="TValue">Type of the values.</typeparam>
    /// <typeparam name="TChunk">Type that names one chunk.</typeparam>
    internal abstract class ChunkedCollectionReader<TKey, TValue, TChunk> : KeyValueProducer<TKey, TValue>
        where TChunk : class
    {
        /// <summary>
        /// A chunk whose read was started, with the buffer it is read into.
        /// </summary>
        private class PendingChunk
        {
            public TChunk Chunk;
            public ChunkBuffer Buffer;
            public int Index;
            public Task<object> Read;
        }

        private ChunkBufferPool _chunkBufferPool;
        private int _readTimeoutMs;
        private BlockingCollection<PendingChunk> _readChunks = new BlockingCollection<PendingChunk>();
        private Task _readAhead;
        private PendingChunk _currentChunk;

        protected ChunkedCollectionReader(ChunkBufferPool chunkBufferPool, int readTimeoutMs)
        {
            _chunkBufferPool = chunkBufferPool;
            _readTimeoutMs = readTimeoutMs;
        }

        /// <summary>
        /// The size of the pool's buffers, the size a chunk should keep to.
        /// </summary>
        protected int MaximumChunkSize
        {
            get
            {
                return _chunkBufferPool.BufferSize;
            }
        }

        /// <summary>
        /// Starts reading the chunks that NextChunkIdentifier names, until it gives null.
        /// </summary>
        protected void StartReading()
        {
            _readAhead = Task.Factory.StartNew(() =>
            {
                try
                {
                    int chunkIndex = 0;
                    for (TChunk chunk = NextChunkIdentifier(); chunk != null; chunk = NextChunkIdentifier())
                    {
                        // Blocks while every buffer of the pool is lent out.
                        PendingChunk pending = new PendingChunk { Chunk = chunk, Buffer = _chunkBufferPool.GetBuffer(), Index = chunkIndex++ };
                        pending.Read = ScheduleAsyncRead(Task.Factory.StartNew<object>(() =>
                        {
                            ReadChunkFromTheGrid(pending.Chunk, pending.Buffer, pending.Index);
                            return pending.Chunk;
                        }));
                        _readChunks.Add(pending);
                    }
                }
                finally
                {
                    _readChunks.CompleteAdding();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Moves to the next key of the current chunk, or of the next chunk once the current one
        /// has none left; false after the last chunk.
        /// </summary>
        public override bool ReadNext()
        {
            while (_currentChunk == null || !ReadNextFromCurrentChunk(_currentChunk.Chunk, _currentChunk.Buffer.Buffer, _currentChunk.Index))
            {
                if (_currentChunk != null)
                {
                    _currentChunk.Buffer.Release();
                    _currentChunk = null;
                }

                PendingChunk next;
                if (!_readChunks.TryTake(out next, _readTimeoutMs))
                {
                    if (!_readChunks.IsCompleted)
                    {
                        throw new MapReduceException(String.Format("No chunk of the map output was read within {0} ms.", _readTimeoutMs));
                    }
                    // Reports an error of the read-ahead itself.
                    WaitFor(_readAhead);
                    Shutdown();
                    return false;
                }

                _currentChunk = next;
                WaitFor(next.Read);
                PrepareToServeChunk(next.Chunk, next.Buffer.Buffer, next.Index);
            }
            return true;
        }

        private void WaitFor(Task task)
        {
            try
            {
                if (!task.Wait(_readTimeoutMs))
                {
                    throw new MapReduceException(String.Format("A chunk of the map output was not read within {0} ms.", _readTimeoutMs));
                }
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>
        /// Gives the buffer of the chunk being served back to the pool.
        /// </summary>
        protected virtual void Shutdown()
        {
            if (_currentChunk != null)
            {
                _currentChunk.Buffer.Release();
                _currentChunk = null;
            }
        }

        /// <summary>
        /// Names the next chunk to read; null when there is none.
        /// </summary>
        protected abstract TChunk NextChunkIdentifier();

        /// <summary>
        /// Schedules a started read of a chunk; the returned task ends when the read has ended.
        /// </summary>
        protected abstract Task<object> ScheduleAsyncRead(Task<object> readOperation);

        protected abstract void ReadChunkFromTheGrid(TChunk chunk, ChunkBuffer readInto, int chunkIndex);

        protected abstract void PrepareToServeChunk(TChunk chunk, MemoryStream buffer, int chunkIndex);

        /// <summary>
        /// Moves to the next key of the chunk; false when the chunk has none left.
        /// </summary>
        protected abstract bool ReadNextFromCurrentChunk(TChunk chunk, MemoryStream chunkData, int chunkIndex);
    }
}
