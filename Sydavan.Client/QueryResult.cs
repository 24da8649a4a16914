/*
 * Wraps a query's selected keys as a non-generic ICollection; Count, CopyTo and enumeration all go
 * straight to the wrapped list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Sydavan.Client
{
    /// <summary>
    /// The keys (StateServerKey) of the objects a query selected.
    /// </summary>
    public class QueryResult : ICollection
    {
        private readonly List<StateServerKey> _keys;

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so later changes to it show through.
        /// </summary>
        internal QueryResult(List<StateServerKey> keys)
        {
            _keys = keys;
        }

        public int Count
        {
            get { return _keys.Count; }
        }

        public object SyncRoot
        {
            get { return ((ICollection)_keys).SyncRoot; }
        }

        /// <summary>
        /// False even though SyncRoot is the list's own, so callers must lock SyncRoot themselves.
        /// </summary>
        public bool IsSynchronized
        {
            get { return false; }
        }

        public void CopyTo(Array array, int index)
        {
            ((ICollection)_keys).CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return _keys.GetEnumerator();
        }
    }
}
