// Part of the in-process stand-in for the StateServer data grid (see Grid.cs): the native
// reference to a target key that an invocation hands its worker.
namespace Sydavan.Client {
   using System;

   /// <summary>
   /// A target key as the grid hands it to a worker, with the accessor type index it was stored
   /// with (0 or 255 for a plain or NamedCache object).
   /// </summary>
   internal struct SydavanObjKeyRef {

      private readonly StateServerKey _key;

      internal SydavanObjKeyRef(StateServerKey key) {
         _key = key;
      }

      internal Int32 type_index {
         get { return _key.TypeIndex; }
      }

      internal Boolean IsNullKey {
         get { return _key.IsNullKey; }
      }

      internal StateServerKey Key {
         get { return _key; }
      }

      public override String ToString() {
         return _key.ToString();
      }
   }
}
