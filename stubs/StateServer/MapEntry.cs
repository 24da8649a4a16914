// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): one key of a
// named map partition or of a MapReduce job's map output.
namespace Sydavan.StateServer {
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// A key, the id the partition gave it for key lists and chunk requests, the version of its
   /// last write, and its values: a named map key has one value, a map output key every value
   /// appended to it, in order.
   /// </summary>
   internal sealed class MapEntry {

      internal MapEntry(Byte[] key, Int32 keyId) {
         Key = key;
         KeyId = keyId;
         Values = new List<Byte[]>();
      }

      internal readonly Byte[] Key;
      internal readonly Int32 KeyId;
      internal readonly List<Byte[]> Values;
      internal Int32 Version;
   }
}
