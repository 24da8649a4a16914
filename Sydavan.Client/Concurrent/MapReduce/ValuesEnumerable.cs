using System;
using System.Collections;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// An enumerable implementation based on a chunk descriptor.
    /// </summary>
    /// <typeparam name="TKey">The type of the key.</typeparam>
    /// <typeparam name="TValue">The type of the value to enumerate through.</typeparam>
    internal class ValuesEnumerable<TKey, TValue> : IEnumerable<TValue>, IEnumerator<TValue>
    {
        /// <summary>
        /// Clones receive this same descriptor instance, not a copy of it.
        /// </summary>
        private ChunkDescriptor<TKey, TValue> _chunkDescriptor;
        private IEnumerator<TValue> _sourceEnumerator;
        private TValue _current;
        // Moved to this: needed for reset and GetEnumerator
        [NonSerialized]
        private CustomSerializer<TValue> _serializer;

        /// <summary>
        /// Creates a values enumerable
        /// </summary>
        internal ValuesEnumerable()
        {
            _sourceEnumerator = this;
        }

        /// <summary>
        /// Sets the data for the enumeration. Only used when cloning.
        /// </summary>
        /// <param name="chunkDescriptor">A <code>ChunkDescriptor</code></param>
        /// <param name="serializer">The serializer used</param>
        public void Initialize(ChunkDescriptor<TKey, TValue> chunkDescriptor, CustomSerializer<TValue> serializer)
        {
            _chunkDescriptor = chunkDescriptor;
            _serializer = serializer;
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// Normally this is the value itself, but in this case it returns a copy with the proper
        /// chunk descriptor.
        /// </summary>
        /// <returns>A <code>ValuesEnumerable</code> that clones this object</returns>
        public IEnumerator<TValue> GetEnumerator()
        {
            // Must clone ourselves
            var enumerable = new ValuesEnumerable<TKey, TValue>();
            // The clone gets the same descriptor and serializer. Without Initialize it has no
            // descriptor, and MoveNext returns false at once.
            enumerable.Initialize(_chunkDescriptor, _serializer);
            return enumerable;
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// Normally this is the value itself, but in this case it returns a copy with the proper
        /// chunk descriptor.
        /// </summary>
        /// <returns>A <code>ValuesEnumerable</code> that clones this object</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the current instance of the element in the collection.
        /// </summary>
        public TValue Current 
        { 
            get
            {
                // Null means no position: before the first MoveNext, after the end, or when an
                // element deserializes to null.
                if ((object)_current == null)
                {
                    throw new InvalidOperationException(StringResources.ERR_NoCurrentEnumPosition);
                }

                return _current;
            } 
        }

        /// <summary>
        /// Gets the current instance of the element in the collection 
        /// as an object.
        /// </summary>
        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Disposes of the enumerator. Is currently a no-op.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Moves to the next element in the collection.
        /// </summary>
        /// <returns><code>true</code> if the list has more element.
        /// <code>false</code> if we are at the end of the collection</returns>
        public bool MoveNext()
        {
            if (_chunkDescriptor != null && _chunkDescriptor.HasNext())
            {
                // Each step deserializes a new object from the buffer the descriptor returns.
                _current = _serializer.Deserialize(_chunkDescriptor.GetBuffer());
                return true;
            }
            // Cleared at the end so Current throws after the last element.
            _current = default(TValue);
            return false;
        }

        /// <summary>
        /// Not supported: the values are read once from the chunk, so the enumerator cannot go back
        /// to before the first element.
        /// </summary>
        public void Reset()
        {
            _current = default(TValue);
            throw new NotSupportedException();
        }
    }
}
