using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Sydavan.Client
{
	/// <summary>
	/// SparseBitmap provides a sparse data structure containing named bits.
	/// Initially, no bits are set, and the indexer returns false for all
	/// bits in the container, even for bits that have never been set.
	///
	/// Bit indices are expressed as integers, starting at zero.
	/// Bits are set and cleared through the indexer.
    ///
    /// Storage for less densely occupied ranges of bits may be a bit space-inefficient
    /// since the 32 bit-flags that are stored with the 4-byte offset are not densely
    /// packed as they are with stateless classes like System.Collections.BitArray.
	/// </summary>
	[Serializable]
	public class SparseBitmap : ISparseBitmapIndexValueType, IConvertibleToIndexValue
	{
		// bits per OffsetValuePair
		private const int BitsPerChunk = 32;

        // bit chunks, sorted by offset for fast searching
        private OffsetValuePair[] _bitChunks;

        // count of valid items in _bitChunks
        private int _chunkCount;

        // current bit length of the bit set (not necessarily same as value in chunks)
        private int _bitLength;

        #region Construction
        /// <summary>
        /// Default constructor, containing no set or clear bit values.
        /// Useful for serialization and passage through remoting or web services.
        /// </summary>
        internal SparseBitmap()
        {
            // One pre-allocated slot lets the first Add or Insert proceed without growing the
            // array.
            _bitChunks = new OffsetValuePair[1];
            _chunkCount = 0;
            _bitLength = 0;
        }

        /// <summary>
        /// Constructs an empty SparseBitmap, containing no set or clear bit values,
        /// with a specified initial bit length.
        /// </summary>
        internal SparseBitmap(int initialBitLength)
        {
            _bitChunks = new OffsetValuePair[1];
            _chunkCount = 0;
            // Only the bit length is set; no chunks exist, so every bit still reads as false.
            _bitLength = initialBitLength;
        }

        /// <summary>
		/// Constructs a SparseBitmap as a copy of another SparseBitmap
		/// </summary>
		internal SparseBitmap(SparseBitmap copyFrom)
		{
            // The copy is sized to the used chunk count, so a source with no chunks yields a
            // zero-length array, which EnsureCapacity later grows to 4.
            _bitChunks = new OffsetValuePair[copyFrom._chunkCount];
            Array.Copy(copyFrom._bitChunks, _bitChunks, copyFrom._chunkCount);
			_chunkCount = copyFrom.ChunkCount;
			_bitLength = copyFrom.BitLength;
		}

        /// <summary>
        /// Constructs a SparseBitmap from a previously serialized sequence of bytes.
        /// </summary>
        /// <param name="bytes">The serialized representation of the SparseBitmap</param>
        internal SparseBitmap(byte[] bytes)
        {
            //if they are the same, then it is guaranteed to be an integral number of
            //OffSetVlaluePairs.
            int offsetValueSize = Marshal.SizeOf(typeof(OffsetValuePair));
            // Integer division truncates, so any length that is not a whole multiple of the pair
            // size fails this round trip and is rejected.
            if (bytes.Length/offsetValueSize * offsetValueSize != bytes.Length)
            {
                throw new ArgumentException("Invalid serialized SparseBitmap");
            }

            // Each chunk takes two Int32 values, so 16 bytes of input give two chunks.
            _chunkCount = bytes.Length / offsetValueSize;
            _bitLength = 0;
            _bitChunks = new OffsetValuePair[_chunkCount];
            
            MemoryStream byteArrayStream = new MemoryStream(bytes);
            BinaryReader reader = new BinaryReader(byteArrayStream);

            //each pair is a contiguous sequence of int, int
            for (int i = 0; i < _chunkCount; i++)
                {
                int offset = reader.ReadInt32();
                _bitChunks[i].ChunkOffset = offset;
                // Chunks arrive in ascending offset order, so the last one read sets the bit
                // length to its offset plus 32; for a final offset of 64 the length becomes 96.
                _bitLength = offset + BitsPerChunk;
                _bitChunks[i].Bits = reader.ReadInt32();
            }
        }

        #endregion // Construction

        #region Properties
        /// <summary>
		/// Gets the number of OffsetValuePairs contained in the structure.
		/// </summary>
		private int ChunkCount
		{
			get { return _chunkCount; }
		}

        /// <summary>
        /// Returns true if the SparseBitmap contains no bits, otherwise false
        /// </summary>
        internal bool IsEmpty
        {
            // Cleared bits never keep a chunk alive, so having no chunks means no set bits even
            // when BitLength is non-zero.
            get { return ChunkCount == 0; }
        }

        /// <summary>
        /// Gets the amount of named bits represented by this object.
        /// </summary>
        internal int BitLength
        {
            get { return _bitLength; }
        }
        #endregion // Properties

        /// <summary>
        /// Clears a SparseBitmap to a copy of the default constructed SparseBitmap,
        /// containing no set or clear bit values.
        /// </summary>
        internal void Clear()
        {
            _bitChunks = new OffsetValuePair[1];
            _chunkCount = 0;
            _bitLength = 0;
        }

        #region BitOperations
        /// <summary>
        /// Provides an indexer for getting and setting bit values by index
        /// </summary>
        internal bool this[int index]
		{
			get
			{
				// A negative result is the complement of the insert position, which the setter
				// passes to Insert to keep chunks sorted.
				int chunkIndex = FindChunkIndexFor(index);
				if (chunkIndex < 0)
				{
					// array without submitted index
					return false;
				}

				return _bitChunks[chunkIndex].GetBit(index);
			}
			set
			{
                // Setting index 9 on a bitmap of length 5 raises the length to 10; the length
                // grows even when the bit is being cleared.
                bool setWithinCurrentRange = index + 1 < _bitLength;

				// if we're setting a bit, we might be increasing the bit length
				if (!setWithinCurrentRange)
				{
					_bitLength = index + 1;
				}
				
				int chunkIndex = FindChunkIndexFor(index);
				if (chunkIndex < 0)
				{
                    // no chunk for that bit index, no need to create one if we are clearing
                    if (!value)
                    {
                        // bits within the current range that are not set rely on the chunk
                        // being absent to represent a 'cleared' bit.
                        return;
                    }

					// Inserting at the complemented search result keeps the chunks sorted by
					// offset, which every merge loop and the binary search rely on.
					Insert(~chunkIndex, new OffsetValuePair(index, value));
				}
				else
				{
					_bitChunks[chunkIndex].SetBit(index, value);

					// Cleanup the list if we are clearing a bit and the rest of the
					// chunk is empty.
                    if (!value && _bitChunks[chunkIndex].Bits == 0)
					{
						RemoveAt(chunkIndex);
					}
				}
			}
		}

        /// <summary>
        /// Performs a bitwise 'AND' between the bits in this instance and all the 
        /// bits in the value argument.
        /// </summary>
        /// <param name="value">An instance of type 'SparseBitmap' with which
        /// to perform the bitwise operation.</param>
        /// <returns>This object, after performing the bitwise acccum. This is the
        /// primary caller's object, no copy is created.</returns>
        internal SparseBitmap And(SparseBitmap value)
        {
            // Both chunk arrays are walked in ascending offset order as a merge; this is valid
            // only because each array stays sorted.
            int offset = 0, otherOffset = 0;
            while (offset < _chunkCount && otherOffset < value._chunkCount)
            {
                int thisChunk = _bitChunks[offset].ChunkOffset;
                int otherChunk = value._bitChunks[otherOffset].ChunkOffset;
                if (thisChunk < otherChunk)
                {
                    // Found chunk in our bit array that has no
                    // counterpart on other, which means that the
                    // result of an 'AND' operation would not
                    // have any set bits in that range, so we
                    // can remove this chunk.
                    RemoveAt(offset);
                    // offset is not advanced as we remove one chunk
                }
                else if (thisChunk > otherChunk)
                {
                    // result independent of this
                    otherOffset++;
                }
                else
                {
                    // A chunk that becomes zero here is removed, as in Clear, since IsEmpty relies
                    // on no chunk being empty.
                    _bitChunks[offset].Bits &=
                        value._bitChunks[otherOffset++].Bits;
                    if (_bitChunks[offset].Bits == 0)
                    {
                        RemoveAt(offset);
                    }
                    else
                    {
                        offset++;
                    }
                }
            }

            // Need to remove any extra chunks in our instance if we ran
            // out of chunks in the provided argument.
            if (offset < _chunkCount)
                RemoveRange(offset, _chunkCount - offset);

            // Adjust the bit length higher if the incoming instance
            // goes further out in bit index.
            if (value._bitLength > _bitLength)
                _bitLength = value._bitLength;
            // The receiver is modified in place; callers wanting to keep the original must copy it
            // first.
            return this;
        }

        /// <summary>
        /// Performs a bitwise 'OR' between the bits in this instance and all the 
        /// bits in the value argument.
        /// </summary>
        /// <param name="value">An instance of type 'SparseBitmap' with which
        /// to perform the bitwise operation.</param>
        /// <returns>This object, after performing the bitwise acccum. This is the
        /// primary caller's object, no copy is created.</returns>
        internal SparseBitmap Or(SparseBitmap value)
        {
            // Walks both sorted chunk lists together; chunks found only in the argument are copied
            // in at the matching position, so the result stays sorted.
            int offset = 0, otherOffset = 0;

            // Merge the common elements.
            while (offset < _chunkCount && otherOffset < value._chunkCount)
            {
                int thisChunk =  _bitChunks[offset].ChunkOffset;
                int otherChunk = value._bitChunks[otherOffset].ChunkOffset;
                if (thisChunk < otherChunk)
                {
                    // result independent of value
                    offset++;
                }
                else if (thisChunk > otherChunk)
                {
                    // result arising from value, which may or may
                    // not be the same length as the primary instance. 
                    Insert(offset++, value._bitChunks[otherOffset++]);
                }
                else
                {
                    _bitChunks[offset++].Bits |= 
                        value._bitChunks[otherOffset++].Bits;
                }
            }

            // While we have remaining elements to copy from the
            // value argument, we will copy those bits to our instance.
            while (otherOffset < value._chunkCount)
                Add(value._bitChunks[otherOffset++]);

            // Adjust the bit length higher if the incoming instance
            // goes further out in bit index.
            if (value._bitLength > _bitLength)
                _bitLength = value._bitLength;
            return this;
        }

        /// <summary>
        /// Inverts all bits of this instance up to its bit length.
        /// </summary>
        internal SparseBitmap Not()
        {
            // Builds a chunk with every bit set: the constructor clears bit 0, and inverting the
            // zero value gives all 32 bits on.
            OffsetValuePair allOn = new OffsetValuePair(0, false);
            allOn.Bits = ~allOn.Bits;

            int chunkOffset = 0;
            // The loop covers whole chunks up to BitLength, so for a length of 40 the bits 40 to
            // 63 of the second chunk are inverted as well.
            for (int currentBitIndex = 0; currentBitIndex < this.BitLength;
                     currentBitIndex += BitsPerChunk)
            {
                // Past the last existing chunk, every remaining range had no set bits, so it
                // becomes fully set.
                if (chunkOffset >= _chunkCount)
                {
                    // reached the end of our chunks, so allocate all the rest of the bits.
                    Add(new OffsetValuePair(currentBitIndex, allOn));
                    chunkOffset++;
                }
                else if (_bitChunks[chunkOffset].ChunkOffset == currentBitIndex)
                {
                    // invert the contents of the chunk
                    _bitChunks[chunkOffset].Bits =
                        ~_bitChunks[chunkOffset].Bits;

                    // eliminate chunk we inverted to false
                    if (_bitChunks[chunkOffset].Bits == 0)
                    {
                        RemoveAt(chunkOffset);
                        // offset not advanced, as we removed array element(s)
                    }
                    else
                    {
                        chunkOffset++;
                    }
                }
                else
                {
                    // allocate a new chunk that is all 'on'
                    Insert(chunkOffset++, 
                        new OffsetValuePair(currentBitIndex, allOn));
                }
            }

            return this;
        }

        /// <summary>
        /// Clears from this instance all bits from the argument of same index.
        /// </summary>
        internal SparseBitmap Clear(SparseBitmap bitsToClear)
        {
            // Only ranges held by both bitmaps change; chunks present only in the argument have
            // nothing to clear here.
            int offset = 0, otherOffset = 0;

            while (offset < _chunkCount && otherOffset < bitsToClear._chunkCount)
            {
                int thisChunk =  _bitChunks[offset].ChunkOffset;
                int otherChunk = bitsToClear._bitChunks[otherOffset].ChunkOffset;
                if (thisChunk < otherChunk)
                {
                    // result independent of value
                    offset++;
                }
                else if (thisChunk > otherChunk)
                {
                    // result arising from value, though no bits to clear this time.
                    otherOffset++;
                }
                else
                {
                    // clear bits out, if we left any set bits, step this array forward;
                    // otherwise, we can remove the element entirely
                    _bitChunks[offset].Bits &= ~bitsToClear._bitChunks[otherOffset++].Bits;
                    if (_bitChunks[offset].Bits == 0)
                    {
                        RemoveAt(offset);
                        // do not adjust offsets as we removed an element
                    }
                    else
                    {
                        offset++;
                    }
                }
            }

            // any remaining elements of the values are ignored
            // because they are not included in this instance.
            return this;
        }

        /// <summary>
        /// Returns true if there are any bits that have same index in both this instance
        /// and the parameter 'value'.
        /// </summary>
        internal bool MatchesAny(SparseBitmap value)
        {
            // Stops at the first shared chunk with an overlapping bit; ranges held by only one
            // side can never overlap.
            int offset = 0, otherOffset = 0;
            while (offset < _chunkCount && otherOffset < value._chunkCount)
            {
                int thisChunk = _bitChunks[offset].ChunkOffset;
                int otherChunk = value._bitChunks[otherOffset].ChunkOffset;
                if (thisChunk < otherChunk)
                {
                    offset++;
                }
                else if (thisChunk > otherChunk)
                {
                    otherOffset++;
                }
                else
                {
                    // Shared offsets only; an empty argument or an empty instance always gives
                    // false.
                    if ((_bitChunks[offset].Bits & value._bitChunks[otherOffset].Bits) != 0)
                    {
                        return true;
                    }

                    offset++;
                    otherOffset++;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if ALL the bits set in the 'value' argument are
        /// also set in this instance.
        /// </summary>
        internal bool MatchesAll(SparseBitmap value)
        {
            // An empty argument always matches, and so does an argument made only of zero chunks.
            int offset = 0;
            int otherOffset = 0;

            // common elements
            while (offset < _chunkCount && otherOffset < value._chunkCount)
            {
                int thisChunk = _bitChunks[offset].ChunkOffset;
                int otherChunk = value._bitChunks[otherOffset].ChunkOffset;
                if (thisChunk < otherChunk)
                {
                    // our bits irrelevant, element is set in our bits
                    // but not in the other bits, no constraint
                    offset++;
                    continue;
                }
                else if (thisChunk > otherChunk)
                {
                    // we have no chunk here, so the other chunk
                    // must be all false to match.
                    if (value._bitChunks[otherOffset].Bits != 0)
                    {
                        return false;
                    }

                    otherOffset++;
                    continue;
                }
                else
                {
                    int ourBits = _bitChunks[offset].Bits;
                    int otherBits = value._bitChunks[otherOffset].Bits;

                    // here is the actual check
                    if ((ourBits & otherBits) != otherBits)
                    {
                        return false;
                    }

                    // move to next element in both
                    offset++;
                    otherOffset++;
                }
            }

            // extra elements in other.
            while (otherOffset < value._chunkCount)
            {
                if (value._bitChunks[otherOffset].Bits != 0)
                    return false;
                otherOffset++;
            }

            // success; any extra elements in our bits are ignored
            return true;
        }

        /// <summary>
        /// Returns true if all bits in this sparse bitmap that are also included
        /// in the mask (where set) match the same index in the value argument.
        /// 
        /// Notice that bits that are present in this instance where not
        /// covered by the mask are ignored.
        /// 
        /// The mask is very typically a superset of the union of the values, but
        /// doesn't have to be.
        /// </summary>
        internal bool MatchesAllUnderMask(SparseBitmap mask, SparseBitmap value)
        {
            int offset = 0;
            int otherOffset = 0;

            int thisChunk = -1;
            int otherChunk = -1;

            // common elements
            for (int maskOffset = 0; maskOffset < mask._chunkCount; maskOffset++)
            {
                // Mask chunks with no bits impose no constraint and are skipped without moving
                // either cursor.
                int maskChunk = mask._bitChunks[maskOffset].Bits;
                if (maskChunk != 0)
                {
                    int maskIndex = mask._bitChunks[maskOffset].ChunkOffset;
                    int thisBits = 0;
                    int otherBits = 0;

                    // bring forward the other state.
                    while (otherChunk < maskIndex)
                    {
                        if (otherOffset < value._chunkCount)
                        {
                            otherChunk = value._bitChunks[otherOffset].ChunkOffset;
                            // The value has no chunk at this mask offset; the cursor is left in
                            // place so the next mask chunk can still reach it.
                            if (otherChunk > maskIndex)
                            {
                                otherChunk = maskIndex;
                                otherBits = 0;
                            }
                            else
                            {
                                otherBits = value._bitChunks[otherOffset].Bits;
                                otherOffset++;
                            }
                        }
                        else
                        {
                            // no more bits, so bring forward maskChunk
                            otherChunk = maskIndex;
                            otherBits = 0;
                        }
                    }


                    // Bring forward the target state
                    while (thisChunk < maskIndex)
                    {
                        if (offset < _chunkCount)
                        {
                            thisChunk = _bitChunks[offset].ChunkOffset;
                            if (thisChunk > maskIndex)
                            {
                                thisChunk = maskIndex;
                                thisBits = 0;
                            }
                            else
                            {
                                thisBits = _bitChunks[offset].Bits;
                                offset++;
                            }
                        }
                        else
                        {
                            // no more bits, so bring forward maskChunk
                            thisChunk = maskIndex;
                            thisBits = 0;
                        }
                    }

                    // here is the actual check
                    if ((thisBits & maskChunk) != (otherBits & maskChunk))
                    {
                        return false;
                    }
                }
            }

            // success
            return true;
        }
        
        private void WriteTo(BinaryWriter writer)
        {
            for (int i = 0; i < _chunkCount; i++)
            {
                writer.Write(_bitChunks[i].ChunkOffset);
                writer.Write(_bitChunks[i].Bits);
            }
        }
        #endregion // BitOperations

        #region Array Operations
        /// <summary>
        /// Adds an OffsetValuePair to the bit sequence.
        /// </summary>
        private void Add(OffsetValuePair pair)
        {
            // Add does not check order; callers only append chunks whose offsets are above every
            // existing one.
            if (_chunkCount == _bitChunks.Length)
            {
                // reallocate as necessary
                EnsureCapacity(_chunkCount + 1);
            }
            _bitChunks[_chunkCount++] = pair;
        }

        /// <summary>
        /// Inserts an OffsetValuePair at a location in the bit sequence.
        /// </summary>
        private void Insert(int index, OffsetValuePair pair)
        {
            if (_chunkCount == _bitChunks.Length)
            {
                EnsureCapacity(_chunkCount + 1);
            }

            if (index < _chunkCount)
            {
                // Shifts the tail right by one so the new pair can take index without losing any
                // chunk.
                Array.Copy(_bitChunks, index, _bitChunks, index + 1, _chunkCount - index);
            }

            _bitChunks[index] = pair;
            _chunkCount++;
        }

        /// <summary>
        /// Removes the OffsetValuePair at the specified index.
        /// </summary>
        private void RemoveAt(int index)
        {
            if (index >= _chunkCount)
            {
                throw new ArgumentOutOfRangeException("index", index,
                    "Index to Remove doesn't exist");
            }

            // The count drops first so the copy length below is the number of chunks after index.
            _chunkCount--;
            if (index < _chunkCount)
            {
                Array.Copy(_bitChunks, index + 1, _bitChunks, index,
                    _chunkCount - index);
            }
            // The freed slot is reset to a default pair so stale data never sits past the count.
            _bitChunks[_chunkCount] = new OffsetValuePair();
        }

        /// <summary>
        /// Removes a contiguous subset of OffsetValuePair at the specified index.
        /// </summary>
        private void RemoveRange(int index, int countToRemove)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", index,
                    "Starting index to remove must be non-negative");
            }
            if (countToRemove < 0)
            {
                // The value reported is index, not countToRemove.
                throw new ArgumentOutOfRangeException("count", index,
                    "Count to remove must be non-negative");
            }
            if (this._chunkCount - index < countToRemove)
            {
                throw new ArgumentOutOfRangeException("count", index,
                    "Count to remove cannot be greater than the number of available elements.");
            }
            if (countToRemove > 0)
            {
                _chunkCount -= countToRemove;
                if (index < _chunkCount)
                {
                    Array.Copy(_bitChunks, index + countToRemove, _bitChunks,
                        index, _chunkCount - index);
                }
                // Slots vacated at the tail are zeroed, as in RemoveAt.
                Array.Clear(_bitChunks, _chunkCount, countToRemove);
            }
        }
        #endregion // ArrayOperations

        // reallocates memory storage for the current array as necessary to
        // persist a minimum number 'min' of OffsetValuePair pairs.
        void EnsureCapacity(int min)
        {
            if (_bitChunks.Length < min)
            {
                // Doubling makes repeated appends cheap overall: capacities go 1, 2, 4, 8; an
                // empty array starts at 4.
                int newCapacity = (_bitChunks.Length == 0) ? 4 : _bitChunks.Length * 2;
                if (newCapacity < min)
                {
                    newCapacity = min;
                }
                Capacity = newCapacity;
            }
        }

        /// <summary>
        /// Array capacity, always at least as large as the contained
        /// element count 'ChunkCount'
        /// </summary>
        private int Capacity
        {
            set
            {
                if (value != _bitChunks.Length)
                {
                    if (value < _chunkCount)
                    {
                        throw new ArgumentOutOfRangeException("value", value,
                            "Attempted to set SparseBitmap.Capacity to a value smaller than " +
                            "the current number of elements"); 
                    }

                    if (value > 0)
                    {
                        OffsetValuePair[] newItems = new OffsetValuePair[value];
                        if (_chunkCount > 0)
                        {
                            Array.Copy(_bitChunks, 0, newItems, 0, _chunkCount);
                        }
                        _bitChunks = newItems;
                    }
                    else
                    {
                        _bitChunks = new OffsetValuePair[0];
                    }
                } // else value == capacity, no-op
            }
            get
            {
                return _bitChunks.Length;
            }
        }

        /// <summary>
        /// Returns the position of the chunk holding bitIndex, or the complement of where such a
        /// chunk would be inserted.
        /// </summary>
        int FindChunkIndexFor(int bitIndex)
        {
            // Compute the aligned chunk offset for the given bit
            int chunkOffset = OffsetValuePair.GetChunkOffset(bitIndex);

            // Binary search of offset values
            int lowerBound = 0;
            int upperBound = _chunkCount - 1;
            while (lowerBound <= upperBound)
            {
                // This midpoint form avoids the overflow that adding the two bounds directly could
                // cause.
                int index = lowerBound + ((upperBound - lowerBound) >> 1);
                // The offset difference is used as the comparison; chunk offsets are multiples of
                // 32, so adjacent ones differ by 32.
                int compareOffset = _bitChunks[index].ChunkOffset - chunkOffset;
                if (compareOffset == 0)
                {
                    return index;
                }
                else if (compareOffset < 0)
                {
                    lowerBound = index + 1;
                }
                else
                {
                    upperBound = index - 1;
                }
            }

            // return a negative number that is the bitwise complement
            // of the index of the next offset that is larger than or
            // equal to the offset parameter
            return ~lowerBound;
        }

        /// <summary>
        /// Provides an efficient, machine-independent means to send
        /// this sparse bit set object through remoting channels.
        /// </summary>
        /// <returns>This object, serialized to a byte array</returns>
        byte[] IConvertibleToIndexValue.ToByteArray()
        {
            // prepare output byte array
            int arrayBytes = _chunkCount * Marshal.SizeOf(typeof(OffsetValuePair));

            byte[] output = new byte[arrayBytes];
            MemoryStream stream = new MemoryStream(output);
            BinaryWriter writer = new BinaryWriter(stream);

            // write the array into the byte array
            for (int i = 0; i < _chunkCount; i++)
            {
                writer.Write(_bitChunks[i].ChunkOffset);
                writer.Write(_bitChunks[i].Bits);
            }

            // The output array is returned directly, so any buffered bytes have to be flushed into
            // it first.
            writer.Flush();

            return output;
        }

        [Serializable]
        private struct OffsetValuePair
        {
            /// <summary>
            /// With 32 bits per chunk the mask clears the low five bits, so bit 70 falls in the
            /// chunk at offset 64.
            /// </summary>
            private const int indexMask = ~(BitsPerChunk - 1);

            #region Public Members
            /// <summary>
            /// The starting bit index of this chunk in the total bitmap
            /// </summary>
            public int ChunkOffset;

            // The actual bits contained in this chunk are represented
            // by each bit in this integer value.
            public int Bits;
            #endregion // Public Members

            public static int GetChunkOffset(int bitIndex)
            {
                return bitIndex & indexMask;
            }

            public static int CombineBits(int bitIndex, int bits, bool value)
            {
                // Bit 70 uses position 6 within its chunk, since 70 & 31 is 6.
                int bitMask = 1 << (bitIndex & 31);
                return (value) ? (bits |= bitMask) : bits &= ~bitMask;
            }

            public OffsetValuePair(int bitIndex, bool value)
            {
                // Building a pair with value false gives a chunk with no bits set.
                ChunkOffset = GetChunkOffset(bitIndex);
                Bits = CombineBits(bitIndex, 0, value);
            }

            public OffsetValuePair(int bitIndex, OffsetValuePair takeBitsFrom)
            {
                ChunkOffset = GetChunkOffset(bitIndex);
                Bits = takeBitsFrom.Bits;
            }

            public bool GetBit(int bitIndex)
            {
                // Guards against reading a bit through a chunk that does not cover that index.
                if (GetChunkOffset(bitIndex) != ChunkOffset)
                {
                    throw new ArgumentOutOfRangeException("bitIndex", bitIndex,
                        "Supplied bitIndex is not contained in chunk");
                }
                return ((1 << (bitIndex & 31)) & Bits) != 0;
            }

            public void SetBit(int bitIndex, bool value)
            {
                if (GetChunkOffset(bitIndex) != ChunkOffset)
                {
                    throw new ArgumentOutOfRangeException("bitIndex", bitIndex,
                        "Supplied bitIndex is not contained in chunk");
                }

                Bits = CombineBits(bitIndex, Bits, value);
            }
        }
    }
}
