/*
 * Pools reusable chunk buffers backed either by in-process MemoryStreams or by memory-mapped files
 * identified by a StateServerKey. ChunkBufferPool hands buffers out through GetBuffer, which waits
 * on a semaphore so that no more than the configured number are out at once. It reuses queued idle
 * buffers and allocates new ones when the queue is empty. A ChunkBuffer created by the pool
 * remembers it, so its Release goes through ReleaseBuffer, which frees a semaphore slot and then
 * either resets and queues the buffer or deallocates it. A buffer with no pool frees its mapped
 * file on Release instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Sydavan.Dotnet.Interop;

namespace Sydavan.Client.Concurrent
{
    /// <summary>
    /// Wraps one byte stream plus, for memory-mapped buffers, the key and home host of the mapped
    /// file; _bInstanceIsInUse keeps a buffer from being returned to its pool twice.
    /// </summary>
    internal class ChunkBuffer
    {
        private ChunkBufferPool _pool;
        private System.IO.MemoryStream _buffer;
        private StateServerKey? _memoryMappedFileDescriptor;
        private System.Net.IPAddress _memoryMappedFileHomeHost;
        private bool _bUsingMemoryMappedFile;
        private bool _bInstanceIsInUse;
        private Object lockObj = new Object();

        /// <summary>
        /// Used for memory-mapped buffers; the stream stays null until InitializeMemoryMappedFile
        /// supplies it.
        /// </summary>
        public ChunkBuffer()
        {
            _bUsingMemoryMappedFile = true;
        }

        /// <summary>
        /// Used for in-memory buffers; because _buffer is set here, calling
        /// InitializeMemoryMappedFile on such an instance throws.
        /// </summary>
        public ChunkBuffer(System.IO.MemoryStream buffer)
        {
            _bUsingMemoryMappedFile = false;
            _buffer = buffer;
        }
        
        public void InitializeMemoryMappedFile(StateServerKey memoryMappedFileDescriptor, System.IO.MemoryStream buffer, System.Net.IPAddress homeAddress)
        {
            // Only a buffer with no stream and no descriptor, such as a new memory-mapped one or
            // one emptied by DeallocateMMF, may be initialized.
            if (_buffer != null || _memoryMappedFileDescriptor != null)
            {
                throw new InvalidOperationException("Memory mapped file was already associated with this class instance. "
                    + "Call the DeallocateMMF() method first and then try calling this method again.");
            }
            lock (lockObj)
            {
                _bUsingMemoryMappedFile = true;
                _memoryMappedFileDescriptor = memoryMappedFileDescriptor;
                _memoryMappedFileHomeHost = homeAddress;
                _buffer = buffer;
            }
        }

        public void SetBuffer(System.IO.MemoryStream buffer)
        {
            _buffer = buffer;
        }

        public void Reset()
        {
            lock (lockObj)
            {
                // Makes the full capacity writable again and rewinds, so the next user starts at 0
                // with the whole buffer available.
                _buffer.SetLength(_buffer.Capacity);
                _buffer.Seek(0, System.IO.SeekOrigin.Begin);
            }
        }

        public bool IsMemoryMappedFile()
        {
            return _bUsingMemoryMappedFile;
        }

        public bool IsMemoryMappedFileInitialized()
        {
            return _memoryMappedFileDescriptor != null;
        }

        public StateServerKey? MemoryMappedFileDescriptor { get { return _memoryMappedFileDescriptor; } }

        public System.IO.MemoryStream Buffer { get { return _buffer; } }

        public void Release()
        {
            if (_pool != null)
            {
                // A second Release of the same buffer, or a Release of a buffer that was never
                // handed out, is ignored, so each GetBuffer frees at most one semaphore slot.
                if (!_bInstanceIsInUse) { return; }

                _bInstanceIsInUse = false;
                // Locks the same pool object that SetPool locks.
                lock (_pool)
                {
                    _pool.ReleaseBuffer(this);
                }
            }
            else
            {
                // Without a pool the buffer is not reused, so its mapped file is freed directly.
                DeallocateMMF();
            }
        }

        public void DeallocateMMF()
        {
            // Does nothing for in-memory buffers or before a mapped file is attached, so the pool
            // can call it on any buffer.
            if (_bUsingMemoryMappedFile && _memoryMappedFileDescriptor != null)
            {
                lock (lockObj)
                {
                    try
                    {
                        CMapKVAccessor accessor = new CMapKVAccessor((StateServerKey)MemoryMappedFileDescriptor);
                        // Removes the mapped file's object on the server; if that fails, the
                        // descriptor is kept and the error message carries it and the home host.
                        accessor.Remove();
                    }
                    catch (StateServerException e)
                    {
                        throw new InvalidOperationException(String.Format("Failed to de-allocate the memory mapped file (MFF). "
                            + "MMF descriptior: {0}, MMF home host: {1}", _memoryMappedFileDescriptor, _memoryMappedFileHomeHost), e);
                    }
                    _buffer = null;
                    _memoryMappedFileDescriptor = null;
                    _memoryMappedFileHomeHost = null;
                }
            }
        }

        public void SetPool(ChunkBufferPool pool)
        {
            lock (pool)
            {
                _pool = pool;
            }
        }

        public void SetInUse(bool inUse)
        {
            this._bInstanceIsInUse = inUse;
        }

        public override String ToString()
        {
            return String.Format("ChunkBuffer[pool={0}, buffer={1}, memoryMappedFileDescriptor={2}, memoryMappedFileHomeHost={3}, memoryMappedFile={4}, inUse={5}]",
                _pool, _buffer, _memoryMappedFileDescriptor, _memoryMappedFileHomeHost, _bUsingMemoryMappedFile, _bInstanceIsInUse);
        }
    }

    internal class ChunkBufferPool
    {
        private int _maxNumberOfBuffersToUse;
        private int _bufferSize;
        private bool _useMemoryMappedFile;
        private Semaphore _availableBuffers;
        private ConcurrentQueue<ChunkBuffer> _buffers = new ConcurrentQueue<ChunkBuffer>();

        /// <summary>
        /// The semaphore starts with every slot free; each GetBuffer takes one and each
        /// ReleaseBuffer gives one back. With 3072 slots, for example, the 3073rd GetBuffer waits
        /// until a buffer is released.
        /// </summary>
        public ChunkBufferPool(int maxNumberOfBuffersToUse, int bufferSize, bool useMemoryMappedFile)
        {
            _maxNumberOfBuffersToUse = maxNumberOfBuffersToUse;
            _bufferSize = bufferSize;
            _useMemoryMappedFile = useMemoryMappedFile;
            _availableBuffers = new Semaphore(maxNumberOfBuffersToUse, maxNumberOfBuffersToUse);
        }

        public ChunkBuffer GetBuffer()
        {
            _availableBuffers.WaitOne();

            ChunkBuffer availableBuffer = null;
            try
            {
                // An empty queue leaves availableBuffer null, which leads to a fresh allocation
                // below, so buffers are created only as needed, up to the semaphore limit.
                _buffers.TryDequeue(out availableBuffer);
            }
            catch { }
            if (availableBuffer == null)
            {
                availableBuffer = AllocateBuffer(_bufferSize);
            }

            availableBuffer.SetInUse(true);
            return availableBuffer;
        }

        public void ReleaseBuffer(ChunkBuffer toRelease)
        {
            // The slot is freed first, even for a null argument, so each call gives back one slot.
            _availableBuffers.Release();
            if (toRelease != null)
            {
                // A buffer is kept for reuse only if its kind matches the pool and its stream
                // holds at least the pool's buffer size. Otherwise it is reset and deallocated,
                // which frees a mapped file and leaves an in-memory buffer out of the queue.
                if (toRelease.IsMemoryMappedFile() == this._useMemoryMappedFile && toRelease.Buffer != null && toRelease.Buffer.Capacity >= this._bufferSize)
                {
                    toRelease.Reset();
                    try
                    {
                        _buffers.Enqueue(toRelease);
                    }
                    catch
                    {
                        // If queuing fails, the buffer's mapped file is freed rather than kept.
                        toRelease.DeallocateMMF();
                    }
                }
                else
                {
                    toRelease.Reset();
                    toRelease.DeallocateMMF();
                }
            }
        }

        /// <summary>
        /// Empties the idle queue and frees the mapped file of each queued buffer. Buffers that are
        /// handed out are untouched, and later GetBuffer calls allocate new ones. Semaphore slots
        /// do not change, because idle buffers already gave theirs back.
        /// </summary>
        public void FreeMemory()
        {
            ChunkBuffer elem = null;
            lock (_buffers)
            {
                do
                {
                    try
                    {
                        _buffers.TryDequeue(out elem);
                    }
                    catch { }
                    if (elem != null)
                    {
                        elem.DeallocateMMF();
                    }
                } while (elem != null);
            }
        }

        protected ChunkBuffer AllocateBuffer(int size)
        {
            ChunkBuffer buffer;
            if (_useMemoryMappedFile)
            {
                buffer = new ChunkBuffer();
            }
            else
            {
                buffer = new ChunkBuffer(new System.IO.MemoryStream(size));
            }
            // Links the buffer to this pool so its Release comes back through ReleaseBuffer.
            buffer.SetPool(this);
            return buffer;
        }

        public int BufferSize { get { return _bufferSize; } }

        public bool UseMemoryMappedFiles { get { return _useMemoryMappedFile; } }

        public int MaxNumberOfBuffersToUse { get { return _maxNumberOfBuffersToUse; } }

        public override String ToString()
        {
            // memoryIdle is the queued buffer count times the buffer size; for example, 4 idle
            // buffers of 1024 bytes report 4096.
            return String.Format("ChunkBufferPool[maxNumberOfBuffersToUse={0}, bufferSize={1}, useMemoryMappedFile={2}, memoryIdle={3}]",
                _maxNumberOfBuffersToUse, _bufferSize, _useMemoryMappedFile, _buffers.Count * _bufferSize);
        }
    }
}
