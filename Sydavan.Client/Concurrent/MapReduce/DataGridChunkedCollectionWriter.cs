/*
 * Serializes map output key-value pairs into chunk buffers and stores each chunk in the grid under
 * a key built from the invocation id and the partition number. The base ChunkedCollectionWriter
 * calls InitializeBuffer when a chunk is reset, which leaves room for the list header. It calls
 * PutObject for each pair, which appends an entry header, the key and the value, and returns false
 * once the buffer overflows. It calls WriteChunkOut on a pool thread, which writes the list header
 * with the entry count and puts the bytes, with a bounded number of retries.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Sydavan.Dotnet.Interop;

namespace Sydavan.Client.Concurrent.MapReduce
{
    internal class DataGridChunkedCollectionWriter<IK, IV, MK, MV> : ChunkedCollectionWriter<MK, MV>
    {
        private static string WriterId = "DataGridChunkedCollectionWriter";
        private bool _fixedValueLength;
        private int _expectedValueLength;
        private int _hashTableSize;
        private int _partitionNumber;
        private uint _appId;
        private int _keyValueHeaderSize;
        private int _maxPendingChunks;
        private CustomSerializer<MK> _keySerializer;
        private CustomSerializer<MV> _valueSerializer;
        private ServerConnectionPool _serverConnectionPool;

        /// <summary>
        /// The pool has MaxMemoryKB / OutputChunkSizeKB buffers, at least one: with 500 and 1024
        /// the division gives 0, so one 1 MB buffer is used.
        /// </summary>
        public DataGridChunkedCollectionWriter(RunMapContext<IK, IV, MK, MV> context, int partitionNumber)
            : base(ChunkBufferPoolFactory.CreateOrGetBufferPool(context.GetType().Name,
                Math.Max(context.MaxMemoryKB / context.OutputChunkSizeKB, 1), 1024 * context.OutputChunkSizeKB, false))
        {
            _serverConnectionPool = ServerConnectionPool.GetInstance();
            _hashTableSize = context.HashTableSize;
            _partitionNumber = partitionNumber;
            _appId = context.InvocationId;
            _keySerializer = (CustomSerializer<MK>) Utils.Instantiate(context.MapperWrapper.KeySerializer);
            _valueSerializer = (CustomSerializer<MV>) Utils.Instantiate(context.MapperWrapper.ValueSerializer);
            _maxPendingChunks = _chunkBufferPool.MaxNumberOfBuffersToUse;
            _fixedValueLength = context.ValuesAreFixedLength;
            // Fixed-length values get a header written without a value length, since every value
            // must be _expectedValueLength bytes.
            _keyValueHeaderSize = _fixedValueLength ? Structures.sizeof_HSV_KVAL_FIXEDVAL_HDR : Structures.sizeof_HSV_KVAL_HDR;
            _expectedValueLength = context.FixedValueLength;
            Logger.LogInfo(String.Format("DG writer initialized: partition={0}", partitionNumber));
        }

        // Must be called once one and is not multithread safe!
        public override bool PutObject(BufferDataOutputStream dataOutput, int entryNumber, MK key,
            byte[] serializedKeyBytes, MV value)
        {
            MemoryStream byteBuffer = dataOutput.Buffer;
            long skipKeyBytesPosition;

            long startWritingEntryPosition;
            long entryEndPosition;
            long startWritingValuePosition;
            startWritingEntryPosition = byteBuffer.Position;

            // Entry is 
            // key length -> 4 byte
            // value length -> 4 byte
            // key
            // value

            // Write key length in the next 4 bytes
            if (startWritingEntryPosition + _keyValueHeaderSize >= byteBuffer.Length)
            {
                // There must be at least one byte past the header. A false result makes the chunk
                // writer send this chunk and retry the pair in a fresh one.
                return false;
            }

            // Remember where to write the key length after we know the actual length
            byteBuffer.Position = startWritingEntryPosition + _keyValueHeaderSize;

            // Header space is skipped now and filled in once the key and value lengths are known.
            skipKeyBytesPosition = byteBuffer.Position;

            // The key is written first, to allow parsing w/o key copy
            bool hasSerializedKeyBytes = serializedKeyBytes != null && serializedKeyBytes.Length != 0;
            // Pre-serialized key bytes are copied as is; an empty array counts as absent, and the
            // key is then serialized here.
            if (hasSerializedKeyBytes)
            {
                try
                {
                    dataOutput.Write(serializedKeyBytes, 0, serializedKeyBytes.Length);
                }
                catch (Exception e)
                {
                    // string.Format lazy evaluation: Do not evaluate unless exception
                    throw new MapReduceException(
                        string.Format("Cannot write the serialized key value into a memory stream. Key: {0}, key's length: {1}.", key.ToString(), skipKeyBytesPosition), e);
                }
                if (dataOutput.IsOverflown())
                {
                    return false;
                }
            }
            else
            {
                _keySerializer.Serialize(dataOutput.GetStream(), key);
            }
            // IsOverflown checks the assembling chunk, which is the stream passed in when the call
            // comes through the chunk writer's Add.
            if (IsOverflown())
            {
                return false;
            }

            // Remember the key length
            skipKeyBytesPosition = byteBuffer.Position - skipKeyBytesPosition;

            startWritingValuePosition = byteBuffer.Position;

            _valueSerializer.Serialize(dataOutput.GetStream(), value);

            if (IsOverflown())
            {
                return false;
            }

            // Remember the value length
            startWritingValuePosition = byteBuffer.Position - startWritingValuePosition;

            // From here the two position variables hold lengths: an entry at 100 with an 8-byte
            // key and a 16-byte value ends at 100 + header size + 24.
            entryEndPosition = byteBuffer.Position;
            byteBuffer.Position = startWritingEntryPosition;
            if (_fixedValueLength)
            {
                // A fixed-length value of the wrong size is an error, not an overflow, so it
                // throws instead of returning false.
                if (startWritingValuePosition != _expectedValueLength)
                {
                    throw new MapReduceException(String.Format("Invalid value length: {0}; expected: {1}", startWritingValuePosition, _expectedValueLength));
                }
                Structures.write_HSV_KVAL_FIXEDVAL_HDR(byteBuffer, (int)skipKeyBytesPosition, 0);
            }
            else
            {
                Structures.write_HSV_KVAL_HDR(byteBuffer, (int)skipKeyBytesPosition, 0, (int)startWritingValuePosition);
            }
            // The chunk writer records this position as the next entry's start once true is
            // returned; a false return leaves a partial entry, which Write truncates away.
            byteBuffer.Position = entryEndPosition;

            return true;
        }

        private void SetUpChunkHeader(MemoryStream buffer, byte flags, int hashTableSize, int nKeys, int valueLength)
        {
            buffer.Position = 0;
            Structures.write_HSV_KVLIST_HDR(buffer, flags, hashTableSize, nKeys, valueLength);
        }

        private void SetUpChunkHeader(MemoryStream buffer, int numberOfKeysInTheChunk)
        {
            SetUpChunkHeader(buffer, (byte) (_fixedValueLength ? NamedMapConstants.KVL_FLAG_FIXED_VALLEN : 0), _hashTableSize, numberOfKeysInTheChunk,
                _fixedValueLength ? _expectedValueLength : 0);
        }

        protected override Task<MV> ScheduleAsyncWrite(Task<MV> writeOperation)
        {
            // Writes are queued per partition on the shared connection pool, with
            // _maxPendingChunks passed as the pending limit.
            return _serverConnectionPool.ScheduleWriteOperation(WriterId, writeOperation, _partitionNumber, _maxPendingChunks);
        }

        public override int WriteChunkOut(MemoryStream chunk, int chunkIndex, int numberOfEntries)
        {
            // The list header is written only now, at offset 0, because the entry count is known
            // only when the chunk is sent.
            SetUpChunkHeader(chunk, numberOfEntries);
            StateServerKey chunkKey = NamedMapServerTransport<MK, MV>.GetStateServerKey(_appId, _partitionNumber, NamedMapConstants.HSV_IS_KVPS, true);
            // ToArray copies the stream up to its Length, which Write has cut to the last complete
            // entry.
            ObjectArray<object> array = new ObjectArray<object>(chunk.ToArray(), 0, (int)chunk.Length);
            CMapKVAccessor accessor = new CMapKVAccessor(chunkKey);
            int retVal = NamedMapConstants.SOSSLIB_PUT_GENERIC_RETURN_FAILED;
            int chunkCount = 0;
            int expectedVersion = 0;
            // retVal starts as the failure code, so the first put is always attempted; the loop
            // stops at the first other code or after MAX_PUT_ATTEMPTS.
            for (int i = 0; i < NamedMapConstants.MAX_PUT_ATTEMPTS && retVal == NamedMapConstants.SOSSLIB_PUT_GENERIC_RETURN_FAILED; ++i)
            {
                accessor.Put(array.bytes, array.offset, array.count, expectedVersion, numberOfEntries, NamedMapConstants.SOSSLIB_PUT_USE_NO_REPLICAS, ref retVal, ref chunkCount);
            }
            Logger.LogVerboseMsg(string.Format("[DGCCW.WriteChunkOut] numberOfEntries: {0}, objVersion: {1}", numberOfEntries, retVal));


            // The exception ends the write task, and the base Close rethrows the first such
            // failure.
            if (retVal == NamedMapConstants.SOSSLIB_PUT_GENERIC_RETURN_FAILED)
            {
                throw new StateServerException(null, NamedMapConstants.SOSSLIB_PUT_FAILED,
                    null, string.Format("Error occurred while writing key-value chunk. Return code = {0}", retVal));
            }

            return retVal;
        }

        public override void InitializeBuffer(MemoryStream buffer, int chunkIndex)
        {
            // Entries start right after the room reserved for the list header, which WriteChunkOut
            // fills in.
            buffer.Position = Structures.sizeof_HSV_KVLIST_HDR;
        }

        public override void Close()
        {
            base.Close();
        }
    }
}
