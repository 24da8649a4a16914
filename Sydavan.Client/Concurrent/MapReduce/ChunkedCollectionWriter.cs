using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// Abstract class for writing binary output into server-based collections.
    /// </summary>
    /// <typeparam name="TKey">Type of map output keys.</typeparam>
    /// <typeparam name="TValue">Type of map output values.</typeparam>
    internal abstract class ChunkedCollectionWriter<TKey, TValue> : IDisposable
    {
        /// <summary>
        /// Holds one pooled chunk buffer and tracks how far the last complete entry reached, so a
        /// half-written entry that overflowed is never sent.
        /// </summary>
        internal class OutputChunkWriterMR<K, V>
        {
            public int NumberOfEntries { get; private set; }

            /// <summary>
            /// True once the wrapped output stream has run past the end of the chunk buffer; an
            /// entry written while this is true is dropped by Add.
            /// </summary>
            public bool Overflow { get { return _dataOutput.IsOverflown(); } }

            ChunkedCollectionWriter<K, V> _colWriter;
            ChunkBuffer _chunkBuffer;
            MemoryStream _buffer;
            BufferDataOutputStream _dataOutput;
            /// <summary>
            /// Byte offset just past the last entry that fit; Write trims the buffer to this
            /// length, so a partial trailing entry is cut off.
            /// </summary>
            long _nextEntryPosition;
            int _chunkIndex;

            public OutputChunkWriterMR(ChunkBufferPool chunkBufferPool, ChunkedCollectionWriter<K, V> colWriter)
            {
                // The buffer comes from the shared pool and must go back through Free, otherwise
                // the pool runs short.
                _chunkBuffer = chunkBufferPool.GetBuffer();
                _buffer = _chunkBuffer.Buffer;
                _dataOutput = BufferDataOutputStream.WrapWithOutput(_buffer);
                _colWriter = colWriter;
            }

            /// <summary>
            /// Prepares the writer for reuse as chunk number chunkIndex; the output stream is reset
            /// before the buffer so its overflow flag does not carry over from the previous chunk.
            /// </summary>
            public void Reset(int chunkIndex)
            {
                _chunkIndex = chunkIndex;
                _dataOutput.Reset();
                _nextEntryPosition = 0;
                NumberOfEntries = 0;
                _buffer.Position = 0;
                // Length is stretched to full capacity so PutObject's bounds check against Length
                // sees the whole buffer as room to write.
                _buffer.SetLength(_buffer.Capacity);
                // Lets the subclass skip past its chunk header before entries are written; the
                // data-grid writer moves Position past the header here.
                _colWriter.InitializeBuffer(_buffer, chunkIndex);
            }

            public bool Add(K key, byte[] serializedKeyBytes, V value)
            {
                bool result = _colWriter.Add(_dataOutput, NumberOfEntries, key, serializedKeyBytes, value);
                // The entry counts only if the subclass accepted it and the stream did not
                // overflow; otherwise the chunk is full and the caller starts a new one.
                if (result && !Overflow)
                {
                    _nextEntryPosition = _buffer.Position;
                    ++NumberOfEntries;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Sends the chunk through the owning collection writer; an empty chunk (no entry
            /// completed) is not sent.
            /// </summary>
            public void Write()
            {
                if (_nextEntryPosition == 0)
                {
                    // No entries have been written
                    return;
                }

                _buffer.SetLength(_nextEntryPosition);
                _buffer.Position = 0;

                _colWriter.WriteChunkOut(_buffer, _chunkIndex, NumberOfEntries);
            }

            public void Free()
            {
                _chunkBuffer.Release();
            }
        }

        /// <summary>
        /// Taken from the pool's buffer size and used only in the error message for entries too
        /// large for a whole chunk.
        /// </summary>
        private int _maximumChunkSize;

        /// <summary>
        /// Chunk writers whose background write has finished, kept for reuse so a new buffer is not
        /// taken from the pool for each chunk.
        /// </summary>
        private ConcurrentQueue<OutputChunkWriterMR<TKey, TValue>> _unusedChunks = new ConcurrentQueue<OutputChunkWriterMR<TKey, TValue>>();
        private OutputChunkWriterMR<TKey, TValue> _assemblingChunk;
        /// <summary>
        /// Every background chunk write started so far; Close waits on all of them before
        /// returning.
        /// </summary>
        private LinkedList<Task> _chunksWriting = new LinkedList<Task>();
        private object _lockObj = new object();
        protected ChunkBufferPool _chunkBufferPool;
        private int _currentChunkNumber;
        private bool _isClosed;

        public ChunkedCollectionWriter(ChunkBufferPool chunkBufferPool)
        {
            _chunkBufferPool = chunkBufferPool;
            _maximumChunkSize = chunkBufferPool.BufferSize;
            _assemblingChunk = new OutputChunkWriterMR<TKey, TValue>(chunkBufferPool, this);
            _assemblingChunk.Reset(0);
        }

        /// <summary>
        /// Wraps up the writing operation. This method should be called once all output has been
        /// written, that is after the last call of the <see cref="Add(TKey, byte[], TValue)"/>
        /// method.
        /// </summary>
        public virtual void Close()
        {
            // Close is idempotent; a second call returns at once without waiting again.
            lock (_lockObj)
            {
                if (_isClosed)
                {
                    return;
                }
                _isClosed = true;

                Logger.LogInfo(String.Format("[ChunkedCollectionWriter.Close] _assemblingChunk.NumberOfEntries: {0}, _chunksWriting.Count: {1}", _assemblingChunk.NumberOfEntries, _chunksWriting.Count));
                // The last partly filled chunk is only sent when it holds at least one entry, so
                // an empty writer reports zero chunks.
                if (_assemblingChunk.NumberOfEntries != 0)
                {
                    _chunksWriting.AddLast(WriteChunkAsync(_assemblingChunk));
                    // Its write puts it in the unused queue, where Cleanup frees it.
                    _assemblingChunk = null;
                    _currentChunkNumber++;
                }
                ExceptionDispatchInfo failure = null;
                foreach (Task task in _chunksWriting)
                {
                    try
                    {
                        // The first failed write is rethrown with its own stack trace, not wrapped
                        // in AggregateException, once every write has ended and buffers are freed.
                        task.Wait();
                    }
                    catch (AggregateException ae)
                    {
                        failure = failure ?? ExceptionDispatchInfo.Capture(ae.InnerException);
                    }
                }

                Cleanup();
                _assemblingChunk = null;

                OutputChunkWriterMR<TKey, TValue> unusedChunk;
                while (_unusedChunks.TryDequeue(out unusedChunk));
                failure?.Throw();
            }
        }

        public void Cleanup()
        {
            lock (_lockObj)
            {
                if (_assemblingChunk != null)
                {
                    _assemblingChunk.Free();
                }
                foreach (OutputChunkWriterMR<TKey, TValue> chunk in _unusedChunks)
                {
                    chunk.Free();
                }
            }
        }

        /// <summary>
        /// Returns the chunk count only after Close, because before that the last partial chunk has
        /// not been counted yet.
        /// </summary>
        public int GetNumberOfChunks()
        {
            if (!_isClosed)
            {
                return 0;
            }
            return _currentChunkNumber;
        }

        /// <summary>
        /// Frees the current buffers and starts over from chunk 0 so the writer can be used again
        /// after Close.
        /// </summary>
        public void Reset()
        {
            Cleanup();
            _assemblingChunk = new OutputChunkWriterMR<TKey, TValue>(_chunkBufferPool, this);
            _currentChunkNumber = 0;
            _assemblingChunk.Reset(0);
            _isClosed = false;
        }

        /// <summary>
        /// This property is needed in order to ensure that no more pairs are added after the Close method
        /// is called. Close method wraps up the writing operation by ensuring all outstanding calls complete
        /// and any additional clean-up operations are performed (for example flushing all outstanding
        /// changes to the underlying physical device). Can be used by inheritors of the class to protect
        /// against non-permitted calls.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                return _isClosed;
            }
        }

        public void Add(TKey key, byte[] serializedKeyBytes, TValue value)
        {
            // Checked before taking the lock, so an Add racing with Close may get past this test.
            if (_isClosed)
            {
                throw new MapReduceException("The output is closed, cannot add any more objects.");
            }

            lock (_lockObj)
            {
                bool success = _assemblingChunk.Add(key, serializedKeyBytes, value);
                Logger.LogVerboseMsg(String.Format("[ChunkedCollectionWriter.Add] key: {0}, value: {1}, result: {2}", key, value, success));
                // The current chunk is full: it is sent in the background and the entry is retried
                // in a fresh or reused chunk.
                if (!success)
                {
                    // Incremented before Reset so the new chunk gets the next index, e.g. after
                    // chunk 0 is sent the new one is chunk 1.
                    _currentChunkNumber++;
                    _chunksWriting.AddLast(WriteChunkAsync(_assemblingChunk));
                    _assemblingChunk = null;
                    success = _unusedChunks.TryDequeue(out _assemblingChunk);
                    if (!success && _assemblingChunk == null)
                    {
                        _assemblingChunk = new OutputChunkWriterMR<TKey, TValue>(_chunkBufferPool, this);
                    }
                    _assemblingChunk.Reset(_currentChunkNumber);
                    // Failing on an empty chunk means the single entry is larger than a whole
                    // chunk, so retrying again cannot help.
                    if (!_assemblingChunk.Add(key, serializedKeyBytes, value))
                    {
                        throw new MapReduceException(String.Format("Key-value object is too big to fit in the chunk. Maximum chunk size = {0}", _maximumChunkSize));
                    }
                }
            }
        }

        public bool Add(BufferDataOutputStream dataOutput, int entryNumber, TKey key, byte[] serializedKeyBytes, TValue value)
        {
            return PutObject(dataOutput, entryNumber, key, serializedKeyBytes, value);
        }

        /// <summary>
        /// Writes one key-value pair into the chunk without serialization
        /// </summary>
        /// <param name="dataOutput">Stream to be written to</param>
        /// <param name="entryNumber">number of the record</param>
        /// <param name="key">key to write</param>
        /// <param name="serializedKeyBytes">serialized version of the key</param>
        /// <param name="value">value to write</param>
        /// <returns>true if success, false if the stream is overflown</returns>
        public abstract bool PutObject(BufferDataOutputStream dataOutput, int entryNumber, TKey key,
            byte[] serializedKeyBytes, TValue value);


        /// <summary>
        /// Sets up the header of the chunk that goes over the net.
        /// </summary>
        /// <param name="chunk">Buffer into which a chunk was written</param>
        /// <param name="chunkIndex">zero-based number or the chunk in the sequence</param>
        /// <param name="numberOfEntries">Number of entries (key-values pairs) in the given chunk</param>
        public abstract int WriteChunkOut(MemoryStream chunk, int chunkIndex, int numberOfEntries);

        public virtual void InitializeBuffer(MemoryStream buffer, int chunkIndex)
        { }

        /// <summary>
        /// Runs the send on the thread pool; after sending, even a failed one, the chunk writer goes
        /// back to the unused queue for reuse by Add.
        /// </summary>
        protected Task WriteChunkAsync(OutputChunkWriterMR<TKey, TValue> writingChunk)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    writingChunk.Write();
                }
                finally
                {
                    _unusedChunks.Enqueue(writingChunk);
                }
                return default(TValue);
            });
        }

        protected abstract Task<TValue> ScheduleAsyncWrite(Task<TValue> writeOperation);


        protected bool IsOverflown()
        {
            return _assemblingChunk.Overflow;
        }

        #region Dispose pattern support

        bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
        }

        #endregion
    }
}
