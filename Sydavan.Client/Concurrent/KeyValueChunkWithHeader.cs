/*
 * Reads a chunk response laid out as a buffer header followed by entries, each made of a key-value
 * header, key bytes and value bytes. Initialize reads the buffer header, keeps its hash_id as the
 * cookie and its key count, and trims the stream to buflen. ReadNextKeyValueHeader then seeks to
 * the next entry, reads its header and computes where the following entry starts. Callers read the
 * key and value between calls and can use SetNextKeyPosition and SetNextValuePosition to move past
 * them or to check that they have not read too far.
 */
using System;
using System.Net.Configuration;
using System.IO;

namespace Sydavan.Client.Concurrent
{
    internal class KeyValueChunkWithHeader
    {
        private MemoryStream _buffer;
        private ChunkBuffer _chunkBuffer;
        /// <summary>
        /// When true, the Set…Position methods move the stream. When false, they only report
        /// whether the caller is still within bounds.
        /// </summary>
        private bool _autoCorrectStreamPosition;

        private Structures.HSV_BUF_HDR _header;
        private Structures.HSV_KVAL_HDR _kvHeader;
        private Structures.HSV_KVAL_FIXEDVAL_HDR _kvHeaderFixed;
        private bool _valueIsFixedLength;
        private int _fixedValueLength;

        private int _keyLength;
        private int _valueLength;

        /// <summary>
        /// Copied from the buffer header's hash_id field.
        /// </summary>
        private int _cookie;
        private int _keyId;
        private int _keysLeft;
        /// <summary>
        /// Offset of the next entry header. After a header is read, this is the end of that header
        /// plus the key length plus the value length.
        /// </summary>
        private int _nextEntryPosition;

        public KeyValueChunkWithHeader(bool valueIsFixedLength, int fixedValueLength, bool autoCorrectStreamPosition)
        {
            this._fixedValueLength = fixedValueLength;
            this._valueIsFixedLength = valueIsFixedLength;
            this._autoCorrectStreamPosition = autoCorrectStreamPosition;

            this._header = new Structures.HSV_BUF_HDR();
            if (valueIsFixedLength)
            {
                this._kvHeaderFixed = new Structures.HSV_KVAL_FIXEDVAL_HDR();
            }
            else
            {
                this._kvHeader = new Structures.HSV_KVAL_HDR();
            }
        }

        /// <summary>
        /// A null chunk buffer clears _chunkBuffer and reads no header.
        /// </summary>
        public void Initialize(ChunkBuffer chunkBuffer)
        {
            this._chunkBuffer = chunkBuffer;
            if (chunkBuffer != null)
            {
                this._buffer = chunkBuffer.Buffer;
                this._buffer.Position = 0;
                Structures.read_HSV_BUF_HDR(this._buffer, this._header);
                this._cookie = this._header.hash_id;
                this._keysLeft = this._header.nkeys;
                this._buffer.SetLength(this._header.buflen); //Even if the buffer contains more data...we don't want to read further than buflen so set the length
                // The first entry starts right after the buffer header.
                this._nextEntryPosition = Structures.sizeof_HSV_BUF_HDR;
            }
        }

        public bool ReadNextKeyValueHeader()
        {
            if (this._buffer == null)
            {
                throw new InvalidOperationException("Chunk buffer is null. Number of keys: " + _header.nkeys);
            }

            // The stream is always re-sought to the computed entry start, so however much of the
            // previous key or value the caller read does not matter.
            _buffer.Position = _nextEntryPosition;
            if (this._keysLeft == 0)
            {
                // Once every key has been read, leftover bytes count as corruption, except for
                // memory-mapped buffers.
                if (this._buffer.Position != this._buffer.Length && !this._chunkBuffer.IsMemoryMappedFile())
                {
                    throw new InvalidOperationException("Corrupt the key-value chunk. Number of keys: " + _header.nkeys);
                }
                else
                {
                    return false;
                }
            }

            if (this._valueIsFixedLength)
            {
                Structures.read_HSV_KVAL_FIXEDVAL_HDR(this._buffer, this._kvHeaderFixed);
                this._valueLength = this._fixedValueLength;
                this._keyLength = this._kvHeaderFixed.keylen;
                this._keyId = this._kvHeaderFixed.key_id;
            }
            else
            {
                Structures.read_HSV_KVAL_HDR(this._buffer, this._kvHeader);
                this._valueLength = this._kvHeader.vallen;
                this._keyLength = this._kvHeader.keylen;
                this._keyId = this._kvHeader.key_id;
            }

            // For example, a header ending at offset 40 with a key of 8 and a value of 12 puts the
            // next entry at 60.
            this._nextEntryPosition = (int)this._buffer.Position + this._keyLength + this._valueLength;
            // An entry that would run past the trimmed length is rejected before the key count
            // drops.
            if (this._nextEntryPosition > this._buffer.Length)
            {
                throw new InvalidOperationException("Invalid key-value chunk format: key-values size in the header is less then remaining buffer size. " + this);
            }

            this._keysLeft--;

            return true;
        }

        public int GetKeyLength()
        {
            return _keyLength;
        }

        /// <summary>
        /// Moves relative to the current position, with no bounds check.
        /// </summary>
        public void Skip(int length)
        {
            _buffer.Position = _buffer.Position + length;
        }

        public int GetCookie()
        {
            return _cookie;
        }

        public int GetKeyId()
        {
            return _keyId;
        }

        public int GetKeysLeft()
        {
            return _keysLeft;
        }

        public bool IsEndReached()
        {
            return (this._buffer.Length - this._buffer.Position) == 0;
        }

        public bool IsNextKeyReached()
        {
            return this._buffer.Position == this._nextEntryPosition;
        }

        public MemoryStream GetBuffer()
        {
            return _buffer;
        }

        public ChunkBuffer GetChunkBuffer()
        {
            return _chunkBuffer;
        }

        /// <summary>
        /// _nextEntryPosition minus _valueLength is where the value begins, just past the key. In
        /// the example above that is 60 - 12 = 48.
        /// </summary>
        public bool SetNextKeyPosition()
        {
            bool result = true;
            if (_autoCorrectStreamPosition)
            {
                this._buffer.Position = this._nextEntryPosition - this._valueLength;
            }
            else
            {
                result = (this._buffer.Position <= this._nextEntryPosition - this._valueLength);
            }
            return result;
        }

        /// <summary>
        /// Moves to, or checks against, the start of the next entry, just past the value.
        /// </summary>
        public bool SetNextValuePosition()
        {
            bool result = true;
            if (_autoCorrectStreamPosition)
            {
                this._buffer.Position = this._nextEntryPosition;
            }
            else
            {
                result = (this._buffer.Position <= this._nextEntryPosition);
            }
            return result;
        }

        public override string ToString()
        {
            return $"KeyValueChunkWithHeader: header={_header}, kvHeader={_kvHeader}, valueIsFixedLength={_valueIsFixedLength}, fixedValueLength={_fixedValueLength}, keyLength={_keyLength}, valueLength={_valueLength}, keysLeft={_keysLeft}, nextEntryPosition={_nextEntryPosition}";
        }

    }
}
