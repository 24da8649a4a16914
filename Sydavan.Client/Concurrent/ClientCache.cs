/*
 * Keeps a bounded least-recently-used cache of versioned objects. A dictionary finds each entry by
 * key, and a doubly linked list through the entries orders them from most recently used at
 * _lruHead to least recently used at _lruTail. Every lookup through GetEntry moves the found entry
 * to the head. Whenever the count goes above MaxItemCount, entries are evicted from the tail. All
 * methods lock on the cache instance, and because the lock is reentrant the private helpers can
 * call one another while holding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sydavan.Client.Concurrent
{
    internal class ClientCache<TKey, TValue, V> where TValue : ObjectWithVersionAndTimeStamp<V>
    {
        /// <summary>
        /// One cached key/value pair that is also a node of the LRU list; lruPrevious is null at
        /// the head and lruNext is null at the tail.
        /// </summary>
        internal class CacheEntry<K, O, KV> where O : ObjectWithVersionAndTimeStamp<KV>
        {
            internal K CacheKey
            {
                get;
                set;
            }

            internal O CacheValue
            {
                get;
                set;
            }

            internal CacheEntry(K key, O cachedObj)
            {
                this.CacheKey = key;
                this.CacheValue = cachedObj;
            }

            // lru links

            internal CacheEntry<K, O, KV> lruNext;
            internal CacheEntry<K, O, KV> lruPrevious;
        }

        /// <summary>
        /// Every key in the map has exactly one entry in the list, so the map's count equals the
        /// list length.
        /// </summary>
        private Dictionary<TKey, CacheEntry<TKey, TValue, V>> _keyToCacheEntryMap;

        private CacheEntry<TKey, TValue, V> _lruHead;
        private CacheEntry<TKey, TValue, V> _lruTail;

        private Int32 _maxItemCount;

        /// <summary>
        /// Create a new instance of a ClientCache
        /// </summary>

        internal ClientCache(Int32 maxItemCount)
        {
            _keyToCacheEntryMap = new Dictionary<TKey, CacheEntry<TKey, TValue, V>>(maxItemCount);
            this._lruHead = this._lruTail = null;
            this._maxItemCount = maxItemCount;
        }

        internal int MaxItemCount
        {
            get
            {
                return _maxItemCount;
            }
            // Lowering the limit evicts from the tail at once; setting it to 0 empties the cache.
            set
            {
                _maxItemCount = value;
                lock(this)
                {
                    while (_lruTail != null && _keyToCacheEntryMap.Count > this.MaxItemCount)
                    {
                        RemoveEntry(_lruTail);
                    }
                }
            }
        }

        /// <summary>
        /// Handy indexer to get to the cached objects
        /// </summary>
        /// <returns>The cached object, or null if the key is not cached</returns>

        internal TValue this[TKey key]
        {
            get
            {
                // A hit counts as a use and moves the entry to the head.
                CacheEntry<TKey, TValue, V> entry = GetEntry(key);
                if (entry != null)
                    return entry.CacheValue;

                return null;
            }
            set { Set(key, value); }
        }

        internal void Set(TKey key, TValue cachedObject)
        {
            lock (this)
            {
                CacheEntry<TKey, TValue, V> entry = GetEntry(key);
                if (entry != null)
                {
                    // An entry with the same version is kept as it is and only moved to the head
                    // by GetEntry; a different version replaces the entry in place.
                    if (entry.CacheValue.GetVersion() != cachedObject.GetVersion())
                    {
                        ReplaceEntry(entry, new CacheEntry<TKey, TValue, V>(key, cachedObject));
                    }
                }
                else
                {
                    AddEntry(new CacheEntry<TKey, TValue, V>(key, cachedObject));
                }
                // Evicts least recently used entries until the limit holds. With a limit of 2: Set
                // A and then Set B gives B,A; reading A gives A,B; Set C gives C,A,B and then
                // evicts B.
                while (_lruTail != null && _keyToCacheEntryMap.Count > this.MaxItemCount)
                {
                    RemoveEntry(_lruTail);
                }
            }
        }

        internal void Remove(TKey key)
        {
            lock (this)
            {
                CacheEntry<TKey, TValue, V> entry = GetEntry(key);
                if (entry != null)
                {
                    RemoveEntry(entry);
                }
            }
        }

        private CacheEntry<TKey, TValue, V> GetEntry(TKey key)
        {
            lock (this)
            {
                CacheEntry<TKey, TValue, V> entry;
                Boolean bFound = _keyToCacheEntryMap.TryGetValue(key, out entry);

                if (!bFound)
                    return null;

                // Unlinks the entry and relinks it in front of the head; if it was the tail, the
                // tail first moves back to its predecessor. The head is non-null here because a
                // found entry is in the list.
                if (entry != this._lruHead)	// move it to the head
                {						// if there is another entry before it, fix next
                    if (this._lruTail == entry)
                        this._lruTail = entry.lruPrevious;
                    if (entry.lruPrevious != null)
                        entry.lruPrevious.lruNext = entry.lruNext;
                    if (entry.lruNext != null)
                        entry.lruNext.lruPrevious = entry.lruPrevious;

                    entry.lruNext = this._lruHead;
                    entry.lruPrevious = null;
                    this._lruHead.lruPrevious = entry;
                    this._lruHead = entry;
                }
                return entry;
            }
        }

        private void AddEntry(CacheEntry<TKey, TValue, V> newCacheEntry)
        {
            lock (this)
            {
                // An existing key goes through ReplaceEntry instead, so a key never has two
                // entries.
                CacheEntry<TKey, TValue, V> entry = GetEntry(newCacheEntry.CacheKey);

                if (entry == null)
                {
                    // add it to the map
                    _keyToCacheEntryMap.Add(newCacheEntry.CacheKey, newCacheEntry);

                    // add it to the head of the lru list
                    if (this._lruHead != null)
                        this._lruHead.lruPrevious = newCacheEntry;

                    newCacheEntry.lruNext = this._lruHead;
                    newCacheEntry.lruPrevious = null;

                    this._lruHead = newCacheEntry;
                    if (this._lruTail == null)
                        this._lruTail = newCacheEntry;

                    return;
                }
                ReplaceEntry(entry, newCacheEntry);
            }
        }

        private void ReplaceEntry(CacheEntry<TKey, TValue, V> oldCacheEntry, CacheEntry<TKey, TValue, V> newCacheEntry)
        {
            lock (this)
            {
                // if they're actually the same instance, return

                if (oldCacheEntry == newCacheEntry)
                    return;

                // ensure that both are non-null.

                if (oldCacheEntry == null)
                    throw new ArgumentNullException("oldCacheEntry");
                if (newCacheEntry == null)
                    throw new ArgumentNullException("newCacheEntry");

                // ensure that the cache entries have the same key

                if (!oldCacheEntry.CacheKey.Equals(newCacheEntry.CacheKey))
                    throw new InvalidOperationException("Cannot replace a cache entry with an entry that has a different key.");

                // Replace the LRU entries...

                if (this._lruHead == oldCacheEntry)
                {
                    this._lruHead = newCacheEntry;

                    newCacheEntry.lruPrevious = null;
                }
                else
                {
                    // A non-head entry has a predecessor, which now points at the new entry.
                    oldCacheEntry.lruPrevious.lruNext = newCacheEntry;
                }

                if (this._lruTail == oldCacheEntry)
                {
                    this._lruTail = newCacheEntry;

                    newCacheEntry.lruNext = null;
                }
                else
                {
                    oldCacheEntry.lruNext.lruPrevious = newCacheEntry;
                }

                // Copy the links from the oldCacheEntry
                newCacheEntry.lruNext = oldCacheEntry.lruNext;
                // The new entry takes the old one's place in the list, so a replacement keeps the
                // same LRU position.
                newCacheEntry.lruPrevious = oldCacheEntry.lruPrevious;

                // Now replace
                _keyToCacheEntryMap[newCacheEntry.CacheKey] = newCacheEntry;

                // Clear the links out of the old cache entry...
                oldCacheEntry.lruNext = null;
                oldCacheEntry.lruPrevious = null;
            }
        }

        private void RemoveEntry(CacheEntry<TKey, TValue, V> cacheEntry)
        {
            lock (this)
            {
                this._keyToCacheEntryMap.Remove(cacheEntry.CacheKey);
                // fix up the pointers if it is at either end of the list
                if (this._lruHead == cacheEntry)
                    this._lruHead = cacheEntry.lruNext;
                else
                    cacheEntry.lruPrevious.lruNext = cacheEntry.lruNext;

                // At the tail, the predecessor becomes the new tail; removing the only entry
                // leaves both head and tail null.
                if (this._lruTail == cacheEntry)
                    this._lruTail = cacheEntry.lruPrevious;
                else
                    cacheEntry.lruNext.lruPrevious = cacheEntry.lruPrevious;

                // make sure this cacheEntry has no links
                cacheEntry.lruNext = null;
                cacheEntry.lruPrevious = null;
            }
        }
    }
}
