namespace Sydavan.Client {
   using System;

   /// <summary>
   /// A deserialized object kept by the client cache with the version it was read at.
   /// </summary>
   internal class CacheEntry {

      internal CacheEntry(Object cachedObject, UInt32 objectVersion, UInt32 objectSize) {
         CachedObject = cachedObject;
         ObjectVersion = objectVersion;
         ObjectSize = objectSize;
      }

      internal Object CachedObject { get; private set; }
      internal UInt32 ObjectVersion { get; private set; }
      internal UInt32 ObjectSize { get; private set; }
   }
}
