// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): one partition of
// a named map, or of a MapReduce job's map output.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;
   using Sydavan.Client.Concurrent;

   /// <summary>
   /// The keys of one partition, found by their bytes or by their id. Every write takes the next
   /// version of one sequence that all partitions share, from HSV_LOW_VERNO to HSV_HIGH_VERNO and
   /// round again, so a version read before a write never matches after it, across a Clear too.
   /// Callers lock the partition to read several entries as one.
   /// </summary>
   internal sealed class MapPartition {

      private readonly Dictionary<String, MapEntry> _byKey = new Dictionary<String, MapEntry>();
      private readonly SortedDictionary<Int32, MapEntry> _byId = new SortedDictionary<Int32, MapEntry>();
      private Int32 _lastKeyId;
      private static readonly Object VersionSync = new Object();
      private static Int32 _lastVersion = NamedMapConstants.HSV_HIGH_VERNO;

      internal Int32 Count {
         get { return _byKey.Count; }
      }

      /// <summary>
      /// The entries in the order their keys were first written.
      /// </summary>
      internal IEnumerable<MapEntry> Entries {
         get { return _byId.Values; }
      }

      internal MapEntry Find(Byte[] key) {
         MapEntry entry;
         _byKey.TryGetValue(Convert.ToBase64String(key), out entry);
         return entry;
      }

      internal MapEntry Find(Int32 keyId) {
         MapEntry entry;
         _byId.TryGetValue(keyId, out entry);
         return entry;
      }

      /// <summary>
      /// Stores the value by the rule of the version: HSV_NULL_VERNO stores it, HSV_NEW_VERNO
      /// only for a new key, HSV_ANY_VERNO only for a present key, any other version only when
      /// it is the key's version. Gives the new version, or HSV_BAD_VERNO.
      /// </summary>
      internal Int32 Write(Byte[] key, Byte[] value, Int32 version) {
         lock (this) {
            MapEntry entry = Find(key);
            if (!Matches(entry, version)) {
               return NamedMapConstants.HSV_BAD_VERNO;
            }
            entry = entry ?? Add(key);
            entry.Values.Clear();
            entry.Values.Add(value);
            entry.Version = NextVersion();
            return entry.Version;
         }
      }

      /// <summary>
      /// Removes the key by the same rule of the version as Write. Gives the removed version,
      /// HSV_NULL_VERNO for an absent key removed unconditionally, or HSV_BAD_VERNO.
      /// </summary>
      internal Int32 Remove(Byte[] key, Int32 version) {
         lock (this) {
            MapEntry entry = Find(key);
            if (!Matches(entry, version)) {
               return NamedMapConstants.HSV_BAD_VERNO;
            }
            if (entry == null) {
               return NamedMapConstants.HSV_NULL_VERNO;
            }
            _byKey.Remove(Convert.ToBase64String(key));
            _byId.Remove(entry.KeyId);
            return entry.Version;
         }
      }

      /// <summary>
      /// Adds a value to the key's values. Gives the new version.
      /// </summary>
      internal Int32 Append(Byte[] key, Byte[] value) {
         lock (this) {
            MapEntry entry = Find(key) ?? Add(key);
            entry.Values.Add(value);
            entry.Version = NextVersion();
            return entry.Version;
         }
      }

      private static Boolean Matches(MapEntry entry, Int32 version) {
         switch (version) {
            case NamedMapConstants.HSV_NULL_VERNO:
               return true;
            case NamedMapConstants.HSV_NEW_VERNO:
               return entry == null;
            case NamedMapConstants.HSV_ANY_VERNO:
               return entry != null;
            default:
               return entry != null && entry.Version == version;
         }
      }

      private MapEntry Add(Byte[] key) {
         MapEntry entry = new MapEntry(key, ++_lastKeyId);
         _byKey.Add(Convert.ToBase64String(key), entry);
         _byId.Add(entry.KeyId, entry);
         return entry;
      }

      private static Int32 NextVersion() {
         lock (VersionSync) {
            _lastVersion = _lastVersion >= NamedMapConstants.HSV_HIGH_VERNO ? NamedMapConstants.HSV_LOW_VERNO : _lastVersion + 1;
            return _lastVersion;
         }
      }
   }
}
