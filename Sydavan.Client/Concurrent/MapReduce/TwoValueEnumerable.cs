using System;
using System.Collections;
using System.Collections.Generic;

namespace Sydavan.Client.Concurrent.MapReduce
{
    /// <summary>
    /// A special-purpose two value enumerable: no iteration, and only the current first and second value.
    /// </summary>
    /// <typeparam name="TValue">The type representing an object value.</typeparam>
    internal class TwoValueEnumerable<TValue> : IEnumerable<TValue>, IEnumerator<TValue>
    {
        private TValue _current;
        private TValue _v1;
        private TValue _v2;
        /// <summary>
        /// Number of MoveNext calls since the last reset: 1 yields _v1, 2 yields _v2, and anything
        /// higher returns false.
        /// </summary>
        private int _count;
        private IEnumerator _sourceEnumerator;

        /// <summary>
        /// Creates a two-value enumerable that will iterate through the first and second
        /// values thereafter.
        /// </summary>
        internal TwoValueEnumerable()
        {
            // Our source is ourselves
            _sourceEnumerator = this;
        }

        /// <summary>
        /// Creates a two-value enumerable that will iterate through the first and second
        /// values thereafter.
        /// </summary>
        /// <param name="v1">The first value of the enumerable</param>
        /// <param name="v2">The second value of the enumerable</param>
        internal TwoValueEnumerable(TValue v1, TValue v2)
        {
            _v1 = v1;
            _v2 = v2;
            // Our source is ourselves
            _sourceEnumerator = this;
        }

        /// <summary>
        /// Gets the iterator for this enumerable.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TValue> GetEnumerator()
        {
            // Clone ourselves
            // Each enumeration gets its own copy positioned before the first value. A later
            // Reset(v1, v2) on the shared instance does not disturb an enumerator already handed
            // out.
            return new TwoValueEnumerable<TValue>(_v1, _v2);
        }

        /// <summary>
        /// Gets the iterator for this enumerable.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Resets the enumerable two use two different values.
        /// </summary>
        /// <param name="v1">The first value</param>
        /// <param name="v2">The second value</param>
        public void Reset(TValue v1, TValue v2)
        {
            _v1 = v1;
            _v2 = v2;
            _count = 0;
        }

        /// <summary>
        /// Returns the current value of the enumerable. Only valid on calls to MoveNext which return
        /// true.
        /// </summary>
        public TValue Current
        {
            get
            {
                // Null is taken to mean no position, so a null value in the pair cannot be read
                // through Current.
                if ((object)_current == null)
                {
                    throw new InvalidOperationException(StringResources.ERR_NoCurrentEnumPosition);
                }

                return _current;
            }
        }

        /// <summary>
        /// Returns the current value of the enumerable in its base interface. Only valid on calls to 
        /// MoveNext which return
        /// true.
        /// </summary>
        object IEnumerator.Current
        {
            get { return this.Current; }
        }

        /// <summary>
        /// The disposal of the enumerable does nothing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Return the next value, if any.
        /// </summary>
        /// <returns>True if there was a value and it can be accessed via the Current method</returns>
        public bool MoveNext()
        {
            bool moved = false;
            _count++;
            switch (_count)
            {
                case 1:
                    // first result
                    _current = _v1;
                    moved = true;
                    break;
                case 2:
                    _current = _v2;
                    moved = true;
                    break;
            }
            return moved;
        }

        /// <summary>
        /// Resets the enumerable status.
        /// </summary>
        public void Reset()
        {
            // Clearing _current makes Current throw until MoveNext is called again.
            _current = default(TValue);
            _count = 0;
        }
    }
}
