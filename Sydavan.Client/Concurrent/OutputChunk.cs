/*
 * Serializes key/value pairs for one partition into a pooled ChunkBuffer and sends the filled
 * chunk to the map server as a single put. Reset must be called with a buffer before PutKeyValue,
 * and it leaves room at the front for the list header, which WriteChunkOut fills in once the key
 * count is known. PutKeyValue tracks the end of the last written pair, the key count and a block
 * estimate. WriteChunkOut cuts the buffer at that end, writes the header, sizes the request from
 * the block estimate and retries the put while it gets the generic failure code.
 */
using System;
using System.Linq;
using Sydavan.Dotnet.Interop;

namespace Sydavan.Client.Concurrent
{
    internal class OutputChunk<TKey, TValue>
    {
        private ChunkBuffer _chunkBuffer;
        private BufferDataOutputStream _stream = null;

        private bool _fixedValueLength;
        private int _valueLength;

        private int _numberOfKeys;
        private int _chunkEndPosition;
        private int _numberOfBlocks;

        private CustomSerializer<TKey> _keySerializer;
        private CustomSerializer<TValue> _valueSerializer;

        private uint _appId;
        private int _partition;
        private AvailabilityMode _availabilityMode;
        /// <summary>
        /// Set when a put reports a stale map in its output flags, and it stays set for the life of
        /// the chunk.
        /// </summary>
        private bool _isGatewayListStale;

        public OutputChunk(uint appId, int partition, CustomSerializer<TKey> keySerializer, CustomSerializer<TValue> valueSerializer,
            bool fixedValueLength, int valueLength, AvailabilityMode availabilityMode)
        {
            _fixedValueLength = fixedValueLength;
            _valueLength = valueLength;
            _keySerializer = keySerializer;
            _valueSerializer = valueSerializer;

            _appId = appId;
            _partition = partition;
            _availabilityMode = availabilityMode;
        }

        public void Reset(ChunkBuffer buffer)
        {
            if (buffer != null)
            {
                System.IO.MemoryStream outputBuffer = buffer.Buffer; 
                outputBuffer.Position = 0;
                outputBuffer.SetLength(outputBuffer.Capacity);
                // Writing starts after the header space, so pair data never has to move when the
                // header is later written at offset 0.
                outputBuffer.Position = Structures.sizeof_HSV_KVLIST_HDR;

                _stream = BufferDataOutputStream.WrapWithOutput(outputBuffer, false);
            }
            // Counters restart at zero so a reused chunk carries nothing over from its previous
            // contents.
            _numberOfKeys = 0;
            _numberOfBlocks = 0;
            _chunkEndPosition = 0;
            _chunkBuffer = buffer;
        }

        public bool PutKeyValue(object key, byte[] keySerializedBytes, object value)
        {
            bool written = NamedMapServerTransport<TKey, TValue>.WriteKeyValue(_stream, key, keySerializedBytes, _keySerializer, value, _valueSerializer, 0, _fixedValueLength, _valueLength);

            if (written)
            {
                // Size of the pair just written, measured from the end of the previous pair. A
                // stream that moves from 500 to 800 gives 300 bytes, counted as ceil(304 /
                // HSV_DEF_BLOCK_SZ) blocks.
                int pairSizeInBytes = (int)_stream.Buffer.Position - _chunkEndPosition;
                _numberOfBlocks += (int)Math.Ceiling((pairSizeInBytes + 4) / (double)NamedMapConstants.HSV_DEF_BLOCK_SZ);
                _numberOfKeys++;
                _chunkEndPosition = (int)_chunkBuffer.Buffer.Position;
                return true;
            }

            // Counters and the end position are left untouched, so a failed write does not count
            // toward the chunk.
            return false;
        }

