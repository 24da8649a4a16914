namespace Sydavan.Client {
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// The process's cache of deserialized objects. An entry is served only while the grid still
   /// holds the version it was read at, so a reader never sees an older object than the grid's.
   /// </summary>
   internal class ClientCache {

      private const Int32 MaxEntries = 10000;

      private static readonly ClientCache _instance = new ClientCache();
      private readonly Dictionary<StateServerKey, CacheEntry> _entries = new Dictionary<StateServerKey, CacheEntry>();

      internal static ClientCache Instance {
         get { return _instance; }
      }

      internal CacheEntry this[StateServerKey key] {
         get {
            lock (_entries) {
               CacheEntry entry;
               _entries.TryGetValue(key, out entry);
               return entry;
            }
         }
      }

      internal void Add(StateServerKey key, Object obj, UInt32 version, UInt32 size) {
         lock (_entries) {
            // A full cache starts over rather than growing without bound.
            if (_entries.Count >= MaxEntries && !_entries.ContainsKey(key)) {
               _entries.Clear();
            }
            _entries[key] = new CacheEntry(obj, version, size);
         }
      }

      internal void Remove(StateServerKey key) {
         lock (_entries) {
            _entries.Remove(key);
         }
      }
   }
}
