using System;
using System.IO;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// One chunk of a partition's map output, read for the reducer. The reply is a buffer header
    /// and, per key, an entry header, the key, and the key's values, each as a 32-bit length and
    /// the value's bytes; the entry's value length covers them all. A key whose values do not fit
    /// in one chunk comes in several replies of that one key: a reply's hash id is the index of the
    /// next value still to be read, or -1 when none is left, and a follow-up request asks for it.
    /// </summary>
    internal class ChunkDescriptor<TKey, TValue>
    {
        private DataGridChunkedCollectionReader<TKey, TValue> _reader;
        private KeyList<TKey, TValue>.KeyValueChunkRequest _request;
        private ChunkBufferPool _followUps;
        private ChunkBuffer _followUpBuffer;
        private MemoryStream _requestBuffer;
        private KeyValueChunkWithHeader _chunk;
        private int _nextValuePosition;

        public ChunkDescriptor(DataGridChunkedCollectionReader<TKey, TValue> reader, KeyList<TKey, TValue>.KeyValueChunkRequest request, ChunkBufferPool followUps)
        {
            _reader = reader;
            _request = request;
            _followUps = followUps;
        }

        /// <summary>
        /// Reads the chunk from the grid into the buffer.
        /// </summary>
        public void Initialize(ChunkBuffer readInto)
        {
            _requestBuffer = _request.CreateRequest();
            _chunk = Read(readInto);
        }

        /// <summary>
        /// Positions the buffer at the next key; false when the chunk has no key left.
        /// </summary>
        public bool PositionToTheNextKey()
        {
            if (!_chunk.ReadNextKeyValueHeader())
            {
                ReleaseFollowUp();
                return false;
            }
            _nextValuePosition = (int)_chunk.GetBuffer().Position + _chunk.GetKeyLength();
            return true;
        }

        /// <summary>
        /// After the key was read: whether it took exactly the length in its header. With
        /// AutoCorrectStreamPosition the values are found by the header alone.
        /// </summary>
        public bool CheckLastKeyLength()
        {
            return _reader.AutoCorrectStreamPosition || _chunk.GetBuffer().Position == _nextValuePosition;
        }

        public MemoryStream GetBuffer()
        {
            return _chunk.GetBuffer();
        }

        /// <summary>
        /// Positions the buffer at the current key's next value, reading a follow-up reply when
        /// this one has no more of them; false when the key has no value left.
        /// </summary>
        public bool HasNext()
        {
            _chunk.GetBuffer().Position = _nextValuePosition;
            while (_chunk.IsNextKeyReached())
            {
                if (_chunk.GetCookie() == -1)
                {
                    return false;
                }
                ChunkBuffer followUp = _followUps.GetBuffer();
                _request.FollowUpRequest(_requestBuffer, _chunk.GetCookie(), _request.GetChunkSize());
                KeyValueChunkWithHeader chunk = Read(followUp);
                ReleaseFollowUp();
                _followUpBuffer = followUp;
                _chunk = chunk;
                if (!PositionToTheNextKey())
                {
                    return false;
                }
                _chunk.GetBuffer().Position = _nextValuePosition;
            }
            int valueLength = Structures.getInt(_chunk.GetBuffer());
            _nextValuePosition = (int)_chunk.GetBuffer().Position + valueLength;
            return true;
        }

        private KeyValueChunkWithHeader Read(ChunkBuffer readInto)
        {
            StateServerKey key = NamedMapServerTransport<TKey, TValue>.GetStateServerKey(_reader.AppId, _reader.PartitionNumber, NamedMapConstants.HSV_RDKVP_OP, true);
            int resFlags;
            ReadResult readResult = new NamedMapDataAccessor().ReadData(key, _requestBuffer.GetBuffer(), (int)_requestBuffer.Length, ref readInto, out resFlags);
            if (readResult.Status != StateServerResult.RESULT_SUCCESS)
            {
                throw new MapReduceException(String.Format("Cannot read a chunk of the map output of partition {0}: {1}", _reader.PartitionNumber, readResult.Status));
            }
            if (!readInto.IsMemoryMappedFile())
            {
                readInto.SetBuffer(new MemoryStream(readResult.Bytes));
            }
            KeyValueChunkWithHeader chunk = new KeyValueChunkWithHeader(false, 0, _reader.AutoCorrectStreamPosition);
            chunk.Initialize(readInto);
            return chunk;
        }

        private void ReleaseFollowUp()
        {
            if (_followUpBuffer != null)
            {
                _followUpBuffer.Release();
                _followUpBuffer = null;
            }
        }
    }
}