        //writes the filled part of the chunk out to the server
        public ChunkBuffer WriteChunkOut()
        {
            System.IO.MemoryStream buffer = _chunkBuffer.Buffer;
            if (_chunkEndPosition == 0)
            {
                // A chunk that never received a pair is not sent; its buffer is returned for
                // release.
                return _chunkBuffer;
            }
            // set the chunk length to data size written
            buffer.SetLength(_chunkEndPosition);
            // Rewinds so the header is written over the space that Reset reserved.
            buffer.Position = 0;
            // write the chunk header. 
            byte flags = 8;
            // With fixed-length values the header carries _valueLength and this flag; otherwise it
            // carries 0.
            if (_fixedValueLength)
            {
                flags |= NamedMapConstants.KVL_FLAG_FIXED_VALLEN;
            }
            Structures.write_HSV_KVLIST_HDR(buffer, flags, NamedMapConstants.HASHTABLE_SIZE, _numberOfKeys,
                _fixedValueLength ? _valueLength : 0);

            // OK, we've got a chunk ready to go out.
            StateServerKey mapServerKey = NamedMapServerTransport<TKey, TValue>.GetStateServerKey(_appId, _partition,
                NamedMapConstants.HSV_CM_PUTKVPS_OP, true);

            // The declared size is the larger of MIN_BLOCKS_PER_CHUNK and the block estimate,
            // times 136 bytes, plus the header size; for example, 10 blocks above the minimum give
            // 1360 bytes plus the header.
            int size = Math.Max(NamedMapConstants.MIN_BLOCKS_PER_CHUNK, (_numberOfBlocks))
                * (48 + 16 + 64 + 8) + Structures.sizeof_HSV_KVLIST_HDR;
            // After the header write, Position sits just past the header, so remaining is the
            // length of the pair data; data longer than the declared size throws.
            long remaining = buffer.Length - buffer.Position;
            
            if (remaining > size)
            {
                throw new BulkLoaderException(String.Format("Error calculating the chunk size; calculated: {0}, bytes remaining: {1}", size, remaining));
            }

            ObjectArray<object> objectArray = new ObjectArray<object>(buffer.GetBuffer(), 0, (int)buffer.Length);

            int returnCode = NamedMapConstants.SOSSLIB_PUT_GENERIC_RETURN_FAILED;
            CMapKVAccessor accessor = new CMapKVAccessor(mapServerKey);
            // Retries only while the result is the generic failure code, up to MAX_PUT_ATTEMPTS
            // times; any other code ends the loop.
            for (int i = 0; i < NamedMapConstants.MAX_PUT_ATTEMPTS && returnCode == NamedMapConstants.SOSSLIB_PUT_GENERIC_RETURN_FAILED; i++)
            {
                int putMode = 0;
                int pOutFlags = 0;
                // In NoReplicas mode the put passes the no-replicas mode flag.
                if (_availabilityMode == AvailabilityMode.NoReplicas)
                {
                    putMode = NamedMapConstants.SOSSLIB_PUT_USE_NO_REPLICAS;
                }
                accessor.Put(objectArray.bytes, objectArray.offset, objectArray.count, size, _numberOfKeys, putMode, ref returnCode, ref pOutFlags);
                if ((pOutFlags & NamedMapConstants.SOSSLIB_MAP_IS_STALE) > 0)
                {
                    _isGatewayListStale = true;
                }
            }

            // Results of 16777213 and from 6 to 16777213 count as success; anything else gives
            // the buffer back to the pool, as the sending task cannot, and throws.
            if (returnCode == NamedMapConstants.HSV_BAD_VERNO
                || returnCode < NamedMapConstants.HSV_LOW_VERNO
                || returnCode > NamedMapConstants.HSV_HIGH_VERNO)
            {
                _chunkBuffer.Release();
                throw new BulkLoaderException(String.Format("Error occurred while writing the key-value chunk. Return code: {0}", returnCode));
            }

            // On success the caller owns the buffer and must release it, as the BulkLoader write
            // task does.
            return _chunkBuffer;
        }

        public int GetNumberOfKeys()
        {
            return _numberOfKeys;
        }

        public bool IsGatewayListStale { get { return _isGatewayListStale; } }
    }
}
